using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace A
{
	/// <summary>
	/// The constructor clears m_pFirstChild and m_pSecondChild after the base constructor has run, so they end up null
	/// whatever the base assigned.
	/// </summary>
	internal class TopologySolverNode : TopologySolverTreeBranch
	{
		internal TopologySolverNode(Teltazo.SolidsSharp.Performance.IwTopologySolver solver, bool flag) : base(solver, flag)
		{
			this.m_pFirstChild = null;
			this.m_pSecondChild = null;
		}
	}
}
