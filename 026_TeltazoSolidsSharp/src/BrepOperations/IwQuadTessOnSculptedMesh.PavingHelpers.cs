namespace Teltazo.SolidsSharp.BrepOperations
{
    using System;
    using System.Collections.Generic;
    using Core;
    using Polygon;

    public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon
    {
        #region Ring and row insertion

        /// <summary>
        /// Closes a ring quad in the face with a new edge from startVertex to endVertex. The side of
        /// the new edge that has four edges is registered as a quad. Returns false when no edge can
        /// be made there.
        /// </summary>
        private bool AddToRing(IwPolyEdge edge, IwPolyFace face, IwPolyVertex startVertex, IwPolyVertex endVertex,
                               out IwPolyEdge newEdge, out bool success)
        {
            return AddToRing(edge, face, startVertex, endVertex, out newEdge, out IwPolyEdge _, out success);
        }

        /// <summary>
        /// As AddToRing above; otherEdge is the new edge seen from the other face.
        /// </summary>
        private bool AddToRing(IwPolyEdge edge, IwPolyFace face, IwPolyVertex startVertex, IwPolyVertex endVertex,
                               out IwPolyEdge newEdge, out IwPolyEdge otherEdge, out bool success)
        {
            newEdge = null;
            otherEdge = null;
            success = false;
            if (face == null || startVertex == endVertex)
            {
                return false;
            }
            if (!this.SplitFaceBetweenVertices(face, startVertex, endVertex, out newEdge, out IwPolyFace _, false))
            {
                newEdge = null;
                return false;
            }
            // A closing edge over a sharp corner cuts off a triangle, which is not registered.
            IwPolyEdge quadSide = this.Get4SideLoop(newEdge);
            if (quadSide != null && quadSide.PolyLoop.GetNumberOfPolyEdges() == 4)
            {
                newEdge = quadSide;
                this.AddQuadLoop(newEdge.PolyLoop);
                this.AddTopEdge(newEdge.Radial, false);
            }
            otherEdge = newEdge.Radial;
            success = true;
            return true;
        }

        /// <summary>
        /// At a sharp node (angleDeg) the two neighbours of the node vertex are joined by a chord,
        /// cutting the tip off as its own face. With closeTip the tip is
        /// registered as paved so that it is not paved from again.
        /// </summary>
        private bool CloseChord(IwPolyEdge edge, bool closeTip, double angleDeg)
        {
            IwPolyEdge cwEdge = edge.CWPolyEdge;
            if (edge.PolyFace == null || edge.PolyLoop.GetNumberOfPolyEdges() <= 3)
            {
                return false;
            }
            if (!this.SplitFaceBetweenVertices(edge.PolyFace, edge.EndVertex, cwEdge.StartVertex, out IwPolyEdge chord, out IwPolyFace _, false))
            {
                return false;
            }
            // The tip is the side of the chord that still holds the node edge.
            IwPolyEdge tipSide = chord.PolyLoop == edge.PolyLoop ? chord : chord.Radial;
            if (closeTip && tipSide != null)
            {
                this.AddQuadLoop(tipSide.PolyLoop);
            }
            return true;
        }

        /// <summary>
        /// Inserts a quad standing on the edge that ends the row: startScale of the node angle at
        /// its start and endScale of the angle at its end set the two offsets. An edge of a quad
        /// already paved has no room for one.
        /// </summary>
        private IwStatus InsertQuadFromEnd(IwPolyEdge edge, double startScale, double endScale)
        {
            if (edge == null || edge.IsDisposed || edge.PolyFace == null || this.IsFaceProcessedQuad(edge.PolyFace))
            {
                return IwStatus.Error;
            }
            return this.AddQuadOnEdge(edge, startScale, endScale);
        }

        /// <summary>
        /// True when the segment between the points can become an edge without pinching across the
        /// mesh: it is not longer than Maximum3DEdgeLength and its midpoint stays on the mesh.
        /// </summary>
        private bool AvoidPolarPinch(IwVector3d fromPt, IwVector3d toPt)
        {
            return this.SelectPosToConnectToOtherSide(fromPt, toPt);
        }

        /// <summary>
        /// True when every edge of the face is frozen, so that the shape cannot be paved; the
        /// frozen edges met are collected in edgesUsed.
        /// </summary>
        private bool AtFrozenEdge(IwPolyFace face, IwTArray<IwPolyEdge> edgesUsed)
        {
            bool allFrozen = true;
            foreach (IwPolyEdge edge in face.GetPolyEdges())
            {
                if (edge.IsFrozen)
                {
                    edgesUsed.AddUnique(edge);
                }
                else
                {
                    allFrozen = false;
                }
            }
            return allFrozen;
        }

        /// <summary>
        /// Paves the rows of the shape, as chosen by the shape, until none is left. When a row
        /// produces new active shapes the boundary must be rebuilt and the shape is left unfinished.
        /// </summary>
        private IwStatus InsertQuadsAroundNodes(IwPavingShape shape, out bool doneWithShape, out bool rebuildBoundary)
        {
            doneWithShape = false;
            rebuildBoundary = false;
            IwPavingRow row = shape.ChooseRowToPave(this.CurrentPaveLevel);
            while (row != null)
            {
                if (this.InsertQuadsAroundNodes(shape, row, out bool hasNewActiveShapes) != IwStatus.Success)
                {
                    return IwStatus.Error;
                }
                row.IsPaved = true;
                if (hasNewActiveShapes)
                {
                    rebuildBoundary = true;
                    return IwStatus.Success;
                }
                if (shape.PolyFace == null || shape.PolyFace.PolyBrep == null)
                {
                    break;
                }
                row = shape.ChooseRowToPave(this.CurrentPaveLevel);
            }
            doneWithShape = true;
            return IwStatus.Success;
        }

        /// <summary>Paves one row of the shape; coin reports a reversal that closed the row.</summary>
        private IwStatus PaveRow(IwPavingShape shape, IwPavingRow row, out bool coin)
        {
            coin = false;
            IwStatus status = this.InsertQuadsAroundNodes(shape, row, out bool _);
            row.IsPaved = true;
            return status;
        }

        /// <summary>
        /// After vertices were moved, the faces of the two edges are checked against the mesh
        /// ztormal; a face that turned over has its vertices dropped back onto the mesh.
        /// </summary>
        private void CheckZtormalsForPaveLevel(IwPolyEdge edge, IwPolyEdge otherEdge)
        {
            foreach (IwPolyEdge e in new[] { edge, otherEdge })
            {
                if (e == null || e.IsDisposed || e.PolyFace == null)
                {
                    continue;
                }
                IwVector3d faceNormal = e.PolyFace.GetNormal(true);
                IwVector3d meshNormal = this.ComputeNodeNormal(e, out bool flipped);
                if (flipped || faceNormal.Dot(meshNormal) < 0.0)
                {
                    this.DropEdgeToMeshUsingClosestPoint(e);
                    this.DropEdgeToMeshUsingClosestPoint(e.CCWPolyEdge);
                }
            }
        }

        /// <summary>
        /// Walks from the boundary edge straight across quads (to the opposite edge and over to its
        /// radial) for at most maxSteps faces, collecting the crossed edges for the double edge
        /// subdivision. The walk stops at a non-quad face, an open edge or an edge already taken.
        /// </summary>
        private void CircularWalkPolyFacesFromStartEdge(IwPolyEdge startEdge, int maxSteps, HashSet<IwPolyEdge> dualEdgesToDelete)
        {
            IwPolyEdge edge = startEdge;
            for (int step = 0; step < maxSteps && edge != null && edge.PolyFace != null; step++)
            {
                if (edge.PolyLoop.GetNumberOfPolyEdges() != 4)
                {
                    return;
                }
                IwPolyEdge opposite = edge.CCWPolyEdge.CCWPolyEdge;
                lock (dualEdgesToDelete)
                {
                    if (!dualEdgesToDelete.Add(opposite))
                    {
                        return;
                    }
                    if (opposite.Radial != null)
                    {
                        dualEdgesToDelete.Add(opposite.Radial);
                    }
                }
                if (!opposite.IsManifold() || opposite.Radial == startEdge)
                {
                    return;
                }
                edge = opposite.Radial;
            }
        }

        /// <summary>The closest mesh point to the point, or the point itself off the mesh.</summary>
        private IwVector3d GetNewVertexPosition(IwVector3d point)
        {
            this.Mesh.ClosestPoint(point, this.PolyBrep.Tolerance, out bool found, out IwVector3d closestPoint);
            return found ? closestPoint : point;
        }

        #endregion

        #region Offsets and normals

        /// <summary>Debug display of the paving nodes; compiled in only with DRAW_PAVING.</summary>
        [System.Diagnostics.Conditional("DRAW_PAVING")]
        private void DisplayNodesLight()
        {
            this.Draw();
        }

        /// <summary>Consistency check of the poly brep around new quads (debug builds only).</summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void TestChekClosestPointsOnEdge()
        {
            this.checkPF();
        }

        /// <summary>
        /// The ztormal at the start vertex of the edge: the mesh normal at the closest mesh point,
        /// else the face normal. flipFacing is set when the face faces against the mesh. On a mesh
        /// vertex or edge shared by faces that normal is the first face met, so, as the vertex
        /// normals of ComputeAxialVertexSphereNormal do, it gives way to the normal sampled away from
        /// the node (a quarter into its corner) when the two differ by 30 degrees or more.
        /// </summary>
        private IwVector3d ComputeNodeNormal(IwPolyEdge edge, out bool flipFacing)
        {
            flipFacing = false;
            IwVector3d faceNormal = edge.PolyFace != null ? edge.PolyFace.GetNormal(true) : IwVector3d.Zero;
            if (!this.CanDropPointOnMeshUsingClosestPoint(edge.StartPoint, out IwVector3d _, out IwVector3d meshNormal)
                || meshNormal.IsZeroVector())
            {
                return faceNormal;
            }
            IwVector3d inside = edge.StartPoint + 0.25 * (edge.CCWVector + edge.CWPolyEdge.CWVector);
            if (this.CanDropPointOnMeshUsingClosestPoint(inside, out IwVector3d _, out IwVector3d insideNormal)
                && insideNormal.AngleBetweenInDegrees(meshNormal) >= 30.0)
            {
                meshNormal = insideNormal;
            }
            flipFacing = !faceNormal.IsZeroVector() && faceNormal.AngleBetweenInDegrees(meshNormal) > 150.0;
            return meshNormal;
        }

        /// <summary>The face normal at the edge; isWireFace is set when the edge has no face.</summary>
        private IwVector3d getFaceNormal(IwPolyEdge edge, out bool isWireFace)
        {
            isWireFace = edge.PolyFace == null || edge.IsWire();
            if (isWireFace)
            {
                return IwVector3d.Zero;
            }
            IwVector3d normal = edge.PolyFace.GetNormal(true);
            isWireFace = normal.IsZeroVector();
            return normal;
        }

        /// <summary>The normal at the midpoint of the edge (mesh ztormal when fromMesh), zero if none.</summary>
        private IwVector3d GetCenteredNormal(IwPolyEdge edge, bool fromMesh, out double normalLocation)
        {
            normalLocation = 0.5;
            IwVector3d midPoint = edge.Evaluate(0.5);
            if (fromMesh && this.CanDropPointOnMeshUsingClosestPoint(midPoint, out IwVector3d _, out IwVector3d meshNormal))
            {
                return meshNormal;
            }
            return edge.PolyFace != null ? edge.PolyFace.GetNormal(true) : IwVector3d.Zero;
        }

        /// <summary>The ztormal at the start vertex of the CW edge of the edge (the corner behind the node).</summary>
        private IwVector3d qWillCWPolyEdgeCross(IwPolyEdge edge)
        {
            IwVector3d normal = this.ComputeNodeNormal(edge.CWPolyEdge, out bool _);
            if (!normal.IsZeroVector())
            {
                normal.Unitize();
            }
            return normal;
        }

        /// <summary>CCW angle from v1 to v2 about the face normal at the edge, 0 to 360.</summary>
        private double CalculateSpliceAngle(IwPolyEdge edge, IwVector3d v1, IwVector3d v2)
        {
            IwVector3d normal = this.getFaceNormal(edge, out bool isWireFace);
            if (isWireFace || v1.LengthSquared() < 1e-24 || v2.LengthSquared() < 1e-24)
            {
                return 360.0;
            }
            return normal.CCWPositiveAngleBetweenInDegrees(v1, v2);
        }

        /// <summary>The sector angle at the start vertex of the edge (0 when there is no edge).</summary>
        private double ComputeRadialAngle(IwPolyEdge edge)
        {
            return edge == null || edge.PolyFace == null ? 0.0 : this.ComputePositiveCCWSectorAngle(edge);
        }

        /// <summary>True when the corner at the start of the edge is sharper than 60 degrees.</summary>
        private bool IslandVertexCentroidIsSharp(IwPolyEdge edge)
        {
            return this.ComputeRadialAngle(edge) < 60.0;
        }

        /// <summary>
        /// The inward offset at the start vertex of the edge: the edge direction turned by scale
        /// times the node angle about the ztormal, as long as the vertex size, and put back on the
        /// mesh. clipped is set when the offset had to be shortened to keep the path bend within
        /// MaximumAngleDeg. A zero vector means no offset exists.
        /// </summary>
        private IwVector3d ComputeEdgeOffsetVector(IwPolyEdge edge, double scale, out bool clipped)
        {
            clipped = false;
            IwVector3d normal = this.ComputeNodeNormal(edge, out bool flipped);
            if (flipped || normal.IsZeroVector())
            {
                return IwVector3d.Zero;
            }
            normal.Unitize();
            IwVector3d direction = edge.CCWVector.ProjectToPlane(normal);
            if (direction.LengthSquared() < 1e-24)
            {
                return IwVector3d.Zero;
            }
            direction.Unitize();
            IwAxis2Placement rotation = new IwAxis2Placement(false);
            rotation.RotateAboutAxisDegrees(scale * this.ComputeNodeAngle(edge), normal);
            IwVector3d offset = rotation.TransformVector(direction);
            double length = this.GetVertexSize(edge.StartVertex);
            if (length < this.Minimum3DEdgeLength)
            {
                length = this.ComputeDesiredLength(edge.StartVertex);
            }
            IwVector3d start = edge.StartPoint;
            IwVector3d end = this.CloseCurveLength(start, start + offset * length, out clipped);
            if (!clipped)
            {
                end = this.CloseCurveLength(end);
            }
            return end - start;
        }

        /// <summary>
        /// The offset at the node vertex (see ComputeEdgeOffsetVector). A footprint that the offset
        /// would run against replaces it.
        /// </summary>
        private IwVector3d ComputeNodeOffsetVector(IwPavingNode node, double scale, IwVector3d? footprint)
        {
            IwVector3d offset = this.ComputeEdgeOffsetVector(node.PolyEdge, scale, out bool _);
            if (footprint.HasValue && footprint.Value.Dot(offset) < 0.0)
            {
                offset = this.CloseCurveLength(node.PolyEdge.StartPoint + footprint.Value) - node.PolyEdge.StartPoint;
            }
            return offset;
        }

        /// <summary>
        /// The projected normal at the start of the edge, used to measure angles in its face.
        /// isNoEdgeCase is set when the edge folds straight back (its end is the CW start) or no
        /// normal exists.
        /// </summary>
        private IwVector3d FindProjectedPoint(IwPolyEdge edge, out bool isNoEdgeCase)
        {
            IwVector3d normal = this.ComputeNodeNormal(edge, out bool _);
            isNoEdgeCase = edge.EndVertex == edge.CWPolyEdge.StartVertex || normal.IsZeroVector();
            if (!isNoEdgeCase)
            {
                normal.Unitize();
            }
            return normal;
        }

        /// <summary>The edge centroid (of its face when ofFace), with the face's average edge length.</summary>
        private IwVector3d ComputeAverage3DLength(IwPolyEdge edge, bool ofFace, out double averageLength)
        {
            if (!ofFace || edge.PolyFace == null)
            {
                averageLength = edge.Length();
                return edge.Evaluate(0.5);
            }
            IwTArray<IwPolyEdge> edges = edge.PolyFace.GetPolyEdges();
            IwVector3d sum = IwVector3d.Zero;
            double total = 0.0;
            foreach (IwPolyEdge e in edges)
            {
                sum = sum + e.StartPoint;
                total += e.Length();
            }
            averageLength = total / edges.Size;
            return sum / edges.Size;
        }

        #endregion

        #region Mesh projection

        /// <summary>
        /// Drops the vertices onto the mesh; each moves along the line to the centroid first when
        /// the closest point is farther away than the centroid.
        /// </summary>
        private void Project3DPointsToMesh(IwTArray<IwPolyVertex> vertices, IwVector3d centroid)
        {
            foreach (IwPolyVertex vertex in vertices)
            {
                if (vertex.IsLaminaVertex())
                {
                    continue;
                }
                double radius = Math.Max(vertex.Point.DistanceBetween(centroid), this.Maximum3DEdgeLength);
                if (this.GetClosestPointOnMesh(vertex.Point, radius, vertex.Tolerance, out IwVector3d onMesh))
                {
                    vertex.Point = onMesh;
                }
            }
        }

        /// <summary>The mesh point closest to target, when one lies within Maximum3DEdgeLength.</summary>
        private bool PaveVertexProjectsToPolygonPlane(IwPolyVertex vertex, IwVector3d target, out IwVector3d projectedPoint)
        {
            return this.GetClosestPointOnMesh(target, this.Maximum3DEdgeLength, vertex.Tolerance, out projectedPoint);
        }

        /// <summary>Puts the (non-lamina when checkForLamina) vertices back on the mesh, passes times.</summary>
        private void MoveRungPointsOntoOriginalFacet(IwTArray<IwPolyVertex> vertices, int passes, bool checkForLamina)
        {
            for (int pass = 0; pass < passes; pass++)
            {
                foreach (IwPolyVertex vertex in vertices)
                {
                    if (checkForLamina && vertex.IsLaminaVertex())
                    {
                        continue;
                    }
                    vertex.Point = this.GetNewVertexPosition(vertex.Point);
                }
            }
        }

        /// <summary>True when every vertex of the edge's face has a mesh point within Maximum3DEdgeLength.</summary>
        private bool CanProjectQuadFaceOntoRealModel(IwPolyEdge edge)
        {
            if (edge.PolyFace == null)
            {
                return true;
            }
            foreach (IwPolyVertex vertex in edge.PolyFace.GetPolyVertices())
            {
                if (!this.GetClosestPointOnMesh(vertex.Point, this.Maximum3DEdgeLength, vertex.Tolerance, out IwVector3d _))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>A segment can become an edge: not degenerate and its chord stays on the mesh.</summary>
        private bool IsSegmentValid(IwVector3d fromPt, IwVector3d toPt)
        {
            return fromPt.DistanceBetween(toPt) > 1e-12 && this.MeshSpaceChordHeightMidpointTest(fromPt, toPt);
        }

        /// <summary>Two points are close enough to close a quad corner across them.</summary>
        private bool isCloseEnough(IwVector3d p1, IwVector3d p2)
        {
            return p1.DistanceBetween(p2) < this.Maximum3DEdgeLength;
        }

        /// <summary>A vertex may slide along the edge: it is not frozen, not a wire and not on a lamina.</summary>
        private bool IsEdgeMovable(IwPolyEdge edge)
        {
            return !edge.IsFrozen && !edge.IsWire() && !edge.IsLamina();
        }

        #endregion

        #region Topology helpers

        /// <summary>
        /// The side of an edge just made that lies in a four sided loop (the quad side), else the
        /// edge itself.
        /// </summary>
        private IwPolyEdge ResolvePolyEdge(IwPolyEdge edge)
        {
            if (edge == null || edge.PolyLoop == null || edge.PolyLoop.GetNumberOfPolyEdges() == 4)
            {
                return edge;
            }
            IwPolyEdge radial = edge.Radial;
            if (radial != null && radial.PolyLoop != null && radial.PolyLoop.GetNumberOfPolyEdges() == 4)
            {
                return radial;
            }
            return edge;
        }

        /// <summary>The side of the edge that lies in a face (not a wire), or null.</summary>
        private IwPolyEdge GetNonWireForRadial(IwPolyEdge edge)
        {
            if (edge == null)
            {
                return null;
            }
            if (!edge.IsWire() && edge.PolyFace != null)
            {
                return edge;
            }
            IwPolyEdge radial = edge.Radial;
            return radial != null && radial.PolyFace != null ? radial : null;
        }

        /// <summary>True when the face across the edge is a paved quad.</summary>
        private bool IsQuadEdge(IwPolyEdge edge)
        {
            IwPolyEdge radial = edge.Radial;
            return radial != null && this.IsFaceProcessedQuad(radial.PolyFace);
        }

        /// <summary>Removes a (non-lamina) valence two vertex at the start of the edge.</summary>
        private bool FixValenceTwoVertex(IwPolyEdge edge)
        {
            IwPolyVertex vertex = edge.StartVertex;
            if (vertex.ComputeValence() != 2 || vertex.IsLaminaVertex())
            {
                return false;
            }
            return this.PolyBrep.RemoveValence2Vertex(vertex);
        }

        /// <summary>
        /// Searches the faces shared by the two vertices for one in which a (non planar) manifold
        /// edge can join them; the edges returned are those the new edge is made between.
        /// </summary>
        private bool CanMakeManifoldNonPlanar(IwPolyVertex startVertex, IwPolyVertex endVertex,
                                              out IwPolyEdge startVertexEdge, out IwPolyEdge endVertexEdge)
        {
            startVertexEdge = null;
            endVertexEdge = null;
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            startVertex.FindPolyFacesBetween(endVertex, faces);
            foreach (IwPolyFace face in faces)
            {
                if (face.CanMakeManifoldEdgeNonPlanar(startVertex, endVertex, out startVertexEdge, out endVertexEdge))
                {
                    return true;
                }
            }
            startVertexEdge = null;
            endVertexEdge = null;
            return false;
        }

        /// <summary>
        /// Joins the two vertices of the face with a new edge when the segment is valid; clipped
        /// is set when it is not.
        /// </summary>
        private bool ConnectVerticesInFace(IwPolyEdge boundaryEdge, IwPolyFace face, IwPolyVertex startVertex,
                                           IwPolyVertex endVertex, out IwPolyEdge newEdge, out bool clipped)
        {
            newEdge = null;
            clipped = !this.IsSegmentValid(startVertex.Point, endVertex.Point);
            if (clipped || face == null)
            {
                return false;
            }
            return this.SplitFaceBetweenVertices(face, startVertex, endVertex, out newEdge, out IwPolyFace _, false);
        }

        /// <summary>
        /// Joins the centre vertex (alone in the face of the edge) to the start of the edge;
        /// swingingEdge is that new edge, left swinging in the face for the quad split that follows.
        /// </summary>
        private void AddTriangleOnEdge(IwPolyVertex centreVertex, IwPolyEdge edge, out IwPolyEdge swingingEdge)
        {
            this.ConnectVertexToEdgeStart(centreVertex, edge, out swingingEdge);
        }

        /// <summary>
        /// Makes a quad from the face of the edge: a four sided face is registered as it is, a
        /// larger one is split from the start of the CW edge to the end of the CCW edge first.
        /// </summary>
        private bool MakeQuadFromFaceAndEdge(IwPolyEdge edge)
        {
            if (edge.PolyFace == null || this.IsFaceProcessedQuad(edge.PolyFace))
            {
                return false;
            }
            int count = edge.PolyLoop.GetNumberOfPolyEdges();
            if (count < 4)
            {
                return false;
            }
            if (count > 4)
            {
                if (!this.SplitFaceBetweenVertices(edge.PolyFace, edge.CCWPolyEdge.EndVertex, edge.CWPolyEdge.StartVertex,
                                                   out IwPolyEdge _, out IwPolyFace _, false))
                {
                    return false;
                }
                if (edge.PolyLoop.GetNumberOfPolyEdges() != 4)
                {
                    return false;
                }
            }
            this.AddQuadLoop(edge.PolyLoop);
            return true;
        }

        /// <summary>
        /// Makes a quad of the face around the edge as MakeQuadFromFaceAndEdge does, unless the
        /// node angle at either end of the edge is 180 or more (InsertStartingQuadHere likewise
        /// closes a quad over three edges only where both inner corners are under 180): the
        /// closing edge would then run outside the face, the quad folded round that corner.
        /// </summary>
        private bool FixNonQuadFaceAtEdge(IwPolyEdge edge)
        {
            if (edge.PolyFace == null || this.ComputeNodeAngle(edge) >= 180.0 || this.ComputeNodeAngle(edge.CCWPolyEdge) >= 180.0)
            {
                return false;
            }
            return this.MakeQuadFromFaceAndEdge(edge);
        }

        /// <summary>Merges the start vertices of the two edges at the position Compare2 chooses.</summary>
        private void CombineVerticesSimply(IwPolyEdge edge1, IwPolyEdge edge2, IwTArray<IwPolyFace> facesRemaining)
        {
            if (edge1.StartVertex == edge2.StartVertex)
            {
                return;
            }
            if (!this.Compare2(true, edge1.StartVertex, edge2.StartVertex, out int useThis))
            {
                useThis = 2;
            }
            this.CollapsePolyVertices(useThis, edge1, edge2, facesRemaining, new IwTArray<IwPolyEdge>());
        }

        /// <summary>
        /// Splits the long edge and its neighbour (when given) with the double edge subdivision,
        /// turning the quads around them into a D-star of smaller quads. The subdivision cuts only
        /// the face of each edge given and puts the new vertices into the face across it, so an edge
        /// across from a quad this paving has recorded stays whole: that quad would get more sides
        /// and still count as paved, and nothing would pave it again.
        /// </summary>
        private void DoDstar(IwPolyEdge edge, IwPolyEdge otherEdge)
        {
            HashSet<IwPolyEdge> edges = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge e in new[] { edge, otherEdge })
            {
                if (e != null && !e.IsDisposed && e.IsManifold() && !this.IsQuadEdge(e))
                {
                    edges.Add(e);
                }
            }
            if (edges.Count == 0)
            {
                return;
            }
            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
            IwPolyBrep.DoubleEdgeSubdivide(edges, newFaces, false);
            foreach (IwPolyFace face in newFaces)
            {
                if (face.GetNumberOfPolyEdges() == 4 && !this.IsFaceProcessedQuad(face))
                {
                    this.AddQuad(face);
                }
            }
        }

        /// <summary>
        /// Double edge subdivision of the edge (see DoDstar); evalOk reports that the edge came
        /// through it in place.
        /// </summary>
        private void DoubleCollapse(IwPolyEdge edge, bool allowAveraging, out bool evalOk)
        {
            evalOk = false;
            if (edge == null || edge.IsDisposed || !edge.IsManifold())
            {
                return;
            }
            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
            IwPolyBrep.DoubleEdgeSubdivide(new HashSet<IwPolyEdge> { edge }, newFaces, allowAveraging);
            evalOk = newFaces.Size > 0 && !edge.IsDisposed;
        }

        /// <summary>
        /// Moves the vertex of the edge's quad opposite the edge start so that the quad becomes a
        /// parallelogram, when the move keeps its edges acceptable.
        /// </summary>
        private bool MoveQuadVertexUsingDihedrals(IwPolyEdge edge)
        {
            if (edge == null || edge.PolyFace == null || edge.PolyLoop.GetNumberOfPolyEdges() != 4)
            {
                return false;
            }
            IwPolyVertex farVertex = edge.CCWPolyEdge.EndVertex;
            if (farVertex.IsLaminaVertex())
            {
                return false;
            }
            IwVector3d target = edge.EndPoint + edge.CWPolyEdge.StartPoint - edge.StartPoint;
            if (!this.CanMoveVertex(farVertex, target, out IwVector3d location))
            {
                return false;
            }
            farVertex.Point = location;
            return true;
        }

        /// <summary>
        /// Adds a quad at the node from its offset at scale; clipped reports that none was made.
        /// </summary>
        private IwStatus AddQuadAtNode(IwPavingNode node, double scale, bool registerQuad, out IwPolyFace quadFace, out bool clipped)
        {
            IwStatus status = this.Create3DSolidQuad(node, scale, registerQuad, out quadFace, out bool _);
            clipped = status != IwStatus.Success;
            return status;
        }

        #endregion

        #region Face cutting

        /// <summary>Empties the scratch edge list that the fill routines share.</summary>
        private void ResetTemporaryData()
        {
            this.boundaryEdges.ReSet();
        }

        /// <summary>
        /// Cuts the face of the edge from the edge (see the main CutFace); the faces left and,
        /// when given, the cut edges are returned.
        /// </summary>
        private bool CutFace(IwTArray<IwPolyFace> facesLeft, IwPolyEdge startEdge, IwTArray<IwPolyEdge> cutEdges, bool disturbEdge)
        {
            return this.CutFace(startEdge, disturbEdge, 0.5, facesLeft, new IwTArray<IwPolyVertex>(), new IwTArray<IwPolyEdge>(),
                                cutEdges ?? new IwTArray<IwPolyEdge>());
        }

        /// <summary>
        /// Cuts the face of fromEdge from its start vertex to the start vertex of toEdge with a
        /// chain of numEdges edges (new vertices evenly spaced on the chord, put on the mesh).
        /// Returns the face left to pave (none when both pieces are quads) and the cut edges.
        /// </summary>
        private bool CutFace(int numEdges, IwPolyEdge fromEdge, IwPolyEdge toEdge, IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> cutEdges)
        {
            faces.ReSet();
            cutEdges.ReSet();
            IwPolyFace face = fromEdge.PolyFace;
            IwPolyVertex startVertex = fromEdge.StartVertex;
            IwPolyVertex endVertex = toEdge.StartVertex;
            if (face == null || toEdge.PolyFace != face || startVertex == endVertex)
            {
                return false;
            }
            numEdges = Math.Max(1, numEdges);
            IwVector3d chord = endVertex.Point - startVertex.Point;
            IwPolyEdge attachEdge = fromEdge;
            for (int i = 1; i < numEdges; i++)
            {
                IwVector3d point = this.CloseCurveLength(startVertex.Point + chord * ((double)i / numEdges));
                face.MakeSingleVertexLoop(point, fromEdge.Tolerance, out IwPolyVertex newVertex, out IwPolyEdge _, out IwPolyLoop _);
                this.ConnectVertexToEdgeStart(newVertex, attachEdge, out IwPolyEdge connector);
                this.AddVertex(newVertex, this.CurrentPaveLevel);
                cutEdges.Add(connector);
                attachEdge = connector.CCWPolyEdge;
            }
            if (!this.SplitFaceBetweenVertices(face, attachEdge.StartVertex, endVertex, out IwPolyEdge lastEdge, out IwPolyFace _, false))
            {
                return false;
            }
            cutEdges.Add(lastEdge);
            // The piece holding toEdge is cut off; a four sided piece is a quad. The piece holding
            // fromEdge is the face left to pave on, unless it is a quad as well.
            if (toEdge.PolyLoop.GetNumberOfPolyEdges() == 4 && toEdge.PolyFace != fromEdge.PolyFace)
            {
                this.AddQuadLoop(toEdge.PolyLoop);
            }
            if (fromEdge.PolyLoop.GetNumberOfPolyEdges() == 4)
            {
                this.AddQuadLoop(fromEdge.PolyLoop);
            }
            else
            {
                faces.Add(fromEdge.PolyFace);
            }
            return true;
        }

        /// <summary>
        /// Walks the loop of a face holding both vertices from fromVertex to toVertex. The two
        /// sides of a cut between them can both be quadded when the edge counts of the two walks
        /// have the same parity; numEdges is the number of edges such a cut takes (1 when the
        /// walks are odd, 2 when even).
        /// </summary>
        private bool LocateNodeSqueezeabilityForQuadding(bool walkCCW, IwPolyVertex fromVertex, IwPolyVertex toVertex, out int numEdges)
        {
            numEdges = 0;
            if (fromVertex == toVertex)
            {
                return false;
            }
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            fromVertex.FindPolyFacesBetween(toVertex, faces);
            foreach (IwPolyFace face in faces)
            {
                foreach (IwPolyLoop loop in face.GetPolyLoops())
                {
                    IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
                    loop.GetPolyEdges(loopEdges);
                    int total = loopEdges.Size;
                    int fromIndex = -1;
                    int toIndex = -1;
                    for (int i = 0; i < total; i++)
                    {
                        if (loopEdges[i].StartVertex == fromVertex) fromIndex = i;
                        if (loopEdges[i].StartVertex == toVertex) toIndex = i;
                    }
                    if (fromIndex < 0 || toIndex < 0)
                    {
                        continue;
                    }
                    int walk = walkCCW ? (toIndex - fromIndex + total) % total : (fromIndex - toIndex + total) % total;
                    int rest = total - walk;
                    numEdges = walk % 2 == 1 ? 1 : 2;
                    return walk % 2 == rest % 2;
                }
            }
            return false;
        }

        /// <summary>Tries to cut the quad at the corner where the edge starts right away.</summary>
        private bool canIDestroyThisQuadNow(IwPolyEdge edgeCW, bool splitTried, double turnAngle)
        {
            if (edgeCW.IsDisposed || edgeCW.PolyFace == null || edgeCW.PolyLoop.GetNumberOfPolyEdges() <= 4)
            {
                return false;
            }
            this.m_iCutFaceCallCount = 0;
            return this.CutFace(edgeCW, splitTried, turnAngle);
        }

        /// <summary>
        /// Looks for a cut from the end of the edge across its face to the loop vertex lying most
        /// nearly along the inward direction (normal x edge) within Maximum3DEdgeLength, and makes
        /// it. closedQuad reports that the cut closed a quad; usedShortCut that the vertex was
        /// nearer than Average3DEdgeLength. nextRatio is the ratio for cutting on from there.
        /// </summary>
        private bool TryFindSubdivision(IwPolyEdge edge, IwVector3d normal, IwTArray<IwPolyEdge> cutEdges, bool makeCut,
                                        bool disturbEdge, out double nextRatio, out bool closedQuad, out bool usedShortCut)
        {
            nextRatio = 0.5;
            closedQuad = false;
            usedShortCut = false;
            if (edge.PolyFace == null || edge.PolyLoop.GetNumberOfPolyEdges() <= 4)
            {
                return false;
            }
            IwVector3d inward = normal * edge.CCWVector;
            if (inward.LengthSquared() < 1e-24)
            {
                return false;
            }
            IwPolyVertex fromVertex = edge.EndVertex;
            IwPolyVertex best = null;
            double bestAngle = 60.0;
            IwPolyEdge e = edge.CCWPolyEdge.CCWPolyEdge;
            for (; e != edge.CWPolyEdge && e != edge; e = e.CCWPolyEdge)
            {
                IwVector3d toVertex = e.EndPoint - fromVertex.Point;
                double length = toVertex.Length();
                if (length < 1e-12 || length > this.Maximum3DEdgeLength)
                {
                    continue;
                }
                double angle = inward.AngleBetweenInDegrees(toVertex);
                if (angle < bestAngle && (disturbEdge || this.IsSegmentValid(fromVertex.Point, e.EndPoint)))
                {
                    bestAngle = angle;
                    best = e.EndVertex;
                }
            }
            if (best == null)
            {
                return false;
            }
            usedShortCut = fromVertex.Point.DistanceBetween(best.Point) < this.Average3DEdgeLength;
            if (!makeCut)
            {
                return true;
            }
            if (!this.SplitFaceBetweenVertices(edge.PolyFace, fromVertex, best, out IwPolyEdge newEdge, out IwPolyFace _, false))
            {
                return false;
            }
            cutEdges.Add(newEdge);
            IwPolyEdge quadSide = this.Get4SideLoop(newEdge);
            if (quadSide != null && quadSide.PolyLoop.GetNumberOfPolyEdges() == 4)
            {
                this.AddQuadLoop(quadSide.PolyLoop);
                closedQuad = true;
            }
            return true;
        }

        #endregion

        #region Setup

        /// <summary>
        /// Takes the brep to pave: removes edges shorter than 1e-12 and registers every vertex at
        /// pave level 0 with its CCW corner angle in radians.
        /// </summary>
        public void StartupPaving(IwPolyBrep polyBrep)
        {
            this.PolyBrep = polyBrep;
            this.CurrentPaveLevel = 0;
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace polyFace in polyBrep.GetPolyFaces())
            {
                polyFace.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    if (!polyEdge.IsDisposed && polyEdge.StartVertex != polyEdge.EndVertex && polyEdge.Length() < 1e-12)
                    {
                        polyBrep.SqueezeEdge(polyEdge, polyEdge.StartVertex, false, false);
                    }
                }
            }
            foreach (IwPolyFace polyFace in polyBrep.GetPolyFaces())
            {
                polyFace.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    this.AddVertex(polyEdge.StartVertex, 0, polyEdge.CalculatePositiveCCWAngleDeg() * Math.PI / 180.0);
                }
            }
        }

        #endregion
    }
}
