/*
 * Fits a sphere to weighted samples. An algebraic fit on a subset gives the starting center and
 * radius, Huber IRLS Gauss-Newton steps refine them, and the result is scored on every sample.
 * Work is done relative to the subset's weighted centroid C, and C is added back for the
 * world-space center. The radius is kept non-negative and at most maxRadius after every step. The
 * final pass gives the inlier share, the weighted Huber cost and the mean absolute radial
 * deviation, and sets UsedAllAsInliers when too few samples fall inside the band.
 */
namespace Teltazo.SolidsSharp.Core;

public static class SphereFitter
{
    public struct FitResult
    {
        public IwVector3d Center;
        public double Radius;
        public double Sigma;
        public double InlierFrac;
        public double Cost;
        public bool UsedAllAsInliers;
        public double AverageDeviation;
    }

    /// <summary>
    /// maxFitSamples limits the subset used for fitting, while scoring always covers all samples.
    /// </summary>
    public static FitResult Fit(
        IwTArray<TriangleSampleCentroidNormal> samples,
        double maxRadius,
        int maxFitSamples = 20000,
        int irlsIters = 12,
        double inlierSigmaMult = 2.5)
    {
        // An empty sample array is rejected before the subset is built.
        if (samples.Size == 0)
            throw new ArgumentException("No samples.");

        var sub = FitterCommon.BuildSubsetIndices(samples.Size, maxFitSamples);

        // weighted centroid of subset
        IwVector3d C = FitterCommon.WeightedCentroid(samples, sub);

        // initial algebraic sphere
        IwVector3d c0;
        double R0;
        // On failure the start is the local origin, meaning C itself, with the weighted mean
        // distance to C as the radius.
        if (!FitSphereAlgebraicWeighted(samples, sub, C, out c0, out R0))
        {
            c0 = new IwVector3d(0, 0, 0);
            R0 = WeightedMeanRadius(samples, sub, C, C);
        }

        R0 = Math.Min(R0, maxRadius);

        double cx = c0.x, cy = c0.y, cz = c0.z;
        var R = R0;

        int m = sub.Length;
        // One residual slot per subset sample, reused on every round.
        double[] dev = new double[m];

        double sigma = 0, delta = 0;

        for (int iter = 0; iter < irlsIters; iter++)
        {
            // residual = ||p-c|| - R
            for (int j = 0; j < m; j++)
            {
                var S = samples[sub[j]];
                // Points are shifted by C so that they are in the same local frame as the center
                // (cx, cy, cz).
                IwVector3d p = S.P - C;
                double dx = p.x - cx;
                double dy = p.y - cy;
                double dz = p.z - cz;
                double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                dev[j] = Math.Abs(d - R);
            }

            // The MAD scale and Huber cutoff are recomputed from the current sphere on each round.
            sigma = 1.4826 * FitterCommon.Median(dev) + 1e-12;
            delta = 1.345 * sigma;

            // IRLS step: solve weighted least squares for c-params and R
            double A00 = 0, A01 = 0, A02 = 0, A03 = 0;
            double A11 = 0, A12 = 0, A13 = 0;
            double A22 = 0, A23 = 0;
            double A33 = 0;

            double b0 = 0, b1 = 0, b2 = 0, b3 = 0;

            for (int j = 0; j < m; j++)
            {
                var S = samples[sub[j]];
                double w = Math.Max(0.0, S.W);
                if (w <= 0) continue;

                IwVector3d p = S.P - C;
                double dx = p.x - cx;
                double dy = p.y - cy;
                double dz = p.z - cz;
                double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Points at the current center are skipped, because the direction d/|d| is
                // undefined there.
                if (d < 1e-15) continue;

                double r = d - R;
                double abs = Math.Abs(r);
                double rw = (abs <= delta) ? 1.0 : (delta / (abs + 1e-30));
                double ww = w * rw;

                // These are the partial derivatives of the residual |p - c| - R with respect to
                // the center and R, forming one row of the 4x4 normal equations.
                double ux = -dx / d;
                double uy = -dy / d;
                double uz = -dz / d;
                double uR = -1.0;

                A00 += ww * ux * ux;
                A01 += ww * ux * uy;
                A02 += ww * ux * uz;
                A03 += ww * ux * uR;

                A11 += ww * uy * uy;
                A12 += ww * uy * uz;
                A13 += ww * uy * uR;

                A22 += ww * uz * uz;
                A23 += ww * uz * uR;

                A33 += ww * uR * uR;

                // The right-hand side -Jᵀ W r makes the solution a Gauss-Newton step.
                b0 += -ww * ux * r;
                b1 += -ww * uy * r;
                b2 += -ww * uz * r;
                b3 += -ww * uR * r;
            }

            // A singular system ends the iterations and keeps the current estimate.
            if (!FitterCommon.Solve4x4(
                    A00, A01, A02, A03,
                    A01, A11, A12, A13,
                    A02, A12, A22, A23,
                    A03, A13, A23, A33,
                    b0, b1, b2, b3,
                    out double dcx, out double dcy, out double dcz, out double dR))
                break;

            cx += dcx;
            cy += dcy;
            cz += dcz;
            R += dR;

            // A negative radius is reflected and then capped, so R stays within the range 0 to
            // maxRadius.
            if (R < 0) R = -R;
            R = Math.Min(R, maxRadius);

            if (Math.Abs(dcx) + Math.Abs(dcy) + Math.Abs(dcz) + Math.Abs(dR) < 1e-10)
                break;
        }

        var centerWorld = new IwVector3d(cx, cy, cz) + C;

        // inliers
        int N = samples.Size;
        int inl = 0;
        // Uses sigma from the last IRLS round. With irlsIters = 0 it is 0, so only exact fits
        // count as inliers.
        double thr = inlierSigmaMult * sigma;

        // robust cost (weighted Huber) on all samples
        double cost = 0;

        // mean absolute radial deviation
        double deviation = 0.0;
        // Scoring runs over every sample in world coordinates, not just the subset.
        for (int i = 0; i < N; i++)
        {
            var S = samples[i];
            double w = Math.Max(0.0, S.W);
            if (w <= 0) continue;

            IwVector3d p = S.P;
            double dx = p.x - centerWorld.x;
            double dy = p.y - centerWorld.y;
            double dz = p.z - centerWorld.z;
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            double r = d - R;
            double abs = Math.Abs(r);
            deviation += abs;
            if (abs <= thr) inl++;

            double rho = (abs <= delta) ? 0.5 * r * r : (delta * (abs - 0.5 * delta));
            cost += w * rho;
        }
        // Divided by all N, including zero-weight samples that were skipped above.
        var AverageDeviation = deviation / N;
        double inlierFrac = N > 0 ? (double)inl / N : 0.0;
        bool usedAll = false;

        // The fallback only sets the flag and InlierFrac; the cost and deviation stay as computed.
        if (inl < Math.Max(50, N / 50))
        {
            // treat all as inliers
            usedAll = true;
            inlierFrac = 1.0;
        }

        return new FitResult
        {
            Center = centerWorld,
            Radius = R,
            Sigma = sigma,
            InlierFrac = inlierFrac,
            Cost = cost,
            UsedAllAsInliers = usedAll,
            AverageDeviation = AverageDeviation
        };
    }

