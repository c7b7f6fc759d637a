using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// Drops a 3D curve over an interval onto a surface within a UV domain: DoTrace gives the UV
    /// curves of the pieces found by IwSurface.DropCurve, each with the theoretical deviation of
    /// the drop. Whether the curve lies on the surface (SetCurveIsOnSurface) is recorded for the
    /// caller; the drop itself does not depend on it.
    /// </summary>
    public class IwSurfaceDropCurve
    {
        private IwSurface m_pSurface;
        private IwExtent2d m_vUVDomain;
        private IwCurve m_pCurve;
        private IwExtent1d m_vInterval;
        private bool m_bCurveIsOnSurface;

        public IwSurfaceDropCurve(IwSurface pSurface, IwExtent2d crUVDomain, IwCurve pCurve, IwExtent1d crInterval)
        {
            m_pSurface = pSurface;
            m_vUVDomain = crUVDomain;
            m_pCurve = pCurve;
            m_vInterval = crInterval;
        }

        public bool CurveIsOnSurface => m_bCurveIsOnSurface;

        public void SetCurveIsOnSurface(bool bCurveIsOnSurface)
        {
            m_bCurveIsOnSurface = bCurveIsOnSurface;
        }

        /// <summary>
        /// Appends the UV curves to pSurfaceUVCurves and their deviations to pDeviations (either
        /// may be null); returns the status of IwSurface.DropCurve (0 when curves were made). The
        /// angle tolerance is not used by the drop, and no 3D curves are made (p3DCurves is left
        /// as it is).
        /// </summary>
        public int DoTrace(double d3DApproximationTol, double dAngleTolRadians, IwTArray<IwCurve> p3DCurves, IwTArray<IwCurve> pSurfaceUVCurves, IwTArray<double> pDeviations)
        {
            IwTArray<IwCurve> aUVCurves = new IwTArray<IwCurve>();
            int iStatus = m_pSurface.DropCurve(m_vUVDomain, m_pCurve, m_vInterval, d3DApproximationTol, out double dMaxDistToSurf, out double dDeviation, aUVCurves);
            for (int i = 0; i < aUVCurves.Size; i++)
            {
                pSurfaceUVCurves?.Add(aUVCurves[i]);
                pDeviations?.Add(dDeviation);
            }
            return iStatus;
        }
    }
}
