/*
 * Fits a cylinder to weighted triangle samples. EstimateAxis takes the axis direction from the
 * weighted outer products of the sample normals, and the result is snapped toward the coordinate
 * planes within axisSnapAngleDeg. RefitAll then finds in-plane coordinates of every sample in a
 * basis built from the axis. In those coordinates it fits a circle, starting from an algebraic
 * Kasa solution and refining it with Huber IRLS Gauss-Newton steps solved by Solve3x3, with the
 * radius capped at maxRadius. The circle center gives the axis point, the circle residuals give
 * the inlier mask, and weighted quantiles of the axial coordinate over that mask give the axial
 * range.
 */
namespace Teltazo.SolidsSharp.Core;

public static class CylinderFitter
{
    /// <summary>
    /// Axial values are measured along Axis from AxisPoint, and Radius never exceeds the maxRadius
    /// passed to Fit.
    /// </summary>
    public struct FitResult
    {
        public IwVector3d Axis;
        public IwVector3d AxisPoint;
        public double Radius;

        public double Sigma;
        public double InlierFrac;

        public double TMin;
        public double TMax;
        public double TRef;
        public IwVector3d PRef;

        public double Cost;
        public bool UsedAllAsInliers;

        public double AverageDeviation;
    }

    /// <summary>
    /// maxRadius caps the circle radius at every stage, and irlsItersRefit is the count that
    /// reaches the circle IRLS loop.
    /// </summary>
    public static FitResult Fit(
        IwTArray<TriangleSampleCentroidNormal> samples,
        double maxRadius,
        double axisSnapAngleDeg = 2.0,
        int maxScoreSamples = 8000,
        int irlsItersCircle = 12,
        int irlsItersRefit = 12,
        double loQuantile = 0.0,
        double hiQuantile = 1.0,
        double inlierSigmaMult = 2.5)
    {
        // An empty sample array is rejected before any candidate or axis estimate is built.
        if (samples.Size == 0)
            throw new ArgumentException("No samples.");

        // normal-based candidates
        FitterCommon.GetAxisCandidatesFromNormals(
            samples,
            out var u0, out var u1, out var u2,
            out _, out _, out _);

        // The axis comes from the normals alone; sample positions matter only from RefitAll
        // onward.
        var axisLeast = EstimateAxis(samples);

        // snap axis if it's near x/y/z
        var axisUnit = axisLeast.SnapToOrthogonalPlanes(axisSnapAngleDeg);

        // Final refit (all samples): 2D circle in (u,t) + t-range
        return RefitAll(
            samples,
            maxRadius,
            axisUnit,
            irlsItersRefit,
            loQuantile,
            hiQuantile,
            inlierSigmaMult);
    }

