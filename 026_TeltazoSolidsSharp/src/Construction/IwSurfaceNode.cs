/*
 * Holds, as one list node, a B-spline base curve, a B-spline surface, a second B-spline curve and
 * two integers for the links to the previous and next nodes, all set by the constructor.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public class IwSurfaceNode : IwTListNode
    {
        public int m_lConnectionToPrev;
        public int m_lConnectionToNext;
        public IwBSplineSurface m_pTangentSurface;
        public IwBSplineCurve m_pIsoVMaxCurve;
        public IwBSplineCurve m_pBaseCurve;



        /// <summary>
        /// Each argument is stored as given, with no null or range checks.
        /// </summary>
        public IwSurfaceNode(IwBSplineCurve pBaseCurve, IwBSplineSurface pTangentSurface, IwBSplineCurve pIsoVMaxCurve,
            int lConnectionToPrev, int lConnectionToNext)
        {
            m_pBaseCurve = pBaseCurve;
            m_pTangentSurface = pTangentSurface;
            m_pIsoVMaxCurve = pIsoVMaxCurve;
            m_lConnectionToPrev = lConnectionToPrev;
            m_lConnectionToNext = lConnectionToNext;
        }
    }
}
