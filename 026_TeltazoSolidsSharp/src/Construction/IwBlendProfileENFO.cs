/*
 * Evaluates four residuals, and optionally their 4×4 Jacobian, for an iterative solve over a
 * surface parameter pair (XVector[0], XVector[1]) and two scalars s and t. The first three
 * residuals ask that the surface point, moved t units along a direction n_tongue, coincide with
 * the point s units along the stored arc start tangent. n_tongue is built from the surface first
 * derivatives and a fixed plane normal. The fourth residual asks that t² times the squared length
 * of n_tongue equal s². The surface and the arc data come in once through the constructor and are
 * read on every Evaluate call.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;


namespace Teltazo.SolidsSharp.Construction
{
    internal class IwBlendProfileENFO : Teltazo.SolidsSharp.Performance.IwEvalNFunctionsObject
    {
        private IwSurface m_surface;
        /// <summary>
        /// m_arcStartPoint and m_arcStartTangent define the line m_arcStartPoint +
        /// s·m_arcStartTangent that the offset surface point has to meet.
        /// </summary>
        private IwVector3d m_arcStartPoint;
        private IwVector3d m_planeNormal;
        private IwVector3d m_arcStartTangent;
        private double m_squaredTolerance;

        internal IwBlendProfileENFO(IwSurface surface, IwVector3d arcStartPoint, IwVector3d arcStartTangent,
                                  IwVector3d planeNormal, double squaredTolerance)
        {
            m_surface = surface;
            m_arcStartPoint = arcStartPoint;
            m_arcStartTangent = arcStartTangent;
            m_planeNormal = planeNormal;
            m_squaredTolerance = squaredTolerance;
        }

        /// <summary>
        /// Reads XVector[0] and XVector[1] as the surface parameter, XVector[2] as s and XVector[3]
        /// as t. It writes the residuals into rF and, when optJacobian is not null, writes one row
        /// per residual and one column per unknown, in the same order.
        /// </summary>
        public override bool Evaluate(IwTArray<double> XVector, IwTArray<double> rF, IwMatrix optJacobian, out bool foundAnswer)
        {
            IwAssert.IsTrue(XVector.Size == 4, "XVector.Size == 4", "/Users/developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Construction/IwBlendSurface.cs", 9157);
            IwAssert.IsTrue(rF.Size == 4, "rF.Size == 4", "/Users/developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Construction/IwBlendSurface.cs", 9158);
            if (optJacobian != null)
            {
                IwAssert.IsTrue(optJacobian.NumberRows == 4, "optJacobian.NumberRows == 4", "/Users/developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Construction/IwBlendSurface.cs", 9160);
                IwAssert.IsTrue(optJacobian.NumberColumns == 4, "optJacobian.NumberColumns == 4", "/Users/developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Construction/IwBlendSurface.cs", 9161);
            }

            foundAnswer = false;
            IwVector3d srfPosition = new IwVector3d();
            IwVector2d uv = new IwVector2d(XVector[0], XVector[1]);
            IwVector3d srfDt;
            IwVector3d srfDs;
            IwVector3d srfDuv;
            IwVector3d srfDuu;
            IwVector3d srfDss;

            // Second derivatives are needed because the Jacobian columns for the two surface
            // parameters differentiate n_tongue, which is itself built from first derivatives.
            m_surface.Evaluate2ndDerivatives(uv, true, true, out srfPosition, out srfDt, out srfDs, out srfDuv, out srfDuu, out srfDss);

            IwVector3d P_t_cross = srfDt * srfDs;
            IwVector3d n_tongue = P_t_cross * m_planeNormal;

            double s = XVector[2];
            double t = XVector[3];
            IwVector3d extPos = srfPosition + t * n_tongue;
            IwVector3d profilePos = m_arcStartPoint + s * m_arcStartTangent;
            IwVector3d position_diff = extPos - profilePos;

            double ptlenSq = srfDt.LengthSquared();
            double pslenSq = srfDs.LengthSquared();
            // A first derivative with squared length under 1e-24 marks a degenerate parameter
            // point. The method then returns true with foundAnswer false and leaves rF and the
            // Jacobian unwritten.
            if (ptlenSq < 1e-24 || pslenSq < 1e-24)
            {
                return true;
            }

            // Evaluates the fourth residual at this point and tests its magnitude before stopping
            // with foundAnswer set.
            double residual3 = t * t * n_tongue.Dot(n_tongue) - s * s;
            // A position gap shorter than 1e-12 together with a fourth residual under 1e-12 ends
            // the search with foundAnswer true, again without writing rF.
            if (position_diff.LengthSquared() < 1e-24 && System.Math.Abs(residual3) < 1e-12)
            {
                foundAnswer = true;
                return false;
            }

            // These are the derivatives of the srfDt/srfDs product with respect to each surface
            // parameter, built from srfDuu/srfDuv and srfDuv/srfDss. Applying the same * with the
            // constant m_planeNormal gives the matching derivatives of n_tongue.
            IwVector3d P_tt_cross = srfDt.DerivativeOfCrossProduct(srfDs, srfDuu, srfDuv);
            IwVector3d P_ts_cross = srfDt.DerivativeOfCrossProduct(srfDs, srfDuv, srfDss);

            IwVector3d n_tongue_t = P_tt_cross * m_planeNormal;
            IwVector3d n_tongue_s = P_ts_cross * m_planeNormal;

            if (optJacobian != null)
            {
                optJacobian[0, 0] = srfDt.x + t * n_tongue_t.x;
                optJacobian[0, 1] = srfDs.x + t * n_tongue_s.x;
                optJacobian[0, 2] = -m_arcStartTangent.x;
                optJacobian[0, 3] = n_tongue.x;

                optJacobian[1, 0] = srfDt.y + t * n_tongue_t.y;
                optJacobian[1, 1] = srfDs.y + t * n_tongue_s.y;
                optJacobian[1, 2] = -m_arcStartTangent.y;
                optJacobian[1, 3] = n_tongue.y;

                optJacobian[2, 0] = srfDt.z + t * n_tongue_t.z;
                optJacobian[2, 1] = srfDs.z + t * n_tongue_s.z;
                optJacobian[2, 2] = -m_arcStartTangent.z;
                optJacobian[2, 3] = n_tongue.z;

                // Row 3 differentiates t²(n_tongue·n_tongue) − s². For example, at t = 2, s = 1
                // and n_tongue·n_tongue = 0.5, the residual is 4·0.5 − 1 = 1 and the t column is
                // 2·2·0.5 = 2.
                optJacobian[3, 0] = 2 * t * t * n_tongue_t.Dot(n_tongue);
                optJacobian[3, 1] = 2 * t * t * n_tongue_s.Dot(n_tongue);
                optJacobian[3, 2] = -2 * s;
                optJacobian[3, 3] = 2 * t * n_tongue.Dot(n_tongue);
            }

            rF[0] = position_diff.x;
            rF[1] = position_diff.y;
            rF[2] = position_diff.z;
            rF[3] = t * t * n_tongue.Dot(n_tongue) - s * s;
            return false;
        }
    }
}
