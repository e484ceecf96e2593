/*
 * A container that draws a marker rectangle as a border of nested outlines and lets the user move
 * or resize it with the mouse. While no button is down, pointer moves call updateSizeInfo to
 * classify the pointer against the marker's edges into mx, my and a move anchor, which sets the
 * cursor. While a button is down, moves apply that saved classification: edges follow the pointer,
 * corners keep the aspect ratio, or the whole marker moves. Each change is clamped to the client
 * area and to Min, raises RectangleChanged and repaints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec.Forms {
	// A container control for allowing interactive deletion, resizing and
	// moving of an inner rectangle
	public class InteractiveRectangle : ContainerControl {
		private Rectangle markerRectangle;
		private Pen pen = new Pen(Color.Empty);
		private Color foreColor;
		private int border;

		/// <summary>
		/// Smallest width and height that resizing allows.
		/// </summary>
		public Size Min;

		/// <summary>
		/// Replaces and disposes the outline pen, then repaints.
		/// </summary>
		public Color ForeColor {
			get {
				return foreColor;
			}
			set {
				foreColor = value;
				pen.Dispose();
				pen = new Pen(ForeColor);
				Invalidate();
			}
		}

		public Rectangle MarkerRectangle {
			get {
				return markerRectangle;
			}
			set {
				markerRectangle = value;
				Invalidate();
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

		public event EventHandler RectangleChanged;

		protected void OnRectangleChanged() {
			if (RectangleChanged != null)
				RectangleChanged(this, EventArgs.Empty);
		}

		/*
		 * mx, my:   0 move (default)
		 *          -1 left
		 *          +1 right / bottom
		 * moveX, moveY: movement offset
		 */

		int mx, my; // [-1..1]
		/// <summary>
		/// Last pointer position during a move; moveX of -9999 means the pointer is not inside the
		/// marker, so no move is possible.
		/// </summary>
		int moveX, moveY;
		int ratio;

		void updateSizeInfo(MouseEventArgs e) {
			mx = my = 0;

			moveX = -9999;

			Rectangle r = markerRectangle;

			// The grab zone reaches 5 pixels outside the marker; beyond it the pointer neither
			// resizes nor moves.
			r.Inflate(5, 5);

			if (e.X < r.Left || e.X > r.Right || e.Y < r.Top || e.Y > r.Bottom)
				return;

			int dl = e.X - markerRectangle.Left; if (dl < 0) dl = -dl;
			int dr = e.X - markerRectangle.Right; if (dr < 0) dr = -dr;
			int dt = e.Y - markerRectangle.Top; if (dt < 0) dt = -dt;
			int db = e.Y - markerRectangle.Bottom; if (db < 0) db = -db;

			// An edge is grabbed within 5 pixels, and the nearer of the two opposite edges wins.
			if (dl < dr && dl < 5)
				mx = -1;
			else if (dr < 5)
				mx = 1;
			if (dt < db && dt < 5)
				my = -1;
			else if (db < 5)
				my = 1;

			// A grab on the top or bottom edge within a quarter of the width from a side becomes a
			// corner: with width 100, top edge at x Left+20 is the top-left corner.
			if (my != 0 && dl < markerRectangle.Width / 4)
				mx = -1;
			if (my != 0 && dr < markerRectangle.Width / 4)
				mx = 1;
			if (mx != 0 && dt < markerRectangle.Height / 4)
				my = -1;
			if (mx != 0 && db < markerRectangle.Height / 4)
				my = 1;

			// Strictly inside and not on an edge, the pointer starts a move anchored at its
			// position.
			if (mx == 0 && my == 0 &&
			    e.X > markerRectangle.Left && e.X < markerRectangle.Right &&
			    e.Y > markerRectangle.Top && e.Y < markerRectangle.Bottom)
			{
				Cursor = Cursors.Arrow;
				moveX = e.X;
				moveY = e.Y;
			}

			// Height over width in thousandths, kept for corner drags: 200x100 gives 500. A marker
			// of zero width, such as the empty default, counts as one pixel wide.
			ratio = MarkerRectangle.Height * 1000 / Math.Max(MarkerRectangle.Width, 1);
		}

		bool mouseDown;

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			mouseDown = true;
		}


		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp(e);
			mouseDown = false;
			Cursor = Cursors.Default;
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			if (!mouseDown) {
				updateSizeInfo(e);

				if (mx != 0 && my == 0)
					Cursor = Cursors.SizeWE;
				else if (mx == 0 && my != 0)
					Cursor = Cursors.SizeNS;
				else if (mx*my > 0)
					Cursor = Cursors.SizeNWSE;
				else if (mx*my < 0)
					Cursor = Cursors.SizeNESW;
				else if (moveX >= 0)
					Cursor = Cursors.SizeAll;
				else
					Cursor = Cursors.Default;

				return;
			}

			// mx and my keep their values from the last hover, since pressing does not reclassify.
			int left = markerRectangle.Left,
			    right = markerRectangle.Right,
			    top = markerRectangle.Top,
			    bottom = markerRectangle.Bottom;

			base.OnMouseMove(e);

			if (mx < 0)
				left = e.X;
			if (mx > 0)
				right = e.X;
			if (my < 0) {
				if (mx == 0)
					top = e.Y;
				else
					top = bottom - (right - left) * ratio / 1000;
			}
			if (my > 0) {
				if (mx == 0)
					bottom = e.Y;
				else
					bottom = top + (right - left) * ratio / 1000;
			}

			if (mx != 0 || my != 0) {
				// Clamped so that left stays at 0 or more and right at Width-1 or less, and width
				// stays at least Min.Width by moving the dragged side; the final check moves left
				// back if clamping right broke the minimum. Clamping can change the corner's
				// aspect ratio.
				if (left <= 0) left = 0;
				if (right < left + Min.Width)
					if (mx < 0)
						left = right - Min.Width;
					else
						right = left + Min.Width;
				if (right >= Width) right = Width - 1;
				if (right < left + Min.Width) left = right - Min.Width;

				if (top <= 0) top = 0;
				if (bottom < top + Min.Height)
					if (my < 0)
						top = bottom - Min.Height;
					else
						bottom = top + Min.Height;
				if (bottom >= Height) bottom = Height - 1;
				if (bottom < top + Min.Height) top = bottom - Min.Height;

				markerRectangle = Rectangle.FromLTRB(left, top, right, bottom);

				OnRectangleChanged();

				Invalidate();
			}
			else if (moveX > -9999) {
				// Moves by the pointer's change since the last event, then shifts the marker back
				// inside the client area.
				markerRectangle.Offset(e.X - moveX, e.Y - moveY);
				moveX = e.X;
				moveY = e.Y;

				if (markerRectangle.Left < 0)
					markerRectangle.Offset(-markerRectangle.Left, 0);
				if (markerRectangle.Top < 0)
					markerRectangle.Offset(0, -markerRectangle.Top);
				if (markerRectangle.Bottom >= Height)
					markerRectangle.Offset(0, Height - markerRectangle.Bottom - 1);
				if (markerRectangle.Right >= Width)
					markerRectangle.Offset(Width - markerRectangle.Right - 1, 0);

				OnRectangleChanged();

				Invalidate();
			}
		}

		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);

			Rectangle r = markerRectangle;

			// Draws border outlines, each one pixel inside the previous; for example, a border of
			// 3 draws the marker and two smaller rectangles inside it.
			for (int i = border; --i >= 0;) {
				e.Graphics.DrawRectangle(pen, r);

				r = Rectangle.FromLTRB(r.Left + 1, r.Top + 1, r.Right - 1, r.Bottom - 1);
			}
		}

		private void InitializeComponent() {}
	} // class InteractiveRectangle
} // namespace Britetec.Forms
