using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace A
{
	/// <summary>
	/// The constructor clears vw and vy after the base constructor has run, so they end up null
	/// whatever the base assigned.
	/// </summary>
	internal class TopologySolverNode : ak
	{
		internal TopologySolverNode(Teltazo.SolidsSharp.Performance.IwTopologySolver solver, bool flag) : base(solver, flag)
		{
			this.vw = null;
			this.vy = null;
		}
	}
}
