/*
 * Fits a plane through the samples' weighted centroid, with its normal taken from the weighted
 * covariance, and then scores the plane. The covariance eigenvector is turned to agree with the
 * summed sample normals, and is replaced by that sum when the two differ by more than 10 degrees.
 * Distances of samples from the plane then give a MAD sigma, the inlier share, a weighted Huber
 * cost and the mean absolute distance.
 */
namespace Teltazo.SolidsSharp.Core;

public static class PlaneFitter
{
    public struct FitResult
    {
        public IwVector3d Point;
        public IwVector3d Normal;

        public double Sigma;
        public double InlierFrac;
        public double Cost;
        public double AverageDeviation;
    }

    public static FitResult Fit(
        IwTArray<TriangleSampleCentroidNormal> samples,
        double inlierSigmaMult = 2.5)
    {
        // Unlike the other fitters in this document, an empty input returns a default horizontal
        // plane at the origin instead of throwing.
        if (samples.Size == 0)
            return new FitResult
            {
                Point = IwVector3d.Zero,
                Normal = IwVector3d.UnitZ,
                Sigma = 0,
                InlierFrac = 0,
                Cost = 0,
                AverageDeviation = 0.0
            };

        var p0 = FitterCommon.WeightedCentroid(samples);

        var C = FitterCommon.BuildWeightedCovariance(samples, p0);

        // “prefer normals” hint
        // We’ll use it as: if dot(n,nSum) < 0 then flip.
        var nMean = IwVector3d.Zero;
        // The normal hint is an unweighted sum over all samples, including those with zero weight.
        foreach (var s in samples) nMean += s.N;
        nMean.Unitize();

        // eigen-decomposition
        Eigen3x3.SymmetricEigenDecomposition(C, out Mat3 Q, out double eMin, out double eMid, out double eMax);

        // smallest eigenvector is the third column
        var n = new IwVector3d(Q.M02, Q.M12, Q.M22);
        n = FitterCommon.NormalizeSafe(n);

        // align normal hint
        if (n.Dot(nMean) < 0) n = -n;
        // fall back to the mean normal if the eigenvector deviates too much
        if (n.AngleBetweenInDegrees(nMean) > 10.0)
            n = nMean;

        // robust sigma from residual distances
        int N = samples.Size;
        var dist = new double[N];
        // Zero-weight samples are given distance 0, and those zeros still enter the median.
        for (int i = 0; i < N; i++)
        {
            var w = Math.Max(0.0, samples[i].W);
            if (w <= 0) { dist[i] = 0; continue; }
            double s = FitterCommon.Dot(n, samples[i].P - p0);
            dist[i] = Math.Abs(s);
        }

        // sigma is the MAD scale of the plane distances. thr sets the inlier band, and delta is
        // the Huber cutoff.
        double sigma = 1.4826 * FitterCommon.Median(dist) + 1e-12;
        double thr = inlierSigmaMult * sigma;
        double delta = 1.345 * sigma;

        // inlier fraction
        int inl = 0;
        double totalAbs = 0;
        for (int i = 0; i < N; i++)
        {
            var w = Math.Max(0.0, samples[i].W);
            if (w <= 0) continue;

            double s = FitterCommon.Dot(n, samples[i].P - p0);
            var abs = Math.Abs(s);

            totalAbs += abs;

            // Only positive-weight samples can count as inliers, but the inlier share is divided
            // by the full sample count.
            if (abs <= thr) inl++;
        }

        // robust cost (weighted Huber)
        double cost = 0;
        for (int i = 0; i < N; i++)
        {
            var w = Math.Max(0.0, samples[i].W);
            if (w <= 0) continue;

            double s = FitterCommon.Dot(n, samples[i].P - p0);
            double abs = Math.Abs(s);
            double rho = (abs <= delta) ? 0.5 * s * s : (delta * (abs - 0.5 * delta));
            cost += w * rho;
        }

        // The divisor includes zero-weight samples, which add nothing to totalAbs.
        var averageDeviation = totalAbs / N;

        return new FitResult
        {
            Point = p0,
            Normal = n,
            Sigma = sigma,
            InlierFrac = (double)inl / N,
            Cost = cost,
            AverageDeviation = averageDeviation

        };
    }
}
