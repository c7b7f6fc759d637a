using System.Drawing;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Excluder = global::A;


namespace Teltazo.SolidsSharp.Brep
{
    using System;

    public partial class IwFace : IwTopology, IIdentifiable
    {
        /**
        Collect the trim boundary curves of the Loops of this IwFace, oriented along
        the Loops, together with the number of curves in each Loop.

        @param rLoops A pre-allocated list receiving the curve count of each Loop
        @param rTrimBoundary A pre-allocated list receiving the trim boundary curves

        */
        public void CreateLoopOrientedTrimBoundary(IwLoop pLoopToCompute, bool bCreateParameterSpaceCurves, bool bMakeExtraParameterCurvesForSingularities, IwTArray<int> rLoops, IwTArray<IwCurve> rTrimBoundary)
        {
            // The gap statistics computed here are discarded; the call is made so every edgeuse
            // gets its UV trim curve before the loops are walked.
            CreateTrimCurves(false, null, null, out double dMeanSurfaceGap, out double dMaxSurfaceGap,
                out double dMean3DGap, out double dMax3DGap, out double dMeanPSCurveCurveGap, out double dMaxPSCurveCurveGap);

            IwSurface pSurface = Surface;

            rLoops.ReSet();
            rTrimBoundary.ReSet();

            IwFaceuse pUpFaceuse = UpwardFaceuse;
            IwRegion pRegion = pUpFaceuse.OtherFaceuse.Shell.Region;

            IwTArray<IwLoopuse> aLoopuse = IwLoopuse.Bin.RecycleArray();
            IwTArray<IwEdgeuse> aEdgeuse = IwEdgeuse.Bin.RecycleArray();
            try
            {
                pUpFaceuse.GetLoopuses(aLoopuse);

                for (int i = 0; i < aLoopuse.Size; i++)
                {
                    IwLoopuse pLoopuse = aLoopuse[i];

                    if (pLoopToCompute != null)
                    {
                        if (pLoopuse.Loop != pLoopToCompute)
                            continue;
                    }

                    // Do not count vertex loopuses.
                    if (pLoopuse.IsVertexLoopuse()) continue;

                    pLoopuse.GetEdgeuses(aEdgeuse);

                    IwVector3d vLastEndpt;
                    // The loop starts from the end of its last edgeuse, so the first curve is
                    // compared against where the loop closes rather than against an arbitrary
                    // point.
                    IwStatus status = aEdgeuse.LastElement.NormalizedEvaluate(1.0, true, out vLastEndpt);

                    int iCount = 0;

                    for (int j = 0; j < aEdgeuse.Size; j++)
                    {
                        IwEdgeuse pEdgeuse = aEdgeuse[j];
                        if (pEdgeuse.Orientation == IwOrientationType.SameOrientation)
                        {
                            //
                            // Forward EdgeUse
                            //
                            IwCurve pCurve = pEdgeuse.UVTrimCurve;
                            if (pCurve == null)
                            {
                                pEdgeuse.CreateUVTrimCurve(out double dGap, out pCurve);
                                IwAssert.NotNull(pCurve);
                                pEdgeuse.SetUVTrimCurve(pCurve, dGap);
                            }
                            IwExtent1d dHoldInterval = pCurve.NaturalInterval;

                            // Increment iCount only after we are doing some work.
                            // If iCount != 0, add missing point.
                            IwVector3d vPointCrv;
                            pCurve.EvaluatePoint(dHoldInterval.Min, out vPointCrv);
                            // See if we need to add a point.
                            IwVector3d vDiff = vPointCrv - vLastEndpt;
                            double dSumOfSquares = 1.0 + vPointCrv.MaxDimension;
                            // The gap test is relative: with the start point's largest coordinate
                            // at 9, the limit on the squared gap is 1e-12 * 10 = 1e-11, so larger
                            // coordinates tolerate larger absolute gaps.
                            if ((vDiff).LengthSquared() > (1e-12 * dSumOfSquares) &&
                                bCreateParameterSpaceCurves && bMakeExtraParameterCurvesForSingularities)
                            {
                                // Add a line on which the midpoint is what we want.
                                // Don't fix the IwLoop because we just need to make sure we have a valid
                                // boundary for tessellation.
                                IwLine pCreatedLine;
                                // A bridging line is added only when both flags are set; in 3D
                                // mode gaps are left as they are, and the count of the loop then
                                // covers only the edge curves.
                                IwLine.CreateLineSegment(2, vLastEndpt, vPointCrv, out pCreatedLine);
                                // The bridge line is counted in the loop's total so that the
                                // consumer of rLoops reads the right number of curves from
                                // rTrimBoundary.
                                iCount++;
                                rTrimBoundary.Add(pCreatedLine);
                            }

                            // Go to the end of the IwCurve.
                            pCurve.EvaluatePoint(dHoldInterval.Max, out vLastEndpt);

                            iCount++;

                            if (bCreateParameterSpaceCurves)
                            {
                                // The copy is taken from the stored UV trim curve, not from
                                // pCurve, and converted to 2D so the stored curve is not changed.
                                IwCurve pHoldCurve = pEdgeuse.UVTrimCurve;
                                IwAssert.NotNull(pHoldCurve);
                                pHoldCurve.Copy(out pCurve);
                                pCurve.ConvertTo2D();
                                rTrimBoundary.Add(pCurve);
                            }
                            else
                            {
                                IwCurve pHoldCurve = pEdgeuse.Edge.Curve;
                                IwAssert.NotNull(pHoldCurve);
                                // The edge curve is copied before trimming, so the shared edge
                                // geometry keeps its full interval.
                                pHoldCurve.Copy(out pCurve);
                                IwExtent1d sHoldInterval = pEdgeuse.Edge.Interval;
                                pCurve.Trim(ref sHoldInterval);
                                rTrimBoundary.Add(pCurve);
                            }
                            continue;
                        }
                        else
                        {
                            //
                            // Reverse IwEdgeuse
                            //
                            IwCurve pCurve;
                            if (bCreateParameterSpaceCurves)
                            {
                                IwCurve pHoldCurve = pEdgeuse.UVTrimCurve;
                                if (pHoldCurve == null)
                                {
                                    pEdgeuse.CreateUVTrimCurve(out double dHoldGap, out pHoldCurve);
                                    IwAssert.NotNull(pHoldCurve);
                                    pEdgeuse.SetUVTrimCurve(pHoldCurve, dHoldGap);
                                }
                                pHoldCurve.Copy(out pCurve);
                                pCurve.ConvertTo2D();
                            }
                            else
                            {
                                IwCurve pHoldCurve = pEdgeuse.Edge.Curve;
                                IwAssert.NotNull(pHoldCurve);
                                pHoldCurve.Copy(out pCurve);
                                IwExtent1d sHoldInterval = pEdgeuse.Edge.Interval;
                                pCurve.Trim(ref sHoldInterval);
                            }

                            IwExtent1d dHoldInterval = pCurve.NaturalInterval;

                            // Reversing the copy makes its start the point where the loop enters
                            // this edgeuse, so the gap test and the end point below follow the
                            // loop direction.
                            pCurve.ReverseParameterization(dHoldInterval, ref dHoldInterval);

                            // If iCount != 0, add missing point.
                            IwVector3d vPointCrv;
                            pCurve.EvaluatePoint(dHoldInterval.Min, out vPointCrv);
                            // See if we need to add a point.
                            IwVector3d vDiff = vPointCrv - vLastEndpt;
                            double dSumOfSquares = 1.0 + vPointCrv.MaxDimension;
                            if ((vDiff).LengthSquared() > (1e-12 * dSumOfSquares) &&
                                bCreateParameterSpaceCurves && bMakeExtraParameterCurvesForSingularities)
                            {
                                // Add a line on which the midpoint is what we want.
                                // Don't fix the IwLoop because we just need to make sure we have a valid
                                // boundary for tessellation.
                                IwLine pCreatedLine;
                                IwLine.CreateLineSegment(2, vLastEndpt, vPointCrv, out pCreatedLine);
                                iCount++;
                                rTrimBoundary.Add(pCreatedLine);
                            }

                            // Go to the end of the IwCurve.
                            pCurve.EvaluatePoint(dHoldInterval.Max, out vLastEndpt);

                            // Increment iCount only after we are doing some work.
                            iCount++;
                            rTrimBoundary.Add(pCurve);
                        }
                    }
                    // One count is added for each non-vertex loopuse considered, so with
                    // pLoopToCompute set rLoops holds at most one entry.
                    rLoops.Add(iCount);
                }
            }
            finally
            {
                // The recycled arrays go back to their bins even when an assertion or evaluation
                // throws.
                IwLoopuse.Bin.RecycleArray(aLoopuse);
                IwEdgeuse.Bin.RecycleArray(aEdgeuse);
            }
        }

