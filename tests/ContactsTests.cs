/*
 * Tests for the contacts window, run against the one program the "Program" collection starts. They
 * press its buttons, or call its private handlers and fields through reflection, and then wait on
 * the UI thread for the server's roster pushes. AddAndApprove makes bob an approved contact.
 * Nodes, Tree and bobGroups read bob back from the tree and from the session roster. drag builds
 * DragEventArgs at a group's on-screen point and feeds them to the tree's drag handlers. Group
 * names carry a tick suffix, so tests that share the one roster never reuse a group.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using jabber;
using jabber.protocol.client;
using jabber.protocol.iq;
using Xunit;
using Zim;

namespace Zim.Tests
{
	/// <summary>
	/// xUnit runs the tests of one collection one after another, and they all share
	/// ProgramFixture's session, so each test sees whatever roster state the earlier ones left.
	/// </summary>
	[Collection("Program")]
	public class Contacts
	{
		/// <summary>
		/// Opens the contacts window, adds bob as typed (jid2email form) and has bob approve.
		/// </summary>
		public static ContactsForm AddAndApprove(Bob bob)
		{
			Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Tools"), Harness.T("Menu-Contacts")));
			ContactsForm form = Harness.WaitForForm<ContactsForm>();
			Harness.OnUI(() => Harness.Find(form, "jidTextBox").Text = "bob");
			Assert.True(Harness.OnUI(() => Harness.Find(form, "addCmd").Enabled));
			// Post rather than OnUI, because the click opens a modal message box and Invoke would
			// block until something closed it; AnswerMessageBox closes it from this thread.
			Harness.Post(() => Harness.Click(form, "addCmd"));
			Assert.Contains("bob", Harness.AnswerMessageBox("OK"));
			// bob first approves alice's request (subscribed) and then asks for her presence in
			// return (subscribe), so both directions are approved.
			foreach (PresenceType type in new PresenceType[] { PresenceType.subscribed, PresenceType.subscribe })
			{
				Presence p = new Presence(bob.Client.Document);
				p.Type = type;
				p.To = new JID("alice@localhost");
				bob.Client.Write(p);
			}
			// Done once there is exactly one bob node, it sits in the no-group group, and its icon
			// index equals the Online value of ZimSession.Presence.
			Harness.WaitFor(() => Nodes(form).Length == 1 && Nodes(form)[0].Parent.Text == Harness.T("No-Group") && Nodes(form)[0].ImageIndex == (int) ZimSession.Presence.Online);
			return form;
		}

		/// <summary>
		/// Walks two levels only, groups and then their items, and collects every node whose bare
		/// JID is bob's; more than one means bob is in several groups. It reads tree nodes, so
		/// callers run it on the UI thread.
		/// </summary>
		public static RosterTree.ItemNode[] Nodes(ContactsForm form)
		{
			System.Collections.ArrayList found = new System.Collections.ArrayList();
			foreach (TreeNode g in Tree(form).Nodes)
				foreach (TreeNode n in g.Nodes)
					if (n is RosterTree.ItemNode && ((RosterTree.ItemNode) n).JID.Bare == "bob@localhost")
						found.Add(n);
			return (RosterTree.ItemNode[]) found.ToArray(typeof(RosterTree.ItemNode));
		}

		public static RosterTree Tree(ContactsForm form)
		{
			return (RosterTree) Harness.Field(form, "roster");
		}

		private static string[] bobGroups()
		{
			// Reads the groups on the UI thread, sorted and comma-joined, and splits them on the
			// test thread. RemoveEmptyEntries turns no groups into an empty array; {Work, Home}
			// comes back as ["Home", "Work"].
			return Harness.OnUI(() => { string[] g = Harness.Session.Roster[new JID("bob@localhost")].GetGroups(); Array.Sort(g); return string.Join(",", g); }).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}

		private static void call(ContactsForm form, string handler, object args)
		{
			// The handler must take exactly (sender, args); the tree is passed as sender, as a
			// real event would pass it.
			form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { Tree(form), args });
		}

		private static TreeNode group(ContactsForm form, string name)
		{
			TreeNode node = Tree(form).GetGroupNode(name);
			// A missing group gets a node, so a drag can target a group that bob is not in yet.
			return node != null ? node : Tree(form).CreateGroupNode(name);
		}

		/// <summary>Renames a group as a user does: the context menu's Rename, the new name typed,
		/// and Enter.</summary>
		private static void rename(ContactsForm form, string name, string typed)
		{
			RosterTree tree = Tree(form);
			TreeNode node = tree.GetGroupNode(name);
			// Selecting the node is what makes the Rename menu item act on this group.
			tree.SelectedNode = node;
			((MenuItem) Harness.Field(form, "renameMenuItem")).PerformClick();
			((TextBox) typeof(TreeView).GetField("edit_text_box", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tree)).Text = typed;
			// Passing false commits the edit, so the label-edit handling sees the typed text.
			node.EndEdit(false);
		}

		/// <summary>Whether the tree shows bob under that group alone.</summary>
		private static bool inTree(ContactsForm form, string group)
		{
			RosterTree.ItemNode[] nodes = Nodes(form);
			// True only for exactly one bob node; a copy in a second group makes it false.
			return nodes.Length == 1 && nodes[0].Parent.Text == group;
		}

		/// <summary>Drags bob's node onto a group until the server's answer shows: a roster push
		/// that lands during the drag can take the dragged node away.</summary>
		private static void drag(ContactsForm form, string target, bool ctrl, Func<bool> done)
		{
			// Up to four drags (i = 0..3), each waited on for 5 seconds; the fourth timeout is
			// rethrown.
			for (int i = 0; ; i++)
			{
				drag(form, target, ctrl);
				try
				{
					Harness.WaitFor(done, 5);
					return;
				}
				catch (Exception)
				{
					if (i == 3)
						throw;
				}
			}
		}

		/// <summary>Drags bob's first node, or other data, onto a group, with Ctrl held or not.</summary>
		private static void drag(ContactsForm form, string target, bool ctrl, object data = null)
		{
			// The whole drag runs on the UI thread, where the tree and its handlers live.
			Harness.OnUI(() =>
			{
				RosterTree tree = Tree(form);
				// Expanding makes the item and group nodes have bounds that can be hit-tested.
				tree.ExpandAll();
				TreeNode to = group(form, target);
				Point p = Point.Empty;
				// The tree lays out scrolled nodes lazily: wait until the point hits the group.
				for (int i = 0; i < 50; i++)
				{
					to.EnsureVisible();
					Application.DoEvents();
					Rectangle b = to.Bounds;
					// The node's centre, turned into screen coordinates, which is what
					// DragEventArgs carries.
					p = tree.PointToScreen(new Point(b.X + b.Width / 2, b.Y + b.Height / 2));
					if (tree.GetNodeAt(tree.PointToClient(p)) == to)
						break;
					System.Threading.Thread.Sleep(20);
				}
				// Copy and Move are both allowed, so the handlers choose between them from the key
				// state, which carries the Ctrl flag only when ctrl is set.
				DragEventArgs e = new DragEventArgs(new DataObject(data != null ? data : Nodes(form)[0]), ctrl ? 8 : 0, p.X, p.Y, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.None);
				// Both handlers get the same args object, so anything DragOver sets on it, such as
				// Effect, reaches DragDrop.
				call(form, "roster_DragOver", e);
				call(form, "roster_DragDrop", e);
			});
		}

		[Fact]
		public void AddedContactArrivesOnTheRosterFromTheServer()
		{
			using (Bob bob = new Bob())
			{
				ContactsForm form = AddAndApprove(bob);
				// With a default domain set, the node shows the short name.
				Assert.Equal("bob", Harness.OnUI(() => Nodes(form)[0].Text));
			}

			// Without a default domain in the settings, addresses are shown and used as they are.
			string config = Path.Combine(Path.GetTempPath(), "zim-no-domain.config");
			File.WriteAllText(config, "<configuration><appSettings/></configuration>");
			AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
			// A new AppDomain reads the given configuration file and has statics of its own, so
			// ZimConfig.Instance there sees settings with no default domain.
			AppDomain plain = AppDomain.CreateDomain("no default domain", null, setup);
			// The lambda captures nothing, so it can run in the other domain; its string comes
			// back through SetData and GetData.
			plain.DoCallBack(() => AppDomain.CurrentDomain.SetData("addresses", ZimConfig.Instance.jid2email("bob@localhost/test") + " " + ZimConfig.Instance.email2jid("bob@localhost")));
			// The resource is dropped, and no domain is added or stripped.
			Assert.Equal("bob@localhost bob@localhost", plain.GetData("addresses"));
			AppDomain.Unload(plain);
		}

		[Fact]
		public void DragMovesAContactAndCtrlDragCopiesIt()
		{
			using (Bob bob = new Bob())
			{
				ContactsForm form = AddAndApprove(bob);
				string home = "Home " + DateTime.Now.Ticks, work = "Work " + DateTime.Now.Ticks;
				// A plain drag moves bob: work becomes his only group and the tree shows one node.
				drag(form, work, false, () => string.Join(",", bobGroups()) == work && inTree(form, work));
				// A Ctrl drag copies: both groups, sorted so home comes before work, and two
				// nodes.
				drag(form, home, true, () => string.Join(",", bobGroups()) == home + "," + work && Nodes(form).Length == 2);

				// A drag started in the tree and cancelled with Esc; a later drop of other data
				// changes nothing.
				Harness.OnUI(() =>
				{
					// Reflection reaches the toolkit's internal message-posting call, so a message
					// is queued to the tree before roster_ItemDrag starts the drag.
					Assembly swf = typeof(Control).Assembly;
					Type msg = swf.GetType("System.Windows.Forms.Msg");
					swf.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null)
						.Invoke(null, new object[] { Tree(form).Handle, Enum.ToObject(msg, 0x100), (IntPtr) 27, IntPtr.Zero });
					call(form, "roster_ItemDrag", new ItemDragEventArgs(MouseButtons.Left, Nodes(form)[0]));
				});
				// The dropped data is a string, not a roster node, so bob's groups must not
				// change.
				drag(form, work, false, "http://example.invalid/");
				Assert.Equal(home + "," + work, string.Join(",", bobGroups()));
			}
		}

		[Fact]
		public void RenamingAGroupMovesItsContactsAndRefusesBlankOrTakenNames()
		{
			string friends = "Friends " + DateTime.Now.Ticks, pals = "Pals " + DateTime.Now.Ticks, taken = "Taken " + DateTime.Now.Ticks;
			using (Bob bob = new Bob())
			{
				ContactsForm form = AddAndApprove(bob);
				drag(form, friends, false, () => string.Join(",", bobGroups()) == friends && inTree(form, friends));
				// This group exists only as a tree node, and the rename must collide with it.
				Harness.OnUI(() => Tree(form).CreateGroupNode(taken));

				foreach (string refused in new string[] { "", taken })
				{
					// Each refused name opens a modal error box, so the rename is posted and the
					// box is answered from here.
					Harness.Post(() => rename(form, friends, refused));
					string error = Harness.AnswerMessageBox("OK");
					Assert.Equal(refused == "" ? Harness.T("Error-BlankGroup") : Harness.T("Error-GroupExists").Replace("%GROUP%", taken), error);
				}
				Harness.Post(() => rename(form, friends, pals));
				Harness.WaitFor(() => string.Join(",", bobGroups()) == pals);
				// After a successful rename the old group's node is gone.
				Assert.Null(Harness.OnUI(() => Tree(form).GetGroupNode(friends)));
			}
		}

		[Fact]
		public void RemovingAGroupTakesItOffItsContactsAndDropsTheNode()
		{
			using (Bob bob = new Bob())
			{
				ContactsForm form = AddAndApprove(bob);
				string old = "Old " + DateTime.Now.Ticks;
				drag(form, old, false, () => string.Join(",", bobGroups()) == old && inTree(form, old));
				Harness.Post(() =>
				{
					Tree(form).SelectedNode = Tree(form).GetGroupNode(old);
					// Called as the context menu's Remove would call it, on the group that was
					// just selected.
					form.GetType().GetMethod("onContextRemove", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
				});
				Assert.Equal(Harness.T("Warn-Remove-Group").Replace("%GROUP%", old), Harness.AnswerMessageBox("Yes"));
				// Removing the group leaves bob in no group, and its node is dropped.
				Harness.WaitFor(() => bobGroups().Length == 0 && Tree(form).GetGroupNode(old) == null);
			}
		}
	}
}
