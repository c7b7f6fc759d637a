namespace Teltazo.SolidsSharp.Fillet
{
	/// <summary>
	/// Accuracy levels that IwFilletInterface.RoundBrepEdges takes as iAccuracy.
	/// </summary>
	public static class IwFilletType
	{
		/// <summary>
		/// Level 3: the tightest angles (10 degrees for sharp corners, 1 degree for the tangent
		/// mismatch between trim lines), so the fillet keeps the strongest G1 fit to its faces.
		/// </summary>
		public const int TypeG1Strong = 3;
	}
}
