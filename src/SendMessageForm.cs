using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using jabber.client;
using jabber.protocol.iq;

namespace Zim
{
	/// <summary>
	/// Sends a URL to a contact through URLNotifier. The contacts offered are those of the
	/// session's roster, shown as the program shows addresses.
	/// </summary>
	public class SendMessageForm : Form
	{
		private System.Windows.Forms.Label lblTo;
		private System.Windows.Forms.ComboBox cmbTo;
		private System.Windows.Forms.Label lblURL;
		private System.Windows.Forms.TextBox txtURL;
		private System.Windows.Forms.Button btnSend;
		private System.Windows.Forms.Button btnCancel;

		private JabberClient client;

		public SendMessageForm(JabberClient client)
		{
			this.client = client;
			InitializeComponent();
			// The send path turns this text back with email2jid, so a typed recipient must be in
			// the same address form.
			foreach (Item item in ZimSession.Instance.Roster)
				cmbTo.Items.Add(ZimConfig.Instance.jid2email(item.JID.Bare));
			// Translate runs after InitializeComponent because each lookup falls back to the
			// designer's text set there.
			Translate();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblTo = new System.Windows.Forms.Label();
			this.cmbTo = new System.Windows.Forms.ComboBox();
			this.lblURL = new System.Windows.Forms.Label();
			this.txtURL = new System.Windows.Forms.TextBox();
			this.btnSend = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblTo
			// 
			this.lblTo.Location = new System.Drawing.Point(8, 12);
			this.lblTo.Name = "lblTo";
			this.lblTo.Size = new System.Drawing.Size(48, 16);
			this.lblTo.TabIndex = 4;
			this.lblTo.Text = "To:";
			// 
			// cmbTo
			// 
			this.cmbTo.Location = new System.Drawing.Point(64, 8);
			this.cmbTo.Name = "cmbTo";
			this.cmbTo.Size = new System.Drawing.Size(256, 21);
			this.cmbTo.Sorted = true;
			this.cmbTo.TabIndex = 0;
			// 
			// lblURL
			// 
			this.lblURL.Location = new System.Drawing.Point(8, 40);
			this.lblURL.Name = "lblURL";
			this.lblURL.Size = new System.Drawing.Size(48, 16);
			this.lblURL.TabIndex = 5;
			this.lblURL.Text = "URL:";
			// 
			// txtURL
			// 
			this.txtURL.Location = new System.Drawing.Point(64, 36);
			this.txtURL.Name = "txtURL";
			this.txtURL.Size = new System.Drawing.Size(256, 20);
			this.txtURL.TabIndex = 1;
			this.txtURL.Text = "http://";
			// 
			// btnSend
			// 
			this.btnSend.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnSend.Location = new System.Drawing.Point(168, 68);
			this.btnSend.Name = "btnSend";
			this.btnSend.Size = new System.Drawing.Size(72, 24);
			this.btnSend.TabIndex = 2;
			this.btnSend.Text = "&Send";
			this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnCancel.Location = new System.Drawing.Point(248, 68);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(72, 24);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// SendMessageForm
			// 
			this.AcceptButton = this.btnSend;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(328, 100);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnSend);
			this.Controls.Add(this.txtURL);
			this.Controls.Add(this.lblURL);
			this.Controls.Add(this.cmbTo);
			this.Controls.Add(this.lblTo);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "SendMessageForm";
			this.Text = "Send Message";
			this.ResumeLayout(false);
		}
		#endregion

		public void Translate()
		{
			LanguageSettings ls = ZimSession.Instance.Languages;
			Text = ls.TranslationFor("Send-Message-Form", Text);
			lblTo.Text = ls.TranslationFor("Send-Message-To", lblTo.Text);
			lblURL.Text = ls.TranslationFor("Send-Message-URL", lblURL.Text);
			btnSend.Text = ls.TranslationFor("Send-Message-Send-Button", btnSend.Text);
			btnCancel.Text = ls.TranslationFor("Send-Message-Cancel-Button", btnCancel.Text);
			Icon = new Icon(Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico"));
		}

		private void btnSend_Click(object sender, System.EventArgs e)
		{
			// With an empty recipient or no authenticated session, nothing is sent and the form
			// stays open.
			if (cmbTo.Text.Length == 0 || !client.IsAuthenticated)
				return;
			new URLNotifier(ZimSession.Instance, ZimConfig.Instance.email2jid(cmbTo.Text), txtURL.Text.Trim()).notify();
			Close();
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
