/*
 * Fits a cone for one given axis direction. Each sample is reduced to plane coordinates and an
 * axial height measured from the weighted centroid. A weighted line fit of radius against height,
 * with the center at the centroid's projection, seeds a Gauss-Newton loop that jointly refines
 * center, slope and intercept under Huber weights. A negative slope is made positive by reversing
 * the axis. The returned Cost is what the direction search compares between candidate axes, and
 * ComputeAxisPoint turns the fitted center back into a 3D point.
 */
using System;

namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// Geometric partial-cone fit in the 2D plane basis perpendicular to a FIXED axis.
/// Given P, axis A, apex origin O, this builds u,v ⟂ A, projects P into (cx, cy),
/// and fits a circle/line relation:
///
///   sqrt((cx - C_cx)^2 + (cy - C_cy)^2) = k * h + b
///
/// where h = dot(A, P - O), and k = tan(halfAngle) for a valid cone.
/// </summary>
public static class ConeFitPartialIw
{
    public struct FitResult
    {
        public IwVector3d Axis;
        public IwVector3d Origin;

        public double Cx, Cy;   // apparent circle-center coordinates
        public double K, B;     // b = -k*t_apex, so t_apex = -b/k
        /// <summary>
        /// Robust residual scale taken from the residuals at the start of the last iteration.
        /// </summary>
        public double Sigma;

        public double Cost;
        public double InlierFrac;
        public double AverageDeviation;
    }

