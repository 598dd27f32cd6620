/*
 * Shows the stored download history as one sortable, searchable page in a list view. Populate asks
 * the store for the filtered count and one page of rows, using the paginator's offset and step,
 * the sort set by column clicks and the search text. Search edits, column clicks, page moves,
 * language changes and history-change events all end in Populate. The updating flag, shared with
 * removal, drops any reload requested while one is running. Translate must set the status
 * templates before the first Populate.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

namespace Zim
{
	public class ZimHistory : RecycledBaseForm
	{
		private System.Windows.Forms.ListView listView;
		private System.Windows.Forms.ColumnHeader colAction;
		private System.Windows.Forms.ColumnHeader colSender;
		private System.Windows.Forms.ColumnHeader colURL;
		private System.Windows.Forms.ColumnHeader colDate;
		private System.Windows.Forms.ColumnHeader colSize;
		private System.Windows.Forms.ColumnHeader colType;
		private System.Windows.Forms.Panel bottomPanel;
		private FileSystemImageList.FileSystemImageList fsImages;
		private System.Windows.Forms.TextBox txtSearch;
		private System.Windows.Forms.Label lblFilter;
		private System.Windows.Forms.Button btnRemove;
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.StatusBarPanel statusTotal;
		private System.Windows.Forms.StatusBarPanel statusSelected;
		private System.Windows.Forms.Button btnLang;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ToolTip tip;
		private Paginator paginator;

		private ListViewSortStatus sortStatus;
		private DataStore storage;
		/// <summary>
		/// Status texts with a %N% placeholder, set by Translate; Populate and the selection
		/// handler fill in the numbers.
		/// </summary>
		private string lblTotal, lblSelected;
        private bool updating; 

		public ZimHistory()
		{
			storage = ZimSession.Instance.Storage;
            // Kept true until the saved page size is applied, so any reload triggered by setting
            // paginator.Step returns at once; the first real Populate comes from Translate.
            updating = true;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// I need to do this to keep the listview layout
			listView.SmallImageList = fsImages.SmallImageList;
			listView.LargeImageList = fsImages.LargeImageList;

			// Index 3 is the Date column, sorted descending at first.
			sortStatus = new ListViewSortStatus(listView, 3, System.Windows.Forms.SortOrder.Descending);

			paginator.Step = Convert.ToInt32(storage.GetPref("history.paginator.step", "25")); // make sure this default is same as in paginator
			updating = false;
			Translate();

			storage.HistoryChanged += new EventHandler(OnHistoryChanged);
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
            this.listView = new System.Windows.Forms.ListView();
            this.colAction = new System.Windows.Forms.ColumnHeader();
            this.colSender = new System.Windows.Forms.ColumnHeader();
            this.colURL = new System.Windows.Forms.ColumnHeader();
            this.colDate = new System.Windows.Forms.ColumnHeader();
            this.colSize = new System.Windows.Forms.ColumnHeader();
            this.colType = new System.Windows.Forms.ColumnHeader();
            this.bottomPanel = new System.Windows.Forms.Panel();
            this.paginator = new Zim.Paginator();
            this.lblFilter = new System.Windows.Forms.Label();
            this.txtSearch = new System.Windows.Forms.TextBox();
            this.btnRemove = new System.Windows.Forms.Button();
            this.btnLang = new System.Windows.Forms.Button();
            this.statusBar = new System.Windows.Forms.StatusBar();
            this.statusTotal = new System.Windows.Forms.StatusBarPanel();
            this.statusSelected = new System.Windows.Forms.StatusBarPanel();
            this.fsImages = new FileSystemImageList.FileSystemImageList(this.components);
            this.tip = new System.Windows.Forms.ToolTip(this.components);
            this.bottomPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.statusTotal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusSelected)).BeginInit();
            this.SuspendLayout();
            // 
            // listView
            // 
            this.listView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colAction,
            this.colSender,
            this.colURL,
            this.colDate,
            this.colSize,
            this.colType});
            this.listView.ForeColor = System.Drawing.SystemColors.InfoText;
            this.listView.FullRowSelect = true;
            this.listView.LabelWrap = false;
            this.listView.Location = new System.Drawing.Point(0, 0);
            this.listView.Name = "listView";
            this.listView.Size = new System.Drawing.Size(692, 464);
            this.listView.TabIndex = 0;
            this.listView.View = System.Windows.Forms.View.Details;
            this.listView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listView_KeyDown);
            this.listView.ItemActivate += new System.EventHandler(this.listView_ItemActivate);
            this.listView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listView_ColumnClick);
            this.listView.SelectedIndexChanged += new System.EventHandler(this.listView_SelectedIndexChanged);
            // 
            // colAction
            // 
            this.colAction.Text = "Action";
            this.colAction.Width = 68;
            // 
            // colSender
            // 
            this.colSender.Text = "From";
            this.colSender.Width = 120;
            // 
            // colURL
            // 
            this.colURL.Text = "URL";
            this.colURL.Width = 170;
            // 
            // colDate
            // 
            this.colDate.Text = "Date";
            this.colDate.Width = 100;
            // 
            // colSize
            // 
            this.colSize.Text = "Size";
            this.colSize.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.colSize.Width = 89;
            // 
            // colType
            // 
            this.colType.Text = "Type";
            this.colType.Width = 120;
            // 
            // bottomPanel
            // 
            this.bottomPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.bottomPanel.Controls.Add(this.paginator);
            this.bottomPanel.Controls.Add(this.lblFilter);
            this.bottomPanel.Controls.Add(this.txtSearch);
            this.bottomPanel.Controls.Add(this.btnRemove);
            this.bottomPanel.Controls.Add(this.btnLang);
            this.bottomPanel.Controls.Add(this.statusBar);
            this.bottomPanel.Location = new System.Drawing.Point(0, 464);
            this.bottomPanel.Name = "bottomPanel";
            this.bottomPanel.Size = new System.Drawing.Size(692, 64);
            this.bottomPanel.TabIndex = 1;
            // 
            // paginator
            // 
            this.paginator.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.paginator.Count = 0;
            this.paginator.Location = new System.Drawing.Point(216, 36);
            this.paginator.MaxStep = 500;
            this.paginator.MinStep = 25;
            this.paginator.Name = "paginator";
            this.paginator.Offset = 0;
            this.paginator.Size = new System.Drawing.Size(452, 24);
            this.paginator.Step = 25;
            this.paginator.StepIncrement = 25;
            this.paginator.TabIndex = 7;
            this.paginator.OffsetChanged += new System.EventHandler(this.paginator_OffsetChanged);
            this.paginator.StepChanged += new System.EventHandler(this.paginator_StepChanged);
            // 
            // lblFilter
            // 
            this.lblFilter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblFilter.Location = new System.Drawing.Point(8, 4);
            this.lblFilter.Name = "lblFilter";
            this.lblFilter.Size = new System.Drawing.Size(80, 16);
            this.lblFilter.TabIndex = 1;
            this.lblFilter.Text = "Search:";
            this.lblFilter.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // txtSearch
            // 
            this.txtSearch.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.txtSearch.Location = new System.Drawing.Point(96, 4);
            this.txtSearch.Name = "txtSearch";
            this.txtSearch.Size = new System.Drawing.Size(216, 20);
            this.txtSearch.TabIndex = 0;
            this.txtSearch.Text = "";
            this.txtSearch.TextChanged += new System.EventHandler(this.txtSearch_TextChanged);
            this.txtSearch.Enter += new System.EventHandler(this.txtSearch_Enter);
            // 
            // btnRemove
            // 
            this.btnRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRemove.Enabled = false;
            this.btnRemove.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnRemove.Location = new System.Drawing.Point(540, 4);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(88, 24);
            this.btnRemove.TabIndex = 2;
            this.btnRemove.Text = "Remove";
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // btnLang
            // 
            this.btnLang.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnLang.BackColor = System.Drawing.Color.Transparent;
            this.btnLang.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnLang.ForeColor = System.Drawing.Color.Transparent;
            this.btnLang.Location = new System.Drawing.Point(636, 4);
            this.btnLang.Name = "btnLang";
            this.btnLang.Size = new System.Drawing.Size(50, 24);
            this.btnLang.TabIndex = 5;
            this.btnLang.Click += new System.EventHandler(this.btnLang_Click);
            // 
            // statusBar
            // 
            this.statusBar.Location = new System.Drawing.Point(0, 32);
            this.statusBar.Name = "statusBar";
            this.statusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.statusTotal,
            this.statusSelected});
            this.statusBar.ShowPanels = true;
            this.statusBar.Size = new System.Drawing.Size(692, 32);
            this.statusBar.TabIndex = 4;
            // 
            // statusTotal
            // 
            this.statusTotal.Text = "Total: 0";
            // 
            // statusSelected
            // 
            this.statusSelected.Text = "Selected: 0";
            // 
            // ZimHistory
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(692, 526);
            this.Controls.Add(this.listView);
            this.Controls.Add(this.bottomPanel);
            this.Name = "ZimHistory";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Zim Sharing History";
            this.bottomPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.statusTotal)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusSelected)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

		protected long Offset {
			get {
				return paginator.Offset;
			}
		} 

		protected int Limit {
			get {
				return paginator.Step;
			}
		}

		protected string Order {
			get {
				return sortStatus.ToSQL();
			}
		}

		/// <summary>
		/// An empty search box passes null rather than an empty string.
		/// </summary>
		protected string Filter {
			get{
				return txtSearch.Text != "" ? txtSearch.Text : null;
			}
		}

		public void Populate() {
			// beginUpdate returns false when another update is running, and the call then does
			// nothing.
			if (!beginUpdate()) return;
			try {
				DataStore storage = ZimSession.Instance.Storage;
				// Counted with the same filter as the page, so the paginator's page range matches
				// the filtered rows.
				paginator.Count = storage.GetHistoryCount(Filter);
				using (IDataReader reader = storage.GetHistoryReader(Offset, Limit, Order, Filter)) {
					LanguageSettings settings = ZimSession.Instance.Languages;
					ZimConfig config = ZimConfig.Instance;

					// A language may override the date format; "g" is the general short date and
					// time pattern.
					string fmt = settings.TranslationFor("List-DateFormat", "g");

					listView.Items.Clear();
					while ( reader.Read() )
					{
						string storedAction = Convert.ToString(reader["action"]);
						// With no translation the stored text is shown, so a missing
						// "Action-Saved" leaves "Saved".
						string action = settings.TranslationFor("Action-" + storedAction, storedAction);
						// downloaded_at is read as a DateTime tick count, and size is formatted by
						// DataStore.GetSizeKBs.
						ListViewItem item = new ListViewItem( new string [] {
																								action,
																								config.jid2email(Convert.ToString(reader["sender"])),
																								Convert.ToString(reader["url"]),
																								(new DateTime(Convert.ToInt64(reader["downloaded_at"]))).ToString(fmt),
																								DataStore.GetSizeKBs(reader["size"]),
																								Convert.ToString(reader["type"])
																							} );
						// The row id in the tag lets activation and removal reach the stored
						// entry.
						item.Tag = Convert.ToInt64(reader["id"]);
						item.ImageIndex = fsImages.GetTheFileIconIndex(Convert.ToString(reader["file_name"]));
						listView.Items.Add( item );
						// This compares the stored, untranslated action, so the grey styling
						// applies in every language.
						if (storedAction == "Saved") { // Color grayed out if it's been opened once already
							item.BackColor = Color.White;
							item.ForeColor = Color.DarkGray;
						}
					}
				}
				// Shows the filtered total held by the paginator, not just the rows on this page.
				statusTotal.Text = lblTotal.Replace("%N%", paginator.Count.ToString());
			} finally {
				// In finally so that a failed query still clears the flag and restores the cursor;
				// otherwise every later Populate would return early.
				endUpdate();
			}
			listView.Refresh();
		}

		public void Translate() {
			LanguageSettings settings = ZimSession.Instance.Languages;

			this.btnLang.Image = settings.CurrentFlagImage;
			tip.SetToolTip(btnLang, settings.TranslationFor("Button-Language-Tip"));
		
			this.Text = settings.TranslationFor("Zim-History", this.Text);
			this.btnRemove.Text = settings.TranslationFor("Zim-History-Button-Remove", this.btnRemove.Text);
			this.colAction.Text = settings.TranslationFor("Zim-History-Col-Action", this.colAction.Text);
			this.colDate.Text = settings.TranslationFor("Zim-History-Col-Date", this.colDate.Text);
			this.colSender.Text = settings.TranslationFor("Zim-History-Col-Sender", this.colSender.Text);
			this.colSize.Text = settings.TranslationFor("Zim-History-Col-Size", this.colSize.Text);
			this.colType.Text = settings.TranslationFor("Zim-History-Col-Type", this.colType.Text);
			this.colURL.Text = settings.TranslationFor("Zim-History-Col-URL", this.colURL.Text);
			this.lblFilter.Text = settings.TranslationFor("Zim-History-Label-Filter", this.lblFilter.Text);
			this.Icon = new Icon(System.IO.Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico"));
			btnLang.Image = settings.CurrentFlagImage;

			// With "Total: %N%" and 120 matching rows the status reads "Total: 120".
			lblTotal = settings.TranslationFor("Zim-History-Status-Total", "Total: %N%");
			lblSelected = settings.TranslationFor("Zim-History-Status-Selected", "Selected: %N%");

			// Reloading applies the language to the rows as well, since action names and the date
			// format are translated per row.
			Populate();
		}

		/// <summary>
		/// Any change to stored history reloads the current page, on the window's thread: downloads
		/// log from their own threads.
		/// </summary>
		private void OnHistoryChanged(object sender, EventArgs e) {
			if (InvokeRequired) {
				// BeginInvoke queues the call on the window's thread and returns, so the raising
				// thread does not wait for the reload.
				BeginInvoke(new EventHandler(OnHistoryChanged), new object[] { sender, e });
				return;
			}
			Populate();
		}

		private void listView_ItemActivate(object sender, System.EventArgs e) {
			// Only the focused item among the selection is opened; a null result from RetrieveFile
			// opens nothing.
			foreach (ListViewItem item in listView.SelectedItems) {
				if (item.Focused) {
					string file = ZimSession.Instance.Storage.RetrieveFile(Convert.ToInt32(item.Tag));
					if (file != null) ZimSession.OpenDocument(file);
					break;
				}
			}
		}

		private void txtSearch_TextChanged(object sender, System.EventArgs e) {
			Populate();
		}

		private void txtSearch_Enter(object sender, System.EventArgs e) {
			txtSearch.SelectAll();
		}

		private void listView_SelectedIndexChanged(object sender, System.EventArgs e) {
			int count = listView.SelectedItems.Count;
			btnRemove.Enabled = (count > 0);
			statusSelected.Text = lblSelected.Replace("%N%", count.ToString());
		}

		private void btnRemove_Click(object sender, System.EventArgs e) {
			int count = listView.SelectedItems.Count;
			if (count < 1) return;
			if (MessageBox.Show(this, "Are you sure you want to remove " + count + " history entries?", "Zim", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			// While removal runs the flag is set, so a Populate started meanwhile returns without
			// reloading.
			beginUpdate();
			foreach (ListViewItem item in listView.SelectedItems) {
				ZimSession.Instance.Storage.RemoveDownload(Convert.ToInt32(item.Tag));
				listView.Items.Remove(item);
			}
			endUpdate();
		}

		private bool beginUpdate()
		{
			if (updating) return false;
			listView.Cursor = Cursors.WaitCursor;
			listView.BeginUpdate();
			return updating = true;
		}

		private void endUpdate()
		{
			updating = false;
			listView.EndUpdate();
			listView.Cursor = Cursors.Default;
		}

		private void listView_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e) {
			// The sort goes to the store through Order, so it orders all matching rows, not just
			// the visible page.
			sortStatus.SetTo(e.Column);
			Populate();
		}

		private void btnLang_Click(object sender, System.EventArgs e) {
			ZimSession.Instance.UI.ChooseLanguage();
			Translate();
		}

		private void listView_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
		}

		private void paginator_StepChanged(object sender, System.EventArgs e)
		{
			// Saved under the key read in the constructor, so the next history window opens with
			// the same page size.
			storage.SetPref("history.paginator.step", paginator.Step);
			Populate();
		}

		private void paginator_OffsetChanged(object sender, System.EventArgs e)
		{
			Populate();
		}

	}
}
