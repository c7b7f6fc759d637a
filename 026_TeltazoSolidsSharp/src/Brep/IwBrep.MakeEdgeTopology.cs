/*
 * Builds and edits boundary-representation topology. It adds an edge inside a face, adds wire
 * edges between vertices of a region, searches vertex and edge lists for matches, and moves an
 * inner loop of a face onto a new face. MakeEdgeInFaceWithVU has two cases. If both vertexuses lie
 * on one loop, the cut splits it: a new face and a new loop are built, the edgeuses are shared out
 * between the old and new loops, and the face's other loops are re-sorted by classifying a sample
 * point of each against the new face. If they lie on different loops, the cut merges the two loops
 * into one and disposes of the other. MakeFaceFromLoopOnFace repeats the face-building and loop
 * re-sorting steps for a loop that already exists. The two wire-edge builders hang their two
 * edgeuses directly on a shell of the region.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology
    {
        #region Methods

        /// <summary>
        /// Adds an edge between two vertexuses on pFace and wires it into the face's loops.
        /// rpNewEdge is set at the end. rpNewLoop and rpNewFace are assigned only in the branch
        /// where both vertexuses belong to the same loop; in the merge branch they keep the nulls
        /// set at the start. Edits are allowed only while EditingEnabled holds. Both vertexuses are
        /// dereferenced at once, so neither may be null.
        /// </summary>
        public void MakeEdgeInFaceWithVU(IwFace pFace, 
                                         IwVertexuse pStartVertexUse, IwVertexuse pEndVertexUse, 
                                         IwCurve p3DCurve, IwCurve pOptUVCurve, IwExtent1d crInterval, 
                                         IwOrientationType eCurveOrientation, 
                                         double dEdgeTolerance, bool skipLoopReclassify, 
                                         out IwEdge rpNewEdge, out IwLoop rpNewLoop, out IwFace rpNewFace)
        {
            if (!EditingEnabled) IwAssert.Fails();
            IwAssert.NotNull(pFace);

            rpNewLoop = null;
            rpNewFace = null;
            rpNewEdge = null;
            var pStartVU = pStartVertexUse;
            var pEndVU = pEndVertexUse;
            var pStartVertex = pStartVU.Vertex;
            var pEndVertex = pEndVU.Vertex;

            // The far end of the edge, and the orientation of its reversed uses, depend on
            // eCurveOrientation. Example: with crInterval [0, 5] and SameOrientation, dEndPar is 5
            // and the reversed uses get OppositeOrientation. With OppositeOrientation, dEndPar is
            // 0 and the reversed uses get SameOrientation.
            IwOrientationType eEEOrientation = IwOrientationType.OppositeOrientation;
            double dEndPar = crInterval.Max;
            if (eCurveOrientation == IwOrientationType.OppositeOrientation)
            {
                dEndPar = crInterval.Min;
                eEEOrientation = IwOrientationType.SameOrientation;
            }

            // The edge gets four edgeuses, each with its own new vertexuse. In the split case,
            // FirstEU1/FirstEU2 go to the two loopuses of the original loop and LastEU2/LastEU1 go
            // to the two loopuses of the new loop, so each loop holds one use of the edge on each
            // faceuse.
            var pNewEdge = new IwEdge();
            IwAssert.NotNull(pNewEdge);
            var pStartVU1 = new IwVertexuse();
            IwAssert.NotNull(pStartVU1);
            var pStartVU2 = new IwVertexuse();
            IwAssert.NotNull(pStartVU2);
            var pFirstEU1 = new IwEdgeuse();
            IwAssert.NotNull(pFirstEU1);
            var pFirstEU2 = new IwEdgeuse();
            IwAssert.NotNull(pFirstEU2);
            var pEndVU1 = new IwVertexuse();
            IwAssert.NotNull(pEndVU1);
            var pEndVU2 = new IwVertexuse();
            IwAssert.NotNull(pEndVU2);
            var pLastEU1 = new IwEdgeuse();
            IwAssert.NotNull(pLastEU1);
            var pLastEU2 = new IwEdgeuse();
            IwAssert.NotNull(pLastEU2);

            var pOptUVCurve2 = pOptUVCurve;
            double dOriginalResabs = 0;

            bool bFlip = false;

            IwAssert.NotNull(p3DCurve);
            // The edge becomes the owner of the 3D curve through SetOwner, and its interval is
            // taken as given.
            pNewEdge.Curve = p3DCurve;
            p3DCurve.SetOwner(pNewEdge);
            pNewEdge.Interval = crInterval;
            // The loops that hold the two given vertexuses decide, further down, whether this edge
            // splits one loop or merges two.
            IwLoop pStartLoop = pStartVU.Loopuse.Loop;
            IwLoop pEndLoop = pEndVU.Loopuse.Loop;

            if (bFlip)
            {
                pFace.ComputeLoopOrientation(pStartLoop, out IwOrientationType eOtherOrientation, null, true, out bool _);
                if (eOtherOrientation == IwOrientationType.SameOrientation) bFlip = false;
            }

            // Edgeuses are appended in the order FirstEU1, FirstEU2, LastEU1, LastEU2. Each one
            // points to its vertexuse, and that vertexuse is marked as owned by the edgeuse. The
            // EU1 uses follow eCurveOrientation; the EU2 uses take the reversed orientation.
            pNewEdge.PostInsert(pFirstEU1);
            pFirstEU1.m_pVU = pStartVU1;
            pStartVU1.m_pOwner = pFirstEU1;
            pStartVU1.m_eTopologyType = IwTopologyType.IwEdgeuse;
            pFirstEU1.m_eOrientation = eCurveOrientation;
            pNewEdge.PostInsert(pFirstEU2);
            pFirstEU2.m_pVU = pEndVU1;
            pEndVU1.m_pOwner = pFirstEU2;
            pEndVU1.m_eTopologyType = IwTopologyType.IwEdgeuse;
            pFirstEU2.m_eOrientation = eEEOrientation;
            pNewEdge.PostInsert(pLastEU1);
            pLastEU1.m_pVU = pEndVU2;
            pEndVU2.m_pOwner = pLastEU1;
            pEndVU2.m_eTopologyType = IwTopologyType.IwEdgeuse;
            pLastEU1.m_eOrientation = eCurveOrientation;
            pNewEdge.PostInsert(pLastEU2);
            pLastEU2.m_pVU = pStartVU2;
            pStartVU2.m_pOwner = pLastEU2;
            pStartVU2.m_eTopologyType = IwTopologyType.IwEdgeuse;
            pLastEU2.m_eOrientation = eEEOrientation;
            // Within each pair, the UV curve goes on the use whose orientation is SameOrientation.
            // The second pair gets a separate copy, so that the two uses never hold the same curve
            // instance.
            if (pOptUVCurve2 != null)
            {
                if (pFirstEU1.m_eOrientation == IwOrientationType.SameOrientation)
                    pFirstEU1.m_pUVTrimCurve = pOptUVCurve2;
                else
                    pFirstEU2.m_pUVTrimCurve = pOptUVCurve2;
                pOptUVCurve2.Copy(out var pUVTrimCurve);
                if (pLastEU2.m_eOrientation == IwOrientationType.SameOrientation)
                    pLastEU2.m_pUVTrimCurve = pUVTrimCurve;
                else
                    pLastEU1.m_pUVTrimCurve = pUVTrimCurve;
            }

            // The edge tolerance ends up as the largest of dOriginalResabs, the brep Tolerance and
            // dEdgeTolerance. Example: with Tolerance 1e-6 and dEdgeTolerance 1e-4, m_dTol becomes
            // 1e-4.
            pNewEdge.m_dTol = dOriginalResabs;
            pNewEdge.m_dTol = Math.Max(dOriginalResabs, Tolerance);
            pNewEdge.m_dTol = Math.Max(dEdgeTolerance, pNewEdge.m_dTol);

            // The face is notified before any of its loops change.
            pFace.Notify(IwNotifyOperation.PreEditNotification);

            AddToEdgeListHead(pNewEdge);

            // Split case: both vertexuses lie on one loop, so closing the cut divides that loop in
            // two.
            if (pStartLoop == pEndLoop)
            {
                // The start end is inserted first. The loopuse is read only after that insertion,
                // and this start loopuse is the one that later collects FirstEU1.
                pNewEdge.InsertManifoldEdgeEnd(pStartVU, true);
                IwLoopuse pStartLU = pStartVU.Loopuse;
                IwAssert.IsTrue(pStartLU != null);
                my_clean_loop_vertexuses(pStartVU);

                IwFace pSplitFace = null;
                IwFaceuse pSplitFU1 = null;
                IwFaceuse pSplitFU2 = null;
                // Closed edge: both ends are on the same vertex. FindVertexSector must then choose
                // which use of that vertex the curve's far end enters, testing at dEndPar with the
                // reversed orientation. The given pEndVertexUse is replaced by that result.
                if (pStartVertex == pEndVertex)
                {
                    IwFaceuse pFaceFU1 = pFace.UpwardFaceuse;
                    IwFaceuse pFaceFU2 = pFaceFU1.OtherFaceuse;
                    // The array is borrowed from the loopuse bin and handed back in the finally
                    // block, even when an assertion or lookup throws.
                    var aLoopArray = IwLoopuse.Bin.RecycleArray();
                    try
                    {
                        // GetLoopuses refills the same array, so the first loopuse of each faceuse
                        // must be read before the next call. An empty result on either faceuse
                        // fails the assertion.
                        pFaceFU1.GetLoopuses(aLoopArray);
                        if (aLoopArray.Size == 0) IwAssert.Fails();
                        var pFaceFLU = aLoopArray[0];
                        pFaceFU2.GetLoopuses(aLoopArray);
                        if (aLoopArray.Size == 0) IwAssert.Fails();
                        var pFaceFLU2 = aLoopArray[0];

                        // The four edgeuses are given provisional owning loopuses, one per
                        // faceuse, before the sector search. This step comes before
                        // FindVertexSector.
                        pFirstEU1.m_tEdgeuseType = IwTopologyType.IwLoopuse;
                        pFirstEU1.m_pSorLU = pFaceFLU;
                        pLastEU2.m_tEdgeuseType = IwTopologyType.IwLoopuse;
                        pLastEU2.m_pSorLU = pFaceFLU;
                        pFirstEU2.m_tEdgeuseType = IwTopologyType.IwLoopuse;
                        pFirstEU2.m_pSorLU = pFaceFLU2;
                        pLastEU1.m_tEdgeuseType = IwTopologyType.IwLoopuse;
                        pLastEU1.m_pSorLU = pFaceFLU2;

                        pFace.FindVertexSector(pEndVertex, p3DCurve, pOptUVCurve2, dEndPar, eEEOrientation, Tolerance, false,
                                               out pEndVertexUse, out bool _);

                        // If no sector is found, a message is reported and the start vertexuse
                        // stands in, so the end insertion still has a target.
                        if (pEndVertexUse == null)
                        {
                            IwAssert.Message("Fatal internal error in IwBrep::MakeEdgeInFaceWithVU C01: Could not find sector for pEndVertex");
                            pEndVertexUse = pStartVU;
                        }
                    }
                    finally
                    {
                        IwLoopuse.Bin.RecycleArray(aLoopArray);
                    }
                }

                // The end is inserted at either the caller's vertexuse or the sector found for a
                // closed edge.
                pNewEdge.InsertManifoldEdgeEnd(pEndVertexUse, false);

                if (!bFlip)
                {
                    // The new face takes a copy of the surface, which the face then owns, unless
                    // MakeComposites is set; in that case it shares the source face's surface
                    // object. Tolerance and UV domain are copied from the brep and the source
                    // face.
                    pSplitFace = new IwFace();
                    IwAssert.NotNull(pSplitFace);
                    IwSurface pSplitSurface = pFace.Surface;
                    if (!MakeComposites)
                    {
                        pSplitSurface.CopyAndAddAnalytics(out var pNewSurface);
                        pSplitFace.m_pSurface = pNewSurface;
                        pNewSurface.SetOwner(pSplitFace);
                    }
                    else
                        pSplitFace.m_pSurface = pSplitSurface;
                    pSplitFace.Tolerance = Tolerance;
                    pSplitFace.m_vUVDomain = pFace.UVDomain;
                    pSplitFU1 = new IwFaceuse();
                    IwAssert.NotNull(pSplitFU1);
                    pSplitFU2 = new IwFaceuse();
                    IwAssert.NotNull(pSplitFU2);
                    pSplitFace.m_pFU = pSplitFU1;
                    pSplitFU1.face = pSplitFace;
                    pSplitFU2.face = pSplitFace;
                    pSplitFU1.otherFaceuse = pSplitFU2;
                    pSplitFU2.otherFaceuse = pSplitFU1;
                    // Each face has two faceuses, paired through otherFaceuse: the one used with the
                    // surface normal and the opposite one. Each new faceuse joins the shell of the
                    // matching faceuse of the source face.
                    pSplitFU1.orientation = IwOrientationType.SameOrientation;
                    pSplitFU2.orientation = IwOrientationType.OppositeOrientation;
                    IwFaceuse pFaceFU1 = pFace.UpwardFaceuse;
                    IwFaceuse pFaceFU2 = pFaceFU1.OtherFaceuse;
                    // AddFaceuseToShell is given each new faceuse together with the shell of its
                    // matching source faceuse.
                    AddFaceuseToShell(pSplitFU1, pFaceFU1.Shell);
                    AddFaceuseToShell(pSplitFU2, pFaceFU2.Shell);

                    AddToFaceListHead(pSplitFace);
                }
                else
                {
                    pSplitFace = pFace;
                    pFace.GetFaceuses(out pSplitFU1, out pSplitFU2);
                }

                // The new loop has a pair of mutually linked loopuses, one on each faceuse of the
                // split face. Both start out with SameOrientation.
                var pNewLoop = new IwLoop();
                IwAssert.NotNull(pNewLoop);
                var pNewLU1 = new IwLoopuse();
                IwAssert.NotNull(pNewLU1);
                var pNewLU2 = new IwLoopuse();
                IwAssert.NotNull(pNewLU2);
                pNewLoop.loopuse = pNewLU1;
                pNewLU1.m_pLoop = pNewLoop;
                pNewLU2.m_pLoop = pNewLoop;
                pNewLU1.m_pOtherLoopuse = pNewLU2;
                pNewLU2.m_pOtherLoopuse = pNewLU1;
                pSplitFU1.PostInsert(pNewLU1);
                pSplitFU2.PostInsert(pNewLU2);
                pNewLU1.m_eOrientation = IwOrientationType.SameOrientation;
                pNewLU2.m_eOrientation = IwOrientationType.SameOrientation;

                // The original loop's two loopuses collect from FirstEU1 and FirstEU2, and the new
                // loop's two collect from LastEU2 and LastEU1. After this, each side of the cut
                // belongs to a different loop.
                IwLoopuse pStartLU2 = pStartLU.OtherLoopuse;
                IwAssert.IsTrue(pStartLU2 != null);
                pStartLU.CollectEdgeuses(pFirstEU1);
                pStartLU2.CollectEdgeuses(pFirstEU2);
                pNewLU1.CollectEdgeuses(pLastEU2);
                pNewLU2.CollectEdgeuses(pLastEU1);

                // The edge Tolerance property is set to the larger of dEdgeTolerance and the brep
                // Tolerance.
                pNewEdge.Tolerance = Math.Max(dEdgeTolerance, Tolerance);

                bool bInherited = false;
                if (!bFlip)
                {
                    // This check runs only when the cut was made on a loop that is not the outer
                    // loop. If the trimming of either face is inconsistent, the original loop's
                    // orientation is recomputed inside pFace. A result of SameOrientation marks
                    // the two loops to be swapped between the faces.
                    if (!pStartLoop.IsOuterLoop())
                    {
                        if (!pSplitFace.HasConsistentTrimming(true) || !pFace.HasConsistentTrimming(true))
                        {
                            pFace.ComputeLoopOrientation(pStartLoop, out IwOrientationType eOtherOrientation, null, true, out bool _);
                            if (eOtherOrientation == IwOrientationType.SameOrientation)
                                bInherited = true;
                        }
                        var removalEdges = IwEdge.Bin.RecycleArray();
                        try
                        {
                            var pPeriodicLoops = new IwTArray<IwLoop>();
                            // PeriodicLoopClassify runs only for a periodic new loop that is
                            // already marked for swapping. It may clear bInherited and gather
                            // further loops that must move to the split face.
                            if (pNewLoop.IsPeriodic && bInherited)
                                pFace.PeriodicLoopClassify(pSplitFace, pStartLoop, pNewLoop, out bInherited, pPeriodicLoops);

                            // For the swap, the original loop moves to the split face with
                            // SameOrientation loopuses. The new loop takes its place on pFace with
                            // OppositeOrientation loopuses. Each loop is removed from its face
                            // before its orientation is changed, and inserted into the other face
                            // afterwards.
                            if (bInherited)
                            {
                                pSplitFace.RemoveLoop(pNewLoop);
                                pFace.RemoveLoop(pStartLoop);

                                pStartLoop.GetLoopuses(out var pFaceLU1, out var pFaceLU2);
                                pFaceLU1.m_eOrientation = IwOrientationType.SameOrientation;
                                pFaceLU2.m_eOrientation = IwOrientationType.SameOrientation;

                                pNewLoop.GetLoopuses(out pFaceLU1, out pFaceLU2);
                                pFaceLU1.m_eOrientation = IwOrientationType.OppositeOrientation;
                                pFaceLU2.m_eOrientation = IwOrientationType.OppositeOrientation;

                                pSplitFace.InsertLoop(pStartLoop);
                                pFace.InsertLoop(pNewLoop);
                            }

                            // Each loop gathered by the periodic check is moved from pFace to the
                            // split face. Both faces are notified before each move.
                            for (int i = 0; i < pPeriodicLoops.Size; i++)
                            {
                                var pPeriodicLoop = pPeriodicLoops[i];
                                pFace.Notify(IwNotifyOperation.PreEditNotification);
                                pSplitFace.Notify(IwNotifyOperation.PreEditNotification);

                                pFace.RemoveLoop(pPeriodicLoop);
                                pSplitFace.InsertLoop(pPeriodicLoop);
                            }
                        }
                        finally
                        {
                            IwEdge.Bin.RecycleArray(removalEdges);
                        }
                    }
                }

                var loopArr = IwLoop.Bin.RecycleArray();
                var removalEdgesArr2 = IwEdge.Bin.RecycleArray();
                try
                {
                    // Unless the caller skips it, each remaining loop of pFace is re-sorted. Index
                    // 0 is never examined, nor are the two loops produced by the cut. Any other
                    // loop whose sample point classifies as inside the split face is moved there.
                    if (!skipLoopReclassify)
                    {
                        pFace.GetLoops(loopArr);
                        for (int iLoop = 1; iLoop < loopArr.Size; iLoop++)
                        {
                            var pLoop = loopArr[iLoop];
                            if (pLoop != pNewLoop && pLoop != pStartLoop)
                            {
                                IwVector3d xyz = new IwVector3d();
                                pLoop.GetEdges(removalEdgesArr2);
                                double tol;
                                // A loop without edges is sampled at its first vertex and uses
                                // that vertex's tolerance. Otherwise the first edge is evaluated
                                // at the fraction 0.34567 of its interval and uses the edge
                                // tolerance. If the loop has no vertices either, the assertion
                                // fails.
                                if (removalEdgesArr2.Size == 0)
                                {
                                    var aVertices = new IwTArray<IwVertex>();
                                    pLoop.GetVertices(aVertices);
                                    if (aVertices.Size == 0) IwAssert.Fails();
                                    xyz = aVertices[0].Point;
                                    tol = aVertices[0].Tolerance;
                                }
                                else
                                {
                                    IwEdge pEdge = removalEdgesArr2[0];
                                    IwExtent1d ed = pEdge.Interval;
                                    pEdge.Curve.EvaluatePoint(ed.Evaluate(0.34567), out xyz);
                                    tol = pEdge.Tolerance;
                                }
                                // If classification throws, it is retried once with a tolerance
                                // 100 times larger (1e-5 becomes 1e-3). If the retry also throws,
                                // the class is Unknown and the loop stays on pFace.
                                var pt = new IwPointClass();
                                try
                                {
                                    pSplitFace.Point3DClassify(xyz, tol, false, ref pt);
                                }
                                catch
                                {
                                    try
                                    {
                                        pSplitFace.Point3DClassify(xyz, tol * 100.0, false, ref pt);
                                    }
                                    catch
                                    {
                                        pt.PointClass = IwPointClassType.Unknown;
                                    }
                                }
                                if (pt.PointClass == IwPointClassType.Face)
                                {
                                    pFace.Notify(IwNotifyOperation.PreEditNotification);
                                    pSplitFace.Notify(IwNotifyOperation.PreEditNotification);

                                    pFace.RemoveLoop(pLoop);
                                    pSplitFace.InsertLoop(pLoop);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    IwLoop.Bin.RecycleArray(loopArr);
                    IwEdge.Bin.RecycleArray(removalEdgesArr2);
                }

                rpNewLoop = pNewLoop;
                // rpNewFace receives the split face, which Notify at the end reports as the result
                // of splitting pFace.
                if (!bFlip)
                    rpNewFace = pSplitFace;
            }
            else
            {
                // Merge case: the vertexuses lie on different loops. If the start loop is the
                // outer loop it survives; otherwise the end loop survives, whether or not it is
                // outer. If the survivor is a vertex loop and the other loop is not, the two swap,
                // so a loop that has edges is kept.
                if (pStartLoop != pEndLoop)
                {
                    IwLoop pOuter = null;
                    IwLoop pMergedInner = null;
                    if (pStartLoop.IsOuterLoop())
                    {
                        pOuter = pStartLoop;
                        pMergedInner = pEndLoop;
                    }
                    else
                    {
                        pOuter = pEndLoop;
                        pMergedInner = pStartLoop;
                    }
                    if (pOuter.loopuse.IsVertexLoopuse())
                    {
                        if (!pMergedInner.loopuse.IsVertexLoopuse())
                        {
                            IwLoop pTemp = pOuter;
                            pOuter = pMergedInner;
                            pMergedInner = pTemp;
                        }
                    }

                    // Both ends are inserted before either loopuse collects edgeuses, so the
                    // collection can follow the new edge across into the absorbed loop.
                    pNewEdge.InsertManifoldEdgeEnd(pStartVU, true);
                    pNewEdge.InsertManifoldEdgeEnd(pEndVU, false);
                    pOuter.GetLoopuses(out var pLU1, out var pLU2);
                    // pLU1 is made the loopuse on the faceuse with SameOrientation; it collects
                    // FirstEU1 and the other loopuse collects FirstEU2. Only the first pair of
                    // edgeuses is gathered in this branch.
                    if (pLU1.Faceuse.Orientation != IwOrientationType.SameOrientation)
                    {
                        IwLoopuse pTemp = pLU1;
                        pLU1 = pLU2;
                        pLU2 = pTemp;
                    }
                    pLU1.CollectEdgeuses(pFirstEU1);
                    pLU2.CollectEdgeuses(pFirstEU2);
                    my_clean_loop_vertexuses(pStartVU);
                    my_clean_loop_vertexuses(pEndVU);

                    // The absorbed loop is taken off the face first. Its loopuses are fetched
                    // before the loop is disposed, and then both are disposed as well.
                    if (pMergedInner != null)
                    {
                        pFace.RemoveLoop(pMergedInner);

                        pMergedInner.GetLoopuses(out var pLULeft, out var pLURight);
                        pMergedInner.Dispose();
                        pLULeft.Dispose();
                        pLURight.Dispose();
                    }
                }
            }

            // The split notification goes first to the brep and then to the source face, and only
            // when a new face was produced.
            rpNewEdge = pNewEdge;
            if (rpNewFace != null)
            {
                Notify(IwNotifyOperation.SplitNotification, pFace, rpNewFace);
                pFace.Notify(IwNotifyOperation.SplitNotification, pFace, rpNewFace);
            }

            // SetUVTrimCurve is called again on FirstEU1 and LastEU2 with each one's current UV
            // curve. This happens after all loop and face changes.
            if (pOptUVCurve2 != null)
            {
                pFirstEU1.SetUVTrimCurve(pFirstEU1.UVTrimCurve, dOriginalResabs);
                pLastEU2.SetUVTrimCurve(pLastEU2.UVTrimCurve, dOriginalResabs);
            }

            // Vertex tolerances are updated last, once the edge tolerance has its final value.
            pStartVertex.UpdateTolerance();
            pEndVertex.UpdateTolerance();
        }

        /// <summary>
        /// Adds a wire edge between two existing vertices of pRegion. If the vertices are in
        /// different shells, the two shells are first joined into one. Example: two isolated
        /// vertices, each in its own vertex shell, end up as one edgeuse shell that holds the new
        /// edge.
        /// </summary>
        public void MakeEdgeTopology(IwRegion pRegion, IwVertex pStartVertex, IwVertex pEndVertex, out IwEdge rpNewEdge)
        {
            IwAssert.NotNull(pRegion);
            IwAssert.NotNull(pStartVertex);
            IwAssert.NotNull(pEndVertex);

            var pNewEdge = new IwEdge();
            IwAssert.NotNull(pNewEdge);

            var pStartVertexUse = new IwVertexuse();
            IwAssert.NotNull(pStartVertexUse);

            var pEndVertexUse = new IwVertexuse();
            IwAssert.NotNull(pEndVertexUse);

            var pFirstEU1 = new IwEdgeuse();
            IwAssert.NotNull(pFirstEU1);

            var pFirstEU2 = new IwEdgeuse();
            IwAssert.NotNull(pFirstEU2);

            pStartVertex.GetShellInRegion(pRegion, out var pStartShell);
            pEndVertex.GetShellInRegion(pRegion, out var pEndShell);
            // If only the start shell is a bare vertex shell, the shells swap, so the shell that
            // survives is the one with content.
            if (pStartShell.IsVertexShell())
            {
                if (!pEndShell.IsVertexShell())
                {
                    var pTempShell = pStartShell;
                    pStartShell = pEndShell;
                    pEndShell = pTempShell;
                }
            }

            // The end shell is absorbed into the start shell. For a vertex shell, its single
            // vertexuse is detached from its vertex and disposed; for any other shell, its
            // children are transferred. Either way, the emptied shell is then removed from its
            // region and disposed.
            if (pStartShell != pEndShell)
            {
                if (pEndShell.IsVertexShell())
                {
                    var pTempVertexUse = (IwVertexuse)pEndShell.ListHead;
                    pTempVertexUse.Vertex.Remove(pTempVertexUse);
                    pEndShell.ListHead = null;
                    pTempVertexUse.Dispose();
                }
                else
                    pEndShell.TransferChildrenTo(pStartShell);
                pEndShell.Region.Remove(pEndShell);
                pEndShell.Dispose();
            }

            AddToEdgeListHead(pNewEdge);
            // Each vertex gets a fresh vertexuse for the new edge. FirstEU1 goes at the head of
            // the edge's use list and FirstEU2 at its tail.
            pStartVertex.PostInsert(pStartVertexUse);
            pEndVertex.PostInsert(pEndVertexUse);
            pNewEdge.PreInsert(pFirstEU1);
            pNewEdge.PostInsert(pFirstEU2);
            // A shell that held only a vertex gives up that vertexuse and becomes an edgeuse
            // shell, with FirstEU1 as its list head.
            if (pStartShell.IsVertexShell())
            {
                var pTempVertexUse = (IwVertexuse)pStartShell.ListHead;
                pTempVertexUse.Vertex.Remove(pTempVertexUse);
                pStartShell.ListHead = null;
                pTempVertexUse.Dispose();
                pStartShell.m_tShellType = IwTopologyType.IwEdgeuse;
                pStartShell.ListHead = pFirstEU1;
            }
            // Both edgeuses are owned by the shell rather than by a loopuse. Each vertexuse is
            // linked both ways with its edgeuse.
            pFirstEU1.m_tEdgeuseType = IwTopologyType.IwShell;
            pFirstEU1.m_pSorLU = pStartShell;
            pFirstEU2.m_tEdgeuseType = IwTopologyType.IwShell;
            pFirstEU2.m_pSorLU = pStartShell;
            pFirstEU1.m_pVU = pStartVertexUse;
            pStartVertexUse.m_eTopologyType = IwTopologyType.IwEdgeuse;
            pStartVertexUse.m_pOwner = pFirstEU1;
            pFirstEU2.m_pVU = pEndVertexUse;
            pEndVertexUse.m_eTopologyType = IwTopologyType.IwEdgeuse;
            pEndVertexUse.m_pOwner = pFirstEU2;
            rpNewEdge = pNewEdge;
        }

        /// <summary>
        /// Like MakeEdgeTopology, except that the end vertex is created here and added to the
        /// brep's vertex list. The new vertex has no shell yet, so no shells need to be merged:
        /// everything joins the start vertex's shell.
        /// </summary>
        public void MakeEdgeVertexTopology(IwRegion pRegion, IwVertex pStartVertex, out IwEdge rpNewEdge, out IwVertex rpNewVertex)
        {
            IwAssert.NotNull(pRegion);
            IwAssert.NotNull(pStartVertex);
            var pNewVertex = new IwVertex();
            IwAssert.NotNull(pNewVertex);
            var pNewEdge = new IwEdge();
            IwAssert.NotNull(pNewEdge);
            var pStartVertexUse = new IwVertexuse();
            IwAssert.NotNull(pStartVertexUse);
            var pEndVertexUse = new IwVertexuse();
            IwAssert.NotNull(pEndVertexUse);
            var pFirstEU1 = new IwEdgeuse();
            IwAssert.NotNull(pFirstEU1);
            var pFirstEU2 = new IwEdgeuse();
            IwAssert.NotNull(pFirstEU2);

            pStartVertex.GetShellInRegion(pRegion, out var pStartShell);
            AddToVertexListHead(pNewVertex);
            AddToEdgeListHead(pNewEdge);
            pStartVertex.PostInsert(pStartVertexUse);
            pNewVertex.PostInsert(pEndVertexUse);
            pNewEdge.PreInsert(pFirstEU1);
            pNewEdge.PostInsert(pFirstEU2);
            if (pStartShell.IsVertexShell())
            {
                var pTempVertexUse = (IwVertexuse)pStartShell.ListHead;
                pTempVertexUse.Vertex.Remove(pTempVertexUse);
                pStartShell.ListHead = null;
                pTempVertexUse.Dispose();
                pStartShell.m_tShellType = IwTopologyType.IwEdgeuse;
                pStartShell.ListHead = pFirstEU1;
            }
            pFirstEU1.m_tEdgeuseType = IwTopologyType.IwShell;
            pFirstEU1.m_pSorLU = pStartShell;
            pFirstEU2.m_tEdgeuseType = IwTopologyType.IwShell;
            pFirstEU2.m_pSorLU = pStartShell;
            pFirstEU1.m_pVU = pStartVertexUse;
            pStartVertexUse.m_eTopologyType = IwTopologyType.IwEdgeuse;
            pStartVertexUse.m_pOwner = pFirstEU1;
            pFirstEU2.m_pVU = pEndVertexUse;
            pEndVertexUse.m_eTopologyType = IwTopologyType.IwEdgeuse;
            pEndVertexUse.m_pOwner = pFirstEU2;
            rpNewEdge = pNewEdge;
            rpNewVertex = pNewVertex;
        }

        /// <summary>
        /// Returns the first vertex whose distance to sPnt is less than the sum of that vertex's
        /// tolerance and d3dTolerance. Distances are compared squared, which avoids a square root
        /// for every vertex. Example: with both tolerances 0.01 and a distance of 0.015, 0.000225
        /// is less than 0.0004, so the vertex counts as found. The first match is returned even if
        /// a later vertex lies closer.
        /// </summary>
        public void my_search_vertex_list(IwTArray<IwVertex> crVertices, IwVector3d sPnt, double d3dTolerance, out bool rbIsFound, out int rlFoundIndex, out double rdClosestVertexDistance)
        {
            rdClosestVertexDistance = 0.0;
            rbIsFound = false;
            rlFoundIndex = 0;
            // The running minimum starts very large, so the first squared distance replaces it.
            double dClosestDistanceSquared = 1.7976931348623158e+307;
            for (int i = 0; i < crVertices.Size; i++)
            {
                var pVertex = crVertices[i];
                IwAssert.NotNull(pVertex);

                IwVector3d diff = pVertex.Point - sPnt;
                double dSumTolerances = pVertex.Tolerance + d3dTolerance;
                double dDistSquared = diff.LengthSquared();

                if (dDistSquared < dSumTolerances * dSumTolerances)
                {
                    rdClosestVertexDistance = IwMath.Sqrt(dDistSquared);
                    rbIsFound = true;
                    rlFoundIndex = i;
                    return;
                }
                if (dDistSquared < dClosestDistanceSquared)
                    dClosestDistanceSquared = dDistSquared;
            }
            // Reached only when no vertex matched: rdClosestVertexDistance holds the smallest
            // distance seen and rlFoundIndex stays 0. For an empty list, it is the square root of
            // the starting value.
            rdClosestVertexDistance = IwMath.Sqrt(dClosestDistanceSquared);
        }

        /// <summary>
        /// Looks for an edge among rEdges that joins pV1 and pV2 in either direction and whose
        /// curve coincides with pCurve. Only the midpoint of each candidate's interval is tested,
        /// using the sum of d3dTolerance and the edge tolerance. The loop stops at the first
        /// candidate whose midpoint projects onto pCurve. If no candidate qualifies, rbFound is
        /// false, rlFoundIndex is 0 and rdMaxDeviation keeps its large negative starting value.
        /// </summary>
        public void my_find_coin_edge(IwVertex pV1, IwVertex pV2, IwCurve pCurve, double d3dTolerance, IwTArray<IwEdge> rEdges, out bool rbFound, out bool rbIsGeometrySameOrient, out int rlFoundIndex, out double rdMaxDeviation)
        {
            rbFound = false;
            rdMaxDeviation = -1.7976931348623158e+307;
            rlFoundIndex = 0;
            rbIsGeometrySameOrient = true;

            for (int i = 0; i < rEdges.Size; i++)
            {
                IwEdge pEdge = rEdges[i];

                if ((pEdge.Vertex == pV1 && pEdge.GetOtherVertex(pV1) == pV2) ||
                    (pEdge.Vertex == pV2 && pEdge.GetOtherVertex(pV2) == pV1))
                {
                    double d3dTol = d3dTolerance + pEdge.Tolerance;
                    IwCurve pEdgeCurve = pEdge.Curve;
                    IwAssert.NotNull(pEdgeCurve);
                    IwExtent1d edgeInterval = pEdge.Interval;
                    IwVector3d result = new IwVector3d();
                    pEdgeCurve.EvaluatePoint(edgeInterval.Evaluate(0.5), out result);

                    // The midpoint is projected onto pCurve over its whole natural interval.
                    // ourPar is the resulting parameter on pCurve, and otherPar is the value
                    // recorded in rdMaxDeviation.
                    pCurve.DropPoint(pCurve.NaturalInterval, result, null, d3dTol, null, out bool dropStatus, out double ourPar, out double otherPar);
                    if (dropStatus)
                    {
                        if (otherPar > rdMaxDeviation)
                            rdMaxDeviation = otherPar;
                        rbFound = true;
                        rlFoundIndex = i;
                        
                        // The tangents of both curves at the matched point decide the orientation.
                        // A positive dot product means they run the same way; zero or a negative
                        // value reports opposite geometry.
                        pCurve.Evaluate1st(ourPar, true, out _, out IwVector3d derivative1);
                        pEdgeCurve.Evaluate1st(edgeInterval.Evaluate(0.5), true, out _, out IwVector3d edgeDeriv);
                        if (derivative1.Dot(edgeDeriv) > 0.0)
                        {
                            rbIsGeometrySameOrient = true;
                            break;
                        }
                        rbIsGeometrySameOrient = false;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves pLoopToMove off pFace and makes it the single starting loop of a new face on the
        /// same surface. The face's first loop cannot be moved; an attempt fails the assertion.
        /// Afterwards, every other loop of pFace except the first is classified against the new
        /// face, and those found inside move with it.
        /// </summary>
        public void MakeFaceFromLoopOnFace(IwFace pFace, IwLoop pLoopToMove, out IwFace rpNewFace)
        {
            // The loop list is a snapshot taken before the move, so it still contains pLoopToMove.
            // The loop below skips it by identity.
            var pLoopArray = new IwTArray<IwLoop>();
            pFace.GetLoops(pLoopArray);
            if (pLoopToMove == pLoopArray[0]) IwAssert.Fails();

            IwFace pNewFace = null;
            IwFaceuse pNewFU1 = null;
            IwFaceuse pNewFU2 = null;
            pNewFace = new IwFace();
            IwAssert.NotNull(pNewFace);
            IwSurface pOldSurface = pFace.Surface;
            // The surface is copied and owned by the new face unless MakeComposites is set, in
            // which case the object is shared. The faceuses are appended straight to the shells of
            // the source faceuses that match in orientation.
            if (!MakeComposites)
            {
                pOldSurface.CopyAndAddAnalytics(out var pNewSurface);
                pNewFace.m_pSurface = pNewSurface;
                pNewSurface.SetOwner(pNewFace);
            }
            else
                pNewFace.m_pSurface = pOldSurface;
            pNewFace.Tolerance = Tolerance;
            pNewFace.m_vUVDomain = pFace.UVDomain;
            pNewFU1 = new IwFaceuse();
            IwAssert.NotNull(pNewFU1);
            pNewFU2 = new IwFaceuse();
            IwAssert.NotNull(pNewFU2);
            pNewFace.m_pFU = pNewFU1;
            pNewFU1.face = pNewFace;
            pNewFU2.face = pNewFace;
            pNewFU1.otherFaceuse = pNewFU2;
            pNewFU2.otherFaceuse = pNewFU1;
            pNewFU1.orientation = IwOrientationType.SameOrientation;
            pNewFU2.orientation = IwOrientationType.OppositeOrientation;
            IwFaceuse pFaceFU1 = pFace.UpwardFaceuse;
            IwFaceuse pFaceFU2 = pFaceFU1.OtherFaceuse;
            pFaceFU1.Shell.PostInsert(pNewFU1);
            pFaceFU2.Shell.PostInsert(pNewFU2);

            AddToFaceListHead(pNewFace);
            // The loop is removed from pFace before its loopuses are re-linked and placed on the
            // new faceuses, both with SameOrientation.
            pFace.RemoveLoop(pLoopToMove);

            IwLoop pFirstLoop = pLoopToMove;
            pLoopToMove.GetLoopuses(out var pLU1, out var pLU2);
            pFirstLoop.loopuse = pLU1;
            pLU1.m_pLoop = pFirstLoop;
            pLU2.m_pLoop = pFirstLoop;
            pLU1.m_pOtherLoopuse = pLU2;
            pLU2.m_pOtherLoopuse = pLU1;
            pNewFU1.PostInsert(pLU1);
            pNewFU2.PostInsert(pLU2);
            pLU1.m_eOrientation = IwOrientationType.SameOrientation;
            pLU2.m_eOrientation = IwOrientationType.SameOrientation;

            for (int iLoop = 1; iLoop < pLoopArray.Size; iLoop++)
            {
                var pLoop = pLoopArray[iLoop];
                if (pLoop != pFirstLoop)
                {
                    IwVector3d xyz = new IwVector3d();
                    var pEdgeArray = new IwTArray<IwEdge>();
                    pLoop.GetEdges(pEdgeArray);
                    double tol;
                    // Sampling and classification follow the same rules as in the split case: a
                    // vertex point for loops without edges, otherwise the first edge at the
                    // fraction 0.34567 of its interval. On an exception, one retry runs with 100
                    // times the tolerance, and a loop whose class is Unknown stays on pFace.
                    if (pEdgeArray.Size == 0)
                    {
                        var aVertices = new IwTArray<IwVertex>();
                        pLoop.GetVertices(aVertices);
                        if (aVertices.Size == 0) IwAssert.Fails();
                        xyz = aVertices[0].Point;
                        tol = aVertices[0].Tolerance;
                    }
                    else
                    {
                        IwEdge pEdge = pEdgeArray[0];
                        IwExtent1d ed = pEdge.Interval;
                        pEdge.Curve.EvaluatePoint(ed.Evaluate(0.34567), out xyz);
                        tol = pEdge.Tolerance;
                    }
                    var pt = new IwPointClass();
                    try
                    {
                        pNewFace.Point3DClassify(xyz, tol, false, ref pt);
                    }
                    catch
                    {
                        try
                        {
                            pNewFace.Point3DClassify(xyz, tol * 100.0, false, ref pt);
                        }
                        catch
                        {
                            pt.PointClass = IwPointClassType.Unknown;
                        }
                    }
                    
                    // Only loops classified as lying on the new face move, and both faces are
                    // notified before each move.
                    if (pt.PointClass == IwPointClassType.Face)
                    {
                        pFace.Notify(IwNotifyOperation.PreEditNotification);
                        pNewFace.Notify(IwNotifyOperation.PreEditNotification);

                        pFace.RemoveLoop(pLoop);
                        pNewFace.InsertLoop(pLoop);
                    }
                }
            }

            rpNewFace = pNewFace;
        }

        #endregion // Methods
    }
}