        private void CloseUVTrimCurveGap(IwEdgeuse pEdgeuse0,
            IwEdgeuse pEdgeuse1,
            IwVector3d vClosestPt,
            double dGap,
            IwExtent2d sSurfaceExtents,
            bool bOppositeDirectionCurves,
            out bool rbClosingSuccess)
        {
            rbClosingSuccess = false;

            IwCurve pCurve0 = pEdgeuse0.UVTrimCurve;
            IwCurve pCurve1 = pEdgeuse1.UVTrimCurve;

            IwExtent1d dHoldInterval0 = pCurve0.NaturalInterval;
            IwExtent1d dHoldInterval1 = pCurve1.NaturalInterval;

            IwVector3d vExtents = (IwVector3d)(sSurfaceExtents.Max - sSurfaceExtents.Min);
            double dSmall = Math.Min(vExtents.x, vExtents.y);
            // Gaps larger than a twentieth of the smaller UV extent are left alone; for a 10 x 4
            // domain only gaps up to 0.2 are closed.
            if (dGap > (dSmall / 20))
                return;

            // A zero gap needs no work and rbClosingSuccess stays false.
            if (dGap == 0.0)
                return;

            double dMinParameter0 = dHoldInterval0.Min;
            bool b0 = true;
            // For an opposite edgeuse the loop leaves curve 0 at its natural maximum, so that end
            // is the one to move.
            if (pEdgeuse0.Orientation == IwOrientationType.OppositeOrientation)
            {
                b0 = false;
                dMinParameter0 = dHoldInterval0.Max;
            }

            double dMaxParameter1 = dHoldInterval1.Max;
            bool b1 = false;
            // b0 and b1 pick which end EditEndPoint moves: true for the start, false for the end.
            if (pEdgeuse1.Orientation == IwOrientationType.OppositeOrientation)
            {
                b1 = true;
                dMaxParameter1 = dHoldInterval1.Min;
            }

            double dNewParameter0, dNewParameter1, dNewGap;
            bool bDoesIntersect;
            // The search tolerance is widened by a relative 1e-5 so that the endpoint pair at
            // distance dGap itself still counts as an intersection.
            pCurve0.LocalCurveIntersect(
                dHoldInterval0,
                pCurve1,
                dHoldInterval1,
                dGap + (1e-5 * dGap),
                dMinParameter0,
                dMaxParameter1,
                out bDoesIntersect,
                out dNewParameter0,
                out dNewParameter1,
                out dNewGap);

            if (!bDoesIntersect)
            {
                dNewGap = dGap;
                dNewParameter0 = dMinParameter0;
                dNewParameter1 = dMaxParameter1;
            }

            // An intersection more than a tenth of the curve's interval away from its end is
            // rejected and the plain endpoints are used, so closing a gap never cuts off a large
            // piece of a curve.
            if (Math.Abs(dMinParameter0 - dNewParameter0) > ((dHoldInterval0.Max - dHoldInterval0.Min) / 10))
            {
                dNewGap = dGap;
                dNewParameter0 = dMinParameter0;
                dNewParameter1 = dMaxParameter1;
            }
            if (Math.Abs(dMaxParameter1 - dNewParameter1) > ((dHoldInterval1.Max - dHoldInterval1.Min) / 10))
            {
                dNewGap = dGap;
                dNewParameter0 = dMinParameter0;
                dNewParameter1 = dMaxParameter1;
            }

            // Trim the IwCurve...
            if (!IwMath.AreSame(dMinParameter0, dNewParameter0))
            {
                IwExtent1d sTrimInterval = default(IwExtent1d);
                if (pEdgeuse0.Orientation == IwOrientationType.SameOrientation)
                {
                    sTrimInterval.SetMinMax(dNewParameter0, dHoldInterval0.Max);
                }
                else
                {
                    sTrimInterval.SetMinMax(dHoldInterval0.Min, dNewParameter0);
                }

                if (!IwMath.AreSame(sTrimInterval.Min, sTrimInterval.Max))
                {
                    pCurve0.Trim(ref sTrimInterval);
                    // Trimming changes the natural interval; restoring the old one keeps parameter
                    // values used elsewhere valid for this curve.
                    pCurve0.EditParameterization(dHoldInterval0);
                }
            }

            // Trim the other IwCurve
            if (!IwMath.AreSame(dMaxParameter1, dNewParameter1))
            {
                IwExtent1d sTrimInterval = default(IwExtent1d);
                if (pEdgeuse1.Orientation == IwOrientationType.SameOrientation)
                {
                    sTrimInterval.SetMinMax(dHoldInterval1.Min, dNewParameter1);
                }
                else
                {
                    sTrimInterval.SetMinMax(dNewParameter1, dHoldInterval1.Max);
                }

                if (!IwMath.AreSame(sTrimInterval.Min, sTrimInterval.Max))
                {
                    pCurve1.Trim(ref sTrimInterval);
                    pCurve1.EditParameterization(dHoldInterval1);
                }
            }

            try
            {
                IwVector3d vEnd, vExitDirEnd;
                // The ends are evaluated at the old end parameters, which remain the curve ends
                // after EditParameterization restored the intervals.
                pCurve0.Evaluate1st(dMinParameter0, true, out vEnd, out vExitDirEnd);
                IwVector3d vBeg, vExitDirBeg;
                pCurve1.Evaluate1st(dMaxParameter1, true, out vBeg, out vExitDirBeg);

                dNewGap = vEnd.DistanceBetween(vBeg);
                double dSumOfSquares = 1.0 + vEnd.MaxDimension;
                if (dNewGap > 0.0)
                {
                    if (vExitDirEnd.LengthSquared() > 1e-24 && vExitDirBeg.LengthSquared() > 1e-24)
                    {
                        // Only B-spline or UV composite curves have their end points moved; for
                        // any other type the method returns with rbClosingSuccess still false.
                        if ((!((pCurve0 is IwBSplineCurve) || (pCurve0 is IwUVCompositeCurve))) ||
                            (!((pCurve1 is IwBSplineCurve) || (pCurve1 is IwUVCompositeCurve))))
                            return;

                        double dTmpAngle;
                        IwVector3d vCPEnd1;
                        vCPEnd1 = default(IwVector3d);
                        bool bProjectionWorked = false;

                        // Project the points onto the IwSurface...
                        if (dNewGap > (1e-12))
                        {
                            IwVector2d v2Pt1 = new IwVector2d(vEnd.x, vEnd.y);
                            IwFace pCPFace = pEdgeuse0.Face;
                            IwSurface pCPSurface = pCPFace.Surface;
                            IwSolution sSolution = default(IwSolution);
                            pCPSurface.LocalPointSolve(pCPFace.UVDomain, IwSolverOperationType.Minimize, vClosestPt, v2Pt1, out bProjectionWorked, ref sSolution);
                            if (bProjectionWorked)
                            {
                                vCPEnd1.x = sSolution.m_vStart[0];
                                vCPEnd1.y = sSolution.m_vStart[1];
                                vCPEnd1.z = 0.0;
                            }
                        }

                        if (!bProjectionWorked)
                        {
                            vExitDirEnd.AngleBetweenInRadians(vExitDirBeg, out dTmpAngle);
                            // The angle is folded into [0, pi/2], so tangents pointing in opposite
                            // directions count as parallel.
                            if (dTmpAngle > Math.PI / 2)
                                dTmpAngle = Math.PI - dTmpAngle;
                            // Tangent lines are intersected only when they cross at more than pi/9
                            // (20 degrees); nearer to parallel the crossing point is unstable and
                            // the midpoint is used.
                            if (dNewGap > (1e-12 * dSumOfSquares) && dTmpAngle > Math.PI / 9)
                            {
                                try
                                {
                                    IwGeometryUtilities.LineLineClosestPoint(vEnd, vExitDirEnd, vBeg, vExitDirBeg, out double dParam0, out double dParam1);
                                    IwVector3d v3Pt = vEnd + (dParam0 * vExitDirEnd);
                                    IwVector2d v2Pt = new IwVector2d(v3Pt.x, v3Pt.y);
                                    v2Pt = sSurfaceExtents.ClampPoint2d(v2Pt);

                                    // The crossing is accepted only within twice the original gap
                                    // of the end of curve 0; a far-off crossing would distort the
                                    // curves, so the midpoint is used instead.
                                    if (((IwVector3d)v2Pt - vEnd).Length() < (dGap * 2.0))
                                    {
                                        vCPEnd1 = new IwVector3d(v2Pt.x, v2Pt.y, 0);
                                    }
                                    else
                                    {
                                        vCPEnd1 = (vEnd + vBeg) / 2;
                                    }
                                }
                                catch
                                {
                                    vCPEnd1 = (vEnd + vBeg) / 2;
                                }
                            }
                            else
                            {
                                vCPEnd1 = (vEnd + vBeg) / 2;
                            }

                            // On a seam the two ends must coincide exactly, so the point comes
                            // from the higher-degree curve, or the midpoint when the degrees are
                            // equal.
                            if (bOppositeDirectionCurves)
                            {
                                // If this IwEdge is a seam (with opposite orientations in face 1),
                                // move the endpoints, which will be adjacent in face 1,
                                // to the end derived from the IwCurve with the greater degree.
                                if (pCurve0.Degree < pCurve1.Degree)
                                {
                                    vCPEnd1 = vEnd;
                                }
                                else if (pCurve1.Degree < pCurve0.Degree)
                                {
                                    vCPEnd1 = vBeg;
                                }
                                else
                                {
                                    vCPEnd1 = (vEnd + vBeg) / 2;
                                }
                            }
                        }

                        // First, get the weights if using IwBSplineCurves...
                        IwVector3d vPt;
                        IwVector3d vPt1;
                        pCurve0.GetEndsWithWeights(out vPt, out vPt1, out double dW1, out double dW2);
                        double dWeight1 = dW1;
                        if (!b0)
                            dWeight1 = dW2;

                        pCurve1.GetEndsWithWeights(out vPt, out vPt1, out dW1, out dW2);
                        double dWeight2 = dW1;
                        if (!b1)
                            dWeight2 = dW2;

                        // For a rational curve the control point is stored weighted, so the new
                        // point is multiplied by the end weight to keep that weight.
                        if (pCurve0.IsRational)
                            pCurve0.EditEndPoint(vCPEnd1 * dWeight1, b0, dWeight1);
                        else
                            pCurve0.EditEndPoint(vCPEnd1, b0);

                        if (pCurve1.IsRational)
                            pCurve1.EditEndPoint(vCPEnd1 * dWeight2, b1, dWeight2);
                        else
                            pCurve1.EditEndPoint(vCPEnd1, b1);
                    }
                }

                // Success is reported also when the final gap is zero or a tangent is degenerate
                // and nothing is moved; any exception leaves it false.
                rbClosingSuccess = true;
            }
            catch
            {
            }
        }

