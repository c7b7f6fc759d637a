/*
 * Turns a STEP surface curve, seam curve or bare pcurve into a 3D IwCurve. When the master
 * representation is CURVE_3D, that curve is built directly. Otherwise the selected pcurve's UV
 * curve is placed on a surface built around the edge endpoints, trimmed to the edge if it is a
 * line, and lifted onto that surface. A cubic B-spline is then fitted to the lifted curve, with
 * StepSurfaceCurveBreaks supplying the parameters it must sample. The temporary UV curve, surface
 * and lifted curve are disposed before the result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.StepFileReader;

internal static class StepSurfaceCurveConverter
{
    /// <summary>
    /// Tolerance must be finite and positive. edgeStart and edgeEnd bound the region in which the
    /// basis surface is built and, for UV lines, fix the edge's extent; sameSense chooses which way
    /// a periodic line wraps.
    /// </summary>
    internal static IwCurve Create(
        StepEntity geometry,
        double tolerance,
        string angleUnits,
        IwVector3d edgeStart,
        IwVector3d edgeEnd,
        bool sameSense)
    {
        if (!double.IsFinite(tolerance) || tolerance <= 0.0)
        {
            throw new InvalidOperationException(
                $"{geometry.EntityType} #{geometry.Id} requires a positive import tolerance.");
        }

        List<Pcurve> associations;
        string masterRepresentation;
        StepEntity? curve3D;

        if (geometry is SurfaceCurve surfaceCurve)
        {
            associations = surfaceCurve.AssociatedGeometry;
            masterRepresentation = surfaceCurve.MasterRepresentation;
            curve3D = surfaceCurve.Curve3D;
        }
        else if (geometry is SeamCurve seamCurve)
        {
            associations = seamCurve.AssociatedGeometry;
            masterRepresentation = seamCurve.MasterRepresentation;
            curve3D = seamCurve.Curve3D;
        }
        else
        {
            // Any other entity is cast to Pcurve, so a non-pcurve throws InvalidCastException; a
            // bare pcurve acts as its own PCURVE_S1 master.
            associations = new List<Pcurve> { (Pcurve)geometry };
            masterRepresentation = "PCURVE_S1";
            curve3D = null;
        }

        // STEP enumeration values are written between dots, so trimming lets .CURVE_3D. and
        // CURVE_3D compare equal.
        string? normalizedMaster = masterRepresentation?.Trim('.');
        if (string.Equals(normalizedMaster, "CURVE_3D", StringComparison.OrdinalIgnoreCase))
        {
            IwCurve? master = curve3D?.CreateIwCurve();
            // A missing 3D curve, or one that is itself a curve on a surface, is rejected; a built
            // curve is disposed first because it is not returned.
            if (master is null || master is IwCrvOnSurf)
            {
                master?.Dispose();
                throw new InvalidOperationException($"{geometry.EntityType} #{geometry.Id} has no supported CURVE_3D master.");
            }
            return master;
        }

        // Only PCURVE_S2 selects the second association; PCURVE_S1, a null master or any other
        // value uses the first.
        int sideIndex = string.Equals(normalizedMaster, "PCURVE_S2", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        Pcurve? sideCurve = sideIndex < associations.Count ? associations[sideIndex] : null;
        if (sideCurve?.BasisSurface is null)
        {
            throw new InvalidOperationException($"{geometry.EntityType} #{geometry.Id} has no resolved basis surface for PCURVE_S{sideIndex + 1}.");
        }

        // The UV geometry may be wrapped in a DEFINITIONAL_REPRESENTATION, which must hold exactly
        // one item to be unwrapped.
        StepEntity uvReference = sideCurve.ReferenceToCurve;
        if (uvReference is DefinitionalRepresentation representation)
        {
            if (representation.Items.Count != 1)
            {
                throw new InvalidOperationException($"PCURVE #{sideCurve.Id} requires one curve in DEFINITIONAL_REPRESENTATION #{representation.Id}.");
            }
            uvReference = representation.Items[0];
        }
        if (uvReference is null)
        {
            throw new InvalidOperationException($"PCURVE #{sideCurve.Id} has an unresolved UV curve reference.");
        }

        IwCurve? uvCurve = uvReference.CreateIwCurve();
        if (uvCurve is null)
        {
            throw new InvalidOperationException(
                $"PCURVE #{sideCurve.Id} cannot create its UV curve from {uvReference.EntityType} #{uvReference.Id}.");
        }

        try
        {
            // With endpoints (0,0,0) and (3,4,0) the diagonal is 5, so with a smaller tolerance
            // the box grows by 5 and extends past the edge ends; coincident endpoints fall back to
            // the tolerance.
            IwExtent3d edgeBox = new();
            edgeBox.Init();
            edgeBox.AddPoint3d(edgeStart);
            edgeBox.AddPoint3d(edgeEnd);
            edgeBox.ExpandAbsolute(Math.Max(tolerance, edgeBox.DiagonalVector.Length()));

            IwSurface basis = StepPCurveSurface.Create(sideCurve.BasisSurface!, edgeBox, angleUnits);
            try
            {
                // A UV line is trimmed to the edge: both endpoints are projected into surface UV,
                // then onto the line, to get raw line parameters.
                if (uvCurve is IwLine)
                {
                    IwVector2d localStart = StepPCurveSurface.Project(
                        sideCurve.BasisSurface!, basis, edgeStart, angleUnits);
                    IwVector2d localEnd = StepPCurveSurface.Project(
                        sideCurve.BasisSurface!, basis, edgeEnd, angleUnits, localStart);
                    double rawStart = uvCurve.ClosestPoint(new IwVector3d(localStart.x, localStart.y, 0.0));
                    double rawEnd = uvCurve.ClosestPoint(new IwVector3d(localEnd.x, localEnd.y, 0.0));

                    // Evaluating one parameter unit ahead gives the UV step per unit of line
                    // parameter, used to turn a surface period into a parameter distance.
                    uvCurve.EvaluatePoint(rawStart, out IwVector3d anchor);
                    uvCurve.EvaluatePoint(rawStart + 1.0, out IwVector3d unit);
                    IwVector3d flatStep = unit - anchor;
                    StepPCurveSurface.GetParameterPeriods(
                        sideCurve.BasisSurface!,
                        angleUnits,
                        out double meshPeriodU,
                        out double meshPeriodV);
                    // Only a line running along a single periodic UV axis gets a wrap length; a u
                    // period of 2π with a step x of 0.5 gives 4π of line parameter per turn.
                    double periodicMagnitude = 0.0;
                    if (meshPeriodU > 0.0 && Math.Abs(flatStep.x) > 0.0 &&
                        Math.Abs(flatStep.y) < 1.0e-12)
                        periodicMagnitude = Math.Abs(meshPeriodU / flatStep.x);
                    else if (meshPeriodV > 0.0 && Math.Abs(flatStep.y) > 0.0 &&
                        Math.Abs(flatStep.x) < 1.0e-12)
                        periodicMagnitude = Math.Abs(meshPeriodV / flatStep.y);

                    // Coincident or reversed projections along a periodic direction are moved one
                    // period forward, or backward for reversed sense, so a full-turn edge with
                    // rawStart = rawEnd = 0 and a 2π wrap becomes [0, 2π] instead of an empty
                    // interval.
                    if (periodicMagnitude > 0.0)
                    {
                        if (sameSense && rawEnd <= rawStart)
                            rawEnd += periodicMagnitude;
                        else if (!sameSense && rawEnd >= rawStart)
                            rawEnd -= periodicMagnitude;
                    }

                    var rawInterval = new IwExtent1d(
                        Math.Min(rawStart, rawEnd),
                        Math.Max(rawStart, rawEnd));
                    // A degenerate interval, such as a non-periodic edge whose endpoints project
                    // to the same point, is rejected before trimming.
                    if (!double.IsFinite(rawInterval.Length) || rawInterval.Length <= 1.0e-12)
                    {
                        throw new InvalidOperationException(
                            $"PCURVE #{sideCurve.Id} could not determine a finite edge interval.");
                    }
                    uvCurve.Trim(ref rawInterval);
                }

                using IwCrvOnSurf lifted = new(uvCurve, basis, basis.NaturalUVDomain, 0);
                // The fit targets half the import tolerance; the lifted curve is disposed when
                // this try block ends, before the basis surface and UV curve in the finally
                // blocks.
                return Approximate(lifted, uvCurve, basis, tolerance * 0.5, geometry);
            }
            finally
            {
                basis.Dispose();
            }
        }
        finally
        {
            uvCurve.Dispose();
        }
    }

    /// <summary>
    /// Fits a cubic B-spline to the lifted curve, doubling the requested span count from 8 up to
    /// 1024 until a dense check lies within 80% of maximumError. Points are fitted relative to the
    /// start point and translated back by it on success.
    /// </summary>
    private static IwBSplineCurve Approximate(
        IwCrvOnSurf lifted,
        IwCurve uvCurve,
        IwSurface surface,
        double maximumError,
        StepEntity geometry)
    {
        IwExtent1d interval = lifted.NaturalInterval;
        if (!double.IsFinite(interval.Min) || !double.IsFinite(interval.Max) || interval.Length <= 0.0)
        {
            throw new InvalidOperationException($"{geometry.EntityType} #{geometry.Id} has an invalid pcurve interval.");
        }

        // The curve counts as closed when its ends lie within a tenth of maximumError and the
        // finite-difference tangents taken 1e-5 from each end differ by less than one degree.
        IwVector3d anchor = C(0.0);
        IwVector3d finishPoint = C(1.0);
        IwVector3d startTangent = C(1.0e-5) - anchor;
        IwVector3d endTangent = finishPoint - C(0.99999);
        double tangentLengths = Math.Sqrt(startTangent.LengthSquared() * endTangent.LengthSquared());
        bool closed = anchor.DistanceBetween(finishPoint) <= maximumError * 0.1 &&
            tangentLengths > 0.0 &&
            startTangent.Dot(endTangent) / tangentLengths > Math.Cos(IwMath.DegreesToRadians(1.0));
        SortedSet<double> structuralBreaks = StepSurfaceCurveBreaks.GetNormalizedBreaks(uvCurve, surface);

        // Each structural span is split into 16 equal pieces; breaks 0, 0.5 and 1 add 1/32 through
        // 15/32 and 17/32 through 31/32, so every knot span is sampled along with its ends.
        var baseParameters = new SortedSet<double>(structuralBreaks);
        const int supportSegmentsPerCurveSpan = 16;
        double previous = 0.0;
        foreach (double next in structuralBreaks)
        {
            if (next > previous)
            {
                for (int i = 1; i < supportSegmentsPerCurveSpan; i++)
                    baseParameters.Add(previous + (next - previous) * i / supportSegmentsPerCurveSpan);
            }
            previous = next;
        }

        double lastDeviation = double.PositiveInfinity;
        for (int requestedSpanCount = 8;
            requestedSpanCount <= 1024;
            requestedSpanCount *= 2)
        {
            const int residualSubdivisionsPerContinuousSpan = 8;
            // This is the total sample count over [0, 1]: 64 for 8 spans, 128 for 16 and 8192 for
            // 1024.
            int samplesPerSpan = Math.Max(64, requestedSpanCount * residualSubdivisionsPerContinuousSpan);
            var parameters = new SortedSet<double>();
            for (int i = 0; i <= samplesPerSpan; i++)
                parameters.Add(i / (double)samplesPerSpan);
            // Open fits also sample every structural parameter; closed fits sample only the
            // uniform grid.
            if (!closed) parameters.UnionWith(baseParameters);

            var points = new IwTArray<IwVector3d>();
            var samples = new IwTArray<double>();
            foreach (double normalized in parameters)
            {
                samples.Add(normalized);
                points.Add(C(normalized) - anchor);
            }
            if (closed) points[points.Size - 1] = points[0]; // Force C0 closure before fitting.

            IwBSplineCurve? approximation = null;
            try
            {
                if (closed)
                {
                    IwBSplineCurve.CreateApproximatingCurvePeriodic(
                        requestedSpanCount,
                        IwCurveParameterizationType.Uniform,
                        3,
                        3,
                        points,
                        out var closedApproximation,
                        false);
                    approximation = closedApproximation;
                }
                else
                {
                    IwBSplineCurve.CreateApproximatingCurve(
                        requestedSpanCount,
                        IwCurveParameterizationType.Uniform,
                        3,
                        3,
                        points,
                        samples,
                        null,
                        null,
                        out approximation,
                        false);
                }
                // A failed fit moves on to the next, doubled span count.
                if (approximation is null) continue;

                // Verification checks the structural parameters plus a grid four times denser than
                // the fitting grid, evaluating the fit at the same fraction of its own interval.
                var verificationParameters = new SortedSet<double>(baseParameters);
                const int verificationSubdivisionsPerSpanAtKernelTolerance = 4;
                int verificationSamples = samplesPerSpan * verificationSubdivisionsPerSpanAtKernelTolerance;
                for (int i = 0; i <= verificationSamples; i++)
                    verificationParameters.Add(i / (double)verificationSamples);

                lastDeviation = 0.0;
                foreach (double normalized in verificationParameters)
                {
                    approximation.EvaluatePoint(approximation.NaturalInterval.Evaluate(normalized), out IwVector3d approx);
                    double sampleDeviation = (approx + anchor).DistanceBetween(C(normalized));
                    // A non-finite distance marks the whole attempt as failed with infinite
                    // deviation.
                    if (!double.IsFinite(sampleDeviation))
                    {
                        lastDeviation = double.PositiveInfinity;
                        break;
                    }
                    lastDeviation = Math.Max(lastDeviation, sampleDeviation);
                }

                // Acceptance leaves 20% of maximumError as margin, and a closed result must also
                // report itself periodic; clearing the local hands the curve to the caller so the
                // finally block does not dispose it.
                if (lastDeviation <= maximumError * 0.8 && (!closed || approximation.IsPeriodic()))
                {
                    IwAxis2Placement back = new(false);
                    back.Translate(anchor);
                    approximation.Transform(back);
                    IwBSplineCurve result = approximation;
                    approximation = null;
                    return result;
                }
            }
            finally
            {
                approximation?.Dispose();
            }
        }

        // Reached only after all eight attempts fail; the message reports the deviation of the
        // last attempt that produced a fit, or infinity if none did.
        throw new InvalidOperationException(
            $"{geometry.EntityType} #{geometry.Id} could not be approximated within half the import tolerance ({maximumError:G6}); sampled deviation was {lastDeviation:G6}.");

        // Evaluates the lifted curve at a fraction of its natural interval and throws on
        // non-finite coordinates, which also aborts the surrounding fit loop.
        IwVector3d C(double normalized)
        {
            lifted.EvaluatePoint(interval.Evaluate(normalized), out IwVector3d point);
            if (!double.IsFinite(point.x) || !double.IsFinite(point.y) || !double.IsFinite(point.z))
            {
                throw new InvalidOperationException($"{geometry.EntityType} #{geometry.Id} produced a non-finite lifted point.");
            }
            return point;
        }
    }
}
