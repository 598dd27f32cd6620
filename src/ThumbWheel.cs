// Controls/ThumbWheel.cs - the ThumbWheel UI element

using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Zim
{
    /// <summary>
    /// A horizontal wheel with a value that wraps between 0 and Max. Holding the mouse sets a speed
    /// from the cursor's x position, and a 40 ms timer scrolls the drawn ridges. Each time the
    /// ridge offset wraps, the value moves one step, and a press with no such step rolls once on
    /// release. Rolling is true while the mouse is held.
    /// </summary>
    public class ThumbWheel : System.Windows.Forms.UserControl
    {
        public delegate void RollingStartedDelegate(object sender, EventArgs args);
        public event RollingStartedDelegate RollingStarted;

        public delegate void RollingFinishedDelegate(object sender, EventArgs args);
        public event RollingFinishedDelegate RollingFinished;

        public delegate void ValueChangedDelegate(object sender, EventArgs args);
        public event ValueChangedDelegate ValueChanged;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// facetSize is the ridge spacing in pixels, velocity the pixels moved per timer tick, and
        /// facetPos the ridge offset, kept from 0 to facetSize - 1 by timer_Tick.
        /// </summary>
        private int facetSize = 6, velocity = 0, facetPos = 0;
        private bool mouseDown = false;
        /// <summary>
        /// Set once the timer has rolled during the current press, so OnMouseUp does not add a
        /// further step.
        /// </summary>
        private bool rolled = false;
        private int currentValue = 0;
        private Timer timer;
        private int max = 0;

        public ThumbWheel()
        {
            InitializeComponent();

            SetStyle(ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.DoubleBuffer,
                true);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            // ThumbWheel
            // 
            this.timer = new System.Windows.Forms.Timer(components);
            this.timer.Interval = 40;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);

            this.Name = "ThumbWheel";
            this.Size = new System.Drawing.Size(96, 16);
            this.Load += new System.EventHandler(this.ThumbWheel_Load);
        }
        #endregion

        private void ThumbWheel_Load(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// Draws a bell-shaped gradient, then vertical ridges whose spacing is
        /// round(|sin(i·π/width)|·facetSize). The ridges are tight at the ends and up to 6 px apart
        /// mid-wheel, which gives a curved look. Gaps under 3 use the thin pen, and darkening
        /// gradients cover each outer sixth.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            LinearGradientBrush brush
                = new LinearGradientBrush(ClientRectangle, ForeColor, BackColor, 0, false);

            brush.SetSigmaBellShape(0.4f, 1);
            e.Graphics.FillRectangle(brush, ClientRectangle);
            brush.Dispose();

            int pos, height = Height, repeat, i = 0;
            int width = Width;

            // Controls narrower than 8 px get only the background gradient.
            if (width < 8)
            {
                base.OnPaint(e);
                return;
            }

            Pen trough = new Pen(Color.FromArgb(128, 0, 0, 0), 1);
            Pen hilight = new Pen(Color.FromArgb(196, 40, 40, 40), 2);

            // The extra facetSize of width, with pos shifted by facetPos - facetSize, keeps ridges
            // filling the left edge as facetPos moves.
            width += facetSize;

            double step = Math.PI / width;

            while(i < width)
            {
                pos = i - facetSize + facetPos;
                repeat = (int) Math.Round(Math.Abs(Math.Sin(i * step)) * facetSize);

                e.Graphics.DrawLine(repeat < 3 ? trough : hilight,
                        pos, 0, pos, height);

                // A spacing of 0 near the ends still advances by 1, so the loop always ends.
                i += repeat < 1 ? 1 : repeat;
            }

            Rectangle rect = new Rectangle(0, 0, this.Width / 6, height);
            brush = new LinearGradientBrush(rect,
                    Color.Black, Color.Empty, 0, false);

            e.Graphics.FillRectangle(brush, rect);
            brush.Dispose();

            rect = new Rectangle(Width * 5 / 6, 0, Width / 6, height);
            brush = new LinearGradientBrush(rect,
                    Color.Empty, Color.Black, 0, false);

            e.Graphics.FillRectangle(brush, rect);
            e.Graphics.DrawRectangle(hilight, 0, 0, Width - 1, Height - 1);
            brush.Dispose();
            trough.Dispose();
            hilight.Dispose();
            base.OnPaint(e);
        }

        public bool Rolling { get { return mouseDown; } }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            mouseDown = true;
            rolled = false;

            if (RollingStarted != null)
                RollingStarted(this, EventArgs.Empty);

            updateVelocity(e);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            updateVelocity(e);

            // updateVelocity runs before mouseDown is cleared, so velocity reflects the release
            // point. A release at the centre gives sign 0 and Roll(0) changes nothing.
            timer.Enabled = mouseDown = false;
            
            if(!rolled)
                Roll(Math.Sign(velocity));

            if (RollingFinished != null)
                RollingFinished(this, EventArgs.Empty);
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            updateVelocity(e);
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Clamps x to the control, then velocity = -round(cos(x·π/Width)·facetSize/3). With
        /// facetSize 6 this is -2 at the left edge, 0 near the middle and +2 at the right. The
        /// timer runs only while velocity is nonzero.
        /// </summary>
        private void updateVelocity(MouseEventArgs e)
        {
            if(mouseDown && Width > 0)
            {
                int x = e.X;
                if (x < 0)
        
                    x = 0;
                else if (x > Width)
                    x = Width;

                velocity = -(int) Math.Round(
                        Math.Cos(x * Math.PI / Width) * facetSize / 3);
        
            }
            else
                velocity = 0;

            timer.Enabled = velocity != 0;
        }

        /** The current value */
        public int Value
        {
            get { return currentValue; }
            set
            {
                int lastValue = currentValue;
                currentValue = value;

                // Max 0 pins the value to 0. Otherwise the value wraps into 0..max, a cycle of
                // max + 1 values: with max 10, -1 becomes 10 and 11 becomes 0, so one notch past
                // an end moves by one.
                if (max == 0)
                    currentValue = 0;
                else if (currentValue < 0)
                    currentValue = max + 1 + currentValue % (max + 1);
                else if(currentValue > max)
                    currentValue %= max + 1;

                if(lastValue != currentValue && ValueChanged != null)
                    ValueChanged(this, EventArgs.Empty);
            }
        }

        /** The maximum value */
        public int Max
        {
            // Reassigning the current value re-wraps it into the new range, which can fire
            // ValueChanged.
            get { return max; }
            set
            {
                max = value;

                // fix the value if needed
                Value = currentValue;
            }
        }

        /// <summary>
        /// The result is the unwrapped sum passed to the Value setter; read Value for the wrapped
        /// result.
        /// </summary>
        public int Roll(int offset)
        {
            return Value += offset; 
        }

        /// <summary>
        /// Each tick shifts the ridges by velocity. Leaving 0..facetSize-1 rolls one step in that
        /// direction and wraps the offset: with facetSize 6, 5 + 2 gives 1, and 1 - 2 gives 6 + (-1
        /// % 7) = 5.
        /// </summary>
        private void timer_Tick(object sender, System.EventArgs e)
        {
            if(velocity == 0 || !mouseDown)
                return;

            facetPos += velocity;

            if(facetPos < 0 || facetPos >= facetSize)
            {
                Roll(Math.Sign(velocity));
                rolled = true;

                facetPos = facetPos < 0
                    ? facetSize + facetPos % (facetSize + 1)
                    : facetPos % facetSize;
            }

            this.Invalidate();
        }

        public int FacetPos
        {
            get { return facetPos; }
            set
            {
                // The offset is stored unchecked, and the control repaints at once.
                facetPos = value;
                this.Invalidate();
            }
        }
    }
}
