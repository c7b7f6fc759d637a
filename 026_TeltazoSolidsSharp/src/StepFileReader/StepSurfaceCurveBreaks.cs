/*
 * Finds where a UV curve must be split so that no piece crosses one of its own knots or a knot
 * line of the surface it lies on, as fractions of the curve's natural interval. Curve knots are
 * normalized directly. Surface knots in each direction are found by intersecting the UV curve with
 * planes along that axis. All results go into one sorted, de-duplicated set that always holds 0
 * and 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.StepFileReader;

internal static class StepSurfaceCurveBreaks
{
    internal static SortedSet<double> GetNormalizedBreaks(IwCurve uvCurve, IwSurface surface)
    {
        ArgumentNullException.ThrowIfNull(uvCurve);
        ArgumentNullException.ThrowIfNull(surface);

        // Normalizing divides by the interval length, so a zero, negative or non-finite interval
        // is rejected before any break is computed.
        IwExtent1d interval = uvCurve.NaturalInterval;
        if (!double.IsFinite(interval.Min) || !double.IsFinite(interval.Max) ||
            !double.IsFinite(interval.Length) || interval.Length <= 0.0)
        {
            throw new InvalidDataException("A STEP UV curve requires a finite positive interval to find its surface spans.");
        }

        var breaks = new SortedSet<double> { 0.0, 1.0 };

        // Maps a raw curve parameter into [0, 1] and keeps only finite values strictly inside it;
        // with interval [2, 6] the value 3 becomes 0.25, while 2 and 7 are skipped.
        void AddParameter(double parameter)
        {
            if (!double.IsFinite(parameter)) return;
            double normalized = (parameter - interval.Min) / interval.Length;
            if (double.IsFinite(normalized) && normalized > 0.0 && normalized < 1.0)
            {
                breaks.Add(normalized);
            }
        }

        void AddSurfaceCrossings(IwSrfParamType direction, IwVector3d normal)
        {
            var knots = new IwTArray<double>();
            surface.GetKnots(direction, knots);
            var uniqueKnots = new SortedSet<double>();
            foreach (double knot in knots)
            {
                if (double.IsFinite(knot)) uniqueKnots.Add(knot);
            }
            if (uniqueKnots.Count == 0) return;

            // Smallest spacing between distinct surface knots; it stays infinite when there is a
            // single knot.
            double minimumGap = double.PositiveInfinity;
            double previous = double.NaN;
            foreach (double knot in uniqueKnots)
            {
                if (double.IsFinite(previous))
                    minimumGap = Math.Min(minimumGap, knot - previous);
                previous = knot;
            }

            IwSolutionArray solutions = IwSolutionArray.RecycleSolution();
            try
            {
                foreach (double knot in uniqueKnots)
                {
                    double scale = Math.Max(1.0, Math.Abs(knot));
                    // For knots 0, 0.5 and 1, the gap is 0.5 and the scale is 1, giving
                    // max(3.55e-15, min(1e-12, 5e-5)) = 1e-12; closely spaced knots shrink the
                    // tolerance below the gap between them.
                    double equalityTolerance = Math.Max(
                        3.552713678800501e-15 * scale,
                        Math.Min(1.0e-12 * scale, minimumGap * 1.0e-4));
                    uvCurve.GlobalPropertyAnalysis(
                        interval,
                        IwCurvePropertyType.PlaneIntersection,
                        -knot,
                        normal,
                        equalityTolerance,
                        solutions);
                    for (int i = 0; i < solutions.Size; i++)
                    {
                        IwSolution solution = solutions[i];
                        AddParameter(solution.StartValues[0]);
                        // A range solution means the curve runs along the knot line, so both of
                        // its ends become breaks.
                        if (solution.SolutionType == IwSolutionType.RangeOfValues)
                            AddParameter(solution.EndValues[0]);
                    }
                }
            }
            finally
            {
                // Returns the pooled solution array even when the analysis throws.
                IwSolutionArray.RecycleSolution(solutions);
            }
        }

        var rawBreaks = new IwTArray<double>();
        uvCurve.GetKnots(rawBreaks);
        foreach (double rawBreak in rawBreaks) AddParameter(rawBreak);

        // U knots are matched against the x coordinate of UV points and V knots against y.
        AddSurfaceCrossings(IwSrfParamType.UDirection, new IwVector3d(1.0, 0.0, 0.0));
        AddSurfaceCrossings(IwSrfParamType.VDirection, new IwVector3d(0.0, 1.0, 0.0));

        return breaks;
    }
}
