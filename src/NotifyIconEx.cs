using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zim
{
	/// <summary>
	/// Tray icon with balloons. WinForms' NotifyIcon is sealed, so this component wraps one and
	/// smooths its edges: a text longer than the tray allows is cut, and an empty balloon takes
	/// down the one showing instead of throwing.
	/// </summary>
	public class NotifyIconEx : System.ComponentModel.Component
	{
		public enum NotifyInfoFlags { None, Info, Warning, Error }

		public event EventHandler DoubleClick;
		public event EventHandler BalloonClick;

		// NotifyIcon.Text throws past 63 characters.
		private const int MaxTextLength = 63;

		private NotifyIcon notifyIcon;

		public NotifyIconEx()
		{
			notifyIcon = new NotifyIcon();
			notifyIcon.DoubleClick += new EventHandler(notifyIcon_DoubleClick);
			notifyIcon.BalloonTipClicked += new EventHandler(notifyIcon_BalloonTipClicked);
		}

		public ContextMenu ContextMenu
		{
			get { return notifyIcon.ContextMenu; }
			set { notifyIcon.ContextMenu = value; }
		}

		public Icon Icon
		{
			get { return notifyIcon.Icon; }
			set { notifyIcon.Icon = value; }
		}

		public string Text
		{
			get { return notifyIcon.Text; }
			set
			{
				string text = (value == null ? "" : value);
				if (text.Length > MaxTextLength)
					text = text.Substring(0, MaxTextLength);
				notifyIcon.Text = text;
			}
		}

		public bool Visible
		{
			get { return notifyIcon.Visible; }
			set { notifyIcon.Visible = value; }
		}

		/// <summary>
		/// Shows a balloon over the tray icon for timeout milliseconds. An empty title and text
		/// take down a balloon that is showing (NotifyIcon has no call for that, and throws on an
		/// empty text): the icon is taken off the tray and put back.
		/// </summary>
		public void ShowBalloon(string title, string text, NotifyInfoFlags type, int timeout)
		{
			if (title == null) title = "";
			if (text == null) text = "";
			if (title == "" && text == "")
			{
				if (notifyIcon.Visible)
				{
					notifyIcon.Visible = false;
					notifyIcon.Visible = true;
				}
				return;
			}
			// A title alone is shown as the text, since the text may not be empty.
			if (text == "")
			{
				text = title;
				title = "";
			}
			if (timeout < 0) timeout = 0;
			notifyIcon.ShowBalloonTip(timeout, title, text, toToolTipIcon(type));
		}

		private static ToolTipIcon toToolTipIcon(NotifyInfoFlags type)
		{
			switch (type)
			{
				case NotifyInfoFlags.Info:
					return ToolTipIcon.Info;
				case NotifyInfoFlags.Warning:
					return ToolTipIcon.Warning;
				case NotifyInfoFlags.Error:
					return ToolTipIcon.Error;
				default:
					return ToolTipIcon.None;
			}
		}

		private void notifyIcon_DoubleClick(object sender, EventArgs e)
		{
			if (DoubleClick != null)
				DoubleClick(this, e);
		}

		private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
		{
			if (BalloonClick != null)
				BalloonClick(this, e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (notifyIcon != null)
				{
					notifyIcon.Dispose();
					notifyIcon = null;
				}
			}
			base.Dispose(disposing);
		}
	}
}
