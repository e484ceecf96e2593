/*
 * Holds a horizontal strip of equal-width image tiles and draws a single tile chosen by index.
 * Setting ResourceName loads the strip through Appearance.GetImage.
 */
using System.ComponentModel;
using System.Drawing;

namespace Britetec.Forms {
	public class ImageSet {
		private Image imageSet;
		private string resourceName;

		[DefaultValue(0)]
		public int ImageCount = 0;

		public ImageSet() {}

		public string ResourceName {
			get {
				return resourceName;
			}
			set {
				resourceName = value;

				imageSet = Appearance.GetImage(resourceName);

				// When the count is unset, it is inferred from square tiles: a 160x32 strip gives
				// 5.
				if (ImageCount == 0 && imageSet != null && imageSet.Width > imageSet.Height)
					ImageCount = imageSet.Width / imageSet.Height;
			}
		}

		public Image RawImageSet {
			get {
				return imageSet;
			}
			set {
				imageSet = value;
			}
		}

		public bool IsEmpty {
			get {
				return (imageSet == null);
			}
		}

		public System.Drawing.Size ImageSize {
			get {
				if (imageSet != null) {
					// A count of zero is treated as one tile, so the whole image counts as one
					// tile.
					int count = ImageCount == 0 ? 1 : ImageCount;

					System.Drawing.Size result = imageSet.Size;
					result.Width /= count;

					return result;
				} else
					return new Size(0, 0);
			}
		}

		public Rectangle	ImageRectangle(int index) {
			int dx = ImageSize.Width;

			// Tile index is a column: with 32-pixel tiles, index 3 starts at x 96.
			return new Rectangle(new Point(dx * index, 0), ImageSize);
		}

		// Draw the speficied image into the specified graphics object
		public void Draw(Graphics g, int index) {
			Draw(g, new Point(0), index);
		}

		// Draw the speficied image into the specified graphics object
		public void Draw(Graphics g, Point location, int index) {
			Rectangle src = ImageRectangle(index);
			Rectangle dst = new Rectangle(location, src.Size);

			// The tile is copied at its pixel size, with no scaling.
			g.DrawImage(imageSet, dst, src, GraphicsUnit.Pixel);
		}
	}
} // namespace Britetec.Forms
