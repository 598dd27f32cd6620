using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;

using jabber;
using jabber.client;
using jabber.protocol.client;
using jabber.protocol.iq;

namespace Zim
{
	/// <summary>
	/// The program's session: its store, languages, configuration, Jabber client and tray UI.
	/// </summary>
	public class ZimSession
	{
		public enum Presence { Offline, Online, Away, ExtendedAway, DnD }

		/// <summary>
		/// Offline comes last: the presence menu leaves out the last entry.
		/// </summary>
		public static readonly Presence[] AllPresences = new Presence[] { Presence.Online, Presence.Away, Presence.ExtendedAway, Presence.DnD, Presence.Offline };

		private const string PREF_USER = "jabber.user";
		private const string PREF_PASSWORD = "jabber.password";

		private static ZimSession instance;

		private DataStore storage;
		private LanguageSettings languages;
		private ZimUI ui;
		private JabberClient client;
		private RosterManager rosterManager;
		private IContainer components = new Container();
		private Presence currentPresence = Presence.Offline;
		private Presence wantedPresence = Presence.Online;
		private string password;
		private Hashtable loginTried = new Hashtable();

		public static ZimSession Instance { get { return instance; } }
		public DataStore Storage { get { return storage; } }
		public LanguageSettings Languages { get { return languages; } }
		public ZimConfig Config { get { return ZimConfig.Instance; } }
		public ZimUI UI { get { return ui; } }
		public JabberClient Client { get { return client; } }
		public RosterManager Roster { get { return rosterManager; } }

		[STAThread]
		public static void Main(string[] args)
		{
			ZimSession session = new ZimSession();
			// Under Mono a form with no client height gets a negative window height, and drawing
			// its border stops the message loop: the tray form is given one pixel.
			session.UI.ClientSize = new System.Drawing.Size(session.UI.ClientSize.Width, 1);
			session.Connect(false);
			Application.Run(session.UI);
			session.Client.Close();
		}

		public ZimSession()
		{
			instance = this;
			storage = new DataStore(Config.resolvePath("zim.db"));
			languages = new LanguageSettings(Config.InstallPath, storage.GetPref("language", ""));

			client = new JabberClient();
			client.OnAuthenticate += new bedrock.ObjectHandler(client_OnAuthenticate);
			client.OnAuthError += new bedrock.ObjectHandler(client_OnAuthError);
			client.OnDisconnect += new bedrock.ObjectHandler(client_OnDisconnect);
			client.OnError += new bedrock.ExceptionHandler(client_OnError);
			client.OnMessage += new MessageHandler(client_OnMessage);
			rosterManager = new RosterManager(components);
			rosterManager.Client = client;
			rosterManager.OnRosterItem += new RosterItemHandler(rosterManager_OnRosterItem);

			ui = new ZimUI(this);
			// The contacts form is the client's InvokeControl but is not shown at start: its
			// handle is made here so that Jabber events run on this thread.
			IntPtr handle = ((Control) client.InvokeControl).Handle;
		}

		public Presence CurrentPresence
		{
			get { return currentPresence; }
			set
			{
				if (value == Presence.Offline)
				{
					client.Close();
				}
				else
				{
					wantedPresence = value;
					if (!client.IsAuthenticated)
					{
						// The presence is sent and shown once signed in.
						Connect(false);
						return;
					}
					sendPresence(value);
				}
				showPresence(value);
			}
		}

		private void showPresence(Presence presence)
		{
			currentPresence = presence;
			ui.updatePresence(presence, "Zim - " + languages.TranslationFor("Presence-" + presence, presence.ToString()));
		}

		private void sendPresence(Presence presence)
		{
			string show = null;
			switch (presence)
			{
				case Presence.Away: show = "away"; break;
				case Presence.ExtendedAway: show = "xa"; break;
				case Presence.DnD: show = "dnd"; break;
			}
			client.Presence(PresenceType.available, null, show, 0);
		}

		/// <summary>
		/// Asks for the login when ask is set or when none is kept, keeps it, and signs in.
		/// </summary>
		public void Connect(bool ask)
		{
			string user = storage.GetPref(PREF_USER);
			string keptPassword = storage.GetPref(PREF_PASSWORD);
			string pw = password != null ? password : keptPassword;
			if (ask || user == null || pw == null)
			{
				WebCredentialsDialog dlg = new WebCredentialsDialog();
				dlg.URL = Config.DefaultJabberDomain;
				dlg.User = user;
				dlg.Password = pw;
				dlg.Persist = keptPassword != null;
				if (dlg.ShowDialog() != DialogResult.OK)
					return;
				user = dlg.User;
				pw = dlg.Password;
				storage.SetPref(PREF_USER, user);
				storage.SetPref(PREF_PASSWORD, dlg.Persist ? pw : null);
			}
			password = pw;
			JID jid;
			try
			{
				jid = new JID(Config.email2jid(user));
			}
			catch (Exception ex)
			{
				ShowError(ex.Message);
				return;
			}
			client.Close();
			client.User = jid.User;
			client.Server = jid.Server;
			client.Password = pw;
			client.Connect();
		}

		private void client_OnAuthenticate(object sender)
		{
			sendPresence(wantedPresence);
			showPresence(wantedPresence);
		}

