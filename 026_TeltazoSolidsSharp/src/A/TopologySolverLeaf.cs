/*
 * Sealed tree item; its constructor just forwards solver and flag to TopologySolverTreeItem.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace A
{
	internal sealed class TopologySolverLeaf : TopologySolverTreeItem
	{
		internal TopologySolverLeaf(Teltazo.SolidsSharp.Performance.IwTopologySolver solver, bool flag) : base(solver, flag)
		{
		}
	}
}
