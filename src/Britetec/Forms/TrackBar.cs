/*
 * Implements a slider drawn from images: a fixed background plus a knob taken from an image set.
 * Status 0 to 3 selects the normal, hover, pressed or disabled knob image. Dragging with the left
 * button maps the pointer's X across Minimum..Maximum to a Value, clamped to the speed limits
 * m_minVal..m_maxVal. The same drag moves the knob between a top and a lower position. On release,
 * the knob either locks low (SpeedFixed) or, with AutoReturn, goes back to the top and to zero.
 * Each real change of Value raises ValueChanged and repaints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Britetec.Forms {
	public class TrackBar : System.Windows.Forms.Control {
		private Image[] backImage;
		private ImageSet speedbutton;
		/// <summary>
		/// m_ImagePosY is the knob's vertical offset inside ActiveRectangle, with 0 at the top.
		/// m_imageHeight sets the lower position as Height minus that value.
		/// </summary>
		private int m_ImagePosY = 0, m_imageHeight = 14;
		private bool m_speedFixed = false, m_autoReturn = false;
		private int m_minimum = 0, m_maximum = 100, 
					m_value, m_minVal = -4, m_maxVal = 4;
		private bool mouseDown = false;
		private int mouseDownPosY = 0;
		private bool mouseOver = false;
        
		public TrackBar() {
			// Define backLight
			backImage = new Image[5];
			backImage[0] = Appearance.GetImage("speed_1.png");
			backImage[1] = Appearance.GetImage("speed_2.png");
			backImage[2] = Appearance.GetImage("speed_3.png");
			backImage[3] = Appearance.GetImage("speed_4.png");
			backImage[4] = Appearance.GetImage("speed_5.png");
			// Define Button
			speedbutton = new ImageSet();
			speedbutton.ResourceName = "speedbutton.png";
			speedbutton.ImageCount = 5;

			SetStyle(System.Windows.Forms.ControlStyles.SupportsTransparentBackColor, true);
			BackColor = System.Drawing.Color.Transparent;
		}

		public bool SpeedFixed {
			get {
				return m_speedFixed;
			}
			set {
				m_speedFixed = value;
				// Clearing the lock moves the knob to the top and zeroes Value. That raises
				// ValueChanged only if Value was not already 0.
				if(m_speedFixed == false) {
					m_ImagePosY = 0;
					this.Value = 0;
				}
				Invalidate();
			}
		}

		public int Value {
			get {
				return m_value;
			}
			set {
				if(m_value == value) {
					return;
				}
				m_value = value;
				OnValueChanged();
				Invalidate();
			}
		}

		public bool AutoReturn {
			get {
				return m_autoReturn;
			}
			set {
				m_autoReturn = value;
				// Setting AutoReturn, to either value, resets Value to 0.
				this.Value = 0;
				Invalidate();
			}
		}

		public int Minimum {
			get {
				return m_minimum;
			}
			set {
				m_minimum = value;
				Invalidate();
			}
		}

		public int Maximum {
			get {
				return m_maximum;
			}
			set {
				m_maximum = value;
				Invalidate();
			}
		}

		public int MinimumSpeed {
			set {
				// Example: 8 gives log2 8 = 3, -16 gives -4 and 1 gives 0. For 3, log2 ≈ 1.585,
				// which Convert.ToInt32 rounds to 2.
				m_minVal = value != 0
					? Convert.ToInt32(Math.Sign(value) * Math.Log(Math.Abs(value), 2))
					: 0;
			}
		}

		public int MaximumSpeed {
			set {
				m_maxVal = value != 0
					? Convert.ToInt32(Math.Sign(value) * Math.Log(Math.Abs(value), 2))
					: 0;
			}
		}

		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
		}

		private float RelativeValue() {
			int range = Maximum - Minimum;
			// An empty range returns 0 and avoids a division by zero. Example: Minimum 0, Maximum
			// 100, Value 25 gives 0.25.
			if(range == 0) {
				return 0;
			}
			return (float)(Value - Minimum) / range;
		}

		private Rectangle ActiveRectangle {
			get {
				Size border = new Size(2, 2);
				return new Rectangle(
					ClientRectangle.X + border.Width,
					ClientRectangle.Y + border.Height,
					ClientRectangle.Width - 2 * border.Width,
					ClientRectangle.Height - 2 * border.Height);
			}
		}

		private int PosToValue(Point p) {
			Rectangle rect = ActiveRectangle;
			// Adding 0.5 before Floor rounds to the nearest value. Example: a 100-wide control has
			// a Left of 2 and a Width of 96, so X=50 gives 0 + 100*48/96 + 0.5 = 50.5, which
			// becomes 50.
			return (int) Math.Floor(Minimum + (float)(Maximum - Minimum) * (p.X - rect.Left) / rect.Width + 0.5F);
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe) {
			Rectangle r = ActiveRectangle;
			Graphics g = pe.Graphics;
			Image backLight = backImage[0];
			g.DrawImage(backLight, 0, 0, backLight.Width, backLight.Height);

			int w = speedbutton.ImageSize.Width;

			// The knob is centred on this X, since its own half-width is subtracted below.
			int relativePosX = r.X + (int)(this.RelativeValue()*r.Width);
			int status = 0;
			if(Enabled == false) {
				status = 3;
			} else if(mouseDown) {
				status = 2;
			} else if(mouseOver) {
				status = 1;
			}
			speedbutton.Draw(g, new Point(relativePosX - w / 2, r.Y + m_ImagePosY), status);

			base.OnPaint(pe);
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			mouseDown = true;
			// When the knob is at the top, vertical drag is measured from the press point. When it
			// is already lowered, the absolute Y is used, so it stays low unless the pointer rises
			// past halfway.
			mouseDownPosY = m_ImagePosY == 0 ? e.Y : 0;
			CalculateValues(e);
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			mouseDown = false;
			Invalidate();
			// Releasing below the halfway line locks the knob in its lower, fixed-speed position;
			// otherwise the speed is no longer fixed, and AutoReturn snaps the value back to 0.
			if(m_ImagePosY > (this.Height - m_imageHeight) / 2) {
				// Example: with Height 30 and a knob height of 14, halfway is 8. A position above
				// 8 snaps to 16.
				m_ImagePosY = this.Height - m_imageHeight;
				m_speedFixed = true;

			} else {
				m_speedFixed = false;
				if(m_autoReturn == true) {
					m_ImagePosY = 0;
					this.Value = 0;
				}
			}
			base.OnMouseUp(e);
		}
		protected override void OnMouseMove(MouseEventArgs e) {
			if((e.Button & System.Windows.Forms.MouseButtons.Left) != 0) {
				CalculateValues(e);
			}
			base.OnMouseMove(e);
		}

		private void CalculateValues(MouseEventArgs e) {
			int newValue = PosToValue(new Point(e.X, e.Y));
			// Example: with the default limits -4..4 and a 0..100 range, any X mapping above 4
			// sets Value to 4.
			if(newValue < m_minVal) {
				this.Value = m_minVal;

			} else if(newValue > m_maxVal) {
				this.Value = m_maxVal;

			} else {
				this.Value = newValue;
			}

			int dPos = (e.Y - mouseDownPosY);
			// Example with Height 30: an offset of 5 keeps the knob at 0, 12 moves it to 12 and 20
			// clamps it to 16.
			if(dPos < (this.Height - m_imageHeight) / 2) {
				m_ImagePosY = 0;
			} else if(dPos > this.Height - m_imageHeight) {
				m_ImagePosY = this.Height - m_imageHeight;
			} else {
				m_ImagePosY = dPos;
			}
			Invalidate();
		}

		protected override void OnMouseEnter(System.EventArgs e) {
			base.OnMouseEnter(e);
			mouseOver = true;
			Invalidate();
		}
		protected override void OnMouseLeave(System.EventArgs e) {
			base.OnMouseLeave(e);
			mouseOver = false;
			Invalidate();
		}

		public event EventHandler ValueChanged;
		protected virtual void OnValueChanged() {
			if(ValueChanged != null) {
				ValueChanged(this, EventArgs.Empty);
			}
		}
	}
}
