using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Equations for the closest pair of points of two surfaces within a plane n.X + d = 0, in the
    /// unknowns (u1, v1, u2, v2): both points on the plane, and their difference D = S1 - S2
    /// square to the sections of both surfaces by the plane, whose tangents are Ti = (Siu x Siv) x n.
    /// Points closer than the squared tolerance are an answer at once.
    /// </summary>
    public class IwSSINormalizeENFO : IwEvalNFunctionsObject
    {
        private IwSurface m_pSurface1;
        private IwSurface m_pSurface2;
        private double m_dSquaredTolerance;
        private IwVector3d m_vPlaneNormal;
        private double m_dPlaneConstant;
        private IwVector3d[,] m_aDerivs1 = new IwVector3d[3, 3];
        private IwVector3d[,] m_aDerivs2 = new IwVector3d[3, 3];

        public IwSSINormalizeENFO(IwSurface pSurface1, IwSurface pSurface2, double dSquaredTolerance, IwVector3d crPlaneNormal, double dPlaneConstant)
        {
            m_pSurface1 = pSurface1;
            m_pSurface2 = pSurface2;
            m_dSquaredTolerance = dSquaredTolerance;
            m_vPlaneNormal = crPlaneNormal;
            m_dPlaneConstant = dPlaneConstant;
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            m_pSurface1.Evaluate(new IwVector2d(crX[0], crX[1]), 2, 2, true, true, true, m_aDerivs1);
            m_pSurface2.Evaluate(new IwVector2d(crX[2], crX[3]), 2, 2, true, true, true, m_aDerivs2);
            IwVector3d n = m_vPlaneNormal;
            IwVector3d vS1u = m_aDerivs1[1, 0], vS1v = m_aDerivs1[0, 1];
            IwVector3d vS2u = m_aDerivs2[1, 0], vS2v = m_aDerivs2[0, 1];
            IwVector3d vD = m_aDerivs1[0, 0] - m_aDerivs2[0, 0];
            IwVector3d vT1 = (vS1u * vS1v) * n;
            IwVector3d vT2 = (vS2u * vS2v) * n;
            rF[0] = n.Dot(m_aDerivs1[0, 0]) + m_dPlaneConstant;
            rF[1] = n.Dot(m_aDerivs2[0, 0]) + m_dPlaneConstant;
            rF[2] = vD.Dot(vT1);
            rF[3] = vD.Dot(vT2);
            rbFoundAnswer = vD.LengthSquared() < m_dSquaredTolerance;
            if (pOptJacobian != null)
            {
                pOptJacobian[0, 0] = n.Dot(vS1u);
                pOptJacobian[0, 1] = n.Dot(vS1v);
                pOptJacobian[0, 2] = 0.0;
                pOptJacobian[0, 3] = 0.0;
                pOptJacobian[1, 0] = 0.0;
                pOptJacobian[1, 1] = 0.0;
                pOptJacobian[1, 2] = n.Dot(vS2u);
                pOptJacobian[1, 3] = n.Dot(vS2v);
                // Derivatives of the section tangents: d(Su x Sv) = Suu x Sv + Su x Suv (in u).
                IwVector3d vT1u = (m_aDerivs1[2, 0] * vS1v + vS1u * m_aDerivs1[1, 1]) * n;
                IwVector3d vT1v = (m_aDerivs1[1, 1] * vS1v + vS1u * m_aDerivs1[0, 2]) * n;
                IwVector3d vT2u = (m_aDerivs2[2, 0] * vS2v + vS2u * m_aDerivs2[1, 1]) * n;
                IwVector3d vT2v = (m_aDerivs2[1, 1] * vS2v + vS2u * m_aDerivs2[0, 2]) * n;
                pOptJacobian[2, 0] = vS1u.Dot(vT1) + vD.Dot(vT1u);
                pOptJacobian[2, 1] = vS1v.Dot(vT1) + vD.Dot(vT1v);
                pOptJacobian[2, 2] = -vS2u.Dot(vT1);
                pOptJacobian[2, 3] = -vS2v.Dot(vT1);
                pOptJacobian[3, 0] = vS1u.Dot(vT2);
                pOptJacobian[3, 1] = vS1v.Dot(vT2);
                pOptJacobian[3, 2] = -vS2u.Dot(vT2) + vD.Dot(vT2u);
                pOptJacobian[3, 3] = -vS2v.Dot(vT2) + vD.Dot(vT2v);
            }
            return false;
        }
    }
}
