/*
 * Runs the program's hidden main window, which owns the tray icon and its context menu, and opens
 * the queue, history, progress, contacts, sound, chat and help windows from menu picks. The menu
 * is rebuilt from the session's language settings each time it pops up, so chat names and
 * translations are current. Download notices go through a three-second timer that shows a balloon
 * only if the progress window is still hidden. Exit clears managed temp files, and an
 * end-of-session message from Windows sets a static flag other code can read.
 */
using System;
using System.IO; 
using System.Drawing;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Xsl;
using System.Xml.XPath;

using System.Runtime.InteropServices;

namespace Zim
{
	public class ZimUI : Form
	{
		#region Windows '[DllImport]'s
		/// <summary>
		/// On WM_QUERYENDSESSION the flag is set and the loop is told to exit before the message
		/// reaches the base form, so code checking IsExiting during the close sees it already true.
		/// </summary>
		protected override void WndProc(ref System.Windows.Forms.Message m) 
		{ 
			if (m.Msg == WM_QUERYENDSESSION)
			{
				isExiting = true;
				Application.Exit();
			}
			base.WndProc(ref m);
		}

		[DllImport("winmm.dll")]
		private static extern bool PlaySound(string lpszName, int hModule, int dwFlags);

		public static bool PlaySound(string fileName)
		{
			// 0x0001 is the winmm asynchronous flag, so this returns without waiting for playback.
			return PlaySound(fileName, 0, 0x0001);
		}

		/// <summary>
		/// Puts the form at the bottom-right of its screen's working area: with a working area
		/// ending at 1920,1040 and a 300x200 form, the location is 1620,840.
		/// </summary>
		public static void SetWindowPos(Form w)
		{
			System.Drawing.Rectangle workingArea = Screen.GetWorkingArea(w);
			w.SetDesktopLocation(workingArea.Right - w.Width, workingArea.Bottom - w.Height);
		}
		#endregion

		public ZimProgress Progress 
		{ 
			get { return zimProgress; } 
		}
		public ZimHistory History 
		{ 
			// Created on first access and the same instance is returned afterwards.
			get { return (history == null ? history = new ZimHistory() : history); } 
		}
		public RolodexUI ZimQueue
		{
			get { return (zimQueue == null ? zimQueue = new RolodexUI() : zimQueue); }
		}
		public static bool IsExiting 
		{ 
			get { return isExiting; } 
		}

		private System.Windows.Forms.ContextMenu presenceMenu;
		private PresenceIcons icons = new PresenceIcons();
		private ZimProgress zimProgress;
		private ZimSession session;
		private ContactsForm contacts;
		private System.Timers.Timer downloadTimer;
		private NotifyIconEx notifyIcon;
		private ZimHistory history;
		private RolodexUI zimQueue;
		private MenuItem chatterMenu;
		private EventHandler showZimEh = null;
		private const int WM_QUERYENDSESSION = 0x0011;
		private static bool isExiting = false;

		public ZimUI(ZimSession session)
		{
			// InitializeComponent must run before the handlers below, which attach to the notify
			// icon it creates.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
			InitializeComponent();
			
			// Must exist before Translate, since populateMenu hands this same handler to the
			// Downloads item and the balloon click.
			showZimEh = new EventHandler(onShowZimRequired);
			this.session = session;
			contacts = new ContactsForm(session);
			zimProgress = new ZimProgress();

			notifyIcon.DoubleClick += new EventHandler(onManageContacts);
			notifyIcon.BalloonClick += showZimEh;
			EventHandler eh = new EventHandler(onHideBalloonRequired);
			// Activating the progress window or finishing all downloads removes any pending or
			// shown balloon.
			zimProgress.Activated += eh;
			zimProgress.AllDone += eh;
			Load += new EventHandler(ZimUI_Load);

			notifyIcon.Icon = icons.GetIcon(ZimSession.Presence.Offline);
			Translate();	
			presenceMenu.Popup +=new EventHandler(presenceMenu_Popup);
		}

		private void presenceMenu_Popup(object sender, EventArgs e)
		{
			populateMenu();
		}

		private MenuItem[] buildChatterMenu()
		{
			string [] names = ChatForm.GetChatters();
			ArrayList result = new ArrayList();
			if (names.Length > 0)
			{
				EventHandler handler = new EventHandler(onChatterClicked);
				// Walks the names backwards, so ["a","b"] yields b, a, a separator, then Send
				// Message; with no names only Send Message remains.
				for (int i = names.Length; i-- > 0; )
				{
					result.Add(new MenuItem(names[i], handler));
				}
				result.Add(new MenuItem("-"));
			}
			result.Add(new MenuItem(session.Languages.TranslationFor("Menu-Send-Message"), new EventHandler(onSendMessage)));

			return (MenuItem[])result.ToArray(typeof(MenuItem));
		}

