/*
 * Wraps an inner TreeView in a control that paints its own 20-pixel column header band above it,
 * with the tree placed at y=20 and sized to fill the rest. Column boundaries live in
 * View.ColumnTabs as x offsets: resizing rescales them, painting draws header text and separators
 * at them, and a click in the header band maps its x to a column to pick or reverse the sort.
 * View.Sorting holds the sort column as a 1-based number whose sign gives the direction, and both
 * the click handler and the arrow painter read it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Britetec.Forms {
 public partial class MultiColumnTreeView : System.Windows.Forms.Control	{
  public TreeView View;
  private string[] headers;
  private bool[] colIsIpAddress;
  private int m_lastHeaderWidth = 0;
  public Color HeaderColor = Color.FromArgb(71, 77, 91);
  public Color LightEdgeColor = Color.FromArgb(161, 177, 181);
  public Color DarkEdgeColor = Color.FromArgb(32, 41, 51);
  public string[] Headers {
   get {
    return headers;
   }
   set {
    headers = value;
    // Fresh arrays are all zeros, so the zero last tab makes UpdateHeadersWidth spread the columns
    // evenly again instead of scaling stale widths.
    View.ColumnTabs = new int[headers.Length];
    View.ColumnDataType = new TreeView.DataTypeEn[value.Length];
    UpdateHeadersWidth();
    Invalidate();
   }
  }
  public bool[] ColIsIpAddress {
   get {return colIsIpAddress;}
   set {colIsIpAddress = value;}
  }
  public TreeNodeCollection Nodes {
   get { return View.Nodes; }
  }
  public MultiColumnTreeView(string [] _headers) {
   headers = _headers;
   View = new TreeView();
   View.Location = new Point(1, 20);
   View.ColumnTabs = new int[headers.Length];
   for (int i = 0; i < headers.Length; i++)
    View.ColumnTabs[i] = i * Width/headers.Length;
   Controls.Add(View);
   SetStyle (ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
  }
  /// <summary>
  /// Leaves headers unset, so header columns exist only once Headers is assigned.
  /// </summary>
  public MultiColumnTreeView() {
   View = new TreeView();
   View.Location = new Point(1, 20);
   Controls.Add(View);
   SetStyle (ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
  }
  public void UseWindowsLook() {
   HeaderColor = Color.FromKnownColor(KnownColor.Control);
   LightEdgeColor = Color.FromKnownColor(KnownColor.ControlLightLight);
   DarkEdgeColor = Color.FromKnownColor(KnownColor.ControlDark);
   BackColor = Color.FromKnownColor(KnownColor.ControlLightLight);
   View.SelectColor = Color.FromKnownColor(KnownColor.Highlight);
   View.SelectTextColor = Color.FromKnownColor(KnownColor.HighlightText);
   View.InitWindowsScrollBar();
  }
  public void UseWindowsLookXP() {
   HeaderColor = Color.FromArgb(249, 250, 253);
   LightEdgeColor = Color.FromArgb(127, 157, 185);
   DarkEdgeColor = Color.FromArgb(127, 157, 185);
   BackColor = Color.FromKnownColor(KnownColor.ControlLightLight);
   View.SelectColor = Color.FromKnownColor(KnownColor.Highlight);
   View.SelectTextColor = Color.FromKnownColor(KnownColor.HighlightText);
   View.InitWindowsScrollBar();
  }
  protected override void OnMouseDown(MouseEventArgs e) {
   base.OnMouseDown (e);
   // Only clicks inside the top 20-pixel header band change the sort.
   if (e.Y >= 20)
    return;
   // Counts the tabs at or left of the click, giving a 1-based column: with tabs 0, 100, 200, a
   // click at x=150 passes 0 and 100 and stops at 200, so i is 2.
   int i = 0;
   foreach (int tab in View.ColumnTabs) {
    if (e.X < tab)
     break;
    i++;
   }
   // Clicking the current sort column flips the sign, so 2 becomes -2 and back; any other column
   // starts at its positive number.
   if (View.Sorting == i || View.Sorting == -i)
    View.Sorting *= -1;
   else
    View.Sorting = i;
   if (colIsIpAddress != null)
    View.ColIsIpAddress = colIsIpAddress[Math.Abs(View.Sorting) - 1];
   View.Sort();
   Invalidate();
   View.Invalidate();
  }
  protected override void OnResize(EventArgs e) {
   base.OnResize (e);
   // Keeps the tree below the 20-pixel header band.
   View.Size = new Size(Width, Height - 20);
   UpdateHeadersWidth();
  }
  protected override void OnPaint(PaintEventArgs e)
  {
   Pen lightEdge = new Pen(LightEdgeColor);
   Pen darkEdge = new Pen(DarkEdgeColor);
   SolidBrush foreBrush = new SolidBrush(ForeColor), headerBrush = new SolidBrush(HeaderColor);
   e.Graphics.DrawLine(darkEdge, 0, 0, 0, Height);
   if (View.ColumnTabs != null) {
    e.Graphics.DrawLine(lightEdge, 0, 0, Width, 0);
    e.Graphics.DrawLine(lightEdge, 0, 0, 0, 20);
    e.Graphics.DrawLine(darkEdge, 0, 19, Width, 19);
    e.Graphics.FillRectangle(headerBrush, 1, 1, Width - 2, 18);
    int i = 0;
    foreach (string header in Headers)
    {
     SizeF headerSize = e.Graphics.MeasureString(header, Font);
     if (i + 1 < Headers.Length)
     {
      // Each header except the last is clipped to a rectangle reaching the next tab, so long text
      // does not spill into its neighbour; the last header is drawn unclipped.
      RectangleF rect = new RectangleF(View.ColumnTabs[i] + 4, 2, View.ColumnTabs[i + 1] + 4 - View.ColumnTabs[i], Font.Height);
      e.Graphics.DrawString(header, Font, foreBrush, rect);
     }
     else
      e.Graphics.DrawString(header, Font, foreBrush, View.ColumnTabs[i] + 4, 2);
     // Skips the separator at x=0, where the left edge line is already drawn.
     if (View.ColumnTabs[i] > 0)
     {
      e.Graphics.DrawLine(darkEdge, View.ColumnTabs[i], 0, View.ColumnTabs[i], 20);
      e.Graphics.DrawLine(lightEdge, View.ColumnTabs[i] + 1, 0, View.ColumnTabs[i] + 1, 20);
     }
     // The sort arrow sits 10 pixels right of the measured header text.
     int x = View.ColumnTabs[i] + 4 + (int)headerSize.Width + 10;
     int y = 6;
     // Positive sorting draws a triangle with its point at the bottom; negative sorting draws it
     // with the point at the top.
     if (View.Sorting == i + 1)
     {
      e.Graphics.DrawLine(darkEdge, x, y, x + 3, y + 7);
      e.Graphics.DrawLine(lightEdge, x + 4, y + 7, x + 7, y);
      e.Graphics.DrawLine(darkEdge, x, y, x + 7, y);
     }
     else if (View.Sorting == -(i + 1))
     {
      e.Graphics.DrawLine(darkEdge, x, y + 7, x + 3, y);
      e.Graphics.DrawLine(lightEdge, x + 4, y, x + 7, y + 7);
      e.Graphics.DrawLine(darkEdge, x, y + 7, x + 7, y + 7);
     }
     i++;
    }
   }
   // Pens and brushes are created on every paint, so they are released here.
   lightEdge.Dispose();
   darkEdge.Dispose();
   foreBrush.Dispose();
   headerBrush.Dispose();
   base.OnPaint(e);
  }
  public Size Size {
   get {
    return base.Size;
   }
   set {
    base.Size = value;
    // Leaves one pixel on the right and 20 at the top for the header band.
    View.Size = new Size(Width - 1, Height - 20);
   }
  }
  /// <summary>
  /// Spreads the column tabs evenly over the width the first time, and afterwards scales them
  /// with the width so the columns keep their proportions.
  /// </summary>
  private void UpdateHeadersWidth() {
   int n = View.ColumnTabs == null ? 0 : View.ColumnTabs.Length;
   if (n == 0 || Width <= 0)
    return;
   // Scaling example: tabs 0, 100, 200 at width 300 become 0, 200, 400 when the width grows to
   // 600.
   bool even = m_lastHeaderWidth == 0 || View.ColumnTabs[n - 1] == 0;
   for (int i = 0; i < n; i++)
    View.ColumnTabs[i] = even ? i * Width / n : View.ColumnTabs[i] * Width / m_lastHeaderWidth;
   // Stored so the next call can scale by the new width over this one.
   m_lastHeaderWidth = Width;
  }
  protected override void Dispose( bool disposing )
  {
   base.Dispose (disposing);
  }
 }
}
