/*
 * End-to-end tests of a URL sent by the Bob client. The URL is queued and raises an alert dialog;
 * once accepted, it is downloaded from a local WebServer, shown as a DownloadProgress row and
 * logged in the history. The public static helpers are also used by other test classes.
 * WaitForAlert polls the open forms for the alert, Actions reads the history actions for a URL,
 * Row searches the progress window's controls, and ShareAndAccept chains the message, the alert,
 * the accept click and the row lookup. The tests cover basic authentication after a 401,
 * cancelling, reuse of row ids after history removal, and saving and clearing a row.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zim;

namespace Zim.Tests
{
	[Collection("Program")]
	public class SharedUrls
	{
		/// <summary>
		/// Scans Application.OpenForms on each poll. An alert that matches the URL but is not yet
		/// visible is not taken, so the caller can click it at once.
		/// </summary>
		public static ZimEventDialog WaitForAlert(string url)
		{
			ZimEventDialog found = null;
			Harness.WaitFor(() =>
			{
				foreach (Form f in Application.OpenForms)
					if (f is ZimEventDialog && ((ZimEventDialog) f).Url == url && f.Visible)
						found = (ZimEventDialog) f;
				return found != null;
			});
			return found;
		}

		public static string[] Actions(string url)
		{
			ArrayList actions = new ArrayList();
			// Reads history through GetHistoryReader with the URL as filter and returns the action
			// column of each row in reader order. An empty array means the URL has no history
			// entry.
			using (IDataReader r = Harness.Session.Storage.GetHistoryReader(0, 0, "9", url))
				while (r.Read())
					actions.Add(Convert.ToString(r["action"]));
			return (string[]) actions.ToArray(typeof(string));
		}

		public static DownloadProgress Row(string url)
		{
			return findRow(Harness.Session.UI.Progress, url);
		}

		/// <summary>
		/// Recurses into every child control, so rows inside containers are found. Returns the
		/// first match, or null if there is none.
		/// </summary>
		private static DownloadProgress findRow(Control parent, string url)
		{
			foreach (Control c in parent.Controls)
			{
				if (c is DownloadProgress && ((DownloadProgress) c).Url == url)
					return (DownloadProgress) c;
				DownloadProgress found = findRow(c, url);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>Bob shares a URL; it is accepted from the alert and downloaded.</summary>
		public static DownloadProgress ShareAndAccept(Bob bob, string url)
		{
			bob.Client.Message("alice@localhost", url);
			ZimEventDialog alert = WaitForAlert(url);
			Harness.OnUI(() => Harness.Click(alert, "acceptButton"));
			DownloadProgress row = null;
			// Polls until the accepted download has a progress row, then clicks the downloads menu
			// item and returns that row.
			Harness.WaitFor(() => (row = Row(url)) != null);
			Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Zim-Downloads")));
			return row;
		}

		/// <summary>
		/// While the alert waits, its label ends with the sender's user name and the URL is queued
		/// exactly once. After the accept click, history reaches Done, the queue entry is gone, and
		/// the file at Harness.Opened must mention the downloaded file's name.
		/// </summary>
		[Fact]
		public void ASharedUrlIsQueuedAlertedAcceptedDownloadedAndLogged()
		{
			using (Bob bob = new Bob())
			using (WebServer web = new WebServer())
			{
				web.Handler = c => WebServer.Send(c, "hello");
				string url = web.Root + "shared.txt";
				bob.Client.Message("alice@localhost", url);
				ZimEventDialog alert = WaitForAlert(url);
				Assert.EndsWith("bob", Harness.OnUI(() => Harness.Find(alert, "jidLabel").Text));
				Assert.Single(Harness.Session.Storage.SearchQueue(url));
				Harness.OnUI(() => Harness.Click(alert, "acceptButton"));
				Harness.WaitFor(() => Array.IndexOf(Actions(url), "Done") >= 0);
				Harness.WaitFor(() => File.Exists(Harness.Opened) && File.ReadAllText(Harness.Opened).Contains("shared.txt"));
				Assert.Empty(Harness.Session.Storage.SearchQueue(url));
				DownloadProgress row = Row(url);
				Assert.True(Harness.OnUI(() => row.IsDone));
				Assert.Equal("hello", File.ReadAllText(row.LocalFile));
			}
		}

		[Fact]
		public void AnAnswer401TriesTheLoginThenAsksAndDownloadsAgain()
		{
			using (Bob bob = new Bob())
			using (WebServer web = new WebServer())
			{
				string wanted = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("carol:secret"));
				// Answers 401 with a Basic challenge unless the Authorization header equals
				// wanted, so the download only succeeds once the dialog's credentials are used.
				web.Handler = c =>
				{
					if (c.Request.Headers["Authorization"] != wanted)
					{
						c.Response.StatusCode = 401;
						c.Response.AddHeader("WWW-Authenticate", "Basic realm=\"test\"");
						return;
					}
					WebServer.Send(c, "private");
				};
				string url = web.Root + "private/file.txt";
				bob.Client.Message("alice@localhost", url);
				ZimEventDialog alert = WaitForAlert(url);
				Harness.OnUI(() => Harness.Click(alert, "acceptButton"));
				// By the time the credentials dialog opens, a request carrying the stored
				// account's Basic header must have been logged. The dialog's URL is the folder of
				// the file, compared without a trailing slash.
				WebCredentialsDialog dlg = Harness.WaitForForm<WebCredentialsDialog>();
				string alice = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("alice:alicepw"));
				Assert.Contains(web.Requests.ToArray(), r => ((string) r).EndsWith(alice));
				Assert.Equal(web.Root + "private", Harness.OnUI(() => dlg.URL).TrimEnd('/'));
				Harness.OnUI(() =>
				{
					dlg.User = "carol";
					dlg.Password = "secret";
					Harness.Click(dlg, "btnOK");
				});
				Harness.WaitFor(() => Array.IndexOf(Actions(url), "Done") >= 0);
				Assert.Equal("private", File.ReadAllText(Row(url).LocalFile));
			}
		}

		[Fact]
		public void CancelStopsADownloadAsInterrupted()
		{
			using (Bob bob = new Bob())
			using (WebServer web = new WebServer())
			{
				// Declares 1 << 24 = 16,777,216 bytes and writes 4096 chunks of 4096 bytes with a
				// 50 ms pause after each, about 205 s in all, so the download is still running
				// when cancel is clicked.
				web.Handler = c =>
				{
					c.Response.ContentLength64 = 1 << 24;
					byte[] chunk = new byte[4096];
					for (int i = 0; i < 4096; i++)
					{
						c.Response.OutputStream.Write(chunk, 0, chunk.Length);
						Thread.Sleep(50);
					}
				};
				string url = web.Root + "big.bin";
				DownloadProgress row = ShareAndAccept(bob, url);
				// Waits for both a Started entry and progress under 100, so the cancel lands
				// mid-transfer. History must then record Interrupted, and the row must be both
				// cancelled and done.
				Harness.WaitFor(() => row.Progress < 100 && Array.IndexOf(Actions(url), "Started") >= 0);
				Harness.OnUI(() => Harness.Click(row, "button"));
				Harness.WaitFor(() => Array.IndexOf(Actions(url), "Interrupted") >= 0);
				Assert.True(Harness.OnUI(() => row.Cancelled && row.IsDone));
			}
		}

		/// <summary>Removes the newest history entry of that URL in the history window.</summary>
		private static void removeFromHistory(string url)
		{
			Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Zim-History")));
			ZimHistory history = Harness.WaitForForm<ZimHistory>();
			Harness.OnUI(() =>
			{
				Harness.Find(history, "txtSearch").Text = url;
				((ListView) Harness.Field(history, "listView")).Items[0].Selected = true;
			});
			// Remove is posted so that the confirmation box it raises can be answered by
			// AnswerMessageBox. The helper returns once the URL has no history row left.
			Harness.Post(() => Harness.Click(history, "btnRemove"));
			Harness.AnswerMessageBox("Yes");
			Harness.WaitFor(() => Actions(url).Length == 0);
		}

		/// <summary>
		/// Once the first download's history entry is removed, the next download gets the same row
		/// id. It must still get a progress row of its own that reaches Done with its own content;
		/// the server echoes the request path, so the content shows which URL was fetched.
		/// </summary>
		[Fact]
		public void ADownloadGivenTheIdOfARemovedHistoryEntryGetsItsOwnRowAndEndsDone()
		{
			using (Bob bob = new Bob())
			using (WebServer web = new WebServer())
			{
				web.Handler = c => WebServer.Send(c, c.Request.Url.AbsolutePath);
				string first = web.Root + "first.txt", second = web.Root + "second.txt", third = web.Root + "third.txt";
				DownloadProgress firstRow = ShareAndAccept(bob, first);
				Harness.WaitFor(() => Array.IndexOf(Actions(first), "Done") >= 0);
				removeFromHistory(first);
				DownloadProgress secondRow = ShareAndAccept(bob, second);
				Harness.WaitFor(() => Array.IndexOf(Actions(second), "Done") >= 0);
				Assert.Equal(Harness.OnUI(() => firstRow.RowId), Harness.OnUI(() => secondRow.RowId));
				Assert.Equal("/second.txt", File.ReadAllText(secondRow.LocalFile));

				// A row the user cleared does not stop the next download under its id either.
				Harness.OnUI(() => Harness.Click(secondRow, "clearButton"));
				removeFromHistory(second);
				DownloadProgress thirdRow = ShareAndAccept(bob, third);
				Harness.WaitFor(() => Array.IndexOf(Actions(third), "Done") >= 0);
				Assert.Equal(Harness.OnUI(() => firstRow.RowId), Harness.OnUI(() => thirdRow.RowId));
			}
		}

		/// <summary>
		/// Save records a Saved action and puts the file in the store, so RetrieveFile with the row
		/// id returns a file with the same content. Clear then removes the row from the progress
		/// window and deletes its local file.
		/// </summary>
		[Fact]
		public void SaveKeepsTheFileInTheStoreAndClearRemovesTheRow()
		{
			using (Bob bob = new Bob())
			using (WebServer web = new WebServer())
			{
				web.Handler = c => WebServer.Send(c, "keep me");
				string url = web.Root + "keep.txt";
				DownloadProgress row = ShareAndAccept(bob, url);
				Harness.WaitFor(() => Array.IndexOf(Actions(url), "Done") >= 0);
				Harness.OnUI(() => Harness.Click(row, "saveButton"));
				Harness.WaitFor(() => Array.IndexOf(Actions(url), "Saved") >= 0);
				long rowid = Harness.OnUI(() => row.RowId);
				Assert.Equal("keep me", File.ReadAllText(Harness.Session.Storage.RetrieveFile(rowid)));
				string file = row.LocalFile;
				Harness.OnUI(() => Harness.Click(row, "clearButton"));
				Assert.Null(Harness.OnUI(() => Row(url)));
				Assert.False(File.Exists(file));
			}
		}
	}
}
