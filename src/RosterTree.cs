using System;
using System.Collections;
using System.Windows.Forms;

using jabber;
using jabber.client;
using jabber.protocol.client;
using jabber.protocol.iq;

namespace Zim
{
	/// <summary>
	/// The roster as a tree: a node a group, and under it a node for each of its contacts; a
	/// contact with no group stands under the No Group node. A contact's image is its presence,
	/// at the index of ZimSession.Presence in the image list.
	/// </summary>
	public class RosterTree : TreeView
	{
		/// <summary>
		/// A contact under one of its groups.
		/// </summary>
		public class ItemNode : TreeNode
		{
			private Item item;

			public ItemNode(Item item)
			{
				this.item = item;
				Text = item.Nickname != null && item.Nickname.Length > 0 ? item.Nickname : ZimConfig.Instance.jid2email(item.JID.Bare);
			}

			public JID JID { get { return item.JID; } }
			public Item Item { get { return item; } }
		}

		private JabberClient client;
		private RosterManager rosterManager;
		private PresenceManager presenceManager;
		private Hashtable groups = new Hashtable();
		private Hashtable items = new Hashtable();

		/// <summary>
		/// The tree starts with an empty image list, which its owner fills with the presence icons.
		/// </summary>
		public RosterTree()
		{
			ImageList = new ImageList();
		}

		public JabberClient Client
		{
			get { return client; }
			set { client = value; }
		}

		public RosterManager RosterManager
		{
			get { return rosterManager; }
			set
			{
				rosterManager = value;
				if (value != null)
					value.OnRosterItem += new RosterItemHandler(rosterManager_OnRosterItem);
			}
		}

		public PresenceManager PresenceManager
		{
			get { return presenceManager; }
			set
			{
				presenceManager = value;
				if (value != null)
					value.OnPrimarySessionChange += new PresenceHandler(presenceManager_OnPrimarySessionChange);
			}
		}

		public TreeNode GetGroupNode(string name)
		{
			return (TreeNode) groups[name];
		}

		public TreeNode CreateGroupNode(string name)
		{
			TreeNode node = new TreeNode(name);
			Nodes.Add(node);
			groups[name] = node;
			return node;
		}

		/// <summary>
		/// Files a group node under its current text, after a rename.
		/// </summary>
		public void RegisterGroupNode(TreeNode node)
		{
			foreach (string name in new ArrayList(groups.Keys))
				if (groups[name] == node)
					groups.Remove(name);
			groups[node.Text] = node;
		}

		public void RemoveGroupNode(TreeNode node)
		{
			RegisterGroupNode(node);
			groups.Remove(node.Text);
			Nodes.Remove(node);
		}

		private void rosterManager_OnRosterItem(object sender, Item ri)
		{
			string bare = ri.JID.Bare;
			BeginUpdate();
			ArrayList nodes = (ArrayList) items[bare];
			if (nodes != null)
				foreach (ItemNode old in nodes)
					old.Remove();
			items.Remove(bare);
			if (ri.Subscription != Subscription.remove)
			{
				string[] names = ri.GetGroups();
				if (names.Length == 0)
					names = new string[] { ZimSession.Instance.Languages.TranslationFor("No-Group", "* No Group") };
				nodes = new ArrayList();
				int image = presenceImage(ri.JID);
				foreach (string name in names)
				{
					TreeNode group = GetGroupNode(name);
					if (group == null)
						group = CreateGroupNode(name);
					ItemNode node = new ItemNode(ri);
					node.ImageIndex = node.SelectedImageIndex = image;
					group.Nodes.Add(node);
					nodes.Add(node);
				}
				items[bare] = nodes;
			}
			EndUpdate();
		}

		private void presenceManager_OnPrimarySessionChange(object sender, Presence pres)
		{
			if (pres.From == null)
				return;
			ArrayList nodes = (ArrayList) items[pres.From.Bare];
			if (nodes == null)
				return;
			int image = presenceImage(pres.From);
			foreach (ItemNode node in nodes)
				node.ImageIndex = node.SelectedImageIndex = image;
		}

		private int presenceImage(JID jid)
		{
			Presence p = presenceManager == null ? null : presenceManager[jid];
			ZimSession.Presence presence = ZimSession.Presence.Offline;
			if (p != null)
			{
				switch (p.Show)
				{
					case "away": presence = ZimSession.Presence.Away; break;
					case "xa": presence = ZimSession.Presence.ExtendedAway; break;
					case "dnd": presence = ZimSession.Presence.DnD; break;
					default: presence = ZimSession.Presence.Online; break;
				}
			}
			return (int) presence;
		}
	}
}
