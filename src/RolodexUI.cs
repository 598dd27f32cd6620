// Dialogs/RolodexUI.cs - the queue UI

using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;

namespace Zim
{
	/// <summary>
	/// Summary description for RolodexUI.
	/// </summary>
	public class RolodexUI : Zim.RecycledBaseForm
	{
		/// <summary>
		/// The wheel's Value picks how far the non-pinned tabs are rotated; its Max is reset in
		/// UpdateData to the tab count minus one.
		/// </summary>
		private ThumbWheel thumbWheel;
		private System.Windows.Forms.TabControl tabs;
		private System.Windows.Forms.TextBox txtSearch;
		private System.Windows.Forms.Button btnAccept;
		/// <summary>
		/// Built here rather than in InitializeComponent, so it is not in the tab strip until
		/// Search adds it; UpdateData never adds or removes it.
		/// </summary>
		private TabPage tabSearch = new TabPage();
		private System.Windows.Forms.TabPage tabNoGroup;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.ListView listView;
		private System.Windows.Forms.ColumnHeader colSender;
		private System.Windows.Forms.ColumnHeader colURL;
		private System.Windows.Forms.ColumnHeader colDate;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer searchTimer;
		private System.Windows.Forms.Button btnCancel;

		/// <summary>
		/// The wheel value last applied to the tab order; thumbWheel_ValueChanged rotates by the
		/// difference between the new value and this one.
		/// </summary>
		private int logicalOffset = 0;
		/// <summary>
		/// Stays false until txtSearch_Enter clears the placeholder text, so the text set by
		/// InitializeComponent and Translate does not start the search timer.
		/// </summary>
		private bool searchEnabled = false;
		/// <summary>
		/// True only while Search moves focus back to the search box, so txtSearch_Enter does not
		/// select the text the user is still typing.
		/// </summary>
		private bool searchTyping = false;
        /// <summary>
        /// This is set when an item drag starts and cleared when that drag ends.
        /// </summary>
        private ListViewItem draggedItem;

