/*
 * Shows one file download as a row: its address, a 0–100 progress bar, a status text, the file's
 * size, type and icon, and Clear, Cancel/Open and Save buttons. The caller sets Url, LocalFile and
 * RowId, then pushes Progress updates. Reaching 100 or setting Cancelled runs done, which writes
 * the final status to ZimSession's storage under RowId and turns the middle button from cancelling
 * into opening the file. Clear deletes the local file and its empty .tmp folder, then raises
 * ClearRequest so the owner can remove the row. Save hands the file to storage and swaps the
 * button for a Saved label.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

using FileSystemImageList;

namespace Zim
{
	/// <summary>
	/// Progress bar for file download
	/// </summary>
	public class DownloadProgress : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Raised by the Clear button after the local copy is deleted, with this control as sender.
		/// </summary>
		public event EventHandler ClearRequest;
	
		private System.Windows.Forms.LinkLabel urlLabel;
		private System.Windows.Forms.ProgressBar progressBar;

		private System.ComponentModel.IContainer components;

		private string localFile;

		/// <summary>
		/// Zero until a download record is attached; RowId uses the zero value to tell whether file
		/// details still need loading.
		/// </summary>
		private long rowid;
		private System.Windows.Forms.Button clearButton;
		private System.Windows.Forms.Button button;
		private System.Windows.Forms.Button saveButton;
		private Label lblFileInfo;
		private FileSystemImageList.FileSystemImageList fsImageList;
		private PictureBox typeIcon;
		private Label lblStatus;
		private Label lblSaved;

		private bool cancelled;
		/// <summary>
		/// Set by done; it decides whether the middle button cancels the download or opens the
		/// file.
		/// </summary>
		private bool isDone;

		public string Url{
			get{ return urlLabel.Text; }
			set {
				urlLabel.Text = value.Trim();
			}
		}
		
		public string LocalFile{
			get { return localFile; }
			set { localFile = value; }
		}

		public long RowId{
			get { return rowid; }
			set { 
				// Details load only on the first change from zero to a nonzero id. Setting 5 and
				// then 7 keeps showing the details of record 5, while RowId becomes 7.
				if(rowid==0 && value!=0){
					Hashtable info = ZimSession.Instance.Storage.GetDownloadInfo(value);
					if(info!=null){
						lblFileInfo.Text = DataStore.GetSizeKBs(info["size"]) + " " + info["type"];
						typeIcon.Image = fsImageList.SmallImageList.Images[fsImageList.GetTheFileIconIndex(Convert.ToString(info["file_name"]))];
						
					}
				}
				rowid = value; 
			}
		}

		public bool Cancelled{
			get{return cancelled;}
			set {cancelled = value; 
				if(cancelled){
					urlLabel.LinkColor = urlLabel.VisitedLinkColor = Color.Red;
					done();
				}
			}
		}
		public int Progress{
			get {return progressBar.Value;}
			set {
				// ProgressBar rejects values outside the 0–100 range set in the constructor. At
				// exactly 100 the status text comes from done instead of a percentage.
				progressBar.Value = value; 
				if(value==100){
					done();
				}else{
					lblStatus.Text = value.ToString()+"%";
				}
			}
		}

		private void done(){
			LanguageSettings ls = ZimSession.Instance.Languages;
			button.Text =  ls.TranslationFor("Download-Progress-Open-Button");
			// The assignment both sets and tests the bar. At 100 the bar is hidden and the status
			// is Done. Below 100, as after a cancel at 40%, the bar stays visible at 40% and the
			// status is Interrupted. Storage receives the untranslated word.
			string status = (progressBar.Visible = progressBar.Value<100)? "Interrupted" : "Done";
			lblStatus.Text = ls.TranslationFor("Action-"+status);
			ZimSession.Instance.Storage.UpdateDownload(RowId, status);	
			clearButton.Enabled = true;
			saveButton.Enabled = true;
			isDone = true;
		}

		public bool IsDone{
			get {return isDone;}
		}
			

		public DownloadProgress()
		{
			InitializeComponent();
			progressBar.Minimum = 0;
			progressBar.Maximum = 100;
			progressBar.Value = 0;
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

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.urlLabel = new System.Windows.Forms.LinkLabel();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.lblStatus = new System.Windows.Forms.Label();
			this.clearButton = new System.Windows.Forms.Button();
			this.button = new System.Windows.Forms.Button();
			this.saveButton = new System.Windows.Forms.Button();
			this.fsImageList = new FileSystemImageList.FileSystemImageList(this.components);
			this.lblFileInfo = new System.Windows.Forms.Label();
			this.typeIcon = new System.Windows.Forms.PictureBox();
			this.lblSaved = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// urlLabel
			// 
			this.urlLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.urlLabel.BackColor = System.Drawing.Color.Transparent;
			this.urlLabel.Cursor = System.Windows.Forms.Cursors.No;
			this.urlLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.urlLabel.ForeColor = System.Drawing.Color.Black;
			this.urlLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
			this.urlLabel.LinkColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(0)));
			this.urlLabel.Location = new System.Drawing.Point(8, 4);
			this.urlLabel.Name = "urlLabel";
			this.urlLabel.Size = new System.Drawing.Size(448, 14);
			this.urlLabel.TabIndex = 0;
			this.urlLabel.TabStop = true;
			this.urlLabel.Text = "http://someurl.com";
			this.urlLabel.UseMnemonic = false;
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar.Location = new System.Drawing.Point(8, 24);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(432, 16);
			this.progressBar.TabIndex = 1;
			// 
			// lblStatus
			// 
			this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.lblStatus.BackColor = System.Drawing.Color.Transparent;
			this.lblStatus.Location = new System.Drawing.Point(0, 40);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(48, 24);
			this.lblStatus.TabIndex = 7;
			this.lblStatus.Text = "Done";
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// clearButton
			// 
			this.clearButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.clearButton.BackColor = System.Drawing.SystemColors.Control;
			this.clearButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.clearButton.Location = new System.Drawing.Point(56, 42);
			this.clearButton.Name = "clearButton";
			this.clearButton.Size = new System.Drawing.Size(64, 22);
			this.clearButton.TabIndex = 8;
			this.clearButton.Text = "Clear";
			this.clearButton.Click += new System.EventHandler(this.clearButton_Click);
			// 
			// button
			// 
			this.button.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.button.BackColor = System.Drawing.SystemColors.Control;
			this.button.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.button.Location = new System.Drawing.Point(136, 42);
			this.button.Name = "button";
			this.button.Size = new System.Drawing.Size(64, 22);
			this.button.TabIndex = 9;
			this.button.Text = "Cancel";
			this.button.Click += new System.EventHandler(this.button_Click);
			// 
			// saveButton
			// 
			this.saveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.saveButton.BackColor = System.Drawing.SystemColors.Control;
			this.saveButton.Enabled = false;
			this.saveButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.saveButton.Location = new System.Drawing.Point(216, 42);
			this.saveButton.Name = "saveButton";
			this.saveButton.Size = new System.Drawing.Size(64, 22);
			this.saveButton.TabIndex = 10;
			this.saveButton.Text = "Save";
			this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
			// 
			// lblFileInfo
			// 
			this.lblFileInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lblFileInfo.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.lblFileInfo.Location = new System.Drawing.Point(296, 40);
			this.lblFileInfo.Name = "lblFileInfo";
			this.lblFileInfo.Size = new System.Drawing.Size(168, 23);
			this.lblFileInfo.TabIndex = 11;
			this.lblFileInfo.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// typeIcon
			// 
			this.typeIcon.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.typeIcon.BackColor = System.Drawing.Color.Transparent;
			this.typeIcon.Location = new System.Drawing.Point(448, 24);
			this.typeIcon.Name = "typeIcon";
			this.typeIcon.Size = new System.Drawing.Size(16, 16);
			this.typeIcon.TabIndex = 12;
			this.typeIcon.TabStop = false;
			// 
			// lblSaved
			// 
			this.lblSaved.Location = new System.Drawing.Point(216, 40);
			this.lblSaved.Name = "lblSaved";
			this.lblSaved.Size = new System.Drawing.Size(64, 24);
			this.lblSaved.TabIndex = 13;
			this.lblSaved.Text = "Saved";
			this.lblSaved.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.lblSaved.Visible = false;
			// 
			// DownloadProgress
			// 
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.typeIcon);
			this.Controls.Add(this.saveButton);
			this.Controls.Add(this.button);
			this.Controls.Add(this.clearButton);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.urlLabel);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.lblFileInfo);
			this.Controls.Add(this.lblSaved);
			this.ForeColor = System.Drawing.Color.Black;
			this.Name = "DownloadProgress";
			this.Size = new System.Drawing.Size(472, 64);
			this.ResumeLayout(false);
		}
		#endregion

		public void ClearDownload(){
			try{
				if(File.Exists(localFile)) 
					File.Delete(localFile);
			}catch{}
			try{
				string dir = Path.GetDirectoryName(localFile);
				// The folder is removed only when its name ends in .tmp and it holds no files.
				// Each step has its own try, so a failed file delete still lets this step run.
				if(dir.EndsWith(".tmp") && Directory.Exists(dir) && Directory.GetFiles(dir).Length==0){
					Directory.Delete(dir);
				}
			}catch{}
		}
		
		

		private void clearButton_Click(object sender, System.EventArgs e)
		{
			ClearDownload();
			ClearRequest(this, e);
		}

		private void button_Click(object sender, System.EventArgs e)
		{
			// Before done, the button cancels, and through Cancelled that also runs done. After
			// done, it opens the local file and records an Open action.
			if(!isDone){
				Cancelled = true; 
			}else{
				try{
					ZimSession.OpenDocument(localFile);
					ZimSession.Instance.Storage.UpdateDownload(RowId, "Open");	
				}catch{}
			}
		}
		

		private void saveButton_Click(object sender, EventArgs e)
		{
			try{
				// The button is disabled with a wait cursor during the save so it cannot start
				// twice. On success the Saved label, placed over the button, replaces it; on
				// failure the button is restored for another try.
				saveButton.Enabled = false;
				saveButton.Cursor = Cursors.WaitCursor;
				ZimSession.Instance.Storage.SaveFile(RowId, localFile);
				saveButton.Visible = false;
				lblSaved.Visible = true;
			}catch{
				ZimSession.Instance.UI.ShowTranslatedError("Error-Cannot-Write");
				saveButton.Enabled = true;
				saveButton.Cursor = Cursors.Default;
			} 

		}

		public void Translate(){
			LanguageSettings ls = ZimSession.Instance.Languages;
			button.Text = ls.TranslationFor("Download-Progress-Cancel-Button", button.Text);
			clearButton.Text = ls.TranslationFor("Download-Progress-Clear-Button", clearButton.Text);
			saveButton.Text =  ls.TranslationFor("Download-Progress-Save-Button", saveButton.Text);
			lblSaved.Text = ls.TranslationFor("Download-Progress-Saved-Label", lblSaved.Text);

			this.BackgroundImage = new System.Drawing.Bitmap( System.IO.Path.Combine(ZimConfig.Instance.InstallPath, "BackgroundImage.png"));

		}

	}
}
