namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Small geometric helpers.
	/// </summary>
	public static class IwGeom
	{
		/// <summary>
		/// The point halfway between the two.
		/// </summary>
		public static IwVector3d Midpoint(IwVector3d crPoint1, IwVector3d crPoint2)
		{
			return (crPoint1 + crPoint2) * 0.5;
		}
	}
}
