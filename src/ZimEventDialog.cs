/*
 * Shows a small, top-most, semi-transparent alert saying that a contact invites the user to open a
 * URL, with Accept, More and Cancel buttons. The constructor fills the labels, attaches the
 * caller's Closed handler and shows the form. Each button sets a DialogResult and closes the form,
 * and the caller reads Choosen, DialogResult, QueueFile, Url and JID from its handler. While the
 * alert is open it repeats a sound every ZimUI.SoundInterval minutes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using System.Threading;

namespace Zim
{
	/// <summary>
	/// New Queue Alert Dialog
	/// </summary>
	public class ZimEventDialog : System.Windows.Forms.Form
	{
		private const int WM_QUERYENDSESSION = 0x0011;
		protected override void WndProc(ref Message m)
		{
			// When the session ends, the whole application exits; the message still goes on to the
			// base handler.
			if (m.Msg == WM_QUERYENDSESSION)
			{
				Application.Exit();
				//can't cancel this message
			}
			base.WndProc(ref m);
		}
		private System.Windows.Forms.Label jidLabel;
		private System.Windows.Forms.Label invitesLabel;
		private System.Windows.Forms.LinkLabel linkLabel;
		private System.Windows.Forms.Button acceptButton;
		private System.Windows.Forms.Button cancelButton;
		
		private string soundFile = "newfile.wav";

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Button moreButton;

		private string queueFile;
		public string QueueFile{get {return queueFile;}}
		public string Url{get {return linkLabel.Text;}}

		private string jid;
		public string JID{get{return jid;}}
		
		public string SoundFile{
			get{return soundFile;}
			set {soundFile = value;}
		}
		
		/// <summary>
		/// Any button sets this; closing the form another way leaves it false, so Choosen then
		/// depends on DialogResult alone.
		/// </summary>
		private bool choosen = false;
		

		public ZimEventDialog(string jid, string groups, string url, string queueFile, EventHandler onClosed, ZimUI ui)
		{
			this.queueFile = queueFile;
			InitializeComponent();
			this.Icon = new System.Drawing.Icon(System.IO.Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico"));
			this.BackgroundImage = Image.FromFile(System.IO.Path.Combine(ZimConfig.Instance.InstallPath, "BackgroundImage.png"));
			// Translate runs before play because it sets the sound file that play uses.
			Translate();
			string mail = ZimConfig.Instance.jid2email(jid);
			jidLabel.Text = (groups!= null && groups.Length>0)? groups+": "+mail : mail;
			this.jid = jid;
			linkLabel.Text = url;
			Load += new EventHandler(ZimEventDialog_Load);
			Closed += onClosed;
			Show();
			// ui must be set before play, which reads its SoundInterval.
			this.ui = ui;
			play();
		}

		private ZimUI ui;

		/// <summary>
		/// Placed in the bottom-right corner on Load, once Mono has scaled the form to its font.
		/// The border is FixedSingle: Mono draws a tool window without text or control box with a
		/// caption that its size leaves no room for, which cut the buttons off.
		/// </summary>
		private void ZimEventDialog_Load(object sender, EventArgs e)
		{
			ZimUI.SetWindowPos(this);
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
			this.jidLabel = new System.Windows.Forms.Label();
			this.invitesLabel = new System.Windows.Forms.Label();
			this.linkLabel = new System.Windows.Forms.LinkLabel();
			this.acceptButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.moreButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// jidLabel
			// 
			this.jidLabel.BackColor = System.Drawing.Color.Transparent;
			this.jidLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.jidLabel.ForeColor = System.Drawing.Color.Black;
			this.jidLabel.Location = new System.Drawing.Point(8, 8);
			this.jidLabel.Name = "jidLabel";
			this.jidLabel.Size = new System.Drawing.Size(264, 32);
			this.jidLabel.TabIndex = 0;
			this.jidLabel.Text = "jane.doe@jabber.example";
			this.jidLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// invitesLabel
			// 
			this.invitesLabel.BackColor = System.Drawing.Color.Transparent;
			this.invitesLabel.Location = new System.Drawing.Point(8, 40);
			this.invitesLabel.Name = "invitesLabel";
			this.invitesLabel.Size = new System.Drawing.Size(264, 16);
			this.invitesLabel.TabIndex = 1;
			this.invitesLabel.Text = "invites you to read";
			// 
			// linkLabel
			// 
			this.linkLabel.BackColor = System.Drawing.Color.Transparent;
			this.linkLabel.Location = new System.Drawing.Point(8, 56);
			this.linkLabel.Name = "linkLabel";
			this.linkLabel.Size = new System.Drawing.Size(264, 32);
			this.linkLabel.TabIndex = 2;
			this.linkLabel.TabStop = true;
			this.linkLabel.Text = "http://someurl.com";
			this.linkLabel.UseMnemonic = false;
			// 
			// acceptButton
			// 
			this.acceptButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.acceptButton.BackColor = System.Drawing.SystemColors.Control;
			this.acceptButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.acceptButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.acceptButton.Location = new System.Drawing.Point(40, 96);
			this.acceptButton.Name = "acceptButton";
			this.acceptButton.TabIndex = 3;
			this.acceptButton.Text = "&Accept";
			this.acceptButton.Click += new System.EventHandler(this.acceptButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.BackColor = System.Drawing.SystemColors.Control;
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cancelButton.Location = new System.Drawing.Point(200, 96);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 5;
			this.cancelButton.Text = "&Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 600000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// moreButton
			// 
			this.moreButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.moreButton.BackColor = System.Drawing.SystemColors.Control;
			this.moreButton.DialogResult = System.Windows.Forms.DialogResult.Ignore;
			this.moreButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.moreButton.Location = new System.Drawing.Point(120, 96);
			this.moreButton.Name = "moreButton";
			this.moreButton.TabIndex = 4;
			this.moreButton.Text = "More...";
			this.moreButton.Click += new System.EventHandler(this.moreButton_Click);
			// 
			// ZimEventDialog
			// 
			this.AcceptButton = this.acceptButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Window;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(282, 126);
			this.ControlBox = false;
			this.Controls.Add(this.moreButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.acceptButton);
			this.Controls.Add(this.linkLabel);
			this.Controls.Add(this.invitesLabel);
			this.Controls.Add(this.jidLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ZimEventDialog";
			this.Opacity = 0.8;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.TopMost = true;
			this.ResumeLayout(false);
		}
		#endregion
		
		/// <summary>
		/// True after any button, including Cancel and More, or when DialogResult is OK; callers
		/// check DialogResult to learn which button it was.
		/// </summary>
		public bool Choosen{get{return choosen || DialogResult == DialogResult.OK;}}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			choosen = true;
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void acceptButton_Click(object sender, System.EventArgs e)
		{
			choosen = true;
			DialogResult = DialogResult.OK;
			ZimUI.PlaySound("success.wav");
			Close();
		}

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			play();
		}

		private void play(){
			// The assignment both enables the timer and tests it. An interval of 0 or less stops
			// the repeats and plays nothing; an interval of 5 gives a 300000 ms period and plays a
			// sound now.
			if(timer1.Enabled = (ui.SoundInterval>0)){
				timer1.Interval = ui.SoundInterval*60000;
				ZimUI.PlaySound(SoundFile);

			}
		}

		public void Translate(){
			LanguageSettings ls = ZimSession.Instance.Languages;
			acceptButton.Text =  ls.TranslationFor("Zim-Event-Dialog-Accept-Button", acceptButton.Text);
			cancelButton.Text =  ls.TranslationFor("Zim-Event-Dialog-Cancel-Button", cancelButton.Text);
			invitesLabel.Text = ls.TranslationFor("Zim-Event-Dialog-Invites-Label", invitesLabel.Text);
			moreButton.Text = ls.TranslationFor("Zim-Event-Dialog-More-Button", moreButton.Text);
			// Replaces the default file name with the one from the language settings, resolved to
			// a path.
			soundFile = ls.ResolvePath(ls.TranslationFor("FileName-NewFileSound"));
		}

		private void moreButton_Click(object sender, System.EventArgs e)
		{
			choosen = true;
			DialogResult = DialogResult.Ignore;
			Close();
		}

	}

	
}
