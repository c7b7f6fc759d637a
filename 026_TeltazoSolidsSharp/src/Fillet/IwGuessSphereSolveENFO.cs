/*
 * Builds the residuals and Jacobian for one step of a sphere-guess fillet solve. All entries are
 * cleared first. The fillet solver then loads its point-coincidence equations from row 1 onward,
 * and row 0 gets the signed distance of the first offset surface's point from a plane. When plane
 * adjustment is on, that plane is first moved to pass between the two offset points, perpendicular
 * to both surface normals. An answer counts as found only if the solver's equations and the plane
 * equation both meet tolerance.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Fillet
{
    public class IwGuessSphereSolveENFO : IwFilletSphereSolveENFO
    {
        public IwGuessSphereSolveENFO(IwVector3d crSphereCenter, double dSphereRadius, IwFilletSolver crFilletSolver)
            : base(crSphereCenter, dSphereRadius, crFilletSolver) { }

        // derive this for more specificity
        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            // no answer yet
            rbFoundAnswer = false;

            // we need only find the first part of the jacobian corresponding to surface zero
            // initialize the jacobian and equations
            if (pOptJacobian != null)
            {
                for (int lI = 0; lI < pOptJacobian.NumberRows; lI++)
                {
                    for (int lJ = 0; lJ < pOptJacobian.NumberColumns; lJ++)
                    {
                        pOptJacobian[lI, lJ] = 0.0;
                    }
                    rF[lI] = 0.0;
                }
            }

            // get the surface derivatives out of it
            int lCurEquation = 1;
            // Row 0 is kept for the plane, so LoadJacobian writes its three equations into rows 1
            // to 3. lNumEquations is its running parameter count: pSurface is m_pSurfaces[0]
            // itself, so its parameters stay at columns 0-1 (lStart 0), and surface 1 is appended
            // at columns 2-3, which sets lNullCoSurfStart to 2.
            int lNumEquations = 2; // a little fib for now
            IwSurface pSurface = m_crFilletSolver.m_pSurfaces[0];
            int lStart = 0;
            IwSurface pNullCoSurf = null;
            int lNullCoSurfStart = 0;
            int lRailIndex = 0;
            bool bAlreadyFound;
            m_crFilletSolver.LoadJacobian(ref lCurEquation, ref lNumEquations, lRailIndex, pSurface, ref lStart, pNullCoSurf, ref lNullCoSurfStart, crX, rF, pOptJacobian, out bAlreadyFound);

            // get u,v cvalues
            IwVector2d d1_uv = new IwVector2d(crX[0], crX[1]);

            // look at the fillet surface or first radius
            IwVector3d vOutput = new IwVector3d();
            IwVector3d vDu = new IwVector3d();
            IwVector3d vDv = new IwVector3d();
            m_crFilletSolver.m_pSurfaces[0].Evaluate1stDerivatives(d1_uv, true, true, out vOutput, out vDu, out vDv);
            if (m_bPlaneAdjusts)
            {
                // compute normal of fillet face and move the center
                IwVector3d vCombo = vDu * vDv;
                // A near-zero cross product means degenerate derivatives, as at a pole, so the
                // normal is evaluated directly instead.
                if (vCombo.LengthSquared() < 1e-24)
                {
                    m_crFilletSolver.m_pSurfaces[0].EvaluateNormal(d1_uv, true, true, out vCombo);
                }
                vCombo.Unitize();

                // find the other side as well, so we can get another normal.
                IwVector2d d2_uv = new IwVector2d(crX[lNullCoSurfStart], crX[lNullCoSurfStart + 1]);
                IwVector3d vOtherOutput = new IwVector3d();
                IwVector3d vOtherDv = new IwVector3d();
                IwVector3d vOtherDu = new IwVector3d();
                m_crFilletSolver.
                            m_pSurfaces[1].Evaluate1stDerivatives(d2_uv, true, true, out vOtherOutput, out vOtherDu, out vOtherDv);
                IwVector3d vOtherCombo = vOtherDu * vOtherDv;
                if (vOtherCombo.LengthSquared() < 1e-24)
                {
                    m_crFilletSolver.m_pSurfaces[1].EvaluateNormal(d2_uv, true, true, out vOtherCombo);
                }
                vOtherCombo.Unitize();

                IwVector3d vMidPoint = (vOutput + vOtherOutput) / 2.0;

                // The plane normal is perpendicular to both surface normals. Flipping it to agree
                // with the previous m_vPlaneABC keeps the sign of rF[0] consistent between calls.
                IwVector3d vNewPlaneNormal = vCombo * vOtherCombo;
                vNewPlaneNormal.Unitize();
                if (vNewPlaneNormal.Dot(m_vPlaneABC) < 0.0) { vNewPlaneNormal = -vNewPlaneNormal; }

                m_vPlaneABC = vNewPlaneNormal;
                // D is chosen so that the midpoint of the two offset points lies exactly on the
                // plane.
                m_dPlaneD = -m_vPlaneABC.Dot(vMidPoint);
            }

            // Signed plane distance of the surface-0 point; its u and v derivatives fill columns 0
            // and 1.
            rF[0] = m_vPlaneABC.Dot(vOutput) + m_dPlaneD;
            if (pOptJacobian != null)
            {
                pOptJacobian[0, 0] = m_vPlaneABC.Dot(vDu);
                pOptJacobian[0, 1] = m_vPlaneABC.Dot(vDv);
            }

            // bAlreadyFound only says the offset points coincide, so the point must also lie on
            // the plane. The tolerance grows with size: a largest coordinate of 100 allows 101
            // times ConversionTol.
            if (bAlreadyFound)
            {
                double dTol = m_crFilletSolver.ConversionTol * (1.0 + vOutput.MaxDimension);
                if (Math.Abs(rF[0]) < dTol)
                {
                    rbFoundAnswer = true;
                }
            }

            return false;
        }
    }
}
