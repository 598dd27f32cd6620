/*
 * Drives the queue window (RolodexUI) from the tray menu and checks its group tabs, its list of
 * queued URLs, its accept and cancel buttons, reordering rows by drag and drop, and the thumb
 * wheel that rotates tabs. Each test seeds the shared DataStore first and then calls open, which
 * clicks the menu, waits for the form and runs UpdateData. The private helpers read the window's
 * tabs and listView fields by name and turn them into string arrays, so the assertions compare
 * plain text. The Program collection keeps these tests from running in parallel with the others
 * that share the session.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zim;

namespace Zim.Tests
{
	[Collection("Program")]
	public class Queue
	{
		/// <summary>
		/// Returns the window only after UpdateData has run on it, so callers can read its tabs and
		/// rows at once.
		/// </summary>
		private static RolodexUI open()
		{
			Harness.OnUI(() => Harness.ClickMenu(Harness.T("Queue-Title")));
			RolodexUI queue = Harness.WaitForForm<RolodexUI>();
			Harness.OnUI(() => queue.UpdateData());
			return queue;
		}

		private static TabControl tabs(RolodexUI queue)
		{
			return (TabControl) Harness.Field(queue, "tabs");
		}

		private static ListView list(RolodexUI queue)
		{
			return (ListView) Harness.Field(queue, "listView");
		}

		/// <summary>
		/// Reads the second column of each row, which holds the URL, in display order. The first
		/// column holds the sender's user name, as the Work check below shows.
		/// </summary>
		private static string[] urls(RolodexUI queue)
		{
			ArrayList found = new ArrayList();
			foreach (ListViewItem item in list(queue).Items)
				found.Add(item.SubItems[1].Text);
			return (string[]) found.ToArray(typeof(string));
		}

		private static string[] tabNames(RolodexUI queue)
		{
			ArrayList found = new ArrayList();
			foreach (TabPage page in tabs(queue).TabPages)
				found.Add(page.Text);
			return (string[]) found.ToArray(typeof(string));
		}

		/// <summary>
		/// Three URLs are queued: one from a contact in Work whose address carries a resource after
		/// the slash, one from a contact in Family, and one from a contact with no saved group.
		/// </summary>
		[Fact]
		public void QueuedUrlsShowUnderTheirGroupsAndAcceptedOnesLeaveTheStore()
		{
			using (WebServer web = new WebServer())
			{
				web.Handler = c => WebServer.Send(c, "queued");
				DataStore store = Harness.Session.Storage;
				store.SaveGroups("carol@localhost", new string[] { "Work" });
				store.SaveGroups("dave@localhost", new string[] { "Family" });
				store.EnqueueDownload(web.Root + "work.txt", "carol@localhost/home");
				store.EnqueueDownload(web.Root + "family.txt", "dave@localhost");
				store.EnqueueDownload(web.Root + "nogroup.txt", "eve@localhost");
				RolodexUI queue = open();
				Assert.Contains("Work", Harness.OnUI(() => tabNames(queue)));
				Assert.Contains("Family", Harness.OnUI(() => tabNames(queue)));

				// The empty group name lists senders that have no group. Contains is used here
				// rather than Equal because other tests may leave entries under it.
				Harness.OnUI(() => queue.SelectGroup(""));
				Assert.Contains(web.Root + "nogroup.txt", Harness.OnUI(() => urls(queue)));
				Harness.OnUI(() => queue.SelectGroup("Family"));
				Assert.Equal(new string[] { web.Root + "family.txt" }, Harness.OnUI(() => urls(queue)));
				Harness.OnUI(() => queue.SelectGroup("Work"));
				Assert.Equal(new string[] { web.Root + "work.txt" }, Harness.OnUI(() => urls(queue)));
				// The first column shows only the bare user name, with the domain and the resource
				// of the sender address dropped.
				Assert.Equal("carol", Harness.OnUI(() => list(queue).Items[0].Text));

				// Accept stays disabled until a row is selected.
				Assert.False(Harness.OnUI(() => Harness.Find(queue, "btnAccept").Enabled));
				Harness.OnUI(() => list(queue).Items[0].Selected = true);
				Assert.True(Harness.OnUI(() => Harness.Find(queue, "btnAccept").Enabled));
				// Accepting removes the row from the list and the entry from the store, and the
				// download then runs until history records Done. The % signs act as wildcards in
				// SearchQueue's pattern.
				Harness.OnUI(() => Harness.Click(queue, "btnAccept"));
				Assert.Empty(Harness.OnUI(() => urls(queue)));
				Assert.Empty(store.SearchQueue("%work.txt%"));
				Harness.WaitFor(() => Array.IndexOf(SharedUrls.Actions(web.Root + "work.txt"), "Done") >= 0);

				// Cancel also takes the entry out of the store, and no download is awaited.
				Harness.OnUI(() => queue.SelectGroup("Family"));
				Harness.OnUI(() => list(queue).Items[0].Selected = true);
				Harness.OnUI(() => Harness.Click(queue, "btnCancel"));
				Assert.Empty(store.SearchQueue("%family.txt%"));
			}
		}

		/// <summary>
		/// The pause between entries keeps their queue order as first, second, third, which the
		/// first assertion checks.
		/// </summary>
		[Fact]
		public void DraggingARowOntoAnotherKeepsTheNewOrderInTheStore()
		{
			DataStore store = Harness.Session.Storage;
			store.SaveGroups("frank@localhost", new string[] { "Order" });
			foreach (string name in new string[] { "first", "second", "third" })
			{
				store.EnqueueDownload("http://example.invalid/" + name, "frank@localhost");
				System.Threading.Thread.Sleep(20);
			}
			RolodexUI queue = open();
			Harness.OnUI(() => queue.SelectGroup("Order"));
			Assert.Equal(new string[] { "http://example.invalid/first", "http://example.invalid/second", "http://example.invalid/third" }, Harness.OnUI(() => urls(queue)));
			// The drop is simulated directly: draggedItem is set through reflection, as a drag
			// start would set it, and listView_DragDrop is called with a point inside the top row,
			// given in screen coordinates. Dropping the third row onto the first moves it in
			// front, so the order becomes third, first, second.
			Harness.OnUI(() =>
			{
				ListView lv = list(queue);
				typeof(RolodexUI).GetField("draggedItem", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(queue, lv.Items[2]);
				Rectangle b = lv.Items[0].Bounds;
				Point p = lv.PointToScreen(new Point(b.X + 4, b.Y + b.Height / 2));
				typeof(RolodexUI).GetMethod("listView_DragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(queue, new object[] { lv,
					new DragEventArgs(new DataObject(lv.Items[2]), 0, p.X, p.Y, DragDropEffects.Move, DragDropEffects.Move) });
			});
			string[] expected = { "http://example.invalid/third", "http://example.invalid/first", "http://example.invalid/second" };
			Assert.Equal(expected, Harness.OnUI(() => urls(queue)));
			// GetQueue must return the same order the list shows, so the new order is kept in the
			// store.
			Hashtable[] stored = store.GetQueue("Order");
			Assert.Equal(expected, Array.ConvertAll(stored, h => Convert.ToString(h["url"])));
		}

		/// <summary>
		/// Three groups are added so there are tabs to rotate. The wheel is rolled up to Max, and
		/// one more roll wraps it to 0. Each tab then moves one place left: with tabs A, B, C
		/// before, the tabs read B, C, A after.
		/// </summary>
		[Fact]
		public void TheWheelRotatesUnpinnedTabsByOneAndWrapsByOne()
		{
			DataStore store = Harness.Session.Storage;
			foreach (string g in new string[] { "Wheel A", "Wheel B", "Wheel C" })
				store.SaveGroups(g.Replace(" ", "") + "@localhost", new string[] { g });
			RolodexUI queue = open();
			ThumbWheel wheel = (ThumbWheel) Harness.Field(queue, "thumbWheel");
			Harness.OnUI(() => { while (wheel.Value != wheel.Max) wheel.Roll(1); });
			string[] before = Harness.OnUI(() => tabNames(queue));
			Harness.OnUI(() => wheel.Roll(1));
			Assert.Equal(0, Harness.OnUI(() => wheel.Value));
			string[] after = Harness.OnUI(() => tabNames(queue));
			int n = before.Length;
			for (int i = 0; i < n; i++)
				Assert.Equal(before[(i + 1) % n], after[i]);

			// The tab click handler is invoked directly, with the cursor placed over the second
			// tab, and that tab must then show image index 1. After two more rolls it stays at
			// index 1 while the other tabs move. Its image index is reset to 0 at the end.
			Harness.OnUI(() =>
			{
				TabControl t = tabs(queue);
				t.SelectedIndex = 1;
				Rectangle r = t.GetTabRect(1);
				Cursor.Position = t.PointToScreen(new Point(r.Left + 4, r.Top + r.Height / 2));
				typeof(RolodexUI).GetMethod("tabs_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(queue, new object[] { t, EventArgs.Empty });
			});
			Assert.Equal(1, Harness.OnUI(() => tabs(queue).TabPages[1].ImageIndex));
			string pinned = after[1];
			Harness.OnUI(() => { wheel.Roll(1); wheel.Roll(1); });
			string[] rolled = Harness.OnUI(() => tabNames(queue));
			Assert.Equal(pinned, rolled[1]);
			Assert.NotEqual(after, rolled);
			Harness.OnUI(() => tabs(queue).TabPages[1].ImageIndex = 0);

			// More groups than tabs before, the wheel at its far right, then those groups vanish.
			int extra = before.Length + 2;
			// Adds two more groups than there were tabs, rolls the wheel to Max, and then empties
			// the groups of those contacts. UpdateData must bring the tab count back to the
			// earlier one without the removed names, even though the wheel sat past the new end.
			for (int i = 0; i < extra; i++)
				store.SaveGroups("shrink" + i + "@localhost", new string[] { "Shrink " + i });
			Harness.OnUI(() => queue.UpdateData());
			Harness.OnUI(() => { while (wheel.Value != wheel.Max) wheel.Roll(1); });
			for (int i = 0; i < extra; i++)
				store.SaveGroups("shrink" + i + "@localhost", new string[0]);
			Harness.OnUI(() => queue.UpdateData());
			Assert.Equal(before.Length, Harness.OnUI(() => tabNames(queue)).Length);
			Assert.DoesNotContain("Shrink 0", Harness.OnUI(() => tabNames(queue)));
		}
	}
}
