/*
 * Event argument types that carry a popup form. One reports a closed popup; the other adds the
 * cursor location and a Cancel flag that starts false and can be set by handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Britetec.Forms {
 public class PopupClosedEventArgs:EventArgs {
  private Form popup=null;
  public Form Popup { get { return popup; } }
  public PopupClosedEventArgs(Form popup) {
   this.popup = popup;
  }
 }
 public class PopupCancelEventArgs:EventArgs {
  private Point location;
  private bool cancel = false;
  private Form popup=null;
  public PopupCancelEventArgs(Form popup, Point location) {
   this.popup = popup;
   this.location = location;
   cancel = false;
  }
  public Form Popup { get { return popup; } }
  public Point CursorLocation { get { return location; } }
  public bool Cancel { 
   get { return cancel; }
   set { cancel = value; }
  }
 }
}
