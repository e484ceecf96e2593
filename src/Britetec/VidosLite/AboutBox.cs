/*
 * An About dialog that shows the application's product name, version and executable path, and
 * fades in and out by changing its opacity. FadeIn sets opacity to zero and starts a 50 ms timer
 * that raises it. Closing is intercepted and turned into a fade-out through the shared direction
 * field. The timer closes the form once it is fully transparent.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
namespace Britetec.VidosLite
{
	public class AboutBox : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.ListBox infoList;
		private System.Windows.Forms.Label lblProductVersion;
		private System.Windows.Forms.Timer opacityTimer;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Opacity step added on each timer tick; positive fades in, negative fades out.
		/// </summary>
		private double direction = .1;
		/// <summary>
		/// Set only when opacity reaches zero, so the next close is let through.
		/// </summary>
		private bool fadedOut = false;
		public AboutBox()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			this.Text = "About " + Application.ProductName;
			lblProductVersion.Text = Application.ProductName + " Version: " + Application.ProductVersion;
			infoList.Items.Add( Application.ExecutablePath );
		}
		public void FadeIn()
		{
			this.Opacity = 0;
			direction = 0.1;
			opacityTimer.Start();
			// The timer must start before ShowDialog, which blocks until the dialog closes. Steps
			// of 0.1 every 50 ms take about ten ticks, half a second.
			this.ShowDialog();
		}
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing( e );
			// The first close is cancelled and becomes a fade-out. At zero opacity the tick
			// handler sets fadedOut and calls Close again, which is then let through.
			if (!fadedOut) {
				// Disabling the form blocks further input while it fades out.
				this.Enabled = false;
				e.Cancel = true;
				direction = -0.1;
				opacityTimer.Start();
			}
		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.buttonOk = new System.Windows.Forms.Button();
			this.infoList = new System.Windows.Forms.ListBox();
			this.lblProductVersion = new System.Windows.Forms.Label();
			this.opacityTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// buttonOk
			// 
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.buttonOk.Location = new System.Drawing.Point(232, 256);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(72, 23);
			this.buttonOk.TabIndex = 0;
			this.buttonOk.Text = "OK";
			// 
			// infoList
			// 
			this.infoList.HorizontalScrollbar = true;
			this.infoList.Location = new System.Drawing.Point(8, 40);
			this.infoList.Name = "infoList";
			this.infoList.Size = new System.Drawing.Size(296, 212);
			this.infoList.TabIndex = 1;
			// 
			// lblProductVersion
			// 
			this.lblProductVersion.Location = new System.Drawing.Point(8, 8);
			this.lblProductVersion.Name = "lblProductVersion";
			this.lblProductVersion.Size = new System.Drawing.Size(296, 23);
			this.lblProductVersion.TabIndex = 2;
			// 
			// opacityTimer
			// 
			this.opacityTimer.Interval = 50;
			this.opacityTimer.Tick += new System.EventHandler(this.opacityTimer_Tick);
			// 
			// AboutBox
			// 
			this.AcceptButton = this.buttonOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(314, 288);
			this.Controls.Add(this.lblProductVersion);
			this.Controls.Add(this.infoList);
			this.Controls.Add(this.buttonOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutBox";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "About";
			this.ResumeLayout(false);
		}
		#endregion

		private void opacityTimer_Tick(object sender, System.EventArgs e)
		{
			this.Opacity+=direction;
			// Opacity stays within 0 to 1, so a step past either end lands on that bound and stops
			// the timer.
			if (this.Opacity >= 1.0) {
				opacityTimer.Stop();
			} else if (this.Opacity <= 0.0) {
				opacityTimer.Stop();
				fadedOut = true;
				// Mono drops the close of a disabled form.
				this.Enabled = true;
				this.Close();
			}
		}
	}
}