    // Solve weighted least squares for sphere (A,D,E,F) and R
    private static bool FitSphereAlgebraicWeighted(
        IwTArray<TriangleSampleCentroidNormal> samples,
        int[] idx,
        IwVector3d origin,
        out IwVector3d centerLocal,
        out double R)
    {
        // Normal equations for model:
        // x^2+y^2+z^2 + A x + D y + E z + F = 0  => solve for [A D E F]
        // We'll solve min Σ w (||p||^2 + A x + D y + E z + F)^2
        // Using 4 unknowns: A,D,E,F
        double A00 = 0, A01 = 0, A02 = 0, A03 = 0;
        double A11 = 0, A12 = 0, A13 = 0;
        double A22 = 0, A23 = 0;
        double A33 = 0;

        double b0 = 0, b1 = 0, b2 = 0, b3 = 0;

        // Builds the normal equations for the linear model x² + y² + z² + A x + D y + E z + F = 0,
        // using coordinates relative to origin.
        for (int j = 0; j < idx.Length; j++)
        {
            var S = samples[idx[j]];
            double w = Math.Max(0.0, S.W);
            if (w <= 0) continue;

            IwVector3d p = S.P - origin;
            double x = p.x, y = p.y, z = p.z;
            double q = x * x + y * y + z * z;

            // r(A,D,E,F) = q + A x + D y + E z + F
            // dr/dA=x, dr/dD=y, dr/dE=z, dr/dF=1
            A00 += w * x * x;
            A01 += w * x * y;
            A02 += w * x * z;
            A03 += w * x;

            A11 += w * y * y;
            A12 += w * y * z;
            A13 += w * y;

            A22 += w * z * z;
            A23 += w * z;

            A33 += w;

            double rq = -(q); // move to RHS: we solve for coefficients that satisfy exactly with RHS -q
            b0 += w * (x * rq);
            b1 += w * (y * rq);
            b2 += w * (z * rq);
            b3 += w * (1.0 * rq);
        }

        if (!FitterCommon.Solve4x4(
                A00, A01, A02, A03,
                A01, A11, A12, A13,
                A02, A12, A22, A23,
                A03, A13, A23, A33,
                b0, b1, b2, b3,
                out double A, out double D, out double E, out double F))
        {
            centerLocal = new IwVector3d(0, 0, 0);
            R = 0;
            return false;
        }

        // Convert to center + radius:
        // x^2+y^2+z^2 + A x + D y + E z + F = 0
        // center = (-A/2, -D/2, -E/2), R^2 = center^2 - F
        double cx = -A / 2.0;
        double cy = -D / 2.0;
        double cz = -E / 2.0;
        double R2 = cx * cx + cy * cy + cz * cz - F;

        if (R2 <= 0)
        {
            // no real sphere
            centerLocal = new IwVector3d(cx, cy, cz);
            R = 0;
            return false;
        }

        centerLocal = new IwVector3d(cx, cy, cz);
        R = Math.Sqrt(R2);
        return true;
    }

    /// <summary>
    /// Weighted mean distance from centerWorld to the indexed samples' points, skipping
    /// non-positive weights; returns 0 when the total weight is at most 1e-30.
    /// </summary>
    private static double WeightedMeanRadius(IwTArray<TriangleSampleCentroidNormal> samples, int[] idx, IwVector3d origin, IwVector3d centerWorld)
    {
        double sumD = 0, sumW = 0;
        for (int j = 0; j < idx.Length; j++)
        {
            var S = samples[idx[j]];
            double w = Math.Max(0.0, S.W);
            if (w <= 0) continue;

            IwVector3d p = S.P;
            IwVector3d q = p - centerWorld;
            double d = Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z);
            sumD += w * d;
            sumW += w;
        }
        if (sumW <= 1e-30) return 0.0;
        return sumD / sumW;
    }

}
