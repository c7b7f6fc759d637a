/*
 * Finds where two curves come within a distance tolerance of each other over given parameter
 * intervals, and writes single points and overlapping ranges into a solution array; the
 * self-intersection method runs a curve against itself. Line pairs try the analytic solver first;
 * otherwise cached bounding-box trees of both curves feed a global solver, first as a quick test.
 * A first hit that passes a solver threshold is solved locally, and a single point whose tangents
 * cross at a clear angle is returned alone. Otherwise a coincidence check supplies overlap ranges,
 * the intervals are trimmed past them, and the solver runs again. The list is then compacted by
 * merging neighbours that describe one contact, and short ranges are split at closer interior
 * points.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Curve
{
    public abstract partial class IwCurve
    {
        // Per-instance evaluation buffers of the intersection below, made on first use.
        [NonSerialized] private IwVector3d[] m_aXYZ, m_aOtherXYZ;
        /// <summary>
        /// Computes the intersections between this curve and another within a specified coincidence distance <paramref name="dDistanceTolerance"/>.
        ///  The result is stored in the IwSolutionArray <paramref name="rSolutions"/>.
        /// </summary>
        /// <param name="crInterval">The parameter interval on this curve.</param>
        /// <param name="crOtherCurve">The other curve.</param>
        /// <param name="crOtherInterval">The parameter interval on the other curve.</param>
        /// <param name="dDistanceTolerance">The maximum distance between two curve points to be considered as a solution.</param>
        /// <param name="rSolutions">The results.</param>        
        public virtual void GlobalCurveIntersect(IwExtent1d crInterval, IwCurve crOtherCurve, IwExtent1d crOtherInterval, double dDistanceTolerance, IwSolutionArray rSolutions)
        {
            // Stays true unless the line-line analytic solver reports that it settled the case
            // itself.
            bool bUseGlobalSolve = true;

            // Only a line against a line takes this shortcut; every other pair goes straight to
            // the cached-tree path below.
            if (this is IwLine)
            {
                if (crOtherCurve is IwLine)
                {
                    // When the analytic solver clears bUseGlobalSolve, its results in rSolutions
                    // are final and the method returns at once.
                    AnalyticCurveIntersect(crInterval, crOtherCurve, crOtherInterval, dDistanceTolerance, out bUseGlobalSolve, rSolutions);
                    if (!bUseGlobalSolve) return;
                }
            }

            if (bUseGlobalSolve)
            {
                // Clears any earlier content, so each return below leaves only what this call
                // produced, or nothing.
                rSolutions.ReSet();

                // Each curve's cache object carries the bounding-box tree used by the solver and,
                // where present, an analytic form of the curve.
                IwCurveCacheRef oCurveCache = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, this);
                IwAssert.NotNull(oCurveCache);
                IwCurveCacheRef oOtherCurveCache = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, crOtherCurve);
                IwAssert.NotNull(oOtherCurveCache);

                IwTreeRef<int> roTree; IwTreeRef<int> roOtherTree;

                // The trees' node ids are ints; TopNode is the root, whose box encloses the whole
                // curve.
                roTree = oCurveCache.Tree;
                IwAssert.NotNull(roTree);
                roOtherTree = oOtherCurveCache.Tree;
                IwAssert.NotNull(roOtherTree);

                // 1. coincidence test

                int iNode, iOtherNode;
                iNode = roTree.TopNode;
                iOtherNode = roOtherTree.TopNode;

                // The root box of this curve is grown by the tolerance before the disjointness
                // test, so curves that stay up to dDistanceTolerance apart still count as
                // candidates.
                IwExtent3d oBox = roTree.GetNodeBBox(iNode);

                oBox.ExpandAbsolute(dDistanceTolerance);

                // No overlap of root boxes means no point pair can be within tolerance, and the
                // method returns with an empty array.
                if (oBox.AreDisjoint(roOtherTree.GetNodeBBox(iOtherNode)))
                    return;

                // 2. if we are dealing with analytic curves, use analytic solution

                if (oCurveCache.AnalyticCurve != null)
                    if (oOtherCurveCache.AnalyticCurve != null)
                    {
                        // Same contract as the line shortcut: a cleared flag means the analytic
                        // result is final.
                        oCurveCache.AnalyticCurve.AnalyticCurveIntersect(crInterval, oOtherCurveCache.AnalyticCurve, crOtherInterval, dDistanceTolerance, out bUseGlobalSolve, rSolutions);
                        if (!bUseGlobalSolve)
                            return;
                    }

                // 3. global solving

                IwCCIGlobalSolverRef.Init(roTree, roOtherTree, crInterval, crOtherInterval, false);
                // Init is static and Instance is read after it, so the solver used here is the one
                // just initialized with both trees and intervals; the final solve re-initializes
                // it the same way.
                IwCCIGlobalSolverRef oPhantomSolver = IwCCIGlobalSolverRef.Instance;
                // The first pass only runs an intersection test over all tree node pairs; its
                // solutions carry the node pair they came from, used by the local solve below.
                oPhantomSolver.SolveIt(IwSolverOperationType.IntersectionTest, IwSolutionRequestedType.All, dDistanceTolerance, 1.7976931348623158e+307, null, rSolutions);

                // No candidate pair within tolerance means no intersection; the array is already
                // empty.
                if (rSolutions.Size == 0) return;

                // 4. handle the case of touching curves

                if (m_aXYZ == null)
                {
                    // Each buffer has four slots and is filled by Evaluate with the point and
                    // derivatives; index 1 is read below as the tangent.
                    m_aXYZ = new IwVector3d[4];
                    m_aOtherXYZ = new IwVector3d[4];
                }

                // Local aliases of the per-instance buffers, so later evaluations reuse them
                // instead of allocating.
                IwVector3d[] aXYZ = m_aXYZ; IwVector3d[] aOtherXYZ = m_aOtherXYZ;

                if (rSolutions.Size > 0)
                {
                    IwSolution rSol = rSolutions[0];

                    // Only the first test solution is examined, and only when its seventh start
                    // component is below 1.00001; otherwise the code goes straight to the
                    // coincidence path.
                    if (rSol.m_vStart[6] < 1.00001)
                    {
                        oPhantomSolver.SetSolverOperation(IwSolverOperationType.Intersect);

                        int iFirstQ, iOtherQ;
                        // The test solution stored the pair of tree nodes where it was found; the
                        // local solve restarts on exactly that pair with the operation switched to
                        // Intersect.
                        iFirstQ = (int)rSol.m_apNodes[0];
                        iOtherQ = (int)rSol.m_apNodes[1];

                        // The array is cleared first so that afterwards it holds only what
                        // LocalSolve found.
                        rSolutions.ReSet();
                        oPhantomSolver.LocalSolve(iFirstQ, iOtherQ, 0, out bool _);

                        bool bIsKosher = true;

                        // The fast exit needs exactly one local solution; zero or several results
                        // go on to the coincidence path.
                        if (rSolutions.Size == 1)
                        {
                            IwSolution rNormaSol = rSolutions[0];

                            // A single point has its tangents checked whatever its distance; a
                            // touching, grazing or overlapping hit falls through to the
                            // coincidence check.
                            if (rNormaSol.m_eSolutionType == IwSolutionType.SingleValue)
                            {
                                // Evaluates position and first derivative at the solution
                                // parameters; [0] is the curve parameter on this curve and [1] on
                                // the other.
                                Evaluate(rNormaSol.m_vStart[0], 1, true, aXYZ);
                                crOtherCurve.Evaluate(rNormaSol.m_vStart[1], 1, true, aOtherXYZ);

                                // If either tangent is practically zero, its squared length at
                                // most 1.0e-24, the angle test is skipped and the point counts as
                                // a clean crossing.
                                if (aXYZ[1].LengthSquared() > 1.0e-24)
                                    if (aOtherXYZ[1].LengthSquared() > 1.0e-24)
                                    {
                                        // The angle is converted to degrees. Example:
                                        // perpendicular tangents give 90, which passes; tangents
                                        // 10 or 170 degrees apart mark a near-tangential touch and
                                        // fall through.
                                        aXYZ[1].AngleBetweenInRadians(aOtherXYZ[1], out double dRadians);
                                        double dAngle = dRadians * 180 / System.Math.PI;

                                        // Both near 0 and near 180 degrees are rejected, so a
                                        // reversed tangent direction is treated the same as an
                                        // aligned one.
                                        if (dAngle < 20 || dAngle > 160)
                                            bIsKosher = false;
                                    }
                            }

                            // A range result means the curves run together along a stretch, which
                            // the coincidence path must handle.
                            if (rNormaSol.m_eSolutionType == IwSolutionType.RangeOfValues)
                                bIsKosher = false;
                        }
                        else
                            if (rSolutions.Size != 1) bIsKosher = false;

                        // Exactly one transverse point: it is already in rSolutions and is the
                        // whole answer.
                        if (bIsKosher) return;
                    }
                    // Any rejected local result is dropped; the coincidence checker starts from an
                    // empty array.
                    rSolutions.ReSet();
                }

                // For a curve against itself the coincidence check is skipped, because the whole
                // curve would coincide with itself.
                if (this != crOtherCurve)
                {
                    // When the checker reports no coincidence the method returns with whatever it
                    // left in rSolutions; otherwise its overlap ranges feed the trimming step
                    // below.
                    GlobalCoincidenceChecker(crInterval, crOtherCurve, crOtherInterval, dDistanceTolerance, out bool bCoincidenceResult, rSolutions);
                    if (!bCoincidenceResult)
                        return;
                }

                // 5. clean up for coincidence

                bool bDoneAlready = false; IwExtent1d oExt1d, oOtherExt1d;
                // Working copies of both intervals, shrunk below so the final solve does not
                // search again inside overlaps already found.
                oExt1d = crInterval;
                oOtherExt1d = crOtherInterval;

                // Only range solutions that touch an end of the current interval trim it. Example:
                // interval [0,1] and an overlap from 0 to 0.3 on this curve leave [0.3,1].
                for (int i = 0; i < rSolutions.Size; i++)
                {
                    IwSolution rSol = rSolutions[i];

                    if (rSol.m_eSolutionType == IwSolutionType.RangeOfValues)
                    {
                        // An overlap starting at the interval's low end moves the low end to the
                        // overlap's end, but only when that end is still inside the interval.
                        if (IwMath.AreSame(oExt1d.Min, rSol.m_vStart[0]))
                        {
                            if (rSol.m_vEnd[0] < oExt1d.Max)
                            {
                                oExt1d.SetMinMax(rSol.m_vEnd[0], oExt1d.Max);

                                if (System.Math.Abs(oExt1d.Max - oExt1d.Min) < 1.0e-12)
                                {
                                    bDoneAlready = true;
                                    break;
                                }
                            }
                        }

                        // Mirror case: an overlap ending at the high end pulls the high end back
                        // to the overlap's start.
                        if (IwMath.AreSame(oExt1d.Max, rSol.m_vEnd[0]))
                        {
                            if (oExt1d.Min < rSol.m_vStart[0])
                            {
                                oExt1d.SetMinMax(oExt1d.Min, rSol.m_vStart[0]);

                                if (System.Math.Abs(oExt1d.Max - oExt1d.Min) < 1.0e-12)
                                {
                                    bDoneAlready = true;
                                    break;
                                }
                            }
                        }


                        // On the other curve the overlap may run in either direction, so its two
                        // parameters are first sorted into an extent.
                        IwExtent1d oTempExt1d = new IwExtent1d(rSol.m_vStart[1]);
                        oTempExt1d.AddValue(rSol.m_vEnd[1]);

                        // Same trimming on the other interval, rebuilt as a new extent from the
                        // two remaining bounds.
                        if (IwMath.AreSame(oOtherExt1d.Min, oTempExt1d.Min))
                        {
                            double dOtherMax = oOtherExt1d.Max;
                            oOtherExt1d = new IwExtent1d(oTempExt1d.Max);
                            oOtherExt1d.AddValue(dOtherMax);

                            if (System.Math.Abs(oOtherExt1d.Max - oOtherExt1d.Min) < 1.0e-12)
                            {
                                bDoneAlready = true;
                                break;
                            }
                        }

                        // Trims the other interval's high end back to the overlap's low parameter.
                        if (IwMath.AreSame(oOtherExt1d.Max, oTempExt1d.Max))
                        {
                            oOtherExt1d = new IwExtent1d(oOtherExt1d.Min);
                            oOtherExt1d.AddValue(oTempExt1d.Min);

                            if (System.Math.Abs(oOtherExt1d.Max - oOtherExt1d.Min) < 1.0e-12)
                            {
                                bDoneAlready = true;
                                break;
                            }
                        }
                    }
                }

                // When a trim leaves an interval under 1.0e-12 long, the overlap covers it
                // completely, and the coincidence solutions already in rSolutions are the result.
                if (bDoneAlready)
                    return;

                // 6. final solve

                    IwCCIGlobalSolverRef.Init(roTree, roOtherTree, oExt1d, oOtherExt1d, false);
                    // Full intersection over the trimmed intervals; the results are appended to
                    // the overlap ranges already present.
                    IwCCIGlobalSolverRef.Instance.SolveIt(IwSolverOperationType.Intersect, IwSolutionRequestedType.All, dDistanceTolerance, 1.7976931348623158e+307, null, rSolutions);

                    // For the same tree on both sides, each contact (a,b) also appears as (b,a),
                    // and every parameter meets itself at a == b.
                    bool bSelfIntersection = false; 
                    if (roTree == roOtherTree)
                    {
                        bSelfIntersection = true;
                        // Leading entries with first parameter not below the second are removed,
                        // so index 0 is a kept entry and can start the compaction.
                        while (rSolutions.Size > 0)
                        {
                            IwSolution rSol = rSolutions[0];
                            if (rSol.m_vStart[0] > rSol.m_vStart[1]
                                || System.Math.Abs(rSol.m_vStart[0] - rSol.m_vStart[1]) < 1.0e-12)
                            { rSolutions.RemoveAt(0, 1); continue; }
                            break;
                        }
                    }

                    // 7. remove doubles ( such solutions are not removed during global solve)
                    int iQ = 0;

                    // Compaction in place: iQ is the last kept entry and i scans forward; a kept
                    // entry is copied to iQ+1, a merged one only extends entry iQ.
                    for (int i = 1; i < rSolutions.Size; i++)
                    {
                        bool bRemove = false;
                        IwSolution rNext = rSolutions[i];

                        // Later mirror or diagonal entries are skipped without being copied, so
                        // the final SetSize drops them.
                        if (bSelfIntersection
                            && (rNext.m_vStart[0] > rNext.m_vStart[1]
                             || System.Math.Abs(rNext.m_vStart[0] - rNext.m_vStart[1]) < 1.0e-12
                                ))
                            continue;

                        // The comparison point on the previous entry is its end for a range and
                        // its start for a single point.
                        IwSolution rPrev = rSolutions[iQ];

                        IwSolutionEnd rPrevStart;

                        // Using a range's end means a following entry is compared against where
                        // the range stops, not where it starts.
                        if (rPrev.m_eSolutionType == IwSolutionType.RangeOfValues)
                        {
                            rPrevStart = rPrev.m_vEnd;
                        }
                        else
                        { rPrevStart = rPrev.m_vStart; }

                        IwSolutionEnd rStart = rNext.m_vStart;

                        // Far apart: one parameter matches within 1.0e-6 while the other differs
                        // by over a tenth of its interval. Example: other interval [0,10], starts
                        // (0.5,2) and (0.5,4) differ by 2, and 2*10 > 10, so both are kept.
                        bool bFarApart = (System.Math.Abs(rPrevStart[0] - rStart[0]) < 1.0e-6 && System.Math.Abs(rPrevStart[1] - rStart[1]) * 10 > crOtherInterval.Max - crOtherInterval.Min)
                            || (System.Math.Abs(rPrevStart[0] - rStart[0]) * 10 > crInterval.Max - crInterval.Min && System.Math.Abs(rPrevStart[1] - rStart[1]) < 1.0e-6);

                        if (!bFarApart)
                        {
                            // Sharing either parameter means the two entries describe one contact
                            // and are merged.
                            if (IwMath.AreSame(rPrevStart[0], rStart[0]) || IwMath.AreSame(rPrevStart[1], rStart[1]))
                            {
                                bRemove = true;
                            }
                            else if (rPrevStart[0] >= rStart[0])
                            {
                                // When the first parameters overlap, merging also needs the new
                                // second parameter to lie within the previous entry's span on the
                                // other curve.
                                if (IwMath.IsBetween(rStart[1], rPrev.m_vStart[1], rPrev.m_vEnd[1]))
                                    bRemove = true;
                            }
                            else
                            {
                                // The remaining case is a gap between the entries; it is closed
                                // only if the curves stay together across the gap in both
                                // directions.
                                IwExtent1d oOverExt1d, oOtherOverExt1d; IwVector3d vTemp;
                                oOverExt1d = new IwExtent1d(rPrevStart[0]);
                                oOverExt1d.AddValue(rStart[0]);

                                oOtherOverExt1d = new IwExtent1d(rPrevStart[1]);
                                oOtherOverExt1d.AddValue(rStart[1]);

                                vTemp = new IwVector3d();
                                // The probe point lies 45% of the way across the gap on this curve
                                // and is dropped onto the other curve within the matching gap,
                                // starting from its middle.
                                EvaluatePoint(oOverExt1d.Evaluate(0.45), out vTemp);

                                double dParam = oOtherOverExt1d.Evaluate(0.5);

                                // bPointDropped reports whether the probe found a matching point
                                // on the other curve within tolerance; dPointParam is then used as
                                // that point's parameter.
                                crOtherCurve.DropPoint(oOtherOverExt1d, vTemp, null, dDistanceTolerance, dParam, out bool bPointDropped, out double dPointParam, out double dCurveParam);

                                if (bPointDropped)
                                {
                                    bool bSameDirection = false;

                                    // On a self-intersection, tangents pointing the same way at
                                    // both probe points mean the two entries stay apart; only
                                    // opposing or unchecked directions go on.
                                    if (bSelfIntersection)
                                    {
                                        Evaluate(oOverExt1d.Evaluate(0.45), 1, true, aXYZ);
                                        crOtherCurve.Evaluate(dPointParam, 1, true, aOtherXYZ);

                                        if (aXYZ[1].Dot(aOtherXYZ[1]) > 0)
                                            bSameDirection = true;
                                    }

                                    // Reverse probe: a point 38% across the other curve's gap is
                                    // dropped back onto this curve, so closeness is checked from
                                    // both sides.
                                    if (!bSameDirection)
                                    {
                                        IwVector3d vOtherTemp = new IwVector3d();
                                        crOtherCurve.EvaluatePoint(oOtherOverExt1d.Evaluate(0.38), out vOtherTemp);

                                        dParam = oOverExt1d.Evaluate(0.5);

                                        DropPoint(oOverExt1d, vOtherTemp, null, dDistanceTolerance, dParam, out bPointDropped, out dPointParam, out dCurveParam);

                                        if (bPointDropped)
                                        {
                                            // Tiny gaps on both curves, under a thousandth of each
                                            // interval, merge without further testing. Example:
                                            // interval [0,1] and a gap of 0.0005.
                                            if (oOverExt1d.Max - oOverExt1d.Min < (crInterval.Max - crInterval.Min) / 1000
                                                && oOtherOverExt1d.Max - oOtherOverExt1d.Min < (crOtherInterval.Max - crOtherInterval.Min) / 1000)
                                            {
                                                bRemove = true;
                                            }
                                            else
                                            {
                                                double dMaxDifference;

                                                // For larger gaps the greatest distance between the
                                                // curves over the gap must stay below tolerance; the
                                                // order passed is the larger degree plus 3.
                                                int iCrossOrder = System.Math.Max(this.Degree, crOtherCurve.Degree) + 3;
                                                CurveMaxDistanceBetween(oOverExt1d, crOtherCurve, rPrevStart[1], rStart[1], iCrossOrder, dDistanceTolerance, out dMaxDifference);

                                                if (dMaxDifference < dDistanceTolerance)
                                                    bRemove = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // A merge of two ranges can be vetoed or forced by comparing the solution
                        // values at their ends and their lengths.
                        if (bRemove)
                        {
                            IwSolution rCurrent = rSolutions[iQ];
                            IwSolution rNext1 = rSolutions[i];

                            // A merge is vetoed when either range's value grows more than
                            // 100000-fold from one end to the other, unless both ranges start over
                            // 100 times higher than they end.
                            if (rCurrent.m_eSolutionType == IwSolutionType.RangeOfValues 
                                && rNext1.m_eSolutionType == IwSolutionType.RangeOfValues)
                            {
                                double d1Sta = rCurrent.m_vStart.m_dSolutionValue;
                                double d1End = rCurrent.m_vEnd.m_dSolutionValue;
                                // The 1.0e-12 floor keeps a near-zero start from triggering the
                                // veto.
                                if (d1Sta > 1.0e-12 && d1Sta > d1End * 100000)
                                    bRemove = false;

                                double d2Sta = rNext1.m_vStart.m_dSolutionValue;
                                double d2End = rNext1.m_vEnd.m_dSolutionValue;
                                if (d2End > 1.0e-12 && d2End > d2Sta * 100000)
                                    bRemove = false;

                                // Applied after both vetoes, so this case overrides them.
                                if (d2Sta > 100 * d2End && d1Sta > 100 * d1End)
                                    bRemove = true;

                                // Lengths are floored at 1.0e-12 to keep the ratios finite.
                                // Example: lengths 0.5 and 0.0001 give a ratio of 5000, over 1000,
                                // so the merge goes ahead.
                                double dMinLen = System.Math.Max(1.0e-12, rCurrent.m_vEnd[0] - rCurrent.m_vStart[0]);
                                double dSecondMinLen = System.Math.Max(1.0e-12, rNext1.m_vEnd[0] - rNext1.m_vStart[0]);

                                if ((dMinLen / dSecondMinLen) > 1000)
                                    bRemove = true;

                                if ((dSecondMinLen / dMinLen) > 1000)
                                    bRemove = true;
                            }
                        }

                        // Merging widens entry iQ so its end reaches the furthest point of the two
                        // entries, then stores it back.
                        if (bRemove)
                        {
                            IwSolution rCurrent = rSolutions[iQ];
                            IwSolution rNext1 = rSolutions[i];

                            // A range end is taken only when it lies further along this curve; a
                            // single point contributes its start as the new end.
                            if (rNext1.m_eSolutionType == IwSolutionType.RangeOfValues)
                            {
                                if (rCurrent.m_eSolutionType == IwSolutionType.RangeOfValues)
                                {
                                    if (rCurrent.m_vEnd[0] < rNext1.m_vEnd[0])
                                        rCurrent.m_vEnd = rNext1.m_vEnd;
                                }
                                else
                                    rCurrent.m_vEnd = rNext1.m_vEnd;
                            }
                            else
                                rCurrent.m_vEnd = rNext1.m_vStart;

                            // Any merge turns the entry into a range, unless the length test below
                            // collapses it again.
                            rCurrent.m_eSolutionType = IwSolutionType.RangeOfValues;

                            IwExtent1d oCurveOverExt1d, oOtherCurveOverExt1d;

                            // The extent between the two starts, measured on each curve, decides
                            // whether the merged range is really one point.
                            oCurveOverExt1d = new IwExtent1d(rCurrent.m_vStart[0]);
                            oCurveOverExt1d.AddValue(rNext1.m_vStart[0]);

                            double dMinOverlapLength = ApproximateLength(oCurveOverExt1d, 5);

                            oOtherCurveOverExt1d = new IwExtent1d(rCurrent.m_vStart[1]);
                            oOtherCurveOverExt1d.AddValue(rNext1.m_vStart[1]);

                            double dMinOtherOverlapLength = crOtherCurve.ApproximateLength(oOtherCurveOverExt1d, 5);

                            // Overlaps shorter than a tenth of the tolerance on both curves
                            // collapse to a single point, which keeps the end with the smaller
                            // solution value as its start.
                            if (dMinOverlapLength < dDistanceTolerance / 10 && dMinOtherOverlapLength < dDistanceTolerance / 10)
                            {
                                rCurrent.m_eSolutionType = IwSolutionType.SingleValue;
                                if (rCurrent.m_vEnd.m_dSolutionValue < rCurrent.m_vStart.m_dSolutionValue)
                                    rCurrent.m_vStart = rCurrent.m_vEnd;
                            }
                            // Written back at iQ in case the indexer returns a copy.
                            rSolutions[iQ] = rCurrent;
                        }
                        else
                        {
                            // Entry i starts a new contact and moves down to slot iQ, closing any
                            // gap left by merges and skipped entries.
                            iQ++;
                            IwSolution NewSol = rSolutions[i];
                            rSolutions.SetAt(iQ, NewSol);
                        }
                    }

                    // 8. make sure that the overlapping part in solution is not too long

                    if (rSolutions.Size > 0)
                        rSolutions.SetSize(iQ + 1);

                    // Passes repeat until one finds nothing to split; each split inserts an entry
                    // and restarts the scan from the beginning.
                    bool bLongOverlaps = false; while (!bLongOverlaps)
                    {
                        bLongOverlaps = true;

                        for (int i = 0; i < rSolutions.Size; i++)
                        {
                            IwSolution rSol = rSolutions[i];

                            if (rSol.m_eSolutionType == IwSolutionType.RangeOfValues)
                            {
                                IwVector3d vTemp = new IwVector3d();

                                // The point at the range start sets a tolerance scaled by the size
                                // of its coordinates, so large models get a proportional
                                // threshold.
                                EvaluatePoint(rSol.m_vStart[0], out vTemp);

                                double dEpsilon = 1.0e-12 * (1 + vTemp.MaxDimension);

                                double dOverValue = rSol.m_vStart.m_dSolutionValue;
                                double dOtherOverValue = rSol.m_vEnd.m_dSolutionValue;

                                // Ranges whose solution value is at most this tolerance at both
                                // ends stay as they are.
                                if (System.Math.Max(dOverValue, dOtherOverValue) < dEpsilon)
                                    continue;

                                // Only ranges shorter than a tenth of the shorter curve piece are
                                // examined; longer overlaps are skipped.
                                double dLength = ApproximateLength(crInterval, 5);

                                double dOtherLength = crOtherCurve.ApproximateLength(crOtherInterval, 5);

                                IwExtent1d oOvExt1d = new IwExtent1d(rSol.m_vStart[0]);
                                oOvExt1d.AddValue(rSol.m_vEnd[0]);

                                double dOvLength = ApproximateLength(oOvExt1d, 5);

                                // Uses ApproximateLength on both whole intervals, so the threshold
                                // is in curve length, not in parameter units.
                                if (dOvLength > System.Math.Min(dLength, dOtherLength) / 10)
                                    continue;

                                IwExtent1d oOtherOvExt1d = new IwExtent1d(rSol.m_vStart[1]);
                                oOtherOvExt1d.AddValue(rSol.m_vEnd[1]);

                                double dEpsilon1 = 1.0e-12 * (1 + crInterval.Max - crInterval.Min);

                                // A range with practically no parameter span on this curve becomes
                                // a single point whose start is the end with the smaller value.
                                if (oOvExt1d.Max - oOvExt1d.Min < 100 * dEpsilon1)
                                {
                                    if (rSol.m_vStart.m_dSolutionValue > rSol.m_vEnd.m_dSolutionValue)
                                        rSol.m_vStart = rSol.m_vEnd;

                                    rSol.m_eSolutionType = IwSolutionType.SingleValue;
                                    rSolutions[i] = rSol;
                                    continue;
                                }

                                double dEpsilon2 = 1.0e-12 * (1 + crOtherInterval.Max - crOtherInterval.Min);

                                // Same collapse when the span on the other curve is practically
                                // zero.
                                if (oOtherOvExt1d.Max - oOtherOvExt1d.Min < 100 * dEpsilon2)
                                {
                                    if (rSol.m_vStart.m_dSolutionValue > rSol.m_vEnd.m_dSolutionValue)
                                        rSol.m_vStart = rSol.m_vEnd;

                                    rSol.m_eSolutionType = IwSolutionType.SingleValue;
                                    rSolutions[i] = rSol;
                                    continue;
                                }

                                // The new point, when found, must lie inside the range with a
                                // solution value under half the smaller end value.
                                double dNewQ = 0, dNewOtherQ = 0, dNewDistance = 0;

                                bool bFound = false;

                                // With both end values above tolerance, a local minimization from
                                // the middle of both spans is tried first.
                                if (System.Math.Min(dOverValue, dOtherOverValue) > dEpsilon)
                                {
                                    var rCurveSol = new IwSolution();
                                    bool bLocalMinFound = false;

                                    // The minimization works only inside the range's two parameter
                                    // extents.
                                    LocalCurveSolve(oOvExt1d, crOtherCurve, oOtherOvExt1d, IwSolverOperationType.Minimize, dDistanceTolerance, null, null, oOvExt1d.Evaluate(0.5), oOtherOvExt1d.Evaluate(0.5), out bLocalMinFound, ref rCurveSol);

                                    if (bLocalMinFound)
                                    {
                                        // Its result is accepted only when it at least halves the
                                        // smaller end value. Example: ends 0.4 and 0.6 need a
                                        // minimum below 0.2.
                                        if (rCurveSol.m_vStart.m_dSolutionValue < System.Math.Min(dOverValue, dOtherOverValue) / 2)
                                        {
                                            dNewQ = rCurveSol.m_vStart[0];
                                            dNewOtherQ = rCurveSol.m_vStart[1];
                                            dNewDistance = rCurveSol.m_vStart.m_dSolutionValue;
                                            bFound = true;
                                        }
                                    }
                                }

                                // Fallback when minimization found nothing usable: a local
                                // intersection started from the end with the larger value.
                                if (!bFound)
                                    if (System.Math.Max(dOverValue, dOtherOverValue) > dEpsilon)
                                    {
                                        double dStartQ, dStartOtherQ;

                                        // Starting from the worse end, the search moves toward the
                                        // interior.
                                        if (dOverValue > dOtherOverValue)
                                        {
                                            dStartQ = rSol.m_vStart[0]; dStartOtherQ = rSol.m_vStart[1];
                                        }
                                        else
                                        {
                                            dStartQ = rSol.m_vEnd[0]; dStartOtherQ = rSol.m_vEnd[1];
                                        }

                                        bool bAlternateFound;
                                        // The alternative point must also halve the smaller end
                                        // value and lie at least 1% of the span away from either
                                        // end.
                                        LocalCurveIntersect(oOvExt1d, crOtherCurve, oOtherOvExt1d, dDistanceTolerance, dStartQ, dStartOtherQ, out bAlternateFound, out double dAltQ, out double dAltOtherQ, out double dAltDistance);

                                        if (bAlternateFound)
                                        {
                                            if (dAltDistance < System.Math.Min(dOverValue, dOtherOverValue) / 2)
                                            {
                                                // The 1% margin on this curve's parameter keeps a
                                                // hit at a range end from splitting off a
                                                // zero-length piece.
                                                double dProhibitony1 = oOvExt1d.Max - oOvExt1d.Min;

                                                if (dAltQ > oOvExt1d.Min + dProhibitony1 / 100)
                                                {
                                                    if (dAltQ < oOvExt1d.Max - dProhibitony1 / 100)
                                                    {
                                                        dNewQ = dAltQ; dNewOtherQ = dAltOtherQ; dNewDistance = dAltDistance;

                                                        bFound = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                // Splitting the range at the found point gives two pieces that
                                // share that point, one ending and one starting there.
                                if (bFound)
                                {
                                    // rSol's start and rNewSol's end are rewritten to the found
                                    // point before rSol goes back to slot i and rNewSol is
                                    // inserted at i.
                                    IwSolution rNewSol = rSol;

                                    rSol.m_vStart[0] = dNewQ; rSol.m_vStart[1] = dNewOtherQ;
                                    rSol.m_vStart.m_dSolutionValue = dNewDistance;

                                    rNewSol.m_vEnd[0] = dNewQ; rNewSol.m_vEnd[1] = dNewOtherQ;
                                    rNewSol.m_vEnd.m_dSolutionValue = dNewDistance;

                                    rSolutions[i] = rSol;
                                    // Setting bLongOverlaps to false and breaking restarts the
                                    // scan, since the indices after i have moved.
                                    rSolutions.InsertAt(i, rNewSol, 1);
                                    bLongOverlaps = false;
                                    break;
                                }
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Returns the self-intersections of a curve within a certain tolerance.
        /// </summary>
        /// <param name="crInterval">Affected parametric extent.</param>
        /// <param name="dDistanceTolerance">Intersection tolerance.</param>
        /// <param name="rSolutions">The resulting intersections.</param>
        public virtual void GlobalCurveSelfIntersect(IwExtent1d crInterval, double dDistanceTolerance, IwSolutionArray rSolutions)
        {
            // Both sides get the same curve and interval; the same curve skips the coincidence
            // check, and a shared tree triggers the mirror filtering in the full intersection.
            GlobalCurveIntersect(crInterval, this, crInterval, dDistanceTolerance, rSolutions);
        }
    }
}
