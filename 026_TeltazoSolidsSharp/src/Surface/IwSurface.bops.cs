using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
	public abstract partial class IwSurface : IwAObject
	{
		/// <summary>
		/// The piece of the UV curve crUVCurve (over crCurveInterval) that lies inside crUVDomain
		/// and contains the parameter dMidParameter, or else the inside piece nearest to it. Its ends
		/// are found by bisection on the domain boundary. With no inside piece, rTrimInterval is
		/// crCurveInterval.
		/// </summary>
		public static void FindUVCurveTrimInDomain(IwCurve crUVCurve, IwExtent1d crCurveInterval, double dMidParameter,
			IwExtent2d crUVDomain, ref IwExtent1d rTrimInterval)
		{
			const int lSamples = 200;
			double dUVTol = 1e-9 * (1.0 + crUVDomain.DiagonalVector.Length());
			bool[] aInside = new bool[lSamples + 1];
			int lBest = -1;
			double dBestDistance = double.MaxValue;
			for (int i = 0; i <= lSamples; i++)
			{
				double t = crCurveInterval.Evaluate(i / (double)lSamples);
				aInside[i] = IsInside(crUVCurve, t, crUVDomain, dUVTol);
				if (aInside[i] && System.Math.Abs(t - dMidParameter) < dBestDistance)
				{
					dBestDistance = System.Math.Abs(t - dMidParameter);
					lBest = i;
				}
			}
			if (lBest < 0)
			{
				rTrimInterval = crCurveInterval;
				return;
			}
			int lFirst = lBest, lLast = lBest;
			while (lFirst > 0 && aInside[lFirst - 1])
				lFirst--;
			while (lLast < lSamples && aInside[lLast + 1])
				lLast++;
			double dMin = lFirst == 0 ? crCurveInterval.Min
				: Boundary(crUVCurve, crCurveInterval.Evaluate((lFirst - 1) / (double)lSamples), crCurveInterval.Evaluate(lFirst / (double)lSamples), crUVDomain, dUVTol);
			double dMax = lLast == lSamples ? crCurveInterval.Max
				: Boundary(crUVCurve, crCurveInterval.Evaluate((lLast + 1) / (double)lSamples), crCurveInterval.Evaluate(lLast / (double)lSamples), crUVDomain, dUVTol);
			rTrimInterval = new IwExtent1d(dMin, dMax);
		}

		private static bool IsInside(IwCurve crUVCurve, double t, IwExtent2d crUVDomain, double dUVTol)
		{
			crUVCurve.EvaluatePoint(t, out IwVector3d sUV);
			return crUVDomain.ContainsPoint2d(new IwVector2d(sUV.x, sUV.y), dUVTol);
		}

		// The parameter between dOutside and dInside where the curve crosses the domain boundary.
		private static double Boundary(IwCurve crUVCurve, double dOutside, double dInside, IwExtent2d crUVDomain, double dUVTol)
		{
			for (int i = 0; i < 50; i++)
			{
				double dMid = 0.5 * (dOutside + dInside);
				if (IsInside(crUVCurve, dMid, crUVDomain, dUVTol))
					dInside = dMid;
				else
					dOutside = dMid;
			}
			return dInside;
		}
	}
}
