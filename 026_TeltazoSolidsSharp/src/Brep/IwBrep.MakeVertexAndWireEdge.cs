/*
 * Edits a boundary representation in four ways: splitting an edge at a curve parameter by
 * inserting a vertex, adding a single-vertex loop to a face, and adding a wire edge either between
 * two existing vertices or from an existing vertex to a new one. Every method checks its inputs
 * with IwAssert and ends with Construction notifications for what it made. The split and loop
 * methods add new edges and vertices to the heads of the brep's lists themselves. The two
 * wire-edge methods share one rule for the curve's owner: an unowned curve becomes owned by the
 * new edge, while a curve already owned by an edge or IwCEdge gets the new edge attached through
 * an IwCEdge. The split relies on the edge's uses coming back as consecutive pairs, which it links
 * to new uses and a new vertexuse.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>Class containing topological information for a full or partial boundary representation of a solid model.</summary>
    public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
    {

        #region Public Methods

        /// <summary>
        /// Inserts a new vertex into a given edge.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If the split parameter lies within the tolerance of an end of the edge, no split is made: the vertex at that end is returned and the status is Error.  Otherwise the edge is split at the parameter, a new edge and a new vertex are added to the brep, and the trim curves of the edgeuses are divided at the new vertex.
        /// </para>
        /// </remarks>
        public IwStatus MakeVertexSplitEdge(IwEdge pEdgeToSplit, double dEdgeSplitParameter, out IwEdge rpNewEdge1, out IwEdge rpNewEdge2, out IwVertex rpNewVertex)
        {
            // Outputs are cleared first, so the near-end early returns leave both edges null and
            // fill in only the vertex.
            rpNewEdge1 = null;
            rpNewEdge2 = null;
            rpNewVertex = null;

            // The split changes this brep in place, so editing must be enabled on it.
            if (!EditingEnabled)
                IwAssert.Fails();

            IwAssert.IsTrue(pEdgeToSplit != null);
            // The parameter must lie inside the edge's interval; the 1e-12 checks below then catch
            // a split that lands on an end.
            IwExtent1d interval = pEdgeToSplit.Interval;
            if (!interval.ContainsValue(dEdgeSplitParameter))
                IwAssert.Fails();
            bool bSplitAtStart = false;
            bool bSplitAtEnd = false;
            if (dEdgeSplitParameter < (interval.Min + 1e-12))
                bSplitAtStart = true;
            if (dEdgeSplitParameter > (interval.Max - 1e-12))
                bSplitAtEnd = true;
            // For an interior parameter a split is still refused when the piece on either side is
            // shorter than that end vertex's tolerance. The length is estimated with 2 first and
            // rechecked with 10 only when under the tolerance. Example: vertex tolerance 0.01 and
            // a first piece estimated at 0.004 by both counts marks a split at the start.
            if (!bSplitAtStart && !bSplitAtEnd)
            {
                var firstIntervalAfterSplit = new IwExtent1d(interval.Min, dEdgeSplitParameter);
                var secondIntervalAfterSplit = new IwExtent1d(dEdgeSplitParameter, interval.Max);
                double firstLength = pEdgeToSplit.Curve.ApproximateLength(firstIntervalAfterSplit, 2);
                double secondLength = pEdgeToSplit.Curve.ApproximateLength(secondIntervalAfterSplit, 2);
                IwVertex edgeStartVertex = pEdgeToSplit.StartVertex;
                IwVertex edgeEndVertex = pEdgeToSplit.GetOtherVertex(edgeStartVertex);
                if (firstLength < edgeStartVertex.Tolerance)
                {
                    if (pEdgeToSplit.Curve.ApproximateLength(firstIntervalAfterSplit, 10) < edgeStartVertex.Tolerance)
                    { // first segment fits entirely within the start vertex tolerance
                        bSplitAtStart = true;
                    }
                }
                if (secondLength < edgeEndVertex.Tolerance)
                {
                    if (pEdgeToSplit.Curve.ApproximateLength(secondIntervalAfterSplit, 10) < edgeEndVertex.Tolerance)
                    { // second segment fits entirely within the end vertex tolerance
                        bSplitAtEnd = true;
                    }
                }
            }
            // Start and end are taken along the primary edgeuse: with SameOrientation its
            // vertexuse's vertex is returned, otherwise the edge's other vertex; the end branch
            // below mirrors this. The start case is tested first, so when both flags are set the
            // start-side vertex is returned and nothing in the brep has changed.
            if (bSplitAtStart)
            {
                IwEdgeuse edgeusePrimary = pEdgeToSplit.PrimaryEdgeuse;
                IwVertex newVertex;
                if (edgeusePrimary.Orientation == IwOrientationType.SameOrientation)
                    newVertex = edgeusePrimary.Vertexuse.Vertex;
                else
                {
                    newVertex = edgeusePrimary.Vertexuse.Vertex;
                    newVertex = pEdgeToSplit.GetOtherVertex(newVertex);
                }
                rpNewVertex = newVertex;
                return IwStatus.Error;
            }
            if (bSplitAtEnd)
            {
                IwEdgeuse edgeusePrimary = pEdgeToSplit.PrimaryEdgeuse;
                IwVertex newVertex;
                if (edgeusePrimary.Orientation == IwOrientationType.OppositeOrientation)
                {
                    newVertex = edgeusePrimary.Vertexuse.Vertex;
                }
                else
                {
                    newVertex = edgeusePrimary.Vertexuse.Vertex;
                    newVertex = pEdgeToSplit.GetOtherVertex(newVertex);
                }
                rpNewVertex = newVertex;
                return IwStatus.Error;
            }

            // The edge and each of its faces get a PreEdit notification before any change. The
            // four arrays come from recycle bins and are handed back in the finally block even if
            // a step throws.
            pEdgeToSplit.Notify(IwNotifyOperation.PreEditNotification);
            IwTArray<IwFace> ptFaces = IwFace.Bin.RecycleArray();
            IwTArray<IwEdgeuse> ptBEs = IwEdgeuse.Bin.RecycleArray();
            IwTArray<IwVertexuse> ptVus = IwVertexuse.Bin.RecycleArray();
            IwTArray<IwEdgeuse> ptAEs = IwEdgeuse.Bin.RecycleArray();
            try
            {
                pEdgeToSplit.GetFaces(ptFaces);
                for (int i = 0; i < ptFaces.Size; i++)
                    ptFaces[i].Notify(IwNotifyOperation.PreEditNotification);

                IwEdge pNewEdge = new IwEdge();
                IwAssert.NotNull(pNewEdge);
                IwVertex pNewVertex = new IwVertex();
                IwAssert.NotNull(pNewVertex);

                IwCurve pCurve = pEdgeToSplit.Curve;
                IwExtent1d tCurveInterval = pEdgeToSplit.Interval;
                IwExtent1d tNc = pCurve.NaturalInterval;

                // the natural interval of the curve may differ slightly from the edge interval
                if (Math.Abs(tNc.Min - tCurveInterval.Min) < 1e-6)
                {
                    // Interval ends within 1e-6 of the curve's natural ends are snapped to them,
                    // and the edge interval is written back before the two halves are built from
                    // it.
                    tCurveInterval.Min = tNc.Min;
                    pEdgeToSplit.Interval = tCurveInterval;
                }
                if (Math.Abs(tNc.Max - tCurveInterval.Max) < 1e-6)
                {
                    tCurveInterval.Max = tNc.Max;
                    pEdgeToSplit.Interval = tCurveInterval;
                }

                // Worked example: an edge interval [0, 10] split at 4 gives tCurveInterval = [0,
                // 4] and tFirstCurveInterval = [4, 10]. With a SameOrientation primary edgeuse the
                // existing edge keeps [0, 4] and the new edge takes [4, 10]; otherwise the halves
                // are swapped.
                IwExtent1d tFirstCurveInterval = tCurveInterval;
                tCurveInterval.SetMinMax(tCurveInterval.Min, dEdgeSplitParameter);
                tFirstCurveInterval.SetMinMax(dEdgeSplitParameter, tFirstCurveInterval.Max);
                if (pEdgeToSplit.PrimaryEdgeuse.Orientation == IwOrientationType.SameOrientation)
                {
                    pEdgeToSplit.Interval = tCurveInterval;
                    pNewEdge.Interval = tFirstCurveInterval;
                }
                else
                {
                    pEdgeToSplit.Interval = tFirstCurveInterval;
                    pNewEdge.Interval = tCurveInterval;
                }
                IwCurve pCopyOfCurve;
                // Without composites the new edge gets its own copy of the curve, and each curve
                // is trimmed to its half. Trim takes the interval by ref, so the split parameter
                // is reread from the trimmed interval. With composites both edges refer to one
                // curve object and keep their sub-intervals of it.
                if (!MakeComposites)
                {
                    pCurve.Copy(out pCopyOfCurve);
                    IwAssert.NotNull(pCopyOfCurve);
                    pNewEdge.Curve = pCopyOfCurve;
                    pCopyOfCurve.SetOwner(pNewEdge);
                    if (pEdgeToSplit.PrimaryEdgeuse.Orientation == IwOrientationType.SameOrientation)
                    {
                        pCurve.Trim(ref tCurveInterval);
                        dEdgeSplitParameter = tCurveInterval.Max;// Update dSplitEdgeParameter since we reparameterized it
                        pCopyOfCurve.Trim(ref tFirstCurveInterval);
                    }
                    else
                    {
                        pCurve.Trim(ref tFirstCurveInterval);
                        dEdgeSplitParameter = tFirstCurveInterval.Min;// Update dSplitEdgeParameter since we reparameterized it
                        pCopyOfCurve.Trim(ref tCurveInterval);
                    }
                }
                else
                {
                    pNewEdge.Curve = pCurve;
                    // both edges now share the same geometric curve
                    Notify(IwNotifyOperation.SplitNotification, pEdgeToSplit, pNewEdge);
                }

                // The intervals are assigned again because the Trim calls above may have rewritten
                // them through ref.
                if (pEdgeToSplit.PrimaryEdgeuse.Orientation == IwOrientationType.SameOrientation)
                {
                    pEdgeToSplit.Interval = tCurveInterval;
                    pNewEdge.Interval = tFirstCurveInterval;
                }
                else
                {
                    pEdgeToSplit.Interval = tFirstCurveInterval;
                    pNewEdge.Interval = tCurveInterval;
                }
                // The new vertex is placed on the existing edge's curve at the split parameter,
                // possibly updated above. The same point is used below to locate the split on each
                // UV trim curve.
                IwVector3d split_point = new IwVector3d();
                pEdgeToSplit.Curve.EvaluatePoint(dEdgeSplitParameter, out split_point);
                pNewVertex.Point = split_point;

                // For each use of the old edge, one new edgeuse is made on the new edge and one
                // new vertexuse on the new vertex, so ptAEs and ptVus share indexes with ptBEs.
                pEdgeToSplit.GetEdgeuses(ptBEs);
                for (int i = 0; i < ptBEs.Size; i++)
                {
                    IwEdgeuse pNewAfterEdgeuse = new IwEdgeuse();
                    IwAssert.NotNull(pNewAfterEdgeuse);
                    pNewEdge.PostInsert(pNewAfterEdgeuse);
                    ptAEs.Add(pNewAfterEdgeuse);

                    IwVertexuse pNewVertexuse = new IwVertexuse();
                    IwAssert.NotNull(pNewVertexuse);
                    pNewVertex.PostInsert(pNewVertexuse);
                    ptVus.Add(pNewVertexuse);
                }

                // Uses are handled as consecutive pairs (0,1), (2,3), and so on. The first of a
                // pair (ptBE) gets a new partner that starts at the new vertexuse. For the second
                // (ptAE), the new partner takes over the old vertexuse and the old use gets the
                // new one.
                for (int i = 1; i < ptBEs.Size; i += 2)
                {
                    IwEdgeuse ptBE = ptBEs[i - 1];
                    IwEdgeuse ptAE = ptBEs[i];
                    IwEdgeuse ptNewBE = ptAEs[i - 1];
                    IwEdgeuse ptNewAE = ptAEs[i];
                    IwVertexuse pNewBVU = ptVus[i - 1];
                    IwVertexuse pNewAVU = ptVus[i];
                    // The new partner copies ptBE's type, parent (m_pSorLU) and orientation.
                    ptNewBE.m_tEdgeuseType = ptBE.m_tEdgeuseType;
                    ptNewBE.m_pSorLU = ptBE.m_pSorLU;
                    ptNewBE.m_pVU = pNewBVU;
                    pNewBVU.m_eTopologyType = IwTopologyType.IwEdgeuse;
                    pNewBVU.m_pOwner = ptNewBE;
                    ptNewBE.m_eOrientation = ptBE.m_eOrientation;
                    // If the split parameter is within 1e-12 of an end of the trim curve's natural
                    // interval, the trim curve is dropped from the old use only. Otherwise a copy
                    // goes to the new use and both curves are cut at the split.
                    if (ptBE.m_pUVTrimCurve != null)
                    {
                        {
                            var tUVTrimInterval = ptBE.m_pUVTrimCurve.NaturalInterval;
                            if (dEdgeSplitParameter < (tUVTrimInterval.Min + 1e-12) ||
                                dEdgeSplitParameter > (tUVTrimInterval.Max - 1e-12))
                                ptBE.m_pUVTrimCurve = null;
                            else
                            {
                                IwCurve pUVCopy;
                                ptBE.m_pUVTrimCurve.Copy(out pUVCopy);
                                ptNewBE.m_pUVTrimCurve = pUVCopy;
                                IwFace pBFace = ptBE.Face;
                                IwAssert.NotNull(pBFace);
                                IwSurface pSurface = pBFace.Surface;
                                IwAssert.NotNull(pSurface);
                                var tUVDef = new IwCrvOnSurf(pUVCopy, pSurface);
                                bool bExtremaFound;
                                IwSolution solution = new IwSolution();
                                IwVector3d tTestPt = new IwVector3d();
                                double dParam = dEdgeSplitParameter;
                                tUVDef.EvaluatePoint(dParam, out tTestPt);
                                // The threshold is a thirtieth of the edge tolerance; for example,
                                // a tolerance of 0.03 gives 0.001. When the minimization finds no
                                // extremum, dParam stays at the edge split parameter.
                                if (tTestPt.DistanceBetween(split_point) > pEdgeToSplit.Tolerance / 30)
                                { // This is bit of a hack... we need to reparameterized the param of the uv
                                    // trim which refers to this edge (we are breaking) with the property that
                                    // it is the only locus of points on this uvcurve within the brep's tolerance to the new vertex.
                                    // Take solution since getclosestpoint function doesn't give it (very annoying)
                                    tUVDef.LocalPointSolve(pUVCopy.NaturalInterval, IwSolverOperationType.Minimize, split_point, null, null, null,
                                        dEdgeSplitParameter, out bExtremaFound, ref solution);
                                    if (bExtremaFound)
                                        dParam = solution.m_vStart[ 0 ];
                                }
                                if (dParam < (tUVTrimInterval.Min + 1e-12) ||
                                    dParam > (tUVTrimInterval.Max - 1e-12))
                                { // If our solution is so close to endpoint point of the interval that the
                                    // trimming changes doesn't matter, remove the uv curves.
                                    ptBE.m_pUVTrimCurve = null;
                                    ptNewBE.m_pUVTrimCurve = null;
                                }
                                else
                                {
                                    // Each UV piece is cut at dParam in its own parameters and
                                    // then reparameterized so the cut maps to dEdgeSplitParameter:
                                    // [min, dParam] becomes [min, split] and [dParam, max] becomes
                                    // [split, max]. A SameOrientation use keeps the lower piece
                                    // and its new partner the upper one; otherwise they are
                                    // swapped.
                                    var tOldUVInt = tUVTrimInterval;
                                    tUVTrimInterval.SetMinMax(tUVTrimInterval.Min, dParam);
                                    var tNewBEInt = new IwExtent1d(tUVTrimInterval.Min, dEdgeSplitParameter);
                                    tOldUVInt.SetMinMax(dParam, tOldUVInt.Max);
                                    var tNewAEInt = new IwExtent1d(dEdgeSplitParameter, tOldUVInt.Max);
                                    if (ptBE.Orientation == IwOrientationType.SameOrientation)
                                    {
                                        ptBE.m_pUVTrimCurve.Trim(ref tUVTrimInterval);
                                        ptBE.m_pUVTrimCurve.EditParameterization(tNewBEInt);
                                        ptNewBE.m_pUVTrimCurve.Trim(ref tOldUVInt);
                                        ptNewBE.m_pUVTrimCurve.EditParameterization(tNewAEInt);
                                    }
                                    else
                                    {
                                        ptBE.m_pUVTrimCurve.Trim(ref tOldUVInt);
                                        ptBE.m_pUVTrimCurve.EditParameterization(tNewAEInt);
                                        ptNewBE.m_pUVTrimCurve.Trim(ref tUVTrimInterval);
                                        ptNewBE.m_pUVTrimCurve.EditParameterization(tNewBEInt);
                                    }
                                }
                            }
                        }
                    }
                    // In a loop, the new use is linked just after ptBE on the CCW side. Going CCW
                    // the order becomes ptBE, ptNewBE, then ptBE's former CCW neighbor, and the CW
                    // links are set to match.
                    if (ptBE.m_tEdgeuseType == IwTopologyType.IwLoopuse)
                    {
                        ptNewBE.m_pCCW = ptBE.m_pCCW;
                        ptNewBE.m_pCCW.m_pCW = ptNewBE;
                        ptBE.m_pCCW = ptNewBE;
                        ptNewBE.m_pCW = ptBE;
                    }

                    // The new partner takes ptAE's vertexuse and becomes its owner, while ptAE
                    // switches to the new vertexuse. This moves the old far-end vertex onto the
                    // new use.
                    ptNewAE.m_tEdgeuseType = ptAE.m_tEdgeuseType;
                    ptNewAE.m_pSorLU = ptAE.m_pSorLU;
                    ptNewAE.m_pVU = ptAE.m_pVU;
                    ptNewAE.m_pVU.m_pOwner = ptNewAE;
                    ptAE.m_pVU = pNewAVU;
                    pNewAVU.m_eTopologyType = IwTopologyType.IwEdgeuse;
                    pNewAVU.m_pOwner = ptAE;
                    ptNewAE.m_eOrientation = ptAE.m_eOrientation;
                    // This is the same UV trim split as for ptBE, applied to the second use and
                    // its new partner. The choice of pieces below reads the orientation of ptBE,
                    // the pair's first use.
                    if (ptAE.m_pUVTrimCurve != null)
                    {
                        {
                            var tUVTrimInterval = ptAE.m_pUVTrimCurve.NaturalInterval;
                            if (dEdgeSplitParameter < (tUVTrimInterval.Min + 1e-12) ||
                                dEdgeSplitParameter > (tUVTrimInterval.Max - 1e-12))
                                ptAE.m_pUVTrimCurve = null;
                            else
                            {
                                IwCurve pUVCopy;
                                ptAE.m_pUVTrimCurve.Copy(out pUVCopy);
                                ptNewAE.m_pUVTrimCurve = pUVCopy;
                                IwFace pBFace = ptAE.Face;
                                IwAssert.NotNull(pBFace);
                                IwSurface pSurface = pBFace.Surface;
                                IwAssert.NotNull(pSurface);
                                var tUVDef = new IwCrvOnSurf(pUVCopy, pSurface);
                                bool bExtremaFound;
                                IwSolution solution = new IwSolution();
                                IwVector3d tTestPt = new IwVector3d();
                                double dParam = dEdgeSplitParameter;
                                tUVDef.EvaluatePoint(dParam, out tTestPt);
                                if (tTestPt.DistanceBetween(split_point) > pEdgeToSplit.Tolerance / 30)
                                { // This is bit of a hack... we need to reparameterized the param of the uv
                                    // trim which refers to this edge (we are breaking) with the property that
                                    // it is the only locus of points on this uvcurve within the brep's tolerance to the new vertex.
                                    // Take solution since getclosestpoint function doesn't give it (very annoying)
                                    tUVDef.LocalPointSolve(pUVCopy.NaturalInterval, IwSolverOperationType.Minimize, split_point, null, null, null,
                                        dEdgeSplitParameter, out bExtremaFound, ref solution);
                                    if (bExtremaFound)
                                        dParam = solution.m_vStart[ 0 ];
                                }
                                if (dParam < (tUVTrimInterval.Min + 1e-12) ||
                                    dParam > (tUVTrimInterval.Max - 1e-12))
                                { // If our solution is so close to endpoint point of the interval that the
                                    // trimming changes doesn't matter, remove the uv curves.
                                    ptAE.m_pUVTrimCurve = null;
                                    ptNewAE.m_pUVTrimCurve = null;
                                }
                                else
                                {
                                    var tOldUVInt = tUVTrimInterval;
                                    tUVTrimInterval.SetMinMax(tUVTrimInterval.Min, dParam);
                                    var tNewBEInt = new IwExtent1d(tUVTrimInterval.Min, dEdgeSplitParameter);
                                    tOldUVInt.SetMinMax(dParam, tOldUVInt.Max);
                                    var tNewAEInt = new IwExtent1d(dEdgeSplitParameter, tOldUVInt.Max);
                                    if (ptBE.Orientation == IwOrientationType.SameOrientation)
                                    {
                                        ptAE.m_pUVTrimCurve.Trim(ref tUVTrimInterval);
                                        ptAE.m_pUVTrimCurve.EditParameterization(tNewBEInt);
                                        ptNewAE.m_pUVTrimCurve.Trim(ref tOldUVInt);
                                        ptNewAE.m_pUVTrimCurve.EditParameterization(tNewAEInt);
                                    }
                                    else
                                    {
                                        ptAE.m_pUVTrimCurve.Trim(ref tOldUVInt);
                                        ptAE.m_pUVTrimCurve.EditParameterization(tNewAEInt);
                                        ptNewAE.m_pUVTrimCurve.Trim(ref tUVTrimInterval);
                                        ptNewAE.m_pUVTrimCurve.EditParameterization(tNewBEInt);
                                    }
                                }
                            }
                        }
                    }
                    // In a loop, the new partner goes on ptAE's CW side. Going CCW the order
                    // becomes ptAE's former CW neighbor, ptNewAE, then ptAE.
                    if (ptAE.m_tEdgeuseType == IwTopologyType.IwLoopuse)
                    {
                        ptNewAE.m_pCW = ptAE.m_pCW;
                        ptNewAE.m_pCW.m_pCCW = ptNewAE;
                        ptAE.m_pCW = ptNewAE;
                        ptNewAE.m_pCCW = ptAE;
                    }
                }

                // Update new edge and vertex with old edge tol.
                pNewEdge.Tolerance = pEdgeToSplit.Tolerance;
                pNewVertex.Tolerance = pEdgeToSplit.Tolerance;

                // The Construction notice for the vertex and the Split notice from the edge are
                // sent only after all uses are linked and both objects are in the brep lists.
                AddToEdgeListHead(pNewEdge);
                AddToVertexListHead(pNewVertex);

                Notify(IwNotifyOperation.ConstructionNotification, pNewVertex);
                pEdgeToSplit.Notify(IwNotifyOperation.SplitNotification, pEdgeToSplit, pNewEdge);

                // rpNewEdge1 is the original edge, now shortened, and rpNewEdge2 is the new one.
                // Which part of the parameter range each holds depends on the primary edgeuse's
                // orientation, as set above.
                rpNewVertex = pNewVertex;
                rpNewEdge1 = pEdgeToSplit;
                rpNewEdge2 = pNewEdge;
            }
            finally
            {
                IwFace.Bin.RecycleArray(ptFaces);
                IwEdgeuse.Bin.RecycleArray(ptBEs);
                IwVertexuse.Bin.RecycleArray(ptVus);
                IwEdgeuse.Bin.RecycleArray(ptAEs);
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Creates both a loop and an instantiated vertex in an IwBrep object as well as their associated topology components in a face.
        /// When pOptExistingVertex (already in this brep) is given, the loop is made on it instead of a new vertex.
        /// </summary>
        public void MakeVertexLoop(IwFace pFace, IwVector3d cr3DPointInFace, out IwLoop rpNewLoop, out IwVertex rpNewVertex, IwVertex pOptExistingVertex = null)
        {
            IwAssert.IsTrue(pFace != null);
            pFace.Notify(IwNotifyOperation.PreEditNotification);

            // Builds one loop with two loopuses, one in each faceuse of the face, linked to each
            // other through m_pOtherLoopuse. Each loopuse's only child is its own vertexuse on the
            // vertex, so the loop has no edges.
            IwLoop pNewLoop = new IwLoop();
            IwAssert.NotNull(pNewLoop);

            IwLoopuse pDownwardLoopuse = new IwLoopuse();
            IwAssert.NotNull(pDownwardLoopuse);
            IwLoopuse pUpwardLoopuse = new IwLoopuse();
            IwAssert.NotNull(pUpwardLoopuse);

            // An existing vertex keeps its point and is neither added to the vertex list again nor
            // notified, so cr3DPointInFace goes unused. Only a new vertex gets the point, the face
            // tolerance and a Construction notice.
            IwVertex pNewVertex = pOptExistingVertex ?? new IwVertex();
            IwAssert.NotNull(pNewVertex);

            IwVertexuse pOtherVertexuse = new IwVertexuse();
            IwAssert.NotNull(pOtherVertexuse);
            IwVertexuse pSecondaryVertexuse = new IwVertexuse();
            IwAssert.NotNull(pSecondaryVertexuse);
            pNewVertex.PostInsert(pOtherVertexuse);
            pNewVertex.PostInsert(pSecondaryVertexuse);
            if (pOptExistingVertex == null) pNewVertex.Point = cr3DPointInFace;
            // The face's UpwardFaceuse is held as pDownwardFaceuse and its OtherFaceuse as
            // pUpwardFaceuse; the loopuses take the names of these locals.
            IwFaceuse pDownwardFaceuse = pFace.UpwardFaceuse;
            IwAssert.NotNull(pDownwardFaceuse);
            IwFaceuse pUpwardFaceuse = pDownwardFaceuse.OtherFaceuse;
            IwAssert.NotNull(pUpwardFaceuse);

            pNewLoop.loopuse = pDownwardLoopuse;

            pDownwardLoopuse.m_eOrientation = IwOrientationType.OppositeOrientation;
            pUpwardLoopuse.m_eOrientation = IwOrientationType.OppositeOrientation;
            pDownwardLoopuse.m_pLoop = pNewLoop;
            pUpwardLoopuse.m_pLoop = pNewLoop;
            pDownwardLoopuse.m_pOtherLoopuse = pUpwardLoopuse;
            pUpwardLoopuse.m_pOtherLoopuse = pDownwardLoopuse;

            pDownwardFaceuse.PostInsert(pDownwardLoopuse);
            pUpwardFaceuse.PostInsert(pUpwardLoopuse);

            pDownwardLoopuse.m_pChild = pOtherVertexuse;
            pDownwardLoopuse.m_eChildType = IwTopologyType.IwVertexuse;
            pDownwardLoopuse.m_eOrientation = IwOrientationType.OppositeOrientation;

            pOtherVertexuse.m_pOwner = pDownwardLoopuse;
            pOtherVertexuse.m_eTopologyType = IwTopologyType.IwLoopuse;

            pUpwardLoopuse.m_pChild = pSecondaryVertexuse;
            pUpwardLoopuse.m_eChildType = IwTopologyType.IwVertexuse;
            pUpwardLoopuse.m_eOrientation = IwOrientationType.OppositeOrientation;

            pSecondaryVertexuse.m_pOwner = pUpwardLoopuse;
            pSecondaryVertexuse.m_eTopologyType = IwTopologyType.IwLoopuse;

            if (pOptExistingVertex == null)
            {
                AddToVertexListHead(pNewVertex);
                pNewVertex.Tolerance = pFace.Tolerance;
                Notify(IwNotifyOperation.ConstructionNotification, pNewVertex);
            }
            Notify(IwNotifyOperation.ConstructionNotification, pNewLoop);
            rpNewLoop = pNewLoop;
            rpNewVertex = pNewVertex;
        }

        /// <summary>
        /// Creates an iwEdge with its begin and end vertex on a passed in region, and sets the passed in curve as the edge's geometic component.
        /// </summary>
        public void MakeWireEdge(IwRegion pRegion, IwVertex pStartVertex, IwVertex pEndVertex, IwCurve pCurve, IwExtent1d crInterval, IwOrientationType eOrientation, out IwEdge rpNewEdge)
        {
            IwAssert.IsTrue(pRegion != null);
            IwAssert.IsTrue(pStartVertex != null && pEndVertex != null);
            IwAssert.IsTrue(pCurve != null);

            IwEdge pNewEdge;
            // MakeEdgeTopology supplies the edge between the two vertices in the region. This
            // method then sets its geometry: the brep tolerance, the interval, the orientation and
            // the curve.
            MakeEdgeTopology(pRegion, pStartVertex, pEndVertex, out pNewEdge);

            pNewEdge.Tolerance = Tolerance;
            pNewEdge.Interval = crInterval;
            pNewEdge.SetOrientation(eOrientation);
            pNewEdge.Curve = pCurve;

            // If the owner is an IwCEdge, the new edge is added to it. If it is an IwEdge of this
            // brep other than the new edge, the two are paired in a new IwCEdge added to the
            // brep's list. Any other owner, or an edge of another brep, fails the assertion; an
            // unowned curve becomes owned by the new edge.
            IwAObject pOwner = (IwAObject)pCurve.Owner;
            if (pOwner != null)
            {
                IwCEdge pCE = pOwner as IwCEdge;
                if (pCE != null)
                    pCE.AddEdge(pNewEdge);
                else
                {
                    IwEdge pE = pOwner as IwEdge;
                    if (pE != null)
                    {
                        if (pE.Brep != this)
                            IwAssert.Fails();
                        if (pE != pNewEdge)
                        {
                            var tNewCE = new IwCEdge(pE, pNewEdge);
                            AddToCEdgeListHead(tNewCE);
                        }
                    }
                    else
                        IwAssert.Fails(); // didn't find a valid object owner
                }
            }
            else
                pCurve.SetOwner(pNewEdge);
            rpNewEdge = pNewEdge;
            IwVector3d tPt = new IwVector3d();
            IwVector3d tPt1 = new IwVector3d();
            pCurve.EvaluatePoint(crInterval.Min, out tPt);
            // The curve ends are compared with the vertex points using squared distances against
            // (tolerance/4)^2, with no square root. Example: brep tolerance 0.02 gives a distance
            // limit of 0.005, or 2.5e-5 squared. An end farther away than that makes its vertex
            // recompute its tolerance.
            double dTolerance = Tolerance;
            dTolerance = dTolerance / 4 * (dTolerance / 4);
            if (tPt.DistanceBetweenSquared(pStartVertex.Point) > dTolerance)
                pStartVertex.UpdateTolerance();

            pCurve.EvaluatePoint(crInterval.Max, out tPt1);
            if (tPt1.DistanceBetweenSquared(pEndVertex.Point) > dTolerance)
                pEndVertex.UpdateTolerance();
            Notify(IwNotifyOperation.ConstructionNotification, pNewEdge);
        }

        /// <summary>
        /// Creates a topological vertex and a topological edge given the position and pointer of the start vertex and the 1 parameter geometry component for the edge, plus takes as inputs an endpoint for the edge and creates a new vertex.
        /// </summary>
        public void MakeWireEdgeVertex(IwRegion pRegion, IwVertex pStartVertex, IwCurve pCurve, IwExtent1d crInterval, IwOrientationType eCurveOrientation, IwVector3d crEndPoint, out IwEdge rpNewEdge, out IwVertex rpNewVertex)
        {
            IwAssert.IsTrue(pRegion != null);
            IwAssert.IsTrue(pStartVertex != null);
            IwAssert.IsTrue(pCurve != null);

            IwEdge pNewEdge;
            IwVertex pNewVertex;
            // MakeEdgeVertexTopology supplies the edge and the new end vertex. The vertex is
            // placed at crEndPoint, and both it and the edge take the brep tolerance.
            MakeEdgeVertexTopology(pRegion, pStartVertex, out pNewEdge, out pNewVertex);
            pNewVertex.Point = crEndPoint;
            pNewEdge.Tolerance = Tolerance;
            pNewVertex.Tolerance = Tolerance;
            pNewEdge.Interval = crInterval;
            pNewEdge.SetOrientation(eCurveOrientation); //orientation of new edge with respect to the curve
            // The owner is read before the curve is given to the new edge; the ownership rules are
            // the same as in MakeWireEdge.
            IwAObject pCurveOwner = (IwAObject)pCurve.Owner;
            pNewEdge.Curve = pCurve;
            if (pCurveOwner != null)
            {
                IwCEdge pCE = pCurveOwner as IwCEdge;
                if (pCE != null)
                    pCE.AddEdge(pNewEdge);
                else
                {
                    IwEdge pE = pCurveOwner as IwEdge;
                    if (pE != null)
                    {
                        if (pE.Brep != this)
                            IwAssert.Fails();
                        if (pE != pNewEdge)
                        {
                            var tNewCE = new IwCEdge(pE, pNewEdge);
                            AddToCEdgeListHead(tNewCE);
                        }
                    }
                    else
                        IwAssert.Fails(); // didn't find a valid object owner
                }
            }
            else
                pCurve.SetOwner(pNewEdge);

            // Unlike MakeWireEdge, both vertex tolerances are recomputed without first comparing
            // the curve ends with the vertex points.
            pStartVertex.UpdateTolerance();
            pNewVertex.UpdateTolerance();
            // The new vertex is announced before the edge that uses it.
            Notify(IwNotifyOperation.ConstructionNotification, pNewVertex);
            Notify(IwNotifyOperation.ConstructionNotification, pNewEdge);

            rpNewEdge = pNewEdge;
            rpNewVertex = pNewVertex;
        }

        #endregion
    } // IwBrep
} // Teltazo.SolidsSharp.Brep
