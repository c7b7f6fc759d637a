using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Equations for a point where two surfaces and a plane meet, in the unknowns (u1, v1, u2, v2):
    /// F = (S1 - S2, (S1 - O).N) with O and N the origin and normal of the plane. A squared
    /// residual below the tolerance is an answer at once. bOtherSurfacePeriodic is kept for the
    /// callers; the equations do not depend on it.
    /// </summary>
    public class IwSSPIntersectENFO : IwEvalNFunctionsObject
    {
        private IwSurface m_pSurface1;
        private IwSurface m_pSurface2;
        private IwVector3d m_vPlaneOrigin;
        private IwVector3d m_vPlaneNormal;
        private double m_dSquaredTolerance;
        private IwVector3d[,] m_aDerivs1 = new IwVector3d[2, 2];
        private IwVector3d[,] m_aDerivs2 = new IwVector3d[2, 2];

        public IwSSPIntersectENFO(IwSurface pSurface1, IwSurface pSurface2, bool bOtherSurfacePeriodic, IwBSPlane pPlane, double dSquaredTolerance)
        {
            m_pSurface1 = pSurface1;
            m_pSurface2 = pSurface2;
            IwAxis2Placement position = pPlane.Position;
            m_vPlaneOrigin = position.Origin;
            m_vPlaneNormal = position.ZAxis;
            m_dSquaredTolerance = dSquaredTolerance;
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            m_pSurface1.Evaluate(new IwVector2d(crX[0], crX[1]), 1, 1, true, true, true, m_aDerivs1);
            m_pSurface2.Evaluate(new IwVector2d(crX[2], crX[3]), 1, 1, true, true, true, m_aDerivs2);
            IwVector3d vD = m_aDerivs1[0, 0] - m_aDerivs2[0, 0];
            double dPlane = (m_aDerivs1[0, 0] - m_vPlaneOrigin).Dot(m_vPlaneNormal);
            rF[0] = vD.x;
            rF[1] = vD.y;
            rF[2] = vD.z;
            rF[3] = dPlane;
            rbFoundAnswer = vD.LengthSquared() + dPlane * dPlane < m_dSquaredTolerance;
            if (pOptJacobian != null)
            {
                IwVector3d vSu1 = m_aDerivs1[1, 0], vSv1 = m_aDerivs1[0, 1];
                IwVector3d vSu2 = m_aDerivs2[1, 0], vSv2 = m_aDerivs2[0, 1];
                pOptJacobian[0, 0] = vSu1.x; pOptJacobian[0, 1] = vSv1.x; pOptJacobian[0, 2] = -vSu2.x; pOptJacobian[0, 3] = -vSv2.x;
                pOptJacobian[1, 0] = vSu1.y; pOptJacobian[1, 1] = vSv1.y; pOptJacobian[1, 2] = -vSu2.y; pOptJacobian[1, 3] = -vSv2.y;
                pOptJacobian[2, 0] = vSu1.z; pOptJacobian[2, 1] = vSv1.z; pOptJacobian[2, 2] = -vSu2.z; pOptJacobian[2, 3] = -vSv2.z;
                pOptJacobian[3, 0] = vSu1.Dot(m_vPlaneNormal); pOptJacobian[3, 1] = vSv1.Dot(m_vPlaneNormal);
                pOptJacobian[3, 2] = 0.0; pOptJacobian[3, 3] = 0.0;
            }
            return false;
        }
    }
}
