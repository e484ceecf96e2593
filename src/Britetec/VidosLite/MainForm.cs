/*
 * Starts the application. It sets up logging and translation, then opens a system database either
 * from one file argument or from servers given by user, password and host:port arguments; any
 * failure becomes a message box. The database fills the camera tree. Selecting a camera node
 * subscribes the form to that node's snapshot changes, and the snapshot panel paints the current
 * snapshot scaled to fit. A database reload clears the shown camera, and a lost server connection
 * closes the form. The menu prints the snapshot through a temporary JPEG, toggles fullscreen and
 * shows the about box.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Britetec.Forms;
using Britetec.SystemData;
using Britetec.Util;
using TreeView = Britetec.Forms.TreeView;

namespace Britetec.VidosLite
{
	/// <summary>
	/// The main window: the menu, the camera tree and the selected camera's snapshot.
	/// Arguments: a system database FILE, or USER PASSWORD HOST:PORT [HOST:PORT...].
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private Britetec.VidosLite.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem menuFile;
		private System.Windows.Forms.MenuItem menuPrint;
		private System.Windows.Forms.MenuItem menuExit;
		private System.Windows.Forms.MenuItem menuView;
		private System.Windows.Forms.MenuItem menuFullscreen;
		private System.Windows.Forms.MenuItem menuHelp;
		private System.Windows.Forms.MenuItem menuAbout;
		private Britetec.Forms.TreeView cameraTree;
		private System.Windows.Forms.Panel snapshotPanel;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private Database database;
		/// <summary>
		/// Set only when the arguments name servers; it stays null for a file database.
		/// </summary>
		private SystemDataServerClient serverClient;
		private TreeViewChecker treeViewChecker;
		private FullscreenManager fullscreenManager;
		/// <summary>
		/// The only camera whose SnapshotChanged is handled; null leaves the panel to
		/// DrawImageSizeToFit with no image.
		/// </summary>
		private CameraNode shownCamera;

		public MainForm()
		{
			InitializeComponent();

			fullscreenManager = new FullscreenManager(this);
		}

		/// <summary>
		/// Every text is looked up under the MainForm context.
		/// </summary>
		private static string tr(string text)
		{
			return Translator.Translate("MainForm", text);
		}

		[STAThread]
		static void Main(string[] args)
		{
			// Start has already shown any error when it returns null, so the program then ends
			// without a message loop.
			MainForm form = Start(args);
			if (form != null)
				Application.Run(form);
		}

		/// <summary>
		/// Sets up logging and translation, then opens the database the arguments name. What fails
		/// is shown in a message box, and null is returned.
		/// </summary>
		internal static MainForm Start(string[] args)
		{
			// Neither object is kept; both are used afterwards through static members such as
			// Logger.Log and Translator.Translate.
			new Logger(Path.Combine(Application.StartupPath, "log"), "VidosLite_", 10);
			new Translator(Path.Combine(Application.StartupPath, "VidosLite_"));

			MainForm form = new MainForm();
			// The catches go from specific to general, so login and reachability failures get
			// their own translated text and anything else shows its own message.
			try
			{
				form.Open(args);
			}
			catch (NoPrivilegeException)
			{
				Britetec.VidosLite.MessageBox.Show(tr("Wrong username or password!"), tr("Login"));
				return null;
			}
			catch (VServerException)
			{
				Britetec.VidosLite.MessageBox.Show(tr("No server reachable."), tr("Login"));
				return null;
			}
			catch (Exception e)
			{
				Britetec.VidosLite.MessageBox.Show(e.Message, tr("Login"));
				return null;
			}
			return form;
		}

		private void Open(string[] args)
		{
			// One argument is a database file, made absolute. Otherwise the arguments are USER,
			// PASSWORD and any number of HOST:PORT, and a missing user or password becomes an
			// empty string. With no arguments at all, the server list is empty.
			if (args.Length == 1)
			{
				database = new Database(cameraTree, Path.GetFullPath(args[0]));
			}
			else
			{
				ArrayList urls = new ArrayList();
				for (int i = 2; i < args.Length; i++)
					urls.Add(args[i]);

				serverClient = new SystemDataServerClient(urls, args.Length > 0 ? args[0] : "", args.Length > 1 ? args[1] : "");
				serverClient.ConnectionLost += new SystemDataServerClient.ConnectionLostEvent(serverClient_ConnectionLost);
				database = new Database(cameraTree, serverClient);
			}
			// Both database kinds raise the reload event, so its handler is attached once after
			// either branch.
			database.dbReloadEvent += new DBReloadEvent(database_dbReloadEvent);
		}

		private void serverClient_ConnectionLost(string message)
		{
			// BeginInvoke queues ShowConnectionLost on the form's thread and returns at once, so
			// the code raising the event does not wait on the modal message box.
			BeginInvoke(new SystemDataServerClient.ConnectionLostEvent(ShowConnectionLost), new object[] { message });
		}

		private void ShowConnectionLost(string message)
		{
			Britetec.VidosLite.MessageBox.Show(message, tr("Server"));
			// Closing the main form ends Application.Run.
			Close();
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
			this.mainMenu = new Britetec.VidosLite.MainMenu();
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.menuPrint = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.menuView = new System.Windows.Forms.MenuItem();
			this.menuFullscreen = new System.Windows.Forms.MenuItem();
			this.menuHelp = new System.Windows.Forms.MenuItem();
			this.menuAbout = new System.Windows.Forms.MenuItem();
			this.cameraTree = new Britetec.Forms.TreeView();
			this.snapshotPanel = new System.Windows.Forms.Panel();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.Dock = System.Windows.Forms.DockStyle.Top;
			this.mainMenu.ForeColor = System.Drawing.Color.White;
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuFile, this.menuView, this.menuHelp});
			this.mainMenu.Name = "mainMenu";
			// 
			// menuFile
			// 
			this.menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuPrint, this.menuExit});
			this.menuFile.Text = tr("File");
			this.menuPrint.Text = tr("Print snapshot");
			this.menuPrint.Click += new System.EventHandler(this.menuPrint_Click);
			this.menuExit.Text = tr("Exit");
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// menuView
			// 
			this.menuView.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuFullscreen});
			this.menuView.Text = tr("View");
			this.menuFullscreen.Text = tr("Fullscreen");
			this.menuFullscreen.Click += new System.EventHandler(this.menuFullscreen_Click);
			// 
			// menuHelp
			// 
			this.menuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuAbout});
			this.menuHelp.Text = tr("Help");
			this.menuAbout.Text = tr("About");
			this.menuAbout.Click += new System.EventHandler(this.menuAbout_Click);
			// 
			// cameraTree
			// 
			this.cameraTree.BackColor = Appearance.BackColor;
			this.cameraTree.Dock = System.Windows.Forms.DockStyle.Left;
			this.cameraTree.ForeColor = System.Drawing.Color.White;
			this.cameraTree.Name = "cameraTree";
			this.cameraTree.Size = new System.Drawing.Size(240, 400);
			this.cameraTree.TabIndex = 0;
			this.cameraTree.SelectedNodesChanged += new System.EventHandler(this.cameraTree_SelectedNodesChanged);
			// 
			// snapshotPanel
			// 
			this.snapshotPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.snapshotPanel.Name = "snapshotPanel";
			this.snapshotPanel.TabIndex = 1;
			this.snapshotPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.snapshotPanel_Paint);
			this.snapshotPanel.Resize += new System.EventHandler(this.snapshotPanel_Resize);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = Appearance.BackColor;
			this.ClientSize = new System.Drawing.Size(800, 500);
			this.Controls.Add(this.snapshotPanel);
			this.Controls.Add(this.cameraTree);
			this.Controls.Add(this.mainMenu);
			this.Font = Appearance.DefaultFont;
			this.Name = "MainForm";
			this.Text = "VidosLite";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// The checker marshals onto the tree, so it starts once the tree has its handle.
			treeViewChecker = new TreeViewChecker(cameraTree);
		}

		private void cameraTree_SelectedNodesChanged(object sender, System.EventArgs e)
		{
			// A selected node that is not a CameraNode gives null and clears the panel.
			ShowCamera(cameraTree.SelectedNode as CameraNode);
		}

		/// <summary>
		/// A reload replaces every camera node, so the shown camera is dropped.
		/// </summary>
		private void database_dbReloadEvent()
		{
			ShowCamera(null);
		}

		/// <summary>
		/// Only the shown camera is subscribed; reading its Url first lets it request snapshots.
		/// </summary>
		private void ShowCamera(CameraNode camera)
		{
			// Reselecting the same camera returns here, so the handler is never attached twice.
			if (camera == shownCamera)
				return;

			if (shownCamera != null)
				shownCamera.SnapshotChanged -= new EventHandler(shownCamera_SnapshotChanged);
			shownCamera = camera;
			if (shownCamera != null)
			{
				Logger.Log("MainForm", "Showing camera " + shownCamera.Text + " at " + shownCamera.Url);
				shownCamera.SnapshotChanged += new EventHandler(shownCamera_SnapshotChanged);
			}
			snapshotPanel.Invalidate();
		}

		private void shownCamera_SnapshotChanged(object sender, System.EventArgs e)
		{
			snapshotPanel.Invalidate();
		}

		private void snapshotPanel_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			DrawingUtils.DrawImageSizeToFit(e.Graphics, shownCamera == null ? null : shownCamera.Snapshot, snapshotPanel.ClientRectangle);
		}

		private void snapshotPanel_Resize(object sender, System.EventArgs e)
		{
			// The fitted image size depends on the panel's size, so the whole panel is repainted
			// on every resize.
			snapshotPanel.Invalidate();
		}

		private void menuPrint_Click(object sender, System.EventArgs e)
		{
			if (shownCamera == null || shownCamera.Snapshot == null)
				return;

			// Every print overwrites the same file in the temporary folder.
			string folder = Path.GetTempPath();
			string name = "VidosLite_snapshot.jpg";
			shownCamera.Snapshot.Save(Path.Combine(folder, name), ImageFormat.Jpeg);
			SnapshotPrinter.PrintFile(folder, name, true);
		}

		private void menuExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void menuFullscreen_Click(object sender, System.EventArgs e)
		{
			// Each click flips the current state.
			fullscreenManager.Fullscreen = !fullscreenManager.Fullscreen;
		}

		private void menuAbout_Click(object sender, System.EventArgs e)
		{
			new AboutBox().FadeIn();
		}
	}
}
