/*
 * Shows a borderless dialog with a caption, a message and one or two image buttons, opened through
 * the static Show methods in place of the standard message box. Show builds the form and adds
 * buttons whose Tag holds a DialogResult. It then sets Text, which measures the message, sizes the
 * form and places the buttons. ShowDialog blocks until a button's click handler stores its Tag in
 * the shared static result and closes the form. ProgressPanel reuses the same layout, with extra
 * height for a progress bar and a single Cancel button.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Britetec;
using Britetec.Forms;

namespace Britetec.VidosLite
{
	/// <summary>
	/// This code produces the MessageBox. 
	/// This box will be used in the application to alert users or gather input.  
	///如何使用：
    /// 程序中原始代码：MessageBox.Show("文字提示","标题提示",MessageBoxButtons.OKCancel);
    /// 修改为：Britetec.VidosLite.MessageBox.Show("文字提示","标题提示",MessageBoxButtons.OKCancel); 
    /// 系统将自动调用该类进行工作。
    /// MessageBoxButtons.OKCancel 按钮类型请参考系统相关定义。
	/// </summary>
	public class MessageBox : System.Windows.Forms.Form
    {
		private System.Windows.Forms.Label label1;
		protected System.Windows.Forms.Label Caption;
		protected Britetec.Forms.ShadowPanel panel;
		private Britetec.Forms.ShadowBox messageArea;
		protected Britetec.Forms.ImageButton[] buttons;

		/// <summary>
		/// Shared by all instances; the clicked button's Tag is stored here, and Show returns it
		/// once ShowDialog ends.
		/// </summary>
		static DialogResult result;
		protected static ToolTip tooltip = new ToolTip();

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Extra form height added by layout; a subclass must set it before assigning Text for it
		/// to be counted.
		/// </summary>
		protected int progressHeight = 0;

		public MessageBox()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			Caption.Font = new Font(this.Font.FontFamily, 10);

			BackColor = Appearance.BackColor;
			this.ForeColor = System.Drawing.Color.White;
			// Add any constructor code after InitializeComponent call
			StartPosition = FormStartPosition.CenterParent;
		}

		protected static string tr(string text)
		{
			return Translator.Translate("MessageBox", text);
		}

		/// <summary>
		/// The label gets 110% of the measured message size, with the width first raised to at
		/// least 200, and the form wraps it with fixed margins plus progressHeight. A 300 x 20
		/// message gives a 330 x 22 label and a 402 x 142 form. Buttons are right-aligned 40 px
		/// apart, 52 px above the bottom, so two buttons on a 402-wide form sit at x 282 and 322.
		/// </summary>
		void layout()
		{
			Graphics g = CreateGraphics();
			g.PageUnit = GraphicsUnit.Pixel;
			SizeF size = g.MeasureString(Text, Font);
			g.Dispose();

			//minimum textbox size;
			if(size.Width < 200)
				size.Width = 200;
		

			label1.Size = new Size((int)(size.Width * 1.1f) , (int)(size.Height * 1.1f));

			Size = new Size(label1.Width  + 8 + 16 + 48, label1.Height + 8 + 56 + 32 + 16 + 8 + progressHeight);

			if(buttons == null)
				return;

			int left = Width - buttons.Length * 40 - 40;
			foreach(ImageButton button in buttons)
			{
				button.Location = new Point(left, Height - 52);
				left += 40;
			}
		}

		/// <summary>
		/// Hides Form.Text and sends the value to the message label; every set re-runs layout, so
		/// Text is assigned only after the buttons exist, or they are left unplaced.
		/// </summary>
		public string Text
		{
			get
			{
				return label1.Text;
			}
			set
			{
				label1.Text = value;
				layout();
			}
		}

		public static DialogResult Show(string text, string _caption)
		{
				MessageBox form = new MessageBox();

				form.buttons = new ImageButton[1]; 
				form.buttons[0] = new ImageButton();
				form.buttons[0].Images = "Button_Apply.png";
				form.buttons[0].Tag = DialogResult.OK;
				form.panel.Controls.Add(form.buttons[0]);
				form.buttons[0].Click += new EventHandler(form.MessageBox_Close);

				form.AcceptButton = form.buttons[0];
				tooltip.SetToolTip(form.buttons[0], tr("OK"));

				form.Text = text;
				form.Caption.Text = _caption;

				form.ShowDialog();
				return result;
		}

		/// <summary>
		/// Only OK and OKCancel are handled; any other value throws InvalidEnumArgumentException
		/// before the form is shown.
		/// </summary>
		public static DialogResult Show(string text, string _caption, MessageBoxButtons buttons)
		{
			MessageBox form = new MessageBox();

			form.Caption.Text = _caption;

			switch(buttons)
			{
				case MessageBoxButtons.OK:
					form.buttons = new ImageButton[1]; 
					form.buttons[0] = new ImageButton();
					form.buttons[0].Images = "Button_Apply.png";
					form.buttons[0].Tag = DialogResult.OK;
					
					tooltip.SetToolTip(form.buttons[0], tr("OK"));
					break;

				case MessageBoxButtons.OKCancel:
					form.buttons = new ImageButton[2]; 
					form.buttons[0] = new ImageButton();
					form.buttons[0].Images = "Button_Apply.png";
					form.buttons[0].Tag = DialogResult.OK;

					form.buttons[1] = new ImageButton();
					form.buttons[1].Images = "Button_Cancel.png";
					form.buttons[1].Tag = DialogResult.Cancel;
					
					tooltip.SetToolTip(form.buttons[0], tr("OK"));
					tooltip.SetToolTip(form.buttons[1], tr("Cancel"));
					break;

				default:
					throw new InvalidEnumArgumentException();
			}
			foreach(ImageButton button in form.buttons)
			{
				button.Click += new EventHandler(form.MessageBox_Close);
				form.panel.Controls.Add(button);
			}

			form.AcceptButton = form.buttons[0];
			if(form.buttons.Length > 1)
				form.CancelButton = form.buttons[1];
			
			form.Text = text;

			form.ShowDialog();
			return result;
		}

		/// <summary>
		/// Click event handler for the button
		/// </summary>
		protected void MessageBox_Close(object sender, EventArgs e)
		{
			// Each button's Tag was set to its DialogResult when it was built, so this cast
			// recovers the answer.
			result = (DialogResult)((Control)sender).Tag;
			// Closing the form ends its ShowDialog; Mono enables the other windows again only on a
			// close, not when a shown dialog is just disposed.
			Close();
			Dispose(true);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.panel = new Britetec.Forms.ShadowPanel();
			this.label1 = new System.Windows.Forms.Label();
			this.Caption = new System.Windows.Forms.Label();
			this.messageArea = new Britetec.Forms.ShadowBox();
			this.messageArea.SuspendLayout();
			this.panel.SuspendLayout();
			this.SuspendLayout();
			// 
			// Caption
			// 
			this.Caption.Location = new System.Drawing.Point(24, 20);
			this.Caption.Name = "Caption";
			this.Caption.Size = new System.Drawing.Size(208, 24);
			this.Caption.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(32, 56);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(260, 208);
			this.label1.TabIndex = 0;
			this.label1.Text = "label1";
			// 
			// messageArea
			// 
			this.messageArea.Location = new System.Drawing.Point(8, 24);
			this.messageArea.Name = "messageArea";
			this.messageArea.Size = new System.Drawing.Size(276, 224);
			// 
			// panel
			// 
			this.panel.Border = 0;
			this.panel.Controls.Add(this.label1);
			this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel.Location = new System.Drawing.Point(0, 0);
			this.panel.Name = "panel";
			this.panel.Size = new System.Drawing.Size(292, 260);
			this.panel.TabIndex = 0;
			this.panel.Controls.Add(this.label1);
			this.panel.Controls.Add(this.Caption);
			// 
			// MessageBox
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
			this.ClientSize = new System.Drawing.Size(292, 260);
			this.Controls.Add(this.panel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "MessageBox";
			this.Text = "MessageBox";
			this.messageArea.ResumeLayout(false);
			this.panel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}

	/// <summary>
	/// MessageBox with progress bar
	/// </summary>
	public class ProgressPanel:MessageBox
	{
		Forms.Progressbar progressBar;
		/// <summary>
		/// Passed straight to the bar, whose range the constructor sets to 0 through 100.
		/// </summary>
		public int Progress
		{
			get{return progressBar.Value;}
			set{progressBar.Value = value;}
		}
		public ProgressPanel(string text, string caption, MessageBoxButtons _buttons)
		{
			Caption.Text = caption;
			// Set before Text so that layout reserves the 32 px for the bar.
			progressHeight = 32;

			this.buttons = new ImageButton[1]; 
			this.buttons[0] = new ImageButton();
			this.buttons[0].Images = "Button_Cancel.png";
			this.buttons[0].Tag = DialogResult.Cancel;
			CancelButton = this.buttons[0];
			tooltip.SetToolTip(this.buttons[0], tr("Cancel"));
			this.buttons[0].Click += new EventHandler(MessageBox_Close);
			
			panel.Controls.Add(this.buttons[0]);


			Text = text;

			// Text has already run layout here, so Width and Height are final: the bar keeps 25 px
			// from each side, and its top is 84 px above the bottom edge, above the button row at
			// 52.
			progressBar = new Forms.Progressbar();
			progressBar.Maximum = 100;
			progressBar.Minimum = 0;
			progressBar.Resolution = 1;
			progressBar.Height = 17;
			progressBar.Width = Width - 50;
			progressBar.Left = 25;
			progressBar.Top = Height - 52 - progressHeight;
			panel.Controls.Add(progressBar);
		}
	}
}
