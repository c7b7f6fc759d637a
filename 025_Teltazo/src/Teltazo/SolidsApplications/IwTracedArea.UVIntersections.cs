/*
 * Cuts a straight path across the faces of a traced area of a polygon mesh and repairs the mesh
 * afterwards. It also holds helpers that examine and reorient the corners and sides of the area's
 * four boundary sides. ConnectWithIntersections fits an approximating surface, fills a
 * vertex-to-UV map and passes a short UV segment to IntersectAndCleaupWithUVPolyline. That method
 * has IntersectAndInsertWithUVPolyline split each crossed interior edge and chain the hits with
 * MakeEdgeBetweenVertices, using crossings that IntersectEdgeInUV finds and AddSortedSolution
 * keeps in order along the segment. It then merges thin triangles, deletes or reconnects
 * valence-two vertices and smooths; FacesInArea and the shared uvVertexMap are updated as faces
 * and vertices are created or disposed.
 */
namespace Teltazo.SolidsApplications
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.SolidsSharp.Surface;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class IwTracedArea : IwAObject
    {
        #region Methods

        /// <summary>
        /// Runs the cut from startEdge's start vertex to endEdge's start vertex, then cleans up the
        /// triangles it leaves. For each new cut edge lying in a face of at most three edges, a
        /// neighbouring edge whose angle is under 45 degrees is marked. This happens only when the
        /// neighbour has a radial, its radial face belongs to this area, and neither it nor its
        /// radial is already marked. Removing a marked edge merges the two faces on either side.
        /// </summary>
        public void IntersectAndCleaupWithUVPolyline(
            Dictionary<IwPolyVertex, IwVector2d> uvVertexMap,
            IwTArray<IwVector2d> uvPolyLine,
            IwPolyEdge startEdge,
            IwPolyEdge endEdge)
        {
            IwTArray<IwPolyEdge> intersectEdges = new IwTArray<IwPolyEdge>();
            IntersectAndInsertWithUVPolyline(uvVertexMap, uvPolyLine, startEdge.StartVertex, endEdge.StartVertex, intersectEdges);

            HashSet<IwPolyEdge> edgesToRemove = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge edge in intersectEdges)
            {
                // The face normal sets the sense in which both angle tests for this triangle are
                // measured.
                IwVector3d normal = edge.PolyFace.GetNormal(true);
                double onedge = edge.CalculatePositiveCCWAngleDeg(normal);

                // Faces with more than three edges are left alone at this stage.
                if (edge.PolyFace.GetNumberOfPolyEdges() <= 3)
                {
                    if (onedge < 45)
                    {
                        // cw edge goes to quad or the tri is not in the area
                        if (edgesToRemove.Contains(edge.CWPolyEdge) || edgesToRemove.Contains(edge.CWPolyEdge.Radial))
                        {
                            // A continue here also skips the CCW-edge test for this triangle.
                            continue;
                        }
                        IwPolyEdge cwPolyEdge = edge.CWPolyEdge;
                        IwPolyEdge cwPolyEdgeRadial = cwPolyEdge.Radial;
                        // An edge without a radial, or whose radial face is owned by another area,
                        // is not removed, so no face outside this area gets merged.
                        if (cwPolyEdgeRadial is null || Exec.FaceToAreaMap[cwPolyEdgeRadial.PolyFace] != this)
                        {
                            continue;
                        }
                        edgesToRemove.Add(cwPolyEdge);
                    }
                    IwPolyEdge ccwPolyEdge = edge.CCWPolyEdge;
                    if (edgesToRemove.Contains(ccwPolyEdge) || edgesToRemove.Contains(ccwPolyEdge.Radial))
                    {
                        continue;
                    }

                    // The CCW edge is tested with its own angle but with the normal taken from the
                    // cut edge's face.
                    onedge = ccwPolyEdge.CalculatePositiveCCWAngleDeg(normal);
                    if (onedge < 45)
                    {
                        IwPolyEdge ccwPolyEdgeRadial = ccwPolyEdge.Radial;
                        if (ccwPolyEdgeRadial is null || Exec.FaceToAreaMap[ccwPolyEdgeRadial.PolyFace] != this)
                        {
                            continue;
                        }
                        edgesToRemove.Add(ccwPolyEdge);
                    }
                }
            }

            // Endpoints are gathered before any merge so that these vertices can be revisited once
            // all marked edges are gone.
            HashSet<IwPolyVertex> vertToRemove = new HashSet<IwPolyVertex>();
            foreach (IwPolyEdge edgeToRemove in edgesToRemove)
            {
                vertToRemove.Add(edgeToRemove.StartVertex);
                vertToRemove.Add(edgeToRemove.EndVertex);
            }

            foreach (IwPolyEdge edgeToRemove in edgesToRemove)
            {
                // Both faces are captured before removal; afterwards whichever one the merge
                // disposed is dropped from FacesInArea.
                IwPolyFace cwFace = edgeToRemove.PolyFace;
                IwPolyFace ccwFace = edgeToRemove.Radial.PolyFace;

                Exec.OrigPoly.RemoveEdgeBetweenCoplanarFaces(edgeToRemove, true, null);

                if (cwFace.IsDisposed)
                {
                    FacesInArea.Remove(cwFace);
                }

                if (ccwFace.IsDisposed)
                {
                    FacesInArea.Remove(ccwFace);
                }
            }

            IwTArray<IwPolyEdge> startingVertEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> deletionEdges = new IwTArray<IwPolyEdge>();

            // Valence is computed after the merges, so only vertices left with exactly two edges
            // are treated: they are deleted when nearly straight, otherwise six-edge faces around
            // them are split.
            foreach (IwPolyVertex vertex in vertToRemove)
            {
                if (vertex.ComputeValence() == 2)
                {
                    vertex.GetStartingPolyEdges(startingVertEdges);
                    IwPolyEdge ed1 = startingVertEdges.FirstElement;
                    IwPolyEdge ed2 = startingVertEdges.LastElement;
                    // Example: CCW vectors 170 degrees apart mean the vertex lies almost on a line
                    // and is deleted; at 90 degrees the second test decides.
                    double angle = ed1.CCWVector.AngleBetweenInDegrees(ed2.CCWVector);

                    bool removeVertex = false;
                    if (angle > 150)
                    {
                        removeVertex = true;
                    }

                    if (!removeVertex)
                    {
                        // Second test: the vertex is also deleted when both of its edges report
                        // angles above 150 degrees.
                        double onedge1 = ed1.CalculatePositiveCCWAngleDeg();
                        double onedge2 = ed2.CalculatePositiveCCWAngleDeg();
                        if (onedge1 > 150 && onedge2 > 150)
                        {
                            removeVertex = true;
                        }
                    }

                    if (removeVertex)
                    {
                        Exec.OrigPoly.DeleteTopologicalVertex(vertex, deletionEdges);
                    }
                    else
                    {
                        // need new lines
                        foreach (IwPolyEdge pedge in startingVertEdges)
                        {
                            // A six-edge face around a kept vertex is split by an edge from pedge
                            // to the middle of the longer of the sides two and three CCW steps
                            // from it, and the new face joins the area.
                            if (pedge.PolyFace.GetNumberOfPolyEdges() == 6)
                            {
                                IwPolyEdge sideOnQuad = pedge.CCWPolyEdge.CCWPolyEdge;
                                IwPolyEdge sideOnQuad2 = sideOnQuad.CCWPolyEdge;
                                if (sideOnQuad2.Length() > sideOnQuad.Length())
                                {
                                    sideOnQuad = sideOnQuad2;
                                }

                                sideOnQuad.PolyFace.MakeEdgeFromCornerToMidEdge(pedge, sideOnQuad, false, out IwPolyVertex newVert, out IwPolyEdge newEdge, out IwPolyEdge parentEdge, out IwPolyLoop newLoop, out IwPolyFace newFace);
                                FacesInArea.Add(newFace);
                            }
                        }
                    }
                }
            }

            // Faces still having six or more edges after the cleanup go to the tracer's fixer.
            foreach (IwPolyFace face in FacesInArea)
            {
                if (face.GetNumberOfPolyEdges() > 5)
                {
                    Exec.TracerExec.FixSixOrMoreSidedFaces(face, out bool wasFixed);
                }
            }

            // Interior vertices of the area are smoothed last, after every topology change.
            Exec.TracerExec.SmoothVerticesOnMesh(GetInteriorVertices());
        }

        /// <summary>
        /// Joins vertex1 and vertex2 by a new edge inside the first face found that both touch; the
        /// edge and its radial go into newEdgesAndRadial and the new face into this area. Nothing
        /// is made when the scan meets an edge from vertex2 already ending at vertex1, when the
        /// shared face rejects the edge, or when no shared face exists.
        /// </summary>
        public void MakeEdgeBetweenVertices(IwPolyVertex vertex1, IwPolyVertex vertex2, IwTArray<IwPolyEdge> newEdgesAndRadial)
        {
            IwTArray<IwPolyEdge> startVertEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

            vertex2.GetStartingPolyEdges(startVertEdges);
            vertex1.GetPolyFaces(faces);

            foreach (IwPolyEdge edge in startVertEdges)
            {
                if (edge.EndVertex == vertex1)
                {
                    return;
                }

                IwPolyFace face = edge.PolyFace;
                // A face counts as shared when an edge leaving vertex2 borders it and it is also
                // among vertex1's faces.
                if (face != null && faces.Contains(face))
                {
                    if (!face.CanMakeEdgeBetweenVerts(vertex1, vertex2))
                    {
                        return;
                    }

                    face.PolyBrep.MakeEdgeInFace(face, vertex1, vertex2, face.Tolerance, out IwPolyEdge newEdge, out IwPolyLoop loop, out IwPolyFace newFace);
                    newEdgesAndRadial.Add(newEdge);
                    newEdgesAndRadial.Add(newEdge.Radial);

                    this.AddFace(newFace);
                    return;
                }
            }

            return;
        }

        /// <summary>
        /// Walks the UV polyline segment by segment, turning every crossing with an interior area
        /// edge into a mesh vertex and chaining startVertex, each hit in order, and endVertex with
        /// new edges. Interior edges are found again for every segment, so edges and vertices made
        /// by earlier segments are tested as well.
        /// </summary>
        public void IntersectAndInsertWithUVPolyline(
            Dictionary<IwPolyVertex, IwVector2d> uvVertexMap,
            IwTArray<IwVector2d> uvPolyLine,
            IwPolyVertex startVertex,
            IwPolyVertex endVertex,
            IwTArray<IwPolyEdge> newEdgesAndRadials)
        {
            IwTArray<IwPolyEdge> applicableEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> nonActiveFaces = new IwTArray<IwPolyFace>();

            IwPolyVertex previousVertex = startVertex;
            for (int i = 1; i < uvPolyLine.Size; i++)
            {
                IwVector2d stuv = uvPolyLine[i - 1];
                IwVector2d enduv = uvPolyLine[i];

                IwSolutionArray solutions = new IwSolutionArray(10);
                IntersectLineWithFacesInUV(uvVertexMap, stuv, enduv, solutions);

                for (int j = 0; j < solutions.Size; j++)
                {
                    IwPolyVertex newVertex = null;
                    IwSolution solution = solutions[j];
                    // Solutions marked DOUBLE_CODE are reported and skipped without creating a
                    // vertex.
                    if (solution.SolutionType == IwSolutionType.DOUBLE_CODE)
                    {
                        IwAssert.Message("Double Solution");
                        continue;
                    }

                    // For an edge hit StartValues[1] is the fraction along the edge, 0 at its
                    // start and 1 at its end; vertex hits carry 0 there and supply the vertex
                    // itself.
                    double vt = solution.StartValues[1];
                    IwPolyEdge edge = solution.Objects[0] as IwPolyEdge;
                    if (edge is null)
                    {
                        IwPolyVertex vertex = solution.Objects[0] as IwPolyVertex;
                        IwAssert.Assert(vertex != null);
                        newVertex = vertex;
                    }

                    if (newVertex is null && edge != null)
                    {
                        // The edge is split at that fraction, and the new vertex's UV comes from
                        // dropping its 3D point onto the approximating surface. It is stored in
                        // uvVertexMap because later segments look up the UV of every interior edge
                        // end.
                        IwVector3d vtPoint = edge.Evaluate(vt);
                        edge.PolyBrep.MakeVertexSplitPolyEdge(edge, vtPoint, true, out IwPolyEdge newEdge, out newVertex);
                        IwVector2d foot = default(IwVector2d);
                        ApproximatingSurface.DropPoint(vtPoint, ref foot);
                        uvVertexMap.Add(newVertex, foot);
                    }

                    MakeEdgeBetweenVertices(previousVertex, newVertex, newEdgesAndRadials);
                    previousVertex = newVertex;
                }
            }
            // The last hit, or startVertex itself when nothing was crossed, is finally joined to
            // endVertex.
            MakeEdgeBetweenVertices(previousVertex, endVertex, newEdgesAndRadials);
        }

        public void ConnectWithIntersections(IwPolyEdge startEdge, IwPolyEdge endEdge)
        {
            // On the first counted call only, the area and the two edges are drawn in green, red
            // and blue for debugging.
            new IwDebugCounter("ConnectWithIntersections", out int count);
            if (count == 0)
            {
                Gfx.Erase();
                Gfx.Green();
                Draw(1);
                Gfx.Red();
                startEdge.Draw();
                Gfx.Blue();
                endEdge.Draw();
                Gfx.Show(false);
            }
            // The surface must exist before vertices are dropped onto it and before the cut points
            // are evaluated on it.
            CreateApproximatingSurface();

            Dictionary<IwPolyVertex, IwVector2d> uvVertexMap = new Dictionary<IwPolyVertex, IwVector2d>();
            DropVerticesToSurface(uvVertexMap);

            IwTArray<IwVector2d> uvPolyLine = new IwTArray<IwVector2d>();
            IwVector2d startUV = uvVertexMap[startEdge.StartVertex];
            IwVector2d endUV = uvVertexMap[endEdge.StartVertex];

            // The segment is pulled in by 0.1% at each end so its ends fall just inside the span
            // rather than on the two vertices. Example: startUV (0,0) and endUV (1,0) give endCut
            // (0.001,0) and startCut (0.999,0). The vertices themselves join the path through the
            // first and last MakeEdgeBetweenVertices calls.
            IwVector2d startCut = startUV + (0.999 * (endUV - startUV));
            IwVector2d endCut = startUV + (0.001 * (endUV - startUV));

            // endCut, which lies near the start vertex, is added first so that the polyline runs
            // from start toward end, matching the order in which hits are chained.
            uvPolyLine.Add(endCut);
            uvPolyLine.Add(startCut);

            IntersectAndCleaupWithUVPolyline(uvVertexMap, uvPolyLine, startEdge, endEdge);

            // Smoothing covers the area plus two rings of adjacent faces, a wider region than the
            // interior vertices smoothed inside the cleanup.
            HashSet<IwPolyFace> allAreaFaces = IwPolyBrep.GetAdjacentFaceRings(FacesInArea, 2, true);
            allAreaFaces.UnionWith(FacesInArea);
            HashSet<IwPolyVertex> verticesOfFaces = IwPolyBrep.GetVerticesOfFaces(allAreaFaces);
            Exec.TracerExec.SmoothVerticesOnMesh(verticesOfFaces);
        }


        /// <summary>
        /// Tests the UV segment against every interior edge of the area, treating an edge and its
        /// radial as one so each crossing is found once. Boundary edges are collected but not
        /// tested. Results accumulate in the caller's solutions.
        /// </summary>
        public void IntersectLineWithFacesInUV(Dictionary<IwPolyVertex, IwVector2d> uvVertexMap, IwVector2d startUV, IwVector2d endUV, IwSolutionArray solutions)
        {
            IwTArray<IwPolyEdge> interiorEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> boundaryEdges = new IwTArray<IwPolyEdge>();
            IwPolyBrep.FindInteriorAndBoundaryEdgesOfFaces(FacesInArea, interiorEdges, boundaryEdges);

            HashSet<IwPolyEdge> edgesVisited = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge edge in interiorEdges)
            {
                if (!edgesVisited.Contains(edge))
                {
                    edgesVisited.Add(edge);
                    edgesVisited.Add(edge.Radial);
                    IntersectEdgeInUV(uvVertexMap, edge, startUV, endUV, solutions);
                }
            }
        }

        /// <summary>
        /// Intersects the UV image of one edge with the UV segment and adds each hit to solutions
        /// in order along the segment. The UV of both edge ends must already be in uvVertexMap.
        /// Hits within 1e-6 of an edge end, measured as a fraction of the edge, become solutions on
        /// that vertex; all others become edge solutions.
        /// </summary>
        public void IntersectEdgeInUV(Dictionary<IwPolyVertex, IwVector2d> uvVertexMap, IwPolyEdge edge, IwVector2d startUV, IwVector2d endUV, IwSolutionArray solutions)
        {
            IwExtent2d uvext = new IwExtent2d(startUV);
            uvext.AddPoint2d(endUV);

            IwVector2d stuv = uvVertexMap[edge.StartVertex];
            IwVector2d enduv = uvVertexMap[edge.EndVertex];

            // Quick rejection: when neither edge end lies in the segment's box, the edge's own
            // box, padded by 1e-6 in u and v, is compared with it and a disjoint pair is skipped.
            if (!uvext.ContainsPoint2d(stuv) && !uvext.ContainsPoint2d(enduv))
            {
                IwExtent2d edgeExt = new IwExtent2d(stuv);
                edgeExt.AddPoint2d(enduv);
                edgeExt.ExpandAbsolute(0.000001, 0.000001);
                if (edgeExt.AreDisjoint(uvext))
                {
                    return;
                }
            }
            // These 3D directions feed only dotSign and dot; cutVector points from the segment's
            // end back to its start.
            IwVector3d edgeVector = edge.EndPoint - edge.StartPoint;
            IwVector3d startPoint = default(IwVector3d);
            IwVector3d endPoint = default(IwVector3d);
            ApproximatingSurface.EvaluatePoint(startUV, ref startPoint);
            ApproximatingSurface.EvaluatePoint(endUV, ref endPoint);
            IwVector3d cutVector = startPoint - endPoint;
            double angle = edgeVector.AngleBetweenInDegrees(cutVector);
            double dotSign = 1;
            // dotSign is 1 when edge and cut are within 45 degrees of parallel or antiparallel,
            // for example at 30 or 160 degrees, and -1 between 45 and 135 degrees.
            if (angle < 45 || angle > 135)
            {
                dotSign = 1;
            }
            else
            {
                dotSign = -1;
            }
            double dot = edgeVector.Dot(cutVector);
            IwTArray<IwVector3d> intersections = new IwTArray<IwVector3d>();
            // The UV points are converted to IwVector3d for the segment test, and the x and y of
            // each hit are read back as UV.
            IwGeometryUtilities.SegmentSegmentIntersect((IwVector3d)startUV, (IwVector3d)endUV, (IwVector3d)stuv, (IwVector3d)enduv, edge.Tolerance, intersections);

            double uvStartBase = 0;
            double vtEdgeValue = 0;
            foreach (IwVector3d intersect in intersections)
            {
                // Each projection measures the hit along a direction that spans its whole segment,
                // and the thresholds below read vtEdgeValue as a fraction of the edge. Example:
                // edge (0,0)-(0,1) and segment (-1,0.5)-(1,0.5) meet at (0,0.5), giving 0.5 along
                // both and an edge solution.
                IwGeometryUtilities.Line2DClosestPoint(startUV, endUV - startUV, new IwVector2d(intersect.x, intersect.y), ref uvStartBase);
                IwGeometryUtilities.Line2DClosestPoint(stuv, enduv - stuv, new IwVector2d(intersect.x, intersect.y), ref vtEdgeValue);

                if (vtEdgeValue < 0.000001)
                {
                    IwSolution soln = new IwSolution() { SolutionType = IwSolutionType.VERTEX_CODE };
                    soln.Objects[0] = edge.StartVertex;
                    soln.NumVariables = 1;
                    soln.StartValues[0] = uvStartBase;
                    soln.StartValues[1] = 0;
                    AddSortedSolution(solutions, soln);
                }
                else if (vtEdgeValue > 0.999999)
                {
                    IwSolution soln = new IwSolution() { SolutionType = IwSolutionType.VERTEX_CODE };
                    soln.Objects[0] = edge.EndVertex;
                    soln.NumVariables = 1;
                    soln.StartValues[0] = uvStartBase;
                    soln.StartValues[1] = 0;
                    AddSortedSolution(solutions, soln);
                }
                else
                {
                    IwSolution soln = new IwSolution() { SolutionType = IwSolutionType.EDGE_CODE };
                    soln.Objects[0] = edge;
                    soln.NumVariables = 1;
                    soln.StartValues[0] = uvStartBase;
                    soln.StartValues[1] = vtEdgeValue;
                    soln.StartValues[2] = dotSign;
                    // Edge solutions also carry dotSign in StartValues[2] and the 3D dot product
                    // as their solution value.
                    soln.StartValues.SolutionValue = dot;
                    AddSortedSolution(solutions, soln);
                }
            }
        }

        /// <summary>
        /// Keeps solutions in ascending order of StartValues[0], the position along the cut
        /// segment. A new solution within 1e-12 of a stored one is dropped. This happens silently
        /// when both name the same edge or vertex, as when a vertex is reached through several of
        /// its edges, and with an assertion failure otherwise. Example: stored 0.2 and 0.7 plus a
        /// new 0.5 give 0.2, 0.5, 0.7.
        /// </summary>
        public void AddSortedSolution(IwTArray<IwSolution> solutions, IwSolution solution)
        {
            bool addedSolutions = false;
            int insertSpot = solutions.Size;

            for (int i = 0; i < solutions.Size; i++)
            {
                IwSolution soln = solutions[i];
                if (Math.Abs(soln.StartValues[0] - solution.StartValues[0]) < 0.000000000001)
                {
                    if (solution.Objects[0] == soln.Objects[0])
                    {
                        return;
                    }
                    else
                    {
                        // in same t, but wrong edge or vert
                        IwAssert.Fails();
                        return;
                    }
                }
                // The new solution goes before the first stored one that lies farther along; when
                // none does, it is appended.
                if (soln.StartValues[0] > solution.StartValues[0])
                {
                    insertSpot = i;
                    addedSolutions = true;
                }

                if (addedSolutions)
                {
                    break;
                }
            }
            if (addedSolutions)
            {
                solutions.InsertAt(insertSpot, solution);
            }
            else
            {
                solutions.Add(solution);
            }
        }

        /// <summary>
        /// Clears edgesToDeleteAfter and reads the valence of the four corners, the start and end
        /// vertices of the bottom and top sides. It acts only when cornersToBeNonValence is 2 and
        /// exactly two corners differ from valence 4. Connect5And3ValenceSmallArea is then called
        /// directly for bottom start 5 with top start 3. For the other three placements of a 5/3
        /// pair it is called after first rotating BoundaryEdges by two, one or three places.
        /// </summary>
        public void TryToFixSmallAreas(IwTArray<IwPolyEdge> edgesToDeleteAfter, int cornersToBeNonValence)
        {
            edgesToDeleteAfter.ReSet();
            int bottomStartVal = BottomEdge.Edges.FirstElement.StartVertex.ComputeValence();
            int bottomEndVal = BottomEdge.Edges.LastElement.EndVertex.ComputeValence();
            int topStartVal = TopEdge.Edges.FirstElement.StartVertex.ComputeValence();
            int topEndVal = TopEdge.Edges.LastElement.EndVertex.ComputeValence();

            int valencedOffCorners = 0;
            if (bottomStartVal != 4)
            {
                ++valencedOffCorners;
            }
            if (bottomEndVal != 4)
            {
                ++valencedOffCorners;
            }
            if (topEndVal != 4)
            {
                ++valencedOffCorners;
            }
            if (topStartVal != 4)
            {
                ++valencedOffCorners;
            }

            if (cornersToBeNonValence == valencedOffCorners && cornersToBeNonValence == 2)
            {
                if (bottomStartVal == 5 && topStartVal == 3)
                {
                    Connect5And3ValenceSmallArea(edgesToDeleteAfter);
                }
                else if (bottomStartVal == 3 && topStartVal == 5)
                {
                    BoundaryEdges.RotateArray(2);
                    Connect5And3ValenceSmallArea(edgesToDeleteAfter);
                }
                else if (bottomEndVal == 5 && topEndVal == 3)
                {
                    BoundaryEdges.RotateArray(1);
                    Connect5And3ValenceSmallArea(edgesToDeleteAfter);
                }
                else if (bottomEndVal == 3 && topEndVal == 5)
                {
                    BoundaryEdges.RotateArray(3);
                    Connect5And3ValenceSmallArea(edgesToDeleteAfter);
                }
            }
        }

        /// <summary>
        /// Clears edgesToDeleteAfter and counts corners whose valence differs from 4, then picks
        /// one of two corner-connecting routines. When the count matches cornersToBeNonValence and
        /// is 2 or 1, the choice follows which end of the bottom and top sides holds the irregular
        /// corners. Otherwise, or when no branch there fires, the choice falls to IsTEdgeInTree
        /// tests on the first edges of sides.
        /// </summary>
        public void TryToConnectNonValenceCorners(IwTArray<IwPolyEdge> edgesToDeleteAfter, int cornersToBeNonValence)
        {
            edgesToDeleteAfter.ReSet();
            int bottomStartVal = BottomEdge.Edges.FirstElement.StartVertex.ComputeValence();
            int bottomEndVal = BottomEdge.Edges.LastElement.EndVertex.ComputeValence();
            int topStartVal = TopEdge.Edges.FirstElement.StartVertex.ComputeValence();
            int topEndVal = TopEdge.Edges.LastElement.EndVertex.ComputeValence();

            int valencedOffCorners = 0;
            if (bottomStartVal != 4)
            {
                ++valencedOffCorners;
            }
            if (bottomEndVal != 4)
            {
                ++valencedOffCorners;
            }
            if (topEndVal != 4)
            {
                ++valencedOffCorners;
            }
            if (topStartVal != 4)
            {
                ++valencedOffCorners;
            }

            // Two irregular corners at the start ends call ConnectBottomLeftAndUpperRightCorner;
            // two at the end ends call ConnectBottomRightAndUpperLeftCorner.
            if (cornersToBeNonValence == valencedOffCorners && cornersToBeNonValence == 2)
            {
                if (bottomStartVal != 4 && topStartVal != 4 && bottomEndVal == 4 && topEndVal == 4)
                {
                    ConnectBottomLeftAndUpperRightCorner(edgesToDeleteAfter);
                    return;
                }
                if (bottomEndVal != 4 && topEndVal != 4 && bottomStartVal == 4 && topStartVal == 4)
                {
                    ConnectBottomRightAndUpperLeftCorner(edgesToDeleteAfter);
                    return;
                }
            }
            else if (cornersToBeNonValence == valencedOffCorners && cornersToBeNonValence == 1)
            {
                if (bottomStartVal != 4 || topStartVal != 4)
                {
                    if (bottomEndVal == 4 && topEndVal == 4)
                    {
                        ConnectBottomLeftAndUpperRightCorner(edgesToDeleteAfter);
                        return;
                    }
                }
                if (bottomEndVal != 4 || topEndVal != 4)
                {
                    if (bottomStartVal == 4 && topStartVal == 4)
                    {
                        ConnectBottomRightAndUpperLeftCorner(edgesToDeleteAfter);
                        return;
                    }
                }
            }

            // Fallback: with both start corners regular and both first edges of bottom and top
            // passing IsTEdgeInTree, the bottom-right to upper-left routine is used.
            if (bottomStartVal == 4 && topStartVal == 4)
            {
                IwPolyEdge bottomLeftEdge = BottomEdge.Edges.FirstElement;
                IwPolyEdge topLeftEdge = TopEdge.Edges.FirstElement;

                if (IsTEdgeInTree(bottomLeftEdge) && IsTEdgeInTree(topLeftEdge))
                {
                    ConnectBottomRightAndUpperLeftCorner(edgesToDeleteAfter);
                    return;
                }
            }

            // This pairs the bottom end with the top start and tests the first edges of the right
            // and left sides.
            if (bottomEndVal == 4 && topStartVal == 4)
            {
                IwPolyEdge rightBottomEdge = RightEdge.Edges.FirstElement;
                IwPolyEdge leftBottomEdge = LeftEdge.Edges.FirstElement;

                if (IsTEdgeInTree(rightBottomEdge) && IsTEdgeInTree(leftBottomEdge))
                {
                    ConnectBottomLeftAndUpperRightCorner(edgesToDeleteAfter);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns false when the edge has no radial. Otherwise it checks the edge after the radial
        /// CCW; if that edge is in EdgeToBranchMap, it crosses to that edge's radial. It returns
        /// false when this radial is missing or the edge after it CCW is also in the map. Every
        /// other case returns true, including when the first edge checked is not in the map.
        /// </summary>
        public bool IsTEdgeInTree(IwPolyEdge edge)
        {
            IwPolyEdge radial = edge.Radial;
            if (radial is null)
            {
                return false;
            }

            IwPolyEdge radial2 = radial.CCWPolyEdge;
            if (Exec.TracerExec.EdgeToBranchMap.ContainsKey(radial2))
            {
                IwPolyEdge radial1 = radial2.Radial;
                if (radial1 is null)
                {
                    return false;
                }

                IwPolyEdge radial1CCW = radial1.CCWPolyEdge;
                if (Exec.TracerExec.EdgeToBranchMap.ContainsKey(radial1CCW))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rotates BoundaryEdges based on how many edges each side has. If the shorter of bottom
        /// and top is below the shorter of left and right, it rotates by two only when bottom
        /// exceeds top. Otherwise, ties included, it rotates by three when left is shorter than
        /// right, else by one. Example: bottom 4, top 2, left 5, right 6 gives 2 &lt; 5 and a
        /// rotation by two.
        /// </summary>
        public void MoveSmallestBoundaryEdgeToBottom()
        {
            int bottomEdgeCount = BottomEdgeCount;
            int rightEdgeCount = RightEdgeCount;
            int topEdgeCount = TopEdgeCount;
            int leftEdgeCount = LeftEdgeCount;

            int horizontalMin = Math.Min(bottomEdgeCount, topEdgeCount);
            int verticalMin = Math.Min(leftEdgeCount, rightEdgeCount);

            if (horizontalMin < verticalMin)
            {
                if (bottomEdgeCount > topEdgeCount)
                {
                    BoundaryEdges.RotateArray(2);
                }
            }
            else
            {
                if (leftEdgeCount < rightEdgeCount)
                {
                    BoundaryEdges.RotateArray(3);
                }
                else
                {
                    BoundaryEdges.RotateArray(1);
                }
            }
        }

        /// <summary>
        /// Works on the subset copy of edgeInOriginal found through OrigToSubsetRel, and only when
        /// the original face across that edge is in nonQuadFaces. At each valence-3 end of the
        /// subset edge, it splits the face across the subset edge with MakeEdgeFromCornerToMidEdge.
        /// The new vertex is moved to that end point offset by the CW vector of the subset edge's
        /// CCW neighbour. When a triangle results, one more vertex splits an edge at a similarly
        /// offset point.
        /// </summary>
        internal void FixSubsetQuadOnBoundary(IwPolyEdge edgeInOriginal, HashSet<IwPolyFace> nonQuadFaces)
        {
            IwPolyEdge edgeInSubset = OrigToSubsetRel.GetSecond(edgeInOriginal) as IwPolyEdge;
            IwPolyFace faceInOriginal = edgeInOriginal.Radial.PolyFace;
            if (!nonQuadFaces.Contains(faceInOriginal))
            {
                return;
            }


            IwPolyEdge subsetRadial = edgeInSubset.Radial;
            IwPolyFace subsetFace = subsetRadial.PolyFace;

            // The start-vertex case additionally requires the angle at the radial's CCW edge to
            // exceed 110 degrees; the end-vertex case has no such test.
            if (edgeInSubset.StartVertex.ComputeValence() == 3)
            {
                if (subsetRadial.CCWPolyEdge.CalculatePositiveCCWAngleDeg() > 110)
                {
                    // The side receiving the mid-edge vertex lies two CCW steps from the radial in
                    // the subset face.
                    IwPolyEdge cornerPolyEdge = subsetRadial.CCWPolyEdge.CCWPolyEdge;

                    IwVector3d ccwCWVector = edgeInSubset.CCWPolyEdge.CWVector;
                    IwVector3d newPoint = edgeInSubset.StartPoint + ccwCWVector;
                    subsetFace.MakeEdgeFromCornerToMidEdge(subsetRadial.CCWPolyEdge, cornerPolyEdge, false, out IwPolyVertex newVert, out IwPolyEdge newEdge, out IwPolyEdge parentEdge, out IwPolyLoop newLoop, out IwPolyFace newFace);
                    // The vertex is placed by MakeEdgeFromCornerToMidEdge first and then moved to
                    // newPoint.
                    newVert.Point = newPoint;

                    // toVert is valence 3
                    if (newFace.GetNumberOfPolyEdges() == 3)
                    {
                        IwVector3d toVertPoint = cornerPolyEdge.StartPoint + cornerPolyEdge.CCWPolyEdge.CWVector;
                        SubsetBrep.MakeVertexSplitPolyEdge(cornerPolyEdge, toVertPoint, true, out parentEdge, out IwPolyVertex toVert);
                    }
                }
            }

            if (edgeInSubset.EndVertex.ComputeValence() == 3)
            {
                // cornerPolyEdge is looked up again because the start-vertex case may already have
                // split this face.
                IwPolyEdge cornerPolyEdge = subsetRadial.CCWPolyEdge.CCWPolyEdge;

                IwVector3d ccwCWVector = edgeInSubset.CCWPolyEdge.CWVector;
                IwVector3d newPoint = edgeInSubset.EndPoint + ccwCWVector;
                subsetFace.MakeEdgeFromCornerToMidEdge(subsetRadial, cornerPolyEdge, false, out IwPolyVertex newVert, out IwPolyEdge newEdge, out IwPolyEdge parentEdge, out IwPolyLoop newLoop, out IwPolyFace newFace);
                newVert.Point = newPoint;

                // toVert is valence 3
                if (subsetFace.GetNumberOfPolyEdges() == 3)
                {
                    IwVector3d toVertPoint = newEdge.StartPoint + newEdge.CCWPolyEdge.CWVector;
                    SubsetBrep.MakeVertexSplitPolyEdge(newEdge, toVertPoint, true, out parentEdge, out IwPolyVertex toVert);
                }
            }
        }
        #endregion Methods
    }
}
