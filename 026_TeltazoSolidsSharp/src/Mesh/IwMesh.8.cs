using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Mesh
{
    /// <summary>
    /// Accessors of the mesh tables and the closest-point queries that run through IwMeshSolverBVH.
    /// </summary>
    public partial class IwMesh
    {
        /// <summary>
        /// Sentinel for an unlimited search: callers pass it as a distance, and it is not squared.
        /// </summary>
        const double c_unlimited = 1.7976931348623158e+307;

        // Index buffers reused by ClassifyUsingSectorWithTriangleFace (axk), ClosestPointToFace (axl)
        // and ComputeFaceNormal (axm); one per thread, as those run inside parallel loops.
        [ThreadStatic]
        static IwTArray<int> axk;
        [ThreadStatic]
        static IwTArray<int> axl;
        [ThreadStatic]
        static IwTArray<int> axm;

        #region tables

        public IwTArray<IwMeshEdge> MeshEdges
        {
            get { return m_meshEdges; }
        }

        /// <summary>
        /// Start of each face's run in FaceVertexIndicies; null until SetupFaceVertexStarts runs.
        /// </summary>
        public IwTArray<int> FaceVertexStarts
        {
            get { return m_faceVertexStarts; }
        }

        public bool OneToOneNormals
        {
            get { return m_oneToOneNormals; }
            set { m_oneToOneNormals = value; }
        }

        public IwTArray<IwMeshFaceCluster> FaceClusters
        {
            get { return m_faceClusters; }
        }

        /// <summary>
        /// Face index to the cluster holding that face; made on first use.
        /// </summary>
        public Dictionary<int, IwMeshFaceCluster> FaceClusterTable
        {
            get
            {
                if (m_faceClusterTable == null)
                    m_faceClusterTable = new Dictionary<int, IwMeshFaceCluster>();
                return m_faceClusterTable;
            }
        }

        public MeshFaceGroupContainer FaceGroupContainer { get; set; }

        /// <summary>
        /// Principal curvatures per vertex, set by whoever computes them; null until then.
        /// </summary>
        public IwTArray<double> VertexCurvaturesMinK { get; set; }

        public IwTArray<double> VertexCurvaturesMaxK { get; set; }

        #endregion

        #region closest point

        static double SquaredLimit(double maxDistance)
        {
            return maxDistance >= 1.0e150 ? c_unlimited : maxDistance * maxDistance;
        }

        /// <summary>
        /// Closest point on the mesh; found and the face index come from the single best solution.
        /// </summary>
        bool SolveClosest(IwVector3d point, double tolerance, double maxDistance, IwVector3d? normal,
                          out IwVector3d closest, out double distance, out int faceIndex)
        {
            closest = IwVector3d.Zero;
            distance = c_unlimited;
            faceIndex = -1;
            IwSolutionArray solutions = new IwSolutionArray(4);
            IwVector3d[] vectors = null;
            IwSolverOperationType operation = IwSolverOperationType.Minimize;
            if (normal.HasValue)
            {
                vectors = new IwVector3d[] { normal.Value };
                operation = IwSolverOperationType.MinimizeWithNormal;
            }
            IwMeshSolverBVH.MeshPointSolve(this, point, operation, IwSolutionRequestedType.Single, tolerance,
                                           SquaredLimit(maxDistance), vectors, solutions);
            if (solutions.Size == 0)
                return false;
            IwSolution best = solutions[0];
            closest = new IwVector3d(best.m_vStart[0], best.m_vStart[1], best.m_vStart[2]);
            distance = best.m_vStart.m_dSolutionValue;
            if (best.m_apObjects[0] is IwBVHObject faceObject)
                faceIndex = faceObject.m_meshFace;
            return true;
        }

        public void ClosestPoint(IwVector3d point, double tolerance, out bool found, out IwVector3d closestPoint)
        {
            found = SolveClosest(point, tolerance, c_unlimited, null, out closestPoint, out _, out _);
        }

        public void ClosestPointFindFace(IwVector3d point, double tolerance, IwVector3d? normal, out bool found,
                                         out IwVector3d closestPoint, out double distance, out int faceIndex)
        {
            found = SolveClosest(point, tolerance, c_unlimited, normal, out closestPoint, out distance, out faceIndex);
        }

        /// <summary>
        /// As ClosestPointFindFace, also giving the unit normal of the face hit (zero when none).
        /// </summary>
        public void ClosestPointFindFaceNormal(IwVector3d point, double tolerance, IwVector3d? normal, out bool found,
                                               out IwVector3d closestPoint, out double distance, out int faceIndex, out IwVector3d faceNormal)
        {
            found = SolveClosest(point, tolerance, c_unlimited, normal, out closestPoint, out distance, out faceIndex);
            faceNormal = found && faceIndex >= 0 ? ComputeFaceNormal(faceIndex) : IwVector3d.Zero;
        }

        /// <summary>
        /// Closest point on a face whose normal agrees with normal; normalAtClosest is that face's
        /// unit normal.
        /// </summary>
        public void ClosestPointWithNormal(IwVector3d point, double tolerance, IwVector3d normal, out bool found,
                                           out IwVector3d closestPoint, out IwVector3d normalAtClosest)
        {
            found = SolveClosest(point, tolerance, c_unlimited, normal, out closestPoint, out _, out int faceIndex);
            normalAtClosest = found && faceIndex >= 0 ? ComputeFaceNormal(faceIndex) : IwVector3d.Zero;
        }

        /// <summary>
        /// Closest point lying between minDistance and maxDistance of point.
        /// </summary>
        public void ClosestPointAtDistance(IwVector3d point, double tolerance, double minDistance, double maxDistance,
                                           out bool found, out IwVector3d closestPoint, out int faceIndex)
        {
            closestPoint = IwVector3d.Zero;
            faceIndex = -1;
            IwSolutionArray solutions = new IwSolutionArray(4);
            IwMeshSolverBVH.MeshPointSolveAtDistance(this, point, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single,
                                                     tolerance, minDistance, maxDistance, solutions);
            found = solutions.Size > 0;
            if (!found)
                return;
            IwSolution best = solutions[0];
            closestPoint = new IwVector3d(best.m_vStart[0], best.m_vStart[1], best.m_vStart[2]);
            if (best.m_apObjects[0] is IwBVHObject faceObject)
                faceIndex = faceObject.m_meshFace;
        }

        /// <summary>
        /// True when a mesh point lies within radius of point; gives it with its face's unit normal.
        /// </summary>
        public bool CanGetClosestPointOnMeshWithRadius(IwVector3d point, double radius, double tolerance,
                                                       out IwVector3d closestPoint, out IwVector3d normal)
        {
            bool found = SolveClosest(point, tolerance, radius, null, out closestPoint, out _, out int faceIndex);
            normal = found && faceIndex >= 0 ? ComputeFaceNormal(faceIndex) : IwVector3d.Zero;
            return found;
        }

        public bool CanGetClosestPointAndFaceOnMesh(IwVector3d point, double maxDistance, double tolerance,
                                                    out IwVector3d closestPoint, out int faceIndex)
        {
            return SolveClosest(point, tolerance, maxDistance, null, out closestPoint, out _, out faceIndex);
        }

        /// <summary>
        /// Fires along -normal and +normal within maxDistance and gives the nearer hit.
        /// </summary>
        public bool CanProjectPointWithNormalUpDown(IwVector3d point, IwVector3d normal, double maxDistance, out IwVector3d intersection)
        {
            RayFireUpDownOnMesh(point, normal, Tolerance, maxDistance, out bool success, out intersection);
            return success;
        }

        /// <summary>
        /// True when the middle of the segment lies within chordHeight of the mesh.
        /// </summary>
        public bool DoesSegmentSatisfyChordHeight(IwVector3d start, IwVector3d end, double chordHeight)
        {
            IwVector3d middle = 0.5 * (start + end);
            if (!SolveClosest(middle, Tolerance, c_unlimited, null, out IwVector3d closest, out _, out _))
                return false;
            return middle.DistanceBetween(closest) <= chordHeight;
        }

        /// <summary>
        /// Projects a vertex onto the mesh along its average normal. The ray starts
        /// extendByEdgeLength times the vertex's mean edge length behind the vertex, so a mesh lying
        /// just behind it is still hit; direction 1 fires both ways, any other value only along the
        /// normal. projectionLength is the distance moved, -1 when nothing is hit.
        /// </summary>
        public void PerpendicularProjectVertex(IwPolyVertex vertex, double extendByEdgeLength, int direction,
                                               out bool hit, out IwVector3d projectedPoint, out double projectionLength)
        {
            hit = false;
            projectedPoint = vertex.Point;
            projectionLength = -1;
            IwVector3d normal = vertex.ComputeAverageNormal(false);
            if (normal.Length() < 1e-12)
                return;
            normal.Unitize();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            vertex.GetPolyEdges(edges);
            double edgeLength = 0;
            foreach (IwPolyEdge edge in edges)
                edgeLength += edge.StartPoint.DistanceBetween(edge.EndPoint);
            if (edges.Size > 0)
                edgeLength /= edges.Size;
            double back = extendByEdgeLength * edgeLength;
            double searchRadius = GetOrCalculateBoundingBox().DiagonalVector.Length() + back;
            IwVector3d intersection;
            if (direction == 1)
                RayFireUpDownOnMeshWithNormal(vertex.Point, normal, Tolerance, back, searchRadius, out hit, out intersection);
            else
                RayFireOnMesh(vertex.Point - back * normal, normal, searchRadius, Tolerance, out hit, out intersection, out _, out _);
            if (!hit)
                return;
            projectedPoint = intersection;
            projectionLength = vertex.Point.DistanceBetween(intersection);
        }

        #endregion

        #region face sets

        /// <summary>
        /// Adds to faces every group of other faces, connected across edges, of at most maxHoleSize
        /// faces that the set closes round and that does not reach the mesh boundary.
        /// </summary>
        public void FillInteriorHoles(IwTArray<int> faces, int maxHoleSize)
        {
            HashSet<int> inSet = new HashSet<int>(faces);
            HashSet<int> visited = new HashSet<int>();
            IwTArray<int> adjacent = new IwTArray<int>();
            IwTArray<int> seeds = new IwTArray<int>();
            foreach (int face in inSet)
            {
                GetAdjacentFaceIndices(face, seeds);
                foreach (int seed in seeds)
                {
                    if (inSet.Contains(seed) || !visited.Add(seed))
                        continue;
                    List<int> hole = new List<int> { seed };
                    bool closed = true;
                    for (int i = 0; i < hole.Count; i++)
                    {
                        GetAdjacentFaceIndices(hole[i], adjacent);
                        if (adjacent.Size < m_faceVertexCounts[hole[i]])
                            closed = false; // a lamina edge: the group reaches the mesh boundary
                        foreach (int a in adjacent)
                        {
                            if (!inSet.Contains(a) && visited.Add(a))
                                hole.Add(a);
                        }
                        if (hole.Count > maxHoleSize)
                            closed = false;
                    }
                    if (closed)
                    {
                        foreach (int h in hole)
                            faces.Add(h);
                    }
                }
            }
        }

        /// <summary>
        /// Takes rings rings of faces off the outside of faces: each ring is every face of the set
        /// that borders a face outside it.
        /// </summary>
        public void RemoveExteriorLoops(IwTArray<int> faces, int rings)
        {
            IwTArray<int> adjacent = new IwTArray<int>();
            for (int ring = 0; ring < rings; ring++)
            {
                HashSet<int> inSet = new HashSet<int>(faces);
                IwTArray<int> kept = new IwTArray<int>();
                foreach (int face in faces)
                {
                    GetAdjacentFaceIndices(face, adjacent);
                    bool border = false;
                    foreach (int a in adjacent)
                    {
                        if (!inSet.Contains(a))
                        {
                            border = true;
                            break;
                        }
                    }
                    if (!border)
                        kept.Add(face);
                }
                if (kept.Size == faces.Size)
                    return;
                faces.ReSet();
                faces.Append(kept);
            }
        }

        /// <summary>
        /// Repeatedly removes the faces of the set joined to at most one other face of the set.
        /// </summary>
        public void RemoveExteriorSpikes(IwTArray<int> faces)
        {
            IwTArray<int> adjacent = new IwTArray<int>();
            bool removed = true;
            while (removed)
            {
                removed = false;
                HashSet<int> inSet = new HashSet<int>(faces);
                IwTArray<int> kept = new IwTArray<int>();
                foreach (int face in faces)
                {
                    GetAdjacentFaceIndices(face, adjacent);
                    int neighbours = 0;
                    foreach (int a in adjacent)
                    {
                        if (inSet.Contains(a))
                            neighbours++;
                    }
                    if (neighbours > 1)
                        kept.Add(face);
                    else
                        removed = true;
                }
                faces.ReSet();
                faces.Append(kept);
            }
        }

        #endregion

        #region best fit

        /// <summary>
        /// The distinct vertex points of the faces, in first-seen order.
        /// </summary>
        IwTArray<IwVector3d> GetPointsOfFaces(IEnumerable<int> faces)
        {
            HashSet<int> seen = new HashSet<int>();
            IwTArray<int> indices = new IwTArray<int>();
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            foreach (int face in faces)
            {
                GetVertexIndicesOfFaceIndex(face, indices);
                foreach (int index in indices)
                {
                    if (seen.Add(index))
                        points.Add(m_vertexPoints[index]);
                }
            }
            return points;
        }

        /// <summary>
        /// Plane fitted through the vertices of the faces, its normal snapped onto a coordinate axis
        /// when within snapAngle degrees of it, bounded by the points. Null when the fit fails.
        /// optFittedPoints, when given, receives the points fitted.
        /// </summary>
        public ImplicitPlane BestFitPlaneWithDomainForFaces(IEnumerable<int> faces, double snapAngle, IwTArray<IwVector3d> optFittedPoints = null)
        {
            IwTArray<IwVector3d> points = GetPointsOfFaces(faces);
            optFittedPoints?.Append(points);
            if (points.Size < 3 || IwGeometryUtilities.BestFitPlane(points, null, out IwVector3d normal, out IwVector3d origin))
                return null;
            normal = normal.SnapToOrthogonalPlanes(snapAngle);
            if (normal.Length() < 1e-12)
                return null;
            normal.Unitize();
            IwVector3d other = Math.Abs(normal.x) < 0.9 ? IwVector3d.UnitX : IwVector3d.UnitY;
            IwVector3d xAxis = other * normal;
            xAxis.Unitize();
            ImplicitPlane plane = new ImplicitPlane { Origin = origin, Axis = normal, XAxis = xAxis };
            plane.ComputeDomainWithPoints(points);
            plane.ComputeShiftAndParameters(points, out double average, out double maximum, out _, out _);
            plane.AverageDistanceToSurface = average;
            plane.MaximumDistanceToSurface = maximum;
            return plane;
        }

        /// <summary>
        /// Sphere fitted through the vertices of the faces; null when the fit fails or its radius
        /// exceeds maxRadius. optFittedPoints, when given, receives the points fitted.
        /// </summary>
        public ImplicitSphere BestFitSphereFromFaces(IEnumerable<int> faces, double maxRadius, IwTArray<IwVector3d> optFittedPoints = null)
        {
            IwTArray<IwVector3d> points = GetPointsOfFaces(faces);
            optFittedPoints?.Append(points);
            if (points.Size < 4)
                return null;
            IwTArray<double> weights = new IwTArray<double>();
            for (int i = 0; i < points.Size; i++)
                weights.Add(1.0);
            if (IwGeometryUtilities.BestFitSphere(points, weights, out IwVector3d center, out double radius) ||
                double.IsNaN(radius) || radius <= 0 || radius > maxRadius)
                return null;
            ImplicitSphere sphere = new ImplicitSphere { Origin = center, Radius = radius, Axis = IwVector3d.UnitZ, XAxis = IwVector3d.UnitX };
            sphere.ComputeShiftAndParameters(points, out double average, out double maximum, out _, out _);
            sphere.AverageDistanceToSurface = average;
            sphere.MaximumDistanceToSurface = maximum;
            return sphere;
        }

        #endregion

        #region other

        /// <summary>
        /// True when the mesh has normals and every face points all its corners at one normal.
        /// </summary>
        public bool DoesMeshHaveAllFlatFaceNormals()
        {
            if (m_normalVectors == null || m_normalVectors.Size == 0 || m_faceNormalIndicies == null)
                return false;
            IwTArray<int> normalIndices = new IwTArray<int>();
            for (int i = 0; i < NumberOfFaces; i++)
            {
                GetNormalIndicesOfFaceIndex(i, normalIndices);
                for (int j = 1; j < normalIndices.Size; j++)
                {
                    if (normalIndices[j] != normalIndices[0])
                        return false;
                }
            }
            return true;
        }

        public void DrawFaces(IEnumerable<int> faces)
        {
            foreach (int face in faces)
                DrawFace(face);
        }

        /// <summary>
        /// Gives the numVertices vertices nearest to vertexIndex, found ring by ring over the edges,
        /// with their squared distances in ascending order.
        /// </summary>
        public void GetNumberOfAdjacentVertices(int vertexIndex, int numVertices, IwTArray<int> indices, IwTArray<double> squaredDistances)
        {
            indices.ReSet();
            squaredDistances.ReSet();
            IwVector3d center = m_vertexPoints[vertexIndex];
            HashSet<int> seen = new HashSet<int> { vertexIndex };
            List<int> found = new List<int>();
            List<int> ring = new List<int> { vertexIndex };
            IwTArray<int> adjacent = new IwTArray<int>();
            while (found.Count < numVertices && ring.Count > 0)
            {
                List<int> nextRing = new List<int>();
                foreach (int v in ring)
                {
                    GetAdjacentVertexIndices(v, adjacent);
                    foreach (int a in adjacent)
                    {
                        if (seen.Add(a))
                            nextRing.Add(a);
                    }
                }
                found.AddRange(nextRing);
                ring = nextRing;
            }
            found.Sort((a, b) => center.DistanceBetweenSquared(m_vertexPoints[a]).CompareTo(center.DistanceBetweenSquared(m_vertexPoints[b])));
            for (int i = 0; i < found.Count && i < numVertices; i++)
            {
                indices.Add(found[i]);
                squaredDistances.Add(center.DistanceBetweenSquared(m_vertexPoints[found[i]]));
            }
        }

        #endregion
    }
}
