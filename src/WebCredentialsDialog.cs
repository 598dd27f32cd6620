/*
 * A modal login prompt. ZimSession.Connect fills URL, User, Password and Persist before ShowDialog
 * and reads them back only when it returns OK. OK and Cancel end the dialog through their
 * DialogResult values. Enter and Escape reach the same buttons through AcceptButton and
 * CancelButton. The dialog itself stores nothing; the caller decides whether the password is
 * saved.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Zim
{
	/// <summary>
	/// Asks for a user name and password for the place shown in URL; Persist tells whether they
	/// are to be remembered.
	/// </summary>
	public class WebCredentialsDialog : Form
	{
		private System.Windows.Forms.Label lblPrompt;
		private System.Windows.Forms.Label lblURL;
		private System.Windows.Forms.Label lblUser;
		private System.Windows.Forms.TextBox txtUser;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.CheckBox chkPersist;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public WebCredentialsDialog()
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
			this.lblPrompt = new System.Windows.Forms.Label();
			this.lblURL = new System.Windows.Forms.Label();
			this.lblUser = new System.Windows.Forms.Label();
			this.txtUser = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.chkPersist = new System.Windows.Forms.CheckBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblPrompt
			// 
			this.lblPrompt.Location = new System.Drawing.Point(8, 8);
			this.lblPrompt.Name = "lblPrompt";
			this.lblPrompt.Size = new System.Drawing.Size(304, 16);
			this.lblPrompt.TabIndex = 0;
			this.lblPrompt.Text = "Enter your user name and password for:";
			// 
			// lblURL
			// 
			this.lblURL.Location = new System.Drawing.Point(8, 26);
			this.lblURL.Name = "lblURL";
			this.lblURL.Size = new System.Drawing.Size(304, 32);
			this.lblURL.TabIndex = 1;
			this.lblURL.UseMnemonic = false;
			// 
			// lblUser
			// 
			this.lblUser.Location = new System.Drawing.Point(8, 64);
			this.lblUser.Name = "lblUser";
			this.lblUser.Size = new System.Drawing.Size(96, 20);
			this.lblUser.TabIndex = 2;
			this.lblUser.Text = "User:";
			this.lblUser.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// txtUser
			// 
			this.txtUser.Location = new System.Drawing.Point(108, 64);
			this.txtUser.Name = "txtUser";
			this.txtUser.Size = new System.Drawing.Size(204, 20);
			this.txtUser.TabIndex = 3;
			this.txtUser.Text = "";
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(8, 92);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(96, 20);
			this.lblPassword.TabIndex = 4;
			this.lblPassword.Text = "Password:";
			this.lblPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(108, 92);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(204, 20);
			this.txtPassword.TabIndex = 5;
			this.txtPassword.Text = "";
			// 
			// chkPersist
			// 
			this.chkPersist.Location = new System.Drawing.Point(108, 120);
			this.chkPersist.Name = "chkPersist";
			this.chkPersist.Size = new System.Drawing.Size(204, 20);
			this.chkPersist.TabIndex = 6;
			this.chkPersist.Text = "Remember";
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnOK.Location = new System.Drawing.Point(156, 148);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 24);
			this.btnOK.TabIndex = 7;
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnCancel.Location = new System.Drawing.Point(237, 148);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 24);
			this.btnCancel.TabIndex = 8;
			this.btnCancel.Text = "Cancel";
			// 
			// WebCredentialsDialog
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(320, 180);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.chkPersist);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.lblPassword);
			this.Controls.Add(this.txtUser);
			this.Controls.Add(this.lblUser);
			this.Controls.Add(this.lblURL);
			this.Controls.Add(this.lblPrompt);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WebCredentialsDialog";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Log in";
			this.Load += new System.EventHandler(this.WebCredentialsDialog_Load);
			this.ResumeLayout(false);

		}
		#endregion

		public string User
		{
			get { return txtUser.Text; }
			// Null becomes "", so these getters never return null, and the Load handler's check
			// against "" also covers a null user.
			set { txtUser.Text = (value == null ? "" : value); }
		}

		public string Password
		{
			get { return txtPassword.Text; }
			set { txtPassword.Text = (value == null ? "" : value); }
		}

		public string URL
		{
			get { return lblURL.Text; }
			// lblURL has UseMnemonic off, so an ampersand in the address is shown as text rather
			// than read as an access key.
			set { lblURL.Text = (value == null ? "" : value); }
		}

		public bool Persist
		{
			get { return chkPersist.Checked; }
			set { chkPersist.Checked = value; }
		}

		/// <summary>
		/// The caret starts in the user box, or in the password box when a user is already
		/// filled in.
		/// </summary>
		private void WebCredentialsDialog_Load(object sender, System.EventArgs e)
		{
			ActiveControl = (txtUser.Text == "" ? txtUser : txtPassword);
		}

		public void Translate()
		{
			LanguageSettings ls = ZimSession.Instance.Languages;
			// Each key falls back to the control's current text, which is the designer's English,
			// when no translation exists.
			this.Text = ls.TranslationFor("Credentials-Title", this.Text);
			lblPrompt.Text = ls.TranslationFor("Credentials-Prompt", lblPrompt.Text);
			lblUser.Text = ls.TranslationFor("Credentials-User", lblUser.Text);
			lblPassword.Text = ls.TranslationFor("Credentials-Password", lblPassword.Text);
			chkPersist.Text = ls.TranslationFor("Credentials-Persist", chkPersist.Text);
			btnOK.Text = ls.TranslationFor("Button-OK", btnOK.Text);
			btnCancel.Text = ls.TranslationFor("Button-Cancel", btnCancel.Text);
			// The icon is read from the install folder each time, so a missing Zim.ico makes the
			// Icon constructor throw and the dialog cannot be built.
			this.Icon = new Icon(Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico"));
		}
	}
}
