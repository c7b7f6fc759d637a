/*
 * Supplies the residuals and optional Jacobian for an equation solver that relates a point on one
 * surface to a point on another. crX holds (u, v) on the first surface, then (u, v) on the other
 * surface, plus a multiple of optVectors[0] in the signed directed mode. In the default mode rF
 * vanishes where the segment between the two points is perpendicular to both surfaces' tangents.
 * In the directed mode rF vanishes where the first surface's tangents are perpendicular to the
 * other surface's normal and the points differ by crX[4] times the direction. Evaluate returns
 * true early, without writing rF, when any first partial derivative is nearly zero.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwSSNormalizeENFO : IwEvalNFunctionsObject
    {
        private IwSurface surface;
        private IwSurface otherSurface;
        private IwSolverOperationType solverOperation;
        /// <summary>
        /// Only the first element is read. It is the fixed direction in the directed mode, and in
        /// that mode it also replaces the surface normal when the two points nearly coincide.
        /// </summary>
        private IwVector3d[] optVectors;
        private double squaredTolerance;

        /// <summary>
        /// Keeps references to both surfaces and to the caller's direction array, so later changes
        /// to that array are seen by Evaluate.
        /// </summary>
        public IwSSNormalizeENFO(IwSurface crSurface, IwSurface crOtherSurface, IwSolverOperationType eSolverOperation, IwVector3d[] cpOptVectors, double dSquaredTolerance)
        {
            surface = crSurface;
            otherSurface = crOtherSurface;
            optVectors = cpOptVectors;
            solverOperation = eSolverOperation;
            squaredTolerance = dSquaredTolerance;
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            // The directed mode has a fifth unknown, crX[4], and a fifth equation. Every other
            // operation type uses the four-parameter system, and the assertions check that the
            // arrays and the Jacobian were sized to match.
            if (solverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
            {
                IwAssert.IsTrue(crX.Size == 5);
                IwAssert.IsTrue(rF.Size == 5);
                if (pOptJacobian != null)
                {
                    IwAssert.IsTrue(pOptJacobian.NumberRows == 5);
                    IwAssert.IsTrue(pOptJacobian.NumberColumns == 5);
                }
            }
            else
            {
                IwAssert.IsTrue(crX.Size == 4);
                IwAssert.IsTrue(rF.Size == 4);
                if (pOptJacobian != null)
                {
                    IwAssert.IsTrue(pOptJacobian.NumberRows == 4);
                    IwAssert.IsTrue(pOptJacobian.NumberColumns == 4);
                }
            }
            // rbFoundAnswer is set false on every path; no path here reports an answer.
            rbFoundAnswer = false;
            IwVector3d point;
            IwVector3d du;
            IwVector3d dv;
            IwVector3d duv;
            IwVector3d duu;
            IwVector3d dvv;
            IwVector2d uv = new IwVector2d(crX[0], crX[1]);
            // Points and first partials feed rF, and the second partials feed the Jacobian entries
            // below.
            surface.Evaluate2ndDerivatives(uv, true, true, out point, out du, out dv, out duv, out duu, out dvv);
            IwVector3d otherPoint;
            IwVector3d otherDu;
            IwVector3d otherDv;
            IwVector3d otherDuv;
            IwVector3d otherDuu;
            IwVector3d otherDvv;
            IwVector2d otherUv = new IwVector2d(crX[2], crX[3]);
            otherSurface.Evaluate2ndDerivatives(otherUv, true, true, out otherPoint, out otherDu, out otherDv, out otherDuv, out otherDuu, out otherDvv);
            double duLengthSquared = du.LengthSquared();
            double dvLengthSquared = dv.LengthSquared();
            double otherDuLengthSquared = otherDu.LengthSquared();
            double otherDvLengthSquared = otherDv.LengthSquared();
            // A squared length below 1e-24 means a partial derivative shorter than 1e-12. In that
            // case the method returns true before touching rF or the Jacobian, so they keep
            // whatever they held.
            if (duLengthSquared < 1e-24 || dvLengthSquared < 1e-24 || otherDuLengthSquared < 1e-24 || otherDvLengthSquared < 1e-24)
            {
                return true;
            }
            IwVector3d difference = otherPoint - point;
            // The near-coincidence threshold scales with the first point's size. With MaxDimension
            // 9, scale is 10000, so the squared length must be below 1e-8, a distance under 1e-4.
            double scale = 1000.0 * (1.0 + point.MaxDimension);
            if (difference.LengthSquared() < 1e-12 * scale)
            {
                IwVector3d normal;
                normal = new IwVector3d();
                surface.EvaluateNormal(uv, true, true, out normal);
                if (solverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
                {
                    normal = optVectors[0];
                }
                // The offset is applied on the side the difference already lies. With
                // normal·difference > 0 the result is difference + normal, otherwise difference −
                // normal, so the component along the normal grows in magnitude and the difference
                // is pushed away from zero.
                if (normal.Dot(difference) > 0.0)
                {
                    difference = otherPoint - (point - normal);
                }
                else
                {
                    difference = otherPoint - (point + normal);
                }
            }
            if (solverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
            {
                IwAssert.NotNull(optVectors);
                // The product otherDu * otherDv is used as the other surface's normal, without
                // normalising. The next two lines give its derivatives with respect to the other
                // surface's u and v, built from its second partials.
                IwVector3d otherNormal = otherDu * otherDv;
                IwVector3d otherNormalDu = otherDu.DerivativeOfCrossProduct(otherDv, otherDuu, otherDuv);
                IwVector3d otherNormalDv = otherDu.DerivativeOfCrossProduct(otherDv, otherDuv, otherDvv);
                if (pOptJacobian != null)
                {
                    // Rows 0-1 differentiate du·N and dv·N. First-surface columns use that
                    // surface's second partials, other-surface columns use the normal's
                    // derivatives, and column 4 is zero since crX[4] does not appear. Rows 2-4 are
                    // the x, y, z parts of the residual vector below.
                    pOptJacobian[0, 0] = duu.Dot(otherNormal);
                    pOptJacobian[0, 1] = duv.Dot(otherNormal);
                    pOptJacobian[0, 2] = du.Dot(otherNormalDu);
                    pOptJacobian[0, 3] = du.Dot(otherNormalDv);
                    pOptJacobian[0, 4] = 0.0;
                    pOptJacobian[1, 0] = duv.Dot(otherNormal);
                    pOptJacobian[1, 1] = dvv.Dot(otherNormal);
                    pOptJacobian[1, 2] = dv.Dot(otherNormalDu);
                    pOptJacobian[1, 3] = dv.Dot(otherNormalDv);
                    pOptJacobian[1, 4] = 0.0;
                    pOptJacobian[2, 0] = du.x;
                    pOptJacobian[2, 1] = dv.x;
                    pOptJacobian[2, 2] = -(otherDu.x);
                    pOptJacobian[2, 3] = -(otherDv.x);
                    pOptJacobian[2, 4] = -(optVectors[0].x);
                    pOptJacobian[3, 0] = du.y;
                    pOptJacobian[3, 1] = dv.y;
                    pOptJacobian[3, 2] = -(otherDu.y);
                    pOptJacobian[3, 3] = -(otherDv.y);
                    pOptJacobian[3, 4] = -(optVectors[0].y);
                    pOptJacobian[4, 0] = du.z;
                    pOptJacobian[4, 1] = dv.z;
                    pOptJacobian[4, 2] = -(otherDu.z);
                    pOptJacobian[4, 3] = -(otherDv.z);
                    pOptJacobian[4, 4] = -(optVectors[0].z);
                }
                // rF[0] and rF[1] vanish when both tangents of the first surface are perpendicular
                // to the other surface's normal, so the tangent planes are parallel. rF[2..4]
                // vanish when point − otherPoint equals crX[4] times the direction, which makes
                // crX[4] a signed multiple of it.
                rF[0] = du.Dot(otherNormal);
                rF[1] = dv.Dot(otherNormal);
                IwVector3d residual = point - otherPoint - crX[4] * optVectors[0];
                rF[2] = residual.x;
                rF[3] = residual.y;
                rF[4] = residual.z;
            }
            else
            {
                if (pOptJacobian != null)
                {
                    // Each entry differentiates (du·d, dv·d, otherDu·d, otherDv·d) with d =
                    // otherPoint − point. For example, ∂(du·d)/∂u = duu·d + du·(−du), giving duu·d
                    // − du·du. Rows 0-1 take + in the other-surface columns and rows 2-3 take − in
                    // the first-surface columns, because d grows with otherPoint and shrinks with
                    // point.
                    pOptJacobian[0, 0] = duu.Dot(difference) - du.Dot(du);
                    pOptJacobian[0, 1] = duv.Dot(difference) - du.Dot(dv);
                    pOptJacobian[0, 2] = du.Dot(otherDu);
                    pOptJacobian[0, 3] = du.Dot(otherDv);
                    // Mixed partials make these mirror entries equal, so they are copied rather
                    // than recomputed.
                    pOptJacobian[1, 0] = pOptJacobian[0, 1];
                    pOptJacobian[1, 1] = dvv.Dot(difference) - dv.Dot(dv);
                    pOptJacobian[1, 2] = dv.Dot(otherDu);
                    pOptJacobian[1, 3] = dv.Dot(otherDv);
                    pOptJacobian[2, 0] = -(otherDu.Dot(du));
                    pOptJacobian[2, 1] = -(otherDu.Dot(dv));
                    pOptJacobian[2, 2] = otherDuu.Dot(difference) + otherDu.Dot(otherDu);
                    pOptJacobian[2, 3] = otherDuv.Dot(difference) + otherDu.Dot(otherDv);
                    pOptJacobian[3, 0] = -(otherDv.Dot(du));
                    pOptJacobian[3, 1] = -(otherDv.Dot(dv));
                    pOptJacobian[3, 2] = pOptJacobian[2, 3];
                    pOptJacobian[3, 3] = otherDvv.Dot(difference) + otherDv.Dot(otherDv);
                }
                // All four vanish where d is perpendicular to both tangent planes, the stationary
                // condition for the distance between the two points.
                rF[0] = du.Dot(difference);
                rF[1] = dv.Dot(difference);
                rF[2] = otherDu.Dot(difference);
                rF[3] = otherDv.Dot(difference);
            }
            return false;
        }
    }
}
