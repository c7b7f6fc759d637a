using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessHardSurface : IwQuadTessellatorCommon
    {
        /// <summary>True if the straight segment stays on the mesh: within chord height and over no gap.</summary>
        private bool IsStraightPathValid(IwVector3d startPoint, IwVector3d endPoint)
        {
            return IsEdgeInValidPosition(startPoint, endPoint) && !IsGapInMeshBetweenPoints(startPoint, endPoint);
        }

        /// <summary>A paving step from the vertex that was shortened becomes its wanted edge length.</summary>
        private void RecordStepLength(IwPolyVertex vertex, double stepLength)
        {
            SetVertexSize(vertex, stepLength);
        }

        /// <summary>A new node point is valid when the straight path to it from the node stays on the mesh.</summary>
        private bool IsValidNewNodePosition(IwVector3d newPoint, IwVector3d nodePoint)
        {
            return IsStraightPathValid(nodePoint, newPoint);
        }

        /// <summary>True if a wanted edge length has been set at the vertex.</summary>
        private bool HasTargetEdgeLength(IwPolyVertex vertex)
        {
            return vertexSizes.ContainsKey(vertex);
        }

        /// <summary>The side of the edge that lies in a four-sided face: the edge itself if it does, else its radial.</summary>
        private IwPolyEdge GetEdgeInQuad(IwPolyEdge edge)
        {
            if (edge.PolyFace != null && edge.PolyLoop.GetNumberOfPolyEdges() == 4)
                return edge;
            IwPolyEdge radial = edge.Radial;
            if (radial != null && radial.PolyFace != null && radial.PolyLoop.GetNumberOfPolyEdges() == 4)
                return radial;
            return edge;
        }

        /// <summary>True if the mesh lies under the segment between the points (no gap to bridge).</summary>
        private bool IsFaceSpanningGapInMesh(IwVector3d startPoint, IwVector3d endPoint)
        {
            return !IsGapInMeshBetweenPoints(startPoint, endPoint);
        }

        private void MarkPolyEdgeProcessed(IwPavingNode node)
        {
            node.AlreadyPaved = true;
        }

        /// <summary>
        /// A shape face needs no paving when it is already a paved quad or has four edges or fewer;
        /// such a face is recorded as a quad. edges receives the face's edges.
        /// </summary>
        private bool IsPavedException(IwPolyFace face, IwTArray<IwPolyEdge> edges)
        {
            if (IsFaceProcessedQuad(face))
                return true;
            face.GetPolyEdges(edges);
            if (edges.Size > 4)
                return false;
            AddQuad(face);
            return true;
        }

        /// <summary>
        /// Pulls the vertices of the first edge that it does not share with the second onto the
        /// second edge's segment, then drops them on the mesh. Lamina vertices stay.
        /// </summary>
        private void MoveVerticesFromPolyEdgeToProjectionOnAnother(IwPolyEdge fromEdge, IwPolyEdge toEdge)
        {
            if (fromEdge == null || toEdge == null)
                return;
            IwVector3d start = toEdge.StartPoint;
            IwVector3d dir = toEdge.EndPoint - start;
            foreach (IwPolyVertex vertex in new[] { fromEdge.StartVertex, fromEdge.EndVertex })
            {
                if (vertex == toEdge.StartVertex || vertex == toEdge.EndVertex || vertex.IsLaminaVertex())
                    continue;
                double t;
                IwGeometryUtilities.LineClosestPoint(start, dir, vertex.Point, out t);
                IwVector3d target = start + Math.Max(0.0, Math.Min(1.0, t)) * dir;
                IwVector3d onMesh;
                vertex.Point = GetClosestPointOnMesh(target, Maximum3DEdgeLength * 2.0, vertex.Tolerance, out onMesh) ? onMesh : target;
            }
        }

        /// <summary>
        /// Closes the quad behind the edge (centred on its CW neighbour) when the closing edge stays
        /// within the maximum length.
        /// </summary>
        private void Test4Back(IwPolyEdge edge)
        {
            CloseQuadAround(edge.CWPolyEdge);
        }

        /// <summary>Closes the quad ahead of the edge (centred on its CCW neighbour).</summary>
        private void Test4Forward(IwPolyEdge edge)
        {
            CloseQuadAround(edge.CCWPolyEdge);
        }

        private void CloseQuadAround(IwPolyEdge edge)
        {
            if (edge == null || edge.PolyFace == null || IsFaceProcessedQuad(edge.PolyFace))
                return;
            IwPolyVertex start = edge.CWPolyEdge.StartVertex;
            IwPolyVertex end = edge.CCWPolyEdge.EndVertex;
            if (start == end || start.Point.DistanceBetween(end.Point) >= Maximum3DEdgeLength)
                return;
            CloseCorner(edge, edge.PolyFace, start, end, out IwPolyEdge _, out bool _);
        }

        /// <summary>
        /// Squeezes the edge before the node into the node's vertex when it is shorter than factor
        /// times the minimum edge length. Boundary (lamina) vertices are only merged when
        /// allowLamina is set. Error when nothing was squeezed.
        /// </summary>
        private IwStatus TrySqueezeNode(IwPavingNode node, double factor, bool allowLamina, out IwPolyFace face, out bool failed)
        {
            face = null;
            failed = false;
            IwPolyEdge nodeEdge = node.PolyEdge;
            IwPolyEdge cwEdge = nodeEdge.CWPolyEdge;
            if (cwEdge == nodeEdge || cwEdge.CWPolyEdge == nodeEdge)
                return IwStatus.Error;
            if (cwEdge.Length() >= factor * Minimum3DEdgeLength)
                return IwStatus.Error;
            if (!allowLamina && cwEdge.StartVertex.IsLaminaVertex())
                return IwStatus.Error;
            PolyBrep.SqueezeEdge(cwEdge, nodeEdge.StartVertex, false, true);
            face = nodeEdge.PolyFace;
            return IwStatus.Success;
        }

        /// <summary>
        /// Smooths the vertices and levels rings of their neighbours (lamina vertices stay fixed),
        /// and when snapToMesh is set drops the moved vertices back onto the mesh.
        /// </summary>
        private void SnapOrSplit(IwTArray<IwPolyVertex> vertices, int levels, bool snapToMesh)
        {
            HashSet<IwPolyVertex> region = new HashSet<IwPolyVertex>(vertices);
            IwTArray<IwPolyVertex> ring = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            int added = ring.Append(vertices);
            for (int level = 0; level < levels; level++)
            {
                IwTArray<IwPolyVertex> next = new IwTArray<IwPolyVertex>();
                foreach (IwPolyVertex v in ring)
                {
                    v.GetStartingPolyEdges(edges);
                    foreach (IwPolyEdge e in edges)
                    {
                        if (region.Add(e.EndVertex))
                            next.Add(e.EndVertex);
                    }
                }
                ring = next;
            }
            IwTArray<IwPolyVertex> fixedVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> moved = new IwTArray<IwPolyVertex>();
            foreach (IwPolyVertex v in PolyBrep.GetPolyVertices())
            {
                if (region.Contains(v) && !v.IsLaminaVertex())
                    moved.Add(v);
                else
                    fixedVertices.Add(v);
            }
            if (moved.Size == 0)
                return;
            SmoothInteriorVertices(fixedVertices, Minimum3DEdgeLength / SmoothingConvergenceRatio, null);
            if (!snapToMesh)
                return;
            foreach (IwPolyVertex v in moved)
            {
                IwVector3d onMesh;
                if (GetClosestPointOnMesh(v.Point, Maximum3DEdgeLength * 2.0, v.Tolerance, out onMesh))
                    v.Point = onMesh;
            }
        }

        /// <summary>
        /// The vertex normal at the edge start (parameter 0 of the edge, returned in edgeParam);
        /// zero when none can be formed.
        /// </summary>
        private IwVector3d ComputeZeroEdgeNormal(IwPolyEdge polyEdge, bool unitize, out double edgeParam)
        {
            edgeParam = 0.0;
            bool failed;
            IwVector3d normal = ComputeVertexNormal(polyEdge, out failed);
            if (failed || normal.LengthSquared() < 1e-24)
                return IwVector3d.Zero;
            if (unitize)
                normal.Unitize();
            return normal;
        }

        /// <summary>
        /// After a chord splits a five- or six-sided face, the chord is flipped to the other
        /// diagonal of the resulting quad pair when that diagonal is shorter, which gives the
        /// diamond layout. Returns the chord that remains.
        /// </summary>
        private IwPolyEdge GlueForNiceDiamondPattern(IwPolyEdge chord)
        {
            IwPolyEdge radial = chord.Radial;
            if (radial == null || chord.PolyLoop.GetNumberOfPolyEdges() != 4 || radial.PolyLoop.GetNumberOfPolyEdges() != 4)
                return chord;
            // The other diagonal of the hexagon formed by the two quads runs between the vertices
            // one step further along on each side.
            IwPolyVertex a = chord.CCWPolyEdge.EndVertex;
            IwPolyVertex b = radial.CCWPolyEdge.EndVertex;
            if (a.Point.DistanceBetween(b.Point) >= chord.Length())
                return chord;
            IwPolyVertex chordStart = chord.StartVertex, chordEnd = chord.EndVertex;
            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
            IwPolyFace merged;
            if (!PolyBrep.RemoveEdgeBetweenCoplanarFaces(chord, true, chord.PolyFace.GetNormal(), newEdges, out merged, false) || merged == null)
                return chord;
            IwPolyEdge s, t;
            // If the other diagonal cannot be made, the original chord is put back.
            if (!merged.CanMakeManifoldEdgeNonPlanar(a, b, out s, out t) && !merged.CanMakeManifoldEdgeNonPlanar(chordStart, chordEnd, out s, out t))
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            merged.MakeManifoldEdgeAdvanced(PolyBrep, s, t, false, true, true, out IwPolyEdge newChord, out IwPolyLoop _, out IwPolyFace _, false);
            return newChord;
        }

        /// <summary>
        /// Links the closest pair of vertices across a narrow part of the face (a junction) with a
        /// new edge; non-quad faces left over go to newRemainingFaces. preferTangentJunction favours
        /// links running across the boundary direction, doT also accepts links to a vertex next but
        /// one along the loop, onlyNonOrthogonalJunctions skips links nearly square to the boundary.
        /// </summary>
        private bool combineVertexToClosestFreeJunction(IwPolyFace face, IwTArray<IwPolyFace> newRemainingFaces, bool preferTangentJunction, bool doT, bool onlyNonOrthogonalJunctions)
        {
            newRemainingFaces.ReSet();
            IwTArray<IwPolyEdge> edges = face.GetPolyEdges();
            int minSteps = doT ? 2 : 3;
            double bestScore = double.MaxValue;
            IwPolyEdge bestStart = null, bestEnd = null;
            foreach (IwPolyEdge e1 in edges)
            {
                foreach (IwPolyEdge e2 in edges)
                {
                    if (e1 == e2 || e1.PolyLoop != e2.PolyLoop || IsEdgeWithinSteps(e1, e2, minSteps - 1, true) || IsEdgeWithinSteps(e1, e2, minSteps - 1, false))
                        continue;
                    getClosestEdgeSides(e1, e2, out IwPolyEdge s, out IwPolyEdge t, out double distance);
                    if (s == null || t == null || distance >= Maximum3DEdgeLength)
                        continue;
                    IwVector3d link = t.StartPoint - s.StartPoint;
                    IwVector3d along = s.CCWVector;
                    if (link.LengthSquared() < 1e-24 || along.LengthSquared() < 1e-24)
                        continue;
                    link.Unitize();
                    along.Unitize();
                    double cosine = Math.Abs(link.Dot(along));
                    if (onlyNonOrthogonalJunctions && cosine < 0.5)
                        continue;
                    double score = preferTangentJunction ? distance * (2.0 - cosine) : distance;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestStart = s;
                        bestEnd = t;
                    }
                }
            }
            if (bestStart == null)
                return false;
            return CombineVerticesAndSeam(bestStart, bestEnd, newRemainingFaces);
        }

        /// <summary>
        /// Whether the two vertices can be linked by an edge, and how: case 0 a planar link through
        /// their shared face (returns true), case 1 only a non-planar link (true only when
        /// requireSector is false), case 2 no link, the vertices would have to be merged.
        /// </summary>
        private bool CanConnectVertices(bool requireSector, IwPolyVertex vertex1, IwPolyVertex vertex2, out int connectionCase)
        {
            connectionCase = 2;
            if (vertex1 == vertex2)
                return false;
            IwPolyEdge s, t;
            if (TryToMakeFace(vertex1, vertex2, out s, out t))
            {
                connectionCase = 0;
                return true;
            }
            IwTArray<IwPolyEdge> starting = new IwTArray<IwPolyEdge>();
            vertex1.GetStartingPolyEdges(starting);
            foreach (IwPolyEdge e in starting)
            {
                if (e.PolyFace != null && e.PolyFace.CanMakeManifoldEdgeNonPlanar(vertex1, vertex2, out s, out t))
                {
                    connectionCase = 1;
                    return !requireSector;
                }
            }
            return false;
        }

        /// <summary>
        /// Carries out a connection found by CanConnectVertices between the start vertices of the
        /// edges: cases 0 and 1 add an edge through the shared face (new faces and both sides of
        /// the new edge are reported; four-sided results are recorded as quads), case 2 merges the
        /// second start vertex into the first along an edge joining them.
        /// </summary>
        private void ConnectEdgeStarts(int connectionCase, IwPolyEdge edge1, IwPolyEdge edge2, IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> edges)
        {
            IwPolyVertex v1 = edge1.StartVertex, v2 = edge2.StartVertex;
            if (v1 == v2 || edge1.PolyFace == null)
                return;
            if (connectionCase == 2)
            {
                if (edge2.EndVertex == v1)
                    PolyBrep.SqueezeEdge(edge2, v1, false, true);
                else if (edge1.EndVertex == v2)
                    PolyBrep.SqueezeEdge(edge1, v1, false, true);
                return;
            }
            IwPolyEdge s, t;
            bool found = connectionCase == 0 ? TryToMakeFace(v1, v2, out s, out t) : edge1.PolyFace.CanMakeManifoldEdgeNonPlanar(v1, v2, out s, out t);
            if (!found)
                return;
            s.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, s, t, false, true, true, out IwPolyEdge newEdge, out IwPolyLoop _, out IwPolyFace newFace, false);
            if (newEdge == null)
                return;
            edges.Add(newEdge);
            if (newEdge.Radial != null)
                edges.Add(newEdge.Radial);
            if (newFace != null)
                faces.Add(newFace);
            foreach (IwPolyEdge side in new[] { newEdge, newEdge.Radial })
            {
                if (side != null && side.PolyFace != null && side.PolyLoop.GetNumberOfPolyEdges() == 4 && !IsFaceProcessedQuad(side.PolyFace))
                    AddQuadLoop(side.PolyLoop);
            }
        }

        /// <summary>True if the segment leaves the mesh by more than a tenth of the maximum edge length.</summary>
        private bool IsCurvedEdge(IwVector3d startPoint, IwVector3d endPoint)
        {
            return !Mesh.DoesSegmentSatisfyChordHeight(startPoint, endPoint, Maximum3DEdgeLength / 10.0);
        }

        /// <summary>The corner angle at the start of the edge; 360 for a missing edge or face.</summary>
        private double ComputeAngleForRadialEdge(IwPolyEdge edge)
        {
            if (edge == null || edge.PolyFace == null)
                return 360.0;
            return ComputeEdgeAngleDeg(edge);
        }

        /// <summary>True if the corner at the start of the edge is convex, so the face has area inside it.</summary>
        internal bool PreventingAreaInside(IwPolyEdge edge)
        {
            return PreventingAreaInside(edge, edge.CCWVector, edge.CWPolyEdge.CWVector) < 180.0;
        }

        /// <summary>
        /// Replaces the quad of the edge by three quads along it: the edge and its opposite side are
        /// split at thirds and the split points joined. With dropOnMesh the new vertices are put on
        /// the mesh. created is false when the edge is not in a four-sided face.
        /// </summary>
        private void CreateThreeQuadsAlongEdge(IwPolyEdge edge, bool dropOnMesh, out bool created)
        {
            created = false;
            IwPolyFace face = edge.PolyFace;
            if (face == null || face.GetNumberOfLoops() != 1 || edge.PolyLoop.GetNumberOfPolyEdges() != 4)
                return;
            IwPolyEdge opposite = edge.CCWPolyEdge.CCWPolyEdge;
            IwVector3d a1 = edge.Evaluate(1.0 / 3.0), a2 = edge.Evaluate(2.0 / 3.0);
            IwVector3d b1 = opposite.Evaluate(2.0 / 3.0), b2 = opposite.Evaluate(1.0 / 3.0);
            RemoveQuad(face);
            IwPolyVertex va1, va2, vb1, vb2;
            IwPolyEdge middle, tail;
            SplitPolyEdge(edge, a1, out va1, out middle);
            SplitPolyEdge(middle, a2, out va2, out tail);
            SplitPolyEdge(opposite, b2, out vb2, out tail);
            SplitPolyEdge(tail, b1, out vb1, out tail);
            IwPolyEdge link1, link2 = null;
            IwPolyFace split1, split2;
            // After the first link, the middle third of the edge lies in the face still holding
            // both ends of the second link.
            if (!ConnectVertices(face, va1, vb1, out link1, out split1) || !ConnectVertices(middle.PolyFace, va2, vb2, out link2, out split2))
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            foreach (IwPolyEdge side in new[] { link1, link1.Radial, link2, link2.Radial })
            {
                if (side != null && side.PolyFace != null && !IsFaceProcessedQuad(side.PolyFace))
                    AddQuad(side.PolyFace);
            }
            if (dropOnMesh)
            {
                foreach (IwPolyVertex v in new[] { va1, va2, vb1, vb2 })
                {
                    IwVector3d onMesh;
                    if (GetClosestPointOnMesh(v.Point, Maximum3DEdgeLength * 2.0, v.Tolerance, out onMesh))
                        v.Point = onMesh;
                }
            }
            created = true;
        }

        /// <summary>
        /// Moves the far vertex of the edge's quad (the end of its third edge) to the parallelogram
        /// point of the other three, on the mesh, when it is interior and no edge at it gets longer
        /// than the maximum. Returns whether it moved.
        /// </summary>
        private bool Is3rdEdgeBestRhomboidSpacing(IwPolyEdge edge)
        {
            if (edge.PolyFace == null || edge.PolyLoop.GetNumberOfPolyEdges() != 4)
                return false;
            IwPolyEdge third = edge.CCWPolyEdge.CCWPolyEdge;
            IwPolyVertex far = third.EndVertex;
            if (far.IsLaminaVertex())
                return false;
            IwVector3d target = edge.StartPoint + (third.StartPoint - edge.EndPoint);
            IwVector3d onMesh;
            if (!GetClosestPointOnMesh(target, Maximum3DEdgeLength * 2.0, far.Tolerance, out onMesh))
                return false;
            IwVector3d old = far.Point;
            far.Point = onMesh;
            IwTArray<IwPolyEdge> starting = new IwTArray<IwPolyEdge>();
            far.GetStartingPolyEdges(starting);
            foreach (IwPolyEdge e in starting)
            {
                if (e.Length() > Maximum3DEdgeLength)
                {
                    far.Point = old;
                    return false;
                }
            }
            return true;
        }

        /// <summary>Debug view: draws the mesh with the given Draw flag and marks the vertices.</summary>
        private void TakeAShot(IwTArray<IwPolyVertex> vertices, int flag, bool center)
        {
            Draw(flag);
            Gfx.Red();
            foreach (IwPolyVertex v in vertices)
                v.DrawAndShow();
            Gfx.Show(center);
        }

        /// <summary>
        /// The normal of the plane in which the corner at the start of the edge is measured: the
        /// vertex normal, else the face normal. keepOut is set when neither exists or the corner is
        /// collapsed (the edge after it returns to the previous edge's start).
        /// </summary>
        private IwVector3d ComputeCornerNormal(IwPolyEdge edge, out bool keepOut)
        {
            bool failed;
            IwVector3d normal = ComputeVertexNormal(edge, out failed);
            if (failed || normal.LengthSquared() < 1e-24)
                normal = edge.PolyFace != null ? edge.PolyFace.GetNormal() : IwVector3d.Zero;
            keepOut = normal.LengthSquared() < 1e-24 || edge.EndVertex == edge.CWPolyEdge.StartVertex;
            if (!keepOut)
                normal.Unitize();
            return normal;
        }

        /// <summary>
        /// For a corner of less than 135 degrees, true when its two sides differ in length by more
        /// than half; lengthRatio is the edge length over the length of the edge before it.
        /// </summary>
        private bool IsUnbalancedCorner(IwPolyEdge edge, double cornerAngleDeg, out double lengthRatio)
        {
            double previous = edge.CWPolyEdge.Length();
            lengthRatio = previous > 0.0 ? edge.Length() / previous : double.MaxValue;
            if (cornerAngleDeg >= 135.0)
                return false;
            return lengthRatio > 1.5 || lengthRatio < 1.0 / 1.5;
        }
    }
}
