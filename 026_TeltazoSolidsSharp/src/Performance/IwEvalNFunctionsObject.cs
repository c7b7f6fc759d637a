using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// N functions of N variables, F(X) and optionally its Jacobian, whose common root
	/// IwLocalSolveNd looks for.
	/// </summary>
	public abstract class IwEvalNFunctionsObject
	{
		/// <summary>
		/// Evaluates the functions at crX into rF and, when pOptJacobian is not null, their
		/// partial derivatives into pOptJacobian[function][variable]. rbFoundAnswer set to true
		/// ends the solve with crX as the answer. Returns true to abort the solve (no answer can
		/// be computed at crX).
		/// </summary>
		public abstract bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer);
	}
}
