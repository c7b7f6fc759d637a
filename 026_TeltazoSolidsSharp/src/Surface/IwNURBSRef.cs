/*
 * Finds the control points of a NURBS surface nearest to and farthest from a test point, and
 * estimates how much a surface bends in each parameter direction. find_net_extrema scans every
 * control point. It keeps two sorted lists in caller-supplied arrays: the smallest and the largest
 * squared distances to the test point, each with the (i, j) net indices that produced it.
 * compute_net_constants reports per-direction chord heights and total turning angles. Given a
 * control-net surface, it hands the whole net to computeKinkAngleAndEdgeLength. Otherwise it
 * samples pSurface on a 5 by 5 grid of fractions of pUVDomain, keeping squared heights and radian
 * angles until the final conversion. The two static methods share no state, and the class holds
 * none.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// Holds only static helpers; an instance carries no data.
    /// </summary>
    public class IwNURBSRef
    {
        public IwNURBSRef() { }

        /// <summary>
        /// On return, the first rlNumMinFound entries of adMinDistSq are ascending and the first
        /// rlNumMaxFound entries of adMaxDistSq are descending. The matching rows of the index
        /// arrays hold (i, j) in columns 0 and 1. If lNumToFind is zero or less, nothing is
        /// recorded, because both the insert loop and the append need a count below it.
        /// </summary>
        public static void find_net_extrema(IwNurbsSurface pSur, IwVector3d rTestPoint, int lNumToFind, ref double[] adMinDistSq, ref int[,] alMinUVIndex, ref double[] adMaxDistSq, ref int[,] alMaxUVIndex, out int rlNumMinFound, out int rlNumMaxFound)
        {
            // Counts start at zero, so entries already in the arrays are overwritten, not merged
            // with the new results.
            rlNumMinFound = 0;
            rlNumMaxFound = 0;
            IwVector3d rDiff = new IwVector3d();
            IwVector3d cpCtrlPt = new IwVector3d();

            int iStart_U_Search = 0; 
            int iEnd_U_Search = pSur.NumUCtrlPts - 1;

            int jStart_V_Search = 0;
            int jEnd_V_Search = pSur.NumVCtrlPts - 1;

            // Walks i over U and j over V in increasing order. Insertion needs a strictly smaller
            // or larger value, so on equal distances the control point visited first stays ahead.
            for (int i = iStart_U_Search; i <= iEnd_U_Search; i++)
            {
                for (int j = jStart_V_Search; j <= jEnd_V_Search; j++)
                {
                    cpCtrlPt = pSur.GetControlPoint(i, j);
                    rDiff.Set(rTestPoint.x - cpCtrlPt.x, rTestPoint.y - cpCtrlPt.y, rTestPoint.z - cpCtrlPt.z);
                    // Squared distance keeps the same ordering as true distance without a square
                    // root, and the returned values stay squared.
                    double dDistSq = rDiff.LengthSquared();

                    // Replace the minimum(s):
                    bool bInserted = false;
                    // Finds the first slot whose value the new distance beats. Example with
                    // lNumToFind 2 and distances 5, 3, 4: 5 is appended, giving [5]; 3 beats slot
                    // 0, giving [3, 5]; 4 beats slot 1 and pushes 5 down, so the kept list is [3,
                    // 4] with the count capped at 2.
                    for (int k = 0; k < rlNumMinFound; k++)
                    {
                        if (dDistSq < adMinDistSq[k])
                        {
                            bInserted = true;
                            // Move old values down the list to make room for the new:
                            for (int m = rlNumMinFound; m > k; m--)
                            {
                                adMinDistSq[m] = adMinDistSq[m - 1];
                                alMinUVIndex[m, 0] = alMinUVIndex[m - 1, 0];
                                alMinUVIndex[m, 1] = alMinUVIndex[m - 1, 1];
                            }
                            adMinDistSq[k] = dDistSq;
                            alMinUVIndex[k, 0] = i;
                            alMinUVIndex[k, 1] = j;
                            // Capping drops the last entry from the count once the list is full,
                            // so the list keeps only the best lNumToFind values.
                            rlNumMinFound = Math.Min(rlNumMinFound + 1, lNumToFind);
                            break;
                        }
                    }
                    // A distance that beats no stored entry is appended only while the list is not
                    // yet full; otherwise it is discarded.
                    if (!bInserted && rlNumMinFound < lNumToFind)
                    {
                        adMinDistSq[rlNumMinFound] = dDistSq;
                        alMinUVIndex[rlNumMinFound, 0] = i;
                        alMinUVIndex[rlNumMinFound, 1] = j;
                        rlNumMinFound = Math.Min(rlNumMinFound + 1, lNumToFind);
                    }

                    // Replace the maximum(s):
                    bInserted = false;
                    // Mirrors the minimum list with the comparison reversed, so the largest
                    // distances stay at the front.
                    for (int k = 0; k < rlNumMaxFound; k++)
                    {
                        if (dDistSq > adMaxDistSq[k])
                        {
                            bInserted = true;
                            // Move old values down the list to make room for the new:
                            for (int m = rlNumMaxFound; m > k; m--)
                            {
                                adMaxDistSq[m] = adMaxDistSq[m - 1];
                                alMaxUVIndex[m, 0] = alMaxUVIndex[m - 1, 0];
                                alMaxUVIndex[m, 1] = alMaxUVIndex[m - 1, 1];
                            }
                            adMaxDistSq[k] = dDistSq;
                            alMaxUVIndex[k, 0] = i;
                            alMaxUVIndex[k, 1] = j;
                            rlNumMaxFound = Math.Min(rlNumMaxFound + 1, lNumToFind);
                            break;
                        }
                    }
                    // Same append rule as for the minimum list, using the maximum count.
                    if (!bInserted && rlNumMaxFound < lNumToFind)
                    {
                        adMaxDistSq[rlNumMaxFound] = dDistSq;
                        alMaxUVIndex[rlNumMaxFound, 0] = i;
                        alMaxUVIndex[rlNumMaxFound, 1] = j;
                        rlNumMaxFound = Math.Min(rlNumMaxFound + 1, lNumToFind);
                    }
                }
            }
        }

        /// <summary>
        /// Each output is the largest value found over the sampled curves of its direction. The V
        /// values come from curves where v varies at fixed u, and the U values from curves where u
        /// varies at fixed v. If both surfaces are null, every output is zero. An output whose flag
        /// is false stays zero on the sampling path.
        /// </summary>
        public static void compute_net_constants(IwSurface pSurface, IwExtent2d pUVDomain, IwNurbsSurface cpSur, bool bDoChordHeight, bool bDoAngles, out double pdUChordHeight, out double pdVChordHeight, out double pdUAngleDeg, out double pdVAngleDeg, out bool rbDoubleRulled)
        {
            if (cpSur != null)
            {
                // Passes the full index range of the net, from (0, 0) to the last control point in
                // each direction, so the whole net is measured.
                cpSur.computeKinkAngleAndEdgeLength(0, 0, cpSur.NumUCtrlPts - 1, cpSur.NumVCtrlPts - 1, bDoChordHeight, bDoAngles, out pdUChordHeight, out pdVChordHeight, out pdUAngleDeg, out pdVAngleDeg);
                rbDoubleRulled = false;
            }
            else
            {
                // The angle maxima are kept in radians, and the chord-height outputs hold squared
                // distances until the final square root.
                double dUAngleRad = 0.0;
                double dVAngleRad = 0.0;
                pdUChordHeight = 0.0;
                pdVChordHeight = 0.0;
                pdUAngleDeg = 0.0;
                pdVAngleDeg = 0.0;
                rbDoubleRulled = false;

                if (pSurface != null)
                {
                    // Sampling needs a domain to map the grid fractions through, so pUVDomain must
                    // be present whenever pSurface is.
                    IwAssert.NotNull(pUVDomain);
                    // Five curves at fractions 0, 0.25, 0.5, 0.75 and 1 of the first domain
                    // parameter, each sampled at five points along the second.
                    for (int iV = 0; iV <= 4; iV++)
                    {
                        IwVector3d rPrevDir = new IwVector3d();
                        IwVector3d rU0 = new IwVector3d(), rU1 = new IwVector3d();
                        double dU = iV / 4.0;

                        if (bDoChordHeight)
                        {
                            // Get the chord between the two ends:
                            pSurface.EvaluatePoint(pUVDomain.Evaluate(dU, 0.0), out rU0);
                            pSurface.EvaluatePoint(pUVDomain.Evaluate(dU, 1.0), out rU1);
                            // The chord runs from the curve's start to its end; heights are
                            // measured from the line through rU0 in this direction.
                            rPrevDir = rU1 - rU0;
                            int iLower = 3;
                            // If the ends coincide, as on a closed curve, the chord is rebuilt
                            // toward the sample at 0.75, then 0.5, 0.25 and 0. The loop stops
                            // after trying 0.
                            while (rPrevDir.LengthSquared() < 1e-24)
                            {
                                double dV = iLower / 4.0;
                                IwVector3d rTest = new IwVector3d();
                                pSurface.EvaluatePoint(pUVDomain.Evaluate(dU, dV), out rTest);
                                rPrevDir = rTest - rU0;
                                if (iLower == 0)
                                    break;
                                iLower--;
                            }
                            // A curve with no usable chord is skipped entirely, including its
                            // angle sum, so it adds nothing to either maximum.
                            if (rPrevDir.LengthSquared() < 1e-24)
                                continue;
                        }

                        double dTotalAngleRad = 0.0;
                        IwVector3d rPrevParallel = new IwVector3d(0, 0, 0);
                        IwVector3d rPrevPt = new IwVector3d();
                        pSurface.EvaluatePoint(pUVDomain.Evaluate(dU, 0.0), out rPrevPt);

                        for (int jV = 1; jV <= 4; jV++)
                        {
                            IwVector3d rPt = new IwVector3d();
                            double dV = jV / 4.0;
                            pSurface.EvaluatePoint(pUVDomain.Evaluate(dU, dV), out rPt);

                            if (bDoChordHeight)
                            {
                                double dPar;
                                // dPar locates the foot of the perpendicular on the chord line.
                                // Example: chord from (0,0,0) along (4,0,0) with sample (2,1,0)
                                // gives dPar 0.5, foot (2,0,0), and squared height 1.
                                IwGeometryUtilities.LineClosestPoint(rU0, rPrevDir, rPt, out dPar);
                                IwVector3d rInterp = rU0 + rPrevDir * dPar;
                                IwVector3d rDif = rPt - rInterp;
                                double dLen = rDif.LengthSquared();
                                if (dLen > pdVChordHeight)
                                    pdVChordHeight = dLen;
                            }

                            if (bDoAngles)
                            {
                                IwVector3d rThisPar = rPt - rPrevPt;
                                double dParSq = rThisPar.LengthSquared();
                                // A zero-length step ends this curve's sum, so later samples on it
                                // add no angle.
                                if (dParSq < 1e-24)
                                    break;
                                rThisPar /= Math.Sqrt(dParSq);
                                // The first segment has no predecessor, because rPrevParallel
                                // starts as the zero vector.
                                if (rPrevParallel.LengthSquared() > 1e-24)
                                {
                                    double dCos = rThisPar.Dot(rPrevParallel);
                                    // Rounding can push the dot product of two unit vectors
                                    // slightly past ±1, which is outside the domain of arccos.
                                    if (dCos > 1.0) dCos = 1.0;
                                    if (dCos < -1.0) dCos = -1.0;
                                    // Adds the turn between consecutive segments. Example: steps
                                    // along (1,0,0) and then (0,1,0) give cos 0 and add π/2.
                                    dTotalAngleRad += IwMath.ArcCosine(dCos);
                                }
                                rPrevParallel = rThisPar;
                            }
                            rPrevPt = rPt;
                        }
                        // Keeps the curve with the most total turning, not the sum over all
                        // curves.
                        if (dTotalAngleRad > dVAngleRad)
                            dVAngleRad = dTotalAngleRad;
                    }
                }

                if (pSurface != null)
                {
                    // Mirror of the first loop with the parameters swapped, so these results feed
                    // the U outputs.
                    for (int iV = 0; iV <= 4; iV++)
                    {
                        IwVector3d rPrevDir = new IwVector3d();
                        IwVector3d rU0 = new IwVector3d(), rU1 = new IwVector3d();
                        double dV = iV / 4.0;

                        if (bDoChordHeight)
                        {
                            // Get the chord between the two ends:
                            pSurface.EvaluatePoint(pUVDomain.Evaluate(0.0, dV), out rU0);
                            pSurface.EvaluatePoint(pUVDomain.Evaluate(1.0, dV), out rU1);
                            rPrevDir = rU1 - rU0;
                            int iLower = 3;
                            while (rPrevDir.LengthSquared() < 1e-24)
                            {
                                IwVector3d rTest = new IwVector3d();
                                double dU = iLower / 4.0;
                                pSurface.EvaluatePoint(pUVDomain.Evaluate(dU, dV), out rTest);
                                rPrevDir = rTest - rU0;
                                if (iLower == 0)
                                    break;
                                iLower--;
                            }
                            if (rPrevDir.LengthSquared() < 1e-24)
                                continue;
                        }

                        double dTotalAngleRad = 0.0;
                        IwVector3d rPrevParallel = new IwVector3d(0, 0, 0);
                        IwVector3d rPrevPt = new IwVector3d();
                        pSurface.EvaluatePoint(pUVDomain.Evaluate(0.0, dV), out rPrevPt);

                        for (int jU = 1; jU <= 4; jU++)
                        {
                            IwVector3d rPt = new IwVector3d();
                            double dU = jU / 4.0;
                            pSurface.EvaluatePoint(pUVDomain.Evaluate(dU, dV), out rPt);

                            if (bDoChordHeight)
                            {
                                double dPar;
                                IwGeometryUtilities.LineClosestPoint(rU0, rPrevDir, rPt, out dPar);
                                IwVector3d rInterp = rU0 + rPrevDir * dPar;
                                IwVector3d rDif = rPt - rInterp;
                                double dLen = rDif.LengthSquared();
                                if (dLen > pdUChordHeight)
                                    pdUChordHeight = dLen;
                            }

                            if (bDoAngles)
                            {
                                IwVector3d rThisPar = rPt - rPrevPt;
                                double dParSq = rThisPar.LengthSquared();
                                if (dParSq < 1e-24)
                                    break;
                                rThisPar /= Math.Sqrt(dParSq);
                                // Plays the role of the zero-vector check in the first loop: only
                                // segments after the first have a predecessor to compare with.
                                if (jU > 1)
                                {
                                    double dCos = rThisPar.Dot(rPrevParallel);
                                    if (dCos > 1.0) dCos = 1.0;
                                    if (dCos < -1.0) dCos = -1.0;
                                    dTotalAngleRad += IwMath.ArcCosine(dCos);
                                }
                                rPrevParallel = rThisPar;
                            }
                            rPrevPt = rPt;
                        }
                        // Largest total turning across the five fixed-v curves.
                        if (dTotalAngleRad > dUAngleRad)
                            dUAngleRad = dTotalAngleRad;
                    }
                }

                // Double-ruled test:
                if ((bDoChordHeight || bDoAngles) && cpSur != null)
                {
                    IwVector3d rCt = cpSur.GetControlPoint(0, 0);
                    double dMaxDist = 0.000001 * (1.0 + rCt.MaxDimension);
                    double dDRUChord = 0.0;
                    if (bDoChordHeight)
                        dDRUChord = IwMath.Sqrt(pdUChordHeight);
                    double dDRVChord = 0.0;
                    if (bDoChordHeight)
                        dDRVChord = IwMath.Sqrt(pdVChordHeight);

                    if (dUAngleRad < 0.001 && dVAngleRad < 0.001 && dDRUChord < dMaxDist && dDRVChord < dMaxDist)
                    {
                        IwBSplineSurface pBSp = new IwBSplineSurface(cpSur, true);
                        IwExtent2d pExt = pBSp.NaturalUVDomain;
                        IwVector3d rUMin = new IwVector3d(), rMin = new IwVector3d(), rMax = new IwVector3d(), rUMax = new IwVector3d();
                        pBSp.EvaluatePoint(pExt.Min, out rUMin);
                        pBSp.EvaluatePoint(pExt.Evaluate(0, 1), out rMin);
                        pBSp.EvaluatePoint(pExt.Evaluate(1, 0), out rMax);
                        pBSp.EvaluatePoint(pExt.Max, out rUMax);
                        IwVector3d rD1 = rMax - rUMin;
                        IwVector3d rD2 = rMin - rUMin;
                        IwVector3d rD1xD2 = rD1 * rD2;
                        if (rD1xD2.LengthSquared() > 1e-24)
                        {
                            rD1xD2.Unitize();
                            IwVector3d rProj;
                            IwGeometryUtilities.PointProjectToPlane(rUMax, rUMin, rD1xD2, out rProj);
                            double dV = rUMax.DistanceBetween(rProj);
                            if (dV > dMaxDist)
                            {
                                rbDoubleRulled = true;
                                double dDRU = rD1.Length();
                                double dDRV = rD2.Length();
                                IwVector3d rCp = new IwVector3d();
                                pBSp.EvaluatePoint(pExt.Evaluate(0.5, 0.5), out rCp);
                                IwVector3d rBToC = rCp - rUMin;
                                IwVector3d rCToA = rUMax - rCp;
                                double dCurveAngleRad;
                                rBToC.AngleBetweenInRadians(rCToA, out dCurveAngleRad);
                                if (dDRU > dDRV)
                                {
                                    dUAngleRad = dCurveAngleRad;
                                    if (bDoChordHeight) pdUChordHeight = dV * dV;
                                }
                                else
                                {
                                    dVAngleRad = dCurveAngleRad;
                                    if (bDoChordHeight) pdVChordHeight = dV * dV;
                                }
                            }
                        }
                    }
                }

                // Converts radians to degrees; for example, π/2 becomes 90.
                if (bDoAngles)
                {
                    pdUAngleDeg = dUAngleRad * 180.0 / Math.PI;
                    pdVAngleDeg = dVAngleRad * 180.0 / Math.PI;
                }
                if (bDoChordHeight)
                {
                    // Turns the squared maxima into distances; for example, 0.04 becomes 0.2.
                    pdUChordHeight = IwMath.Sqrt(pdUChordHeight);
                    pdVChordHeight = IwMath.Sqrt(pdVChordHeight);
                }
            }
        }
    }
}
