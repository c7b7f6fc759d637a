/*
 * Estimates a cone's axis direction from unit surface normals, then hands it to a fixed-axis
 * geometric fit that decides the final cone. EstimateAxis normalizes the normals and can
 * sign-align them. It then alternates a weighted principal-direction solve with Huber reweighting
 * of each normal's deviation from the mean axial projection. FitConePartial snaps that direction
 * and fits the cone for it with ConeFitPartialIw. It can then hill-climb the direction on the
 * geometric cost before building the result. Only the axis of the normal estimate reaches the
 * geometric stage; its half-angle, sigma and cost are dropped.
 */
using System;

namespace Teltazo.SolidsSharp.Core;

public static class ConeAxisFromNormalsRobustIw
{
    /// <summary>
    /// Result of the normal-only estimate: SinHalfAngle is the weighted mean of the normals' dot
    /// with Axis, clamped to [0,1]. Cost is the base-weighted Huber sum of the deviations from that
    /// mean.
    /// </summary>
    public struct FitResult
    {
        public IwVector3d Axis;
        public double SinHalfAngle;
        public double HalfAngleRad;
        public double Sigma;
        public double Cost;
    }

    /// <summary>
    /// Robust PCA on normals for an initial cone axis and half-angle estimate.
    /// </summary>
    public static FitResult EstimateAxis(
        IwTArray<TriangleSampleCentroidNormal> samples,
        int irlsIters = 8,
        bool alignNormalsToMean = true)
    {
        // An empty array throws, but a non-empty array with no usable normal is not rejected here.
        if (samples.Size == 0)
            throw new ArgumentException("No samples.");

        int m = samples.Size;

        // Normalize normals, zero weights for invalid ones
        var normals = new IwVector3d[m];
        // weights keeps the clamped input weights for the whole fit. working holds the
        // Huber-reduced weights that drive each iteration's mean and covariance. deviations is
        // refilled every iteration and is read again for the final sigma.
        var weights = new double[m];
        var working = new double[m];
        var deviations = new double[m];

        for (int i = 0; i < m; i++)
        {
            var n = samples[i].N;
            double w = Math.Max(0.0, samples[i].W);

            double len = n.Length();
            // A near-zero normal cannot be normalized, so it is kept as is and excluded through a
            // zero weight.
            if (len > 1e-20)
            {
                n /= len;
            }
            else
            {
                w = 0.0;
            }

            normals[i] = n;
            weights[i] = w;
            working[i] = w;
        }

        // Optional sign alignment to reduce inward/outward ambiguity
        if (alignNormalsToMean)
        {
            // Without this, normals pointing inward and outward would sit on two opposite circles,
            // which reads as spread along the axis in the covariance below. Flipping each normal
            // into the mean's hemisphere prevents that. The step is skipped when the mean has
            // near-zero length.
            var mean = WeightedMean(normals, weights);
            double len = mean.Length();
            if (len > 1e-20)
            {
                mean /= len;

                for (int i = 0; i < m; i++)
                {
                    if (weights[i] <= 0.0) continue;
                    if (FitterCommon.Dot(normals[i], mean) < 0.0)
                        normals[i] = -normals[i];
                }
            }
        }

        // With irlsIters of zero the loop never runs, so the result keeps UnitZ, a mean dot of
        // zero and a half-angle of zero.
        var axis = IwVector3d.UnitZ;
        double meanDot = 0.0;
        double sigma = 0.0;
        double cost = 0.0;

        // Robust PCA on normals for an initial axis estimate.
        // This is only the starting direction; the actual partial cone is fit
        // in a fixed-axis geometric stage.
        for (int iter = 0; iter < irlsIters; iter++)
        {
            var mean = WeightedMean(normals, working);
            var cov = WeightedCovariance(normals, working, mean);
            // On a cone every unit normal makes the same angle with the axis, so the normals lie
            // on a circle in a plane perpendicular to it. The third eigenvector column is used as
            // that least-spread direction.
            Eigen3x3.SymmetricEigenDecomposition(cov, out var eigenvectors, out _, out _, out _, 32, 1e-12, true);

            var minEigenvector = new IwVector3d(
                eigenvectors.M02,
                eigenvectors.M12,
                eigenvectors.M22
            );
            axis = FitterCommon.NormalizeSafe(minEigenvector);
            meanDot = WeightedMeanDot(normals, working, axis);

            // An eigenvector's sign is arbitrary. Flipping it so the weighted mean dot is
            // non-negative makes the axis point toward the normals and keeps the final asin within
            // 0 to 90 degrees.
            if (meanDot < 0.0)
            {
                axis = -axis;
                meanDot = -meanDot;
            }

            for (int i = 0; i < m; i++)
            {
                if (weights[i] <= 0.0)
                {
                    deviations[i] = 0.0;
                    continue;
                }

                // cone definition: dot(normal, axis) is constant
                double proj = FitterCommon.Dot(axis, normals[i]);
                double dev = System.Math.Abs(proj - meanDot);
                deviations[i] = dev;
            }

            // Robust scale: weighted median deviation times 1.4826, using the base weights rather
            // than the working ones. The tiny floor keeps c positive when every deviation is zero.
            sigma = 1.4826 * FitterCommon.WeightedMedian(deviations, weights) + 1e-12;
            double c = 1.345 * sigma;

            for (int i = 0; i < m; i++)
            {
                double wi = weights[i];
                if (wi <= 0.0)
                {
                    working[i] = 0.0;
                    continue;
                }

                double ri = deviations[i];
                // Huber weight: deviations within c keep full weight, larger ones are scaled by
                // c/dev. For example sigma 0.1 gives c 0.1345, so a deviation of 0.269 gets half
                // its base weight.
                double psi = (ri <= c) ? 1.0 : (c / (ri + 1e-30));
                working[i] = wi * psi;
            }
        }

        // The deviations now belong to the last axis, so sigma is recomputed from them. The cost
        // is then summed with the base weights, quadratic within cc and linear beyond it.
        sigma = 1.4826 * FitterCommon.WeightedMedian(deviations, weights) + 1e-12;
        double cc = 1.345 * sigma;
        cost = 0.0;

        for (int i = 0; i < m; i++)
        {
            double w = weights[i];
            if (w <= 0.0) continue;

            double proj = FitterCommon.Dot(axis, normals[i]);
            double dev = System.Math.Abs(proj - meanDot);

            double rho = dev <= cc
                ? 0.5 * dev * dev
                : cc * (dev - 0.5 * cc);

            cost += w * rho;
        }

        // On a cone the normal's dot with the axis is the sine of the half-angle, so a mean dot of
        // 0.5 gives 30 degrees. Clamping keeps asin defined.
        double s = FitterCommon.Clamp01(meanDot);
        double halfAngle = System.Math.Asin(s);

        return new FitResult
        {
            Axis = axis,
            SinHalfAngle = s,
            HalfAngleRad = halfAngle,
            Sigma = sigma,
            Cost = cost
        };
    }

