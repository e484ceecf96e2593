using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Britetec {
	/// <summary>
	/// Konvertiert eine Bitmap in eine Region
	/// </summary>
	public class BitmapToRegion {
		private BitmapToRegion() {
		}

		/// <summary>
		/// Konvertiert ein Bitmap in eine Region
		/// </summary>
		/// <param name="bitmap">Das Bitmap, oder besser der Alphakanal</param>
		/// <param name="bounds">Die Ausmasse</param>
		/// <param name="transparencyColor">Die transparente Farbe</param>
		/// <returns>Die Region</returns>
		public static Region Convert(Bitmap bitmap, Rectangle bounds, Color transparencyColor) {
			if (bitmap == null)
				throw new ArgumentNullException("Bitmap", "Bitmap cannot be null!");

			int xMin = bounds.Left;
			int xMax = bounds.Right;
			int yMin = bounds.Top;
			int yMax = bounds.Bottom;
			int xIndex, yIndex, xIndexStart, xOffset, yOffset;
			GraphicsPath regionPath = new GraphicsPath();

			for (yIndex = yMin; yIndex < yMax; yIndex++)
				for (xIndex = xMin; xIndex < xMax; xIndex++) {
					if (bitmap.GetPixel(xIndex, yIndex).ToArgb() != transparencyColor.ToArgb()) {
						xIndexStart = xIndex;

						// This extends the run over every opaque pixel. xIndex stops on the first
						// transparent one, which the outer loop then skips.
						while (xIndex < xMax)
							if (bitmap.GetPixel(xIndex, yIndex).ToArgb() != transparencyColor.ToArgb())
								xIndex++;
							else
								break;

						// Rectangles are relative to bounds, so a run starting at the left edge of
						// bounds lands at x = 0 in the region.
						xOffset = xIndexStart - xMin;
						yOffset = yIndex - yMin;
						Rectangle rect = new Rectangle(xOffset, yOffset, xIndex - xIndexStart, 1);

						regionPath.AddRectangle(rect);
					}
				}

			// The region keeps its own copy of the path geometry, so the path can be disposed
			// right after.
			Region region = new Region(regionPath);
			regionPath.Dispose();

			return region;
		}
	}
}
