using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// Cache of one curve over an interval: the interval cut into spans that meet the chord
    /// height, angle, length and off-axis tolerances (SubdivideToTolerances), the points at the
    /// span ends (the tessellation), the continuity at each knot and, when asked for, a binary
    /// box tree over the spans for the global solvers. Leaf k of the tree is node k and holds
    /// span k; the inner nodes follow the leaves, and the top node is the last one.
    /// </summary>
    public class IwCurveCacheRef : IwCacheObj
    {
        private IwCurve m_pCurve;
        private IwExtent1d m_sInterval;
        private bool m_bBuildTree;
        private double m_dChordHeightTolerance;
        private double m_dAngleToleranceDeg;
        private double m_dOffAxisTolerance;
        private int m_lMinimumNumberOfSegments;
        private bool m_bForceSectoring;
        private double m_dMax3DDistance;
        private double m_dMinimumParametricRatio;

        private IwTArray<IwSpanRef> m_aSpans;
        private IwTArray<double> m_aParameters;
        private IwTArray<IwVector3d> m_aPoints;
        private IwTArray<double> m_aKnots;
        private IwTArray<IwContinuityType> m_aContinuities;
        private IwTreeRef<int> m_pTree;
        private IwNurbsCurve m_pBezierNurbs;

        /// <param name="bBuildTree">Build the span tree when tessellating (needed by the solvers).</param>
        /// <param name="bForceSectoring">Cut the interval at every knot before subdividing.</param>
        public IwCurveCacheRef(IwCurve pCurve, IwExtent1d crInterval, bool bBuildTree, double dChordHeightTolerance,
            double dAngleToleranceDeg, double dOffAxisTolerance, int lMinimumNumberOfSegments, bool bForceSectoring,
            double dMax3DDistance, double dMinimumParametricRatio)
        {
            m_pCurve = pCurve;
            m_sInterval = crInterval;
            m_bBuildTree = bBuildTree;
            m_dChordHeightTolerance = dChordHeightTolerance;
            m_dAngleToleranceDeg = dAngleToleranceDeg;
            m_dOffAxisTolerance = dOffAxisTolerance;
            m_lMinimumNumberOfSegments = lMinimumNumberOfSegments;
            m_bForceSectoring = bForceSectoring;
            m_dMax3DDistance = dMax3DDistance;
            m_dMinimumParametricRatio = dMinimumParametricRatio;
        }

        public IwCurve Curve => m_pCurve;
        public IwExtent1d Interval => m_sInterval;
        public double ChordHeightTolerance => m_dChordHeightTolerance;
        public double AngleToleranceDeg => m_dAngleToleranceDeg;
        public double OffAxisTolerance => m_dOffAxisTolerance;
        public int MinimumNumberOfSegments => m_lMinimumNumberOfSegments;
        public double Max3DDistance => m_dMax3DDistance;
        public double MinimumParametricRatio => m_dMinimumParametricRatio;

        /// <summary>
        /// The curve itself when it is a line, circle or other analytic curve (solved in closed
        /// form), else null.
        /// </summary>
        public IwCurve AnalyticCurve => m_pCurve as IwAnalyticCurve;

        /// <summary>
        /// The span tree; tessellates first if needed. Null when the cache was made without one.
        /// </summary>
        public IwTreeRef<int> Tree
        {
            get
            {
                if (m_aSpans == null)
                {
                    Tessellate();
                }
                return m_pTree;
            }
        }

        /// <summary>
        /// Cuts the interval into spans, evaluates their ends and builds the tree. Any earlier
        /// result is replaced.
        /// </summary>
        public void Tessellate()
        {
            ComputeContinuities();
            m_aSpans = new IwTArray<IwSpanRef>();
            m_aParameters = new IwTArray<double>();
            m_aPoints = new IwTArray<IwVector3d>();

            IwTArray<double> aBreaks = new IwTArray<double>();
            aBreaks.Add(m_sInterval.Min);
            if (m_bForceSectoring)
            {
                for (int i = 0; i < m_aKnots.Size; i++)
                {
                    if (m_aKnots[i] > m_sInterval.Min && m_aKnots[i] < m_sInterval.Max && !IwMath.AreSame(m_aKnots[i], aBreaks.LastElement))
                    {
                        aBreaks.Add(m_aKnots[i]);
                    }
                }
            }
            aBreaks.Add(m_sInterval.Max);

            double dLength = m_sInterval.Length;
            bool bBezier = m_pCurve is IwBSplineCurve;
            for (int s = 0; s + 1 < aBreaks.Size; s++)
            {
                IwExtent1d sSector = new IwExtent1d(aBreaks[s], aBreaks[s + 1]);
                IwExtent1d[] asIntervals;
                IwTArray<double> aAngles = new IwTArray<double>();
                IwTArray<double> aChordHeights = new IwTArray<double>();
                if (sSector.Length <= 0.0)
                {
                    asIntervals = new IwExtent1d[] { sSector };
                    aAngles.Add(0.0);
                    aChordHeights.Add(0.0);
                }
                else
                {
                    // The segment count and the parametric ratio are given for the whole interval;
                    // each sector gets its share of them.
                    double dShare = sSector.Length / dLength;
                    asIntervals = m_pCurve.SubdivideToTolerances(sSector, m_dAngleToleranceDeg, m_dChordHeightTolerance,
                        m_dMax3DDistance, m_lMinimumNumberOfSegments * dShare, m_dOffAxisTolerance,
                        m_dMinimumParametricRatio / dShare, aAngles, aChordHeights, null);
                }
                for (int i = 0; i < asIntervals.Length; i++)
                {
                    AddSpan(asIntervals[i], aAngles[i], aChordHeights[i], bBezier);
                }
            }
            IwVector3d sEnd;
            m_pCurve.EvaluatePoint(m_sInterval.Max, out sEnd);
            m_aParameters.Add(m_sInterval.Max);
            m_aPoints.Add(sEnd);

            if (m_bBuildTree)
            {
                BuildTree(bBezier);
            }
        }

        private void AddSpan(IwExtent1d crSpan, double dAngleDeg, double dChordHeightSq, bool bBezier)
        {
            IwVector3d[] aStart = new IwVector3d[2];
            IwVector3d[] aEnd = new IwVector3d[2];
            m_pCurve.Evaluate(crSpan.Min, 1, false, aStart);
            m_pCurve.Evaluate(crSpan.Max, 1, true, aEnd);
            IwExtent3d sBox = new IwExtent3d();
            IwPseudoBox sPseudoBox = new IwPseudoBox();
            m_pCurve.CalculateBoundingBox(crSpan, ref sBox, ref sPseudoBox);

            int lIndex = m_aSpans.Size;
            IwSpanRef pSpan = bBezier ? new IwBezierSpanRef(m_pCurve, crSpan, lIndex, sPseudoBox) : new IwSpanRef(m_pCurve, crSpan, lIndex, sPseudoBox);
            pSpan.m_dTurningAngleDeg = dAngleDeg != 0.0 ? dAngleDeg : aStart[1].AngleBetweenInDegrees(aEnd[1]);
            // The span lies in the triangle of its chord and its end tangents, so the tangent
            // meeting point bounds its distance from the chord.
            pSpan.m_dChordHeightSq = dChordHeightSq;
            double dT1, dT2;
            if (IwGeometryUtilities.LineLineClosestPoint(aStart[0], aStart[1], aEnd[0], aEnd[1], out dT1, out dT2))
            {
                IwVector3d sApex = aStart[0] + aStart[1] * dT1;
                IwVector3d sChord = aEnd[0] - aStart[0];
                double dChordSq = sChord.LengthSquared();
                IwVector3d sToApex = sApex - aStart[0];
                double dApexSq = sToApex.LengthSquared();
                if (dChordSq > 0.0)
                {
                    double dDot = sToApex.Dot(sChord);
                    dApexSq -= dDot * dDot / dChordSq;
                }
                pSpan.m_dChordHeightSq = Math.Max(pSpan.m_dChordHeightSq, Math.Max(dApexSq, 0.0));
            }
            pSpan.m_eStartContinuity = ContinuityAt(crSpan.Min);
            pSpan.m_eEndContinuity = ContinuityAt(crSpan.Max);
            m_aSpans.Add(pSpan);
            m_aParameters.Add(crSpan.Min);
            m_aPoints.Add(aStart[0]);
        }

        /// <summary>
        /// Continuity of the curve at a parameter: that of the knot there, Discontinuous at the
        /// ends of the cached interval, else MathContinuityInfinity.
        /// </summary>
        private IwContinuityType ContinuityAt(double dParameter)
        {
            if (IwMath.AreSame(dParameter, m_sInterval.Min) || IwMath.AreSame(dParameter, m_sInterval.Max))
            {
                return IwContinuityType.Discontinuous;
            }
            for (int i = 0; i < m_aKnots.Size; i++)
            {
                if (IwMath.AreSame(dParameter, m_aKnots[i]))
                {
                    return m_aContinuities[i];
                }
            }
            return IwContinuityType.MathContinuityInfinity;
        }

        /// <summary>
        /// Compares the curve from the left and from the right at each interior knot: equal
        /// points, first and second derivatives give C2; equal first derivatives C1; parallel
        /// tangents G1; equal points C0. The end knots are Discontinuous.
        /// </summary>
        private void ComputeContinuities()
        {
            m_aKnots = new IwTArray<double>();
            m_aContinuities = new IwTArray<IwContinuityType>();
            m_pCurve.GetKnots(m_aKnots);
            IwExtent1d sNatural = m_pCurve.NaturalInterval;
            IwVector3d[] aLeft = new IwVector3d[3];
            IwVector3d[] aRight = new IwVector3d[3];
            for (int i = 0; i < m_aKnots.Size; i++)
            {
                double dKnot = m_aKnots[i];
                if (dKnot <= sNatural.Min || dKnot >= sNatural.Max)
                {
                    m_aContinuities.Add(IwContinuityType.Discontinuous);
                    continue;
                }
                m_pCurve.Evaluate(dKnot, 2, true, aLeft);
                m_pCurve.Evaluate(dKnot, 2, false, aRight);
                double dScale = Math.Max(1.0, aLeft[0].Length());
                IwContinuityType eCont = IwContinuityType.Discontinuous;
                if (aLeft[0].DistanceBetween(aRight[0]) <= 1.0e-10 * dScale)
                {
                    eCont = IwContinuityType.MathContinuity0;
                    double dDerivScale = Math.Max(1.0e-12, Math.Max(aLeft[1].Length(), aRight[1].Length()));
                    if (aLeft[1].DistanceBetween(aRight[1]) <= 1.0e-8 * dDerivScale)
                    {
                        eCont = IwContinuityType.MathContinuity1;
                        double dSecondScale = Math.Max(dDerivScale, Math.Max(aLeft[2].Length(), aRight[2].Length()));
                        if (aLeft[2].DistanceBetween(aRight[2]) <= 1.0e-8 * dSecondScale)
                        {
                            eCont = IwContinuityType.MathContinuity1And2;
                        }
                    }
                    else if (aLeft[1].AngleBetweenInDegrees(aRight[1]) <= 1.0e-6)
                    {
                        eCont = IwContinuityType.GeometricContinuity1;
                    }
                }
                m_aContinuities.Add(eCont);
            }
        }

        private void BuildTree(bool bBezier)
        {
            m_pTree = new IwTreeRef<int>(this);
            IwAuxDataType eLeafType = bBezier ? IwAuxDataType.BezierCurve : IwAuxDataType.AnalyticCurve;
            IwTArray<int> aLevel = new IwTArray<int>();
            for (int i = 0; i < m_aSpans.Size; i++)
            {
                IwTreeNodeRef<int> sNode = new IwTreeNodeRef<int>(m_pTree, i);
                sNode.m_eAuxDataType = eLeafType;
                IwExtent3d sBox = new IwExtent3d();
                m_pCurve.CalculateBoundingBox(m_aSpans[i].Interval, ref sBox);
                sNode.m_sBBox = sBox;
                m_pTree.m_pNodes.Add(sNode);
                aLevel.Add(i);
            }
            if (m_pCurve is IwAnalyticCurve)
            {
                // Arcs and lines are bounded tighter by the triangles of their end tangents.
                m_pCurve.CalculateCacheLeavesBoundingBoxes(this);
            }
            // Pairs of neighbours get a parent until one node is left.
            while (aLevel.Size > 1)
            {
                IwTArray<int> aNext = new IwTArray<int>();
                for (int i = 0; i < aLevel.Size; i += 2)
                {
                    if (i + 1 == aLevel.Size)
                    {
                        aNext.Add(aLevel[i]);
                        continue;
                    }
                    int lParent = m_pTree.m_pNodes.Size;
                    IwTreeNodeRef<int> sParent = new IwTreeNodeRef<int>(m_pTree, -1);
                    sParent.m_lChild1 = aLevel[i];
                    sParent.m_lChild2 = aLevel[i + 1];
                    IwExtent3d sBox = new IwExtent3d();
                    m_pTree.m_pNodes[aLevel[i]].m_sBBox.Union(m_pTree.m_pNodes[aLevel[i + 1]].m_sBBox, ref sBox);
                    sParent.m_sBBox = sBox;
                    m_pTree.m_pNodes.Add(sParent);
                    m_pTree.m_pNodes[aLevel[i]].m_lParent = lParent;
                    m_pTree.m_pNodes[aLevel[i + 1]].m_lParent = lParent;
                    aNext.Add(lParent);
                }
                aLevel = aNext;
            }
            m_pTree.TopNode = aLevel.Size > 0 ? aLevel[0] : -1;
        }

        public int GetSpanCount()
        {
            if (m_aSpans == null)
            {
                Tessellate();
            }
            return m_aSpans.Size;
        }

        public IwSpanRef GetSpanRef(int lSpan)
        {
            return m_aSpans[lSpan];
        }

        public IwBezierSpanRef GetBezierStruct(int lSpan)
        {
            return m_aSpans[lSpan] as IwBezierSpanRef;
        }

        /// <summary>
        /// The Bezier piece of a B-spline curve over span lSpan: a copy of the curve's NURBS with every
        /// span end raised to full multiplicity (made once), viewed over the degree + 1 control points
        /// of that span.
        /// </summary>
        public IwNurbsCurve_ref GetBezierCurveStruct(int lSpan)
        {
            IwExtent1d sSpan = m_aSpans[lSpan].Interval;
            if (m_pBezierNurbs == null)
            {
                IwNurbsCurve pNurbs = new IwNurbsCurve(((IwBSplineCurve)m_pCurve).NurbsCurve);
                for (int i = 0; i <= m_aSpans.Size; i++)
                {
                    double dBreak = i < m_aSpans.Size ? m_aSpans[i].Interval.Min : m_aSpans[i - 1].Interval.Max;
                    pNurbs.InsertKnot(dBreak, pNurbs.Degree - pNurbs.FindKnotMultiplicity(dBreak));
                }
                m_pBezierNurbs = pNurbs;
            }
            int lDegree = m_pBezierNurbs.Degree;
            // With full multiplicity at both ends, the knot span holding the middle of the span is
            // exactly the span, and its control points are lDegree before it up to it.
            int lKnotSpan = m_pBezierNurbs.FindSpan(sSpan.Evaluate(0.5));
            return new IwNurbsCurve_ref(lDegree, lKnotSpan - lDegree, lDegree + 1, m_pBezierNurbs, sSpan, lSpan);
        }

        public IwSpanRef GetAnalyticSpan(int lSpan)
        {
            return m_aSpans[lSpan];
        }

        public IwPseudoBox GetSpanPseudoBox(int lSpan)
        {
            return m_aSpans[lSpan].PseudoBox;
        }

        /// <summary>
        /// Continuity at each knot that GetKnots gives for the curve, index for index.
        /// </summary>
        public IwTArray<IwContinuityType> GetContinuitiesArray()
        {
            if (m_aContinuities == null)
            {
                ComputeContinuities();
            }
            return m_aContinuities;
        }

        internal void GetSpanEndPoints(int lSpan, out IwVector3d rStart, out IwVector3d rEnd)
        {
            rStart = m_aPoints[lSpan];
            rEnd = m_aPoints[lSpan + 1];
        }

        /// <summary>
        /// Adds the parameters and points of the tessellation (the span ends, in order) to
        /// the arrays given; either may be null.
        /// </summary>
        public void GetTessellation(IwTArray<double> pParameters, IwTArray<IwVector3d> pPoints)
        {
            if (m_aSpans == null)
            {
                Tessellate();
            }
            if (pParameters != null)
            {
                pParameters.Append(m_aParameters);
            }
            if (pPoints != null)
            {
                pPoints.Append(m_aPoints);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }
            if (disposing && m_pTree != null)
            {
                m_pTree.Dispose();
                m_pTree = null;
            }
            m_aSpans = null;
            base.Dispose(disposing);
        }
    }
}
