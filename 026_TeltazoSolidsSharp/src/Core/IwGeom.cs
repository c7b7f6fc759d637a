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

		/// <summary>
		/// The average of the points (the origin for none).
		/// </summary>
		public static IwVector3d Midpoint(IwTArray<IwVector3d> crPoints)
		{
			IwVector3d sum = new IwVector3d(0, 0, 0);
			if (crPoints.Size == 0)
				return sum;
			for (int i = 0; i < crPoints.Size; i++)
				sum = sum + crPoints[i];
			return sum * (1.0 / crPoints.Size);
		}
	}
}
