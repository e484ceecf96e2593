using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;

namespace Britetec.Forms {
	/// <summary>
	/// A control that shows one tile of an image strip, sized to one tile and shaped to that
	/// tile's opaque pixels.
	/// </summary>
	public class ImageControl : Control {
		protected ImageSet images = new ImageSet();
		private int imageIndex = 0;

		public ImageControl() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
		}

		/// <summary>
		/// The name of the image strip in the resources, picked in a designer through ImageEditor.
		/// </summary>
		[Editor(typeof(ImageEditor), typeof(UITypeEditor))]
		public string Images {
			get {
				return images.ResourceName;
			}
			set {
				images.ResourceName = value;
				UpdateShape();
			}
		}

		[DefaultValue(0)]
		public int ImageCount {
			get {
				return images.ImageCount;
			}
			set {
				images.ImageCount = value;
				UpdateShape();
			}
		}

		[DefaultValue(0)]
		public int ImageIndex {
			get {
				return imageIndex;
			}
			set {
				if (imageIndex != value) {
					imageIndex = value;
					UpdateShape();
				}
			}
		}

		private void UpdateShape() {
			Bitmap bitmap = images.RawImageSet as Bitmap;
			if (bitmap == null)
				return;

			// A transparent corner gives the key: Mono reads every clear pixel as 0, .NET keeps
			// the colour stored under it.
			Rectangle tile = images.ImageRectangle(imageIndex);
			Color corner = bitmap.GetPixel(tile.Left, tile.Top);
			Size = images.ImageSize;
			Region = BitmapToRegion.Convert(bitmap, tile, corner.A == 0 ? corner : Color.Transparent);
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e) {
			if (!images.IsEmpty)
				images.Draw(e.Graphics, imageIndex);

			base.OnPaint(e);
		}
	}
} // namespace Britetec.Forms
