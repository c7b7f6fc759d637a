using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// A function of one variable, f(t) and f'(t), whose root (or extremum) IwLocalSolve1d
	/// looks for.
	/// </summary>
	public abstract class IwEvalFunctionObject
	{
		/// <summary>
		/// Evaluates f and its derivative at dT. rbFoundAnswer set to true ends the solve with
		/// dT as the answer; a status other than Success ends it with an error.
		/// </summary>
		public abstract IwStatus Evaluate(double dT, out double rdFOfT, out double rdFPrimeOfT, out bool rbFoundAnswer);
	}
}
