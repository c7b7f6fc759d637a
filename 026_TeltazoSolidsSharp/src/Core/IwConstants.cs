using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Resolution constants used by the polygon code when comparing lengths, angles and normals.
	/// </summary>
	public static class IwConstants
	{
		/// <summary>
		/// The absolute length resolution (<see cref="IwMath.IW_RESABS"/>).
		/// </summary>
		public const double IW_RESABS = IwMath.IW_RESABS;

		/// <summary>
		/// Threshold for squared lengths, such as that of a face's unnormalised normal.
		/// </summary>
		public const double IW_RES = IwMath.IW_RESABS * IwMath.IW_RESABS;

		/// <summary>
		/// Distances (and vector lengths) at or below this count as zero: the absolute length
		/// resolution.
		/// </summary>
		public const double distanceEPS = IwMath.IW_RESABS;

		/// <summary>
		/// Cosine of a tiny angle (1e-4 radians): unit vectors whose dot product exceeds it count as
		/// parallel.
		/// </summary>
		public static readonly double kdCosEpsilon = Math.Cos(1.0e-4);

		/// <summary>
		/// Vectors shorter than this have no direction.
		/// </summary>
		public const double kdTinyResabs = 1.0e-10;

		/// <summary>
		/// Tolerance in degrees for comparing an angle with an exact value.
		/// </summary>
		public const double kdTinyResklnth = 1.0e-6;

		/// <summary>
		/// An angle in degrees below which two directions count as the same.
		/// </summary>
		public const double kdSmallAngleD = 0.01;

		/// <summary>
		/// Tolerances by what they compare.
		/// </summary>
		public static class Tolerances
		{
			/// <summary>
			/// Two point coordinates closer than this are the same (the absolute resolution).
			/// </summary>
			public const double PointEpsilon = IwMath.IW_RESABS;
		}
	}
}
