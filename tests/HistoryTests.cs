/*
 * Tests for the download history window. Each test logs entries straight into Storage as the
 * downloader does, opens ZimHistory from the tray menu, and filters it by a sender used only in
 * that test. They read the private listView and status panels, and they click buttons or call the
 * column-click handler directly. Between them they check paging, the step setting, search, sorting
 * and removal.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zim;

namespace Zim.Tests
{
	[Collection("Program")]
	public class History
	{
		/// <summary>Logs count downloads from one sender, as the downloader does, and opens the
		/// history filtered on that sender.</summary>
		private static ZimHistory logAndOpen(string sender, int count)
		{
			// The first entry is "Saved" and the rest "Done". Each URL ends in a letter and the
			// index, the letter cycling every 26 (i = 29 gives 29 % 26 = 3, so "d29"). Entry i is
			// 1024·i bytes, shown as i KB.
			for (int i = 0; i < count; i++)
				Harness.Session.Storage.LogDownload(i == 0 ? "Saved" : "Done", sender + "@localhost", "http://history.example/" + sender + "/" + (char) ('a' + i % 26) + i, "/tmp/f" + i + ".txt", "text/plain", 1024 * i);
			Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Zim-History")));
			ZimHistory history = Harness.WaitForForm<ZimHistory>();
			Harness.OnUI(() => Harness.Find(history, "txtSearch").Text = sender);
			return history;
		}

		private static ListView list(ZimHistory history)
		{
			return (ListView) Harness.Field(history, "listView");
		}

		/// <summary>
		/// Reads list items, so callers wrap it in OnUI.
		/// </summary>
		private static string[] column(ZimHistory history, int col)
		{
			ListView lv = list(history);
			string[] cells = new string[lv.Items.Count];
			for (int i = 0; i < cells.Length; i++)
				cells[i] = lv.Items[i].SubItems[col].Text;
			return cells;
		}

		[Fact]
		public void TheHistoryListsPagesAndFiltersLoggedDownloads()
		{
			ZimHistory history = logAndOpen("henry", 30);
			// The default page holds 25 of the 30 entries, newest first, so the top row is i = 29.
			Assert.Equal(25, Harness.OnUI(() => list(history).Items.Count));
			Assert.Equal("http://history.example/henry/d29", Harness.OnUI(() => column(history, 2)[0]));
			Assert.Equal("henry", Harness.OnUI(() => column(history, 1)[0]));
			Assert.Equal("Total: 30", Harness.OnUI(() => ((StatusBarPanel) Harness.Field(history, "statusTotal")).Text));

			Harness.OnUI(() => Harness.Click(history, "btnNext"));
			// The next page holds the other 5; the last of them, i = 0, is the "Saved" entry,
			// shown grey with the translated action.
			Assert.Equal(5, Harness.OnUI(() => list(history).Items.Count));
			ListViewItem saved = Harness.OnUI(() => list(history).Items[4]);
			Assert.Equal(Harness.T("Action-Saved"), saved.Text);
			Assert.Equal(Color.DarkGray, saved.ForeColor);

			Harness.OnUI(() => ((NumericUpDown) Harness.Find(history, "numStep")).Value = 50);
			// A step of 50 fits all 30 entries on one page and is saved as a preference.
			Assert.Equal(30, Harness.OnUI(() => list(history).Items.Count));
			Assert.Equal("50", Harness.Session.Storage.GetPref("history.paginator.step"));
			// i = 26 wraps back to 'a', so "henry/a26" matches exactly one URL.
			Harness.OnUI(() => Harness.Find(history, "txtSearch").Text = "henry/a26");
			Assert.Equal(new string[] { "http://history.example/henry/a26" }, Harness.OnUI(() => column(history, 2)));
		}

		[Fact]
		public void ClickingAColumnSortsByItAndAgainTurnsTheOrder()
		{
			ZimHistory history = logAndOpen("irene", 5);
			// Column 4 is the size; the first click sorts ascending (0 to 4 KB) and a second click
			// reverses it.
			Harness.OnUI(() => typeof(ZimHistory).GetMethod("listView_ColumnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(history, new object[] { null, new ColumnClickEventArgs(4) }));
			string[] sizes = Harness.OnUI(() => column(history, 4));
			Assert.Equal(new string[] { "0 KB", "1 KB", "2 KB", "3 KB", "4 KB" }, sizes);
			Harness.OnUI(() => typeof(ZimHistory).GetMethod("listView_ColumnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(history, new object[] { null, new ColumnClickEventArgs(4) }));
			Array.Reverse(sizes);
			Assert.Equal(sizes, Harness.OnUI(() => column(history, 4)));
		}

		[Fact]
		public void RemoveAsksThenDeletesTheSelectedEntries()
		{
			ZimHistory history = logAndOpen("jack", 3);
			Harness.OnUI(() =>
			{
				list(history).Items[0].Selected = true;
				list(history).Items[1].Selected = true;
			});
			Assert.Equal("Selected: 2", Harness.OnUI(() => ((StatusBarPanel) Harness.Field(history, "statusSelected")).Text));
			// Posted because Remove first asks in a modal box, which is answered Yes below.
			Harness.Post(() => Harness.Click(history, "btnRemove"));
			Harness.AnswerMessageBox("Yes");
			// Two of jack's three entries are deleted from storage, and the list keeps the one
			// left.
			Harness.WaitFor(() => Harness.Session.Storage.GetHistoryCount("jack") == 1);
			Assert.Equal(1, Harness.OnUI(() => list(history).Items.Count));
		}
	}
}
