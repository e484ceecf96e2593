/*
 * Hosts a caller's control in a borderless form, placed at a point given in the owner's
 * coordinates. While that form is open, the helper also watches every mouse-button press in the
 * application. ShowPopup closes any earlier popup, registers the helper as a message filter and
 * shows the form owned by the owner's form. PreFilterMessage closes the form on a press outside
 * it, and ClosePopup removes the filter before closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec.Forms {
	public delegate void PopupClosedEventHandler(object sender, PopupClosedEventArgs e);
	public delegate void PopupCancelEventHandler(object sender, PopupCancelEventArgs e);

	/// <summary>
	/// Shows a control in a borderless popup window below its owner. A mouse press outside the
	/// popup closes it unless a PopupCancel handler vetoes; closing disposes the popup control.
	/// </summary>
	public class PopupWindowHelper : IMessageFilter {
		/// <summary>
		/// Client-area and non-client-area presses of the left, right and middle buttons; only
		/// these messages start the outside-press check.
		/// </summary>
		private const int WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204, WM_MBUTTONDOWN = 0x207;
		private const int WM_NCLBUTTONDOWN = 0xA1, WM_NCRBUTTONDOWN = 0xA4, WM_NCMBUTTONDOWN = 0xA7;

		/// <summary>
		/// Null whenever no popup is open, which is also exactly when this helper is not registered
		/// as a message filter.
		/// </summary>
		private Form popup = null;

		public event PopupClosedEventHandler PopupClosed;
		public event PopupCancelEventHandler PopupCancel;

		public void ShowPopup(Control control, Control owner, Point location) {
			ClosePopup();

			popup = new Form();
			popup.FormBorderStyle = FormBorderStyle.None;
			popup.ShowInTaskbar = false;
			popup.StartPosition = FormStartPosition.Manual;
			popup.ClientSize = control.Size;
			// The form is top-level, so the owner-relative point is turned into screen
			// coordinates.
			popup.Location = owner.PointToScreen(location);
			control.Dock = DockStyle.Fill;
			popup.Controls.Add(control);

			Application.AddMessageFilter(this);
			popup.Show(owner.FindForm());
		}

		public void ClosePopup() {
			if (popup == null)
				return;

			// Clearing the field before closing makes a ClosePopup called again from a close or
			// PopupClosed handler return at once.
			Form closed = popup;
			popup = null;
			Application.RemoveMessageFilter(this);
			closed.Close();
			closed.Dispose();

			// Handlers receive the form after it has been disposed.
			if (PopupClosed != null)
				PopupClosed(this, new PopupClosedEventArgs(closed));
		}

		public bool PreFilterMessage(ref Message m) {
			switch (m.Msg) {
				case WM_LBUTTONDOWN:
				case WM_RBUTTONDOWN:
				case WM_MBUTTONDOWN:
				case WM_NCLBUTTONDOWN:
				case WM_NCRBUTTONDOWN:
				case WM_NCMBUTTONDOWN:
					// MousePosition and a top-level form's Bounds are both in screen coordinates,
					// so a press on the owner itself also counts as outside.
					if (popup != null && !popup.Bounds.Contains(Control.MousePosition)) {
						PopupCancelEventArgs e = new PopupCancelEventArgs(popup, Control.MousePosition);
						if (PopupCancel != null)
							PopupCancel(this, e);
						if (!e.Cancel)
							ClosePopup();
					}
					break;
			}
			// Returning false never swallows the press, so the click that closes the popup still
			// reaches whatever was clicked.
			return false;
		}
	}
} // namespace Britetec.Forms
