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
        public double m_DistToNext;
        public IwCurveItem m_pNext;

        /// <summary>Links pNew into the chain right after pAfter.</summary>
        public static void AppendSeg(IwCurveItem pAfter, IwCurveItem pNew)
        {
            pNew.m_pNext = pAfter.m_pNext;
            pAfter.m_pNext = pNew;
        }
    }
}
