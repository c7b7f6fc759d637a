/*
 * Reshapes a polygon brep that lies over a mesh, moving vertices and merging or splitting faces so
 * that more of its faces become four-sided. The constructor records the given T-vertex edges,
 * pulls sharp-cornered four-edge vertices halfway toward their neighbours and collects the
 * near-rectangular quads. The other methods change OrigPoly in place. They snap vertices onto
 * Mesh, build flow transition areas around triangles, merge triangles or cut triangles and
 * pentagons into smaller faces, and straighten pentagons that hold a T-vertex edge. QuadSize and
 * the maps and sets held here are shared state that the drop, trace and boundary-edge lookups
 * read.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.ApplicationsNew
{
    internal partial class IwQuadWrapOptimizer : IwAObject
    {
        internal IwPolyBrep OrigPoly { get;  set; }
        internal IwPolyBrep DualPoly { get; set; }
        internal HashSet<IwPolyFace> NiceQuads { get; set; } = new HashSet<IwPolyFace>();  //These are not dual faces, so they may be overlapping due to symemtix vertex postions
        internal HashSet<IwFlowTransitionArea> TransitionAreas { get; set; } = new HashSet<IwFlowTransitionArea>();
        internal HashSet<IwFlowTransitionArea> TraceAreas { get; set; } = new HashSet<IwFlowTransitionArea>();
        internal Dictionary<IwPolyFace, IwFlowTransitionArea> FaceToTraceAreaMap { get; set; } = new Dictionary<IwPolyFace, IwFlowTransitionArea>();
        internal Dictionary<IwPolyFace,IwFlowTransitionArea> FaceToAreaMap { get; set; } = new Dictionary<IwPolyFace, IwFlowTransitionArea>();
        internal Dictionary<IwPolyEdge, IwSubBoundaryEdge> EdgeToSubEdgeMap = new Dictionary<IwPolyEdge, IwSubBoundaryEdge>();    
        internal HashSet<IwPolyEdge> TVertexEdges { get; set; } = new HashSet<IwPolyEdge>();
        internal HashSet<IwPolyVertex> TVertices { get;  set; } = new HashSet<IwPolyVertex>();
        internal HashSet<IwPolyVertex> CornerVertices { get; set; } = new HashSet<IwPolyVertex>();
      
        internal HashSet<IwPolyFace> TVertexFaces { get; set; } = new HashSet<IwPolyFace>();

        internal IwMesh Mesh { get;  set; }

        internal double QuadSize { get;  set; }

        internal double QuadSplitFactor { get;  } = 1.5;
        /// <summary>
        /// With the default split factor of 1.5, a QuadSize of 2 gives a maximum edge length of 3.
        /// </summary>
        internal double MaximumQuadEdgeLength
        {
            get
            {
                return QuadSize * QuadSplitFactor;
            }
        }

        #region Trace of Laminas and T Edges

        /// <summary>
        /// AddEdgeToTrace puts both halves of a manifold edge in this set, so a lookup works from
        /// either side.
        /// </summary>
        internal HashSet<IwPolyEdge> TracedEdges { get; set; } = new HashSet<IwPolyEdge>();
        internal HashSet<IwPolyVertex> TracedVertices { get; set; } = new HashSet<IwPolyVertex>();
        #endregion


        /// <summary>
        /// The order matters: points are moved only after every new point is computed, and
        /// NiceQuads is built last so the angle test sees the moved positions.
        /// </summary>
        internal IwQuadWrapOptimizer(IwPolyBrep origPoly, IwMesh mesh, IwTArray<IwPolyEdge> tVertexEdges, double quadSizeAbsolute)
        {
            QuadSize = quadSizeAbsolute;

            // Each T-vertex edge also records its start vertex and its face, so the three sets
            // stay in step.
            foreach(IwPolyEdge vertexEdge in tVertexEdges)  //This is just one edge of the n edges emanating from the valence-n vertex
            {
                TVertexEdges.Add(vertexEdge);
                TVertices.Add(vertexEdge.StartVertex);
                TVertexFaces.Add(vertexEdge.PolyFace);
            }
            OrigPoly = origPoly;
            Mesh = mesh;

            IwTArray<IwPolyFace> origPolyFaces = OrigPoly.GetPolyFaces();
            HashSet<IwPolyVertex> valence3CornerVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> origVertices = OrigPoly.GetPolyVertices();
            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
            OrigPoly.UpdateNormalsAndPoints();
            foreach (IwPolyVertex vertex in origVertices)
            {
                // Only interior vertices with exactly four outgoing edges are tested, and such a
                // vertex is marked if any of its four corner angles falls outside 80 to 100
                // degrees.
                if (!vertex.IsLaminaVertex())
                {
                    vertex.GetStartingPolyEdges(startingPolyEdges);
                    if (startingPolyEdges.Size == 4)
                    {

                        foreach (IwPolyEdge startingEdge in startingPolyEdges)
                        {
                                double angle = startingEdge.CalculatePositiveCCWAngleDeg();
                                if (angle < 80 || angle > 100)
                                {
                                    valence3CornerVertices.Add(startingEdge.StartVertex);
                                }
                        }
                    }
                }
            }

            IwTArray<IwPolyEdge> origPolyEdges = origPoly.GetPolyEdges();
            double origPolyEdgeAvgLength = 0;
            foreach (IwPolyEdge edge in origPolyEdges)
            {
                origPolyEdgeAvgLength += edge.Length();
            }
            double averageEdgeLength = origPolyEdgeAvgLength / origPolyEdges.Size;
            Dictionary<IwPolyVertex, IwVector3d> vertice3CornerVertexToNewPntMap = new Dictionary<IwPolyVertex, IwVector3d>();
            // The division by 4.0 holds because only vertices with four outgoing edges reach this
            // set. For example, a vertex at (0,0,0) whose four neighbours average (1,1,0) gets the
            // new point (0.5,0.5,0).
            foreach (IwPolyVertex CornerVertex in valence3CornerVertices)
            {

                CornerVertex.GetStartingPolyEdges(startingPolyEdges);
                IwVector3d avgPnt = IwVector3d.Zero;
                foreach (IwPolyEdge start in startingPolyEdges)
                {
                    avgPnt += start.EndPoint;
                }
                avgPnt /= 4.0;
                IwVector3d dropPnt;
                dropPnt = avgPnt;

                IwVector3d halfVector = (CornerVertex.Point + dropPnt) / 2;
                vertice3CornerVertexToNewPntMap.Add(CornerVertex, halfVector);
            }
            // New points are applied in a second pass so that moving one vertex does not change
            // the neighbour average used for another.
            foreach (KeyValuePair<IwPolyVertex, IwVector3d> vertexToNewPnt in vertice3CornerVertexToNewPntMap)
            {
                vertexToNewPnt.Key.Point = vertexToNewPnt.Value;
            }

            foreach (IwPolyFace face in origPolyFaces)
            {
                if (IsNiceQuad(face))
                {
                    NiceQuads.Add(face);
                }
            }
        }
        /// <summary>
        /// The radial half is skipped when the edge has no neighbour across it.
        /// </summary>
        internal void AddEdgeToTrace(IwPolyEdge edge)
        {
            TracedEdges.Add(edge);
            if (edge.Radial != null)
            {
                TracedEdges.Add(edge.Radial);   //Add the radial edge to the traced edge set as well, so that we can recognize that all quads of a trace area have been laid.
            }
        }
        internal void AddVertexToTrace(IwPolyVertex vertex)
        {
            TracedVertices.Add(vertex);
        }

        /// <summary>
        /// Searches only within Mesh.Tolerance; when no mesh point is found, the input point comes
        /// back unchanged.
        /// </summary>
        internal IwVector3d DropPoint(IwVector3d pnt)
        {
            Mesh.ClosestPoint(pnt, Mesh.Tolerance, out bool found, out IwVector3d hitPoint);
            if (found)
            {
                return hitPoint;  //Used when we know where the mesh is close
            }
            return pnt;
        }
        /// <summary>
        /// A normal whose squared length is below 1e-24, meaning a length below 1e-12, gives no
        /// usable direction, so the closest-point search is used instead. Otherwise a ray is cast
        /// along the normal with a reach of three QuadSize (6 for a QuadSize of 2), and a miss also
        /// falls back to DropPoint.
        /// </summary>
        internal IwVector3d DropPointWithNormal(IwVector3d pnt, IwVector3d normal)
        {
            if (normal.LengthSquared() < 1.0e-12 * 1.0e-12)
            {
                return DropPoint(pnt);
            }
            Mesh.RayFireUpDownOnMesh(pnt, normal, Mesh.Tolerance, QuadSize * 3, out bool found, out IwVector3d hitPoint);
            if (!found)
            {
                return DropPoint(pnt);
            }
            return hitPoint;  //Used when we know where the mesh is close
        }
        /// <summary>
        /// A failed search raises an assertion, but the call still returns whatever hit point the
        /// search produced.
        /// </summary>
        internal IwVector3d DropPointFindNormal(IwVector3d pnt, out IwVector3d normal)
        {
            Mesh.ClosestPointFindFaceNormal(pnt, Mesh.Tolerance, null, out bool bFound, out IwVector3d hitptnt, out double distanceTo, out int faceIndex, out normal);
            if (!bFound)
            {
                IwAssert.Fails("DropPointFindNormal");
            }
            return hitptnt;  //Used when we know where the mesh is close          
        }
    

        /// <summary>
        /// Accepts only faces with exactly four edges where every corner is between 65 and 115
        /// degrees inclusive. A rectangle passes, but a quad with one 120-degree corner fails.
        /// </summary>
        internal bool IsNiceQuad(IwPolyFace face)
        {
            IwTArray<IwPolyEdge> edges = face.GetPolyEdges();
            if (edges.Size != 4)
            {
                return false;
            }
            foreach (IwPolyEdge edge in edges)
            {
                double angle = edge.CalculatePositiveCCWAngleDeg();
                if (angle < 65 || angle > 115)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Looks across the edge: a non-manifold edge has no single neighbour, so null is returned.
        /// </summary>
        internal IwBoundaryEdge GetAdjacentBoundaryEdge(IwPolyEdge edge)
        {
            if (!edge.IsManifold())
            {
                return null;
            }

            return GetBoundaryEdge(edge.Radial);
        }
        /// <summary>
        /// Returns null when the edge has no face or its face has not been mapped to a transition
        /// area yet.
        /// </summary>
        internal IwBoundaryEdge GetBoundaryEdge(IwPolyEdge edge)
        {
            IwPolyFace tVertexFace = edge.PolyFace;
            if (tVertexFace == null)
            { return null; }
            if (!FaceToAreaMap.ContainsKey(tVertexFace))
            {
                    return null;
            }
            return FaceToAreaMap[tVertexFace].GetBoundaryEdgeOfEdge(edge);
        }

        /// <summary>
        /// Every original vertex is first projected onto the mesh along its averaged normal, and
        /// normals are refreshed so the later angle and area work uses the projected shape.
        /// </summary>
        internal void FindFlowTransiationAreasWithTriangles()
        {
            HiPerfTimer linkTimer = new HiPerfTimer();
            linkTimer.Start();
            foreach (IwPolyVertex origVertex in OrigPoly.GetPolyVertices())
            {
                IwVector3d normal = origVertex.ComputeAverageNormal(true);
                origVertex.Point = DropPointWithNormal(origVertex.Point, normal);
            }
            OrigPoly.UpdateNormalsAndPoints();


            HashSet<IwPolyFace> finishedFaces = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwFlowTransitionArea> areas = new IwTArray<IwFlowTransitionArea>();
            foreach (IwPolyFace face in OrigPoly.GetPolyFaces())
            {
                // Faces already owned by an area are skipped, so each triangle starts at most one
                // new area in this pass.
                if (finishedFaces.Contains(face) || FaceToAreaMap.ContainsKey(face))
                {
                    continue;
                }
                if (face.GetNumberOfPolyEdges() == 3)
                {
                    // The area seed is the triangle plus its adjacent faces, and the triangle is
                    // added by hand after the lookup fills the list.
                    face.GetAdjacentPolyFaces(true, 180, adjacentFaces, null);
                    adjacentFaces.Add(face);
                    //Find the transition areas

                    IwFlowTransitionArea tarea = new IwFlowTransitionArea(this, adjacentFaces);
                    tarea.FillInConcaveAreasForTriangles(areas);
                    // Areas returned by the concave fill are disposed before the boundary of the
                    // seed area is traced.
                    foreach (IwFlowTransitionArea otherTArea in areas)
                    {
                        otherTArea.Dispose();
                    }

                    tarea.FindCCWBoundaryEdges(10000);
                }

            }
            // A snapshot is iterated because TransitionAreas can change while areas are filled and
            // disposed. The Contains check skips any area that has left the set by the time it is
            // reached.
            IwTArray<IwFlowTransitionArea> origTransitionAreas = new IwTArray<IwFlowTransitionArea>(TransitionAreas);
            IwTArray<IwFlowTransitionArea> fillAreas = new IwTArray<IwFlowTransitionArea>();

            for (int i = 0; i < origTransitionAreas.Size; i++)
            {
                IwFlowTransitionArea tarea = origTransitionAreas[i];
                {
                    if (TransitionAreas.Contains(tarea))
                    {
                        tarea.FillInConcaveAreasForTriangles(fillAreas);
                        foreach (IwFlowTransitionArea otherTAreas in fillAreas)
                        {
                            otherTAreas.Dispose();
                        }
                        tarea.FindCCWBoundaryEdges(10000);
                    }
                }
            }
            this.RepaveFlowTransitionAreasWhenPossible();
        }
        /// <summary>
        /// Runs in two passes, merging pairs of triangles first and then merging the remaining
        /// triangles with neighbouring faces.
        /// </summary>
        internal void ChangeTrianglesIntoValence3()
        {
            IwTArray<IwPolyEdge> origPolyEdges = OrigPoly.GetPolyEdges();
            HashSet<IwPolyEdge> edgesToRemove = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge edge in origPolyEdges)
            {
                // Collects edges shared by two triangles where both endpoints have valence above
                // 3. Checking the radial against the set keeps only one half of each shared edge.
                if (!edgesToRemove.Contains(edge) && edge.IsManifold() && edge.PolyFace != null && edge.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    IwPolyEdge radialEdge = edge.Radial;
                    if (radialEdge.PolyFace != null && radialEdge.PolyFace.GetNumberOfPolyEdges() == 3)
                    {
                        if (!edgesToRemove.Contains(radialEdge))
                        {
                            if (edge.StartVertex.ComputeValence() > 3 && edge.EndVertex.ComputeValence() > 3)
                            {
                                edgesToRemove.Add(edge);
                            }
                        }
                    }
                }
            }
            foreach (IwPolyEdge edge in edgesToRemove)
            {
                // Removing the shared edge joins the two triangles into one four-sided face.
                OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
            }
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in OrigPoly.GetPolyFaces())
            {
                // Faces merged away by the first pass are disposed and skipped here.
                if (!face.IsDisposed)
                {
                    if (face.GetNumberOfPolyEdges() == 3)
                    {
                        face.GetPolyEdges(polyEdges);
                        bool changed = false;
                        bool containsLamina = false;
                        IwPolyEdge biggestEdgeOn4SidedNeighbor = null;
                        double lengthOfBiggestEdge = 0;
                        foreach (IwPolyEdge edge in polyEdges)
                        {
                            // A triangle touching a lamina edge stops the scan and also skips the
                            // second merge loop below.
                            if(edge.IsLamina())
                            {
                                containsLamina = true;
                                break;
                            }
                            if (edge.Radial == null || edge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4)
                            {
                                if (biggestEdgeOn4SidedNeighbor == null)
                                {
                                    biggestEdgeOn4SidedNeighbor = edge;
                                    lengthOfBiggestEdge = biggestEdgeOn4SidedNeighbor.Length();
                                }
                                else
                                {
                                    if (edge.Length() > lengthOfBiggestEdge)
                                    {
                                        biggestEdgeOn4SidedNeighbor = edge;
                                        lengthOfBiggestEdge = biggestEdgeOn4SidedNeighbor.Length();
                                    }
                                }
                            }
                            // At a vertex with valence above 4, the triangle is merged with a
                            // neighbouring quad across this edge, or else across the edge before
                            // it. The scan stops after one merge.
                            if(edge.StartVertex.ComputeValence() > 4)
                            {
                                if(edge.IsManifold() && edge.Radial.PolyFace.GetNumberOfPolyEdges()==4)
                                {
                                    OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
                                    changed = true;
                                }
                                else if (edge.CWPolyEdge.IsManifold() && edge.CWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                {
                                    OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge.CWPolyEdge, true, null);
                                    changed = true;
                                }
                            }
                            if (changed)
                            {
                                break;
                            }
                        }
                        // Merges across the previous edge whenever the neighbour across this edge
                        // has more than four edges and no T-vertex edge.
                        if (!containsLamina)
                        {
                            foreach (IwPolyEdge edge in polyEdges)
                            {
                                if (edge.IsManifold() && edge.Radial.PolyFace.GetNumberOfPolyEdges() > 4 && edge.Radial.PolyFace.FindTVertexEdgeOfFace() == null)
                                {
                                    OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge.CWPolyEdge, true, null);
                                    changed = true;
                                }
                            }
                        }
                    }
                }
            }
            // Edge removals can leave vertices with only two edges and can repeat faces, so both
            // are cleaned up at the end.
            OrigPoly.RemoveValence2VerticesAndDeleteDuplicateFaces();
        }
        /// <summary>
        /// Handles faces with fewer than four edges or exactly five. Pentagons that hold a T-vertex
        /// edge are left alone, and so are faces with any lamina edge.
        /// </summary>
        internal void SplitTrianglesAnd5Sided()
        {
            IwTArray<IwPolyFace> polyFaces = OrigPoly.GetPolyFaces();
            foreach (IwPolyFace face in polyFaces)
            {
                if(face.GetNumberOfPolyEdges() != 4)
                {
                    if (face.GetNumberOfPolyEdges() <= 5)
                    {
                        if (!(face.GetNumberOfPolyEdges() == 5 && face.FindTVertexEdgeOfFace() != null))
                        {
                            IwTArray<IwPolyEdge> polyEdges = face.GetPolyEdges();
                            bool containsLamina = false;
                            foreach (IwPolyEdge edge in polyEdges)
                            {
                                if (edge.IsLamina())
                                {
                                    containsLamina = true;
                                    break;
                                }
                            }
                            if (!containsLamina)
                            {
                                if (polyEdges.Size == 5)
                                {
                                    double sum = 0;
                                    int maxIndex = 0;
                                    // For each edge, the face-difference angles of the edge and
                                    // its clockwise neighbour are added up, and the edge with the
                                    // largest sum is kept. Ties keep the earlier edge, and if no
                                    // sum is above zero, index 0 is used.
                                    for (int i = 0; i < polyEdges.Size; i++)
                                    {
                                        IwPolyEdge edgeInLoop = polyEdges[i];
                                        double angle5 = edgeInLoop.CalculateFaceDifferenceRadialAngleInDegrees() + edgeInLoop.CWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
                                        if (angle5 > sum)
                                        {
                                            sum = angle5;
                                            maxIndex = i;
                                        }
                                    }
                                    IwPolyEdge edgeToSplit = polyEdges[maxIndex];
                                    // The cut runs from the chosen edge to the midpoint of the
                                    // edge two counter-clockwise steps along the loop, which is
                                    // split first so the new edge has a vertex to reach.
                                    IwPolyEdge edgeToCutAcross = edgeToSplit.CCWPolyEdge.CCWPolyEdge;
                                    IwVector3d midPoint5 = edgeToCutAcross.Evaluate(0.5);
                                    OrigPoly.MakeVertexSplitPolyEdge(edgeToCutAcross, midPoint5, out IwPolyEdge newStartPolyEdge, out IwPolyVertex newVertex);
                                    face.MakeManifoldEdge(edgeToSplit, newStartPolyEdge, false, out IwPolyEdge _, out IwPolyLoop newLoop, out IwPolyFace newFace);
                                }
                                else //split the triangle into three quads
                                {
                                    // For a triangle, the average of the edge midpoints equals its
                                    // centroid. The triangle (0,0),(2,0),(0,2) has midpoints
                                    // (1,0),(1,1),(0,1), giving a centre at (2/3,2/3).
                                    IwVector3d center = IwVector3d.Zero;
                                    foreach (IwPolyEdge edgeIn in polyEdges)
                                    {
                                        center += edgeIn.Evaluate(0.5);
                                    }
                                    center /= polyEdges.Size;
                                    int i = 0;
                                    foreach (IwPolyEdge edgeInLooop1 in polyEdges)
                                    {
                                        IwVector3d midPoint = edgeInLooop1.Evaluate(0.5);
                                        i++;
                                        // Each edge is split at its midpoint, and the new vertex
                                        // is frozen.
                                        OrigPoly.MakeVertexSplitPolyEdge(edgeInLooop1, midPoint, out IwPolyEdge newStart, out IwPolyVertex newVertex);
                                        newVertex.IsFrozen = true;
                                        // The first split adds a lone vertex at the centre inside
                                        // the face and links the first midpoint to it. Each later
                                        // split links its midpoint to the vertex two clockwise
                                        // steps back, cutting off one more face.
                                        if (i == 1)
                                        {
                                            edgeInLooop1.PolyFace.MakeSingleVertexLoop(center, edgeInLooop1.Tolerance, out IwPolyVertex newVertex1, out IwPolyEdge newPolyEdge, out IwPolyLoop newLoop);
                                            edgeInLooop1.PolyFace.MakeEdgeToSingleVertexLoop(newStart, newVertex1, out IwPolyEdge newEdge);
                                        }
                                        else if (i > 1)
                                        {
                                            edgeInLooop1.PolyFace.MakeManifoldEdge(newStart, edgeInLooop1.CWPolyEdge.CWPolyEdge, false, out IwPolyEdge _, out IwPolyLoop newLoop3, out IwPolyFace newFace3);

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                

            }
        }
        /// <summary>
        /// Only changes pentagons whose T-vertex edge has an angle 30 or more degrees away from
        /// 180. A corner between 150 and 210 degrees is left as it is.
        /// </summary>
        internal void FlattenTVertexEdges()
        {
            IwTArray<IwPolyFace> polyFaces = OrigPoly.GetPolyFaces();
            foreach (IwPolyFace face in polyFaces)
            {
                if (face.GetNumberOfPolyEdges() == 5)
                {
                    IwPolyEdge tVertexEdge = face.FindTVertexEdgeOfFace();
                    if (tVertexEdge != null)
                    {
                        double angleDeg = tVertexEdge.CalculatePositiveCCWAngleDeg();
                        if (!(Math.Abs(180 - angleDeg) < 30))
                        {
                            //turn the 5 angle into a 4
                            IwTArray<IwPolyEdge> edges = face.GetPolyEdges();
                            // The counter is pushed to 10 when a second valence-3 vertex or any
                            // valence outside 3 and 4 turns up. Later counts cannot bring it back
                            // to 4, so the move runs only with exactly one valence-3 vertex and
                            // four valence-4 vertices.
                            IwPolyEdge thirdValence = null;
                            double fourthValenceCount = 0;
                            foreach (IwPolyEdge edge in edges)
                            {
                                int valence = edge.StartVertex.ComputeValence();
                                if (valence == 3)
                                {
                                    if (thirdValence != null)
                                    {
                                        fourthValenceCount = 10;
                                    }
                                    else
                                    {
                                        thirdValence = edge;
                                    }
                                }
                                else if (valence == 4)
                                {
                                    fourthValenceCount++;
                                }
                                else
                                {
                                    fourthValenceCount = 10;
                                }

                            }
                            if (thirdValence != null && fourthValenceCount == 4)
                            {
                                // The valence-3 vertex moves to the midpoint between the end of
                                // its outgoing edge and the start of the edge reached by
                                // CWPolyEdge.
                                IwVector3d startPnt = thirdValence.EndPoint;
                                IwVector3d endPnt = thirdValence.CWPolyEdge.StartPoint;
                                IwVector3d midPoint = (endPnt + startPnt) / 2;
                                thirdValence.StartVertex.Point = midPoint; //Cheap but works, for the case of 5-edge faces with TVertex tedges along with 4 valence-4 vertices, move the valence-3 vertex to make the transition area near TVertex edges a little more square
                            }
                        }
                    }
                }
            }
        }
    }

}
