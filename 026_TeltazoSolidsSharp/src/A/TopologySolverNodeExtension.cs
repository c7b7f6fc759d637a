using System.Security;
using Teltazo.SolidsSharp.Performance;

namespace A
{
	internal class TopologySolverNodeExtension : TopologySolverNode
	{
		/// <summary>
		/// Empty static constructor; its presence alone affects when the type is initialized.
		/// </summary>
		static TopologySolverNodeExtension()
		{
		}

		/// <summary>
		/// Passes the solver and flag unchanged to TopologySolverNode, which clears m_pFirstChild and m_pSecondChild.
		/// </summary>
		internal TopologySolverNodeExtension(Teltazo.SolidsSharp.Performance.IwTopologySolver solver, bool flag) : base(solver, flag)
		{
		}
	}
}
