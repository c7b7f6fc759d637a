using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Equations for the surface point at a given distance from a point in a given direction
    /// (DirectedAtGivenDistance): in the unknowns (u, v) with D = S - P, F0 = D.D - d^2 and
    /// F1 = D.M, where M = V x N is the normal of the plane through P spanned by the direction V
    /// and the surface normal N at the guess.
    /// </summary>
    public class IwFindPSDirectedDistanceENFO : IwEvalNFunctionsObject
    {
        private IwVector3d m_vPoint;
        private IwSurface m_pSurface;
        private double m_dSquaredTolerance;
        private double m_dTargetDistance;
        private IwVector3d m_vPlaneNormal;
        private IwVector3d[,] m_aDerivs = new IwVector3d[2, 2];

        public void Init(IwVector3d crPoint, IwVector2d crUVGuess, IwSurface pSurface, double dSquaredTolerance, double dTargetDistance, IwVector3d crVector)
        {
            m_vPoint = crPoint;
            m_pSurface = pSurface;
            m_dSquaredTolerance = dSquaredTolerance;
            m_dTargetDistance = dTargetDistance;
            IwVector3d vNormal;
            pSurface.EvaluateNormal(crUVGuess, false, false, out vNormal);
            m_vPlaneNormal = crVector * vNormal;
            m_vPlaneNormal.Unitize();
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            m_pSurface.Evaluate(new IwVector2d(crX[0], crX[1]), 1, 1, true, true, true, m_aDerivs);
            IwVector3d vSu = m_aDerivs[1, 0];
            IwVector3d vSv = m_aDerivs[0, 1];
            IwVector3d vD = m_aDerivs[0, 0] - m_vPoint;
            rF[0] = vD.Dot(vD) - m_dTargetDistance * m_dTargetDistance;
            rF[1] = vD.Dot(m_vPlaneNormal);
            double dDistanceError = vD.Length() - m_dTargetDistance;
            rbFoundAnswer = dDistanceError * dDistanceError < m_dSquaredTolerance && rF[1] * rF[1] < m_dSquaredTolerance;
            if (pOptJacobian != null)
            {
                pOptJacobian[0, 0] = 2.0 * vD.Dot(vSu);
                pOptJacobian[0, 1] = 2.0 * vD.Dot(vSv);
                pOptJacobian[1, 0] = vSu.Dot(m_vPlaneNormal);
                pOptJacobian[1, 1] = vSv.Dot(m_vPlaneNormal);
            }
            return false;
        }
    }
}