		private ContextMenu populateMenu()
		{
			// Cleared and rebuilt on every popup, so chatter names and translated captions are
			// never stale.
			presenceMenu.MenuItems.Clear();
			LanguageSettings ls = session.Languages;
			presenceMenu.MenuItems.Add(new MenuItem(ls.TranslationFor("Queue-Title"), new EventHandler(onShowQueue)));
			presenceMenu.MenuItems.Add(new MenuItem(ls.TranslationFor("Menu-Zim-Downloads"), showZimEh));
			presenceMenu.MenuItems.Add(new MenuItem(ls.TranslationFor("Menu-Zim-History"), new EventHandler(onShowZimHistory)));
			presenceMenu.MenuItems.Add(new MenuItem("-"));
			chatterMenu = presenceMenu.MenuItems.Add(ls.TranslationFor("Menu-Chat"), buildChatterMenu());
			presenceMenu.MenuItems.Add(new MenuItem("-"));
			presenceMenu.MenuItems.Add(
				ls.TranslationFor("Menu-Help"),
				new MenuItem[]{
					new MenuItem(ls.TranslationFor("Menu-Open-Help"), new EventHandler(onShowHelp)),
					new MenuItem(ls.TranslationFor("Menu-About"), new EventHandler(onShowAbout))
				});
			presenceMenu.MenuItems.Add(
				ls.TranslationFor("Menu-Tools"),
				new MenuItem[]{
					new MenuItem(ls.TranslationFor("Menu-Login"), new EventHandler(onChangeCredentials)),
					new MenuItem(ls.TranslationFor("Menu-Contacts"), new EventHandler(onManageContacts)),
					new MenuItem(ls.TranslationFor("Menu-Sound"), new EventHandler(onSoundAlert))
				});

			presenceMenu.MenuItems.Add(new MenuItem("-"));

			// One fewer slot than AllPresences: the loop fills slot Length-i-1 from index i,
			// reversing order and leaving out the last presence. With four presences, indices 2,
			// 1, 0 fill slots 0, 1, 2 and index 3 gets no item.
			MenuItem[] presenceMenuItems = new MenuItem[ZimSession.AllPresences.Length - 1];
			EventHandler presenceHandler = new EventHandler(presenceRequested);
			for (int i = presenceMenuItems.Length; i-- > 0; )
			{
				ZimSession.Presence presence = ZimSession.AllPresences[i];
				presenceMenuItems[presenceMenuItems.Length - i - 1] = 
					new PresenceMenuItem(presence, presenceHandler, icons.GetIcon(presence));
			}

			presenceMenu.MenuItems.Add(ls.TranslationFor("Menu-Presence"), presenceMenuItems);
			presenceMenu.MenuItems.Add(new MenuItem("-"));
			presenceMenu.MenuItems.Add(new MenuItem(ls.TranslationFor("Menu-Exit"), new EventHandler(onExit)));

			return presenceMenu;
		}

