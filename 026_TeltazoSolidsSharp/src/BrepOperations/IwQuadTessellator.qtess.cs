using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        /// <summary>Level (pave depth weight) of vertices made by the corner and boundary levels.</summary>
        private readonly Dictionary<IwPolyVertex, double> m_vertexLevels = new Dictionary<IwPolyVertex, double>();

        /// <summary>Id of the greedy collapse that last moved each vertex; ids start at 1.</summary>
        private readonly Dictionary<IwPolyVertex, int> m_vertexCollapseIds = new Dictionary<IwPolyVertex, int>();

        /// <summary>Id of the last greedy collapse.</summary>
        private int m_iLastCollapseId;

        #region Sizes and steps

        /// <summary>The distance a paving row advances from the vertex: the desired quad edge length there.</summary>
        private double GetVertexAdvanceDistance(IwPolyVertex vertex)
        {
            return ComputeDesiredLength(vertex);
        }

        /// <summary>
        /// A step at the vertex had to be shortened to size: the vertex and the vertices joined to
        /// it take that size unless they already have a smaller one.
        /// </summary>
        private void PropagateSize3D(IwPolyVertex vertex, double size)
        {
            double current;
            if (!vertexSizes.TryGetValue(vertex, out current) || size < current)
                SetVertexSize(vertex, size);
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                if (!vertexSizes.TryGetValue(edge.EndVertex, out current) || size < current)
                    SetVertexSize(edge.EndVertex, size);
            }
        }

        /// <summary>
        /// On a surface, end is pulled back towards start until the step stays in the trimmed
        /// domain and the surface normal turns no more than MaximumAngleDeg along it; without a
        /// surface, end is returned as it is.
        /// </summary>
        private IwVector3d AdjustForLooseConnections(IwVector3d start, IwVector3d end, IwPolyVertex vertex)
        {
            if (Surface == null)
                return end;
            return ComputeEndpointUsingCurvature(start, end, vertex);
        }

        /// <summary>
        /// The UV point reached from start by a step of the given 3D length in the UV direction
        /// uvDirection (mapped to 3D through the surface's first derivatives).
        /// </summary>
        private IwVector2d TestPointForVertexParameterSmoothingVector(IwVector2d start, IwVector3d uvDirection, double length)
        {
            IwVector3d point, du, dv;
            Surface.Evaluate1stDerivatives(start, false, false, out point, out du, out dv);
            IwVector3d direction = uvDirection.x * du + uvDirection.y * dv;
            if (direction.IsZeroVector())
                return start;
            return StepAlongSurface(start, direction, length);
        }

        /// <summary>How many times the cached edge length at the vertex exceeds the desired length there.</summary>
        private int TotalGlobalRefinementsNeeded(IwPolyVertex vertex)
        {
            double desired = ComputeDesiredLength(vertex);
            if (desired <= 1e-12)
                return 0;
            return (int)Math.Ceiling(GetBoundaryEdgeLength(vertex) / desired);
        }

        /// <summary>True when the 3D path between the two (UV) points is acceptable as an edge.</summary>
        private bool ArePointsValid(IwVector3d start, IwVector3d end)
        {
            if (Surface == null)
                return start.DistanceBetween(end) <= Maximum3DEdgeLength;
            return ActiveTimingPointsTooFar(start, end);
        }

        /// <summary>
        /// True when an edge between the two points may stay after a trial merge: the points lie
        /// in the trimmed domain and, on a surface, the path between them is acceptable.
        /// </summary>
        private bool CanMergeEdgeStartingAtEndsVertices(IwVector3d start, IwVector3d end)
        {
            if (Surface == null)
                return true;
            if (!UVDomainTrimmed.ContainsPoint2d(new IwVector2d(start)) || !UVDomainTrimmed.ContainsPoint2d(new IwVector2d(end)))
                return false;
            return start.DistanceBetween(end) < 1e-12 || ActiveTimingPointsTooFar(start, end);
        }

        /// <summary>Sizes every vertex of the faces with its desired length.</summary>
        private void CalculateSizePlaneOfAllFaces(IwTArray<IwPolyFace> faces)
        {
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            foreach (IwPolyFace face in faces)
            {
                if (face.IsDisposed)
                    continue;
                face.GetPolyVertices(vertices);
                foreach (IwPolyVertex vertex in vertices)
                    SetVertexSize(vertex, ComputeDesiredLength(vertex));
            }
        }

        #endregion

        #region Faces and vertices

        /// <summary>True when the face is a live face of the brep being tessellated.</summary>
        private bool QuadTessellatingPolyFace(IwPolyFace face)
        {
            return face != null && !face.IsDisposed && face.PolyBrep == PolyBrep;
        }

        /// <summary>True when the tessellator made the vertex (boundary vertices have age 0).</summary>
        private bool IsTessellatingPolyVertex(IwPolyVertex vertex)
        {
            return vertex.GetAge() != 0;
        }

        /// <summary>True when no vertex of the face lies on the original boundary.</summary>
        private bool IsFaceCenter(IwPolyFace face)
        {
            if (face == null)
                return false;
            foreach (IwPolyVertex vertex in face.GetPolyVertices())
            {
                if (vertex.GetAge() == 0)
                    return false;
            }
            return true;
        }

        /// <summary>True when the face across (the face of the edge) is a quad.</summary>
        private bool OppFace(IwPolyEdge edge)
        {
            return edge != null && !edge.IsDisposed && edge.PolyFace != null && edge.PolyFace.GetNumberOfPolyEdges() == 4;
        }

        /// <summary>
        /// True when the midpoint of the segment between the two points lies inside a face of the
        /// brep, seen along the plane normal (the Z axis for UV faces).
        /// </summary>
        private bool FaceIsBetweenVertices(IwVector3d start, IwVector3d end)
        {
            IwVector3d normal = (Surface == null && PlaneNormal != null) ? PlaneNormal.GetValueOrDefault() : IwVector3d.UnitZ;
            normal.Unitize();
            IwVector3d axisU = Math.Abs(normal.x) < 0.9 ? IwVector3d.UnitX : IwVector3d.UnitY;
            axisU = normal * axisU;
            axisU.Unitize();
            IwVector3d axisV = normal * axisU;
            IwVector3d mid = (start + end) * 0.5;
            double mu = mid.Dot(axisU), mv = mid.Dot(axisV);
            foreach (IwPolyFace face in PolyBrep.GetPolyFaces())
            {
                // Crossing number over every loop, so points in holes count as outside.
                bool inside = false;
                foreach (IwPolyEdge edge in face.GetPolyEdges())
                {
                    double u0 = edge.StartPoint.Dot(axisU), v0 = edge.StartPoint.Dot(axisV);
                    double u1 = edge.EndPoint.Dot(axisU), v1 = edge.EndPoint.Dot(axisV);
                    if ((v0 > mv) != (v1 > mv) && mu < u0 + (mv - v0) * (u1 - u0) / (v1 - v0))
                        inside = !inside;
                }
                if (inside)
                    return true;
            }
            return false;
        }

        /// <summary>Drops disposed faces and repeats from the list, keeping the order.</summary>
        private void CleanFaceList(IwTArray<IwPolyFace> faces)
        {
            HashSet<IwPolyFace> seen = new HashSet<IwPolyFace>();
            for (int i = 0; i < faces.Size; i++)
            {
                if (faces[i] == null || faces[i].IsDisposed || !seen.Add(faces[i]))
                    faces.RemoveAt(i--);
            }
        }

        /// <summary>Records the number of starting edges of the vertex as its valence.</summary>
        private void UpdateVertexAge(IwPolyVertex vertex, int valence)
        {
            vertexValences[vertex] = valence;
        }

        /// <summary>Lets an interior vertex move again (a pinned age of 0 becomes 1).</summary>
        private void ReleaseVertex(IwPolyVertex vertex)
        {
            if (vertex.GetAge() == 0 && !vertex.IsLaminaVertex())
                vertex.SetAge(1);
        }

        private double GetVertexLevel(IwPolyVertex vertex)
        {
            double level;
            return m_vertexLevels.TryGetValue(vertex, out level) ? level : vertex.GetAge();
        }

        private void MakeVertexLevel(IwPolyVertex vertex, double level)
        {
            m_vertexLevels[vertex] = level;
        }

        /// <summary>A vertex split off the corner vertex takes the corner's age and ordinal.</summary>
        private void ApplyCornerLevel(IwPolyVertex cornerVertex, IwPolyVertex newVertex)
        {
            SetAge(cornerVertex, newVertex);
            CopyVertexOrdinal(cornerVertex, newVertex);
        }

        /// <summary>0 for a vertex no greedy collapse has moved.</summary>
        private int GetVertexCollapseId(IwPolyVertex vertex)
        {
            int id;
            return vertex != null && m_vertexCollapseIds.TryGetValue(vertex, out id) ? id : 0;
        }

        /// <summary>
        /// The shape's row code: the sizes of its outer rows written one after the other, e.g.
        /// rows of 3, 1, 1 and 1 nodes give 3111.
        /// </summary>
        private void GetShapeAge(IwPavingShape shape, out int age)
        {
            age = 0;
            foreach (IwPavingRow row in shape.outerRows)
                age = age * 10 + Math.Min(row.Size, 9);
        }

        #endregion

        #region Topology edits

        /// <summary>Splits the face with a new edge between the two vertices; newFace is the face split off.</summary>
        private bool AddUniqueConnection(IwPolyFace face, IwPolyVertex startVertex, IwPolyVertex endVertex,
            out IwPolyEdge newEdge, out IwPolyFace newFace)
        {
            return SplitFaceBetweenVertices(face, startVertex, endVertex, out newEdge, out newFace, true);
        }

        /// <summary>
        /// Splits the face of startEdge by a new edge from startEdge's start vertex to endEdge's;
        /// both faces go to faces and the new edge to newEdges.
        /// </summary>
        private void SubDivideFace(IwPolyEdge startEdge, IwPolyEdge endEdge, IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> newEdges)
        {
            IwPolyFace face = startEdge.PolyFace;
            IwPolyEdge newEdge;
            IwPolyLoop newLoop;
            IwPolyFace newFace;
            face.MakeManifoldEdgeAdvanced(PolyBrep, startEdge, endEdge, true, true, true, out newEdge, out newLoop, out newFace, false);
            if (newEdge == null)
                return;
            faces.Add(face);
            if (newFace != null && newFace != face)
                faces.Add(newFace);
            newEdges.Add(newEdge);
        }

        /// <summary>
        /// Brings the two vertices that are about to be combined to one point (the younger one
        /// moves onto the older one, equal ages meet at the midpoint), then squeezes into keep
        /// every other edge from keep whose end vertex now coincides with it.
        /// </summary>
        private void FindAndMergeAdjacentCoincidentVertices(IwPolyVertex keep, IwPolyVertex drop)
        {
            int keepAge = keep.GetAge(), dropAge = drop.GetAge();
            IwVector3d point = keepAge < dropAge ? keep.Point : dropAge < keepAge ? drop.Point : (keep.Point + drop.Point) * 0.5;
            keep.Point = point;
            drop.Point = point;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            keep.GetStartingPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                if (!edge.IsDisposed && edge.EndVertex != drop && edge.EndVertex != keep &&
                    edge.EndPoint.DistanceBetween(point) <= edge.Tolerance)
                {
                    PolyBrep.SqueezeEdge(edge, keep, false, false);
                }
            }
        }

        /// <summary>
        /// Collapses the quad of the two opposite edges along its diagonal: the start vertex of
        /// edgeDelete is glued onto the start vertex of edgeSurvive.
        /// </summary>
        private void CollapseEdges(IwPolyEdge edgeSurvive, IwPolyEdge edgeDelete, IwTArray<IwPolyFace> removedFaces, IwTArray<IwPolyEdge> removedEdges)
        {
            PolyBrep.GlueVerticesOnFaceWithCleanup(edgeSurvive, edgeDelete, removedFaces, removedEdges);
        }

        /// <summary>
        /// Joins the start vertex of first with the end vertex of second within their face; a
        /// boundary vertex (age 0) is the one kept where the face allows it.
        /// </summary>
        private void JoinEdges(IwPolyEdge first, IwPolyEdge second, IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> edges)
        {
            IwPolyEdge keep = first;
            IwPolyEdge drop = second.CCWPolyEdge;
            if (drop.StartVertex.GetAge() == 0 && keep.StartVertex.GetAge() != 0)
            {
                keep = drop;
                drop = first;
            }
            // The glue needs the deleted vertex two edges before the surviving one.
            if (drop.CCWPolyEdge.EndVertex != keep.StartVertex)
            {
                IwPolyEdge swap = keep;
                keep = drop;
                drop = swap;
            }
            PolyBrep.GlueVerticesOnFaceWithCleanup(keep, drop, faces, edges);
        }

        /// <summary>
        /// Finds the spike left on the far side when squaring moves a vertex past the edge end
        /// (t above 1, across the edge's radial) or short of it (across the CW edge's radial): a
        /// triangle there. cwRadialEdge is that radial and cwEndVertex its end vertex; both stay
        /// null when there is no spike.
        /// </summary>
        private void RemoveSpikeAssociatedWithSquaringInPositiveDirection(IwPolyEdge edge, double t,
            out IwPolyEdge cwRadialEdge, out IwPolyVertex cwEndVertex)
        {
            cwRadialEdge = null;
            cwEndVertex = null;
            IwPolyEdge radial = t > 1.0 ? edge.Radial : edge.CWPolyEdge.Radial;
            if (radial == null || radial.PolyFace == null || radial.PolyFace.GetNumberOfPolyEdges() != 3)
                return;
            cwRadialEdge = radial.CCWPolyEdge;
            cwEndVertex = cwRadialEdge.EndVertex;
        }

        /// <summary>
        /// True when the corner at the edge's start still has to be squared: the face is not a
        /// quad yet and the corner turns further from 90 degrees than CalculateSquareDeviation
        /// allows for the edge lengths. planarityLevel is -1 (age-based squaring) when the two
        /// neighbouring vertices differ in age, else 1; squareEdge is the edge on the squared side
        /// and k the length ratio of the two edges at the corner.
        /// </summary>
        private bool Square(IwPolyEdge edge, IwVector3d planeNormal, IwTArray<IwPolyEdge> assocEdges, bool collectEdges, bool positive,
            out double planarityLevel, out IwPolyEdge squareEdge, out double k)
        {
            assocEdges.ReSet();
            IwPolyEdge cwEdge = edge.CWPolyEdge;
            squareEdge = positive ? edge : cwEdge;
            planarityLevel = edge.EndVertex.GetAge() != cwEdge.StartVertex.GetAge() ? -1.0 : 1.0;
            double ccwLength = GetEdgeVector(edge).Length();
            double cwLength = GetEdgeVector(cwEdge).Length();
            k = cwLength > 1e-12 ? ccwLength / cwLength : 1.0;
            if (edge.IsDisposed || edge.PolyFace.GetNumberOfPolyEdges() <= 4)
                return false;
            double angle = planeNormal.CCWPositiveAngleBetweenInDegrees(edge.CCWVector, cwEdge.CWVector);
            double allowed = CalculateSquareDeviation(Math.Min(ccwLength, cwLength), Math.Max(ccwLength, cwLength) * 4.0);
            if (Math.Abs(angle - 90.0) <= allowed)
                return false;
            if (collectEdges)
            {
                assocEdges.Add(edge);
                assocEdges.Add(cwEdge);
            }
            return true;
        }

        /// <summary>The allowed twist (degrees) of a collapse: larger for long edges against a short collapse.</summary>
        private double FaceTwistDif(double edgeLength, double collapseLength)
        {
            return CalculateSquareDeviation(edgeLength, Math.Max(collapseLength, 1e-12));
        }

        /// <summary>
        /// For a corner that is not folded back (under 90 degrees of turn), edgeLen is the length
        /// ratio of the edge to its CW neighbour; true when that ratio is outside 1/1.75 to 1.75,
        /// so the squeezed vertex needs weighting.
        /// </summary>
        private bool CalcSqueezedVertWeights(IwPolyEdge edge, double faceAngle, out double edgeLen)
        {
            double cwLength = GetEdgeVector(edge.CWPolyEdge).Length();
            edgeLen = cwLength > 1e-12 ? GetEdgeVector(edge).Length() / cwLength : 1.0;
            if (Math.Abs(faceAngle) >= 90.0)
                return false;
            return edgeLen > 1.75 || edgeLen < 1.0 / 1.75;
        }

        /// <summary>
        /// The neighbour edge to squeeze on the far side (across the edge's radial when edgeLen is
        /// above 1, else across the CW edge's radial) when that face is a triangle, and its end
        /// vertex.
        /// </summary>
        private void CalcClosestVert(IwPolyEdge edge, double edgeLen, out IwPolyEdge squeezedEdge, out IwPolyVertex endVertex)
        {
            RemoveSpikeAssociatedWithSquaringInPositiveDirection(edge, edgeLen, out squeezedEdge, out endVertex);
        }

        /// <summary>
        /// True when squeezing between the two vertices is prevented: a corner at either vertex
        /// is already opened past 170 degrees.
        /// </summary>
        private bool SqueezePreventionMaxVertAngle(IwPolyVertex first, IwPolyVertex second)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex vertex in new[] { first, second })
            {
                vertex.GetStartingPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    if (edge.CalculatePositiveCCWAngleDeg() > 170.0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Closes the corner at the edge's start: its two neighbour vertices are glued together
        /// (at the midpoint, or at the boundary vertex when one has age 0). The face left goes to
        /// newFaces, the surviving vertex to movedVerts, bigger neighbouring faces to squeezedEdges
        /// for splitting into quads and the deleted edges to collapsedEdges. The side, angle and
        /// option the caller chose the corner with do not change the collapse.
        /// </summary>
        private void CollapseGreedyVertex(IwPolyEdge edge, bool diffSurfSide, double angleChange, IwTArray<IwPolyFace> newFaces,
            IwTArray<IwPolyVertex> movedVerts, IwTArray<IwPolyEdge> squeezedEdges, IwTArray<IwPolyEdge> collapsedEdges, bool option)
        {
            newFaces.ReSet();
            squeezedEdges.ReSet();
            IwPolyFace face = edge.PolyFace;
            IwPolyEdge survive = edge.CCWPolyEdge;
            IwPolyEdge delete = edge.CWPolyEdge;
            IwPolyVertex keep = survive.StartVertex;
            IwPolyVertex gone = delete.StartVertex;
            if (keep.GetAge() != 0)
                keep.Point = gone.GetAge() == 0 ? gone.Point : (keep.Point + gone.Point) * 0.5;
            keep.SetAge(Math.Min(keep.GetAge(), gone.GetAge()));
            IwTArray<IwPolyFace> deletedFaces = new IwTArray<IwPolyFace>();
            PolyBrep.GlueVerticesOnFaceWithCleanup(survive, delete, deletedFaces, collapsedEdges);
            m_vertexCollapseIds[keep] = ++m_iLastCollapseId;
            movedVerts.Add(keep);
            if (!face.IsDisposed && !deletedFaces.DoesContainElement(face))
                newFaces.Add(face);
            IwTArray<IwPolyEdge> starting = new IwTArray<IwPolyEdge>();
            keep.GetStartingPolyEdges(starting);
            foreach (IwPolyEdge start in starting)
            {
                if (start.PolyFace != face && start.PolyFace.GetNumberOfPolyEdges() > 4)
                    squeezedEdges.Add(start);
            }
        }

        /// <summary>
        /// Drops dead faces from the quad lists and squeezes faces left with two edges; changed
        /// tells whether anything was done.
        /// </summary>
        private void FixupQuads(out bool changed)
        {
            changed = false;
            for (int i = 0; i < quadFaces.Size; i++)
            {
                IwPolyFace face = quadFaces[i];
                if (face != null && !face.IsDisposed && face.GetNumberOfPolyEdges() == 2)
                {
                    PolyBrep.SqueezeFaceIfDegenerate(face, face.Tolerance, out bool _, out IwPolyEdge _, out IwPolyEdge _, out IwPolyEdge _, out IwPolyEdge _);
                }
                if (face == null || face.IsDisposed)
                {
                    if (face != null)
                        quadAgeMap.Remove(face);
                    quadFaces.RemoveAt(i--);
                    changed = true;
                }
            }
        }

        /// <summary>
        /// Splits the long edge at its midpoint; the two faces beside it that become five-sided
        /// are fixed.
        /// </summary>
        private void FixLongEdge(IwPolyEdge edge)
        {
            IwPolyFace face = edge.PolyFace;
            IwPolyFace radialFace = edge.Radial != null ? edge.Radial.PolyFace : null;
            IwPolyEdge newEdge;
            IwPolyVertex newVertex;
            face.MakeVertexSplitPolyEdge(edge, (edge.StartPoint + edge.EndPoint) * 0.5, out newEdge, out newVertex);
            AddVertex(newVertex, CurrentPaveLevel, null);
            foreach (IwPolyFace side in new[] { face, radialFace })
            {
                if (side != null && !side.IsDisposed && side.GetNumberOfPolyEdges() == 5)
                    FixFiveSidedQuad(side);
            }
        }

        /// <summary>
        /// Reverses the faces that face away from the plane normal (every face when force is
        /// set) and share no edge with another face; the cached lengths of their edges are
        /// dropped. With reverseQuads unset, faces already recorded as quads are left. With
        /// alsoRadialFaces set, the faces across the edges are checked too. True when any face
        /// was reversed.
        /// </summary>
        private bool ReverseBoundaryTopology(IwTArray<IwPolyFace> faces, bool force, bool reverseQuads, bool alsoRadialFaces)
        {
            IwVector3d normal = (Surface == null && PlaneNormal != null) ? PlaneNormal.GetValueOrDefault() : IwVector3d.UnitZ;
            IwTArray<IwPolyFace> toCheck = new IwTArray<IwPolyFace>();
            toCheck.Append(faces);
            if (alsoRadialFaces)
            {
                foreach (IwPolyFace face in faces)
                {
                    foreach (IwPolyEdge edge in face.GetPolyEdges())
                    {
                        if (edge.Radial != null && edge.Radial.PolyFace != null)
                            toCheck.AddUnique(edge.Radial.PolyFace);
                    }
                }
            }
            bool reversed = false;
            foreach (IwPolyFace face in toCheck)
            {
                if (face.IsDisposed || (!reverseQuads && IsFaceProcessedQuad(face)))
                    continue;
                if (!force && face.ComputeFaceNormal(false, false).Dot(normal) >= 0.0)
                    continue;
                // ReverseOrientation turns the face's own edges only: a face that shares an edge
                // would then run along it the same way as its partner, so it is left as it is.
                bool shared = false;
                foreach (IwPolyEdge edge in face.GetPolyEdges())
                    shared |= !edge.IsLamina();
                if (shared)
                    continue;
                foreach (IwPolyEdge edge in face.GetPolyEdges())
                    ClearBoundaryEdgeLength(edge);
                face.ReverseOrientation();
                reversed = true;
            }
            return reversed;
        }

        /// <summary>
        /// A five-sided face is kept as one element when AllowFiveSided is set; otherwise it is
        /// cut into a quad and a triangle. The resulting faces are recorded.
        /// </summary>
        private void SplitNGonToQuadFaces(IwPolyFace face)
        {
            IwTArray<IwPolyEdge> edges = face.GetPolyEdges();
            if (!AllowFiveSided)
                FixFiveSidedQuad(face);
            foreach (IwPolyEdge edge in edges)
            {
                if (!edge.IsDisposed && edge.PolyFace != null && !edge.PolyFace.IsDisposed &&
                    edge.PolyFace.GetNumberOfPolyEdges() <= 5 && !IsFaceProcessedQuad(edge.PolyFace))
                {
                    AddQuad(edge.PolyFace);
                }
            }
        }

        /// <summary>
        /// Splits a hexagon into three quads around a centre vertex. The diagonals startEdges[i]
        /// to endEdges[i] all cross at the centre, so the hexagon is split at every second corner
        /// from the start of the first diagonal (see MakeCenterVertexQuads).
        /// </summary>
        private bool AddThreeQuadFaces(IwTArray<IwPolyEdge> startEdges, IwTArray<IwPolyEdge> endEdges)
        {
            if (startEdges.Size == 0 || startEdges.Size != endEdges.Size)
                return false;
            IwPolyEdge first = startEdges[0];
            if (first.PolyFace.GetNumberOfPolyEdges() != 6)
                return false;
            return MakeCenterVertexQuads(first, first.CCWPolyEdge.CCWPolyEdge, first.CWPolyEdge.CWPolyEdge);
        }

        /// <summary>
        /// Records the faces the row paving closed on both sides of the new row edges: quads and
        /// triangles as they are, five-sided faces after FixFiveSidedQuad.
        /// </summary>
        private void PaveFace(IwTArray<IwPolyEdge> rowEdges)
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            foreach (IwPolyEdge edge in rowEdges)
            {
                if (edge.IsDisposed)
                    continue;
                faces.AddUnique(edge.PolyFace);
                if (edge.Radial != null)
                    faces.AddUnique(edge.Radial.PolyFace);
            }
            foreach (IwPolyFace face in faces)
            {
                if (face == null || face.IsDisposed || IsFaceProcessedQuad(face))
                    continue;
                int count = face.GetNumberOfPolyEdges();
                if (count == 5)
                    SplitNGonToQuadFaces(face);
                else if (count == 3 || count == 4)
                    AddQuad(face);
            }
        }

        /// <summary>
        /// Mends faces that pass twice along the same neighbour (consecutive edges shared with one
        /// adjacent face) by deleting the vertices inside the run, as
        /// FixConsecutiveEdgesSharedBySameAdjacentPolygon does, except along a quad this paving
        /// recorded: the run is that quad's own sides and its corners stay. A vertex at an edge
        /// of no length (within ten times the tolerance) is no corner and goes there too. True
        /// when a face was changed, which changes its neighbours too.
        /// </summary>
        private bool AdjustForBadEdges(IwTArray<IwPolyFace> faces)
        {
            bool changed = false;
            IwTArray<IwPolyEdge> run = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> removed = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> inner = new IwTArray<IwPolyVertex>();
            double noLength = 10.0 * PolyBrep.Tolerance;
            foreach (IwPolyFace face in faces)
            {
                if (face.IsDisposed)
                    continue;
                HashSet<IwPolyEdge> done = new HashSet<IwPolyEdge>();
                foreach (IwPolyEdge edge in face.GetPolyEdges())
                {
                    if (!done.Add(edge))
                        continue;
                    FindConsecutiveEdgesSharedBySameAdjacentPolygon(edge, run);
                    done.UnionWith(run);
                    if (run.Size == 0)
                        continue;
                    bool quad = IsFaceProcessedQuad(edge.Radial.PolyFace);
                    inner.ReSet();
                    for (int i = 0; i < run.Size - 1; i++)
                    {
                        if (!quad || run[i].Length() <= noLength || run[i + 1].Length() <= noLength)
                            inner.Add(run[i].EndVertex);
                    }
                    foreach (IwPolyVertex vertex in inner)
                        PolyBrep.DeleteTopologicalVertex(vertex, removed);
                    changed |= inner.Size > 0;
                }
            }
            return changed;
        }

        /// <summary>Mends the boundaries of the faces to tessellate (see AdjustForBadEdges); true when a face changed.</summary>
        private bool FixFacesForProblemBoundaries(IwTArray<IwPolyFace> faces)
        {
            return AdjustForBadEdges(faces);
        }

        /// <summary>
        /// Drops the row's dead nodes and those no longer on the face and marks it paved. True
        /// when nodes were dropped.
        /// </summary>
        private bool UpdateRowAfterPaving(IwPavingRow row, IwPolyFace face)
        {
            bool changed = false;
            for (int i = 0; i < row.Size; i++)
            {
                IwPolyEdge edge = row[i].PolyEdge;
                if (edge == null || edge.IsDisposed || edge.PolyFace != face)
                {
                    row.RemoveAt(i--);
                    changed = true;
                }
            }
            row.IsPaved = true;
            return changed;
        }

        /// <summary>
        /// Runs the corner pass over each face next to the paved faces, as PaveSingleRow runs it
        /// over the row's new quads: a too sharp or too flat corner of that face's other
        /// neighbours (the paved faces, which the row was paved into, stay) is straightened by a
        /// tenth of that face's box. True when a vertex was moved.
        /// </summary>
        private bool AdjustForBadVertices(IwPavingRow row, IwTArray<IwPolyFace> faces)
        {
            HashSet<IwPolyFace> paved = new HashSet<IwPolyFace>();
            foreach (IwPolyFace face in faces)
                paved.Add(face);
            // Each neighbour once, though it may share more than one edge with the paved faces.
            HashSet<IwPolyFace> visited = new HashSet<IwPolyFace>(paved);
            bool moved = false;
            foreach (IwPolyFace face in faces)
            {
                if (face.IsDisposed)
                    continue;
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                face.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    if (edge.IsLamina() || !visited.Add(edge.Radial.PolyFace))
                        continue;
                    AdjustAllVerticesToNotBeSoAcuteOrObtuse(edge.Radial.PolyFace, paved, out bool adjusted);
                    moved |= adjusted;
                }
            }
            return moved;
        }

        /// <summary>The pass over the neighbours of the quad with only the quad itself excluded.</summary>
        private IwStatus AdjustAllVerticesToNotBeSoAcuteOrObtuse(IwPolyFace quadFace, out bool badFaceCoplanarity)
        {
            return AdjustAllVerticesToNotBeSoAcuteOrObtuse(quadFace, new HashSet<IwPolyFace> { quadFace }, out badFaceCoplanarity);
        }

        /// <summary>
        /// A face of more than five edges is cut into quads; a five-sided one goes through
        /// SplitNGonToQuadFaces.
        /// </summary>
        private IwStatus RepairFace(IwPolyFace face)
        {
            if (face.IsDisposed)
                return IwStatus.Success;
            int count = face.GetNumberOfPolyEdges();
            if (count > 5)
                SplitFaceIntoQuads(face.GetPolyEdges()[0]);
            else if (count == 5)
                SplitNGonToQuadFaces(face);
            return IwStatus.Success;
        }

        #endregion

        #region Bridging and paving

        /// <summary>
        /// Of the end vertices of the two edges, picks the closest pair (one from each edge):
        /// start and end are the edges starting at them and distance the 3D distance between them.
        /// </summary>
        private void MakeEdges(IwPolyEdge first, IwPolyEdge second, out IwPolyEdge start, out IwPolyEdge end, out double distance)
        {
            start = first;
            end = second;
            distance = double.MaxValue;
            foreach (IwPolyEdge a in new[] { first, first.CCWPolyEdge })
            {
                foreach (IwPolyEdge b in new[] { second, second.CCWPolyEdge })
                {
                    double d = GetPoint(a.StartVertex).DistanceBetween(GetPoint(b.StartVertex));
                    if (a.StartVertex != b.StartVertex && d < distance)
                    {
                        distance = d;
                        start = a;
                        end = b;
                    }
                }
            }
        }

        /// <summary>Bridges the start vertices of the two edges of one face; the faces on both sides go to faces.</summary>
        private void ConnectEdges(IwPolyEdge start, IwPolyEdge end, IwTArray<IwPolyFace> faces)
        {
            IwPolyFace face = start.PolyFace;
            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
            if (face == end.PolyFace)
                SubDivideFace(start, end, faces, newEdges);
            if (newEdges.Size == 0)
                faces.AddUnique(face);
        }

        /// <summary>
        /// Paves the faces level by level until a level changes nothing. With smooth set the
        /// vertices of the result are smoothed, with updateAges the vertex ages are renewed and
        /// with fixup the quad lists are cleaned. True when anything was paved.
        /// </summary>
        private bool Pave(IwTArray<IwPolyFace> faces, bool smooth, bool updateAges, bool fixup)
        {
            bool pavedAny = false;
            IwTArray<IwPolyFace> stack = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> rest = new IwTArray<IwPolyFace>();
            stack.Append(faces);
            for (int level = 0; level < 100 && stack.Size > 0; level++)
            {
                CurrentPaveLevel++;
                bool changed;
                MakeQuadsFromFacesInFaceStack(stack, rest, out changed);
                stack.ReSet();
                stack.Append(rest);
                if (!changed)
                    break;
                pavedAny = true;
            }
            if (smooth)
            {
                IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
                foreach (IwPolyFace face in faces)
                {
                    if (face.IsDisposed)
                        continue;
                    foreach (IwPolyVertex vertex in face.GetPolyVertices())
                        vertices.AddUnique(vertex);
                }
                QuadTessellateAndCollectPrimaryAndSecondaryVertices(vertices, SmoothingVertexLevels, false);
            }
            if (updateAges)
                UpdateAges();
            if (fixup)
                FixupQuads(out bool _);
            return pavedAny;
        }

        /// <summary>A small face (six edges or fewer) at the edge is closed with the paving templates.</summary>
        private void ConstructTemplateFromLightBulb(IwPolyEdge edge)
        {
            IwPolyFace face = edge.PolyFace;
            if (face == null || face.IsDisposed || IsFaceProcessedQuad(face) || face.GetNumberOfPolyEdges() > 6)
                return;
            IwTArray<IwPolyFace> single = new IwTArray<IwPolyFace>();
            single.Add(face);
            IwPavingBoundary boundary = BuildPaveBoundary(single, 99999999);
            foreach (IwPavingShape shape in boundary.shapes)
                RetrieveNextShapeToPave(shape, out int _);
        }

        /// <summary>Registers the vertices of the faces not seen yet, with their ages, and drops dead faces.</summary>
        private void FillInGridOfFacesForPaving(IwTArray<IwPolyFace> faces)
        {
            CleanFaceList(faces);
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyVertices(vertices);
                foreach (IwPolyVertex vertex in vertices)
                {
                    if (!vertexOrdinal.ContainsKey(vertex))
                        AddVertex(vertex, vertex.GetAge(), null);
                }
            }
        }

        /// <summary>
        /// One pave level over the faces: faces of six edges or fewer are closed with the paving
        /// templates, larger ones are paved a row at a time. The faces still to pave go to
        /// remaining; changed tells whether anything was paved.
        /// </summary>
        private void MakeQuadsFromFacesInFaceStack(IwTArray<IwPolyFace> faceStack, IwTArray<IwPolyFace> remaining, out bool changed)
        {
            changed = false;
            remaining.ReSet();
            IwTArray<IwPolyFace> live = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace face in faceStack)
            {
                if (!face.IsDisposed && !IsFaceProcessedQuad(face) && face.GetNumberOfPolyEdges() > 2)
                    live.AddUnique(face);
            }
            if (live.Size == 0)
                return;
            IwPavingBoundary boundary = BuildPaveBoundary(live, CurrentPaveLevel);
            IwTArray<IwPolyFace> rebuild = new IwTArray<IwPolyFace>();
            foreach (IwPavingShape shape in boundary.shapes)
            {
                if (shape.PolyFace == null || shape.PolyFace.IsDisposed)
                    continue;
                if (shape.PolyFace.GetNumberOfPolyEdges() <= 6)
                {
                    RetrieveNextShapeToPave(shape, out int _);
                    changed = true;
                }
                else
                {
                    IwPavingRow row = shape.ChooseRowToPave(CurrentPaveLevel);
                    while (row != null)
                    {
                        bool rebuildRequired;
                        PaveSingleRow(row, shape, out rebuildRequired, rebuild);
                        changed = true;
                        foreach (IwPolyFace face in rebuild)
                            remaining.AddUnique(face);
                        if (rebuildRequired || shape.PolyFace == null || shape.PolyFace.IsDisposed)
                            break;
                        row = shape.ChooseRowToPave(CurrentPaveLevel);
                    }
                }
                if (shape.PolyFace != null)
                    remaining.AddUnique(shape.PolyFace);
            }
            for (int i = 0; i < remaining.Size; i++)
            {
                IwPolyFace face = remaining[i];
                if (face.IsDisposed || IsFaceProcessedQuad(face) || face.GetNumberOfPolyEdges() <= 4)
                    remaining.RemoveAt(i--);
            }
        }

        /// <summary>True when a vertex of the faces is younger than the current pave level, so another level can start there.</summary>
        protected bool HaveVerticesUnderCurrentPaveLevel(IwTArray<IwPolyFace> faces)
        {
            foreach (IwPolyFace face in faces)
            {
                if (face.IsDisposed)
                    continue;
                foreach (IwPolyVertex vertex in face.GetPolyVertices())
                {
                    if (vertex.GetAge() < CurrentPaveLevel)
                        return true;
                }
            }
            return false;
        }

        #endregion

        #region Clean up

        /// <summary>Cleans the quad lists after the clean-up pass.</summary>
        private void PostProcessCleanUp()
        {
            FixupQuads(out bool _);
        }

        /// <summary>Renews the vertex ages and valences once the clean-up is over.</summary>
        private void FinishCleanUp()
        {
            UpdateAges();
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            PolyBrep.GetPolyVertices(vertices);
            foreach (IwPolyVertex vertex in vertices)
            {
                vertex.GetStartingPolyEdges(edges);
                UpdateVertexAge(vertex, edges.Size);
            }
        }

        /// <summary>
        /// Checks every face of the result: dead quads are dropped, faces of two edges squeezed
        /// and, with correct set, faces of more than four edges repaired (five-sided ones only
        /// when AllowFiveSided is not set).
        /// </summary>
        private void ValidateQuadsAndCorrectProblems(bool correct)
        {
            FixupQuads(out bool _);
            if (!correct)
                return;
            foreach (IwPolyFace face in PolyBrep.GetPolyFaces())
            {
                if (face.IsDisposed)
                    continue;
                int count = face.GetNumberOfPolyEdges();
                if (count == 2)
                    PolyBrep.SqueezeFaceIfDegenerate(face, face.Tolerance, out bool _, out IwPolyEdge _, out IwPolyEdge _, out IwPolyEdge _, out IwPolyEdge _);
                else if (count > 5 || (count == 5 && !AllowFiveSided))
                    RepairFace(face);
            }
        }

        #endregion

        #region Loop preparation

        /// <summary>
        /// Removes the inner loops of fewer than three edges that are not single vertices: such a
        /// loop encloses no area. Always true.
        /// </summary>
        private static bool TreatUnitLoops(IwPolyBrep polyBrep)
        {
            IwTArray<IwPolyLoop> loops = new IwTArray<IwPolyLoop>();
            foreach (IwPolyFace face in polyBrep.GetPolyFaces())
            {
                face.GetPolyLoops(loops);
                for (int i = 1; i < loops.Size; i++)
                {
                    IwPolyLoop loop = loops[i];
                    if (loop.ListCount == 2)
                        polyBrep.DeletePolyLoop(loop, leaveWireEdges: false, deleteWiresOnLaminas: true, deleteStandaloneVertices: true);
                }
            }
            return true;
        }

        /// <summary>
        /// Splits the face's boundary edges at the breaks of its surface (see
        /// SplitPolyEdgesAtBoundaryBreaks) at a tolerance of 1e-6 of maxEdgeLength, or of the face
        /// tolerance when maxEdgeLength is 0. True when edges were split, so neighbouring faces
        /// need another pass.
        /// </summary>
        private static bool TessellateFace(IwPolyFace polyFace, double maxEdgeLength, IwTess tessellator)
        {
            double tolerance = maxEdgeLength > 0.0 ? maxEdgeLength * 1e-6 : polyFace.Tolerance;
            return SplitPolyEdgesAtBoundaryBreaks(polyFace, tolerance, tessellator);
        }

        #endregion
    }
}
