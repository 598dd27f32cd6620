using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zim
{
	public class SoundForm : Form
	{
		private TrackBar trackbar;
		private Label label;
		private CheckBox cbxMute;

		private DataStore storage;

		private System.ComponentModel.Container components = null;

		public SoundForm()
		{
			storage = ZimSession.Instance.Storage;

			InitializeComponent();

			try {
				trackbar.Value = storage.GetIntPref("soundInterval", 10);
			} catch {}
			cbxMute.Checked = (storage.GetIntPref("soundMuted", 0) != 0);

			Rectangle wa = Screen.GetWorkingArea(this);
			SetDesktopLocation(wa.Right - this.Width, wa.Bottom - this.Height);

			Translate();
		}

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

		private void InitializeComponent()
		{
			this.trackbar = new System.Windows.Forms.TrackBar();
			this.label = new System.Windows.Forms.Label();
			this.cbxMute = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.trackbar)).BeginInit();
			this.SuspendLayout();
			// 
			// trackbar
			// 
			this.trackbar.AutoSize = false;
			this.trackbar.Location = new System.Drawing.Point(0, 32);
			this.trackbar.Maximum = 20;
			this.trackbar.Minimum = 1;
			this.trackbar.Name = "trackbar";
			this.trackbar.Size = new System.Drawing.Size(120, 32);
			this.trackbar.TabIndex = 0;
			this.trackbar.TickStyle = System.Windows.Forms.TickStyle.Both;
			this.trackbar.Value = 10;
			this.trackbar.Scroll += new System.EventHandler(this.trackbar_Scroll);
			// 
			// label
			// 
			this.label.Location = new System.Drawing.Point(8, 8);
			this.label.Name = "label";
			this.label.Size = new System.Drawing.Size(64, 23);
			this.label.TabIndex = 1;
			this.label.Text = "10 minutes";
			this.label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// cbxMute
			// 
			this.cbxMute.Location = new System.Drawing.Point(16, 72);
			this.cbxMute.Name = "cbxMute";
			this.cbxMute.Size = new System.Drawing.Size(56, 16);
			this.cbxMute.TabIndex = 2;
			this.cbxMute.Text = "Off";
			this.cbxMute.CheckedChanged += new System.EventHandler(this.cbxMute_CheckedChanged);
			// 
			// SoundForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(122, 96);
			this.Controls.Add(this.cbxMute);
			this.Controls.Add(this.label);
			this.Controls.Add(this.trackbar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SoundForm";
			this.ShowInTaskbar = false;
			this.Text = "Sound Every...";
			this.TopMost = true;
			((System.ComponentModel.ISupportInitialize)(this.trackbar)).EndInit();
			this.ResumeLayout(false);

		}

		private void trackbar_Scroll(Object sender, EventArgs e)
		{
			storage.SetPref("soundInterval", this.Interval);
			updateInterval();
		}

		private void updateInterval()
		{
			int i = this.Interval;
			LanguageSettings ls = ZimSession.Instance.Languages;
			label.Text =
			(i == 1 ? ls.TranslationFor("Sound-Minute") :
			 ls.TranslationFor("Sound-Minutes").Replace("%N%", Convert.ToString(i)));
		}


		private void cbxMute_CheckedChanged(Object sender, EventArgs e)
		{
			storage.SetPref("soundMuted", Muted ? 1 : 0);
		}

		public int Interval {
			get {
				return trackbar.Value;
			}
		}

		public bool Muted {
			get {
				return cbxMute.Checked;
			}
		}

		public void Translate()
		{
			LanguageSettings ls = ZimSession.Instance.Languages;
			this.Text = ls.TranslationFor("Sound-Form", this.Text);
			cbxMute.Text = ls.TranslationFor("Sound-Cbx-Mute", cbxMute.Text);
			updateInterval();
		}
	}
}
