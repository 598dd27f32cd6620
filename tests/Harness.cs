// Runs the program as its users do, in this process: ZimSession.Main on a thread of its own,
// signed in as alice through the first-run login dialog; tests act on its windows on that
// thread. Bob is the other account, a plain client of the jabber stand-in.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using jabber;
using jabber.client;
using jabber.protocol.client;
using Xunit;
using Zim;

namespace Zim.Tests
{
	public static class Harness
	{
		public static Thread MainThread;

		/// <summary>Where tests/fakebin/xdg-open notes the files the program opens.</summary>
		public static string Opened = Environment.GetEnvironmentVariable("ZIM_OPENED");


		public static ZimSession Session { get { return ZimSession.Instance; } }

		/// <summary>Starts the program once, answering the first-run login as alice.</summary>
		public static void Start()
		{
			Start(false);
		}

		/// <summary>Starts the program once; with emptyUserFirst, the first-run login is first
		/// answered with no user, its error box is answered, and alice signs in from Tools > Login.</summary>
		public static void Start(bool emptyUserFirst)
		{
			if (MainThread != null)
				return;
			MainThread = new Thread(() => ZimSession.Main(new string[0]));
			MainThread.SetApartmentState(ApartmentState.STA);
			MainThread.IsBackground = true;
			MainThread.Start();
			WebCredentialsDialog login = WaitForForm<WebCredentialsDialog>();
			if (emptyUserFirst)
			{
				login.Invoke(new Action(() => Click(login, "btnOK")));
				Assert.Contains("Invalid JID", AnswerMessageBox("OK"));
				Post(() => ClickMenu(T("Menu-Tools"), T("Menu-Login")));
				login = WaitForForm<WebCredentialsDialog>();
			}
			// The login is asked before the message loop runs, so the dialog's own thread is used.
			login.Invoke(new Action(() =>
			{
				login.User = "alice";
				login.Password = "alicepw";
				login.Persist = true;
				Click(login, "btnOK");
			}));
			WaitFor(() => Session != null && Session.UI != null && Session.UI.IsHandleCreated && Session.Client.IsAuthenticated);
		}

		public static void OnUI(Action action)
		{
			WaitFor(() => Session != null && Session.UI != null && Session.UI.IsHandleCreated, false);
			Session.UI.Invoke(action);
		}

		public static T OnUI<T>(Func<T> f)
		{
			T result = default(T);
			OnUI(() => { result = f(); });
			return result;
		}

		/// <summary>Runs an action that may open a modal window, without waiting for it.</summary>
		public static void Post(Action action)
		{
			Session.UI.BeginInvoke(new Action(() =>
			{
				try { action(); }
				catch (Exception ex) { Console.Error.WriteLine(ex); }
			}));
		}

		public static void WaitFor(Func<bool> condition)
		{
			WaitFor(condition, true);
		}

		public static void WaitFor(Func<bool> condition, int seconds)
		{
			WaitFor(condition, true, seconds);
		}

		private static void WaitFor(Func<bool> condition, bool onUI, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (true)
			{
				bool ok = false;
				try
				{
					if (onUI && Session != null && Session.UI != null && Session.UI.IsHandleCreated)
						Session.UI.Invoke(new Action(() => { ok = condition(); }));
					else
						ok = condition();
				}
				catch (InvalidOperationException) { }
				if (ok)
					return;
				Assert.True(DateTime.Now < end, "timed out waiting");
				Thread.Sleep(100);
			}
		}

		public static T FindForm<T>() where T : Form
		{
			T found = null;
			foreach (Form f in Application.OpenForms)
				if (f is T && f.Visible)
					found = (T) f;
			return found;
		}

		public static T WaitForForm<T>() where T : Form
		{
			T found = null;
			WaitFor(() => (found = FindForm<T>()) != null, false);
			return found;
		}