        /**
         This function computes the 'best' UV curve corresponding to the
         EdgeUse passed in from the given array of UV curves.  'Best' in this case
         means the UV curve that most closely matches the 3D position and tangent
         of the EdgeUse.  Some checking is performed to ensure that the matched UV
         curve tangent direction and EdgeUse orientation are compatible (a Null is
         returned if they are not).
        */
        public void my_find_best_uv_curve(IwSurface cpSurface,
            IwEdgeuse cpEU,
            IwTArray<IwCurve> rUVCurves,
            IwTArray<IwOrientationType> rOrientations,
            out IwCurve rpUVCurve)
        {
            rpUVCurve = null;

            IwVector3d[] arrVecs = IwVector3d.GetLittleVector3dArray();
            IwVector3d[] vecs = IwVector3d.GetLittleVector3dArray();
            try
            {
                // Get the curve and interval on the IwEdge of the IwEdgeUse...
                IwCurve pEdgeCurve = cpEU.Edge.Curve;
                IwExtent1d sInt = cpEU.Edge.Interval;

                // What is the midpoint parameter of the IwEdgeUse in it's
                // local parameter space...
                pEdgeCurve.Evaluate(sInt.Evaluate(0.5), 1, true, arrVecs);

                // Invert the tangent if the orientation of the IwEdgeUse doesn't match
                // that of the 'primary' IwEdgeUse of the IwEdge...
                IwEdgeuse pEdgeUse = cpEU.Edge.PrimaryEdgeuse;
                // Both tangents are compared in the sense of the primary edgeuse, so a candidate
                // is matched by geometry regardless of which use of the edge asked.
                if (pEdgeUse.Orientation != cpEU.Orientation)
                    arrVecs[1] = -arrVecs[1];

                // Go through all the UV Curves and find the one that matches...
                int iBestMatch = 0;
                // This sentinel marks that no candidate passed the direction test; the check after
                // the loop relies on it.
                double dBestDist = 1.7976931348623158e+307;
                for (int i = 0; i < rUVCurves.Size; i++)
                {
                    IwCurve pCurve = rUVCurves[i];

                    // sometimes the optional input doesn't include the UV curve...
                    if (pCurve != null)
                    {
                        // Create a curve-on-surface for evaluation purposes...
                        IwCrvOnSurf pCoS = new IwCrvOnSurf(pCurve, cpSurface);
                        pCoS.Evaluate(pCoS.NaturalInterval.Evaluate(0.5), 1, true, vecs);

                        // Invert the tangent if requested...
                        if (rOrientations[i] != pEdgeUse.Orientation)
                            vecs[1] = -vecs[1];

                        // Check if the directions are appropriate...
                        IwVector3d vTest = vecs[1];
                        // A candidate whose midpoint tangent points against the edge is skipped
                        // even if it is closer in position.
                        if (vTest.Dot(arrVecs[1]) < 0.0)
                            continue;

                        double dDist = vecs[0].DistanceBetween(arrVecs[0]);
                        if (dDist < dBestDist)
                        {
                            dBestDist = dDist;
                            iBestMatch = i;

                            // Break early if we've found the exact match...
                            if (dBestDist < 1e-12)
                                break;
                        }
                    }
                }

                // During edits and calculations, it's possible for the 3D position of the
                // EdgeUse to be out of sync with the surface and other curves.  Compare 
                // tolerances to ensure that the UV curve being picked isn't incompatible...
                if (dBestDist == 1.7976931348623158e+307 || dBestDist > (cpEU.Edge.Tolerance * 100.0))
                {
                    IwAssert.Message(Excluder.ac.ij(42831));
                    rpUVCurve = null;
                    return;
                }

                // Passed all the checks, store the UV curve that we found...
                rpUVCurve = rUVCurves[iBestMatch];

                // Reverse the evaluation parameter is the orientation of the found curve
                // doesn't match that of the input EdgeUse...
                if (rOrientations[iBestMatch] != pEdgeUse.Orientation)
                {
                    IwExtent1d sIntTrim = rpUVCurve.NaturalInterval;
                    rpUVCurve.ReverseParameterization(sIntTrim, ref sIntTrim);
                }
                if (cpEU.Orientation != cpEU.Edge.PrimaryEdgeuse.Orientation)
                {
                    IwExtent1d sIntTrim = rpUVCurve.NaturalInterval;
                    rpUVCurve.ReverseParameterization(sIntTrim, ref sIntTrim);
                }

                // In either case, re-evaluate the UV curve so that it's sense
                // is correct on the face...
                rpUVCurve.EditParameterization(cpEU.Edge.Interval);

                // Remove the UV curve from the array so that it cannot be used again...
                rUVCurves[iBestMatch] = null;
            }
            finally
            {
                IwVector3d.RecycleLittleVector3dArray(arrVecs);
                IwVector3d.RecycleLittleVector3dArray(vecs);
            }
        }

