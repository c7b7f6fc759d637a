/*
 * Abstract node of a search tree whose subclasses decide how to expand a node (SubdivideNode) and
 * when to stop (IsTerminalNode). Each node keeps its own value, a running total summed from the
 * root, its depth, its parent and its children. A node built with a null parent registers itself
 * as the tree's top node at height 0.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{

	public abstract class IwDecisionNode
	{
		protected IwDecisionTree m_tree;
		protected double m_nodeValue;
		protected IwDecisionNode m_parent;
		protected double m_totalValue;
		protected int m_ID;
		protected int m_height;
		protected IwTArray<IwDecisionNode> m_children = new IwTArray<IwDecisionNode>();
		public abstract IwTArray<IwDecisionNode> SubdivideNode();
		public abstract bool IsTerminalNode();

		public IwDecisionNode(IwDecisionNode parentNode, IwDecisionTree tree) {
			m_tree = tree;
			m_parent = parentNode;

			// provide for top node situation
			if (parentNode == null) {
				GetTree().SetTopNode(this);
				m_height = 0;
			}
			else {
				// The node's own value is still 0 here, so the total starts equal to the parent's
				// total until SetValueAndTotalValue adds the node's value.
				SetTotalValue();
				m_height = parentNode.GetHeight() + 1;
			}
		}

		public IwDecisionTree GetTree() {
			return m_tree;
		}

		public int GetHeight() {
			return m_height;
		}

		public double GetValue() {
			return m_nodeValue;
		}

		public IwDecisionNode GetParent() {
			return m_parent;
		}

		public void AddChildren(IwDecisionNode newNode) {
			m_children.Add(newNode);
		}

		public IwTArray<IwDecisionNode> GetChildren() {
			return m_children;
		}

		/// <summary>
		/// Needs a parent: for example, a parent total of 3.5 and a val of 1.2 give a total of 4.7.
		/// </summary>
		public void SetValueAndTotalValue(double val) {
			m_nodeValue = val;
			m_totalValue = GetParent().GetTotalValue() + GetValue();
		}
		public void SetTotalValue() {
			m_totalValue = GetParent().GetTotalValue() + GetValue();
		}
		public double GetTotalValue() {
			return m_totalValue;
		}
	}
}
