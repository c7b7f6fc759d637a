using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// One profile of a surface sweep. It sits on the rails at m_dParameter; it is swept backward
    /// over m_vMinIvl (from the previous profile up to it) and forward over m_vMaxIvl (from it to
    /// the next profile). The biases shape its blend with the neighbouring profiles.
    /// </summary>
    public class IwSweepProfile
    {
        public IwBSplineCurve m_p3DCurve;
        public double m_dParameter;
        public IwExtent1d m_vMinIvl;
        public IwExtent1d m_vMaxIvl;
        public double m_dBackwardBias;
        public double m_dForwardBias;

        public IwSweepProfile(IwBSplineCurve p3DCurve, double dParameter, IwExtent1d crMinIvl, IwExtent1d crMaxIvl,
            double dBackwardBias, double dForwardBias)
        {
            m_p3DCurve = p3DCurve;
            m_dParameter = dParameter;
            m_vMinIvl = crMinIvl;
            m_vMaxIvl = crMaxIvl;
            m_dBackwardBias = dBackwardBias;
            m_dForwardBias = dForwardBias;
        }
    }
}
