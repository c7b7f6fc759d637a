using System;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, ISerializable
    {
        #region Verify and delete vertices

        /// <summary>
        /// Deletes an IwVertex from a shell. Data integrity is crucial for proper routine execution but is not checked. Assumptions are also made about orientation on edges and loops.
        /// </summary>
        /// <param name="pVertexToDelete">IwVertex to delete.</param>
        /// <param name="noRegionShellNesting">Not used.</param>
        public void DeleteVertex(IwVertex pVertexToDelete, bool noRegionShellNesting = false)
        {
            // Editing must be enabled before any change to the model; the assert runs before the
            // pre-edit notification so nothing is announced when editing is off.
            if (!EditingEnabled) IwAssert.Fails();
            
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            // The recycled arrays are borrowed from the shared bins and are always handed back in
            // the finally block, even when an assert throws.
            IwTArray<IwEdge> arrpEdges = IwEdge.Bin.RecycleArray();
            IwTArray<IwVertexuse> arrpVertexuses = IwVertexuse.Bin.RecycleArray();

            try
            {
                pVertexToDelete.GetEdges(arrpEdges);

                // Only a vertex with no edges may be deleted; a vertex still holding edges makes
                // this fail.
                if (arrpEdges.Size > 0)
                {
                    IwAssert.Message("Deleting a vertex that has edges attached.");
                    IwAssert.Fails();
                }

                // A shell vertex has a single vertexuse, whose parent is its shell rather than a
                // loopuse.
                if (pVertexToDelete.IsShellVertex())
                {
                    pVertexToDelete.GetVertexuses(arrpVertexuses);
                    IwVertexuse pVertexUse = arrpVertexuses[0];
                    IwShell pVertexShell = (IwShell)pVertexUse.m_pOwner;

                    // A vertexuse shell headed by this vertexuse is removed and disposed
                    if (pVertexShell.m_tShellType == IwTopologyType.IwVertexuse)
                    {
                        // The shell is disposed only when this vertexuse heads it; otherwise the
                        // shell keeps its other members and only the vertex and its use go.
                        if (pVertexShell.ListHead == pVertexUse)
                        {
                            pVertexShell.Region.Remove(pVertexShell);
                            pVertexShell.ListHead = null;
                            pVertexShell.Dispose();
                        }
                    }
                    // The vertex is unlinked from the brep's vertex list before it is disposed, so
                    // the list never holds a disposed vertex.
                    RemoveFromVertexListHead(pVertexToDelete);
                    pVertexToDelete.Remove(pVertexUse);
                    pVertexToDelete.Dispose();
                    pVertexUse.Dispose();

                    // Shell vertices are fully handled here; the loopuse path below assumes
                    // exactly two vertexuses whose parents are loopuses.
                    return;

                } // END of handling shell vertices

                pVertexToDelete.GetVertexuses(arrpVertexuses);

                if (arrpVertexuses.Size != 2)
                {
                    IwAssert.Fails(); // 2 is the right number...can't have more or less
                }

                // The two vertexuses in a vertex have to be of opposite orientation.
                // The following assumption is made:
                // (A) [0] is the vertexuse at the start of an edge
                // (B) [1] is the vertexuse at the end of an edge
                //
                // The assumption is not tested in this routine. Data integrity is crucial here.

                IwVertexuse pVertexUse1 = arrpVertexuses[0];
                // The casts rely on each vertexuse being owned by a loopuse, which holds once the
                // vertex is known not to be a shell vertex.
                IwLoopuse pLoopUse1 = (IwLoopuse)pVertexUse1.m_pOwner;
                IwVertexuse pVertexUse2 = arrpVertexuses[1];
                IwLoopuse pLoopUse2 = (IwLoopuse)pVertexUse2.m_pOwner;

                // Only the face of the first loopuse is notified; the second loopuse is taken to
                // lie on the other faceuse of the same face.
                if (pLoopUse1.Faceuse != null)
                {
                    IwFace pFace = pLoopUse1.Faceuse.Face;
                    IwAssert.NotNull(pFace);
                    pFace.Notify(IwNotifyOperation.PreEditNotification, null, null);
                }
                else
                {
                    // A loopuse without a faceuse is reported but not treated as fatal, so the
                    // deletion still goes ahead.
                    IwAssert.Message("Deleting a vertex that has edges attached.");
                }

                //
                // Detach the loopuses from their faceuses and dispose them
                //
                if (pLoopUse1.Faceuse != null)
                    pLoopUse1.Faceuse.Remove(pLoopUse1);
                // Both loopuses are detached before either is disposed, so neither faceuse keeps a
                // reference to a disposed loopuse.
                if (pLoopUse2.Faceuse != null)
                    pLoopUse2.Faceuse.Remove(pLoopUse2);

                // Dispose the loopuses
                IwLoop pLoop = pLoopUse1.Loop;
                // The loop read into pLoop just before this is not disposed here.
                pLoopUse1.Dispose();
                pLoopUse2.Dispose();

                // The vertexuses are removed from the vertex before the vertex is disposed, and
                // are themselves disposed last.
                RemoveFromVertexListHead(pVertexToDelete);
                pVertexToDelete.Remove(pVertexUse1);
                pVertexToDelete.Remove(pVertexUse2);
                pVertexToDelete.Dispose();
                pVertexUse1.Dispose();
                pVertexUse2.Dispose();
            }
            finally
            {
                // Returning the arrays in the finally block keeps the bins balanced on the early
                // return for shell vertices as well.
                IwVertexuse.Bin.RecycleArray(arrpVertexuses);
                IwEdge.Bin.RecycleArray(arrpEdges);
            }
        }

        /// The following only tests for things looking like edges to a vertex and not
        /// vertices off the edge which are very probably shell vertices on a different
        /// shell...
        ///
        /// Presumes that the vertex is at the start and end of the edges.
        ///
        /// <param name="pVertex">Vertex to test for topological usefulness</param>
        /// <param name="rbVertexIsDeleted">true if the vertex was deleted</param>
        /// 
        public void DeleteVertexIfTopological(IwVertex pVertex, out bool rbVertexIsDeleted)
        {
            // Set before anything else so every early return reports that nothing was deleted.
            rbVertexIsDeleted = false;

            IwTArray<IwEdge> arrpEdges = IwEdge.Bin.RecycleArray();
            IwTArray<IwVertexuse> arrpVertexuses = IwVertexuse.Bin.RecycleArray();

            try
            {
                pVertex.GetEdges(arrpEdges);

                // No edges attached, so the vertex can go
                if (arrpEdges.Size == 0)
                {
                    // A vertex with no edges is passed straight to DeleteVertex, which handles
                    // both the shell and the loop case.
                    DeleteVertex(pVertex);
                    rbVertexIsDeleted = true;
                    return;
                }

                // Only a vertex joining exactly two edges can be merged away; any other edge count
                // leaves it in place.
                if (arrpEdges.Size == 2)
                {
                    pVertex.GetVertexuses(arrpVertexuses);

                    // Will need the edges to test for virtual and to compare tangent angle
                    IwEdge pEdge0 = arrpEdges[0];
                    IwEdge pEdge1 = arrpEdges[1];

                    //
                    // If both edges are lines we should make sure the lines have consistent
                    // tangents -- this is the one case that could get rid of all edges and vertices
                    // on the two faces.
                    //

                    IwCurve pCurve0 = pEdge0.Curve;
                    IwCurve pCurve1 = pEdge1.Curve;
                    IwVector3d debugStart, vectorA, vectorB;
                    // The line test uses a thousandth of each edge's tolerance, so only curves
                    // that are straight to that precision count as lines.
                    if (pCurve0.IsLine(5, pEdge0.Tolerance / 1000.0, out debugStart, out vectorA) &&
                        pCurve1.IsLine(5, pEdge1.Tolerance / 1000.0, out debugStart, out vectorB))
                    {
                        double dTangentAngle;
                        vectorA.AngleBetweenInRadians(vectorB, out dTangentAngle);

                        // Two lines meeting at more than one degree form a real corner, so the
                        // vertex is kept.
                        if (Math.Abs(dTangentAngle) > Math.PI / 180.0)
                        {
                            return; // No virtual test possible ... 
                        }
                    }
                    else
                    {
                        // For curves that are not both lines, the vertex must itself report as
                        // topological before it can be removed.
                        if (!pVertex.IsTopologicalVertex())
                        {
                            return; // No virtual test possible ...
                        }
                    }

                    //
                    // NOTE: The two curves are not tested for joining up within
                    // tolerance -- the loopuses are expected to match up even
                    // where the edges do not.

                    // 
                    // Only proceed when the vertex has four vertexuses.
                    //

                    if (arrpVertexuses.Size == 4)
                    {
                        // Both edges must be manifold and distinct; an edge looping back on the
                        // same vertex shows up twice and is skipped.
                        if (pEdge0.IsManifold() && pEdge1.IsManifold() && pEdge0 != pEdge1)
                        {
                            double dEdge0Length = pEdge0.Curve.ApproximateLength(pEdge0.Interval, 5);
                            double dEdge1Length = pEdge1.Curve.ApproximateLength(pEdge1.Interval, 5);

                            // The shorter edge, by approximate length, is the one handed over as
                            // the virtual edge; ties keep edge 0.
                            IwEdge pVirtualEdge = pEdge0;
                            if (dEdge1Length < dEdge0Length)
                                pVirtualEdge = pEdge1;

                            DeleteTopologicalVertex(pVertex, pVirtualEdge);
                            rbVertexIsDeleted = true;
                        }
                    }
                } // Arrpedges.size == 2
            }
            finally
            {
                // Both arrays go back to their bins on every path, including the early returns
                // above.
                IwEdge.Bin.RecycleArray(arrpEdges);
                IwVertexuse.Bin.RecycleArray(arrpVertexuses);
            }
        }

        #endregion

        #region Performance-related

        /// <summary>
        /// Identifies lamina edges that are parts of planar planar-bounded sets of edges and creates planar trimmed planes for these edges.
        /// </summary>
        /// <param name="bSewResult">If true, Sews the result.</param>
        public void FillPlanarHoles(bool bSewResult)
        {
            // This function is n^2 in time as written.

            bool bAddedFaces = false;

            // Setup temporary arrays and get the edges
            IwTArray<IwEdge> arrpEdges = new IwTArray<IwEdge>(256);
            // Border edges found from each seed gather into arrpBorderEdges; arrpTempEdges is the
            // stack of edges still to be expanded.
            IwTArray<IwEdge> arrpTempEdges = new IwTArray<IwEdge>(256);
            IwTArray<IwEdge> arrpBorderEdges = new IwTArray<IwEdge>(32);
            IwTArray<IwEdge> arrpFoundEdges = new IwTArray<IwEdge>(32);
            IwTArray<IwVertex> arrpVertices = new IwTArray<IwVertex>(8);
            IwTArray<IwEdge> arrpTestedEdges = new IwTArray<IwEdge>(32);
            GetEdges(arrpEdges);

            // Spin though the edges collecting all border edges
            int i;
            for (int iCheckEdge = 0; iCheckEdge < arrpEdges.Size; iCheckEdge++)
            {
                IwEdge pEdge = arrpEdges[iCheckEdge];

                // Only lamina or wire edges can bound a hole; manifold edges are skipped.
                if (!pEdge.IsLamina() && !pEdge.IsWire()) // i.e. is manifold or virtual
                    continue;

                // The linear FindElement in arrpTestedEdges is what makes this pass quadratic in
                // the edge count.
                if (arrpTestedEdges.FindElement(pEdge, out i))
                    continue;

                // To create a face the source edge must belong to at least one laminar bounded region
                arrpTempEdges.ReSet();
                arrpTempEdges.Add(pEdge);

                // Collect edges on this face...
                arrpBorderEdges.ReSet();
                arrpBorderEdges.Add(pEdge);

                // Add this edge to our list of tested edges
                arrpTestedEdges.Add(pEdge);

                // Now loop through the bordering edges and region around...
                while (arrpTempEdges.Size > 0)
                {
                    // Pop edges from the stack
                    IwEdge pCurEdge = arrpTempEdges.LastElement;
                    arrpTempEdges.RemoveLast();

                    // Get the vertices of this edge
                    pCurEdge.GetVertices(arrpVertices);

                    // Loop through each vertex
                    for (int iCurVertex = 0; iCurVertex < arrpVertices.Size; iCurVertex++)
                    {
                        // Get connecting edges on this vertex
                        arrpVertices[iCurVertex].GetEdges(arrpFoundEdges);

                        // Check all edges
                        for (int iFoundEdge = 0; iFoundEdge < arrpFoundEdges.Size; iFoundEdge++)
                        {
                            IwEdge pFoundEdge = arrpFoundEdges[iFoundEdge];

                            if (!pFoundEdge.IsLamina() && !pFoundEdge.IsWire()) // i.e. is manifold or virtual
                                continue;

                            if (arrpTestedEdges.FindElement(pFoundEdge, out i))
                                continue;

                            // Marking the edge as tested when it is pushed, not when popped, keeps
                            // any edge from entering the stack twice.
                            arrpTestedEdges.Add(pFoundEdge);

                            arrpTempEdges.Add(pFoundEdge);
                            arrpBorderEdges.Add(pFoundEdge);
                        }
                    }
                }

                // Create a face
                if (arrpBorderEdges.Size > 0)
                {
                    // Collect the 3d curves
                    IwTArray<IwCurve> arrpBorder3dCurves = new IwTArray<IwCurve>();

                    bool bIsFlatFace = false;
                    IwFace pFlatFace = null;

                    for (int iBorder = 0; iBorder < arrpBorderEdges.Size; iBorder++)
                    {
                        IwEdge pCurrentBorderEdge = arrpBorderEdges[iBorder];

                        // Only lamina edges have a face to check; wire edges add their curve
                        // without a face test.
                        if (pCurrentBorderEdge.IsLamina())
                        {
                            IwFace pTestFace = pCurrentBorderEdge.PrimaryEdgeuse.Face;

                            if (pTestFace.Surface is IwBSPlane)
                            {
                                if (pFlatFace == null)
                                {
                                    // No flat face yet
                                    pFlatFace = pTestFace;
                                }
                                else
                                {
                                    // same flat face seen again
                                    if (pFlatFace == pTestFace)
                                    {
                                        // found a flat face already in-place
                                        bIsFlatFace = true;
                                        // Breaking here leaves the curve list unfinished, but it
                                        // is thrown away because no face is built for this group.
                                        break;
                                    }
                                }
                            }
                        }

                        IwCurve pDup = pCurrentBorderEdge.CreateTrimmedCurve();

                        IwAssert.NotNull(pDup);
                        arrpBorder3dCurves.Add(pDup);
                    }

                    // Don't create a face if there is already a flat face under construction
                    // This will create flat faces that overlap...
                    if (!bIsFlatFace)
                    {
                        IwFace pDummyReturn;
                        // The new face goes into the infinite region at the brep tolerance; its
                        // status is not checked, and bAddedFaces is set regardless.
                        IwStatus sfwcpocst = CreatePlanarFaceWith3DCurves(InfiniteRegion, arrpBorder3dCurves, this.Tolerance, out pDummyReturn, false);
                        bAddedFaces = true;
                    }
                }
            }

            // Now sew the hole closer...
            if (bAddedFaces && bSewResult)
            {
                // Sewing runs only when a face was added and the caller asked for it; its result
                // counts are not used.
                int piFacesPaired, piEdgesOpposed;
                double pdMaxEdgeTolExceeded, pdAvgEdgeTolExceeded;
                SewFaces(this.Tolerance, out piFacesPaired, out piEdgesOpposed, out pdMaxEdgeTolExceeded, out pdAvgEdgeTolExceeded);
            }
        }

        #endregion // Performance-related
    }
}
