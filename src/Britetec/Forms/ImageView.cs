/*
 * Shows a dialog that lists each image name from Appearance, drawing each row with its image
 * beside the name. The caller shows it modally and then reads SelectedImage. The Closing handler
 * keeps the dialog open if OK is chosen with nothing selected, and clears the selection on Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec.Forms {
	// View all known images in the project
	public class ImageView : Form {
		private ListBox imageList;
		private Button buttonOK;
		private Button buttonCancel;
		private System.ComponentModel.Container components = null;

		public ImageView() {
			InitializeComponent();

			// Each item's ToString is later used as the image name.
			imageList.Items.AddRange(Appearance.GetImageList());
		}

		protected override void Dispose(bool disposing) {
			 if(disposing && components != null)
			 	components.Dispose();

			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.imageList = new ListBox();
			this.buttonOK = new Button();
			this.buttonCancel = new Button();
			this.SuspendLayout();

			this.imageList.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
			this.imageList.DrawMode = DrawMode.OwnerDrawVariable;
			this.imageList.HorizontalScrollbar = true;
			this.imageList.Location = new System.Drawing.Point(8, 8);
			this.imageList.Name = "imageList";
			this.imageList.Size = new System.Drawing.Size(392, 342);
			this.imageList.TabIndex = 0;
			this.imageList.DoubleClick += new EventHandler(imageList_DoubleClick);
			this.imageList.MeasureItem += new MeasureItemEventHandler(imageList_MeasureItem);
			this.imageList.DrawItem += new DrawItemEventHandler(imageList_DrawItem);

			this.buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.buttonOK.DialogResult = DialogResult.OK;
			this.buttonOK.FlatStyle = FlatStyle.System;
			this.buttonOK.Location = new System.Drawing.Point(232, 360);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 1;
			this.buttonOK.Text = "OK";

			this.buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.buttonCancel.DialogResult = DialogResult.Cancel;
			this.buttonCancel.FlatStyle = FlatStyle.System;
			this.buttonCancel.Location = new System.Drawing.Point(320, 360);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 2;
			this.buttonCancel.Text = "Cancel";

			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(408, 390);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.imageList);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ImageView";
			this.SizeGripStyle = SizeGripStyle.Show;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "ImageView";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ImageView_Closing);
			this.ResumeLayout(false);
		}

		private void ImageView_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			// Keeps the dialog open when OK is chosen with nothing selected.
			if (DialogResult == DialogResult.OK && imageList.SelectedIndex == -1)
				e.Cancel = true;

			// Clearing the selection makes SelectedImage return null after Cancel, even if a row
			// was highlighted.
			if (DialogResult == DialogResult.Cancel)
				imageList.SelectedIndex = -1;
		}

		private void imageList_DoubleClick(object sender, System.EventArgs e) {
			// This closes a modal dialog; with no selection the Closing handler keeps it open.
			DialogResult = DialogResult.OK;
		}

		private void imageList_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e) {
			string name = imageList.Items[e.Index].ToString();
			Image img = Appearance.GetImage(name);

			e.DrawBackground();

			// Image and text sit one pixel inside the item bounds, with the text right of the
			// image.
			int dx = e.Bounds.X + 1, dy = e.Bounds.Y + 1;
			if (img != null) {
				e.Graphics.DrawImage(img, dx, dy, img.Width, img.Height);
				dx += img.Width + 1;
			}

			Brush textBrush = new SolidBrush(e.ForeColor);
			e.Graphics.DrawString(name, e.Font, textBrush, dx, dy);
			textBrush.Dispose();
		}

		/// <summary>
		/// OwnerDrawVariable makes the list ask for each row's height here, so rows grow to fit
		/// images of any height.
		/// </summary>
		private void imageList_MeasureItem(object sender, System.Windows.Forms.MeasureItemEventArgs e) {
			string name = imageList.Items[e.Index].ToString();
			Image img = Appearance.GetImage(name);

			// The extra 2 pixels match the one-pixel inset above and below the image.
			e.ItemHeight = img.Height + 2;
		}

		public string SelectedImage {
			get {
				// Null when nothing is selected, including after Cancel.
				return (string)imageList.SelectedItem;
			}
		}
	}
} // namespace Britetec.Forms
