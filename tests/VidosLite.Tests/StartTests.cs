using System;
using System.IO;
using System.Windows.Forms;
using Britetec.VidosLite;
using Xunit;
using TreeView = Britetec.Forms.TreeView;
using TreeNode = Britetec.Forms.TreeNode;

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
			return Find<Britetec.VidosLite.MainMenu>(form).MenuItems[item].MenuItems[subItem];
		}

		[Fact]
		public void FileModeShowsGroupFoldersWithSortedCameras()
		{
			MainForm form = MainForm.Start(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cameras.xml") });
			TreeView tree = Find<TreeView>(form);

			Assert.Equal(2, tree.Nodes.Count);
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
			Assert.Equal(Screen.PrimaryScreen.Bounds.Size, form.Size);
			Menu(form, 1, 0).PerformClick();
			Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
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
			Assert.Null(MainForm.Start(new string[] { "user", "password" }));
			Assert.Equal("No Servers specified", shown);
		}
	}
}
