/*
 * Deletes topology from a boundary-representation solid: edges, wire edges, faces, curve and face
 * containers (CEdge, CFace), and vertices that join two edges. DeleteEdgeIfTopological drops an
 * edge only when it is a wire edge or a manifold edge whose two faces lie on coincident surfaces
 * meeting at a nearly flat angle; it then widens the surfaces' UV domains and rebuilds trims
 * before calling DeleteEdge. DeleteFaceAdvanced unlinks a face's faceuses, loopuses, edgeuses and
 * vertexuses, merges regions the face separated, and uses a topology traverser to move
 * disconnected islands into their own shells. DeleteTopologicalVertex joins the curves of the two
 * edges meeting at a vertex, then squeezes one edge out. The face, CEdge, CFace and vertex
 * deletions send PreEditNotification before editing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// This represents a boundary representation solid.  A BREP is a (main) topology container that is bounded.  It can have many regions contained within.   Only one region is considered the infinite region.
    /// </summary>
    public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Reports through rbIsDeleted whether the edge was removed and fills rDeletedEdgeVertices
        /// with its end vertices when it was. Wire edges are removed at once; non-manifold edges
        /// are kept. Seam edges are kept unless deleteSeamEdges is set. A two-face edge between
        /// distinct surfaces must pass coincidence, cylinder-boundary, angle and domain-union tests
        /// before deletion. On any early return, rbIsDeleted stays false.
        /// </summary>
        public void DeleteEdgeIfTopological(IwEdge pEdge, bool deleteSeamEdges, out bool rbIsDeleted, IwTArray<IwVertex> rDeletedEdgeVertices)
        {
            rbIsDeleted = false;
            // The caller's array is cleared first, so it only ever holds vertices from this call.
            // AddUnique means a closed edge whose two ends share one vertex adds a single entry.
            rDeletedEdgeVertices.ReSet();
            // A wire edge bounds no face, so no surface test applies and it is deleted directly.
            if (pEdge.IsWire())
            {
                var pTEVertex = pEdge.Vertex;
                var pTEVertexOther = pEdge.GetOtherVertex(pTEVertex);
                Debug.Assert(pTEVertex != null);
                Debug.Assert(pTEVertexOther != null);

                _ = rDeletedEdgeVertices.AddUnique(pTEVertex);
                _ = rDeletedEdgeVertices.AddUnique(pTEVertexOther);
                DeleteEdge(pEdge);
                rbIsDeleted = true;
                return;
            }

            // Non-manifold edges return here with rbIsDeleted still false and the vertex array
            // empty.
            if (!pEdge.IsManifold())
                return;
            var pTEFaceArray = new IwTArray<IwFace>();
            pEdge.GetFaces(pTEFaceArray);

            // The seam test uses the first face's surface and runs before the two-face branch. A
            // seam on a single closed surface is therefore kept even when both sides share that
            // surface.
            if (!deleteSeamEdges && pEdge.IsSeam(pTEFaceArray[0].Surface))
                return;

            // Only an edge with exactly two faces on different surface objects goes through the
            // geometric tests. With another face count, or when both faces use one surface object,
            // the code falls through to the deletion below.
            if (pTEFaceArray.Size == 2)
            {
                var pTEFaceOther = pTEFaceArray[1].Surface;
                var pTESurface = pTEFaceArray[0].Surface;

                if (pTESurface != pTEFaceOther)
                {
                    // Test to make sure the faces are coincident (and not tangent).
                    var bCoincident = false;
                    double maxDev;
                    bool bCoincidenceFlag;
                    // The test tolerance is the sum of both face tolerances, for example 0.001 +
                    // 0.001 = 0.002. For a plane it is cut to a tenth, 0.0002.
                    var tol = pTEFaceArray[0].Tolerance + pTEFaceArray[1].Tolerance;
                    if (pTESurface is IwBSPlane)// Just a risk reduction measure should monitor closely.
                    {
                        tol = tol / 10;
                    }
                    // CoincidenceCheck sets bCoincident and maxDev. maxDev is reused below to
                    // widen face tolerances after the domains are merged.
                    pTESurface.CoincidenceCheck(pTEFaceOther, tol, out bCoincident, out maxDev, out bCoincidenceFlag);
                    if (!bCoincident)
                        return;

                    // The two faces lie on coincident surfaces, so both edgeuses are taken as on
                    // the other one: an edge along the closed surface's seam is kept.
                    if (!deleteSeamEdges && pEdge.IsSeam(pTEFaceOther, true))
                    {
                        return;
                    }

                    // For cylinders, the midpoint of each side's edgeuse is evaluated and its x
                    // and y are tested as a UV point against that surface's natural domain. When
                    // the midpoint lies on the domain boundary on both sides, the edge is kept.
                    if (pTESurface is IwBSCylinder)
                    {
                        var cEdgeuse = pEdge.PrimaryEdgeuse;
                        // The primary edgeuse may belong to either face. Radial switches to the
                        // edgeuse on the other face, so cEdgeuse ends up on the first face.
                        if (cEdgeuse.Face != pTEFaceArray[0])
                            cEdgeuse = cEdgeuse.Radial;
                        IwVector3d pt;
                        var it = cEdgeuse.NormalizedEvaluate(0.5, true, out pt);
                        if (pTESurface.NaturalUVDomain.IsPoint2dOnBoundary(new IwVector2d(pt.x, pt.y)))
                        {
                            it = cEdgeuse.Radial.NormalizedEvaluate(0.5, true, out pt);
                            if (pTEFaceOther.NaturalUVDomain.IsPoint2dOnBoundary(new IwVector2d(pt.x, pt.y)))
                            {
                                return;
                            }
                        }
                    }

                    // Test to make sure that the edge is convex or tangent.
                    var pTEEU0 = pEdge.GetEdgeuseOfFace(pTEFaceArray[0]);
                    var pTEEU1 = pEdge.GetEdgeuseOfFace(pTEFaceArray[1]);
                    var tangentPt = new IwVector3d();
                    var bitangentU0 = new IwVector3d();
                    var bitangentU1 = new IwVector3d();
                    var interval = pEdge.Interval;
                    // Both binormals are taken at the middle of the edge's parameter interval,
                    // once from each face's edgeuse. They are compared to measure how the two
                    // faces meet across the edge.
                    pTEEU0.EvaluateBinormal(interval.Evaluate(.5), false, out tangentPt, out bitangentU0);
                    pTEEU1.EvaluateBinormal(interval.Evaluate(.5), false, out tangentPt, out bitangentU1);
                    
                    var angle = 0.0;
                    // The limit below is Math.PI * 178 / 180, about 3.1067 radians. An angle of
                    // 3.12 passes and deletion continues, while 3.0 returns and keeps the edge.
                    bitangentU0.AngleBetweenInRadians(bitangentU1, out angle);

                    //Allow 2 Degree tolerance in calling edge strictly concave and not removing.
                    if (angle < Math.PI * 178 / 180)
                        return;

                    // A second coincidence verdict comes from merging the two surfaces' coincident
                    // domains. Failing it returns before any face trimming is rebuilt.
                    pTESurface.UnionCoincidenceDomains(pTEFaceOther, out bCoincident);
                    if (!bCoincident)
                    {
                        return;
                    }

                    var faces = new IwTArray<IwFace>();
                    var arrayLoop = new IwTArray<IwLoop>();

                    // Extend the coincident surfaces untill they seamlessly join.
                    GetFacesOfSurface(pTESurface, faces);
                    // Each face on the first surface loses its parameter-space curves, takes the
                    // surface's full natural UV domain and rebuilds its trim curves. Its tolerance
                    // grows by maxDev from the coincidence check when maxDev exceeds a tenth of
                    // it. For example, tolerance 0.001 and maxDev 0.0002 give a new tolerance of
                    // 0.0012.
                    for (var i = 0; i < faces.Size; i++)
                    {
                        var pTEFace = faces[i];

                        pTEFace.RemoveParameterSpaceCurves();
                        pTEFace.UVDomain = pTESurface.NaturalUVDomain;
                        double maxDeviation;
                        pTEFace.CreateTrimCurves(true, null, null, out maxDeviation, out maxDeviation,
                            out maxDeviation, out maxDeviation, out maxDeviation, out maxDeviation);
                        if (maxDev > pTEFace.Tolerance / 10)
                            pTEFace.Tolerance = pTEFace.Tolerance + maxDev;

                        // Somehow, after playing with the UV Domain, the face can be oriented incorrectly.
                        // Check it and reverse it if necessary.
                        pTEFace.GetLoops(arrayLoop);

                        IwOrientationType eLoopOrientation;
                        bool bIsLoopHole;
                        // Orientation is judged from the first loop only. A result other than
                        // positive flips the whole face.
                        pTEFace.ComputeLoopOrientation(arrayLoop[0], out eLoopOrientation, null, true, out bIsLoopHole);
                        if (eLoopOrientation != IwOrientationType.iwFaceOrientation_Positive)
                        {
                            pTEFace.FlipFaceOrientation();
                        }
                    }
                    // When several faces share the surface, its owner is cast to IwCFace; the cast
                    // throws if the owner is another type. That CFace gets the same natural domain
                    // and tolerance widening as its faces.
                    if (faces.Size > 1)
                    {
                        var cface = (IwCFace)pTESurface.SurfaceOwner;
                        cface.UVDomain = pTESurface.NaturalUVDomain;
                        if (maxDev > cface.Tolerance / 10)
                            cface.Tolerance = cface.Tolerance + maxDev;
                    }

                    // Faces on the second surface only take the new natural domain. Trims are not
                    // rebuilt for them; a face whose trimming is inconsistent with the domain is
                    // flipped instead.
                    GetFacesOfSurface(pTEFaceOther, faces);
                    for (var i = 0; i < faces.Size; i++)
                    {
                        var pTEFace = faces[i];

                        pTEFace.RemoveParameterSpaceCurves();
                        pTEFace.UVDomain = pTEFaceOther.NaturalUVDomain;
                        if (!pTEFace.HasConsistentTrimming())
                        {
                            pTEFace.FlipFaceOrientation();
                        }
                    }
                    if (faces.Size > 1)
                    {
                        var cface = (IwCFace)pTEFaceOther.SurfaceOwner;
                        cface.UVDomain = pTEFaceOther.NaturalUVDomain;
                        if (maxDev > cface.Tolerance / 10)
                            cface.Tolerance = cface.Tolerance + maxDev;
                    }
                }
            }

            // The end vertices are read and recorded before DeleteEdge, since the edge no longer
            // exists afterwards.
            var pTEVertex0 = pEdge.Vertex;
            var pTEVertex1 = pEdge.GetOtherVertex(pTEVertex0);

            Debug.Assert(pTEVertex0 != null);
            Debug.Assert(pTEVertex1 != null);
            var nbVertexAdd0 = rDeletedEdgeVertices.AddUnique(pTEVertex0);
            var nbVertexAdd1 = rDeletedEdgeVertices.AddUnique(pTEVertex1);

            // Both neighbouring faces drop their parameter-space curves before the edge goes. When
            // the edge has one face, only that face is cleared.
            pTEFaceArray[0].RemoveParameterSpaceCurves();
            if (pTEFaceArray.Size > 1)
            {
                pTEFaceArray[1].RemoveParameterSpaceCurves();
            }

            DeleteEdge(pEdge);
            rbIsDeleted = true;

            return;
        }

        /// <summary>
        /// Unlinks both edgeuses of a wire edge from the edge and their vertexuses from the
        /// vertices, then disposes them. Next it removes the edge from the solid's edge list and
        /// disposes it. Finally it deletes any end vertex left with no vertexuses.
        /// </summary>
        public void DeleteWireEdgeSimple(IwEdge pWireEdgeToDelete)
        {
            var pPrimaryEdgeuse = pWireEdgeToDelete.PrimaryEdgeuse;
            var pMateEdeguse = pPrimaryEdgeuse.Mate;

            pWireEdgeToDelete.Remove(pPrimaryEdgeuse);
            pWireEdgeToDelete.Remove(pMateEdeguse);

            // Each edgeuse holds the vertexuse at its own start: the primary edgeuse gives the
            // start vertex, and its mate gives the end vertex.
            var pStartVertexuse = pPrimaryEdgeuse.Vertexuse;
            var pEndVertexuse = pMateEdeguse.Vertexuse;
            IwAssert.NotNull(pStartVertexuse);
            IwAssert.NotNull(pEndVertexuse);
            var pStartVertex = pStartVertexuse.Vertex;
            var pEndVertex = pEndVertexuse.Vertex;
            IwAssert.NotNull(pStartVertex);
            IwAssert.NotNull(pEndVertex);
            pStartVertex.Remove(pStartVertexuse);
            pEndVertex.Remove(pEndVertexuse);
            pStartVertexuse.Dispose();
            pEndVertexuse.Dispose();
            pPrimaryEdgeuse.Dispose();
            pMateEdeguse.Dispose();

            RemoveFromEdgeListHead(pWireEdgeToDelete);
            pWireEdgeToDelete.Dispose();

            // Delete the free unused vertices.
            var arrayVu = new IwTArray<IwVertexuse>();
            // GetVertexuses refills arrayVu. An empty result means nothing else uses the vertex,
            // so it is removed from the vertex list and disposed.
            pStartVertex.GetVertexuses(arrayVu);
            if (arrayVu.Size == 0)
            {
                RemoveFromVertexListHead(pStartVertex);
                pStartVertex.Dispose();
            }
            // A closed wire edge starts and ends at one vertex. This guard stops that vertex from
            // being removed and disposed twice.
            if (pStartVertex != pEndVertex)
            {
                pEndVertex.GetVertexuses(arrayVu);
                if (arrayVu.Size == 0)
                {
                    RemoveFromVertexListHead(pEndVertex);
                    pEndVertex.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes each face in enumeration order with the same shell-nesting choice, through
        /// DeleteFaceAdvanced.
        /// </summary>
        public void DeleteFacesAdvanced(IEnumerable<IwFace> faces, bool skipShellNesting)
        {
            foreach (var face in faces)
            {
                DeleteFaceAdvanced(face, skipShellNesting);
            }
        }

        /// <summary>
        /// Removes a face and all of its use-level topology. When bSkipShellNesting is false, it
        /// also merges the regions the face separated. It then regroups what stays connected:
        /// leftover lamina edges and vertices are traversed from the face's old vertices, and
        /// disconnected pieces are moved into separate shells. Empty shells are removed at the end.
        /// </summary>
        public void DeleteFaceAdvanced(IwFace pFaceToDelete, bool bSkipShellNesting)
        {
            if (!EditingEnabled)
            {
                IwAssert.Fails();
            }

            // Let the world know the ops will happen soon.
            Notify(IwNotifyOperation.PreEditNotification);
            pFaceToDelete.Notify(IwNotifyOperation.PreEditNotification);

            // Record the vertices for later cleanup.
            var faceVertices = new IwTArray<IwVertex>(256);
            // The face's vertices are gathered before anything is unlinked. The traversal at the
            // end uses them to find topology that became disconnected.
            pFaceToDelete.GetVertices(faceVertices);

            // Call DeleteFace for each face it will delete that one's mate as well
            // note that DeleteFace is given the positive faceuse, it will compensate
            // and delete the mate if the storeFaceuse is negative
            var pNorCFace = pFaceToDelete.Surface.SurfaceOwner;
            // When the surface's owner is another object, it must be an IwCFace shared by several
            // faces, and this face is taken out of it. A face that owns its surface skips this
            // step.
            if (pNorCFace != null)
            {
                if (pNorCFace != pFaceToDelete)
                {
                    if (!(pNorCFace is IwCFace))
                    {
                        IwAssert.Fails();
                    }
                    ((IwCFace)pNorCFace).RemoveFace(pFaceToDelete);
                }
            }

            // The storage faceuse and its opposite faceuse each belong to a shell. Different
            // shells mean the face separates two regions.
            var pStorageFaceuse = pFaceToDelete.UpwardFaceuse;
            IwAssert.NotNull(pStorageFaceuse);

            var pOtherFaceuse = pStorageFaceuse.OtherFaceuse;

            var pShell = pStorageFaceuse.Shell;
            IwAssert.NotNull(pShell);

            var pOtherShell = pOtherFaceuse.Shell;

            var pRegion = pShell.Region;
            var pOtherRegion = pOtherShell.Region;
            // Example: a face between solid region R1 (shell S1) and infinite region R0 (shell
            // S0). Because R0 is infinite, the shells swap: pShell is S0 and pOtherShell is S1. S1
            // is lifted and disposed, any other shells of R1 move into R0, and R1 is removed. The
            // infinite or void side's region survives.
            if (!bSkipShellNesting && pShell != pOtherShell)
            {
                var pInfRegion = pOtherShell.Region;
                if (pInfRegion == InfiniteRegion || pInfRegion.IsVoidRegion)
                {
                    pShell = pOtherFaceuse.Shell;
                    IwAssert.NotNull(pShell);
                    pOtherShell = pStorageFaceuse.Shell;
                    IwAssert.NotNull(pOtherShell);
                }

                // Lift the outer shell from the inner shell.
                var topoTraverser = new IwTopologyTraverser();
                topoTraverser.RemoveShell(pOtherShell, pShell);

                var pPreRegion = pShell.Region;
                var pPostRegion = pOtherShell.Region;
                // The two shells are expected to lie in different regions at this point.
                if (pPreRegion == pPostRegion)
                {
                    IwAssert.Fails();
                }

                // Adopt the topology from the region that was split apart.
                pPostRegion.Remove(pOtherShell);
                pOtherShell.Dispose();
                pOtherShell = null;

                // Every remaining shell of the discarded region is moved into the surviving region
                // before that region is removed and disposed. If the discarded region was the
                // infinite one, the survivor becomes the infinite region and is marked void.
                if (pPostRegion != pPreRegion)
                {
                    var shellArray = new IwTArray<IwShell>(16);
                    pPostRegion.GetShells(shellArray);
                    for (var i = 0; i < shellArray.Size; i++)
                    {
                        var pShellDot = shellArray[i];
                        pPostRegion.Remove(pShellDot);
                        pPreRegion.PostInsert(pShellDot);
                    }
                    if (pPostRegion == InfiniteRegion)
                    {
                        m_pInfiniteRegion = pPreRegion;
                        m_pInfiniteRegion.IsVoidRegion = true;
                    }
                    Remove(pPostRegion);

                    pPostRegion.Dispose();
                }
            }

            var pLoopuseArray = new IwTArray<IwLoopuse>(16);
            var pEdgeuseArray = new IwTArray<IwEdgeuse>(128);
            var pSeamEdgeuseArray = new IwTArray<IwEdgeuse>(16);
            var pVertexuseArray = new IwTArray<IwVertexuse>(16);
            pStorageFaceuse.GetLoopuses(pLoopuseArray);

            // Holds the most recently visited lamina edgeuse. It later seeds the shell traversal
            // and can become the head of an otherwise empty shell.
            IwEdgeuse pFirstFoundEdgeuse = null;

            for (int nbLoopUse = 0; nbLoopUse < pLoopuseArray.Size; ++nbLoopUse)
            {
                var pLoopuse = pLoopuseArray[nbLoopUse];
                var pOtherLoopuse = pLoopuse.OtherLoopuse;

                var pLoop = pLoopuse.Loop;
                // A vertex loopuse wraps a single vertexuse instead of edgeuses. Its vertexuses on
                // both sides are detached; the opposite one is always disposed.
                if (pLoopuse.IsVertexLoopuse())
                {
                    // Take some work out of the normal IwVertex::Remove() function.
                    var pLoopVertexuse = (IwVertexuse) pLoopuse.m_pChild;
                    IwAssert.NotNull(pLoopVertexuse);
                    var pVertex = pLoopVertexuse.Vertex;
                    IwAssert.NotNull(pVertex);

                    var otherLoopVertexuse = (IwVertexuse) pOtherLoopuse.m_pChild;
                    IwAssert.NotNull(otherLoopVertexuse);

                    // If the vertex is full manifold, leave the Vertexuses in the parent 
                    // shell and let the Vertex be momentarily owned by that shell
                    pVertex.GetVertexuses(pVertexuseArray);

                    // Get rid of the Vertex's Vertexuses.
                    pVertex.Remove(otherLoopVertexuse);
                    pVertex.Remove(pLoopVertexuse);

                    otherLoopVertexuse.Dispose();

                    // The vertex survives as an isolated point. The storage-side vertexuse is
                    // reinserted and becomes the sole child of a new vertexuse-type shell in
                    // pShell's region, with its owner fields pointing back to that shell.
                    if (pVertexuseArray.Size == 2)
                    {
                        // Create a shell to hold the orphan vertexuse.
                        var pVertexShell = new IwShell();
                        IwAssert.NotNull(pVertexShell);
                        pShell.Region.PostInsert(pVertexShell);

                        pVertex.PreInsert(pLoopVertexuse);
                        pVertexShell.m_tShellType = IwTopologyType.IwVertexuse;
                        pVertexShell.ListHead = pLoopVertexuse;
                        pLoopVertexuse.m_eTopologyType = IwTopologyType.IwShell;
                        pLoopVertexuse.m_pOwner = pVertexShell;
                    }
                    else
                    {
                        pLoopVertexuse.Dispose();
                    }
                }
                else
                {
                    // This is not a vertex loopuse.  It's a wireframe, laminar or manifold loopuse.
                    pLoopuse.GetEdgeuses(pEdgeuseArray);
                    for (int nbEdgeUse = 0; nbEdgeUse < pEdgeuseArray.Size; ++nbEdgeUse)
                    {
                        var pEdgeuse = pEdgeuseArray[nbEdgeUse];
                        var pOtherEdgeuse = pEdgeuse.Mate;

                        IwAssert.NotNull(pOtherEdgeuse);
                        if (pOtherEdgeuse.Face != pEdgeuse.Face)
                        {
                            IwAssert.Fails();
                        }
                        var pEdge = pEdgeuse.Edge;
                        IwAssert.NotNull(pEdge);

                        // A lamina edge stays as a naked edge. Both edgeuses are reowned directly
                        // by pShell, their loop neighbour links are cleared, and their UV trim
                        // curves are dropped.
                        if (pEdge.IsLamina())
                        {
                            pFirstFoundEdgeuse = pEdgeuse;
                            // Lamina edges become naked edges
                            pEdgeuse.m_tEdgeuseType = IwTopologyType.IwShell;
                            pEdgeuse.m_pSorLU = pShell;
                            pEdgeuse.m_pCCW = pEdgeuse.m_pCW = null;

                            pOtherEdgeuse.m_tEdgeuseType = IwTopologyType.IwShell;
                            pOtherEdgeuse.m_pSorLU = pShell;
                            pOtherEdgeuse.m_pCCW = pOtherEdgeuse.m_pCW = null;

                            pEdgeuse.SetUVTrimCurve(null);
                            pOtherEdgeuse.SetUVTrimCurve(null);

                            // do not delete wireframe edgeuses; there is no second shell edgeuse pointer to NULL
                        }
                        else // manifold edge, which will be deleted
                        {
                            // For a manifold edge, this face's two edgeuses and their start
                            // vertexuses are unlinked and disposed. The edge keeps any edgeuses
                            // held by the neighbouring face.
                            pEdge.Remove(pEdgeuse);
                            pEdge.Remove(pOtherEdgeuse);

                            var pStartVertexuse = pEdgeuse.Vertexuse;
                            IwAssert.NotNull(pStartVertexuse);
                            var pStartVertex = pStartVertexuse.Vertex;
                            IwAssert.NotNull(pStartVertex);
                            pStartVertex.Remove(pStartVertexuse);

                            var pEndVertexuse = pOtherEdgeuse.Vertexuse;
                            IwAssert.NotNull(pEndVertexuse);
                            var pEndVertex = pEndVertexuse.Vertex;
                            IwAssert.NotNull(pEndVertex);
                            pEndVertex.Remove(pEndVertexuse);

                            pEdgeuse.Dispose();
                            pOtherEdgeuse.Dispose();
                            pStartVertexuse.Dispose();
                            pEndVertexuse.Dispose();
                        }
                    }
                }
                // Each loop is disposed, and both of its loopuses are taken off their faceuses
                // before being disposed.
                pLoop.Dispose();
                pLoopuse.Faceuse.Remove(pLoopuse);
                pOtherLoopuse.Faceuse.Remove(pOtherLoopuse);
                pLoopuse.Dispose();
                pOtherLoopuse.Dispose();
            }

            // Both faceuses are disposed only after every loopuse under them is gone. Then the
            // face leaves the face list and is disposed.
            pStorageFaceuse.Dispose();
            pOtherFaceuse.Dispose();

            RemoveFromFaceListHead(pFaceToDelete);
            pFaceToDelete.Dispose();

            // After deleting a face, the vertices that were on its faceuses' loops may not 
            // be vertexuses associated with the shell that says it owns them and may need 
            // to be moved over to the other shell to clean up connectivity.

            if (!bSkipShellNesting)
            {
                // nbFaceVertices counts face vertices not yet found to be connected to the
                // remaining shell topology.
                var nbFaceVertices = faceVertices.Size;
                var topTrav = new IwTopologyTraverser();

                // If we found a seamed or naked edgeuse, start the shellTraversal there which will
                // grab most of the topology that was connected to the outer edge of the face
                if (pFirstFoundEdgeuse != null)
                {
                    // If we don't have a shellHead, give the new outside shell a head
                    // to use in the traversal
                    if (pShell.ListCount == 0)
                    {
                        IwAssert.IsTrue(pFirstFoundEdgeuse != null);
                        pShell.ListHead = pFirstFoundEdgeuse;
                        pShell.m_tShellType = IwTopologyType.IwEdgeuse;
                    }
                    if (pShell.ListHead == null)
                    {
                        IwAssert.Fails();
                    }
                    // The traversal starts at the first face vertex and marks what it reaches. A
                    // vertex that is marked, or is still directly owned by a shell, counts as
                    // accounted for. Example: 4 face vertices with 3 reached leaves nbFaceVertices
                    // at 1, so the island step runs.
                    topTrav.NewMark(pShell);
                    topTrav.ShellTraversal(faceVertices[0], pShell);

                    // Figure out what vertices are orphaned after the shellTraversal.
                    for (var i = 0; i < faceVertices.Size; i++)
                    {
                        var pVertex = faceVertices[i];
                        if (topTrav.IsMarked(pVertex) || pVertex.IsShellVertex())
                        {
                            --nbFaceVertices;
                        }
                    }
                }

                // If the faceVertices aren't all accounted for, this full manifold face deletion created an island.
                if (nbFaceVertices > 0 && pShell != null)
                {
                    IwShell pNewOutsideShell = null;

                    // Make a shell to separate the island collection
                    topTrav.NewMark(pShell);

                    var nbVertices = faceVertices.Size;
                    // Each pass drops accounted-for vertices by nulling their slots. It then
                    // traverses from every remaining vertex, collecting faceuses and shell-level
                    // seam edgeuses that are still reachable in pShell. Whatever is found goes
                    // into a new shell in the same region.
                    for (; nbVertices > 0 && pShell.ListCount > 0; )
                    {
                        for (var i = 0; i < faceVertices.Size; ++i)
                        {
                            var pVertex = faceVertices[i];
                            if (pVertex != null)
                            {
                                if (topTrav.IsMarked(pVertex) || pVertex.IsShellVertex())
                                {
                                    faceVertices[i] = null;
                                    --nbVertices;
                                }
                            }
                        }
                        if (nbFaceVertices == 0)
                        {
                            break;
                        }

                        var size = faceVertices.Size;    // preload value for the loop
                        for (var i = 0; i < size; ++i)
                        {
                            var pVertex = faceVertices[i];
                            if (pVertex != null)
                            {
                                var edgeuseArray = new IwTArray<IwFaceuse>();
                                var seamEdgeuseArray = new IwTArray<IwEdgeuse>();

                                topTrav.ShellTraversal(pVertex, pShell, seamEdgeuseArray, edgeuseArray);

                                if (edgeuseArray.Size != 0 || seamEdgeuseArray.Size != 0)
                                {
                                    var pLocalShell = new IwShell();
                                    pNewOutsideShell = pLocalShell;

                                    pShell.Region.PostInsert(pLocalShell);

                                    // A shell with only seam edgeuses takes the first one as its
                                    // head, with edgeuse type. A shell that received faceuses is
                                    // typed as a faceuse shell.
                                    if (edgeuseArray.Size == 0)
                                    {
                                        if (seamEdgeuseArray.Size > 0)
                                        {
                                            if (seamEdgeuseArray.Size == 0)
                                            {
                                                IwAssert.Fails();
                                            }
                                            pLocalShell.ListHead = seamEdgeuseArray[0];
                                            pLocalShell.m_tShellType = IwTopologyType.IwEdgeuse;
                                        }
                                        else if (pEdgeuseArray.Size == 0)
                                        {
                                            pLocalShell.m_tShellType = IwTopologyType.IwVertexuse;

                                            IwVertexuse pVertexuse = pVertex.PrimaryVertexuse;
                                            pLocalShell.ListHead = pVertexuse;

                                            // inform the vertex of its owner
                                            pVertexuse.m_eTopologyType = IwTopologyType.IwShell;
                                            pVertexuse.m_pOwner = pLocalShell;
                                        }
                                    }

                                    if (edgeuseArray.Size > 0)
                                    {
                                        pLocalShell.m_tShellType = IwTopologyType.IwFaceuse;
                                    }

                                    // Only seam edgeuses owned directly by a shell are repointed
                                    // to the new shell. Edgeuses owned by loops stay where they
                                    // are.
                                    for (var nbSeamEdgeuse = 0; nbSeamEdgeuse < seamEdgeuseArray.Size; ++nbSeamEdgeuse)
                                    {
                                        var pEU = seamEdgeuseArray[nbSeamEdgeuse];
                                        if (pEU.IsShellEdgeuse())
                                        {
                                            pEU.m_pSorLU = pLocalShell;
                                        }
                                    }

                                    // Despite its name, edgeuseArray holds faceuses. Each one
                                    // moves from pShell into the new shell.
                                    for (var nbEdgeUse = 0; nbEdgeUse < edgeuseArray.Size; ++nbEdgeUse)
                                    {
                                        var pFU = edgeuseArray[nbEdgeUse];
                                        pShell.Remove(pFU);
                                        pLocalShell.PostInsert(pFU);
                                    }
                                }
                            }
                        }
                    }

                    if (pShell.ListHead != null || pNewOutsideShell == null)
                    {
                        if (pShell.IsFaceuseShell())
                        {
                            IwAssert.Fails();
                        }
                    }

                    // Only the shell created last is folded back into pShell. Shells made in
                    // earlier iterations stay as separate shells.
                    if (pNewOutsideShell != null)
                    {
                        // we left a wireframe or lamina face capsule traveling by itself in the empty shell.
                        // Drag it back in to its owner and then clean up.
                        var pNewOutsideShellRegion = pShell.Region;
                        pNewOutsideShell.TransferChildrenTo(pShell);
                        pNewOutsideShellRegion.Remove(pNewOutsideShell);
                        pNewOutsideShell.Dispose();
                    }
                }

                // The shell may have become empty
                if (pShell != null)
                {
                    // A shell left without a head is removed from its region and disposed. This
                    // only happens on the shell-nesting path.
                    if (pShell.ListHead == null)
                    {
                        pShell.Region.Remove(pShell);
                        pShell.Dispose();
                        pShell = null;
                    }
                }
            }
        }

        /// <summary>
        /// Full face deletion with shell and region renesting enabled.
        /// </summary>
        public void DeleteFace(IwFace pFaceToDelete)
        {
            var bSkipShellNesting = false;
            DeleteFaceAdvanced(pFaceToDelete, bSkipShellNesting);
        }

        /// <summary>
        /// This function is DELETE FACE's companion for cleaning up the isolated vertexuses.
        /// </summary>
        public static void my_clean_loop_vertexuses(IwVertexuse pVertexuse)
        {
            // It happens upon seam edge deletion.
            if (pVertexuse.IsLoopVertexuse())
            {
                // The partner is looked for among the vertex's vertexuses, first the next node and
                // then the previous one. It must belong to a loopuse of the same loop.
                var pBrother = (IwVertexuse)pVertexuse.NextListNode;
                IwAssert.NotNull(pBrother);

                IwVertexuse pDead = null;
                if (pBrother.IsLoopVertexuse() && pBrother.Loopuse.Loop == pVertexuse.Loopuse.Loop)
                {
                    pDead = pBrother;
                }
                else
                {
                    pBrother = (IwVertexuse)pVertexuse.PreviousListNode;
                    IwAssert.NotNull(pBrother);
                    if (pBrother.IsLoopVertexuse() && pBrother.Loopuse.Loop == pVertexuse.Loopuse.Loop)
                    {
                        pDead = pBrother;
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }

                // Both loop vertexuses are removed from the vertex and disposed. A vertexuse that
                // is not a loop vertexuse is left untouched.
                var pVertex = pVertexuse.Vertex;
                pVertex.Remove(pVertexuse);
                pVertex.Remove(pDead);
                pVertexuse.Dispose();
                pDead.Dispose();
            }
        }


        /// <summary>
        /// Before removal, the CEdge's curve must be owned by something other than the CEdge
        /// itself. The CEdge is then taken off the CEdge list and disposed.
        /// </summary>
        public void DeleteCEdge(IwCEdge pCEdgeToDelete)
        {
            // Let the world know the ops will happen soon.
            Notify(IwNotifyOperation.PreEditNotification);
            IwAssert.IsTrue(pCEdgeToDelete.Curve.Owner != pCEdgeToDelete);

            RemoveFromCEdgeListHead(pCEdgeToDelete);
            pCEdgeToDelete.Dispose();
        }

        /// <summary>
        /// Same pattern for a CFace: its surface must not be owned by the CFace when it is unlisted
        /// and disposed.
        /// </summary>
        public void DeleteCFace(IwCFace pCFaceToDelete)
        {
            // Let the world know the ops will happen soon.
            Notify(IwNotifyOperation.PreEditNotification);
            IwAssert.IsTrue(pCFaceToDelete.Surface.SurfaceOwner != pCFaceToDelete);

            RemoveFromCFaceListHead(pCFaceToDelete);
            pCFaceToDelete.Dispose();
        }

        /// <summary>
        /// The vertex must have exactly two edges, one of them pEdgeToDelete. The other edge is
        /// stretched across the deleted edge's range, then SqueezeEdge collapses the deleted edge
        /// onto its far vertex. Finally the stretched edge's UV trims are rebuilt. The recycled
        /// arrays are returned in the finally block, even when a step throws.
        /// </summary>
        public void DeleteTopologicalVertex(IwVertex pVertexToDelete, IwEdge pEdgeToDelete)
        {
            // Let the world know the ops will happen soon.
            Notify(IwNotifyOperation.PreEditNotification);


            IwAssert.NotNull(pVertexToDelete);
            IwAssert.NotNull(pEdgeToDelete);

            var edgeArray = IwEdge.Bin.RecycleArray();
            var edgeuseArray = IwEdgeuse.Bin.RecycleArray();
            try
            {
                pVertexToDelete.GetEdges(edgeArray);

                if (edgeArray.Size != 2)
                {
                    IwAssert.Fails();
                }

                if (edgeArray[0] != pEdgeToDelete)
                {
                    if (edgeArray[1] != pEdgeToDelete)
                    {
                        IwAssert.Fails();
                    }
                }

                // The edge that stays is whichever of the two is not pEdgeToDelete.
                var pEdgeToStretch = edgeArray[0];
                if (pEdgeToStretch == pEdgeToDelete)
                {
                    pEdgeToStretch = edgeArray[1];
                }

                var pStretchCurve = pEdgeToDelete.Curve;
                var pRemainingCurve = pEdgeToStretch.Curve;

                // Both edges sharing one curve object means a seam, or an edge that has collapsed
                // onto itself.
                if (pStretchCurve == pRemainingCurve)
                {
                    // This is a topological edge (seam or collapsed onto itself).
                    if (pStretchCurve.IsPeriodic())
                    {
                        // We've got a pipe face with a seam and one of its ends has been merged up topologically, so 
                        // that both ends of the pipe are there as separate edges.
                        var pOtherEndVertex = pEdgeToStretch.GetOtherVertex(pVertexToDelete);
                        var pVertexToStay = pEdgeToDelete.GetOtherVertex(pVertexToDelete);

                        bool found;
                        double p0, p1;
                        // The far vertex of the remaining edge is projected onto the closed curve
                        // within 100 times its tolerance; for example, a tolerance of 1e-6 gives
                        // 1e-4. The resulting parameter p0 is where the closed curve is split and
                        // rejoined.
                        pStretchCurve.DropPoint(pOtherEndVertex.Point, pOtherEndVertex.Tolerance * 100, out found, out p0,
                            out p1);
                        if (!found)
                        {
                            IwAssert.Fails();
                        }

                        // The as-cast yields null for curves that are not B-splines. The check
                        // after it tests that same cast.
                        var pNurbsCurve = pStretchCurve as IwBSplineCurve;
                        if (null == pStretchCurve as IwBSplineCurve)
                        {
                            IwAssert.Fails();
                        }

                        pNurbsCurve.CreateBySplitAndJoinClosed(p0, out var pNewNurbs);
                        if (pNewNurbs == null)
                        {
                            IwAssert.Fails();
                        }

                        // The remaining edge takes the re-split curve and its full natural
                        // interval. When its two ends are different vertices, the interval's max
                        // is then cut to the projection of the staying vertex.
                        pEdgeToStretch.Curve = pNewNurbs;
                        pEdgeToStretch.m_vInterval = pNewNurbs.NaturalInterval;

                        // Check if this edge is not collapsed at both ends
                        if (pOtherEndVertex != pVertexToStay)
                        {
                            pNewNurbs.DropPoint(pVertexToStay.Point, pVertexToStay.Tolerance * 100,
                                out found, out p0, out p1);
                            if (!found)
                            {
                                IwAssert.Fails();
                            }

                            pEdgeToStretch.m_vInterval.Max = p0;
                        }
                    }
                    else
                    {
                        // Non-periodic curves collapse correctly.
                        pEdgeToStretch.m_vInterval.AddValue(pEdgeToDelete.Interval.Min);
                        pEdgeToStretch.m_vInterval.AddValue(pEdgeToDelete.Interval.Max);
                    }
                }
                else
                {
                    // Regular (non-seam) topological edge where the edge has collapsed 
                    // onto one of its neighbors.
                    var pEdgeToStretchVertex = pEdgeToStretch.StartVertex;
                    var whichStretchEnd = 0;
                    if (pEdgeToStretchVertex != pVertexToDelete)
                    {
                        whichStretchEnd = 1;
                    }
                    var pEdgeToDeleteVertex = pEdgeToDelete.StartVertex;
                    var whichDeleteEnd = 0;
                    if (pEdgeToDeleteVertex != pVertexToDelete)
                    {
                        whichDeleteEnd = 1;
                    }
                    var cInterval = pEdgeToDelete.Interval;
                    // Each edge's curve is turned into NURBS form, wrapped in a new IwBSplineCurve
                    // and trimmed to that edge's interval before the two are joined.
                    var pStretchNurbs = pStretchCurve.GetNURBS(false);
                    IwAssert.NotNull(pStretchNurbs);
                    var pStretchNurbsNew = new IwBSplineCurve(pStretchNurbs);
                    pStretchNurbsNew.Trim(ref cInterval);

                    cInterval = pEdgeToStretch.Interval;
                    var pMergeNurbs = pRemainingCurve.GetNURBS(false);
                    IwAssert.NotNull(pMergeNurbs);
                    IwCurve pMergeNurbsNew = new IwBSplineCurve(pMergeNurbs);
                    pMergeNurbsNew.Trim(ref cInterval);

                    (pMergeNurbsNew as IwBSplineCurve).JoinWith(whichStretchEnd, pStretchNurbsNew, whichDeleteEnd, true);

                    // Check to see we can make the curve analytic.
                    pMergeNurbsNew.CreateAnalyticCurve(pMergeNurbsNew.NaturalInterval, out var pAnalyticCurve);
                    if (pAnalyticCurve != null && !(pAnalyticCurve is IwLine))
                    {
                        pAnalyticCurve = null;
                    }
                    if (pAnalyticCurve != null)
                    {
                        pMergeNurbsNew = pAnalyticCurve;
                    }

                    // retarget the pRemainingCurve from pStretchCurve to pMergeNurbsNew
                    if (pRemainingCurve.Owner != null && pRemainingCurve.Owner != pEdgeToStretch)
                    {
                        var pCurveOwner = (IwCEdge)pRemainingCurve.Owner;
                        pCurveOwner.RemoveEdge(pEdgeToStretch);
                    }
                    else
                    {
                        pEdgeToStretch.Curve.Dispose();
                    }
                    pEdgeToStretch.Curve = pMergeNurbsNew;
                    pEdgeToStretch.m_vInterval = pMergeNurbsNew.NaturalInterval;
                    pMergeNurbsNew.SetOwner(pEdgeToStretch);
                }

                // Stale UV trims are cleared before the squeeze. The loop after the squeeze
                // recreates every missing trim.
                pEdgeToStretch.GetEdgeuses(edgeuseArray);
                for (var i = 0; i < edgeuseArray.Size; i++)
                {
                    var pEdgeuse = edgeuseArray[i];
                    if (pEdgeuse.m_pUVTrimCurve != null)
                    {
                        pEdgeuse.m_pUVTrimCurve = null;
                    }
                }

                // SqueezeEdge receives the deleted edge together with its far vertex, the one that
                // stays.
                var pOtherVertex = pEdgeToDelete.GetOtherVertex(pVertexToDelete);
                SqueezeEdge(pEdgeToDelete, pOtherVertex);

                pEdgeToStretch.Notify(IwNotifyOperation.PreEditNotification);

                // Each edgeuse with no trim curve gets one from CreateUVTrimCurve, stored along
                // with its deviation.
                pEdgeToStretch.GetEdgeuses(edgeuseArray);
                for (var i = 0; i < edgeuseArray.Size; i++)
                {
                    var pEdgeuse = edgeuseArray[i];
                    if (pEdgeuse.UVTrimCurve == null)
                    {
                        IwCurve pTrimCurve;
                        double maxDeviation;
                        pEdgeuse.CreateUVTrimCurve(out maxDeviation, out pTrimCurve);
                        pEdgeuse.SetUVTrimCurve(pTrimCurve, maxDeviation);
                    }
                }
            }
            finally // cleanup
            {
                // The borrowed arrays go back to their bins whether or not an assertion or
                // exception interrupted the work.
                IwEdge.Bin.RecycleArray(edgeArray);
                IwEdgeuse.Bin.RecycleArray(edgeuseArray);
            }
        }
    }
}
