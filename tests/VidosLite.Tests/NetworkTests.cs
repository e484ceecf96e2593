/*
 * Checks the network behaviour of camera nodes against local endpoints. Tree writes a temporary
 * system database of devices, lets the program's Database fill a tree from it, and camera nodes
 * are then fetched by XPath through Database.GetCameraNode. One test lets TreeViewChecker mark
 * hosts that do not answer; the other serves pictures from an HttpListener on the loopback and
 * counts SnapshotChanged events. Pump runs the message loop until a condition holds or 20 seconds
 * pass.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Britetec;
using Britetec.VidosLite;
using Xunit;
using Appearance = Britetec.Appearance;
using TreeView = Britetec.Forms.TreeView;

namespace VidosLite.Tests
{
	public class NetworkTests
	{
		// A tree built by the program's Database from a system database file with these devices.
		static TreeView Tree(string devices)
		{
			new Britetec.Translator("nonexistent-prefix");
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "<system><devices>" + devices + "</devices></system>");
			TreeView tv = new TreeView();
			new Database(tv, path);
			return tv;
		}

		static void Pump(Func<bool> done)
		{
			for (DateTime end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end; Thread.Sleep(20))
				Application.DoEvents();
		}

		[Fact]
		public void UnansweredHostIsMarkedAndAnswerClearsMark()
		{
			// Device 1 points at port 81 on the loopback, device 2 at a .invalid host name that
			// cannot resolve, and device 3 has no URL at all.
			TreeView tv = Tree("<device id='1'><url>http://127.0.0.1:81</url><camera id='1'><name>here</name></camera></device>"
				+ "<device id='2'><url>cam.invalid</url><camera id='1'><name>gone</name></camera></device>"
				+ "<device id='3'><camera id='1'><name>no url</name></camera></device>");
			CameraNode here = Database.GetCameraNode("/system/devices/device[@id='1']/camera[@id='1']");
			CameraNode gone = Database.GetCameraNode("/system/devices/device[@id='2']/camera[@id='1']");
			Image defect = Appearance.GetImage("Attribut_defekt.png");
			Assert.NotNull(defect);
			// here starts marked, with a count of 3, so the test can see the checker clear the
			// mark; gone must end up marked with the same count of 3.
			here.OverlayIcon = defect;
			here.VJmissedTimes = 3;

			// started before the tree has its handle, as in a form's constructor: the first pass fails
			new TreeViewChecker(tv);
			Thread.Sleep(1500);
			tv.CreateControl();
			Pump(() => gone.OverlayIcon != null);

			Assert.Same(defect, gone.OverlayIcon);
			Assert.Equal(3, gone.VJmissedTimes);
			Assert.Null(here.OverlayIcon);
		}

		// A camera on 127.0.0.1: every request gets a white JPEG one pixel wider than the last.
		internal static HttpListener Camera(ArrayList requested, out string url)
		{
			// Binding to port 0 makes the system pick a free port, which is released again for the
			// HttpListener to use.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			HttpListener camera = new HttpListener();
			camera.Prefixes.Add(url + "/");
			camera.Start();
			// Requests are answered one at a time on a background thread, which does not keep the
			// process alive; GetContext blocks until the next request arrives.
			new Thread(() => {
				while (camera.IsListening) {
					HttpListenerContext c = camera.GetContext();
					requested.Add(c.Request.RawUrl);
					// The width is 20 plus the number of requests so far, so the first picture is
					// 21 wide, the next 22, and each newer snapshot differs from the one before.
					using (Bitmap picture = new Bitmap(20 + requested.Count, 8))
					using (Graphics g = Graphics.FromImage(picture)) {
						g.Clear(Color.White);
						picture.Save(c.Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
					}
					c.Response.Close();
				}
			}) { IsBackground = true }.Start();
			return camera;
		}

		[Fact]
		public void SnapshotIsLoadedAndNewerOneRaisesSnapshotChangedAgain()
		{
			// Synchronized, because the listener thread adds entries while the test reads them.
			ArrayList requested = ArrayList.Synchronized(new ArrayList());
			string url;
			HttpListener camera = Camera(requested, out url);

			Tree("<device id='1'><url>" + url + "</url>"
				+ "<camera id='1'><name>one</name></camera><camera id='2'><name>two</name></camera></device>").CreateControl();
			ArrayList shown = new ArrayList();
			foreach (string line in new[] { "1", "2" }) {
				CameraNode node = Database.GetCameraNode("/system/devices/device[@id='1']/camera[@id='" + line + "']");
				Assert.Equal(url, node.Url);
				node.SnapshotChanged += delegate { shown.Add(node.Snapshot); };
			}
			// The test waits for at least three changes: one per camera, plus one more for a newer
			// picture.
			Pump(() => shown.Count >= 3);
			camera.Stop();

			// three changes from two cameras: one of them raised SnapshotChanged again for a newer picture
			Assert.True(shown.Count >= 3);
			Assert.True(((Image)shown[0]).Width > 20);
			// Camera 1 is fetched at /snap.jpg, and camera 2 at the same path with JpegCam=2 in
			// the query.
			Assert.Contains("/snap.jpg", requested.ToArray());
			Assert.Contains("/snap.jpg?JpegCam=2", requested.ToArray());
		}
	}
}
