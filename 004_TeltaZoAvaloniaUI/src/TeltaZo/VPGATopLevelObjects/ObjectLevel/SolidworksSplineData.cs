/*
 * Converts SolidWorks spline data, given as a flat coordinate array and a raw knot vector, into a
 * kernel B-spline curve. CreateCurve unpacks control points, plus weights when dimension is 4, and
 * CompressKnots turns repeated knots into distinct values with multiplicities for CreateCanonical.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

internal static class SolidworksSplineData {
    internal static IwBSplineCurve CreateCurve(int dimension, int degree, int pointCount, double[] coordinates, double[] rawKnots) {
        // Each point uses dimension values, so 3 points of dimension 4 need exactly 12
        // coordinates.
        if(dimension < 2 || dimension > 4 || pointCount < 2 || coordinates == null || coordinates.Length != pointCount * dimension)
            throw new InvalidOperationException("SolidWorks returned an invalid curve control polygon.");
        IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
        IwTArray<double> weights = new IwTArray<double>();
        for(int j = 0, o = 0; j < pointCount; j++, o += dimension) {
            // Two-dimensional data gets z = 0; dimension 4 reads x, y, z and then the weight.
            var point = new IwVector3d(coordinates[o], coordinates[o + 1], dimension == 2 ? 0.0 : coordinates[o + 2]);
            if(dimension == 4) {
                double weight = coordinates[o + 3];
                if(!double.IsFinite(weight) || weight <= 0) throw new InvalidOperationException("Invalid rational curve weight.");
                weights.Add(weight);
                // The stored point is the coordinates scaled by the weight, so (1, 0, 0) with
                // weight 2 becomes (2, 0, 0).
                point *= weight;
            }
            points.Add(point);
        }
        CompressKnots(rawKnots, out IwTArray<double> knots, out IwTArray<int> multiplicities);
        // Rational data is passed as three-dimensional points with weights; for other dimensions
        // the weights array stays empty.
        IwBSplineCurve.CreateCanonical(dimension == 4 ? 3 : dimension, degree, points,
            IwBSplineCurveForm.Unspecified, multiplicities, knots,
            IwKnotType.UnspecifiedKnots, weights, null, out IwBSplineCurve result);
        if(result == null) throw new InvalidOperationException("The kernel could not create an edge curve.");
        return result;
    }

    /// <summary>
    /// Raw knots must be finite and non-decreasing; exactly equal values merge, so [0,0,0,1,2,2,2]
    /// becomes knots [0,1,2] with multiplicities [3,1,3].
    /// </summary>
    internal static void CompressKnots(double[] source, out IwTArray<double> knots, out IwTArray<int> multiplicities) {
        if(source == null || source.Length == 0) throw new InvalidOperationException("An empty knot vector was returned.");
        knots = new IwTArray<double>();
        multiplicities = new IwTArray<int>();
        foreach(double raw in source) {
            if(!double.IsFinite(raw) || knots.Size > 0 && raw < knots.LastElement)
                throw new InvalidOperationException("SolidWorks returned an invalid knot vector.");
            if(knots.Size > 0 && knots.LastElement == raw) multiplicities[multiplicities.Size - 1]++;
            else { knots.Add(raw); multiplicities.Add(1); }
        }
    }
}
