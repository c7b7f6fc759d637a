/*
 * Supplies six residuals and an optional Jacobian for a solver seeking one point common to three
 * surfaces. crX holds (u, v) pairs for surfaces 1, 2 and 3 in that order, and Evaluate evaluates
 * each surface with first derivatives. It then writes rF as P1 − P2 followed by P1 − P3, which
 * vanish only when all three points coincide. It returns true without writing rF when any surface
 * has a partial derivative shorter than 1e-12.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwSSSIntersectENFO : IwEvalNFunctionsObject
    {
        private IwSurface surface1;
        private IwSurface surface2;
        private IwSurface surface3;
        private double squaredTolerance;
        /// <summary>
        /// Counts calls to Evaluate that pass the size assertions, including those that return
        /// early; the constructor starts it at zero.
        /// </summary>
        private int evaluationCount;

        public IwSSSIntersectENFO(IwSurface crSurface1, IwSurface crSurface2, IwSurface crSurface3, double dSquaredTolerance)
        {
            surface1 = crSurface1;
            surface2 = crSurface2;
            surface3 = crSurface3;
            squaredTolerance = dSquaredTolerance;
            evaluationCount = 0;
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            // There are six unknowns and six equations, so the Jacobian must be 6 × 6.
            IwAssert.IsTrue(crX.Size == 6);
            IwAssert.IsTrue(rF.Size == 6);
            if (pOptJacobian != null)
            {
                IwAssert.IsTrue(pOptJacobian.NumberRows == 6);
                IwAssert.IsTrue(pOptJacobian.NumberColumns == 6);
            }
            ++evaluationCount;
            rbFoundAnswer = false;
            IwVector3d point1;
            point1 = new IwVector3d();
            IwVector3d du1;
            du1 = new IwVector3d();
            IwVector3d dv1;
            dv1 = new IwVector3d();
            IwVector2d uv1 = new IwVector2d(crX[0], crX[1]);
            surface1.Evaluate1stDerivatives(uv1, true, true, out point1, out du1, out dv1);
            IwVector3d point2;
            point2 = new IwVector3d();
            IwVector3d du2;
            du2 = new IwVector3d();
            IwVector3d dv2;
            dv2 = new IwVector3d();
            IwVector2d uv2 = new IwVector2d(crX[2], crX[3]);
            surface2.Evaluate1stDerivatives(uv2, true, true, out point2, out du2, out dv2);
            IwVector3d point3;
            point3 = new IwVector3d();
            IwVector3d du3;
            du3 = new IwVector3d();
            IwVector3d dv3;
            dv3 = new IwVector3d();
            IwVector2d uv3 = new IwVector2d(crX[4], crX[5]);
            surface3.Evaluate1stDerivatives(uv3, true, true, out point3, out du3, out dv3);
            double du1LengthSquared = du1.LengthSquared();
            double dv1LengthSquared = dv1.LengthSquared();
            // All three surfaces are evaluated before any check. A squared length below 1e-24, a
            // derivative shorter than 1e-12, makes the method return true and leaves rF and the
            // Jacobian as they were.
            if (du1LengthSquared < 1e-24 || dv1LengthSquared < 1e-24)
            {
                return true;
            }
            double du2LengthSquared = du2.LengthSquared();
            double dv2LengthSquared = dv2.LengthSquared();
            if (du2LengthSquared < 1e-24 || dv2LengthSquared < 1e-24)
            {
                return true;
            }
            double du3LengthSquared = du3.LengthSquared();
            double dv3LengthSquared = dv3.LengthSquared();
            if (du3LengthSquared < 1e-24 || dv3LengthSquared < 1e-24)
            {
                return true;
            }
            IwVector3d difference12 = point1 - point2;
            IwVector3d difference13 = point1 - point3;
            // Only nonzero entries are written. Columns 4-5 of rows 0-2 and columns 2-3 of rows
            // 3-5 are left as given, so the caller must pass a zeroed matrix. The entries for P2
            // and P3 are negated, since they enter F with a minus sign.
            if (pOptJacobian != null)
            {
                pOptJacobian[0, 0] = du1.x;
                pOptJacobian[0, 1] = dv1.x;
                pOptJacobian[0, 2] = -du2.x;
                pOptJacobian[0, 3] = -dv2.x;
                pOptJacobian[1, 0] = du1.y;
                pOptJacobian[1, 1] = dv1.y;
                pOptJacobian[1, 2] = -du2.y;
                pOptJacobian[1, 3] = -dv2.y;
                pOptJacobian[2, 0] = du1.z;
                pOptJacobian[2, 1] = dv1.z;
                pOptJacobian[2, 2] = -du2.z;
                pOptJacobian[2, 3] = -dv2.z;
                pOptJacobian[3, 0] = du1.x;
                pOptJacobian[3, 1] = dv1.x;
                pOptJacobian[3, 4] = -du3.x;
                pOptJacobian[3, 5] = -dv3.x;
                pOptJacobian[4, 0] = du1.y;
                pOptJacobian[4, 1] = dv1.y;
                pOptJacobian[4, 4] = -du3.y;
                pOptJacobian[4, 5] = -dv3.y;
                pOptJacobian[5, 0] = du1.z;
                pOptJacobian[5, 1] = dv1.z;
                pOptJacobian[5, 4] = -du3.z;
                pOptJacobian[5, 5] = -dv3.z;
            }
            // For P1 = (1, 2, 3), P2 = (1, 2, 2.5) and P3 = (0, 2, 3), rF becomes (0, 0, 0.5, 1,
            // 0, 0).
            rF[0] = difference12.x;
            rF[1] = difference12.y;
            rF[2] = difference12.z;
            rF[3] = difference13.x;
            rF[4] = difference13.y;
            rF[5] = difference13.z;
            // rbFoundAnswer stays false, and false is returned on every path that fills rF.
            return false;
        }
    }
}
