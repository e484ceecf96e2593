/*
 * Draws and manages a hierarchical, multi-column list as a custom-painted control. The nodes in
 * Nodes are laid out depth-first, one row of LineHeight pixels each, with children shown only
 * under expanded parents. Painting, click and hover hit testing, selection and keyboard movement
 * all repeat this walk, so a row index computed in one place matches the row drawn in another.
 * Either a built-in scroll bar or a Windows scroll bar sets the first visible row, and code tests
 * scrollBar for null to pick one. Selection lives on each node's IsSelected flag and in
 * SelectedNode and SelectedNodes, and changes raise SelectedNodesChanged.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

#endregion

namespace Britetec.Forms
{
	public class TreeView : Control
    {
        #region Class BaseComparer

        /// <summary>
        /// Base for the comparers that Sort passes to Array.Sort. Compare here reports every pair
        /// as equal; the subclasses read the node text of Column and apply SortOrder. A new
        /// comparer defaults to column 0, descending.
        /// </summary>
        private class BaseComparer : IComparer
		{	
			public virtual int Compare(	object x, object y )
			{
				return 0;
			}

            public SortOrder SortOrder
            {
                get
                {
                    return m_sortOrder;
                }
                set
                {
                    m_sortOrder = value;
                }
            }

			public int Column
			{
				get
				{
					return m_column;
				}
				set
				{
					m_column = value;
				}
			}

			protected SortOrder m_sortOrder = SortOrder.Descending;
			protected int m_column = 0;
		}

		#endregion

		#region Class StringComparer

		/// <summary>
		/// Orders nodes by string.Compare of the text in the chosen column. For descending order
		/// the result is negated, so "a" before "b" becomes "b" before "a".
		/// </summary>
		private class StringComparer : BaseComparer
		{
			public override int Compare( object x, object y )
			{
				int result = string.Compare( ((TreeNode)x).GetText(m_column), ((TreeNode)y).GetText(m_column) );
				if(m_sortOrder == SortOrder.Descending)
				{
					result *= -1;
				}
				return result;
			}
		}
		#endregion

        #region Class IntegerComparer

        private class IntegerComparer : BaseComparer
        {
            public override int Compare(object x, object y)
            {
                int result = 0;

                // Both cells are parsed with Convert.ToInt32. If either parse throws, for example
                // on empty or non-numeric text, the pair falls back to text comparison. So "9"
                // sorts before "10" numerically, while "n/a" against "9" is compared as text.
                // Descending order then negates whichever result was reached.
                try
                {
                    int x1 = Convert.ToInt32(((TreeNode)x).GetText(m_column));
                    int y1 = Convert.ToInt32(((TreeNode)y).GetText(m_column));
                    if (x1 < y1)
                    {
                        result = -1;
                    }
                    else if (x1 == y1)
                    {
                        result = 0;
                    }
                    else if (x1 > y1)
                    {
                        result = 1;
                    }
                }
                catch
                {
                    result = string.Compare(((TreeNode)x).GetText(m_column), ((TreeNode)y).GetText(m_column));
                }

                if (m_sortOrder == SortOrder.Descending)
                {
                    result *= -1;
                }
                return result;
            }
        }
        #endregion

        #region Class DoubleComparer

        private class DoubleComparer : BaseComparer
        {
            public override int Compare(object x, object y)
            {
                int result = 0;

                try
                {
                    double x1 = Convert.ToDouble(((TreeNode)x).GetText(m_column));
                    double y1 = Convert.ToDouble(((TreeNode)y).GetText(m_column));
                    if (x1 < y1)
                    {
                        result = -1;
                    }
                    else if (x1 == y1)
                    {
                        result = 0;
                    }
                    else if (x1 > y1)
                    {
                        result = 1;
                    }
                }
                catch
                {
                    result = string.Compare(((TreeNode)x).GetText(m_column), ((TreeNode)y).GetText(m_column));
                }

                if (m_sortOrder == SortOrder.Descending)
                {
                    result *= -1;
                }
                return result;
            }
        }

        #endregion

		#region Class DateTimeComparer

		private class DateTimeComparer : BaseComparer
		{
			public override int Compare( object x, object y )
			{
				int result = 0;

				// DateTime.Parse also follows the current culture. If either cell fails to parse,
				// both are compared as text before the descending negation.
				try
				{
					DateTime x1  =  DateTime.Parse( ((TreeNode)x).GetText(m_column) );
					DateTime y1  =  DateTime.Parse( ((TreeNode)y).GetText(m_column) );
					result = DateTime.Compare( x1, y1 );
				}
				catch
				{
					result = string.Compare( ((TreeNode)x).GetText(m_column), ((TreeNode)y).GetText(m_column) );
				}

				if(m_sortOrder == SortOrder.Descending)
				{
					result *= -1;
				}
				return result;
			}
		}

		#endregion

        #region Class IpAddressComparer
        private class IpAddressComparer : BaseComparer
        {
            public override int Compare( object x, object y )
            {
                int result = 0;
                IPAddress x1 = null, y1 = null;

                try
                {
                    // For descending order this comparer swaps the operands instead of negating
                    // the result, so the byte comparison below serves both orders.
                    if(m_sortOrder == SortOrder.Ascending)
                    {
                        x1 = IPAddress.Parse(((TreeNode)x).GetText(m_column));
                        y1 = IPAddress.Parse(((TreeNode)y).GetText(m_column));
                    }
                    else
                    {
                        x1 = IPAddress.Parse(((TreeNode)y).GetText(m_column));
                        y1 = IPAddress.Parse(((TreeNode)x).GetText(m_column));
                    }
                }
                catch
                {
                    // If either cell is not an address, the pair is compared as text in its
                    // original operand order. The result is therefore negated here for descending
                    // order, because no swap took place.
                    result = string.Compare(((TreeNode)x).GetText(m_column), ((TreeNode)y).GetText(m_column));
                    if(m_sortOrder == SortOrder.Descending)
                    {
                        result *= -1;
                    }
                    return result;
                }

                byte [] buffX = x1.GetAddressBytes();
                byte [] buffY = y1.GetAddressBytes();
                // An IPv4 address yields 4 bytes and an IPv6 address 16, so mixed families are
                // ordered by length. In ascending order every IPv4 address comes before every IPv6
                // one, and the operand swap reverses this for descending order.
                if(buffX.Length != buffY.Length)
                {
                    if(buffX.Length>buffY.Length)
                        return 1;
                    else
                        return -1;
                }

                for(int i=0;i<buffX.Length;i++)
                {
                    result=buffX[i].CompareTo(buffY[i]);
                    if(result!=0)
                        return result;
                }

                return result;
            }
        }

        #endregion

        #region enums

        /// <summary>
        /// Names the data type of a column. Sort reads it from ColumnDataType when AdvancedSorting
        /// is set, and CreateComparer maps each value to one comparer.
        /// </summary>
        public enum DataTypeEn
		{
			String,
			Integer,
			Double,
			DateTime,
            IpAddress,
		}

		/// <summary>
		/// Uses bit values so both modifiers can be held in m_keyState at once. OnKeyPress sets the
		/// bits and OnKeyUp clears them.
		/// </summary>
		private enum KeyState
		{
			Shift =   1,
			Control = 2,
		}

        #endregion
        
        #region Delegate
        
        /// <summary>
        /// Raised from the mouse handlers with the node under the pointer. It passes null when the
        /// pointer leaves the control or is over no row.
        /// </summary>
        public delegate void HoveredNodeChangedEvent(object sender, TreeNode newNode);
		public event HoveredNodeChangedEvent HoveredNodeChanged
		{
			// Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
			// calls do not lose a handler.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_hoveredNodeChanged += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				m_hoveredNodeChanged -= value;
			}
		}
        private HoveredNodeChangedEvent m_hoveredNodeChanged = null;
        
        #endregion Delegate

        #region Attributes

        /// <summary>
        /// Extra length in pixels of the horizontal stub that DrawNode draws from the parent's
        /// vertical guide toward a leaf.
        /// </summary>
        private const int LineHorOffset = 3;

        /// <summary>
        /// Holds the top-level nodes, where painting, hit testing and sorting all start. Sort
        /// assigns a new collection to this field, so a reference to the old collection taken
        /// earlier does not see the sorted order.
        /// </summary>
        public TreeNodeCollection Nodes;
		private TreeNode m_selectedNode = null;
		/// <summary>
		/// Created lazily by the selection code, so it stays null until the first selection.
		/// </summary>
		public TreeNodeCollection SelectedNodes;
        private ToolTip m_toolTip = null;
        private TreeNode m_hoveredNode = null;

        /// <summary>
        /// Holds the x positions in pixels of the text columns. Entry 0 is not used for drawing,
        /// since column 0 starts at the node's indent. The array length also caps how many
        /// tab-separated parts a node's text is split into.
        /// </summary>
        public int[] ColumnTabs;
		public DataTypeEn[] ColumnDataType;

		/// <summary>
		/// Row height in pixels. A value of 0 means UpdateInternals derives it from the font once;
		/// after that it stays fixed even if the font changes.
		/// </summary>
		public int LineHeight =	   0;
		public Color LineColor =   Color.DarkGray;
		public Color SelectColor = Appearance.TextBackColor;
		public Color SelectTextColor = Color.Black;
		public Color ZebraColor =  Color.FromArgb(89, 99, 113);

		public SelectionMode SelectionMode;
		/// <summary>
		/// Sort key, where the magnitude is the 1-based column and the sign is the order. So 3
		/// sorts column 2 ascending and -1 sorts column 0 descending. A value of 0 gives column -1,
		/// which with AdvancedSorting leaves the order unchanged.
		/// </summary>
		public int Sorting =          0;
		public bool AdvancedSorting = false;
        public bool ColIsIpAddress = false;
		private int m_visibleCount =  0;
		/// <summary>
		/// Index of the first visible row. Drawing and hit testing start their row count at its
		/// negative, so rows scrolled off the top get negative y positions.
		/// </summary>
		private int m_scrollPos;
		/// <summary>
		/// Every scroll path uses this bar when it is not null and winScrollBar otherwise. The two
		/// constructors and InitWindowsScrollBar each leave exactly one of the two set.
		/// </summary>
		public VScrollBar scrollBar;
		public System.Windows.Forms.VScrollBar winScrollBar;

		/// <summary>
		/// Set to false while SelectAt runs, so ClickNode and DoMultiselect skip their own
		/// repaints. SelectAt then repaints once if the selection changed.
		/// </summary>
		private bool updateUi = true;
		public bool ShowRootLines =  false;
		public bool PlainList =      false;
									  
		private System.ComponentModel.Container components = null;
		private Rectangle dragBoxFromMouseDown;
        /// <summary>
        /// Static lock taken by OnPaint and shared by every TreeView instance and by any other code
        /// that locks it. As a result, no two views draw their nodes at the same time.
        /// </summary>
        public static object tvlock = new object();
		
		/// <summary>
		/// A single NoWrap format shared by all instances for column text. A cell too long for its
		/// rectangle is cut at the rectangle's edge instead of wrapping onto a second line.
		/// </summary>
		private static StringFormat stringFormat = 
			new StringFormat( StringFormatFlags.NoWrap );
        
        #endregion

        #region Properties

        /// <summary>
        /// Number of whole rows that fit the control height, as computed by UpdateInternals.
        /// </summary>
        public int VisibleCount
        {
            get
            {
                return m_visibleCount;
            }
        }

        public TreeNode SelectedNode
        {
            get
            {
                return m_selectedNode;
            }
            set
            {
                // Setting the current node again does nothing. Otherwise the whole tree is walked
                // so that only the new node keeps IsSelected and SelectedNodes holds just that
                // node. Setting null leaves every flag cleared and the collection empty; a repaint
                // and SelectedNodesChanged follow in both cases.
                if (value != m_selectedNode)
                {
                    m_selectedNode = value;
                    if (SelectedNodes == null)
                        SelectedNodes = new TreeNodeCollection();
                    SelectedNodes.Clear();
                    foreach (TreeNode node in Nodes)
                        SelectNode(value, node);
                    Invalidate();
                    onSelectedNodesChanged();
                }
            }
        }

        /// <summary>
        /// Visits the node and all its descendants depth-first, expanded or not, so the selection
        /// flags of hidden children are cleared too.
        /// </summary>
        private void SelectNode(TreeNode selectedNode, TreeNode node)
        {
            if (selectedNode == node)
            {
                node.IsSelected = true;
                SelectedNodes.Add(node);
            }
            else
            {
                node.IsSelected = false;
            }
            foreach (TreeNode child in node.Nodes)
                SelectNode(selectedNode, child);
        }

        /// <summary>
        /// Reads and writes the text of the one ToolTip that the constructor creates for this
        /// control.
        /// </summary>
        public string ToolTip
        {
            get
            {
                return m_toolTip.GetToolTip(this);
            }
            set
            {
                m_toolTip.SetToolTip(this, value);
            }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// The parameterless constructor leaves winScrollBar null, so InitializeComponent adds the
        /// built-in scroll bar. Font is assigned before UpdateInternals because LineHeight is
        /// derived from the font height.
        /// </summary>
        public TreeView()
        {
			InitializeComponent();
            Font = DefaultFont;
			Nodes = new TreeNodeCollection();			
			m_scrollPos = 0;

			UpdateInternals();

			SetStyle( ControlStyles.AllPaintingInWmPaint | 
                ControlStyles.DoubleBuffer | 
                ControlStyles.UserPaint | 
                ControlStyles.ResizeRedraw | 
                ControlStyles.Selectable, true);

			SelectionMode = SelectionMode.One;

			// Hover tracking is wired through these events; the OnMouseMove override handles
			// dragging.
			MouseMove +=	new MouseEventHandler( TreeView_MouseMove );
			MouseLeave += new EventHandler( TreeView_MouseLeave );
            m_toolTip = new ToolTip();
		}

        /// <summary>
        /// Creates the Windows scroll bar before InitializeComponent, which then skips the built-in
        /// bar because winScrollBar is already set. With LargeChange 1 the bar's value can reach
        /// Maximum, which OnPaint sets to the number of scrollable rows.
        /// </summary>
        public TreeView(int i)
        {
            winScrollBar = new System.Windows.Forms.VScrollBar();
            winScrollBar.Dock = System.Windows.Forms.DockStyle.Right;
            winScrollBar.Location = new System.Drawing.Point(134, 0);
            winScrollBar.Maximum = 10;
            winScrollBar.Minimum = 0;
            winScrollBar.LargeChange = 1;
            winScrollBar.SmallChange = 1;
            winScrollBar.Size = new System.Drawing.Size(15, 150);
            winScrollBar.Value = 0;
            winScrollBar.ValueChanged += new System.EventHandler(this.onValueChanged);
            this.Controls.Add(winScrollBar);

            InitializeComponent();
            Font = DefaultFont;
            Nodes = new TreeNodeCollection();
            m_scrollPos = 0;

            UpdateInternals();

            SetStyle(ControlStyles.AllPaintingInWmPaint |
                ControlStyles.DoubleBuffer |
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.ContainerControl |
                ControlStyles.Selectable, true);

            SelectionMode = SelectionMode.One;

            MouseMove += new MouseEventHandler(TreeView_MouseMove);
            MouseLeave += new EventHandler(TreeView_MouseLeave);
            m_toolTip = new ToolTip();
        }

        /// <summary>
        /// Switches to a Windows scroll bar after construction. scrollBar must become null, because
        /// every scroll path checks it first and would otherwise keep using the removed bar.
        /// </summary>
        public void InitWindowsScrollBar()
        {
            if (scrollBar != null)
            {
                Controls.Remove(scrollBar);
                scrollBar = null;
            }

            winScrollBar = new System.Windows.Forms.VScrollBar();
            winScrollBar.Dock = System.Windows.Forms.DockStyle.Right;
            winScrollBar.Location = new System.Drawing.Point(134, 0);
            winScrollBar.Maximum = 10;
            winScrollBar.Minimum = 0;
            winScrollBar.LargeChange = 1;
            winScrollBar.SmallChange = 1;
            winScrollBar.Size = new System.Drawing.Size(17, 150);
            winScrollBar.Value = 0;
            winScrollBar.ValueChanged += new System.EventHandler(this.onValueChanged);
            this.Controls.Add(winScrollBar);

        }

        #endregion Constructors

        #region Methodes

        /// <summary>
        /// Recomputes VisibleCount for the new height. LineHeight is kept, because it is only
        /// derived while it is 0.
        /// </summary>
        protected override void OnResize(EventArgs e)
		{
			base.OnResize( e );
			UpdateInternals();
			Invalidate();
		}

		/// <summary>
		/// Rounds the font height to the nearest pixel, so 13.6 becomes 14. With that height a
		/// 150-pixel control shows 150 / 14 = 10 whole rows, and the partial row left over is not
		/// counted.
		/// </summary>
		private void UpdateInternals()
		{
			if(LineHeight == 0)
				LineHeight = (int)(Font.GetHeight() + 0.5);
			m_visibleCount = Height/LineHeight;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Adds the built-in scroll bar only when no Windows scroll bar exists yet, which is what
		/// lets the int constructor use the other bar.
		/// </summary>
		private void InitializeComponent()
		{
            this.SuspendLayout();

            if (winScrollBar == null)
            {
                // scrollBar
                this.scrollBar = new VScrollBar();
                this.scrollBar.Dock = System.Windows.Forms.DockStyle.Right;
                this.scrollBar.Location = new System.Drawing.Point(134, 0);
                this.scrollBar.Maximum = 10;
                this.scrollBar.Minimum = 0;
                this.scrollBar.Name = "scrollBar";
                this.scrollBar.Size = new System.Drawing.Size(15, 150);
                this.scrollBar.TabIndex = 0;
                this.scrollBar.Value = 0;
                this.scrollBar.ValueChanged += new System.EventHandler(this.onValueChanged);
                this.Controls.Add(this.scrollBar);
            }
			this.Name = "TreeView";
            this.ResumeLayout(false);
		}

        /// <summary>
        /// Draws one row and, when the node is expanded, its children below it. It returns the
        /// number of rows used so the caller can place the next sibling. At level 2 the expander
        /// box sits at x 30 and the text at x 40. The selection highlight also starts at 40 (20 +
        /// level * 10), and like the text it moves right past the icon.
        /// </summary>
        private int DrawNode(PaintEventArgs e, TreeNode node, int pos, int level)
        {
            // A node drawn for the first time is tied to this view, and VisibleCount is refreshed.
            if (node.TreeView == null)
            {
                node.TreeView = this;
                this.UpdateInternals();
            }

            int rows		= 1;
            int indent		= level * 10 + 10;
            int curPos		= pos * this.LineHeight;
            Brush textBrush = new System.Drawing.SolidBrush(this.ForeColor);
            Pen linePen = new System.Drawing.Pen(this.LineColor);

            // Draw selection
            if(node.IsSelected || node.IsDragSource)
            {
                int selStart = 20 + (level * 10);
                if (node.Icon != null)
                {
                    selStart += node.Icon.Width + (int)this.Font.Size;
                }

                // The highlight runs to the control's right edge. The text brush is replaced so
                // selected text uses SelectTextColor.
                using (Brush selectBrush = new System.Drawing.SolidBrush(this.SelectColor))
                    e.Graphics.FillRectangle(selectBrush, selStart, pos * this.LineHeight, this.Width, this.LineHeight);
                textBrush.Dispose();
                textBrush = new System.Drawing.SolidBrush(this.SelectTextColor);
            }

            // Draw expander
            if(node.Nodes.Count	> 0)
            {
                // Draws the expander as a 6x6 box centred on the row with a horizontal bar. A
                // vertical bar is added while the node is collapsed, giving a plus when collapsed
                // and a minus when expanded.
                int center = curPos + (this.LineHeight / 2) - 2;
                e.Graphics.DrawRectangle(linePen, indent, center, 6, 6);
                e.Graphics.DrawLine(linePen, indent + 2, center + 3, indent + 4, center + 3);
                if(!node.IsExpanded)
                    e.Graphics.DrawLine(linePen, indent + 3, center + 2, indent + 3, center + 4);
            }
            else if(level > 0 || this.ShowRootLines)
            {
                // Leaves below the root, and root leaves only with ShowRootLines, get a stub
                // starting at indent - 7. That is level * 10 + 3, the x where DrawNodes draws the
                // parent's vertical guide, and the stub ends at indent + 3.
                int center = curPos + (this.LineHeight / 2);
                int hindent = indent - 7;
                e.Graphics.DrawLine(linePen, hindent, center, hindent + TreeView.LineHorOffset + 7, center);
            }

            indent += 10;

            // PlainList places icons and text at x 0, while the expander and lines keep their
            // indent.
            if(this.PlainList)
                indent = 0;

            // Draw icon
            if (node.Icon != null)
            {
                e.Graphics.DrawImage(node.Icon, indent, curPos, node.Icon.Width, node.Icon.Height);

                // The overlay is drawn over the icon at the same origin and at its own size.
                if (node.OverlayIcon != null)
                    e.Graphics.DrawImage(node.OverlayIcon, indent, curPos, node.OverlayIcon.Width, node.OverlayIcon.Height);

                indent += node.Icon.Width + (int)this.Font.Size;
            }

            // Draw text using tabs
            if(this.ColumnTabs != null)
            {
                // The text is split into at most ColumnTabs.Length parts, so further tabs stay
                // inside the last part. With three tabs, "a\tb\tc\td" gives "a", "b" and "c\td".
                string[] text = node.Text.Split( "\t".ToCharArray(), ColumnTabs.GetLength(0) );
                for( int i = 0; i < text.Length; ++i )
                {
                    // Column 0 starts at the indent and later columns start at their tab. Each
                    // column is as wide as the gap to the next tab, and the last one runs to the
                    // right edge.
                    int x = i == 0 ? indent : this.ColumnTabs[i];
                    RectangleF rect = new RectangleF( x, curPos, Width - x, LineHeight );
                    if( i + 1 < text.Length )
                        rect.Width = ColumnTabs[i+1] - x;

                    // A control registered on the node for this column is moved into the cell in
                    // place of the text.
                    Control c = node.GetControl(i);
                    if (c != null)
                    {
                        drawEmbeddedControl(c, rect);
                    }
                    else
                        e.Graphics.DrawString(text[i], Font, textBrush, rect, stringFormat);
                }
            }
            else // Just draw the text
                e.Graphics.DrawString(node.Text, Font, textBrush, indent, curPos);
            textBrush.Dispose();
            linePen.Dispose();

            // Children start on the next row, and their row count is added so the result covers
            // the whole visible subtree.
            if(node.IsExpanded)
                rows += DrawNodes(e, node.Nodes, pos+1, level+1);

            return rows;
        }

        /// <summary>
        /// Draws siblings one after another, each below all rows of the previous one. For a child
        /// level it then draws the vertical guide from the top of the first row to the middle of
        /// the last sibling's row, where that sibling's stub is. The guide is skipped when the last
        /// sibling's row index is 0 or negative.
        /// </summary>
        private int DrawNodes(PaintEventArgs e, TreeNodeCollection nodes, int pos, int level)
        {
            int rows = 0;
            int lastStart = -1;

            foreach(TreeNode p in nodes)
            {
                lastStart = pos + rows;
                rows += DrawNode(e, p, pos + rows, level);
            }

            if(level > 0 && lastStart > 0)
            {
                int indent = level * 10 + 3;
                using (Pen linePen = new System.Drawing.Pen(this.LineColor))
                    e.Graphics.DrawLine(linePen,
                    indent, pos * this.LineHeight,
                    indent, lastStart * this.LineHeight + (this.LineHeight / 2));
            }

            return rows;
        }

        private static bool notDrawingEmbeddedControl=true;
        /// <summary>
        /// The static flag stays false while the control is added and moved, and during that time
        /// OnPaint of every TreeView returns at once. So a paint raised by these changes does not
        /// redraw the tree while a node is being drawn. A control is added to Controls only when
        /// its parent is not already this view.
        /// </summary>
        private void drawEmbeddedControl(Control c, RectangleF rf)
        {
            if (notDrawingEmbeddedControl)
            {
                notDrawingEmbeddedControl = false;
                if (c.Parent != this)
                {
                    Controls.Add(c);
                }
                c.Left = (int)rf.Left;
                c.Top = (int)rf.Top;
                notDrawingEmbeddedControl = true;
            }
        }

        private bool m_zebraCross = false;
        [DefaultValue(false)]
        public bool ZebraCross
        {
            get
            {
                return m_zebraCross;
            }
            set
            {
                m_zebraCross = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Stripes follow fixed client rows from y 0, using ZebraColor first and then BackColor,
        /// alternating. They do not move with scrolling, and the loop also fills a partly visible
        /// last row.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (ZebraCross)
            {
                Rectangle row = this.ClientRectangle;
                 
                row.Height = LineHeight;
                bool even = false;

                Brush backcolor = new SolidBrush(BackColor);
                Brush zcolor = new SolidBrush(ZebraColor);

                row.Y = 0;
                Brush toBrush;
                while (row.Top <= ClientRectangle.Bottom)
                {
                    toBrush = even ? backcolor : zcolor;
                    even = !even;

                    e.Graphics.FillRectangle(toBrush, row);
                    row.Y += LineHeight;
                }
                backcolor.Dispose();
                zcolor.Dispose();
            }
            else
            {
                base.OnPaintBackground(e);
            }
        }

        /// <summary>
        /// Drawing starts at row -m_scrollPos so that only rows from the scroll position down land
        /// inside the control. The returned row total sets the scroll range: with 25 rows and 10
        /// visible, Maximum becomes 25 - 10 + 1 = 16. When all rows fit, the bar is hidden and a
        /// nonzero position is reset to 0.
        /// </summary>
        protected override void OnPaint( PaintEventArgs e )
		{
            lock (tvlock) {
                base.OnPaint( e );
                // Skips drawing while drawEmbeddedControl is positioning a control.
                if(!notDrawingEmbeddedControl)
                    return;
                int row = DrawNodes( e, Nodes, -m_scrollPos, 0 );
        
                if(scrollBar != null)
                {
                    scrollBar.Visible = row >= m_visibleCount;
                    if(scrollBar.Visible)
                        scrollBar.Maximum = row - m_visibleCount + 1;
                    else if(m_scrollPos != 0)
                        scrollBar.Value = 0;
                }
                else
                {
                
                    winScrollBar.Visible = row >= m_visibleCount;
                    if(winScrollBar.Visible)
                        winScrollBar.Maximum = row - m_visibleCount + 1;
                    else if(m_scrollPos != 0)
                        winScrollBar.Value = 0;
                }
            }
		}
        
        #region SelectedNodes Changed

        public event EventHandler SelectedNodesChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_selectedNodesChanged += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				m_selectedNodesChanged -= value;
			}
		}
		private EventHandler m_selectedNodesChanged;

		/// <summary>
		/// Called by the SelectedNode setter, by SelectAt when the selection changed and by a
		/// deferred mouse-up. Ctrl+A selection in OnKeyPress does not call it.
		/// </summary>
		protected void onSelectedNodesChanged()
		{
			if(m_selectedNodesChanged != null)
			{
				m_selectedNodesChanged(this, EventArgs.Empty);
			}
		}

        #endregion SelectedNodes Changed

        #region Selection area
        
        /// <summary>
        /// Clears IsSelected at every depth, leaving SelectedNodes and SelectedNode as they are.
        /// OnMouseUp relies on this to drop flags without rebuilding the collections.
        /// </summary>
        private void DeselectAll(TreeNodeCollection tn)
		{
			foreach(TreeNode tnC in tn)
			{
				tnC.IsSelected = false;
				DeselectAll(tnC.Nodes);
			}
		}

		/// <summary>
		/// Assigning null through the setter raises SelectedNodesChanged when a node was selected.
		/// When SelectedNode is already null the setter does nothing, which happens after
		/// multiselect clicks, so the collection and flags are cleared here as well.
		/// </summary>
		public void DeselectAll()
		{
			this.SelectedNode = null;
			if(this.SelectedNodes != null)
				this.SelectedNodes.Clear();
			DeselectAll(this.Nodes);
			if(this.updateUi)
				this.Invalidate();
		}

		/// <summary>
		/// Adds every node at every depth, expanded or not, to SelectedNodes in depth-first order.
		/// The Ctrl+A caller clears the collection first so nothing is listed twice.
		/// </summary>
		private void selectAll(TreeNodeCollection tn)
		{
			if(this.SelectedNodes == null)
				this.SelectedNodes = new TreeNodeCollection();
			foreach(TreeNode tnC in tn)
			{
				tnC.IsSelected = true;
				this.SelectedNodes.Add(tnC);
				selectAll(tnC.Nodes);
			}
		}

		/// <summary>
		/// Walks all nodes depth-first, using the ref arguments as state shared across recursion.
		/// Meeting start first nulls it, and nodes are selected until end is met and nulled.
		/// Meeting end first moves the anchor into end, so selection runs from the clicked node to
		/// the anchor. If start is null from the outset, the range starts at the first node.
		/// </summary>
		private void selectRange(TreeNodeCollection tn, 
            ref TreeNode start,
            ref TreeNode end)
		{
			foreach(TreeNode tnC in tn)
			{
				if(tnC == start)
					start = null;
				if(tnC == end && start != null)
				{
					end = start;
					start = null;
				}
				if(start == null && end != null)
				{
					tnC.IsSelected = true;
					this.SelectedNodes.Add(tnC);
				}
				if(tnC == end)
					end = null;
				selectRange(tnC.Nodes, ref start, ref end);
			}
		}

		/// <summary>
		/// Anchor for Shift-click ranges. A plain click in DoMultiselect and the end of a plain
		/// click in OnMouseUp set it.
		/// </summary>
		private TreeNode m_selectReference = null;
        private TreeNode m_singleSelect = null;// keeps track of which node to select while not dragging
        /// <summary>
        /// Set by a plain left press on an already selected node in MultiExtended mode, so that
        /// OnMouseUp performs the click instead of OnMouseDown.
        /// </summary>
        private bool deferSelect = false;
		private KeyState m_keyState;

		/// <summary>
		/// Runs only for MultiExtended clicks made at level 0 or deeper. The switch matches
		/// ModifierKeys exactly, so a Ctrl+Shift or Alt click changes no selection and only
		/// repaints.
		/// </summary>
		private void DoMultiselect(TreeNode node)
		{
			if(this.SelectedNodes == null)
				this.SelectedNodes = new TreeNodeCollection();
			switch( Control.ModifierKeys )
			{
				case Keys.None:
                    // A plain click on a node that is already selected reduces the selection to
                    // that node and records it in m_singleSelect for OnMouseUp to finish.
                    if (node.IsSelected)
                    {
                        DeselectAll();

                        m_selectReference = node;
                        this.SelectedNodes.Add(node);
                        node.IsSelected = true;
                        m_singleSelect = node;
                        return;
                    }
                    else
                    {
                        DeselectAll();
                        m_selectReference = node;
                        this.SelectedNodes.Add(node);
                        node.IsSelected = true;
                    }

                    break;

                // Ctrl toggles this one node and leaves the anchor unchanged.
                case Keys.Control:
					node.IsSelected = !node.IsSelected;
					if(node.IsSelected)
						this.SelectedNodes.Add(node);
					else
						this.SelectedNodes.Remove(node);				
					break;
				
                // Shift selects from the anchor to the clicked node in walk order. The copy tn is
                // passed because selectRange nulls its ref arguments, which would otherwise clear
                // the anchor.
                case Keys.Shift:
					this.DeselectAll();
					TreeNode tn = m_selectReference;					
					this.selectRange(this.Nodes, ref tn, ref node);
					break;
			}
			if(this.updateUi)
				this.Invalidate();
		}

		public void SelectAt(Point pos)
		{
			SelectAt(pos, -1000);
		}

		private void SelectAt(Point pos, int level)
		{
			this.updateUi = false;
			// The old SelectedNode and the result of MemberwiseClone on SelectedNodes are kept to
			// decide afterwards whether to repaint and raise the event.
			TreeNode tn = this.SelectedNode;
			TreeNodeCollection tnc = this.SelectedNodes == null ? null : (TreeNodeCollection)this.SelectedNodes.MemberwiseClone();
			// The level of -1000 that the public SelectAt passes gives a very negative expander
			// limit, so the click can never toggle expansion. It also turns off DoMultiselect,
			// which needs level >= 0.
			int row = this.ClickNodes(pos, this.Nodes, -m_scrollPos, level);
			// ClickNodes returns the number of visible rows, and a click below the last row clears
			// the selection. For example, with 5 rows, no scrolling and LineHeight 14, any y above
			// 70 clears it.
			if(pos.Y > (row - m_scrollPos) * this.LineHeight)
				this.DeselectAll();
			// A change is a different SelectedNode, or a new SelectedNode when none existed
			// before, unless SelectedNodes already held exactly that node.
			bool changed = tn != null && this.SelectedNode != tn;
			if(this.SelectedNode != null && tn == null)
			{
				if(!(tnc != null && tnc.Count == 1 && tnc.Item(0) == this.SelectedNode))
					changed = true;
			}
			// A multiselect click changes SelectedNodes alone.
			if(!changed && !SameNodes(tnc, this.SelectedNodes))
				changed = true;
			this.updateUi = true;
			if(changed)
			{
				this.Invalidate();
				this.onSelectedNodesChanged();
			}
		}

		/// <summary>
		/// Compares the two collections by reference, position by position, so order matters. A
		/// null collection counts as equal to an empty one.
		/// </summary>
		private static bool SameNodes(TreeNodeCollection a, TreeNodeCollection b)
		{
			int count = a == null ? 0 : a.Count;
			if(count != (b == null ? 0 : b.Count))
				return false;
			for(int i = 0; i < count; i++)
				if(a.Item(i) != b.Item(i))
					return false;
			return true;
		}

		/// <summary>
		/// Walks visible rows in drawing order, advancing pos once per row, and counts the selected
		/// nodes whose row contains the point's y. The x coordinate is ignored, so any point across
		/// the row's width counts.
		/// </summary>
		private int IsSelectedAt(Point point, TreeNode node, ref int pos)
		{
			int count = 0;
			int curPos = pos * this.LineHeight;
			if(point.Y >= curPos && point.Y < curPos + this.LineHeight && node.IsSelected)
				count ++;
			pos ++;
			if(node.IsExpanded)
				count += IsSelectedAt(point, node.Nodes, ref pos);
			return count;
		}

		private int IsSelectedAt(Point point, TreeNodeCollection nodes, ref int pos)
		{
			int count = 0;
			foreach(TreeNode tn in nodes)
				count += IsSelectedAt(point, tn, ref pos);
			return count;
		}

		public bool IsSelectedAt(Point point)
		{
			int pos = -m_scrollPos;
			return this.IsSelectedAt(point, this.Nodes, ref pos) > 0;
		}

        #endregion Selection Area

        #region Mouse Over
        
        /// <summary>
        /// Fires once with null when the pointer leaves while a node is hovered. Nothing fires if
        /// no node was hovered.
        /// </summary>
        private void TreeView_MouseLeave(object sender, EventArgs e)
        {
            if (m_hoveredNodeChanged != null && m_hoveredNode != null)
            {
                m_hoveredNode = null;
                m_hoveredNodeChanged(this, m_hoveredNode);
            }
        }

        /// <summary>
        /// Hit testing runs only while a handler is attached. The hovered node is found again from
        /// scratch each time, and the event fires only when it differs from the previous one.
        /// </summary>
        private void TreeView_MouseMove(object sender, MouseEventArgs e)
        {
            if(m_hoveredNodeChanged != null)
            {
                TreeNode lastHovered = m_hoveredNode;
                m_hoveredNode        = null;
                Point point          = new Point(e.X, e.Y);
				    
                // Level -1000 makes the expander limit level * 10 + 20 negative, so hovering never
                // toggles a node.
                HoverNodes( point, Nodes, -m_scrollPos, -1000 );
                if (lastHovered != m_hoveredNode)
                m_hoveredNodeChanged(this, m_hoveredNode);
            }
        }

		/// <summary>
		/// Returns the node's row plus all visible descendant rows, which HoverNodes uses to place
		/// the next sibling. Rows are matched by y alone, and descendants are checked before the
		/// node itself.
		/// </summary>
		private int HoverNode(Point point, TreeNode node, int pos, int level)
		{
			int count = 1;
			if(node.IsExpanded)
				count += this.HoverNodes(point, node.Nodes, pos + 1, level + 1);
			int curPos = pos * this.LineHeight;
			if(point.Y >= curPos && point.Y < curPos + this.LineHeight)
			{
				if(point.X < level * 10 + 20)
					node.IsExpanded = !node.IsExpanded;
				else if(this.m_hoveredNode != node)
					this.m_hoveredNode = node;
			}
			return count;
		}

		private int HoverNodes(Point point, TreeNodeCollection nodes, int pos, int level)
		{
			int count = 0;
			// durchlaufe ich alle übergebenen Nodes dieser Ebene
			foreach(TreeNode node in nodes)
				// zähle die (evtl. expandierten) Einträge nach unten (in dieser und den Unterebenen), wenns welche sind 
				count += this.HoverNode(point, node, pos + count, level);
			return count;
		}

		#endregion Mouse Over

		#region Clicking and expanding trees

		/// <summary>
		/// A click left of level * 10 + 20 toggles expansion. At level 1 that means x below 30,
		/// which covers the indent and the expander box at x 20 to 26.
		/// </summary>
		private int ClickNode(Point point, TreeNode node, int pos, int level)
		{
			int count = 1;

			// Expand/contract node if the point is in our area
			if(node.IsExpanded)
				count += this.ClickNodes(point, node.Nodes, pos + 1, level + 1);
			int curPos = pos * this.LineHeight;
			if(point.Y >= curPos && 
			   point.Y < curPos + this.LineHeight)
			{
				// Expand tree? 
				if(point.X < level * 10 + 20)
				{
					node.IsExpanded = !node.IsExpanded;
					if(this.updateUi)		// Repaint
                    {
                        Invalidate();
                    }
                }
				else
				{
					// Do multiselect?
					if(this.SelectionMode == SelectionMode.MultiExtended && level >= 0)
						DoMultiselect(node);
					// Ok just clicked a node lets do the old selection				
					else if(this.SelectedNode != node)		// Just select
					{
						if(m_selectedNode != null)
						{
							if(updateUi)		// Repaint
								Invalidate();
							m_selectedNode.IsSelected = false;								
						}
					    node.IsSelected = true;
						m_selectedNode = node;		
						if(this.SelectedNodes == null)
							this.SelectedNodes = new TreeNodeCollection();
						this.SelectedNodes.Clear();
						this.SelectedNodes.Add(node);
						if(updateUi)		// Repaint
							this.Invalidate( Rectangle.FromLTRB( 0, curPos, Width, curPos + LineHeight), false );
						node.onClick();
					}
				}
			}
			return count;
		}

		/// <summary>
		/// Each sibling is tested at pos plus the rows used by the earlier siblings and their
		/// expanded children. If the first sibling is expanded with two children it returns 3, so
		/// the second sibling is tested at pos + 3.
		/// </summary>
		private int ClickNodes(Point point, TreeNodeCollection nodes,
			int pos, int level)
		{
			int count = 0;
			foreach(TreeNode node in nodes)
				count += this.ClickNode(point, node, pos + count, level);
			return count;			   
		}

		/// <summary>
		/// With on set, each node's drag-source flag copies its selection flag at every depth; with
		/// on cleared, every flag is turned off. DrawNode paints drag sources with the selection
		/// colours.
		/// </summary>
		public void MarkDragSources( bool on )
		{
			MarkDragSource( Nodes, on );
		}
		
		private void MarkDragSource(TreeNodeCollection nodes, bool on)
		{
			foreach(TreeNode node in nodes)
			{				
				node.IsDragSource = on ? node.IsSelected : false;
				if(node.Nodes.Count > 0)
					MarkDragSource(node.Nodes, on);
			}		
		}

		#endregion Clicking and Expanding

		#region Retrieving node area

		/// <summary>
		/// Column 0 starts at x 0, and column 1 starts where DrawNode puts the text, past the
		/// expander and the icon. Columns 2 and up start at their tab when ColumnTabs covers them;
		/// any other column starts at 0. The row counter advances once per node at every depth,
		/// expanded or not. A zero-width rectangle means the node was not found, and the recursion
		/// uses it to report failure.
		/// </summary>
		private Rectangle GetNodeArea(TreeNode target, TreeNodeCollection nodes, 
			int column, int level, ref int pos)
		{
			foreach(TreeNode node in nodes)
			{
				if(node == target)
				{
					int x = 0;
					if(column == 1)
					{
						x = level * 10 + 20;
						if(node.Icon != null)
							x += node.Icon.Width + (int)Font.Size;						
					}
					if(column > 1 && this.ColumnTabs != null 
						&& column < this.ColumnTabs.Length)
					{
						x = this.ColumnTabs[column];
					}
					return new Rectangle(x, pos * LineHeight, Width - x, LineHeight);
				}
				pos ++;
				if(Nodes.Count > 0)
				{
					Rectangle rect = GetNodeArea(target, node.Nodes, column, 
						level + 1, ref pos);
					if(rect.Width > 0)
						return rect;
				}
			}
			return new Rectangle(0,0,0,0);
		}

		public Rectangle GetNodeArea(TreeNode node, int column)
		{
			// Rows are counted from the scroll position, so a node above the view gets a negative
			// y.
			int pos = -m_scrollPos;
			return this.GetNodeArea(node, this.Nodes,
				column, 0, ref pos);
		}

		#endregion

		#region Sorting

		/// <summary>
		/// Without AdvancedSorting every level uses the date comparer. With it, the column's entry
		/// in ColumnDataType picks the comparer, and String is used when that array is missing or
		/// too short. An exception while sorting is swallowed and leaves that level in its old
		/// order. Every node is then tied to this view and its children sorted the same way.
		/// </summary>
		private void Sort(ref TreeNodeCollection nodes)
		{
			try
			{
                IComparer comparer = null;

                if(AdvancedSorting == false)
                    comparer             = CreateComparer(DataTypeEn.DateTime);
                else
                {
				    // With Sorting 0 the column is -1 and no comparer is made. The levels keep
				    // their order, but nodes are still tied to this view.
				    int column = Math.Abs(Sorting)-1;
                    if(column >= 0)
                    {
                        if(ColumnDataType == null || column >= ColumnDataType.Length)
				            comparer = CreateComparer(DataTypeEn.String);
                        else
                            comparer = CreateComparer(ColumnDataType[column]);
				    }
                }
                if(comparer != null)
                {
					TreeNode [] nodeArray= new TreeNode[nodes.Count];
					nodes.CopyTo(nodeArray, 0);
					Array.Sort(nodeArray, comparer);
					// Because the collection is passed by ref, the sorted collection replaces the
					// field itself: this.Nodes at the top and each node's Nodes below.
					nodes = new TreeNodeCollection(nodeArray);
                }
            }
			catch(Exception)
			{
			}
			foreach(TreeNode node in nodes)
			{
				node.TreeView = this;
				if(node.Nodes.Count > 0)
					Sort(ref node.Nodes);
			}
		}

        /// <summary>
        /// The column is Math.Abs(Sorting) - 1; a positive Sorting means ascending, and zero or
        /// negative means descending. Sorting -2 therefore gives column 1, descending. Any data
        /// type not listed falls to the string comparer.
        /// </summary>
        private IComparer CreateComparer(DataTypeEn dataType)
        {
            IComparer comparer = null;

            switch(dataType)
            {
                case DataTypeEn.DateTime:
                    comparer = new DateTimeComparer();
                    ((DateTimeComparer)comparer).Column = Math.Abs(Sorting)-1;
                    if(Math.Sign(Sorting) > 0)
                    {
                        ((DateTimeComparer)comparer).SortOrder = SortOrder.Ascending;
                    }
                    else
                    {
                        ((DateTimeComparer)comparer).SortOrder = SortOrder.Descending;
                    }
                    break;
                case DataTypeEn.Integer:
                    comparer = new IntegerComparer();
                    ((IntegerComparer)comparer).Column = Math.Abs(Sorting)-1;
                    if(Math.Sign(Sorting) > 0)
                    {
                        ((IntegerComparer)comparer).SortOrder = SortOrder.Ascending;
                    }
                    else
                    {
                        ((IntegerComparer)comparer).SortOrder = SortOrder.Descending;
                    }
                    break;
                case DataTypeEn.Double:
                    comparer = new DoubleComparer();
                    ((DoubleComparer)comparer).Column = Math.Abs(Sorting)-1;
                    if(Math.Sign(Sorting) > 0)
                    {
                        ((DoubleComparer)comparer).SortOrder = SortOrder.Ascending;
                    }
                    else
                    {
                        ((DoubleComparer)comparer).SortOrder = SortOrder.Descending;
                    }
                    break;
				case DataTypeEn.IpAddress:
                    comparer = new IpAddressComparer();
                    ((IpAddressComparer)comparer).Column = Math.Abs(Sorting)-1;
                    if(Math.Sign(Sorting) > 0)
                    {
                        ((IpAddressComparer)comparer).SortOrder = SortOrder.Ascending;
                    }
                    else
                    {
                        ((IpAddressComparer)comparer).SortOrder = SortOrder.Descending;
                    }
                    break;
                case DataTypeEn.String:
                default:
                    comparer = new StringComparer();
                    ((StringComparer)comparer).Column = Math.Abs(Sorting)-1;
                    if(Math.Sign(Sorting) > 0)
                    {
                        ((StringComparer)comparer).SortOrder = SortOrder.Ascending;
                    }
                    else
                    {
                        ((StringComparer)comparer).SortOrder = SortOrder.Descending;
                    }
                    break;
            }

            return comparer;
        }

		/// <summary>
		/// Simple sorting
		/// </summary>
		public void Sort()
		{
			// Sorts every level starting at the root collection. No repaint is requested here.
			this.Sort(ref this.Nodes);
		}

        #endregion Sorting

        #region Events
        
        /// <summary>
        /// A left press is a click at level 0, so it can toggle an expander as well as select. A
        /// plain press on a node of an extended selection is deferred to the mouse-up, so a drag
        /// takes the whole selection. A press that leaves a node selected under the pointer arms
        /// the drag box for ItemDrag.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus first lets the following keystrokes reach the key handlers.
            Focus();
            if(e.Button == MouseButtons.Left)
            {
                Point pos = new Point(e.X, e.Y);
                deferSelect = SelectionMode == SelectionMode.MultiExtended
                    && Control.ModifierKeys == Keys.None && this.IsSelectedAt(pos);
                if(!deferSelect)
                    this.SelectAt(pos, 0);
                Size dragSize = SystemInformation.DragSize;
                // The drag box is the system drag size centred on the press point. It is checked
                // after the selection change, so a press that has just selected a node can start a
                // drag at once.
                dragBoxFromMouseDown = this.IsSelectedAt(pos)
                    ? new Rectangle(new Point(e.X - dragSize.Width / 2, e.Y - dragSize.Height / 2), dragSize)
                    : Rectangle.Empty;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if(e.Button == MouseButtons.Left)
            {
                if(deferSelect)
                {
                    // Replays the deferred press at level 0. On a selected node, DoMultiselect
                    // reduces the selection to that node. The event is raised without comparing
                    // the old and new selection.
                    int row = this.ClickNodes(new Point(e.X, e.Y), this.Nodes, -m_scrollPos, 0);
                    if(e.Y > row * this.LineHeight)
                        this.DeselectAll();
                    this.onSelectedNodesChanged();
                }

                // Finishes a plain click on a selected node. All flags are cleared and the node is
                // flagged again and becomes the Shift anchor, while SelectedNodes stays as
                // DoMultiselect built it.
                if(m_singleSelect != null && m_singleSelect.IsSelected)
                {
                    DeselectAll(this.Nodes);

				    m_selectReference = m_singleSelect;
				    m_singleSelect.IsSelected = true;
                    m_singleSelect = null;
                    if(this.updateUi)
					    this.Invalidate();
                }

                // Clearing the drag box stops OnMouseMove from raising ItemDrag until the next
                // press.
                dragBoxFromMouseDown = Rectangle.Empty;
            }

            base.OnMouseUp(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
		{
			switch( (int)e.KeyChar )
			{
				case (int) Keys.Shift:
					m_keyState |= KeyState.Shift;
					break;
				case (int) Keys.Control:
					m_keyState |= KeyState.Control;
					break;
				case 1: // ctrl-a
					// Outside MultiExtended mode, Ctrl+A only repaints.
					if(SelectionMode == SelectionMode.MultiExtended)
					{
						if(this.SelectedNodes != null)
							this.SelectedNodes.Clear();
						this.selectAll(this.Nodes);
					}
					if(this.updateUi)
						this.Invalidate();
					break;
			}
			base.OnKeyPress (e);
		}

		/// <summary>
		/// Clears the matching bit when Shift or Control is released.
		/// </summary>
		protected override void OnKeyUp(KeyEventArgs e)
		{
			switch( e.KeyValue )
			{
				case (int) Keys.Shift:
					m_keyState &= ~KeyState.Shift;
					break;
				case (int) Keys.Control:
					m_keyState &= ~KeyState.Control;
					break;
			}
			base.OnKeyUp (e);
		}

		public event ItemDragEventHandler ItemDrag
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_itemDrag += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				m_itemDrag -= value;
			}
		}
		private ItemDragEventHandler m_itemDrag;

		/// <summary>
		/// ItemDrag fires when the left button is held, a press armed the drag box, the pointer has
		/// left that box, a handler is attached and some selection exists.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove (e);
			if((e.Button & MouseButtons.Left) == MouseButtons.Left &&
				dragBoxFromMouseDown != Rectangle.Empty)
				if(m_itemDrag != null && !dragBoxFromMouseDown.Contains(e.X, e.Y))
				{
					
					TreeNodeCollection nodeCol = null;

					// The event carries only SelectedNode; the collection built below is not
					// passed on.
					if(SelectedNode!=null || SelectedNodes!=null)
					{
						nodeCol=SelectedNodes;
						if(SelectionMode != SelectionMode.MultiExtended)
						{
							nodeCol=new TreeNodeCollection();
							nodeCol.Add(this.SelectedNode);
						}

						OnItemDrag(new ItemDragEventArgs(e.Button, SelectedNode));
					}
				}
		}

		protected virtual void OnItemDrag(ItemDragEventArgs e)
		{
			if(m_itemDrag != null)
				m_itemDrag(this, e);
		}

		/// <summary>
		/// Both bars share this handler. Whichever bar exists supplies the new first row, and the
		/// view is repainted.
		/// </summary>
		private void onValueChanged(object sender, EventArgs e)
		{
            m_scrollPos = scrollBar != null ? scrollBar.Value : this.winScrollBar.Value;
			this.Invalidate();
		}

		/// <summary>
		/// Each 120-unit wheel notch moves one row, upward for a positive delta. A move that would
		/// leave the range is dropped rather than clamped: at value 1, a delta of 240 gives -1 and
		/// the view stays where it is.
		/// </summary>
		protected override void OnMouseWheel( MouseEventArgs e )
		{
			base.OnMouseWheel (e);
			int delta = e.Delta / 120;
			if(this.scrollBar != null)
			{
				int n = this.scrollBar.Value - delta;
				if(n >= this.scrollBar.Minimum && n <= this.scrollBar.Maximum)
					this.scrollBar.Value = n;
			}
			else
			{
				int n = this.winScrollBar.Value - delta;
				if(n >= this.winScrollBar.Minimum && 
					n <= this.winScrollBar.Maximum)
					this.winScrollBar.Value = n;
			}
		}

		protected override void OnGotFocus( EventArgs e )
		{
			base.OnGotFocus (e);
		}

		/// <summary>
		/// Treating every key except Escape and Tab as input stops arrows, Home, End and the page
		/// keys from being used for focus navigation, so they reach OnKeyDown.
		/// </summary>
		protected override bool IsInputKey(Keys keyData)
		{
			return keyData != Keys.Escape && keyData != Keys.Tab;
		}

		/// <summary>
		/// Returns count if selected is not found else -1
		/// </summary>
		private int getSelectedLine(TreeNodeCollection nodes, int count, ref int line)
		{
			// Counts visible rows in drawing order up to the first selected node. line receives
			// that node's 0-based row counted from the top of the tree, not from the view.
			foreach(TreeNode node in nodes)
			{
				if(node.IsSelected)
				{
					line = count;
					return -1;
				}
				count ++;
				if(node.IsExpanded)
				{
					count = getSelectedLine(node.Nodes, count, ref line);
				}
			}
			return count;
		}

		/// <summary>
		/// Returns the number of rows passed if the line is not reached, else 9999 or a negative number
		/// </summary>
		private int setSelectedLine(TreeNodeCollection nodes, int count)
		{
			// Counts down to the target row and selects the node there. Take roots A (expanded,
			// with children A1 and A2) and B, with count 2. A takes count to 1; the child call
			// takes it to 0 at A1 and -1 at A2, selects A2 and returns 9999. That drives every
			// level's count negative, so each level returns at once. A child level that misses the
			// row returns the rows it used: two collapsed children take 5 to 3 and return 2.
			int rows = count;
			foreach(TreeNode node in nodes)
			{
				if(--count < 0) // Select when first item in a row
				{
					node.IsSelected = true;
					if(this.SelectedNode != null)
						this.SelectedNode.IsSelected = false;
					this.SelectedNode = node;
					return 9999;
				}
				if(node.IsExpanded)
				{
					count -= setSelectedLine(node.Nodes, count);
				}
				if(count < 0)
				{
					return count;
				}
			}
			return rows - count;
		}

		/// <summary>
		/// Moves a single selection by offset rows, then scrolls one row down if the new line is
		/// below the view, or up to the line if it is at or above the top.
		/// </summary>
		private void moveSelection(int offset)
		{
			int line = 0;
			this.getSelectedLine(this.Nodes, 0, ref line);
			this.setSelectedLine(this.Nodes, line + offset);
			line += offset;
			if(line - m_scrollPos >= m_visibleCount)
				this.setScrollValue(m_scrollPos + 1);
			if(line <= m_scrollPos)
				this.setScrollValue(line);
            Invalidate();
		}

		/// <summary>
		/// Home, End and the page keys only scroll and never move the selection. In MultiExtended
		/// mode Up and Down also just scroll one row, while other modes move the single selection.
		/// </summary>
		protected override void OnKeyDown( KeyEventArgs e )
		{
			switch( e.KeyValue )
			{
				case (int) Keys.Home:
					this.setScrollValue( 0 );
					break;
				case (int) Keys.End:
					// 9999 stands for "past the end"; setScrollValue clamps it to the bar's Maximum.
					this.setScrollValue( 9999 );
					break;
				case (int) Keys.PageUp:
					this.setScrollValue( m_scrollPos - VisibleCount );
					break;
				case (int) Keys.PageDown:
					this.setScrollValue( m_scrollPos + VisibleCount );
					break;
				case (int) Keys.Up:
					if(SelectionMode == SelectionMode.MultiExtended)
					{
						this.setScrollValue(m_scrollPos - 1);
					}
					else
					{
						this.moveSelection(-1);
					}
					break;
				case (int) Keys.Down:
					if(SelectionMode == SelectionMode.MultiExtended)
					{
						this.setScrollValue(m_scrollPos + 1);
					}
					else
					{
						this.moveSelection(1);
					}
					break;
			}	 
			base.OnKeyDown( e );
		}

		/// <summary>
		/// Both scroll bars clamp the value to their range. The built-in scroll bar takes it only
		/// while it is visible; when it is hidden the call does nothing.
		/// </summary>
		private void setScrollValue(int val)
		{
			if(this.scrollBar != null)
				this.scrollBar.Value = Math.Max(this.scrollBar.Minimum, Math.Min(this.scrollBar.Maximum, val));
			else if(this.winScrollBar.Visible)
			{
				if(val < this.winScrollBar.Minimum)
					val = this.winScrollBar.Minimum;
				if(val > this.winScrollBar.Maximum)
					val = this.winScrollBar.Maximum;
				this.winScrollBar.Value = val;
			}
		}
            
        #endregion Events
        #endregion Methodes
    }
}
