/*
 * Groups and merges regions of a quad mesh on the way to NURBS surfaces. Around each high-valence
 * vertex, the faces reached ring by ring through mesh marks become one frozen composite face. Edge
 * chains are traced forward and back from a start edge until a loop, a ratio break or a dead end.
 * Pairs of four-sided quad-patch composite faces that share one side are merged in repeated passes
 * until none is left. Corner face groups whose combined normal map spans more than 90 degrees are
 * tagged for interior fillets, and a stepwise tracer grows several edge traces one edge per call
 * against shared sets of used edges and vertices.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    public partial class IwQuadMeshToNurbs : IwMeshToNurbs
    {
        #region Internal methods

        /// <summary>
        /// Finds each vertex whose valence exceeds minValenceToFix and gathers the faces around it,
        /// up to numberRingsToExpand rings out, into one frozen composite face flagged as
        /// containing high valence. Edges are marked as they are visited, and the outer scan skips
        /// marked edges, so an edge taken by one region never starts another. For example, with
        /// minValenceToFix 4, a five-valent start vertex triggers a region.
        /// </summary>
        internal void FixupHighValenceVertices(int minValenceToFix, int numberRingsToExpand)
        {
            // make a pass to see if there are any high valence vertices
            OrigMesh.NewMark();
            IwTArray<IwPolyEdge> unMarkedEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> incidentEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> activeVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> addtionalVertices = new IwTArray<IwPolyVertex>();
            // Faces collected for the current region; cleared after each region whether or not
            // they became a composite face.
            IwTArray<IwPolyFace> polyFacesToFreeze = new IwTArray<IwPolyFace>();

            OrigMesh.GetPolyEdges(unMarkedEdges);
            foreach (IwPolyEdge edge in unMarkedEdges)
            {
                if (edge.IsMarked() == false)
                {
                    IwPolyEdge currEdge = edge;

                    // Only the edge's start vertex is tested, so a high-valence vertex is reached
                    // through any unmarked edge that starts at it.
                    if (currEdge != null && ExtensionMethodsMeshToNurbs.Attr(currEdge.StartVertex).valence > minValenceToFix)
                    {
                        // found high valence vertex, trace composite quad face
                        IwPolyVertex highValenceVertex = edge.StartVertex;
                        highValenceVertex.Mark();

                        activeVertices.ReSet();
                        activeVertices.Add(highValenceVertex);
                        // Each pass turns the current ring of vertices into the next: both ends of
                        // every accepted edge become the active set, so vertices can repeat, but
                        // their marked edges are skipped on later rings.
                        for (int rings = 0; rings < numberRingsToExpand; rings++)
                        {
                            addtionalVertices.ReSet();
                            foreach (IwPolyVertex vertex in activeVertices)
                            {
                                vertex.GetPolyEdges(incidentEdges);
                                int markedCount = 0;
                                foreach (var inEdge in incidentEdges)
                                {
                                    if (inEdge.IsMarked())
                                        markedCount++;
                                }
                                // Rings 0 to 3 always expand; from ring 4 on, a vertex grows only
                                // if at least four of its incident edges are already marked. With
                                // numberRingsToExpand 6, for example, only rings 4 and 5 use the
                                // marked-count test.
                                if (rings <= 3 || markedCount >= 4)
                                {
                                    foreach (var inEdge in incidentEdges)
                                    {
                                        if (inEdge.IsMarked() == false)
                                        {
                                            // The edge is marked before its face is tested, so a
                                            // rejected edge is not tried again from another
                                            // vertex.
                                            inEdge.Mark();
                                            IwPolyFace face = inEdge.PolyFace;
                                            // A face with more than nine edges joins only if it is
                                            // already marked, so such large faces stop the growth.
                                            if (face.IsMarked() == true || face.GetNumberOfPolyEdges() <= 9)
                                            {
                                                // add vertices of this edge for next ring
                                                if (inEdge.Radial != null)
                                                {
                                                    IwPolyFace radialFace = inEdge.Radial.PolyFace;
                                                    // Skips an edge whose neighbour across it is an
                                                    // unmarked face of more than nine edges, leaving
                                                    // that face out of the region and not growing past
                                                    // it.
                                                    if (radialFace.IsMarked() == false && radialFace.GetNumberOfPolyEdges() > 9)
                                                    {
                                                        continue;
                                                    }
                                                }
                                                {
                                                    if (face.IsMarked() == false)
                                                    {
                                                        face.Mark();
                                                        polyFacesToFreeze.Add(face);
                                                    }
                                                    if (inEdge.Radial != null)
                                                    {
                                                        IwPolyFace radialFace = inEdge.Radial.PolyFace;
                                                        if (radialFace.IsMarked() == false)
                                                        {
                                                            radialFace.Mark();
                                                            polyFacesToFreeze.Add(radialFace);
                                                        }
                                                    }

                                                    addtionalVertices.Add(inEdge.StartVertex);
                                                    addtionalVertices.Add(inEdge.EndVertex);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            activeVertices.ReSet();
                            activeVertices.Append(addtionalVertices);
                        }
                        // A lone face is left as it is; only two or more faces make a composite.
                        if (polyFacesToFreeze.Size > 1)
                        {
                            IwMTNCompositeFace mtnHighValenceFace = new IwMTNCompositeFace(this);
                            mtnHighValenceFace.AddFacesToComposite(polyFacesToFreeze);
                            mtnHighValenceFace.ContainedHighValence = true;
                            mtnHighValenceFace.Frozen = true;
                        }
                        polyFacesToFreeze.ReSet();
                    }
                }
            }
        }

        /// <summary>
        /// Builds an ordered chain of edges through startOfTrace. It first extends the end with
        /// FindCCWTracedEdge2, then the front with FindCWTracedEdge2, so tracedEdges runs from the
        /// CW end to the CCW end. Each direction stops when the finder returns false, when the next
        /// step breaks the max SubD transition edge ratio, or when the edge was already taken,
        /// which ends a closed loop after one lap.
        /// </summary>
        internal void GetConnectedTraceEdges(IwPolyEdge startOfTrace, IwTArray<IwPolyEdge> tracedEdges, bool stopWhenHitMarks)
        {
            tracedEdges.ReSet();
            tracedEdges.Add(startOfTrace);
            // Holds every traced edge together with its radial, so reaching the same mesh edge
            // from either side counts as already traced.
            Dictionary<IwPolyEdge, IwPolyEdge> cachedPolyEdges = new Dictionary<IwPolyEdge, IwPolyEdge>();
            cachedPolyEdges.Add(startOfTrace, startOfTrace);
            if (startOfTrace.Radial != null)
                cachedPolyEdges.Add(startOfTrace.Radial, startOfTrace.Radial);

            IwPolyEdge edgeToAdd;
            while (FindCCWTracedEdge2(tracedEdges.LastElement, stopWhenHitMarks, out edgeToAdd))
            {
                if (EdgesViolateMaxSubDTransitionEdgeRatio(tracedEdges.LastElement, edgeToAdd))
                    break;
                if (cachedPolyEdges.ContainsKey(edgeToAdd))
                    break;

                cachedPolyEdges.Add(edgeToAdd, edgeToAdd);
                if (edgeToAdd.Radial != null)
                    cachedPolyEdges.Add(edgeToAdd.Radial, edgeToAdd.Radial);
                tracedEdges.Add(edgeToAdd);
            }
            // Prepends with AddToStart, so the first element stays the CW end of the chain.
            while (FindCWTracedEdge2(tracedEdges.FirstElement, stopWhenHitMarks, out edgeToAdd))
            {
                if (EdgesViolateMaxSubDTransitionEdgeRatio(tracedEdges.FirstElement, edgeToAdd))
                    break;
                if (cachedPolyEdges.ContainsKey(edgeToAdd))
                    break;

                cachedPolyEdges.Add(edgeToAdd, edgeToAdd);
                if (edgeToAdd.Radial != null)
                    cachedPolyEdges.Add(edgeToAdd.Radial, edgeToAdd.Radial);
                tracedEdges.AddToStart(edgeToAdd);
            }
        }

        /// <summary>
        /// True only when the edge's face and the face across it both have exactly four edges; a
        /// boundary edge with no radial gives false.
        /// </summary>
        internal static bool IsEdgeBetweenTwoQuads(IwPolyEdge edgeToTest)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            edgeToTest.PolyFace.GetPolyEdges(edges);
            if (edges.Size != 4)
                return false;
            IwPolyEdge radialEdge = edgeToTest.Radial;
            if (radialEdge == null)
                return false;
            // The same array is refilled for the radial face.
            radialEdge.PolyFace.GetPolyEdges(edges);
            if (edges.Size != 4)
                return false;

            return true;
        }

        /// <summary>
        /// Merges two Quadpatch composite faces across a shared composite edge when each face has
        /// exactly four sides, the shared side ends at valence-4 vertices, the faces touch along
        /// only that side, and no poly edge on either side breaks the max SubD transition ratio.
        /// </summary>
        internal void MergeSquareSubDFacesWithSharedCompositeEdge()
        {
            IwTArray<IwMTNCompositeEdge> compositeEdges = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwMTNCompositeEdge> orderedCmpEdgesFace1 = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            bool done = false;
            // Passes repeat until one goes through every composite edge without merging two faces.
            while (done == false)
            {
                GetCompositeEdges(compositeEdges);
                done = true;
                foreach (IwMTNCompositeEdge cmpEdge in compositeEdges)
                {
                    if (cmpEdge.GetMyPolyEdgeCount() == 0)
                        continue;
                    IwMTNCompositeEdge cmpRadial = cmpEdge.GetRadialCompositeEdge();
                    if (cmpRadial == null)
                        continue;

                    if (cmpEdge.GetCompositeFace().ShapeType != IwMTNFaceShapeType.Quadpatch)
                        continue;
                    if (cmpRadial.GetCompositeFace().ShapeType != IwMTNFaceShapeType.Quadpatch)
                        continue;

                    // Both ends of the shared side must have valence 4, or the pair is skipped.
                    int valence1 = ExtensionMethodsMeshToNurbs.Attr(cmpEdge.GetFirstPolyEdge().StartVertex).valence;
                    int valence2 = ExtensionMethodsMeshToNurbs.Attr(cmpEdge.GetLastPolyEdge().EndVertex).valence;
                    if (valence1 != 4 || valence2 != 4)
                        continue;

                    IwMTNCompositeFace cmpFace1 = cmpEdge.GetCompositeFace();
                    // The same array is refilled for the second face; only its size is checked.
                    cmpFace1.GetOrderdCompositeEdges(orderedCmpEdgesFace1, false);
                    if (orderedCmpEdgesFace1.Size != 4)
                        continue;

                    IwMTNCompositeFace cmpFace2 = cmpRadial.GetCompositeFace();
                    cmpFace2.GetOrderdCompositeEdges(orderedCmpEdgesFace1, false);
                    if (orderedCmpEdgesFace1.Size != 4)
                        continue;

                    // If the sides next to the shared one, at either end, also border face2, the
                    // two faces touch along more than one side, and the pair is skipped.
                    IwMTNCompositeEdge cmpRadialCCW = cmpEdge.GetCCWCompositeEdge().GetRadialCompositeEdge();
                    if (cmpRadialCCW != null && cmpRadialCCW.GetCompositeFace() == cmpFace2)
                        continue;
                    IwMTNCompositeEdge cmpRadialCW = cmpEdge.GetCWCompositeEdge().GetRadialCompositeEdge();
                    if (cmpRadialCW != null && cmpRadialCW.GetCompositeFace() == cmpFace2)
                        continue;

                    //Check that no edge of either side breaks a max transition rule
                    cmpEdge.GetOriginalPolyEdges(polyEdges);
                    // One flagged poly edge on either side is enough to keep the faces apart.
                    bool violateMaxTransRule = false;
                    foreach (var polyEdge in polyEdges)
                    {
                        var edgeExten = ExtensionMethodsMeshToNurbs.Attr(polyEdge);
                        if (edgeExten.violatesMaxSubDTransitionEdgeRatio)
                            violateMaxTransRule = true;
                    }
                    if (violateMaxTransRule)
                        continue;

                    cmpRadial.GetOriginalPolyEdges(polyEdges);
                    foreach (var polyEdge in polyEdges)
                    {
                        var edgeExten = ExtensionMethodsMeshToNurbs.Attr(polyEdge);
                        if (edgeExten.violatesMaxSubDTransitionEdgeRatio)
                            violateMaxTransRule = true;
                    }
                    if (violateMaxTransRule)
                        continue;

                    bool twoCompositeFacesMerged;
                    IwMTNCompositeFace mergedCompositeFace;
                    DeleteSharedCompositeEdge(cmpEdge, out twoCompositeFacesMerged, out mergedCompositeFace);
                    if (twoCompositeFacesMerged == true)
                        done = false;
                    // A merge that leaves other than four composite edges is marked Unknown, so
                    // later passes no longer take it as a Quadpatch.
                    if (mergedCompositeFace.CompositeEdges.Size != 4)
                    {
                        mergedCompositeFace.ShapeType = IwMTNFaceShapeType.Unknown;
                        IwAssert.Message("Merging produces non quad");
                    }
                    else
                        mergedCompositeFace.ShapeType = IwMTNFaceShapeType.Quadpatch;
                    // The merge changed the composite edges, so the pass restarts with fresh ones.
                    if (twoCompositeFacesMerged)
                        break;
                }
            }
        }

        /// <summary>
        /// Combines the normal maps of the given faces in a new composite face and reads the extent
        /// of that map's domain. If either side of the domain diagonal exceeds 90 degrees in
        /// radians (about 1.5708), every given face is set to FilletEdgeInterior. For example, a
        /// span of 2.0 by 0.5 counts as sharp and 1.2 by 1.2 does not.
        /// </summary>
        internal void ProcessCornerFaces(IwTArray<IwMTNCompositeFace> adjacentCFaces)
        {
            IwMTNCompositeFace cmpFace = new IwMTNCompositeFace(this);
            cmpFace.AddCompositeFacesToNormalMaps(adjacentCFaces);
            IwExtent2d faceBounds = cmpFace.surfaceNormalMap.Domain;
            IwVector2d diagonalVector = faceBounds.DiagonalVector;
            bool sharpCorners = false;
            if (diagonalVector.x > IwMath.DegreesToRadians(90) || diagonalVector.y > IwMath.DegreesToRadians(90))
                sharpCorners = true;
            if (sharpCorners)
            {
                foreach (IwMTNCompositeFace adjacentFace in adjacentCFaces)
                {
                    adjacentFace.FilletType = IwMTNQuadFilletType.FilletEdgeInterior;
                }
            }
        }

        /// <summary>
        /// Advances each live trace by one edge. A trace that CanGetCCWTrace can extend, given the
        /// used edges and vertices, gets the next edge appended and sets addedSome. A trace that
        /// cannot is closed, and its last end vertex goes into usedVertices. Traces run in index
        /// order, so later traces in the same call already see a vertex added by an earlier one. A
        /// caller can repeat until addedSome comes back false.
        /// </summary>
        internal static void TraceOneLevel(
            IwTArray<IwTArray<IwPolyEdge>> traces,
            IwTArray<bool> traceIsLive, HashSet<IwPolyEdge> usedEdges, HashSet<IwPolyVertex> usedVertices, out bool addedSome)
        {
            addedSome = false;
            for (int i = 0; i < traces.Size; i++)
            {
                if (traceIsLive[i] == true)
                {
                    IwTArray<IwPolyEdge> currTrace = traces[i];
                    IwPolyEdge nextEdge = null;
                    if (CanGetCCWTrace(currTrace.LastElement, usedEdges, usedVertices, out nextEdge))
                    {
                        currTrace.Add(nextEdge);
                        addedSome = true;
                    }
                    else
                    {
                        if (usedVertices.Contains(currTrace.LastElement.EndVertex) == false)
                            usedVertices.Add(currTrace.LastElement.EndVertex);
                        traceIsLive[i] = false;
                    }
                }
            }
        }

        #endregion
    }
}