        /**
         Create the trim curves of the Loops of this IwFace and report the gaps found.
         <ul>

         <li> *rdMeanSurfaceGap = mean distance of the IwCurve to the IwSurface
         <li> *rdMaxSurfaceGap = The bad distance of the IwCurve to the IwSurface This is
                                 the biggest XYZ distance between a line drawn between
                                 within two UV entities and the gap between same
                                 entities.
         It effectively asks a numerical question about the
                                 deviation of the UV curve fromt he
                                 actual surface.
        <li> *rdMean3DVertexGap,*rdMax3DVertexGap = same as *rdMeanSurfaceGap, but for space
                                                    points that are not
                                                    on the surface.
        <li> *rdMaxPSCurveCurveGap,*rdMaxPSCurveGap = same as rdMeanSurfaceGap, but for UV curves
                                                      that are not on the surface.
        </ul>
        */
        public IwStatus CreateTrimCurvesWithError(
            bool bAdjustTolerances,
            IwTArray<IwCurve> cpOptUVCurves,
            IwTArray<IwOrientationType> cpOptOrientations,
            out double rdMeanCurveSurfaceGap,
            out double rdMaxCurveSurfaceGap,
            out double rdMean3DVertexGap,
            out double rdMax3DVertexGap,
            out double rdMeanPSCurveCurveGap,
            out double rdMaxPSCurveCurveGap
            )
        {
            IwStatus status = IwStatus.Success;
            rdMeanCurveSurfaceGap = 0.0;
            rdMaxCurveSurfaceGap = 0.0;
            rdMean3DVertexGap = 0.0;
            rdMax3DVertexGap = 0.0;
            rdMeanPSCurveCurveGap = 0.0;
            rdMaxPSCurveCurveGap = 0.0;

            IwTArray<IwLoopuse> aLoopUses = IwLoopuse.Bin.RecycleArray();
            IwTArray<IwCurve> aCurveCopies = IwCurve.Bin.RecycleArray();
            if (cpOptUVCurves != null)
            {
                // The copies are never read; the loopuses receive the caller's array itself.
                int tmpVar = aCurveCopies.Append(cpOptUVCurves);
            }

            int iTotalNumElementsChanged = 0;

            try
            {
                GetUpwardLoopuses(aLoopUses);

                for (int i = 0; i < aLoopUses.Size; i++)
                {
                    IwLoopuse pLoopuse = aLoopUses[i];

                    double dMeanPSCurveGap = 0;
                    double dMaxPSCurveGap = 0;
                    double dMeanSurfaceGap = 0;
                    double dMaxSurfaceGap = 0;
                    double dMean3DVertexGap = 0;
                    double dMax3DVertexGap = 0;

                    int iNumElementsChanged;
                    pLoopuse.CreateTrimCurves(
                        bAdjustTolerances,
                        cpOptUVCurves,
                        cpOptOrientations,
                        out iNumElementsChanged,
                        out dMeanSurfaceGap,
                        out dMaxSurfaceGap,
                        out dMean3DVertexGap,
                        out dMax3DVertexGap,
                        out dMeanPSCurveGap,
                        out dMaxPSCurveGap,
                        out bool bSuccess);
                    // The first loop that fails ends the method with an error; the gap outputs
                    // then hold only the loops processed so far.
                    if (!bSuccess)
                        return IwStatus.Error;

                    // A loop with no changed elements leaves every statistic as it is and does not
                    // divide by zero.
                    if (iNumElementsChanged != 0)
                    {
                        iTotalNumElementsChanged += iNumElementsChanged;
                        // k2 is this loop's share of all changed elements, giving a running
                        // weighted mean: loops changing 2 then 6 elements with means 1.0 and 3.0
                        // give 1.0 then 3.0*0.75 + 1.0*0.25 = 2.5.
                        double k2 = (double)iNumElementsChanged / iTotalNumElementsChanged;

                        // Give average weighted by number of elements that are different.
                        rdMeanCurveSurfaceGap = dMeanSurfaceGap * k2 + rdMeanCurveSurfaceGap * (1.0 - k2);
                        rdMaxCurveSurfaceGap = Math.Max(dMaxSurfaceGap, rdMaxCurveSurfaceGap);
                        rdMean3DVertexGap = dMean3DVertexGap * k2 + rdMean3DVertexGap * (1.0 - k2);
                        rdMax3DVertexGap = Math.Max(dMax3DVertexGap, rdMax3DVertexGap);
                        rdMeanPSCurveCurveGap = dMeanPSCurveGap * k2 + rdMeanPSCurveCurveGap * (1.0 - k2);
                        rdMaxPSCurveCurveGap = Math.Max(dMaxPSCurveGap, rdMaxPSCurveCurveGap);
                    }
                }
            }
            catch
            {
                // Any exception is turned into an error status, and the gap outputs keep what was
                // accumulated before it.
                status = IwStatus.Error;
                IwAssert.Message(Excluder.ac.ij(42908));
            }
            finally
            {
                IwLoopuse.Bin.RecycleArray(aLoopUses);
                IwCurve.Bin.RecycleArray(aCurveCopies);
            }

            return status;
        }
        /**
         Another version of CreateTrimCurvesWithError() that reports no status.
         <ul>

         <li> *rdMeanSurfaceGap = mean distance of the IwCurve to the IwSurface
         <li> *rdMaxSurfaceGap = The bad distance of the IwCurve to the IwSurface This is
                                 the biggest XYZ distance between a line drawn between
                                 within two UV entities and the gap between same
                                 entities.
         It effectively asks a numerical question about the
                                 deviation of the UV curve fromt he
                                 actual surface.
        <li> *rdMean3DVertexGap,*rdMax3DVertexGap = same as *rdMeanSurfaceGap, but for space
                                                    points that are not
                                                    on the surface.
         </ul>
        */
        public void CreateTrimCurves(
            bool bAdjustTolerances,
            IwTArray<IwCurve> cpOptUVCurves,
            IwTArray<IwOrientationType> cpOptOrientations,
            out double rdMeanCurveSurfaceGap,
            out double rdMaxCurveSurfaceGap,
            out double rdMean3DVertexGap,
            out double rdMax3DVertexGap,
            out double rdMeanPSCurveCurveGap,
            out double rdMaxPSCurveCurveGap
            )
        {
            rdMeanCurveSurfaceGap = 0.0;
            rdMaxCurveSurfaceGap = 0.0;
            rdMean3DVertexGap = 0.0;
            rdMax3DVertexGap = 0.0;
            rdMeanPSCurveCurveGap = 0.0;
            rdMaxPSCurveCurveGap = 0.0;

            IwTArray<IwLoopuse> aLoopUses = IwLoopuse.Bin.RecycleArray();
            IwTArray<IwCurve> aCurveCopies = IwCurve.Bin.RecycleArray();
            if (cpOptUVCurves != null)
            {
                int tmpVar = aCurveCopies.Append(cpOptUVCurves);
            }

            int iTotalNumElementsChanged = 0;

            try
            {
                GetUpwardLoopuses(aLoopUses);

                for (int i = 0; i < aLoopUses.Size; i++)
                {
                    IwLoopuse pLoopuse = aLoopUses[i];

                    double dMeanPSCurveGap = 0;
                    double dMaxPSCurveGap = 0;
                    double dMeanSurfaceGap = 0;
                    double dMaxSurfaceGap = 0;
                    double dMean3DVertexGap = 0;
                    double dMax3DVertexGap = 0;

                    pLoopuse.CreateTrimCurves(
                        bAdjustTolerances,
                        cpOptUVCurves,
                        cpOptOrientations,
                        out int iNumElementsChanged,
                        out dMeanSurfaceGap,
                        out dMaxSurfaceGap,
                        out dMean3DVertexGap,
                        out dMax3DVertexGap,
                        out dMeanPSCurveGap,
                        out dMaxPSCurveGap,
                        out _);


                    if (iNumElementsChanged != 0)
                    {
                        iTotalNumElementsChanged += iNumElementsChanged;
                        double k2 = (double)iNumElementsChanged / iTotalNumElementsChanged;

                        // Give average weighted by number of elements that are different.
                        rdMeanCurveSurfaceGap = dMeanSurfaceGap * k2 + rdMeanCurveSurfaceGap * (1.0 - k2);
                        rdMaxCurveSurfaceGap = Math.Max(dMaxSurfaceGap, rdMaxCurveSurfaceGap);
                        rdMean3DVertexGap = dMean3DVertexGap * k2 + rdMean3DVertexGap * (1.0 - k2);
                        rdMax3DVertexGap = Math.Max(dMax3DVertexGap, rdMax3DVertexGap);
                        rdMeanPSCurveCurveGap = dMeanPSCurveGap * k2 + rdMeanPSCurveCurveGap * (1.0 - k2);
                        rdMaxPSCurveCurveGap = Math.Max(dMaxPSCurveGap, rdMaxPSCurveCurveGap);
                    }
                }
            }
            catch
            {
                // Exceptions are only reported, never passed on; callers get partial statistics
                // with no sign of failure.
                IwAssert.Message(Excluder.ac.ij(42908));
            }
            finally
            {
                IwLoopuse.Bin.RecycleArray(aLoopUses);
                IwCurve.Bin.RecycleArray(aCurveCopies);
            }
        }

