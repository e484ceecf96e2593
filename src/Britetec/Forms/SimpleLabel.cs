/*
 * Paints one line of text, set through a write-only Text property, in the default font and the
 * fore colour.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Britetec.Forms {
  public class SimpleLabel : System.Windows.Forms.Control  {
    private string text;

    public SimpleLabel() {
      Font = Appearance.DefaultFont;

      SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public string Text {
      set {
        text = value;
        Invalidate();
      }
    }
    
    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
      base.OnPaint(e);

      if(text != null) {
				// Text is drawn only on controls wider than 180 pixels, inside a box at (6,4) that
				// leaves the last 160 pixels blank. Example: a width of 300 gives a box 140 wide
				// and one font line tall.
				if(Width > 180) {
					Brush textBrush = new SolidBrush(ForeColor);
					e.Graphics.DrawString(text, Font, textBrush, new RectangleF(6, 4, Width-160, Font.Height+1));
					textBrush.Dispose();
				}
      }
    }
  }
}
