/*
 * Shows the session's Jabber contact list in a RosterTree and turns user actions into roster
 * updates and presence stanzas written through the session's JabberClient. These actions are the
 * add box, the context menu, group label edits and drag and drop. The constructor builds the
 * component container first, then the designer controls, then the roster and presence managers,
 * and only then wires the client, the tree and the menu together. Roster and visibility events
 * only expand the tree. Each group change is sent as one roster set IQ holding every affected
 * item.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

using bedrock;
using Narbware;
using jabber;
using jabber.protocol;
using jabber.protocol.client;
using jabber.protocol.iq;
using jabber.protocol.x;
using jabber.connection;
using jabber.client;

namespace Zim
{
	public class ContactsForm : RecycledBaseForm
	{
		private System.ComponentModel.IContainer components;
		
		private ZimSession session;

		JabberClient		jabberClient;
		RosterManager		rosterManager;
		PresenceManager		presenceManager;
		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.TextBox jidTextBox;
		private System.Windows.Forms.Button addCmd;
		private System.Windows.Forms.Panel panel2;
		private Zim.RosterTree roster;
		private System.Windows.Forms.MenuItem removeMenuItem;
		private System.Windows.Forms.MenuItem addMenuItem;
		private System.Windows.Forms.MenuItem createMenuItem;
		private System.Windows.Forms.MenuItem renameMenuItem;
		/// <summary>
		/// The contact node being dragged out of this tree while DoDragDrop runs, and null at any
		/// other time.
		/// </summary>
		private RosterTree.ItemNode dragged;
		
		public ContactsForm(ZimSession session)
		{
			this.session = session;
			this.jabberClient = session.Client;

			// component container needs to be built first, then add the jabber client
			components = new Container(); 
			// This creates roster, addCmd and jidTextBox, which every wiring step below uses, so
			// it must run before them.
			InitializeComponent();
			
			presenceManager = new PresenceManager(components);
			rosterManager = new RosterManager(components);

			// add the jabber client now that we have a component container,
			// otherwise we get "There was an error generating the XML document"
			components.Add(jabberClient);		// add now that we have a container
			jabberClient.InvokeControl = this;	// ensure we're running in Zim's GUI thread

			presenceManager.Client = jabberClient;
			rosterManager.Client = jabberClient;
			
			roster.Client = jabberClient;
			roster.RosterManager = rosterManager;
			roster.PresenceManager = presenceManager;
			// Both the end of a roster push and each single roster item expand every node, so new
			// contacts show up unfolded.
			rosterManager.OnRosterEnd += new ObjectHandler(onRosterEnd);
			rosterManager.OnRosterItem += new RosterItemHandler(rosterManager_OnRosterItem);

			roster.DoubleClick += new EventHandler(roster_DoubleClick);
			
			// build roster context menu
			contextMenu = new ContextMenu();
			contextMenu.Popup += new EventHandler(contextMenu_Popup);
			
			// The menu items are kept in fields so that contextMenu_Popup can enable them and
			// Translate can relabel them, with these English texts as the fallback.
			contextMenu.MenuItems.Add(addMenuItem = new MenuItem("&Add / Authorize", new EventHandler(onContextAdd)));
			addCmd.Click += new EventHandler(onAdd);
			contextMenu.MenuItems.Add(removeMenuItem = new MenuItem("&Remove", new EventHandler(onContextRemove)));
			contextMenu.MenuItems.Add(createMenuItem = new MenuItem("&Create Group", new EventHandler(onContextCreateGroup)));
			contextMenu.MenuItems.Add(renameMenuItem = new MenuItem("Rename &Group", new EventHandler(onContextRenameGroup)));

			roster.ContextMenu = contextMenu;
			
			// Load the presence status icons into the roster ImageList
			ImageList imageList = roster.ImageList;
			PresenceIcons presenceIcons = new PresenceIcons();
			// The five presence icons are appended to the tree's image list in this fixed order.
			foreach(ZimSession.Presence p in new ZimSession.Presence[] {ZimSession.Presence.Offline, ZimSession.Presence.Online, ZimSession.Presence.Away, ZimSession.Presence.ExtendedAway, ZimSession.Presence.DnD})
				Narbware.Imagelist.AddFromImage(presenceIcons.GetIcon(p), imageList);
			roster.ImageList = imageList;

			// this is needed because of the stupid SetWindowPlacement BS -- form was closed/recycled, opened again at -32K,-32K
			VisibleChanged += new EventHandler(ContactsForm_VisibleChanged);
			// Runs last, because it reads the menu items' current text as its fallback.
			Translate();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Disposing the container also disposes everything added to it, including the managers
			// and the session's JabberClient.
			if(disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ContactsForm));
			this.panel1 = new System.Windows.Forms.Panel();
			this.addCmd = new System.Windows.Forms.Button();
			this.jidTextBox = new System.Windows.Forms.TextBox();
			this.panel2 = new System.Windows.Forms.Panel();
			this.roster = new Zim.RosterTree();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.panel1.Controls.Add(this.addCmd);
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(378, 32);
			this.panel1.TabIndex = 1;
			// 
			// addCmd
			// 
			this.addCmd.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.addCmd.Enabled = false;
			this.addCmd.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.addCmd.Location = new System.Drawing.Point(302, 4);
			this.addCmd.Name = "addCmd";
			this.addCmd.Size = new System.Drawing.Size(72, 24);
			this.addCmd.TabIndex = 1;
			this.addCmd.Text = "&Add";
			// 
			// jidTextBox
			// 
			this.jidTextBox.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.jidTextBox.Location = new System.Drawing.Point(4, 4);
			this.jidTextBox.Name = "jidTextBox";
			this.jidTextBox.Size = new System.Drawing.Size(292, 20);
			this.jidTextBox.TabIndex = 0;
			this.jidTextBox.Text = "";
			this.jidTextBox.TextChanged += new System.EventHandler(this.jidTextBox_TextChanged);
			// 
			// panel2
			// 
			this.panel2.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
			this.panel2.AutoScroll = true;
			this.panel2.Controls.Add(this.roster);
			this.panel2.Location = new System.Drawing.Point(0, 32);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(378, 360);
			this.panel2.TabIndex = 3;
			// 
			// roster
			// 
			this.roster.AllowDrop = true;
			this.roster.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
			this.roster.Client = null;
			this.roster.ImageIndex = 1;
			this.roster.Location = new System.Drawing.Point(0, 0);
			this.roster.Name = "roster";
			this.roster.PresenceManager = null;
			this.roster.RosterManager = null;
			this.roster.ShowLines = false;
			this.roster.ShowRootLines = false;
			this.roster.Size = new System.Drawing.Size(378, 360);
			this.roster.Sorted = true;
			this.roster.TabIndex = 2;
			this.roster.DragOver += new System.Windows.Forms.DragEventHandler(this.roster_DragOver);
			this.roster.DragDrop += new System.Windows.Forms.DragEventHandler(this.roster_DragDrop);
			this.roster.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.roster_AfterLabelEdit);
			this.roster.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.roster_ItemDrag);
			// 
			// ContactsForm
			// 
			this.AcceptButton = this.addCmd;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(378, 392);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.jidTextBox);
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "ContactsForm";
			this.ShowInTaskbar = false;
			this.Text = "Manage Contacts";
			this.Load += new System.EventHandler(this.ContactsForm_Load);
			this.panel1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		
		private void ContactsForm_Load(object sender, System.EventArgs e)
		{
			ZimUI.SetWindowPos(this);
		}
		
		private RosterTree.ItemNode getSelectedNode()
		{
			// Returns null both when nothing is selected and when the selection is a group node.
			return roster.SelectedNode as RosterTree.ItemNode;
		}
		
		private void roster_DoubleClick(object sender, EventArgs e)
		{
			RosterTree.ItemNode node = getSelectedNode();
			// Double-clicking a group does nothing, and a contact opens a chat keyed by its JID
			// string.
			if(node != null)
				session.ShowChatForm(node.JID.ToString());
		}

		private void roster_AfterSelect(object sender, TreeViewEventArgs e)
		{
		}
		
		private void onContextRemove(object sender, EventArgs e)
		{
			RosterTree.ItemNode node = getSelectedNode();
			LanguageSettings l = ZimSession.Instance.Languages;
			string caption = l.TranslationFor("ZimWarning", "Zim Warning");
			// A selected contact is removed from the roster, while any other selected node is
			// handled as a group.
			if(node != null)
			{
				if(MessageBox.Show(this, l.TranslationFor("Warn-Remove").Replace("%ITEM%", node.Text), 
									caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					remove(node.JID);
			}
			else
			{
				TreeNode n = roster.SelectedNode;
				if(n != null && MessageBox.Show(this, l.TranslationFor("Warn-Remove-Group").Replace("%GROUP%", n.Text), 
									caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{
					string group = n.Text;
					// An empty group is only dropped from the tree. Otherwise the group is
					// stripped from every child item and all of them go in one set IQ.
					if(n.Nodes.Count > 0)
					{
						RosterIQ iq = new RosterIQ(jabberClient.Document);
						iq.Type = IQType.set;
						Roster roster = (Roster) iq.Query;
						foreach(RosterTree.ItemNode itemNode in n.Nodes)
						{
							Item i = itemNode.Item;
							i.RemoveGroup(group);
							roster.AddChild(i);
						}
						jabberClient.Write(iq);
					}
					this.roster.RemoveGroupNode(n);
				}
			}
		}
		
		private void onContextAdd(object sender, EventArgs e)
		{
			RosterTree.ItemNode node = getSelectedNode();
			if(node != null)
				add(node.JID);
		}

		private void onContextCreateGroup(object sender, EventArgs e)
		{
			string baseName = ZimSession.Instance.Languages.TranslationFor("Unnamed-Group", "Unnamed Group");
			string name = baseName;
			// Finds the first free name: if "Unnamed Group" and "Unnamed Group 1" exist, n reaches
			// 2 and the result is "Unnamed Group 2".
			for(int n = 1; roster.GetGroupNode(name) != null; n++)
				name = baseName + " " + n;
			TreeNode groupNode = roster.CreateGroupNode(name);
			roster.SelectedNode = groupNode;
			// Label editing stays on until roster_AfterLabelEdit accepts a name, and that is the
			// only place it is turned off.
			roster.LabelEdit = true;
			groupNode.BeginEdit();
		}

		private void onContextRenameGroup(object sender, EventArgs e)
		{
			TreeNode n = roster.SelectedNode;
			// Only a group node that is not already being edited can be renamed.
			if(n != null && getSelectedNode() == null && !n.IsEditing)
			{
				roster.LabelEdit = true;
				n.BeginEdit();
			}
		}
		
		private void onAdd(object sender, EventArgs e)
		{
			try
			{
				// The text goes through email2jid before it is parsed, so an error in the
				// conversion, the JID or add is swallowed and the text box keeps its text.
				string jidStr = ZimConfig.Instance.email2jid(this.jidTextBox.Text);
				add(new JID(jidStr));
				this.jidTextBox.Text = "";
			}
			catch(Exception){}
		}

		private void remove(JID jid)
		{
			// Both directions of the presence subscription are dropped first, and then the roster
			// item is sent with subscription remove.
			sendPresence(jid, PresenceType.unsubscribed);
			sendPresence(jid, PresenceType.unsubscribe);

			RosterIQ		iq = new RosterIQ(jabberClient.Document);
			iq.Type = IQType.set;
			Roster			roster = (Roster) iq.Query;
			Item			i = roster.AddItem();

			i.JID = jid;
			i.Subscription = Subscription.remove;
			jabberClient.Write(iq);
		}

		private void add(JID jid)
		{
			// Sets the item with subscription both, then asks for and grants presence
			// subscription, then confirms to the user with the address shown through jid2email.
			RosterIQ		iq = new RosterIQ(jabberClient.Document);
			iq.Type = IQType.set;
			Roster			roster = (Roster) iq.Query;
			Item			i = roster.AddItem();

			i.JID = jid;
			i.Subscription = Subscription.both;

			jabberClient.Write(iq);

			sendPresence(jid, PresenceType.subscribe);
			sendPresence(jid, PresenceType.subscribed);
			MessageBox.Show(this,
				ZimSession.Instance.Languages.TranslationFor("Contacts-Added").Replace("%JID%", ZimConfig.Instance.jid2email(jid)),
				this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}

		private void sendPresence(JID jid, PresenceType type)
		{
			Presence p = new Presence(jabberClient.Document);
			p.Type = type;
			p.To = jid;
			jabberClient.Write(p);
		}

		private void jidTextBox_TextChanged(object sender, System.EventArgs e)
		{
			// The button is enabled only while the raw text parses as a JID. onAdd parses the
			// email2jid result instead, so the two checks can disagree.
			try{new JID(this.jidTextBox.Text); this.addCmd.Enabled = true;}
			catch(Exception)
			{ this.addCmd.Enabled = false; }
		}

		private void onRosterEnd(object sender)
		{
			roster.ExpandAll();
		}
		
		private void ContactsForm_VisibleChanged(object sender, EventArgs e)
		{
			if(Visible)
			{
				roster.ExpandAll();
			}
		}
		
		private void contextMenu_Popup(object sender, EventArgs e)
		{
			try
			{
				// Moves the selection to the node under the cursor so the menu acts on the
				// right-clicked node. Over empty space this clears the selection.
				roster.SelectedNode = roster.GetNodeAt(roster.PointToClient(Cursor.Position));
			}
			catch(Exception ex){Console.WriteLine(ex);}
			
			RosterTree.ItemNode ri = getSelectedNode();
			// Add applies only to contacts, Remove to any node and Rename only to groups. Create
			// Group is always enabled.
			this.addMenuItem.Enabled = ri != null;
			this.removeMenuItem.Enabled = roster.SelectedNode != null;
			this.renameMenuItem.Enabled = ri == null && roster.SelectedNode != null;
		}

		private void rosterManager_OnRosterItem(object sender, Item ri)
		{
			roster.ExpandAll();
		}

		private void roster_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
		{
			string error = null;
			string newName = e.Label;
			string oldName = e.Node.Text;
			// Label is null when the edit ended without a change, so the old name is kept and
			// still goes through the checks below.
			if(newName == null)
				newName = oldName;
			LanguageSettings l = ZimSession.Instance.Languages;
			if(newName.Length == 0)
				error = l.TranslationFor("Error-BlankGroup");
			else
			{
				TreeNode existing = roster.GetGroupNode(newName);
				// Matching the node's own current name is allowed, so an unchanged name passes.
				if(existing != null && existing != e.Node)
					error = l.TranslationFor("Error-GroupExists").Replace("%GROUP%", newName);
			}

			if(error == null)
			{
				// The edit is ended and the new text is set before RegisterGroupNode, so the node
				// is registered under the new name. Each child then has the old group swapped for
				// the new one.
				e.Node.EndEdit(false);
				roster.LabelEdit = false;
				e.Node.Text = newName;
				roster.RegisterGroupNode(e.Node);
				if(e.Node.GetNodeCount(true) > 0)
				{
					RosterIQ iq = new RosterIQ(jabberClient.Document);
					iq.Type = IQType.set;
					Roster query = (Roster) iq.Query;
					foreach(TreeNode child in e.Node.Nodes)
					{
						RosterTree.ItemNode itemNode = child as RosterTree.ItemNode;
						if(child != null)
						{
							itemNode.Item.RemoveGroup(oldName);
							itemNode.Item.AddGroup(newName);
							query.AddChild(itemNode.Item);
						}
					}
					jabberClient.Write(iq);
				}
			}
			else
			{
				// Cancelling keeps the old label and leaves LabelEdit on.
				e.CancelEdit = true;
				MessageBox.Show(this, error, l.TranslationFor("ZimError"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		private void roster_ItemDrag(object sender, ItemDragEventArgs e)
		{
			if(e.Item is RosterTree.ItemNode)
			{
				dragged = (RosterTree.ItemNode) e.Item;
				roster.DoDragDrop(e.Item, DragDropEffects.Copy | DragDropEffects.Move);
				// DoDragDrop returns once the drop or cancel is done, so the drag is over.
				dragged = null;
			}
			else
				dragged = null;
		}
		
		private void roster_DragOver(object sender, DragEventArgs e)
		{
			// Starts at None, so a drop over empty space is refused.
			e.Effect = DragDropEffects.None;
			TreeNode targetNode = roster.GetNodeAt(roster.PointToClient(new Point(e.X, e.Y)));
			if(targetNode == null)
				return;
			
			// With Ctrl held the drag copies, otherwise it moves, each only if the source allows
			// that effect.
			if((e.KeyState & 8 /*ctrl key*/) == 8 && (e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy)
			{
				e.Effect = DragDropEffects.Copy;
			}
			else
			if((e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
			{
				e.Effect = DragDropEffects.Move;
			}
		}
		
		private void roster_DragDrop(object sender, DragEventArgs e)
		{
			// Bails out only when neither the data object holds an ItemNode nor a drag started here
			// is under way; dragged is cleared when that drag ends.
			if(!e.Data.GetDataPresent(typeof(RosterTree.ItemNode)) && dragged == null)
				return;
			TreeNode targetNode = roster.GetNodeAt(roster.PointToClient(new Point(e.X, e.Y)));
			
			// get drag data
			RosterTree.ItemNode ni = (RosterTree.ItemNode) e.Data.GetData(typeof(RosterTree.ItemNode));
			// Dropping on a contact means dropping into that contact's group, and a drop into the
			// same group does nothing.
			if(targetNode is RosterTree.ItemNode)
				targetNode = targetNode.Parent;
			if(targetNode == ni.Parent)
				return;
			
			RosterIQ iq = new RosterIQ(jabberClient.Document);
			iq.Type = IQType.set;
			Roster query = (Roster) iq.Query;
			Item item = ni.Item;
			// A move leaves the source group, while a copy keeps it. Dragging from "Work" to
			// "Friends" with Ctrl leaves the item in both groups.
			if(e.Effect == DragDropEffects.Move)
				item.RemoveGroup(ni.Parent.Text);
			item.AddGroup(targetNode.Text);
			query.AddChild(item);
			jabberClient.Write(iq);
		}
		
		/// <summary>
		/// Translate form into currently selected language
		/// </summary>
		public void Translate()
		{
			// Each label is looked up by key with its current text as the fallback, so a missing
			// key leaves the text unchanged. The icon is loaded from the install path on every
			// call.
			LanguageSettings l = ZimSession.Instance.Languages;
			addMenuItem.Text	= l.TranslationFor("Add-Authorize-Menu-Item", addMenuItem.Text);
			removeMenuItem.Text	= l.TranslationFor("Remove-Menu-Item", removeMenuItem.Text);
			createMenuItem.Text	= l.TranslationFor("Create-Menu-Item", createMenuItem.Text);
			renameMenuItem.Text	= l.TranslationFor("Rename-Menu-Item", renameMenuItem.Text);
			addCmd.Text			= l.TranslationFor("Contacts-Add-Cmd", addCmd.Text);
			Text				= l.TranslationFor("Contacts-Form", Text);
			Icon				= new Icon(System.IO.Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico"));
		}
	}
}
