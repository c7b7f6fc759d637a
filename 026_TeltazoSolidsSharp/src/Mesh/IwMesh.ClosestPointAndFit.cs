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

        /// <summary>
        /// The seed faces and up to maxRings rings of faces round them, a face joining when its
        /// normal is within maxAngleDeg of the face it is reached from and it is not marked in
        /// processedFaces (which may be null).
        /// </summary>
        public IwTArray<int> GetSurroundingRingsWithAngle(IwTArray<int> seedFaces, IwTArray<bool> processedFaces, int maxRings, double maxAngleDeg)
        {
            IwTArray<int> result = new IwTArray<int>();
            HashSet<int> inResult = new HashSet<int>();
            List<int> ring = new List<int>();
            foreach (int face in seedFaces)
            {
                if (inResult.Add(face))
                {
                    result.Add(face);
                    ring.Add(face);
                }
            }
            IwTArray<int> adjacent = new IwTArray<int>();
            for (int r = 0; r < maxRings && ring.Count > 0; r++)
            {
                List<int> nextRing = new List<int>();
                foreach (int face in ring)
                {
                    IwVector3d normal = ComputeFaceNormal(face);
                    GetAdjacentFaceIndices(face, adjacent);
                    foreach (int a in adjacent)
                    {
                        if (inResult.Contains(a) || (processedFaces != null && processedFaces[a]))
                            continue;
                        if (normal.AngleBetweenInDegrees(ComputeFaceNormal(a)) > maxAngleDeg)
                            continue;
                        inResult.Add(a);
                        result.Add(a);
                        nextRing.Add(a);
                    }
                }
                ring = nextRing;
            }
            return result;
        }


        /// <summary>
        /// Every face reachable from the seed faces through shared edges, each once, the seeds
        /// included.
        /// </summary>
        public IwTArray<int> GetAllConnectedFaces(IwTArray<int> seedFaces)
        {
            IwTArray<int> result = new IwTArray<int>();
            HashSet<int> inResult = new HashSet<int>();
            Stack<int> toVisit = new Stack<int>();
            foreach (int face in seedFaces)
                toVisit.Push(face);
            IwTArray<int> adjacent = new IwTArray<int>();
            while (toVisit.Count > 0)
            {
                int face = toVisit.Pop();
                if (!inResult.Add(face))
                    continue;
                result.Add(face);
                GetAdjacentFaceIndices(face, adjacent);
                foreach (int a in adjacent)
                {
                    if (!inResult.Contains(a))
                        toVisit.Push(a);
                }
            }
            return result;
        }

        /// <summary>
        /// The faces grown ring by ring round the seed faces (the seeds not included): a face
        /// joins when its normal is within maxFaceAngleDeg of the face it is reached from and
        /// within maxAreaAngleDeg of the seeds' mean normal. Growth stops after maxFaces faces.
        /// </summary>
        public List<int> GetSurroundingFaceRings(IwTArray<int> seedFaces, int maxFaces, double maxFaceAngleDeg, double maxAreaAngleDeg)
        {
            List<int> result = new List<int>();
            HashSet<int> reached = new HashSet<int>();
            List<int> ring = new List<int>();
            IwVector3d areaNormal = IwVector3d.Zero;
            foreach (int face in seedFaces)
            {
                if (reached.Add(face))
                {
                    ring.Add(face);
                    areaNormal = areaNormal + ComputeFaceNormal(face);
                }
            }
            areaNormal.UnitizeIfNonZero();
            IwTArray<int> adjacent = new IwTArray<int>();
            while (ring.Count > 0 && result.Count < maxFaces)
            {
                List<int> nextRing = new List<int>();
                foreach (int face in ring)
                {
                    IwVector3d normal = ComputeFaceNormal(face);
                    GetAdjacentFaceIndices(face, adjacent);
                    foreach (int a in adjacent)
                    {
                        if (reached.Contains(a) || result.Count >= maxFaces)
                            continue;
                        IwVector3d adjacentNormal = ComputeFaceNormal(a);
                        if (normal.AngleBetweenInDegrees(adjacentNormal) > maxFaceAngleDeg
                            || areaNormal.AngleBetweenInDegrees(adjacentNormal) > maxAreaAngleDeg)
                            continue;
                        reached.Add(a);
                        result.Add(a);
                        nextRing.Add(a);
                    }
                }
                ring = nextRing;
            }
            return result;
        }

        /// <summary>
        /// Adds a tag for the face to the group: the face is found again by its UniqueId (index
        /// plus one), and the point, when given, is kept in Parameters.
        /// </summary>
        public void AddMeshFaceToSelectionGroup(IwSelectionGroup selGroup, IwMeshFace face, IwVector3d? point)
        {
            IwSelectionTag newSelTag = new IwSelectionTag();
            newSelTag.SelectedObjectName = "Mesh Face " + face.UniqueId.ToString();
            newSelTag.SelectionTagType = IwSelectionTagType.FacesByOrdinal;
            newSelTag.UniqueID = face.UniqueId;
            if (point != null)
                newSelTag.Parameters = point.Value;
            newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
            selGroup.SelectionTags.Add(newSelTag);
        }

        /// <summary>
        /// The face of the first face tag of the group that names a face of this mesh, or null.
        /// Each face tag's status is set to found or not found.
        /// </summary>
        public IwMeshFace GetMeshFaceInSelectionGroup(IwSelectionGroup selGroup)
        {
            foreach (IwSelectionTag tag in selGroup.SelectionTags)
            {
                if (tag.SelectionTagType != IwSelectionTagType.FacesByOrdinal)
                    continue;
                int index = tag.UniqueID - 1;
                if (index >= 0 && index < NumberOfFaces)
                {
                    tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
                    return new IwMeshFace(this, index);
                }
                tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
            }
            return null;
        }
        #endregion

        #region best fit

        /// <summary>
        /// The distinct vertex indices of the faces, in first-seen order.
        /// </summary>
        public IwTArray<int> GetVertexIndicesOfFaceIndices(IEnumerable<int> faces)
        {
            HashSet<int> seen = new HashSet<int>();
            IwTArray<int> indices = new IwTArray<int>();
            IwTArray<int> result = new IwTArray<int>();
            foreach (int face in faces)
            {
                GetVertexIndicesOfFaceIndex(face, indices);
                foreach (int index in indices)
                {
                    if (seen.Add(index))
                        result.Add(index);
                }
            }
            return result;
        }

        /// <summary>
        /// The distinct vertex points of the faces, in first-seen order.
        /// </summary>
        public IwTArray<IwVector3d> GetUniquePointsOfFaces(IEnumerable<int> faces)
        {
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            foreach (int index in GetVertexIndicesOfFaceIndices(faces))
                points.Add(m_vertexPoints[index]);
            return points;
        }

        /// <summary>
        /// The unit mean of the faces' unit normals (+Z when they cancel out).
        /// </summary>
        public IwVector3d GetAverageNormalOfFaces(IEnumerable<int> faces)
        {
            IwVector3d sum = IwVector3d.Zero;
            foreach (int face in faces)
                sum += ComputeFaceNormal(face);
            if (sum.Length() < 1e-12)
                return IwVector3d.UnitZ;
            sum.Unitize();
            return sum;
        }

        /// <summary>
        /// Shifts each face ID down by one, in place: selection IDs are 1-based, face indices
        /// 0-based.
        /// </summary>
        public static void ConvertIDsToIndices(IwTArray<int> faceIds)
        {
            for (int i = 0; i < faceIds.Size; i++)
                faceIds[i] = faceIds[i] - 1;
        }

        /// <summary>
        /// Sets the surface's AverageDistanceToSurface and MaximumDistanceToSurface from the
        /// distinct vertices of the faces.
        /// </summary>
        public void ComputeImplicitSurfaceDeviations(ImplicitSurfaceDefinition surface, IEnumerable<int> faces)
        {
            surface.ComputeShiftAndParameters(GetUniquePointsOfFaces(faces), out double average, out double maximum, out _, out _);
            surface.AverageDistanceToSurface = average;
            surface.MaximumDistanceToSurface = maximum;
        }

        /// <summary>
        /// Sets the plane's average and maximum distances to the distinct vertices of the faces;
        /// the plane itself (origin, axes, domain) is left as it is.
        /// </summary>
        public void ComputePlaneDeviations(ImplicitPlane plane, IEnumerable<int> faces)
        {
            ComputeImplicitSurfaceDeviations(plane, faces);
        }

        /// <summary>
        /// Plane fitted through the vertices of the faces, its normal snapped onto a coordinate axis
        /// when within snapAngle degrees of it, bounded by the points. Null when the fit fails.
        /// optFittedPoints, when given, receives the points fitted.
        /// </summary>
        public ImplicitPlane BestFitPlaneWithDomainForFaces(IEnumerable<int> faces, double snapAngle, IwTArray<IwVector3d> optFittedPoints = null)
        {
            IwTArray<IwVector3d> points = GetUniquePointsOfFaces(faces);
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
            IwTArray<IwVector3d> points = GetUniquePointsOfFaces(faces);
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

        /// <summary>
        /// Cylinder fitted to the faces: its axis is the direction the face normals are most
        /// nearly square to (snapped onto a coordinate axis within snapAngle degrees), its circle
        /// the best fit of the vertices across that axis. Origin and Length span the vertices
        /// along the axis, XAxis and AngleSpan (degrees) the arc they cover. Null when a fit fails,
        /// the radius exceeds maxRadius or a vertex lies farther than maxDistance from it.
        /// </summary>
        public ImplicitCylinder BestFitCylinderFromFaces(IEnumerable<int> faces, double maxRadius, double maxDistance, double snapAngle, IwTArray<IwVector3d> optFittedPoints = null)
        {
            IwTArray<IwVector3d> points = GetUniquePointsOfFaces(faces);
            optFittedPoints?.Append(points);
            IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
            foreach (int face in faces)
                normals.Add(ComputeFaceNormal(face));
            if (points.Size < 4 || normals.Size < 2)
                return null;
            if (!AxisSquareToNormals(normals, snapAngle, out IwVector3d axis))
                return null;
            IwVector3d centroid = IwVector3d.Zero;
            foreach (IwVector3d point in points)
                centroid += point;
            centroid = centroid / points.Size;
            IwTArray<double> weights = new IwTArray<double>();
            for (int i = 0; i < points.Size; i++)
                weights.Add(1.0);
            if (IwGeometryUtilities.BestFitCircle(points, weights, centroid, axis, out IwVector3d center, out double radius) ||
                double.IsNaN(radius) || radius <= 0 || radius > maxRadius)
                return null;
            IwVector3d other = Math.Abs(axis.x) < 0.9 ? IwVector3d.UnitX : IwVector3d.UnitY;
            IwVector3d xAxis = other * axis;
            xAxis.Unitize();
            ImplicitCylinder cylinder = new ImplicitCylinder { Origin = center, Axis = axis, XAxis = xAxis, Radius = radius, Length = 1.0 };
            cylinder.ComputeShiftAndParameters(points, out double average, out double maximum, out double minParam, out double maxParam);
            if (maximum > maxDistance)
                return null;
            cylinder.ShiftAndExtend(IwVector3d.Zero, minParam, maxParam);
            cylinder.AverageDistanceToSurface = average;
            cylinder.MaximumDistanceToSurface = maximum;

            // XAxis is turned to where the covered arc starts.
            cylinder.XAxis = ComputeCoveredArc(points, center, xAxis, cylinder.YAxis, out double span);
            cylinder.AngleSpan = span;
            return cylinder;
        }

        /// <summary>
        /// The unit direction the normals are most nearly square to, snapped onto a coordinate axis
        /// within snapAngle degrees: the smallest eigenvector of their covariance (BestFitPlane
        /// takes the double eigenvalue of a full ring's normals as degenerate and answers their
        /// polygon's normal). False when there is none.
        /// </summary>
        private static bool AxisSquareToNormals(IwTArray<IwVector3d> normals, double snapAngle, out IwVector3d axis)
        {
            IwVector3d[] covariance = new IwVector3d[3];
            IwGeometryUtilities.CovarianceMatrix3x3(normals, null, covariance);
            IwVector3d[] directions = new IwVector3d[3];
            new IwMatrix(covariance[0], covariance[1], covariance[2]).Compute3x3EigenVectors(out int roots, new double[3], directions);
            axis = directions[2].SnapToOrthogonalPlanes(snapAngle);
            if (roots < 2 || axis.Length() < 1e-12)
                return false;
            axis.Unitize();
            return true;
        }

        /// <summary>
        /// The arc the points cover about the axis through center, in the plane of xAxis and yAxis:
        /// the full turn less the widest gap between the points' angles. Returns the direction where
        /// the arc starts; spanDegrees is its span.
        /// </summary>
        private static IwVector3d ComputeCoveredArc(IwTArray<IwVector3d> points, IwVector3d center, IwVector3d xAxis,
            IwVector3d yAxis, out double spanDegrees)
        {
            List<double> angles = new List<double>();
            foreach (IwVector3d point in points)
            {
                IwVector3d radial = point - center;
                angles.Add(IwMath.RadiansToDegrees(Math.Atan2(radial.Dot(yAxis), radial.Dot(xAxis))));
            }
            angles.Sort();
            double widestGap = angles[0] + 360.0 - angles[angles.Count - 1];
            double arcStart = angles[0];
            for (int i = 1; i < angles.Count; i++)
            {
                if (angles[i] - angles[i - 1] > widestGap)
                {
                    widestGap = angles[i] - angles[i - 1];
                    arcStart = angles[i];
                }
            }
            double startRadians = IwMath.DegreesToRadians(arcStart);
            spanDegrees = 360.0 - widestGap;
            return Math.Cos(startRadians) * xAxis + Math.Sin(startRadians) * yAxis;
        }

        /// <summary>
        /// Cone fitted to the faces: the normals of a cone keep one angle to its axis, so the axis is
        /// the normal of the plane best fitted through the face normals (snapped onto a coordinate
        /// axis within snapAngle degrees); the axis line is the point nearest to all normal lines,
        /// and the radius grows linearly along it (least squares). Origin, Height and the radii span
        /// the vertices along the axis, StartDirection and EndAngle (degrees) the arc they cover.
        /// Null when a fit fails, the surface is a cylinder, a radius exceeds maxRadius or a vertex
        /// lies farther than maxDistance from it.
        /// </summary>
        public ImplicitCone BestFitConeFromFaces(IEnumerable<int> faces, double maxRadius = double.MaxValue, double maxDistance = double.MaxValue, double snapAngle = 0.0, IwTArray<IwVector3d> optFittedPoints = null)
        {
            IwTArray<IwVector3d> points = GetUniquePointsOfFaces(faces);
            optFittedPoints?.Append(points);
            IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> centers = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> facePoints = new IwTArray<IwVector3d>();
            foreach (int face in faces)
            {
                normals.Add(ComputeFaceNormal(face));
                GetFacePoints(face, facePoints);
                IwVector3d c = IwVector3d.Zero;
                foreach (IwVector3d fp in facePoints)
                    c += fp;
                centers.Add(facePoints.Size > 0 ? c / facePoints.Size : c);
            }
            if (points.Size < 4 || normals.Size < 3)
                return null;
            if (!AxisSquareToNormals(normals, snapAngle, out IwVector3d axis))
                return null;

            // Point c nearest (in the plane across the axis) to every line through a face centre
            // along its radial normal: sum (I - m m^T) c = sum (I - m m^T) p, with a a^T added to
            // pin the component along the axis to the centroid's.
            IwVector3d centroid = IwVector3d.Zero;
            foreach (IwVector3d point in points)
                centroid += point;
            centroid = centroid / points.Size;
            double[,] m = new double[3, 3];
            double[] rhs = new double[3];
            double[] av = { axis.x, axis.y, axis.z };
            for (int i = 0; i < normals.Size; i++)
            {
                IwVector3d radial = normals[i] - axis * axis.Dot(normals[i]);
                if (radial.Length() < 1e-9)
                    continue;
                radial.Unitize();
                double[] mv = { radial.x, radial.y, radial.z };
                double[] pv = { centers[i].x, centers[i].y, centers[i].z };
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                    {
                        double v = (r == c ? 1.0 : 0.0) - mv[r] * mv[c] - av[r] * av[c];
                        m[r, c] += v;
                        rhs[r] += v * pv[c];
                    }
            }
            double ac = axis.Dot(centroid);
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                    m[r, c] += av[r] * av[c];
                rhs[r] += av[r] * ac;
            }
            double det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                       + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            if (Math.Abs(det) < 1e-12)
                return null;
            double[] sol = new double[3];
            for (int k = 0; k < 3; k++)
            {
                double[,] mk = (double[,])m.Clone();
                for (int r = 0; r < 3; r++)
                    mk[r, k] = rhs[r];
                sol[k] = (mk[0, 0] * (mk[1, 1] * mk[2, 2] - mk[1, 2] * mk[2, 1]) - mk[0, 1] * (mk[1, 0] * mk[2, 2] - mk[1, 2] * mk[2, 0])
                        + mk[0, 2] * (mk[1, 0] * mk[2, 1] - mk[1, 1] * mk[2, 0])) / det;
            }
            IwVector3d axisPoint = new IwVector3d(sol[0], sol[1], sol[2]);

            // Radius against height: r = r0 + slope * t.
            double st = 0, sr = 0, stt = 0, str = 0, tMin = double.MaxValue, tMax = double.MinValue;
            foreach (IwVector3d point in points)
            {
                double t = (point - axisPoint).Dot(axis);
                double r = (point - axisPoint - axis * t).Length();
                st += t; sr += r; stt += t * t; str += t * r;
                tMin = Math.Min(tMin, t);
                tMax = Math.Max(tMax, t);
            }
            int n = points.Size;
            double denom = n * stt - st * st;
            if (Math.Abs(denom) < 1e-12 || tMax - tMin < 1e-9)
                return null;
            double slope = (n * str - st * sr) / denom;
            double r0 = (sr - slope * st) / n;
            if (Math.Abs(slope) < 1e-6)
                return null;
            double startRadius = r0 + slope * tMin, endRadius = r0 + slope * tMax;
            // A radius within rounding of 0 is the apex's, among the vertices.
            if (startRadius < 0 && startRadius > -1e-9 * (tMax - tMin))
                startRadius = 0;
            if (endRadius < 0 && endRadius > -1e-9 * (tMax - tMin))
                endRadius = 0;
            if (double.IsNaN(slope) || startRadius < 0 || endRadius < 0 || Math.Max(startRadius, endRadius) > maxRadius)
                return null;

            double tipT = -r0 / slope;
            IwVector3d other = Math.Abs(axis.x) < 0.9 ? IwVector3d.UnitX : IwVector3d.UnitY;
            IwVector3d xAxis = other * axis;
            xAxis.Unitize();
            IwVector3d yAxis = axis * xAxis;
            ImplicitCone cone = new ImplicitCone
            {
                Origin = axisPoint + axis * tMin,
                Axis = axis,
                Tip = axisPoint + axis * tipT,
                ConicAngle = IwMath.RadiansToDegrees(Math.Atan(Math.Abs(slope))),
                StartRadius = startRadius,
                EndRadius = endRadius,
                Height = tMax - tMin,
                StartDistance = Math.Abs(tMin - tipT),
                EndDistance = Math.Abs(tMax - tipT),
            };
            cone.ComputeShiftAndParameters(points, out double average, out double maximum, out _, out _);
            if (maximum > maxDistance)
                return null;
            cone.AverageDistanceToSurface = average;
            cone.MaximumDistanceToSurface = maximum;

            cone.StartDirection = ComputeCoveredArc(points, axisPoint, xAxis, yAxis, out double span);
            cone.EndAngle = span;
            return cone;
        }

        /// <summary>
        /// Grows the seed faces ring by ring (edge-adjacent faces not yet processed) for as long as
        /// one of the chosen analytic surfaces still fits them: every vertex within maxDistance
        /// (for cylinders and cones also within maxCylRadiusPercent of the radius), every face
        /// normal within maxAngle degrees of the surface normal, a radius at most maxCylRadius.
        /// Returns the largest set that fitted and its surface; empty (surface null) when even
        /// the seeds fit none. processedFaces may be null.
        /// </summary>
        public IwTArray<int> GetSurroundingAnalyticFaceRings(IwTArray<int> seedFaces, IwTArray<bool> processedFaces, int maxRings,
            double maxDistance, double maxAngle, double maxCylRadiusPercent, double maxCylRadius, double snapAngle,
            bool fitPlane, bool fitCylinder, bool fitCone, bool fitSphere, out ImplicitSurfaceDefinition surface)
        {
            return GrowAnalyticFaceRings(seedFaces, face => processedFaces == null || !processedFaces[face], maxRings, maxDistance,
                maxAngle, maxCylRadiusPercent, maxCylRadius, snapAngle, fitPlane, fitCylinder, fitCone, fitSphere, out surface);
        }

        /// <summary>
        /// GetSurroundingAnalyticFaceRings with growth kept inside subsetFaces; null when nothing fits.
        /// </summary>
        public IwTArray<int> GetSurroundingAnalyticFaceRingsInSubset(IwTArray<int> seedFaces, HashSet<int> subsetFaces, int maxRings,
            double maxDistance, double maxAngle, double maxCylRadiusPercent, double maxCylRadius, double snapAngle,
            bool fitPlane, bool fitCylinder, bool fitCone, bool fitSphere, out ImplicitSurfaceDefinition surface)
        {
            IwTArray<int> result = GrowAnalyticFaceRings(seedFaces, subsetFaces.Contains, maxRings, maxDistance, maxAngle,
                maxCylRadiusPercent, maxCylRadius, snapAngle, fitPlane, fitCylinder, fitCone, fitSphere, out surface);
            return surface == null ? null : result;
        }

        IwTArray<int> GrowAnalyticFaceRings(IwTArray<int> seedFaces, Func<int, bool> allowed, int maxRings,
            double maxDistance, double maxAngle, double maxCylRadiusPercent, double maxCylRadius, double snapAngle,
            bool fitPlane, bool fitCylinder, bool fitCone, bool fitSphere, out ImplicitSurfaceDefinition surface)
        {
            HashSet<int> inSet = new HashSet<int>();
            IwTArray<int> current = new IwTArray<int>();
            foreach (int face in seedFaces)
            {
                if (allowed(face) && inSet.Add(face))
                    current.Add(face);
            }
            surface = current.Size > 0 ? FitAnalyticSurface(current, maxDistance, maxAngle, maxCylRadiusPercent, maxCylRadius,
                snapAngle, fitPlane, fitCylinder, fitCone, fitSphere) : null;
            if (surface == null)
                return new IwTArray<int>();

            IwTArray<int> adjacent = new IwTArray<int>();
            IwTArray<int> ring = current;
            for (int r = 0; r < maxRings; r++)
            {
                IwTArray<int> nextRing = new IwTArray<int>();
                HashSet<int> inRing = new HashSet<int>();
                foreach (int face in ring)
                {
                    GetAdjacentFaceIndices(face, adjacent);
                    foreach (int adj in adjacent)
                    {
                        if (adj >= 0 && !inSet.Contains(adj) && allowed(adj) && inRing.Add(adj))
                            nextRing.Add(adj);
                    }
                }
                if (nextRing.Size == 0)
                    break;
                IwTArray<int> candidate = new IwTArray<int>(current);
                candidate.Append(nextRing);
                ImplicitSurfaceDefinition fit = FitAnalyticSurface(candidate, maxDistance, maxAngle, maxCylRadiusPercent,
                    maxCylRadius, snapAngle, fitPlane, fitCylinder, fitCone, fitSphere);
                if (fit == null)
                    break;
                surface = fit;
                current = candidate;
                foreach (int face in nextRing)
                    inSet.Add(face);
                ring = nextRing;
            }
            return current;
        }

        /// <summary>
        /// Of the chosen surface kinds, the one fitting the faces within the limits with the
        /// smallest average distance; null when none does.
        /// </summary>
        ImplicitSurfaceDefinition FitAnalyticSurface(IwTArray<int> faces, double maxDistance, double maxAngle,
            double maxCylRadiusPercent, double maxCylRadius, double snapAngle, bool fitPlane, bool fitCylinder, bool fitCone, bool fitSphere)
        {
            ImplicitSurfaceDefinition best = null;
            void Consider(ImplicitSurfaceDefinition fit, double radius)
            {
                if (fit == null || fit.MaximumDistanceToSurface > maxDistance)
                    return;
                if (radius > 0 && fit.MaximumDistanceToSurface > radius * maxCylRadiusPercent / 100.0)
                    return;
                IwTArray<IwVector3d> facePoints = new IwTArray<IwVector3d>();
                foreach (int face in faces)
                {
                    GetFacePoints(face, facePoints);
                    IwVector3d centre = IwVector3d.Zero;
                    foreach (IwVector3d point in facePoints)
                        centre += point;
                    if (facePoints.Size == 0)
                        continue;
                    centre = centre / facePoints.Size;
                    double angle = ComputeFaceNormal(face).AngleBetweenInDegrees(fit.UnboundedNormalAt(centre));
                    if (Math.Min(angle, 180.0 - angle) > maxAngle)
                        return;
                }
                if (best == null || fit.AverageDistanceToSurface < best.AverageDistanceToSurface)
                    best = fit;
            }
            if (fitPlane)
                Consider(BestFitPlaneWithDomainForFaces(faces, snapAngle, null), 0.0);
            if (fitCylinder)
            {
                ImplicitCylinder cylinder = BestFitCylinderFromFaces(faces, maxCylRadius, maxDistance, snapAngle, null);
                Consider(cylinder, cylinder?.Radius ?? 0.0);
            }
            if (fitCone)
            {
                ImplicitCone cone = BestFitConeFromFaces(faces, maxCylRadius, maxDistance, snapAngle, null);
                Consider(cone, cone == null ? 0.0 : Math.Max(cone.StartRadius, cone.EndRadius));
            }
            if (fitSphere)
            {
                ImplicitSphere sphere = BestFitSphereFromFaces(faces, maxCylRadius, null);
                Consider(sphere, 0.0);
            }
            return best;
        }

        #endregion

        #region other

        /// <summary>
        /// Splits every face of more than three corners into the fan of triangles from its first
        /// corner, the same fan the closest-point and ray queries read; per-face data and object
        /// face counts follow, and the derived tables are dropped.
        /// </summary>
        public void TriangulateMeshWithTessellator()
        {
            int numFaces = NumberOfFaces;
            bool hasTextures = m_faceTextureIndices != null && m_faceTextureIndices.Size == m_faceVertexIndicies.Size;
            bool hasNormals = m_faceNormalIndicies != null && m_faceNormalIndicies.Size == m_faceVertexIndicies.Size;
            IwTArray<int> counts = new IwTArray<int>();
            IwTArray<int> vertices = new IwTArray<int>();
            IwTArray<int> textures = new IwTArray<int>();
            IwTArray<int> normals = new IwTArray<int>();
            IwTArray<int> materials = new IwTArray<int>();
            IwTArray<int> smoothing = new IwTArray<int>();
            IwTArray<ListNodeBitFlags> flags = new IwTArray<ListNodeBitFlags>();
            IwTArray<int> piecesOfFace = new IwTArray<int>();
            int start = 0;
            for (int face = 0; face < numFaces; face++)
            {
                int count = m_faceVertexCounts[face];
                int pieces = Math.Max(1, count - 2);
                for (int t = 0; t < pieces; t++)
                {
                    int[] corners = count <= 3 ? null : new[] { 0, t + 1, t + 2 };
                    int size = corners == null ? count : 3;
                    counts.Add(size);
                    for (int c = 0; c < size; c++)
                    {
                        int at = start + (corners == null ? c : corners[c]);
                        vertices.Add(m_faceVertexIndicies[at]);
                        if (hasTextures)
                            textures.Add(m_faceTextureIndices[at]);
                        if (hasNormals)
                            normals.Add(m_faceNormalIndicies[at]);
                    }
                    if (m_faceMaterialIDs != null && face < m_faceMaterialIDs.Size)
                        materials.Add(m_faceMaterialIDs[face]);
                    if (m_faceSmoothingGroups != null && face < m_faceSmoothingGroups.Size)
                        smoothing.Add(m_faceSmoothingGroups[face]);
                    if (m_faceBitFlags != null && face < m_faceBitFlags.Size)
                        flags.Add(m_faceBitFlags[face]);
                }
                start += count;
                piecesOfFace.Add(pieces);
            }
            m_faceVertexCounts = counts;
            m_faceVertexIndicies = vertices;
            if (hasTextures)
                m_faceTextureIndices = textures;
            if (hasNormals)
                m_faceNormalIndicies = normals;
            if (m_faceMaterialIDs != null)
                m_faceMaterialIDs = materials;
            if (m_faceSmoothingGroups != null)
                m_faceSmoothingGroups = smoothing;
            if (m_faceBitFlags != null)
                m_faceBitFlags = flags;
            if (m_objectFaceCounts != null)
            {
                // Each object's count becomes the number of triangles made from its faces.
                int face = 0;
                for (int o = 0; o < m_objectFaceCounts.Size; o++)
                {
                    int newCount = 0;
                    for (int f = 0; f < m_objectFaceCounts[o] && face < numFaces; f++)
                        newCount += piecesOfFace[face++];
                    m_objectFaceCounts[o] = newCount;
                }
            }
            CleanupFaceVertexStarts();
            CleanupEdgeTopology();
            if (m_BVHTree != null)
                BVHTree = null;
        }

        /// <summary>
        /// For each face round vertex, its centre (or the point of a fixed vertex of the face, which
        /// smoothing must keep to) laid into the plane through the vertex across its normal, and
        /// brought within maxShiftDistance of the vertex.
        /// </summary>
        IwVector3d[] ProjectNeighboringFaces(IwPolyVertex vertex, double maxShiftDistance, HashSet<IwPolyVertex> fixedVertices)
        {
            IwVector3d point = vertex.Point;
            IwVector3d normal = vertex.ComputeAverageNormal(false);
            normal.UnitizeIfNonZero();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            vertex.GetPolyFaces(faces);
            IwVector3d[] result = new IwVector3d[faces.Size];
            IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>();
            for (int i = 0; i < faces.Size; i++)
            {
                faces[i].GetPolyVertices(faceVertices);
                IwVector3d neighbor = IwVector3d.Zero;
                bool isFixed = false;
                foreach (IwPolyVertex faceVertex in faceVertices)
                {
                    if (faceVertex != vertex && fixedVertices.Contains(faceVertex))
                    {
                        neighbor = faceVertex.Point;
                        isFixed = true;
                        break;
                    }
                    neighbor += faceVertex.Point;
                }
                if (!isFixed && faceVertices.Size > 0)
                    neighbor = neighbor / faceVertices.Size;
                IwVector3d offset = neighbor - point;
                offset -= offset.Dot(normal) * normal;
                double length = offset.Length();
                if (length > maxShiftDistance && length > 0)
                    offset = (maxShiftDistance / length) * offset;
                result[i] = point + offset;
            }
            return result;
        }

        /// <summary>
        /// Target for point: its Taubin shift over the average of neighbors (point itself when there
        /// are none). Over one fixed average a shrink step lambda and an inflate step mu keep
        /// (1 - lambda)(1 - mu) of the point's offset from the average; weight is that share, so
        /// 0.95 moves the point a twentieth of the way in, not 0.95 of it.
        /// </summary>
        static IwVector3d SmoothOuterCorner(double weight, IwVector3d[] neighbors, IwVector3d point)
        {
            if (neighbors.Length == 0)
                return point;
            IwVector3d average = IwVector3d.Zero;
            foreach (IwVector3d neighbor in neighbors)
                average += neighbor;
            average = average / neighbors.Length;
            return average + weight * (point - average);
        }

        /// <summary>
        /// Unit average of the normals, leaving out those more than maxAngleDeg from the average of
        /// all; zero when there are none.
        /// </summary>
        static IwVector3d GetAverageIwVector3dNormalOfNormals(IwTArray<IwVector3d> normals, double maxAngleDeg)
        {
            IwVector3d all = IwVector3d.Zero;
            foreach (IwVector3d normal in normals)
                all += normal;
            if (all.Length() < 1e-12)
                return all;
            all.Unitize();
            IwVector3d kept = IwVector3d.Zero;
            foreach (IwVector3d normal in normals)
            {
                if (normal.AngleBetweenInDegrees(all) <= maxAngleDeg)
                    kept += normal;
            }
            if (kept.Length() < 1e-12)
                return all;
            kept.Unitize();
            return kept;
        }

        /// <summary>
        /// Gathers into cluster (reset first) startEdge and every lamina edge of tree reached from it
        /// through coincident end points, i.e. one chain or loop of boundary edges.
        /// </summary>
        void ClusterRecursive(IwMeshEdge startEdge, IwTree<IwMeshEdge> tree, IwTArray<IwMeshEdge> cluster)
        {
            cluster.ReSet();
            cluster.Add(startEdge);
            HashSet<IwMeshEdge> inCluster = new HashSet<IwMeshEdge> { startEdge };
            IwTArray<IwMeshEdge> nearby = new IwTArray<IwMeshEdge>();
            for (int i = 0; i < cluster.Size; i++)
            {
                IwMeshEdge edge = cluster[i];
                for (int end = 0; end < 2; end++)
                {
                    IwVector3d point = m_vertexPoints[end == 0 ? edge.startVertex : edge.endVertex];
                    IwExtent3d box = new IwExtent3d();
                    box.Init();
                    box.AddPoint3d(point);
                    box.ExpandAbsolute(1e-12);
                    tree.GetObjectsInBox(box, nearby);
                    foreach (IwMeshEdge other in nearby)
                    {
                        // Boxes padded by 1e-12 overlap when the end points lie within 2e-12 on each axis.
                        if (inCluster.Contains(other) ||
                            (point.DistanceBetween(m_vertexPoints[other.startVertex]) > 4e-12 &&
                             point.DistanceBetween(m_vertexPoints[other.endVertex]) > 4e-12))
                            continue;
                        inCluster.Add(other);
                        cluster.Add(other);
                    }
                }
            }
        }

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
