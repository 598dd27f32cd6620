/*
 * Keeps at most one chat window per contact address in a static table shared by all windows.
 * GetChatForm returns the stored window or builds a new one, and closing a window drops it from
 * the table. A send goes out through the session first and is then echoed in the log under the
 * translated "Me"; Receive adds the contact's lines under its email form.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Zim
{
	/// <summary>
	/// One chat window a contact: what is typed is sent to the contact, and its answers are
	/// shown. The open windows are kept by the contact's bare address.
	/// </summary>
	public class ChatForm : Form
	{
		private static Hashtable chatters = new Hashtable();

		private System.Windows.Forms.TextBox txtLog;
		private System.Windows.Forms.TextBox txtMessage;
		private System.Windows.Forms.Button btnSend;

		private string jid;

		public string JID { get { return jid; } }

		/// <summary>
		/// The addresses of the open chat windows, sorted.
		/// </summary>
		public static string[] GetChatters()
		{
			ArrayList names = new ArrayList(chatters.Keys);
			names.Sort();
			return (string[]) names.ToArray(typeof(string));
		}

		public static ChatForm GetChatForm(string jid)
		{
			ChatForm chat = (ChatForm) chatters[jid];
			// A missing or disposed window is replaced under the same key, so the caller then gets
			// a new window with an empty log.
			if (chat == null || chat.IsDisposed)
				chatters[jid] = chat = new ChatForm(jid);
			return chat;
		}

		private ChatForm(string jid)
		{
			this.jid = jid;
			InitializeComponent();
			Closed += new EventHandler(ChatForm_Closed);
			Translate();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.txtLog = new System.Windows.Forms.TextBox();
			this.txtMessage = new System.Windows.Forms.TextBox();
			this.btnSend = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// txtLog
			// 
			this.txtLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.txtLog.BackColor = System.Drawing.SystemColors.Window;
			this.txtLog.Location = new System.Drawing.Point(4, 4);
			this.txtLog.Multiline = true;
			this.txtLog.Name = "txtLog";
			this.txtLog.ReadOnly = true;
			this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtLog.Size = new System.Drawing.Size(312, 216);
			this.txtLog.TabIndex = 2;
			this.txtLog.Text = "";
			// 
			// txtMessage
			// 
			this.txtMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.txtMessage.Location = new System.Drawing.Point(4, 228);
			this.txtMessage.Name = "txtMessage";
			this.txtMessage.Size = new System.Drawing.Size(232, 20);
			this.txtMessage.TabIndex = 0;
			this.txtMessage.Text = "";
			// 
			// btnSend
			// 
			this.btnSend.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSend.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnSend.Location = new System.Drawing.Point(244, 226);
			this.btnSend.Name = "btnSend";
			this.btnSend.Size = new System.Drawing.Size(72, 24);
			this.btnSend.TabIndex = 1;
			this.btnSend.Text = "&Send";
			this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
			// 
			// ChatForm
			// 
			this.AcceptButton = this.btnSend;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(320, 254);
			this.Controls.Add(this.btnSend);
			this.Controls.Add(this.txtMessage);
			this.Controls.Add(this.txtLog);
			this.Name = "ChatForm";
			this.Text = "Chat";
			this.ResumeLayout(false);
		}
		#endregion

		public void Translate()
		{
			LanguageSettings ls = ZimSession.Instance.Languages;
			btnSend.Text = ls.TranslationFor("Chat-Send-Button", btnSend.Text);
			Text = ls.TranslationFor("Chat-Title", "Chat with %JID%").Replace("%JID%", ZimConfig.Instance.jid2email(jid));
			Icon = new Icon(Path.Combine(ZimConfig.Instance.InstallPath, "Zim.ico"));
		}

		/// <summary>
		/// Shows a message from the contact.
		/// </summary>
		public void Receive(string body)
		{
			append(ZimConfig.Instance.jid2email(jid), body);
		}

		private void append(string who, string body)
		{
			txtLog.AppendText(who + ": " + body + Environment.NewLine);
		}

		private void btnSend_Click(object sender, System.EventArgs e)
		{
			string body = txtMessage.Text;
			// An empty box sends nothing and changes nothing.
			if (body.Length == 0)
				return;
			// Sent before echoing: if this throws, no "Me" line appears and the text stays in the
			// box.
			ZimSession.Instance.sendMessage(jid, body);
			append(ZimSession.Instance.Languages.TranslationFor("Chat-Me", "Me"), body);
			txtMessage.Text = "";
		}

		private void ChatForm_Closed(object sender, EventArgs e)
		{
			// Lets GetChatForm build a new window next time and drops the address from
			// GetChatters.
			chatters.Remove(jid);
		}
	}
}
