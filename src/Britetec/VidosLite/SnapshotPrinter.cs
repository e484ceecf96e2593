using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using Britetec;

namespace Britetec.VidosLite
{
	/// <summary>
	/// Summary description for SnapshotPrinter.
	/// </summary>
	public class SnapshotPrinter : System.ComponentModel.Component
	{
		public delegate void PrintExceptionEvent( Exception exception );

		/// <summary>
		/// Raised when starting a print job throws. That job is then cancelled and the exception is
		/// not rethrown from Print.
		/// </summary>
		public event PrintExceptionEvent PrintException;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private System.Windows.Forms.PrintPreviewDialog printPreviewDialog;
		private MyPrintDocument printDocument;

		public SnapshotPrinter( System.ComponentModel.IContainer container )
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			container.Add(this);
			InitializeComponent();

			printedPages = 0;

			// The custom controller reports start-of-print failures through PrintException.
			m_printController = new MyPrintController();
			m_printController.PrintException += new MyPrintController.PrintExceptionEvent( m_printController_PrintException );
			printDocument.PrintController = m_printController;
		}

		public SnapshotPrinter()
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///			
			InitializeComponent();

			m_printController = new MyPrintController();
			m_printController.PrintException += new MyPrintController.PrintExceptionEvent( m_printController_PrintException );
			printDocument.PrintController = m_printController;			
		}

		/// <summary>
		/// Prints a single file, optionally through the preview dialog, then disposes the printer.
		/// </summary>
		public static void PrintFile( string directory,  string filename, bool dialog )
		{
			SnapshotPrinter printer = new SnapshotPrinter();
			printer.ImageFilename = Path.Combine( directory, filename );
			printer.Print( dialog );
			printer.Dispose();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				/// stop receiving events so that the PrintPreviewDialog doesn't interfer with 
				/// closing the program by displaying a warning about discarding it's Image.
				m_printController.PrintException -= new MyPrintController.PrintExceptionEvent( m_printController_PrintException );

				printPreviewDialog.Dispose();
				printDocument.Dispose();
				if ( components != null )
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SnapshotPrinter));
			this.printPreviewDialog = new System.Windows.Forms.PrintPreviewDialog();
			this.printDocument = new MyPrintDocument();
			// 
			// printPreviewDialog
			// 
			this.printPreviewDialog.AutoScrollMargin = new System.Drawing.Size(0, 0);
			this.printPreviewDialog.AutoScrollMinSize = new System.Drawing.Size(0, 0);
			this.printPreviewDialog.ClientSize = new System.Drawing.Size(400, 300);
			this.printPreviewDialog.Document = printDocument;
			this.printPreviewDialog.Enabled = true;
			this.printPreviewDialog.Icon = ((System.Drawing.Icon)(resources.GetObject("printPreviewDialog.Icon")));
			this.printPreviewDialog.Location = new System.Drawing.Point(17, 17);
			this.printPreviewDialog.MinimumSize = new System.Drawing.Size(375, 250);
			this.printPreviewDialog.Name = "printPreviewDialog";
			this.printPreviewDialog.Visible = false;
			// 
			// printDocument
			// 
			this.printDocument.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.printDocument_PrintPage);
		}
		#endregion

		private string imageFilename;
		private ArrayList imageFilenames;
		private int printedPages;

		private MyPrintController m_printController;

		private class MyPrintController : StandardPrintController
		{
			public delegate void PrintExceptionEvent( Exception exception );
			public event PrintExceptionEvent PrintException;

			public override void OnStartPrint( System.Drawing.Printing.PrintDocument document, System.Drawing.Printing.PrintEventArgs e )
			{
				try
				{
					// If starting the job throws, the job is cancelled (Mono's Print then stops at
					// once) and Cancelled makes the job's later page-settings queries cancel. The
					// cast requires the document to be a MyPrintDocument.
					base.OnStartPrint (document, e);
				}
				catch ( Exception ex )
				{
					((MyPrintDocument)document).Cancelled = true;
					e.Cancel = true;
					if ( PrintException != null ) PrintException( ex );
				}
			}
		}

		private void m_printController_PrintException(Exception exception)
		{
			if ( PrintException != null )
			{
				PrintException( exception );
			}
		}

		private class MyPrintDocument : PrintDocument
		{
			public bool Cancelled = false;

			protected override void OnQueryPageSettings( System.Drawing.Printing.QueryPageSettingsEventArgs e )
			{
				e.Cancel = Cancelled;
				base.OnQueryPageSettings (e);
			}
		}

		private void printDocument_PrintPage( object sender, System.Drawing.Printing.PrintPageEventArgs e )
		{
			 // With no list at all, the job is cancelled.
			 if ( ImageFilenames != null )
			 {
				 if ( ImageFilenames.Count > 0 )
				 {
					 // After the increment, printedPages-1 indexes the file for this page.
					 printedPages++;
					 // With three files, pages 1 and 2 report more pages and page 3 ends the job.
					 if ( printedPages < ImageFilenames.Count )
					 {
						 e.HasMorePages = true;
					 }
					 else
						 e.HasMorePages = false;

				 	Rectangle margins = e.MarginBounds;
				 	Rectangle newDimensions = margins;

				 	Graphics graphics = e.Graphics;

				 	if ( File.Exists(ImageFilenames[printedPages-1] as String) )
				 	{
					 
					 	Image image = Image.FromFile( ImageFilenames[printedPages-1] as String);
					 
					 	newDimensions.Size = image.Size;

					 	// Scaling by width alone keeps the aspect ratio. A 1300x900 image on a
					 	// 650-wide margin scales by 0.5 to 650x450; smaller images are enlarged.
					 	double scale = ((double)margins.Width/(double)newDimensions.Width);

					 	newDimensions.Width = margins.Width;
					 	newDimensions.Height = (int)(newDimensions.Height * scale);

					 	graphics.DrawImage( image, newDimensions);
					 	image.Dispose();

					 	DateTime now = DateTime.Now;
					 	string date = now.ToLongDateString();
					 	string time = now.ToLongTimeString();
					 	string timeStamp = "Printed: " + date + " " + time;

					 	System.Drawing.Font font = new System.Drawing.Font( "Arial", 12 );

					 	SolidBrush b = new SolidBrush( Color.Black );

					 	// The stamp sits just below the scaled image, at its left edge. It is placed by a
					 	// translation, because Mono's printer graphics read a DrawString point in points,
					 	// and the translation is undone, because Mono keeps one graphics for all pages.
					 	graphics.TranslateTransform( newDimensions.X, newDimensions.Bottom );
					 	graphics.DrawString( timeStamp, font, b, 0, 0 );
					 	graphics.ResetTransform();
					 	b.Dispose();

					 	font.Dispose();
				 	}
				 	if ( !e.HasMorePages )
					{
						// Reset so that the next Print, or a preview render, starts again from
						// the first file.
						printedPages = 0;
					}
				 }
			 }
			 else
				e.Cancel = true;
		}

		public string ImageFilename
		{
			// Print reads this, so a file list must be set before printing.
			get { return imageFilenames[0] as string; }
			set
			{
				imageFilenames = new ArrayList();
				imageFilenames.Add(value);
			}
		}

		public ArrayList ImageFilenames
		{
			get { return imageFilenames; }
			set { imageFilenames = value; }
		}

		public void Print(bool dialog)
		{
			// A start that failed cancelled only its own job.
			printDocument.Cancelled = false;
			printDocument.DocumentName = ImageFilename;
			if ( dialog )
			{
				// The preview renders its pages through the same PrintPage handler; the dialog
				// result is not acted on.
				printPreviewDialog.ShowDialog();
			}
			else
				printDocument.Print();
		}
	}
}
