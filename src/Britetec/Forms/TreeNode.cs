using System;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec.Forms
{
	/// <summary>
	/// A node of the Britetec TreeView. Its Text holds the columns separated by tabs; changing what
	/// the node shows repaints the tree view it is bound to.
	/// </summary>
	public class TreeNode
	{
		private string text;
		private Image icon;
		private Image overlayIcon;
		private bool isExpanded = false;

		/// <summary>
		/// A field, because TreeView.Sort replaces it through a ref parameter.
		/// </summary>
		public TreeNodeCollection Nodes = new TreeNodeCollection();
		public TreeView TreeView;
		public bool IsSelected = false;
		public bool IsDragSource = false;
		public bool IsFolder = false;

		public TreeNode(string text)
		{
			this.text = text;
		}

		public string Text
		{
			get { return text; }
			set
			{
				text = value;
				Repaint();
			}
		}

		/// <summary>
		/// The part of Text in the given column, or an empty string past the last one.
		/// </summary>
		public string GetText(int column)
		{
			string[] columns = (text == null ? "" : text).Split('\t');
			return column >= 0 && column < columns.Length ? columns[column] : "";
		}

		public Image Icon
		{
			get { return icon; }
			set
			{
				icon = value;
				Repaint();
			}
		}

		public Image OverlayIcon
		{
			get { return overlayIcon; }
			set
			{
				overlayIcon = value;
				Repaint();
			}
		}

		public bool IsExpanded
		{
			get { return isExpanded; }
			set
			{
				isExpanded = value;
				Repaint();
			}
		}

		/// <summary>
		/// A control shown in the given column instead of its text, or null.
		/// </summary>
		public virtual Control GetControl(int column)
		{
			return null;
		}

		/// <summary>
		/// Called when a click selects this node.
		/// </summary>
		public virtual void onClick()
		{
		}

		private void Repaint()
		{
			if (TreeView != null)
				TreeView.Invalidate();
		}
	}
}
