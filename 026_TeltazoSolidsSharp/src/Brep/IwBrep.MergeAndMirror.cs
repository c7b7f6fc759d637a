/*
 * Merges a copy of another brep's topology and geometry into this one, mirrors this brep in place
 * across a plane, and reacts to notifications sent to the brep. MergeBrep creates copies in a
 * fixed order: regions and shells, then faces with their faceuses and loops, then edges with
 * edgeuses, then vertices with vertexuses. It records each copy in an array indexed by the source
 * item's number, then walks the source again to translate its cross pointers through that array.
 * Mirror rewrites vertices, edge curves and face surfaces, clearing UV trim curves first and
 * rebuilding them at the end. Notify keeps the brep's object cache in step with edits, splits and
 * new topology.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Copies every region, shell, face, loop, edge, vertex and their uses from crBrepToMerge
        /// into this brep, then fills in the cross pointers in later passes. The cross pointers are
        /// deferred because each one must resolve through aTopArray to a copy that already exists.
        /// aTopArray is indexed by the numbering of the merged brep. Left out, the operation is
        /// CombineOnly, the merged brep is numbered here and its items are notified of their copies.
        /// </summary>
        public void MergeBrep(IwBrep crBrepToMerge, IwMergeOperationType eMergeOperation = IwMergeOperationType.CombineOnly, int lNumberedCount = 0, bool bSkipNotify = false)
        {
            int lCnt;
            // A null source is reported through IwAssert and nothing is copied, so this brep is
            // left unchanged.
            if (crBrepToMerge == null)
            {
                IwAssert.Message(": No brep to be merged into this brep");
                return;
            }

            // Only CombineOnly copies anything; every later pass in this block depends on the
            // copies recorded by the passes before it.
            if (eMergeOperation == IwMergeOperationType.CombineOnly)
            {
                // A caller that has already numbered the source passes its item count here and
                // skips the extra numbering pass; with zero, the source is numbered now and lCnt
                // receives the count.
                lCnt = lNumberedCount;
                if (lCnt == 0)
                {
                    crBrepToMerge.NumberBrep(false, out lCnt);
                }

                // One slot per numbered source item, so GetTopologyCopy can map any source item to
                // its copy in constant time; items are numbered before they are looked up, which
                // is why the array is sized first.
                IwTArray<IwTopology> aTopArray = new();
                aTopArray.SetSize(lCnt);

                // The source's infinite region is not duplicated but mapped onto this brep's own
                // infinite region, so a brep only ever has the one infinite region from this path.
                IwRegion pOurInfinite = InfiniteRegion;
                IwRegion pMergeInfinite = crBrepToMerge.InfiniteRegion;

                IwTArray<IwRegion> tArray = new();
                IwTArray<IwShell> shellArray = new();

                // The same region array is walked again later to fix shell list heads, once faces,
                // edges and vertices have copies.
                crBrepToMerge.GetRegions(tArray);

                // Copy Topology from Merge Brep
                // Merged Infinite region
                CopyTopologyItem(pMergeInfinite, pOurInfinite, aTopArray);

                // Merged regions
                for (int i = 0; i < tArray.Size; i++)
                {
                    IwRegion pRegion = tArray[i];
                    // If the source's infinite region is among the regions returned, this lookup
                    // finds the mapping made just above, and its shells are added to our infinite
                    // region instead of a new one.
                    IwRegion pOurRegion = (IwRegion)GetTopologyCopy(pRegion, aTopArray);
                    if (pOurRegion == null)
                    {
                        // We did not have a region id. Make a new region. 
                        pOurRegion = new IwRegion();
                        CopyTopologyItem(pRegion, pOurRegion, aTopArray);
                        PostInsert(pOurRegion);
                    }
                    // The void flag is copied for both new regions and the reused infinite region.
                    pOurRegion.IsVoidRegion = pRegion.IsVoidRegion;

                    pRegion.GetShells(shellArray);
                    // Region and shell notifications are skipped when bSkipNotify is set; the copy
                    // mapping in aTopArray is kept either way.
                    if (!bSkipNotify) pRegion.Notify(IwNotifyOperation.CopyNotification, pOurRegion, null);
                    for (int j = 0; j < shellArray.Size; j++)
                    {
                        IwShell pShell = shellArray[j];
                        // Each shell is created empty here; its list head and count are filled in
                        // after all faceuses, edgeuses and vertexuses exist.
                        IwShell pOurShell = new();
                        CopyTopologyItem(pShell, pOurShell, aTopArray);
                        pOurRegion.PostInsert(pOurShell);
                        // The shell keeps the type of its source (faceuse, wire or vertex shell).
                        pOurShell.m_tShellType = pShell.m_tShellType;
                        if (!bSkipNotify) pShell.Notify(IwNotifyOperation.CopyNotification, pOurShell, null);
                    }
                }

                IwTArray<IwFace> pFaceArray = new();
                IwTArray<IwLoop> pLoopArray = new();

                crBrepToMerge.GetFaces(pFaceArray);

                // Merged Faces
                for (int i = 0; i < pFaceArray.Size; i++)
                {
                    IwFace pFace = pFaceArray[i];

                    // pFU is the source face's primary faceuse and pFUlt its partner; both are
                    // copied so the pair can be linked the same way in this brep.
                    IwFaceuse pFU = pFace.m_pFU;
                    IwFaceuse pFUlt = pFU.otherFaceuse;

                    // Face, faceuse pair and loops are created together, but their list owner and
                    // sibling pointers are only set in the later pass over faces.
                    IwFace pOurFace = new();
                    IwFaceuse pOurFU = new();
                    IwFaceuse pOurFUlt = new();

                    CopyTopologyItem(pFace, pOurFace, aTopArray);
                    CopyTopologyItem(pFU, pOurFU, aTopArray);
                    CopyTopologyItem(pFUlt, pOurFUlt, aTopArray);

                    if (!bSkipNotify)
                    {
                        pFace.Notify(IwNotifyOperation.CopyNotification, pOurFace, null);
                        pFU.Notify(IwNotifyOperation.CopyNotification, pOurFU, null);
                        pFUlt.Notify(IwNotifyOperation.CopyNotification, pOurFUlt, null);
                    }

                    // Each of the above passes should have slotted the copy into the 
                    // topology item tables. Now perform surface
                    // copy. We want the tracking of the surface's id to the CFace in the
                    // original brep to be maintained (and therefore we copy the surface).
                    IwSurface pSurface = pFace.Surface;
                    IwSurface pOurSurface;
                    pSurface.Copy(out pOurSurface);
                    // Surface copy notifications go out even when bSkipNotify is set, unlike the
                    // topology notifications above.
                    pSurface.Notify(IwNotifyOperation.CopyNotification, pOurSurface, null);

                    pOurFace.m_bNaturalTrimming = pFace.m_bNaturalTrimming;
                    pOurFace.m_pSurface = pOurSurface;
                    pOurSurface.SetOwner(pOurFace);

                    pOurFace.m_vUVDomain = pFace.m_vUVDomain;
                    // The copied face's tolerance is never tighter than this brep's: with a brep
                    // tolerance of 1e-6, a face at 1e-4 keeps 1e-4 and a face at 1e-8 is raised to
                    // 1e-6.
                    pOurFace.m_dTol = Math.Max(m_dTol, pFace.m_dTol);

                    // Keeping the source's unique id lets IDMappersGenerateUsingExistingUniqueIDs
                    // at the end rebuild the face id mapping from these ids.
                    pOurFace.UniqueId = pFace.UniqueId;

                    // The two faceuses point to the face and to each other only after the face is
                    // in our face list.
                    AddToFaceListHead(pOurFace);
                    pOurFU.face = pOurFace;
                    pOurFUlt.face = pOurFace;
                    pOurFU.otherFaceuse = pOurFUlt;
                    pOurFUlt.otherFaceuse = pOurFU;

                    pOurFU.orientation = pFU.orientation;
                    pOurFUlt.orientation = pFUlt.orientation;

                    // The face's primary faceuse is chosen by orientation: the copy of the source
                    // primary is used when it has SameOrientation, otherwise its partner is.
                    if (pOurFU.orientation == IwOrientationType.SameOrientation)
                    {
                        pOurFace.m_pFU = pOurFU;
                    }
                    else
                    {
                        pOurFace.m_pFU = pOurFUlt;
                    }

                    // Merge the Loops themselves.
                    pFace.GetLoops(pLoopArray);
                    // pLoopArray is refilled for each face by GetLoops, so it only holds the
                    // current face's loops.
                    for (int j = 0; j < pLoopArray.Size; j++)
                    {
                        IwLoop pLoop = pLoopArray[j];
                        IwLoopuse pLU = pLoop.loopuse;
                        IwLoopuse pLULT = pLU.m_pOtherLoopuse;

                        IwLoop pOurLoop = new();
                        IwLoopuse pOurLU = new();
                        IwLoopuse pOurLULT = new();

                        CopyTopologyItem(pLoop, pOurLoop, aTopArray);
                        CopyTopologyItem(pLU, pOurLU, aTopArray);
                        CopyTopologyItem(pLULT, pOurLULT, aTopArray);

                        if (!bSkipNotify)
                        {
                            pLoop.Notify(IwNotifyOperation.CopyNotification, pOurLoop, null);
                            pLU.Notify(IwNotifyOperation.CopyNotification, pOurLU, null);
                            pLULT.Notify(IwNotifyOperation.CopyNotification, pOurLULT, null);
                        }

                        // The loop's primary loopuse follows the same orientation rule as the
                        // face's primary faceuse above.
                        if (pOurFU.orientation == IwOrientationType.SameOrientation)
                        {
                            pOurLoop.loopuse = pOurLU;
                        }
                        else
                        {
                            pOurLoop.loopuse = pOurLULT;
                        }
                        // Both loopuses point to the same loop and to each other, mirroring the
                        // source pair.
                        pOurLU.m_pLoop = pOurLoop;
                        pOurLULT.m_pLoop = pOurLoop;
                        pOurLU.m_pOtherLoopuse = pOurLULT;
                        pOurLULT.m_pOtherLoopuse = pOurLU;

                        // Each loopuse goes into the copy of the faceuse holding its source (the
                        // loop's primary loopuse need not be on the face's primary faceuse).
                        bool bOnPrimary = pLU.ListOwner == pFU;
                        (bOnPrimary ? pOurFU : pOurFUlt).PostInsert(pOurLU);
                        (bOnPrimary ? pOurFUlt : pOurFU).PostInsert(pOurLULT);

                        // Child type and orientation are copied, but the child pointer itself
                        // waits for the list pass, because its edgeuse or vertexuse copy does not
                        // exist yet.
                        pOurLU.m_eChildType = pLU.m_eChildType;
                        pOurLULT.m_eChildType = pLULT.m_eChildType;
                        pOurLU.m_eOrientation = pLU.m_eOrientation;
                        pOurLULT.m_eOrientation = pLULT.m_eOrientation;
                    } // per loop
                } // per face

                IwTArray<IwEdge> pEdgeArray = new();
                IwTArray<IwEdgeuse> pEdgeuseArray = new();

                // Merged Edges
                crBrepToMerge.GetEdges(pEdgeArray);
                // Edges are copied after faces and loops, so the loopuse lookups made for each
                // edgeuse below already find their copies.
                for (int i = 0; i < pEdgeArray.Size; i++)
                {
                    IwEdge pEdge = pEdgeArray[i];
                    IwEdge pOurEdge = new();

                    // Copy geometry first.
                    IwCurve pCurve = pEdge.Curve;
                    IwCurve pOurCurve;
                    pCurve.Copy(out pOurCurve);
                    pCurve.Notify(IwNotifyOperation.CopyNotification, pOurCurve, null);

                    // The edge owns its own curve copy; curve copy notifications are sent whatever
                    // bSkipNotify says.
                    pOurEdge.m_pCurve = pOurCurve;
                    pOurCurve.SetOwner(pOurEdge);

                    pOurEdge.m_vInterval = pEdge.m_vInterval;
                    // As with faces, an edge copy takes the larger of this brep's tolerance and
                    // the edge's own.
                    pOurEdge.m_dTol = Math.Max(m_dTol, pEdge.m_dTol);

                    pOurEdge.UniqueId = pEdge.UniqueId;

                    CopyTopologyItem(pEdge, pOurEdge, aTopArray);
                    if (!bSkipNotify) pEdge.Notify(IwNotifyOperation.CopyNotification, pOurEdge, null);

                    AddToEdgeListHead(pOurEdge);

                    pEdge.GetEdgeuses(pEdgeuseArray);
                    for (int j = 0; j < pEdgeuseArray.Size; j++)
                    {
                        IwEdgeuse pEdgeuse = pEdgeuseArray[j];
                        IwEdgeuse pOurEdgeuse = new();

                        // Type and orientation are copied directly; the neighbour pointers m_pCCW
                        // and m_pCW stay null until the edgeuse pass at the end of the combine.
                        pOurEdgeuse.m_tEdgeuseType = pEdgeuse.m_tEdgeuseType;
                        pOurEdgeuse.m_eOrientation = pEdgeuse.m_eOrientation;

                        // Remodeling info should all be null but...
                        pOurEdgeuse.m_pSorLU = GetTopologyCopy(pEdgeuse.m_pSorLU, aTopArray);
                        pOurEdgeuse.m_pUVTrimCurve = null;
                        pOurEdgeuse.m_pCCW = null;
                        pOurEdgeuse.m_pCW = null;
                        // A UV trim curve, when present, gets its own copy; otherwise the copied
                        // edgeuse keeps a null trim curve.
                        if (pEdgeuse.m_pUVTrimCurve != null)
                        {
                            pEdgeuse.m_pUVTrimCurve.Copy(out IwCurve pUVc);
                            IwAssert.NotNull(pUVc);
                            pOurEdgeuse.m_pUVTrimCurve = pUVc;
                            IwAssert.NotNull(pOurEdgeuse.m_pUVTrimCurve);
                        }

                        // The edgeuse is put in the edge's list before it is registered, in the
                        // same order as the source's edgeuse list is walked.
                        pOurEdge.PostInsert(pOurEdgeuse);
                        CopyTopologyItem(pEdgeuse, pOurEdgeuse, aTopArray);
                        if (!bSkipNotify) pEdgeuse.Notify(IwNotifyOperation.CopyNotification, pOurEdgeuse, null);
                    }
                }

                IwTArray<IwVertex> vArray = new();
                IwTArray<IwVertexuse> vuArray = new();

                // Merged Vertices
                crBrepToMerge.GetVertices(vArray);
                // Vertices come after edges, so each vertexuse's owning edgeuse already has a copy
                // to look up.
                for (int i = 0; i < vArray.Size; i++)
                {
                    IwVertex pVertex = vArray[i];
                    IwVertex pOurVertex = new();

                    // The vertex is added to our vertex list before its point and tolerance are
                    // set.
                    AddToVertexListHead(pOurVertex);

                    pOurVertex.Point = pVertex.Point;
                    // Same tolerance rule as faces and edges: the copy never gets a smaller
                    // tolerance than the brep.
                    pOurVertex.Tolerance = Math.Max(m_dTol, pVertex.Tolerance);
                    pOurVertex.UniqueId = pVertex.UniqueId;

                    CopyTopologyItem(pVertex, pOurVertex, aTopArray);
                    if (!bSkipNotify) pVertex.Notify(IwNotifyOperation.CopyNotification, pOurVertex, null);

                    pVertex.GetVertexuses(vuArray);
                    for (int j = 0; j < vuArray.Size; j++)
                    {
                        IwVertexuse pVertexuse = vuArray[j];
                        IwVertexuse pOurVertexuse = new();

                        pOurVertex.PostInsert(pOurVertexuse);
                        CopyTopologyItem(pVertexuse, pOurVertexuse, aTopArray);
                        if (!bSkipNotify) pVertexuse.Notify(IwNotifyOperation.CopyNotification, pOurVertexuse, null);

                        // The owner is cast to an edgeuse, so this path expects each source
                        // vertexuse's owner to map to an edgeuse copy.
                        pOurVertexuse.m_pOwner = (IwEdgeuse)GetTopologyCopy(pVertexuse.m_pOwner, aTopArray);
                        pOurVertexuse.m_eTopologyType = pVertexuse.m_eTopologyType;

                    } // per VertexUse
                } // per Vertex

                IwTArray<IwRegion> rArray = new();
                IwTArray<IwShell> sArray = new();

                // Region Head Shell and Fix Shell ListOwner
                crBrepToMerge.GetRegions(rArray);
                // With every item copied, each shell's list head can now be translated to the copy
                // of the source head, and its count copied as-is.
                for (int i = 0; i < rArray.Size; i++)
                {
                    rArray[i].GetShells(sArray);
                    for (int j = 0; j < sArray.Size; j++)
                    {
                        IwShell pShell = sArray[j];
                        IwShell pOurShell = (IwShell)GetTopologyCopy(pShell, aTopArray);
                        // A shell with a null list head keeps the null head its fresh copy started
                        // with.
                        if (pShell.ListHead != null) pOurShell.ListHead = GetTopologyCopy((IwTopology)pShell.ListHead, aTopArray);
                        pOurShell.ListCount = pShell.ListCount;
                    }
                }

                // List pointers and loop Faceuse pointers
                IwTArray<IwFace> faces = new();
                IwTArray<IwLoop> loops = new();

                crBrepToMerge.GetFaces(faces);
                // Second walk over the faces: faceuse list owner and next and previous nodes can
                // only be translated now that every shell and faceuse has a copy.
                for (int i = 0; i < faces.Size; i++)
                {
                    IwFace pFace = faces[i];
                    IwFaceuse pFU = pFace.m_pFU;
                    IwFaceuse pFUlt = pFU.otherFaceuse;

                    IwFaceuse pOurFU = (IwFaceuse)GetTopologyCopy(pFU, aTopArray);
                    IwFaceuse pOurFUlt = (IwFaceuse)GetTopologyCopy(pFUlt, aTopArray);

                    // Each pointer is looked up through aTopArray, so a source pointer into any
                    // item of the merged brep becomes a pointer to that item's copy in this brep.
                    pOurFU.ListOwner = GetTopologyCopy((IwTopology)pFU.ListOwner, aTopArray);
                    pOurFU.NextListNode = GetTopologyCopy((IwTopology)pFU.NextListNode, aTopArray);
                    pOurFU.PreviousListNode = GetTopologyCopy((IwTopology)pFU.PreviousListNode, aTopArray);

                    pOurFUlt.ListOwner = GetTopologyCopy((IwTopology)pFUlt.ListOwner, aTopArray);
                    pOurFUlt.NextListNode = GetTopologyCopy((IwTopology)pFUlt.NextListNode, aTopArray);
                    pOurFUlt.PreviousListNode = GetTopologyCopy((IwTopology)pFUlt.PreviousListNode, aTopArray);

                    pFace.GetLoops(loops);
                    for (int j = 0; j < loops.Size; j++)
                    {
                        IwLoop pLoop = loops[j];
                        IwLoopuse pLU = pLoop.loopuse;
                        IwLoopuse pLULT = pLU.m_pOtherLoopuse;

                        IwLoopuse pOurLU = (IwLoopuse)GetTopologyCopy(pLU, aTopArray);
                        IwLoopuse pOurLULT = (IwLoopuse)GetTopologyCopy(pLULT, aTopArray);

                        // The loopuse back pointers to faceuses (their list owners) are set once
                        // all faceuses have copies.
                        pOurLU.ListOwner = GetTopologyCopy((IwTopology)pLU.ListOwner, aTopArray);
                        // Both loopuses' list owners are translated here, matching the faceuse
                        // each was inserted into in the face pass.
                        pOurLULT.ListOwner = GetTopologyCopy((IwTopology)pLULT.ListOwner, aTopArray);
                        // Each loopuse's first edgeuse (or vertexuse) is copied across as well.
                        pOurLU.m_pChild = GetTopologyCopy(pLU.m_pChild, aTopArray);
                        // m_pChild may be an edgeuse or a vertexuse, so it can only be resolved
                        // after both the edge and vertex passes.
                        pOurLULT.m_pChild = GetTopologyCopy(pLULT.m_pChild, aTopArray);

                    } // per Loop
                } // per Face

                // Edgeuse pointers
                pEdgeArray.ReSet();
                // The arrays are cleared and refilled so this last pass sees the same edges and
                // edgeuses as the edge pass did.
                pEdgeuseArray.ReSet();

                crBrepToMerge.GetEdges(pEdgeArray);
                for (int i = 0; i < pEdgeArray.Size; i++)
                {
                    IwEdge pEdge = pEdgeArray[i];
                    pEdge.GetEdgeuses(pEdgeuseArray);
                    for (int j = 0; j < pEdgeuseArray.Size; j++)
                    {
                        IwEdgeuse pEdgeuse = pEdgeuseArray[j];
                        IwEdgeuse pOurEdgeuse = (IwEdgeuse)GetTopologyCopy(pEdgeuse, aTopArray);

                        // m_pCCW and m_pCW are treated as a pair: when the source has no CCW
                        // neighbour, both copied neighbours are null.
                        if (pEdgeuse.m_pCCW != null)
                        {
                            pOurEdgeuse.m_pCCW = (IwEdgeuse)GetTopologyCopy(pEdgeuse.m_pCCW, aTopArray);
                            pOurEdgeuse.m_pCW = (IwEdgeuse)GetTopologyCopy(pEdgeuse.m_pCW, aTopArray);
                        }
                        else
                        {
                            pOurEdgeuse.m_pCCW = null;
                            pOurEdgeuse.m_pCW = null;
                        }

                        // The vertexuse pointer waits until now because vertexuses are copied
                        // after edgeuses.
                        pOurEdgeuse.m_pVU = (IwVertexuse)GetTopologyCopy(pEdgeuse.m_pVU, aTopArray);

                    } // per Edgeuse
                } // per Edge

                // Need to renumber the brep if we did the numbering up front. Otherwise leave it be.
                if (lNumberedCount == 0)
                    NumberBrep(true, out lCnt);

                // The face id mapper is only rebuilt when the source brep has one, using the
                // unique ids copied onto faces and edges above.
                if (crBrepToMerge.m_faceIdMapper != null)
                {
                    IDMappersGenerateUsingExistingUniqueIDs();
                }
            }

            if (eMergeOperation == IwMergeOperationType.IntersectOnly)
            {
                IwTArray<IwFace> faces1 = new();
                IwTArray<IwFace> faces2 = new();

                GetFaces(faces1);
                crBrepToMerge.GetFaces(faces2);

                for (int i = 0; i < faces1.Size; i++)
                {
                    IwFace pFace1 = faces1[i];

                    for (int j = 0; j < faces2.Size; j++)
                    {
                        IwFace pFace2 = faces2[j];

                        _ = Math.Min(pFace1.Tolerance, pFace2.Tolerance) / 3;

                        IwAssert.Fails();
                    }
                }
            }
        }

        /// <summary>
        /// Reflects this brep in place across crMirrorPlane: vertex points are mirrored, each edge
        /// and face gets a mirrored copy of its geometry, and the edgeuse and faceuse orderings are
        /// swapped so the topology agrees with the reflected geometry.
        /// </summary>
        public void Mirror(IwAxis2Placement crMirrorPlane)
        {
            // A pre-edit notification on the brep deletes its object cache through the Notify
            // override below, so no spatial tree still holds pre-mirror extents.
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            // Will need to recreate these later.
            IwTrimmingTools.ClearUVTrimCurves(this);

            // Vertices are mirrored first and hold only a point, so no other geometry depends on
            // them being done in a given order.
            IwTArray<IwVertex> vertices = new();
            GetVertices(vertices);

            IwTArray<IwEdgeuse> pEdgeuses;
            IwTArray<IwEdge> pEdges;

            IwTArray<IwCurve> curves;
            IwTArray<IwFace> faces;

            IwTArray<IwSurface> surfaces;
            IwTArray<IwRegion> regions;

            for (int ii = 0; ii < vertices.Size; ii++)
            {
                IwVector3d v = vertices[ii].Point;

                vertices[ii].Notify(IwNotifyOperation.PreEditNotification, null, null);

                // Each vertex gets its own pre-edit notification before its point is replaced by
                // the mirrored point.
                v = crMirrorPlane.MirrorPoint(v);
                vertices[ii].Point = v;
            }

            pEdgeuses = new IwTArray<IwEdgeuse>();
            pEdges = new IwTArray<IwEdge>();

            curves = new IwTArray<IwCurve>();
            GetCurves(curves);

            // GetCurves yields the edge curves; each one is replaced by a mirrored copy and then
            // disposed.
            for (int edgeCurveIndex = 0; edgeCurveIndex < curves.Size; edgeCurveIndex++)
            {
                IwCurve pCurve1 = curves[edgeCurveIndex];
                IwAssert.NotNull(pCurve1);

                // The curve's owner is taken as the edge to update; for a composite edge this is
                // the IwCEdge that holds the shared curve.
                IwEdge pOurEdge = (IwEdge)pCurve1.Owner;

                pOurEdge.Notify(IwNotifyOperation.PreEditNotification, null, null);

                pCurve1.CreateMirrorCurve(crMirrorPlane, out IwCurve pOurCurve);

                // The mirrored curve's parameterization is reversed, and the edgeuses of every
                // edge using it are reordered below to match.
                pOurCurve.ReverseParameterization();

                pOurCurve.SetOwner(pOurEdge);
                pOurEdge.Curve = pOurCurve;

                pEdges.ReSet();
                // A composite edge shares its curve with all of its sub-edges, so each sub-edge
                // gets the new curve and is reordered; a plain edge is handled alone.
                if (pOurEdge is IwCEdge)
                {
                    ((IwCEdge)pOurEdge).GetEdges(pEdges);
                    for (int ce = 0; ce < pEdges.Size; ce++)
                    {
                        pEdges[ce].Curve = pOurCurve;
                    }
                }
                else
                {
                    pEdges.Add(pOurEdge);
                }

                // Reverse the edge orientation.
                for (int i = 0; i < pEdges.Size; i++)
                {
                    // pEdgeuses is refilled for each edge by GetEdgeuses before the edge's list is
                    // emptied.
                    IwEdge pEdge = pEdges[i];

                    pEdge.GetEdgeuses(pEdgeuses);

                    // First remove the edgeuses. No need for notifications.
                    for (int j = 0; j < pEdgeuses.Size; j++)
                    {
                        pEdge.Remove(pEdgeuses[j]);
                    }

                    // Add back in the edgeuses in the same pair ordering but reverse the element ordering
                    for (int j = 0; j + 1 < pEdgeuses.Size; )
                    {
                        // Edgeuses are taken two at a time and put back second first: for a list
                        // a, b, c, d the calls are PostInsert b, a, then d, c.
                        IwEdgeuse pPredecessor = pEdgeuses[j];
                        j++;

                        IwEdgeuse pSuccessor = pEdgeuses[j];

                        pEdge.PostInsert(pSuccessor);
                        pEdge.PostInsert(pPredecessor);

                        j++;
                    }
                }
                // The old curve is disposed only after every edge that used it points at the
                // mirrored curve.
                pCurve1.Dispose();
            }

            faces = new IwTArray<IwFace>();
            new IwTArray<IwLoop>();

            surfaces = new IwTArray<IwSurface>();
            // Surfaces are handled like curves: each is mirrored, given to its face and then
            // disposed.
            GetSurfaces(surfaces);

            IwExtent2d u12_75x75 = new(new IwVector2d(0.0, 0.0), new IwVector2d(1.00, 1.00));

            for (int iii = 0; iii < surfaces.Size;iii++)
            {
                // The surface's owner is the face to update; for a composite face this is the
                // IwCFace that holds the shared surface.
                IwSurface pSurface1 = surfaces[iii];
                IwAssert.NotNull(pSurface1);

                IwFace pOurFace = (IwFace)pSurface1.SurfaceOwner;
                pOurFace.Notify(IwNotifyOperation.PreEditNotification, null, null);

                // The mirrored surface is taken to be a B-spline, since its NURBS data is reached
                // through an IwBSplineSurface cast next.
                pSurface1.CreateMirrorSurface(crMirrorPlane, out IwSurface pOurSurface);

                (pOurSurface as IwBSplineSurface).NurbPointer.ReverseParameterization(u12_75x75);

                // Reversing the U direction follows the parameter reversal over u12_75x75; the
                // result is then copied with analytics into the surface that the face will keep.
                pOurSurface.Reverse(IwSrfParamType.UDirection);
                pOurSurface.CopyAndAddAnalytics(out IwSurface pSurface2);

                pSurface2.SetOwner(pOurFace);
                pOurFace.Surface = pSurface2;
                // The face's UV domain is reset to the new surface's natural domain, because the
                // old domain belonged to the replaced surface.
                pOurFace.UVDomain = pSurface2.NaturalUVDomain;

                faces.ReSet();
                // A composite face's sub-faces all receive the new surface and domain and are
                // processed below; a plain face is processed alone.
                if (pOurFace is IwCFace)
                {
                    ((IwCFace)pOurFace).GetFaces(faces);
                    for (int j = 0; j < faces.Size; j++)
                    {
                        IwFace pFace2 = faces[j];
                        pFace2.Surface = pSurface2;
                        pFace2.UVDomain = pSurface2.NaturalUVDomain;
                    }
                }
                else
                {
                    faces.Add(pOurFace);
                }

                // Take surface owner out so that the surface gets deleted.
                pSurface1.Dispose();

                // Need to swap the shell id's of the face use pair.
                for (int j = 0; j < faces.Size; j++)
                {
                    // The face's two faceuses trade shells, so each shell now holds the other side
                    // of the face; when both are in one shell nothing moves.
                    faces[j].GetFaceuses(out IwFaceuse faceuse, out IwFaceuse faceuse2);

                    IwShell shell1 = faceuse.Shell;
                    IwShell shell2 = faceuse2.Shell;

                    if (shell1 != shell2)
                    {
                        shell1.Remove(faceuse);
                        shell2.Remove(faceuse2);

                        shell1.PostInsert(faceuse2);
                        shell2.PostInsert(faceuse);
                    }
                }

                // The face's orientation is flipped once per surface owner, after its faceuses
                // have been moved.
                pOurFace.FlipFaceOrientation();
            }

            // UV trim curves cleared at the start are rebuilt here, against the mirrored curves
            // and surfaces.
            IwTrimmingTools.CreateUVTrimCurves(this);

            // This issue is that we can create multiple infinite regions. We need 
            // to tag up the proper pairs of regions.
            regions = new IwTArray<IwRegion>();
            GetRegions(regions);

            // With more than one region the infinite region is chosen again, because the mirror
            // can leave several regions looking infinite.
            if (regions.Size > 1)
            {
                // Editing is switched off while the infinite region is searched and restored in
                // the finally block, so an exception still leaves the previous editing state.
                bool bEditingEnabled = EditingEnabled;
                EditingEnabled = false;
                try
                {
                    FindAndSetInfiniteRegion(null);
                }
                finally
                {
                    // Just for consistency.
                    EditingEnabled = bEditingEnabled;
                }
            }
        }

        /// <summary>
        /// Handles notifications sent to the brep: pre-edit and destruction drop the brep's object
        /// cache, splits group the halves into composites, and construction adds the new item to
        /// the cache's spatial trees. Split and construction return without calling the base; the
        /// other operations, pre-edit and destruction included, reach base.Notify.
        /// </summary>
        public override void Notify(IwNotifyOperation eNotifyOperation, IwAObject pData1 = null, IwAObject pData2 = null)
        {
            switch (eNotifyOperation)
            {
                // Deleting the cache on both pre-edit and destruction means the spatial trees are
                // built again from current geometry the next time the cache is created.
                case IwNotifyOperation.PreEditNotification:
                case IwNotifyOperation.DestructionNotification:

                    // Destroy the object cache.
                    IwCacheMgr.DeleteObjectsCache(IwObjectCacheType.Brep, this);
                    break;

                case IwNotifyOperation.SplitNotification:
                    // A split needs at least one of the two items; pData1 is the item that was
                    // split and pData2 the new piece.
                    IwAssert.IsTrue(pData1 != null || pData2 != null);

                    // What composite is being notified?
                    if (MakeComposites && pData1 is IwFace)
                    {
                        IwFace pFace1 = (IwFace)pData1;
                        IwFace pFace2 = (IwFace)pData2;
                        IwCFace pCFace = null;
                        IwFace pTopFace;

                        // The split face's surface owner tells whether the face already belongs to
                        // a composite: a surface shared by a composite is owned by the IwCFace,
                        // not by pFace1.
                        IwSurface pSurface = pFace1.Surface;
                        pTopFace = (IwFace)pSurface.SurfaceOwner;

                        // Logic isn't foolproof. Make sure that the face returned is a CFace.
                        if (pTopFace != null && pTopFace != pFace1)
                        {
                            IwAssert.IsTrue(pTopFace is IwCFace);

                            // Found a cface owned by the surface, add to it.
                            pCFace = (IwCFace)pTopFace;
                            pCFace.AddFace(pFace2);
                        }
                        else
                        {
                            // Two faces and now are grouped into a composite. Add the
                            // cface into the brep.
                            pCFace = new(pFace1, pFace2);
                            // A new composite built from the two faces is added to the brep's
                            // composite face list so it is tracked with the brep.
                            AddToCFaceListHead(pCFace);
                        }
                    }

                    // What composite is being notified?
                    if (MakeComposites && pData1 is IwEdge)
                    {
                        IwEdge pEdge1 = (IwEdge)pData1;
                        IwEdge pEdge2 = (IwEdge)pData2;
                        IwCEdge pCEdge;
                        IwEdge pTopEdge;

                        // Edges follow the same rule as faces: the curve's owner is an IwCEdge
                        // when the split edge already belongs to a composite.
                        IwCurve pCurve = pEdge1.Curve;
                        pTopEdge = (IwEdge)pCurve.Owner;
                        if (pTopEdge != null && pTopEdge != pEdge1)
                        {
                            IwAssert.IsTrue(pTopEdge is IwCEdge);

                            // Found a cedge owned by the curve, add to it.
                            pCEdge = (IwCEdge)pTopEdge;
                            pCEdge.AddEdge(pEdge2);
                        }
                        else
                        {
                            // Two Edges and now are grouped into a composite. Add the
                            // cedge into the brep.
                            pCEdge = new(pEdge1, pEdge2);

                            AddToCEdgeListHead(pCEdge);
                        }
                    }
                    return;

                // pData1 is the newly constructed item; it is only indexed when a brep cache
                // already exists, otherwise nothing is recorded and the trees are built when the
                // cache is created.
                case IwNotifyOperation.ConstructionNotification:
                    {
                        IwTopology pTopItem = (IwTopology)pData1;

                        // Is the topology an edge?
                        if (pTopItem is IwCEdge || pTopItem is IwEdge)
                        {
                            IwEdge pEdge = (IwEdge)pTopItem;

                            // Each of the three branches below fetches the cache separately, since
                            // an earlier branch may have deleted and recreated it.
                            IwBrepCache pBrepCache = (IwBrepCache)IwCacheMgr.GetObjectCache(IwObjectCacheType.Brep, this);
                            if (pBrepCache != null)
                            {
                                IwTree<IwAObject> pCurveTree = pBrepCache.CurveTree;
                                IwCurve pCurve = pEdge.Curve;
                                // Only the edge that owns the curve adds it, so a curve shared by
                                // a composite edge and its sub-edges goes into the tree once.
                                if (pCurve.Owner == pEdge)
                                {
                                    IwExtent3d extent = new();
                                    pCurve.CalculateBoundingBox(pEdge.Interval, ref extent);

                                    // The curve's box is computed over the edge's interval and
                                    // grown by the edge tolerance, so nearby searches within
                                    // tolerance still find it.
                                    extent.ExpandAbsolute(pEdge.Tolerance);
                                    try
                                    {
                                        pCurveTree.AddToSpatialTree(extent, pCurve);
                                    }
                                    catch
                                    {
                                        // If the curve cannot be added to the tree, the whole
                                        // cache is deleted and a fresh one requested, so the cache
                                        // is never left part-updated.
                                        IwCacheMgr.DeleteObjectsCache(IwObjectCacheType.Brep, this);
                                        IwCacheObj pCacheObj = IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, this);
                                    }
                                }
                            }
                        }

                        // Is the topology a vertex?
                        if (pTopItem is IwVertex)
                        {
                            // A vertex is indexed by a box around its point, grown by the vertex
                            // tolerance.
                            IwVertex pVertex = (IwVertex)pTopItem;

                            IwBrepCache pBrepCache = (IwBrepCache)IwCacheMgr.GetObjectCache(IwObjectCacheType.Brep, this);
                            if (pBrepCache != null)
                            {
                                IwTree<IwAObject> pVertexTree = pBrepCache.VertexTree;

                                // A vertex's point gives a zero-size box, which the tolerance then
                                // widens.
                                IwExtent3d extent = new(pVertex.Point);
                                extent.ExpandAbsolute(pVertex.Tolerance);
                                try
                                {
                                    pVertexTree.AddToSpatialTree(extent, pVertex);
                                }
                                catch
                                {
                                    IwCacheMgr.DeleteObjectsCache(IwObjectCacheType.Brep, this);
                                    IwCacheObj pCacheObj = IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, this);
                                }
                            }
                        }

                        // Is the topology a face?
                        if (pTopItem is IwCFace || pTopItem is IwFace)
                        {
                            // A face is indexed by its own bounding box but stored under its
                            // surface, so tree lookups yield surfaces.
                            IwFace pFace = (IwFace)pTopItem;

                            IwBrepCache pBrepCache = (IwBrepCache)IwCacheMgr.GetObjectCache(IwObjectCacheType.Brep, this);
                            if (pBrepCache != null)
                            {
                                IwTree<IwAObject> pSurfaceTree = pBrepCache.SurfaceTree;
                                IwSurface pSurface = pFace.Surface;
                                // As with curves, only the face that owns the surface adds it, so
                                // a surface shared with a composite face is stored once.
                                if (pSurface.SurfaceOwner == pFace)
                                {
                                    IwExtent3d extent = new();
                                    pFace.CalculateBoundingBox(ref extent);

                                    extent.ExpandAbsolute(pFace.Tolerance);
                                    try
                                    {
                                        pSurfaceTree.AddToSpatialTree(extent, pSurface);
                                    }
                                    catch
                                    {
                                        // Same recovery as for curves and vertices: a failed
                                        // insert replaces the cache rather than keeping a partial
                                        // surface tree.
                                        IwCacheMgr.DeleteObjectsCache(IwObjectCacheType.Brep, this);
                                        IwCacheObj pCacheObj = IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, this);
                                    }
                                }
                            }
                        }
                        // Construction notifications stop here and do not reach the base class.
                        return;
                    }
            }

            // Operations not handled above, and pre-edit and destruction after the cache is
            // dropped, continue to the base topology handler.
            base.Notify(eNotifyOperation, pData1, pData2);
        }
    }
}
