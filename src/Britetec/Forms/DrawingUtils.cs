using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Britetec.Forms {
	// Helper functions for extracting image info
	public class DrawingUtils {
		// transform rectangle r by the matrix m
		public static Rectangle TransformRectangle(Matrix m, Rectangle r) {
			// Only two opposite corners are mapped, so the result is the box they span; a matrix
			// that flips an axis gives a negative width or height.
			Point[] pts = {r.Location, r.Location + r.Size};
			m.TransformPoints(pts);

			return new Rectangle(pts[0].X, pts[0].Y,
			                     pts[1].X - pts[0].X, pts[1].Y - pts[0].Y);
		}

		// Size rectangle src so that it fits best into rect dst, with overlap in the range 0..1
		public static Rectangle SizeToFit(Rectangle src, Rectangle dst, double overlap) {
			// An empty source gives an empty rectangle at the origin and avoids dividing by zero.
			if (src.Width == 0 || src.Height == 0)
				return new Rectangle();

			// The scale is taken from dst's width when src is relatively taller and from its
			// height when src is relatively wider, so src covers dst fully and spills over on one
			// axis.
			double widthWeight = (src.Width * dst.Height > dst.Width * src.Height ? 0 : 1);

			double scale = widthWeight * dst.Width / src.Width +
			               (1 - widthWeight) * dst.Height / src.Height;
			// The overlap caps how far the result may spill past dst: at most 1/(1-overlap) times
			// dst per axis. With 0 the image fits inside dst; from 1 upward there is no cap.
			// Example: src 200x100, dst 100x100, overlap 0.1 gives scale 0.555 and a result of
			// 111x55.
			if (overlap < 1) {
				scale = Math.Min(scale, (double)dst.Width / src.Width / (1 - overlap));
				scale = Math.Min(scale, (double)dst.Height / src.Height / (1 - overlap));
			}

			Rectangle result = new Rectangle(0, 0, (int)(scale * src.Width), (int)(scale * src.Height));

			return Center(result, dst);
		}

		// returns a transformation from src to dst
		public static Matrix MatrixFromRect(Rectangle src, Rectangle dst) {
			// The three points receive src's top-left, top-right and bottom-left corners, which
			// fixes the affine map.
			Point[] pts = {new Point(dst.Left, dst.Top),
			               new Point(dst.Right, dst.Top),
			               new Point(dst.Left, dst.Bottom)};

			return new Matrix(src, pts);
		}

		// location for src so that it is centered in dst
		public static Rectangle Center(Rectangle src, Rectangle dst) {
			// The integer halving puts an odd leftover pixel on the right or bottom: a 50-wide src
			// in a 101-wide dst leaves 25 px on the left and 26 on the right.
			return new Rectangle(dst.Left + dst.Width / 2 - src.Width / 2,
			                     dst.Top + dst.Height / 2 - src.Height / 2,
			                     src.Width, src.Height);
		}

		// Draw an image into rectangle dst, paddin with black where appropriate
		public static void DrawImageSizeToFit(Graphics g, Image image, Rectangle dst) {
			Rectangle r;
			if (image == null) {
				// With no image r is empty at dst's top-left, so the right-hand bar alone blackens
				// all of dst.
				r = new Rectangle(dst.Left, dst.Top, 0, 0);
			} else {
				Rectangle src = new Rectangle(new Point(0, 0), image.Size);
				// An overlap of 0.1 lets the image reach past dst by up to about 11% on one axis.
				r = SizeToFit(src, dst, 0.1);

				// The image is drawn in its own pixel coordinates through the matrix, and the
				// previous transform is put back afterwards.
				Matrix old = g.Transform;

				Matrix fit = MatrixFromRect(src, r);
				g.Transform = fit;
				g.DrawImage(image, src);

				g.Transform = old;
				fit.Dispose();
				old.Dispose();
			}
			Brush brush = Brushes.Black;
			// The side bars run the full height; the top and bottom bars span only r's width so
			// they do not paint the corners twice.
			if (r.Left > dst.Left)
				g.FillRectangle(brush, dst.Left, dst.Top, r.Left - dst.Left, dst.Height);
			if (r.Right < dst.Right)
				g.FillRectangle(brush, r.Right, dst.Top, dst.Right - r.Right, dst.Height);
			if (r.Top > dst.Top)
				g.FillRectangle(brush, r.Left, dst.Top, r.Width, r.Top - dst.Top);
			if (r.Bottom < dst.Bottom)
				g.FillRectangle(brush, r.Left, r.Bottom, r.Width, dst.Bottom - r.Bottom);
		}

		public static Point TopLeft(Rectangle r) {
			return new Point(r.Left, r.Top);
		}

		public static Point TopRight(Rectangle r) {
			return new Point(r.Right, r.Top);
		}

		public static Point BottomLeft(Rectangle r) {
			return new Point(r.Left, r.Bottom);
		}

		public static Point BottomRight(Rectangle r) {
			return new Point(r.Right, r.Bottom);
		}

		// generic functions
		public static Control RootControl(Control start) {
			// start must not be null; a control with no parent is its own root.
			Control root = start;
			while (root.Parent != null)
				root = root.Parent;

			return root;
		}

		// find the control that currently has focus, if any
		public static Control GetFocusedControl(Control root) {
			if (root == null)
				return null;

			if (!root.ContainsFocus)
				return null;

			// The search follows the first child that contains focus; root is returned when none
			// of its children does.
			foreach (Control c in root.Controls)
				if (c.ContainsFocus)
					return GetFocusedControl(c);

			return root;
		}
	}
} // namespace Britetec.Forms
