/*
 * Runs the program's server mode against a scripted server process, started from the project's
 * stubs folder on a free loopback port. Start launches it with a temporary database holding two
 * devices with cameras and leases, plus one account; Send writes commands to its standard input to
 * make it push changes. Each test logs in through SystemDataServerClient, optionally builds a tree
 * with Database, and waits with WaitFor while the message loop runs. Dispose logs out and kills
 * every process still running, so a failing test leaves no servers behind.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Britetec;
using Britetec.SystemData;
using Britetec.VidosLite;
using Xunit;
using TreeNode = Britetec.Forms.TreeNode;
using TreeNodeCollection = Britetec.Forms.TreeNodeCollection;
using TreeView = Britetec.Forms.TreeView;

namespace VidosLite.Tests
{
	/// <summary>
	/// Server mode (SystemDataServerClient over Britetec.RcpPlus) against the stand-in
	/// stubs/vserver.py, started on a free port of 127.0.0.1.
	/// </summary>
	public class ServerTests : IDisposable
	{
		const string Lease1 = "/system/devices/device[@id='1']/lease";
		const string Lease2 = "/system/devices/device[@id='2']/lease";
		/// <summary>
		/// Device 1's group A|B becomes the nested folders A and B, and device 2 sits in folder C.
		/// Each device carries a lease with a duration of 60, owned by a different user.
		/// </summary>
		const string Db = "<system><devices><device id='1'><url>http://cam1.invalid</url><group>A|B</group>"
			+ "<camera id='1'><name>Cam 1</name><globalcameraid>11</globalcameraid></camera>"
			+ "<lease><owner>alice</owner><duration>60</duration></lease></device>"
			+ "<device id='2'><url>http://cam2.invalid</url><group>C</group>"
			+ "<camera id='1'><name>Cam 2</name><globalcameraid>21</globalcameraid></camera>"
			+ "<lease><owner>bob</owner><duration>60</duration></lease></device></devices></system>";

		/// <summary>
		/// Every started process is kept here so Dispose can kill them all; server holds only the
		/// latest one, which Send writes to.
		/// </summary>
		ArrayList servers = new ArrayList();
		Process server;
		SystemDataServerClient client;

		public ServerTests()
		{
			new Translator("nonexistent-prefix");
		}

		public void Dispose()
		{
			if (client != null)
			{
				client.logout();
			}
			foreach (Process p in servers)
			{
				if (!p.HasExited)
				{
					p.Kill();
				}
			}
		}

		/// <summary>Starts a stand-in and returns its "127.0.0.1:PORT".</summary>
		string Start()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries to the folder that holds the project file, because
			// the script path is relative to it.
			while (!File.Exists(Path.Combine(root, "VidosLite.csproj")))
			{
				root = Path.GetDirectoryName(root);
			}
			string db = Path.GetTempFileName();
			File.WriteAllText(db, Db);
			// Port 0 lets the server pick its own port. The first line it prints ends with the
			// address to use, which is taken after the last space.
			ProcessStartInfo info = new ProcessStartInfo("python3", "stubs/vserver.py 0 " + db + " alice:secret");
			info.WorkingDirectory = root;
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			server = Process.Start(info);
			servers.Add(server);
			string line = server.StandardOutput.ReadLine();
			// The database file is deleted only after that first line has arrived.
			File.Delete(db);
			return line.Substring(line.LastIndexOf(' ') + 1);
		}

		void Send(string line)
		{
			server.StandardInput.WriteLine(line);
			server.StandardInput.Flush();
		}

		static SystemDataServerClient Login(params string[] urls)
		{
			// The addresses are tried in the order given.
			return new SystemDataServerClient(new ArrayList(urls), "alice", "secret");
		}

		static TreeView OpenTree(SystemDataServerClient sd)
		{
			TreeView tree = new TreeView();
			tree.CreateControl();
			new Database(tree, sd);
			return tree;
		}

		/// <summary>Pumps the message loop until the condition holds, for 30 s at most.</summary>
		static void WaitFor(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(30);
			bool done = false;
			while (!done && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(20);
				// Exceptions from the condition are swallowed and the poll repeats, so a check
				// that reads a tree still being built simply tries again.
				try
				{
					done = condition();
				}
				catch (Exception)
				{
				}
			}
			Assert.True(done);
		}

		/// <summary>
		/// Follows the texts level by level. When several nodes share a text, the last one wins,
		/// and a missing level returns null at once.
		/// </summary>
		static TreeNode Find(TreeNodeCollection nodes, params string[] path)
		{
			TreeNode found = null;
			foreach (string text in path)
			{
				found = null;
				foreach (TreeNode node in nodes)
				{
					if (node.Text == text)
					{
						found = node;
					}
				}
				if (found == null)
				{
					return null;
				}
				nodes = found.Nodes;
			}
			return found;
		}

		[Fact]
		public void LoginPicksFirstAcceptingServerAndTreeShowsItsCamerasInGroups()
		{
			string url = Start();
			// A port that was free a moment ago and now has no listener gives an address where
			// nothing answers.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string dead = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			// A wrong password fails with NoPrivilegeException, and a list with only the dead
			// address fails with VServerException. With both addresses, the login skips the dead
			// one.
			Assert.Throws<NoPrivilegeException>(() => new SystemDataServerClient(new ArrayList { url }, "alice", "wrong"));
			Assert.Throws<VServerException>(() => Login(dead));
			client = Login(dead, url);
			Assert.Equal(url, client.UrlConnected);
			Assert.Equal(SystemDataServerClient.ServerTypes.VidosServer, client.ServerType);

			TreeView tree = OpenTree(client);
			WaitFor(() => Find(tree.Nodes, "A", "B", "Cam 1") != null && Find(tree.Nodes, "C", "Cam 2") != null);
		}

		[Fact]
		public void ChangeOnServerRenamesCameraInTree()
		{
			client = Login(Start());
			TreeView tree = OpenTree(client);
			WaitFor(() => Find(tree.Nodes, "A", "B", "Cam 1") != null);

			// The server pushes the new name, and the tree must rename Cam 1 under A/B while Cam 2
			// stays where it is.
			Send("set /system/devices/device[@id='1']/camera[@id='1']/name Renamed");
			WaitFor(() => Find(tree.Nodes, "A", "B", "Renamed") != null && Find(tree.Nodes, "C", "Cam 2") != null);
		}

		[Fact]
		public void LostServerReconnectsToNextThenReportsConnectionLost()
		{
			string first = Start();
			Process firstServer = server;
			string second = Start();
			client = Login(first, second);
			string lost = null;
			client.ConnectionLost += delegate(string message) { lost = message; };

			// Killing the connected server makes the client move to the next address. When that
			// one dies too, no address is left and ConnectionLost reports the message.
			firstServer.Kill();
			WaitFor(() => client.UrlConnected == second);
			server.Kill();
			WaitFor(() => lost != null);
			Assert.Equal("Connection to server lost.", lost);
		}

		[Fact]
		public void MainWindowShowsTheLostConnectionAndCloses()
		{
			// The arguments are user, password and server address. On the lost connection the form
			// shows the program's MessageBox, which the timer closes through its accept button,
			// and the form is then disposed.
			MainForm form = MainForm.Start(new string[] { "alice", "secret", Start() });
			form.Show();
			string shown = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 200;
			timer.Tick += delegate {
				foreach (Form f in Application.OpenForms)
					if (f is Britetec.VidosLite.MessageBox)
					{
						timer.Stop();
						shown = ((Britetec.VidosLite.MessageBox)f).Text;
						((IButtonControl)f.AcceptButton).PerformClick();
						return;
					}
			};
			timer.Start();
			server.Kill();
			WaitFor(() => form.IsDisposed);
			Assert.Equal("Connection to server lost.", shown);
		}

		[Fact]
		public void FormatStatusPushedByServerIsDecoded()
		{
			client = Login(Start());
			FormatStatus status = null;
			SystemDataServerClient.ReceivedFormatStatusEvent handler = delegate(FormatStatus s) { status = s; };
			// The event is static, so the handler is removed in finally to keep it from firing in
			// later tests.
			SystemDataServerClient.ReceivedFormatStatus += handler;
			try
			{
				// The fields in order are step 2, status 255, progress 40, IP, target 3, LUN 4 and
				// error code 7, and each is checked below.
				Send("format 2 255 40 10.1.2.3 3 4 7");
				WaitFor(() => status != null);
			}
			finally
			{
				SystemDataServerClient.ReceivedFormatStatus -= handler;
			}
			Assert.Equal(Format_Step.HD_STEP_CLEAR_SPAN_HEADER, status.Step);
			Assert.Equal(Format_Status.HD_FORMAT_STATUS_FAILED, status.Status);
			Assert.Equal(40, status.Progress);
			Assert.Equal("10.1.2.3", status.IP);
			Assert.Equal("3", status.TargetID);
			Assert.Equal("4", status.LunID);
			Assert.Equal(7, status.ErrorCode);
		}

		[Fact]
		public void OwnLeaseIsRenewedAndAnExpiredForeignLeaseIsReset()
		{
			client = Login(Start());
			ArrayList seen = ArrayList.Synchronized(new ArrayList());
			// Two subscriptions overlap on Lease1, one for every device's lease and one for that
			// path alone; Lease2 is subscribed with a handler that does nothing.
			client.Subscribe("/system/devices/device/lease", delegate(string path, string value) { seen.Add("any " + path); });
			client.Subscribe(Lease1, delegate(string path, string value) { seen.Add(path); });
			client.Subscribe(Lease2, delegate { });
			bool renewed = false, other = false;
			// The wait ends once GetElement has found a local expiry on the own lease and an owner
			// on the other, with both flags set true.
			WaitFor(() => client.GetElement(Lease1 + "/localexp", ref renewed) != null && renewed
				&& client.GetElement(Lease2 + "/owner", ref other) != null && other);
			// the update of Lease1 matches both subscriptions of it
			Assert.Contains("any " + Lease1, seen.ToArray());
			Assert.Contains(Lease1, seen.ToArray());

			// localexp holds a UTC Windows file time, which must lie between 40 and 46 seconds
			// ahead.
			DateTime expiry = DateTime.FromFileTimeUtc(Convert.ToInt64(client.GetElement(Lease1 + "/localexp")));
			Assert.InRange(expiry, DateTime.UtcNow.AddSeconds(40), DateTime.UtcNow.AddSeconds(46));
			Assert.Equal(LeaseState.Owner, client.RequestLease(Lease1, true));
			Assert.Equal(LeaseState.Occupied, client.RequestLease(Lease2, true));
			// The other user's lease is reported Occupied, and a request that does not take it is
			// polled until the lease reads Free once it has been reset.
			WaitFor(() => client.RequestLease(Lease2, false) == LeaseState.Free);
		}
	}
}
