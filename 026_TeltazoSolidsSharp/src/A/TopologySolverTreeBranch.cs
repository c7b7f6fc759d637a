using Teltazo.SolidsSharp.Performance;

namespace A
{
	/// <summary>
	/// An inner item of a topology solver's tree, with its two sub-items m_pFirstChild and m_pSecondChild (null until
	/// set).
	/// </summary>
	internal class TopologySolverTreeBranch : TopologySolverTreeItem
	{
		internal TopologySolverTreeItem m_pFirstChild;
		internal TopologySolverTreeItem m_pSecondChild;

		internal TopologySolverTreeBranch(IwTopologySolver solver, bool flag) : base(solver, flag)
		{
		}
	}
}
