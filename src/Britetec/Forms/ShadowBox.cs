/*
 * Container control that draws a one-pixel bevel around its edge, dark on top and left and light
 * on bottom and right unless Inverse swaps them. It shrinks its display rectangle by Border so
 * that child controls are laid out inside the bevel.
 */
using System.Drawing;
using System.Windows.Forms;
namespace Britetec.Forms {
 public class ShadowBox : System.Windows.Forms.ContainerControl {
  private Pen lightPen, darkPen = new Pen(Color.Black);
  private Color lightColorValue = Color.FromArgb(145, 145, 145), darkColorValue = Color.Black;
  private int border = 1;
  public bool Inverse = false;
  public ShadowBox() {
   InitializeComponent();
   lightPen = new Pen(lightColorValue);
   SetStyle (ControlStyles.ResizeRedraw, true);
  }	
  public override Rectangle DisplayRectangle {
   get {
    Rectangle rect = base.DisplayRectangle;
    // With Border 1, a 100x50 area becomes x=1, y=1, 98x48.
    rect.X += border;
    rect.Y += border;
    rect.Width -= 2 * border;
    rect.Height -= 2 * border;
    return rect;
   }
  }
  public int Border {
   get {return border;}
   set {border = value; Invalidate();}
  }
  public Color LightEdgeColor {
   get {return lightColorValue;}
   // Disposes the old pen, then stores the new color and builds the replacement pen from it.
   set {lightPen.Dispose(); lightPen = new Pen(lightColorValue = value);}
  }
  public Color DarkEdgeColor {
   get {return darkColorValue;}
   set {darkPen.Dispose(); darkPen = new Pen(darkColorValue = value);}
  }
  protected override void OnPaint (PaintEventArgs e) {
   base.OnPaint (e);
   if (border > 0) {
    Rectangle rect = base.DisplayRectangle;
    // Shrinks by one so the right and bottom lines land on the last visible pixel rather than just
    // outside it.
    rect.Width -= 1;
    rect.Height -= 1;
    if (Inverse)
     DrawBorder (e.Graphics, rect, lightPen, darkPen);
    else
     DrawBorder (e.Graphics, rect, darkPen, lightPen);
   }
  }
  private void DrawBorder (Graphics g, Rectangle r, Pen topLeft, Pen bottomRight) {
   g.DrawLine(topLeft, r.Left, r.Bottom, r.Left, r.Top);
   g.DrawLine(topLeft, r.Left, r.Top, r.Right, r.Top);
   g.DrawLine(bottomRight, r.Left, r.Bottom, r.Right, r.Bottom);
   g.DrawLine(bottomRight, r.Right, r.Bottom, r.Right, r.Top);
  }
  private void InitializeComponent() {
  } 
 }
}
