/*
 * Draws a progress bar from two three-piece bitmap sets: the background across the whole width and
 * the fill across the reached share of it. Each set has a left cap, a middle piece and a right
 * cap, loaded from Appearance images for a height of 16 or 30 pixels. Setting Minimum, Maximum or
 * Value recomputes a whole percentage in calcProgress. The control is invalidated only when that
 * percentage changes and is a multiple of Resolution. OnPaint then places the pieces with insets
 * that depend on the height.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
namespace Britetec.Forms {
 public class Progressbar : System.Windows.Forms.UserControl {
  private int max, min, val;
  private int progress;
  private int resolution;
  private int lastPaintedValue;
  /// <summary>
  /// Caps drawn at their own size, with the middle piece drawn into the width between them.
  /// </summary>
  private struct Bitmaps {
   public Bitmap left;
   public Bitmap middle;
   public Bitmap right;
  }
  private Bitmaps front;
  private Bitmaps back;
  private System.ComponentModel.Container components = null;
  public Progressbar() {
   InitializeComponent();
   SizeChanged += new EventHandler(Progressbar_SizeChanged);
   this.front.left = new Bitmap(Appearance.GetImage("pb_16_progress_left.png"));
   this.front.middle = new Bitmap(Appearance.GetImage("pb_16_progress_stretch.png"));
   this.front.right = new Bitmap(Appearance.GetImage("pb_16_progress_right.png"));
   this.back.left = new Bitmap(Appearance.GetImage("pb_16_background_left.png"));
   this.back.middle = new Bitmap(Appearance.GetImage("pb_16_background_stretch.png"));
   this.back.right = new Bitmap(Appearance.GetImage("pb_16_background_right.png"));
   // With resolution 1, every change of a whole percent repaints.
   this.resolution = 1;
  }
  /// <summary>
  /// Only heights 16 and 30 replace the bitmaps; any other height keeps the set loaded last, and
  /// OnPaint then draws the background but no fill.
  /// </summary>
  private void Progressbar_SizeChanged(object sender, EventArgs e) {
   if(this.Height == 16) {
    this.front.left = new Bitmap(Appearance.GetImage("pb_16_progress_left.png"));
    this.front.middle = new Bitmap(Appearance.GetImage("pb_16_progress_stretch.png"));
    this.front.right = new Bitmap(Appearance.GetImage("pb_16_progress_right.png"));
    this.back.left = new Bitmap(Appearance.GetImage("pb_16_background_left.png"));
    this.back.middle = new Bitmap(Appearance.GetImage("pb_16_background_stretch.png"));
    this.back.right = new Bitmap(Appearance.GetImage("pb_16_background_right.png"));
   }
   else if(this.Height == 30) {
    this.front.left = new Bitmap(Appearance.GetImage("pb_30_progress_left.png"));
    this.front.middle = new Bitmap(Appearance.GetImage("pb_30_progress_stretch.png"));
    this.front.right = new Bitmap(Appearance.GetImage("pb_30_progress_right.png"));
    this.back.left = new Bitmap(Appearance.GetImage("pb_30_background_left.png"));
    this.back.middle = new Bitmap(Appearance.GetImage("pb_30_background_stretch.png"));
    this.back.right = new Bitmap(Appearance.GetImage("pb_30_background_right.png"));
   }
  }
  protected override void Dispose(bool disposing) {
   if(disposing)
    if(components != null)
     components.Dispose();
   base.Dispose (disposing);
  }
  private void InitializeComponent() {
   this.components = new System.ComponentModel.Container();
  }
  /// <summary>
  /// Takes effect at the next calcProgress call; with 5, the bar repaints only when the percent
  /// lands on 0, 5, 10 and so on.
  /// </summary>
  public int Resolution {
   set {
    this.resolution = value;
   }
  }
  public int Minimum {
   get {
    return this.min;
   }
   set {
    this.min = value;
    this.calcProgress();
   }
  }
  public int Maximum {
   get {
    return this.max;
   }
   set {
    this.max = value;
    this.calcProgress();
   }
  }
  public int Value {
   get {
    return this.val;
   }
   set {
    this.val = value;
    this.calcProgress();
   }
  }
  /// <summary>
  /// The percent is truncated to a whole number, and an empty or inverted range gives 0. Example:
  /// min 0, max 200, val 100 gives 100 * 100 / 200 = 50.
  /// </summary>
  private void calcProgress() {
   if(this.max - this.min > 0) {
    if(this.val == this.min) {
     this.progress = 0;
    }
    else {
     // The long cast keeps the product from overflowing int. With max 200000000 and val 100000000
     // the product is 10^10, beyond 32 bits, while the long division still gives 50.
     this.progress = (int)((long)(this.val - this.min) * 100 /(this.max - this.min));
    }
   }
   else {
    this.progress = 0;
   }
   // An unchanged percent skips Invalidate, so frequent Value updates within one percent cause no
   // repaint.
   if(this.progress % this.resolution == 0 && this.lastPaintedValue != this.progress) {
    this.lastPaintedValue = this.progress;
    this.Invalidate();
   }
  }
  protected override void OnPaint(PaintEventArgs e) {
   e.Graphics.DrawImageUnscaled(this.back.left, 0, 0);
   ImageAttributes imAtt = new ImageAttributes();
   imAtt.SetWrapMode(WrapMode.Tile);
   // The middle piece fills the width left after both background caps.
   Rectangle destRect = new Rectangle(this.back.left.Width, 0, this.Width - this.back.left.Width - this.back.right.Width, this.back.left.Height);
   e.Graphics.DrawImage(this.back.middle, destRect, 0, 0, this.back.middle.Width, this.back.middle.Height, GraphicsUnit.Pixel, imAtt);
   e.Graphics.DrawImageUnscaled(this.back.right, this.Width - this.back.right.Width, 0);
   if(this.progress > 0) {
    // The fill width is the percent share of the full control width: 200 pixels wide at 50 gives
    // 100.
    int progressWidth = this.Width * this.progress / 100;
    if(this.Height == 16) {
     // At height 16 the fill sits 1 px in from the left and 2 px down, and its right cap ends 1 px
     // before progressWidth.
     e.Graphics.DrawImageUnscaled(this.front.left, 1, 2);
     destRect = new Rectangle(this.front.left.Width + 1, 2,  progressWidth - this.front.left.Width - 1 - this.front.right.Width - 1, this.front.left.Height);
     e.Graphics.DrawImage(this.front.middle, destRect, 0, 0, this.front.middle.Width, this.front.middle.Height, GraphicsUnit.Pixel, imAtt);
     e.Graphics.DrawImageUnscaled(this.front.right, progressWidth - this.front.right.Width - 1, 2);
    }
    else if(this.Height == 30) {
     // At height 30 the fill is inset by 1 px from the top.
     e.Graphics.DrawImageUnscaled(this.front.left, 1, 1);
     destRect = new Rectangle(this.front.left.Width + 1, 1,  progressWidth - this.front.left.Width - 1 - this.front.right.Width - 1, this.front.left.Height);
     e.Graphics.DrawImage(this.front.middle, destRect, 0, 0, this.front.middle.Width, this.front.middle.Height, GraphicsUnit.Pixel, imAtt);
     e.Graphics.DrawImageUnscaled(this.front.right, progressWidth - this.front.right.Width - 1, 1);
    }
   }
   imAtt.Dispose();
   base.OnPaint (e);
  }
 }
}
