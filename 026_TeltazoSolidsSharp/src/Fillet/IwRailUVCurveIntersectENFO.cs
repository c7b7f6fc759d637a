using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// The point where a fillet rail crosses a UV curve on the rail surface: the unknowns are the
    /// curve parameter t, the rail surface UV (u, v) and then the solver's other unknowns; the
    /// equations are C(t) - (u, v) = 0 followed by the solver's fillet equations
    /// (IwFilletSolver.LoadJacobian), with the rail surface UV shared.
    /// </summary>
    public class IwRailUVCurveIntersectENFO : IwEvalNFunctionsObject
    {
        private IwCurve m_pUVCurve;
        private IwExtent1d m_vInterval;
        private IwSurface m_pRailSurface;
        private int m_lRailIndex;
        private IwFilletSolver m_pSolver;
        private IwVector3d[] m_aCurveDerivs = new IwVector3d[2];

        public IwRailUVCurveIntersectENFO(IwCurve pUVCurve, IwExtent1d crInterval, IwSurface pRailSurface, int lRailIndex, IwFilletSolver pSolver)
        {
            m_pUVCurve = pUVCurve;
            m_vInterval = crInterval;
            m_pRailSurface = pRailSurface;
            m_lRailIndex = lRailIndex;
            m_pSolver = pSolver;
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            if (pOptJacobian != null)
            {
                for (int i = 0; i < pOptJacobian.NumberRows; i++)
                    for (int j = 0; j < pOptJacobian.NumberColumns; j++)
                        pOptJacobian[i, j] = 0.0;
            }
            m_pUVCurve.Evaluate(m_vInterval.ClampValue(crX[0]), 1, true, m_aCurveDerivs);
            rF[0] = m_aCurveDerivs[0].x - crX[1];
            rF[1] = m_aCurveDerivs[0].y - crX[2];
            if (pOptJacobian != null)
            {
                pOptJacobian[0, 0] = m_aCurveDerivs[1].x;
                pOptJacobian[0, 1] = -1.0;
                pOptJacobian[1, 0] = m_aCurveDerivs[1].y;
                pOptJacobian[1, 2] = -1.0;
            }
            int lNumEquations = 2;
            int lNumParameters = 3;
            int lRailOffset = 1;
            int lOtherOffset = 0;
            m_pSolver.LoadJacobian(ref lNumEquations, ref lNumParameters, m_lRailIndex, m_pRailSurface, ref lRailOffset,
                null, ref lOtherOffset, crX, rF, pOptJacobian, out rbFoundAnswer);
            return false;
        }
    }
}
