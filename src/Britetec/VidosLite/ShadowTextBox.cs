using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Britetec;
using Britetec.Forms;

namespace Britetec.VidosLite
{
	/// <summary>
	/// A borderless TextBox inside a ShadowBox frame. It shows the "Over" colors while hovered and
	/// returns to the "Normal" colors one second after the pointer or focus leaves.
	/// </summary>
	public class ShadowTextBox : ShadowBox
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public System.Windows.Forms.TextBox textBox;

		private System.Windows.Forms.Timer timer = null;

		public Color BackColorOver;
		public Color ForeColorOver;
		public Color BackColorNormal;
		public Color ForeColorNormal;

		public ShadowTextBox()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			Controls.Add( textBox = new TextBox() );

			textBox.Top = 3;
			textBox.Left = 5;
			textBox.BorderStyle = BorderStyle.None;
			textBox.BackColor = BackColorNormal = Appearance.TextBackColor;
			textBox.ForeColor = ForeColorNormal = Color.White;

			BackColorOver = Appearance.TextEditBackColor;
			ForeColorOver = Color.Black;

			LightEdgeColor = Appearance.LightEdgeColor;
			DarkEdgeColor = Appearance.DarkEdgeColor;
			BackColor = Appearance.TextBackColor;

			SetStyle( ControlStyles.DoubleBuffer, true );

			textBox.MouseEnter					+= new System.EventHandler( textBox_MouseEnter );
			textBox.MouseLeave					+= new System.EventHandler( textBox_MouseLeave );
			textBox.KeyPress					+= new KeyPressEventHandler( textBox_KeyPress );

			textBox.GotFocus					+= new System.EventHandler( textBox_GotFocus );
			textBox.LostFocus					+= new System.EventHandler( textBox_LostFocus );
		}

		/// <summary>
		/// Reads and writes the inner box, not this control's own Text.
		/// </summary>
		public string Text
		{
			get { return textBox.Text; }
			set { textBox.Text = value; }
		}

		private void textBox_MouseEnter( object sender, System.EventArgs e )
		{
			// Raises this control's MouseEnter, because the inner box covers most of its area.
			OnMouseEnter (e);		

			// The colors go on both the inner box and the frame, so the padding around the box
			// matches it.
			textBox.BackColor = BackColor = BackColorOver;
			textBox.ForeColor = ForeColor = ForeColorOver;
			Invalidate();
		}

		private void textBox_MouseLeave( object sender, System.EventArgs e )
		{	
			// A focused box stays lit; LostFocus starts the fade instead.
			if ( textBox.ContainsFocus ) return;

			// Disposing any pending timer keeps only one fade scheduled.
			if ( timer != null )
			{
				timer.Dispose();
			}
			
			// Ticks on this control's thread after 1000 ms; LightOff stops it, so it fires once.
			timer = new System.Windows.Forms.Timer();
			timer.Interval = 1000;
			timer.Tick += new System.EventHandler(LightOff);
			timer.Start();

			OnMouseLeave (e);		
		}

		private void textBox_GotFocus( object sender, System.EventArgs e )
		{
			if ( timer != null )
			{
				timer.Dispose();
			}

			// LightOff returns when this is null, so focusing the box keeps it lit.
			timer = null;
		}


		private void textBox_LostFocus( object sender, System.EventArgs e )
		{	
			if ( timer != null )
			{
				timer.Dispose();
			}
			
			timer = new System.Windows.Forms.Timer();
			timer.Interval = 1000;
			timer.Tick += new System.EventHandler(LightOff);
			timer.Start();
		}

		protected override void OnGotFocus(System.EventArgs e)
		{
			// Under Mono the frame itself can get the focus when its form is activated; the keys
			// belong to the inner box.
			base.OnGotFocus(e);
			textBox.Focus();
		}

		protected override void OnResize(System.EventArgs e)
		{
			// Leaves Border on each side plus 6 pixels, e.g. Width 200 with Border 2 gives a
			// 190-pixel box. Height is pinned at 23 whatever the caller sets.
			textBox.Width = Width - 2 * Border - 6;
			Height = 23;

			base.OnResize(e);
		}

		private event KeyPressEventHandler keyPressHandler = null;
		public event KeyPressEventHandler KeyPress
		{
			add
			{
				lock ( this )
				{
					keyPressHandler+=value;
				}
			}
			remove
			{
				lock ( this )
				{
					keyPressHandler-=value;
				}
			}
		}

		/// <summary>
		/// Passes the inner box's key presses to subscribers of this control's KeyPress, with the
		/// inner TextBox as sender.
		/// </summary>
		private void textBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			if ( keyPressHandler != null )
			{
				keyPressHandler( sender, e );
			}
		}

		/// <summary>
		/// Restores the normal colors once the highlight times out.
		/// </summary>
		private void LightOff(object sender, System.EventArgs e)
		{	
			if ( timer == null )
			{
				return;
			}
			timer.Stop();
			
			textBox.BackColor = BackColor = BackColorNormal;
			textBox.ForeColor = ForeColor = ForeColorNormal;
			Invalidate();
		}


		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( timer != null )
				{
					timer.Dispose();
				}
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
