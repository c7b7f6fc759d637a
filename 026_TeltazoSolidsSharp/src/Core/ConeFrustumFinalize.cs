/*
 * Takes a chosen cone axis, refits the radial line r = K t + B on every sample, and turns that
 * line into frustum measurements. Samples are projected onto the axis through their weighted
 * centroid, fit by weighted least squares, refined by Huber IRLS, and the axis is flipped when
 * needed so K is not negative. Samples within inlierSigmaMult sigma of the line form an inlier
 * mask, which falls back to all samples when too few remain. Weighted quantiles of t over the mask
 * give the axial extent and reference, and the line gives the radii there. Atan(K) gives the half
 * angle, and -B/K locates the apex.
 */
using static Teltazo.SolidsSharp.Core.FitterCommon;

namespace Teltazo.SolidsSharp.Core;

public static class ConeFrustumFinalize
{
    /// <summary>
    /// All t values are offsets from Centroid along Axis, and each radius is the line value K t + B
    /// at the matching t.
    /// </summary>
    public struct Result
    {
        public IwVector3d Axis;
        public IwVector3d Centroid;

        // line r = K * t + B   (K = tan(half-angle), B = optional cross-section offset)
        public double K;
        public double B;

        public double HalfAngleRad;

        public double Sigma;
        public double InlierFrac;

        public double TMin;
        public double TMax;

        public double RMin;
        public double RMax;

        public double TRef;
        public IwVector3d PRef; // on axis
        public double RRef;     // surface radius at Tref

        public IwVector3d Apex; // only valid if |K| > eps
        public bool HasApex;
    }

    /// <summary>
    /// irlsIters sets the number of Huber reweighting rounds, the two quantiles choose the axial
    /// extent, and inlierSigmaMult sets the inlier band in units of sigma.
    /// </summary>
    public static Result RefitAllAndComputeFrustum(
        IwTArray<TriangleSampleCentroidNormal> samples,
        IwVector3d axisUnit,
        int irlsIters = 8,
        double loQuantile = 0.05,
        double hiQuantile = 0.95,
        double inlierSigmaMult = 2.5)
    {
        if (samples.Size == 0)
            throw new ArgumentException("No samples.");

        // The axis must have unit length so that t and r are true distances.
        axisUnit.Unitize();

        // centroid
        var C = FitterCommon.WeightedCentroid(samples);

        // All samples are used here, unlike the subset used for scoring axis candidates.
        int N = samples.Size;
        var t = new double[N];
        var r = new double[N];
        var w = new double[N];

        for (int i = 0; i < N; i++)
        {
            var pt = samples[i];
            var d = pt.P - C;

            double tv = axisUnit.Dot(d);
            var foot = d - tv * axisUnit;
            double rv = foot.Length();

            t[i] = tv;
            r[i] = rv;
            w[i] = Math.Max(0.0, pt.W);
        }

        FitWeightedLine(t, r, w, out double K, out double B);

        // IRLS on line residual r - (K t + B)
        double sigma = 0.0, delta = 0.0;

        // temporary residuals buffer
        var dev = new double[N];
        // Both buffers are allocated once and overwritten on every IRLS round.
        var w2 = new double[N];

        for (int iter = 0; iter < irlsIters; iter++)
        {
            // residuals
            for (int i = 0; i < N; i++)
            {
                double e = r[i] - (K * t[i] + B);
                dev[i] = Math.Abs(e);
            }
            // The MAD scale is recomputed from the current line on each round, and delta follows
            // as the Huber cutoff.
            sigma = 1.4826 * FitterCommon.Median(dev) + 1e-12;
            delta = 1.345 * sigma;

            // huber weights
            for (int i = 0; i < N; i++)
            {
                double e = Math.Abs(r[i] - (K * t[i] + B));
                double rw = (e <= delta) ? 1.0 : (delta / (e + 1e-30));
                w2[i] = w[i] * rw;
            }

            // Each round refits the line with original weights multiplied by Huber factors, so
            // outliers lose influence progressively.
            FitWeightedLine(t, r, w2, out K, out B);
        }

        // sign convention: make K > 0 if possible (K is "tan of half angle" after flip)
        if (K < 0.0)
        {
            // Flipping the axis and every t together leaves each sample's position on the line
            // unchanged while making K non-negative.
            axisUnit = -axisUnit;
            K = -K;
            for (int i = 0; i < N; i++) t[i] = -t[i];
        }

        // inliers mask
        double thr = inlierSigmaMult * sigma;
        var inlierMask = new bool[N];
        int inl = 0;
        for (int i = 0; i < N; i++)
        {
            bool ok = Math.Abs(r[i] - (K * t[i] + B)) <= thr;
            inlierMask[i] = ok;
            if (ok) inl++;
        }

        double frac = (N > 0) ? (double)inl / N : 0.0;

        // If fewer than max(50, N/50) samples are inliers, all samples are used instead; for
        // example N = 1000 needs 50 and N = 10000 needs 200.
        if (inl < Math.Max(50, N / 50))
        {
            for (int i = 0; i < N; i++) inlierMask[i] = true;
            inl = N;
            frac = 1.0;
        }

        // weighted percentiles
        double tMin = FitterCommon.WeightedPercentile(t, w, inlierMask, loQuantile);
        double tMax = FitterCommon.WeightedPercentile(t, w, inlierMask, hiQuantile);
        double tRef = FitterCommon.WeightedPercentile(t, w, inlierMask, 0.5);

        // The radii come from the fitted line, not from sample distances. Because K is
        // non-negative here, rMin does not exceed rMax whenever tMin does not exceed tMax.
        double rMin = K * tMin + B;
        double rMax = K * tMax + B;

        // Only tiny negatives above -1e-9 are rounded to zero; larger negative radii pass through
        // unchanged.
        if (rMin < 0.0 && rMin > -1e-9) rMin = 0.0;
        if (rMax < 0.0 && rMax > -1e-9) rMax = 0.0;
        double rRef = K * tRef + B;
        if (rRef < 0.0 && rRef > -1e-9) rRef = 0.0;
        var Pref = C + (double)(float)tRef * axisUnit;

        // K is the tangent of the half angle; for example K = 1 gives π/4.
        double halfAngle = Math.Atan(K);
        bool hasApex = Math.Abs(K) > 1e-12;
        // When there is no apex, Apex stays at the default vector.
        var apex = new IwVector3d();
        if (hasApex)
        {
            // The apex is where the line reaches r = 0; for example K = 0.5 and B = 2 give tA =
            // -4, measured from C.
            double tA = -B / K;
            apex = C + tA * axisUnit;
        }

        return new Result
        {
            Axis = axisUnit,
            Centroid = C,
            K = K,
            B = B,
            HalfAngleRad = halfAngle,
            Sigma = sigma,
            InlierFrac = frac,

            TMin = tMin,
            TMax = tMax,

            RMin = rMin,
            RMax = rMax,

            TRef = tRef,
            PRef = Pref,
            RRef = rRef,

            Apex = apex,
            HasApex = hasApex,
        };
    }
}
