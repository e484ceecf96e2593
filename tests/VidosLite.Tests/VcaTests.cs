/*
 * Exercises the analysis view and both search sessions through their public members only. The
 * first test hosts a view in a shown form and drives its connection, configuration, tag and option
 * paths. It then checks that a disposed view can be collected. The second test runs an analysis
 * search to completion and to cancellation, then a configuration search, and then reads the
 * search-method table. One ManualResetEvent is reset before each search because the callbacks fire
 * on other threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Britetec.VidosLite;
using Xunit;

namespace VidosLite.Tests
{
	/// <summary>
	/// The analysis view and the searches, over the netConfigUm stand-in.
	/// </summary>
	public class VcaTests
	{
		[Fact]
		public void AnalysisViewConnectsAndKeepsConfiguration()
		{
			// With AlgorithmId.None no view is created, so callers must handle a null result.
			Assert.Null(VcaConfig.CreateVcaConfig(1, (uint)VcaConfig.AlgorithmId.None, "EN"));
			using (Form form = new Form())
			using (VcaConfig vc = VcaConfig.CreateVcaConfig(1, (uint)VcaConfig.AlgorithmId.SafeSens100, "EN")) {
				form.Controls.Add(vc);
				form.Show();
				vc.Level = 2;
				Assert.Equal(VcaConfig.DetectorModes.Object, vc.DetectorMode);
				Assert.Equal(0x2FF, vc.DisplayMode);
				string states = "";
				vc.ConnectionStateChanged += delegate(VcaConfig.ConnectionStates s) { states += s + "=" + vc.ConnectionState + " "; };
				List<DateTime> alarms = new List<DateTime>();
				vc.AlarmStateChanged += delegate(DateTime t, int flags, int alarmStates) { alarms.Add(t); };
				vc.Connect("rtsp://camera.invalid/", 1);
				vc.Disconnect();
				// Each handler also reads ConnectionState, so the string proves the property
				// already holds the new state when the event fires.
				Assert.Equal("Connecting=Connecting Online=Online Offline=Offline ", states);
				// The connect cycle must raise exactly one alarm, stamped in UTC within the last
				// five seconds.
				Assert.Single(alarms);
				Assert.InRange(alarms[0], DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);

				vc.Configuration = new byte[] { 1, 2, 3 };
				Assert.Equal(new byte[] { 1, 2, 3 }, vc.Configuration);
				byte[] tags = null;
				vc.ConfigTagChanged += delegate(byte[] t) { tags = t; };
				vc.SetConfigTags(new byte[] { 4, 5 });
				Assert.Equal(new byte[] { 4, 5 }, tags);

				// The non-ASCII path checks that option values round-trip unchanged. 0 means
				// success, and an unknown option reads back as null.
				Assert.Equal(0, vc.SetOption("HelpPath", "/usr/share/vca/hilfe-ü"));
				Assert.Equal("/usr/share/vca/hilfe-ü", vc.GetOption("HelpPath"));
				Assert.Null(vc.GetOption("Unknown"));

				vc.DetectorMode = VcaConfig.DetectorModes.Tamper;
				vc.BackgroundImage = new Bitmap(8, 8, PixelFormat.Format8bppIndexed);
				vc.Refresh();
			}
			// DisposedView is kept out of line so that no local here still refers to the view.
			// Collecting again after the finalizer wait frees objects that had to be finalized
			// first.
			WeakReference disposed = DisposedView();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			Assert.False(disposed.IsAlive);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static WeakReference DisposedView()
		{
			VcaConfig vc = VcaConfig.CreateVcaConfig(1, (uint)VcaConfig.AlgorithmId.SafeSens100, "EN");
			vc.Dispose();
			return new WeakReference(vc);
		}

		[Fact]
		public void SearchesReportInsideTheInterval()
		{
			DateTime t0 = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), t1 = t0.AddMinutes(5);
			List<DateTime> times = new List<DateTime>();
			List<int> progress = new List<int>();
			ManualResetEvent done = new ManualResetEvent(false);
			VcaSearchSession search = new VcaSearchSession();
			search.Url = "rtsp://camera.invalid/";
			search.Config = new byte[] { 1 };
			search.StartTime = t0;
			search.StopTime = t1;
			// Progress 100 marks completion and a negative value marks cancellation, and either
			// one ends the wait. The lock guards lists that a thread other than the test thread
			// fills.
			search.Event = delegate(DateTime t, int p, int alarm) {
				lock (times) { times.Add(t); progress.Add(p); }
				if (p == 100 || p < 0) done.Set();
			};
			search.Start();
			// Options are set after Start, so a running session must accept them.
			Assert.Equal(0, search.SetOption("Sensitivity", "5"));
			Assert.Equal("5", search.GetOption("Sensitivity"));
			Assert.True(done.WaitOne(5000));
			Assert.Equal(100, progress[progress.Count - 1]);
			Assert.All(times, t => Assert.InRange(t, t0, t1));

			// This session shares the first session's callback and lists, so only the last
			// progress entry belongs to this run.
			VcaSearchSession stopped = new VcaSearchSession { Config = search.Config, StartTime = t0, StopTime = t1, Event = search.Event };
			done.Reset();
			stopped.Start();
			stopped.Stop();
			Assert.True(done.WaitOne(5000));
			Assert.True(progress[progress.Count - 1] < 0);

			// The view is disposed right after its configuration is set, yet the search below must
			// still report that configuration.
			using (VcaConfig vc = VcaConfig.CreateVcaConfig(1, (uint)VcaConfig.AlgorithmId.SafeSens100, "EN")) {
				vc.Configuration = new byte[] { 7, 8 };
			}
			List<DateTime> configTimes = new List<DateTime>();
			List<byte[]> configs = new List<byte[]>();
			VcaConfigSearchSession configSearch = new VcaConfigSearchSession();
			configSearch.StartTime = t0;
			configSearch.StopTime = t1;
			configSearch.Event = delegate(DateTime t, byte[] c) {
				configTimes.Add(t); configs.Add(c);
				if (c == null) done.Set();
			};
			done.Reset();
			configSearch.Start();
			Assert.True(done.WaitOne(5000));
			// The stored configuration is reported at the interval start. A closing event with a
			// null configuration follows at a separate fixed time.
			Assert.Equal(new[] { t0, new DateTime(2000, 1, 1) }, configTimes);
			Assert.Equal(new byte[] { 7, 8 }, configs[0]);

			Hashtable methods = VcaConfig.GetSupportedSearchMethods((uint)VcaConfig.AlgorithmId.SafeSens100);
			Assert.Equal(3, methods.Count);
			Assert.Equal((uint)VcaConfig.AlgorithmId.BlockMotionDetector, methods["Motion"]);
		}
	}
}
