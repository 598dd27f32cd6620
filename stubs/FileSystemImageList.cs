// Stand-in for the FileSystemImageList component, which read file-type icons from the Windows
// shell. There is no shell here: each file extension gets one blank placeholder icon, added the
// first time that extension is seen, in a small and a large image list.
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FileSystemImageList
{
	public class FileSystemImageList : Component
	{
		private ImageList smallImageList = new ImageList();
		private ImageList largeImageList = new ImageList();
		private Hashtable indexes = new Hashtable();

		public FileSystemImageList(IContainer container)
		{
			if (container != null)
				container.Add(this);
			smallImageList.ImageSize = new Size(16, 16);
			largeImageList.ImageSize = new Size(32, 32);
		}

		public ImageList SmallImageList { get { return smallImageList; } }
		public ImageList LargeImageList { get { return largeImageList; } }

		public int GetTheFileIconIndex(string fileName)
		{
			string ext = Path.GetExtension(fileName == null ? "" : fileName).ToLower();
			if (!indexes.ContainsKey(ext))
			{
				indexes[ext] = smallImageList.Images.Count;
				smallImageList.Images.Add(new Bitmap(16, 16));
				largeImageList.Images.Add(new Bitmap(32, 32));
			}
			return (int) indexes[ext];
		}
	}
}
