using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Helpers on points.
	/// </summary>
	public static class IwPoint
	{
		/// <summary>
		/// A distance that stands for "no limit".
		/// </summary>
		public const double LARGE_INDEFINITE = 1.7976931348623158e+307;

		/// <summary>
		/// The 4d distance between two homogeneous points.
		/// </summary>
		public static double Distance(IwVector4d a, IwVector4d b)
		{
			return a.DistanceBetween(b);
		}
	}
}
