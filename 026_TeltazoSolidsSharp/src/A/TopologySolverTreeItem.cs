using Teltazo.SolidsSharp.Performance;

namespace A
{
	/// <summary>
	/// An item of a topology solver's tree: the solver it serves and the flag it was built with.
	/// Base of the leaf and, through TopologySolverTreeBranch, of the inner nodes.
	/// </summary>
	internal class TopologySolverTreeItem
	{
		protected IwTopologySolver m_pSolver;
		protected bool m_bFlag;

		internal TopologySolverTreeItem(IwTopologySolver solver, bool flag)
		{
			m_pSolver = solver;
			m_bFlag = flag;
		}
	}
}
