using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Equations for the closest (or farthest, or normal) points of a curve and a surface.
    /// With three unknowns (t, u, v) and D = C(t) - S(u, v): F = (D.Ct, D.Su, D.Sv), zero where
    /// D is normal to both. For SignedDirectedMinimize3D a fourth unknown s measures along the
    /// direction V = cpOptVectors[0]: F = (C + sV - S, Ct.(Su x Sv)), the point of the curve whose
    /// distance to the surface along V is stationary. A squared distance below the tolerance is an
    /// answer at once, except when maximizing. The distance tolerance is not used here.
    /// </summary>
    public class IwCSNormalizeENFO : IwEvalNFunctionsObject
    {
        private IwCurve m_pCurve;
        private IwSurface m_pSurface;
        private IwSolverOperationType m_eSolverOperation;
        private IwVector3d[] m_aVectors;
        private double m_dSquaredTolerance;
        private IwVector3d[] m_aCurveDerivs = new IwVector3d[3];
        private IwVector3d[,] m_aSurfaceDerivs = new IwVector3d[3, 3];

        public IwCSNormalizeENFO(IwCurve pCurve, IwSurface pSurface, IwSolverOperationType eSolverOperation, double dDistanceTolerance,
                                 IwVector3d[] cpOptVectors, double dSquaredTolerance)
        {
            m_pCurve = pCurve;
            m_pSurface = pSurface;
            m_eSolverOperation = eSolverOperation;
            m_aVectors = cpOptVectors;
            m_dSquaredTolerance = dSquaredTolerance;
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            m_pCurve.Evaluate(crX[0], 2, true, m_aCurveDerivs);
            m_pSurface.Evaluate(new IwVector2d(crX[1], crX[2]), 2, 2, true, true, true, m_aSurfaceDerivs);
            IwVector3d vCt = m_aCurveDerivs[1], vCtt = m_aCurveDerivs[2];
            IwVector3d vSu = m_aSurfaceDerivs[1, 0], vSv = m_aSurfaceDerivs[0, 1];
            IwVector3d vSuu = m_aSurfaceDerivs[2, 0], vSuv = m_aSurfaceDerivs[1, 1], vSvv = m_aSurfaceDerivs[0, 2];
            IwVector3d vD = m_aCurveDerivs[0] - m_aSurfaceDerivs[0, 0];
            if (m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
            {
                IwVector3d vV = m_aVectors[0];
                IwVector3d vE = vD + crX[3] * vV;
                IwVector3d vN = vSu * vSv;
                rF[0] = vE.x;
                rF[1] = vE.y;
                rF[2] = vE.z;
                rF[3] = vCt.Dot(vN);
                rbFoundAnswer = false;
                if (pOptJacobian != null)
                {
                    pOptJacobian[0, 0] = vCt.x; pOptJacobian[0, 1] = -vSu.x; pOptJacobian[0, 2] = -vSv.x; pOptJacobian[0, 3] = vV.x;
                    pOptJacobian[1, 0] = vCt.y; pOptJacobian[1, 1] = -vSu.y; pOptJacobian[1, 2] = -vSv.y; pOptJacobian[1, 3] = vV.y;
                    pOptJacobian[2, 0] = vCt.z; pOptJacobian[2, 1] = -vSu.z; pOptJacobian[2, 2] = -vSv.z; pOptJacobian[2, 3] = vV.z;
                    pOptJacobian[3, 0] = vCtt.Dot(vN);
                    pOptJacobian[3, 1] = vCt.Dot(vSuu * vSv + vSu * vSuv);
                    pOptJacobian[3, 2] = vCt.Dot(vSuv * vSv + vSu * vSvv);
                    pOptJacobian[3, 3] = 0.0;
                }
                return false;
            }
            rF[0] = vD.Dot(vCt);
            rF[1] = vD.Dot(vSu);
            rF[2] = vD.Dot(vSv);
            rbFoundAnswer = m_eSolverOperation != IwSolverOperationType.Maximize && vD.LengthSquared() < m_dSquaredTolerance;
            if (pOptJacobian != null)
            {
                pOptJacobian[0, 0] = vCt.Dot(vCt) + vD.Dot(vCtt);
                pOptJacobian[0, 1] = -vSu.Dot(vCt);
                pOptJacobian[0, 2] = -vSv.Dot(vCt);
                pOptJacobian[1, 0] = vCt.Dot(vSu);
                pOptJacobian[1, 1] = -vSu.Dot(vSu) + vD.Dot(vSuu);
                pOptJacobian[1, 2] = -vSv.Dot(vSu) + vD.Dot(vSuv);
                pOptJacobian[2, 0] = vCt.Dot(vSv);
                pOptJacobian[2, 1] = -vSu.Dot(vSv) + vD.Dot(vSuv);
                pOptJacobian[2, 2] = -vSv.Dot(vSv) + vD.Dot(vSvv);
            }
            return false;
        }
    }
}
