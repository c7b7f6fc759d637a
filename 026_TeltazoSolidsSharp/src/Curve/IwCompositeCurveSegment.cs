using System;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// One segment of an IwCompositeCurve: the curve it runs along, whether it is traversed in
    /// the curve's own direction, and the gaps left to the previous and next segments.
    /// </summary>
    [Serializable]
    public class IwCompositeCurveSegment
    {
        public IwCurve m_pParentCurve;
        public bool m_bSameSense;
        public double m_dGapStart;
        public double m_dGapEnd;

        public IwCompositeCurveSegment(IwCurve pParentCurve, bool bSameSense, double dGapStart, double dGapEnd)
        {
            m_pParentCurve = pParentCurve;
            m_bSameSense = bSameSense;
            m_dGapStart = dGapStart;
            m_dGapEnd = dGapEnd;
        }
    }
}
