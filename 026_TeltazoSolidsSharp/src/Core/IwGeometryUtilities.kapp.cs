using System;

namespace Teltazo.SolidsSharp.Core {
    public partial class IwGeometryUtilities {

        /// <summary>Least-squares line through the points in the XY plane (z is only averaged): the
        /// line passes through their centroid (linePoint) and lineGuide is a unit vector oriented
        /// from the first point toward the last. A line within dSnapAngleDeg of the x axis is made
        /// horizontal (rbSnapHorizontal), else one within it of the y axis vertical
        /// (rbSnapVertical). False for fewer than two points or when they all coincide.</summary>
        public static bool BestFitLine2DWithHorizVertSnap(double dSnapAngleDeg, IwTArray<IwVector3d> points, out IwVector3d lineGuide,
            out IwVector3d linePoint, out bool rbSnapHorizontal, out bool rbSnapVertical) {
            lineGuide = new IwVector3d(1.0, 0.0, 0.0);
            linePoint = new IwVector3d(0.0, 0.0, 0.0);
            rbSnapHorizontal = false;
            rbSnapVertical = false;
            int numPoints = points.Size;
            if (numPoints < 2)
                return false;

            for (int i = 0; i < numPoints; i++)
                linePoint = linePoint + points[i];
            linePoint = (1.0 / numPoints) * linePoint;

            double sxx = 0.0, sxy = 0.0, syy = 0.0;
            for (int i = 0; i < numPoints; i++) {
                double dx = points[i].x - linePoint.x;
                double dy = points[i].y - linePoint.y;
                sxx += dx * dx;
                sxy += dx * dy;
                syy += dy * dy;
            }
            if (sxx + syy <= 1.0e-24)
                return false;

            // -- Principal axis of the 2x2 covariance
            double angle = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
            double gx = Math.Cos(angle);
            double gy = Math.Sin(angle);
            IwVector3d span = points[numPoints - 1] - points[0];
            if (gx * span.x + gy * span.y < 0.0) {
                gx = -gx;
                gy = -gy;
            }

            double fromHorizontalDeg = Math.Atan2(Math.Abs(gy), Math.Abs(gx)) * 180.0 / Math.PI;
            if (fromHorizontalDeg <= dSnapAngleDeg) {
                rbSnapHorizontal = true;
                lineGuide = new IwVector3d(gx < 0.0 ? -1.0 : 1.0, 0.0, 0.0);
            } else if (90.0 - fromHorizontalDeg <= dSnapAngleDeg) {
                rbSnapVertical = true;
                lineGuide = new IwVector3d(0.0, gy < 0.0 ? -1.0 : 1.0, 0.0);
            } else {
                lineGuide = new IwVector3d(gx, gy, 0.0);
            }
            return true;
        }
    }
}
