using System;

namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// High-level unified partial-cone fitter.
///
/// Wrapper around the full fit pipeline:
///   1) robust normal-based axis estimate
///   2) fixed-axis geometric fit
///
/// Model:
///   ||q(P)|| = K*t(P) + B
/// where:
///   q(P) = component of (P - AxisPoint) perpendicular to axis
///   t(P) = axial coordinate dot(A, P - AxisPoint)
///
/// Apex:
///   t_apex = -B / K
///   apex   = AxisPoint + A * t_apex
///
/// Half angle:
///   halfAngle = atan(K)
/// </summary>
public static class ConePartialFitterIw
{
    /// <summary>
    /// Apex parameter tApex = -B/K along Axis from AxisPoint. For example, K = 0.5 and B = 2 give
    /// tApex = -4.
    /// </summary>
    public struct FitResult
    {
        public IwVector3d Axis;
        public IwVector3d Origin;
        public IwVector3d AxisPoint;

        public double Cx, Cy;   // apparent circle-center coordinates
        public double K;        // slope: tan(halfAngle)
        public double B;        // intercept: B = -K * tApex
        public double HalfAngleRad;

        public double Sigma;

        public double Cost;
        public double InlierFrac;
        public double AverageDeviation;
    }

    public struct ResidualStats
    {
        public double MeanAbs;
        public double Rms;
        public double MaxAbs;
        public double MaxAbsInliers;
    }

    public struct SegmentResult
    {
        public IwVector3d Apex;
        public double TApex;

        public double TMin;
        public double TMax;

        public IwVector3d CenterMin;
        public IwVector3d CenterMax;

        public double RadiusMin;
        public double RadiusMax;
    }

    /// <summary>
    /// Public orchestrator for partial-cone fitting.
    /// </summary>
    public static FitResult Fit(
        IwTArray<TriangleSampleCentroidNormal> samples,
        double snapAngle,
        int normalIrlsIters = 8,
        int geometricIrlsIters = 12,
        double inlierSigmaMult = 2.5,
        bool alignNormalsToMean = true,
        bool refineGeometricDirection = true)
    {
        return ConeAxisFromNormalsRobustIw.FitConePartial(
            samples,
            snapAngle,
            normalIrlsIters: normalIrlsIters,
            geometricIrlsIters: geometricIrlsIters,
            inlierSigmaMult: inlierSigmaMult,
            alignNormalsToMean: alignNormalsToMean,
            refineGeometricDirection: refineGeometricDirection);
    }

    /// <summary>
    /// Audit the final model against the original samples.
    /// </summary>
    public static ResidualStats ComputeResidualStats(
        IwTArray<TriangleSampleCentroidNormal> samples,
        FitResult fit,
        double inlierSigmaMult = 2.5)
    {
        double sumW = 0.0;
        double sumAbs = 0.0;
        double sumSq = 0.0;
        double maxAbs = 0.0;

        // Sigma comes from the fit, so the inlier test here matches the threshold FitForFixedAxis
        // used.
        double thresh = inlierSigmaMult * fit.Sigma;
        double maxInliers = 0.0;

        for (int i = 0; i < samples.Size; i++)
        {
            // Only positive-weight samples count, and the mean and RMS are weighted, unlike the
            // fit's AverageDeviation.
            double w = Math.Max(0.0, samples[i].W);
            if (w <= 0.0) continue;

            var d = samples[i].P - fit.AxisPoint;

            double t = FitterCommon.Dot(fit.Axis, d);
            var q = d - (fit.Axis * t);

            double r = q.Length();
            double res = r - (fit.K * t + fit.B);
            double ar = Math.Abs(res);

            sumW += w;
            sumAbs += w * ar;
            sumSq += w * res * res;
            if (ar > maxAbs) maxAbs = ar;

            if (ar <= thresh && ar > maxInliers)
                maxInliers = ar;
        }

        if (sumW <= 1e-30)
        {
            // With no usable weight, every statistic returns as zero.
            return default;
        }

        return new ResidualStats
        {
            MeanAbs = sumAbs / sumW,
            Rms = Math.Sqrt(sumSq / sumW),
            MaxAbs = maxAbs,
            MaxAbsInliers = maxInliers
        };
    }

    /// <summary>
    /// Build the conical segment between two axial parameters.
    /// </summary>
    public static SegmentResult BuildSegment(
        FitResult fit,
        double tMin,
        double tMax)
    {
        // K = 0, a cylinder, makes tApex infinite or NaN.
        double tApex = -fit.B / fit.K;
        var apex = fit.AxisPoint + (fit.Axis * tApex);

        var centerMin = fit.AxisPoint + (fit.Axis * tMin);
        var centerMax = fit.AxisPoint + (fit.Axis * tMax);

        // A radius comes out negative when the t value lies beyond the apex, on the side where K*t
        // + B < 0.
        double rMin = fit.K * tMin + fit.B;
        double rMax = fit.K * tMax + fit.B;

        return new SegmentResult
        {
            Apex = apex,
            TApex = tApex,

            TMin = tMin,
            TMax = tMax,

            CenterMin = centerMin,
            CenterMax = centerMax,

            RadiusMin = rMin,
            RadiusMax = rMax
        };
    }
}