    /// <summary>
    /// Builds the weighted sum of n nᵀ over unit normals and takes an eigenvector of it as the
    /// axis. On a cylinder the normals are perpendicular to the axis, so the axis is the direction
    /// they span least.
    /// </summary>
    public static IwVector3d EstimateAxis(IwTArray<TriangleSampleCentroidNormal> samples)
    {
        // This check uses Count while the rest of the file uses Size.
        if (samples.Count == 0)
            throw new ArgumentException("No samples.");

        double N11 = 0.0, N12 = 0.0, N13 = 0.0;
        double N22 = 0.0, N23 = 0.0, N33 = 0.0;

        for (int i = 0; i < samples.Count; i++)
        {
            // Samples with non-positive weight, or with a normal shorter than 1e-20, are skipped
            // so they cannot bias the matrix.
            var w = Math.Max(0.0, samples[i].W);
            if (w <= 0.0)
                continue;

            var n = samples[i].N;
            var len = n.Length();
            if (len <= 1e-20)
                continue;

            // normalize normal
            n /= len;

            double nx = n.x;
            double ny = n.y;
            double nz = n.z;

            // Only the upper triangle is accumulated; the matrix is made symmetric by passing N12,
            // N13 and N23 again for the mirrored entries.
            N11 += w * nx * nx;
            N12 += w * nx * ny;
            N13 += w * nx * nz;

            N22 += w * ny * ny;
            N23 += w * ny * nz;

            N33 += w * nz * nz;
        }

        // Solve eigenproblem for 3x3 symmetric
        Eigen3x3.SymmetricEigenDecomposition(new Mat3(N11, N12, N13, N12, N22, N23, N13, N23, N33),
            out var vec, out var v, out _, out _);

        // v3 is eigenvector associated with the smallest eigenvalue
        var axis = new IwVector3d(vec.M02, vec.M12, vec.M22);

        // If the eigenvector is degenerate, UnitZ is returned so callers always receive a unit
        // vector.
        var len2 = axis.Length();
        if (len2 > 1e-20)
            axis /= len2;
        else
            axis = IwVector3d.UnitZ;

        return axis;
    }
    /// <summary>
    /// Fits the cross-section circle for a fixed axis and derives the axis point, the inlier
    /// statistics and the axial extent from it.
    /// </summary>
    private static FitResult RefitAll(
    IwTArray<TriangleSampleCentroidNormal> samples,
    double maxRadius,
    IwVector3d axisUnit,
    int irlsItersCircle,
    double loQuantile,
    double hiQuantile,
    double inlierSigmaMult)
    {
        axisUnit = FitterCommon.NormalizeSafe(axisUnit);

        // The centroid serves as the 2D origin, so cu and cv are offsets from C.
        var C = FitterCommon.WeightedCentroid(samples);

        // b1 and b2 give the two in-plane coordinates u and v of each sample, and later map the
        // circle center back to 3D.
        FitterCommon.BuildOrthonormalBasis(axisUnit, out var b1, out var b2);

        int N = samples.Size;

        var u = new double[N];
        var v = new double[N];
        var w = new double[N];

        for (int i = 0; i < N; i++)
        {
            var d = samples[i].P - C;
            u[i] = FitterCommon.Dot(b1, d);
            v[i] = FitterCommon.Dot(b2, d);
            // Negative weights are clamped to 0, and the circle fit skips those samples.
            w[i] = Math.Max(0.0, samples[i].W);
        }

        FitCircle2D_IRLS(
            maxRadius,
            u, v, w,   // inputs
            irlsItersCircle,
            out var cu, out var cv, out var R, out var sigma, out var cost);

        // keep the sign of the circle radius
        double sg = 1.0;

        // The radius is capped at maxRadius while keeping whatever sign the circle fit returned.
        if (R < 0) sg = -1.0;
        R = sg * Math.Min(Math.Abs(R), maxRadius);

        // AxisPoint = C + b1*cu + b2*cv
        var axisPoint = C + (b1 * cu) + (b2 * cv);

        // inliers from circle residual
        double thr = inlierSigmaMult * sigma;

        var mask = new bool[N];
        int inl = 0;
        var averageDeviation = 0.0;
        for (int i = 0; i < N; i++)
        {
            double uu = u[i] - cu;
            double vv = v[i] - cv;
            double r = Math.Sqrt(uu * uu + vv * vv);
            // Each sample's residual is its absolute distance from the fitted circle in the
            // cross-section plane.
            var abs = Math.Abs(r - R);
            averageDeviation += abs;
            var isIn = abs <= thr;
            mask[i] = isIn;
            if (isIn) inl++;
        }
        // The divisor N counts every sample, including those with zero weight.
        averageDeviation = averageDeviation / N;
        double frac = N > 0 ? (double)inl / N : 0.0;
        bool usedAll = false;

        // Same fallback rule as the cone refit: fewer than max(50, N/50) inliers means all samples
        // are used and UsedAllAsInliers is set.
        if (inl < Math.Max(50, N / 50))
        {
            usedAll = true;
            for (int i = 0; i < N; i++) mask[i] = true;
            inl = N;
            frac = 1;
        }

        // t-range (quantiles)
        var t = new double[N];
        // Axial coordinates are measured from the fitted axis point rather than from the centroid,
        // so TMin, TMax and TRef share AxisPoint as their origin.
        for (int i = 0; i < N; i++)
        {
            var d = samples[i].P - axisPoint;
            t[i] = FitterCommon.Dot(axisUnit, d); // axial coordinate along axisUnit
        }

        // The default quantiles 0 and 1 ask for the two ends of the weighted inlier distribution.
        double tMin = FitterCommon.WeightedPercentile(t, w, mask, loQuantile);
        double tMax = FitterCommon.WeightedPercentile(t, w, mask, hiQuantile);
        double tRef = FitterCommon.WeightedPercentile(t, w, mask, 0.5);

        var pRef = axisPoint + (axisUnit * tRef);

        return new FitResult
        {
            Axis = axisUnit,
            AxisPoint = axisPoint,
            Radius = R,
            Sigma = sigma,
            InlierFrac = frac,
            TMin = tMin,
            TMax = tMax,
            TRef = tRef,
            PRef = pRef,
            Cost = cost,
            UsedAllAsInliers = usedAll,
            AverageDeviation = averageDeviation
        };
    }