        /**
         The curve to classify MUST BE OF THE SAME DIMENSION IN POINTS AS
         THE IBREP!!!  The IBREP can be either 2D or 3D but the curve
         must be of the same dimension as the IBREP.

         If you choose not to do point classification, the end point classifications
         will be set to eIw_UNKNOWN.  If you do choose to do point classify, but find a
         point that is not near the Brep (i.e. its end points are classified as 
         eIw_UNKNOWN, then we can choose stop any other processing.  Note that if
         the end points are not on the Brep, it is not an error, but we can choose
         to do no further classification).
        */
        public void CurveOnClassify(bool bDoPointClassify, IwCurveClass rCurveClassification)
        {
            // Default to _not_ using projection curves, and a temporary surface of NULL.
            CurveOnClassify(bDoPointClassify, rCurveClassification, false, null);
            // The originating surface is set again after the call, so the face's surface is what
            // the caller always sees.
            rCurveClassification.OriginatingSurface = Surface;
        }

        /** Another version of CurveOnClassify() where you can pass in a temporary surface and the curve to classify must be in 2D.

         bUseProjection - \c true if the projections of the surface bisector curves onto the candidate surface
                                     should be used in determining inside/outside, \c false if the surface normals should be
                                     used
        */
        public void CurveOnClassify(bool bDoPointClassify, IwCurveClass rCurveClassification,
            bool bUseProjection, IwSurface pTempSurface)
        {
            rCurveClassification.OriginatingSurface = Surface;

            // Get all of the vertices on the face...
            IwTArray<IwVertex> aVertices = new IwTArray<IwVertex>();

            IwTArray<IwEdge> aEdges = new IwTArray<IwEdge>();
            GetEdges(aEdges);

            // A face without edges has nothing to intersect, so the whole interval is classified
            // as on the face.
            if (aEdges.Size == 0)
            {
                IwSurface pSurface = Surface;

                // For closed surfaces there are no IwEdges.
                IwAssert.IsTrue(((pSurface is IwSphere) || (pSurface is IwTorus) || (pSurface is IwBSSurfOfRevolution)));

                IwPeriodicUVDomain pUVDom = pSurface.PeriodicUVDomain;

                IwCurveInterval pCI = new IwCurveInterval(rCurveClassification.Interval);
                pCI.MidPointClass.ObjectUsed = this;
                pCI.MidPointClass.Deviation = 0.0;
                pCI.MidPointClass.PointClass = IwPointClassType.Face;
                rCurveClassification.InsertCurveInterval(pCI);
                return;
            }
            else
            {
                // Compute the distance between any edge of the face and any
                // intersection.  This enables a fast TSBound to be done.
                IwSurface pSurface;
                IwExtent2d sUVDom;
                if (rCurveClassification.Curve.Dimension == 2)
                {
                    IwVector2d v2D;
                    double dTempTolerance = rCurveClassification.Tolerance;
                    sUVDom = UVDomain;
                    v2D = sUVDom.DiagonalVector;
                    // A 2D curve is intersected with a tolerance scaled to the UV domain: a 10 x 5
                    // domain gives 1e-6 * 16 = 1.6e-5. The caller's tolerance is restored
                    // afterwards.
                    double dNewTolerance = 1E-06 * (1.0 + v2D.x + v2D.y);

                    rCurveClassification.Tolerance = dNewTolerance;
                    rCurveClassification.IntersectTSBound(this);
                    rCurveClassification.Tolerance = dTempTolerance;
                }
                else
                {
                    // Intersect the curve with all vertices and all edges of the face...
                    GetVertices(aVertices);

                    pSurface = Surface;
                    rCurveClassification.IntersectVertices(aVertices, pSurface, bUseProjection);
                    rCurveClassification.IntersectEdges(aEdges, pSurface, bUseProjection, pTempSurface, false);
                }
            }

            int iSize = rCurveClassification.Size;
            for (int i = 0; i < rCurveClassification.Size; i++)
            {
                IwCurveInterval pClass = rCurveClassification[i];

                //If this IwCurve is degenerate, ignore the end points and only worry
                //About the middle point.
                if (rCurveClassification.Curve.IsDegenerate())
                {
                    // For a degenerate curve all three point classes take the start point's class.
                    pClass.MidPointClass = pClass.StartPointClass;
                    pClass.EndPointClass = pClass.StartPointClass;
                }

                if (!bDoPointClassify)
                {
                    // If both the start and the end points are not classified,
                    // there's no hope.
                    if (pClass.StartPointClass.PointClass == IwPointClassType.Unknown)
                    {
                        if (pClass.EndPointClass.PointClass == IwPointClassType.Unknown)
                        {
                            // Without point classification, an interval whose two ends are both
                            // unknown stops classification of this and all later intervals.
                            return;
                        }
                    }
                }

                // Only intervals whose midpoint is still unknown are classified, so classes set by
                // the vertex and edge intersections are kept.
                if (pClass.MidPointClass.PointClass == IwPointClassType.Unknown)
                {
                    // The midpoint is not classified yet, so classify this interval
                    // against the face.
                    rCurveClassification.ClassifyFaceInterval(i, bDoPointClassify, bUseProjection, this);
                }
            }
        }