    /// <summary>
    /// Orchestrator for the partial-cone fitter:
    /// normals -> initial axis -> geometric fixed-axis fit -> final result.
    /// Normals provide direction context and that is all.
    /// </summary>
    public static ConePartialFitterIw.FitResult FitConePartial(IwTArray<TriangleSampleCentroidNormal> samples,
                                                        double snapAngle,
                                                        int normalIrlsIters = 8,
                                                        int geometricIrlsIters = 12,
                                                        double inlierSigmaMult = 2.5,
                                                        bool alignNormalsToMean = true,
                                                        bool refineGeometricDirection = true)
    {
        var normalFit = EstimateAxis(
            samples,
            irlsIters: normalIrlsIters,
            alignNormalsToMean: alignNormalsToMean);

        // Snapping happens before the geometric fit. Refinement tilts by at least half a degree
        // per move, so it can take the axis off the snapped direction again.
        normalFit.Axis = normalFit.Axis.SnapToOrthogonalPlanes(snapAngle);

        var geoFit = ConeFitPartialIw.FitForFixedAxis(
            samples,
            normalFit.Axis,
            irlsIters: geometricIrlsIters,
            inlierSigmaMult: inlierSigmaMult);

        if (refineGeometricDirection)
            geoFit = RefineDirectionWithGeometricCost(samples, geoFit, geometricIrlsIters, inlierSigmaMult);

        // Cx and Cy are in the basis of the returned axis, so ComputeAxisPoint receives them as
        // they are.
        var axisPoint = ConeFitPartialIw.ComputeAxisPoint(
            geoFit.Origin,
            geoFit.Axis,
            geoFit.Cx,
            geoFit.Cy);

        // HalfAngleRad comes from the geometric slope, not from the normals: K of 0.5 gives about
        // 26.6 degrees. K is non-negative because FitForFixedAxis reverses the axis when its slope
        // comes out negative.
        return new ConePartialFitterIw.FitResult
        {
            Axis = geoFit.Axis,
            Origin = geoFit.Origin,
            AxisPoint = axisPoint,

            Cx = geoFit.Cx,
            Cy = geoFit.Cy,

            K = geoFit.K,
            B = geoFit.B,
            HalfAngleRad = System.Math.Atan(geoFit.K),

            Sigma = geoFit.Sigma,
            Cost = geoFit.Cost,
            InlierFrac = geoFit.InlierFrac,
            AverageDeviation = geoFit.AverageDeviation
        };
    }

