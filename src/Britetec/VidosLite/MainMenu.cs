/*
 * Draws a row of top-level menu items as plain text, and clicking an item opens that item's
 * sub-items as a popup below it. Each item's x position is measured at paint time and kept in
 * offsets. getItem and the per-item Invalidate use offsets to turn a mouse x into an item index
 * and an index back into a strip of the control. Mouse moves track which item is hovered so that
 * paint can draw it in the select color.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Britetec.Util;


namespace Britetec.VidosLite
{
	/// <summary>
	/// The main application menu.
	/// </summary>
	/// 
	public class MainMenu : Control
	{

		private System.Windows.Forms.Menu.MenuItemCollection menuItems;
		private int[] offsets;
		private System.Windows.Forms.MainMenu dummyMenu;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
    
		public MainMenu()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			// A MenuItemCollection must be built for an owning Menu, so this unattached one serves
			// as its owner.
			dummyMenu = new System.Windows.Forms.MainMenu();
			menuItems = new System.Windows.Forms.Menu.MenuItemCollection(dummyMenu); 

			SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.Opaque, false);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) 
			{
                components.Dispose();
			}
			base.Dispose(disposing);
		}


		/// <summary>
		/// The list of menu items
		/// </summary>
		public System.Windows.Forms.Menu.MenuItemCollection MenuItems
		{
			get
			{
				return menuItems;
			}
		}

		/// <summary>
		/// Each item starts where the previous item's truncated text width plus a 10 px gap ends;
		/// widths 40.7 and 50.2 give offsets {0, 50} and a control Width of 110.
		/// </summary>
		public void LayoutMenu(Graphics g)
		{
			offsets = new int[menuItems.Count];
			int offset = 0;
			int index = 0;
			foreach(MenuItem item in menuItems)
			{
				offsets[index++] = offset;
				SizeF size = g.MeasureString(item.Text, Appearance.DefaultFont);
				offset += ((int)size.Width) + 10;
			}
			Width = offset;
		}


		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			// Layout waits for the first paint because measuring needs a Graphics. Items added
			// or removed after that are laid out again at the next paint.
			if(offsets == null || offsets.Length != menuItems.Count)
				LayoutMenu(e.Graphics);

			Brush fore = new SolidBrush(this.ForeColor);
			Brush select = new SolidBrush(Appearance.SelectColor);
			int index = 0;
			foreach(MenuItem item in menuItems)
			{
				e.Graphics.DrawString(item.Text, Appearance.DefaultFont, index == hoveredItem ? select : fore, offsets[index], 0);
				index++;
			}
			fore.Dispose();
			select.Dispose();
		}

		/// <summary>
		/// Returns the last item whose offset is at or left of x: with offsets {0, 50, 110}, x = 75
		/// gives 1 and any x past 110 gives 2.
		/// </summary>
		int getItem(int x)
		{
			int index = -1;
			foreach(int offset in offsets)
			{
				if(offset > x)
					break;
				index++;
			}

			return index;
		}
			

		/// <summary>
		/// Index of the item drawn in the select color, or -1 for none.
		/// </summary>
		int hoveredItem = -1;
		protected override void OnMouseMove(MouseEventArgs e)
		{
			try
			{
				int hovered = hoveredItem;

				hoveredItem = getItem(e.X);

				if(hoveredItem != hovered)
				{
				Invalidate(hoveredItem);
				Invalidate(hovered);
				}

			}
			catch(Exception exc)
			{
				Logger.Log("MainMenu", "Error: " + exc.ToString());
			}

			base.OnMouseMove(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			try
			{
				int item = getItem(e.X);

				Menu.MenuItemCollection coll = menuItems[item].MenuItems;

				// The context menu takes the items over while it shows them, so AddRange puts them
				// back under this top-level item after Show returns and before the context menu is
				// disposed.
				MenuItem[] array = new MenuItem[coll.Count];
				coll.CopyTo(array, 0);
				ContextMenu cm = new ContextMenu(array); 
				cm.Show(this, new Point(offsets[item], Height));
				coll.AddRange(array);
				cm.Dispose();
			}
			catch(Exception)
			{
			}
			base.OnMouseDown(e);
		}

		/// <summary>
		/// With offsets {0, 50, 110} and Width 150, item 1 repaints x 50 to 110 and the last item
		/// repaints from 110 to the right edge; -1 yields an empty rectangle.
		/// </summary>
		void Invalidate(int item)
		{
			int left = item > 0 ? offsets[item] : 0;
			int right = item < offsets.Length - 1 ? offsets[item + 1] : Width;
			Invalidate(Rectangle.FromLTRB(left, 0, right, Height));
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			hoveredItem = -1;
			Invalidate();

			base.OnMouseLeave(e);
		}

		private void InitializeComponent()
		{
			this.Size = new System.Drawing.Size(150, 24);
		}
	}
}
