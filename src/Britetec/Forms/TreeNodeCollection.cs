using System;
using System.Collections;

namespace Britetec.Forms
{
	/// <summary>
	/// An ordered list of tree nodes.
	/// </summary>
	public class TreeNodeCollection : IEnumerable
	{
		private ArrayList list;

		public TreeNodeCollection()
		{
			list = new ArrayList();
		}

		public TreeNodeCollection(TreeNode[] nodes)
		{
			list = new ArrayList(nodes);
		}

		public int Count
		{
			get { return list.Count; }
		}

		public TreeNode Item(int index)
		{
			return (TreeNode)list[index];
		}

		public void Add(TreeNode node)
		{
			list.Add(node);
		}

		public void Remove(TreeNode node)
		{
			list.Remove(node);
		}

		public void Clear()
		{
			list.Clear();
		}

		public void CopyTo(TreeNode[] array, int index)
		{
			list.CopyTo(array, index);
		}

		public IEnumerator GetEnumerator()
		{
			return list.GetEnumerator();
		}

		/// <summary>
		/// A copy with a list of its own, so it keeps the nodes it held when later changes are made.
		/// </summary>
		public new object MemberwiseClone()
		{
			return new TreeNodeCollection((TreeNode[])list.ToArray(typeof(TreeNode)));
		}
	}
}
