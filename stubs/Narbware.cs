// Stand-in for the Narbware image-list helper the program was written against (not served by any
// registry): only AddFromImage, which adds an icon to an image list.
using System.Drawing;
using System.Windows.Forms;

namespace Narbware
{
	public class Imagelist
	{
		public static void AddFromImage(Icon icon, ImageList imageList)
		{
			imageList.Images.Add(icon);
		}
	}
}
