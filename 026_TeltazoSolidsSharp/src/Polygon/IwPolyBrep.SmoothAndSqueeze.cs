namespace Teltazo.SolidsSharp.Polygon
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Collections;
    using System.Collections.Concurrent;
    using Teltazo.SolidsSharp.Core;
    using System.Collections.Generic;
    using Teltazo.SolidsSharp;
    using Teltazo.SolidsSharp.Surface;
    using Teltazo.SolidsSharp.BrepOperations;
    using Teltazo.SolidsSharp.Brep;

    /// <summary>
    /// <para>
    /// A Polygon BREP is a boundary representation that is made up
    /// of planar, polygonal faces where each face is defined by a loop of edges.
    /// </para>
    /// <para>
    /// Polygon BREPs are ordinarily used
    /// when performing mesh-type operations on a Brep-based model,
    /// as in the creation of finite element models.  Polygon BREPs can exist
    /// independently of the Brep models from which they're produced,
    /// or they can contain a pointer to the original (parent) Brep model.
    /// </para>
    /// </summary>
    public partial class IwPolyBrep : IwListOwner, System.Runtime.Serialization.ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Smooths the given vertices by moving each one toward the angle-weighted average of the adjacent edge midpoints.
        /// </summary>
        public void SmoothVertices(IwTArray<IwPolyVertex> vertices, IwSurface optSurface, int smoothingPasses, double stepSize)
        {
            // Holds this pass's new positions so every vertex in a pass is smoothed from the old
            // positions of its neighbours, not from ones already moved earlier in the same pass.
            var updatedPositions = new IwTArray<IwVector3d>();
            updatedPositions.SetSize(vertices.Size);
            // Zero or negative passes leave every vertex where it is.
            for (int pass = 0; pass < smoothingPasses; pass++)
            {
                var edgeStore = new IwTArray<IwPolyEdge>();

                for (int i = 0; i < vertices.Size; i++)
                {
                    var currentVertex = vertices[i];
                    // Seeded with the current point so that skipped vertices (lamina or with no
                    // starting edges) are written back unchanged at the end of the pass.
                    updatedPositions[i] = currentVertex.Point;
                    if (currentVertex.IsLaminaVertex())
                        continue;    // don't smooth lamina vertices (hold steady at edges)

                    //calculate the average midpoints along adjacent faces
                    currentVertex.GetStartingPolyEdges(edgeStore);
                    // A vertex with no starting edges has no neighbours to average; skipping it
                    // also avoids dividing by a zero weight below.
                    if (edgeStore.Size == 0)
                        continue;
                    double sumWeights = 0;
                    IwVector3d sumOfAverageMidpoints = IwVector3d.Zero;
                    for (int j = 0; j < edgeStore.Size; j++)
                    {
                        var edge = edgeStore[j];
                        // compute the angle between the edge and the face boundary in the ccw (positive) orientation
                        var faceNormal = edge.PolyFace.GetNormal(true);
                        // The corner angle at this vertex is the weight, so wide corners pull
                        // harder than narrow ones. For corners of 90, 90 and 180 degrees the
                        // weights are 0.25, 0.25 and 0.5.
                        var positiveCCWAngle = edge.CalculatePositiveCCWAngleDeg(faceNormal);
                        // edge midpoint
                        var edgeMidpoint = (edge.EndPoint + edge.CWPolyEdge.StartPoint) / 2;

                        // update average
                        sumWeights += positiveCCWAngle;
                        // The midpoint is taken between this edge's end and the start of its
                        // clockwise neighbour in the face.
                        sumOfAverageMidpoints += edgeMidpoint * positiveCCWAngle;
                    }
                    
                    // If every corner angle is zero the sum of weights is zero and this division
                    // yields non-finite coordinates.
                    sumOfAverageMidpoints /= sumWeights;
                    // Linear blend between the old point and the weighted average. A step size of
                    // 0 keeps the point, 1 jumps onto the average, and 0.25 moves a quarter of the
                    // way.
                    IwVector3d updatedPosition = currentVertex.Point * (1 - stepSize) + sumOfAverageMidpoints * stepSize;
                        
                    if (optSurface != null)
                    {
                        // Projects the smoothed point onto the optional surface so the vertex
                        // stays on it. If the projection does not succeed, the unprojected point
                        // is kept.
                        optSurface.ClosestPoint(updatedPosition, out var progress, out var _, out var closestUv);
                        if(progress)
                            optSurface.EvaluatePoint(closestUv, out updatedPosition);
                    }

                    updatedPositions[i] = updatedPosition;
                }

                // Positions are committed only after every vertex has been computed, which keeps
                // the result independent of the order of the vertices.
                for (int i = 0; i < vertices.Size; i++)
                {
                    vertices[i].Point = updatedPositions[i];
                }
            }
        }

        /// <summary>
        /// Applies simple Laplacian smoothing to the interior vertices of a face region and returns
        /// the displacement of each moved vertex. With moveVertices false the returned
        /// displacements are computed, but the mesh is left unmoved.
        /// </summary>
        public Dictionary<IwPolyVertex, IwVector3d> SmoothPolygons(
          IwTArray<IwPolyFace> crPolysToSmooth,
          int lSmoothingPasses,
          double dSmoothingStepSize,
          BrepOperations.IwReferenceGeometryContainer refGeo = null,
          bool moveVertices = true,
          bool forceUsingRefGeometry = false)
        {
            Dictionary<IwPolyVertex, IwVector3d> movements = new Dictionary<IwPolyVertex, IwVector3d>();
            IwTArray<IwPolyEdge> aPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> aAllPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> aPolyVertices = new IwTArray<IwPolyVertex>();

            /// Making a hash - just a quick lookup of if something is in the hastable or not
            Hashtable toBeSmoothedHashTable = new Hashtable();
            for (int i = 0; i < crPolysToSmooth.Size; ++i)
            {
                IwPolyFace face = crPolysToSmooth[i];
                // Faces and vertices share one table, so that a single lookup answers both "is
                // this face in the region" and "has this vertex already been visited". Duplicate
                // faces in the input make Add throw.
                toBeSmoothedHashTable.Add(face, face);
            }

            /// Build up the list of poly vertexes that need to be smoothed
            for (int i = 0; i < crPolysToSmooth.Size; ++i)
            {
                crPolysToSmooth[i].GetPolyEdges(aAllPolyEdges);
                for (int j = 0; j < aAllPolyEdges.Size; ++j)
                {
                    IwPolyVertex polyVtx = aAllPolyEdges[j].StartVertex;
                    // Each vertex is visited only once, even though it is reached from every face
                    // that uses it.
                    if (!toBeSmoothedHashTable.ContainsKey(polyVtx))
                    {
                        // If the polyVertex isn't in the hash table, 
                        // then add it to the hash table
                        toBeSmoothedHashTable.Add(polyVtx, polyVtx);
                        // if a vertex touches a face outside the region to be smoothed,
                        // then we should NOT smooth it
                        bool bHasOutsideNeighbors = false;
                        polyVtx.GetStartingPolyEdges(aPolyEdges);
                        for (int k = 0; k < aPolyEdges.Size; ++k)
                        {
                            IwPolyEdge polyEdge = aPolyEdges[k];
                            // Lamina and wire edges do not count as outside neighbours. Only a
                            // real face outside the region pins the vertex.
                            if (!polyEdge.IsLamina() && !polyEdge.IsWire())
                            {
                                if (!toBeSmoothedHashTable.ContainsKey(polyEdge.PolyFace))
                                {
                                    // don't smooth vertices bordering faces outside the region
                                    bHasOutsideNeighbors = true;
                                }
                            }
                        }

                        // Only vertices whose whole fan lies inside the region, and which are not
                        // on an open boundary, are smoothed. This keeps the region's rim fixed so
                        // it still meets the rest of the mesh.
                        if (!bHasOutsideNeighbors)
                        {
                            if(!polyVtx.IsLaminaVertex())
                                aPolyVertices.Add(polyVtx);
                        }
                    }
                }
            }



            // Within a pass, vertices are moved in place, so later vertices see the new positions
            // of earlier ones (Gauss-Seidel style).
            for (int i = 0; i < lSmoothingPasses; i++)
            {
                for (int j = 0; j < aPolyVertices.Size; ++j)
                {
                    IwPolyVertex polyVertex = aPolyVertices[j];
                    polyVertex.GetStartingPolyEdges(aPolyEdges);

                    // A vertex with no starting edges has nothing to average and would divide by
                    // zero below.
                    if (aPolyEdges.Size == 0)
                        continue;


                    IwVector3d cOffsetVector = new IwVector3d(0.0, 0.0, 0.0);
                    int numboundaries = 0;
                    for (int k = 0; k < aPolyEdges.Size; ++k)
                    {
                        IwPolyFace nextPoly = aPolyEdges[k].PolyFace;
                        numboundaries++;
                        cOffsetVector += aPolyEdges[k].EndPoint;
                    }

                    // Plain average of the neighbouring edge end points; cOffsetVector then
                    // becomes the step from the vertex to that average.
                    cOffsetVector /= numboundaries;
                    cOffsetVector -= polyVertex.Point;

                    // For example, with a vertex at the origin, a neighbour average at (1,0,0) and
                    // a step size of 0.5, cPoint is (0.5,0,0).
                    IwVector3d cPoint = polyVertex.Point + (cOffsetVector * dSmoothingStepSize);


                    //check the reference geometry, only move the points within the geometry if necessary.
                    //move it back to a constrained location (a point, a curve, or a face)
                    if (refGeo != null && (forceUsingRefGeometry || polyVertex.IsConstrainedToReference))
                    {
                        //if reference geometry exists, then let's use it.

                        var savedPt = polyVertex.Point;
                        // The search distance is set near double.MaxValue, so the closest
                        // reference point is taken however far away it lies.
                        refGeo.ClosestPoint(cPoint, 1.7976931348623158e+307, out var dist, out var closestPoint, out var cid, null, null);


                        // In this branch the recorded movement is the full displacement from the
                        // saved point to the snapped point. It accumulates over passes but is not
                        // divided by the pass count.
                        if (movements.ContainsKey(polyVertex))
                            movements[polyVertex] += closestPoint - savedPt;
                        else
                            movements.Add(polyVertex, closestPoint - savedPt);
                        // With moveVertices false the vertex stays put, so every later pass
                        // measures its displacement from the same unchanged point.
                        if (moveVertices)
                            polyVertex.Point = closestPoint;
                    }
                    else
                    {
                        //no reference geometry, just move the polyPoints.
                        if (moveVertices)
                            polyVertex.Point = cPoint;
                        // Here each pass adds its step divided by the number of passes, so the
                        // total is the average step per pass rather than the summed displacement.
                        if (movements.ContainsKey(polyVertex))
                            movements[polyVertex] += (dSmoothingStepSize * cOffsetVector) / lSmoothingPasses;
                        else
                            movements.Add(polyVertex, (dSmoothingStepSize * cOffsetVector) / lSmoothingPasses);
                    }
                }
            }

            // Face normals are refreshed after the vertices have moved.
            UpdateNormalInformation(crPolysToSmooth);

            return movements;
        }

        /// <summary>
        /// Opens the mesh along the given edges, then splits every vertex that has become
        /// non-manifold.
        /// </summary>
        public void SplitMeshAtEdges(IwTArray<IwPolyEdge> edgesToSplit)
        {
            foreach (var edge in edgesToSplit)
            {
                // Every edge is made lamina first; only then are the vertices checked, so a vertex
                // shared by several cut edges is split once, based on its final state.
                edge.MakeLaminaAndSplitVertices();
            }

            var vertices = new IwTArray<IwPolyVertex>();
            // Scans every vertex in the mesh, not only those on the cut edges.
            GetPolyVertices(vertices);

            foreach(var vertex in vertices)
            {
                vertex.MakeLaminaAndSplitIfNeeded(null);
            }
        }

        /// <summary>
        /// Repeatedly splits any edge of the face that passes within tolerance of one of the face's
        /// own vertices without ending there. This continues until a full sweep makes no split, and
        /// every created vertex is appended to rNewVertices.
        /// </summary>
        public void SplitEdgesNearVertices(IwPolyFace pFace, double d3DTolerance, IwTArray<IwPolyVertex> rNewVertices)
        {

            IwTArray<IwPolyEdge> aEdgesOld = new IwTArray<IwPolyEdge>();
            bool bStable = false;
            IwVector3d cClosePoint;
            double dParam;
            double dDist;

            // This routine assumes that if a vertex is about to be split, it
            // isn't going to be split twice.  That is, pFace->MakeVertex...
            // will not be called more than once for every vertex. (Actually,
            // it'll be ok if shared edges are split only once by this.)

            while (!bStable)
            {
                bStable = true;
                // The edge list is refreshed at the start of each sweep so that edges created by
                // earlier splits are checked again.
                pFace.GetPolyEdges(aEdgesOld);

                for (int i = 0; i < aEdgesOld.Size; ++i)
                {
                    IwVector3d cVertex = aEdgesOld[i].StartVertex.Point;
                    for (int j = 0; j < aEdgesOld.Size; ++j)
                    {
                        IwPolyEdge pEdge = aEdgesOld[j];

                        pEdge.DropPoint(cVertex, out dParam, out dDist);

                        // if close, split edge
                        if (dDist <= d3DTolerance)
                        {
                            pEdge.EvaluatePoint(dParam, out cClosePoint);
                            double d3DDistStart = cClosePoint.DistanceBetween(pEdge.StartPoint);
                            double d3DDistEnd = cClosePoint.DistanceBetween(pEdge.EndPoint);

                            // The split happens only when the foot point is more than the
                            // tolerance from both ends; a vertex already at an end of the edge
                            // never causes a split, which is what lets the loop end.
                            if (d3DDistStart > d3DTolerance && d3DDistEnd > d3DTolerance)
                            {
                                bStable = false;

                                IwPolyFace pf = pEdge.PolyFace;
                                IwAssert.NotNull(pf);

                                // do split on edge
                                pf.MakeVertexSplitPolyEdge(pEdge,
                                    cClosePoint, out IwPolyEdge pNewEdge, out IwPolyVertex pNewVertex);

                                rNewVertices.Add(pNewVertex);
                                // The new half edge is appended so this same sweep also checks it
                                // against the remaining vertices.
                                aEdgesOld.Add(pNewEdge);
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Removes a vertex that has exactly one or two starting edges, merging the edges on either
        /// side of it back into one. remainingEdge returns the merged edge, or null when there is
        /// none.
        /// </summary>
        public void RemoveVertexUnSplitPolyEdge(IwPolyEdge pEdgeStartingAtSplitVertex, out IwPolyEdge remainingEdge)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            var myVertex = pEdgeStartingAtSplitVertex.StartVertex;

            myVertex.GetStartingPolyEdges(edges);

            IwPolyEdge edge = null, edgeofOtherSide = null;
            // With two starting edges, their radials are the two halves to be glued back together;
            // with one, there is nothing to glue. Any other count throws.
            if (edges.Size == 2)
            {
                edge = edges[0].Radial;
                edgeofOtherSide = edges[1].Radial;
            }
            else if (edges.Size != 1)
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }
            for (int i = 0; i < edges.Size; ++i)
            {
                var currEdge = edges[i];
                // Listeners are told before the edge is unlinked, so they can drop references
                // while the edge is still intact.
                currEdge.Notify(IwNotifyOperation.DestructionNotification, null);

                myVertex.RemovePolyEdge(currEdge);

                currEdge.Unlink();
                IwPolyEdge.Recycle(currEdge);
            }

            if (edge != null && edgeofOtherSide != null)
            {

                // assert that intersection of edgeS->face and edge->face is null
                edge.PolyBrep.GlueSimple(edge, edgeofOtherSide);
            }

            remainingEdge = edge;
            if (remainingEdge == null)
                remainingEdge = edgeofOtherSide;

            // The vertex must have no edges left before it is deleted.
            if (myVertex.EdgeList != null)
            {
                IwAssert.Fails();
            }
            DeleteStandalonePolyVertex(myVertex);

            if (remainingEdge != null)
            {
                IwPolyEdge otherEdge = null;
                // in cases of thin polygons, we may be removing an edge and
                // not leaving any faces between it and its radial.  as a result,
                // we should check that the radial is connected to a face before
                // attempting to grab the next radial edge or delete its face.
                if (remainingEdge.PolyFace != null && remainingEdge.PolyFace.GetNumberOfPolyEdges() == 2)
                {
                    otherEdge = remainingEdge;
                }
                else if (remainingEdge.Radial != null && remainingEdge.Radial.PolyFace != null &&
                  remainingEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 2)
                {
                    otherEdge = remainingEdge.Radial;
                }
                if (otherEdge != null)
                {
                    var leftOverEdge = otherEdge.Radial;
                    // Both outer neighbours are captured before the degenerate face is deleted,
                    // because its edges are gone afterwards.
                    IwPolyEdge leftOverRadial = otherEdge.CCWPolyEdge.Radial;


                    DeletePolyFace(otherEdge.PolyFace, false, true, true);
                    if (leftOverEdge != null && leftOverRadial != null)
                    {
                        // After the face is gone, its two outer lamina neighbours become each
                        // other's only radial, which stitches the gap closed.
                        if (leftOverEdge.IsLamina() && leftOverRadial.IsLamina())
                        {
                            leftOverEdge.m_pNextRadialE = leftOverRadial;
                            leftOverEdge.m_pLastRadialE = leftOverRadial;
                            leftOverRadial.m_pNextRadialE = leftOverEdge;
                            leftOverRadial.m_pLastRadialE = leftOverEdge;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges coplanar faces across the manifold interior edges of the given faces. It then
        /// returns, without duplicates, the faces that own the region's boundary edges.
        /// </summary>
        public IwTArray<IwPolyFace> RemoveInteriorEdges(IEnumerable<IwPolyFace> interiorFaces)
        {

            IwTArray<IwPolyFace> facesWithBadEdges = new IwTArray<IwPolyFace>();
            IwPolyBrep pPolyBrep = this;
            IwTArray<IwPolyEdge> aDeleteEdges = new IwTArray<IwPolyEdge>(32);
            IwTArray<IwPolyEdge> aEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> aBoundaryEdges = new IwTArray<IwPolyEdge>();


            FindInteriorAndBoundaryEdgesOfFaces(interiorFaces, aEdges, aBoundaryEdges);

            // remove all edges that connect coplanar faces

            for (int i = 0; i < aEdges.Size; ++i)
            {
                if (aEdges[i].IsManifold())
                {
                    // Non-manifold interior edges are left in place. The result of each removal is
                    // not checked.
                    bool edgeRemoved = pPolyBrep.RemoveEdgeBetweenCoplanarFaces(aEdges[i], true, aDeleteEdges);
                }

            }

            if (aBoundaryEdges.Size > 0)
            {
                // put faces that still have non-manifold edges off to the side
                IwHashArray<IwPolyFace> masterFaceArray = new IwHashArray<IwPolyFace>(facesWithBadEdges, 20);

                for (int i = 0; i < aBoundaryEdges.Size; ++i)
                {
                    var face = aBoundaryEdges[i].PolyFace;
                    var inArray = masterFaceArray.AddUnique(face);
                }
            }

            return facesWithBadEdges;
        }

        /// <summary>
        /// Rebuilds the given faces as a quad mesh over a surface fitted to their vertices, then
        /// stitches the result back into this mesh. It returns Error for an empty face list or when
        /// no surface can be fitted.
        /// </summary>
        public IwStatus RequadizeFaces(
          IwTArray<IwPolyFace> faces,
          int numRings
          )
        {
            if (faces.Size == 0) return IwStatus.Error;

            // first get all the vertices involved, as well as adjacent 1-rings.
            // expand this number of rings here by a specified amount, to potentially
            // blend the pollyBrep patch even better with the rest of the data.
            IwPolyBrep modelPolyBrep = faces[0].PolyBrep;
            IwTArray<IwPolyVertex> pVertices = modelPolyBrep.GetPolyVerticesOfPolyFaces(faces);
            IwTArray<IwPolyVertex> pVerticesPlusRings = new IwTArray<IwPolyVertex>();
            // Extra vertex rings beyond the region are added only to widen the data the surface is
            // fitted to. They are not re-meshed.
            GetAdjacentVertexRings(pVertices, numRings, pVerticesPlusRings);
            pVerticesPlusRings.Append(pVertices);

            // from the vertices create a reference surface
            var referenceFairedSurface = CreateReferenceSurfaceFromVertices(pVerticesPlusRings, false, 6);

            if (referenceFairedSurface == null) return IwStatus.Error;

            // make a copy of the faces with the attached faces.  after triangulating,
            // there may be other patches of triangles on the geometry which may try to
            // attach themselves, and planar regions rendered as tris will become patches
            // of quads.  make sure they don't get included in the re-quadized region.
            var dictionaryV1__ = new Dictionary<object, object>();
            var dictionaryI = new Dictionary<object, object>();
            var temporaryPolyBrep = new IwPolyBrep(Tolerance);
            // The faces are copied into a separate mesh so the retessellation cannot pick up
            // triangle patches elsewhere in the model. dictionaryV1__ maps vertices between the
            // model and the copy.
            temporaryPolyBrep.CopyFacesFrom(modelPolyBrep, faces, true, true, dictionaryV1__, dictionaryI, false, false);
            var fFacesCopy = temporaryPolyBrep.GetPolyFaces();

            // The copy is reduced to larger coplanar-merged faces. The faces that still carry
            // boundary edges are what gets paved with quads.
            IwTArray<IwPolyFace> boundaryFacesEncountered = temporaryPolyBrep.RemoveInteriorEdges(fFacesCopy);


            double averageSize = 0;
            int numSegments = 0;

            foreach (var face in boundaryFacesEncountered)
            {
                foreach (var edge in face.GetPolyEdges())
                {
                    averageSize += edge.Length();
                    numSegments++;
                }
            }

            // The target quad size is the mean boundary edge length. If there are no boundary
            // edges, this divides zero by zero and gives NaN.
            double segmentSize = averageSize / numSegments;

            // retessellate as quads, using uvs of the weakly faired mesh
            // tighter change angle for better alignment with model before averaging
            IwQuadTessellator tessi = new IwQuadTessellator(segmentSize * 1.3, 180);

            tessi.Pave3DFacesWithQuads(boundaryFacesEncountered, QuadSizes.BoundaryBased, referenceFairedSurface);

            // copy back the new vertex points from the bounded quad mesh using the point replacement map
            foreach (var dictEntry in dictionaryV1__)
            {
                // Only pairs where both vertices are still alive are copied; paving may have
                // disposed of either side.
                if (dictEntry.Key is IwPolyVertex polyVertex && !polyVertex.IsDisposed)
                {
                    if (dictEntry.Value is IwPolyVertex polyVertex2 && !polyVertex2.IsDisposed)
                    {
                        polyVertex.Point = polyVertex2.Point;
                    }
                }
            }

            // release the referencing surface
            referenceFairedSurface.Dispose();

            // now we can safely delete the original 1-ring polygons
            DeletePolyFaces(faces, false, true, true);

            // The faces are deleted from the model before being copied back from the copy, so old
            // and new faces never overlap.
            var fFaces2 = temporaryPolyBrep.GetPolyFaces();
            var ptrs = new Dictionary<object, object>();
            CopyFacesFrom(temporaryPolyBrep, fFaces2, false, false, null, ptrs, false, false);

            IwTArray<IwPolyEdge> pEdgesToCheck = new IwTArray<IwPolyEdge>();
            var newVert = temporaryPolyBrep.GetPolyVerticesOfPolyFaces(fFaces2);

            var fVertsToWeldCheck = new IwTArray<IwPolyVertex>();

            // collect the open vertices before the temporary polybrep is disposed
            foreach (var thisVert in newVert)
            {
                if (thisVert.IsLaminaVertex())
                {
                    // The ptrs map from the copy-back gives each open copy vertex its counterpart
                    // in this mesh. This must happen before the temporary mesh is disposed.
                    fVertsToWeldCheck.Add(ptrs[thisVert] as IwPolyVertex);
                }
            }

            foreach (var thisVert in pVertices)
            {
                // Original region vertices that survive and now lie on an open boundary are
                // candidates for welding the new patch in.
                if (!thisVert.IsDisposed && thisVert.IsLaminaVertex())
                {
                    fVertsToWeldCheck.Add(thisVert);
                }
            }

            temporaryPolyBrep.Dispose();


            // Matching vertices are welded first, then the whole mesh is sewn by topology to join
            // any edges that are still open.
            SewVertices(fVertsToWeldCheck, Tolerance, true, out var iOppEdgesConnected);

            pEdgesToCheck = GetPolyEdges();
            SewWithTopologyOnly(pEdgesToCheck, Tolerance, true, false, 0, out var bOption, out var bV1HasPriority);

            return IwStatus.Success;
        }

        /// <summary>
        /// Collapses an edge so that its end vertex other than pSurvivingVertex merges into
        /// pSurvivingVertex. Every radial copy of the edge is removed.
        /// </summary>
        public void SqueezeEdge(IwPolyEdge pEdgeToSqueeze,
                        IwPolyVertex pSurvivingVertex,
                        bool bOptOptimizeGeometry = false,
                        bool bIsSubDMesh = false)
        {

            IwPolyVertex pOtherVertex = pEdgeToSqueeze.StartVertex;

            if (pOtherVertex == pSurvivingVertex)
                pOtherVertex = pEdgeToSqueeze.EndVertex;

            IwTArray<IwPolyEdge> aEdges = new IwTArray<IwPolyEdge>();

            IwPolyEdge pEdge = pEdgeToSqueeze;

            // The radial cycle is gathered before anything is unlinked, because unlinking breaks
            // the ring being walked.
            do
            {
                aEdges.Add(pEdge);
                pEdge = pEdge.m_pNextRadialE;
            } while (pEdge != pEdgeToSqueeze);


            IwPolyLoop pSurvLoop = null;
            for (int i = 0; i < aEdges.Size; i++)
            {
                IwPolyEdge pDex = aEdges[i];
                // Notify of impending destruction so that anybody referencing me
                // can delete themselyes. This is currently mainly for BrepElements.
                pDex.Notify(IwNotifyOperation.DestructionNotification,
                                       this, null);
                // Remembers the loop of the last removed edge, in case that loop is left empty and
                // needs a placeholder edge.
                pSurvLoop = pDex.PolyLoop;
                pDex.StartVertex.RemovePolyEdge(pDex);

                pDex.Unlink();
                IwPolyEdge.Recycle(pDex);
            }

            // If the edge starts and ends at the same vertex, removing its radial edges is all
            // there is to do.
            if (pOtherVertex == pSurvivingVertex)
            {
                // we're finished because there's nothing to move about.
                return;
            }
            // OK, now move all the edges which start at the vertex we don't want
            // to the other one.  Finally, delete the old poly vertex.
            IwTArray<IwPolyEdge> polyEdgeStore = new IwTArray<IwPolyEdge>();
            pOtherVertex.GetStartingPolyEdges(polyEdgeStore);
            // Starting edges are moved from a copied list, because RemovePolyEdge changes the
            // vertex's own list while it is being walked.
            for (int i = 0; i < polyEdgeStore.Size; i++)
            {
                IwPolyEdge pDex = polyEdgeStore[i];
                pOtherVertex.RemovePolyEdge(pDex);
                pSurvivingVertex.AddPolyEdge(pDex);
            }
            if (pOtherVertex.EdgeList != null)
            {
                IwAssert.Fails();
            }
            // Ok, now I need to cover the situation where the vertex I was about to delete
            // was the last vertex in the polyloop.
            if (pSurvivingVertex.FirstPolyEdge == null && pSurvLoop.FirstPolyEdge == null)
            {
                // ok, it was, so I need to create a polyedge and attach
                // it to the loop
                IwPolyEdge pNewEdge = IwPolyEdge.Recycle(Tolerance);
                pNewEdge.PersistentID = GetNextPersistentID();
                pSurvivingVertex.AddPolyEdge(pNewEdge);
                pSurvLoop.PostInsert(pNewEdge);
            }

            DeleteStandalonePolyVertex(pOtherVertex);

            // SubD meshes skip the moved-vertex update.
            if (!bIsSubDMesh)
            {
                pSurvivingVertex.UpdateMovedVertex(bOptOptimizeGeometry);
            }
        }

        /// <summary>
        /// Removes a face that has fewer than three edges. Faces with three or more are left alone.
        /// The out values report what was done and which edges were deleted or survive.
        /// </summary>
        public void SqueezeFaceIfDegenerate(IwPolyFace pPolyFace, double dNewTolerance,
          out bool rbWasSqueezed, out IwPolyEdge rpEdge1Del,
          out IwPolyEdge rpEdge2Del, out IwPolyEdge rpEdgeSurvive1, out IwPolyEdge rpEdgeSurvive2)
        {
            rbWasSqueezed = false;
            rpEdge1Del = null;
            rpEdge2Del = null;
            rpEdgeSurvive1 = null;
            rpEdgeSurvive2 = null;
            IwTArray<IwPolyEdge> aDexEdges = new IwTArray<IwPolyEdge>(64);

            pPolyFace.GetPolyEdges(aDexEdges);

            if (aDexEdges.Size > 2) return;

            if (aDexEdges.Size < 2)
            {
                // A face with zero or one edge cannot be closed, so it is simply deleted.
                DeletePolyFace(pPolyFace, false, true, true);
                return;
            }

            IwPolyEdge pE1 = aDexEdges[0];
            IwPolyEdge pE2 = aDexEdges[1];

            // check for case:
            // 1E---2E---2S---1S---1E		result:     laminar...no squeeze needed.
            bool bLamina1 = pE1.IsLamina();
            bool bLamina2 = pE2.IsLamina();
            if (bLamina1 || bLamina2)
            {
                // A lamina edge facing a manifold edge: the manifold edge is removed by merging
                // the two faces, and the lamina edge survives as the boundary.
                if (bLamina1 && !bLamina2)
                {
                    if (pE2.IsManifold())
                    {
                        // ok, let's munge things together various ways.
                        rpEdge1Del = pE2;
                        rpEdge2Del = pE2.Radial;
                        rpEdgeSurvive1 = pE1;

                        // crash due to deletion of pPolyFace, then subsequent
                        // deletion inside of a call to RemoveEdgeBetweenCoplanarFaces.
                        // upshot is to not delete the face and not delete Edge,
                        // but to return Edge, later call DeletePolyFace on the array
                        // that is returned (not done internally)
                        IwTArray<IwPolyEdge> dElts = new IwTArray<IwPolyEdge>();
                        // The face is not deleted here, so that RemoveEdgeBetweenCoplanarFaces
                        // never deletes a face this method has already removed.
                        bool edgeRemoved = RemoveEdgeBetweenCoplanarFaces(pE2, true, dElts);
                        rbWasSqueezed = true;
                        return;
                    }
                }
                else if (!bLamina1 && bLamina2)
                {
                    if (pE1.IsManifold())
                    {
                        // ok, let's munge things together various ways.
                        rpEdge1Del = pE1;
                        rpEdge2Del = pE1.Radial;
                        rpEdgeSurvive1 = pE2;

                        // crash due to deletion of pPolyFace, then subsequent
                        // deletion inside of a call to RemoveEdgeBetweenCoplanarFaces.
                        // upshot is to not delete the face and not delete Edge,
                        // but to return Edge, later call DeletePolyFace on the array
                        // that is returned (not done internally)
                        IwTArray<IwPolyEdge> dElts = new IwTArray<IwPolyEdge>();
                        bool edgeRemoved = RemoveEdgeBetweenCoplanarFaces(pE1, true, dElts);
                        rbWasSqueezed = true;
                        return;
                    }
                }

                // Otherwise both edges become lamina and the face is dropped. An edge already open
                // keeps its wire partner, which DeletePolyFace removes with it.
                if (!bLamina1) pE1.MakeLamina();
                if (!bLamina2) pE2.MakeLamina();
                // call DeletePolyFace() AFTER making laminae;  this avoids multiple
                // notifications...now when this is called, this should not produce any
                // other notifications.
                DeletePolyFace(pPolyFace, false, true, true);

                rpEdge1Del = pE1;
                rpEdge2Del = pE2;
                rbWasSqueezed = true;
                return;
            }

            rpEdgeSurvive1 = null;
            IwPolyEdge pNextRad1 = pE1.m_pNextRadialE;

            rpEdge1Del = pE1;
            // A radial that is the edge itself, or that lies on the same face, does not count as a
            // neighbour to keep.
            if (pNextRad1 == pE1 || pNextRad1.PolyFace == pE1.PolyFace)
            {
                pNextRad1 = null;
            }
            else
            {
                rpEdgeSurvive1 = pNextRad1;
            }

            rpEdgeSurvive2 = null;
            IwPolyEdge pNextRad2 = pE2.m_pNextRadialE;
            rpEdge2Del = pE2;
            if (pNextRad2 == pE2 || pNextRad2.PolyFace == pE2.PolyFace)
            {
                pNextRad2 = null;
            }
            else
            {
                rpEdgeSurvive2 = pNextRad2;
            }

            // The face is deleted before gluing, so its two edges no longer lie between the
            // neighbours.
            DeletePolyFace(pPolyFace, false, true, true);

            if (pNextRad1 != null && pNextRad2 != null)
            {
                // Neighbours that start at different vertices run opposite ways and are glued with
                // opposite orientation; otherwise they are glued with the same orientation.
                if (pNextRad1.StartVertex != pNextRad2.StartVertex)
                {
                    GlueEdges(pNextRad1, pNextRad2, IwOrientationType.OppositeOrientation, null, null);
                }
                else
                {
                    GlueEdges(pNextRad1, pNextRad2, IwOrientationType.SameOrientation, null, null);
                }
            }

            rbWasSqueezed = true;
        }

        /// <summary>
        /// Collapses an edge to squeezePt. A point within 1e-12 of an end reuses that vertex;
        /// otherwise the edge is split at the point first. Faces left with two edges are then
        /// squeezed away.
        /// </summary>
        public void SqueezeEdgeAndFaces(IwPolyEdge edge, IwVector3d squeezePt,
                                         bool optimizeGeometry = false,
                                         bool triangulateAdjacentFaces = false,
                                         bool isSubDMesh = false)
        {

            IwPolyEdge deleteEdge1, deleteEdge2, survivingEdge1, survivingEdge2;
            if (edge.IsLamina())
            {
                IwPolyVertex v = edge.StartVertex;
                // For a lamina edge the start vertex is kept by default and is moved to squeezePt
                // even when the point matches neither end.
                if (squeezePt.DistanceBetween(edge.EndPoint) < 1e-12)
                    v = edge.EndVertex;
                else if (squeezePt.DistanceBetween(edge.StartPoint) < 1e-12)
                    v = edge.StartVertex;
                v.Point = squeezePt;
                IwPolyFace ppoly = edge.PolyFace;
                SqueezeEdge(edge, v, false, isSubDMesh);

                bool wasSqueezed;
                SqueezeFaceIfDegenerate(ppoly, Tolerance,
                                                               out wasSqueezed,
                                                               out deleteEdge1, out deleteEdge2,
                                                               out survivingEdge1, out survivingEdge2);
                return;
            }

            // Beyond this point the edge is not lamina, so it is assumed to have a radial with a
            // face.
            var edgeR = edge.Radial;

            // remove the edge and its radial recursively.
            IwPolyFace pf1 = edge.PolyFace;
            IwPolyFace pf2 = edgeR.PolyFace;
            IwPolyBrep polyBrep = pf1.PolyBrep;

            // triangulate the adjacent polys so that
            // they can be squeezed and have a correct result.

            if (triangulateAdjacentFaces)
            {
                IwTArray<IwPolyFace> faces1 = new IwTArray<IwPolyFace>();
                pf1.GetAdjacentPolyFaces(false, 0, faces1, null);

                IwTArray<IwPolyFace> faces2 = new IwTArray<IwPolyFace>();
                pf2.GetAdjacentPolyFaces(false, 0, faces2, null);

                IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();

                foreach (var face in faces1)
                {
                    var status = face.TriangulateNonPlanar(newFaces);
                }
                foreach (var face in faces2)
                {
                    var status = face.TriangulateNonPlanar(newFaces);
                }
            }

            IwPolyEdge searchE = null;
            IwPolyVertex squeezeVertex;
            if (squeezePt.DistanceBetween(edge.EndPoint) < 1e-12)
                squeezeVertex = edge.EndVertex;
            else if (squeezePt.DistanceBetween(edge.StartPoint) < 1e-12)
                squeezeVertex = edge.StartVertex;
            else
                polyBrep.MakeVertexSplitPolyEdge(edge, squeezePt, out searchE, out squeezeVertex);

            polyBrep.SqueezeEdge(edge, squeezeVertex, optimizeGeometry, isSubDMesh);
            if (searchE != null) // this was a radial split polyedge pair
                polyBrep.SqueezeEdge(searchE, squeezeVertex, optimizeGeometry, isSubDMesh);

            bool hasBeenSqueezed;
            // Both original faces may now have only two edges; each is checked and squeezed.
            polyBrep.SqueezeFaceIfDegenerate(pf1, pf1.Tolerance,
                                                               out hasBeenSqueezed,
                                                               out deleteEdge1, out deleteEdge2,
                                                               out survivingEdge1, out survivingEdge2);

            polyBrep.SqueezeFaceIfDegenerate(pf2, pf2.Tolerance,
                                                               out hasBeenSqueezed,
                                                               out deleteEdge1, out deleteEdge2,
                                                               out survivingEdge1, out survivingEdge2);
        }

        /// <summary>
        /// Scales each point per axis, then rotates and moves it. A zero scale vector means no
        /// scaling.
        /// </summary>
        public virtual void Transform(IwAxis2Placement crRotateNMove,
                    IwVector3d cpOptScale)
        {
            Notify(IwNotifyOperation.PreEditNotification, null);

            double dScaleFactorMax = 1.0;
            bool bScale = false;
            // Tolerances grow by the largest scale component, so a scale of (2,1,3) multiplies the
            // tolerances by 3.
            if (!cpOptScale.IsZeroVector())
            {
                dScaleFactorMax = cpOptScale.MaxDimension;
                m_dTolerance *= dScaleFactorMax;
                bScale = true;
            }
            bool bApproxImportant = true;

            // Transform all the poly vertex points
            IwTArray<IwPolyVertex> aVertices = new IwTArray<IwPolyVertex>(256);

            GetPolyVertices(aVertices);

            for (int i = 0; i < aVertices.Size; i++)
            {
                IwPolyVertex pVertex = aVertices[i];
                var cPoint = pVertex.Point;

                if (bScale == true)
                {
                    // Scaling is done before the placement, so it is about the origin of the
                    // untransformed model.
                    cPoint.x = cPoint.x * cpOptScale.x;
                    cPoint.y = cPoint.y * cpOptScale.y;
                    cPoint.z = cPoint.z * cpOptScale.z;

                    pVertex.SetTolerance(dScaleFactorMax * pVertex.Tolerance,
                                                          bApproxImportant);
                }
                IwVector3d tempPoint = crRotateNMove.TransformPoint(cPoint);
                pVertex.Point = tempPoint;
            }
            // Transform all the normals too.
            IwTArray<IwPolyVertAuxData> aAuxData = new IwTArray<IwPolyVertAuxData>(256);

            GetAuxDataList(aAuxData);
            for (int i = 0; i < aAuxData.Size; i++)
            {
                // Normals only rotate. They are not rescaled for non-uniform scaling.
                aAuxData[i].m_vNormal = crRotateNMove.TransformVector(aAuxData[i].m_vNormal);
            }

            // May need to transform edge tols (non-scale transformations do nothing to them)
            IwTArray<IwPolyEdge> aDexEdges = new IwTArray<IwPolyEdge>(256);
            GetPolyEdges(aDexEdges);

            for (int i = 0; i < aDexEdges.Size; ++i)
            {
                IwPolyEdge pEdge = aDexEdges[i];
                // Without scaling the factor is 1.0 and edge tolerances keep their value.
                pEdge.SetTolerance(pEdge.Tolerance * dScaleFactorMax, bApproxImportant);
            }

            // Patch size of bounding face Aabbs.
            IwTArray<IwPolyFace> fFaces = new IwTArray<IwPolyFace>();
            GetPolyFaces(fFaces);
            IwVector3d cBoxMins = new IwVector3d();

            int faceCount = fFaces.Size;

            if (faceCount > 0)
            {
                var numThreads = Environment.ProcessorCount;

                // Faces are split into about one block per processor; Math.Max keeps the block
                // size at least 1 when there are fewer faces than processors.
                Parallel.ForEach(
                         Partitioner.Create(0, faceCount, Math.Max(1, faceCount / numThreads)),
                         (tuple) =>
                         {
                             var start = tuple.Item1;
                             var finish = tuple.Item2;

                             IwTArray<IwPolyFace> pPolyFaces = new IwTArray<IwPolyFace>();
                             pPolyFaces.SetSize(finish - start);

                             for (int f = 0; f < (finish - start); f++)
                             {
                                 int nextFace = start + f;
                                 if ((nextFace < faceCount))
                                 {
                                     IwPolyFace polyFace = fFaces[nextFace];
                                     pPolyFaces[f] = polyFace;


                                     // The next face is prepared before this one is processed.
                                     // Only faces inside this block are prepared, so no face is
                                     // touched by two threads.
                                     if ((nextFace + 1) < finish)
                                     {
                                         fFaces[nextFace + 1].PrepareForEvaluation(IwPolyFace.EvaluationOperationType.DropPoint);
                                     }

                                     // The box values are not used. The call and
                                     // UpdateAuxiliaryData refresh the per-face cached data after
                                     // the move.
                                     polyFace.GetAabb(out var vMin, out var vMax);
                                     polyFace.UpdateAuxiliaryData();
                                 }
                             }
                         });
            }

            Notify(IwNotifyOperation.PostEditNotification, null);
        }
    }
}
