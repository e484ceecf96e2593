/*
 * Starts the whole application through MainForm.Start with command-line style arguments and checks
 * what the main window shows: the camera tree from a file, full screen through the menu, a
 * camera's snapshot in the panel with printing, and the message for a login without servers.
 * Dialogs that open modally are found and closed by a WinForms timer, whose ticks still run inside
 * the modal loop. Pump runs the message loop for a fixed time, and Menu reaches items of the
 * program's MainMenu by position.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Britetec.VidosLite;
using Xunit;
using TreeView = Britetec.Forms.TreeView;
using TreeNode = Britetec.Forms.TreeNode;
using Timer = System.Windows.Forms.Timer;

// The window tests share the one GUI thread of the test run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VidosLite.Tests
{
	[Collection("Windows")]
	public class StartTests
	{
		static T Find<T>(Control parent) where T : Control
		{
			foreach (Control c in parent.Controls)
				if (c is T)
					return (T)c;
			return null;
		}

		static void Pump(int milliseconds)
		{
			for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; System.Threading.Thread.Sleep(20))
				Application.DoEvents();
		}

		static MenuItem Menu(Form form, int item, int subItem)
		{
			// The first index is the top menu item and the second its submenu entry; 0,0 prints
			// and 1,0 toggles full screen below.
			return Find<Britetec.VidosLite.MainMenu>(form).MenuItems[item].MenuItems[subItem];
		}

		[Fact]
		public void FileModeShowsGroupFoldersWithSortedCameras()
		{
			MainForm form = MainForm.Start(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cameras.xml") });
			TreeView tree = Find<TreeView>(form);

			Assert.Equal(2, tree.Nodes.Count);
			// The first top-level node is a group folder whose first child is the Entrance folder,
			// and its cameras are in name order, Car park before Door.
			TreeNode entrance = tree.Nodes.Item(0).Nodes.Item(0);
			Assert.Equal("Building A/Entrance", tree.Nodes.Item(0).Text + "/" + entrance.Text);
			Assert.Equal("Car park", entrance.Nodes.Item(0).Text);
			Assert.Equal("Door", entrance.Nodes.Item(1).Text);
			Assert.IsType<CameraNode>(tree.Nodes.Item(1).Nodes.Item(0));
			form.Dispose();
		}

		[Fact]
		public void FullscreenMenuTogglesAndRestoresTheBorder()
		{
			MainForm form = MainForm.Start(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cameras.xml") });
			form.Show();
			Pump(500);
			Menu(form, 1, 0).PerformClick();
			Pump(500);
			Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
			// Full screen takes the primary screen's size with no border, and the second click
			// brings the sizable border back.
			Assert.Equal(Screen.PrimaryScreen.Bounds.Size, form.Size);
			Menu(form, 1, 0).PerformClick();
			Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
			form.Close();
		}

		[Fact]
		public void SelectedCameraSnapshotIsShownAndPrintedWithAPreview()
		{
			string url;
			HttpListener camera = NetworkTests.Camera(new ArrayList(), out url);
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "<system><devices><device id='1'><url>" + url
				+ "</url><camera id='1'><name>Door</name></camera></device></devices></system>");

			MainForm form = MainForm.Start(new string[] { path });
			form.Show();
			TreeView tree = Find<TreeView>(form);
			CameraNode door = (CameraNode)tree.Nodes.Item(0);
			tree.SelectedNode = door;
			// Polls up to 100 times at 100 ms each, about ten seconds, for the first snapshot.
			for (int i = 0; i < 100 && door.Snapshot == null; i++)
				Pump(100);
			Assert.NotNull(door.Snapshot);

			// The snapshot is scaled into the panel with black bars above and below.
			Panel panel = Find<Panel>(form);
			Bitmap shown = new Bitmap(panel.Width, panel.Height);
			panel.DrawToBitmap(shown, panel.ClientRectangle);
			// The served picture is white and wider than it is tall, so the middle of the panel is
			// bright while its top stays black.
			Assert.Equal(Color.Black.ToArgb(), shown.GetPixel(panel.Width / 2, 2).ToArgb());
			Assert.True(shown.GetPixel(panel.Width / 2, panel.Height / 2).R > 200);

			bool previewed = false;
			Timer timer = new Timer();
			timer.Interval = 500;
			timer.Tick += delegate {
				foreach (Form f in Application.OpenForms)
					if (f is PrintPreviewDialog)
					{
						previewed = true;
						timer.Stop();
						f.Close();
						return;
					}
			};
			timer.Start();
			// PerformClick on the print item returns only after the modal preview closes, so
			// previewed is already set by then.
			Menu(form, 0, 0).PerformClick();
			Assert.True(previewed);
			Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "VidosLite_snapshot.jpg")));

			// An external edit reloads the tree, and the old camera leaves the pane.
			string edited = File.ReadAllText(path).Replace("Door", "Gate");
			// Renames the camera in the file from outside the program, then polls the tree for
			// about five seconds until its first node reads Gate.
			DialogsTests.EditExternally(path, copy => File.WriteAllText(copy, edited));
			for (int i = 0; i < 50 && tree.Nodes.Item(0).Text != "Gate"; i++)
				Pump(100);
			panel.DrawToBitmap(shown, panel.ClientRectangle);
			// The middle of the panel is black again, so the old camera's picture is no longer
			// shown.
			Assert.Equal(Color.Black.ToArgb(), shown.GetPixel(panel.Width / 2, panel.Height / 2).ToArgb());
			camera.Stop();
			form.Close();
		}

		[Fact]
		public void NoServerGivenIsShownInAMessageBox()
		{
			string shown = null;
			Timer timer = new Timer();
			timer.Interval = 200;
			timer.Tick += delegate {
				foreach (Form f in Application.OpenForms)
					if (f is Britetec.VidosLite.MessageBox)
					{
						shown = ((Britetec.VidosLite.MessageBox)f).Text;
						timer.Stop();
						f.Dispose();
						return;
					}
			};
			timer.Start();
			// With a user and password but no server address, Start returns null after showing the
			// message, which the timer has captured and disposed.
			Assert.Null(MainForm.Start(new string[] { "user", "password" }));
			Assert.Equal("No Servers specified", shown);
		}
	}
}
