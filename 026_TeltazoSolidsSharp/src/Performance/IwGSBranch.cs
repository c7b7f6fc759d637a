using System;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Performance
{
	/// @page Collision
	/// <summary> Contains 2 IwTreeNodes. </summary>
	public struct IwGSBranch<TYPE, TYPE2> where TYPE : class, IDisposable, ITreeObject where TYPE2 : class, IDisposable, ITreeObject
	{
		#region Data Members

		// <summary> ptr to <tree branch="0"/> node </summary>
		private IwTreeNode<TYPE> m_pTreeNode1;
		// <summary> ptr to <tree branch="1"/> node </summary>
		private IwTreeNode<TYPE2> m_pTreeNode2;

		#endregion Data Members


		#region Constructors
		/// <summary>
		/// Stores both nodes as given; null is not rejected here, so callers pairing nodes for a
		/// collision check must not assume either is set.
		/// </summary>
		public IwGSBranch(IwTreeNode<TYPE> pTreeNode1, IwTreeNode<TYPE2> pTreeNode2)
		{
			m_pTreeNode1 = pTreeNode1;
			m_pTreeNode2= pTreeNode2;
		}
		#endregion Constructors

		#region Public Member Functions
		/// <summary> Gets tree node from branch0. </summary>
		public IwTreeNode<TYPE> GetTreeNode1()
		{
			return m_pTreeNode1;
		}

		/// <summary>
		/// Returns the node from branch 1; its element type TYPE2 may differ from branch 0's TYPE.
		/// </summary>
		public IwTreeNode<TYPE2> GetTreeNode2()
		{
			return m_pTreeNode2;
		}

		public void SetTreeNode1(IwTreeNode<TYPE> pTreeNode1)
		{
			m_pTreeNode1 = pTreeNode1;
		}

		/// <summary>
		/// The struct is copied by value, so this setter only changes the copy it is called on.
		/// </summary>
		public void SetTreeNode2(IwTreeNode<TYPE2> pTreeNode2)
		{
			m_pTreeNode2 = pTreeNode2;
		}
		#endregion Public Member Functions
	}
}
