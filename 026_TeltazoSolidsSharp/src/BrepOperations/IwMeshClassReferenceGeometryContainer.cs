/*
 * Answers point queries against a triangle mesh: closest point, ray fire along a direction, plane
 * intersection and vertex projection. Most queries go through the BVH mesh solver, whose first
 * solution carries the hit coordinates in its first three start values. NormalFire does the ray
 * work and RayFireInScreenSpaceDirection filters its result by distance. ClosestPoint also reports
 * the mesh face of its hit, an index that ComputeReferenceNormal accepts. The mesh is held by
 * reference and must be set, by the constructor or SetMesh, before any query.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SolidsSharp.BrepOperations
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.brepoperations.iwmeshclassreferencegeometrycontainer", 1)]
    public class IwMeshClassReferenceGeometryContainer : IwReferenceGeometryContainer
    {
        /// <summary>
        /// Each thread gets its own reusable solution array for ClosestPoint. Thread-static fields
        /// start null on every thread, hence the lazy creation there.
        /// </summary>
        [ThreadStatic]
        private static IwSolutionArray rSolsClosestPoint;
        /// <summary>
        /// Not serialized; the mesh comes only from the constructor or SetMesh.
        /// </summary>
        [NonSerialized]
        protected IwMesh m_mesh;

        public IwMesh Mesh
        {
            get => this.m_mesh;
        }

        public IwMeshClassReferenceGeometryContainer(IwMesh mesh) => this.m_mesh = mesh;

        public void SetMesh(IwMesh mesh) => this.m_mesh = mesh;

        /// <summary>
        /// Left empty, so calling it has no effect for mesh references.
        /// </summary>
        public override void PrepareCacheTree()
        {
        }

        public bool PlaneIntersect(
          IwAxis2Placement plane,
          IwExtent2d? planeDomain,
          IwTArray<FaceIntersectionSegment> faceIntersectionSegments)
        {
            // The box is handed to the solver as the object-space bounds. The output array is
            // cleared first so it holds only this plane's segments, and the method reports true
            // even when none are found.
            IwExtent3d objectSpaceBoundingBox = this.Mesh.GetOrCalculateBoundingBox(false, false);
            faceIntersectionSegments.ReSet();
            IwMeshSolverBVH.MeshPlaneIntersect(this.Mesh, plane, planeDomain, objectSpaceBoundingBox, this.Mesh.Tolerance, faceIntersectionSegments);
            return true;
        }

        public override bool NormalFire(
          IwVector3d initialPoint,
          double tol,
          IwVector3d normal,
          out double distance,
          out IwVector3d pointOnRefGeometry)
        {
            // This very large sentinel distance stays in place when nothing is hit.
            distance = 1.7976931348623158e+307;
            pointOnRefGeometry = new IwVector3d();
            IwSolutionArray rSols = new IwSolutionArray(4);
            double searchRadius = 1.7976931348623158e+307;

            // Searches along the normal with no radius limit and asks for a single solution; the
            // direction argument pairs the normal with a zero vector.
            IwMeshSolverBVH.MeshPointSolve(this.Mesh, initialPoint, IwSolverOperationType.RayFire, IwSolutionRequestedType.Single, tol, searchRadius, new IwVector3d[] { normal, new IwVector3d() }, rSols);
            if (rSols.Size == 0)
                return false;
            IwSolution iwSolution = rSols[0];
            // The first three start values of the first solution are the hit point, and its
            // solution value is the distance reported.
            pointOnRefGeometry.x = iwSolution.StartValues[0];
            pointOnRefGeometry.y = iwSolution.StartValues[1];
            pointOnRefGeometry.z = iwSolution.StartValues[2];
            distance = iwSolution.StartValues.SolutionValue;
            return true;
        }

        public override bool RayFireInScreenSpaceDirection(
          IwVector3d initialPoint,
          IwVector3d rayVector,
          double searchRadius,
          double pickTolerance,
          out double distance,
          out IwVector3d pointOnReferenceGeometry)
        {
            // A hit beyond searchRadius is rejected, but distance and point still hold it: with
            // searchRadius 5 and a hit at 7, the result is false with distance 7.
            if (this.NormalFire(initialPoint, pickTolerance, rayVector, out distance, out pointOnReferenceGeometry) && distance < searchRadius)
                return true;
            return false;
        }

        /// <summary>
        /// The index is a mesh face index, such as the one ClosestPoint reports.
        /// </summary>
        public override IwVector3d ComputeReferenceNormal(int indexOnMesh)
            => this.Mesh.ComputeFaceNormal(indexOnMesh);

        /// <summary>
        /// The searchRadius argument is not used here, because the solver runs with an unbounded
        /// radius. When a point is found, the distance output is the distance from initialPoint to
        /// that point.
        /// </summary>
        public override bool ClosestPoint(
          IwVector3d initialPoint,
          double searchRadius,
          out double distance,
          out IwVector3d pointOnReferenceGeometry,
          out int indexOnMesh,
          IwVector3d? rayVect = null,
          IwConstraintObjectType? optConstraintType = null)
        {
            // rayVect and optConstraintType are not used either, and the outputs keep these values
            // on a miss.
            indexOnMesh = -1;
            distance = 1.7976931348623158e+307;
            pointOnReferenceGeometry = IwVector3d.Zero;
            IwVector3d point = initialPoint;
            if (IwMeshClassReferenceGeometryContainer.rSolsClosestPoint == null)
                IwMeshClassReferenceGeometryContainer.rSolsClosestPoint = new IwSolutionArray(4);
            // Cleared on each call so the per-thread array carries no solutions from a previous
            // query.
            IwMeshClassReferenceGeometryContainer.rSolsClosestPoint.ReSet();
            double searchRadius1 = 1.7976931348623158e+307;
            double solveTolerance = 1e-12;
            // Minimizes distance to the point with an unbounded radius, asking for a single
            // solution.
            IwMeshSolverBVH.MeshPointSolve(this.Mesh, point, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, solveTolerance, searchRadius1, null, IwMeshClassReferenceGeometryContainer.rSolsClosestPoint);

            if (IwMeshClassReferenceGeometryContainer.rSolsClosestPoint.Size == 0)
                return false;
            IwSolution closestPoint = IwMeshClassReferenceGeometryContainer.rSolsClosestPoint[0];
            IwVector3d iwVector3d2 = new IwVector3d();
            iwVector3d2.x = closestPoint.StartValues[0];
            iwVector3d2.y = closestPoint.StartValues[1];
            iwVector3d2.z = closestPoint.StartValues[2];
            pointOnReferenceGeometry = iwVector3d2;
            // Distance is measured from the found point rather than taken from the solution value.
            distance = iwVector3d2.DistanceBetween(initialPoint);
            // indexOnMesh stays -1 unless the solution's first object is a BVH object carrying the
            // face.
            if (closestPoint.Objects[0] is IwBVHObject objects)
                indexOnMesh = objects.m_meshFace;
            return true;
        }

        public override bool PolyVertexProjection(
          IwPolyVertex vertex,
          double searchRadius,
          out double distance,
          out IwVector3d pointOnReferenceGeometry)
        {
            distance = 0.0;
            pointOnReferenceGeometry = IwVector3d.Zero;
            // Perpendicular projection is tried first. When it succeeds, the result is returned
            // without checking searchRadius.
            this.Mesh.PerpendicularProjectVertex(vertex, 10.0, 1, out bool projectionFound, out IwVector3d projectedPoint, out double projectionValue);
            if (projectionFound)
            {
                distance = projectedPoint.DistanceBetween(vertex.Point);
                pointOnReferenceGeometry = projectedPoint;
                return true;
            }
            // The fallback is a closest-point search with a tolerance of a thousandth of the
            // projection value, so 0.5 gives 0.0005. This hit is rejected beyond searchRadius,
            // though distance is still set.
            this.Mesh.ClosestPoint(vertex.Point, projectionValue / 1000.0, out bool foundPosition, out IwVector3d closestPoint);
            if (foundPosition)
            {
                distance = closestPoint.DistanceBetween(vertex.Point);
                if (distance > searchRadius)
                    return false;
                pointOnReferenceGeometry = closestPoint;
                return true;
            }
            return false;
        }

        public override bool AnyVertexProjection(
          IwVector3d vertexPoint,
          IwVector3d vertexNormal,
          double maxSearchRadius,
          double averageEdgeLength,
          double normalDeviationRelativeToAverageEdgeLength,
          out double distance,
          out IwVector3d pointOnReferenceGeometry,
          out int meshFaceIndex)
        {
            // maxSearchRadius and normalDeviationRelativeToAverageEdgeLength are not read here.
            meshFaceIndex = -1;
            pointOnReferenceGeometry = IwVector3d.Zero;
            distance = 0.0;
            IwVector3d closesPoint1;
            double foundPoint;
            int face;
            IwVector3d rayVectNormilized = vertexNormal;
            rayVectNormilized.Unitize();
            bool foundPosition;
            IwVector3d pointOnMesh;
            // The search window scales with the mesh: for averageEdgeLength 2, the ray looks from
            // 2 to 40 along the unit normal, up or down, with tolerance 0.002.
            double maxDistanceInNormalDirection = averageEdgeLength * 20.0;
            double rayFireTolerance = averageEdgeLength / 1000.0;
            double minDistanceInNormalDirection = averageEdgeLength * 1.0;
            this.m_mesh.RayFireUpDownOnMeshWithNormal(vertexPoint, rayVectNormilized, rayFireTolerance, minDistanceInNormalDirection, maxDistanceInNormalDirection, out foundPosition, out pointOnMesh);
            if (!foundPosition)
                return false;
            double hitDistance = vertexPoint.DistanceBetween(pointOnMesh);
            bool foundVertexPoint = foundPosition;
            if (foundVertexPoint)
            {
                pointOnReferenceGeometry = pointOnMesh;
                distance = hitDistance;
                // Finds the face at the hit point along the same direction. If none is found it
                // asserts but still reports success with meshFaceIndex -1.
                this.Mesh.ClosestPointFindFace(pointOnReferenceGeometry, rayFireTolerance, rayVectNormilized, out bool foundFace, out closesPoint1, out foundPoint, out face);
                if (foundFace)
                    meshFaceIndex = face;
                else
                    IwAssert.Fails();
                return true;
            }
            return false;
        }
    }
}