		/// <summary>Waits for a message box and answers it with the button of that text.</summary>
		public static string AnswerMessageBox(string button)
		{
			string text = null;
			Form box = null;
			WaitFor(() =>
			{
				foreach (Form f in Application.OpenForms)
					if (f.GetType().Name == "MessageBoxForm" && f.Visible)
					{
						text = (string) f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
						foreach (Control c in f.Controls)
							if (c is Button && c.Text == button)
							{
								((Button) c).PerformClick();
								box = f;
								return true;
							}
					}
				return false;
			});
			WaitFor(() => box.IsDisposed || !box.Visible);
			return text;
		}

		public static Control Find(Control parent, string name)
		{
			Control[] found = parent.Controls.Find(name, true);
			return found.Length > 0 ? found[0] : null;
		}

		public static object Field(object o, string name)
		{
			return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		public static void Click(Control parent, string name)
		{
			((Button) Find(parent, name)).PerformClick();
		}

		/// <summary>Clicks the tray menu item at that path of texts.</summary>
		public static void ClickMenu(params string[] path)
		{
			// Opening the tray menu rebuilds it.
			Session.UI.GetType().GetMethod("presenceMenu_Popup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Session.UI, new object[] { null, EventArgs.Empty });
			Menu menu = ((NotifyIconEx) Field(Session.UI, "notifyIcon")).ContextMenu;
			foreach (string text in path)
			{
				MenuItem found = null;
				foreach (MenuItem item in menu.MenuItems)
					if (item.Text == text)
						found = item;
				Assert.True(found != null, "no menu item " + text);
				menu = found;
			}
			((MenuItem) menu).PerformClick();
		}

		public static string T(string key)
		{
			return Session.Languages.TranslationFor(key);
		}
	}

	/// <summary>The other account, signed in with the jabber stand-in.</summary>
	public class Bob : IDisposable
	{
		public JabberClient Client = new JabberClient();
		public ArrayList Messages = ArrayList.Synchronized(new ArrayList());
		public ArrayList Presences = ArrayList.Synchronized(new ArrayList());

		public Bob()
		{
			Client.User = "bob";
			Client.Server = "localhost";
			Client.Password = "bobpw";
			Client.Resource = "test";
			Client.OnMessage += (s, m) => Messages.Add(m.From.Bare + ": " + m.Body);
			Client.OnPresence += (s, p) => Presences.Add(p.From.Bare + " " + p.Type + " " + p.Show);
			Client.Connect();
			Harness.WaitFor(() => Client.IsAuthenticated);
			Client.Presence(PresenceType.available, null, null, 0);
		}

		public void Dispose()
		{
			Client.Close();
		}
	}

	/// <summary>An HTTP server on this machine; each request gets what Handler answers.</summary>
	public class WebServer : IDisposable
	{
		public HttpListener Listener = new HttpListener();
		public string Root;
		public ArrayList Requests = ArrayList.Synchronized(new ArrayList());
		public Action<HttpListenerContext> Handler;

		public WebServer()
		{
			int port = new Random().Next(20000, 40000);
			Root = "http://127.0.0.1:" + port + "/";
			Listener.Prefixes.Add(Root);
			Listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		private void serve()
		{
			while (Listener.IsListening)
			{
				HttpListenerContext c;
				try { c = Listener.GetContext(); }
				catch { return; }
				string body = new StreamReader(c.Request.InputStream).ReadToEnd();
				Requests.Add(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + body + " " + c.Request.Headers["Authorization"]);
				try { Handler(c); }
				catch (Exception ex) { Console.Error.WriteLine(ex); }
				c.Response.Close();
			}
		}

		public static void Send(HttpListenerContext c, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			c.Response.ContentType = "text/plain";
			c.Response.ContentLength64 = bytes.Length;
			c.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		public void Dispose()
		{
			Listener.Stop();
		}
	}

	[CollectionDefinition("Program")]
	public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

	public class ProgramFixture : IDisposable
	{
		public ProgramFixture()
		{
			Harness.Start();
		}

		public void Dispose()
		{
			Harness.Post(() => Harness.ClickMenu(Harness.T("Menu-Exit")));
			Harness.MainThread.Join(20000);
		}
	}
}
