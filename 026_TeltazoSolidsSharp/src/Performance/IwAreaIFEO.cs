using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Outer integrand of a surface's area over a uv domain, as a function of u: the area
    /// element |Su x Sv| integrated over v along the u-isocurve (Romberg, at the given accuracy).
    /// </summary>
    public class IwAreaIFEO : IwIntegFuncEvalObj
    {
        private IwSurface m_pSurface;
        private IwExtent2d m_sUVDomain;
        private double m_dAccuracy;

        public IwAreaIFEO(IwSurface pSurface, IwExtent2d crUVDomain, double dAccuracy)
        {
            m_pSurface = pSurface;
            m_sUVDomain = crUVDomain;
            m_dAccuracy = dAccuracy;
        }

        public override void Evaluate(double dT, out double rdResult)
        {
            IwIntegrator integrator = new IwIntegrator(new IwIsoCurveLengthIFEO(m_pSurface, dT));
            integrator.IntegrateIt(m_sUVDomain.Min.y, m_sUVDomain.Max.y, IwIntegratorAlgorithmType.RombergIntegration, m_dAccuracy, out rdResult);
        }
    }
}