        /**
        Given a classified IwEdge and IwCurve on a relation surface pair, this method determines
        if any portion of the neighborhood around the parametric space of the Sector
        of the IwEdge in a IwFaceUse are in the IwFaceUse of the face
        that the IwEdge bounds, and if so returns the most desirable IwEdgeUse to use
        for such classification.

       rbIsInsideFace will be TRUE if the IwCurve passes through a portion of the Face.
       */
        public void EdgeCurveOnClassify(IwEdge cpEdge,
                                        double dEdgeParam, /*IwEdge parameter of curve.*/
                                        IwCurve crCurve,
                                        IwExtent1d crCurveInterval,
                                        IwOrientationType eCurveOrientation,
                                        double d3dTolerance,
                                        out bool rbIsInsideFace,
                                        out IwEdgeuse pEdgeuseFound,
                                        out bool rbPossibleProblem)
        {
            IwAssert.NotNull(cpEdge);
            rbPossibleProblem = false;
            pEdgeuseFound = null;
            rbIsInsideFace = false;

            // This IwEdge is on some Face.  This Face's IwFaceUse may be in the portion of the
            // IB-rep in which we are trying to do classification.  If the IwEdge bounds this IwFaceUse
            // we need to orient ourselves with the IwEdge's sector vectors.
            IwTArray<IwEdgeuse> raEdgeuses = new IwTArray<IwEdgeuse>();
            cpEdge.GetEdgeuses(raEdgeuses);
            IwFaceuse pThisFaceuse = UpwardFaceuse;

            IwCurve pWorkingCurve = crCurve;
            IwCrvOnSurf pHoldCurve = new IwCrvOnSurf(crCurve, Surface);
            // A 2D curve is evaluated through a curve-on-surface so sector classification works in
            // 3D.
            if (pWorkingCurve.Dimension == 2)
                pWorkingCurve = pHoldCurve;

            for (int i = 0; i < raEdgeuses.Size; i++)
            {
                IwEdgeuse pEdgeuse = raEdgeuses[i];

                // Only edgeuses of this face in its upward faceuse are considered; the same sector
                // is tested with both orientations.
                if (pEdgeuse.Face != this)
                    continue;

                if (pEdgeuse.Faceuse != pThisFaceuse)
                    continue;

                double dTol = cpEdge.Tolerance;

                SectorClassifyCurveOn(pEdgeuse, dEdgeParam, dTol, IwOrientationType.SameOrientation,
                    pEdgeuse, dEdgeParam, dTol, IwOrientationType.OppositeOrientation, pWorkingCurve,
                    crCurveInterval, eCurveOrientation, d3dTolerance, false, new IwVector2d(0.0, 0.0), out bool bInSectors,
                    out bool rbPossibleProblem0);

                if (rbPossibleProblem0)
                    rbPossibleProblem = true;

                // The first edgeuse whose sectors contain the curve is returned; later edgeuses
                // are not examined.
                if (bInSectors) // The curve intersects or is within both sectors.
                {
                    pEdgeuseFound = pEdgeuse;
                    rbIsInsideFace = true;
                    return;
                }
            }
        }
    }
}