		public RolodexUI()
		{
			InitializeComponent();

            SetStyle(ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.DoubleBuffer, true);

            // hook the thumb wheel up to update the tabs
            thumbWheel.RollingFinished
                += new ThumbWheel.RollingFinishedDelegate(thumbWheel_RollingFinished);

            // Image 0 marks a normal tab and image 1 a pinned one; tabs_Click toggles between them
            // and the tab rotation keeps index-1 tabs in place.
            ImageList images = new ImageList();
            images.ImageSize = new Size(16, 16);
            images.TransparentColor = Color.Transparent;

            // Image.FromFile throws if the file is not in the install folder, which stops the form
            // from being built.
            images.Images.Add(Image.FromFile(System.IO.Path.Combine(ZimConfig.Instance.InstallPath, "pinpoint45.png")));
            images.Images.Add(Image.FromFile(System.IO.Path.Combine(ZimConfig.Instance.InstallPath, "pinpointed.png")));

            tabs.ImageList = images;

            // Runs after InitializeComponent so the designer texts already in the controls serve
            // as the fallbacks for each lookup.
            Translate();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tabs = new System.Windows.Forms.TabControl();
            this.tabNoGroup = new System.Windows.Forms.TabPage();
            this.listView = new System.Windows.Forms.ListView();
            this.colSender = new System.Windows.Forms.ColumnHeader();
            this.colURL = new System.Windows.Forms.ColumnHeader();
            this.colDate = new System.Windows.Forms.ColumnHeader();
            this.txtSearch = new System.Windows.Forms.TextBox();
            this.thumbWheel = new Zim.ThumbWheel();
            this.btnAccept = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.searchTimer = new System.Windows.Forms.Timer(this.components);
            this.btnCancel = new System.Windows.Forms.Button();
            this.tabs.SuspendLayout();
            this.tabNoGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabs
            // 
            this.tabs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabs.Appearance = System.Windows.Forms.TabAppearance.FlatButtons;
            this.tabs.Controls.Add(this.tabNoGroup);
            this.tabs.HotTrack = true;
            this.tabs.Location = new System.Drawing.Point(0, 24);
            this.tabs.Name = "tabs";
            this.tabs.SelectedIndex = 0;
            this.tabs.Size = new System.Drawing.Size(712, 400);
            this.tabs.TabIndex = 1;
            this.tabs.Click += new System.EventHandler(this.tabs_Click);
            this.tabs.SelectedIndexChanged += new System.EventHandler(this.tabs_SelectedIndexChanged);
            // 
            // tabNoGroup
            // 
            this.tabNoGroup.BackColor = System.Drawing.SystemColors.Control;
            this.tabNoGroup.Controls.Add(this.listView);
            this.tabNoGroup.ImageIndex = 0;
            this.tabNoGroup.Location = new System.Drawing.Point(4, 26);
            this.tabNoGroup.Name = "tabNoGroup";
            this.tabNoGroup.Size = new System.Drawing.Size(704, 370);
            this.tabNoGroup.TabIndex = 0;
            this.tabNoGroup.Text = "* No Group";
            // 
            // listView
            // 
            this.listView.AllowDrop = true;
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colSender,
            this.colURL,
            this.colDate});
            this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView.FullRowSelect = true;
            this.listView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listView.Location = new System.Drawing.Point(0, 0);
            this.listView.Name = "listView";
            this.listView.Size = new System.Drawing.Size(704, 370);
            this.listView.TabIndex = 0;
            this.listView.View = System.Windows.Forms.View.Details;
            this.listView.DoubleClick += new System.EventHandler(this.listView_DoubleClick);
            this.listView.DragDrop += new System.Windows.Forms.DragEventHandler(this.listView_DragDrop);
            this.listView.DragEnter += new System.Windows.Forms.DragEventHandler(this.listView_DragEnter);
            this.listView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.listView_ItemDrag);
            this.listView.SelectedIndexChanged += new System.EventHandler(this.listView_SelectedIndexChanged);
            // 
            // colSender
            // 
            this.colSender.Text = "From";
            this.colSender.Width = 168;
            // 
            // colURL
            // 
            this.colURL.Text = "URL";
            this.colURL.Width = 348;
            // 
            // colDate
            // 
            this.colDate.Text = "Date";
            this.colDate.Width = 145;
            // 
            // txtSearch
            // 
            this.txtSearch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSearch.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.txtSearch.Location = new System.Drawing.Point(136, 0);
            this.txtSearch.Name = "txtSearch";
            this.txtSearch.Size = new System.Drawing.Size(576, 20);
            this.txtSearch.TabIndex = 3;
            this.txtSearch.Text = "Search";
            this.txtSearch.TextChanged += new System.EventHandler(this.txtSearch_TextChanged);
            this.txtSearch.Enter += new System.EventHandler(this.txtSearch_Enter);
            // 
            // thumbWheel
            // 
            this.thumbWheel.BackColor = System.Drawing.Color.White;
            this.thumbWheel.FacetPos = 0;
            this.thumbWheel.ForeColor = System.Drawing.Color.OrangeRed;
            this.thumbWheel.Location = new System.Drawing.Point(0, 0);
            this.thumbWheel.Max = 10;
            this.thumbWheel.Name = "thumbWheel";
            this.thumbWheel.Size = new System.Drawing.Size(136, 20);
            this.thumbWheel.TabIndex = 5;
            this.thumbWheel.Value = 10;
            this.thumbWheel.ValueChanged += new ThumbWheel.ValueChangedDelegate(this.thumbWheel_ValueChanged);
            // 
            // btnAccept
            // 
            this.btnAccept.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAccept.Enabled = false;
            this.btnAccept.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnAccept.Location = new System.Drawing.Point(472, 424);
            this.btnAccept.Name = "btnAccept";
            this.btnAccept.Size = new System.Drawing.Size(72, 24);
            this.btnAccept.TabIndex = 6;
            this.btnAccept.Text = "Accept";
            this.btnAccept.Click += new System.EventHandler(this.btnAccept_Click);
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnClose.Location = new System.Drawing.Point(632, 424);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(72, 24);
            this.btnClose.TabIndex = 7;
            this.btnClose.Text = "Close";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // searchTimer
            // 
            this.searchTimer.Interval = 400;
            this.searchTimer.Tick += new System.EventHandler(this.searchTimer_Tick);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Enabled = false;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnCancel.Location = new System.Drawing.Point(552, 424);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(72, 24);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // RolodexUI
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(712, 454);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnAccept);
            this.Controls.Add(this.thumbWheel);
            this.Controls.Add(this.txtSearch);
            this.Controls.Add(this.tabs);
            this.Name = "RolodexUI";
            this.Text = "Incoming Queue";
            this.VisibleChanged += new System.EventHandler(this.RolodexUI_VisibleChanged);
            this.tabs.ResumeLayout(false);
            this.tabNoGroup.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Rotates the tab order by the change in wheel value, keeping pinned tabs at their
        /// positions. With tabs A, B, C, D, C pinned and offset 1, the first pass collects B, D, A
        /// and the second inserts C at 2, giving B, D, C, A.
        /// </summary>
        private void thumbWheel_ValueChanged(object sender, EventArgs args)
        {
            int value = thumbWheel.Value;

            int offset = value - logicalOffset;

            // Also cuts off the repeated event when logicalOffset already matches the value.
            if (offset == 0)
                return;

            logicalOffset = value;

            // detach the list view
            if (listView.Parent != null)
                listView.Parent.Controls.Remove(listView);

            // lock the tab panel
            tabs.SuspendLayout();

            // Re-applied after the rebuild, so the selected position stays the same and the page
            // rotated into it becomes the selection.
            int selected = tabs.SelectedIndex;

            TabControl.TabPageCollection tabPages = tabs.TabPages;
            int count = tabPages.Count;
            ArrayList newTabs = new ArrayList();

            // start by storing tabs moving forward
            for (int i = 0; i < count; i++)
            {
                // The index wraps into 0..count-1. With count 5 and offset 2, i = 4 gives 1. With
                // offset -2, i = 0 gives (5 + -2 % 5) % 5 = 3, and with offset -5 it gives 0.
                int index = i + offset;

                if (index >= count)
                    index %= count;
                else
                    if(index < 0)
                        index = (count + index % count) % count;

                TabPage page = tabPages[index];

                // Pinned tabs are left out here and put back by the second loop.
                if (page.ImageIndex != 1)
                {
                    newTabs.Add(page);
                }
            }

            // now put the pinned tabs back at their places
            for (int i = 0; i < count; i++)
            {
                TabPage page = tabPages[i];
                // Inserting in ascending index order keeps each insert in range: before index i,
                // the list already holds at least i pages.
                if (page.ImageIndex == 1)
                    newTabs.Insert(i, page);
            }

            // do the translation
            try
            {
                // Any failure while rebuilding is written to standard error, and layout is still
                // resumed below.
                tabPages.Clear();
                tabPages.AddRange((TabPage[]) newTabs.ToArray(typeof(TabPage)));
                tabs.SelectedIndex = selected;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }

            // The list view stays detached here; updateCurrentTab puts it on the selected page,
            // through RollingFinished or SelectedIndexChanged.
            tabs.ResumeLayout();
        }

		/// <summary>
		/// Each lookup passes the control's current text as the default, so a missing key leaves
		/// the text as it is.
		/// </summary>
		public void Translate()
		{
			LanguageSettings lang = ZimSession.Instance.Languages;

			this.Text = lang.TranslationFor("Queue-Title", this.Text);

			txtSearch.Text = lang.TranslationFor("Queue-Search", txtSearch.Text);

            tabNoGroup.Text = lang.TranslationFor("No-Group", tabNoGroup.Text);

            btnAccept.Text = lang.TranslationFor("Button-Accept", btnAccept.Text);
			btnClose.Text  = lang.TranslationFor("Button-Close",  btnClose.Text);

            listView.Columns[0].Text = lang.TranslationFor("Zim-History-Col-Sender", listView.Columns[0].Text);
            listView.Columns[1].Text = lang.TranslationFor("Zim-History-Col-URL",    listView.Columns[1].Text);
            listView.Columns[2].Text = lang.TranslationFor("Zim-History-Col-Date",   listView.Columns[2].Text);

            Icon = new Icon(System.IO.Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico"));
		}

        public void UpdateData()
        {
            UpdateData(null);
        }
        
        /// <summary>
        /// Adds a tab for each store group that lacks one and removes group tabs whose group is
        /// gone. Then it selects currentGroup, or else the first new tab, and reloads the list.
        /// With neither, the selection is left as it is.
        /// </summary>
        public void UpdateData(String currentGroup)
        {
            DataStore store = ZimSession.Instance.Storage;

            String[] groups = store.GetAllGroups();

            // figure out what tabs are new and which ones are gone
            ArrayList removeMe = new ArrayList();
            // Starts as every group; names that already have a tab are struck out below, leaving
            // only the ones that need a new tab.
            ArrayList addMe = new ArrayList(groups);
            TabPage tab, first = null;

            foreach(TabPage page in tabs.TabPages)
            {
                // The fixed no-group and search tabs are never matched against store groups.
                if(page == tabNoGroup || page == tabSearch)
                    continue;
                
                if(Array.IndexOf(groups, page.Text) < 0)
                    removeMe.Add(page);
                else
                    addMe.Remove(page.Text);
            }

            // remove the old tabs
            foreach(TabPage victim in removeMe)
                tabs.TabPages.Remove(victim);

            // add the new tabs
            foreach(String name in addMe)
            {
                tab = new TabPage(name);

                if(first == null)
                    first = tab;

                // New tabs start unpinned.
                tab.ImageIndex = 0;
                tabs.TabPages.Add(tab);
            }

            // update the current tab
            if(currentGroup != null)
                SelectGroup(currentGroup);
            else if(first != null)
                tabs.SelectedTab = first;

            // update the wheel length
            thumbWheel.Max = tabs.TabCount - 1;

            // update the contents
            updateCurrentTab();
        }

        /// <summary>
        /// An empty or null name selects the no-group tab. Otherwise the first tab whose text
        /// equals the name is selected, and no match leaves the selection unchanged.
        /// </summary>
        public void SelectGroup(String g)
        {
            if(g == null || g == "")
            {
                tabs.SelectedTab = tabNoGroup;
                return;
            }

            foreach(TabPage page in tabs.TabPages)
            {
                if(page.Text == g)
                {
                    tabs.SelectedTab = page; 
                    break;
                }
            }
        }

        /// <summary>
        /// Moves the single shared list view onto the selected tab and refills it from the store.
        /// The search tab queries with the search text, the no-group tab asks for the queue with a
        /// null group, and any other tab asks for the queue named by its text.
        /// </summary>
        private void updateCurrentTab()
        {
            TabPage tab = tabs.SelectedTab;
            if (tab == null)
                return;

            // add the list
            if (!tab.Controls.Contains(listView))
            {
                if (listView.Parent != null)
                    listView.Parent.Controls.Remove(listView);

                tab.Controls.Add(listView);
            }

            // get the queue, convert the data
            DataStore store   = ZimSession.Instance.Storage;
            Hashtable[] queue = tab == tabSearch
                ? store.SearchQueue("%" + txtSearch.Text + "%")
                : store.GetQueue(tab == tabNoGroup ? null : tab.Text);

            listView.BeginUpdate();
            listView.Cursor = Cursors.WaitCursor; // hourglass

            listView.Items.Clear();

            ZimConfig config = ZimConfig.Instance;
            String dateFormat = ZimSession.Instance.Languages.TranslationFor("List-DateFormat", "g");

            foreach(Hashtable download in queue)
            {
                String[] cells =
                    { config.jid2email(Convert.ToString(download["jid"])),
                      Convert.ToString(download["url"]),
                      new DateTime(Convert.ToInt64(download["notified_at"])).ToString(dateFormat)
                    };

                ListViewItem item = new ListViewItem(cells);
                // The row's Hashtable is kept in Tag, where processSelection, the drag handlers
                // and the double-click read url and jid.
                item.Tag = download;

                listView.Items.Add(item);
            }

            listView.EndUpdate();
            listView.Cursor = Cursors.Default; // normal arrow
            listView.Refresh();

            tab.Invalidate();

            // Clearing the items drops the selection, so the buttons are re-evaluated here.
            updateSelection();
        }

        /// <summary>
        /// A click within the first 24 pixels of the selected tab's header toggles its image
        /// between 0 and 1, which pins or unpins it for the wheel rotation.
        /// </summary>
        private void tabs_Click(object sender, System.EventArgs e)
        {
            int selIdx = tabs.SelectedIndex;

            if (selIdx < 0)
                return;

            Point mouse = tabs.PointToClient(System.Windows.Forms.Cursor.Position);
            Rectangle tab = tabs.GetTabRect(selIdx);

            if (tab.Contains(mouse) && mouse.X - tab.Left < 24)
            {
                TabPage page = tabs.SelectedTab;

                page.ImageIndex = page.ImageIndex == 0 ? 1 : 0;
            }
        }

        private void btnClose_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void btnAccept_Click(object sender, System.EventArgs e)
        {
            processSelection(true);
        }

        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            processSelection(false);
        }

        /// <summary>
        /// For each selected row with a Hashtable tag, it starts the download when accept is true.
        /// In both cases it removes the row and dequeues the download, so Cancel only drops the
        /// entry.
        /// </summary>
        private void processSelection(bool accept)
        {
            ZimSession session = ZimSession.Instance;
            DataStore store = session.Storage;

            foreach (ListViewItem item in listView.SelectedItems)
            {
                Hashtable download = (Hashtable) item.Tag;

                if(download == null)
                    continue;

                String url = Convert.ToString(download["url"]);
                String jid = Convert.ToString(download["jid"]);

                if(accept)
                    session.StartDownload(url, jid);

                listView.Items.Remove(item);
                store.DequeueDownload(url, jid);
            }
        }

        /// <summary>
        /// The placeholder is detected by colour: the designer sets ControlDark. The first entry
        /// clears the text before searchEnabled is set, so no search starts, and later entries
        /// select all the text.
        /// </summary>
        private void txtSearch_Enter(object sender, System.EventArgs e)
        {
            if (txtSearch.ForeColor != SystemColors.ControlText)
            {
                txtSearch.Text = ""; 
                txtSearch.ForeColor = SystemColors.ControlText;
                searchEnabled = true;
            }
            else
                if(!searchTyping)
                    txtSearch.SelectAll();
        }

        /// <summary>
        /// Each change restarts the 400 ms timer, so the search runs only after typing pauses for
        /// that long.
        /// </summary>
        private void txtSearch_TextChanged(object sender, System.EventArgs e)
        {
            if (searchEnabled)
            {
                searchTimer.Stop();
                searchTimer.Start();
            }
        }

        /// <summary>
        /// Adds the search tab the first time and selects it. The explicit updateCurrentTab covers
        /// the case where the search tab was already selected and no SelectedIndexChanged fires.
        /// </summary>
        public void Search()
        {
            if(!tabs.TabPages.Contains(tabSearch))
            {
                tabs.TabPages.Add(tabSearch);
                tabSearch.Text = ZimSession.Instance.Languages.TranslationFor("Queue-Search-Results", tabSearch.Text);
                tabSearch.ImageIndex = 0;
            }

            tabs.SelectedTab = tabSearch;
            updateCurrentTab();

            // this will prevent it from killing the selection
            searchTyping = true;
            txtSearch.Focus();
            searchTyping = false;
        }

        private void tabs_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // While the wheel is held, list reloads are skipped; RollingFinished reloads once when
            // the wheel is released.
            if(!thumbWheel.Rolling)
                updateCurrentTab();
        }

        private void searchTimer_Tick(object sender, System.EventArgs e)
        {
            Search();

            // Stopping here makes each pause in typing run a single search.
            searchTimer.Stop();
        }

        private void listView_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            updateSelection();
        }

        private void updateSelection()
        {
            // Accept and Cancel are enabled together, only while at least one row is selected.
            btnAccept.Enabled = btnCancel.Enabled = listView.SelectedIndices.Count > 0; 
        }

        /// <summary>
        /// Records the row under the cursor for the drop handlers. DoDragDrop returns only when the
        /// drag ends, so the field is cleared once the drop has been handled or abandoned.
        /// </summary>
        private void listView_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e)
        {
            Point mouse = listView.PointToClient(Cursor.Position);
            draggedItem = listView.GetItemAt(mouse.X, mouse.Y);

            if(draggedItem != null)
            {
                listView.DoDragDrop(draggedItem, DragDropEffects.Move);
                draggedItem = null;
            }
        }

        private void listView_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
        {
            // Only drags started from this list get the Move effect; other drags are not accepted.
            if(draggedItem != null)
            {
                e.Effect = DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Moves the dragged row to just before the target row. With A, B, C, D, dragging D onto B
        /// inserts a copy at 1 and removes D, giving A, D, B, C. The new neighbours' tags, or null
        /// at either end, go to ChangeQueuePriority, and the list is reloaded from the store.
        /// </summary>
        private void listView_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            if(draggedItem == null)
                return;

            Point end = listView.PointToClient(new Point(e.X, e.Y));
            ListViewItem targetItem = listView.GetItemAt(end.X, end.Y);

            if(targetItem == null || targetItem == draggedItem)
            {
                draggedItem = null;
                return;
            }

            ListViewItem clone = (ListViewItem) draggedItem.Clone();
            listView.Items.Insert(targetItem.Index, clone);
            listView.Items.Remove(draggedItem);

            // now let's store the changes in the database
            int i = clone.Index;
            Hashtable this_download = (Hashtable) clone.Tag;
            Hashtable before = i > 0 ? (Hashtable) listView.Items[i-1].Tag : null;
            Hashtable after = i < listView.Items.Count - 1 ? (Hashtable) listView.Items[i+1].Tag : null;

            ZimSession.Instance.Storage.ChangeQueuePriority(this_download, before, after);

            updateCurrentTab();
        }

        /// <summary>
        /// The data is refreshed each time the form is shown, with no group forced.
        /// </summary>
        private void RolodexUI_VisibleChanged(object sender, System.EventArgs e)
        {
            if(Visible)
                UpdateData();
        }

        private void thumbWheel_RollingFinished(object sender, EventArgs args)
        {
            updateCurrentTab();
        }

        private void listView_DoubleClick(object sender, System.EventArgs e)
        {
            Point mouse = listView.PointToClient(Cursor.Position);

            ListViewItem item = listView.GetItemAt(mouse.X, mouse.Y);

            if(item != null)
            {
                try
                {
                    // Any failure to read the jid or open the chat is swallowed.
                    ZimSession.Instance.ShowChatForm((String) ((Hashtable) item.Tag)["jid"]);
                }
                catch { }
            }
        }
    }
}
