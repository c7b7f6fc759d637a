using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Fillet cross-section solve in a plane: row 0 asks the point on the solver's first surface to
    /// lie in the plane m_vPlaneABC . x + m_dPlaneD = 0, the following rows are the fillet solver's
    /// own equations (LoadJacobian). With plane adjusts on, the plane is moved on each evaluation to
    /// contain both surface normals and pass through the midpoint of the two surface points.
    /// </summary>
    public class IwFilletSphereSolveENFO : IwEvalNFunctionsObject
    {
        protected IwFilletSolver m_crFilletSolver;
        protected IwVector3d m_vPlaneABC;
        protected double m_dPlaneD;
        protected bool m_bPlaneAdjusts;

        public IwFilletSphereSolveENFO(IwVector3d crPlaneNormal, double dPlaneD, IwFilletSolver crFilletSolver)
        {
            m_vPlaneABC = crPlaneNormal;
            m_dPlaneD = dPlaneD;
            m_crFilletSolver = crFilletSolver;
            m_bPlaneAdjusts = false;
        }

        public void SetPlaneAdjusts(bool bPlaneAdjusts)
        {
            m_bPlaneAdjusts = bPlaneAdjusts;
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            rbFoundAnswer = false;
            if (pOptJacobian != null)
            {
                for (int lI = 0; lI < pOptJacobian.NumberRows; lI++)
                {
                    for (int lJ = 0; lJ < pOptJacobian.NumberColumns; lJ++)
                        pOptJacobian[lI, lJ] = 0.0;
                    rF[lI] = 0.0;
                }
            }

            // The fillet equations start at row 1; row 0 is the plane.
            int lCurEquation = 1;
            int lNumEquations = 2;
            int lStart = 0;
            int lCoSurfStart = 0;
            m_crFilletSolver.LoadJacobian(ref lCurEquation, ref lNumEquations, 0, m_crFilletSolver.m_pSurfaces[0], ref lStart, null, ref lCoSurfStart,
                crX, rF, pOptJacobian, out bool bAlreadyFound);

            IwVector2d uv = new IwVector2d(crX[0], crX[1]);
            m_crFilletSolver.m_pSurfaces[0].Evaluate1stDerivatives(uv, true, true, out IwVector3d vPoint, out IwVector3d vDu, out IwVector3d vDv);
            if (m_bPlaneAdjusts)
            {
                IwVector3d vNormal = vDu * vDv;
                if (vNormal.LengthSquared() < 1e-24)
                    m_crFilletSolver.m_pSurfaces[0].EvaluateNormal(uv, true, true, out vNormal);
                vNormal.Unitize();
                IwVector2d uv2 = new IwVector2d(crX[lCoSurfStart], crX[lCoSurfStart + 1]);
                m_crFilletSolver.m_pSurfaces[1].Evaluate1stDerivatives(uv2, true, true, out IwVector3d vPoint2, out IwVector3d vDu2, out IwVector3d vDv2);
                IwVector3d vNormal2 = vDu2 * vDv2;
                if (vNormal2.LengthSquared() < 1e-24)
                    m_crFilletSolver.m_pSurfaces[1].EvaluateNormal(uv2, true, true, out vNormal2);
                vNormal2.Unitize();
                // Keep the side of the previous plane so the plane does not flip between evaluations.
                IwVector3d vPlaneNormal = vNormal * vNormal2;
                vPlaneNormal.Unitize();
                if (vPlaneNormal.Dot(m_vPlaneABC) < 0.0)
                    vPlaneNormal = -vPlaneNormal;
                m_vPlaneABC = vPlaneNormal;
                m_dPlaneD = -m_vPlaneABC.Dot((vPoint + vPoint2) / 2.0);
            }

            rF[0] = m_vPlaneABC.Dot(vPoint) + m_dPlaneD;
            if (pOptJacobian != null)
            {
                pOptJacobian[0, 0] = m_vPlaneABC.Dot(vDu);
                pOptJacobian[0, 1] = m_vPlaneABC.Dot(vDv);
            }
            // An answer needs both the fillet equations and the plane equation within tolerance.
            if (bAlreadyFound && Math.Abs(rF[0]) < m_crFilletSolver.ConversionTol * (1.0 + vPoint.MaxDimension))
                rbFoundAnswer = true;
            return false;
        }
    }
}
