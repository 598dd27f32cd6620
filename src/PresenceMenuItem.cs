using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zim
{
	/// <summary>
	/// A menu entry that sets one presence; its text is the translation of "Presence-" and the
	/// presence's name.
	/// </summary>
	public class PresenceMenuItem : IconMenuItem
	{
		private ZimSession.Presence presence;

		public PresenceMenuItem(ZimSession.Presence presence, EventHandler onClick, Icon icon)
			: base(ZimSession.Instance.Languages.TranslationFor("Presence-" + presence.ToString(), presence.ToString()), onClick, icon)
		{
			this.presence = presence;
		}

		public ZimSession.Presence Presence
		{
			get { return presence; }
		}
	}
}
