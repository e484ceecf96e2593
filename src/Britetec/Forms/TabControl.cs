/*
 * Implements a tab container that accepts only TabPage children, keeps them in order in a
 * TabPageCollection and shows the selected page by bringing it to the front. Pages dock to fill
 * DisplayRectangle, which begins below a tab strip TabSize.Height pixels tall. Every child added
 * to Controls passes through OnControlAdded, which files it in the collection; OnControlRemoved
 * takes it out again. OnPaint frames the page area, then hands over to OnPaintTabs. When
 * EnableSelection is set, a left click in the strip selects a tab by adding up the TabWidth of
 * each page.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Britetec.Forms {
  public partial class TabControl : ContainerControl {
    private System.ComponentModel.Container components;

		Image imageShadow;

    TabPageCollection tabPages;
    
    public TabControl.TabPageCollection TabPages {
      get {
				return tabPages;
      }
    }

    /// <summary>
    /// Only the Height is used here. It sets the height of the tab strip and the top of the page
    /// area.
    /// </summary>
    public Size TabSize = new Size(0, 21);

    /// <summary>
    /// The collection must exist before any page is added, because OnControlAdded writes into
    /// TabPages.
    /// </summary>
    private void Init() {
      SetStyle(ControlStyles.ContainerControl, true);
      SetStyle(ControlStyles.DoubleBuffer, true);
      SetStyle(ControlStyles.AllPaintingInWmPaint, true);

      tabPages = new TabPageCollection(this);
			imageShadow = Appearance.GetImage("tab_shadow.png");
    }
   
    protected override void Dispose(bool disposing) {
      if (disposing) {
				if (components != null) {
					components.Dispose();
				}
      }
      base.Dispose(disposing);
    }

    protected override void OnControlAdded(ControlEventArgs e) {
      // Any child that is not a TabPage throws, so the Controls collection and the page list stay
      // in step.
      TabPage tp = e.Control as TabPage;
      if(tp == null) {
				string errMsg = String.Format("Cannot add '{0}' to TabControl. Only TabPages can be directly added to TabControls.", 
					e.Control.GetType().Name);
				throw new InvalidOperationException(errMsg);
      }
      TabPages.Add(tp);
      
      base.OnControlAdded(e);
      Invalidate();
    }
    
    protected override void OnControlRemoved(ControlEventArgs e) {
      base.OnControlRemoved(e);

      TabPage tp = e.Control as TabPage;
      if(tp != null) {
				TabPages.Remove(tp);
				Invalidate();
      }
    }
    
    public override Rectangle DisplayRectangle {
      get {
				Rectangle displayRect = ClientRectangle;

				displayRect.X = 1;
				displayRect.Width -= 2;
				// Example: a 200x150 client area with a strip height of 21 gives the rectangle (1,
				// 21, 198, 128).
				displayRect.Y = TabSize.Height;
				displayRect.Height -= TabSize.Height + 1;
			
				return displayRect;
      }
    }

    public Color LightColor {
      get {
				return Color.FromArgb(145,145,145);
      }
    }
    public Color DarkColor {
      get {
				return Color.FromArgb(51,51,51);
      }
    }
    
    protected override void OnPaint(PaintEventArgs e) {
      Pen topLeft = new Pen(LightColor), bottomRight = new Pen(DarkColor);
			
      // The top line t sits one pixel above the page area, at the bottom edge of the tab strip.
      int l = ClientRectangle.Left, r = ClientRectangle.Right - 1, t = this.DisplayRectangle.Top - 1, b = ClientRectangle.Bottom - 1;

      e.Graphics.DrawLine(topLeft, l, t, r, t);
      e.Graphics.DrawLine(topLeft, l, t, l, b);
      e.Graphics.DrawLine(bottomRight, l, b, r, b);
      e.Graphics.DrawLine(bottomRight, r, b, r, t);
			
      bottomRight.Dispose();
      topLeft.Dispose();

      OnPaintTabs(e);
    }

    int selectedIndex;
    [
    DefaultValue(0)
    ]
    public int SelectedIndex {
      get {
				return selectedIndex;
      }
      set {
				// Indexes at or above Count are ignored. Setting the current index again raises no
				// event. The control repaints in every case.
				if(value < TabPages.Count) {
					if(value != selectedIndex) {
						selectedIndex = value;
						TabPage selectedTab = TabPages[selectedIndex];
						if(selectedTab != null) {
							selectedTab.BringToFront();
						}
						OnSelectedTabChanged();
					}
				}
				Invalidate();
      }
    }
    
    public event EventHandler SelectedTabChanged;
    
    protected virtual void OnSelectedTabChanged() {
      if(SelectedTabChanged != null) {
				SelectedTabChanged(this, EventArgs.Empty);
      }
    }

    protected override void OnClick(EventArgs e) {
      base.OnClick(e);
    }
    
    public bool EnableSelection = false;

    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      
      if(e.Button == MouseButtons.Left && EnableSelection) {
				// Clicks below the strip land on the page area and do not change the selection.
				if(e.Y > TabSize.Height) {
					return;
				}
				// Example: with tab widths 60 and 80, a click at X=100 passes 60 and stops at 140,
				// which selects index 1. Clicks to the right of the last tab select nothing.
				int x = 0;
				for(int i = 0; i < Controls.Count; i++) {
					x += TabPages[i].TabWidth;
					if(e.X <= x) {
						SelectedIndex = i;
						return;
					}
				}
      }
    }

    public class TabPageCollection : CollectionBase {
      
      private TabControl tabControl;
      
      public TabPageCollection(TabControl parent) {
				tabControl = parent;
      }
      
      /// <summary>
      /// Adding here also makes the page a child control, which in turn fires OnControlAdded;
      /// that call has already put a new page in the list, so it is not added twice.
      /// </summary>
      public int Add(TabPage value) {
				tabControl.Controls.Add(value);
				// Either way, the return value is the page's position in the list.
				return base.List.Contains(value) ? base.List.IndexOf(value) : base.List.Add(value);
      }
      public void Remove(TabPage value) {
				base.List.Remove(value);
      }
      public TabPage this[int index] {
				get {
					return (TabPage)List[index];
				}
				set {
					List[index] = value;
				}
      }
    }

    private void InitializeComponent() {

    }
  }

  public class TabPage : System.Windows.Forms.Panel {
		public Image TabIcon;
    private string text;
    public string Text {
      get {
				return text;
      }
    }
    /// <summary>
    /// Width of this page's tab. TabControl adds these widths from left to right to find which tab
    /// a click hit.
    /// </summary>
    public int TabWidth;
    public Point LabelOffset;
    
    public TabPage() {
      Dock = DockStyle.Fill;
    }
    [
    Browsable(true)
    ]
    public override DockStyle Dock {
      get {
				return base.Dock;
      }
    }
  }
}
