using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwBSplineSurface : IwSurface
    {
        /// <summary>
        /// For a surface closed in eSeamDirection: a new surface with the seam moved to the given
        /// fraction of that direction's interval. The surface is split there and the piece after the
        /// split is joined with the piece before it across the old seam. A fraction at either end
        /// gives an unchanged copy.
        /// </summary>
        public void CreateBySplitAndJoinClosed(IwSrfParamType eSeamDirection, double dFraction, out IwBSplineSurface rpNewSurface)
        {
            IwExtent2d sDomain = NaturalUVDomain;
            IwExtent1d sInterval = eSeamDirection == IwSrfParamType.UDirection ? sDomain.GetXInterval() : sDomain.GetYInterval();
            double dSplit = sInterval.Evaluate(dFraction);
            if (sInterval.IsValueOnBoundary(dSplit, 1.0e-6 * sInterval.Length))
            {
                Copy(out IwSurface pCopy);
                rpNewSurface = (IwBSplineSurface)pCopy;
                return;
            }
            SplitAt(dSplit, eSeamDirection, out IwSurface pBefore, out IwSurface pAfter);
            IwAssert.NotNull(pBefore);
            IwAssert.NotNull(pAfter);
            IwBSplineSurface pJoined = (IwBSplineSurface)pAfter;
            double dTolerance = 1.0e-6 * (1.0 + CalculateBoundingBox().DiagonalVector.Length());
            pJoined.JoinWith(eSeamDirection, false, (IwBSplineSurface)pBefore, eSeamDirection, true, dTolerance);
            pBefore.Dispose();
            rpNewSurface = pJoined;
        }
        /// <summary>
        /// The planar region between two curves that lie in one plane, as a trimmed plane: a
        /// bilinear patch in the best-fit plane covering both curves, and its trimming loop
        /// crCurve1, a line to the far end of crCurve2, crCurve2 back, and a line closing the loop
        /// (crCurve2 is left out when it is a single point). Throws a computation error when the
        /// curves do not lie in one plane within 1e-6 of their size.
        /// </summary>
        public static void CreateTrimmedPlaneFromRuled(IwBSplineCurve crCurve1, IwBSplineCurve crCurve2,
            IwTArray<IwCurve> r3DTrimmingCurves, IwTArray<IwOrientationType> rOrients, out IwBSplineSurface rpPlane)
        {
            r3DTrimmingCurves.ReSet();
            rOrients.ReSet();
            rpPlane = null;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            foreach (IwBSplineCurve pCurve in new[] { crCurve1, crCurve2 })
            {
                IwExtent1d sInterval = pCurve.NaturalInterval;
                for (int i = 0; i <= 16; i++)
                {
                    pCurve.EvaluatePoint(sInterval.Evaluate(i / 16.0), out IwVector3d sPoint);
                    points.Add(sPoint);
                }
            }
            ImplicitPlane plane = IwGeometryUtilities.BestFitPlane(points);
            IwExtent3d sBox = new IwExtent3d();
            sBox.Init();
            for (int i = 0; i < points.Size; i++)
                sBox.AddPoint3d(points[i]);
            double dSize = sBox.DiagonalVector.Length();
            if (plane == null || dSize <= 0.0)
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            IwVector3d sNormal = plane.Axis;
            IwVector3d sXAxis = plane.XAxis;
            IwVector3d sYAxis = sNormal * sXAxis;
            double xMin = double.MaxValue, xMax = double.MinValue, yMin = double.MaxValue, yMax = double.MinValue;
            for (int i = 0; i < points.Size; i++)
            {
                IwVector3d d = points[i] - plane.Origin;
                if (Math.Abs(d.Dot(sNormal)) > 1e-6 * dSize)
                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                xMin = Math.Min(xMin, d.Dot(sXAxis)); xMax = Math.Max(xMax, d.Dot(sXAxis));
                yMin = Math.Min(yMin, d.Dot(sYAxis)); yMax = Math.Max(yMax, d.Dot(sYAxis));
            }
            // A margin keeps the trimming loop off the patch boundary.
            double dMargin = 0.01 * dSize;
            xMin -= dMargin; xMax += dMargin; yMin -= dMargin; yMax += dMargin;
            IwVector3d o = plane.Origin;
            CreateBilinearSurface(o + xMin * sXAxis + yMin * sYAxis, o + xMax * sXAxis + yMin * sYAxis,
                o + xMin * sXAxis + yMax * sYAxis, o + xMax * sXAxis + yMax * sYAxis, out rpPlane);

            crCurve1.EvaluatePoint(crCurve1.NaturalInterval.Min, out IwVector3d s1);
            crCurve1.EvaluatePoint(crCurve1.NaturalInterval.Max, out IwVector3d e1);
            crCurve2.EvaluatePoint(crCurve2.NaturalInterval.Min, out IwVector3d s2);
            crCurve2.EvaluatePoint(crCurve2.NaturalInterval.Max, out IwVector3d e2);
            // crCurve2 is walked back from the end nearer the end of crCurve1.
            bool bSecondSame = e1.DistanceBetween(e2) + s1.DistanceBetween(s2) <= e1.DistanceBetween(s2) + s1.DistanceBetween(e2);
            IwVector3d sFar = bSecondSame ? e2 : s2;
            IwVector3d sNear = bSecondSame ? s2 : e2;
            double dTol = 1e-9 * (1.0 + dSize);
            r3DTrimmingCurves.Add(crCurve1);
            rOrients.Add(IwOrientationType.SameOrientation);
            AddLine(e1, sFar, dTol, r3DTrimmingCurves, rOrients);
            if (sFar.DistanceBetween(sNear) > dTol)
            {
                r3DTrimmingCurves.Add(crCurve2);
                rOrients.Add(bSecondSame ? IwOrientationType.OppositeOrientation : IwOrientationType.SameOrientation);
            }
            AddLine(sNear, s1, dTol, r3DTrimmingCurves, rOrients);
        }

        private static void AddLine(IwVector3d sStart, IwVector3d sEnd, double dTol, IwTArray<IwCurve> rCurves, IwTArray<IwOrientationType> rOrients)
        {
            if (sStart.DistanceBetween(sEnd) <= dTol)
                return;
            IwCurve.CreateLineSegment(3, false, sStart, sEnd, out IwCurve pLine);
            rCurves.Add(pLine);
            rOrients.Add(IwOrientationType.SameOrientation);
        }
    }
}
