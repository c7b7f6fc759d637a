/*
 * Groups polygon faces of the original mesh into composite faces around irregular vertices, traces
 * chains of polygon edges in both directions, merges neighbouring quad patches and adjusts fillet
 * and trace state. Both face-gathering methods seed from unmarked edges whose start vertex has an
 * irregular valence, grow outward ring by ring from that vertex and build a frozen composite face
 * from the collected faces. Edge, vertex and face marks on OrigMesh are the shared state: an edge
 * marked during one growth is never a seed or expanded again, and a face marked once joins only
 * one composite. The remaining methods work on composite edges and on edge traces built elsewhere
 * in the converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    public partial class IwQuadMeshToNurbs : IwMeshToNurbs
    {
        /// <summary>
        /// Repeats full passes over the mesh edges until a pass builds no composite face. After
        /// each composite is built the pass is abandoned and a fresh edge list is fetched, since
        /// the new composite changes what later seeds would collect.
        /// </summary>
        internal void FindCreatableQuadCompositeFaces() // experiment for converting to quad surfaces using the fact that a valance 4 vertex is one that only has quad edges
        {
            int mark = OrigMesh.NewMark();

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> bodyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> innerEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> currentVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> nextVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

            // The loop ends only when a whole pass over the edges finishes without building a
            // composite; a build clears this flag and breaks out of the pass.
            bool allFacesAreQuadded = false;

            while (!allFacesAreQuadded)
            {
                allFacesAreQuadded = true;
                OrigMesh.GetPolyEdges(edges);
                foreach (IwPolyEdge tempEdge in edges)
                {                  
                    // Edges marked by an earlier growth are skipped, so each edge starts or joins
                    // at most one growth.
                    if (!tempEdge.IsMarked())
                    {
                        {                          
                            IwPolyEdge initialEdge = tempEdge;
                            // Only vertices whose valence is not 4 start a growth; a valence-3
                            // vertex grows three rings and any other valence (for example 5) grows
                            // a single ring, which collects just the fan of faces around it.
                            if (initialEdge.StartVertex.Attr().valence != 4)
                            {
                                int numberOfFanDepthsToTravel = 1;
                                if (initialEdge.StartVertex.Attr().valence == 3)
                                {
                                    numberOfFanDepthsToTravel = 3;
                                }

                                // The seed vertex is the only member of the first ring, and the
                                // edge and face lists are cleared so each seed gathers its own
                                // set.
                                IwPolyVertex newVertex2 = initialEdge.StartVertex;
                                newVertex2.Mark();
                                currentVertices.ReSet();
                                currentVertices.Add(newVertex2);
                                bodyEdges.ReSet();
                                faces.ReSet();

                                // Each pass of this loop turns the current ring of vertices into
                                // the next ring, made of the endpoints of every edge it newly
                                // marks.
                                for (int i1 = 0; i1 < numberOfFanDepthsToTravel; i1++)
                                {
                                    nextVertices.ReSet();

                                    foreach (IwPolyVertex tempVertex in currentVertices)
                                    {
                                        tempVertex.GetPolyEdges(innerEdges);

                                        // Counts how many of this vertex's edges are already
                                        // marked, which decides whether it may keep growing in the
                                        // later rings.
                                        int numberOfMarkedEdges = 0;


                                        foreach (IwPolyEdge innerEdge in innerEdges)
                                        {
                                            if (innerEdge.IsMarked())
                                            {
                                                numberOfMarkedEdges++;
                                            }
                                        }

                                        // From the third ring on (i1 of 2 or more) a vertex
                                        // expands only if at least four of its edges are already
                                        // marked. This reach is only possible for valence-3 seeds,
                                        // because other seeds run a single ring.
                                        if ((i1 > 1) && (numberOfMarkedEdges < 4))
                                        {
                                            continue;
                                        }

                                        foreach (IwPolyEdge innerEdge in innerEdges)
                                        {
                                            // Only unmarked edges are taken, so an edge shared by
                                            // two ring vertices is processed once; marking it here
                                            // also stops it from seeding a later growth.
                                            if (!innerEdge.IsMarked())
                                            {
                                                innerEdge.Mark();
                                                bodyEdges.Add(innerEdge);
                                                IwPolyFace face = innerEdge.PolyFace;

                                                face.GetPolyEdges(faceEdges);

                                                // Only faces with exactly four edges are collected,
                                                // and marking them keeps a face from being added
                                                // twice or claimed by another seed.
                                                if (faceEdges.Size == 4)
                                                {
                                                    if (!face.IsMarked())
                                                    {
                                                        face.Mark();
                                                        faces.Add(face);
                                                    }
                                                }

                                                // A null radial means a boundary edge with a face on
                                                // one side only, so only the edge's own face is
                                                // checked.
                                                if (innerEdge.Radial != null)
                                                {
                                                    IwPolyFace face2 = innerEdge.Radial.PolyFace;

                                                    face2.GetPolyEdges(faceEdges);

                                                    if (faceEdges.Size == 4)
                                                    {
                                                        if (!face2.IsMarked())
                                                        {
                                                            face2.Mark();
                                                            faces.Add(face2);
                                                        }
                                                    }
                                                }

                                                // AddUnique keeps each vertex once in the next ring;
                                                // the current vertex is usually one of these
                                                // endpoints and comes back in the next ring.
                                                bool ok1 = nextVertices.AddUnique(innerEdge.StartVertex);
                                                bool ok2 = nextVertices.AddUnique(innerEdge.EndVertex);
                                            }
                                        }//end of inner edges prep
                                    }//end of tempvertex loop
                                    // The next ring becomes the current ring; nextVertices is
                                    // cleared at the top of the following pass.
                                    currentVertices.ReSet();
                                    int apd = currentVertices.Append(nextVertices);
                                }//end of vertex expansion for loop

                                // A single collected face is not enough for a composite, and in
                                // that case the scan moves on to the next edge. Its faces stay
                                // marked and cannot join a later composite.
                                if (faces.Size > 1)
                                {
                                    IwMTNCompositeFace quadFace = new IwMTNCompositeFace(this);

                                    quadFace.AddFacesToComposite(faces);

                                    bodyEdges.ReSet();
                                    // bodyEdges is cleared and refilled with the edges lying
                                    // between adjacent collected faces, replacing the list of
                                    // edges marked during the growth.
                                    quadFace.FindInteriorEdgesOfAdjFaces(faces, bodyEdges);

                                    IwVector3d aveNormal = IwPolyFace.CalculateAveNormalOfFaces(faces);

                                    // The new composite is frozen with an Unknown shape type.
                                    quadFace.Frozen = true;
                                    quadFace.ShapeType = IwMTNFaceShapeType.Unknown;

                                    // Clearing the flag forces another full pass, and the break
                                    // drops the current edge list, which the new composite has
                                    // made stale.
                                    allFacesAreQuadded = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes a single pass over the mesh edges, seeding at start vertices whose valence is
        /// strictly greater than minValence and growing tolerateLowValenceInTraceIn rings from
        /// each. A depth of zero collects nothing, so no composite is built. Unlike the quad-only
        /// search, faces of any size up to nine edges are collected, and each composite built is
        /// flagged as containing a high-valence vertex.
        /// </summary>
        internal void FindCreatableHighValenceQuadCompositeFace(int minValence, int tolerateLowValenceInTraceIn)
        {
            int mark = OrigMesh.NewMark();

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> innerEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> currentVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> nextVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

            int numberOfDepthsToTravel = tolerateLowValenceInTraceIn;

            // The edge list is fetched once, and no restart happens after a composite is built, so
            // edges marked during one growth are simply skipped later in the same pass.
            OrigMesh.GetPolyEdges(edges);
            foreach (IwPolyEdge tempEdge in edges)
            {
                if (!tempEdge.IsMarked())
                {
                    {
                        IwPolyEdge initialEdge = tempEdge;

                        if (initialEdge != null)
                        {
                            // The comparison is strict: with minValence 4, a valence-5 vertex
                            // seeds and a valence-4 vertex does not.
                            if (initialEdge.StartVertex.Attr().valence > minValence)
                            {
                                IwPolyVertex newVertex2 = initialEdge.StartVertex;
                                newVertex2.Mark();

                                currentVertices.ReSet();
                                currentVertices.Add(newVertex2);

                                for (int i1 = 0; i1 < numberOfDepthsToTravel; i1++)
                                {
                                    nextVertices.ReSet();

                                    foreach (IwPolyVertex tempVertex in currentVertices)
                                    {
                                        tempVertex.GetPolyEdges(innerEdges);

                                        int numberOfMarkedEdges = 0;

                                        foreach (IwPolyEdge innerEdge in innerEdges)
                                        {
                                            if (innerEdge.IsMarked())
                                            {
                                                numberOfMarkedEdges++;
                                            }
                                        }

                                        // Ring filtering starts later than in the quad-only
                                        // search: from the fifth ring on (i1 of 4 or more), a
                                        // vertex expands only if at least four of its edges are
                                        // already marked.
                                        if ((i1 > 3) && (numberOfMarkedEdges < 4))
                                        {
                                            continue;
                                        }

                                        foreach (IwPolyEdge innerEdge in innerEdges)
                                        {
                                            // The edge is marked before the face-size checks, so
                                            // an edge rejected below still counts as used and will
                                            // not seed or be revisited.
                                            if (!innerEdge.IsMarked())
                                            {
                                                innerEdge.Mark();

                                                IwPolyFace face = innerEdge.PolyFace;

                                                // An unmarked face with more than nine edges stops
                                                // growth across this edge. For example, an edge
                                                // bordering an unmarked 12-edge face contributes no
                                                // faces and no vertices to the next ring. A face
                                                // already marked passes whatever its size.
                                                if (!face.IsMarked() && (face.GetNumberOfPolyEdges() > 9))
                                                {
                                                    continue;
                                                }

                                                if (innerEdge.Radial != null)
                                                {
                                                    IwPolyFace face2 = innerEdge.Radial.PolyFace;

                                                    // A large unmarked face on the radial side rejects
                                                    // the whole edge, so the edge's own face is not
                                                    // collected through this edge either.
                                                    if (!face2.IsMarked() && (face2.GetNumberOfPolyEdges() > 9))
                                                    {
                                                        continue;
                                                    }
                                                }

                                                // Each face is marked when added, so a face reached
                                                // through several of its edges is added only once.
                                                if (!face.IsMarked())
                                                {
                                                    face.Mark();
                                                    faces.Add(face);
                                                }

                                                if (innerEdge.Radial != null)
                                                {
                                                    IwPolyFace face2 = innerEdge.Radial.PolyFace;

                                                    if (!face2.IsMarked())
                                                    {
                                                        face2.Mark();
                                                        faces.Add(face2);
                                                    }
                                                }

                                                // Plain Add is used, so a vertex can appear more
                                                // than once in the next ring. A repeated visit finds
                                                // its already processed edges marked and does no new
                                                // work on them.
                                                nextVertices.Add(innerEdge.StartVertex);
                                                nextVertices.Add(innerEdge.EndVertex);
                                            }
                                        }//end of inner edges prep
                                    }//end of tempvertex loop

                                    currentVertices.ReSet();
                                    int apd = currentVertices.Append(nextVertices);
                                }//end of vertex expansion for loop


                                // At least two faces are needed for a composite. The new composite
                                // is flagged as containing a high valence and frozen, and the face
                                // list is cleared after every seed whether or not a composite was
                                // built.
                                if (faces.Size > 1)
                                {
                                    IwMTNCompositeFace quadFace = new IwMTNCompositeFace(this);

                                    quadFace.AddFacesToComposite(faces);

                                    quadFace.ContainedHighValence = true;

                                    quadFace.Frozen = true;
                                }

                                faces.ReSet();
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Replaces the contents of edgeTrace with a chain of polygon edges through edgeIn. The
        /// chain is first extended at its end by repeated counter-clockwise steps and then at its
        /// start by repeated clockwise steps. The result is ordered from the clockwise end to the
        /// counter-clockwise end, with edgeIn somewhere inside it. followingHighSide is passed
        /// unchanged to both step finders.
        /// </summary>
        internal void TraceFromENone(IwPolyEdge edgeIn, IwTArray<IwPolyEdge> edgeTrace, bool followingHighSide) // considering the input edge to have no mates find the extent of the quad edge isoparm
        {
            edgeTrace.ReSet();
            edgeTrace.Add(edgeIn);

            // Used as a set of visited edges. Each accepted edge and its radial partner are
            // entered, so a trace that loops around or comes back along the other half of an edge
            // stops there.
            Dictionary<IwPolyEdge, IwPolyEdge> traceHash = new Dictionary<IwPolyEdge, IwPolyEdge>();

            traceHash.Add(edgeIn, edgeIn);

            if (edgeIn.Radial != null)
            {
                traceHash.Add(edgeIn.Radial, edgeIn.Radial);
            }

            // Extension in this direction stops when no further edge is found, when the step
            // between the last edge and the candidate breaks the maximum subdivision transition
            // edge ratio, or when the candidate is already in the trace.
            while (FindCCWTracedEdge2(edgeTrace.LastElement, followingHighSide, out IwPolyEdge test))
            {
                if ((this.EdgesViolateMaxSubDTransitionEdgeRatio(edgeTrace.LastElement, test)) || (traceHash.ContainsKey(test)))
                {
                    break;
                }
                else
                {
                    traceHash.Add(test, test);

                    if (test.Radial != null)
                    {
                        traceHash.Add(test.Radial, test.Radial);
                    }

                    edgeTrace.Add(test);
                }
            }

            // Extension then runs the other way from the first element. It shares the same visited
            // set, so the clockwise walk also stops when it meets an edge taken by the
            // counter-clockwise walk.
            while (FindCWTracedEdge2(edgeTrace.FirstElement, followingHighSide, out IwPolyEdge test))
            {
                if ((this.EdgesViolateMaxSubDTransitionEdgeRatio(edgeTrace.FirstElement, test)) || (traceHash.ContainsKey(test)))
                {
                    break;
                }
                else
                {
                    traceHash.Add(test, test);

                    if (test.Radial != null)
                    {
                        traceHash.Add(test.Radial, test.Radial);
                    }

                    edgeTrace.AddToStart(test);
                }
            }
        }


        /// <summary>
        /// Returns true only when the edge's own face and the face across its radial both have
        /// exactly four edges. A boundary edge with no radial, or any edge touching a triangle or
        /// n-gon, returns false. Each call allocates a temporary edge array, and the radial is
        /// checked only after the own face passes.
        /// </summary>
        internal static bool IsQuadCompositeEdge(IwPolyEdge edgeIn) // for finding isoparms of quad surfaces
        {
            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();

            edgeIn.PolyFace.GetPolyEdges(newEdges);

            if (newEdges.Size != 4)
            {
                return false;
            }

            IwPolyEdge radial = edgeIn.Radial;

            if (radial == null)
            {
                return false;
            }

            radial.PolyFace.GetPolyEdges(newEdges);

            if (newEdges.Size != 4)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Merges pairs of adjacent quad patches by deleting the composite edge they share, and
        /// repeats until a full pass deletes nothing. redo is set to true at the start of each pass
        /// and cleared only after a successful deletion, so the loop exits after a pass that
        /// changes nothing.
        /// </summary>
        internal void FindCompositeEdgesAndExtendNonQuadRegions() // isparms of quad regions might cross tri-valence faces and because of that we may be unable to extend the quad patches
        {
            IwTArray<IwMTNCompositeEdge> edges = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwMTNCompositeFace> containedFaces = new IwTArray<IwMTNCompositeFace>();
            IwTArray<IwMTNCompositeEdge> faceEdges = new IwTArray<IwMTNCompositeEdge>();


            IwTArray<IwPolyEdge> quadEdges = new IwTArray<IwPolyEdge>();

            bool redo = false;


            while (!redo)
            {
                this.GetCompositeEdges(edges);

                redo = true;

                foreach (IwMTNCompositeEdge edge in edges)
                {

                    // Empty composite edges are skipped, since their first and last polygon edges
                    // are read below. Edges without a matching radial composite edge lie on a
                    // boundary and cannot be shared.
                    if (edge.GetEdgeCount() != 0)
                    {
                        IwMTNCompositeEdge halfEdge = edge.GetMatchingRadialEdge();

                        if (halfEdge != null)
                        {

                            if (edge.GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
                            {
                                if (halfEdge.GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
                                {
                                    int valenceStart = edge.GetFirstEdge().StartVertex.Attr().valence;
                                    int valenceEnd = edge.GetLastEdge().EndVertex.Attr().valence;

                                    // Both ends of the shared edge must sit on regular valence-4
                                    // vertices, so deleting it does not cut through an irregular
                                    // corner.
                                    if ((valenceStart == 4) && (valenceEnd == 4))
                                    {
                                        edge.GetCompositeFace().GetOrderdCompositeEdges(faceEdges, false);

                                        // Both composite faces must have exactly four ordered
                                        // composite edges. faceEdges is refilled for the second
                                        // face, so only the size is used.
                                        if (faceEdges.Size == 4)
                                        {
                                            // check the halfedge parent face
                                            IwMTNCompositeFace halfFace = halfEdge.GetCompositeFace();

                                            halfFace.GetOrderdCompositeEdges(faceEdges, false);

                                            if (faceEdges.Size == 4)
                                            {
                                                // If the composite edge next to this one on either
                                                // side also borders halfFace, the two patches share
                                                // more than one side, and the pair is left alone.
                                                IwMTNCompositeEdge nextCE = edge.GetCCWNeighbor().GetMatchingRadialEdge();

                                                if ((nextCE == null) || (nextCE.GetCompositeFace() != halfFace))
                                                {
                                                    IwMTNCompositeEdge prevCE = edge.GetCWNeighbor().GetMatchingRadialEdge();

                                                    if ((prevCE == null) || (prevCE.GetCompositeFace() != halfFace))
                                                    {
                                                        edge.CopyEdgesChecked(quadEdges);


                                                        bool hasHighValentOpposite = false;

                                                        // Any polygon edge flagged for breaking the
                                                        // transition edge ratio, on either side of the
                                                        // shared edge, blocks the merge. The second side is
                                                        // checked only when the first is clear.
                                                        foreach (IwPolyEdge polyEdge in quadEdges)
                                                        {
                                                            if (polyEdge.Attr().violatesMaxSubDTransitionEdgeRatio)
                                                            {
                                                                hasHighValentOpposite = true;
                                                            }
                                                        }

                                                        if (!hasHighValentOpposite)
                                                        {
                                                            halfEdge.CopyEdgesChecked(quadEdges);

                                                            foreach (IwPolyEdge polyEdge in quadEdges)
                                                            {
                                                                if (polyEdge.Attr().violatesMaxSubDTransitionEdgeRatio)
                                                                {
                                                                    hasHighValentOpposite = true;
                                                                }
                                                            }

                                                            if (!hasHighValentOpposite)
                                                            {
                                                                // output reports whether the shared edge was
                                                                // deleted, and quadIwFaceStart is the composite face
                                                                // that results.
                                                                this.DeleteSharedCompositeEdge(edge, out bool output, out IwMTNCompositeFace quadIwFaceStart);

                                                                if (output)
                                                                {
                                                                    redo = false;
                                                                }

                                                                // A merged face is expected to have four composite
                                                                // edges. It becomes a Quadpatch when it does, and is
                                                                // otherwise demoted to Unknown with an assertion
                                                                // message.
                                                                if (quadIwFaceStart.compositeEdges.Size != 4)
                                                                {
                                                                    quadIwFaceStart.ShapeType = IwMTNFaceShapeType.Unknown;
                                                                    IwAssert.Message("should be 4");
                                                                }
                                                                else
                                                                {
                                                                    quadIwFaceStart.ShapeType = IwMTNFaceShapeType.Quadpatch;
                                                                }

                                                                // After a deletion the composite edge list is stale,
                                                                // so the pass stops here and the outer loop fetches
                                                                // the edges again.
                                                                if (output)
                                                                {
                                                                    break;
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
                    }
                }
            }
        }


        /// <summary>
        /// Builds a temporary composite face from the normal maps of the contained faces and
        /// measures the spread of the combined normal map's domain. If either diagonal component of
        /// that domain is more than 90 degrees (about 1.5708 in radians), every contained face is
        /// given the interior fillet-edge type. For example, a spread of 2.0 along x marks them
        /// all, while spreads of 1.0 and 1.2 leave them unchanged. With an empty list no face is
        /// changed.
        /// </summary>
        internal void OrthogonalHighValenceIsoParms(IwTArray<IwMTNCompositeFace> containedFaces)
        {
            IwMTNCompositeFace quadFace = new IwMTNCompositeFace(this);

            quadFace.AddCompositeFacesToNormalMaps(containedFaces);

            IwExtent2d normalRange = quadFace.surfaceNormalMap.Domain;

            IwVector2d rangeVector = normalRange.DiagonalVector;

            bool hasHighCurvatureRatio = false;
            if ((rangeVector.x > IwMath.DegreesToRadians(90.0)) || (rangeVector.y > IwMath.DegreesToRadians(90.0)))
            {
                hasHighCurvatureRatio = true;
            }

            if (hasHighCurvatureRatio)
            {
                foreach (IwMTNCompositeFace face in containedFaces)
                {
                    face.FilletType = IwMTNQuadFilletType.FilletEdgeInterior;
                }
            }
        }

        /// <summary>
        /// Tries to extend every trace still flagged as usable by one counter-clockwise edge taken
        /// from the given edge and vertex sets. A trace that cannot be extended has the end vertex
        /// of its last edge added to vertices and is flagged unusable, so later calls skip it.
        /// tracesOk needs at least as many entries as traces. wellFormed comes back true only if at
        /// least one trace gained an edge on this call, and false when none did, including when
        /// every trace is already flagged or the list is empty.
        /// </summary>
        internal void AssureCCWTracesCanBeReversed(IwTArray<IwTArray<IwPolyEdge>> traces, IwTArray<bool> tracesOk, HashSet<IwPolyEdge> polyEdges, HashSet<IwPolyVertex> vertices, out bool wellFormed)
        {
            wellFormed = false;

            for (int i = 0; i < traces.Size; i++)
            {
                if (tracesOk[i])
                {
                    IwTArray<IwPolyEdge> trace = traces[i];

                    IwPolyEdge newEdge = null;


                    // The step always starts from the last edge, so each call adds at most one
                    // edge to each trace, and any new edge goes on the end.
                    if (CanGetCCWTrace(trace.LastElement, polyEdges, vertices, out newEdge))
                    {
                        trace.Add(newEdge);
                        wellFormed = true;
                    }
                    else
                    {
                        // Recording the stuck end vertex in the shared set hands it to later
                        // CanGetCCWTrace calls, including those for the remaining traces in this
                        // same loop.
                        if (!vertices.Contains(trace.LastElement.EndVertex))
                        {
                            bool oka = vertices.Add(trace.LastElement.EndVertex);
                        }
                        tracesOk[i] = false;
                    }
                }
            }
        }

    }



}
