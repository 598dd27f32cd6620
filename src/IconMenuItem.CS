using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Zim
{
	public class IconMenuItem : MenuItem 
	{
		private Font fnt;

		private Icon	iImage;
		private Icon	iChecked;
		private SolidBrush sbSelected;
		private SolidBrush sbIconBackground;
		private SolidBrush sbBackground;
		private SolidBrush sbTextColor;
		private Pen pBorder;

		public IconMenuItem() {}
		public IconMenuItem(string text, EventHandler onClick) : base(text, onClick) 
		{
			Initialize();
		}

		public IconMenuItem(string text, EventHandler onClick, Icon icon) : base(text, onClick) 
		{
			Initialize();
			Icon = icon;
		}

		public IconMenuItem(string text, EventHandler onClick, Icon icon, Icon checkMark) : base(text, onClick) 
		{
			Initialize();
			Icon = icon;
			CheckedIcon = checkMark;
		}


		public IconMenuItem(MenuMerge mergeType, int mergeOrder, Shortcut shortcut, 
			string text, EventHandler onClick, EventHandler onPopup, EventHandler onSelect, 
			MenuItem[] items) : base(mergeType, mergeOrder, shortcut, text, onClick, onPopup, onSelect, items) 
		{
			Initialize();
		}

		public IconMenuItem(MenuMerge mergeType, int mergeOrder, Shortcut shortcut, 
			string text, Icon icon, EventHandler onClick, EventHandler onPopup, EventHandler onSelect, 
			MenuItem[] items) : base(mergeType, mergeOrder, shortcut, text, onClick, onPopup, onSelect, items) 
		{
			Initialize();
			Icon = icon;
		}

		
		public Icon Icon			
		{
			get 
			{
				return iImage;
			}
			set 
			{
				
				//All menu icons must be smaller than 16 otherwise display is ruined
				//To resolve issue force any icon to be 16x16
				try 
				{
					if (value != null) 
					{
						iImage = new Icon(value, 16, 16);
					}
				}
				catch 
				{
					//Incase of exception make sure object is null and menu dispaly isn't botched
					iImage = null;
				}
			}
		}
		
		public Icon CheckedIcon		
		{
			get 
			{
				return iChecked;
			}
			set 
			{
				try 
				{
					if (value != null) iChecked = new Icon(value, 16, 16);
				}

				catch 
				{	
					//Incase of exception make sure object is null and menu dispaly isn't botched
					iChecked = null;
				}
			}
		}

		public new bool DefaultItem
		{
		      get {
			      return base.DefaultItem;
		      }
		      set {
			      base.DefaultItem = value;
			      fnt = new Font("Tahoma", 8, value ? FontStyle.Bold : FontStyle.Regular);
		      }
		}
         
		public new bool Enabled 
		{
			get {
			  return base.Enabled;
			}
			set {
			  base.Enabled = value;
			  if (value)
			    sbTextColor = new SolidBrush(Color.Black);
			  else
			    sbTextColor = new SolidBrush(Color.Gray);
			}
		}

		private void Initialize()
		{
			DefaultItem = false;
			OwnerDraw = true;
			sbSelected = new SolidBrush(Color.FromArgb(40, 10, 10, 255));
			sbIconBackground = new SolidBrush(Color.White);
			sbBackground = new SolidBrush(Color.White);
			sbTextColor = new SolidBrush(Color.Black);
			pBorder = Pens.BlueViolet;
		}


		protected override void OnDrawItem(System.Windows.Forms.DrawItemEventArgs e)
		{
			//Does not draw generic separator "-"
			//Rectangles are drawn as such to include left outer glass line (like programs files)
			try 
			{
				e.Graphics.FillRectangle(sbBackground, e.Bounds.X, e.Bounds.Y ,
					e.Bounds.Width + 1, e.Bounds.Height + 1);
				e.Graphics.FillRectangle(sbIconBackground, e.Bounds.X, e.Bounds.Y,
					20, e.Bounds.Height + 1);
				if(this.Text == "-")
				{
					e.Graphics.FillRectangle(sbIconBackground, e.Bounds.X + 20, e.Bounds.Y + 2,
						e.Bounds.Width - 20, e.Bounds.Height - 2);
				}
				else
				{
					Rectangle r = new Rectangle(e.Bounds.X + 1, e.Bounds.Y + 2, 16, 16);
					if (iImage != null)
						e.Graphics.DrawIconUnstretched(iImage, r);
					if (this.Checked && iChecked != null)
						e.Graphics.DrawIconUnstretched(iChecked, r);

					StringFormat sf = new StringFormat();
					sf.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;
					e.Graphics.DrawString(Text, fnt, sbTextColor, e.Bounds.X + 22, e.Bounds.Y + 2, sf);
				
					if ((e.State & DrawItemState.Selected) != 0) 
					{
						e.Graphics.FillRectangle(sbSelected, e.Bounds);						
						e.Graphics.DrawRectangle(pBorder, e.Bounds.X, e.Bounds.Y,
												e.Bounds.Width - 1, e.Bounds.Height - 1);
					}
				}//End of text bounds (else to check for our Separator)
			}
			catch(Exception exe)
			{
				Trace.WriteLine(exe.ToString(), "IconMenuItem (" + this.Text + "): Drawing ");
			}
		}




		protected override void OnMeasureItem(System.Windows.Forms.MeasureItemEventArgs e)
		{
			try 
			{
				if(this.Text == "-")
				{
					e.ItemHeight = 4;
				}
				else
				{
					e.ItemHeight = 18;
					e.ItemWidth = Convert.ToInt32(e.Graphics.MeasureString(this.Text, fnt).Width) + 30;
				}
			}
			catch(Exception exe)
			{
				Trace.WriteLine(exe.ToString(), "IconMenuItem (" + this.Text + "): Measuring ");
			}
		}
	}		
}
