namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Default tolerances.
	/// </summary>
	public static class IwTolerance
	{
		/// <summary>
		/// The tolerance used where no other one is given.
		/// </summary>
		public const double IwDefaultTolerance = 1.0e-6;
	}
}
