/*
 * Tests the dialogs, printing, translation, logging and both database clients on a real message
 * loop. A modal dialog is driven by Later, a WinForms timer armed before the dialog blocks, whose
 * action clicks a button Find locates in the open forms. Pump runs the loop for windows that are
 * not modal. Every test instance shares one temporary folder. Each instance sets Translator to a
 * prefix with no files before a test runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Britetec;
using Britetec.Forms;
using Britetec.SystemData;
using Britetec.Util;
using Britetec.VidosLite;
using Xunit;
using MessageBox = Britetec.VidosLite.MessageBox;
using Timer = System.Windows.Forms.Timer;
using TreeView = Britetec.Forms.TreeView;

namespace VidosLite.Tests
{
	[Collection("Windows")]
	public class DialogsTests
	{
		/// <summary>
		/// Static, so one folder serves the whole run; each instance's constructor calls
		/// CreateDirectory again, which leaves an existing folder as it is.
		/// </summary>
		static readonly string dir = Path.Combine(Path.GetTempPath(), "DialogsTests-" + Guid.NewGuid().ToString("N"));

		public DialogsTests()
		{
			Directory.CreateDirectory(dir);
			new Translator("nonexistent-prefix");
		}

		/// <summary>
		/// Runs the action once on the test thread after the given time, also while a dialog is modal.
		/// </summary>
		static Timer Later(int milliseconds, Action action)
		{
			Timer timer = new Timer();
			timer.Interval = milliseconds;
			// The timer stops before running the action, so a modal or slow action cannot make it
			// tick again.
			timer.Tick += delegate { timer.Stop(); action(); };
			timer.Start();
			return timer;
		}

		static void Pump(int milliseconds)
		{
			for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(20))
				Application.DoEvents();
		}

		/// <summary>
		/// The first control of the given type in the open forms for which match holds.
		/// </summary>
		static T Find<T>(Predicate<T> match) where T : Control
		{
			// The list grows while it is walked, giving a breadth-first search of every open form
			// and its children.
			List<Control> controls = new List<Control>();
			foreach (Form form in Application.OpenForms)
				controls.Add(form);
			for (int i = 0; i < controls.Count; i++)
			{
				if (controls[i] is T && match((T)controls[i]))
					return (T)controls[i];
				foreach (Control child in controls[i].Controls)
					controls.Add(child);
			}
			return null;
		}

		/// <summary>
		/// Edits the file as another program does: write puts the new content into a copy, which cp
		/// then writes over the file. Mono checks file sharing within its own process only, so a
		/// write from this process would refuse the file's watcher its read until the file closes,
		/// and no change event comes after that.
		/// </summary>
		internal static void EditExternally(string file, Action<string> write)
		{
			string copy = file + ".edit";
			write(copy);
			// cp runs as a separate process; the quotes keep paths with spaces as single
			// arguments.
			ProcessStartInfo cp = new ProcessStartInfo("cp", "\"" + copy + "\" \"" + file + "\"");
			cp.UseShellExecute = false;
			Process.Start(cp).WaitForExit();
			File.Delete(copy);
		}

		static void Click(DialogResult tag)
		{
			// The dialog's ImageButtons carry their DialogResult in Tag, which is how the right
			// one is clicked.
			Find<ImageButton>(b => tag.Equals(b.Tag)).PerformClick();
		}

		[Fact]
		public void MessageBoxReturnsTheClickedButton()
		{
			// The timer fires inside the loop of the modal box that Show opens next.
			Later(300, () => Click(DialogResult.OK));
			Assert.Equal(DialogResult.OK, MessageBox.Show("Saved.", "Note"));
			Later(300, () => Click(DialogResult.Cancel));
			Assert.Equal(DialogResult.Cancel, MessageBox.Show("Delete?", "Question", MessageBoxButtons.OKCancel));
		}

		[Fact]
		public void MessageBoxRefusesOtherButtons()
		{
			// YesNo is refused before any window opens, so no timer is needed.
			Assert.Throws<InvalidEnumArgumentException>(() => MessageBox.Show("Delete?", "Question", MessageBoxButtons.YesNo));
		}

		[Fact]
		public void ProgressPanelShowsItsBar()
		{
			ProgressPanel panel = new ProgressPanel("Copying", "Progress", MessageBoxButtons.OK);
			panel.Progress = 40;
			panel.Show();
			// Pumping lets the panel create its controls and lay them out before they are
			// measured.
			Pump(200);
			Progressbar bar = Find<Progressbar>(b => true);
			Assert.True(bar.Visible);
			// The bar's rectangle, taken to screen coordinates and back into the panel's, must lie
			// wholly inside the panel.
			Assert.True(panel.ClientRectangle.Contains(panel.RectangleToClient(bar.RectangleToScreen(bar.ClientRectangle))));
			Assert.Equal(40, bar.Value);
			panel.Dispose();
		}

		/// <summary>
		/// Escape is left out: Mono's SendKeys cannot send it. Enter needs an active window, which
		/// takes a window manager.
		/// </summary>
		[Fact]
		public void TextBoxReturnsTheTextOnEnterOrOkAndNullOnCancel()
		{
			Later(300, () => Click(DialogResult.OK));
			Assert.Equal("Door", new ShadowGetTextBox("Door", "Name", MessageBoxButtons.OKCancel).showForm());
			Later(300, () => Click(DialogResult.Cancel));
			Assert.Null(new ShadowGetTextBox("Door", "Name", MessageBoxButtons.OKCancel).showForm());
			// After 500 ms the text is replaced and Enter sent; the guard closes the box at 5 s,
			// so a lost key makes the assert fail instead of blocking.
			Later(500, () => { Find<TextBox>(t => true).Text = "Gate"; SendKeys.SendWait("{ENTER}"); });
			Timer guard = Later(5000, () => Find<ShadowGetTextBox>(f => true).Close());
			Assert.Equal("Gate", new ShadowGetTextBox("Door", "Name", MessageBoxButtons.OK).showForm());
			guard.Dispose();
		}

		[Fact]
		public void TextBoxLightsUpWhileHoveredAndDimsASecondAfter()
		{
			Form form = new Form();
			Button focus = new Button();
			ShadowTextBox box = new ShadowTextBox();
			box.Bounds = new Rectangle(10, 50, 200, 23);
			bool offThread = false;
			// Records whether any colour change ran on a thread other than the box's.
			box.textBox.BackColorChanged += delegate { offThread |= box.InvokeRequired; };
			form.Controls.Add(focus);
			form.Controls.Add(box);
			form.Show();
			focus.Focus();
			Pump(300);
			// The real cursor is moved, so the box sees the same hover a user would cause.
			Cursor.Position = box.textBox.PointToScreen(new Point(5, 5));
			Pump(300);
			Assert.Equal(box.BackColorOver, box.textBox.BackColor);
			Cursor.Position = form.PointToScreen(new Point(200, 200));
			Pump(500);
			// 500 ms after leaving, the box is still lit; by 1400 ms it has dimmed, bracketing the
			// one-second delay.
			Assert.Equal(box.BackColorOver, box.textBox.BackColor);
			Pump(900);
			Assert.Equal(box.BackColorNormal, box.textBox.BackColor);
			Assert.False(offThread, "the colors were set off the window's thread");
			form.Dispose();
		}

		[Fact]
		public void AboutBoxFadesInAndOutOnClose()
		{
			AboutBox box = new AboutBox();
			List<double> seen = new List<double>();
			Timer sample = new Timer();
			sample.Interval = 20;
			// Samples Opacity every 20 ms while FadeIn blocks; the -1 added by the click marks
			// where fading out begins.
			sample.Tick += delegate { seen.Add(box.Opacity); };
			sample.Start();
			Later(1000, () => { seen.Add(-1); box.AcceptButton.PerformClick(); });
			Timer guard = Later(5000, box.Dispose);
			DateTime start = DateTime.Now;
			// FadeIn returns only after the box has closed, or after the guard disposes it at 5 s.
			box.FadeIn();
			sample.Dispose();
			guard.Dispose();

			// Before the click some sample lay strictly between 0 and 1 and the last one was fully
			// opaque; after it, another partial value shows the fade out.
			Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(4), "the box did not close");
			int click = seen.IndexOf(-1);
			Assert.Contains(seen.GetRange(0, click), o => o > 0 && o < 1);
			Assert.Equal(1.0, seen[click - 1]);
			Assert.Contains(seen.GetRange(click, seen.Count - click), o => o > 0 && o < 1);
		}

		static string Picture()
		{
			// Each call overwrites the same snap.png in the shared folder and returns its path.
			string picture = Path.Combine(dir, "snap.png");
			Bitmap bitmap = new Bitmap(64, 48);
			Graphics.FromImage(bitmap).Clear(Color.Red);
			bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
			return picture;
		}

		/// <summary>
		/// Starting fails when there is no CUPS server. Mono keeps the printers it has found in
		/// static fields and CUPS its server per thread, so this runs in a domain and thread of its own.
		/// </summary>
		[Fact]
		public void FailedPrintStartIsReportedAndPrintDoesNotThrow()
		{
			// The new domain copies this one's setup so it can load the test assembly; the picture
			// path and the result pass through SetData and GetData.
			AppDomain domain = AppDomain.CreateDomain("NoCups", null, AppDomain.CurrentDomain.SetupInformation);
			domain.SetData("picture", Picture());
			domain.DoCallBack(PrintWithoutCups);
			Assert.Equal("reported InvalidPrinterException", domain.GetData("result"));
			AppDomain.Unload(domain);
		}

		static void PrintWithoutCups()
		{
			Thread thread = new Thread(() => {
				// The variable points at a socket path that does not exist, and it is cleared on
				// the same thread afterwards.
				Environment.SetEnvironmentVariable("CUPS_SERVER", "/nonexistent/cups.sock");
				string result = "not reported";
				try
				{
					SnapshotPrinter printer = new SnapshotPrinter();
					// The result tells apart a failure reported by the event, an exception and no
					// failure at all.
					printer.PrintException += e => result = "reported " + e.GetType().Name;
					printer.ImageFilename = (string)AppDomain.CurrentDomain.GetData("picture");
					printer.Print(false);
				}
				catch (Exception e)
				{
					result = "thrown " + e.GetType().Name;
				}
				Environment.SetEnvironmentVariable("CUPS_SERVER", null);
				AppDomain.CurrentDomain.SetData("result", result);
			});
			thread.Start();
			thread.Join();
		}

		/// <summary>
		/// Needs a CUPS default printer of cups-pdf, which writes to ~/PDF.
		/// </summary>
		[Fact]
		public void PrintFileGivesAPdfPageWithThePicture()
		{
			Picture();
			string pdfs = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
			// A second of slack makes a PDF with a coarse time stamp in the same second still
			// count as new.
			DateTime start = DateTime.Now.AddSeconds(-1);
			SnapshotPrinter.PrintFile(dir, "snap.png", false);
			string pdf = null;
			// Polls up to 100 times at 200 ms, 20 s in all; the extra 500 ms before reading gives
			// the writer time to finish the file.
			for (int i = 0; i < 100 && pdf == null; i++, Thread.Sleep(200))
				foreach (string file in Directory.Exists(pdfs) ? Directory.GetFiles(pdfs, "*.pdf") : new string[0])
					if (File.GetLastWriteTime(file) > start)
						pdf = file;
			Thread.Sleep(500);
			string text = File.ReadAllText(pdf);
			// /Page not followed by s skips the /Pages tree object, so exactly one page object
			// must be present.
			Assert.Single(Regex.Matches(text, @"/Type\s*/Page[^s]"));
			Assert.Contains("/Image", text);

			// Printed again, a list whose last file is missing starts again at the first file. The
			// pages go to a preview controller here, not to the printer.
			SnapshotPrinter printer = new SnapshotPrinter();
			printer.ImageFilenames = new ArrayList(new string[] { Picture(), Path.Combine(dir, "missing.png") });
			// Reflection replaces the private PrintDocument's controller with a preview
			// controller, which only collects the pages.
			PreviewPrintController pages = new PreviewPrintController();
			((PrintDocument)typeof(SnapshotPrinter).GetField("printDocument", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(printer)).PrintController = pages;
			printer.Print(false);
			printer.Print(false);
			// Two calls must give two collected pages.
			Assert.Equal(2, pages.GetPreviewPageInfo().Length);
		}

		[Fact]
		public void TranslatesFromTheLanguageFileThenEnglishThenTheSourceText()
		{
			string prefix = Path.Combine(dir, "T_");
			// The log is needed for checking that the duplicate section was reported.
			new Logger(dir, "L_", 5);
			// Both contexts are named DlgA, so the second is a duplicate.
			File.WriteAllText(prefix + "de.ts", "<TS><context><name>DlgA</name><message><source>Hello</source><translation>Hallo</translation></message></context>"
				+ "<context><name>DlgA</name><message><source>Bye</source><translation>Tschuess</translation></message></context></TS>");
			File.WriteAllText(prefix + "en.ts", "<TS><context><name>DlgB</name><message><source>Hello</source><translation>Hi</translation></message></context></TS>");
			string lang = Environment.GetEnvironmentVariable("LANG");
			try
			{
				// No file exists for xx, so the English file is used; a context it lacks returns
				// the source text.
				Environment.SetEnvironmentVariable("LANG", "xx");
				new Translator(prefix);
				Assert.Equal("Hi", Translator.Translate("DlgB", "Hello"));
				Assert.Equal("Hello", Translator.Translate("DlgA", "Hello"));
				Environment.SetEnvironmentVariable("LANG", "de");
				new Translator(prefix);
				Assert.Equal("Hallo", Translator.Translate("DlgA", "Hello"));
				// The second DlgA is logged and skipped.
				Assert.Equal("Bye", Translator.Translate("DlgA", "Bye"));
				Assert.Contains("Init error section: <name>DlgA</name>", ReadLog());
			}
			finally
			{
				Environment.SetEnvironmentVariable("LANG", lang);
			}
		}

		static string ReadLog()
		{
			// FileShare.ReadWrite lets the log be read even while another handle has it open for
			// writing.
			using (StreamReader reader = new StreamReader(new FileStream(Logger.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		[Fact]
		public void LogsToADatedFileAndPrunesTheOldest()
		{
			string logs = Path.Combine(dir, "log");
			Directory.CreateDirectory(logs);
			// Five dated logs from the 1st to the 5th; with a limit of 3, the 2nd must be gone and
			// the 3rd must remain.
			for (int day = 1; day <= 5; day++)
				File.WriteAllText(Path.Combine(logs, "V_2020-01-0" + day + ".log"), "");
			new Logger(logs, "V_", 3);
			TimeMeassurement.SetTimeMeasurePoint("Camera", "Connect", "done");

			// The current log is named from the prefix and today's date.
			Assert.Equal(Path.Combine(logs, "V_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"), Path.GetFullPath(Logger.Path));
			Assert.False(File.Exists(Path.Combine(logs, "V_2020-01-02.log")));
			Assert.True(File.Exists(Path.Combine(logs, "V_2020-01-03.log")));
			Assert.Contains("[MainForm] TimeMeasurePoint", ReadLog());
			Assert.Contains("Camera->Connect: done", ReadLog());
		}

		[Fact]
		public void FileDatabaseIsCodedOnDiskWritesItsChangesBackAndSeesExternalEdits()
		{
			string file = Path.Combine(dir, "testvdb.xml");
			File.WriteAllText(file, "<system><devices><device id=\"1\"><name>Door</name></device></devices></system>");
			SystemDataFileClient db = new SystemDataFileClient(file);
			// Opening the file with the client rewrites it so the name no longer appears as plain
			// text.
			Assert.DoesNotContain("Door", File.ReadAllText(file));
			Assert.Equal("Door", db.GetElement("/system/devices/device[@id='1']/name"));

			// Setting a path that did not exist creates device 2.
			db.SetElement("/system/devices/device[@id='2']/name", "Gate");
			List<string> seen = new List<string>();
			// Subscribing reports the existing matches at once, in document order.
			db.Subscribe("/system/devices/device/name", (path, value) => seen.Add(path + "=" + value));
			Assert.Equal(new string[] { "/system/devices/device[@id='1']/name=Door", "/system/devices/device[@id='2']/name=Gate" }, seen);
			// Waits 1.5 s so the change reaches the file without Flush, then reads it through a
			// new client.
			Thread.Sleep(1500);
			Assert.Equal("Gate", new SystemDataFileClient(file).GetElement("/system/devices/device[@id='2']/name"));

			db.RemoveElement("/system/devices/device[@id='1']");
			db.Flush();
			bool ok = true;
			// A missing path makes GetElement clear ok.
			new SystemDataFileClient(file).GetElement("/system/devices/device[@id='1']/name", ref ok);
			Assert.False(ok);

			string changed = null;
			db.dbChangedByExternal += name => changed = name;
			// writeCrypt stores the copy in the same coded form, so the edited file can be read
			// like the client's own.
			EditExternally(file, copy => new SystemDataFileClient().writeCrypt(copy, "<system><devices><device id=\"3\"><name>Hall</name></device></devices></system>"));
			// Waits up to 5 s; the event passes only the file name, not the full path.
			for (int i = 0; i < 50 && changed == null; i++)
				Thread.Sleep(100);
			Assert.Equal("testvdb.xml", changed);
			Assert.Equal("Hall", db.GetElement("/system/devices/device[@id='3']/name"));
			db.Disconnect();
		}

		[Fact]
		public void ExternalEditReloadsTheTree()
		{
			string file = Path.Combine(dir, "cameras.xml");
			string device = "<device id=\"{0}\"><url>http://camera.invalid</url><group>{1}</group><camera id=\"1\"><name>Door</name></camera></device>";
			File.WriteAllText(file, "<system><devices>" + string.Format(device, 1, "A") + "</devices></system>");
			Form form = new Form();
			TreeView tree = new TreeView();
			form.Controls.Add(tree);
			form.Show();
			Database database = new Database(tree, file);
			Assert.Equal(1, tree.Nodes.Count);

			EditExternally(file, copy => File.WriteAllText(copy, "<system><devices>" + string.Format(device, 1, "A") + string.Format(device, 2, "B") + "</devices></system>"));
			// Pump rather than Sleep, so that work posted to the tree's thread can run and reload
			// the tree.
			for (int i = 0; i < 50 && tree.Nodes.Count == 1; i++)
				Pump(100);
			Assert.Equal(2, tree.Nodes.Count);
			((SystemDataFileClient)database.SystemData).Disconnect();
			form.Dispose();
		}
	}
}
