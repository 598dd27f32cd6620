using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Zim
{
	/// <summary>
	/// Lists the languages of localization.xml with their flags, the current one selected. OK
	/// keeps the choice as the "language" pref; the caller applies it.
	/// </summary>
	public class LanguageChooser : Form
	{
		private System.Windows.Forms.ListView lvLanguages;
		private System.Windows.Forms.ColumnHeader colLanguage;
		private System.Windows.Forms.ImageList imgFlags;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public LanguageChooser()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			fillLanguages();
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
			this.lvLanguages = new System.Windows.Forms.ListView();
			this.colLanguage = new System.Windows.Forms.ColumnHeader();
			this.imgFlags = new System.Windows.Forms.ImageList(this.components);
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lvLanguages
			// 
			this.lvLanguages.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lvLanguages.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.colLanguage});
			this.lvLanguages.FullRowSelect = true;
			this.lvLanguages.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.lvLanguages.HideSelection = false;
			this.lvLanguages.Location = new System.Drawing.Point(8, 8);
			this.lvLanguages.MultiSelect = false;
			this.lvLanguages.Name = "lvLanguages";
			this.lvLanguages.Size = new System.Drawing.Size(224, 168);
			this.lvLanguages.SmallImageList = this.imgFlags;
			this.lvLanguages.TabIndex = 0;
			this.lvLanguages.View = System.Windows.Forms.View.Details;
			this.lvLanguages.ItemActivate += new System.EventHandler(this.lvLanguages_ItemActivate);
			// 
			// colLanguage
			// 
			this.colLanguage.Text = "Language";
			this.colLanguage.Width = 200;
			// 
			// imgFlags
			// 
			this.imgFlags.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.imgFlags.ImageSize = new System.Drawing.Size(16, 16);
			this.imgFlags.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// btnOK
			// 
			this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnOK.Location = new System.Drawing.Point(76, 186);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 24);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnCancel.Location = new System.Drawing.Point(157, 186);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 24);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "Cancel";
			// 
			// LanguageChooser
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(240, 218);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.lvLanguages);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LanguageChooser";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Language";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The language name (as in AvailableLanguages) of the selected row; the current language
		/// when no row is selected.
		/// </summary>
		public string SelectedLanguage
		{
			get
			{
				if (lvLanguages.SelectedItems.Count > 0)
					return (string)lvLanguages.SelectedItems[0].Tag;
				return ZimSession.Instance.Languages.CurrentLanguage;
			}
		}

		/// <summary>
		/// One row per language: its display text, its flag (none when the flag cannot be loaded)
		/// and its name as the Tag.
		/// </summary>
		private void fillLanguages()
		{
			LanguageSettings ls = ZimSession.Instance.Languages;
			string current = ls.CurrentLanguage;
			ListViewItem currentItem = null;

			lvLanguages.BeginUpdate();
			lvLanguages.Items.Clear();
			imgFlags.Images.Clear();
			for (int i = 0; i < ls.AvailableLanguages.Count; i++)
			{
				string name = (string)ls.AvailableLanguages[i];
				string text = (i < ls.AvailableLanguagesTexts.Count ? (string)ls.AvailableLanguagesTexts[i] : null);
				if (text == null || text == "") text = name;

				int imageIndex = -1;
				string icon = (i < ls.AvailableLanguagesIcons.Count ? (string)ls.AvailableLanguagesIcons[i] : null);
				if (icon != null && icon != "")
				{
					try
					{
						Bitmap flag = new Bitmap(ls.ResolvePath(icon));
						flag.MakeTransparent();
						imgFlags.Images.Add(flag);
						imageIndex = imgFlags.Images.Count - 1;
					}
					catch
					{
						imageIndex = -1;
					}
				}

				ListViewItem item = new ListViewItem(text, imageIndex);
				item.Tag = name;
				lvLanguages.Items.Add(item);
				if (name == current) currentItem = item;
			}
			lvLanguages.EndUpdate();

			if (currentItem != null)
			{
				currentItem.Selected = true;
				currentItem.Focused = true;
				currentItem.EnsureVisible();
			}
		}

		/// <summary>
		/// A double click (or Enter) on a row is the same as OK.
		/// </summary>
		private void lvLanguages_ItemActivate(object sender, System.EventArgs e)
		{
			btnOK.PerformClick();
		}

		/// <summary>
		/// Keeps the choice for the next start; btnOK's DialogResult then closes the dialog with
		/// OK.
		/// </summary>
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			ZimSession.Instance.Storage.SetPref("language", SelectedLanguage);
			DialogResult = DialogResult.OK;
		}

		public void Translate()
		{
			LanguageSettings ls = ZimSession.Instance.Languages;
			this.Text = ls.TranslationFor("Language-Chooser-Title", this.Text);
			btnOK.Text = ls.TranslationFor("Button-OK", btnOK.Text);
			btnCancel.Text = ls.TranslationFor("Button-Cancel", btnCancel.Text);
			this.Icon = new Icon(Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico"));
		}
	}
}
