/*
 * Sealed end of the node chain; solver and flag pass down to TopologySolverNode, which nulls both
 * children.
 */
using Teltazo.SolidsSharp.Core;
using System.Runtime.CompilerServices;
using System.Security;
using Teltazo.SolidsSharp.Performance;

namespace A
{
	internal sealed class TopologySolverNodeFinal : TopologySolverNodeExtension
	{
		internal TopologySolverNodeFinal(Teltazo.SolidsSharp.Performance.IwTopologySolver solver, bool flag) : base(solver, flag)
		{
		}
	}
}
