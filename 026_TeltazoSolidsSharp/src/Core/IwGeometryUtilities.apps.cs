using System;

namespace Teltazo.SolidsSharp.Core {
    public partial class IwGeometryUtilities {

        /// <summary>Best fit sphere of the weighted points as an ImplicitSphere, with the average and
        /// maximum distances of the points from it. Null for fewer than four points or when the fit
        /// fails.</summary>
        public static ImplicitSphere BestFitSphere(IwTArray<IwVector3d> points, IwTArray<double> weights) {
            if (points.Size < 4 || BestFitSphere(points, weights, out IwVector3d center, out double radius) ||
                double.IsNaN(radius) || radius <= 0) {
                return null;
            }
            ImplicitSphere sphere = new ImplicitSphere { Origin = center, Radius = radius, Axis = IwVector3d.UnitZ, XAxis = IwVector3d.UnitX };
            sphere.ComputeShiftAndParameters(points, out double average, out double maximum, out _, out _);
            sphere.AverageDistanceToSurface = average;
            sphere.MaximumDistanceToSurface = maximum;
            return sphere;
        }

        /// <summary>The point at fraction t (0 to 1) of the length of the polyline; its ends outside
        /// that range.</summary>
        public static IwVector3d PolyLineEvaluate(double t, IwTArray<IwVector3d> points) {
            double total = 0.0;
            for (int i = 1; i < points.Size; i++) {
                total += points[i].DistanceBetween(points[i - 1]);
            }
            double target = Math.Max(0.0, Math.Min(1.0, t)) * total;
            for (int i = 1; i < points.Size; i++) {
                double length = points[i].DistanceBetween(points[i - 1]);
                if (target <= length && length > 0.0) {
                    return points[i - 1] + (points[i] - points[i - 1]) * (target / length);
                }
                target -= length;
            }
            return points.LastElement;
        }
    }
}