    /// <summary>
    /// Hill-climbs the axis on the full geometric cost. It tilts the current best axis by plus and
    /// minus the step about two perpendicular directions and refits each candidate. Rounds repeat
    /// while any candidate strictly lowers the cost, then the step shrinks through 5, 2, 1 and 0.5
    /// degrees. Each round costs four full fixed-axis fits.
    /// </summary>
    private static ConeFitPartialIw.FitResult RefineDirectionWithGeometricCost(
        IwTArray<TriangleSampleCentroidNormal> samples,
        ConeFitPartialIw.FitResult start,
        int irlsIters,
        double inlierSigmaMult)
    {
        var best = start;

        // coarse-to-fine angular search
        double[] degreeSteps = { 5.0, 2.0, 1.0, 0.5 };

        foreach (var degreeStep in degreeSteps)
        {
            double step = FitterCommon.DegreesToRadians(degreeStep);
            bool improved;

            do
            {
                improved = false;

                FitterCommon.BuildOrthonormalBasis(best.Axis, out var u, out var v);

                var candidates = new[]
                {
                    FitterCommon.RotateAroundAxis(best.Axis,  u,  step),
                    FitterCommon.RotateAroundAxis(best.Axis,  u, -step),
                    FitterCommon.RotateAroundAxis(best.Axis,  v,  step),
                    FitterCommon.RotateAroundAxis(best.Axis,  v, -step),
                };

                // Candidates are built from the axis at the start of the round, but each is
                // compared against the current best. A later candidate must therefore beat one
                // accepted earlier in the same round.
                foreach (var cand in candidates)
                {
                    var test = ConeFitPartialIw.FitForFixedAxis(
                        samples,
                        cand,
                        irlsIters: irlsIters,
                        inlierSigmaMult: inlierSigmaMult);

                    if (test.Cost < best.Cost)
                    {
                        best = test;
                        improved = true;
                    }
                }
            }
            while (improved);
        }

        return best;
    }

    /// <summary>
    /// Returns the zero vector when no entry has positive weight; the alignment step detects this
    /// through its length check.
    /// </summary>
    private static IwVector3d WeightedMean(IwVector3d[] normals, double[] w)
    {
        double sx = 0, sy = 0, sz = 0, sw = 0;

        for (int i = 0; i < normals.Length; i++)
        {
            double wi = w[i];
            if (wi <= 0.0) continue;

            sx += wi * normals[i].x;
            sy += wi * normals[i].y;
            sz += wi * normals[i].z;
            sw += wi;
        }

        if (sw <= 1e-30)
            return new IwVector3d(0, 0, 0);

        return new IwVector3d(sx / sw, sy / sw, sz / sw);
    }

    /// <summary>
    /// Returns 0 when no entry has positive weight.
    /// </summary>
    private static double WeightedMeanDot(IwVector3d[] normals, double[] w, IwVector3d axis)
    {
        double s = 0.0, sw = 0.0;

        for (int i = 0; i < normals.Length; i++)
        {
            double wi = w[i];
            if (wi <= 0.0) continue;

            s += wi * FitterCommon.Dot(axis, normals[i]);
            sw += wi;
        }

        if (sw <= 1e-30) return 0.0;
        return s / sw;
    }

    /// <summary>
    /// Covariance divided by the total weight. Only the six distinct entries are summed and then
    /// mirrored into the symmetric matrix; with no positive weight the result is the zero matrix.
    /// </summary>
    private static Mat3 WeightedCovariance(IwVector3d[] normals, double[] w, IwVector3d mean)
    {
        double sxx = 0, sxy = 0, sxz = 0, syy = 0, syz = 0, szz = 0, sw = 0;

        for (int i = 0; i < normals.Length; i++)
        {
            double wi = w[i];
            if (wi <= 0.0) continue;

            var d = normals[i] - mean;

            sxx += wi * d.x * d.x;
            sxy += wi * d.x * d.y;
            sxz += wi * d.x * d.z;
            syy += wi * d.y * d.y;
            syz += wi * d.y * d.z;
            szz += wi * d.z * d.z;
            sw += wi;
        }

        if (sw > 1e-30)
        {
            double inv = 1.0 / sw;
            sxx *= inv; sxy *= inv; sxz *= inv; syy *= inv; syz *= inv; szz *= inv;
        }

        return new Mat3(
            sxx, sxy, sxz,
            sxy, syy, syz,
            sxz, syz, szz);
    }
}
