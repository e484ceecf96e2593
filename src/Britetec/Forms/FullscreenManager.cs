/*
 * Switches a form into and out of a borderless, maximized window. On entry it saves the border
 * style, and on exit it restores it. Setting the same value again does nothing.
 */
using System.Windows.Forms;

namespace Britetec.Forms {
	// Handler for Fullscreen mode
	public class FullscreenManager {
		private Form controlled = null;

		private bool fullscreen = false;
		private FormBorderStyle formBorderStyle;

		public FullscreenManager(Form f) {
			controlled = f;
		}

		public bool Fullscreen {
			get {
				return fullscreen;
			}
			set {
				if (fullscreen == value)
					return;
				fullscreen = value;

				if (fullscreen) {
					formBorderStyle = controlled.FormBorderStyle;
					controlled.FormBorderStyle = FormBorderStyle.None;
					controlled.WindowState = FormWindowState.Maximized;
				} else {
					controlled.FormBorderStyle = formBorderStyle;
					// Leaving fullscreen always restores the Normal window state, not whatever
					// state the form had before entering.
					controlled.WindowState = FormWindowState.Normal;
				}
			}
		}
	} // class FullscreenManager
} // namespace Britetec.Forms
