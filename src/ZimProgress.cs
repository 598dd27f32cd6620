using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Zim
{
	/// <summary>
	/// The downloads window: one DownloadProgress row per download, stacked from the top in the
	/// order the downloads started, in a scrolling panel.
	/// </summary>
	public class ZimProgress : RecycledBaseForm
	{
		/// <summary>
		/// Raised once all the rows are done, after the update that finished the last one.
		/// </summary>
		public event EventHandler AllDone;

		private System.Windows.Forms.Panel rowsPanel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		// rowid -> DownloadProgress
		private Hashtable rows = new Hashtable();
		// rowid -> file of the rows the user cleared; later updates for that file make no new row.
		private Hashtable cleared = new Hashtable();
		// True once AllDone was raised for the present rows; a new row makes it false again.
		private bool allDoneRaised = false;

		private delegate void RowDelegate(DownloadProgress row);

		public ZimProgress()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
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
			this.rowsPanel = new System.Windows.Forms.Panel();
			this.SuspendLayout();
			// 
			// rowsPanel
			// 
			this.rowsPanel.AutoScroll = true;
			this.rowsPanel.BackColor = System.Drawing.SystemColors.Window;
			this.rowsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rowsPanel.Location = new System.Drawing.Point(0, 0);
			this.rowsPanel.Name = "rowsPanel";
			this.rowsPanel.Size = new System.Drawing.Size(492, 260);
			this.rowsPanel.TabIndex = 0;
			// 
			// ZimProgress
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(492, 260);
			this.Controls.Add(this.rowsPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "ZimProgress";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Downloads";
			this.Load += new System.EventHandler(this.ZimProgress_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Shows the progress of the download stored as rowid, making its row on the first call.
		/// A row that is done keeps its state. Returns whether the user cancelled (or cleared)
		/// the download.
		/// </summary>
		public bool UpdateDownload(long rowid, string url, string file, int percent)
		{
			if (cleared.ContainsKey(rowid) && (string)cleared[rowid] == file) return true;

			DownloadProgress row = (DownloadProgress)rows[rowid];
			// SQLite gives the id of a removed history entry to the next download: a finished
			// row of another file under that id is replaced by a row of its own.
			if (row != null && row.IsDone && file != null && row.LocalFile != file)
			{
				rows.Remove(rowid);
				removeRow(row);
				row = null;
			}
			if (row == null)
			{
				row = new DownloadProgress();
				if (url != null) row.Url = url;
				row.LocalFile = file;
				row.RowId = rowid;
				row.Dock = DockStyle.Top;
				row.Translate();
				row.ClearRequest += new EventHandler(row_ClearRequest);
				rows[rowid] = row;
				allDoneRaised = false;
				// Docking goes from the last control of the collection to the first, so the new
				// row is put first to dock below the rows that came before it.
				rowsPanel.Controls.Add(row);
				rowsPanel.Controls.SetChildIndex(row, 0);
				rowsPanel.ScrollControlIntoView(row);
			}
			else if (file != null && row.LocalFile == null)
			{
				row.LocalFile = file;
			}

			if (!row.IsDone)
			{
				if (percent < 0) percent = 0;
				if (percent > 100) percent = 100;
				row.Progress = percent;
			}

			if (row.IsDone && !allDoneRaised && allRowsDone())
			{
				allDoneRaised = true;
				if (AllDone != null)
					AllDone(this, EventArgs.Empty);
			}
			return row.Cancelled;
		}

		private bool allRowsDone()
		{
			foreach (DownloadProgress row in rows.Values)
			{
				if (!row.IsDone) return false;
			}
			return true;
		}

		/// <summary>
		/// Takes the row away. A download still running is cancelled first, so that its next
		/// update stops it rather than bringing the row back. The row is disposed once its Clear
		/// button's click is over.
		/// </summary>
		private void row_ClearRequest(object sender, EventArgs e)
		{
			DownloadProgress row = (DownloadProgress)sender;
			if (!row.IsDone) row.Cancelled = true;
			rows.Remove(row.RowId);
			cleared[row.RowId] = row.LocalFile;
			row.Visible = false;
			if (IsHandleCreated)
				BeginInvoke(new RowDelegate(removeRow), new object[] { row });
			else
				removeRow(row);
		}

		private void removeRow(DownloadProgress row)
		{
			rowsPanel.Controls.Remove(row);
			row.Dispose();
		}

		private void ZimProgress_Load(object sender, System.EventArgs e)
		{
			ZimUI.SetWindowPos(this);
		}

		public void Translate()
		{
			LanguageSettings ls = ZimSession.Instance.Languages;
			this.Text = ls.TranslationFor("Download-Progress-Title", "Downloads");
			this.Icon = new Icon(Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico"));
			foreach (DownloadProgress row in rows.Values)
			{
				row.Translate();
			}
		}
	}
}