		/// <summary>
		/// Managed temp files are deleted whenever the form is disposed; onExit disposes before
		/// Application.Exit, so they are gone before the message loop ends. The tray icon and the
		/// balloon timer are disposed then too, while the display is still there.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			ZimSession.Instance.Storage.DeleteManagedTempFiles();
			if (disposing)
			{
				notifyIcon.Dispose();
				downloadTimer.Dispose();
			}
			base.Dispose(disposing);
		}
		public void ChooseLanguage()
		{
			LanguageChooser lc = new LanguageChooser();
			if (lc.ShowDialog(this) == DialogResult.OK)
			{
				LanguageSettings ls = session.Languages;
				string oldLang = ls.CurrentLanguage;
				// Only a real change rebuilds the menu and icon and shows the notice that a
				// restart is needed.
				if (oldLang != lc.SelectedLanguage)
				{
					session.Languages.CurrentLanguage = lc.SelectedLanguage;
					Translate();
					MessageBox.Show(this, ls.TranslationFor("Message-ChangeNeedsExit"));
				}
			}
		}


		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// ToString gives the exception type, message and stack trace, not just the message.
			ShowError(e.ExceptionObject.ToString());
		}

		private void InitializeComponent()
		{
			this.notifyIcon = new Zim.NotifyIconEx();
			this.presenceMenu = new System.Windows.Forms.ContextMenu();
			this.downloadTimer = new System.Timers.Timer();
			((System.ComponentModel.ISupportInitialize)(this.downloadTimer)).BeginInit();
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenu = null;
			this.notifyIcon.Icon = null;
			this.notifyIcon.Text = "";
			this.notifyIcon.Visible = true;
			// 
			// downloadTimer
			// 
			this.downloadTimer.Interval = 3000;
			this.downloadTimer.SynchronizingObject = this;
			this.downloadTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.downloadTimer_Elapsed);
			// 
			// ZimUI
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(74, 0);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Name = "ZimUI";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "ZimUI";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			((System.ComponentModel.ISupportInitialize)(this.downloadTimer)).EndInit();

		}

		private void presenceRequested(object sender, EventArgs args)
		{
			// Only PresenceMenuItem entries get this handler, so the cast holds.
			session.CurrentPresence = ((PresenceMenuItem)sender).Presence;
		}

		/// <summary>
		/// Called from outside to set the tray icon and its tooltip text together.
		/// </summary>
		public void updatePresence(ZimSession.Presence presence, string text)
		{
			notifyIcon.Icon = icons.GetIcon(presence);
			notifyIcon.Text = text;
		}

		private void onChatterClicked(object sender, EventArgs arg)
		{
			ZimSession.Instance.ShowChatForm(((MenuItem)sender).Text);
		}
		private void onShowQueue(object sender, EventArgs arg)
		{
			ZimQueue.Show();
			ZimQueue.Activate();
		}
		private void onShowZimHistory(object sender, EventArgs arg)
		{
			History.Show();
			History.Activate();
		}
		private void onShowZimRequired(object sender, EventArgs args)
		{
			Progress.Show();
			Progress.Activate();
		}
		private void onHideBalloonRequired(object sender, EventArgs args)
		{
			// An empty balloon with a zero timeout replaces any shown one, and stopping the timer
			// keeps a pending one from appearing.
			notifyIcon.ShowBalloon("", "", NotifyIconEx.NotifyInfoFlags.None, 0);
			downloadTimer.Stop();
		}
		private void onSendMessage(object sender, EventArgs args)
		{
			new SendMessageForm(session.Client).Show();
		}
		private void onShowAbout(object sender, EventArgs args)
		{
			new About().Show();
		}
		private void onShowHelp(object sender, EventArgs args)
		{
			// The help location comes from the translation table, is resolved by the language
			// settings, then opened.
			ZimSession.OpenDocument(session.Languages.ResolvePath(session.Languages.TranslationFor("Help-File", "http://www.zimhelp.example/zim/help")));
		}
		private void onChangeCredentials(object sender, EventArgs args)
		{
			session.Connect(true);
		}
		private void onManageContacts(object sender, EventArgs args)
		{
			contacts.Show();
			contacts.Activate();
		}
		/// <summary>
		/// Zero when muted, otherwise the interval set in the sound form.
		/// </summary>
		public int SoundInterval { get { return SoundForm.Muted ? 0 : SoundForm.Interval; } }
		/// <summary>
		/// A hidden or missing sound form is replaced by a new one, so values are read from a fresh
		/// form unless the form is on screen.
		/// </summary>
		public SoundForm SoundForm { get { return (sf != null && sf.Visible ? sf : sf = new SoundForm()); } }
		SoundForm sf;
		private void onSoundAlert(object sender, EventArgs args)
		{
			SoundForm.Show();
			SoundForm.Activate();
		}
		private void onExit(object sender, EventArgs args)
		{
			Dispose();
			Application.Exit();
		}

		public void ShowTranslatedError(string translationKey)
		{
			// The key is translated first, so callers pass keys, not text.
			ShowError(ZimSession.Instance.Languages.TranslationFor(translationKey));
		}
		public void ShowError(string message)
		{
			MessageBox.Show(this, 
				message, 
				ZimSession.Instance.Languages.TranslationFor("ZimError"), 
				MessageBoxButtons.OK, 
				MessageBoxIcon.Error);
		}

		bool firstTime = true;
		private void ZimUI_Load(object sender, EventArgs e)
		{
			// Hooked here, not in the constructor, so the hide check below only follows loading.
			Activated += new EventHandler(ZimUI_Activated);
		}
		private void ZimUI_Activated(object sender, EventArgs e)
		{
			// Hides the form on its first activation, leaving only the tray icon.
			if (firstTime) {
				Visible = false;
				firstTime = false;
			}
		}
		public void DownloadStarted()
		{
			// If progress is already shown it is brought forward and a pending balloon is
			// cancelled; otherwise the three-second timer starts.
			if (zimProgress.Visible)
			{
				zimProgress.Activate();
				downloadTimer.Stop();
			}
			else
			{
				downloadTimer.Start();
			}
		}

		private void downloadTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Rechecked because the progress window may have been opened during the wait; the
			// balloon stays up to 30000 ms.
			if (!zimProgress.Visible)
			{
				notifyIcon.ShowBalloon(
					ZimSession.Instance.Languages.TranslationFor("Download-Pending-Title"), 
					ZimSession.Instance.Languages.TranslationFor("Download-Pending-Msg"),
					NotifyIconEx.NotifyInfoFlags.Info, 
					30000);
			}
			// Stopped so the timer fires once for each DownloadStarted.
			downloadTimer.Stop();
		}

		public void Translate()
		{
			// Rebuilds the menu in the current language and reloads the window icon from the
			// install folder.
			notifyIcon.ContextMenu = populateMenu();
			Icon = new System.Drawing.Icon(System.IO.Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico")); 
		}
	}
}
