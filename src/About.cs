using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Zim
{
	/// <summary>
	/// Shows the program's name and version.
	/// </summary>
	public class About : Form
	{
		private System.Windows.Forms.PictureBox picIcon;
		private System.Windows.Forms.Label lblProduct;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.Button btnOK;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public About()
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
			this.picIcon = new System.Windows.Forms.PictureBox();
			this.lblProduct = new System.Windows.Forms.Label();
			this.lblVersion = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// picIcon
			// 
			this.picIcon.Location = new System.Drawing.Point(12, 12);
			this.picIcon.Name = "picIcon";
			this.picIcon.Size = new System.Drawing.Size(32, 32);
			this.picIcon.TabIndex = 0;
			this.picIcon.TabStop = false;
			// 
			// lblProduct
			// 
			this.lblProduct.Font = new System.Drawing.Font(System.Windows.Forms.Control.DefaultFont, System.Drawing.FontStyle.Bold);
			this.lblProduct.Location = new System.Drawing.Point(56, 12);
			this.lblProduct.Name = "lblProduct";
			this.lblProduct.Size = new System.Drawing.Size(212, 20);
			this.lblProduct.TabIndex = 1;
			this.lblProduct.UseMnemonic = false;
			// 
			// lblVersion
			// 
			this.lblVersion.Location = new System.Drawing.Point(56, 36);
			this.lblVersion.Name = "lblVersion";
			this.lblVersion.Size = new System.Drawing.Size(212, 20);
			this.lblVersion.TabIndex = 2;
			this.lblVersion.UseMnemonic = false;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnOK.Location = new System.Drawing.Point(102, 72);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 24);
			this.btnOK.TabIndex = 3;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// About
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnOK;
			this.ClientSize = new System.Drawing.Size(280, 108);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.lblProduct);
			this.Controls.Add(this.picIcon);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "About";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "About";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The form is shown modeless from the tray menu, where a button's DialogResult does not
		/// close it, so the click closes it.
		/// </summary>
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		public void Translate()
		{
			LanguageSettings ls = ZimSession.Instance.Languages;
			this.Text = ls.TranslationFor("About-Title", "About");
			// The program's own assembly names it, whichever program loaded it.
			System.Reflection.Assembly zim = typeof(About).Assembly;
			lblProduct.Text = ((System.Reflection.AssemblyProductAttribute) Attribute.GetCustomAttribute(zim, typeof(System.Reflection.AssemblyProductAttribute))).Product;
			lblVersion.Text = ls.TranslationFor("About-Version", "Version %VERSION%").Replace("%VERSION%", zim.GetName().Version.ToString());
			btnOK.Text = ls.TranslationFor("Button-OK", btnOK.Text);
			this.Icon = new Icon(Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico"));
			picIcon.Image = new Icon(this.Icon, 32, 32).ToBitmap();
		}
	}
}