    public static FitResult FitForFixedAxis(
        IwTArray<TriangleSampleCentroidNormal> samples,
        IwVector3d axisUnit,
        int irlsIters = 12,
        double inlierSigmaMult = 2.5)
    {
        axisUnit = FitterCommon.NormalizeSafe(axisUnit);

        // The origin is the weighted centroid, not the apex, so B is the modelled radius at the
        // centroid's height.
        var Oi = FitterCommon.WeightedCentroid(samples);

        FitterCommon.BuildOrthonormalBasis(axisUnit, out var u, out var v);

        int m = samples.Size;

        var px = new double[m];
        var py = new double[m];
        var h = new double[m];
        var w = new double[m];

        for (int i = 0; i < m; i++)
        {
            var d = samples[i].P - Oi;
            px[i] = FitterCommon.Dot(u, d);
            py[i] = FitterCommon.Dot(v, d);
            h[i] = FitterCommon.Dot(axisUnit, d);
            w[i] = Math.Max(0.0, samples[i].W);
        }

        // The center starts at (0,0), which is the centroid's projection, so the seed line fits
        // distances from that point.
        double cx = 0.0;
        double cy = 0.0;

        var rho = new double[m];
        for (int i = 0; i < m; i++)
            rho[i] = Math.Sqrt(px[i] * px[i] + py[i] * py[i]);

        // Initial line fit:
        // rho ≈ k*h + b
        FitterCommon.FitWeightedLine(h, rho, w, out double k, out double b);

        var absRes = new double[m];
        double sigma = 0.0;
        double c = 0.0;

        for (int iter = 0; iter < irlsIters; iter++)
        {
            // Current residual:
            for (int i = 0; i < m; i++)
            {
                double dx = px[i] - cx;
                double dy = py[i] - cy;
                double r = Math.Sqrt(dx * dx + dy * dy);

                double pred = k * h[i] + b;
                double res = r - pred;
                absRes[i] = Math.Abs(res);
            }

            // The scale uses a plain median over every sample, zero-weight ones included, while
            // the sums below skip zero-weight samples.
            double med = FitterCommon.Median(absRes);
            sigma = 1.4826 * med + 1e-12;
            c = 1.345 * sigma;

            double JtJ00 = 0.0, JtJ01 = 0.0, JtJ02 = 0.0, JtJ03 = 0.0;
            double JtJ11 = 0.0, JtJ12 = 0.0, JtJ13 = 0.0;
            double JtJ22 = 0.0, JtJ23 = 0.0;
            double JtJ33 = 0.0;

            double Jtr0 = 0.0, Jtr1 = 0.0, Jtr2 = 0.0, Jtr3 = 0.0;

            for (int i = 0; i < m; i++)
            {
                double wi = w[i];
                if (wi <= 0.0) continue;

                double dx = px[i] - cx;
                double dy = py[i] - cy;
                double r = Math.Sqrt(dx * dx + dy * dy);
                // A sample lying on the current center has no defined radial gradient, so it is
                // left out of this step.
                if (r < 1e-15) continue;

                double pred = k * h[i] + b;
                double res = r - pred;

                double ar = Math.Abs(res);
                // For example sigma 0.1 gives c 0.1345, so a residual of 0.269 counts with half
                // its weight.
                double psi = (ar <= c) ? 1.0 : (c / (ar + 1e-30));
                double lam = wi * psi;

                // r = sqrt(dx^2 + dy^2)
                double dr_dcx = -dx / r;
                double dr_dcy = -dy / r;

                // pred = k*h + b
                double dpred_dk = h[i];
                double dpred_db = 1.0;

                // res = r - pred
                // d(res)/dcx = dr/dcx
                // d(res)/dcy = dr/dcy
                // d(res)/dk  = -h
                // d(res)/db  = -1

                double gcx = dr_dcx;
                double gcy = dr_dcy;
                double gk = -dpred_dk;
                double gb = -dpred_db;

                JtJ00 += lam * gcx * gcx;
                JtJ01 += lam * gcx * gcy;
                JtJ02 += lam * gcx * gk;
                JtJ03 += lam * gcx * gb;

                JtJ11 += lam * gcy * gcy;
                JtJ12 += lam * gcy * gk;
                JtJ13 += lam * gcy * gb;

                JtJ22 += lam * gk * gk;
                JtJ23 += lam * gk * gb;

                JtJ33 += lam * gb * gb;

                // These sums form the weighted normal equations (JᵀΛJ)δ = −JᵀΛr for the four
                // parameters. Only the upper triangle is accumulated; Solve4x4 receives it
                // mirrored.
                Jtr0 += -lam * gcx * res;
                Jtr1 += -lam * gcy * res;
                Jtr2 += -lam * gk * res;
                Jtr3 += -lam * gb * res;
            }

            if (!FitterCommon.Solve4x4(
                    JtJ00, JtJ01, JtJ02, JtJ03,
                    JtJ01, JtJ11, JtJ12, JtJ13,
                    JtJ02, JtJ12, JtJ22, JtJ23,
                    JtJ03, JtJ13, JtJ23, JtJ33,
                    Jtr0, Jtr1, Jtr2, Jtr3,
                    out double dcx,
                    out double dcy,
                    out double dk,
                    out double db))
            {
                // A singular system ends the loop and keeps the parameters from the previous
                // update.
                break;
            }

            cx += dcx;
            cy += dcy;
            k += dk;
            b += db;

            // Stops once the summed absolute step falls below 1e-10.
            if (Math.Abs(dcx) + Math.Abs(dcy) + Math.Abs(dk) + Math.Abs(db) < 1e-10)
                break;
        }

        // For example k −0.5, h 2, b 3 predicts 2. After the flip, k 0.5 and h −2 still predict 2.
        if (k < 0.0)
        {
            // Keep k >= 0 by flipping the axis; the axial coordinates flip
            // with it, so pred = k*h + b is unchanged.
            k = -k;
            axisUnit = -axisUnit;
            // Re-express the plane coordinates in the basis of the flipped axis.
            FitterCommon.BuildOrthonormalBasis(axisUnit, out var u2, out var v2);
            for (int i = 0; i < m; i++)
            {
                h[i] = -h[i];
                // Each point is rebuilt in 3D from the old basis and projected onto the new one.
                // ComputeAxisPoint rebuilds u and v from the returned axis and expects Cx and Cy
                // in that basis.
                var q = u * px[i] + v * py[i];
                px[i] = FitterCommon.Dot(u2, q);
                py[i] = FitterCommon.Dot(v2, q);
            }
            var cq = u * cx + v * cy;
            cx = FitterCommon.Dot(u2, cq);
            cy = FitterCommon.Dot(v2, cq);
        }

        // Final robust cost and inlier stats
        double cost = 0.0;
        int inliers = 0;
        double thresh = inlierSigmaMult * sigma;
        double sumAbsRes = 0.0;

        // Cost uses the sample weights, but the inlier count and average deviation count every
        // sample equally, zero-weight ones included.
        for (int i = 0; i < m; i++)
        {
            double dx = px[i] - cx;
            double dy = py[i] - cy;
            double r = Math.Sqrt(dx * dx + dy * dy);

            double pred = k * h[i] + b;
            double res = r - pred;

            double ar = Math.Abs(res);
            sumAbsRes += ar;
            if (ar <= thresh) inliers++;

            double l = (ar <= c)
                ? 0.5 * res * res
                : c * (ar - 0.5 * c);

            cost += w[i] * l;
        }

        double avgDev = (m > 0) ? (sumAbsRes / m) : 0.0;

        return new FitResult
        {
            Axis = axisUnit,
            Origin = Oi,
            Cx = cx,
            Cy = cy,
            K = k,
            B = b,
            Sigma = sigma,
            Cost = cost,
            InlierFrac = (m > 0) ? inliers / (double)m : 0.0,
            AverageDeviation = avgDev
        };
    }

    public static IwVector3d ComputeAxisPoint(
        IwVector3d origin,
        IwVector3d axisUnit,
        double cx,
        double cy)
    {
        FitterCommon.BuildOrthonormalBasis(axisUnit, out var u, out var v);
        return origin + u * cx + v * cy;
    }
}
