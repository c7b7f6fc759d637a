using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Helpers of IwQuadTessOnMesh: normals and angles taken from the mesh, vertex sizes, and the
    /// topology steps (closure vertices, face cuts, squeezes) used by the row paving.
    /// </summary>
    public partial class IwQuadTessOnMesh : IwQuadTessellator
    {
        /// <summary>Tangent stamp (edge length share) per vertex, set when an edge is split.</summary>
        private readonly Dictionary<IwPolyVertex, double> m_tangentStamps = new Dictionary<IwPolyVertex, double>();

        /// <summary>Nesting depth of CascadeQuadsInVerticalDirection (it is reached again through paving).</summary>
        private int m_cascadeDepth;

        #region Normals, tangents and angles

        /// <summary>The normal of the face of the edge.</summary>
        private IwVector3d GetFaceNormal(IwPolyEdge edge)
        {
            return edge.PolyFace.GetNormal();
        }

        /// <summary>The unit normal at the start vertex of the edge; isDegenerate when it is zero.</summary>
        private IwVector3d ComputeVertexNormalFromEdge(IwPolyEdge edge, out bool isDegenerate)
        {
            IwVector3d normal = edge.ComputeEdgeStartVertexNormal(true);
            isDegenerate = normal.LengthSquared() < 1e-24;
            return normal;
        }

        /// <summary>
        /// The tangent plane normal at the start vertex of the edge: the axis the edge direction is
        /// turned about. failed when no normal can be found there.
        /// </summary>
        private IwVector3d EdgeTangent(IwPolyEdge edge, out bool failed)
        {
            IwVector3d normal = ComputeAverageNormalAtStartVertexOfDirectedEdge(edge, out bool waypoint);
            failed = waypoint || normal.LengthSquared() < 1e-24;
            return normal;
        }

        /// <summary>
        /// The normal used to raise points of the edge to the mesh: the average of the normals of the
        /// faces on both sides (unitized when asked). u is the edge parameter it stands for (the middle).
        /// </summary>
        private IwVector3d EvaluateTangent(IwPolyEdge edge, bool unitize, out double u)
        {
            u = 0.5;
            IwVector3d normal = edge.PolyFace.GetNormal();
            if (edge.Radial != null && edge.Radial.PolyFace != null)
                normal += edge.Radial.PolyFace.GetNormal();
            if (unitize && normal.LengthSquared() > 1e-24)
                normal.Unitize();
            return normal;
        }

        /// <summary>The angle (degrees, 0..360) inside the face at the start vertex of the edge.</summary>
        private double EdgeVertexAngleDeg(IwPolyEdge edge)
        {
            return ComputeEdgeAngle(edge);
        }

        /// <summary>
        /// The counter-clockwise angle from refVec to vec about the mesh normal at the edge.
        /// </summary>
        private double EdgeFaceTwistAngleDeg(IwPolyEdge edge, IwVector3d refVec, IwVector3d vec)
        {
            return ComputeAngleBetweenEdgesUsingNodalMeshPlaneNormal(edge, refVec, vec);
        }

        /// <summary>Angle from the edge to its CW neighbour, counter-clockwise about the local normal.</summary>
        private double ComputeAngleOfFirstSegmentInAnteClockwiseDirectionToSecond(IwPolyEdge edge)
        {
            return ComputeEdgeAngle(edge);
        }

        /// <summary>The angle at the corner before the one at the start of the edge (the CW edge's start).</summary>
        private double CalculateTwoEdgeDanglingAngle(IwPolyEdge edge)
        {
            return ComputeEdgeAngle(edge.CWPolyEdge);
        }

        /// <summary>
        /// The normal to measure the dangling angle at the start vertex of the edge about;
        /// isInner is set when the start vertex is not on a lamina boundary.
        /// </summary>
        private IwVector3d GetDanglingAngleIfAny(IwPolyEdge edge, out bool isInner)
        {
            isInner = !edge.StartVertex.IsLaminaVertex();
            IwVector3d normal = ComputeAverageNormalAtStartVertexOfDirectedEdge(edge, out bool waypoint);
            if (waypoint || normal.LengthSquared() < 1e-24)
                normal = edge.PolyFace.GetNormal();
            return normal;
        }

        /// <summary>
        /// The average normal around the edge: vertex normals of both ends on a curved region,
        /// otherwise the normals of the faces on both sides. angleBetweenEndNormals is the angle
        /// between the normals at the two ends.
        /// </summary>
        private IwVector3d GetAverageNormalAroundEdge(IwPolyEdge edge, bool isCurve, out double angleBetweenEndNormals)
        {
            IwVector3d startNormal = ComputeAverageNormalAtStartVertexOfDirectedEdge(edge, out _);
            IwVector3d endNormal = ComputeAverageNormalAtStartVertexOfDirectedEdge(edge.CCWPolyEdge, out _);
            angleBetweenEndNormals = 0.0;
            if (startNormal.LengthSquared() > 1e-24 && endNormal.LengthSquared() > 1e-24)
                angleBetweenEndNormals = startNormal.AngleBetweenInDegrees(endNormal);
            IwVector3d normal;
            if (isCurve)
            {
                normal = startNormal + endNormal;
            }
            else
            {
                normal = EvaluateTangent(edge, false, out _);
            }
            if (normal.LengthSquared() > 1e-24)
                normal.Unitize();
            return normal;
        }

        /// <summary>
        /// The offset vector of the given length from the node's start vertex into the face, along
        /// the bisector of the node angle (measured about the local mesh normal).
        /// </summary>
        private IwVector3d GetInteriorNormal(IwPavingNode node, double length)
        {
            return GetInteriorVector(node.PolyEdge, 0.5, length);
        }

        /// <summary>
        /// The vector of the given length from the start vertex of the edge, turned from the edge
        /// direction toward the CW edge by fraction of the corner angle.
        /// </summary>
        private IwVector3d GetInteriorVector(IwPolyEdge edge, double fraction, double length)
        {
            IwVector3d normal = ComputeAverageNormalAtStartVertexOfDirectedEdge(edge, out bool waypoint);
            IwVector3d along = edge.CCWVector;
            if (waypoint || normal.LengthSquared() < 1e-24 || along.LengthSquared() < 1e-24)
                normal = edge.PolyFace.GetNormal();
            normal.Unitize();
            along = along.ProjectToPlane(normal);
            if (along.LengthSquared() < 1e-24)
                return IwVector3d.Zero;
            along.Unitize();
            IwAxis2Placement turn = new IwAxis2Placement(false);
            turn.RotateAboutAxisDegrees(fraction * ComputeEdgeAngle(edge), normal);
            IwVector3d dir = turn.TransformVector(along);
            dir.Unitize();
            return length * dir;
        }

        /// <summary>
        /// The search direction for moving the end vertex of the edge onto the mesh; failed when no
        /// ray from the edge hits the mesh.
        /// </summary>
        private IwVector3d GetNormalPointing(IwPolyEdge edge, out bool failed)
        {
            IwVector3d pointing = GetNormalPointing(edge, false, out double weightedDistance);
            failed = pointing.LengthSquared() < 1e-24;
            return pointing;
        }

        #endregion

        #region Sizes

        /// <summary>The smallest edge length wanted at the vertex (its size, at least the minimum 3D edge length).</summary>
        private double GetMinimumEdgeLength(IwPolyVertex vertex)
        {
            return Math.Max(Minimum3DEdgeLength, GetVertexSize(vertex));
        }

        /// <summary>Sets the edge length wanted at the vertex.</summary>
        private void SetCurrentControlGeometry(IwPolyVertex vertex, double length)
        {
            SetVertexSize(vertex, length);
        }

        /// <summary>Sets the length wanted at the vertex (the boundary edge length and the vertex size).</summary>
        private void IterativelyRefineLengthAtPolyVertex(IwPolyVertex vertex, double length)
        {
            SetBoundaryEdgeLength(vertex, length);
            SetVertexSize(vertex, length);
        }

        /// <summary>Four times the mean length of the edges leaving the vertex (the perimeter of a valence-4 star).</summary>
        private double GetSurroundingEdge4SideLength(IwPolyVertex vertex)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(edges);
            if (edges.Size == 0)
                return 4.0 * GetMinimumEdgeLength(vertex);
            double sum = 0.0;
            foreach (IwPolyEdge edge in edges)
                sum += Get3DLengthOf2DPolyEdge(edge);
            return 4.0 * sum / edges.Size;
        }

        /// <summary>The tangent stamp of the vertex; the boundary edge length there when none was set.</summary>
        private double GetTangentStampBetter(IwPolyVertex vertex)
        {
            return m_tangentStamps.TryGetValue(vertex, out double stamp) ? stamp : GetBoundaryEdgeLength(vertex);
        }

        private void SetTangentStamp(IwPolyVertex vertex, double stamp)
        {
            m_tangentStamps[vertex] = stamp;
        }

        /// <summary>True when the edge is neither shorter than the minimum nor longer than 1.3 times the maximum 3D edge length.</summary>
        private bool IsEdgeLengthOK(IwPolyEdge edge)
        {
            double length = Get3DLengthOf2DPolyEdge(edge);
            return length >= Minimum3DEdgeLength && (Maximum3DEdgeLength <= 0.0 || length <= 1.3 * Maximum3DEdgeLength);
        }

        /// <summary>
        /// True when the edge and its CW neighbour make an acceptable pair: the edge is at least half
        /// the minimum 3D edge length and the two do not fold onto each other (10 degrees or more).
        /// </summary>
        private bool IsOkayPolyEdgePair(IwPolyEdge edge)
        {
            if (Get3DLengthOf2DPolyEdge(edge) < 0.5 * Minimum3DEdgeLength)
                return false;
            IwVector3d a = edge.CCWVector;
            IwVector3d b = edge.CWPolyEdge.CWVector;
            if (a.LengthSquared() < 1e-24 || b.LengthSquared() < 1e-24)
                return false;
            return a.AngleBetweenInDegrees(b) >= 10.0;
        }

        /// <summary>
        /// True when closing a face with a new edge between the points adds no second short edge:
        /// the points are at least the minimum 3D edge length apart.
        /// </summary>
        private bool FaceHasOnlyOneShortEdge(IwVector3d point1, IwVector3d point2)
        {
            return point1.DistanceBetween(point2) >= Minimum3DEdgeLength;
        }

        /// <summary>True when a stitch between the points stays on the mesh and is not over 1.5 maximum edge lengths.</summary>
        private bool StitchingDistanceOk(IwVector3d point1, IwVector3d point2)
        {
            if (Maximum3DEdgeLength > 0.0 && point1.DistanceBetween(point2) > 1.5 * Maximum3DEdgeLength)
                return false;
            return !IsGapInMeshBetweenPoints(point1, point2);
        }

        #endregion

        #region Point and segment tests

        /// <summary>True when the segment between the points lies on the mesh (spans no gap).</summary>
        private bool IsSegmentOnMesh(IwVector3d startPoint, IwVector3d endPoint)
        {
            return !IsGapInMeshBetweenPoints(startPoint, endPoint);
        }

        /// <summary>
        /// True when the segment from start to point stays on the mesh and crosses no boundary edge.
        /// </summary>
        private bool IsPolyEdgeInside(IwVector3d point, IwVector3d start)
        {
            if (IsGapInMeshBetweenPoints(start, point))
                return false;
            return !TestMissTest(point, start, boundaryEdges);
        }

        /// <summary>True when both points lie on one of the edges (the segment between them is already in the graph).</summary>
        private bool PointOnLine(IwVector3d point1, IwVector3d point2, IwTArray<IwPolyEdge> edges)
        {
            foreach (IwPolyEdge edge in edges)
            {
                double tol = Math.Max(edge.Tolerance, 1e-9);
                IwGeometryUtilities.SegmentPointDistance(edge.StartPoint, edge.EndPoint, point1, out double d1, out _);
                if (d1 > tol)
                    continue;
                IwGeometryUtilities.SegmentPointDistance(edge.StartPoint, edge.EndPoint, point2, out double d2, out _);
                if (d2 <= tol)
                    return true;
            }
            return false;
        }

        /// <summary>True when the points are far enough apart to make a segment.</summary>
        private bool PointsCannotbeSegment(IwVector3d point1, IwVector3d point2)
        {
            return point1.DistanceBetween(point2) > Math.Max(1e-9, 0.01 * Minimum3DEdgeLength);
        }

        /// <summary>True for a vertex of the original topology.</summary>
        private bool HasATopologyVertex(IwPolyVertex vertex)
        {
            return vertex.IsTopologicalVertex();
        }

        /// <summary>True when the radial face of the edge is a processed quad.</summary>
        private bool HasTachedRadialPolyEdge(IwPolyEdge edge)
        {
            return edge.Radial != null && edge.Radial.PolyFace != null && quadAgeMap.ContainsKey(edge.Radial.PolyFace);
        }

        /// <summary>True when the neighbouring quad across the edge has a reflex angle at either end of the edge.</summary>
        private bool EdgeIsAConcaveCornerToQuadNeighbors(IwPolyEdge edge)
        {
            IwPolyEdge radial = edge.Radial;
            if (radial == null || radial.PolyFace.GetNumberOfPolyEdges() != 4)
                return false;
            return ComputeEdgeAngle(radial) > 180.0 || ComputeEdgeAngle(radial.CCWPolyEdge) > 180.0;
        }

        /// <summary>colinear is set when all four vertices of the quad lie on one line.</summary>
        private void AreFourVerticesOfQuadColinear(IwPolyEdge startEdge, out bool colinear)
        {
            IwTArray<IwVector3d> points = startEdge.PolyFace.GetPoints();
            IwVector3d first = points[0];
            IwVector3d far = first;
            foreach (IwVector3d p in points)
                if (p.DistanceBetween(first) > far.DistanceBetween(first))
                    far = p;
            colinear = true;
            foreach (IwVector3d p in points)
            {
                IwGeometryUtilities.SegmentPointDistance(first, far, p, out double d, out _);
                if (d > Math.Max(startEdge.Tolerance, 1e-9))
                {
                    colinear = false;
                    break;
                }
            }
        }

        /// <summary>True when an edge of the face is one of the edges.</summary>
        private bool PolyMeshHasEdge(IwPolyFace face, IwTArray<IwPolyEdge> edges)
        {
            if (edges.Size == 0)
                return false;
            foreach (IwPolyEdge edge in face.GetPolyEdges())
                if (edges.Contains(edge))
                    return true;
            return false;
        }

        /// <summary>
        /// Collinear emanation test for a stitch between two vertices: true when an edge leaving
        /// first and an edge leaving second run within 15 degrees of parallel. longerEdge is 0 when
        /// the edges at first are longer on average, else 1. With setAges both get the larger age.
        /// </summary>
        private bool TryToAgeEmanatingCollinearity(bool setAges, IwPolyVertex first, IwPolyVertex second, out int longerEdge)
        {
            IwTArray<IwPolyEdge> firstEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> secondEdges = new IwTArray<IwPolyEdge>();
            first.GetStartingPolyEdges(firstEdges);
            second.GetStartingPolyEdges(secondEdges);
            double firstLength = 0.0, secondLength = 0.0;
            foreach (IwPolyEdge e in firstEdges) firstLength += e.Length();
            foreach (IwPolyEdge e in secondEdges) secondLength += e.Length();
            longerEdge = firstLength / Math.Max(1, firstEdges.Size) >= secondLength / Math.Max(1, secondEdges.Size) ? 0 : 1;
            bool collinear = false;
            foreach (IwPolyEdge a in firstEdges)
            {
                if (a.EndVertex == second) continue;
                IwVector3d va = a.CCWVector;
                if (va.LengthSquared() < 1e-24) continue;
                foreach (IwPolyEdge b in secondEdges)
                {
                    if (b.EndVertex == first) continue;
                    IwVector3d vb = b.CCWVector;
                    if (vb.LengthSquared() < 1e-24) continue;
                    if (va.AngleBetweenInDegrees(vb) < 15.0)
                    {
                        collinear = true;
                        break;
                    }
                }
                if (collinear) break;
            }
            if (setAges && collinear)
            {
                int age = Math.Max(first.GetAge(), second.GetAge());
                first.SetAge(age);
                second.SetAge(age);
            }
            return collinear;
        }

        /// <summary>The age of the vertex (-1 for none).</summary>
        private int TryToAgeEmanatingCollinearity(IwPolyVertex vertex)
        {
            return vertex == null ? -1 : vertex.GetAge();
        }

        #endregion

        #region Moving vertices

        /// <summary>Moves the vertex to the point dropped onto the mesh (to the point itself when it cannot be dropped).</summary>
        private void MoveVertex(IwTArray<IwPolyFace> faces, IwPolyVertex vertex, IwVector3d point)
        {
            if (CanDropPointOnMeshUsingClosestPoint(point, out IwVector3d onMesh, out _))
                point = onMesh;
            vertex.Point = point;
        }

        /// <summary>Moves the valence-3 vertex toward the target point on the mesh.</summary>
        private void TryConvertAnomaliesToQuads(IwTArray<IwPolyFace> polyFaces, IwPolyVertex vertex, IwVector3d target)
        {
            if (vertex.IsLaminaVertex() || vertex.IsTopologicalVertex())
                return;
            MoveVertex(polyFaces, vertex, target);
        }

        /// <summary>Drops each moved vertex back onto the mesh so the edges at it lie on the mesh.</summary>
        private void MaintenaceAllPolyEdges(IwTArray<IwPolyVertex> vertices, IwTArray<IwPolyFace> faces)
        {
            foreach (IwPolyVertex vertex in vertices)
            {
                if (vertex.IsLaminaVertex())
                    continue;
                MoveVertex(faces, vertex, vertex.Point);
            }
        }

        /// <summary>Sets the normals at the ends of the edge to the mesh normals there.</summary>
        private void SetMeshNormals(IwPolyEdge edge)
        {
            foreach (IwPolyEdge e in new[] { edge, edge.CCWPolyEdge })
            {
                if (CanDropPointOnMeshUsingClosestPoint(e.StartPoint, out _, out IwVector3d normal) && normal.LengthSquared() > 1e-24)
                {
                    normal.Unitize();
                    e.SetNormal(normal);
                }
            }
        }

        /// <summary>
        /// Sets mesh normals on the edges of the affected faces and of the face across radial;
        /// sweepPolyFaces receives those faces. With alsoRadial the radial face is included.
        /// </summary>
        private void SetMeshNormalVoteInfo(IwTArray<IwPolyFace> affectedPolyFaces, IwPolyEdge radial, IwTArray<IwPolyFace> sweepPolyFaces, bool alsoRadial)
        {
            sweepPolyFaces.ReSet();
            foreach (IwPolyFace face in affectedPolyFaces)
                sweepPolyFaces.AddUnique(face);
            if (alsoRadial && radial != null && radial.PolyFace != null)
                sweepPolyFaces.AddUnique(radial.PolyFace);
            foreach (IwPolyFace face in sweepPolyFaces)
                foreach (IwPolyEdge edge in face.GetPolyEdges())
                    SetMeshNormals(edge);
        }

        /// <summary>Smooths the interior vertices of the faces.</summary>
        private void smoothInternal(IwTArray<IwPolyFace> polyFaces)
        {
            HashSet<IwPolyVertex> seen = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            foreach (IwPolyFace face in polyFaces)
            {
                if (face.IsDisposed)
                    continue;
                foreach (IwPolyVertex vertex in face.GetPolyVertices())
                    if (!vertex.IsLaminaVertex() && !vertex.IsTopologicalVertex() && seen.Add(vertex))
                        vertices.Add(vertex);
            }
            if (vertices.Size > 0)
                SmoothInteriorVertices(vertices, MinBoundaryEdgeLength / SmoothingConvergenceRatio, null);
        }

        /// <summary>Squeezes out interior edges of the faces shorter than the minimum 3D edge length.</summary>
        private void mergeSmallEdges(IwTArray<IwPolyFace> polyFaces)
        {
            IwTArray<IwPolyEdge> shortEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in polyFaces)
            {
                if (face.IsDisposed)
                    continue;
                foreach (IwPolyEdge edge in face.GetPolyEdges())
                    if (edge.Length() < Minimum3DEdgeLength && !edge.StartVertex.IsLaminaVertex() && !edge.EndVertex.IsLaminaVertex())
                        shortEdges.Add(edge);
            }
            foreach (IwPolyEdge edge in shortEdges)
            {
                if (edge.IsDisposed || edge.StartVertex == edge.EndVertex)
                    continue;
                IwPolyVertex survivor = edge.StartVertex.GetAge() <= edge.EndVertex.GetAge() ? edge.StartVertex : edge.EndVertex;
                PolyBrep.SqueezeEdge(edge, survivor, false, true);
            }
        }

        /// <summary>
        /// Records faces across the edges of the range whose radial face is not a quad or triangle
        /// (an anomaly left unconverted); any such face stops the loop.
        /// </summary>
        private void ConvertAnomaliesInRange(IwTArray<IwPolyEdge> pedges, Tuple<int, int> range, ParallelLoopState loopState,
            IwTArray<IwPolyFace> failedPolyFaces, ref bool anyFailure)
        {
            for (int i = range.Item1; i < range.Item2 && !loopState.IsStopped; i++)
            {
                IwPolyEdge radial = pedges[i].Radial;
                if (radial == null || radial.PolyFace == null)
                    continue;
                int sides = radial.PolyFace.GetNumberOfPolyEdges();
                if (sides == 3 || sides == 4)
                    continue;
                lock (failedPolyFaces)
                {
                    failedPolyFaces.AddUnique(radial.PolyFace);
                    anyFailure = true;
                }
                loopState.Stop();
            }
        }

        #endregion

        #region Planar split points

        /// <summary>
        /// The point at distance length from startPoint in the plane normal to axis, turned at most
        /// maxAngleDeg from direction toward the mesh. forceBend bends by 90 degrees (see MoveToMeshAngle).
        /// </summary>
        private IwVector3d SplitPlanarEdge(IwVector3d startPoint, double tolerance, IwVector3d direction, IwVector3d axis,
            double length, double maxAngleDeg, bool forceBend)
        {
            IwVector3d target = startPoint + length * direction;
            if (CanGetClosestPointOnMeshWithRadius(target, 2.0 * length, tolerance, out IwVector3d onMesh))
                target = onMesh;
            IwVector3d step = target - startPoint;
            IwVector3d unitAxis = axis;
            if (unitAxis.LengthSquared() > 1e-24)
            {
                unitAxis.Unitize();
                step -= step.Dot(unitAxis) * unitAxis;
            }
            if (step.LengthSquared() < 1e-24)
                return startPoint + length * direction;
            double angle = direction.AngleBetweenInDegrees(step);
            if (angle > maxAngleDeg || forceBend)
            {
                IwVector3d side = step - step.Dot(direction) * direction;
                if (side.LengthSquared() > 1e-24)
                {
                    side.Unitize();
                    return IwQuadTessellator.MoveToMeshAngle(startPoint, tolerance, direction, side, length, Math.Min(angle, maxAngleDeg), forceBend);
                }
            }
            step.Unitize();
            return startPoint + length * step;
        }

        /// <summary>Paves across the row (see TryConvertAnomaliesToQuads); paved when quads were added or the face changed. The row edges join m_currentRowEdges.</summary>
        private void AdvanceEdgesAcrossRow(IwPavingShape shape, IwPavingRow row, out bool paved)
        {
            int quadCount = quadFaces.Size;
            int edgeCount = shape.PolyFace.GetNumberOfPolyEdges();
            TryConvertAnomaliesToQuads(shape, row, out bool stopped);
            paved = quadFaces.Size != quadCount || (shape.PolyFace != null && !shape.PolyFace.IsDisposed && shape.PolyFace.GetNumberOfPolyEdges() != edgeCount);
            foreach (IwPavingNode node in row)
                if (node.PolyEdge != null && !node.PolyEdge.IsDisposed)
                    m_currentRowEdges.AddUnique(node.PolyEdge);
        }

        #endregion

        #region Topology steps

        /// <summary>Joins the single-vertex loop at vertex to the start vertex of edge; newEdge runs from vertex to it.</summary>
        private void FaceAndLapToPolyEdge(IwPolyVertex vertex, IwPolyEdge edge, out IwPolyEdge newEdge)
        {
            edge.PolyFace.MakeEdgeToSingleVertexLoop(edge, vertex, out newEdge);
        }

        /// <summary>
        /// Adds a vertex at the point (dropped to the mesh) inside the face of edge, joined to the
        /// start vertex of edge. Null when the join would cross one of the intersecting edges.
        /// </summary>
        private IwPolyVertex AddJoinedVertex(IwPolyEdge edge, IwVector3d point, IwTArray<IwPolyEdge> intersectingPedges, out IwPolyEdge joinEdge)
        {
            joinEdge = null;
            if (CanDropPointOnMeshUsingClosestPoint(point, out IwVector3d onMesh, out _))
                point = onMesh;
            if (point.DistanceBetween(edge.StartPoint) < 1e-12 || TestMissTest(point, edge.StartPoint, intersectingPedges))
                return null;
            edge.PolyFace.MakeSingleVertexLoop(point, edge.Tolerance, out IwPolyVertex vertex, out IwPolyEdge loopEdge, out IwPolyLoop loop);
            FaceAndLapToPolyEdge(vertex, edge, out joinEdge);
            AddVertex(vertex, CurrentPaveLevel);
            intersectingPedges.Add(joinEdge);
            return vertex;
        }

        /// <summary>
        /// Splits the face between the vertices. Faces of four edges or fewer that result are added
        /// as quads; newFace is the piece split off.
        /// </summary>
        private bool CutFace(IwPolyFace face, IwPolyVertex startVertex, IwPolyVertex endVertex, out IwPolyEdge newEdge, out IwPolyFace newFace)
        {
            newFace = null;
            newEdge = null;
            if (startVertex == endVertex || !SplitFaceBetweenVertices(face, startVertex, endVertex, out newEdge, out newFace, false))
                return false;
            foreach (IwPolyFace piece in new[] { newEdge.PolyFace, newEdge.Radial != null ? newEdge.Radial.PolyFace : null })
                if (piece != null && piece.GetNumberOfPolyEdges() <= 4)
                    AddQuad(piece);
            return true;
        }

        private void CutFaceAtVertices(IwPolyEdge edge, IwPolyFace face, IwPolyVertex startVertex, IwPolyVertex endVertex,
            out IwPolyEdge newEdge, out bool couldNotCutFace)
        {
            couldNotCutFace = !CutFace(face ?? edge.PolyFace, startVertex, endVertex, out newEdge, out _);
        }

        /// <summary>
        /// Closes the face with a new edge from startVertex to endVertex. closedQuad is set when a
        /// piece of four edges results.
        /// </summary>
        private bool TryToCloseFace(IwPolyEdge edge, IwPolyFace face, IwPolyVertex startVertex, IwPolyVertex endVertex,
            out IwPolyEdge newEdge, out bool closedQuad)
        {
            closedQuad = false;
            if (!CutFace(face ?? edge.PolyFace, startVertex, endVertex, out newEdge, out _))
                return false;
            closedQuad = newEdge.PolyFace.GetNumberOfPolyEdges() == 4 || (newEdge.Radial != null && newEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4);
            return true;
        }

        /// <summary>
        /// True when the chord between the points cannot close the face: it spans a gap in the mesh
        /// or crosses one of the edges made so far, so the face is left hanging free there.
        /// </summary>
        private bool TryToCreateFreeHangingFace(IwVector3d startPoint, IwVector3d endPoint, IwTArray<IwPolyEdge> intersectingPedges)
        {
            return IsGapInMeshBetweenPoints(startPoint, endPoint) || TestMissTest(startPoint, endPoint, intersectingPedges);
        }

        /// <summary>
        /// Cuts the triangle startVertex-(start of edge)-endVertex off the face and splits the cut at
        /// its middle on the mesh, so the piece becomes a quad. cut1 and cut2 are the two halves.
        /// </summary>
        private bool TryConvertToQuads(IwPolyEdge edge, IwPolyFace face, IwPolyVertex startVertex, IwPolyVertex endVertex,
            out IwPolyEdge cut1, out IwPolyEdge cut2, out IwPolyVertex midVertex)
        {
            cut2 = null;
            midVertex = null;
            if (!SplitFaceBetweenVertices(face, startVertex, endVertex, out cut1, out _, false))
                return false;
            IwVector3d mid = cut1.Evaluate(0.5);
            if (CanDropPointOnMeshUsingClosestPoint(mid, out IwVector3d onMesh, out _))
                mid = onMesh;
            cut1.PolyFace.MakeVertexSplitPolyEdge(cut1, mid, out cut2, out midVertex);
            AddVertex(midVertex, CurrentPaveLevel);
            foreach (IwPolyFace piece in new[] { cut1.PolyFace, cut1.Radial != null ? cut1.Radial.PolyFace : null })
                if (piece != null && piece.GetNumberOfPolyEdges() == 4)
                    AddQuad(piece);
            return true;
        }

        /// <summary>
        /// Marks the nodes whose edge now lies on a face of four edges or fewer as paved and adds
        /// those faces as quads; newPolyFaceSet tells whether any was found.
        /// </summary>
        private void SetPolyFaceToANewPolyFace(IwPavingRow row, IwTArray<IwPavingNode> nodes, out bool newPolyFaceSet)
        {
            newPolyFaceSet = false;
            foreach (IwPavingNode node in nodes)
            {
                if (node.AlreadyPaved || node.PolyEdge == null || node.PolyEdge.IsDisposed)
                    continue;
                IwPolyFace face = node.PolyEdge.PolyFace;
                if (face != null && face.GetNumberOfPolyEdges() <= 4)
                {
                    AddQuad(face);
                    node.AlreadyPaved = true;
                    newPolyFaceSet = true;
                }
            }
        }

        /// <summary>Reclassifies the node from its current angle.</summary>
        private void TryConvertToClosure(IwPavingNode node)
        {
            ClassifyNode(node);
        }

        /// <summary>
        /// Extends a free edge from the node's start into its face: a new vertex turned by fraction of
        /// the node angle, lengthFactor minimum edge lengths in, becomes the node's connecting edge.
        /// isBad (and Error) when the node already has a connecting edge or the edge would cross one
        /// of freeEdges.
        /// </summary>
        private IwStatus ExtendFreeEdgeToIntersection(IwPavingNode node, double fraction, double lengthFactor,
            IwTArray<IwPolyEdge> freeEdges, out bool isBad)
        {
            isBad = true;
            if (node.ConnectingPolyEdge != null && !node.ConnectingPolyEdge.IsDisposed)
                return IwStatus.Error;
            IwPolyEdge edge = node.PolyEdge;
            IwVector3d offset = GetInteriorVector(edge, fraction, lengthFactor * GetMinimumEdgeLength(edge.StartVertex));
            if (offset.LengthSquared() < 1e-24)
                return IwStatus.Error;
            IwPolyVertex vertex = AddJoinedVertex(edge, edge.StartPoint + offset, freeEdges, out IwPolyEdge joinEdge);
            if (vertex == null)
                return IwStatus.Error;
            node.ConnectingPolyEdge = joinEdge;
            isBad = false;
            return IwStatus.OK;
        }

        /// <summary>
        /// The closure vertex of the node: the far end of its connecting edge, or a new vertex at the
        /// node's start turned by fraction of the node angle, one minimum edge length in.
        /// </summary>
        private IwPolyVertex ClosureVertexAt(IwPavingNode node, double fraction, IwTArray<IwPolyEdge> intersectingPedges)
        {
            IwPolyEdge connecting = node.ConnectingPolyEdge;
            if (connecting != null && !connecting.IsDisposed)
                return connecting.GetOtherVertex(node.PolyEdge.StartVertex) ?? connecting.StartVertex;
            IwPolyEdge edge = node.PolyEdge;
            IwVector3d offset = GetInteriorVector(edge, fraction, GetMinimumEdgeLength(edge.StartVertex));
            if (offset.LengthSquared() < 1e-24)
                return null;
            IwPolyVertex vertex = AddJoinedVertex(edge, edge.StartPoint + offset, intersectingPedges, out IwPolyEdge joinEdge);
            if (vertex != null)
                node.ConnectingPolyEdge = joinEdge;
            return vertex;
        }

        /// <summary>
        /// Adds the closure vertex at the node (see ClosureVertexAt). With closeWithPrevious the quad
        /// back to the previous closure vertex (four CW steps round the loop) is closed; nface is that quad.
        /// </summary>
        private IwStatus Create_ClosureVertex(IwPavingNode node, double fraction, bool closeWithPrevious, out IwPolyFace nface,
            IwTArray<IwPolyEdge> intersectingPedges, out bool done)
        {
            nface = null;
            done = false;
            IwPolyVertex vertex = ClosureVertexAt(node, fraction, intersectingPedges);
            if (vertex == null)
                return IwStatus.Error;
            if (closeWithPrevious)
            {
                IwPolyEdge back = node.PolyEdge.CWPolyEdge.CWPolyEdge.CWPolyEdge.CWPolyEdge;
                IwPolyVertex previous = back.StartVertex;
                if (previous != vertex && previous.GetAge() == CurrentPaveLevel && !previous.IsLaminaVertex() &&
                    !TestMissTest(vertex.Point, previous.Point, intersectingPedges))
                {
                    if (CutFace(node.PolyEdge.PolyFace, vertex, previous, out IwPolyEdge closing, out _))
                    {
                        intersectingPedges.Add(closing);
                        nface = back.PolyFace.GetNumberOfPolyEdges() == 4 ? back.PolyFace : null;
                    }
                }
            }
            return IwStatus.OK;
        }

        /// <summary>The quad on the edge of first: closure vertices at both its ends, then the cut between them.</summary>
        private void Create_Quads(IwPavingNode first, IwPavingNode second, IwTArray<IwPolyEdge> intersectingPedges, out bool done)
        {
            done = false;
            if (first.PolyEdge.CCWPolyEdge != second.PolyEdge || ClosureVertexAt(first, 0.5, intersectingPedges) == null)
            {
                done = true;
                return;
            }
            if (Create_ClosureVertex(second, 0.5, true, out _, intersectingPedges, out done) != IwStatus.OK)
                done = true;
            first.AlreadyPaved = true;
            second.AlreadyPaved = true;
        }

        /// <summary>
        /// Fills a corner past the node's closure vertex: a diagonal vertex (fraction2, 1.41 lengths
        /// in) joined to that closure vertex and a side vertex (fraction1) joined to the node's start,
        /// closed by a cut into a quad.
        /// </summary>
        private IwStatus ClosuresForRowCorner(IwPavingNode node, double fraction1, double fraction2, IwTArray<IwPolyEdge> intersectingPedges, out bool done)
        {
            done = false;
            IwPolyEdge edge = node.PolyEdge;
            IwPolyEdge fromClosure = edge.CWPolyEdge;
            if (fromClosure.StartVertex.GetAge() != CurrentPaveLevel || fromClosure.StartVertex.IsLaminaVertex())
                return IwStatus.Error;
            double length = GetMinimumEdgeLength(edge.StartVertex);
            IwVector3d diagonal = edge.StartPoint + GetInteriorVector(edge, fraction2, length * Math.Sqrt(2.0));
            IwVector3d side = edge.StartPoint + GetInteriorVector(edge, fraction1, length);
            IwPolyVertex corner = AddJoinedVertex(fromClosure, diagonal, intersectingPedges, out _);
            if (corner == null)
                return IwStatus.Error;
            IwPolyVertex sideVertex = AddJoinedVertex(edge, side, intersectingPedges, out IwPolyEdge joinEdge);
            if (sideVertex == null)
                return IwStatus.Error;
            node.ConnectingPolyEdge = joinEdge;
            if (!CutFace(edge.PolyFace, sideVertex, corner, out IwPolyEdge closing, out _))
            {
                done = true;
                return IwStatus.Error;
            }
            intersectingPedges.Add(closing);
            return IwStatus.OK;
        }

        /// <summary>A corner node: the closure vertex at 1 - fraction1, then the corner closures.</summary>
        private void Create_Quads2(IwPavingNode node, double fraction1, double fraction2, IwTArray<IwPolyEdge> intersectingPedges, out bool done)
        {
            if (Create_ClosureVertex(node, 1.0 - fraction1, true, out _, intersectingPedges, out done) != IwStatus.OK)
            {
                done = true;
                return;
            }
            if (ClosuresForRowCorner(node, fraction1, fraction2, intersectingPedges, out done) == IwStatus.Error)
                done = true;
        }

        /// <summary>
        /// The dart trim check: couldNotTrim when the node's face is already a quad or smaller, or
        /// the node is reflex beyond 180 (1 + ratio) degrees, or (requireQuad) no quad lies across
        /// the node edge. quadBoundaryFace is the quad across the edge, if any.
        /// </summary>
        private IwStatus TrimInteriorNode(IwPavingNode node, double ratio, bool requireQuad, out IwPolyFace quadBoundaryFace,
            IwTArray<IwPolyEdge> scratchEdges, out bool couldNotTrim)
        {
            IwPolyEdge radial = node.PolyEdge.Radial;
            quadBoundaryFace = radial != null && quadAgeMap.ContainsKey(radial.PolyFace) ? radial.PolyFace : null;
            couldNotTrim = node.PolyEdge.PolyFace.GetNumberOfPolyEdges() <= 4 || ComputeNodeAngle(node) > 180.0 * (1.0 + ratio) ||
                (requireQuad && quadBoundaryFace == null);
            return couldNotTrim ? IwStatus.Error : IwStatus.OK;
        }

        /// <summary>
        /// Splits the radial edge at its middle (dropped to the mesh when dropToMesh); the face it
        /// belongs to is added to activeQuads.
        /// </summary>
        private void SplitRadialEdge(IwTArray<IwPolyFace> faces, IwPolyEdge radial, IwTArray<IwPolyFace> activeQuads, bool dropToMesh)
        {
            IwVector3d mid = radial.Evaluate(0.5);
            if (dropToMesh && CanDropPointOnMeshUsingClosestPoint(mid, out IwVector3d onMesh, out _))
                mid = onMesh;
            SplitRadialEdge(radial, mid, out IwPolyVertex newVertex, out IwPolyEdge newEdge);
            activeQuads.AddUnique(radial.PolyFace);
        }

        /// <summary>
        /// Splits a loose (longer than the maximum 3D edge length) edge whose face is not a quad at
        /// its middle; its face joins changedFaces and the new vertex changedTangents.
        /// </summary>
        private void AddMoreIfLoose(IwTArray<IwPolyFace> changedFaces, IwPolyEdge edge, IwTArray<IwPolyVertex> changedTangents, bool dropToMesh)
        {
            if (edge.IsDisposed || quadAgeMap.ContainsKey(edge.PolyFace) || Maximum3DEdgeLength <= 0.0 ||
                Get3DLengthOf2DPolyEdge(edge) <= Maximum3DEdgeLength)
                return;
            IwVector3d mid = edge.Evaluate(0.5);
            if (dropToMesh && CanDropPointOnMeshUsingClosestPoint(mid, out IwVector3d onMesh, out _))
                mid = onMesh;
            SplitRadialEdge(edge, mid, out IwPolyVertex newVertex, out _);
            changedFaces.AddUnique(edge.PolyFace);
            if (changedTangents != null)
                changedTangents.Add(newVertex);
        }

        /// <summary>The inward offset for the next boundary step at edge; tooShort when the edge is under the minimum length.</summary>
        private IwVector3d Raise_Angular_Side(IwPolyEdge edge, out bool tooShort)
        {
            tooShort = Get3DLengthOf2DPolyEdge(edge) < Minimum3DEdgeLength;
            return GetInteriorNormal(new IwPavingNode(edge), GetMinimumEdgeLength(edge.StartVertex));
        }

        /// <summary>
        /// Prepares the next boundary step at edge: t is the corner angle at its end, hitStopAngle
        /// when that is reflex, tooShort when the edge is short; edges gets the edges leaving its
        /// start. Unless onlyChecking (and useOffset), the offset length becomes the size at its end.
        /// </summary>
        private bool SetNextLength2(IwPolyEdge edge, IwVector3d offset, IwTArray<IwPolyEdge> edges, bool useOffset, bool onlyChecking,
            out double t, out bool hitStopAngle, out bool tooShort)
        {
            edge.StartVertex.GetStartingPolyEdges(edges);
            t = EdgeVertexAngleDeg(edge.CCWPolyEdge);
            hitStopAngle = t > 180.0;
            tooShort = Get3DLengthOf2DPolyEdge(edge) < Minimum3DEdgeLength;
            if (!onlyChecking && useOffset && offset.LengthSquared() > 1e-24)
                SetBoundaryEdgeLength(edge.EndVertex, offset.Length());
            return !hitStopAngle && !tooShort;
        }

        /// <summary>Smooths the boundary around the vertices whose tangents changed.</summary>
        private void StraightenTanges(IwTArray<IwPolyVertex> vertices, int levels, bool forceRepave)
        {
            SmoothActiveEdges(vertices, levels, forceRepave);
        }

        /// <summary>Gives the vertices below the current pave level that level (lamina ones stay), then smooths around them.</summary>
        private void IncrementUnageable(IwTArray<IwPolyVertex> vertices, int levels, bool forceRepave)
        {
            foreach (IwPolyVertex vertex in vertices)
                if (!vertex.IsDisposed && !vertex.IsLaminaVertex() && vertex.GetAge() < CurrentPaveLevel)
                    vertex.SetAge(CurrentPaveLevel);
            SmoothActiveEdges(vertices, levels, forceRepave);
        }

        /// <summary>
        /// Cuts the corner at the start of edge off its face: the cut joins the start of the CW edge
        /// and the end of edge, the corner triangle is kept as a finished face, and the rest of the
        /// face goes to remaining. Both cut ends join agedVertices and the cut allNewEdges.
        /// </summary>
        private bool TessellateAndVanish(IwPolyEdge edge, bool analyzerEdges, double danglingAngle, IwTArray<IwPolyFace> remaining,
            IwTArray<IwPolyVertex> agedVertices, IwTArray<IwPolyEdge> allNewEdges, IwTArray<IwPolyEdge> danglingEdges, bool noOptimization)
        {
            remaining.ReSet();
            IwPolyFace face = edge.PolyFace;
            IwPolyVertex a = edge.CWPolyEdge.StartVertex;
            IwPolyVertex b = edge.EndVertex;
            if (a == b || face.GetNumberOfPolyEdges() <= 4 || !SplitFaceBetweenVertices(face, a, b, out IwPolyEdge cut, out _, false))
            {
                remaining.Add(face);
                return false;
            }
            IwPolyFace corner = edge.PolyFace;
            IwPolyFace rest = cut.PolyFace == corner ? cut.Radial.PolyFace : cut.PolyFace;
            AddQuad(corner);
            agedVertices.Add(a);
            agedVertices.Add(b);
            allNewEdges.Add(cut);
            if (analyzerEdges)
            {
                danglingEdges.Add(edge);
                danglingEdges.Add(edge.CWPolyEdge);
            }
            remaining.Add(rest);
            return true;
        }

        /// <summary>
        /// Joins the start of first and the end of second: when they share a face the face is cut
        /// between them and the cut squeezed to one vertex (a lamina vertex, else the older one, survives). outFaces gets
        /// the faces left, replaced the cut edges.
        /// </summary>
        private void CurveSqueezeEdges(int numberOfEdges, IwPolyEdge first, IwPolyEdge second, IwTArray<IwPolyFace> outFaces, IwTArray<IwPolyEdge> replaced)
        {
            outFaces.ReSet();
            IwPolyVertex a = first.StartVertex;
            IwPolyVertex b = second.EndVertex;
            if (first.PolyFace != second.PolyFace || a == b)
                return;
            if (!SplitFaceBetweenVertices(first.PolyFace, a, b, out IwPolyEdge cut, out _, false))
                return;
            replaced.Add(cut);
            IwPolyFace side1 = cut.PolyFace;
            IwPolyFace side2 = cut.Radial != null ? cut.Radial.PolyFace : null;
            IwPolyVertex survivor = b.IsLaminaVertex() && !a.IsLaminaVertex() ? b : (a.IsLaminaVertex() || a.GetAge() <= b.GetAge() ? a : b);
            PolyBrep.SqueezeEdge(cut, survivor, false, true);
            foreach (IwPolyFace side in new[] { side1, side2 })
                if (side != null && !side.IsDisposed)
                    outFaces.AddUnique(side);
        }

        /// <summary>Removes faces of fewer than three edges among the faces, then drops disposed faces from the list.</summary>
        private void RepairTopology(IwTArray<IwPolyFace> faces)
        {
            bool degenerate = false;
            foreach (IwPolyFace face in faces)
                if (!face.IsDisposed && face.GetNumberOfPolyEdges() < 3)
                    degenerate = true;
            if (degenerate)
                PolyBrep.RemoveDegenerateFaces(0.0);
            for (int i = faces.Size - 1; i >= 0; i--)
                if (faces[i].IsDisposed)
                    faces.RemoveAt(i);
        }

        #endregion

        #region Triangles to quads

        /// <summary>
        /// Splits the edge at its middle and cuts the triangle of the edge (and, with bothSides, the
        /// one across it) from the new vertex to the opposite corner; addedPolyFaces gets the new faces.
        /// </summary>
        private void SplitTriangleInHalf(IwTArray<IwPolyFace> triangles, IwPolyEdge edge, IwTArray<IwPolyFace> addedPolyFaces, bool bothSides)
        {
            addedPolyFaces.ReSet();
            if (edge.IsDisposed)
                return;
            IwPolyFace face = edge.PolyFace;
            IwPolyFace other = edge.Radial != null ? edge.Radial.PolyFace : null;
            face.MakeVertexSplitPolyEdge(edge, edge.Evaluate(0.5), out IwPolyEdge newEdge, out IwPolyVertex newVertex);
            SetNewVertexAgeandOrdinal(edge.StartVertex, newVertex);
            foreach (IwPolyFace f in new[] { face, bothSides ? other : null })
            {
                if (f == null || f.GetNumberOfPolyEdges() != 4)
                    continue;
                IwPolyEdge fromNew = null;
                foreach (IwPolyEdge e in f.GetPolyEdges())
                    if (e.StartVertex == newVertex)
                        fromNew = e;
                if (fromNew == null)
                    continue;
                if (SplitFaceBetweenVertices(f, newVertex, fromNew.CCWPolyEdge.EndVertex, out _, out IwPolyFace split, false) && split != null)
                    addedPolyFaces.Add(split);
            }
        }

        /// <summary>
        /// Pairs each triangle of the list with a triangle across its longest interior edge and
        /// removes the shared edge, adding the quad made.
        /// </summary>
        private void MakeQuadsFromMarkedTriangles(IwTArray<IwPolyFace> faces, bool forceRemoval, bool keepBoundary, bool smooth)
        {
            IwTArray<IwPolyFace> snapshot = new IwTArray<IwPolyFace>(faces);
            IwTArray<IwPolyEdge> removed = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in snapshot)
            {
                if (face.IsDisposed || face.GetNumberOfPolyEdges() != 3)
                    continue;
                IwPolyEdge best = null;
                foreach (IwPolyEdge e in face.GetPolyEdges())
                {
                    if (e.Radial == null || e.Radial.PolyFace == null || e.Radial.PolyFace.GetNumberOfPolyEdges() != 3)
                        continue;
                    if (best == null || e.Length() > best.Length())
                        best = e;
                }
                if (best == null)
                    continue;
                IwPolyFace face1 = best.PolyFace;
                IwPolyFace face2 = best.Radial.PolyFace;
                if (PolyBrep.RemoveEdgeBetweenCoplanarFaces(best, true, removed))
                {
                    foreach (IwPolyFace f in new[] { face1, face2 })
                        if (!f.IsDisposed && f.GetNumberOfPolyEdges() == 4)
                            AddQuad(f);
                }
            }
        }

        /// <summary>
        /// Cuts a five-sided face into a quad and a triangle along the shortest chord that spans
        /// three of its edges; both pieces are added.
        /// </summary>
        private void TryToMakeQuad(IwPolyFace face)
        {
            IwPolyEdge best = null;
            double bestLength = double.MaxValue;
            foreach (IwPolyEdge e in face.GetPolyEdges())
            {
                double length = e.StartPoint.DistanceBetween(e.CCWPolyEdge.CCWPolyEdge.EndPoint);
                if (length < bestLength)
                {
                    bestLength = length;
                    best = e;
                }
            }
            if (best == null || !CutFace(face, best.StartVertex, best.CCWPolyEdge.CCWPolyEdge.EndVertex, out _, out _))
                AddQuad(face);
        }

        #endregion

        #region Paving rows and shapes

        /// <summary>
        /// Adds the quads across the row edges, and across their CW and CCW neighbours, to the row
        /// edges: each adds its edge opposite the row edge for the next row.
        /// </summary>
        private void AddFrontRowAdjacentQuadsToRowEdgesForNextEvaluation(IwTArray<IwPolyEdge> rowEdges)
        {
            IwTArray<IwPolyEdge> snapshot = new IwTArray<IwPolyEdge>(rowEdges);
            foreach (IwPolyEdge edge in snapshot)
            {
                if (edge.IsDisposed)
                    continue;
                foreach (IwPolyEdge e in new[] { edge, edge.CWPolyEdge, edge.CCWPolyEdge })
                {
                    IwPolyEdge radial = e.Radial;
                    if (radial != null && radial.PolyFace != null && quadAgeMap.ContainsKey(radial.PolyFace) && radial.PolyFace.GetNumberOfPolyEdges() == 4)
                        rowEdges.AddUnique(radial.CCWPolyEdge.CCWPolyEdge);
                }
            }
        }

        /// <summary>
        /// At the first and last node of the row, a corner of 135 degrees or less on the face is cut
        /// off into a quad. Returns true when the face is left with two edges or fewer.
        /// </summary>
        private bool AddQuadsOrReshapePolyFaceForCornerSituation(IwPavingRow row, IwPolyFace face)
        {
            if (row.Size == 0 || face == null || face.IsDisposed)
                return false;
            foreach (IwPavingNode node in new[] { row[0], row.LastElement })
            {
                IwPolyEdge edge = node.PolyEdge;
                if (edge.IsDisposed || edge.PolyFace != face || face.GetNumberOfPolyEdges() <= 4)
                    continue;
                if (ComputeEdgeAngle(edge) <= 135.0)
                    CutFace(face, edge.CWPolyEdge.StartVertex, edge.CCWPolyEdge.EndVertex, out _, out _);
            }
            return face.IsDisposed || face.GetNumberOfPolyEdges() <= 2;
        }

        /// <summary>
        /// Faces of four edges or fewer become quads and leave the list, five-sided ones are cut into
        /// a quad and a triangle. Returns true when a face changed.
        /// </summary>
        private bool AdjustFacesAsNeeded(IwPavingRow row, IwTArray<IwPolyFace> faces)
        {
            bool changed = false;
            for (int i = faces.Size - 1; i >= 0; i--)
            {
                IwPolyFace face = faces[i];
                if (face == null || face.IsDisposed)
                {
                    faces.RemoveAt(i);
                    continue;
                }
                int sides = face.GetNumberOfPolyEdges();
                if (sides <= 4 || sides == 5)
                {
                    if (sides == 5)
                        TryToMakeQuad(face);
                    else
                        AddQuad(face);
                    faces.RemoveAt(i);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>Adds faces of four edges not yet recorded as quads; prioritize tells whether any was found.</summary>
        private void PrioritizeQuad(IwTArray<IwPolyFace> faces, out bool prioritize)
        {
            prioritize = false;
            foreach (IwPolyFace face in faces)
            {
                if (!face.IsDisposed && face.GetNumberOfPolyEdges() == 4 && !quadAgeMap.ContainsKey(face))
                {
                    AddQuad(face);
                    prioritize = true;
                }
            }
        }

        /// <summary>
        /// Paves the faces shape by shape (flipped first when flip) until nothing changes, or once
        /// unless repeat. Returns true when a face changed.
        /// </summary>
        private bool CascadeQuadsInVerticalDirection(IwTArray<IwPolyFace> faces, bool flip, bool repeat, bool stopAtQuad)
        {
            if (flip)
                foreach (IwPolyFace face in faces)
                    if (!face.IsDisposed)
                        face.ReverseOrientation();
            if (m_cascadeDepth > 32)
                return false;
            m_cascadeDepth++;
            bool changed = false;
            try
            {
                IwTArray<IwPolyFace> queue = new IwTArray<IwPolyFace>(faces);
                IwTArray<IwPolyFace> result = new IwTArray<IwPolyFace>();
                for (int pass = 0; pass < 100 && queue.Size > 0; pass++)
                {
                    Cascade2(queue, result, out bool modified, out bool preferQuad);
                    changed |= modified;
                    queue = new IwTArray<IwPolyFace>(result);
                    if (!modified || !repeat || (stopAtQuad && preferQuad))
                        break;
                }
                faces.ReSet();
                foreach (IwPolyFace face in queue)
                    if (!face.IsDisposed)
                        faces.AddUnique(face);
            }
            finally
            {
                m_cascadeDepth--;
            }
            return changed;
        }

        /// <summary>Removes valence-2 vertices, duplicate faces and diamonds, then drops deleted faces from the list.</summary>
        private void cleanNoDiamondsEtc(IwTArray<IwPolyFace> faces)
        {
            PolyBrep.RemoveValence2VerticesAndDeleteDuplicateFaces();
            PolyBrep.CleanDiamondPolygons();
            for (int i = faces.Size - 1; i >= 0; i--)
                if (faces[i].IsDisposed)
                    faces.RemoveAt(i);
        }

        /// <summary>Valence-2 vertices (former diamond corners) of the faces with no age get the first pave age.</summary>
        private void find2FormerDiamondsAndSetAges(IwTArray<IwPolyFace> faces)
        {
            foreach (IwPolyFace face in faces)
                foreach (IwPolyVertex vertex in face.GetPolyVertices())
                    if (vertex.GetAge() == 0 && !vertex.IsLaminaVertex() && vertex.ComputeValence() == 2)
                        AddVertex(vertex, Math.Max(1, CurrentPaveLevel));
        }

        /// <summary>
        /// One paving pass over the faces; newFaces gets the faces still to pave. keepMeshing when
        /// the pass changed something and faces are left.
        /// </summary>
        private void swapAndStuff(IwTArray<IwPolyFace> facesToProcess, IwTArray<IwPolyFace> newFaces, out bool keepMeshing, out bool problemFound)
        {
            problemFound = false;
            newFaces.ReSet();
            Cascade2(facesToProcess, newFaces, out bool modified, out _);
            for (int i = newFaces.Size - 1; i >= 0; i--)
                if (newFaces[i].IsDisposed || quadAgeMap.ContainsKey(newFaces[i]))
                    newFaces.RemoveAt(i);
            keepMeshing = modified && newFaces.Size > 0;
        }

        #endregion
    }
}
