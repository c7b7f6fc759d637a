using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve {
    public partial class IwBSplineCurve : IwCurve {
        /// <summary>
        /// Draws the control polygon: a line between each pair of neighbouring control points
        /// (Euclidean positions) and a point on each control point.
        /// </summary>
        public void DrawPolygon() {
            IwVector3d sPrevious = new IwVector3d();
            for (int i = 0; i < NumberControlPoints; i++) {
                IwVector3d sPoint = new IwVector3d();
                GetControlPoint(IwControlPointFormType.EuclidianRational, i, ref sPoint, out double dWeight);
                if (i > 0)
                    Gfx.DrawLine(sPrevious, sPoint);
                Gfx.DrawPoint(sPoint);
                sPrevious = sPoint;
            }
        }

        /// <summary>
        /// Draws a curvature comb at lNumSamples + 1 evenly spaced parameters: a line from each
        /// curve point along the curvature vector scaled by dScale, and a polyline through the tips.
        /// </summary>
        public void DrawCurvature(double dScale, int lNumSamples) {
            IwExtent1d sInterval = NaturalInterval;
            IwVector3d[] aValues = new IwVector3d[3];
            IwTArray<IwVector3d> aTips = new IwTArray<IwVector3d>(lNumSamples + 1);
            for (int i = 0; i <= lNumSamples; i++) {
                Evaluate(sInterval.Evaluate(i / (double)lNumSamples), 2, true, aValues);
                double dSpeedSq = aValues[1].LengthSquared();
                IwVector3d sCurvature = new IwVector3d();
                if (dSpeedSq > 1e-24)
                    sCurvature = (1.0 / (dSpeedSq * dSpeedSq)) * ((aValues[1] * aValues[2]) * aValues[1]);
                IwVector3d sTip = aValues[0] + dScale * sCurvature;
                Gfx.DrawLine(aValues[0], sTip);
                aTips.Add(sTip);
            }
            Gfx.DrawPolyLine(aTips);
        }

        /// <summary>
        /// Interpolates crCurve again with a cubic through its points at its own parameters (knots
        /// first, with the end tangents), halving each span whose midpoint lies farther than
        /// dTolerance from crCurve, until none does. rpNewCurve has crCurve's parameterization;
        /// rNewKnots receives its knots that are not knots of crCurve. bShow draws the result.
        /// </summary>
        public void ReInterpolateCurve(IwBSplineCurve crCurve, double dTolerance, out IwBSplineCurve rpNewCurve, IwTArray<double> rNewKnots, bool bShow) {
            IwExtent1d sInterval = crCurve.NaturalInterval;
            IwTArray<double> aOldKnots = new IwTArray<double>();
            crCurve.GetKnots(aOldKnots, null);
            System.Collections.Generic.List<double> aParams = new System.Collections.Generic.List<double>();
            for (int i = 0; i < aOldKnots.Size; i++)
                if (sInterval.ContainsValue(aOldKnots[i]) && (aParams.Count == 0 || aOldKnots[i] > aParams[aParams.Count - 1]))
                    aParams.Add(aOldKnots[i]);
            if (aParams.Count == 0 || aParams[0] > sInterval.Min)
                aParams.Insert(0, sInterval.Min);
            if (aParams[aParams.Count - 1] < sInterval.Max)
                aParams.Add(sInterval.Max);
            while (aParams.Count < 4) {
                for (int i = aParams.Count - 1; i > 0; i--)
                    aParams.Insert(i, 0.5 * (aParams[i - 1] + aParams[i]));
            }
            crCurve.Evaluate1st(sInterval.Min, false, out IwVector3d sStart, out IwVector3d sStartTangent);
            crCurve.Evaluate1st(sInterval.Max, true, out IwVector3d sEnd, out IwVector3d sEndTangent);
            rpNewCurve = null;
            for (int lPass = 0; lPass < 12; lPass++) {
                IwTArray<IwVector3d> aPoints = new IwTArray<IwVector3d>(aParams.Count);
                IwTArray<double> aParamArray = new IwTArray<double>(aParams.Count);
                foreach (double t in aParams) {
                    crCurve.EvaluatePoint(t, out IwVector3d sPoint);
                    aPoints.Add(sPoint);
                    aParamArray.Add(t);
                }
                // InterpolatePoints drops the parameters and puts the cubic on chord lengths, which
                // stray from crCurve's own and keep the midpoints apart however fine the spans.
                CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, aPoints, aParamArray, new IwTArray<IwVector3d> { sStartTangent, sEndTangent }, null, false, out rpNewCurve);
                bool bRefined = false;
                for (int i = aParams.Count - 1; i > 0; i--) {
                    double dMid = 0.5 * (aParams[i - 1] + aParams[i]);
                    crCurve.EvaluatePoint(dMid, out IwVector3d sOnCurve);
                    rpNewCurve.EvaluatePoint(dMid, out IwVector3d sOnNew);
                    if (sOnCurve.DistanceBetween(sOnNew) > dTolerance) {
                        aParams.Insert(i, dMid);
                        bRefined = true;
                    }
                }
                if (!bRefined)
                    break;
            }
            rNewKnots.ReSet();
            IwTArray<double> aKnots = new IwTArray<double>();
            rpNewCurve.GetKnots(aKnots, null);
            double dKnotTol = 1e-10 * (1.0 + sInterval.Length);
            for (int i = 0; i < aKnots.Size; i++) {
                double t = aKnots[i];
                if (t <= sInterval.Min + dKnotTol || t >= sInterval.Max - dKnotTol)
                    continue;
                bool bOld = false;
                for (int j = 0; j < aOldKnots.Size && !bOld; j++)
                    bOld = System.Math.Abs(aOldKnots[j] - t) <= dKnotTol;
                if (!bOld)
                    InsertSortedDoubleArray(t, rNewKnots);
            }
            if (bShow) {
                Gfx.Red();
                rpNewCurve.Draw();
            }
        }

        /// <summary>
        /// Inserts dValue into the ascending array rSortedValues at its place, unless a value within
        /// 1e-12 (relative) of it is already there.
        /// </summary>
        public static void InsertSortedDoubleArray(double dValue, IwTArray<double> rSortedValues) {
            double dTol = 1e-12 * (1.0 + System.Math.Abs(dValue));
            int i = 0;
            while (i < rSortedValues.Size && rSortedValues[i] < dValue - dTol)
                i++;
            if (i < rSortedValues.Size && rSortedValues[i] <= dValue + dTol)
                return;
            rSortedValues.Add(dValue);
            for (int j = rSortedValues.Size - 1; j > i; j--)
                rSortedValues[j] = rSortedValues[j - 1];
            rSortedValues[i] = dValue;
        }
    }
}