		private void client_OnAuthError(object sender)
		{
			showPresence(Presence.Offline);
			ShowError(languages.TranslationFor("Error-Login"));
		}

		private void client_OnDisconnect(object sender)
		{
			showPresence(Presence.Offline);
		}

		private void client_OnError(object sender, Exception ex)
		{
			Log("Jabber error: " + ex);
			showPresence(Presence.Offline);
			ShowError(ex.Message);
		}

		private static string bare(string jid)
		{
			return jid.Split('/')[0];
		}

		private void rosterManager_OnRosterItem(object sender, Item ri)
		{
			storage.SaveGroups(ri.JID.Bare, ri.Subscription == Subscription.remove ? new string[0] : ri.GetGroups());
		}

		/// <summary>
		/// A body that is a URL is a shared URL: it is queued and shown with the alert. Any other
		/// body is chat, shown in the sender's chat window.
		/// </summary>
		private void client_OnMessage(object sender, jabber.protocol.client.Message msg)
		{
			string body = msg.Body;
			if (msg.Type == MessageType.error || body == null || msg.From == null)
				return;
			string from = msg.From.ToString();
			body = body.Trim();
			if (!languages.IsURL(body))
			{
				ShowChatForm(bare(from)).Receive(msg.Body);
				return;
			}
			storage.EnqueueDownload(body, from);
			new ZimEventDialog(bare(from), String.Join(", ", groupsOf(msg.From)), body, null, new EventHandler(eventDialog_Closed), ui);
		}

		/// <summary>
		/// The contact's groups on the roster; none when it is not on the roster.
		/// </summary>
		private string[] groupsOf(JID jid)
		{
			Item item = rosterManager[jid];
			return item == null ? new string[0] : item.GetGroups();
		}

		private void eventDialog_Closed(object sender, EventArgs e)
		{
			ZimEventDialog dlg = (ZimEventDialog) sender;
			if (!dlg.Choosen)
				return;
			if (dlg.DialogResult == DialogResult.OK)
			{
				StartDownload(dlg.Url, dlg.JID);
				storage.DequeueDownload(dlg.Url, dlg.JID);
			}
			else if (dlg.DialogResult == DialogResult.Cancel)
			{
				storage.DequeueDownload(dlg.Url, dlg.JID);
			}
			else if (dlg.DialogResult == DialogResult.Ignore)
			{
				string[] groups = groupsOf(new JID(dlg.JID));
				ui.ZimQueue.Show();
				ui.ZimQueue.SelectGroup(groups.Length > 0 ? groups[0] : null);
				ui.ZimQueue.Activate();
			}
		}

		public ChatForm ShowChatForm(string jid)
		{
			ChatForm chat = ChatForm.GetChatForm(bare(jid));
			chat.Show();
			chat.Activate();
			return chat;
		}

		public void StartDownload(string url, string jid)
		{
			new Downloader(this, url, jid);
		}

		public WebRequest CreateWebRequest(string url)
		{
			WebRequest req = WebRequest.Create(url);
			req.Credentials = Config.WebCredentials;
			return req;
		}

		/// <summary>
		/// The first time a server asks, the Jabber login is put in the credentials for it and
		/// true says to try again with it. After that, false, and creds holds what to offer in the
		/// credentials dialog.
		/// </summary>
		public bool PrepareCredentials(Uri uri, out NetworkCredential creds)
		{
			string server = uri.GetLeftPart(UriPartial.Authority);
			string user = storage.GetPref(PREF_USER);
			if (!loginTried.ContainsKey(server) && user != null && password != null)
			{
				loginTried[server] = true;
				storage.SaveCredentials(new Uri(server), user, password, false);
				creds = null;
				return true;
			}
			creds = Config.WebCredentials.GetCredential(uri, "Basic");
			if (creds == null)
				creds = new NetworkCredential(user, password);
			return false;
		}

		public void Log(string message)
		{
			Console.Error.WriteLine(message);
		}

		/// <summary>
		/// Callers on download threads are handed on to the UI thread.
		/// </summary>
		public void ShowError(string message)
		{
			if (ui.InvokeRequired)
				ui.BeginInvoke(new ShowErrorDelegate(ui.ShowError), new object[] { message });
			else
				ui.ShowError(message);
		}

		private delegate void ShowErrorDelegate(string message);

		public static void ShowCannotOpenError(string resource)
		{
			instance.ShowError(instance.languages.TranslationFor("Error-Cannot-Open").Replace("%RESOURCE%", resource));
		}

		public static void ShowCannotOpenError(string resource, string message)
		{
			instance.ShowError(instance.languages.TranslationFor("Error-Cannot-Open").Replace("%RESOURCE%", resource) + "\n" + message);
		}

		public static void OpenDocument(string file)
		{
			try
			{
				// Mono runs a document as a program, so on Unix it is handed to the desktop's opener.
				if (Environment.OSVersion.Platform == PlatformID.Unix)
					Process.Start("xdg-open", "\"" + file + "\"");
				else
					Process.Start(file);
			}
			catch (Exception ex)
			{
				ShowCannotOpenError(file, ex.Message);
			}
		}

		public void sendMessage(string jid, string body)
		{
			client.Message(jid, body);
		}
	}
}
