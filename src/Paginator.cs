using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zim
{
	/// <summary>
	/// Pages through Count rows, Step rows at a time, starting at Offset: first, previous, next
	/// and last buttons, the shown range ("26-50 / 130") and the page size.
	/// </summary>
	public class Paginator : System.Windows.Forms.UserControl
	{
		public event EventHandler OffsetChanged;
		public event EventHandler StepChanged;

		private System.Windows.Forms.Button btnFirst;
		private System.Windows.Forms.Button btnPrev;
		private System.Windows.Forms.Label lblPage;
		private System.Windows.Forms.Button btnNext;
		private System.Windows.Forms.Button btnLast;
		private System.Windows.Forms.NumericUpDown numStep;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private long count = 0;
		private long offset = 0;
		private int step = 25;
		private int minStep = 1;
		private int maxStep = 100;
		private int stepIncrement = 1;
		// Set while the controls are brought in line with the values, so that numStep's own
		// change events are not taken for the user's.
		private bool syncing = false;

		public Paginator()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			syncControls();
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
			this.btnFirst = new System.Windows.Forms.Button();
			this.btnPrev = new System.Windows.Forms.Button();
			this.lblPage = new System.Windows.Forms.Label();
			this.btnNext = new System.Windows.Forms.Button();
			this.btnLast = new System.Windows.Forms.Button();
			this.numStep = new System.Windows.Forms.NumericUpDown();
			((System.ComponentModel.ISupportInitialize)(this.numStep)).BeginInit();
			this.SuspendLayout();
			// 
			// btnFirst
			// 
			this.btnFirst.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnFirst.Location = new System.Drawing.Point(0, 0);
			this.btnFirst.Name = "btnFirst";
			this.btnFirst.Size = new System.Drawing.Size(28, 24);
			this.btnFirst.TabIndex = 0;
			this.btnFirst.Text = "|<";
			this.btnFirst.Click += new System.EventHandler(this.btnFirst_Click);
			// 
			// btnPrev
			// 
			this.btnPrev.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnPrev.Location = new System.Drawing.Point(30, 0);
			this.btnPrev.Name = "btnPrev";
			this.btnPrev.Size = new System.Drawing.Size(28, 24);
			this.btnPrev.TabIndex = 1;
			this.btnPrev.Text = "<";
			this.btnPrev.Click += new System.EventHandler(this.btnPrev_Click);
			// 
			// lblPage
			// 
			this.lblPage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lblPage.Location = new System.Drawing.Point(60, 0);
			this.lblPage.Name = "lblPage";
			this.lblPage.Size = new System.Drawing.Size(270, 24);
			this.lblPage.TabIndex = 2;
			this.lblPage.Text = "0 / 0";
			this.lblPage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// btnNext
			// 
			this.btnNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnNext.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnNext.Location = new System.Drawing.Point(332, 0);
			this.btnNext.Name = "btnNext";
			this.btnNext.Size = new System.Drawing.Size(28, 24);
			this.btnNext.TabIndex = 3;
			this.btnNext.Text = ">";
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			// 
			// btnLast
			// 
			this.btnLast.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnLast.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnLast.Location = new System.Drawing.Point(362, 0);
			this.btnLast.Name = "btnLast";
			this.btnLast.Size = new System.Drawing.Size(28, 24);
			this.btnLast.TabIndex = 4;
			this.btnLast.Text = ">|";
			this.btnLast.Click += new System.EventHandler(this.btnLast_Click);
			// 
			// numStep
			// 
			this.numStep.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.numStep.Location = new System.Drawing.Point(396, 2);
			this.numStep.Name = "numStep";
			this.numStep.Size = new System.Drawing.Size(56, 20);
			this.numStep.TabIndex = 5;
			this.numStep.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
			this.numStep.ValueChanged += new System.EventHandler(this.numStep_ValueChanged);
			// 
			// Paginator
			// 
			this.Controls.Add(this.numStep);
			this.Controls.Add(this.btnLast);
			this.Controls.Add(this.btnNext);
			this.Controls.Add(this.lblPage);
			this.Controls.Add(this.btnPrev);
			this.Controls.Add(this.btnFirst);
			this.Name = "Paginator";
			this.Size = new System.Drawing.Size(452, 24);
			((System.ComponentModel.ISupportInitialize)(this.numStep)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The number of rows. Setting it keeps Offset within the rows (raising OffsetChanged only
		/// when Offset moves).
		/// </summary>
		public long Count
		{
			get { return count; }
			set
			{
				count = (value < 0 ? 0 : value);
				bool offsetMoved = clampOffset(offset);
				syncControls();
				if (offsetMoved) onOffsetChanged();
			}
		}

		/// <summary>
		/// The first row shown, 0-based, kept within [0, last page start].
		/// </summary>
		public long Offset
		{
			get { return offset; }
			set
			{
				bool offsetMoved = clampOffset(value);
				syncControls();
				if (offsetMoved) onOffsetChanged();
			}
		}

		/// <summary>
		/// The page size, kept within [MinStep, MaxStep] (MaxStep 0 sets no upper bound). A change
		/// realigns Offset down to a multiple of the new size.
		/// </summary>
		public int Step
		{
			get { return step; }
			set { changeStep(value); }
		}

		/// <summary>
		/// The smallest page size, at least 1; raising it above MaxStep raises MaxStep too.
		/// </summary>
		public int MinStep
		{
			get { return minStep; }
			set
			{
				minStep = (value < 1 ? 1 : value);
				if (maxStep > 0 && maxStep < minStep)
					maxStep = minStep;
				changeStep(step);
			}
		}

		/// <summary>
		/// The largest page size, 0 for none; lowering it below MinStep lowers MinStep too.
		/// </summary>
		public int MaxStep
		{
			get { return maxStep; }
			set
			{
				maxStep = (value < 0 ? 0 : value);
				if (maxStep > 0 && minStep > maxStep)
					minStep = maxStep;
				changeStep(step);
			}
		}

		/// <summary>
		/// How much the page size box moves by on each click of its arrows.
		/// </summary>
		public int StepIncrement
		{
			get { return stepIncrement; }
			set
			{
				stepIncrement = (value < 1 ? 1 : value);
				syncControls();
			}
		}

		/// <summary>
		/// The start of the last page: the largest multiple of Step below Count, 0 when Count is
		/// 0.
		/// </summary>
		private long lastPageStart
		{
			get { return count > 0 ? ((count - 1) / step) * step : 0; }
		}

		/// <summary>
		/// Sets offset to value kept within [0, last page start]; true when it moved.
		/// </summary>
		private bool clampOffset(long value)
		{
			long last = lastPageStart;
			if (value > last) value = last;
			if (value < 0) value = 0;
			if (value == offset) return false;
			offset = value;
			return true;
		}

		/// <summary>
		/// Clamps value into the page size bounds; when the size changes, the offset is realigned
		/// down to a multiple of it. Both values and the controls are set before either event is
		/// raised, so the handlers find a consistent pair.
		/// </summary>
		private void changeStep(int value)
		{
			if (maxStep > 0 && value > maxStep) value = maxStep;
			if (value < minStep) value = minStep;
			if (value < 1) value = 1;
			bool stepChanged = (value != step);
			bool offsetMoved = false;
			if (stepChanged)
			{
				step = value;
				offsetMoved = clampOffset(offset - offset % step);
			}
			syncControls();
			if (stepChanged && StepChanged != null)
				StepChanged(this, EventArgs.Empty);
			if (offsetMoved) onOffsetChanged();
		}

		private void onOffsetChanged()
		{
			if (OffsetChanged != null)
				OffsetChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Brings the range label, the buttons and the page size box in line with the values.
		/// </summary>
		private void syncControls()
		{
			if (syncing) return;
			syncing = true;
			try
			{
				if (count == 0)
				{
					lblPage.Text = "0 / 0";
				}
				else
				{
					long last = Math.Min(offset + step, count);
					lblPage.Text = (offset + 1).ToString() + "-" + last.ToString() + " / " + count.ToString();
				}
				btnFirst.Enabled = btnPrev.Enabled = (offset > 0);
				btnNext.Enabled = btnLast.Enabled = (offset + step < count);

				// Minimum first: it raises Maximum and Value when needed, and step is already
				// within [minStep, maxStep].
				numStep.Minimum = minStep;
				numStep.Maximum = (maxStep > 0 ? maxStep : int.MaxValue);
				numStep.Increment = stepIncrement;
				numStep.Value = step;
			}
			finally
			{
				syncing = false;
			}
		}

		private void numStep_ValueChanged(object sender, System.EventArgs e)
		{
			if (syncing) return;
			Step = Convert.ToInt32(numStep.Value);
		}

		private void btnFirst_Click(object sender, System.EventArgs e)
		{
			Offset = 0;
		}

		private void btnPrev_Click(object sender, System.EventArgs e)
		{
			Offset = offset - step;
		}

		private void btnNext_Click(object sender, System.EventArgs e)
		{
			Offset = offset + step;
		}

		private void btnLast_Click(object sender, System.EventArgs e)
		{
			Offset = lastPageStart;
		}
	}
}
