/*
 * Picks a cone axis direction from three candidates by testing how well distance from the axis
 * follows a straight line along it. Every candidate is measured from the same weighted centroid
 * and scored on the same subset of sample indices, so their costs can be compared directly.
 * ScoreAxis fits r = K t + B by weighted least squares, refines it with Huber IRLS rounds, flips
 * the axis so K is not negative, and reports a weighted Huber cost. The lowest cost wins.
 * PickBestAxisFromNormalEigenThenScore supplies the three candidates from the sample normals.
 */
using static Teltazo.SolidsSharp.Core.FitterCommon;

namespace Teltazo.SolidsSharp.Core;

public static class ConeAxisPick
{
    /// <summary>
    /// Score of one candidate axis, with t measured from the samples' weighted centroid along Axis
    /// and r the perpendicular distance from that axis line.
    /// </summary>
    public struct AxisLineFit
    {
        public IwVector3d Axis;   // axis direction
        public double K, B;       // r = K t + B
        public double Sigma;      // robust scale
        public double Cost;       // sum wi * rho(res)
        public double InlierFrac; // fraction of inliers at 2.5 sigma
    }

    public static AxisLineFit PickBestAxisByRadialLinearity(
        IwTArray<TriangleSampleCentroidNormal> samples,
        IwVector3d u0, IwVector3d u1, IwVector3d u2,
        int maxScoreSamples = 8000,
        int irlsIters = 6)
    {
        // An empty sample array is rejected before any centroid or subset is built.
        if (samples.Size == 0)
            throw new ArgumentException("No samples.");

        // Computed once so all three candidates project the same points from the same origin.
        var C = FitterCommon.WeightedCentroid(samples);

        // subsample for scoring (speed)
        var idx = FitterCommon.BuildSubsetIndices(samples.Size, maxScoreSamples);

        var c0 = ScoreAxis(samples, idx, C, FitterCommon.NormalizeSafe(u0), irlsIters);
        var c1 = ScoreAxis(samples, idx, C, FitterCommon.NormalizeSafe(u1), irlsIters);
        // Strict comparison, so on equal cost the earlier candidate (u0 before u1 before u2) is
        // kept.
        if (c1.Cost < c0.Cost) c0 = c1;

        var c2 = ScoreAxis(samples, idx, C, FitterCommon.NormalizeSafe(u2), irlsIters);
        if (c2.Cost < c0.Cost) c0 = c2;

        return c0;
    }
    /// <summary>
    /// Takes the first three axis outputs of the normal-based candidate helper, discards the other
    /// three, and scores them with PickBestAxisByRadialLinearity.
    /// </summary>
    public static AxisLineFit PickBestAxisFromNormalEigenThenScore(
    IwTArray<TriangleSampleCentroidNormal> samples,
    int maxScoreSamples = 8000,
    int irlsIters = 6)
    {
        FitterCommon.GetAxisCandidatesFromNormals(samples,
            out var u0, out var u1, out var u2, out _, out _, out _);

        return PickBestAxisByRadialLinearity(samples, u0, u1, u2, maxScoreSamples, irlsIters);
    }

    private static AxisLineFit ScoreAxis(
        IwTArray<TriangleSampleCentroidNormal> samples,
        int[] idx,
        IwVector3d c,
        IwVector3d u,
        int irlsIters)
    {
        // Only subset samples are scored, so N is the subset size rather than samples.Size.
        int N = idx.Length;

        // build t, r arrays + weights
        var t = new double[N];
        var r = new double[N];
        var w = new double[N];

        for (int i = 0; i < N; i++)
        {
            var pt = samples[idx[i]];
            var d = pt.P - c;

            // t is the signed offset along u and r the length of the part of d perpendicular to u;
            // for example d = (3,4,0) and u = (1,0,0) give t = 3 and r = 4.
            double tv = u.Dot(d);
            var foot = d - ((double)(float)tv * u);
            double rv = foot.Length();

            t[i] = tv;
            r[i] = rv;
            // Negative sample weights are clamped to 0, so those samples drop out of every
            // weighted fit and cost.
            w[i] = Math.Max(0.0, pt.W);
        }

        // initial LS fit r = K t + B
        FitWeightedLine(t, r, w, out double K, out double B);

        // IRLS with Huber in r-residual
        double sigma = 0.0, delta = 0.0;

        for (int iter = 0; iter < irlsIters; iter++)
        {
            // residuals
            var dev = new double[N];
            for (int i = 0; i < N; i++)
            {
                double e = r[i] - (K * t[i] + B);
                dev[i] = Math.Abs(e);
            }

            // 1.4826 times the median absolute residual is the MAD scale estimate, which matches
            // the standard deviation for Gaussian residuals; adding 1e-12 keeps sigma above zero.
            sigma = 1.4826 * FitterCommon.Median(dev) + 1e-12;
            // 1.345 sigma is the usual Huber tuning constant and serves as the cutoff between
            // quadratic and linear treatment.
            delta = 1.345 * sigma;

            // reweight
            var ww = new double[N];
            for (int i = 0; i < N; i++)
            {
                double e = Math.Abs(r[i] - (K * t[i] + B));
                // Residuals inside delta keep full weight, while larger ones are scaled by
                // delta/|e|; for example delta = 1 and |e| = 4 give weight 0.25. The result is
                // multiplied by the original sample weight.
                double rw = (e <= delta) ? 1.0 : (delta / (e + 1e-30));
                ww[i] = w[i] * rw;
            }

            // LS step
            FitWeightedLine(t, r, ww, out K, out B);
        }

        // flip u so K>=0
        if (K < 0.0)
        {
            // Negating u negates every t, so negating K as well describes the same line with B
            // unchanged.
            u = -u;
            K = -K;
            for (int i = 0; i < N; i++) t[i] = -t[i];
        }

        // final cost + inlier frac (Huber cost)
        double cost = 0.0;
        int inl = 0;
        // sigma and delta come from the last IRLS round, measured before its final line refit.
        // With irlsIters = 0 both stay 0, so every Huber term is 0 and only exact fits count as
        // inliers.
        double thr = 2.5 * sigma;

        for (int i = 0; i < N; i++)
        {
            double e = r[i] - (K * t[i] + B);
            double abs = Math.Abs(e);

            // Huber rho is quadratic inside delta and linear beyond it, and the cost is weighted
            // by the original sample weights rather than the IRLS weights.
            double rho = (abs <= delta) ? 0.5 * e * e : (delta * (abs - 0.5 * delta));
            cost += w[i] * rho;

            if (abs <= thr) inl++;
        }

        return new AxisLineFit
        {
            Axis = u,
            K = K,
            B = B,
            Sigma = sigma,
            Cost = cost,
            InlierFrac = N > 0 ? (double)inl / N : 0.0
        };
    }
    /// <summary>
    /// Result layout for a cone fit that also carries an axis origin and a circle center in a 2D
    /// basis (b1, b2), next to the same line and score fields as AxisLineFit.
    /// </summary>
    public static class ConeFitPartialIw
    {
        public struct AxisConeFit
        {
            // Axis
            public IwVector3d Axis;
            public IwVector3d Origin;   // axis origin
            // Axis circle center in 2D basis (b1,b2)
            public double Cx;
            public double Cy;

            // r = K*t + B
            public double K;
            public double B;

            public double Sigma;
            public double Cost;
            public double InlierFrac;
        }
    }
}
