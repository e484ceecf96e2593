/*
 * Implements a container whose content area is framed by a bevelled border and shaded on the right
 * and bottom by a drop shadow drawn from five images. DisplayRectangle insets the client area by
 * the border on every side, and additionally by the shadow size on the right and bottom, so docked
 * children stay clear of the frame and the shadow. OnPaint derives the frame rectangles from that
 * same DisplayRectangle, then paints the shadow edges and corners along the client edges. Changing
 * Border repaints the control.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Britetec.Forms {
  public class ShadowPanel : ContainerControl {
    Image[] shadow;
    /// <summary>
    /// Pixel sizes reserved for the shadow (width on the right, height at the bottom), and the
    /// frame thickness on each side.
    /// </summary>
    int shadowWidth = 6, shadowHeight = 8, border = 1;

    Color lightColor = Color.FromArgb(145,145,145);
    Color darkColor = Color.Black;

    public ShadowPanel() {
      InitializeComponent();

      // The shadow is anchored to the right and bottom edges, so the whole control must be
      // repainted on every resize.
      SetStyle(ControlStyles.ResizeRedraw, true);

      // OnPaint uses indexes 1 and 3 as strips along the right and bottom edges, and 0, 2 and 4 as
      // corner pieces drawn at native size.
      shadow = new Image[5];
      shadow[0] = Appearance.GetImage("shadow_top_right.png");
      shadow[1] = Appearance.GetImage("shadow_right.png");
      shadow[2] = Appearance.GetImage("shadow_bottom_right.png");
      shadow[3] = Appearance.GetImage("shadow_bottom.png");
      shadow[4] = Appearance.GetImage("shadow_bottom_left.png");
    }

    public override Rectangle DisplayRectangle {
      get {
        Rectangle d = base.DisplayRectangle;
        d.X += border;
        d.Y += border;
        // Example: with border 1 and a 100x80 client area, the result is X=1, Y=1, Width
        // 100-(2+6)=92, Height 80-(2+8)=70.
        d.Width -= (2*border + shadowWidth);
        d.Height -= (2*border + shadowHeight);
        return d;
      }
    }

    public int Border {
      get {
        return border;
      }
      set {
        border = value;
        Invalidate();
      }
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);

      Graphics g = e.Graphics;

      if(border > 0) {
				Rectangle inner, outer;
				// The inner frame is the content rectangle grown by one pixel up and to the left.
				// The outer frame is the inner one grown by the border. The two frames swap their
				// light and dark colours.
				inner = DisplayRectangle;
				inner.Offset(-1, -1);
				inner.Width += 1;
				inner.Height +=1;

				outer = inner;
				outer.Inflate(border, border);
				outer.Width -= 1;
				outer.Height -= 1;
				
				DrawBorder(g, outer, lightColor, darkColor);
				DrawBorder(g, inner, darkColor, lightColor);
			} else if(border == 0) {
				// With a zero border, a single frame is drawn on the content rectangle itself. A
				// negative border draws no frame at all.
				Rectangle outer1;
				outer1 = DisplayRectangle;
				outer1.Width -= 1;
				outer1.Height -= 1;

				DrawBorder(g, outer1, lightColor, darkColor);
      }

      int x = ClientRectangle.Right - shadowWidth, y = ClientRectangle.Bottom - shadowHeight;

      // The edge strips are painted before the corners, so the corner images drawn next cover the
      // ends of the strips.
      StrechImageVertically(g, shadow[1], x, 0, ClientRectangle.Height);
      StrechImageHorizontally(g, shadow[3], 0, y, ClientRectangle.Width);

      DrawImage(g, shadow[0], x, 0);
      DrawImage(g, shadow[2], x, y);
      DrawImage(g, shadow[4], 0, y);
    }

    private void DrawBorder(Graphics g, Rectangle r, Color topLeft, Color bottomRight) {

      Pen tl = new Pen(topLeft), br = new Pen(bottomRight);
      g.DrawLine(tl, r.Left, r.Bottom, r.Left, r.Top);
      g.DrawLine(tl, r.Left, r.Top, r.Right, r.Top);
      g.DrawLine(br, r.Left, r.Bottom, r.Right, r.Bottom);
      g.DrawLine(br, r.Right, r.Bottom, r.Right, r.Top);
      tl.Dispose();
      br.Dispose();
    }    
    
    /// <summary>
    /// Scales the whole image to the given width at its own height. Tile wrap mode keeps GDI+ from
    /// fading the stretched image's edges into transparency.
    /// </summary>
    private void StrechImageHorizontally(Graphics g, Image i, int x, int y, int width) {

      ImageAttributes attr = new ImageAttributes();
      attr.SetWrapMode(WrapMode.Tile);
      g.DrawImage(i, new Rectangle(x, y, width, i.Height),
        0, 0, i.Width, i.Height, GraphicsUnit.Pixel, attr);
      attr.Dispose();
    }
    
    private void StrechImageVertically(Graphics g, Image i, int x, int y, int height) {

      ImageAttributes attr = new ImageAttributes();
      attr.SetWrapMode(WrapMode.Tile);
      g.DrawImage(i, new Rectangle(x, y, i.Width, height),
        0, 0, i.Width, i.Height, GraphicsUnit.Pixel, attr);
      attr.Dispose();
    }

    private void DrawImage(Graphics g, Image i, int x, int y) {
      g.DrawImage(i, x, y, i.Width, i.Height);
    }

    private void InitializeComponent() {

    }
  }
}
