using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Roots of polynomials.
	/// </summary>
	public static class IwPolynomial
	{
		/// <summary>
		/// Real roots of c[2] t² + c[1] t + c[0] = 0, in ascending order, into the roots array.
		/// A discriminant within the tolerance of zero gives one (double) root; a quadratic
		/// coefficient within it of zero leaves the linear equation (one root, or none when that
		/// coefficient is zero too).
		/// </summary>
		public static void SolveQuadricEqn(double[] padCoefficients, double dTolerance, out int rlNumRoots, double[] padRoots)
		{
			double c = padCoefficients[0];
			double b = padCoefficients[1];
			double a = padCoefficients[2];
			rlNumRoots = 0;
			if (Math.Abs(a) <= dTolerance)
			{
				if (Math.Abs(b) > dTolerance)
				{
					padRoots[0] = -c / b;
					rlNumRoots = 1;
				}
				return;
			}
			double discriminant = b * b - 4.0 * a * c;
			if (Math.Abs(discriminant) <= dTolerance)
			{
				padRoots[0] = -b / (2.0 * a);
				rlNumRoots = 1;
				return;
			}
			if (discriminant < 0.0)
				return;
			// The root of larger size is taken first to avoid cancellation, the other from the
			// product of the roots.
			double q = -0.5 * (b + Math.Sign(b == 0.0 ? 1.0 : b) * Math.Sqrt(discriminant));
			double root1 = q / a;
			double root2 = q != 0.0 ? c / q : -root1;
			padRoots[0] = Math.Min(root1, root2);
			padRoots[1] = Math.Max(root1, root2);
			rlNumRoots = 2;
		}
	}
}
