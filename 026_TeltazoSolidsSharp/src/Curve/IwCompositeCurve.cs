/*
 * Builds chains of curves, offsets them in a plane, and judges the turning direction of a curve
 * loop. A composite holds an ordered array of segments; each segment has a parent curve, a sense
 * flag and gap values at its start and end. BuildCompositesFromCurves links loose curves into a
 * chain of IwCurveItem nodes by nearest ends, and my_flush_curve cuts each chain into a composite.
 * CreateTrimmedOffsets hands one composite to CreateOffsetsOfManyCurves, which offsets each
 * segment and adds corner and cap pieces from my_create_corner. IntersectAndTrimOffsets then
 * splits those pieces at their mutual intersections and keeps only the pieces that
 * my_curve_classify does not reject; CreateOffsetsOfCurve follows the same path for a single
 * B-spline.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// A composite keeps m_Segments and m_lNumSegments in step, and every loop in the class runs to
    /// m_lNumSegments. The closed flag is a stored value set by the constructor or AddCurve, not
    /// something measured from the geometry.
    /// </summary>
    public class IwCompositeCurve : IwCurve
    {
        /// <summary>
        /// Makes one segment per curve. A null cpSenses means every segment keeps its sense. When
        /// cpSenses or cpGaps is given, it must hold at least crCurves.Size entries. cpGaps[i] is
        /// taken as the gap after curve i, and each segment's start gap copies the end gap of the
        /// segment before it. Example with three curves and gaps {a, b, c} on a closed composite:
        /// segment 0 runs c..a, segment 1 runs a..b, segment 2 runs b..c.
        /// </summary>
        public IwCompositeCurve(int lDimension, IwTArray<IwCurve> crCurves, bool bIsClosed, IwTArray<bool> cpSenses, IwTArray<double> cpGaps) : base(lDimension)
        {
            this.m_bClosed = bIsClosed;
            this.m_lNumSegments = crCurves.Size;
            this.m_Segments = new IwCompositeCurveSegment[this.m_lNumSegments];
            for (int index = 0; index < this.m_lNumSegments; index++)
            {
                bool bSameSense = true;
                if (cpSenses != null)
                {
                    bSameSense = cpSenses[index];
                }
                // Both gaps start at zero and only change when cpGaps is supplied, so a null
                // cpGaps leaves every gap at 0.0.
                this.m_Segments[index] = new IwCompositeCurveSegment(crCurves[index], bSameSense, 0.0, 0.0);
            }
            if (cpGaps != null)
            {
                double gap;
                // On a closed composite the first segment follows the last one, so its start gap
                // wraps around to the final entry of cpGaps.
                if (bIsClosed)
                {
                    gap = cpGaps[this.m_lNumSegments - 1];
                }
                else
                {
                    // An open composite has no segment before the first one, so its start gap is
                    // set to a very large value rather than to a measured distance.
                    gap = 1.7976931348623158E+307;
                }
                for (int index = 0; index < this.m_lNumSegments; index++)
                {
                    this.m_Segments[index].m_dGapStart = gap;
                    // The chained assignment stores this segment's end gap and also carries it
                    // into gap, which becomes the next segment's start gap on the following pass.
                    this.m_Segments[index].m_dGapEnd = gap = cpGaps[index];
                }
            }
        }

        /// <summary>
        /// Walks the linked list that BuildCompositesFromCurves built behind the dummy node
        /// pListHead. Each node's curve and sense go onto working arrays, and one gap per curve
        /// goes onto pGaps. A composite is emitted and the arrays are cleared at every node whose
        /// m_DistToNext is above dTol. At the end the list is cut off at the head, and the caller
        /// relies on that to see the list as empty before it seeds the next chain.
        /// </summary>
        public static void my_flush_curve(IwCurveItem pListHead, double dTol, bool bMakeCurvesHomogeneous, double dApproximationTolerance, double dSamePointTolerance, double dDistanceToAverage, double dDistanceToExtendTrim, double dDistanceToCreateLine, double dDistanceToCreateBlend, IwTArray<IwCompositeCurve> rComposites)
        {
            IwTArray<IwCurve> rCurves = new IwTArray<IwCurve>();
            IwTArray<bool> rSenses = new IwTArray<bool>();
            IwTArray<double> pGaps = new IwTArray<double>();
            IwCurveItem pItem = pListHead;
            double dDist;
            IwCurveItem pChainFirst = null;
            // The loop tests pItem.m_pNext and only then steps to it, so the dummy head, which
            // carries no curve, is never added.
            while (pItem.m_pNext != null)
            {
                IwCurveItem pStart = null;
                bool bChainEnds = false;
                bool bClosed = false;
                pItem = pItem.m_pNext;
                rCurves.Add(pItem.m_pCurve);
                rSenses.Add(pItem.m_bSense);
                // The node that starts a chain is kept so that the closing distance back to its
                // start can be measured once the chain ends.
                if (rCurves.Size == 1)
                {
                    pChainFirst = pItem;
                }
                // A gap above the join tolerance ends the chain at this node, whether or not the
                // chain turns out to close on itself.
                if (pItem.m_DistToNext > dTol)
                {
                    bChainEnds = true;
                    // A chain made of one curve is dropped when that curve's length, estimated
                    // with 5 samples over its natural interval, is below dSamePointTolerance. The
                    // arrays are cleared and continue skips the composite creation, so a
                    // near-point curve never becomes a composite of its own.
                    if (pChainFirst == pItem)
                    {
                        IwExtent1d naturalInterval = pItem.m_pCurve.NaturalInterval;
                        dDist = pItem.m_pCurve.ApproximateLength(naturalInterval, 5);
                        if (dDist < dSamePointTolerance)
                        {
                            rCurves.Clear();
                            rSenses.Clear();
                            pGaps.Clear();
                            continue;
                        }
                        pGaps.Add(pItem.m_DistToNext);
                    }
                    // Closure test: if this node's end lies within dTol of the chain's first
                    // start, the chain is marked closed. That closing distance replaces
                    // m_DistToNext, and pStart points back to the first node, so any bridging line
                    // goes back to the chain's start.
                    if ((dDist = pItem.m_End.DistanceBetween(pChainFirst.m_Start)) < dTol)
                    {
                        pItem.m_DistToNext = dDist;
                        bClosed = true;
                        pStart = pChainFirst;
                    }
                }
                else
                {
                    // Inside a chain, the next node's curve follows directly, so its start is the
                    // far end of any bridging line.
                    pStart = pItem.m_pNext;
                }
                // Sorts the gap into a band. Example with dSamePointTolerance 0.001,
                // dDistanceToAverage 0.01, dDistanceToExtendTrim 0.05 and dDistanceToCreateLine
                // 0.5: a gap of 0.0005 is stored as is, 0.03 falls to the final else because it is
                // under 0.05, and 0.2 gets a bridging line.
                if (pItem.m_DistToNext < dSamePointTolerance)
                {
                    pGaps.Add(pItem.m_DistToNext);
                }
                else if (!(pItem.m_DistToNext < dDistanceToAverage) && !(pItem.m_DistToNext < dDistanceToExtendTrim))
                {
                    if (pItem.m_DistToNext < dDistanceToCreateLine)
                    {
                        IwCurve pCurve;
                        // The bridging line runs from this curve's end to the following start. Two
                        // zero gaps are pushed, one for this curve and one for the new line, so
                        // pGaps keeps exactly one entry per curve in rCurves.
                        IwCurve.CreateLineSegment(3, true, pItem.m_End, pStart.m_Start, out pCurve);
                        pGaps.Add(0.0);
                        rCurves.Add(pCurve);
                        rSenses.Add(true);
                        pGaps.Add(0.0);
                    }
                    else if (!(pItem.m_DistToNext < dDistanceToCreateBlend))
                    {
                        pGaps.Add(pItem.m_DistToNext);
                    }
                    else
                    {
                        pGaps.Add(pItem.m_DistToNext);
                    }
                }
                else
                {
                    pGaps.Add(pItem.m_DistToNext);
                }
                if (bChainEnds)
                {
                    // bClosed carries the closed state into the composite. The working arrays are
                    // reset so the next chain starts empty.
                    IwCompositeCurve inStruct = new IwCompositeCurve(3, rCurves, bClosed, rSenses, pGaps);
                    rComposites.Add(inStruct);
                    rCurves.ReSet();
                    rSenses.ReSet();
                    pGaps.ReSet();
                }
            }
            // Cutting the head link is what lets BuildCompositesFromCurves test listHead.m_pNext
            // to learn whether a new chain was seeded.
            pListHead.m_pNext = null;
        }

        /// <summary>
        /// Greedily grows chains of curves by their nearest free ends. Each chain is grown first at
        /// its tail and then at its head, and is flushed into rComposites when neither side has a
        /// candidate within the join tolerance. The output array is reset first, and an empty input
        /// leaves it empty.
        /// </summary>
        public static void BuildCompositesFromCurves(IwTArray<IwCurve> crCurves, bool bMakeCurvesHomogeneous, double dApproximationTolerance, double dSamePointTolerance, double dDistanceToAverage, double dDistanceToExtendTrim, double dDistanceToCreateLine, double dDistanceToCreateBlend, IwTArray<IwCompositeCurve> rComposites)
        {
            // The join tolerance is the last positive value among the five distances, taken in
            // this order. Example: SamePoint 0.001, Average 0, ExtendTrim 0.05, CreateLine 0 and
            // Blend 0 give dJoinTol 0.05. If all five are zero, only ends at exactly zero distance
            // can join, because the test further down rejects anything above dJoinTol.
            double dJoinTol = 0.0;
            if (dSamePointTolerance > 0.0)
            {
                dJoinTol = dSamePointTolerance;
            }
            if (dDistanceToAverage > 0.0)
            {
                dJoinTol = dDistanceToAverage;
            }
            if (dDistanceToExtendTrim > 0.0)
            {
                dJoinTol = dDistanceToExtendTrim;
            }
            if (dDistanceToCreateLine > 0.0)
            {
                dJoinTol = dDistanceToCreateLine;
            }
            if (dDistanceToCreateBlend > 0.0)
            {
                dJoinTol = dDistanceToCreateBlend;
            }
            rComposites.ReSet();
            int size = crCurves.Size;
            if (size == 0)
            {
                return;
            }
            // Each curve gets a node holding its end points. These stored ends, not the curve
            // itself, are swapped when a curve is reversed, so every later distance test sees the
            // chain's orientation.
            IwCurveItem[] iwCurveItemArray = new IwCurveItem[size];
            for (int index = 0; index < size; index++)
            {
                iwCurveItemArray[index] = new IwCurveItem();
                IwCurveItem iwCurveItem = iwCurveItemArray[index];
                iwCurveItem.m_pCurve = crCurves[index];
                crCurves[index].GetEnds(out iwCurveItem.m_Start, out iwCurveItem.m_End);
            }
            IwCurveItem listHead = new IwCurveItem();
            IwCurveItem first = null;
            IwCurveItem last = null;
            bool bAtHead = true;
            bool bReverse = false;
            // The chain is seeded with the first input curve, so it is both the first and the last
            // node and is marked used.
            IwCurveItem.AppendSeg(listHead, iwCurveItemArray[0]);
            iwCurveItemArray[0].m_bUsed = true;
            first = last = iwCurveItemArray[0];
            bool bDone = false;
            int lSide = 0;
            // lSide selects the growing side: 0 extends the tail at last.m_End and 1 extends the
            // head at first.m_Start. The tail is always exhausted before the head is tried.
            while (!bDone)
            {
                // Each pass scans all unused nodes for the one closest to the active end. Ties
                // keep the earlier index because the comparisons are strict, and the start test
                // runs before the end test.
                double dBestDist = 1.7976931348623158E+307;
                IwCurveItem iwCurveItem = null;
                for (int index = 0; index < size; ++index)
                {
                    IwCurveItem curveItem = iwCurveItemArray[index];
                    if (!curveItem.m_bUsed)
                    {
                        if (lSide == 0)
                        {
                            double dDist;
                            if ((dDist = curveItem.m_Start.DistanceBetween(last.m_End)) < dBestDist)
                            {
                                bAtHead = false;
                                dBestDist = dDist;
                                bReverse = false;
                                iwCurveItem = curveItem;
                            }
                            // If a curve's end is nearest the tail, the curve must be reversed so
                            // that its end becomes its new start (bReverse).
                            if ((dDist = curveItem.m_End.DistanceBetween(last.m_End)) < dBestDist)
                            {
                                bAtHead = false;
                                dBestDist = dDist;
                                bReverse = true;
                                iwCurveItem = curveItem;
                            }
                        }
                        else
                        {
                            double dDist;
                            // When growing at the head, a curve whose start lies nearest the chain
                            // start has to be reversed so that its end meets the chain. A curve
                            // whose end lies nearest already meets the chain in the right
                            // direction.
                            if ((dDist = curveItem.m_Start.DistanceBetween(first.m_Start)) < dBestDist)
                            {
                                bAtHead = true;
                                dBestDist = dDist;
                                bReverse = true;
                                iwCurveItem = curveItem;
                            }
                            if ((dDist = curveItem.m_End.DistanceBetween(first.m_Start)) < dBestDist)
                            {
                                bAtHead = true;
                                dBestDist = dDist;
                                bReverse = false;
                                iwCurveItem = curveItem;
                            }
                        }
                    }
                }
                // A best candidate farther away than dJoinTol counts as no candidate, so this side
                // of the chain stops growing.
                if (dBestDist > dJoinTol)
                {
                    iwCurveItem = null;
                }
                if (iwCurveItem == null && lSide == 0)
                {
                    lSide = 1;
                }
                else if (iwCurveItem == null && lSide == 1)
                {
                    // Neither side can grow, so the chain is emitted. The lowest-index unused
                    // curve then seeds a new chain. If no curve is left, the head link stays null
                    // after the flush and the outer loop ends.
                    my_flush_curve(listHead, dJoinTol, bMakeCurvesHomogeneous, dApproximationTolerance, dSamePointTolerance, dDistanceToAverage, dDistanceToExtendTrim, dDistanceToCreateLine, dDistanceToCreateBlend, rComposites);
                    for (int index = 0; index < size; index++)
                    {
                        IwCurveItem curveItem = iwCurveItemArray[index];
                        if (!curveItem.m_bUsed)
                        {
                            listHead.m_pNext = curveItem;
                            curveItem.m_bUsed = true;
                            first = last = curveItem;
                            break;
                        }
                    }
                    bDone = listHead.m_pNext == null ? true : false;
                    lSide = 0;
                }
                else
                {
                    // Only reached when no candidate was found and lSide is neither 0 nor 1, so it
                    // just leaves the loop.
                    if (iwCurveItem == null)
                    {
                        break;
                    }
                    // Reversal clears m_bSense and swaps the stored ends; the curve object itself
                    // is left untouched.
                    if (bReverse)
                    {
                        iwCurveItem.m_bSense = false;
                        IwVector3d start = iwCurveItem.m_Start;
                        iwCurveItem.m_Start = iwCurveItem.m_End;
                        iwCurveItem.m_End = start;
                    }
                    iwCurveItem.m_bUsed = true;
                    // At the head, the new node stores its own distance to the old first node and
                    // is linked right after the dummy head, so it becomes the new first.
                    if (bAtHead)
                    {
                        iwCurveItem.m_DistToNext = dBestDist;
                        IwCurveItem.AppendSeg(listHead, iwCurveItem);
                        first = iwCurveItem;
                    }
                    else
                    {
                        // At the tail, the old last node records the gap to the new node, so each
                        // node's m_DistToNext always describes the link that follows it.
                        last.m_DistToNext = dBestDist;
                        IwCurveItem.AppendSeg(last, iwCurveItem);
                        last = iwCurveItem;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the segment array from the current canonical curves and senses, with the new
        /// curve added at the front or back. Example: segments [A, B] with bAddToBeginning give [C,
        /// A, B]. Every segment's gaps are reset to zero, and the closed flag can only be set here,
        /// never cleared.
        /// </summary>
        public void AddCurve(IwCurve pCurve, bool bSense, bool bAddToBeginning, bool bMakesCompositeClosed)
        {
            IwTArray<IwCurve> rCurves = new IwTArray<IwCurve>();
            int rlDimension;
            bool rbClosed;
            IwTArray<bool> pSenses = new IwTArray<bool>();
            this.GetCanonical(out rlDimension, rCurves, out rbClosed, pSenses);
            if (bAddToBeginning)
            {
                rCurves.InsertAt(0, pCurve, 1);
                pSenses.InsertAt(0, bSense, 1);
            }
            else
            {
                rCurves.Add(pCurve);
                pSenses.Add(bSense);
            }
            this.m_lNumSegments = rCurves.Size;
            this.m_Segments = new IwCompositeCurveSegment[this.m_lNumSegments];
            for (int index = 0; index < this.m_lNumSegments; index++)
            {
                bool bSameSense = pSenses[index] ? true : false;
                this.m_Segments[index] = new IwCompositeCurveSegment(rCurves[index], bSameSense, 0.0, 0.0);
            }
            // When bMakesCompositeClosed is false the existing m_bClosed value is kept as it was,
            // not forced to false.
            if (!bMakesCompositeClosed)
            {
                return;
            }
            this.m_bClosed = true;
        }

        /// <summary>
        /// Copies out the dimension, the closed flag and each segment's parent curve in order. Both
        /// arrays are reset first, and pSenses may be null when the senses are not wanted.
        /// </summary>
        public void GetCanonical(out int rlDimension, IwTArray<IwCurve> rCurves, out bool rbClosed, IwTArray<bool> pSenses)
        {
            rlDimension = this.Dimension;
            rbClosed = this.m_bClosed;
            rCurves.ReSet();
            if (pSenses != null)
            {
                pSenses.ReSet();
            }
            for (int index = 0; index < this.m_lNumSegments; ++index)
            {
                rCurves.Add(this.m_Segments[index].m_pParentCurve);
                if (pSenses != null)
                {
                    pSenses.Add(this.m_Segments[index].m_bSameSense);
                }
            }
        }

        /// <summary>
        /// An index at or past the segment count raises an assertion message and returns null
        /// instead of a segment.
        /// </summary>
        public IwCompositeCurveSegment GetCurveSegment(int lSegmentIndex)
        {
            if (lSegmentIndex >= this.m_lNumSegments)
            {
                IwAssert.Message("Setting segmentPtr to point to a segment whose index is bigger than the number of curve segments - a BAD thing");
                return null;
            }
            return this.m_Segments[lSegmentIndex];
        }

        public int GetNumSegments()
        {
            return this.m_lNumSegments;
        }

        /// <summary>
        /// The interval is ignored; the result is the stored flag, not a test of whether the end
        /// points meet.
        /// </summary>
        public override bool IsClosed(IwExtent1d crInterval)
        {
            return this.m_bClosed;
        }

        /// <summary>
        /// Joins the parent curves of the segments; a parent that is not an IwBSplineCurve (an
        /// analytic line of a sketch) is joined as its non-rational NURBS form.
        /// </summary>
        public void MakeCompositeNurb(out IwBSplineCurve rpCompositeNurb)
        {
            // Segments whose parent is not already a B-spline are converted at IW_RESABS, and each
            // sense is passed alongside its curve so that CreateByJoining can orient it.
            IwTArray<IwBSplineCurve> pNurbs = new IwTArray<IwBSplineCurve>();
            IwTArray<bool> pSenses = new IwTArray<bool>();
            for (int i = 0; i < this.m_lNumSegments; i++)
            {
                IwBSplineCurve mPParentCurve = this.m_Segments[i].m_pParentCurve as IwBSplineCurve;
                if (mPParentCurve == null)
                    this.m_Segments[i].m_pParentCurve.CreateNonRationalNurb(IwMath.IW_RESABS, out mPParentCurve);
                pNurbs.Add(mPParentCurve);
                pSenses.Add(this.m_Segments[i].m_bSameSense);
            }
            IwBSplineCurve.CreateByJoining(pNurbs, pSenses, out rpCompositeNurb);
            IwAssert.NotNull(rpCompositeNurb);
        }

        /// <summary>
        /// Builds the fill between two offset pieces that meet at a corner. In LinearExtension mode
        /// it first tries to extend the matching offsets in pOffsets until they intersect, then
        /// trims them and writes them back; on success it returns two null curves. If that fails,
        /// it draws tangent line segments toward their meeting point. FilletCorner returns an arc
        /// about crVertexPoint in rpCornerCurve1 only.
        /// </summary>
        public static void my_create_corner(IwBSplineCurve pPrev, IwBSplineCurve pNext, IwTArray<IwBSplineCurve> pOffsets, IwVector3d crVertexPoint, IwVector3d crP1, IwVector3d crV1, IwVector3d crP2, IwVector3d crV2, IwOffsetCornerType eOffsetCorner, out IwCurve rpCornerCurve1, out IwCurve rpCornerCurve2)
        {
            rpCornerCurve1 = null;
            rpCornerCurve2 = null;
            if (eOffsetCorner == IwOffsetCornerType.LinearExtension)
            {
                double dParam1;
                double dParam2;
                IwVector3d tipPoint2;
                if (pOffsets != null)
                {
                    IwBSplineCurve rcBSC1 = null;
                    IwBSplineCurve rcBSC2 = null;
                    int lPrevIndex = 0;
                    int lNextIndex = 0;
                    IwVector3d[] evalPoints1 = new IwVector3d[2];
                    IwVector3d[] evalPoints2 = new IwVector3d[2];
                    // An offset matches the previous piece when its end lies within a thousandth
                    // of its own estimated length of crP1. For example, a curve about 50 long must
                    // end within 0.05 of crP1. It matches the next piece when its start is that
                    // close to crP2. Later matches overwrite earlier ones, and a single curve can
                    // match both.
                    for (int lOffsetIndex = 0; lOffsetIndex < pOffsets.Size; ++lOffsetIndex)
                    {
                        IwBSplineCurve pOffset = pOffsets[lOffsetIndex];
                        pOffset.Evaluate(pOffset.NaturalInterval.Max, 1, true, evalPoints1);
                        double length = pOffset.ApproximateLength(pOffset.NaturalInterval, 10) / 1000.0;
                        if (evalPoints1[0].DistanceBetween(crP1) < length)
                        {
                            rcBSC1 = pOffset;
                            lPrevIndex = lOffsetIndex;
                        }
                        pOffset.Evaluate(pOffset.NaturalInterval.Min, 1, true, evalPoints2);
                        if (evalPoints2[0].DistanceBetween(crP2) < length)
                        {
                            rcBSC2 = pOffset;
                            lNextIndex = lOffsetIndex;
                        }
                    }
                    if (rcBSC2 != null && rcBSC1 != null)
                    {
                        IwExtent1d naturalInterval1 = rcBSC2.NaturalInterval;
                        // The next piece is extended backward by ten times its parameter length.
                        // Example: the interval [0, 2] gets a new start at -20, keeping G1 and G2
                        // continuity.
                        double startParam = naturalInterval1.Min - 10.0 * naturalInterval1.Length;
                        rcBSC2.CreateExtendedCurve(startParam, IwContinuityType.GeometricContinuity1And2, out IwBSplineCurve rpReExtendedCurve1, false);
                        rcBSC2.Notify(IwNotifyOperation.CopyNotification, rpReExtendedCurve1, null);
                        IwExtent1d naturalInterval2 = rcBSC1.NaturalInterval;
                        double endParam = naturalInterval2.Max + 10.0 * naturalInterval2.Length;
                        double tol = rcBSC1.ApproximateLength(rcBSC1.NaturalInterval, 10) / 1000.0;
                        IwBSplineCurve rcBSC = rcBSC1;
                        // When one curve matches both sides, the forward extension is applied to
                        // the copy that was already extended backward. The intermediate copy is
                        // then disposed, so both references end up on one curve extended both
                        // ways.
                        if (rcBSC2 == rcBSC1)
                            rcBSC = rpReExtendedCurve1;
                        rcBSC.CreateExtendedCurve(endParam, IwContinuityType.GeometricContinuity1And2, out IwBSplineCurve rpReExtendedCurve2, false);
                        rcBSC.Notify(IwNotifyOperation.CopyNotification, rpReExtendedCurve2, null);
                        if (rcBSC2 == rcBSC1)
                        {
                            rpReExtendedCurve1.Dispose();
                            rpReExtendedCurve1 = rpReExtendedCurve2;
                        }
                        double rdParamAfterOnCurve1;
                        double rdParamAfterOnCurve2;
                        double rdOtherOnCurve2;
                        bool local_curve_intersect;
                        rpReExtendedCurve1.LocalCurveIntersect(rpReExtendedCurve1.NaturalInterval,
                            rpReExtendedCurve2,
                            rpReExtendedCurve2.NaturalInterval, tol,
                            naturalInterval1.Min, naturalInterval2.Max, out local_curve_intersect, out rdParamAfterOnCurve1, out rdParamAfterOnCurve2, out rdOtherOnCurve2);
                        // The intersection is accepted only when it falls inside the added parts:
                        // before the original start on the next piece and after the original end
                        // on the previous one.
                        if (local_curve_intersect && rdParamAfterOnCurve1 < naturalInterval1.Min && rdParamAfterOnCurve2 > naturalInterval2.Max)
                        {
                            IwExtent1d rNewRange1 = rpReExtendedCurve1.NaturalInterval;
                            IwExtent1d rNewRange2 = rpReExtendedCurve2.NaturalInterval;
                            rNewRange1.SetMinMax(rdParamAfterOnCurve1, rNewRange1.Max);
                            rNewRange2.SetMinMax(rNewRange2.Min, rdParamAfterOnCurve2);
                            rpReExtendedCurve1.Trim(ref rNewRange1);
                            rpReExtendedCurve2.Trim(ref rNewRange2);
                            rcBSC2.Dispose();
                            if (rcBSC1 != rcBSC2)
                                rcBSC1.Dispose();
                            // The trimmed extensions replace the originals in the caller's array
                            // at the indexes where they were found, and the original curves are
                            // disposed.
                            pOffsets[lPrevIndex] = rpReExtendedCurve2;
                            pOffsets[lNextIndex] = rpReExtendedCurve1;
                            return;
                        }
                    }
                }
                // Tangent-line fallback. Tangents with a squared length of 1e-24 or less count as
                // missing. Each tip is the base point plus its parameter times its tangent.
                // Example: dParam1 = 2, crP1 = (1,0,0) and crV1 = (0,1,0) give tipPoint1 =
                // (1,2,0).
                dParam1 = 0.0;
                dParam2 = 0.0;
                if (crV1.LengthSquared() > 1E-24 && crV2.LengthSquared() > 1E-24)
                {
                    IwGeometryUtilities.LineLineClosestPoint(crP1, crV1, crP2, crV2, out dParam1, out dParam2);
                }
                else if (crV1.LengthSquared() > 1E-24)
                {
                    // With only crV1 usable, dParam2 stays 0, so the check below leaves
                    // rpCornerCurve2 null.
                    IwGeometryUtilities.LineClosestPoint(crP1, crV1, crP2, out dParam1);
                }
                else
                {
                    IwGeometryUtilities.LineClosestPoint(crP2, crV2, crP1, out dParam2);
                }

                IwVector3d tipPoint1 = crP1 + dParam1 * crV1;
                tipPoint2 = crP2 + dParam2 * crV2;
                // A zero parameter means the tip coincides with its base point, so no segment is
                // made for that side.
                if (IwMath.IsZero(dParam1))
                {
                    rpCornerCurve1 = null;
                }
                else
                {
                    IwCurve.CreateLineSegment(3, true, crP1, tipPoint1, out rpCornerCurve1);
                }
                if (IwMath.IsZero(dParam2))
                {
                    rpCornerCurve2 = null;
                    return;
                }
                IwCurve.CreateLineSegment(3, true, tipPoint2, crP2, out rpCornerCurve2);
                return;
            }
            // Any corner type other than the two handled ones raises an assertion and returns two
            // null curves.
            if (eOffsetCorner != IwOffsetCornerType.FilletCorner)
            {
                IwAssert.Fails();
                return;
            }
            // The fillet is a circular arc about the vertex, with the radius taken from crP1. The
            // product of the two radius vectors serves as the plane normal. When its squared
            // length is below 1e-12, as for radii on opposite sides of an open end, the tangent
            // crV1 takes the place of the second radius in building the frame.
            IwVector3d vRadius1 = crP1 - crVertexPoint;
            IwVector3d vRadius2 = crP2 - crVertexPoint;
            IwVector3d rV2, rU, rW;
            IwVector3d vPlaneNormal = vRadius1 * vRadius2;
            if (vPlaneNormal.LengthSquared() < 1E-12)
            {
                vRadius1.MakeUnitOrthoVectors(crV1, out rV2, out rU, out rW);
            }
            else
            {
                vRadius1.MakeUnitOrthoVectors(vRadius2, out rV2, out rU, out rW);
            }
            double rdAngleInRadians;
            // The angle is made unsigned and turned into degrees for the arc's sweep. Example:
            // pi/2 radians becomes a 90-degree arc starting at parameter 0.
            rW.CCWAngleBetweenInRadians(vRadius1, vRadius2, out rdAngleInRadians);
            rdAngleInRadians = System.Math.Abs(rdAngleInRadians);
            IwAxis2Placement rcAxis = new IwAxis2Placement(false);
            rcAxis.SetCanonical(crVertexPoint, rV2, rU);
            IwBSplineCurve.CreateCircleSegment(3, rcAxis, vRadius1.Length(), 0.0, rdAngleInRadians * 180.0 / System.Math.PI, IwNurbCircleParam.Quadric, out IwBSplineCurve rpCurve, null);
            rpCornerCurve1 = rpCurve;
        }

        /// <summary>
        /// Decides whether an offset piece stays. The piece is sampled at three points, and the
        /// piece is rejected as soon as any sample lies closer to any original curve than
        /// dOffsetDistance minus a slack of dSlackFactor times dApproxTol. A zero offset distance
        /// keeps every piece.
        /// </summary>
        public static void my_curve_classify(IwCurve crBSC, double dOffsetDistance, double dApproxTol, IwTArray<IwBSplineCurve> crOrigCurves, out bool rbKeepCurve)
        {
            if (IwMath.IsZero(dOffsetDistance))
            {
                rbKeepCurve = true;
            }
            else
            {
                // The slack shrinks as the tolerance grows relative to the offset. Example with
                // offset 1.0: tol 0.005 keeps factor 3 and threshold 0.985; tol 0.05 gives 1.1 and
                // 0.945; tol 0.2 gives 1.02 and 0.796. The search radius is the offset plus twice
                // the tolerance, 1.01 in the first case.
                double dSlackFactor = 3.0;
                if (dApproxTol > 0.01 * dOffsetDistance)
                {
                    dSlackFactor = 1.1;
                }
                if (dApproxTol > 0.1 * dOffsetDistance)
                {
                    dSlackFactor = 1.02;
                }
                double dSearchDist = dOffsetDistance + 2.0 * dApproxTol;
                // The pooled solution array is handed back in the finally block, so it is returned
                // even on the early returns inside the loop.
                IwSolutionArray solutionArray = IwSolutionArray.RecycleSolution();
                try
                {
                    rbKeepCurve = true;
                    for (int index = 0; index < crOrigCurves.Size; ++index)
                    {
                        IwBSplineCurve crStartCurve = crOrigCurves[index];
                        IwExtent1d naturalInterval = crBSC.NaturalInterval;
                        IwVector3d rvBSCPoint = new IwVector3d();
                        // The three sample parameters come from the interval's Evaluate at 0.1,
                        // 0.5 and 0.9. Each one is projected onto the original curve with a single
                        // minimizing solve, and the minimized value is compared against the
                        // threshold.
                        crBSC.EvaluatePoint(naturalInterval.Evaluate(0.10000), out rvBSCPoint);
                        crStartCurve.GlobalPointSolve(crStartCurve.NaturalInterval, 
                            IwSolverOperationType.Minimize, rvBSCPoint, dApproxTol * dSlackFactor, dSearchDist, null, 
                            IwSolutionRequestedType.Single, solutionArray);
                        if (solutionArray.Size > 0)
                        {
                            IwSolution iwSolution = solutionArray[0];
                            if (iwSolution.m_vStart.m_dSolutionValue < dOffsetDistance - dSlackFactor * dApproxTol)
                            {
                                rbKeepCurve = false;
                                return;
                            }
                        }
                        crBSC.EvaluatePoint(naturalInterval.Evaluate(0.50000), out rvBSCPoint);
                        crStartCurve.GlobalPointSolve(crStartCurve.NaturalInterval, IwSolverOperationType.Minimize, rvBSCPoint, 
                            dApproxTol * dSlackFactor, dSearchDist, null, IwSolutionRequestedType.Single, solutionArray);
                        if (solutionArray.Size > 0)
                        {
                            IwSolution iwSolution = solutionArray[0];
                            if (iwSolution.m_vStart.m_dSolutionValue < dOffsetDistance - dSlackFactor * dApproxTol)
                            {
                                rbKeepCurve = false;
                                return;
                            }
                        }
                        crBSC.EvaluatePoint(naturalInterval.Evaluate(0.90000), out rvBSCPoint);
                        crStartCurve.GlobalPointSolve(crStartCurve.NaturalInterval, IwSolverOperationType.Minimize, rvBSCPoint, 
                            dApproxTol * dSlackFactor, dSearchDist, null, IwSolutionRequestedType.Single, solutionArray);
                        if (solutionArray.Size > 0)
                        {
                            IwSolution iwSolution = solutionArray[0];
                            if (iwSolution.m_vStart.m_dSolutionValue < dOffsetDistance - dSlackFactor * dApproxTol)
                            {
                                rbKeepCurve = false;
                                return;
                            }
                        }
                    }
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(solutionArray);
                }
            }
        }

        /// <summary>
        /// Keeps rDoubleArray ascending with no near-duplicates by scanning linearly. Example:
        /// inserting 2 into [0, 1, 3] gives [0, 1, 2, 3], inserting a value AreSame with 1 changes
        /// nothing, and inserting 5 appends it.
        /// </summary>
        public static void my_insert_sorted_breaks(IwTArray<double> rDoubleArray, double dNewDouble)
        {
            int index = 0;
            while (index < rDoubleArray.Size)
            {
                if (IwMath.AreSame(dNewDouble, rDoubleArray[index]))
                {
                    return;
                }
                if (dNewDouble < rDoubleArray[index])
                {
                    rDoubleArray.InsertAt(index, dNewDouble, 1);
                    return;
                }
                ++index;
            }
            rDoubleArray.Add(dNewDouble);
        }

        /// <summary>
        /// Offsets one B-spline to the right (positive distance), the left (negative distance) or
        /// both sides. Codes 1, 2 and 3 select left, right and both; any other code asserts and
        /// stays with both sides. Degenerate offsets are dropped. Open curves offset on both sides
        /// get fillet caps at their ends, and other cases get a seam corner. If requested, the
        /// results are then split and filtered like IntersectAndTrimOffsets.
        /// </summary>
        public static void CreateOffsetsOfCurve(IwBSplineCurve cpCurveToOffset, int lOffsetDirection, double d3DApproximationTol, IwVector3d crOffsetPlaneNormal, bool bTrimResults, double dOffsetDistance, IwTArray<IwCurve> rTrimmedOffsets)
        {
            rTrimmedOffsets.ReSet();
            IwTArray<IwCurve> pOffsetCurves = new IwTArray<IwCurve>();
            IwOffsetDirectionType eDirection = IwOffsetDirectionType.BothSides;
            if (lOffsetDirection == 1)
            {
                eDirection = IwOffsetDirectionType.LeftHandSide;
            }
            else if (lOffsetDirection == 2)
            {
                eDirection = IwOffsetDirectionType.RightHandSide;
            }
            else if (lOffsetDirection == 3)
            {
                eDirection = IwOffsetDirectionType.BothSides;
            }
            else
            {
                IwAssert.Fails();
            }
            IwVector3d rvPoint1 = new IwVector3d();
            IwExtent1d byNaturalInterval1 = cpCurveToOffset.NaturalInterval;
            cpCurveToOffset.EvaluatePoint(byNaturalInterval1.Min, out rvPoint1);
            IwVector3d rvPoint2 = new IwVector3d();
            cpCurveToOffset.EvaluatePoint(byNaturalInterval1.Max, out rvPoint2);
            // The curve counts as closed when its ends lie within 1e-12 times (1 + MaxDimension of
            // the start point). If MaxDimension is 100, that allows 1.01e-10.
            double dScale = 1.0 + rvPoint1.MaxDimension;
            bool bClosed = false;
            if (rvPoint1.DistanceBetween(rvPoint2) < 1E-12 * dScale)
            {
                bClosed = true;
            }
            if (eDirection == IwOffsetDirectionType.RightHandSide || eDirection == IwOffsetDirectionType.BothSides)
            {
                IwCurve rpOffsetCurve;
                cpCurveToOffset.CreateSimpleOffset(d3DApproximationTol, crOffsetPlaneNormal, dOffsetDistance, out rpOffsetCurve);
                if (rpOffsetCurve != null && rpOffsetCurve.IsDegenerate())
                {
                    rpOffsetCurve.Dispose();
                    rpOffsetCurve = null;
                }
                if (rpOffsetCurve != null)
                {
                    pOffsetCurves.Add(rpOffsetCurve);
                }
            }
            if (eDirection == IwOffsetDirectionType.LeftHandSide || eDirection == IwOffsetDirectionType.BothSides)
            {
                IwCurve rpOffsetCurve;
                cpCurveToOffset.CreateSimpleOffset(d3DApproximationTol, crOffsetPlaneNormal, -dOffsetDistance, out rpOffsetCurve);
                if (rpOffsetCurve != null && rpOffsetCurve.IsDegenerate())
                {
                    rpOffsetCurve.Dispose();
                    rpOffsetCurve = null;
                }
                if (rpOffsetCurve != null)
                {
                    pOffsetCurves.Add(rpOffsetCurve);
                }
            }
            int lCornerCount = 0;
            IwVector3d[] rPoints1 = new IwVector3d[2];
            IwVector3d[] rPoints2 = new IwVector3d[2];
            // An open curve offset on both sides gets an arc at each end, centred on the curve's
            // end point and joining the two offsets. Only the start tangents are negated, so the
            // two caps are framed with opposite tangent directions.
            if (!bClosed && eDirection == IwOffsetDirectionType.BothSides)
            {
                IwOffsetCurve iwOffsetCurve1 = new IwOffsetCurve(3, cpCurveToOffset, byNaturalInterval1, crOffsetPlaneNormal, dOffsetDistance);
                IwOffsetCurve iwOffsetCurve2 = new IwOffsetCurve(3, cpCurveToOffset, byNaturalInterval1, crOffsetPlaneNormal, -dOffsetDistance);
                IwVector3d rvPoint3 = new IwVector3d();
                cpCurveToOffset.EvaluatePoint(byNaturalInterval1.Min, out rvPoint3);
                iwOffsetCurve1.Evaluate(byNaturalInterval1.Min, 1, true, rPoints1);
                iwOffsetCurve2.Evaluate(byNaturalInterval1.Min, 1, true, rPoints2);
                rPoints1[1] = -rPoints1[1];
                rPoints2[1] = -rPoints2[1];
                IwCurve rpCornerCurve1;
                IwCurve rpCornerCurve2;
                my_create_corner(null, null, null, rvPoint3, rPoints1[0], rPoints1[1], rPoints2[0], rPoints2[1], IwOffsetCornerType.FilletCorner, out rpCornerCurve1, out rpCornerCurve2);
                if (rpCornerCurve1 != null)
                {
                    pOffsetCurves.Add(rpCornerCurve1);
                }
                cpCurveToOffset.EvaluatePoint(byNaturalInterval1.Max, out rvPoint3);
                iwOffsetCurve1.Evaluate(byNaturalInterval1.Max, 1, true, rPoints1);
                iwOffsetCurve2.Evaluate(byNaturalInterval1.Max, 1, true, rPoints2);
                my_create_corner(null, null, null, rvPoint3, rPoints1[0], rPoints1[1], rPoints2[0], rPoints2[1], IwOffsetCornerType.FilletCorner, out rpCornerCurve1, out rpCornerCurve2);
                if (rpCornerCurve1 != null)
                {
                    pOffsetCurves.Add(rpCornerCurve1);
                }
            }
            else
            {
                // For a closed or one-sided offset, the seam corner sits at the curve's start
                // point. The sign of the turn between the end and start tangents picks the side.
                // Angles within 1e-6 of 0 or pi get no corner, and a corner is also skipped when
                // the two offset ends are less than the tolerance apart.
                cpCurveToOffset.Evaluate(byNaturalInterval1.Min, 1, true, rPoints1);
                cpCurveToOffset.Evaluate(byNaturalInterval1.Max, 1, true, rPoints2);
                IwVector3d vSeamPoint = new IwVector3d(rPoints1[0]);
                crOffsetPlaneNormal.CCWAngleBetweenInRadians(rPoints1[1], rPoints2[1], out double rdAngleInRadians);
                if (rdAngleInRadians > 1E-06 && rdAngleInRadians < System.Math.PI - 1E-06)
                {
                    if (eDirection == IwOffsetDirectionType.RightHandSide || eDirection == IwOffsetDirectionType.BothSides)
                    {
                        IwOffsetCurve iwOffsetCurve1 = new IwOffsetCurve(3, cpCurveToOffset, byNaturalInterval1, crOffsetPlaneNormal, dOffsetDistance);
                        IwOffsetCurve iwOffsetCurve2 = new IwOffsetCurve(3, cpCurveToOffset, byNaturalInterval1, crOffsetPlaneNormal, dOffsetDistance);
                        iwOffsetCurve1.Evaluate(byNaturalInterval1.Max, 1, true, rPoints1);
                        iwOffsetCurve2.Evaluate(byNaturalInterval1.Min, 1, true, rPoints2);
                        if (rPoints1[0].DistanceBetween(rPoints2[0]) >= d3DApproximationTol)
                        {
                            IwCurve rpCornerCurve1;
                            IwCurve rpCornerCurve2;
                            my_create_corner(null, null, null, vSeamPoint, rPoints1[0], rPoints1[1], rPoints2[0], rPoints2[1], IwOffsetCornerType.FilletCorner, out rpCornerCurve1, out rpCornerCurve2);
                            if (rpCornerCurve1 != null)
                            {
                                pOffsetCurves.Add(rpCornerCurve1);
                                ++lCornerCount;
                            }
                            if (rpCornerCurve2 != null)
                            {
                                pOffsetCurves.Add(rpCornerCurve2);
                                ++lCornerCount;
                            }
                        }
                    }
                }
                if (rdAngleInRadians < -1E-06 && rdAngleInRadians > -System.Math.PI + 1E-06 && (eDirection == IwOffsetDirectionType.LeftHandSide || eDirection == IwOffsetDirectionType.BothSides))
                {
                    IwOffsetCurve iwOffsetCurve1 = new IwOffsetCurve(3, cpCurveToOffset, byNaturalInterval1, crOffsetPlaneNormal, -dOffsetDistance);
                    IwOffsetCurve iwOffsetCurve2 = new IwOffsetCurve(3, cpCurveToOffset, byNaturalInterval1, crOffsetPlaneNormal, -dOffsetDistance);
                    iwOffsetCurve1.Evaluate(byNaturalInterval1.Max, 1, true, rPoints1);
                    iwOffsetCurve2.Evaluate(byNaturalInterval1.Min, 1, true, rPoints2);
                    if (rPoints1[0].DistanceBetween(rPoints2[0]) >= d3DApproximationTol)
                    {
                        IwCurve rpCornerCurve1;
                        IwCurve rpCornerCurve2;
                        my_create_corner(null, null, null, vSeamPoint, rPoints1[0], rPoints1[1], rPoints2[0], rPoints2[1], IwOffsetCornerType.FilletCorner, out rpCornerCurve1, out rpCornerCurve2);
                        if (rpCornerCurve1 != null)
                        {
                            pOffsetCurves.Add(rpCornerCurve1);
                            ++lCornerCount;
                        }
                        if (rpCornerCurve2 != null)
                        {
                            pOffsetCurves.Add(rpCornerCurve2);
                            ++lCornerCount;
                        }
                    }
                }
            }
            // Without trimming, every offset and corner piece is returned as is, including any
            // overlaps.
            if (!bTrimResults)
            {
                int lFirstOffsetAdded = rTrimmedOffsets.Append(pOffsetCurves);
            }
            else
            {
                // Each piece is broken at every parameter where it meets any piece, itself
                // included. A self-intersection adds both of its parameters, and an overlap range
                // adds both ends. Example breaks [0, 0.4, 0.4000001, 1] give pieces [0, 0.4] and
                // [0.4000001, 1], because the 1e-7 span is below 1e-6.
                IwTArray<IwCurve> pPieces = new IwTArray<IwCurve>();
                IwTArray<double> pArry = new IwTArray<double>();
                IwSolutionArray solutionArray = IwSolutionArray.RecycleSolution();
                try
                {
                    for (int lCurve = 0; lCurve < pOffsetCurves.Size; lCurve++)
                    {
                        IwCurve rCurve1 = pOffsetCurves[lCurve];
                        IwExtent1d naturalInterval = rCurve1.NaturalInterval;
                        pArry.ReSet();
                        pArry.Add(naturalInterval.Min);
                        pArry.Add(naturalInterval.Max);
                        for (int lOtherCurve = 0; lOtherCurve < pOffsetCurves.Size; ++lOtherCurve)
                        {
                            IwCurve rCurve2 = pOffsetCurves[lOtherCurve];
                            rCurve1.GlobalCurveIntersect(rCurve1.NaturalInterval, rCurve2,
                                rCurve2.NaturalInterval, d3DApproximationTol / 1000.0, solutionArray);
                            for (int lSolution = 0; lSolution < solutionArray.Size; ++lSolution)
                            {
                                IwSolution iwSolution = solutionArray[lSolution];
                                double dStart1 = iwSolution.m_vStart[0];
                                my_insert_sorted_breaks(pArry, dStart1);
                                if (rCurve2 == rCurve1)
                                {
                                    double dStart2 = iwSolution.m_vStart[1];
                                    my_insert_sorted_breaks(pArry, dStart2);
                                }
                                if (iwSolution.m_eSolutionType == IwSolutionType.RangeOfValues)
                                {
                                    double dEnd1 = iwSolution.m_vEnd[0];
                                    my_insert_sorted_breaks(pArry, dEnd1);
                                    if (rCurve2 == rCurve1)
                                    {
                                        double dEnd2 = iwSolution.m_vEnd[1];
                                        my_insert_sorted_breaks(pArry, dEnd2);
                                    }
                                }
                            }
                        }
                        for (int lBreak = 1; lBreak < pArry.Size; lBreak++)
                        {
                            if (pArry[lBreak] - pArry[lBreak - 1] >= 1E-06)
                            {
                                IwExtent1d rKnownInterval = new IwExtent1d(pArry[lBreak - 1], pArry[lBreak]);
                                rCurve1.Copy(out IwCurve rpNewCurve);
                                rpNewCurve.Trim(ref rKnownInterval);
                                double length = rpNewCurve.ApproximateLength(rKnownInterval, 5);
                                // Pieces shorter than a hundredth of the tolerance, estimated with
                                // 5 samples, are disposed instead of kept.
                                if (length < d3DApproximationTol / 100.0)
                                {
                                    rpNewCurve.Dispose();
                                    continue;
                                }
                                pPieces.Add(rpNewCurve);
                            }
                        }
                    }
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(solutionArray);
                }
                // Surviving pieces are judged only against the curve that was offset, and each
                // kept piece is copied before it is returned.
                IwTArray<IwCurve> pKeptPieces = new IwTArray<IwCurve>();
                IwTArray<IwBSplineCurve> pOrigCurves = new IwTArray<IwBSplineCurve>();
                pOrigCurves.Add(cpCurveToOffset);
                for (int index = 0; index < pPieces.Size; ++index)
                {
                    IwCurve crBSC = pPieces[index];
                    my_curve_classify(crBSC, dOffsetDistance, d3DApproximationTol, pOrigCurves, out bool rbKeepCurve);
                    if (rbKeepCurve)
                    {
                        crBSC.Copy(out IwCurve rpCopiedCurve);
                        pKeptPieces.Add(rpCopiedCurve);
                    }
                }
                int lFirstPieceAdded = rTrimmedOffsets.Append(pKeptPieces);
            }
        }

        /// <summary>
        /// Works out a loop's direction about crNormal from sampled points. It runs up to three
        /// passes with tessellation tolerances 25, 2.5 and 0.25. Each pass sums a signed fan area
        /// around the first point and the turning angles. A clear area sign whose turn sum agrees
        /// stops the passes; otherwise the next, finer pass overwrites the result. p2DBounds grows
        /// with the raw x and y of every sample in every pass.
        /// </summary>
        public static void ComputeProjectedLoopOrientation(IwTArray<IwCurve> crCurves, IwTArray<bool> crSenses, IwVector3d crNormal, out IwOrientationType reLoopOrient, ref IwExtent2d p2DBounds, out bool bZeroAreaLoop)
        {
            reLoopOrient = IwOrientationType.UnknownOrientation;
            bZeroAreaLoop = false;
            if (crCurves.Size == 0)
            {
                IwAssert.Fails();
            }
            IwTArray<IwVector3d> pLoopPoints = new IwTArray<IwVector3d>(64);
            IwTArray<IwCurve> pPointCurves = new IwTArray<IwCurve>(64);
            IwTArray<IwVector3d> pCurvePoints = new IwTArray<IwVector3d>(64);
            for (double dTessTol = 250.0, dPass = 0.0; dPass < 3.0; dPass += 1.0)
            {
                pLoopPoints.ReSet();
                pPointCurves.ReSet();
                pCurvePoints.ReSet();
                dTessTol /= 10.0;
                for (int lCurve = 0; lCurve < crCurves.Size; ++lCurve)
                {
                    IwCurve crCurve = crCurves[lCurve];
                    // Lines contribute only their two end points. Other curves are tessellated,
                    // and a curve whose tessellation throws is skipped, so its points go into
                    // neither the bounds nor the loop.
                    if (crCurve is IwLine)
                    {
                        IwVector3d rvPoint;
                        IwExtent1d naturalInterval = crCurve.NaturalInterval;
                        crCurve.EvaluatePoint(naturalInterval.Min, out rvPoint);
                        pCurvePoints.ReSet();
                        pCurvePoints.Add(rvPoint);
                        crCurve.EvaluatePoint(naturalInterval.Max, out rvPoint);
                        pCurvePoints.Add(rvPoint);
                    }
                    else
                    {
                        try
                        {
                            crCurve.Tessellate(crCurve.NaturalInterval, 0.0, dTessTol, 3, null, pCurvePoints);
                        }
                        catch
                        {
                            continue;
                        }
                    }
                    for (int lPoint = 0; lPoint < pCurvePoints.Size; ++lPoint)
                    {
                        ref IwExtent2d local = ref p2DBounds;
                        IwVector3d iwVector3d1 = pCurvePoints[lPoint];
                        double x = iwVector3d1.x;
                        IwVector3d iwVector3d2 = pCurvePoints[lPoint];
                        double y = iwVector3d2.y;
                        IwVector2d rvPoint = new IwVector2d(x, y);
                        local.AddPoint2d(rvPoint);
                    }
                    for (int lPoint = 0; lPoint < pCurvePoints.Size; ++lPoint)
                    {
                        if (crSenses[lCurve])
                        {
                            pLoopPoints.Add(pCurvePoints[lPoint]);
                        }
                        else
                        {
                            // Reversed curves are walked backwards, so the point list follows the
                            // loop direction. pPointCurves records which curve each point came from.
                            pLoopPoints.Add(pCurvePoints[pCurvePoints.Size - lPoint - 1]);
                        }
                        pPointCurves.Add(crCurve);
                    }
                }
                IwAssert.IsTrue(pLoopPoints.Size > 3);
                double dTurnSum = 0.0;
                double dArea = 0.0;
                // The walk treats the point list as closed. It starts with the second-to-last
                // point as the one before the first, which assumes the last sample repeats the
                // first.
                IwVector3d rPoint1 = pLoopPoints[pLoopPoints.Size - 2];
                IwCurve iwCurve = pPointCurves[pLoopPoints.Size - 2];
                IwVector3d rPoint2 = pLoopPoints[0];
                for (int lPoint = 1; lPoint < pLoopPoints.Size; ++lPoint)
                {
                    IwVector3d rPoint3 = pLoopPoints[lPoint];
                    
                    IwVector3d vPrevStep = rPoint2 - rPoint1;
                    IwVector3d vNextStep = rPoint3 - rPoint2;
                    // Steps with a squared length under 1e-12 are skipped entirely, and since the
                    // points advance only inside this block, the next step is measured from the
                    // same point.
                    if (!(vNextStep.LengthSquared() < 1E-12))
                    {
                        // Fan triangles use the projected points relative to the first loop point.
                        // Example: a = (1,0,0), b = (1,1,0) and normal (0,0,1) give base 1 and
                        // height 1, so 0.5 is added because a times b dotted with the normal is
                        // positive.
                        IwGeometryUtilities.PointProjectToPlane(rPoint2, new IwVector3d(0.0, 0.0, 0.0), crNormal, out IwVector3d rvProjectedPoint1);
                        IwGeometryUtilities.PointProjectToPlane(rPoint3, new IwVector3d(0.0, 0.0, 0.0), crNormal, out IwVector3d rvProjectedPoint2);
                        rvProjectedPoint1 -= pLoopPoints[0];
                        rvProjectedPoint2 -= pLoopPoints[0];
                        IwVector3d vBaseDir = rvProjectedPoint1;
                        if (rvProjectedPoint1.LengthSquared() > 1E-24)
                        {
                            vBaseDir.Unitize();
                            double dBase = rvProjectedPoint1.Length();
                            double dHeight = rvProjectedPoint2.DistanceBetween(rvProjectedPoint2.Dot(vBaseDir) * vBaseDir);
                            double dTriangleArea = dBase * dHeight / 2.0;
                            if ((rvProjectedPoint1 * rvProjectedPoint2).Dot(crNormal) < 0.0)
                            {
                                dArea -= dTriangleArea;
                            }
                            else
                            {
                                dArea += dTriangleArea;
                            }
                        }
                        crNormal.CCWAngleBetweenInRadians(vPrevStep, vNextStep, out double rdAngleInRadians);
                        // A turn sharper than 165 degrees is treated as a sampling spike. The far
                        // end of the shorter step is replaced by the closest point on the
                        // neighbouring point's curve, solved to 1e-6, and the angle is measured
                        // again.
                        if (System.Math.Abs(rdAngleInRadians) > System.Math.PI - IwMath.DegreesToRadians(15.0))
                        {
                            IwCurve byOtherIWCurve = pPointCurves[lPoint];
                            IwVector3d rvPointOfCheck = new IwVector3d(rPoint1);
                            if (vNextStep.LengthSquared() < vPrevStep.LengthSquared())
                            {
                                byOtherIWCurve = iwCurve;
                                rvPointOfCheck = rPoint3;
                            }
                            IwSolutionArray solutionArray = IwSolutionArray.RecycleSolution();
                            try
                            {
                                byOtherIWCurve.GlobalPointSolve(byOtherIWCurve.NaturalInterval, 
                                    IwSolverOperationType.Minimize, rvPointOfCheck, 1E-06, null, 
                                    null, IwSolutionRequestedType.Single, solutionArray);
                                if (solutionArray.Size < 1)
                                {
                                    IwAssert.Fails();
                                }
                                byOtherIWCurve.EvaluatePoint(solutionArray[0].m_vStart[0], out rvPointOfCheck);
                            }
                            finally
                            {
                                IwSolutionArray.RecycleSolution(solutionArray);
                            }
                            if (vNextStep.LengthSquared() < vPrevStep.LengthSquared())
                            {
                                vPrevStep = rPoint2 - rvPointOfCheck;
                            }
                            else
                            {
                                vNextStep = rvPointOfCheck - rPoint2;
                            }
                            crNormal.CCWAngleBetweenInRadians(vPrevStep, vNextStep, out rdAngleInRadians);
                        }
                        dTurnSum += rdAngleInRadians;
                        rPoint1 = rPoint2;
                        rPoint2 = rPoint3;
                        iwCurve = pPointCurves[lPoint];
                    }
                }
                // Area beyond +1e-8 means same orientation and ends the passes unless the turn sum
                // is below 0.01. Area beyond -1e-8 means opposite orientation and ends them unless
                // the turn sum is above 0.01. A near-zero area sets bZeroAreaLoop, takes the turn
                // sign, and goes on to the next pass.
                if (dArea > 1E-08)
                {
                    reLoopOrient = IwOrientationType.SameOrientation;
                    if (!(dTurnSum < 0.01))
                    {
                        break;
                    }
                }
                else if (dArea < -1E-08)
                {
                    reLoopOrient = IwOrientationType.OppositeOrientation;
                    if (!(dTurnSum > 0.01))
                    {
                        break;
                    }
                }
                else
                {
                    bZeroAreaLoop = true;
                    if (dTurnSum > 0.0)
                    {
                        reLoopOrient = IwOrientationType.SameOrientation;
                    }
                    else
                    {
                        reLoopOrient = IwOrientationType.OppositeOrientation;
                    }
                }
            }
        }

        /// <summary>
        /// Offsets each composite as a chain. Every segment is copied to NURBS, reversed to follow
        /// the composite's direction, and offset, and its pieces are tagged with
        /// IwOffsetMapAttribute. Corner pieces are added between consecutive segments, and between
        /// the last and first when the composite is closed. Open composites offset on both sides
        /// get straight end caps, which are always appended untrimmed after the other results.
        /// </summary>
        public static void CreateOffsetsOfManyCurves(IwTArray<IwCompositeCurve> crCurvesToOffset, IwTArray<int> crOffsetDirections, double d3DApproximationTol, IwVector3d crOffsetPlaneNormal, IwOffsetCornerType eOffsetCornerType, bool bTrimResults, double dOffsetDistance, IwTArray<IwBSplineCurve> rTrimmedOffsets)
        {
            rTrimmedOffsets.ReSet();
            IwTArray<IwBSplineCurve> placedRadiusOffsets = new IwTArray<IwBSplineCurve>();
            IwTArray<IwBSplineCurve> pAllSegments = new IwTArray<IwBSplineCurve>();
            IwTArray<IwBSplineCurve> pSegments = new IwTArray<IwBSplineCurve>();
            IwTArray<bool> pClosed = new IwTArray<bool>();
            IwTArray<IwBSplineCurve> arrClosedClones = new IwTArray<IwBSplineCurve>();
            IwVector3d[] evalPoints1 = new IwVector3d[2];
            IwVector3d[] evalPoints2 = new IwVector3d[2];
            IwVector3d[] evalPoints3 = new IwVector3d[2];
            for (int lComposite = 0; lComposite < crCurvesToOffset.Size; ++lComposite)
            {
                pSegments.ReSet();
                // pClosed[lComposite] marks composite lComposite as closed, either by its flag or
                // because its first start meets its last end.
                pClosed.Add(false);
                IwCompositeCurve pComposite = crCurvesToOffset[lComposite];
                IwOffsetDirectionType eDirection = IwOffsetDirectionType.BothSides;
                if (crOffsetDirections[lComposite] == 1)
                {
                    eDirection = IwOffsetDirectionType.LeftHandSide;
                }
                else if (crOffsetDirections[lComposite] == 2)
                {
                    eDirection = IwOffsetDirectionType.RightHandSide;
                }
                else if (crOffsetDirections[lComposite] == 3)
                {
                    eDirection = IwOffsetDirectionType.BothSides;
                }
                else
                {
                    IwAssert.Fails();
                }
                IwBSplineCurve pFirstSegment = null;
                IwVector3d rvPoint1 = new IwVector3d();
                IwBSplineCurve pLastSegment = null;
                for (int lSegment = 0; lSegment < pComposite.m_lNumSegments; ++lSegment)
                {
                    // GetNURBS(true) provides a B-spline copy. A reversed segment gets its
                    // parameterization flipped, and naturalInterval is updated by ref so that Min
                    // is always the chain-wise start.
                    IwBSplineCurve crCurve = new IwBSplineCurve(pComposite.m_Segments[lSegment].m_pParentCurve.GetNURBS(true));
                    IwExtent1d naturalInterval = crCurve.NaturalInterval;
                    if (!pComposite.m_Segments[lSegment].m_bSameSense)
                    {
                        crCurve.ReverseParameterization(naturalInterval, ref naturalInterval);
                    }
                    pSegments.Add(crCurve);
                    if (lSegment == 0)
                    {
                        crCurve.EvaluatePoint(naturalInterval.Min, out rvPoint1);
                        pFirstSegment = crCurve;
                    }
                    // At the last segment the composite counts as closed if its stored flag is set
                    // or if its last end lies within 1e-12 times (1 + MaxDimension) of its first
                    // start.
                    if (lSegment == pComposite.m_lNumSegments - 1)
                    {
                        pLastSegment = crCurve;
                        IwVector3d rvPoint2 = new IwVector3d();
                        crCurve.EvaluatePoint(naturalInterval.Max, out rvPoint2);
                        double dScale = 1.0 + rvPoint1.MaxDimension;
                        if (rvPoint1.DistanceBetween(rvPoint2) < 1E-12 * dScale)
                        {
                            pClosed[lComposite] = true;
                        }
                        if (pComposite.m_bClosed)
                        {
                            pClosed[lComposite] = true;
                        }
                    }
                    if (eDirection == IwOffsetDirectionType.RightHandSide || eDirection == IwOffsetDirectionType.BothSides)
                    {
                        pSegments.LastElement.CreateSimpleOffset(d3DApproximationTol, crOffsetPlaneNormal, dOffsetDistance, out IwCurve rpOffsetCurve);
                        if (rpOffsetCurve != null && rpOffsetCurve.IsDegenerate())
                        {
                            rpOffsetCurve.Dispose();
                            rpOffsetCurve = null;
                        }
                        if (rpOffsetCurve != null)
                        {
                            arrClosedClones.Add(rpOffsetCurve.GetNURBS(true));
                            // The attribute's third argument is false for the positive-distance
                            // offset and true for the negative one. The fourth and fifth arguments
                            // record the composite and segment index.
                            IwOffsetMapAttribute iwOffsetMapAttribute = new IwOffsetMapAttribute(102, false, false, lComposite, lSegment, 0);
                            rpOffsetCurve.AddAttribute(iwOffsetMapAttribute);
                        }
                    }
                    if (eDirection == IwOffsetDirectionType.LeftHandSide || eDirection == IwOffsetDirectionType.BothSides)
                    {
                        pSegments.LastElement.CreateSimpleOffset(d3DApproximationTol, crOffsetPlaneNormal, -dOffsetDistance, out IwCurve rpOffsetCurve);
                        if (rpOffsetCurve != null && rpOffsetCurve.IsDegenerate())
                        {
                            rpOffsetCurve.Dispose();
                            rpOffsetCurve = null;
                        }
                        if (rpOffsetCurve != null)
                        {
                            IwOffsetMapAttribute iwOffsetMapAttribute = new IwOffsetMapAttribute(102, false, true, lComposite, lSegment, 0);
                            rpOffsetCurve.AddAttribute(iwOffsetMapAttribute);
                            arrClosedClones.Add(rpOffsetCurve.GetNURBS(true));
                        }
                    }
                    // Caps are built once, on the last segment, and only for an open composite
                    // offset on both sides.
                    if (!pClosed[lComposite] && eDirection == IwOffsetDirectionType.BothSides && lSegment == pComposite.m_lNumSegments - 1 && !pComposite.m_bClosed)
                    {
                        pFirstSegment.Evaluate(pFirstSegment.NaturalInterval.Min, 1, true, evalPoints1);
                        // Each cap is centred on the chain end and runs along the product of the
                        // tangent and the plane normal. Its length is twice the offset; for
                        // example, offset 2 gives a cap 4 long.
                        IwVector3d vCapDir1 = evalPoints1[1] * crOffsetPlaneNormal;
                        vCapDir1.Unitize();
                        IwVector3d vCapStart1 = evalPoints1[0] - dOffsetDistance * vCapDir1;
                        IwVector3d vCapEnd1 = evalPoints1[0] + dOffsetDistance * vCapDir1;
                        IwCurve.CreateLineSegment(3, true, vCapStart1, vCapEnd1, out IwCurve rpNewIWCurve1);
                        placedRadiusOffsets.Add(rpNewIWCurve1.GetNURBS(true));
                        pLastSegment.Evaluate(pLastSegment.NaturalInterval.Max, 1, true, evalPoints1);
                        IwVector3d vCapDir2 = evalPoints1[1] * crOffsetPlaneNormal;
                        vCapDir2.Unitize();
                        IwVector3d vCapStart2 = evalPoints1[0] - dOffsetDistance * vCapDir2;
                        IwVector3d vCapEnd2 = evalPoints1[0] + dOffsetDistance * vCapDir2;
                        IwCurve.CreateLineSegment(3, true, vCapStart2, vCapEnd2, out IwCurve rpNewIWCurve2);
                        placedRadiusOffsets.Add(rpNewIWCurve2.GetNURBS(true));
                    }
                }
                int lCornerCount = 0;
                for (int lSegment = 0; lSegment < pSegments.Size; ++lSegment)
                {
                    IwBSplineCurve pPrevSegment = null;
                    IwBSplineCurve pSegment = pSegments[lSegment];
                    int lPrevSegment = 0;
                    // The first segment has a previous segment only on a closed composite, where
                    // the last segment wraps around to precede it.
                    if (lSegment == 0)
                    {
                        if (pClosed[lComposite])
                        {
                            pPrevSegment = pSegments.LastElement;
                            lPrevSegment = pSegments.Size - 1;
                        }
                    }
                    if (lSegment > 0)
                    {
                        pPrevSegment = pSegments[lSegment - 1];
                        lPrevSegment = lSegment - 1;
                    }
                    if (pPrevSegment != null)
                    {
                        IwExtent1d naturalInterval1 = pPrevSegment.NaturalInterval;
                        IwExtent1d naturalInterval2 = pSegment.NaturalInterval;
                        pPrevSegment.Evaluate(naturalInterval1.Max, 1, true, evalPoints2);
                        pSegment.Evaluate(naturalInterval2.Min, 1, true, evalPoints3);
                        IwVector3d vCornerPoint = new IwVector3d(evalPoints2[0]);
                        // The signed turn between the previous segment's end tangent and this
                        // segment's start tangent picks the side needing a fill. Example: +0.5 rad
                        // handles the right-hand offsets and -0.5 rad the left. Turns within 1e-6
                        // of 0 or pi get no corner.
                        crOffsetPlaneNormal.CCWAngleBetweenInRadians(evalPoints2[1], evalPoints3[1], out double rdAngleInRadians);
                        if (rdAngleInRadians > 1E-06 && rdAngleInRadians < System.Math.PI - 1E-06)
                        {
                            if (eDirection == IwOffsetDirectionType.RightHandSide || eDirection == IwOffsetDirectionType.BothSides)
                            {
                                IwOffsetCurve iwOffsetCurve1 = new IwOffsetCurve(3, pPrevSegment, naturalInterval1, crOffsetPlaneNormal, dOffsetDistance);
                                IwOffsetCurve iwOffsetCurve2 = new IwOffsetCurve(3, pSegment, naturalInterval2, crOffsetPlaneNormal, dOffsetDistance);
                                iwOffsetCurve1.Evaluate(naturalInterval1.Max, 1, true, evalPoints2);
                                iwOffsetCurve2.Evaluate(naturalInterval2.Min, 1, true, evalPoints3);
                                if (evalPoints2[0].DistanceBetween(evalPoints3[0]) >= d3DApproximationTol)
                                {
                                    // arrClosedClones is passed so that the LinearExtension mode
                                    // can extend, trim and replace the offsets already collected
                                    // in place of adding line pieces.
                                    my_create_corner(pPrevSegment, pSegment, arrClosedClones, vCornerPoint, evalPoints2[0], evalPoints2[1], evalPoints3[0], evalPoints3[1], eOffsetCornerType, out IwCurve rpCornerCurve1, out IwCurve rpCornerCurve2);
                                    if (rpCornerCurve1 != null)
                                    {
                                        // Corner pieces set the attribute's corner flag and record
                                        // both segment indexes, with the order swapped for the
                                        // second piece.
                                        IwOffsetMapAttribute iwOffsetMapAttribute = new IwOffsetMapAttribute(102, true, false, lComposite, lPrevSegment, lSegment);
                                        rpCornerCurve1.AddAttribute(iwOffsetMapAttribute);
                                        arrClosedClones.Add(rpCornerCurve1.GetNURBS(true));
                                        ++lCornerCount;
                                    }
                                    if (rpCornerCurve2 != null)
                                    {
                                        IwOffsetMapAttribute iwOffsetMapAttribute = new IwOffsetMapAttribute(102, true, false, lComposite, lSegment, lPrevSegment);
                                        rpCornerCurve2.AddAttribute(iwOffsetMapAttribute);
                                        arrClosedClones.Add(rpCornerCurve2.GetNURBS(true));
                                        ++lCornerCount;
                                    }
                                }
                            }
                        }
                        if (rdAngleInRadians < -1E-06 && rdAngleInRadians > -System.Math.PI + 1E-06 && (eDirection == IwOffsetDirectionType.LeftHandSide || eDirection == IwOffsetDirectionType.BothSides))
                        {
                            IwOffsetCurve iwOffsetCurve1 = new IwOffsetCurve(3, pPrevSegment, naturalInterval1, crOffsetPlaneNormal, -dOffsetDistance);
                            IwOffsetCurve iwOffsetCurve2 = new IwOffsetCurve(3, pSegment, naturalInterval2, crOffsetPlaneNormal, -dOffsetDistance);
                            iwOffsetCurve1.Evaluate(naturalInterval1.Max, 1, true, evalPoints2);
                            iwOffsetCurve2.Evaluate(naturalInterval2.Min, 1, true, evalPoints3);
                            if (evalPoints2[0].DistanceBetween(evalPoints3[0]) >= d3DApproximationTol)
                            {
                                my_create_corner(pPrevSegment, pSegment, arrClosedClones, vCornerPoint, evalPoints2[0], evalPoints2[1], evalPoints3[0], evalPoints3[1], eOffsetCornerType, out IwCurve rpCornerCurve1, out IwCurve rpCornerCurve2);
                                if (rpCornerCurve1 != null)
                                {
                                    IwOffsetMapAttribute iwOffsetMapAttribute = new IwOffsetMapAttribute(102, true, false, lComposite, lPrevSegment, lSegment);
                                    rpCornerCurve1.AddAttribute(iwOffsetMapAttribute);
                                    arrClosedClones.Add(rpCornerCurve1.GetNURBS(true));
                                    ++lCornerCount;
                                }
                                if (rpCornerCurve2 != null)
                                {
                                    IwOffsetMapAttribute iwOffsetMapAttribute = new IwOffsetMapAttribute(102, true, false, lComposite, lSegment, lPrevSegment);
                                    rpCornerCurve2.AddAttribute(iwOffsetMapAttribute);
                                    arrClosedClones.Add(rpCornerCurve2.GetNURBS(true));
                                    ++lCornerCount;
                                }
                            }
                        }
                    }
                }
                // The oriented original segments of every composite are collected here so that the
                // trimming step can check kept pieces against all of them.
                int lFirstSegmentAdded = pAllSegments.Append(pSegments);
                pSegments.ReSet();
            }
            if (!bTrimResults)
            {
                int lFirstOffsetAdded = rTrimmedOffsets.Append(arrClosedClones);
                if (placedRadiusOffsets.Size > 0)
                {
                    rTrimmedOffsets.Append(placedRadiusOffsets);
                }
            }
            else
            {
                IntersectAndTrimOffsets(arrClosedClones, dOffsetDistance, d3DApproximationTol, pAllSegments, rTrimmedOffsets);
                if (placedRadiusOffsets.Size > 0)
                {
                    int lFirstCapAdded = rTrimmedOffsets.Append(placedRadiusOffsets);
                }
            }
        }

        /// <summary>
        /// Wraps this composite and its direction into the many-curve form. Anything other than
        /// left or right maps to code 3, both sides.
        /// </summary>
        public void CreateTrimmedOffsets(double d3DApproximationTol, IwVector3d crOffsetPlaneNormal, IwOffsetCornerType eOffsetCornerType, IwOffsetDirectionType eOffsetDirection, bool bTrimResults, double dOffsetDistance, IwTArray<IwBSplineCurve> rTrimmedOffsets)
        {
            rTrimmedOffsets.ReSet();
            IwTArray<IwCompositeCurve> crCurvesToOffset = new IwTArray<IwCompositeCurve>();
            crCurvesToOffset.Add(this);
            IwTArray<int> crOffsetDirections = new IwTArray<int>();
            if (eOffsetDirection == IwOffsetDirectionType.LeftHandSide)
            {
                crOffsetDirections.Add(1);
            }
            else if (eOffsetDirection == IwOffsetDirectionType.RightHandSide)
            {
                crOffsetDirections.Add(2);
            }
            else
            {
                crOffsetDirections.Add(3);
            }
            CreateOffsetsOfManyCurves(crCurvesToOffset, crOffsetDirections, d3DApproximationTol, crOffsetPlaneNormal, eOffsetCornerType, bTrimResults, dOffsetDistance, rTrimmedOffsets);
        }

        /// <summary>
        /// Splits each offset at every parameter where it meets any offset, itself included, using
        /// a tolerance of tol/1000. Spans shorter than 1e-6 in parameter or tol/100 in length are
        /// dropped, as are pieces under twice the tolerance. Each remaining piece must pass
        /// my_curve_classify against all the originals. Example with tol 0.01: pieces under 0.0001
        /// are dropped when split, and pieces under 0.02 are dropped before classification.
        /// </summary>
        public static void IntersectAndTrimOffsets(IwTArray<IwBSplineCurve> crOffsets, double dOffsetDistance, double d3DApproximationTol, IwTArray<IwBSplineCurve> crTotalOriginalCurves, IwTArray<IwBSplineCurve> rTrimmedOffsets)
        {
            IwTArray<IwBSplineCurve> pPieces = new IwTArray<IwBSplineCurve>();
            IwTArray<double> pArry = new IwTArray<double>();
            IwSolutionArray solutionArray = IwSolutionArray.RecycleSolution();
            try
            {
                for (int lCurve = 0; lCurve < crOffsets.Size; ++lCurve)
                {
                    IwBSplineCurve rCurve1 = crOffsets[lCurve];
                    IwExtent1d naturalInterval = rCurve1.NaturalInterval;
                    pArry.ReSet();
                    pArry.Add(naturalInterval.Min);
                    pArry.Add(naturalInterval.Max);
                    for (int lOtherCurve = 0; lOtherCurve < crOffsets.Size; ++lOtherCurve)
                    {
                        IwBSplineCurve rCurve2 = crOffsets[lOtherCurve];
                        rCurve1.GlobalCurveIntersect(rCurve1.NaturalInterval, rCurve2, rCurve2.NaturalInterval,
                            d3DApproximationTol / 1000.0, solutionArray);
                        for (int lSolution = 0; lSolution < solutionArray.Size; ++lSolution)
                        {
                            IwSolution iwSolution = solutionArray[lSolution];
                            double dStart1 = iwSolution.m_vStart[0];
                            my_insert_sorted_breaks(pArry, dStart1);
                            if (rCurve2 == rCurve1)
                            {
                                double dStart2 = iwSolution.m_vStart[1];
                                my_insert_sorted_breaks(pArry, dStart2);
                            }
                            if (iwSolution.m_eSolutionType == IwSolutionType.RangeOfValues)
                            {
                                double dEnd1 = iwSolution.m_vEnd[0];
                                my_insert_sorted_breaks(pArry, dEnd1);
                                if (rCurve2 == rCurve1)
                                {
                                    double dEnd2 = iwSolution.m_vEnd[1];
                                    my_insert_sorted_breaks(pArry, dEnd2);
                                }
                            }
                        }
                    }
                    for (int lBreak = 1; lBreak < pArry.Size; lBreak++)
                    {
                        if (pArry[lBreak] - pArry[lBreak - 1] >= 1E-06)
                        {
                            IwExtent1d rKnownInterval = new IwExtent1d(pArry[lBreak - 1], pArry[lBreak]);
                            // Each span is cut from a fresh copy of the whole offset, so the
                            // offset in crOffsets is left unchanged for later intersection tests.
                            IwBSplineCurve rpNewCurve = new IwBSplineCurve(rCurve1);
                            rpNewCurve.Trim(ref rKnownInterval);
                            if (rpNewCurve.ApproximateLength(rKnownInterval, 5) < d3DApproximationTol / 100.0)
                            {
                                rpNewCurve.Dispose();
                                continue;
                            }
                            pPieces.Add(rpNewCurve);
                        }
                    }
                }
                IwTArray<IwBSplineCurve> pKeptPieces = new IwTArray<IwBSplineCurve>();
                for (int index = 0; index < pPieces.Size; ++index)
                {
                    IwBSplineCurve crCurve = pPieces[index];
                    if (crCurve.ApproximateLength(crCurve.NaturalInterval, 10) >= d3DApproximationTol * 2.0)
                    {
                        my_curve_classify(crCurve, dOffsetDistance, d3DApproximationTol, crTotalOriginalCurves, out bool rbKeepCurve);
                        if (rbKeepCurve)
                        {
                            IwBSplineCurve iwBSplineCurve = new IwBSplineCurve(crCurve);
                            pKeptPieces.Add(iwBSplineCurve);
                        }
                    }
                }
                int lFirstPieceAdded = rTrimmedOffsets.Append(pKeptPieces);
            }
            finally
            {
                IwSolutionArray.RecycleSolution(solutionArray);
            }
        }

        /// <summary>
        /// The transform is delegated to each segment's parent curve; the stored gaps and senses
        /// are left as they are.
        /// </summary>
        public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale)
        {
            for (int index = 0; index < this.m_lNumSegments; ++index)
            {
                this.m_Segments[index].m_pParentCurve.Transform(crRotateNMove, cpOptScale);
            }
        }

        /// <summary>
        /// Each parent is drawn over its full natural interval at derivative level 0, without
        /// regard to the segment's sense.
        /// </summary>
        public override void Draw()
        {
            for (int index = 0; index < this.m_lNumSegments; ++index)
            {
                IwCurve mPParentCurve = this.m_Segments[index].m_pParentCurve;
                mPParentCurve.DrawWDeriv(mPParentCurve.NaturalInterval, 0);
            }
        }

        /// <summary>
        /// The segment count used by every loop in the class. The constructor and AddCurve set it
        /// together with m_Segments.
        /// </summary>
        private int m_lNumSegments;
        private IwCompositeCurveSegment[] m_Segments;
        /// <summary>
        /// Read by IsClosed, GetCanonical and CreateOffsetsOfManyCurves; set by the constructor and
        /// by AddCurve.
        /// </summary>
        private bool m_bClosed;
    }
}