    /// <summary>
    /// Fits a 2D circle by Huber-weighted Gauss-Newton on the geometric residual r_i - R, returning
    /// the center, the radius, the MAD sigma and the weighted Huber cost.
    /// </summary>
    private static void FitCircle2D_IRLS(
    double maxRadius,
    double[] x,
    double[] y,
    double[] w,
    int iters,
    out double cx,
    out double cy,
    out double R,
    out double sigma,
    out double cost)
    {
        // If the algebraic fit is singular or has no real radius, the start falls back to the
        // weighted mean point and the mean distance from it.
        if (!FitCircle2D_KasaWeighted(x, y, w, out cx, out cy, out R))
        {
            WeightedMean2D(x, y, w, out cx, out cy);
            R = WeightedMeanRadius(x, y, w, cx, cy);
        }

        // The starting radius is made non-negative and capped before iterating.
        R = Math.Min(Math.Abs(R), maxRadius);

        int N = x.Length;

        var res = new double[N];

        // Robust params
        double delta = 0.0;

        for (int it = 0; it < iters; it++)
        {
            // Compute radial residuals e_i = r_i - R
            for (int i = 0; i < N; i++)
            {
                double dx = x[i] - cx;
                double dy = y[i] - cy;
                double r = Math.Sqrt(dx * dx + dy * dy);
                // Absolute residuals are stored in res, which is also reused after the loop to
                // compute the final sigma.
                res[i] = Math.Abs(r - R);
            }

            sigma = 1.4826 * FitterCommon.Median(res) + 1e-12;
            delta = 1.345 * sigma;

            // Normal equations for params: p=(cx, cy, R), residual ei = r_i - R
            double A00 = 0, A01 = 0, A02 = 0;
            double A11 = 0, A12 = 0;
            double A22 = 0;

            double b0 = 0, b1 = 0, b2 = 0;

            for (int i = 0; i < N; i++)
            {
                double wi = w[i];
                // Zero-weight points and points sitting on the current center are skipped, because
                // the derivative -v/r is undefined at r = 0.
                if (wi <= 0) continue;

                double vx = x[i] - cx;
                double vy = y[i] - cy;
                double ri = Math.Sqrt(vx * vx + vy * vy);
                if (ri < 1e-15) continue;

                double e = ri - R;
                double abs = Math.Abs(e);
                double rw = (abs <= delta) ? 1.0 : (delta / (abs + 1e-30));
                double ww = wi * rw;

                // d(ri)/d(cx) = -vx/ri ; d(ri)/d(cy) = -vy/ri ; d(ri)/dR = -1
                double ux = -vx / ri;
                double uy = -vy / ri;
                double uR = -1.0;

                A00 += ww * ux * ux;
                A01 += ww * ux * uy;
                A02 += ww * ux * uR;

                A11 += ww * uy * uy;
                A12 += ww * uy * uR;

                A22 += ww * uR * uR;

                // rhs = sum w*(e*u)
                b0 += -ww * ux * e;
                b1 += -ww * uy * e;
                b2 += -ww * uR * e;
            }

            if (!Solve3x3(A00, A01, A02,
                          A01, A11, A12,
                          A02, A12, A22,
                          b0, b1, b2,
                          out double dcx, out double dcy, out double dR))
            {
                // A singular system ends the iterations and keeps the current estimate.
                break;
            }

            cx += dcx;
            cy += dcy;
            R += dR;

            // Force positive radius (robust)
            if (R < 0) R = -R;

            R = Math.Min(R, maxRadius);

            // convergence
            if (Math.Abs(dcx) + Math.Abs(dcy) + Math.Abs(dR) < 1e-10)
                break;
        }

        R = Math.Min(R, maxRadius);

        // final robust scale
        sigma = 1.4826 * FitterCommon.Median(res) + 1e-12;
        delta = 1.345 * sigma;

        // cost = sum w * rho(e)
        cost = 0.0;
        for (int i = 0; i < N; i++)
        {
            double wi = w[i];
            if (wi <= 0) continue;

            double dx = x[i] - cx;
            double dy = y[i] - cy;
            double ri = Math.Sqrt(dx * dx + dy * dy);
            double e = ri - R;

            double abs = Math.Abs(e);
            // The cost is a weighted Huber sum over the final center and radius, skipping
            // zero-weight points.
            double rho = (abs <= delta) ? 0.5 * e * e : (delta * (abs - 0.5 * delta));
            cost += wi * rho;
        }
    }
    /// <summary>
    /// Kasa fit: the circle x² + y² + D x + E y + F = 0 is linear in D, E and F, so a weighted
    /// linear least squares solve gives the start without iterating.
    /// </summary>
    private static bool FitCircle2D_KasaWeighted(
    double[] x,
    double[] y,
    double[] w,
    out double cx, out double cy, out double R)
    {
        int N = x.Length;

        // minimize Σ wi*(x^2+y^2 + D*x + E*y + F)^2
        double A00 = 0, A01 = 0, A02 = 0;
        double A11 = 0, A12 = 0;
        double A22 = 0;

        double b0 = 0, b1 = 0, b2 = 0;

        for (int i = 0; i < N; i++)
        {
            double wi = w[i];
            if (wi <= 0) continue;

            double xi = x[i], yi = y[i];
            double z = xi * xi + yi * yi;

            double r0 = xi; // coefficient of D
            double r1 = yi; // coefficient of E
                            // coefficient of F is 1 (constant)

            // accumulate r r^T (3x3 symmetric)
            A00 += wi * (r0 * r0);
            A01 += wi * (r0 * r1);
            A02 += wi * (r0 * 1.0);

            A11 += wi * (r1 * r1);
            A12 += wi * (r1 * 1.0);

            A22 += wi * (1.0 * 1.0);

            // accumulate r*z
            b0 += wi * (r0 * z);
            b1 += wi * (r1 * z);
            b2 += wi * (1.0 * z);
        }

        // Solve A*p = -b
        if (!Solve3x3(A00, A01, A02, A01, A11, A12, A02, A12, A22,
                      -b0, -b1, -b2, out var D, out var E, out var F))
        {
            cx = cy = R = 0;
            return false;
        }

        // Center and radius follow from D, E and F. For example, a circle at (1,2) with radius 3
        // has D = -2, E = -4 and F = -4, which gives cx = 1, cy = 2 and R² = 1 + 4 + 4 = 9.
        cx = -D / 2.0;
        cy = -E / 2.0;

        double R2 = cx * cx + cy * cy - F;
        // A non-positive R² means no real circle exists, so false is returned and the caller uses
        // its fallback.
        if (R2 <= 0)
        {
            R = 0;
            return false;
        }

        R = Math.Sqrt(R2);
        return true;
    }
    /// <summary>
    /// Solves a 3x3 system by Gauss-Jordan elimination with partial pivoting on a local augmented
    /// copy, so the inputs are not changed. Returns false with a zero solution when a pivot falls
    /// below 1e-30.
    /// </summary>
    private static bool Solve3x3(
    double a00, double a01, double a02,
    double a10, double a11, double a12,
    double a20, double a21, double a22,
    double b0, double b1, double b2,
    out double x0, out double x1, out double x2)
    {
        // Gaussian elimination on augmented matrix
        var a = new double[,]
        {
        { a00, a01, a02, b0 },
        { a10, a11, a12, b1 },
        { a20, a21, a22, b2 }
        };

        for (int i = 0; i < 3; i++)
        {
            // pivot
            int piv = i;
            // The row with the largest absolute entry in column i is chosen as pivot to limit
            // round-off.
            double best = Math.Abs(a[i, i]);
            for (int r = i + 1; r < 3; r++)
            {
                double v = Math.Abs(a[r, i]);
                if (v > best) { best = v; piv = r; }
            }

            if (best < 1e-30)
            {
                x0 = x1 = x2 = 0;
                return false;
            }

            // swap
            if (piv != i)
                for (int c = i; c < 4; c++)
                    (a[i, c], a[piv, c]) = (a[piv, c], a[i, c]);

            // normalize pivot row
            double inv = 1.0 / a[i, i];
            // After scaling, the pivot entry is 1, so eliminating with factor f leaves zeros
            // elsewhere in the column.
            for (int c = i; c < 4; c++) a[i, c] *= inv;

            // eliminate others
            for (int r = 0; r < 3; r++)
            {
                // Rows both above and below the pivot are cleared, so the left block ends as the
                // identity and column 3 holds the solution.
                if (r == i) continue;
                double f = a[r, i];
                if (Math.Abs(f) < 1e-30) continue;
                for (int c = i; c < 4; c++)
                    a[r, c] -= f * a[i, c];
            }
        }

        x0 = a[0, 3];
        x1 = a[1, 3];
        x2 = a[2, 3];
        return true;
    }

    /// <summary>
    /// Falls back to (0,0) when the total positive weight is at most 1e-30.
    /// </summary>
    private static void WeightedMean2D(double[] x, double[] y, double[] w, out double mx, out double my)
    {
        double sx = 0, sy = 0, sw = 0;
        for (int i = 0; i < x.Length; i++)
        {
            var ww = w[i];
            if (ww <= 0) continue;
            sx += ww * x[i];
            sy += ww * y[i];
            sw += ww;
        }
        if (sw <= 1e-30) { mx = my = 0; return; }
        mx = sx / sw;
        my = sy / sw;
    }

    /// <summary>
    /// Weighted mean distance of the points from (cx, cy), skipping non-positive weights; returns 0
    /// when the total weight is negligible.
    /// </summary>
    private static double WeightedMeanRadius(double[] x, double[] y, double[] w, double cx, double cy)
    {
        double sum = 0, sw = 0;
        for (int i = 0; i < x.Length; i++)
        {
            var ww = w[i];
            if (ww <= 0) continue;
            double dx = x[i] - cx, dy = y[i] - cy;
            sum += ww * Math.Sqrt(dx * dx + dy * dy);
            sw += ww;
        }
        if (sw <= 1e-30) return 0;
        return sum / sw;
    }
}
