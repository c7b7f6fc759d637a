using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Laplacian smoothing of poly vertices: each vertex moves to the average of the vertices
    /// joined to it by an edge, until a pass moves no vertex more than the convergence distance.
    /// </summary>
    public static partial class IwMeshSmoother
    {
        /// <summary>
        /// Smooths the non-lamina vertices in at most maxIterations passes. With optSurface the
        /// vertex points are UV points of that surface: the neighbours are averaged in UV, as the
        /// paver's own SmoothSingleVertex averages them, and moves are measured on the surface.
        /// With optReferenceGeometry each new 3D point is moved to the closest point of the
        /// reference geometry (kept when none is found within convergeDistance times 1e6).
        /// </summary>
        public static void SmoothVertices(IwTArray<IwPolyVertex> vertices, double convergeDistance, int maxIterations,
            IwSurface optSurface, IwReferenceGeometryContainer optReferenceGeometry)
        {
            for (int pass = 0; pass < maxIterations; pass++)
            {
                if (SmoothPass(vertices, optSurface, optReferenceGeometry, convergeDistance * 1e6, double.MaxValue) <= convergeDistance)
                    break;
            }
        }

        /// <summary>
        /// Runs the given number of passes in which every non-lamina vertex moves towards the
        /// average of its neighbours by at most stepLength (then onto the reference geometry,
        /// searched within 100 steps).
        /// </summary>
        public static void SmoothVerticesAveraging(IwTArray<IwPolyVertex> vertices, double stepLength, int iterations,
            IwSurface optSurface, IwReferenceGeometryContainer optReferenceGeometry)
        {
            for (int pass = 0; pass < iterations; pass++)
                SmoothPass(vertices, optSurface, optReferenceGeometry, stepLength * 100.0, stepLength);
        }

        /// <summary>One smoothing pass; returns the largest 3D move.</summary>
        private static double SmoothPass(IwTArray<IwPolyVertex> vertices, IwSurface optSurface,
            IwReferenceGeometryContainer optReferenceGeometry, double searchRadius, double maxStep)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            double maxMove = 0.0;
            foreach (IwPolyVertex vertex in vertices)
            {
                if (vertex.IsLaminaVertex())
                    continue;
                vertex.GetStartingPolyEdges(edges);
                if (edges.Size == 0)
                    continue;
                IwVector3d sum = IwVector3d.Zero;
                foreach (IwPolyEdge edge in edges)
                    sum += edge.EndPoint;
                IwVector3d current = ToModel(vertex.Point, optSurface);
                IwVector3d target = ToModel(sum / edges.Size, optSurface);
                double step = current.DistanceBetween(target);
                if (step > maxStep)
                    target = current + (target - current) * (maxStep / step);
                if (optReferenceGeometry != null &&
                    optReferenceGeometry.ClosestPoint(target, searchRadius, out double _, out IwVector3d onReference, out int _))
                {
                    target = onReference;
                }
                IwVector3d newPoint = target;
                if (optSurface != null)
                {
                    optSurface.DropPoint(target, out IwVector2d uv);
                    newPoint = new IwVector3d(uv.x, uv.y, 0.0);
                }
                double move = current.DistanceBetween(target);
                if (move > maxMove)
                    maxMove = move;
                vertex.Point = newPoint;
            }
            return maxMove;
        }

        /// <summary>The model point of a vertex point: the surface point at it when it is a UV point.</summary>
        private static IwVector3d ToModel(IwVector3d point, IwSurface optSurface)
        {
            if (optSurface == null)
                return point;
            optSurface.EvaluatePoint(new IwVector2d(point), out IwVector3d modelPoint);
            return modelPoint;
        }
    }
}
