using System;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec.Forms {
  public partial class TabControl {
    public TabControl() {
      InitializeComponent();
      Init();
    }

    /// <summary>
    /// Draws the tabs left to right in the TabSize strip, each TabWidth wide with its TabIcon at
    /// LabelOffset. The selected tab is framed and open towards its page; the others lie behind
    /// the shadow strip.
    /// </summary>
    protected virtual void OnPaintTabs(PaintEventArgs e) {
      Pen light = new Pen(LightColor), dark = new Pen(DarkColor);
      int x = 0, bottom = TabSize.Height - 1;

      for(int i = 0; i < TabPages.Count; i++) {
				TabPage page = TabPages[i];
				Rectangle r = new Rectangle(x, 0, page.TabWidth, TabSize.Height);

				if(i == SelectedIndex) {
					e.Graphics.FillRectangle(new SolidBrush(page.BackColor), r);
					e.Graphics.DrawLine(light, r.Left, bottom, r.Left, r.Top);
					e.Graphics.DrawLine(light, r.Left, r.Top, r.Right - 1, r.Top);
					e.Graphics.DrawLine(dark, r.Right - 1, r.Top, r.Right - 1, bottom);
				} else if(imageShadow != null) {
					e.Graphics.DrawImage(imageShadow, r.Left, bottom - imageShadow.Height + 1, r.Width, imageShadow.Height);
				}

				Point offset = page.LabelOffset;
				if(page.TabIcon != null)
					e.Graphics.DrawImage(page.TabIcon, r.Left + offset.X, r.Top + offset.Y, page.TabIcon.Width, page.TabIcon.Height);

				x += page.TabWidth;
      }

      light.Dispose();
      dark.Dispose();
    }
  }
}
