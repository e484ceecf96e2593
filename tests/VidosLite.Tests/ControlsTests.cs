/*
 * Tests the custom controls and helpers without user input. Mouse events are raised by invoking
 * the protected OnMouse methods through reflection, and controls are rendered with DrawToBitmap.
 * Results are judged by pixel colours or by the leftmost column holding a matching pixel. The
 * tests cover dragging a TrackBar and an InteractiveRectangle and painting the progress bar,
 * shadow containers, labels and the menu bar with its sub-menu. They also cover image resources,
 * DrawImageSizeToFit, TimeInterval arithmetic and CodingTypes lookups.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Britetec;
using Britetec.Forms;
using Britetec.VidosLite;
using Xunit;
using Appearance = Britetec.Appearance;
using MainMenu = Britetec.VidosLite.MainMenu;
using TrackBar = Britetec.Forms.TrackBar;

namespace VidosLite.Tests
{
	/// <summary>
	/// Sharing the xunit collection with DialogsTests keeps tests that touch WinForms state from
	/// running in parallel.
	/// </summary>
	[Collection("Windows")]
	public class ControlsTests
	{
		/// <summary>
		/// Raises the control's protected OnMouseDown, OnMouseMove or OnMouseUp with the left button.
		/// </summary>
		static void Mouse(Control c, string what, int x, int y)
		{
			// The method name is built from what, so only Down, Move and Up work; the event
			// carries the left button and one click.
			typeof(Control).GetMethod("OnMouse" + what, BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
		}

		static Bitmap Paint(Control c)
		{
			// A fresh bitmap the size of the control, so pixel coordinates are control
			// coordinates.
			Bitmap b = new Bitmap(c.Width, c.Height);
			c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
			return b;
		}

		/// <summary>
		/// The leftmost x with a pixel that matches, or -1.
		/// </summary>
		static int Find(Bitmap b, Predicate<Color> match)
		{
			// Scanning column by column makes the first hit the smallest x, whatever its y.
			for (int x = 0; x < b.Width; x++)
				for (int y = 0; y < b.Height; y++)
					if (match(b.GetPixel(x, y)))
						return x;
			return -1;
		}

		static bool White(Color c)
		{
			// The threshold also accepts anti-aliased, not quite white text pixels.
			return c.R > 200 && c.G > 200 && c.B > 200;
		}

		static void Pump(int milliseconds)
		{
			// Processes window messages until the time is up, sleeping 20 ms between rounds, so
			// queued timers, layouts and paints run.
			for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; System.Threading.Thread.Sleep(20))
				Application.DoEvents();
		}

		[Fact]
		public void TrackBarDragClampsSpeedLocksLowAndReturnsToZero()
		{
			TrackBar bar = new TrackBar();
			bar.Size = new Size(120, 30);
			bar.Minimum = -4;
			bar.Maximum = 4;
			bar.AutoReturn = true;
			bar.MinimumSpeed = -4;	// log2: -2
			bar.MaximumSpeed = 6;	// log2 2.58, rounded to 3
			// A press at the middle (x 60 of 120) dragged to the left edge clamps to the speed
			// limit -2, not to Minimum -4.
			Mouse(bar, "Down", 60, 5);
			Mouse(bar, "Move", 0, 5);
			Assert.Equal(-2, bar.Value);
			Mouse(bar, "Move", 119, 5);
			Assert.Equal(3, bar.Value);
			Mouse(bar, "Up", 119, 5);
			// With AutoReturn the release snaps back to 0 and leaves the speed unlocked.
			Assert.Equal(0, bar.Value);
			Assert.False(bar.SpeedFixed);

			// A vertical drag down the right edge locks the speed, so the release keeps 3.
			Mouse(bar, "Down", 119, 2);
			Mouse(bar, "Move", 119, 28);
			Mouse(bar, "Up", 119, 28);
			Assert.True(bar.SpeedFixed);
			Assert.Equal(3, bar.Value);
		}

		[Fact]
		public void InteractiveRectangleMovesResizesAndKeepsTheRatioAtCorners()
		{
			InteractiveRectangle r = new InteractiveRectangle();
			r.Size = new Size(200, 150);
			r.Min = new Size(10, 10);
			// A new control's marker is empty: hovering its corner and painting a border work.
			r.Border = 1;
			Mouse(r, "Move", 2, 2);
			Paint(r);
			r.MarkerRectangle = new Rectangle(50, 40, 100, 50);
			// Three drags must raise exactly three change events.
			int changed = 0;
			r.RectangleChanged += delegate { changed++; };
			// hover, press, drag, release: inside, on the right edge, on the bottom-right corner
			int[,] drags = { { 100, 65, 120, 75 }, { 170, 75, 190, 75 }, { 190, 100, 150, 130 } };
			// The first drag moves by (20, 10), so (50, 40) becomes (70, 50). The second pulls the
			// right edge 20 px, so the width goes from 100 to 120. The third moves the corner by
			// (-40, 30), making the width 80, and the height follows the current 120:50 ratio: 80
			// * 50 / 120 = 33.
			Rectangle[] expected = { new Rectangle(70, 50, 100, 50), new Rectangle(70, 50, 120, 50), new Rectangle(70, 50, 80, 33) };
			for (int i = 0; i < 3; i++)
			{
				Mouse(r, "Move", drags[i, 0], drags[i, 1]);
				Mouse(r, "Down", drags[i, 0], drags[i, 1]);
				Mouse(r, "Move", drags[i, 2], drags[i, 3]);
				Mouse(r, "Up", drags[i, 2], drags[i, 3]);
				Assert.Equal(expected[i], r.MarkerRectangle);
			}
			Assert.Equal(3, changed);
		}

		[Fact]
		public void ProgressbarShowsTheShareOfValueAtHeights16And30()
		{
			foreach (int height in new int[] { 16, 30 })
			{
				Progressbar bar = new Progressbar();
				// 100 of 200 is 50 %, so the fill ends near x 100: x 50 must show the fill colour
				// and x 150 the background.
				bar.Size = new Size(200, height);
				bar.Maximum = 200;
				bar.Value = 100;
				Bitmap b = Paint(bar);
				Assert.Equal(Color.FromArgb(40, 170, 40), b.GetPixel(50, height / 2));
				Assert.Equal(Color.FromArgb(50, 55, 65), b.GetPixel(150, height / 2));
				// The same 50 % with numbers whose difference times 100 exceeds the int range.
				bar.Maximum = 200000000;
				bar.Value = 100000000;
				Assert.Equal(Color.FromArgb(40, 170, 40), Paint(bar).GetPixel(50, height / 2));
			}
		}

		[Fact]
		public void FramedAndShadowedContainersAndLabelsPaint()
		{
			ShadowPanel panel = new ShadowPanel();
			panel.Border = 0;
			panel.Size = new Size(100, 80);
			Bitmap b = Paint(panel);
			// The corner shows the edge colour, and points 2 px from the right edge and 3 px from
			// the bottom show the same darker colour.
			Assert.Equal(Color.FromArgb(145, 145, 145), b.GetPixel(0, 0));
			Assert.Equal(Color.FromArgb(30, 34, 40), b.GetPixel(97, 40));
			Assert.Equal(Color.FromArgb(30, 34, 40), b.GetPixel(40, 76));

			ShadowBox box = new ShadowBox();
			box.Size = new Size(100, 50);
			b = Paint(box);
			Assert.Equal(Color.Black.ToArgb(), b.GetPixel(0, 0).ToArgb());
			Assert.Equal(Color.FromArgb(145, 145, 145), b.GetPixel(99, 49));

			ShadowToolbar toolbar = new ShadowToolbar();
			toolbar.Text = "Toolbar";
			b = Paint(toolbar);
			Assert.Equal(Appearance.LightEdgeColor, b.GetPixel(0, 0));
			// The first white column lies between x 10 and 20, so the title is indented from the
			// edge.
			Assert.InRange(Find(b, White), 10, 20);

			SimpleLabel label = new SimpleLabel();
			label.Size = new Size(300, 26);
			label.BackColor = Color.Black;
			label.ForeColor = Color.White;
			label.Text = "Label";
			Assert.InRange(Find(Paint(label), White), 6, 10);
		}

		[Fact]
		public void MenuBarLaysOutItemsHighlightsTheHoveredOneAndOpensItsSubMenu()
		{
			Form form = new Form();
			form.BackColor = Appearance.BackColor;
			MainMenu menu = new MainMenu();
			menu.Dock = DockStyle.Top;
			menu.ForeColor = Color.White;
			MenuItem print = new MenuItem("Print");
			MenuItem file = new MenuItem("File", new MenuItem[] { print });
			menu.MenuItems.AddRange(new MenuItem[] { file, new MenuItem("View", new MenuItem[] { new MenuItem("Fullscreen") }) });
			form.Controls.Add(menu);
			form.Show();
			// Pumping lets the shown form create its handles and lay out before the menu is
			// hovered.
			Pump(300);

			// A point right of the last item hovers the last item, View.
			Mouse(menu, "Move", menu.Width - 1, 5);
			Bitmap b = Paint(menu);
			// White pixels find File's text, and the green-dominant pixels find the hovered item.
			int fileX = Find(b, White), viewX = Find(b, delegate(Color c) { return c.G > 200 && c.R < 100; });
			Assert.InRange(fileX, 0, 3);
			Assert.True(viewX > 20, "View is laid out right of File: " + viewX);

			// An item added after the first paint is laid out at the next one.
			menu.MenuItems.Add(new MenuItem("Help"));
			Paint(menu);
			// Hovering past all items now hovers Help, which must lie right of View.
			Mouse(menu, "Move", menu.Width - 1, 5);
			Assert.True(Find(Paint(menu), delegate(Color c) { return c.G > 200 && c.R < 100; }) > viewX, "Help is laid out right of View");

			// ContextMenu.Show blocks while the sub-menu is open; a call posted from another thread
			// looks at it, then hides it through Mono's internal ContextMenu.Hide.
			ContextMenu shown = null;
			new System.Threading.Thread(delegate() {
				System.Threading.Thread.Sleep(300);
				form.BeginInvoke(new MethodInvoker(delegate {
					shown = print.GetContextMenu();
					if (shown != null)
						typeof(ContextMenu).GetMethod("Hide", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(shown, null);
				}));
			}).Start();
			// Sleeping first lets this press reach Show, whose loop then runs the posted call, so
			// shown is set once this line returns.
			Mouse(menu, "Down", 5, 5);
			Assert.NotNull(shown);
			Assert.Same(menu, shown.SourceControl);
			Assert.Same(file, print.Parent);
			form.Dispose();
		}

		[Fact]
		public void AppearanceLoadsImagesAndStripsFromResources()
		{
			Image image = Appearance.GetImage("speedbutton.png");
			// The strip is 70 by 14 pixels, and GetImageList cuts it into 14 by 14 squares: 70 /
			// 14 = 5 images.
			Assert.Equal(new Size(70, 14), image.Size);
			ImageList strip = Appearance.GetImageList("speedbutton.png");
			Assert.Equal(5, strip.Images.Count);
			Assert.Equal(new Size(14, 14), strip.ImageSize);
			Assert.Contains("speedbutton.png", Appearance.GetImageList());
			// An unknown name gives null rather than an exception.
			Assert.Null(Appearance.GetImage("missing.png"));
		}

		[Fact]
		public void DrawImageSizeToFitScalesWithBlackBars()
		{
			// A 2:1 red image drawn into a white square: the top rows become black bars and the
			// middle shows red.
			Bitmap image = new Bitmap(200, 100), target = new Bitmap(100, 100);
			using (Graphics g = Graphics.FromImage(image))
				g.Clear(Color.Red);
			using (Graphics g = Graphics.FromImage(target))
			{
				g.Clear(Color.White);
				DrawingUtils.DrawImageSizeToFit(g, image, new Rectangle(0, 0, 100, 100));
				Assert.Equal(Color.Black.ToArgb(), target.GetPixel(50, 10).ToArgb());
				Assert.Equal(Color.Red.ToArgb(), target.GetPixel(50, 50).ToArgb());
				// A null image paints the whole rectangle black.
				DrawingUtils.DrawImageSizeToFit(g, null, new Rectangle(0, 0, 100, 100));
				Assert.Equal(Color.Black.ToArgb(), target.GetPixel(50, 50).ToArgb());
			}
		}

		[Fact]
		public void TimeIntervalOperations()
		{
			DateTime t = new DateTime(2020, 1, 1);
			TimeInterval a = new TimeInterval(t, TimeSpan.FromHours(2));
			TimeInterval b = new TimeInterval(t.AddHours(1), TimeSpan.FromHours(2));
			// a covers 0 to 2 h and b covers 1 to 3 h. a holds its start but not its end, and an
			// interval starting at a's end does not intersect it.
			Assert.True(a.Contains(t));
			Assert.False(a.Contains(a.end));
			Assert.True(a.Intersects(b));
			Assert.False(a.Intersects(new TimeInterval(a.end, TimeSpan.FromHours(1))));
			// The overlap of a and b is 1 to 2 h.
			Assert.Equal(new TimeInterval(t.AddHours(1), t.AddHours(2)), a.And(b));
			// Grow(0.5) adds half the length, 1 h, on each side, giving -1 to 3 h.
			Assert.Equal(new TimeInterval(t.AddHours(-1), t.AddHours(3)), a.Grow(0.5));
			Assert.Equal(t.AddHours(1), a.Center);
			Assert.Equal(a, TimeInterval.FromCenterLength(t.AddHours(1), TimeSpan.FromHours(2)));
			TimeInterval days = TimeInterval.LastDays(2);
			Assert.Equal(TimeSpan.FromDays(2), days.Length);
			// LastDays ends at or after the current UTC time.
			Assert.True(days.Contains(DateTime.UtcNow));
		}

		[Fact]
		public void AndOfDisjointIntervalsIsEmptyAtTheLaterBegin()
		{
			DateTime t = new DateTime(2020, 1, 1);
			// 0 to 1 h and 3 to 4 h do not overlap.
			TimeInterval and = new TimeInterval(t, TimeSpan.FromHours(1)).And(new TimeInterval(t.AddHours(3), TimeSpan.FromHours(1)));
			Assert.Equal(new TimeInterval(t.AddHours(3), t.AddHours(3)), and);
		}

		[Fact]
		public void CodingTypesByNumberAndByName()
		{
			// Names match case-sensitively, so a lowercase name, like an unmapped number, gives
			// Unknown.
			Assert.Equal(CodingType.MPEG4, CodingTypes.GetType(2));
			Assert.Equal(CodingType.MPEG2, CodingTypes.GetType("MPEG2"));
			Assert.Equal("MPEG4", CodingTypes.GetTypeString(CodingType.MPEG4));
			Assert.Equal(CodingType.Unknown, CodingTypes.GetType(7));
			Assert.Equal(CodingType.Unknown, CodingTypes.GetType("mpeg2"));
		}
	}
}
