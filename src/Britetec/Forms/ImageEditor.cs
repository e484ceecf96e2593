/*
 * A modal property editor: it opens an ImageView dialog and returns the dialog's SelectedImage
 * when the user clicks OK, otherwise the value it was given.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Britetec.Forms {
	public class ImageEditor : UITypeEditor {
		// have the editor really edit something
		public override object EditValue(ITypeDescriptorContext context,
			IServiceProvider provider,
			object value)
		{
			object newValue = value;

			ImageView view = new ImageView();
			if (view.ShowDialog() == DialogResult.OK)
				newValue = view.SelectedImage;
			// The dialog is disposed whichever way it closed, after its selection has been read.
			view.Dispose();

			return newValue;
		}

		// tell how fancy we are
		public override UITypeEditorEditStyle
		GetEditStyle(ITypeDescriptorContext context)
		{
			// Modal makes a property grid show a button that opens the dialog.
			return UITypeEditorEditStyle.Modal;
		}
	}
} // namespace Britetec.Forms
