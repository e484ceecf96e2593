/*
 * A button drawn from a strip of image tiles, in which mouse, enabled and check state pick the
 * tile shown. Mouse handlers set the mouseDown, mouseOver and mouseHover flags. Then UpdateState
 * compares the derived State with the last one, raises ButtonDown or ButtonUp on entering or
 * leaving Pressed, and calls UpdateImage to choose the tile. Standard click handling is switched
 * off, so Click is raised only by a left release over the button or by PerformClick. For checkable
 * buttons, OnClick sets Checked from the value saved at press time.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec.Forms {
	[ToolboxBitmapAttribute(typeof(Button))]
	public class ImageButton : ImageControl, IButtonControl {
		private bool checkable = false;
		private bool buttonChecked = false;
		private bool mouseDown = false;

		private bool checkStateOnMouseDown;

		private bool mouseOver = false;
		private bool mouseHover = false;

		protected enum ButtonState {
			Normal = 0,
			Hover = 1,
			Pressed = 2,
			Disabled = 3
		}

		/// <summary>
		/// Last state UpdateState saw, kept so that it can detect entering and leaving Pressed.
		/// </summary>
		private ButtonState oldState = ImageButton.ButtonState.Normal;
		/// <summary>
		/// Disabled wins over Pressed, and Pressed wins over Hover. mouseOver only becomes true
		/// after a left press on the button, so Pressed means the left button is held with the
		/// pointer over it.
		/// </summary>
		protected ButtonState State {
			get {
				if (!Enabled)
					return ImageButton.ButtonState.Disabled;

				if (mouseOver)
					return ImageButton.ButtonState.Pressed;

				if (mouseHover)
					return ImageButton.ButtonState.Hover;

				return ImageButton.ButtonState.Normal;
			}
		}

		public ImageButton() : base() {
			// With these styles off, the base control raises no Click or DoubleClick; OnMouseUp
			// and PerformClick raise Click themselves.
			SetStyle(ControlStyles.StandardDoubleClick, false);
			SetStyle(ControlStyles.StandardClick, false);
		}

		public ImageButton(Image image, Image icon, int tileCount) : this() {
			// We use the passed image as the entire image set, with a
			// specific image (icon) overlaid.
			if (icon != null) {
				images.RawImageSet = (Image)image.Clone();
				ImageCount = tileCount;

				Graphics g = Graphics.FromImage(images.RawImageSet);

				// Each tile is taken to be as wide and tall as the control: the icon is centred in
				// the first tile, and x advances one control width per tile.
				int x = (Width - icon.Width) / 2;
				int y = (Height - icon.Height) / 2;

				for (int i = 0; i < tileCount; i++) {
					// The Pressed tile (2) and every tile past 4 draw the icon one pixel right and
					// down; for example, tile 6 is pressed while checked.
					int offset = (i == (int)ButtonState.Pressed || i > 4) ? 1 : 0;
					g.DrawImage(icon, x + offset, y + offset);
					x += Width;
				}
				g.Dispose();
			} else {
				// Use the image itself as a set of buttons...
				images.RawImageSet = image;
				ImageCount = tileCount;
			}
		}

		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
		}

		[DefaultValue(false)]
		public bool Checkable {
			get {
				return checkable;
			}
			set {
				checkable = value;
				if (!checkable)
					Checked = false;
			}
		}

		[DefaultValue(false)]
		public bool Checked {
			get {
				return buttonChecked;
			}
			set {
				if (!Checkable) {
					// A button that is not checkable stays unchecked, and no repaint is made.
					buttonChecked = false;
				} else if (buttonChecked != value) {
					buttonChecked = value;
					UpdateImage();
					Invalidate();
				}
			}
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) {
				// Saved so that OnClick can set Checked to the opposite of the value at press
				// time.
				checkStateOnMouseDown = Checked;

				mouseDown = true;
				mouseOver = true;
				UpdateState();
			}

			base.OnMouseDown(e);
		}

		public void Release() {
			mouseDown = false;
			mouseOver = false;
			UpdateState();
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) {
				if (Checkable && checkStateOnMouseDown == Checked)
					Checked = false;

				// Click is raised only if the pointer is still over the button when the left
				// button is released.
				if (mouseDown && mouseOver)
					OnClick(EventArgs.Empty);

				mouseDown = false;
				mouseOver = false;
				UpdateState();
			}

			base.OnMouseUp(e);
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			if (mouseDown) {
				bool wasMouseOver = mouseOver;
				// While held, the hit test uses the Region if one is set, otherwise the client
				// rectangle; leaving or re-entering toggles Pressed and so raises ButtonUp or
				// ButtonDown.
				if (Region == null)
					mouseOver = ClientRectangle.Contains(e.X, e.Y);
				else
					mouseOver = Region.IsVisible(e.X, e.Y);

				if (mouseOver != wasMouseOver)
					UpdateState();
			}

			base.OnMouseMove(e);
		}

		protected override void OnMouseEnter(EventArgs e) {
			mouseHover = true;
			base.OnMouseEnter(e);
			UpdateState();
		}

		protected override void OnMouseLeave(EventArgs e) {
			mouseHover = false;
			base.OnMouseLeave(e);
			UpdateState();
		}

		protected override void OnEnabledChanged(EventArgs e) {
			base.OnEnabledChanged(e);
			UpdateState();
		}

		public event EventHandler ButtonDown;

		public event EventHandler ButtonUp;

		protected virtual void OnButtonDown() {
			if (ButtonDown != null)
				ButtonDown(this, EventArgs.Empty);
		}

		protected virtual void OnButtonUp() {
			if (ButtonUp != null)
				ButtonUp(this, EventArgs.Empty);
		}

		private void UpdateState() {
			// ButtonDown and ButtonUp fire on moving into or out of Pressed, but not while a
			// checkable button is checked.
			if (oldState != ButtonState.Pressed && State == ButtonState.Pressed) {
				if (!Checkable || !Checked)
					OnButtonDown();
			}
			else if (oldState == ButtonState.Pressed && State != ButtonState.Pressed) {
				if (!Checkable || !Checked)
					OnButtonUp();
			}
			oldState = State;
			UpdateImage();
		}

		protected override void OnClick(EventArgs e) {
			if (Checkable)
				Checked = !checkStateOnMouseDown;

			base.OnClick(e);
		}

		protected void UpdateImage() {
			// The tile index is the state (0 to 3) plus 4 when checked; for example, checked and
			// hovered gives tile 5.
			int image = (int)State;

			if (Checked)
				image += 4;

			ImageIndex = image;
		}

		#region IButtonControl implementation

		public DialogResult DialogResult {
			get {
				// Always None, and assignments are ignored; NotifyDefault likewise does nothing.
				return DialogResult.None;
			}
			set {}
		}

		public void PerformClick() {
			// For a checkable button this toggles Checked, as a mouse press and release on it does.
			checkStateOnMouseDown = Checked;
			OnClick(EventArgs.Empty);
		}

		public void NotifyDefault(bool value) {}
		#endregion
	}
} // namespace Britetec.Forms
