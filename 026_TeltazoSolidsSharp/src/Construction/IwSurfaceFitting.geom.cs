using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public partial class IwSurfaceFitting
    {
        /// <summary>
        /// As CreateFittedSurfaceFromPointsAndNormals, with the projection plane given instead of
        /// found from the points: it passes through the centroid of the points with normal
        /// crPlaneNormal and its u direction along crStartDirection, trimmed to the projected
        /// points grown by half. The point penalty scale is 0.01, as the callers of
        /// CreateFittedSurfaceFromPointsAndNormals use. Returns null when the points span no area in
        /// the plane.
        /// </summary>
        public static IwSurface CreateProgressiveFittedSurfaceFromPointsAndNormals(IwTArray<IwVector3d> points, IwTArray<IwVector3d> normals, int maxSubdivisionLevel,
            double normalWeight, double tolerance, double angleToleranceDeg, bool usePointsOnlyNoNormals, IwVector3d crPlaneNormal, IwVector3d crStartDirection)
        {
            IwVector3d vCentroid = new IwVector3d(0.0, 0.0, 0.0);
            foreach (IwVector3d vPoint in points)
                vCentroid += vPoint;
            vCentroid /= points.Size;
            IwVector3d vXAxis = crStartDirection;
            vXAxis.Unitize();
            IwVector3d vYAxis = crPlaneNormal * vXAxis;
            vYAxis.Unitize();
            IwExtent2d uvDomain = new IwExtent2d(new IwVector2d(-1234567.0, -1234567.0), new IwVector2d(1234567.0, 1234567.0));
            IwBSPlane pPlane = new IwBSPlane(vCentroid, vXAxis, vYAxis, new IwVector2d(1.0, 1.0), uvDomain);
            pPlane.ProjectPointToUVDomain(vCentroid, out IwVector2d vUV);
            IwExtent2d pointsDomain = new IwExtent2d(vUV);
            foreach (IwVector3d vPoint in points)
            {
                pPlane.ProjectPointToUVDomain(vPoint, out vUV);
                pointsDomain.AddPoint2d(vUV);
            }
            pointsDomain.ExpandRelative(0.5);
            IwVector2d vSize = pointsDomain.DiagonalVector;
            if (vSize.x < 1E-12 || vSize.y < 1E-12)
            {
                pPlane.Dispose();
                return null;
            }
            pPlane.TrimWithDomain(pointsDomain);

            IwSurfaceFitting fitting = new IwSurfaceFitting();
            fitting.cornerPoints.Append(points);
            fitting.cornerNormals.Append(normals);
            fitting.cornerNormalWeight = normalWeight;
            fitting.CurveTolerance = tolerance;
            IwSurface result = fitting.CreateFittedSurfaceFromConstraints(tolerance, tolerance, angleToleranceDeg, pPlane, true, true, true, out bool bSelfIntersection,
                maxSubdivisionLevel, 0.01, 0.01, 0.01, true, null, false, usePointsOnlyNoNormals, false);
            pPlane.Dispose();
            return result;
        }
    }
}
