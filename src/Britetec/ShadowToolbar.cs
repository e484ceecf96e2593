/*
 * Implements a fixed-colour caption bar, 150x26 by default, that paints a one-pixel edge and draws
 * its Text in white. The top, right and left edges use the light pen and the bottom uses the dark
 * pen. The pens and brush are static and shared by every instance.
 */
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Britetec {
	public class ShadowToolbar : System.Windows.Forms.Control {
		private System.ComponentModel.Container components = null;

		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		public ShadowToolbar() {
			InitializeComponent();
		}

		private void InitializeComponent() {
			BackColor = Color.FromArgb(0x47, 0x4D, 0x63);
			this.Size = new System.Drawing.Size(150,26);
		}

		public override string Text {
			get { return base.Text; }
			set { base.Text = value; }
		}

		static Pen s_lightEdgePen = new Pen(Britetec.Appearance.LightEdgeColor);
		static Pen s_darkEdgePen = new Pen(Britetec.Appearance.DarkEdgeColor);
		static Brush s_textBrush = new SolidBrush(Color.White);
		static int s_textOffset = 10;

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
			base.OnPaint(e);

			Point topLeft = new Point(0, 0);
			Point topRight = new Point(this.Width - 1, 0);
			Point bottomRight = new Point(this.Width - 1, this.Height - 1);
			Point bottomLeft = new Point(0, this.Height - 1);

			Graphics g = e.Graphics;

			g.DrawLine(s_lightEdgePen, topLeft, topRight);
			g.DrawLine(s_lightEdgePen, topRight, bottomRight);
			// The dark bottom line starts at Width-2, leaving the corner pixel to the light right
			// edge.
			g.DrawLine(s_darkEdgePen, new Point(this.Width-2, this.Height - 1), bottomLeft);
			g.DrawLine(s_lightEdgePen, bottomLeft, topLeft);

			// Text starts 10 pixels from the left and is centred vertically, then raised by 2.
			// Example: Height 26 with font height 13 gives (13)/2-2, which is 6-2=4 in integer
			// division.
			g.DrawString(
				Text, Appearance.DefaultFont, s_textBrush,
				new RectangleF(new PointF(s_textOffset, (this.Height-Appearance.DefaultFont.Height)/2-2), 
				this.Size));
		}
	}
}
