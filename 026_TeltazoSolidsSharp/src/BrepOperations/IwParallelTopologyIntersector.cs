/*
 * Computes where two boundary-represented solids meet, surface pair by surface pair, and then
 * drives each body's merge record through the later steps of a boolean operation. Work that
 * touches only one record runs for both bodies at once. IntersectInsertRelate picks candidate
 * surface pairs from the two cached surface trees, classifies each pair's intersection curves
 * against both faces, and appends the mated curve classes to the two records in lockstep. Class k
 * and interval i of BrepInfo always describe the same piece of curve as class k and interval i of
 * OtherInfo, and DetermineValidSectionsOfIntersectionCurves indexes both records with one counter.
 * The later public steps read what earlier ones left in the records, and each step waits for both
 * bodies before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Holds one merge record per body. The brep references, tolerances, subset filter, tangency
    /// flag and object maps used here come from IwTopologyIntersector.
    /// </summary>
    public class IwParallelTopologyIntersector : IwTopologyIntersector
    {
        /// <summary>
        /// Record for m_brep. Every step passes this record and its mate OtherInfo to the same
        /// calls, and some steps give both to one call.
        /// </summary>
        private IwBrepMergeInfo m_BrepInfo = new IwBrepMergeInfo();
        private IwBrepMergeInfo m_OtherInfo = new IwBrepMergeInfo();

        /// <summary>
        /// Sets up state only and intersects nothing. Each record keeps its original brep and gets
        /// an empty temp brep with that brep's tolerance. Initialize runs only after both are
        /// assigned. The two object maps start empty.
        /// </summary>
        public IwParallelTopologyIntersector(IwBrep thisBrep, IwBrep otherBrep,
            double d3DApproximationTolerance, double dAngleToleranceRadians)
        {
            m_brep = thisBrep;
            m_otherBrep = otherBrep;

            BrepInfo.OrigBrep = thisBrep;
            OtherInfo.OrigBrep = otherBrep;

            BrepInfo.TempBrep = new IwBrep();
            BrepInfo.TempBrep.SetTolerance(m_brep.Tolerance);

            OtherInfo.TempBrep = new IwBrep();
            OtherInfo.TempBrep.SetTolerance(m_otherBrep.Tolerance);

            BrepInfo.Initialize();
            OtherInfo.Initialize();

            m_d3DApproximationTolerance = d3DApproximationTolerance;
            m_dAngleToleranceRad = dAngleToleranceRadians;

            m_pBToO = new Dictionary<IwAObject, IwAObject>();
            m_pOToB = new Dictionary<IwAObject, IwAObject>();
        }
        /// <summary>
        /// The setter swaps in another record without disposing the old one. Dispose releases
        /// whichever record is current at that time.
        /// </summary>
        internal IwBrepMergeInfo BrepInfo
        {
            set { m_BrepInfo = value; }
            get { return m_BrepInfo; }
        }

        internal IwBrepMergeInfo OtherInfo
        {
            set { m_OtherInfo = value; }
            get { return m_OtherInfo; }
        }
        /// <summary>
        /// Both records are released only on an explicit dispose and only when not already
        /// disposed. The base dispose runs in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    BrepInfo.Dispose();
                    OtherInfo.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Each record extracts from its own data, so both run concurrently, capped at
        /// NumberOfThreadsToUse. Parallel.Invoke returns only after both finish and wraps any
        /// failure in an AggregateException.
        /// </summary>
        internal void ExtractCurveReps()
        {
            Parallel.Invoke(new ParallelOptions { MaxDegreeOfParallelism = IwParallelBoolean.NumberOfThreadsToUse },
                () => BrepInfo.ExtractCurveReps(),
                () => OtherInfo.ExtractCurveReps()
                );
        }
        /// <summary>
        /// Makes two passes over the mated classes. The first pass builds one box around the end
        /// points of every interval whose middle lies on a face, edge or edgeuse of both bodies.
        /// The second pass makes wire edges only where both middles lie on a face or edgeuse. An
        /// interval lying along an Edge therefore widens the box but gets no wire edge. Both
        /// records' vertex trees are built over that same box.
        /// </summary>
        internal void DetermineValidSectionsOfIntersectionCurves()
        {
            IwExtent3d sBBoxIntersection = new IwExtent3d();
            sBBoxIntersection.Init();

            // OtherInfo.CurveClasses and its intervals are read with the same indices, which
            // relies on the lockstep appends in IntersectInsertRelate.
            for (int crvClass = 0; crvClass < this.BrepInfo.CurveClasses.Size; crvClass++)
            {
                IwCurveClass crvClass1 = this.BrepInfo.CurveClasses[crvClass];
                IwCurveClass crvClass2 = this.OtherInfo.CurveClasses[crvClass];

                for (int ci = 0; ci < crvClass1.Size; ci++)
                {
                    IwCurveInterval info1 = crvClass1[ci];
                    IwCurveInterval info2 = crvClass2[ci];

                    if ((info1.MidPointClass.PointClass == IwPointClassType.Face
                        || info1.MidPointClass.PointClass == IwPointClassType.Edge
                        || info1.MidPointClass.PointClass == IwPointClassType.Edgeuse)
                        && (info2.MidPointClass.PointClass == IwPointClassType.Face
                        || info2.MidPointClass.PointClass == IwPointClassType.Edge
                        || info2.MidPointClass.PointClass == IwPointClassType.Edgeuse))
                    {
                        double dBTol = m_brep.Tolerance;
                        double dOTol = m_otherBrep.Tolerance;

                        IwExtent1d sInterval = info1.Interval;
                        IwCurve pCurve = crvClass1.Curve;
                        IwVector3d vePt1, vePt2;
                        // Only the two ends of the interval's parameter range are added, not the
                        // curve's full bounding box.
                        pCurve.EvaluatePoint(sInterval.Min, out vePt1);
                        pCurve.EvaluatePoint(sInterval.Max, out vePt2);

                        // Due to tangency issues bounding boxes get quite large, so lets limit it!
                        sBBoxIntersection.AddPoint3d(vePt1);
                        sBBoxIntersection.AddPoint3d(vePt2);
                    }
                }
            }

            const double dBBoxTol4Tree = 0.1;// allow 10% over

            // Both trees are built over this one grown box. Each record then inserts its own
            // vertices into its own tree.
            sBBoxIntersection.ExpandRelative(dBBoxTol4Tree);

            IwTree<IwVertex> brepTree
                = new IwTree<IwVertex>(sBBoxIntersection);

            IwTree<IwVertex> otherTree
                = new IwTree<IwVertex>(sBBoxIntersection);

            for (int crvClass = 0; crvClass < this.BrepInfo.CurveClasses.Size; crvClass++)
            {
                IwCurveClass crvClass1 = this.BrepInfo.CurveClasses[crvClass];
                IwCurveClass crvClass2 = this.OtherInfo.CurveClasses[crvClass];

                for (int ci = 0; ci < crvClass1.Size; ci++)
                {
                    IwCurveInterval info1 = crvClass1[ci];
                    IwCurveInterval info2 = crvClass2[ci];

                    if ((info1.MidPointClass.PointClass == IwPointClassType.Face
                        || info1.MidPointClass.PointClass == IwPointClassType.Edgeuse)
                        && (info2.MidPointClass.PointClass == IwPointClassType.Face
                        || info2.MidPointClass.PointClass == IwPointClassType.Edgeuse))
                    {
                        // Both records make the wire edge for the same class and interval index,
                        // so the two temp breps gain matching edges in the same order.
                        this.BrepInfo.MakeWireEdgeForInterval(brepTree, crvClass1, ci);
                        this.OtherInfo.MakeWireEdgeForInterval(otherTree, crvClass2, ci);
                    }
                }
            }
        }
        /// <summary>
        /// Runs the per-body cleanup in a fixed order. Each Parallel.Invoke is a barrier, so a step
        /// starts only after both bodies have finished the one before. The post-process runs for
        /// one record and then the other, outside any parallel block. Sectioning, Difference and
        /// Intersection each add their own step, and any other operation type adds none.
        /// </summary>
        internal void ProcessCurveClassesPlanarAndCurvedSurfaces(IwBooleanOperationType eBooleanOpType)
        {
            ParallelOptions sParOpt = new ParallelOptions()
            {
                MaxDegreeOfParallelism = IwParallelBoolean.NumberOfThreadsToUse
            };
            Parallel.Invoke(sParOpt,
                () => BrepInfo.BuildRelationshipDataStructures(),
                () => OtherInfo.BuildRelationshipDataStructures());

            Parallel.Invoke(sParOpt,
                () => BrepInfo.DeleteIntersectionCurveUsesEvaluatingNotClassified(),
                () => OtherInfo.DeleteIntersectionCurveUsesEvaluatingNotClassified());

            // Both records must have deleted their unclassified curve uses before either
            // post-process runs. That is why this comes after the barrier above.
            BrepInfo.MergeFacesAndCurveNetworksPostProcess();
            OtherInfo.MergeFacesAndCurveNetworksPostProcess();

            if (eBooleanOpType == IwBooleanOperationType.Sectioning)
            {
                Parallel.Invoke(sParOpt,
                    () => BrepInfo.FillInSectioningOperation(),
                    () => OtherInfo.FillInSectioningOperation());
            }

            if (eBooleanOpType == IwBooleanOperationType.Difference)
            {
                Parallel.Invoke(sParOpt,
                    () => BrepInfo.DetermineSeveredVertexuses(),
                    () => OtherInfo.DetermineSeveredVertexuses());
            }
            if (eBooleanOpType == IwBooleanOperationType.Intersection)
            {
                Parallel.Invoke(sParOpt,
                    () => BrepInfo.RemoveUnconnectedOrExtraPLanarFaces(),
                    () => OtherInfo.RemoveUnconnectedOrExtraPLanarFaces());
            }

            // Only BrepInfo calls this, with OtherInfo as argument, so it runs after both records
            // are fully processed for the chosen operation.
            BrepInfo.BuildSubsetsAndMergeMaps(OtherInfo, eBooleanOpType);
        }
        /// <summary>
        /// Builds the cylindrical merge maps for each body in three phases: faces, then edges, then
        /// vertices. The barriers between the Parallel.Invoke calls keep that order for both
        /// bodies.
        /// </summary>
        internal void ProcessCurveClassesConical()
        {
            ParallelOptions sParOpt = new ParallelOptions()
            {
                MaxDegreeOfParallelism = IwParallelBoolean.NumberOfThreadsToUse
            };
            Parallel.Invoke(sParOpt,
                      () => BrepInfo.BuildMergeMapCylindrical(),
                      () => OtherInfo.BuildMergeMapCylindrical());

            Parallel.Invoke(sParOpt,
                      () => BrepInfo.BuildMergeEdgeMapCylindrical(),
                      () => OtherInfo.BuildMergeEdgeMapCylindrical());

            Parallel.Invoke(sParOpt,
                              () => BrepInfo.BuildMergeVertexMapCylindrical(),
                              () => OtherInfo.BuildMergeVertexMapCylindrical());
        }

        /// <summary>
        /// Turns the classified curve pairs into wire edges of the two temp breps and prepares the
        /// breps for their insertion: each record gets its own curve copies, the valid intervals
        /// become temp edges, the temp edges are grouped by surface and the intersected faces are
        /// unsewn. Unsewing links new edges and vertices into the brep lists, so this runs before
        /// the breps are set up for parallel processing.
        /// </summary>
        public void InsertIntersectionCurves()
        {
            // Works on the classes IntersectInsertRelate appended. The interval pass that follows
            // touches both records in one loop, so it runs single-threaded between the two
            // parallel steps.
            ExtractCurveReps();

            DetermineValidSectionsOfIntersectionCurves();

            // Within each body's task, the surface intervals are built before the faces are
            // unsewn. Keeping both calls in one lambda preserves that order while the two bodies
            // run side by side.
            Parallel.Invoke(new ParallelOptions { MaxDegreeOfParallelism = IwParallelBoolean.NumberOfThreadsToUse },
                () => { BrepInfo.BuildSurfaceIntervals(); BrepInfo.UnsewIntersectedFaces(); },
                () => { OtherInfo.BuildSurfaceIntervals(); OtherInfo.UnsewIntersectedFaces(); });
        }

        /// <summary>
        /// Inserts the temp edges into the faces of each body, splitting them into the pieces
        /// bounded by the intersection; both bodies at once.
        /// </summary>
        public void CalculateIntersectionVolumes()
        {
            Parallel.Invoke(new ParallelOptions { MaxDegreeOfParallelism = IwParallelBoolean.NumberOfThreadsToUse },
                () => BrepInfo.InsertSurfaceIntervals(),
                () => OtherInfo.InsertSurfaceIntervals());
        }

        /// <summary>
        /// Closes each body again after the insertion: the unsewn faces are sewn back to their
        /// neighbours, the side (void or not) of every surface is recorded, and duplicate lamina
        /// edges and vertices on closed surfaces are merged through the cylindrical merge maps.
        /// </summary>
        public void CalculateBrepVolumes()
        {
            ParallelOptions sParOpt = new ParallelOptions()
            {
                MaxDegreeOfParallelism = IwParallelBoolean.NumberOfThreadsToUse
            };
            // Each body is resewn before its surfaces are classified, in one task, so
            // classification sees the resewn faces.
            Parallel.Invoke(sParOpt,
                () => { BrepInfo.ResewUnsewnCurves(); BrepInfo.ClassifySurfaces(); },
                () => { OtherInfo.ResewUnsewnCurves(); OtherInfo.ClassifySurfaces(); });

            // Runs only after both bodies are resewn and classified. The merges below read the
            // vertex and edge maps it fills.
            ProcessCurveClassesConical();

            Parallel.Invoke(sParOpt,
                () => MergeMappedTopology(BrepInfo),
                () => MergeMappedTopology(OtherInfo));
        }

        /// <summary>
        /// Merges the vertices, then the edges, of a record's cylindrical merge maps; pairs whose
        /// members an earlier merge already disposed are skipped.
        /// </summary>
        private static void MergeMappedTopology(IwBrepMergeInfo info)
        {
            foreach (KeyValuePair<IwVertex, IwVertex> pair in info.MergeVertexMap)
            {
                if (!pair.Key.IsDisposed && !pair.Value.IsDisposed)
                {
                    // The map value is passed first and the key second, for both vertices and
                    // edges.
                    info.MergeVertices(pair.Value, pair.Key);
                }
            }

            foreach (KeyValuePair<IwEdge, IwEdge> pair in info.MergeEdgeMap)
            {
                if (!pair.Key.IsDisposed && !pair.Value.IsDisposed)
                {
                    info.MergeEdges(pair.Value, pair.Key);
                }
            }
        }

        /// <summary>
        /// Keeps the regions the operation asks for: the faces of both bodies are classified and
        /// the dropped subsets deleted (ProcessCurveClassesPlanarAndCurvedSurfaces), then the other
        /// body's faces are moved into this brep and sewn along the intersection edges. The other
        /// brep is disposed by the merge.
        /// </summary>
        public void ExtractRegions(IwBooleanOperationType eOperation)
        {
            ProcessCurveClassesPlanarAndCurvedSurfaces(eOperation);

            BrepInfo.MergeWith(OtherInfo, eOperation);
        }

        /// <summary>
        /// pEdgeClass was filled from an edgeuse (SetEdgeuseClass), so both ends of its curve are
        /// known. Where pOtherClass leaves the start of its first interval or the end of its last
        /// one unknown while that interval's middle lies in a face (the end of the edge lies just
        /// off the other face), the end is put in that face too.
        /// </summary>
        private static void FixupEdgeClassification(IwCurveClass pEdgeClass, IwCurveClass pOtherClass)
        {
            // Nothing is fixed when either class is empty, because the checks below index the
            // first and last intervals.
            if (pEdgeClass.Size == 0 || pOtherClass.Size == 0)
            {
                return;
            }

            IwCurveInterval first = pOtherClass[0];
            // Only the start of pOtherClass's first interval and the end of its last interval are
            // examined. For example, a first interval with start Unknown and middle Face, against
            // an edge class whose first start is known, gets its start set to Face.
            if (first.StartPointClass.PointClass == IwPointClassType.Unknown
                && pEdgeClass[0].StartPointClass.PointClass != IwPointClassType.Unknown
                && first.MidPointClass.PointClass == IwPointClassType.Face)
            {
                first.StartPointClass.PointClass = IwPointClassType.Face;
                // The end point takes the middle's face as its object, so both point to the same
                // face.
                first.StartPointClass.ObjectUsed = first.MidPointClass.ObjectUsed;
            }

            IwCurveInterval last = pOtherClass[pOtherClass.Size - 1];
            if (last.EndPointClass.PointClass == IwPointClassType.Unknown
                && pEdgeClass[pEdgeClass.Size - 1].EndPointClass.PointClass != IwPointClassType.Unknown
                && last.MidPointClass.PointClass == IwPointClassType.Face)
            {
                last.EndPointClass.PointClass = IwPointClassType.Face;
                last.EndPointClass.ObjectUsed = last.MidPointClass.ObjectUsed;
            }
        }

        /// <summary>
        /// Declared with new, so a call made through an IwTopologyIntersector reference runs the
        /// base method, not this one. The method first compares the two bodies' cached boxes, each
        /// grown by ten times its brep tolerance. If the boxes are disjoint, it returns with both
        /// records unchanged.
        /// </summary>
        public new void IntersectInsertRelate()
        {
            IwBrepCache pBrepCache = IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, m_brep) as IwBrepCache;
            IwAssert.NotNull(pBrepCache);
            IwExtent3d sBBoxBrep;
            pBrepCache.GetBBox(out sBBoxBrep);
            // For example, a tolerance of 0.001 grows the box by 0.01.
            sBBoxBrep.ExpandAbsolute(m_brep.Tolerance * 10.0);

            IwBrepCache pOtherBrepCache = IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, m_otherBrep) as IwBrepCache;
            IwAssert.NotNull(pOtherBrepCache);
            IwExtent3d sBBoxOtherBrep;
            pOtherBrepCache.GetBBox(out sBBoxOtherBrep);
            sBBoxOtherBrep.ExpandAbsolute(m_otherBrep.Tolerance * 10.0);

            if (sBBoxBrep.AreDisjoint(sBBoxOtherBrep))
            {
                return;
            }

            IwExtent3d sIntersectionBBox = new IwExtent3d();
            sBBoxBrep.Intersect(sBBoxOtherBrep, ref sIntersectionBBox);
            // The common box is grown once more by the approximation tolerance. Only this brep's
            // surfaces touching it become candidates.
            sIntersectionBBox.ExpandAbsolute(m_d3DApproximationTolerance);

            // Editing is switched on for both breps during the work. The earlier flags are
            // restored in finally, also when classification throws.
            bool brepEditingEnabled = this.m_brep.EditingEnabled;
            bool otherEditingEnabled = this.m_otherBrep.EditingEnabled;
            this.m_brep.EditingEnabled = true;
            this.m_otherBrep.EditingEnabled = true;

            try
            {
                // Unlike the editing flags, these stay set after the method returns.
                m_brep.MakeComposites = true;
                m_otherBrep.MakeComposites = true;

                IwTArray<IwBoxedNode<IwAObject>> brepSurfacesInBothBoxes
                    = new IwTArray<IwBoxedNode<IwAObject>>(128);
                IwTArray<IwBoxedNode<IwAObject>> otherSurfacesInBox
                    = new IwTArray<IwBoxedNode<IwAObject>>(128);

                IwTArray<IwCurve> intersectionCurves = new IwTArray<IwCurve>(256);

                IwBrepCache pOriginalBrepCache = IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, m_brep) as IwBrepCache;
                IwBrepCache pOriginalOtherCache = IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, m_otherBrep) as IwBrepCache;
                IwAssert.NotNull(pOriginalBrepCache);
                IwAssert.NotNull(pOriginalOtherCache);

                IwTArray<IwSurface> surfsBrep = new IwTArray<IwSurface>();
                IwTArray<IwSurface> surfsOther = new IwTArray<IwSurface>();
                IwTArray<IwExtent3d> sBBoxInts = new IwTArray<IwExtent3d>();

                // This query gives this brep's surfaces whose tree boxes meet the common box.
                pOriginalBrepCache.SurfaceTree.GetObjectListInBox(sIntersectionBBox, brepSurfacesInBothBoxes);

                IwTArray<IwSurface> surfsOtherOverall = new IwTArray<IwSurface>(128);
                IwTArray<IwSurface> surfsOtherOverlall = new IwTArray<IwSurface>(128);
                IwTArray<IwExtent3d> sBBOxIntsOverall = new IwTArray<IwExtent3d>();
                IwTArray<IwExtent3d> sBBoxesOthers = new IwTArray<IwExtent3d>();

                // surfsOtherOverall collects this brep's candidate surfaces. Each surface's box is
                // grown by ten times this brep's tolerance and stored at the same index in
                // sBBOxIntsOverall.
                for (int tterashys = 0; tterashys < brepSurfacesInBothBoxes.Size; tterashys++)
                {
                    IwSurface surfBrepCurr = (brepSurfacesInBothBoxes[tterashys].m_pObject as IwSurface);
                    surfsOtherOverall.Add(surfBrepCurr);
                    IwExtent3d sExtPreDilate = brepSurfacesInBothBoxes[tterashys].m_sBBox;
                    sExtPreDilate.ExpandAbsolute((m_brep.Tolerance * 10.0));
                    sBBOxIntsOverall.Add(sExtPreDilate);
                }

                for (int lllaterashys = 0; lllaterashys < surfsOtherOverall.Size; lllaterashys++)
                {
                    IwSurface surfBrep = surfsOtherOverall[lllaterashys];

                    IwBrepCache pThisOtherBrepCache = IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, m_otherBrep) as IwBrepCache;
                    IwAssert.NotNull(pThisOtherBrepCache);

                    // Finds the other brep's surfaces whose tree boxes meet this one brep
                    // surface's grown box.
                    pThisOtherBrepCache.SurfaceTree.GetObjectListInBox(sBBOxIntsOverall[lllaterashys], otherSurfacesInBox);

                    // The scratch arrays are emptied for each brep surface, so a pass holds only
                    // that surface's neighbours. Their boxes are grown by ten times the other
                    // brep's tolerance.
                    surfsOtherOverlall.ReSet();
                    sBBoxesOthers.ReSet();

                    for (int iggabooboo = 0; iggabooboo < otherSurfacesInBox.Size; iggabooboo++)
                    {
                        surfsOtherOverlall.Add(otherSurfacesInBox[iggabooboo].m_pObject as IwSurface);
                        IwExtent3d sExtPreDilateOthers = otherSurfacesInBox[iggabooboo].m_sBBox;
                        sExtPreDilateOthers.ExpandAbsolute((m_otherBrep.Tolerance * 10.0));
                        sBBoxesOthers.Add(sExtPreDilateOthers);
                    }

                    for (int tttterashys = 0; tttterashys < surfsOtherOverlall.Size; tttterashys++)
                    {
                        IwSurface tsurfBrepCurr = surfsOtherOverlall[tttterashys];

                        // With no subset every neighbour is kept. With a subset, only other
                        // surfaces present in it are kept. Each kept pair is recorded at one index
                        // in three parallel arrays: the brep surface, the other surface, and the
                        // overlap of their grown boxes.
                        if (m_pSubset == null ||
                                       m_pSubset.ContainsKey(tsurfBrepCurr))
                        {
                            IwExtent3d sExtPreDilateOthers = sBBoxesOthers[tttterashys];
                            IwExtent3d sIntersectOthers = new IwExtent3d();
                            IwExtent3d sExtPreDilate1 = sBBOxIntsOverall[lllaterashys];
                            sExtPreDilate1.Intersect(sExtPreDilateOthers, ref sIntersectOthers);

                            surfsBrep.Add(surfsOtherOverall[lllaterashys]);
                            surfsOther.Add(tsurfBrepCurr);
                            sBBoxInts.Add(sIntersectOthers);
                        }
                    }
                }

                // The first classification pass clips every pair's curves against the common box
                // of the two bodies.
                Parallel.For(0, surfsBrep.Size, new ParallelOptions { MaxDegreeOfParallelism = IwParallelBoolean.NumberOfThreadsToUse }, (i) =>
                {
                    // Each pair classifies into its own arrays (IIRSurfsClassify resets them), which
                    // are appended to the two records' arrays together under one lock, so class k
                    // of one record stays the mate of class k of the other.
                    IwTArray<IwCurveClass> pairClasses1 = new IwTArray<IwCurveClass>();
                    IwTArray<IwCurveClass> pairClasses2 = new IwTArray<IwCurveClass>();
                    IIRSurfsClassify(surfsBrep[i], surfsOther[i], sIntersectionBBox, pairClasses1, pairClasses2);
                    lock (BrepInfo.CurveClasses)
                    {
                        BrepInfo.CurveClasses.Append(pairClasses1);
                        OtherInfo.CurveClasses.Append(pairClasses2);
                    }
                });

                // A second pass runs over the same pairs, this time clipped by each pair's own box
                // overlap from sBBoxInts, in contiguous index ranges. The range size is the pair
                // count divided by the thread count, and at least 1. For example, 10 pairs on 4
                // threads gives size 2 and five ranges, while 3 pairs on 8 threads gives size 1.
                int iterashys = surfsBrep.Size;
                int opers = IwParallelBoolean.NumberOfThreadsToUse;
                // Partitioner.Create rejects an empty range, so this pass is skipped when there
                // are no pairs. It passes no ParallelOptions, so NumberOfThreadsToUse does not cap
                // it.
                if (iterashys > 0)
                {
                    Parallel.ForEach(Partitioner.Create(0, iterashys, System.Math.Max(1, iterashys / opers)), (range) =>
                    {
                        // One pair of arrays is reused for the whole range. IIRSurfsClassify
                        // resets them at the start of each call, after the previous pair's classes
                        // have been appended.
                        IwTArray<IwCurveClass> pairClasses1 = new IwTArray<IwCurveClass>();
                        IwTArray<IwCurveClass> pairClasses2 = new IwTArray<IwCurveClass>();
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            IIRSurfsClassify(surfsBrep[i], surfsOther[i], sBBoxInts[i], pairClasses1, pairClasses2);
                            lock (BrepInfo.CurveClasses)
                            {
                                BrepInfo.CurveClasses.Append(pairClasses1);
                                OtherInfo.CurveClasses.Append(pairClasses2);
                            }
                        }
                    });
                }
            }
            finally
            {
                this.m_brep.EditingEnabled = brepEditingEnabled;
                this.m_otherBrep.EditingEnabled = otherEditingEnabled;
            }
        }
        /// <summary>
        /// Intersects one surface pair and writes the mated classes of its curves into crvClasses1
        /// and crvClasses2. Both arrays are reset first, so they hold only this pair's results.
        /// They stay empty when the other surface is outside the subset, no intersection is found,
        /// or no curve survives. When classes are found, both surfaces are added to their records'
        /// IntersectedSurfaces. The lock for both adds is taken on BrepInfo's set.
        /// </summary>
        public void IIRSurfsClassify(IwSurface pSurface, IwSurface pOtherSurface,
                            IwExtent3d intersectionBBox,
                            IwTArray<IwCurveClass> crvClasses1,
                            IwTArray<IwCurveClass> crvClasses2)
        {
            crvClasses1.ReSet();
            crvClasses2.ReSet();

            if (m_pSubset != null)
            {
                if (!m_pSubset.ContainsKey(pOtherSurface))
                {
                    return;
                }
            }

            IwTArray<IwCurve> other3DCrvs = new IwTArray<IwCurve>(64);
            IwTArray<IwCurve> brepCurves = new IwTArray<IwCurve>(64);
            IwTArray<IwCurve> other3DCrvsDuplicate = new IwTArray<IwCurve>(64);
            IwTArray<double> maxShiftDists = new IwTArray<double>(64);
            IwTArray<IwTsectCurveType> ctypes = new IwTArray<IwTsectCurveType>(64);

            bool[] bTrys = new bool[] { true, true };

            IwFace pFace = pSurface.SurfaceOwner as IwFace;
            IwAssert.NotNull(pFace);
            IwFace pOtherFace = pOtherSurface.SurfaceOwner as IwFace;
            IwAssert.NotNull(pOtherFace);

            double dIntersectionTolerance = System.Math.Max(
                pFace.Tolerance + pOtherFace.Tolerance,
                m_d3DApproximationTolerance);

            bool gotSSIs;
            bool gotExisting = false;
            // Fills the index-aligned arrays, one entry per intersection curve: the 3D curve, the
            // UV curve on this surface, the duplicate later passed as the UV curve on the other
            // surface, the curve type, and the maximum shift distance.
            CheckIfHaveExistingSSI(pSurface, pOtherSurface,
                out gotSSIs, out gotExisting, other3DCrvs, brepCurves,
                other3DCrvsDuplicate, ctypes, maxShiftDists);

            if (!gotSSIs)
            {
                return; // No intersections found.
            }

            // If the check reported an existing result, or more than one curve is coincident, the
            // pair goes to the face-edge classification in ClassifyCoincidentSurfaces instead of
            // curve-by-curve work.
            int coincidentCurveCount = 0;
            for (int icurve = 0; icurve < other3DCrvs.Size; icurve++)
            {
                if (ctypes[icurve] == IwTsectCurveType.Coincident)
                {
                    coincidentCurveCount++;
                }
            }

            if (gotExisting || coincidentCurveCount > 1)
            {
                IwTArray<IwFace> brepFaces = new IwTArray<IwFace>(64);
                IwTArray<IwFace> otherFaces = new IwTArray<IwFace>(64);
                this.ClassifyCoincidentSurfaces(pSurface, pOtherSurface,
                    brepFaces, otherFaces, crvClasses1, crvClasses2);

                // Only a pair that yielded classes marks its surfaces as intersected. The lock is
                // needed because other pairs run on other threads.
                if (crvClasses1.Size > 0)
                {
                    lock (this.BrepInfo.IntersectedSurfaces)
                    {
                        bool add1 = this.BrepInfo.IntersectedSurfaces.Add(pSurface);
                        bool add2 = this.OtherInfo.IntersectedSurfaces.Add(pOtherSurface);
                    }
                }
                return;
            }

            // Pass 0 handles the non-coincident curves and pass 1 the coincident one; at most one
            // coincident curve reaches here. The classes of crossing curves are therefore added
            // before the classes of a coincident curve.
            for (int iTry = 0; iTry < 2; iTry++)
            {
                for (int crv = 0; crv < other3DCrvs.Size; crv++)
                {
                    if ((ctypes[crv] == IwTsectCurveType.Coincident
                        && iTry == 0)
                        ||
                        (ctypes[crv] != IwTsectCurveType.Coincident
                        && iTry == 1))
                    {
                        continue;
                    }
                    IwCurve crv3d = other3DCrvs[crv];

                    IwExtent3d bboxOf3DCurve = new IwExtent3d();
                    // A curve is skipped when its box, grown by the approximation tolerance,
                    // misses the clip box passed in.
                    crv3d.CalculateBoundingBox(crv3d.NaturalInterval, ref bboxOf3DCurve);
                    bboxOf3DCurve.ExpandAbsolute(m_d3DApproximationTolerance);
                    if (bboxOf3DCurve.AreDisjoint(intersectionBBox))
                    {
                        continue;
                    }

                    IwTsectCurveType eType = ctypes[crv];

                    // Short-curve filter, applied to simple curves with at most 8 knots that are
                    // shorter than 100 times the tolerance. Such a curve is dropped if its length
                    // is near zero, below the tolerance, or its recorded shift exceeds 1% of its
                    // length. With tolerance 0.001, a curve of length 0.05 with shift 0.001 has
                    // ratio 0.02 and is dropped; with shift 0.0004 the ratio is 0.008 and it is
                    // kept.
                    if (crv3d.NumberNaturalKnots <= 8)
                    {
                        double dCurveLength = crv3d.ApproximateLength(crv3d.NaturalInterval,
                            5);
                        if (dCurveLength < 100.0 * m_d3DApproximationTolerance)
                        {
                            double dMaxDev = maxShiftDists[crv];
                            if (dCurveLength < 1e-12
                                  || dMaxDev / dCurveLength > 0.01
                                  || dCurveLength < m_d3DApproximationTolerance)
                            {
                                continue;
                            }
                        }
                    }

                    IwCurveClass crvClass1, crvClass2;
                    // No edgeuses are passed, so both faces classify the curve with
                    // CurveOnClassify.
                    ClassifyCurveOnSurfaces(pSurface, pOtherSurface,
                        m_d3DApproximationTolerance,
                        crv3d, bboxOf3DCurve,
                        brepCurves[crv], other3DCrvsDuplicate[crv],
                        /*BrepEdgeuse*/null, /*OtherEdgeuse*/null,
                        out crvClass1, out crvClass2);
                    // ClassifyCurveOnSurfaces returns both classes or neither, so the two arrays
                    // grow together.
                    if (crvClass1 != null && crvClass2 != null)
                    {
                        crvClasses1.Add(crvClass1);
                        crvClasses2.Add(crvClass2);
                        lock (this.BrepInfo.IntersectedSurfaces)
                        {
                            bool add1 = this.BrepInfo.IntersectedSurfaces.Add(pSurface);
                            bool add2 = this.OtherInfo.IntersectedSurfaces.Add(pOtherSurface);
                        }
                    }
                } // Finished with this intersection curve

            } // Try both solutions
        }  // Doing one surface against another

        /// <summary>
        /// Handles overlapping faces by taking each face's own edges as candidate curves. First the
        /// brep face's edges are classified against both faces, then the other face's edges. All
        /// outputs are reset first. When both surfaces are planes, an edge is classified whole.
        /// Otherwise the edge is dropped onto the opposite surface and each resulting piece is
        /// classified separately.
        /// </summary>
        public void ClassifyCoincidentSurfaces(IwSurface brepSurface,
        IwSurface otherSurface,
        IwTArray<IwFace> brepFaces,
        IwTArray<IwFace> otherFaces,
        IwTArray<IwCurveClass> crvClasses1,
        IwTArray<IwCurveClass> crvClasses2)
        {
            crvClasses1.ReSet();
            crvClasses2.ReSet();
            brepFaces.ReSet();
            otherFaces.ReSet();

            IwFace pBrepFace, pOtherFace;
            bool bBothPlanar = false;

            // The pair counts as planar only when both surfaces are IwBSPlane.
            if (brepSurface is IwBSPlane)
            {
                if (otherSurface is IwBSPlane)
                {
                    bBothPlanar = true;
                }
            }

            IwExtent3d sBBoxBrep = new IwExtent3d();
            IwExtent3d sBBoxOther = new IwExtent3d();

            pBrepFace = brepSurface.SurfaceOwner as IwFace;
            pOtherFace = otherSurface.SurfaceOwner as IwFace;

            pBrepFace.CalculateBoundingBox(ref sBBoxBrep);
            pOtherFace.CalculateBoundingBox(ref sBBoxOther);

            // Only the brep face's box is grown before the test. A disjoint pair returns with
            // every output empty.
            sBBoxBrep.ExpandAbsolute(m_d3DApproximationTolerance);
            if (sBBoxBrep.AreDisjoint(sBBoxOther))
            {
                return;
            }
            IwExtent3d sIntersection = new IwExtent3d();
            // sIntersection is the overlap of the two face boxes. Edges whose grown box misses it
            // are skipped below.
            sBBoxBrep.Intersect(sBBoxOther, ref sIntersection);

            pBrepFace = brepSurface.SurfaceOwner as IwFace;
            pOtherFace = otherSurface.SurfaceOwner as IwFace;

            IwTArray<IwEdgeuse> brepUpwardEdgeuses = pBrepFace.GetUpwardEdgesuses();

            // Find edges that are in intersection APPROX
            for (int ue = 0; ue < brepUpwardEdgeuses.Size; ue++)
            {
                IwEdgeuse pEdgeuse = brepUpwardEdgeuses[ue];
                IwEdge pEdge = pEdgeuse.Edge;
                IwCurve pSrcCurve = pEdge.Curve;
                IwExtent3d sBBox = new IwExtent3d();
                pSrcCurve.CalculateBoundingBox(pEdge.Interval, ref sBBox);
                sBBox.ExpandAbsolute(pEdge.Tolerance);
                if (sBBox.AreDisjoint(sIntersection))
                {
                    continue;
                }

                double dToler = pEdge.Tolerance;

                // Each edge uses the larger of its own tolerance and the approximation tolerance.
                dToler = System.Math.Max(dToler, m_d3DApproximationTolerance);

                IwExtent1d sBoundEdgeInterval = pEdge.Interval;
                IwCurve pEdgeCurve;
                // The edge curve is copied and trimmed to the edge interval, so the brep's own
                // curve keeps its range.
                pSrcCurve.Copy(out pEdgeCurve);
                IwAssert.NotNull(pEdgeCurve);
                pEdgeCurve.Trim(ref sBoundEdgeInterval);

                IwCurve pCurveTrimmed = pEdgeCurve;

                if (bBothPlanar)
                {
                    IwExtent3d sCurveBBox = new IwExtent3d();
                    pEdgeCurve.CalculateBoundingBox(ref sCurveBBox);
                    IwCurveClass pCrvClass1, pCrvClass2;
                    // The edgeuse goes in as brepEdgeuse, so the brep side is classified from the
                    // edgeuse instead of by CurveOnClassify. No UV curves are passed.
                    ClassifyCurveOnSurfaces(pBrepFace.Surface, pOtherFace.Surface,
                        dToler, pEdgeCurve, sCurveBBox, null, null, pEdgeuse, null,
                        out pCrvClass1, out pCrvClass2);
                    if (pCrvClass1 != null && pCrvClass2 != null)
                    {
                        crvClasses1.Add(pCrvClass1);
                        crvClasses2.Add(pCrvClass2);
                    }
                    continue;  // Hurray!
                    // No surplus intersection curves.
                }

                IwTArray<IwCurve> intCrvs = new IwTArray<IwCurve>(2);
                double dBrepTolerance;
                double dOtherTolerance;
                try
                {
                    // Drops the trimmed edge onto the other face's UV domain at a quarter of the
                    // edge tolerance, for example 0.0025 for a tolerance of 0.01. An exception or
                    // an empty result skips the edge.
                    otherSurface.DropAndTrimCurve(pOtherFace.UVDomain, pCurveTrimmed,
                        pEdgeCurve.NaturalInterval, (dToler * 0.25), out dBrepTolerance,
                        out dOtherTolerance, intCrvs);

                    if (intCrvs.Size == 0)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
                // A fit deviation above ten times the tolerance (above 0.1 for 0.01) skips the
                // edge.
                if (dBrepTolerance > 10.0 * dToler)
                {
                    continue;
                }
                // A single composite UV piece is passed to GetBothSidesIfSeam with intCrvs, so
                // pieces it adds are classified in the loop below.
                if (intCrvs.Size == 1)
                {
                    if (intCrvs[0] is IwUVCompositeCurve)
                    {
                        (intCrvs[0] as IwUVCompositeCurve).GetBothSidesIfSeam(intCrvs);
                    }
                }

                // From here the tolerance is the larger of the approximation tolerance and the fit
                // deviation. It can therefore fall below the edge's own tolerance.
                dToler = System.Math.Max(m_d3DApproximationTolerance, dBrepTolerance);

                foreach (IwCurve pIntersectionCrv in intCrvs)
                {
                    // Each piece's natural interval is used as a parameter range on a fresh copy
                    // of the source edge curve. The piece itself goes in as the UV curve on the
                    // other surface.
                    IwExtent1d sIntCurveInterval = pIntersectionCrv.NaturalInterval;
                    IwCurve pSubCurve1;
                    pSrcCurve.Copy(out pSubCurve1);
                    IwAssert.NotNull(pSubCurve1);
                    pSubCurve1.Trim(ref sIntCurveInterval);
                    IwExtent3d sCurveBBox = new IwExtent3d();
                    pSubCurve1.CalculateBoundingBox(ref sCurveBBox);
                    IwCurveClass pCrvClass1, pCrvClass2;
                    ClassifyCurveOnSurfaces(pBrepFace.Surface, pOtherFace.Surface,
                        dToler, pSubCurve1, sCurveBBox, null, pIntersectionCrv, pEdgeuse, null,
                        out pCrvClass1, out pCrvClass2);

                    if (pCrvClass1 != null && pCrvClass2 != null)
                    {
                        crvClasses1.Add(pCrvClass1);
                        crvClasses2.Add(pCrvClass2);
                    }
                }
            }

            pBrepFace = brepSurface.SurfaceOwner as IwFace;
            pOtherFace = otherSurface.SurfaceOwner as IwFace;

            // This loop mirrors the first with the roles swapped. The other face's edges are
            // dropped onto the brep surface, and the edgeuse is passed as otherEdgeuse.
            IwTArray<IwEdgeuse> otherUpwardEdgeuses = pOtherFace.GetUpwardEdgesuses();

            // Find edges that are in intersection APPROX
            for (int ue = 0; ue < otherUpwardEdgeuses.Size; ue++)
            {
                IwEdgeuse pEdgeuse = otherUpwardEdgeuses[ue];
                IwEdge pEdge = pEdgeuse.Edge;
                IwCurve pSrcCurve = pEdge.Curve;

                IwExtent3d sBBox = new IwExtent3d();
                pSrcCurve.CalculateBoundingBox(pEdge.Interval, ref sBBox);
                sBBox.ExpandAbsolute(pEdge.Tolerance);
                if (sBBox.AreDisjoint(sIntersection))
                {
                    continue;
                }

                double dToler = pEdge.Tolerance;

                dToler = System.Math.Max(dToler, m_d3DApproximationTolerance);

                IwExtent1d intCurveInterval = pEdge.Interval;
                IwCurve pEdgeCurve;
                pSrcCurve.Copy(out pEdgeCurve);
                IwAssert.NotNull(pEdgeCurve);
                pEdgeCurve.Trim(ref intCurveInterval);
                IwCurve pCurveTrimmed = pEdgeCurve;

                if (bBothPlanar)
                {
                    IwExtent3d sCurveBBox = new IwExtent3d();
                    pEdgeCurve.CalculateBoundingBox(ref sCurveBBox);
                    IwCurveClass pCrvClass1, pCrvClass2;
                    ClassifyCurveOnSurfaces(pBrepFace.Surface, pOtherFace.Surface, dToler,
                        pEdgeCurve, sCurveBBox, null, null, null, pEdgeuse,
                        out pCrvClass1, out pCrvClass2);
                    continue; // Done here.
                }

                IwTArray<IwCurve> intCrvs = new IwTArray<IwCurve>(2);
                double dBrepTolerance;
                double dOtherTolerance;
                try
                {
                    // Here the drop uses the full tolerance, not a quarter of it, and the fit
                    // deviation is again compared with ten times that tolerance.
                    brepSurface.DropAndTrimCurve(pBrepFace.UVDomain, pCurveTrimmed,
                        pCurveTrimmed.NaturalInterval, dToler,
                        out dBrepTolerance, out dOtherTolerance, intCrvs);

                    if (intCrvs.Size == 0)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
                if (dBrepTolerance > 10.0 * dToler)
                {
                    continue;
                }
                if (intCrvs.Size == 1)
                {
                    if (intCrvs[0] is IwUVCompositeCurve)
                    {
                        (intCrvs[0] as IwUVCompositeCurve).GetBothSidesIfSeam(intCrvs);
                    }
                }
                dToler = System.Math.Max(m_d3DApproximationTolerance, dBrepTolerance);

                foreach (IwCurve pIntersectionCrv in intCrvs)
                {
                    IwExtent1d sIntCurveInterval = pIntersectionCrv.NaturalInterval;
                    IwCurve pSubCurve1;
                    pSrcCurve.Copy(out pSubCurve1);
                    IwAssert.NotNull(pSubCurve1);
                    pSubCurve1.Trim(ref sIntCurveInterval);
                    IwExtent3d sCurveBBox = new IwExtent3d();
                    pSubCurve1.CalculateBoundingBox(ref sCurveBBox);
                    IwCurveClass pCrvClass1, pCrvClass2;
                    // The piece is passed as the UV curve on the brep surface, and the copied edge
                    // curve trimmed to the piece's interval is passed as the 3D curve.
                    ClassifyCurveOnSurfaces(pBrepFace.Surface, pOtherFace.Surface,
                        dToler, pSubCurve1, sCurveBBox, pIntersectionCrv, null,
                        null, pEdgeuse,
                        out pCrvClass1, out pCrvClass2);
                    if (pCrvClass1 != null && pCrvClass2 != null)
                    {
                        crvClasses1.Add(pCrvClass1);
                        crvClasses2.Add(pCrvClass2);
                    }
                }
            }
        }

        /// <summary>
        /// Writes both breps, then both records, through their own Dump methods.
        /// </summary>
        public void Dump()
        {
            m_brep.Dump();
            m_otherBrep.Dump();
            this.BrepInfo.Dump();
            this.OtherInfo.Dump();
        }

        /// <summary>
        /// Classifies one 3D curve against both faces and returns mated classes, or null for both.
        /// uvCurveBrep and uvCurveOther become the classes' UV curves. A non-null edgeuse makes
        /// that side's classification come from the edgeuse instead of the face. On every path, the
        /// finally block homogenizes the pair, cleans it up, links the two classes, moves their
        /// classifications to uses on the surfaces, and nulls both when no valid interval remains.
        /// </summary>
        public void ClassifyCurveOnSurfaces(
            IwSurface brepSurface, IwSurface otherSurface, double curveTolerance,
                IwCurve curve3D, IwExtent3d bboxOf3DCurve, IwCurve uvCurveBrep,
                IwCurve uvCurveOther,
            IwEdgeuse brepEdgeuse, IwEdgeuse otherEdgeuse,
            out IwCurveClass crvClass1, out IwCurveClass crvClass2)
        {
            crvClass1 = null;
            crvClass2 = null;
            try
            {
                IwFace brepFace = null;
                if (brepSurface != null)
                {
                    brepFace = brepSurface.SurfaceOwner as IwFace;
                    IwAssert.NotNull(brepFace);
                }
                IwFace otherFace = null;
                if (otherSurface != null)
                {
                    otherFace = otherSurface.SurfaceOwner as IwFace;
                    IwAssert.NotNull(otherFace);
                }

                // A curve that collapses to a point within the tolerance is classified by its
                // start point alone. Classes are made only when that point is known on both faces,
                // each class with one interval whose start takes the point class.
                if (curve3D.IsDegenerate(curveTolerance))
                {
                    if (brepSurface == null || otherSurface == null)
                    {
                        // Both surfaces are required on this path, because the point is classified
                        // on both faces.
                        IwAssert.Fails();
                    }
                    IwVector3d vPt = new IwVector3d();
                    IwExtent1d uExt = curve3D.NaturalInterval;
                    double u = uExt.Min;
                    curve3D.EvaluatePoint(u, out vPt);
                    IwPointClass classBrep = new IwPointClass();
                    IwPointClass classOther = new IwPointClass();
                    brepFace.Point3DClassify(vPt, curveTolerance, true, ref classBrep);
                    otherFace.Point3DClassify(vPt, curveTolerance, true, ref classOther);

                    if (classBrep.PointClass != IwPointClassType.Unknown
                        && classOther.PointClass != IwPointClassType.Unknown)
                    {
                        IwCurveClass tmp_crvClass1 = new IwCurveClass(curve3D,
                            curve3D.NaturalInterval, uvCurveBrep, curveTolerance);
                        IwCurveClass tmp_crvClass2 = new IwCurveClass(curve3D,
                            curve3D.NaturalInterval, uvCurveOther, curveTolerance);
                        tmp_crvClass1[0].StartPointClass = classBrep;
                        tmp_crvClass2[0].StartPointClass = classOther;
                        crvClass1 = tmp_crvClass1;
                        crvClass2 = tmp_crvClass2;
                    }

                    return;
                }

                IwCurveClass pClass1 =
                    new IwCurveClass(curve3D, curve3D.NaturalInterval,
                        bboxOf3DCurve, uvCurveBrep,
                        curveTolerance);

                if (this.m_bIgnoreTangency)
                {
                    pClass1.SetIgnoreTangency(true);
                }
                if (brepEdgeuse != null)
                {
                    SetEdgeuseClass(pClass1, brepEdgeuse);
                }
                else
                {
                    brepFace.CurveOnClassify(true, pClass1);
                }

                // Springing check, run for intervals that run along an existing edge between two
                // vertexuses whose end deviations both exceed a tenth of the tolerance. At a
                // sampled point, the other surface's normal is compared with the binormals of the
                // edge's two sides.
                for (int i = 0; i < pClass1.Size; i++)
                {
                    IwCurveInterval info = pClass1[i];

                    if (info.StartPointClass.PointClass != IwPointClassType.Vertexuse
                        || info.MidPointClass.PointClass != IwPointClassType.Edge
                        || info.EndPointClass.PointClass != IwPointClassType.Vertexuse
                        || info.StartPointClass.Deviation <= (0.1 * m_d3DApproximationTolerance)
                        || info.EndPointClass.Deviation <= (0.1 * m_d3DApproximationTolerance))
                    {
                        continue;
                    }

                    double springingCurveParameter = info.Interval.Evaluate(0.4895);
                    IwVector3d pt3d = new IwVector3d();
                    curve3D.EvaluatePoint(springingCurveParameter, out pt3d);

                    // The solution array comes from a recycle pool. It is returned in finally,
                    // which also runs on each continue inside the try.
                    IwSolutionArray solutions = IwSolutionArray.RecycleSolution();
                    try
                    {
                        if (otherSurface != null)
                        {
                            otherSurface.GlobalPointSolve(otherSurface.NaturalUVDomain,
                                IwSolverOperationType.Intersect,
                                pt3d, m_d3DApproximationTolerance, null,
                                IwSolutionRequestedType.Single, solutions);
                            // When no foot point is found on the other surface, the interval's
                            // class is left unchanged.
                            if (solutions.Size == 0)
                            {
                                continue;
                            }
                            IwSolution pSol = solutions[0];
                            IwVector2d vParam = new IwVector2d(pSol.m_vStart[0], pSol.m_vStart[1]);
                            IwVector3d normVec1 = new IwVector3d();
                            otherSurface.EvaluateNormal(vParam, true, true, out normVec1);

                            IwEdgeuse pSpringingEdgeuse =
                                (info.MidPointClass.ObjectUsed as IwEdge)
                                .PrimaryEdgeuse;

                            IwVector3d binormal1 = new IwVector3d();
                            IwVector3d binormal2 = new IwVector3d();
                            pSpringingEdgeuse.EvaluateBinormal(springingCurveParameter,
                                false, out pt3d, out binormal1);
                            pSpringingEdgeuse.Radial.EvaluateBinormal(springingCurveParameter,
                                false, out pt3d, out binormal2);

                            normVec1.Unitize();
                            binormal1.Unitize();
                            binormal2.Unitize();

                            double normDotBi1 = normVec1.Dot(binormal1);
                            double normDotBi2 = normVec1.Dot(binormal2);

                            // If the normal's dot products with the two binormals have opposite
                            // signs, and even the smaller magnitude exceeds cos 80° (about 0.174),
                            // the middle is set to Unknown. For example, dots of 0.5 and -0.3 have
                            // a negative product and 0.3 > 0.174, so the class is cleared. Dots of
                            // 0.5 and -0.1 leave it as it is.
                            double absSmallerDot = System.Math.Min(System.Math.Abs(normDotBi1),
                                System.Math.Abs(normDotBi2));

                            // If these are not the same, we might have a problem
                            if (normDotBi1 * normDotBi2 < 0)
                            {
                                if (absSmallerDot > System.Math.Cos(IwMath.DegreesToRadians(80.0)))
                                {
                                    info.MidPointClass.PointClass =
                                        IwPointClassType.Unknown;
                                }
                            }
                        }
                    }
                    finally
                    {
                        IwSolutionArray.RecycleSolution(solutions);
                    }
                }

                // The other face's class is built the same way and gets the same springing check,
                // this time tested against brepSurface.
                IwCurveClass pClass2 =
                    new IwCurveClass(curve3D, curve3D.NaturalInterval,
                        bboxOf3DCurve, uvCurveOther,
                        curveTolerance);

                if (this.m_bIgnoreTangency)
                {
                    pClass2.SetIgnoreTangency(true);
                }
                if (otherEdgeuse != null)
                {
                    SetEdgeuseClass(pClass2, otherEdgeuse);
                }
                else
                {
                    otherFace.CurveOnClassify(true, pClass2);
                }

                for (int i = 0; i < pClass2.Size; i++)
                {
                    IwCurveInterval info = pClass2[i];

                    if (info.StartPointClass.PointClass != IwPointClassType.Vertexuse)
                    {
                        continue;
                    }
                    if (info.MidPointClass.PointClass != IwPointClassType.Edge)
                    {
                        continue;
                    }
                    if (info.EndPointClass.PointClass != IwPointClassType.Vertexuse)
                    {
                        continue;
                    }
                    if (info.StartPointClass.Deviation <= (0.1 * m_d3DApproximationTolerance))
                    {
                        continue;
                    }
                    if (info.EndPointClass.Deviation <= (0.1 * m_d3DApproximationTolerance))
                    {
                        continue;
                    }

                    double springingCurveParameter = info.Interval.Evaluate(0.4895);
                    IwVector3d pt3d = new IwVector3d();
                    curve3D.EvaluatePoint(springingCurveParameter, out pt3d);

                    IwSolutionArray solutions = IwSolutionArray.RecycleSolution();
                    try
                    {
                        if (brepSurface != null)
                        {
                            brepSurface.GlobalPointSolve(
                            brepSurface.NaturalUVDomain,
                            IwSolverOperationType.Intersect,
                            pt3d, m_d3DApproximationTolerance, null,
                            IwSolutionRequestedType.Single, solutions);
                            if (solutions.Size == 0)
                            {
                                continue;
                            }
                            IwSolution pSol = solutions[0];
                            IwVector2d vParam = new IwVector2d(pSol.m_vStart[0], pSol.m_vStart[1]);
                            IwVector3d normVec1 = new IwVector3d();
                            brepSurface.EvaluateNormal(vParam, true, true, out normVec1);

                            IwEdgeuse springingEdgeuse =
                                (info.MidPointClass.ObjectUsed as IwEdge)
                                .PrimaryEdgeuse;

                            IwVector3d binormal1 = new IwVector3d();
                            IwVector3d binormal2 = new IwVector3d();
                            springingEdgeuse.EvaluateBinormal(springingCurveParameter,
                                false, out pt3d, out binormal1);
                            springingEdgeuse.Radial.EvaluateBinormal(springingCurveParameter,
                                false, out pt3d, out binormal2);

                            normVec1.Unitize();
                            binormal1.Unitize();
                            binormal2.Unitize();

                            double normDotBi1 = normVec1.Dot(binormal1);
                            double normDotBi2 = normVec1.Dot(binormal2);

                            double absSmallerDot = System.Math.Min(System.Math.Abs(normDotBi1),
                                System.Math.Abs(normDotBi2));

                            // If these are not the same, we might have a problem
                            if (normDotBi1 * normDotBi2 < 0)
                            {
                                if (absSmallerDot > System.Math.Cos(IwMath.DegreesToRadians(80.0)))
                                {
                                    info.MidPointClass.PointClass =
                                        IwPointClassType.Unknown;
                                }
                            }
                        }
                    }
                    finally
                    {
                        IwSolutionArray.RecycleSolution(solutions);
                    }
                }

                double retTolerance;
                IwCurve pSeamCurveResult;
                // Compares the two classes for partial coincident edges. A negative returned
                // tolerance triggers an assertion failure, and a non-null seam curve replaces both
                // classes.
                pClass1.TestForPartialCoincidentEdges(pClass2, out retTolerance,
                    out pSeamCurveResult);
                if (retTolerance < 0.0)
                {
                    IwAssert.Fails();
                }

                // When a seam curve is found and both surfaces are present, both classes are
                // rebuilt from it with no UV curve and the returned tolerance, each classified on
                // its own face. The edgeuse fixups below are then skipped.
                if (pSeamCurveResult != null && brepSurface != null
                    && otherSurface != null)
                {
                    // No UV curves available here; acceptable since these are seams.

                    IwCurve pSeamCurve = pSeamCurveResult;

                    IwExtent3d cBBox = new IwExtent3d();
                    pSeamCurve.CalculateBoundingBox(ref cBBox);

                    IwCurveClass pReplacedClass1
                        = new IwCurveClass(pSeamCurve, pSeamCurve.NaturalInterval,
                        cBBox, null, retTolerance);

                    brepFace.CurveOnClassify(true, pReplacedClass1);

                    IwCurveClass pReplacedClass2
                        = new IwCurveClass(pSeamCurve, pSeamCurve.NaturalInterval,
                        cBBox, null, retTolerance);

                    otherFace.CurveOnClassify(true, pReplacedClass2);

                    crvClass1 = pReplacedClass1;
                    crvClass2 = pReplacedClass2;

                    return;
                }

                // Fixups run only for the side built from an edgeuse. Its known curve ends fill in
                // an Unknown end of the mate's first or last interval.
                if (brepEdgeuse != null)
                {
                    FixupEdgeClassification(pClass1, pClass2);
                }
                if (otherEdgeuse != null)
                {
                    FixupEdgeClassification(pClass2, pClass1);
                }

                crvClass1 = pClass1;
                crvClass2 = pClass2;
            }
            finally
            {
                // Fixup Midpoint attachments on Intersection Curves

                if (crvClass1 != null && crvClass2 != null)
                {
                    // Runs on every exit from the try, including the degenerate and seam returns.
                    // An exception leaves both outs null, so this block does nothing and the
                    // exception propagates. The steps run in order: homogenize, clean up, link the
                    // mates, then move each class's classification onto uses of its own surface.
                    crvClass1.Homogenize(crvClass2);
                    crvClass1.CleanupAndValidate(crvClass2);
                    crvClass1.LinkMateCurveClasses(crvClass2);

                    crvClass1.MoveClassificationToUsesOnSurface(brepSurface);
                    crvClass2.MoveClassificationToUsesOnSurface(otherSurface);

                    // When no interval is valid on both sides, both classes are disposed and
                    // returned as null, so callers receive neither.
                    if (!crvClass1.HaveValidInterval(crvClass2))
                    {
                        crvClass1.Dispose();
                        crvClass1 = null;
                        crvClass2.Dispose();
                        crvClass2 = null;
                    }
                }
            }
        }
    }
}
