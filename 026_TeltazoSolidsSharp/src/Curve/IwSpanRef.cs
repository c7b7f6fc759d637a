using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// One span of a curve cache: a piece of the curve whose turning angle and chord deviation
    /// are within the cache tolerances. It is the data of one leaf of the cache tree.
    /// </summary>
    public class IwSpanRef
    {
        /// <summary>
        /// Continuity of the curve at the start of the span (Discontinuous at the ends of the
        /// cached interval, MathContinuityInfinity inside a knot span).
        /// </summary>
        public IwContinuityType m_eStartContinuity;

        /// <summary>
        /// Continuity of the curve at the end of the span.
        /// </summary>
        public IwContinuityType m_eEndContinuity;

        /// <summary>
        /// Index of the span in its cache; neighbouring spans differ by one.
        /// </summary>
        public int m_lIndex;

        /// <summary>
        /// Squared bound of the distance between the span and its chord.
        /// </summary>
        public double m_dChordHeightSq;

        /// <summary>
        /// Angle, in degrees, between the tangents at the two ends of the span.
        /// </summary>
        public double m_dTurningAngleDeg;

        private IwCurve m_pCurve;
        private IwExtent1d m_sInterval;
        private IwPseudoBox m_sPseudoBox;

        public IwSpanRef(IwCurve pCurve, IwExtent1d crInterval, int lIndex, IwPseudoBox crPseudoBox)
        {
            m_pCurve = pCurve;
            m_sInterval = crInterval;
            m_sPseudoBox = crPseudoBox;
            m_lIndex = lIndex;
            m_eStartContinuity = IwContinuityType.MathContinuityInfinity;
            m_eEndContinuity = IwContinuityType.MathContinuityInfinity;
        }

        public virtual IwCurve Curve
        {
            get { return m_pCurve; }
        }

        public IwExtent1d Interval
        {
            get { return m_sInterval; }
        }

        public IwPseudoBox PseudoBox
        {
            get { return m_sPseudoBox; }
        }

        /// <summary>
        /// The end points of the span, as the cache evaluated them, and its parameter range.
        /// </summary>
        public void GetEnds(IwCurveCacheRef pCache, ref IwVector3d rStart, ref IwVector3d rEnd, ref IwExtent1d rRange)
        {
            pCache.GetSpanEndPoints(m_lIndex, out rStart, out rEnd);
            rRange = m_sInterval;
        }
    }

    /// <summary>
    /// A span of a B-spline curve; the cache splits B-splines at their knots, so such a span
    /// lies in a single Bezier segment of the curve.
    /// </summary>
    public class IwBezierSpanRef : IwSpanRef
    {
        private IwCurve m_pPiece;

        public IwBezierSpanRef(IwCurve pCurve, IwExtent1d crInterval, int lIndex, IwPseudoBox crPseudoBox)
            : base(pCurve, crInterval, lIndex, crPseudoBox)
        {
        }

        /// <summary>
        /// At a knot where the curve keeps its direction but changes its speed (G1, as where a
        /// sketch's line meets its fillet arc), the span's own piece of the curve, with the
        /// curve's parameters (made when first asked for), so that its ends give the span's own
        /// derivatives, not those of the span beside it. Other spans keep the whole curve.
        /// </summary>
        public override IwCurve Curve
        {
            get
            {
                if (m_eStartContinuity != IwContinuityType.GeometricContinuity1 && m_eEndContinuity != IwContinuityType.GeometricContinuity1)
                {
                    return base.Curve;
                }
                if (m_pPiece == null)
                {
                    base.Curve.Copy(out m_pPiece);
                    IwExtent1d sInterval = Interval;
                    m_pPiece.Trim(ref sInterval);
                }
                return m_pPiece;
            }
        }
    }
}
