using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// One curve of the singly linked chain that IwCompositeCurve builds before cutting it into composites.
    /// m_Start/m_End cache the ends in chain direction (swapped when m_bSense is false).
    /// </summary>
    public class IwCurveItem
    {
        public IwCurve m_pCurve;
        public IwVector3d m_Start;
        public IwVector3d m_End;
        public bool m_bSense = true;
        public bool m_bUsed;
        /// <summary>
        /// The gap to the next curve of the chain. The last curve has none, and this large value
        /// is what ends its chain in IwCompositeCurve.my_flush_curve.
        /// </summary>
        public double m_DistToNext = 1.7976931348623158E+307;
        public IwCurveItem m_pNext;

        /// <summary>Links pNew into the chain right after pAfter.</summary>
        public static void AppendSeg(IwCurveItem pAfter, IwCurveItem pNew)
        {
            pNew.m_pNext = pAfter.m_pNext;
            pAfter.m_pNext = pNew;
        }
    }
}
