using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Numeric constants and small numeric helpers of the kernel.
	/// </summary>
	public static class IwMath
	{
		/// <summary>
		/// The index that ends an index list or marks "no index".
		/// </summary>
		public const int NullIndex = -1;

		/// <summary>
		/// The tolerance below which a value counts as zero.
		/// </summary>
		public const double ZeroTolerance = 1.0e-12;

		public const double ONE_EM_12 = 1.0e-12;
		public const double ONE_EM_12_SQUARED = 1.0e-24;
		public const double ONE_EM_24 = 1.0e-24;

		public const double PI = Math.PI;
		public const double IW_PI = Math.PI;
		public const double HALF_PI = 0.5 * Math.PI;
		public const double TWO_PI = 2.0 * Math.PI;
		public const double PI_OVER_180 = Math.PI / 180.0;

		/// <summary>
		/// Radians in one degree.
		/// </summary>
		public const double RadiansPerDegree = Math.PI / 180.0;

		/// <summary>
		/// Radians in one degree.
		/// </summary>
		public static readonly double sm_dRadiansPerDegree = Math.PI / 180.0;

		/// <summary>
		/// The absolute length resolution.
		/// </summary>
		public const double IW_RESABS = 1.0e-6;

		/// <summary>
		/// The tolerance for comparing values that should be equal, such as a unit length with 1.
		/// </summary>
		public const double tolerance = 1.0e-12;

		/// <summary>
		/// When true, planes are recognised in B-spline surfaces up to degree 3; when false only
		/// bilinear patches.
		/// </summary>
		public static bool HIGHER_ORDER_USE_ANALYTICS = false;

		/// <summary>
		/// When true, surfaces recognised as analytic are degree-reduced.
		/// </summary>
		public static bool REDUCE_DEGREE_FOR_ANALYTICS = false;

		/// <summary>
		/// True when the values differ by no more than <see cref="ZeroTolerance"/>.
		/// </summary>
		public static bool AreSame(double dValue1, double dValue2)
		{
			return Math.Abs(dValue1 - dValue2) <= ZeroTolerance;
		}

		/// <summary>
		/// True when the values differ by no more than the tolerance.
		/// </summary>
		public static bool AreSame(double dValue1, double dValue2, double dTolerance)
		{
			return Math.Abs(dValue1 - dValue2) <= dTolerance;
		}

		/// <summary>
		/// True when the value is within <see cref="ZeroTolerance"/> of zero.
		/// </summary>
		public static bool IsZero(double dValue)
		{
			return Math.Abs(dValue) <= ZeroTolerance;
		}

		/// <summary>
		/// True when the value is within the tolerance of zero.
		/// </summary>
		public static bool IsZero(double dValue, double dTolerance)
		{
			return Math.Abs(dValue) <= dTolerance;
		}

		/// <summary>
		/// The square root; values below zero (rounding noise) give 0.
		/// </summary>
		public static double Sqrt(double dValue)
		{
			return dValue <= 0.0 ? 0.0 : Math.Sqrt(dValue);
		}

		public static double DegreesToRadians(double dDegrees)
		{
			return dDegrees * RadiansPerDegree;
		}

		public static double RadiansToDegrees(double dRadians)
		{
			return dRadians / RadiansPerDegree;
		}

		/// <summary>
		/// The arc cosine with the argument clamped to [-1, 1], so rounding noise past 1 gives 0
		/// and not NaN.
		/// </summary>
		public static double ArcCosine(double dValue)
		{
			return Math.Acos(Math.Max(-1.0, Math.Min(1.0, dValue)));
		}

		/// <summary>
		/// The arc sine with the argument clamped to [-1, 1].
		/// </summary>
		public static double ArcSine(double dValue)
		{
			return Math.Asin(Math.Max(-1.0, Math.Min(1.0, dValue)));
		}

		public static void ComputeCosAndSin(double dAngleDegrees, out double rdCosine, out double rdSine)
		{
			double dAngleRadians = dAngleDegrees * (Math.PI / 180.0);
			rdCosine = Math.Cos(dAngleRadians);
			rdSine = Math.Sin(dAngleRadians);
		}

		public static void Swap<T>(ref T rFirst, ref T rSecond)
		{
			T temp = rFirst;
			rFirst = rSecond;
			rSecond = temp;
		}

		/// <summary>
		/// Values within <see cref="ZeroTolerance"/> of zero become exactly 0 (also -0.0).
		/// </summary>
		public static double CleanUpNoise(double dValue)
		{
			return Math.Abs(dValue) <= ZeroTolerance ? 0.0 : dValue;
		}

		/// <summary>
		/// Snaps a value to 10 decimals (removing rounding noise such as 0.99999999999) and then
		/// truncates it toward zero to 7 decimals, as <see cref="IwExtent3d.SnapAndTruncate"/>.
		/// </summary>
		public static double SnapAndTruncate(double dValue)
		{
			return CleanUpNoise(Math.Round(IwExtent3d.SnapAndTruncate(Math.Round(dValue, 10), 1.0e-7), 7));
		}

		/// <summary>
		/// <see cref="SnapAndTruncate(double)"/> on each coordinate.
		/// </summary>
		public static IwVector3d SnapAndTruncate(IwVector3d vValue)
		{
			return new IwVector3d(SnapAndTruncate(vValue.x), SnapAndTruncate(vValue.y), SnapAndTruncate(vValue.z));
		}

		/// <summary>
		/// The binomial coefficient n over k (0 when k is outside 0..n).
		/// </summary>
		public static double Binomial(int n, int k)
		{
			if (k < 0 || k > n)
				return 0.0;
			double result = 1.0;
			for (int i = 1; i <= k; i++)
				result = result * (n - k + i) / i;
			return Math.Round(result);
		}

		/// <summary>
		/// base to the power exponent in integers (exponent at least 0).
		/// </summary>
		public static int IntPow(int lBase, int lExponent)
		{
			int result = 1;
			for (int i = 0; i < lExponent; i++)
				result *= lBase;
			return result;
		}

		/// <summary>
		/// True when the value lies between the two bounds, given in either order, ends included.
		/// </summary>
		public static bool IsBetween(double dValue, double dBound1, double dBound2)
		{
			return dBound1 <= dBound2 ? dValue >= dBound1 && dValue <= dBound2 : dValue >= dBound2 && dValue <= dBound1;
		}

		public static bool IsOddNumber(int lValue)
		{
			return (lValue & 1) != 0;
		}

		public static bool IsEvenNumber(int lValue)
		{
			return (lValue & 1) == 0;
		}

		/// <summary>
		/// Same gives opposite and opposite gives same; unknown stays unknown.
		/// </summary>
		public static IwOrientationType ReverseOrientation(IwOrientationType eOrientation)
		{
			switch (eOrientation)
			{
				case IwOrientationType.SameOrientation:
					return IwOrientationType.OppositeOrientation;
				case IwOrientationType.OppositeOrientation:
					return IwOrientationType.SameOrientation;
				default:
					return eOrientation;
			}
		}

		/// <summary>
		/// The blend weight at the normalized parameter, falling from 1 at 0 to 0 at 1: the curve
		/// classes' IwCurve.ComputeBlend, with both biases 1 unless given.
		/// </summary>
		public static double ComputeBlend(double dNormalizedParameter, int lBlendDegree, double dStartBias = 1.0, double dEndBias = 1.0)
		{
			return Curve.IwCurve.ComputeBlend(dNormalizedParameter, lBlendDegree, dStartBias, dEndBias);
		}

		/// <summary>
		/// The length of one unit in meters; 1 when no unit is given.
		/// </summary>
		public static double LengthInMeters(IwUnits eUnits)
		{
			switch (eUnits)
			{
				case IwUnits.Inches: return 0.0254;
				case IwUnits.Millimeters: return 0.001;
				case IwUnits.Feet: return 0.3048;
				case IwUnits.Miles: return 1609.344;
				case IwUnits.Kilometers: return 1000.0;
				case IwUnits.Megameters: return 1.0e6;
				case IwUnits.Mils: return 2.54e-5;
				case IwUnits.Microns: return 1.0e-6;
				case IwUnits.Centimeters: return 0.01;
				case IwUnits.Microinches: return 2.54e-8;
				case IwUnits.Nanometers: return 1.0e-9;
				case IwUnits.Angstroms: return 1.0e-10;
				default: return 1.0;
			}
		}

		/// <summary>
		/// The factor that turns a length in the first units into the second: 25.4 from inches to millimeters.
		/// </summary>
		public static double ConversionScale(IwUnits eFromUnits, IwUnits eToUnits)
		{
			return LengthInMeters(eFromUnits) / LengthInMeters(eToUnits);
		}
	}
}
