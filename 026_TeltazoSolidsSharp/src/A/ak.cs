using Teltazo.SolidsSharp.Performance;

namespace A
{
	/// <summary>
	/// An inner item of a topology solver's tree, with its two sub-items vw and vy (null until
	/// set).
	/// </summary>
	internal class ak : TopologySolverTreeItem
	{
		internal TopologySolverTreeItem vw;
		internal TopologySolverTreeItem vy;

		internal ak(IwTopologySolver solver, bool flag) : base(solver, flag)
		{
		}
	}
}
