using System;
using System.Collections;
using System.Drawing;
using System.IO;

namespace Zim
{
	/// <summary>
	/// The icon of each presence, loaded from "&lt;Presence name&gt;.ico" in the install folder
	/// the first time it is asked for and kept afterwards.
	/// </summary>
	public class PresenceIcons
	{
		private Hashtable icons = new Hashtable();

		public PresenceIcons()
		{
		}

		/// <summary>
		/// Throws when the icon file is missing or unreadable, as the other install files do.
		/// </summary>
		public Icon GetIcon(ZimSession.Presence presence)
		{
			Icon icon = (Icon)icons[presence];
			if (icon == null)
			{
				icon = new Icon(Path.Combine(ZimConfig.Instance.InstallPath, presence.ToString() + ".ico"));
				icons[presence] = icon;
			}
			return icon;
		}
	}
}
