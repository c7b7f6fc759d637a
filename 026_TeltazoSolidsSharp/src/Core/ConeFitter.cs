/*
 * Fits a cone to weighted triangle samples (point P, normal N, weight W). Fit estimates the axis
 * direction from the spread of the normals, snaps it with SnapToOrthogonalPlanes, then holds it
 * fixed while FitForFixedAxis solves the remaining parameters. Those are the in-plane offset (Cx,
 * Cy) of the axis from the samples' weighted centroid, and the line rho = K*t + B linking radius
 * to axial position. They are refined by Huber-weighted Gauss-Newton steps. ToFitResult then
 * derives AxisPoint and HalfAngleRad from the solved values.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Robust Cone fitter using IRLS.
    /// </summary>
    public static class ConeFitter
    {
        #region Public API

        /// <summary>
        /// One cone fit. The axis passes through AxisPoint = Origin + e1*Cx + e2*Cy, where e1 and
        /// e2 come from BuildOrthonormalBasis(Axis). The radius at axial coordinate t, measured
        /// from Origin along Axis, is K*t + B.
        /// </summary>
        public struct FitResult
        {
            public IwVector3d Axis;            // unit axis
            public IwVector3d Origin;          // weighted centroid (line origin)

            public IwVector3d AxisPoint;       // axis point position
            public double Cx;                  // basis coeff along e1
            public double Cy;                  // basis coeff along e2

            public double K;                   // tan(halfAngle)
            /// <summary>
            /// Example: K = 0.5 and B = 2 give radius 2 at t = 0 and radius 4 at t = 4; a sample at
            /// radius 4.3 with t = 4 has residual 0.3.
            /// </summary>
            public double B;                   // line intercept in (t, rho) space: rho = K*t + B
            public double HalfAngleRad;        // atan(K)

            /// <summary>
            /// Median absolute residual times 1.4826, plus 1e-12, taken from the last IRLS pass; it
            /// stays 0 if no pass ran.
            /// </summary>
            public double Sigma;               // robust scale (MAD-based)
            public double InlierFrac;          // fraction within inlierSigmaMult*Sigma
            public double Cost;                // robust cost used for comparison
            /// <summary>
            /// Unweighted mean of |residual| over all samples, zero-weight ones included;
            /// SurfaceClassifier ranks the fitters by this value.
            /// </summary>
            public double AverageDeviation;    // avg abs residual
        }

        public static FitResult Fit(
            IwTArray<TriangleSampleCentroidNormal> samples,
            double maxRadius,
            double axisSnapAngle,
            int maxScoreSamples = 8000,
            int irlsIters = 8,
            double inlierSigmaMult = 2.5)
        {
            // An empty array throws ArgumentException, which keeps later divisions by the sample
            // count away from zero.
            if (samples.Size == 0) throw new ArgumentException("No samples.");

            // 1) Estimate axis from normals
            IwVector3d axis = EstimateAxis(samples);

            // 2) Optional: snap to nearly orthogonal
            axis = axis.SnapToOrthogonalPlanes(axisSnapAngle);

            if (samples.Size > 8000) IwAssert.Message("");

            // 3) Fit cone shape/position for that axis
            FitResult fit = FitForFixedAxis(samples, axis, irlsIters, inlierSigmaMult);
            return ToFitResult(fit);
        }

        /// <summary>
        /// Estimate axis from normal sphere: shift normals through origin and pick min-variance direction.
        /// </summary>
        public static IwVector3d EstimateAxis(IwTArray<TriangleSampleCentroidNormal> samples)
        {
            // A cone's normals all make the same angle with its axis, so their component along the
            // axis is constant. Once the mean is removed, the weighted spread is smallest along
            // the axis, which makes the axis the eigenvector of the smallest eigenvalue.
            if (samples.Count == 0) throw new ArgumentException("No samples.");

            // mean direction
            IwVector3d mean = new IwVector3d(0, 0, 0);
            double wsum = 0;

            for (int i = 0; i < samples.Size; i++)
            {
                double w = Math.Max(0.0, samples[i].W);
                // Samples with nonpositive weight or a near-zero normal are skipped in both
                // passes, so the mean and the covariance are built from the same set.
                if (w <= 0) continue;

                IwVector3d n = samples[i].N;
                double len = n.Length();
                if (len <= 1e-20) continue;

                n /= len;

                mean += n * w;
                wsum += w;
            }

            // No usable normal remains, so +Z is returned rather than dividing by a zero weight
            // sum.
            if (wsum <= 1e-30) return IwVector3d.UnitZ;
            mean /= wsum;

            // covariance of (n - mean), weighted
            double xx = 0, xy = 0, xz = 0;
            double yy = 0, yz = 0, zz = 0;

            for (int i = 0; i < samples.Size; i++)
            {
                double w = Math.Max(0.0, samples[i].W);
                if (w <= 0) continue;

                IwVector3d n = samples[i].N;
                double len = n.Length();
                if (len <= 1e-20) continue;

                n /= len;

                IwVector3d d = n - mean;

                double dx = d.x, dy = d.y, dz = d.z;

                xx += w * dx * dx;
                xy += w * dx * dy;
                xz += w * dx * dz;

                yy += w * dy * dy;
                yz += w * dy * dz;

                zz += w * dz * dz;
            }

            Mat3 M = new Mat3(
                xx, xy, xz,
                xy, yy, yz,
                xz, yz, zz);

            Eigen3x3.SymmetricEigenDecomposition(
                M,
                out Mat3 V,
                out _, out _, out _,
                maxSweeps: 32,
                eps: 1e-12,
                sortDescending: true);

            // With sortDescending, the third column holds the eigenvector of the smallest
            // eigenvalue, which is the minimum-variance direction.
            IwVector3d axis = new IwVector3d(V.M02, V.M12, V.M22);
            double axisLen = axis.Length();
            if (axisLen > 1e-20) axis /= axisLen;
            else axis = IwVector3d.UnitZ;

            return axis;
        }

        /// <summary>
        /// The frame has its origin at the weighted centroid: x and y are coordinates along e1 and
        /// e2, and t is the coordinate along the axis. Positions are converted once, so each
        /// iteration only recomputes radii and residuals from these arrays.
        /// </summary>
        public static FitResult FitForFixedAxis(IwTArray<TriangleSampleCentroidNormal> samples, IwVector3d axisUnit,
            int irlsIters = 12, double inlierSigmaMult = 2.5)
        {
            axisUnit = FitterCommon.NormalizeSafe(axisUnit);
            IwVector3d origin = FitterCommon.WeightedCentroid(samples);

            FitterCommon.BuildOrthonormalBasis(axisUnit, out IwVector3d e1, out IwVector3d e2);

            int n = samples.Size;

            // Precompute local coordinates
            double[] x = new double[n];
            double[] y = new double[n];
            double[] t = new double[n];
            double[] w = new double[n];

            for (int i = 0; i < n; i++)
            {
                IwVector3d P = samples[i].P;
                IwVector3d R = P - origin;

                x[i] = FitterCommon.Dot(e1, R);
                y[i] = FitterCommon.Dot(e2, R);
                t[i] = FitterCommon.Dot(axisUnit, R);
                // Negative weights are clamped to 0, so those samples drop out of the normal
                // equations but still count in AverageDeviation.
                w[i] = Math.Max(0.0, samples[i].W);
            }

            // Initial estimate
            double cx = 0.0;
            double cy = 0.0;

            // Initial slope: weighted least squares of rho = |(x,y) - C| vs t
            double[] rho = new double[n];
            for (int i = 0; i < n; i++)
                rho[i] = Math.Sqrt(x[i] * x[i] + y[i] * y[i]);

            // A straight-line fit of radius against t gives the starting K and B for the
            // iteration.
            FitterCommon.FitWeightedLine(t, rho, w, out double K, out double B);

            // IRLS across all 4 parameters
            double[] absR = new double[n];
            double scale = 0.0;
            double thresh = 0.0;

            for (int iter = 0; iter < irlsIters; iter++)
            {
                // compute residuals
                for (int i = 0; i < n; i++)
                {
                    double dx = x[i] - cx;
                    double dy = y[i] - cy;
                    double rhoI = Math.Sqrt(dx * dx + dy * dy);
                    double resid = rhoI - (K * t[i] + B);
                    absR[i] = Math.Abs(resid);
                }

                // The factor 1.4826 turns the median absolute residual into a standard-deviation
                // estimate under Gaussian noise. The added 1e-12 keeps the threshold positive when
                // most residuals are zero. 1.345 is the usual Huber tuning constant.
                scale = 1.4826 * FitterCommon.Median(absR) + 1e-12;
                thresh = 1.345 * scale;

                // Accumulate weighted normal equations in (cx, cy, K, B)
                double Scc_xx = 0, Scc_xy = 0, Scc_xk = 0, Scc_xb = 0;
                double Scc_yy = 0, Scc_yk = 0, Scc_yb = 0;
                double Scc_kk = 0, Scc_kb = 0;
                double Scc_bb = 0;

                double Scc_xr = 0, Scc_yr = 0, Scc_kr = 0, Scc_br = 0;

                for (int i = 0; i < n; i++)
                {
                    double ww = w[i];
                    if (ww <= 0) continue;

                    double dx = x[i] - cx;
                    double dy = y[i] - cy;

                    double rhoI = Math.Sqrt(dx * dx + dy * dy);
                    // A sample lying on the current axis has no defined derivative dx/rho, so it
                    // is skipped.
                    if (rhoI < 1e-15) continue;

                    double resid = rhoI - (K * t[i] + B);
                    double a = Math.Abs(resid);

                    // Huber weight: 1 inside the threshold, thresh/|r| beyond it. Example: thresh
                    // 0.1345 and |r| 0.5 give psi ≈ 0.269, which shrinks the pull of that outlier.
                    double psi = (a <= thresh) ? 1.0 : (thresh / (a + 1e-30));
                    double wi = ww * psi;

                    // r = rho - (K t + B)
                    // dr/dcx = -dx/rho
                    // dr/dcy = -dy/rho
                    // dr/dK  = -t
                    // dr/dB  = -1
                    double ax = -(dx / rhoI);
                    double ay = -(dy / rhoI);
                    double ak = -t[i];
                    double ab = -1.0;

                    Scc_xx += wi * ax * ax;
                    Scc_xy += wi * ax * ay;
                    Scc_xk += wi * ax * ak;
                    Scc_xb += wi * ax * ab;

                    Scc_yy += wi * ay * ay;
                    Scc_yk += wi * ay * ak;
                    Scc_yb += wi * ay * ab;

                    Scc_kk += wi * ak * ak;
                    Scc_kb += wi * ak * ab;

                    Scc_bb += wi * ab * ab;

                    // The right-hand side is -JᵀWr, so solving (JᵀWJ)·delta = -JᵀWr gives the
                    // Gauss-Newton step that lowers the weighted squared residual.
                    Scc_xr += -wi * ax * resid;
                    Scc_yr += -wi * ay * resid;
                    Scc_kr += -wi * ak * resid;
                    Scc_br += -wi * ab * resid;
                }

                if (!FitterCommon.Solve4x4(
                        Scc_xx, Scc_xy, Scc_xk, Scc_xb,
                        Scc_xy, Scc_yy, Scc_yk, Scc_yb,
                        Scc_xk, Scc_yk, Scc_kk, Scc_kb,
                        Scc_xb, Scc_yb, Scc_kb, Scc_bb,
                        Scc_xr, Scc_yr, Scc_kr, Scc_br,
                        out double dcx, out double dcy, out double dK, out double dB))
                {
                    // A singular system stops the iteration and keeps the parameters from the
                    // previous pass.
                    break;
                }

                cx += dcx;
                cy += dcy;
                K += dK;
                B += dB;

                // The iteration stops once the L1 size of the step falls below 1e-10.
                if (Math.Abs(dcx) + Math.Abs(dcy) + Math.Abs(dK) + Math.Abs(dB) < 1e-10)
                    break;
            }

            // A negative slope means the cone widens toward -axis. Because K*t + B = (-K)(-t) + B,
            // flipping the axis and negating t makes K positive and leaves B unchanged.
            // ComputeAxisPoint rebuilds the basis from the stored axis, so x, y, cx and cy are
            // re-projected onto the flipped basis to keep AxisPoint in place.
            if (K < 0)
            {
                K = -K;
                axisUnit = -axisUnit;
                // Re-express the plane coordinates in the basis of the flipped axis.
                FitterCommon.BuildOrthonormalBasis(axisUnit, out IwVector3d f1, out IwVector3d f2);
                for (int i = 0; i < n; i++)
                {
                    t[i] = -t[i];
                    IwVector3d q = e1 * x[i] + e2 * y[i];
                    x[i] = FitterCommon.Dot(f1, q);
                    y[i] = FitterCommon.Dot(f2, q);
                }
                IwVector3d cq = e1 * cx + e2 * cy;
                cx = FitterCommon.Dot(f1, cq);
                cy = FitterCommon.Dot(f2, cq);
            }

            // Final robust cost + inliers using final scale/thresh from last iteration
            double cost = 0;
            int inliers = 0;
            // Both thresholds use the scale from the last pass, which was computed before that
            // pass's update. If irlsIters is 0, scale and thresh stay 0, so the cost is 0 and only
            // exact fits count as inliers.
            double thr = inlierSigmaMult * scale;

            double sumAbsResid = 0;
            for (int i = 0; i < n; i++)
            {
                double dx = x[i] - cx;
                double dy = y[i] - cy;
                double rhoI = Math.Sqrt(dx * dx + dy * dy);
                double resid = rhoI - (K * t[i] + B);
                double a = Math.Abs(resid);
                sumAbsResid += a;
                if (a <= thr) inliers++;

                // Huber-like robust cost (same shape as others)
                double robustCost = (a <= thresh) ? 0.5 * resid * resid : thresh * (a - 0.5 * thresh);
                cost += w[i] * robustCost;
            }

            // This is a plain average over every sample, without weights.
            double averageDeviation = sumAbsResid / n;

            var res = new FitResult
            {
                Axis = axisUnit,
                Origin = origin,
                Cx = cx,
                Cy = cy,
                K = K,
                B = B,
                Sigma = scale,
                Cost = cost,
                InlierFrac = (n > 0) ? (double)inliers / n : 0.0,
                AverageDeviation = averageDeviation
            };

            // ToFitResult fills AxisPoint and HalfAngleRad, which are left unset above.
            return ToFitResult(res);
        }

        /// <summary>
        /// cx and cy must be expressed in the basis that BuildOrthonormalBasis derives from this
        /// same axisUnit; otherwise the returned point lands elsewhere.
        /// </summary>
        public static IwVector3d ComputeAxisPoint(IwVector3d origin, IwVector3d axisUnit, double cx, double cy)
        {
            FitterCommon.BuildOrthonormalBasis(axisUnit, out IwVector3d e1, out IwVector3d e2);
            return origin + e1 * cx + e2 * cy;
        }

        #endregion

        #region Internal helpers

        /// <summary>
        /// Copies fit unchanged and derives AxisPoint and HalfAngleRad = atan(K). For example, K =
        /// 1 gives π/4, a radius growing one unit per unit of axial travel.
        /// </summary>
        private static FitResult ToFitResult(FitResult fit)
        {
            // The offsets are passed as solved so the point is origin + e1*cx + e2*cy.
            IwVector3d axisPoint = ComputeAxisPoint(fit.Origin, fit.Axis, fit.Cx, fit.Cy);

            return new FitResult
            {
                Axis = fit.Axis,
                Origin = fit.Origin,

                AxisPoint = axisPoint,
                Cx = fit.Cx,
                Cy = fit.Cy,

                K = fit.K,
                B = fit.B,
                HalfAngleRad = Math.Atan(fit.K),

                Sigma = fit.Sigma,
                Cost = fit.Cost,
                InlierFrac = fit.InlierFrac,
                AverageDeviation = fit.AverageDeviation
            };
        }

        #endregion
    }
}
