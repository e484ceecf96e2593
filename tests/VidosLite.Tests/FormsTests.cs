/*
 * Drives the program's custom WinForms controls in a real window on the test thread. Each test
 * builds a control, shows it through Show, and feeds it input by calling its protected On...
 * handlers, or WndProc, through reflection rather than through real mouse and keyboard events.
 * Raise, Mouse, Show and Find are shared by all the tests. The tests then check the visible state,
 * the raised events and, for the tab control, the painted pixels. Every test disposes its form at
 * the end, and test parallelization is turned off for the assembly, so no two window tests run at
 * once.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Reflection;
using System.Windows.Forms;
using Britetec.Forms;
using Britetec.VidosLite;
using Xunit;
using TreeView = Britetec.Forms.TreeView;
using TreeNode = Britetec.Forms.TreeNode;
using TabControl = Britetec.Forms.TabControl;
using TabPage = Britetec.Forms.TabPage;

namespace VidosLite.Tests
{
	[Collection("Windows")]
	public class FormsTests
	{
		/// <summary>
		/// Calls a control's protected On... handler, as the message loop does for real input.
		/// </summary>
		static void Raise(Control control, string handler, object args)
		{
			// GetMethod looks for the non-public instance overload whose only parameter is exactly
			// the runtime type of args, so a MouseEventArgs picks OnMouseDown(MouseEventArgs). If
			// no such overload exists, GetMethod returns null and the Invoke throws a
			// NullReferenceException.
			control.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null,
				new Type[] { args.GetType() }, null).Invoke(control, new object[] { args });
		}

		static void Mouse(Control control, string handler, int x, int y)
		{
			// Always a single left-button click with no wheel delta, at client coordinates x, y.
			Raise(control, handler, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
		}

		static Form Show(Control control)
		{
			Form form = new Form();
			form.StartPosition = FormStartPosition.Manual;
			// Fixed bounds at a set screen spot keep sizes and client-to-screen points the same in
			// every run.
			form.Bounds = new Rectangle(600, 300, 400, 300);
			form.Controls.Add(control);
			form.Show();
			// One pass of the message loop lets the new window create its handles and lay out
			// before any input is sent.
			Application.DoEvents();
			return form;
		}

		static T Find<T>(Control parent) where T : Control
		{
			// Only direct children are searched, not deeper descendants; the first match is
			// returned, or null if none.
			foreach (Control c in parent.Controls)
				if (c is T)
					return (T)c;
			return null;
		}

		[Fact]
		public void ComboBoxButtonDropsTheListAndAClickPicksTheItem()
		{
			ShadowComboBox combo = new ShadowComboBox();
			combo.Width = 150;
			combo.Items.AddRange(new string[] { "one", "two", "three" });
			int changed = 0;
			combo.SelectedIndexChanged += delegate { changed++; };
			Form form = Show(combo);
			ImageButton button = Find<ImageButton>(combo);

			Mouse(button, "OnMouseDown", 5, 5);
			Mouse(button, "OnMouseUp", 5, 5);
			ListBox list = null;
			// The drop list lives in a separate top-level window, so every open form is searched,
			// and the last form holding a ListBox wins.
			foreach (Form f in Application.OpenForms)
				list = Find<ListBox>(f) ?? list;
			Assert.Equal(3, list.Items.Count);
			Assert.True(list.Visible);

			// The mouse moves over row 1 before releasing there; y is two pixels below the row's
			// top edge, so both events fall inside row 1.
			Mouse(list, "OnMouseMove", 5, list.GetItemRectangle(1).Y + 2);
			Mouse(list, "OnMouseUp", 5, list.GetItemRectangle(1).Y + 2);
			// After the pick, the combo shows the item and SelectedIndexChanged has fired exactly
			// once. The list window has been disposed and the drop button is no longer checked.
			Assert.Equal("two", combo.Text);
			Assert.Equal(1, changed);
			Assert.True(list.IsDisposed);
			Assert.False(button.Checked);
			form.Dispose();
		}

		[Fact]
		public void PopupCancelCanVetoTheCloseByAnOutsideClick()
		{
			Form owner = Show(new Label());
			Label content = new Label();
			PopupWindowHelper helper = new PopupWindowHelper();
			helper.ShowPopup(content, owner, new Point(0, 0));
			// Taken once: the window manager may still move the owner after this.
			Point inside = owner.PointToScreen(new Point(200, 200));
			// The cursor is parked inside the owner, and the loop is pumped for about 300 ms
			// before the filter is called with a press.
			Cursor.Position = inside;
			for (DateTime end = DateTime.Now.AddMilliseconds(300); DateTime.Now < end; System.Threading.Thread.Sleep(20))
				Application.DoEvents();
			bool veto = true, closed = false;
			Point at = Point.Empty;
			helper.PopupCancel += delegate(object s, PopupCancelEventArgs e) { at = e.CursorLocation; e.Cancel = veto; };
			helper.PopupClosed += delegate { closed = true; };
			// The same message is handed straight to PreFilterMessage twice, without going through
			// the message queue.
			Message press = Message.Create(owner.Handle, 0x201, IntPtr.Zero, IntPtr.Zero);

			// With veto set, the PopupCancel handler records the cursor location and cancels, so
			// the popup stays open and its content is not disposed. The reported location must
			// equal the cursor position set above.
			helper.PreFilterMessage(ref press);
			Assert.Equal(inside, at);
			Assert.False(closed || content.IsDisposed);
			// Clearing the veto lets the same press close the popup, which raises PopupClosed and
			// disposes the content.
			veto = false;
			helper.PreFilterMessage(ref press);
			Assert.True(closed && content.IsDisposed);
			owner.Dispose();
		}

		[Fact]
		public void ImageButtonShowsATilePerStateAndTogglesWhenCheckable()
		{
			ImageButton button = new ImageButton();
			// The button takes the size of one state image from the named file, 23 by 23 here.
			button.Images = "Button_Hide.png";
			button.Checkable = true;
			string events = "";
			button.ButtonDown += delegate { events += "down "; };
			button.ButtonUp += delegate { events += "up "; };
			button.Click += delegate { events += "click "; };
			Form form = Show(button);
			Assert.Equal(new Size(23, 23), button.Size);
			// A strip with clear edges gives a button shaped to its opaque pixels.
			Bitmap strip = new Bitmap(40, 10);
			using (Graphics g = Graphics.FromImage(strip))
				g.FillRectangle(Brushes.Red, 2, 2, 6, 6);
			ImageButton shaped = new ImageButton(strip, null, 4);
			Assert.False(shaped.Region.IsVisible(0, 0));
			Assert.True(shaped.Region.IsVisible(5, 5));
			// A real click, through the control's message handling, raises Click once.
			int shapedClicks = 0;
			shaped.Click += delegate { shapedClicks++; };
			form.Controls.Add(shaped);
			// WndProc is looked up on Control, but Invoke dispatches virtually, so the button's
			// own override handles the messages.
			MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
			foreach (int message in new int[] { 0x201, 0x202 })
				wndProc.Invoke(shaped, new object[] { Message.Create(shaped.Handle, message, (IntPtr)(0x202 - message), (IntPtr)(5 << 16 | 5)) });
			Assert.Equal(1, shapedClicks);

			Raise(button, "OnMouseEnter", EventArgs.Empty);
			Assert.Equal(1, button.ImageIndex);
			// (11,11) is the middle of the 23 by 23 button.
			Mouse(button, "OnMouseDown", 11, 11);
			Assert.Equal(2, button.ImageIndex);
			Mouse(button, "OnMouseUp", 11, 11);
			Assert.True(button.Checked);
			Assert.Equal(5, button.ImageIndex);
			// A second press and release unchecks the button. The events string shows ButtonDown
			// only on the press that checks and ButtonUp only on the release that unchecks, with
			// Click raised on both releases.
			Mouse(button, "OnMouseDown", 11, 11);
			Mouse(button, "OnMouseUp", 11, 11);
			Assert.False(button.Checked);
			Assert.Equal("down click click up ", events);
			button.Enabled = false;
			Assert.Equal(3, button.ImageIndex);
			form.Dispose();
		}

		[Fact]
		public void ImagesEditorPicksAnImageByName()
		{
			// The editor is found the way the designer finds it, through the editor attribute of
			// the Images property.
			UITypeEditor editor = (UITypeEditor)TypeDescriptor.GetProperties(typeof(ImageButton))["Images"].GetEditor(typeof(UITypeEditor));
			// EditValue shows the ImageView dialog modally and blocks. A WinForms timer still
			// ticks inside that modal loop, so it can find the dialog, select another name and
			// press the dialog's accept button.
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate {
				foreach (Form f in Application.OpenForms)
					if (f is ImageView)
					{
						timer.Stop();
						Find<ListBox>(f).SelectedItem = "Button_Cancel.png";
						f.AcceptButton.PerformClick();
						return;
					}
			};
			timer.Start();
			// The returned value is the name picked in the dialog, not the value passed in.
			Assert.Equal("Button_Cancel.png", editor.EditValue(null, null, "Button_Apply.png"));
		}

		/// <summary>
		/// Builds Folder with children A, B and C, where B holds S, then a top-level Z. With Folder
		/// and B expanded, the shown rows are Folder, A, B, S, C, Z.
		/// </summary>
		static TreeView Tree(SelectionMode mode)
		{
			TreeView tree = new TreeView();
			tree.Size = new Size(200, 150);
			tree.SelectionMode = mode;
			TreeNode folder = new TreeNode("Folder");
			foreach (string name in new string[] { "A", "B", "C" })
				folder.Nodes.Add(new TreeNode(name));
			folder.Nodes.Item(1).Nodes.Add(new TreeNode("S"));
			tree.Nodes.Add(folder);
			tree.Nodes.Add(new TreeNode("Z"));
			return tree;
		}

		[Fact]
		public void TreeClickExpandsAndSelectsAndTheDownKeyGoesToTheNextShownRow()
		{
			TreeView tree = Tree(SelectionMode.One);
			int changed = 0;
			tree.SelectedNodesChanged += delegate { changed++; };
			Form form = Show(tree);
			// Coordinates below use y = k * row + row / 2, which is the middle of shown row k.
			int row = tree.LineHeight;

			// x 12 on row 0 hits Folder's expand glyph: the folder opens without being selected,
			// so changed stays 0.
			Mouse(tree, "OnMouseDown", 12, row / 2);
			Assert.True(tree.Nodes.Item(0).IsExpanded);
			Assert.Equal(0, changed);
			// With Folder open, row 2 is B (Folder, A, B), and a press and release at x 100
			// selects it.
			Mouse(tree, "OnMouseDown", 100, 2 * row + row / 2);
			Mouse(tree, "OnMouseUp", 100, 2 * row + row / 2);
			Assert.Equal("B", tree.SelectedNode.Text);
			Assert.Equal(1, changed);
			// x 22 on B's row is one indent deeper and opens B, so three Down keys walk S, C, Z.
			// That adds three selection changes, for a total of 4.
			Mouse(tree, "OnMouseDown", 22, 2 * row + row / 2);
			string path = "";
			for (int i = 0; i < 3; i++)
			{
				Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.Down));
				path += tree.SelectedNode.Text;
			}
			Assert.Equal("SCZ", path);
			Assert.Equal(4, changed);
			// Collapsing Folder and then clicking its text selects it; with its children hidden,
			// the next shown row is Z.
			Mouse(tree, "OnMouseDown", 12, row / 2);
			Mouse(tree, "OnMouseDown", 100, row / 2);
			Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.Down));
			Assert.Equal("Z", tree.SelectedNode.Text);
			// Six shown rows in a window of three: the keys scroll within the bar's range.
			Mouse(tree, "OnMouseDown", 12, row / 2);
			tree.Height = 3 * row;
			tree.Refresh();
			Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.End));
			Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.PageDown));
			Assert.Equal(4, tree.scrollBar.Value);
			Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.Home));
			Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.PageUp));
			Assert.Equal(0, tree.scrollBar.Value);
			form.Dispose();
		}

		[Fact]
		public void PressOnAnExtendedSelectionDragsItWholeAndAClickKeepsOne()
		{
			TreeView tree = Tree(SelectionMode.MultiExtended);
			object dragged = null;
			tree.ItemDrag += delegate(object s, ItemDragEventArgs e) { dragged = tree.SelectedNodes; };
			Form form = Show(tree);
			int y = 2 * tree.LineHeight + tree.LineHeight / 2;
			tree.Nodes.Item(0).IsExpanded = true;
			// (char)1 is the character Ctrl+A produces; in MultiExtended mode it selects all six
			// shown rows.
			Raise(tree, "OnKeyPress", new KeyPressEventArgs((char)1));
			Assert.Equal(6, tree.SelectedNodes.Count);

			// Pressing on a row that is already selected and moving 20 pixels starts ItemDrag with
			// the whole selection, the same collection instance. The selection narrows to B only
			// when the button is released.
			Mouse(tree, "OnMouseDown", 100, y);
			Mouse(tree, "OnMouseMove", 100, y + 20);
			Assert.Same(tree.SelectedNodes, dragged);
			Assert.Equal(6, tree.SelectedNodes.Count);
			Mouse(tree, "OnMouseUp", 100, y);
			Assert.Equal(1, tree.SelectedNodes.Count);
			Assert.Equal("B", tree.SelectedNodes.Item(0).Text);
			form.Dispose();
		}

		/// <summary>
		/// Builds a flat tree whose single column has the given type and direction (1 ascending, -1
		/// descending, as the cases below show), sorts it, and returns the node texts in order,
		/// separated by spaces.
		/// </summary>
		static string SortedBy(TreeView.DataTypeEn type, int sorting, params string[] texts)
		{
			TreeView tree = new TreeView();
			tree.AdvancedSorting = true;
			tree.ColumnDataType = new TreeView.DataTypeEn[] { type };
			tree.Sorting = sorting;
			foreach (string text in texts)
				tree.Nodes.Add(new TreeNode(text));
			tree.Sort();
			string result = "";
			foreach (TreeNode node in tree.Nodes)
				result += node.Text + " ";
			return result.Trim();
		}

		[Fact]
		public void IntegerAndIpColumnsSortByValue()
		{
			Assert.Equal("9 10 100", SortedBy(TreeView.DataTypeEn.Integer, 1, "100", "9", "10"));
			Assert.Equal("9.0.0.1 10.0.0.2 10.0.0.10", SortedBy(TreeView.DataTypeEn.IpAddress, 1, "10.0.0.10", "9.0.0.1", "10.0.0.2"));
			Assert.Equal("10.0.0.10 10.0.0.2 9.0.0.1", SortedBy(TreeView.DataTypeEn.IpAddress, -1, "10.0.0.2", "9.0.0.1", "10.0.0.10"));
		}

		[Fact]
		public void HeaderClickSortsThenReversesAndColumnsFollowTheWidth()
		{
			MultiColumnTreeView view = new MultiColumnTreeView(new string[] { "Name", "Nr" });
			view.Size = new Size(300, 200);
			view.View.AdvancedSorting = true;
			view.View.ColumnDataType = new TreeView.DataTypeEn[] { TreeView.DataTypeEn.String, TreeView.DataTypeEn.Integer };
			// Each node text holds both columns, separated by a tab.
			foreach (string text in new string[] { "b\t10", "a\t9", "c\t100" })
				view.Nodes.Add(new TreeNode(text));
			Form form = Show(view);
			// The 300-pixel width is split evenly, so the column tabs sit at 0 and 150.
			Assert.Equal(new int[] { 0, 150 }, view.View.ColumnTabs);

			// The press at x 200, y 10 hits the Nr header. The first click sorts that integer
			// column ascending (9 first), and the second reverses it (100 first).
			Mouse(view, "OnMouseDown", 200, 10);
			Assert.Equal("a\t9", view.Nodes.Item(0).Text);
			Mouse(view, "OnMouseDown", 200, 10);
			Assert.Equal("c\t100", view.Nodes.Item(0).Text);

			// A tab at 100 of 300, widened to 360, scales proportionally: 100 * 360 / 300 = 120.
			view.View.ColumnTabs[1] = 100;
			view.Width = 360;
			Assert.Equal(new int[] { 0, 120 }, view.View.ColumnTabs);
			form.Dispose();
		}

		[Fact]
		public void AddedPagesBecomeTabsAndAClickSelectsOne()
		{
			TabControl tabs = new TabControl();
			tabs.Size = new Size(300, 200);
			tabs.EnableSelection = true;
			Color[] colors = { Color.Red, Color.Lime, Color.Blue };
			foreach (Color color in colors)
			{
				TabPage page = new TabPage();
				// Tabs are 60 pixels wide, so x 90 falls in the second tab (60 to 119) and x 30 in
				// the first.
				page.TabWidth = 60;
				page.BackColor = color;
				tabs.Controls.Add(page);
			}
			Form form = Show(tabs);
			Assert.Equal(3, tabs.TabPages.Count);

			Mouse(tabs, "OnMouseDown", 90, 5);
			Assert.Equal(1, tabs.SelectedIndex);
			// The pixel at (90,10) must be the selected page's Lime and the one at (30,10) must
			// not, so the selected tab is drawn in its page's color.
			Bitmap shot = new Bitmap(300, 200);
			tabs.DrawToBitmap(shot, new Rectangle(0, 0, 300, 200));
			Assert.Equal(Color.Lime.ToArgb(), shot.GetPixel(90, 10).ToArgb());
			Assert.NotEqual(Color.Lime.ToArgb(), shot.GetPixel(30, 10).ToArgb());
			// A page added through TabPages, not Controls, is counted as well.
			tabs.TabPages.Add(new TabPage());
			Assert.Equal(4, tabs.TabPages.Count);
			form.Dispose();
		}
	}
}
