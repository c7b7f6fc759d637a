using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Point, line and axis helpers.
	/// </summary>
	public static class VectorMath
	{
		/// <summary>
		/// The 4d distance between two points.
		/// </summary>
		public static double Distance(IwVector4d crFirst, IwVector4d crSecond)
		{
			return crFirst.DistanceBetween(crSecond);
		}

		/// <summary>
		/// The foot of the perpendicular from the point to the axis through crAxisPoint along crAxisDirection.
		/// </summary>
		public static void ProjectPointOnAxis(IwVector3d crAxisPoint, IwVector3d crAxisDirection, IwVector3d crPoint, out IwVector3d rProjectedPoint)
		{
			double dLengthSquared = crAxisDirection.Dot(crAxisDirection);
			double dParameter = dLengthSquared == 0.0 ? 0.0 : (crPoint - crAxisPoint).Dot(crAxisDirection) / dLengthSquared;
			rProjectedPoint = crAxisPoint + dParameter * crAxisDirection;
		}

		/// <summary>
		/// The closest points of the lines P1 + t1 D1 and P2 + t2 D2: their parameters, and the point
		/// halfway between them (the crossing point when the lines meet). False for parallel lines.
		/// </summary>
		public static bool IntersectLines(IwVector3d crPoint1, IwVector3d crDirection1, IwVector3d crPoint2, IwVector3d crDirection2,
			ref double rdParameter1, ref double rdParameter2, ref IwVector3d rIntersection)
		{
			IwVector3d vBetween = crPoint1 - crPoint2;
			double a = crDirection1.Dot(crDirection1);
			double b = crDirection1.Dot(crDirection2);
			double c = crDirection2.Dot(crDirection2);
			double d = crDirection1.Dot(vBetween);
			double e = crDirection2.Dot(vBetween);
			double dDenominator = a * c - b * b;
			if (Math.Abs(dDenominator) <= 1e-24 * Math.Max(a * c, 1e-300))
				return false;
			rdParameter1 = (b * e - c * d) / dDenominator;
			rdParameter2 = (a * e - b * d) / dDenominator;
			rIntersection = 0.5 * ((crPoint1 + rdParameter1 * crDirection1) + (crPoint2 + rdParameter2 * crDirection2));
			return true;
		}
	}
}
