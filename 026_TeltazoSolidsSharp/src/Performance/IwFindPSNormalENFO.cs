using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Equations for the foot of a point on a surface (Minimize, Maximize, Normalize): in the
    /// unknowns (u, v), F0 = (S - P).Su and F1 = (S - P).Sv, with their Jacobian from the second
    /// derivatives. A point lying on the surface (squared distance below the tolerance) is an
    /// answer at once, except when maximizing.
    /// </summary>
    public class IwFindPSNormalENFO : IwEvalNFunctionsObject
    {
        private IwVector3d m_vPoint;
        private IwSurface m_pSurface;
        private double m_dSquaredTolerance;
        private IwSolverOperationType m_eSolverOperation;
        private IwVector3d[,] m_aDerivs = new IwVector3d[3, 3];

        public void Init(IwVector3d crPoint, IwSurface pSurface, double dSquaredTolerance, IwSolverOperationType eSolverOperation)
        {
            m_vPoint = crPoint;
            m_pSurface = pSurface;
            m_dSquaredTolerance = dSquaredTolerance;
            m_eSolverOperation = eSolverOperation;
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            rbFoundAnswer = false;
            m_pSurface.Evaluate(new IwVector2d(crX[0], crX[1]), 2, 2, true, true, true, m_aDerivs);
            IwVector3d vSu = m_aDerivs[1, 0];
            IwVector3d vSv = m_aDerivs[0, 1];
            IwVector3d vD = m_aDerivs[0, 0] - m_vPoint;
            rF[0] = vD.Dot(vSu);
            rF[1] = vD.Dot(vSv);
            if (m_eSolverOperation != IwSolverOperationType.Maximize && vD.LengthSquared() < m_dSquaredTolerance)
                rbFoundAnswer = true;
            if (pOptJacobian != null)
            {
                double dSuv = vD.Dot(m_aDerivs[1, 1]);
                pOptJacobian[0, 0] = vSu.Dot(vSu) + vD.Dot(m_aDerivs[2, 0]);
                pOptJacobian[0, 1] = vSu.Dot(vSv) + dSuv;
                pOptJacobian[1, 0] = vSu.Dot(vSv) + dSuv;
                pOptJacobian[1, 1] = vSv.Dot(vSv) + vD.Dot(m_aDerivs[0, 2]);
            }
            return false;
        }
    }
}
