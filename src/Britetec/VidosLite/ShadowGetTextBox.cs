/*
 * Asks the user for a line of text in a borderless dialog with a caption, an input box and OK or
 * OK/Cancel image buttons. The three-argument constructor builds the buttons and then sets Text,
 * which puts the given text into the input box and sizes the form and buttons around it. showForm
 * blocks in ShowDialog and returns the static myResultText. The OK button or Enter fills that
 * field with the typed text, while Cancel or Escape leaves it null.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Britetec.Forms;

namespace Britetec.VidosLite
{
	/// <summary>
	/// Summary description for ShadowGetTextBox.
    /// 该类设置 显示输入文本框
	/// </summary>
	public class ShadowGetTextBox : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label Caption;
		private Britetec.Forms.ShadowPanel panel;
		private Britetec.Forms.ShadowBox messageArea;
		private Britetec.Forms.ImageButton[] buttons;

		/// <summary>
		/// Shared by all instances. It holds the typed text after OK or Enter and null after Cancel,
		/// Escape or any other close, and showForm returns it.
		/// </summary>
		static string myResultText;
		private ShadowTextBox textBox1;
		static ToolTip tooltip = new ToolTip();

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// 构造函数
		/// </summary>
		public ShadowGetTextBox()
		{
			// This constructor adds no buttons and attaches no key handler, so layout leaves the
			// form without buttons and Enter and Escape are not hooked.
			InitializeComponent();
			
			messageArea.DarkEdgeColor = Appearance.DarkEdgeColor;
			messageArea.LightEdgeColor = Appearance.LightEdgeColor;
			
			BackColor = Appearance.BackColor;
			this.ForeColor = System.Drawing.Color.White;
            label1.BackColor = Appearance.TextBackColor;
			messageArea.BackColor = Appearance.TextBackColor;

			// Add any constructor code after InitializeComponent call
			StartPosition = FormStartPosition.CenterParent;
			label1.Visible = false;
		}

        ///<summary>
        /// 构造函数
        ///</summary>
		public ShadowGetTextBox(string text, string _caption, MessageBoxButtons _buttons)
		{
			InitializeComponent();
			
			messageArea.DarkEdgeColor = Appearance.DarkEdgeColor;
			messageArea.LightEdgeColor = Appearance.LightEdgeColor;
			
			BackColor = Appearance.BackColor;
			this.ForeColor = System.Drawing.Color.White;
            label1.BackColor = Appearance.TextBackColor;
			messageArea.BackColor = Appearance.TextBackColor;

			// Add any constructor code after InitializeComponent call
			StartPosition = FormStartPosition.CenterParent;
			Caption.Text = _caption;

			// Only OK and OKCancel are handled; any other value throws
			// InvalidEnumArgumentException. Neither button becomes the form's AcceptButton or
			// CancelButton, because Enter and Escape are handled by textBox1_KeyPress instead.
			switch(_buttons)
			{
				///显示OK按钮 
				case MessageBoxButtons.OK:
					buttons = new ImageButton[1]; 
					buttons[0] = new ImageButton();
					buttons[0].Images = "Button_Apply.png";
					buttons[0].Tag = DialogResult.OK;
					buttons[0].Click += new EventHandler(okButton_Click);
					
					tooltip.SetToolTip(buttons[0], tr("OK"));
                    
					break;
                
				///显示OK和Cancel按钮
				case MessageBoxButtons.OKCancel:
					buttons = new ImageButton[2]; 
					buttons[0] = new ImageButton();
					buttons[0].Images = "Button_Apply.png";
					buttons[0].Tag = DialogResult.OK;
					buttons[0].Click += new EventHandler(okButton_Click);

					buttons[1] = new ImageButton();	
					buttons[1].Images = "Button_Cancel.png";
					buttons[1].Tag = DialogResult.Cancel;
					buttons[1].Click += new EventHandler(cancelButton_Click);
					
					tooltip.SetToolTip(buttons[0], tr("OK"));
					tooltip.SetToolTip(buttons[1], tr("Cancel"));
					break;
                    
				default:
					throw new InvalidEnumArgumentException();
			}


			foreach(ImageButton button in buttons)
			{
				panel.Controls.Add(button);
			}

			// Set after the buttons are on the panel so that layout can place them; the given text
			// becomes the editable contents of the input box, not a label.
			Text = text;
            
			this.textBox1.KeyPress += new KeyPressEventHandler(textBox1_KeyPress);
		}

		/// <summary>
        /// 描述: 窗口中 可以输入内容的文本框的事件,当输入完 点击OK按钮时，调用该方法
        /// </summary>
		private void okButton_Click(object sender, EventArgs e)
		{
			// Kept in the static field because showForm reads it only after ShowDialog has
			// returned.
			myResultText = textBox1.Text;
			Close();
		}

		/// GetShadowTextBox类 设置  cancel 按扭
        /// <summary>
        /// 点击Cancel按钮时，取消操作，关闭窗口
        /// </summary>
		private void cancelButton_Click(object sender, EventArgs e)
		{
			myResultText = null;
			Close();
		}
    
        /// <summary>
        /// 计划： 按下 回车键， 退出；
        /// 而 按下 ESC 键， 结果为空.
        /// </summary>
		private void textBox1_KeyPress(object sender, KeyPressEventArgs e)
		{

			// '\r' is Enter. Enter and Escape both close the form, but only Enter keeps the text.
			if(e.KeyChar == '\r')
			{
					
			myResultText = textBox1.Text;
			Close();
			
			}
			if(e.KeyChar == (char)Keys.Escape)
			{
			
				myResultText = null;
				Close();
			}
		}
		
        /// <summary>
        /// 返回窗口中通过键盘输入的内容，并调用父类显示
        /// </summary>
		public string showForm()
		{
			// Cleared first so that a close by any path other than OK or Enter returns null rather
			// than text left over from an earlier dialog.
			myResultText = null;
			ShowDialog();
			return myResultText;
		}

		private static string tr(string text)
		{
			return Translator.Translate("MessageBox", text);
		}

		/// <summary>
		/// The input box and the hidden label take the measured text size, with the width raised to
		/// at least 200. messageArea adds 16 px each way, and the form adds 24 to the width and 64
		/// to the height. Text measuring 150 x 13 gives a 200 x 13 box, a 216 x 29 messageArea and
		/// a 240 x 93 form, with two buttons at x 120 and 160, 36 px above the bottom.
		/// </summary>
		void layout()
		{
			Graphics g = CreateGraphics();
			SizeF size = g.MeasureString(Text, Font);
			g.Dispose();

			//minimum textbox size;
			if(size.Width<200)
				size.Width = 200;

			label1.Size = new Size((int)size.Width,(int)size.Height);
			textBox1.Size = new Size((int)size.Width,(int)size.Height);

			messageArea.Size = new Size(label1.Width + 16, label1.Height + 16);

			Size = new Size(messageArea.Width + 8 + 16, messageArea.Height + 8 + 56);

			if(buttons == null)
				return;

			int left = Width - buttons.Length * 40 - 40;
			foreach(ImageButton button in buttons)
			{
				button.Location = new Point(left, Height - 36);
				left += 40;
			}
		}

        /// <summary>
        /// 提供了通过键盘输入的文字的读取和设置的属性接口
        /// </summary>
		public string Text
		{
			get
			{
				return textBox1.Text;
			}
			set
			{
				textBox1.Text=value;
				layout();
			}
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
			this.textBox1 = new ShadowTextBox();
			this.panel.SuspendLayout();
			this.messageArea.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel
			// 
			this.panel.Border = 1;
			this.panel.Controls.Add(this.Caption);
			this.panel.Controls.Add(this.textBox1);
			this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel.Location = new System.Drawing.Point(0, 0);
			this.panel.Name = "panel";
			this.panel.Size = new System.Drawing.Size(243, 225);
			this.panel.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(13, 28);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(217, 20);
			this.label1.TabIndex = 0;
			this.label1.Text = "label1";
			this.label1.Visible = false;
			// 
			// Caption
			// 
			this.Caption.Location = new System.Drawing.Point(7, 3);
			this.Caption.Name = "Caption";
			this.Caption.Size = new System.Drawing.Size(173, 14);
			this.Caption.TabIndex = 0;
			// 
			// messageArea
			// 
			this.messageArea.Border = 1;
			this.messageArea.DarkEdgeColor = System.Drawing.Color.Empty;
			this.messageArea.LightEdgeColor = System.Drawing.Color.Empty;
			this.messageArea.Location = new System.Drawing.Point(7, 21);
			this.messageArea.Name = "messageArea";
			this.messageArea.Size = new System.Drawing.Size(230, 194);
			this.messageArea.TabIndex = 1;
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(13, 28);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(216, 20);
			this.textBox1.TabIndex = 0;
			this.textBox1.Text = "textBox1";
			// 
			// TextInputBox
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(243, 225);
			this.Controls.Add(this.panel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "TextInputBox";
			this.Text = "MessageBox";
			this.panel.ResumeLayout(false);
			this.messageArea.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	
	}
}
