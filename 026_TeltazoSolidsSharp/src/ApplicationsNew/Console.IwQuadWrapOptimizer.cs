/*
 * Reshapes how the faces of the polygon mesh in OrigPoly are grouped into IwFlowTransitionArea
 * regions, and edits that mesh. The class state that FaceToAreaMap, TransitionAreas, QuadSize,
 * OrigPoly and Mesh hold is shared by every routine here. Areas of three or five sides are cut
 * into pieces at one chosen vertex: straight runs of edges are marked as barriers, then faces are
 * flooded into new areas. Thin strings of edges whose span is below 0.6 of QuadSize are dissolved
 * by merging faces, and an area can grow across one boundary edge at a time. Whenever an area's
 * faces change, its boundary must be rebuilt with FindCCWBoundaryEdges, and after splits the
 * face-to-area map must be refreshed with RefreshFaceToAreaMap.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.ApplicationsNew
{
    internal partial class IwQuadWrapOptimizer :IwAObject
    {
        #region Functions
        /// <summary>
        /// Chains edges of this face that IsEdgePartOfTVertexString accepts and records each chain
        /// in edgeStrings, keyed by every edge it holds. An edge already in the map is skipped, so
        /// a chain found from one of its edges is not rebuilt from another.
        /// </summary>
        internal void FindEdgeStringsOnFace(IwPolyFace face, Dictionary<IwPolyEdge, TVertexEdgeString> edgeStrings)
        {

            IwTArray<IwPolyEdge> edges = face.GetPolyEdges();

            IwTArray<IwPolyEdge> curString = new IwTArray<IwPolyEdge>();

            foreach (IwPolyEdge edge in edges)
            {
                if (!edgeStrings.ContainsKey(edge) && IsEdgePartOfTVertexString(edge))
                {
                    curString.ReSet();

                    // The CW neighbour goes in before any test, so every chain holds at least two
                    // edges, and its head need not pass the test.
                    curString.Add(edge.CWPolyEdge);
                    curString.Add(edge);

                    // Growth toward the start tests the current head and then prepends that head's
                    // CW neighbour. The new head is therefore one step past the last accepted
                    // edge, just as the seed's CW neighbour was.
                    while (IsEdgePartOfTVertexString(curString.FirstElement))
                    {
                        curString.InsertAt(0, curString.FirstElement.CWPolyEdge);
                    }

                    // Growth toward the end tests the next CCW edge before appending it, so the
                    // tail is always an accepted edge, unlike the head.
                    while (IsEdgePartOfTVertexString(curString.LastElement.CCWPolyEdge))
                    {
                        curString.Add(curString.LastElement.CCWPolyEdge);
                    }

                    // One TVertexEdgeString object is shared by all edges of the chain, so a
                    // lookup from any of them reaches the same string.
                    TVertexEdgeString edgeString = new TVertexEdgeString();
                    edgeString.StringOfTEdges.Append(curString);

                    foreach (IwPolyEdge edgetemp in curString)
                    {
                        edgeStrings.Add(edgetemp, edgeString);
                    }
                }
            }
        }

        /// <summary>
        /// Smooths only the vertices of OrigPoly that are absent from origVertices. The T-vertex
        /// edge strings are built from the mesh before any point moves, and afterwards those same
        /// strings are passed to UpdateStartVertexMovementsForAllEdgeStrings.
        /// </summary>
        internal void SmoothNewVertices(HashSet<IwPolyVertex> origVertices, int passes, double movement)

        {
            IwTArray<IwPolyVertex> newVertices=OrigPoly.GetPolyVertices();

            IwTArray<IwPolyVertex> newVertices_=new IwTArray<IwPolyVertex>();

            // Vertices present in origVertices are left out, so the smoother only sees vertices
            // added since that set was taken.
            foreach (IwPolyVertex v in newVertices)
            {
                if (!origVertices.Contains(v))
                {
                    newVertices_.Add(v);
                }
            }
            Dictionary<IwPolyEdge, TVertexEdgeString> edgeStrings=BuildTVertexEdgeStrings(OrigPoly);
                

            // The result maps an edge to a displacement, and each displacement is applied to that
            // edge's start vertex.
            Dictionary<IwPolyEdge, IwVector3d> edgeMovs=SmoothOptimizedSubDVertices(OrigPoly, Mesh,
            newVertices_, passes, movement, 
            false);

            foreach (var pair in edgeMovs)
            {
                // The displacement is added rather than assigned, so if two edges share a start
                // vertex, both of their vectors add up on that vertex.
                pair.Key.StartVertex.Point+= pair.Value;
            }

            UpdateStartVertexMovementsForAllEdgeStrings(OrigPoly, edgeStrings);
        }

        /// <summary>
        /// Picks one vertex inside the area whose valence equals valenceToLookFor, cuts the area
        /// along the edge runs leaving that vertex, and puts each cut piece into its own area. The
        /// piece holding the first star face stays in fta and the others become new areas, so a
        /// valence-3 split yields three areas. If no vertex qualifies, nothing changes.
        /// </summary>
        internal void SplitNSidedFTAIntoQuads(IwFlowTransitionArea fta, int valenceToLookFor)
        {
            IwPolyVertex vertexToSplitAt=null;
            IwTArray<IwPolyEdge> edges=new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> starEdges=new IwTArray<IwPolyEdge>();    

            HashSet<IwPolyVertex> done=new HashSet<IwPolyVertex>();

            // Starting value only: the first accepted candidate overwrites it, because
            // vertexToSplitAt is still null at that point.
            double smallestMaxAngle=1.7976931348623158e+307;

            foreach (IwPolyFace face in fta.FacesInArea)
            {
                face.GetPolyEdges(edges);

                foreach (IwPolyEdge edge in edges)
                {
                    // The edge itself must be manifold as well as have a start vertex of the
                    // wanted valence.
                    if (edge.StartVertex.ComputeValence() == valenceToLookFor && edge.IsManifold())
                    {
                        IwPolyVertex vertex=edge.StartVertex;

                        // A vertex is reached once from every face and edge around it, and the
                        // done set keeps it to a single evaluation.
                        if (!done.Contains(vertex))
                        {
                            done.Add(vertex);

                            vertex.GetStartingPolyEdges(starEdges);

                            bool good=true;

                            // A candidate is rejected if any outgoing edge lies on an open border,
                            // if any face around it has fewer than four edges, or if any face
                            // around it lies outside this area.
                            foreach (IwPolyEdge checkEdge in starEdges)
                            {
                                if (!checkEdge.IsManifold())
                                {
                                    good=false;
                                    break;
                                }

                                if (checkEdge.PolyFace.GetNumberOfPolyEdges() < 4)
                                {
                                    good=false;
                                    break;
                                }

                                if (!fta.FacesInArea.Contains(checkEdge.PolyFace))
                                {
                                    good=false;
                                    break;
                                }
                            }

                            if (good)
                            {
                                // The score is the largest CCW angle among the star edges, and the
                                // candidate with the smallest such maximum wins. Example: angles
                                // of 90, 100 and 170 score 170, and angles of 120, 120 and 120
                                // score 120, so the second candidate wins. On a tie the earlier
                                // candidate is kept because the comparison is strict.
                                double maxAngle=0.0;

                                foreach (IwPolyEdge checkEdge in starEdges)
                                {
                                    maxAngle=Math.Max(maxAngle, checkEdge.CalculatePositiveCCWAngleDeg());
                                }

                                if (vertexToSplitAt == null)
                                {
                                    vertexToSplitAt=vertex;
                                    smallestMaxAngle=maxAngle;
                                }
                                else if (vertexToSplitAt!= vertex)
                                {
                                    if (maxAngle<smallestMaxAngle)
                                    {
                                        vertexToSplitAt=vertex;
                                        smallestMaxAngle=maxAngle;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (vertexToSplitAt==null)
            {
                return;
            }

            // starEdges was refilled for every candidate in the scan, so it is fetched again for
            // the chosen vertex.
            vertexToSplitAt.GetStartingPolyEdges(starEdges);

            // The barrier set is computed once, before any face moves, and is reused for every
            // piece.
            HashSet<IwPolyEdge> boundaryEdges=GetBoundaryEdgesFromSplitFTA(starEdges, fta);

            IwTArray<IwFlowTransitionArea> ftas=new IwTArray<IwFlowTransitionArea>();

            ftas.Add(fta);

            // Star edge 0 is skipped, so its face and everything reachable from it without
            // crossing a barrier stay in fta.
            for (int i=1; i<starEdges.Size; i++)
            {
                IwPolyFace face=starEdges[i].PolyFace;

                IwFlowTransitionArea newFTA=new IwFlowTransitionArea(this);

                // Each new area is seeded with one star face and then grows by flooding across
                // edges that are not barriers.
                fta.RemoveFace(face);//removes it from the map
                newFTA.AddFace(face);//adds it to the map

                MoveFacesToNewFTAUsingBoundary(fta, newFTA, boundaryEdges);

                ftas.Add(newFTA);
            }

            // Every piece, the shrunken original included, needs its boundary rebuilt after faces
            // were moved.
            foreach (var ftaNew in ftas)
            {
                ftaNew.FindCCWBoundaryEdges(10000);
            }


        }

        /// <summary>
        /// Moves faces from ftaOrig into ftaNew one ring at a time, starting from ftaNew's current
        /// faces and crossing only manifold edges where neither side is in boundaryEdges. A face
        /// moves only if it still belongs to ftaOrig, so no face moves twice and faces outside
        /// ftaOrig are never taken in. The loop ends after a round that moves nothing.
        /// </summary>
        internal void MoveFacesToNewFTAUsingBoundary(IwFlowTransitionArea ftaOrig, IwFlowTransitionArea ftaNew, HashSet<IwPolyEdge> boundaryEdges)
        {
            // The frontier is a separate array from FacesInArea, which AddFace changes while the
            // loop runs.
            IwTArray<IwPolyFace> facesInNew=new IwTArray<IwPolyFace>(ftaNew.FacesInArea);

            IwTArray<IwPolyFace> facesToAdd=new IwTArray<IwPolyFace>();

            IwTArray<IwPolyEdge> edges=new IwTArray<IwPolyEdge>();

            while (true)
            {
                facesToAdd.ReSet();

                foreach (IwPolyFace face in facesInNew)
                {
                    face.GetPolyEdges(edges);

                    foreach (IwPolyEdge edge in edges)
                    {
                        if (!boundaryEdges.Contains(edge) && edge.IsManifold())
                        {
                            IwPolyEdge radialEdge=edge.Radial;

                            // A barrier is honoured when either half of the edge is in the set, so
                            // marking only one side of a cut is enough.
                            if (!boundaryEdges.Contains(radialEdge))
                            {
                                IwPolyFace checkFace=radialEdge.PolyFace;

                                if (ftaOrig.FacesInArea.Contains(checkFace))
                                {
                                    ftaOrig.RemoveFace(checkFace);
                                    ftaNew.AddFace(checkFace);

                                    facesToAdd.Add(checkFace);
                                }
                            }
                        }
                    }
                }

                if (facesToAdd.Size==0)
                {
                    break;
                }

                // Only the faces moved in the last round are scanned next, because older faces
                // have no unvisited neighbours left in ftaOrig.
                facesInNew.ReSet();

                facesInNew.Append(facesToAdd);
            }
        }


        /// <summary>
        /// Builds the set of edges that the flood in MoveFacesToNewFTAUsingBoundary may not cross.
        /// It holds the area's current boundary edges, whatever FillInFiveSidedOrMoreSquareFace is
        /// handed for faces with five or more sides, and one straight run of edges from each star
        /// edge out to where the walk stops.
        /// </summary>
        internal HashSet<IwPolyEdge> GetBoundaryEdgesFromSplitFTA(IwTArray<IwPolyEdge> starVertexEdges, IwFlowTransitionArea fta)
        {
            HashSet<IwPolyEdge> boundaryEdges = new HashSet<IwPolyEdge>();

            foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
            {
                foreach (var edge in boundaryEdge.EdgesOfBoundary)
                {
                    boundaryEdges.Add(edge);
                }
            }

            IwTArray<IwPolyEdge> edgesAroundVertex = new IwTArray<IwPolyEdge>();

            foreach (IwPolyEdge edge in starVertexEdges)//each one of these edges is in a separeate FTA
            {
                // Star faces with five or more edges are passed on only when FaceToAreaMap
                // contains them.
                if (edge.PolyFace.GetNumberOfPolyEdges() >= 5)
                {
                    IwPolyFace fiveSidedOrMoreFace = edge.PolyFace;

                    if (FaceToAreaMap.ContainsKey(fiveSidedOrMoreFace))
                    {
                        FillInFiveSidedOrMoreSquareFace(fiveSidedOrMoreFace, boundaryEdges, out bool _);
                    }
                }
            }

            // Walks outward from the star vertex. From an edge A to B, taking the CCW edge, then
            // its radial, then that edge's CCW gives the edge leaving B on the far side of the
            // next face. At a valence-4 vertex that is the edge straight opposite the incoming
            // one, so the cut runs straight through the grid.
            foreach (IwPolyEdge startEdge in starVertexEdges)
            {
                IwPolyEdge edge=startEdge;

                while (true)
                {
                    boundaryEdges.Add(edge);

                    if (edge.Radial != null)
                    {
                        boundaryEdges.Add(edge);
                    }

                    // The walk also ends when the next edge of the face lies on an open border,
                    // because then there is no face to step into.
                    if (edge.CCWPolyEdge.IsManifold())
                    {
                        edge.EndVertex.GetStartingPolyEdges(edgesAroundVertex);

                        bool foundFiveSidedOrMoreFace=false;

                        foreach (IwPolyEdge edgeAround in edgesAroundVertex)
                        {
                            // A face with five or more sides around the vertex ends the walk if it
                            // lies outside this area. One that lies inside is handed to
                            // FillInFiveSidedOrMoreSquareFace, and the walk continues.
                            if (edgeAround.PolyFace.GetNumberOfPolyEdges() >= 5)
                            {
                                if (!fta.FacesInArea.Contains(edgeAround.PolyFace))
                                {
                                    foundFiveSidedOrMoreFace=true;
                                    break;
                                }

                                IwPolyFace fiveSidedOrMoreFace= edgeAround.PolyFace;

                                FillInFiveSidedOrMoreSquareFace(fiveSidedOrMoreFace, boundaryEdges, out bool _);
                            }
                        }

                        if (foundFiveSidedOrMoreFace)
                        {
                            break;
                        }

                        // Only valences 3 and 4 are expected along a cut. Any other valence
                        // asserts and ends this walk.
                        int valence=edge.EndVertex.ComputeValence();

                        if (valence != 4 && valence != 3)
                        {
                            IwAssert.Fails();
                            break;
                        }

                        IwPolyEdge ccwEdge=edge.CCWPolyEdge.Radial.CCWPolyEdge;

                        IwPolyFace face=ccwEdge.PolyFace;

                        // The walk stops once the next face leaves the area, so every cut stays
                        // within fta.
                        if (!fta.FacesInArea.Contains(face))
                        {
                            break;
                        }

                        edge=ccwEdge;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return boundaryEdges;
        }

        /// <summary>
        /// Splits every three-sided and five-sided area at a vertex of matching valence, and leaves
        /// four-sided areas alone. The loop runs over a copy of TransitionAreas, so it visits only
        /// the areas that exist when it starts.
        /// </summary>
        internal void SplitFTAsIntoQuads()
        {
            int count=0;

            IwTArray<IwFlowTransitionArea> ftas=new IwTArray<IwFlowTransitionArea>(TransitionAreas);

            foreach (IwFlowTransitionArea fta in ftas)
            {
                if (fta.TypeOfArea == AreaType.FourSided)
                {
                    continue;
                }

                if (fta.TypeOfArea == AreaType.ThreeSided)
                {
                    count++;
                    SplitNSidedFTAIntoQuads(fta, 3);
                    // The map is refreshed after each split, so the next split reads face
                    // ownership that matches the areas as they are now.
                    RefreshFaceToAreaMap();
                }

                if (fta.TypeOfArea == AreaType.FiveSided)
                {
                    count++;
                    SplitNSidedFTAIntoQuads(fta, 5);
                    RefreshFaceToAreaMap();
                    continue;
                }
            }
        }

        internal void RemoveSmallEdgeStringsOfEachFTA()
        {
            foreach (var fta in TransitionAreas)
            {
                RemoveSmallEdgeStringsOfFTA(fta);
            }
        }

        /// <summary>
        /// Dissolves thin edge strings inside one area. For each unvisited manifold edge whose two
        /// faces both map to fta, the whole straight string is found. If its widest span is below
        /// 0.6 × QuadSize, each edge of the string is removed by merging its two faces, and the
        /// vertices left with exactly two outgoing edges are then removed.
        /// </summary>
        internal void RemoveSmallEdgeStringsOfFTA(IwFlowTransitionArea fta)
        {
            //find edge string on this fta and remove
            HashSet<IwPolyEdge> doneEdgeString=new HashSet<IwPolyEdge>() ;

            IwTArray<IwPolyEdge> edgeString=new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> faceEdges=new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> edges=new IwTArray<IwPolyEdge>();

            // Edges are gathered from every face before any merge happens, so the list can still
            // hold edges that a later merge deletes.
            foreach (IwPolyFace face in fta.FacesInArea)
            {
                face.GetPolyEdges(faceEdges);

                edges.Append(faceEdges);
            }

            foreach (IwPolyEdge edge in edges)
            {
                if (!doneEdgeString.Contains(edge))
                {
                    doneEdgeString.Add(edge);

                    if (edge.IsManifold())
                    {
                        IwPolyEdge nbrEdge=edge.Radial;

                        // A radial already marked means this string was handled from the other
                        // side.
                        if (!doneEdgeString.Contains(nbrEdge))//skip edges in string that are else where
                        {
                            IwPolyFace face=edge.PolyFace;

                            if (FaceToAreaMap.ContainsKey(face))
                            {
                                IwPolyFace nbrFace=edge.Radial.PolyFace;

                                if (FaceToAreaMap.ContainsKey(nbrFace))
                                {
                                    IwFlowTransitionArea nbrFTA=FaceToAreaMap[nbrFace];

                                    if (fta == nbrFTA)
                                    {
                                        FindEdgeStringInFTA(fta, edge, edgeString, out double stringMaxPerpenLeng);

                                        // Every edge of the string, and its radial, is marked done
                                        // before removal starts, so the outer loop never revisits
                                        // edges that the removal deletes.
                                        foreach (IwPolyEdge stringEdge in edgeString)
                                        {
                                            doneEdgeString.Add(stringEdge);
                                            if (stringEdge.IsManifold())
                                            {
                                                doneEdgeString.Add(stringEdge.Radial);
                                            }
                                        }

                                        // Example: with a QuadSize of 10 the threshold is 6. A
                                        // string whose widest span is 5.5 is removed, and one of
                                        // exactly 6 is kept.
                                        if (stringMaxPerpenLeng < QuadSize * 0.6)
                                        {
                                            HashSet<IwPolyVertex> vertsToCheck=new HashSet<IwPolyVertex>();

                                            foreach (IwPolyEdge stringEdge in edgeString)
                                            {
                                                vertsToCheck.Add(stringEdge.StartVertex);
                                                vertsToCheck.Add(stringEdge.EndVertex);

                                                IwPolyFace sideFace=stringEdge.PolyFace;

                                                // The normal is read while the face still exists and
                                                // is handed to the merge call, which consumes the
                                                // face.
                                                IwVector3d sideNormal=stringEdge.PolyFace.GetNormal(true);

                                                IwPolyFace otherSideFace=stringEdge.Radial.PolyFace;

                                                // Both faces leave the area before the merge. Only
                                                // the merged face is added back, and only when the
                                                // merge reports success.
                                                fta.RemoveFace(sideFace);
                                                fta.RemoveFace(otherSideFace);

                                                if (OrigPoly.RemoveEdgeBetweenCoplanarFaces(stringEdge,
                                                    true, sideNormal, null,
                                                    out IwPolyFace mergedFace))
                                                {
                                                    fta.AddFace(mergedFace);
                                                }
                                            }

                                            {
                                                IwTArray<IwPolyEdge> startEdges=new IwTArray<IwPolyEdge>();

                                                // Vertices removed by the merges are skipped. A
                                                // surviving vertex with exactly two outgoing edges
                                                // joins two edges, and RemoveVertexUnSplitPolyEdge
                                                // joins them into one.
                                                foreach (IwPolyVertex vert in vertsToCheck)
                                                {
                                                    if (vert.IsDisposed)
                                                    {
                                                        continue;
                                                    }
                                                    vert.GetStartingPolyEdges(startEdges);

                                                    if (startEdges.Size == 2)
                                                    {
                                                        OrigPoly.RemoveVertexUnSplitPolyEdge(startEdges[0], out IwPolyEdge unsplitEdge);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The area's faces changed, so its boundary edges are rebuilt.
            fta.FindCCWBoundaryEdges(10000);
        }


        /// <summary>
        /// Does the same as RemoveSmallEdgeStringsOfFTA for every edge of OrigPoly. The area comes
        /// from FaceToAreaMap, and both faces of the seed edge must map to the same area. Unlike
        /// the per-area version, it does not rebuild any area's boundary edges afterwards.
        /// </summary>
        internal void RemoveSmallEdgeStrings()
        {
            HashSet<IwPolyEdge> doneEdgeString=new HashSet<IwPolyEdge>();

            IwTArray<IwPolyEdge> edges=OrigPoly.GetPolyEdges();
            IwTArray<IwPolyEdge> edgeString=new IwTArray<IwPolyEdge>();

            foreach (IwPolyEdge edge in edges)
            {
                // Unlike the per-area version, a non-manifold seed edge is not marked done here.
                // It only fails the manifold test each time it is reached.
                if (!doneEdgeString.Contains(edge))
                {
                    if (edge.IsManifold())
                    {
                        IwPolyFace face=edge.PolyFace;

                        if (FaceToAreaMap.ContainsKey(face))
                        {
                            IwFlowTransitionArea ftaA=FaceToAreaMap[face];

                            IwPolyFace nbrFace=edge.Radial.PolyFace;

                            if (FaceToAreaMap.ContainsKey(nbrFace))
                            {
                                IwFlowTransitionArea nbrFTA=FaceToAreaMap[nbrFace];

                                if (ftaA == nbrFTA)
                                {
                                    FindEdgeStringInFTA(ftaA, edge, edgeString, out double edgeStringMaxPerpenLeng);

                                    foreach (IwPolyEdge edgeTemp in edgeString)
                                    {
                                        doneEdgeString.Add(edgeTemp);
                                        if (edgeTemp.IsManifold())
                                        {
                                            doneEdgeString.Add(edgeTemp.Radial);
                                        }
                                    }

                                    // The same 0.6 × QuadSize threshold as the per-area version
                                    // applies.
                                    if (edgeStringMaxPerpenLeng < QuadSize * 0.6)
                                    {
                                        HashSet<IwPolyVertex> verts=new HashSet<IwPolyVertex>();

                                        // Remove faces from edge stirng that are in FTAs

                                        foreach (IwPolyEdge edgeToRemove in edgeString)
                                        {
                                            verts.Add(edgeToRemove.StartVertex);
                                            verts.Add(edgeToRemove.EndVertex);

                                            IwPolyFace faceA=edgeToRemove.PolyFace;

                                            IwVector3d normal=edgeToRemove.PolyFace.GetNormal(true);

                                            IwPolyFace faceB=edgeToRemove.Radial.PolyFace;

                                            ftaA.RemoveFace(faceA);
                                            ftaA.RemoveFace(faceB);

                                            if(OrigPoly.RemoveEdgeBetweenCoplanarFaces(edgeToRemove,
                                                true, normal, null, 
                                                out IwPolyFace faceResult))
                                            {
                                                ftaA.AddFace(faceResult);
                                            }
                                        }

                                        {
                                            IwTArray<IwPolyEdge> edgesTemp=new IwTArray<IwPolyEdge>();

                                            foreach (IwPolyVertex vert in verts)
                                            {
                                                if (vert.IsDisposed)
                                                {
                                                    continue;
                                                }
                                                vert.GetStartingPolyEdges(edgesTemp);

                                                if (edgesTemp.Size == 2)
                                                {
                                                    OrigPoly.RemoveVertexUnSplitPolyEdge(edgesTemp[0],out IwPolyEdge edgeResult);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        internal void FixBoundariesSqueezeDoubleTVertices()
        {

        }

        #region findEdgeString
        /// <summary>
        /// Measures the straight run of edges on each side of edgeSide within its face, and returns
        /// the longer run. On the CCW side it starts with the neighbouring edge and keeps adding
        /// following edges. It stops at an end vertex of valence 4, or when an edge has an angle
        /// below 135 degrees. Example: a neighbour of length 2 ending at a valence-3 vertex, then a
        /// 170-degree edge of length 3 ending at valence 4, gives 5.
        /// </summary>
        internal double GetMaxEdgeSideLength(IwPolyEdge edgeSide)
        {
            double maxLeng=edgeSide.CCWPolyEdge.Length();
            double maxLengCW=edgeSide.CWPolyEdge.Length();

            IwPolyEdge ccwEdge=edgeSide.CCWPolyEdge;

            while (true)
            {
                if (ccwEdge.EndVertex.ComputeValence() == 4)
                {
                    break;
                }

                ccwEdge=ccwEdge.CCWPolyEdge;

                if (ccwEdge.CalculatePositiveCCWAngleDeg()<135)
                {
                    break;
                }

                maxLeng+=ccwEdge.Length();
            }

            IwPolyEdge cwEdge=edgeSide.CWPolyEdge;

            // The CW side tests the current edge's angle before stepping to the next edge, whereas
            // the CCW side steps first and then tests the new edge.
            while (true)
            {
                if (cwEdge.StartVertex.ComputeValence() == 4)
                {
                    break;
                }


                if (cwEdge.CalculatePositiveCCWAngleDeg()<135)
                {
                    break;
                }

                cwEdge=cwEdge.CWPolyEdge;

                maxLengCW+=cwEdge.Length();
            }

            return Math.Max(maxLeng, maxLengCW);
        }

        /// <summary>
        /// Takes the larger run measured in the edge's own face and, when the edge is manifold, in
        /// the face on the other side.
        /// </summary>
        internal double GetMaxPerpenLeng(IwPolyEdge edge)
        {
            double maxLeng=GetMaxEdgeSideLength(edge);

            if (edge.IsManifold())
            {
                IwPolyEdge radialEdge=edge.Radial;

                maxLeng=Math.Max(maxLeng, GetMaxEdgeSideLength(radialEdge));
            }

            return maxLeng;
        }

        /// <summary>
        /// Grows a string from edge in both directions through valence-4 vertices, taking the edge
        /// straight across each vertex. An edge joins only if it is manifold and both of its faces
        /// map to fta. maxPerpenDist ends up as the largest GetMaxPerpenLeng over all edges in the
        /// string. Each pass extends the two ends by at most one edge each, and the method returns
        /// once both ends have stopped.
        /// </summary>
        internal void FindEdgeStringInFTA(IwFlowTransitionArea fta, IwPolyEdge edge, IwTArray<IwPolyEdge> edgeString, out double maxPerpenDist)
        {
            maxPerpenDist=0.0;

            edgeString.ReSet();

            edgeString.Add(edge);

            maxPerpenDist=GetMaxPerpenLeng(edge);

            bool stop1=false;
            bool stop2=false;

            while (true)
            {
                IwPolyEdge edge1=edgeString[0];
                IwPolyEdge edge2=edgeString.LastElement;

                if (!stop1)
                {
                    // At the start end, taking the CW edge, then its radial, then that edge's CW
                    // gives the edge that runs into the start vertex from straight across. It
                    // keeps the direction of the string, so the string stays ordered from first
                    // edge to last.
                    if (edge1.StartVertex.ComputeValence() == 4)
                    {
                        IwPolyEdge cwEdge=edge1.CWPolyEdge;

                        if (cwEdge.IsManifold())
                        {
                            IwPolyEdge radialCWEdge=cwEdge.Radial.CWPolyEdge;

                            if (radialCWEdge.IsManifold())
                            {
                                if (FaceToAreaMap.ContainsKey(radialCWEdge.PolyFace))
                                {
                                    if (FaceToAreaMap.ContainsKey(radialCWEdge.Radial.PolyFace))
                                    {
                                        if (FaceToAreaMap[radialCWEdge.PolyFace] == fta &&
                                            FaceToAreaMap[radialCWEdge.Radial.PolyFace] == fta)
                                        {
                                            maxPerpenDist=Math.Max(maxPerpenDist, GetMaxPerpenLeng(radialCWEdge));
                                            edgeString.InsertAt(0, radialCWEdge);
                                        }
                                        else
                                        {
                                            stop1=true;
                                        }
                                    }
                                    else
                                    {
                                        stop1=true;
                                    }
                                }
                                else
                                {
                                    stop1=true;
                                }
                            }
                            else
                            {
                                stop1=true;
                            }
                        }
                        else
                        {
                            stop1=true;
                        }
                    }
                    else
                    {
                        stop1=true;
                    }
                }

                if (!stop2)
                {
                    if (edge2.EndVertex.ComputeValence() == 4)
                    {
                        IwPolyEdge ccwEdge=edge2.CCWPolyEdge;

                        if (ccwEdge.IsManifold())
                        {
                            // At the far end, the CCW edge, its radial and that edge's CCW give
                            // the edge leaving the end vertex straight across.
                            IwPolyEdge radialCWEdge=ccwEdge.Radial.CCWPolyEdge;

                            if (radialCWEdge.IsManifold())
                            {
                                // Here, leaving the mapped faces at the end side stops only this
                                // end, while the other end may keep growing.
                                if (!FaceToAreaMap.ContainsKey(radialCWEdge.PolyFace))
                                {
                                    stop2=true;
                                }
                                else if (!FaceToAreaMap.ContainsKey(radialCWEdge.Radial.PolyFace))
                                {
                                    stop2=true;
                                }
                                else
                                {
                                    if (FaceToAreaMap[radialCWEdge.PolyFace] == fta &&
                                        FaceToAreaMap[radialCWEdge.Radial.PolyFace] == fta)
                                    {

                                        maxPerpenDist=Math.Max(maxPerpenDist, GetMaxPerpenLeng(radialCWEdge));
                                        edgeString.Add(radialCWEdge);
                                    }
                                    else
                                    {
                                        stop2=true;
                                    }
                                }
                            }
                            else
                            {
                                stop2=true;
                            }
                        }
                        else
                        {
                            stop2=true;
                        }
                    }
                    else
                    {
                        stop2=true;
                    }
                }

                if (stop1 && stop2)
                {
                    break;
                }
            }
        }
        #endregion findEdgeString

        #region SortBoundariesByEdgesOfBoundaryCountForEachBoundaryHead
        /// <summary>
        /// Sorts in place by SpanWidth, largest first. Equal widths keep their order because only a
        /// strictly larger right-hand width causes a swap. Sorting stops early after a pass with no
        /// swaps.
        /// </summary>
        internal void BubbleSortSubEdgesDecending(IwTArray<IwSubBoundaryEdge> subEdges)
        {
            for (int i=0; i < subEdges.Size - 1; i++)
            {
                bool swapped=false;

                for (int j=0; j < subEdges.Size - 1; j++)
                {

                    IwSubBoundaryEdge subEdge1=subEdges[j];
                    IwSubBoundaryEdge subEdge2=subEdges[j + 1];


                    if (subEdge2.SpanWidth>subEdge1.SpanWidth)
                    {
                        swapped=true;

                        subEdges[j]=subEdge2;
                        subEdges[j + 1]=subEdge1;
                    }
                }
                if (!swapped)
                {
                    break;
                }
            }
        }
        #endregion SortBoundariesByEdgesOfBoundaryCountForEachBoundaryHead

        #region BubbleSortBoundaryEdgesAscending
        /// <summary>
        /// Sorts in place by the total EdgesOfBoundary count of each boundary edge's CCW and CW
        /// neighbours, fewest first. Example: neighbours of 3 and 2 give 5, and neighbours of 2 and
        /// 2 give 4, so the edge scoring 4 moves ahead.
        /// </summary>
        internal void BubbleSortBoundaryEdgesAscending(IwTArray<IwBoundaryEdge> sortedEdges)
        {
            for (int i=0; i < sortedEdges.Size - 1; i++)
            {
                bool swapped=false;

                for (int j=0; j < sortedEdges.Size - 1; j++)
                {

                    IwBoundaryEdge edge1=sortedEdges[j];
                    IwBoundaryEdge edge2=sortedEdges[j + 1];

                    // A pair is compared only when both edges have both neighbours. If either
                    // neighbour is null the pair is left as it is, so such edges do not take part
                    // in the ordering.
                    if (edge1.CCWBoundaryEdge() != null && edge1.CWBoundaryEdge() != null &&
                        edge2.CCWBoundaryEdge() != null && edge2.CWBoundaryEdge() != null)
                    {
                        int edge1Count=edge1.CCWBoundaryEdge().EdgesOfBoundary.Size+
                            edge1.CWBoundaryEdge().EdgesOfBoundary.Size;

                        int edge2Count=edge2.CCWBoundaryEdge().EdgesOfBoundary.Size +
                            edge2.CWBoundaryEdge().EdgesOfBoundary.Size;

                        if (edge1Count>edge2Count)
                        {
                            swapped=true;


                            sortedEdges[j]=edge2;
                            sortedEdges[j + 1]=edge1;



                        }
                    }
                }
                if (!swapped)
                {
                    break;
                }
            }
        }
        #endregion BubbleSortBoundaryEdgesAscending

        /// <summary>
        /// Tries to grow the area across one boundary edge. It returns true only when an expansion
        /// succeeded. Only the first edge that CanExpandBoundaryEdge accepts is attempted, and its
        /// result is returned straight away, even on failure. When no edge qualifies, the area is
        /// frozen and false is returned.
        /// </summary>
        internal bool ExpandFTA(IwFlowTransitionArea fta, out bool badFTA)
        {
            badFTA=false;

            if (fta.Frozen)
            {
                return false;
            }


            // Freezing a four-sided area does not stop the expansion in this call. It makes every
            // later call return false at once.
            if (fta.TypeOfArea == AreaType.FourSided)
            {
                fta.Frozen=true;//freeze proper complete 4 sided
            }


            fta.FindCCWBoundaryEdges(10000);

            {//sort boundaryEdges smallest at start

                IwTArray<IwBoundaryEdge> sortedEdges=new IwTArray<IwBoundaryEdge>(fta.BoundaryEdges);

                BubbleSortBoundaryEdgesAscending(sortedEdges);



                // Edges whose neighbouring boundary edges hold the fewest poly edges are tried
                // first.
                foreach (IwBoundaryEdge boundaryEdge in sortedEdges)
                {


                    if (CanExpandBoundaryEdge(fta, boundaryEdge))
                    {
                        if (!ExpandBoundaryEdge(fta, boundaryEdge))
                        {
                            return false;
                        }
                        return true;
                    }
                }
            }

            fta.Frozen=true;

            return false;
        }

        /// <summary>
        /// Grows the area by every face just outside one of its boundary edges, and requires that
        /// the number of boundary edges stays the same. Faces with five sides are split before and
        /// after the growth. If a count check fails it returns false, and the faces already added
        /// stay in the area.
        /// </summary>
        internal bool ExpandBoundaryEdge(IwFlowTransitionArea fta, IwBoundaryEdge boundaryEdge)
        {
            int numberOfBoundaryEdses=fta.BoundaryEdges.Size;

            // The first poly edge is recorded so that the same side can be found again after the
            // boundary is rebuilt.
            IwPolyEdge firstEdgeOfFaceBoundaryInThisArea=boundaryEdge.EdgesOfBoundary.FirstElement;


            Split5SidedFacesAroundFTAWithBoundaryEdge(fta, boundaryEdge,out bool altered);
            fta.FindCCWBoundaryEdges(10000);

            //get new boundary edge
            IwBoundaryEdge? symmetricBoundaryEdge=null;
            // The boundary list is rebuilt after the splits, so the side is located again by
            // matching its first poly edge rather than by reusing the old object.
            foreach (var edge in fta.BoundaryEdges)
            {
                IwPolyEdge edge2=edge.EdgesOfBoundary[0];
                if (firstEdgeOfFaceBoundaryInThisArea==edge2)
                {
                    symmetricBoundaryEdge=edge;
                    break;
                }
            }
            if (symmetricBoundaryEdge==null)
            {
                IwAssert.Fails();
                return false;
            }
            boundaryEdge=symmetricBoundaryEdge;


            // Each face across the located side joins the area, which pushes that side outward by
            // one row of faces.
            foreach (var edge in boundaryEdge.EdgesOfBoundary)
            {
                IwPolyFace face=edge.Radial.PolyFace;

                fta.AddFace(face);
            }

            Split5SidedFacesInFTA(fta, true, out bool altered2);
            fta.FindCCWBoundaryEdges(10000);
            // A changed count means the growth altered how many sides the area has, for example a
            // four-sided area becoming five-sided. This first check fails without an assertion.
            if (numberOfBoundaryEdses!=fta.BoundaryEdges.Size)
            {
                return false;
            }

            // A second split-and-check pass follows. A mismatch here asserts as well as returning
            // false.
            Split5SidedFacesInFTA(fta, true, out altered2);
            fta.FindCCWBoundaryEdges(10000);
            if (numberOfBoundaryEdses!=fta.BoundaryEdges.Size)
            {
                IwAssert.Fails("ExpandBoundaryEdge");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects the distinct faces on the far side of the given edges. Edges with no radial, or
        /// whose radial has no face, add nothing, and a face that touches several of the edges
        /// appears once.
        /// </summary>
        internal HashSet<IwPolyFace> GetFacesOutsideEdgesOfFTABoundaryEdge(IwFlowTransitionArea fta, IwTArray<IwPolyEdge> edgesOfBoundary)
        {
            HashSet<IwPolyFace> faces=new HashSet<IwPolyFace>();

            foreach (IwPolyEdge edge in edgesOfBoundary)
            {
                IwPolyEdge? nbrEdge=edge.Radial;

                if (nbrEdge != null)
                {
                    IwPolyFace? face=nbrEdge.PolyFace;

                    if (face != null)
                    {
                        faces.Add(face);
                    }
                }
            }
            return faces;
        }

        /// <summary>
        /// Does the same as GetFacesOutsideEdgesOfFTABoundaryEdge over every edge of every current
        /// boundary edge of fta, so the result is only as current as the last FindCCWBoundaryEdges
        /// call.
        /// </summary>
        internal HashSet<IwPolyFace> GetFacesOutsideEdgesOfFTA(IwFlowTransitionArea fta)
        {
            HashSet<IwPolyFace> faces=new HashSet<IwPolyFace>();

            foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
            {
                foreach (IwPolyEdge edge in boundaryEdge.EdgesOfBoundary)
                {
                    IwPolyEdge? nbrEdge=edge.Radial;

                    if (nbrEdge != null)
                    {
                        IwPolyFace? face=nbrEdge.PolyFace;

                        if (face != null)
                        {
                            faces.Add(face);
                        }
                    }
                }
            }
            return faces;
        }
        #endregion
    }
}
