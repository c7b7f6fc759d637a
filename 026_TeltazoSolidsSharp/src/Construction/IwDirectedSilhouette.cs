/*
 * Works out which parts of a set of B-spline curves are frontmost when seen along a viewing
 * direction inside a plane, and returns those parts as trimmed curves. The constructor fixes the
 * plane normal, the viewing direction and a left-right axis. FindVisibleSegments must run before
 * ExtractVisibleSegments. It sets the tolerance, splits each curve into spans, and sweeps the span
 * ends from left to right to record the frontmost span over each stretch. ExtractVisibleSegments
 * then copies and trims the curve of each recorded span.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.SolidsSharp.Construction
{
    public class IwDirectedSilhouette : IDisposable
    {
        /// <summary>
        /// Set by FindVisibleSegments before any other work. It is the tolerance for grouping span
        /// ends, the offset used for depth samples, and the tolerance for the perpendicularity
        /// search.
        /// </summary>
        public double m_d3DTolerance;

        public IwVector3d m_vPlaneNormal;

        public IwVector3d m_vViewingDirection;

        /// <summary>
        /// The product of the viewing direction and the plane normal, unitized. Span ends are
        /// ordered by their position along this axis.
        /// </summary>
        public IwVector3d m_vLeftRightVector;

        /// <summary>
        /// Every span made by CreateSpans; the sweep never removes spans from it.
        /// </summary>
        private IwTArray<IwDSSpan> m_pAllSpans = new IwTArray<IwDSSpan>();

        /// <summary>
        /// Spans sorted by their left-right start. FindFrontmostSpans removes entries from the
        /// front as it sweeps, so the list is empty once it finishes.
        /// </summary>
        public IwTArray<IwDSSpan> m_pStartSpans = new IwTArray<IwDSSpan>();

        /// <summary>
        /// The same spans sorted by their left-right end, consumed in the same way as the start
        /// list.
        /// </summary>
        public IwTArray<IwDSSpan> m_pEndSpans = new IwTArray<IwDSSpan>();

        /// <summary>
        /// Output of the sweep: one new span for each stretch over which a single span stayed
        /// frontmost.
        /// </summary>
        public IwTArray<IwDSSpan> m_pFrontSpans = new IwTArray<IwDSSpan>();

        public IwDirectedSilhouette(IwVector3d crPlaneNormal, IwVector3d crViewingDirection)
        {
            // The perpendicularity check runs on the vectors as passed, before unitizing. A
            // squared length above 1E-24 means a length above 1E-12.
            IwAssert.IsTrue(Math.Abs(crPlaneNormal.Dot(crViewingDirection)) < 1E-12);
            IwAssert.IsTrue(crPlaneNormal.LengthSquared() > 1E-24);
            IwAssert.IsTrue(crViewingDirection.LengthSquared() > 1E-24);
            this.m_vPlaneNormal = crPlaneNormal;
            this.m_vViewingDirection = crViewingDirection;
            this.m_vPlaneNormal.Unitize();
            this.m_vViewingDirection.Unitize();
            this.m_vLeftRightVector = this.m_vViewingDirection * this.m_vPlaneNormal;
            this.m_vLeftRightVector.Unitize();
            this.m_pStartSpans = new IwTArray<IwDSSpan>();
            this.m_pEndSpans = new IwTArray<IwDSSpan>();
            this.m_pFrontSpans = new IwTArray<IwDSSpan>();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.m_pStartSpans != null)
                {
                    this.m_pStartSpans.Dispose();
                }
                if (this.m_pEndSpans != null)
                {
                    this.m_pEndSpans.Dispose();
                }
                if (this.m_pFrontSpans != null)
                {
                    this.m_pFrontSpans.Dispose();
                }
            }
        }

        /// <summary>
        /// Scans for the first entry strictly greater than value and inserts before it, or appends
        /// if there is none. Equal values go after the existing ones and duplicates are kept.
        /// Inserting 0.5 into [0, 0.5, 1] gives [0, 0.5, 0.5, 1].
        /// </summary>
        private void InsertSortedValue(IwTArray<double> values, double value)
        {
            int lInsertIndex = values.Size;
            int lIndex = 0;
            while (lIndex < values.Size)
            {
                if (value < values[lIndex])
                {
                    lInsertIndex = lIndex;
                    break;
                }
                lIndex++;
            }
            values.InsertAt(lInsertIndex, value, 1);
        }

        /// <summary>
        /// Builds each curve's list of break parameters: its two ends, the points where it is
        /// perpendicular to the left-right axis, and its projected crossings with every other
        /// curve. Each pair of curves is solved once (k &gt; i), and both lists are updated from
        /// solution slots 0 and 1.
        /// </summary>
        public void CreateSpans(IwTArray<IwBSplineCurve> crCurves)
        {
            int lNumCurves = crCurves.Size;
            // A single solution array is reused by every query and read right after each call.
            IwSolutionArray iwSolutionArray = new IwSolutionArray(10);
            IwBSplineCurve pCurve = null;
            IwBSplineCurve pOtherCurve = null;
            IwTArray<double>[] pBreakLists = new IwTArray<double>[lNumCurves];
            for (int i = 0; i < lNumCurves; i++)
            {
                pBreakLists[i] = new IwTArray<double>();
            }
            for (int i = 0; i < lNumCurves; i++)
            {
                pCurve = crCurves[i];
                IwExtent1d naturalInterval = pCurve.NaturalInterval;
                this.InsertSortedValue(pBreakLists[i], naturalInterval.Min);
                this.InsertSortedValue(pBreakLists[i], naturalInterval.Max);
                pCurve.GlobalPropertyAnalysis(naturalInterval, IwCurvePropertyType.PerpendicularToVector, 0.0, this.m_vLeftRightVector, this.m_d3DTolerance, iwSolutionArray);
                for (int j = 0; j < iwSolutionArray.Size; j++)
                {
                    IwSolution perpSolution = iwSolutionArray[j];
                    this.InsertSortedValue(pBreakLists[i], perpSolution.m_vStart[0]);
                }
                for (int k = i + 1; k < lNumCurves; k++)
                {
                    pOtherCurve = crCurves[k];
                    IwVector3d[] originPoints = new IwVector3d[]
                    {
                        this.m_vPlaneNormal
                    };
                    // The plane normal is passed in the origin-point array of the projected
                    // intersection.
                    pCurve.GlobalCurveSolve(naturalInterval, pOtherCurve, pOtherCurve.NaturalInterval, IwSolverOperationType.ProjectedIntersect, 1E-05, null, originPoints, IwSolutionRequestedType.All, iwSolutionArray);
                    for (int l = 0; l < iwSolutionArray.Size; l++)
                    {
                        IwSolution crossSolution = iwSolutionArray[l];
                        this.InsertSortedValue(pBreakLists[i], crossSolution.m_vStart[0]);
                        this.InsertSortedValue(pBreakLists[k], crossSolution.m_vStart[1]);
                    }
                }
            }
            this.m_pStartSpans.SetDataSize(2 * lNumCurves);
            this.m_pEndSpans.SetDataSize(2 * lNumCurves);
            IwExtent1d sSpanInterval = default(IwExtent1d);
            for (int m = 0; m < lNumCurves; m++)
            {
                pCurve = crCurves[m];
                for (int n = 1; n < pBreakLists[m].Size; n++)
                {
                    sSpanInterval.SetMinMax(pBreakLists[m].GetAt(n - 1), pBreakLists[m].GetAt(n));
                    // Adjacent breaks closer than 1E-06 in curve parameter make no span. For
                    // breaks [0, 0.3, 0.3, 1], the spans are [0, 0.3] and [0.3, 1].
                    if (!(sSpanInterval.Max - sSpanInterval.Min < 1E-06))
                    {
                        IwDSSpan pSpan = new IwDSSpan();
                        pSpan.Init(this, pCurve, sSpanInterval);
                        // Each span enters both sorted lists: by its left parameter for starts and
                        // by its right parameter for ends.
                        this.InsertSpanIntoList(pSpan, false, this.m_pStartSpans);
                        this.InsertSpanIntoList(pSpan, true, this.m_pEndSpans);
                        this.m_pAllSpans.Add(pSpan);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts before the first span whose parameter is strictly greater, so spans with equal
        /// parameters keep the order in which they arrived.
        /// </summary>
        public void InsertSpanIntoList(IwDSSpan pSpan, bool bDoingRightEnd, IwTArray<IwDSSpan> rSortedSpans)
        {
            double lRParameter = pSpan.GetLRParameter(bDoingRightEnd);
            int lInsertIndex = rSortedSpans.Size;
            for (int i = 0; i < rSortedSpans.Size; i++)
            {
                double dOtherParameter = rSortedSpans[i].GetLRParameter(bDoingRightEnd);
                if (lRParameter < dOtherParameter)
                {
                    lInsertIndex = i;
                    break;
                }
            }
            rSortedSpans.InsertAt(lInsertIndex, pSpan, 1);
        }

        /// <summary>
        /// The tolerance must be set before CreateSpans reads it, and the spans must exist before
        /// the sweep. Because the sweep empties the start and end lists, another call adds fresh
        /// spans to them.
        /// </summary>
        public void FindVisibleSegments(IwTArray<IwBSplineCurve> crCurves, double d3DTolerance)
        {
            this.m_d3DTolerance = d3DTolerance;
            this.CreateSpans(crCurves);
            this.FindFrontmostSpans();
        }

        /// <summary>
        /// Appends to the caller's array without clearing it. Each front span's curve is copied and
        /// then trimmed to the span's interval.
        /// </summary>
        public void ExtractVisibleSegments(IwTArray<IwBSplineCurve> rVisibleSegments)
        {
            for (int i = 0; i < this.m_pFrontSpans.Size; i++)
            {
                IwDSSpan pSpan = this.m_pFrontSpans[i];
                IwAssert.NotNull(pSpan);
                IwBSplineCurve pSegment = new IwBSplineCurve(pSpan.m_pCurve);
                IwAssert.NotNull(pSegment);
                // The length threshold grows with the size of the parameters. For the interval [2,
                // 3] it is 1E-12 × 6 = 6E-12.
                double dMinLength = 1E-12 * (1.0 + Math.Abs(pSpan.m_sInterval.Min) + Math.Abs(pSpan.m_sInterval.Max));
                if (!(pSpan.m_sInterval.Length < dMinLength))
                {
                    pSegment.Trim(ref pSpan.m_sInterval);
                    rVisibleSegments.Add(pSegment);
                }
            }
        }

        /// <summary>
        /// Sweeps left to right over span ends. pActiveSpans holds the spans that cover the current
        /// position, pFrontSpan is the current frontmost span and dFrontStart is where it became frontmost.
        /// When a start and an end fall within tolerance of each other, the starts are added before
        /// the ends are removed. A span whose two ends coincide is then present when its end is
        /// removed, so the assert does not fire.
        /// </summary>
        public void FindFrontmostSpans()
        {
            IwTArray<IwDSSpan> pActiveSpans = new IwTArray<IwDSSpan>();
            IwDSSpan pFrontSpan = null;
            double dFrontStart = -1.7976931348623158E+307;
            double dEvent = -1.7976931348623158E+307;
            IwTArray<IwDSSpan> pStartingSpans = new IwTArray<IwDSSpan>();
            IwTArray<IwDSSpan> pEndingSpans = new IwTArray<IwDSSpan>();
            while (this.m_pStartSpans.Size != 0 || this.m_pEndSpans.Size != 0)
            {
                double dNextStart = 1.7976931348623158E+307;
                double dNextEnd = 1.7976931348623158E+307;
                // The value argument is passed by value, so the group's parameter is read from its
                // first span just below.
                this.GetNextStartSpans(pStartingSpans, dNextStart);
                this.GetNextEndSpans(pEndingSpans, dNextEnd);
                if (pStartingSpans.Size != 0)
                {
                    dNextStart = pStartingSpans[0].GetLRParameter(false);
                }
                if (pEndingSpans.Size != 0)
                {
                    dNextEnd = pEndingSpans[0].GetLRParameter(true);
                }
                // If the next start and the next end lie within tolerance, both branches run and
                // dEvent ends at the end value. With start 2.0 and end 2.0 + tol/2, both groups
                // are handled and dEvent = 2.0 + tol/2.
                if (Math.Abs(dNextStart - dNextEnd) < this.m_d3DTolerance || dNextStart < dNextEnd)
                {
                    dEvent = dNextStart;
                    this.m_pStartSpans.RemoveAt(0, pStartingSpans.Size);
                    pActiveSpans.Append(pStartingSpans);
                }
                if (Math.Abs(dNextStart - dNextEnd) < this.m_d3DTolerance || dNextEnd < dNextStart)
                {
                    dEvent = dNextEnd;
                    this.m_pEndSpans.RemoveAt(0, pEndingSpans.Size);
                    for (int i = 0; i < pEndingSpans.Size; i++)
                    {
                        int elementIndex;
                        if (pActiveSpans.FindElement(pEndingSpans[i], out elementIndex))
                        {
                            pActiveSpans.RemoveAt(elementIndex, 1);
                        }
                        else
                        {
                            // An ending span that is not active breaks the sweep's rule that a
                            // span's start is handled no later than its end.
                            IwAssert.Fails();
                        }
                    }
                }
                IwDSSpan pNewFrontSpan = null;
                double dMinDepth = 1.7976931348623158E+307;
                // Depth is sampled ten tolerances to the right of the event, so spans that start
                // at the event are measured inside their range rather than at a shared endpoint.
                double dSample = dEvent + this.m_d3DTolerance * 10.0;
                for (int i = 0; i < pActiveSpans.Size; i++)
                {
                    IwDSSpan pSpan = pActiveSpans[i];
                    double dCurveParam;
                    pSpan.LeftRightToCurveParameter(dSample, out dCurveParam);
                    IwVector2d vProjected = default(IwVector2d);
                    pSpan.EvaluateProjection(dCurveParam, vProjected);
                    // The active span with the smallest projected y at the sample is taken as
                    // frontmost. If no span is active, pNewFrontSpan stays null.
                    if (vProjected.y < dMinDepth)
                    {
                        dMinDepth = vProjected.y;
                        pNewFrontSpan = pSpan;
                    }
                }
                // When the frontmost span changes, the previous one is emitted over [dFrontStart, dEvent]
                // and the new one starts at dEvent.
                if (pFrontSpan == null || pNewFrontSpan != pFrontSpan)
                {
                    if (pFrontSpan != null)
                    {
                        this.FlushFrontSpan(pFrontSpan, dFrontStart, dEvent);
                        pFrontSpan = pNewFrontSpan;
                        dFrontStart = dEvent;
                    }
                    else
                    {
                        pFrontSpan = pNewFrontSpan;
                        dFrontStart = dEvent;
                    }
                }
            }
        }

        /// <summary>
        /// Collects the leading run of start spans whose left parameter is within tolerance of the
        /// first one. The list is sorted, so the scan stops at the first span outside that range.
        /// With tolerance 0.01 and starts 1.000, 1.008, 1.015, the run holds the first two.
        /// </summary>
        public void GetNextStartSpans(IwTArray<IwDSSpan> rNextStartSpans, double rdSpanStartValue)
        {
            rNextStartSpans.ReSet();
            if (this.m_pStartSpans.Size == 0)
            {
                return;
            }
            IwDSSpan pFirstSpan = this.m_pStartSpans[0];
            rNextStartSpans.Add(pFirstSpan);
            rdSpanStartValue = pFirstSpan.GetLRParameter(false);
            for (int i = 1; i < this.m_pStartSpans.Size; i++)
            {
                IwDSSpan pSpan = this.m_pStartSpans[i];
                if (Math.Abs(pSpan.GetLRParameter(false) - rdSpanStartValue) > this.m_d3DTolerance)
                {
                    return;
                }
                rNextStartSpans.Add(pSpan);
            }
        }

        /// <summary>
        /// Mirrors GetNextStartSpans, using the right-end parameters of the end list.
        /// </summary>
        public void GetNextEndSpans(IwTArray<IwDSSpan> rNextEndSpans, double rdSpanEndValue)
        {
            rNextEndSpans.ReSet();
            if (this.m_pEndSpans.Size == 0)
            {
                return;
            }
            IwDSSpan pFirstSpan = this.m_pEndSpans[0];
            rNextEndSpans.Add(pFirstSpan);
            rdSpanEndValue = pFirstSpan.GetLRParameter(true);
            for (int i = 1; i < this.m_pEndSpans.Size; i++)
            {
                IwDSSpan pSpan = this.m_pEndSpans[i];
                if (Math.Abs(pSpan.GetLRParameter(true) - rdSpanEndValue) > this.m_d3DTolerance)
                {
                    return;
                }
                rNextEndSpans.Add(pSpan);
            }
        }

        /// <summary>
        /// Maps both left-right parameters to curve parameters on the span. The interval is started
        /// from one value and extended by the other, so it covers both whichever order the curve
        /// runs in. A new span on the same curve is then added to the front list.
        /// </summary>
        public void FlushFrontSpan(IwDSSpan pSpanToFlush, double dStartLRParam, double dEndLRParam)
        {
            double dStartCurveParam;
            pSpanToFlush.LeftRightToCurveParameter(dStartLRParam, out dStartCurveParam);
            double dEndCurveParam;
            pSpanToFlush.LeftRightToCurveParameter(dEndLRParam, out dEndCurveParam);
            IwExtent1d sInterval = new IwExtent1d(dStartCurveParam);
            sInterval.AddValue(dEndCurveParam);
            IwDSSpan pFrontSpan = new IwDSSpan();
            pFrontSpan.Init(this, pSpanToFlush.m_pCurve, sInterval);
            this.m_pFrontSpans.Add(pFrontSpan);
        }
    }
}
