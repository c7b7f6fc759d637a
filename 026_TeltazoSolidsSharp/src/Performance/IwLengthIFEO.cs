/*
 * Supplies the arc-length integrand: the speed |C'(t)| of one curve, which an integrator sums over
 * t.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwLengthIFEO : IwIntegFuncEvalObj
    {
        public IwLengthIFEO(IwCurve crCurve)
        {
            m_pCurve = crCurve;
        }

        public override void Evaluate(double dT, out double rdResult)
        {
            // The array is borrowed and then returned in finally, even if evaluation throws.
            IwVector3d[] ncv = IwVector3d.GetLittleVector3dArray();
            try
            {
                m_pCurve.Evaluate(dT, 1, true, ncv);
                rdResult = ncv[1].Length();
            }
            finally
            {
                IwVector3d.RecycleLittleVector3dArray(ncv);
            }
        }

        private IwCurve m_pCurve;
    }
}
