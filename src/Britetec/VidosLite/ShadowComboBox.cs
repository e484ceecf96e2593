/*
 * Makes a combo-box-like control from a text box and a checkable image button. Pressing the button
 * opens a list box of the items in a popup under the control, and releasing the button or clicking
 * an entry closes it. SelectedIndex sets the text box text through UpdateText and raises
 * SelectedIndexChanged only when the index changes. The menu field holds the open list and is
 * cleared by whichever path closes it.
 */
using System;
using System.Drawing;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;
using Britetec.Forms;

namespace Britetec.VidosLite
{	
	public class ShadowComboBox: System.Windows.Forms.Control
	{
		public ShadowComboBox()
		{
			InitializeComponent();

			Controls.Add(textBox = new ShadowTextBox());
			items = new StringCollection();
			button = new ImageButton();
			button.Images = "Button_Hide.png";
			button.ImageCount = 9;
			button.Checkable = true;
			button.ButtonDown += new System.EventHandler(this.button_ButtonDown);
			button.ButtonUp += new System.EventHandler(this.button_ButtonUp);
			Controls.Add(button);

			this.SetStyle(ControlStyles.DoubleBuffer, true);
		}

		public string Text 
		{
			get
			{
				return textBox.Text;
			}

			set
			{
				textBox.Text = value;
			}
		}

		public StringCollection Items
		{
			get
			{
				return items;
			}
		}

		public ShadowTextBox TextBox
		{
			get
			{
				return textBox;
			}
		}

		public int SelectedIndex
		{
			get
			{
				return selectedIndex;
			}

			set
			{
				// oldIndex holds the index before the change, so the event fires only on a real
				// change.
				int oldIndex = selectedIndex;
				if (items == null)
				{
					selectedIndex = -1;
				}
				else if (value >= items.Count)
				{
					// Too-large indexes are clamped to the last item, so with 3 items a value of 5
					// becomes 2. Negative values pass through, and UpdateText treats them as no
					// selection.
					selectedIndex = items.Count-1;
				}
				else
				{
					selectedIndex = value;
				}
				UpdateText();
				if (selectedIndex != oldIndex)
				{
					OnSelectedIndexChanged();
				}
			}
		}

		public event EventHandler SelectedIndexChanged;

		protected void OnSelectedIndexChanged()
		{
			if (SelectedIndexChanged != null)
			{
				SelectedIndexChanged(this, EventArgs.Empty);
			}
		}

		void UpdateText()
		{
			if (selectedIndex < 0)
			{
				textBox.Text = "";
				return;
			}
			textBox.Text = items[selectedIndex];
		}

		protected override void OnResize(System.EventArgs e)
		{
			// The button takes 24 pixels on the right, so a width of 100 gives a 76-pixel text box
			// and puts the button at 76. The height is always forced to 23.
			textBox.Height = 23;
			textBox.Width = Width > 24 ? Width-24 : 0;

			Height = 23;

			button.Left = Width > 24 ? Width-24 : 0;
			
			base.OnResize(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) 
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		private void button_ButtonDown(object sender, System.EventArgs e)
		{
			menu = new ListBox();
			menu.BackColor = Appearance.TextEditBackColor;
			menu.Width = Width;
			menu.MouseUp += menu_MouseUp;
			menu.Disposed += menu_Disposed;
			menu.MouseMove += menu_MouseMove;
			foreach (string item in Items)
			{
				menu.Items.Add(item);
			}
			// The list opens one pixel below the control's bottom edge.
			popupHelper.ShowPopup(menu, this, new Point(0, Height+1));
			menu.Focus();
		}

		private void button_ButtonUp(object sender, System.EventArgs e)
		{
			if (menu != null)
			{
				popupHelper.ClosePopup();
				menu = null;
			}
		}

		private void menu_Disposed(object sender, EventArgs e)
		{
			if (menu != null)
			{
				Point pt = button.PointToClient(Control.MousePosition); 
				// The button is unchecked only if the pointer is outside it when the list is
				// disposed.
				if ((pt.X < 0) || (pt.X >= button.Width) || (pt.Y < 0) || (pt.Y > button.Height)) 
				{
					button.Checked = false;
				}
				menu = null;
			}
		}

		private void menu_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// This is -1 if no entry was hovered, which clears the text.
			SelectedIndex = menu.SelectedIndex;
			popupHelper.ClosePopup();
			menu = null;
			button.Checked = false;
		}

		private void menu_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Hovering selects the entry under the pointer, and -1 clears the selection when the
			// pointer is past the last entry.
			int index = menu.IndexFromPoint(e.X, e.Y);
			if (index != menu.SelectedIndex)
			{
				menu.SelectedIndex = index;
			}
		}

		private ImageButton button;
		private ShadowTextBox textBox;
		private ListBox	menu;
		private StringCollection items;

		/// <summary>
		/// Static, so every instance shares one popup helper.
		/// </summary>
		private static PopupWindowHelper popupHelper = new PopupWindowHelper();

		private System.ComponentModel.Container components = null;
		private int		selectedIndex = -1;
    }
}
