using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon {
    #region IwPolyBrep class
    /// <summary>
    /// Contains a PolygonalTopology indicating shell and loop containment.
    /// </summary>
    public partial class IwPolyBrep : IwListOwner {
        #region Public Interface
        /// <summary>
        /// Sews a set of shells to each other.
        /// </summary>
        /// <param name="dTolerance">Tolerance to which edges will be sewn.</param>
        /// <param name="bManifoldSewing">
        /// <para>If true, only lamina edges are sewn.</para>
        /// <para>If false, sews all edges that are close enough together, possibly introducing new non-manifold edges.</para>
        /// </param>
        /// <param name="bEnableEdgeSplitting">When true, edges can be split where they overlap other edges.</param>
        /// <param name="bTryTopologySewingFirst">Currently unused.</param>
        /// <param name="bNoVertexSewing">If true, prevents vertex sewing process.</param>
        /// <param name="rlNumberEdgesSewn">Returned number of edges sewn</param>
        /// <param name="rlNumberLaminaRemaining">Returned number of lamina edges left after sewing</param>
        /// <param name="bOptKeepTriangles">When true, faces that result from splitting an edge are triangulated.</param>
        /// <param name="bOptCheckFaceDegeneracy">Prevents sewing of degenerate faces</param>
        /// <param name="pdOptMinSewAngle">Optional minimum angle, in degrees, between the binormals of two edges for them to be sewn.</param>
        /// <param name="bOptOptimizeGeometry">Passed on to the removal of degenerate edges.</param>
        public void Sew(double dTolerance, bool bManifoldSewing,
						bool bEnableEdgeSplitting,
						bool bTryTopologySewingFirst,
						bool bNoVertexSewing,
						out int rlNumberEdgesSewn, out int rlNumberLaminaRemaining,
                        bool bOptKeepTriangles,
                        bool bOptCheckFaceDegeneracy,
                        double? pdOptMinSewAngle,
                        bool bOptOptimizeGeometry = true) {
            // for performance the sewing operates only upon edges that are single lamina.  Normally it will operate on all edges that are at least one-of-two (1o2).
            // however, in certain cases (e.g., 3 tubes joined at a point) sewing using all 1o2 edges will result in both non-manifold edges AND non-manifold vertices.
            // instead of trying to establish all of the rules for when this can happen, this method pre-merges the shells of faces that share a manifold edge into one shell.
            foreach (IwPolyEdge pEdge in GetPolyEdges()) {
                if (!pEdge.IsManifold()) {
                    continue;
                }

                // Faces in different shells must also have different merge targets, and faces in
                // the same shell the same one. If this breaks, the merge below would join a shell
                // with itself or skip a needed merge.
                Debug.Assert((pEdge.Radial.PolyFace.PolyShell != pEdge.PolyFace.PolyShell) == (pEdge.Radial.PolyFace.PolyShell.MergedInto != pEdge.PolyFace.PolyShell.MergedInto));
                if (pEdge.Radial.PolyFace.PolyShell != pEdge.PolyFace.PolyShell) {
                    // Faces that share a manifold edge end up in one shell before sewing. Sewing
                    // can then work on single-lamina edges without creating non-manifold vertices.
                    MergeShells(pEdge.Radial.PolyFace.PolyShell, pEdge.PolyFace.PolyShell);
                }
            }

            // The default is 1e-12 radians, so only binormals that are practically parallel get
            // rejected. Any real angle between edges still allows sewing.
            double dSewMinAngle = 1e-12;
            // if the user has supplied the minimum sew angle then the user wants to prevent edges from being sewn together if their
            // tangents are too close to being parallel.  (e.g., denote two cylinders that lie along a straight line -- merging the edges
            // of these cylinders is unnecessary -- and doing so can have the down-stream effect of creating geometry that has a
            // lot of t-junctions that are too close together to result in the ability to fillet or chamfer.
            if (pdOptMinSewAngle.HasValue) {
                // The caller gives degrees, but AngleBetweenInRadians compares in radians. For
                // example, 5 degrees becomes about 0.0873 radians.
                dSewMinAngle = IwMath.DegreesToRadians(pdOptMinSewAngle.Value);
            }

            // The model is edited between this notification and the PostEditNotification near the
            // end.
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            rlNumberEdgesSewn = 0;
            rlNumberLaminaRemaining = 0;

            IwExtent3d pExt = new IwExtent3d();
            // This extent is the bounds of every spatial tree below. It is taken before any edge
            // is split or any vertex is moved.
            CalculateBoundingBox(ref pExt);

            const int cInitialLaminaArraySize = 512;
            IwTArray<IwPolyEdge> aLaminaEdge = new IwTArray<IwPolyEdge>(cInitialLaminaArraySize);
            IwTArray<IwPolyEdge> aCrackingPolyEdge = new IwTArray<IwPolyEdge>(32);

            // Manifold sewing only looks at lamina edges. Otherwise every edge is a candidate, and
            // non-manifold edges may result.
            if (bManifoldSewing) { // existing faces cause non-manifold edge because the fillet tool is not currently capable of making edges as lamina (1-of-1) edges
                GetLaminaEdges(aLaminaEdge);
            } else {
                GetPolyEdges(aLaminaEdge);
            }

            // The topology-only pass runs first. If it says no more work is needed, the geometric
            // passes are skipped and no lamina edges are counted.
            SewWithTopologyOnly(aLaminaEdge, dTolerance, bManifoldSewing, bOptCheckFaceDegeneracy, dSewMinAngle, out var bNoFurtherSteps, out var lNumEdgesSewn);
            rlNumberEdgesSewn = lNumEdgesSewn;

            if (bNoFurtherSteps) {
                rlNumberLaminaRemaining = 0;
                Notify(IwNotifyOperation.PostEditNotification, null, null);
                return;
            }

            int lTemporaryPolyEdgeVectorSize = Math.Max(100, aLaminaEdge.Size / 100);
            IwTArray<IwPolyFace> aCrackedPolyFaces = new IwTArray<IwPolyFace>(256);
            IwTArray<IwPolyEdge> aDegeneratePolyEdge = new IwTArray<IwPolyEdge>(256);

            IwTArray<IwPolyEdge> pDummyTArray = new IwTArray<IwPolyEdge>(32);
            IwTArray<IwPolyEdge> pDummyTArray2 = new IwTArray<IwPolyEdge>(32);
            IwTArray<IwPolyFace> pDummyTArray3 = new IwTArray<IwPolyFace>(32);

            IwTArray<IwPolyEdge> pHoleyCracksEdges = new IwTArray<IwPolyEdge>();

            // The edge list is gathered again because the topology pass may have glued or removed
            // edges.
            if (bManifoldSewing) {
                GetLaminaEdges(aLaminaEdge);
            } else
                GetPolyEdges(aLaminaEdge);

            // Degenerate edges use a threshold one hundredth of the sewing tolerance. For example,
            // a tolerance of 0.01 gives 0.0001.
            RemoveDegenerateEdges(aLaminaEdge, dTolerance / 100.0, bOptOptimizeGeometry, false, aDegeneratePolyEdge, aCrackedPolyFaces);

            IwTree<IwPolyEdge> pSpatialTree = new IwTree<IwPolyEdge>(pExt);
            IwAssert.NotNull(pSpatialTree);

            // The list is gathered again because removing degenerate edges changes the edge set.
            if (bManifoldSewing) {
                GetLaminaEdges(aLaminaEdge);
            } else {
                GetPolyEdges(aLaminaEdge);
            }

            IwTArray<IwPolyEdge> pEdgesInBox = new IwTArray<IwPolyEdge>(256);

            //
            // edge point-based sewing
            //
            // algorithm:  for each edge (n^2 process) whose mid point is within tolerance to an edge, sew the edges.
            for (int nOuter = 0; nOuter < aLaminaEdge.Size; nOuter++) {
                // Each edge is queried against the tree before it is added to the tree. So the
                // tree holds only edges visited earlier, and each pair is tested once, never an
                // edge against itself.
                IwPolyEdge pEdge = aLaminaEdge[nOuter];
                if (pEdge.IsWire()) {
                    continue;
                }

                if (bManifoldSewing && !pEdge.IsLamina()) {
                    continue;
                }

                IwVector3d ptMid = new IwVector3d();

                pEdge.EvaluatePoint(0.5, out ptMid);

                IwExtent3d vExt = new IwExtent3d(ptMid);
                // The query box is a cube of half-width dTolerance around the edge midpoint. It
                // only matches edges whose stored box touches it.
                vExt.ExpandAbsolute(dTolerance);

                pSpatialTree.GetObjectsInBox(vExt, pEdgesInBox);

                for (int nInner = 0; nInner < pEdgesInBox.Size; nInner++) {
                    IwPolyEdge pOtherEdge = pEdgesInBox[nInner];

                    if (bManifoldSewing && !pOtherEdge.IsLamina()) {
                        continue;
                    }

                    if (pOtherEdge.IsWire()) {
                        continue;
                    }

                    if (pOtherEdge.IsDisposed) {
                        continue;
                    }
                    // An earlier GlueEdges in this inner loop can dispose or change pEdge, so its
                    // state is checked again for each candidate.
                    if (pEdge.IsWire()) {
                        continue;
                    }

                    if (pEdge.IsDisposed) {
                        continue;
                    }

                    IwOrientationType eSameSense = IwOrientationType.eSame;
                    double dOtherCoeff = 0;
                    if (pEdge.IsCoincidentWith(dTolerance, pOtherEdge, out eSameSense, out dOtherCoeff)) {
                        // In manifold sewing, two edges running the same way cannot be the two
                        // opposite halves of one manifold edge, so they are skipped.
                        if (bManifoldSewing && eSameSense == IwOrientationType.eSame) {
                            continue;
                        }

                        if (pEdge.PolyFace == null || pOtherEdge.PolyFace == null) {
                            continue;
                        }

                        if (bOptCheckFaceDegeneracy && (pEdge.PolyFace.IsDegenerate() || pOtherEdge.PolyFace.IsDegenerate())) {
                            continue;
                        }

                        // check angle
                        IwVector3d vTangent = pEdge.ComputeBinormal();
                        IwVector3d vOtherTangent = pOtherEdge.ComputeBinormal();

                        // A squared length under 1e-24 means a binormal shorter than 1e-12. The
                        // angle from such a vector has no meaning, so the pair is skipped.
                        if (vTangent.LengthSquared() < 1e-24) {
                            continue;
                        }

                        if (vOtherTangent.LengthSquared() < 1e-24) {
                            continue;
                        }

                        if (vTangent.AngleBetweenInRadians(vOtherTangent) < dSewMinAngle) {
                            continue;
                        }

                        // Lamina status is checked again here. An earlier glue in this pass can
                        // make either edge non-lamina, and gluing it again in manifold mode would
                        // add a third face.
                        if (!(bManifoldSewing && (!pEdge.IsLamina() || !pOtherEdge.IsLamina()))) {
                            GlueEdges(pEdge, pOtherEdge, eSameSense, null, null);
                            rlNumberEdgesSewn++;
                        }
                    }
                }

                // add ourselves last so we don't failure and sew with ourselves
                pSpatialTree.AddToSpatialTree(vExt, pEdge);
            }

            //
            // edge vertex-based splitting
            //
            // algorithm:  for each edge, if a vertex gets too close to an edge, split the edge then sew the split vertex to the target edge.
            if (bEnableEdgeSplitting) {
                // Splitting repeats until a whole pass splits nothing. Each pass rebuilds the tree
                // from the current edges, because splits replace edges.
                bool bEdgesSplit = true;

                while (bEdgesSplit) {
                    bEdgesSplit = false;

                    IwTree<IwPolyEdge> pSpatialEdgeTree = new IwTree<IwPolyEdge>(pExt);
                    IwAssert.NotNull(pSpatialEdgeTree);

                    // we need to have an edge based spatial tree to facilitate _this_ part
                    // of the algorithm.
                    IwTArray<IwPolyEdge> aOrigLaminaPolyEdges = new IwTArray<IwPolyEdge>(256);

                    if (bManifoldSewing) {
                        GetLaminaEdges(aOrigLaminaPolyEdges);
                    } else {
                        GetPolyEdges(aOrigLaminaPolyEdges);
                    }

                    // Every candidate edge goes into the tree before any query. Each stored box is
                    // the segment's bounds grown by the edge's own tolerance.
                    for (int n = 0; n < aOrigLaminaPolyEdges.Size; n++) {
                        IwPolyEdge pEdge = aOrigLaminaPolyEdges[n];

                        if (bManifoldSewing && !pEdge.IsLamina()) {
                            continue;
                        }

                        IwVector3d vA = new IwVector3d(), vB = new IwVector3d();
                        pEdge.GetEnds(out vA, out vB);

                        IwExtent3d pEdgeExt = new IwExtent3d(vA);
                        pEdgeExt.AddPoint3d(vB);
                        pEdgeExt.ExpandAbsolute(pEdge.Tolerance);

                        pSpatialEdgeTree.AddToSpatialTree(pEdgeExt, pEdge);
                    }

                    IwTArray<IwPolyEdge> aEdgesInBox = new IwTArray<IwPolyEdge>(256);

                    for (int nOuter = 0; nOuter < aOrigLaminaPolyEdges.Size; nOuter++) {
                        IwPolyEdge pEdge = aOrigLaminaPolyEdges[nOuter];

                        if (pEdge.IsWire()) {
                            continue;
                        }

                        if (bManifoldSewing && !pEdge.IsLamina()) {
                            continue;
                        }

                        IwPolyFace pEdgeFace = pEdge.PolyFace;

                        if (bOptCheckFaceDegeneracy && pEdgeFace.IsDegenerate()) {
                            continue;
                        }

                        IwVector3d ptA, ptB;
                        pEdge.EvaluatePoint(0, out ptA);
                        pEdge.EvaluatePoint(1, out ptB);

                        IwExtent3d pExtent = new IwExtent3d(ptA);
                        pExtent.AddPoint3d(ptB);
                        pExtent.ExpandAbsolute(pEdge.Tolerance);
                        pSpatialEdgeTree.GetObjectsInBox(pExtent, aEdgesInBox);

                        IwPolyEdge pClosestEdge = null;
                        // This is a very large starting value, so the first overlapping edge found
                        // always becomes the closest.
                        double dClosestParamToIntersection = 1.7976931348623158e+307;

                        for (int nInner = 0; nInner < aEdgesInBox.Size; nInner++) {
                            IwPolyEdge pOtherEdge = aEdgesInBox[nInner];

                            // skip our same'ole self
                            if (pOtherEdge == pEdge) {
                                continue;
                            }

                            if (bManifoldSewing && !pOtherEdge.IsLamina()) {
                                continue;
                            }

                            IwPolyFace pOtherFace = pOtherEdge.PolyFace;

                            // skip ourselves and also anything that's not part of a face
                            if (pOtherFace == null || pOtherFace == pEdgeFace) {
                                continue;
                            }

                            if (bOptCheckFaceDegeneracy && pOtherFace.IsDegenerate()) {
                                continue;
                            }

                            // check angle
                            IwVector3d vTangent = pEdge.ComputeBinormal();
                            IwVector3d vOtherTangent = pOtherEdge.ComputeBinormal();

                            if (vTangent.LengthSquared() < 1e-24) {
                                continue;
                            }

                            if (vOtherTangent.LengthSquared() < 1e-24) {
                                continue;
                            }

                            if (vTangent.AngleBetweenInRadians(vOtherTangent) < dSewMinAngle)
                            {
                                continue;
                            }

                            IwVector3d ptEdgeA, ptEdgeB;
                            pEdge.GetEnds(out ptEdgeA, out ptEdgeB);

                            IwVector3d ptOtherEdgeA, ptOtherEdgeB;
                            pOtherEdge.GetEnds(out ptOtherEdgeA, out ptOtherEdgeB);

                            double dTol = pEdge.Tolerance + pOtherEdge.Tolerance;

                            IwTArray<IwVector3d> aIntersections = IwVector3d.Bin.RecycleArray();
                            try {
                                IwGeometryUtilities.SegmentSegmentIntersect(ptEdgeA, ptEdgeB, ptOtherEdgeA, ptOtherEdgeB, dTol, aIntersections);

                                // Only overlaps that give two intersection points count. Among
                                // those, the edge whose largest dropped parameter is smallest
                                // wins.
                                if (aIntersections.Size == 2) {
                                    double dParamEdge = 0;
                                    for (int i = 0; i < 2; i++) {
                                        double dParamA, dParamB;
                                        pEdge.DropPoint(aIntersections[i], out dParamA, out dParamB);

                                        if (dParamB > dParamEdge) {
                                            dParamEdge = dParamB;
                                        }

                                        pOtherEdge.DropPoint(aIntersections[i], out dParamA, out dParamB);
                                        if (dParamB > dParamEdge) {
                                            dParamEdge = dParamB;
                                        }
                                    }

                                    if (dParamEdge < dClosestParamToIntersection) {
                                        pClosestEdge = pOtherEdge;
                                        dClosestParamToIntersection = dParamEdge;
                                    }
                                }
                            } finally {
                                IwVector3d.Bin.RecycleArray(aIntersections);
                            }
                        }

                        // Only the single closest edge gets split each pass. Other overlaps are
                        // handled in later passes of the while loop.
                        if (pClosestEdge != null) {
                            // do the split
                            IwVector3d vA, vB;
                            pEdge.GetEnds(out vA, out vB);

                            IwVector3d vOA, vOB;
                            pClosestEdge.GetEnds(out vOA, out vOB);

                            double dMinDist = pEdge.Tolerance + pClosestEdge.Tolerance;

                            IwTArray<IwVector3d> aIntersectPts = IwVector3d.Bin.RecycleArray();
                            try {
                                IwGeometryUtilities.SegmentSegmentIntersect(vA, vB, vOA, vOB, dMinDist, aIntersectPts);

                                int lALen = aIntersectPts.Size;
                                // These are the same segments and tolerance as the search above,
                                // so two points are expected again.
                                Debug.Assert(lALen == 2);

                                for (int n = 0; n < 2; n++) {

                                    // split query against the edge it's gonna be tweaked to line up with
                                    double dQT, dQP;
                                    pEdge.DropPoint(aIntersectPts[n], out dQT, out dQP);
                                    IwVector3d vPP = new IwVector3d();
                                    pEdge.EvaluatePoint(dQT, out vPP);

                                    double dPPDistToStart = vPP.DistanceBetween(pEdge.StartPoint);
                                    double dPPDistToEnd = vPP.DistanceBetween(pEdge.EndPoint);

                                    // A point within the edge tolerance of either end would leave
                                    // a piece too short to keep, so no split is made there.
                                    double dSMT = pEdge.Tolerance;
                                    // only split when the point is away from both ends of the edge
                                    if (dPPDistToStart > dSMT && dPPDistToEnd > dSMT) {
                                        bEdgesSplit = true;
                                        IwPolyFace pFace = pEdge.PolyFace;
                                        IwAssert.NotNull(pFace);

                                        pFace.MakeVertexSplitPolyEdge(pEdge, aIntersectPts[n], out var pNewEdge1, out var pPv);

                                        pNewEdge1.GetEnds(out vA, out vB);
                                        IwExtent3d newEdgeExtent1 = new IwExtent3d(vA);
                                        newEdgeExtent1.AddPoint3d(ptB);

                                        pSpatialEdgeTree.AddToSpatialTree(newEdgeExtent1, pNewEdge1);

                                        // New pieces are added to aLaminaEdge so the list holds
                                        // the split edges as well.
                                        aLaminaEdge.Add(pNewEdge1);

                                        // Triangulate after splitting so that we keep track of the triangles after splitting and sewing
                                        if (bOptKeepTriangles) {
                                            IwTArray<IwPolyFace> aPolyFaces = new IwTArray<IwPolyFace>();
                                            IwStatus eResult = pNewEdge1.PolyFace.TriangulatePlanar(aPolyFaces, null);
                                        }
                                    }

                                    // split query against the target edge it's gonna be tweaked to line up with
                                    pClosestEdge.DropPoint(aIntersectPts[n], out dQT, out dQP);
                                    IwVector3d ptOtherEdgeParam0 = new IwVector3d();
                                    pClosestEdge.EvaluatePoint(dQT, out ptOtherEdgeParam0);

                                    double dPPOtherDistToStart = ptOtherEdgeParam0.DistanceBetween(pClosestEdge.StartPoint);
                                    double dPPOtherDistToEnd = ptOtherEdgeParam0.DistanceBetween(pClosestEdge.EndPoint);

                                    // As with pEdge, the target edge is not split at a point
                                    // within its tolerance of either end.
                                    if (dPPOtherDistToStart <= pClosestEdge.Tolerance) {
                                        continue;
                                    }

                                    if (dPPOtherDistToEnd <= pClosestEdge.Tolerance) {
                                        continue;
                                    }

                                    bEdgesSplit = true;
                                    IwPolyFace pOtherFace = pClosestEdge.PolyFace;
                                    IwAssert.NotNull(pOtherFace);

                                    pOtherFace.MakeVertexSplitPolyEdge(pClosestEdge, aIntersectPts[n], out var pNewCloserEdge1, out var vPv);

                                    pNewCloserEdge1.GetEnds(out vA, out vB);
                                    IwExtent3d newOtherEdgeExtent = new IwExtent3d(vA);
                                    newOtherEdgeExtent.AddPoint3d(vB);

                                    pSpatialEdgeTree.AddToSpatialTree(newOtherEdgeExtent, pNewCloserEdge1);
                                    aLaminaEdge.Add(pNewCloserEdge1);

                                    // Triangulate after splitting so that we keep track of the triangles after splitting and sewing
                                    if (bOptKeepTriangles) {
                                        IwTArray<IwPolyFace> aPolyFaces = new IwTArray<IwPolyFace>();
                                        IwStatus eResult = pNewCloserEdge1.PolyFace.TriangulatePlanar(aPolyFaces, null);
                                    }
                                }
                            } finally {
                                IwVector3d.Bin.RecycleArray(aIntersectPts);
                            }
                        }
                    }

                    if (bEdgesSplit) {
                        // This pass runs again with splitting turned off, so it goes only one
                        // level deep. Its sewn count is added in, and its lamina count is not.
                        Sew(dTolerance, bManifoldSewing, false, false, bNoVertexSewing, out var rlNumberEdgesSewnInner, out var rlNumberLaminaRemainingInner,
                            false, false, pdOptMinSewAngle, true); // re-run the algorithm
                        rlNumberEdgesSewn += rlNumberEdgesSewnInner;
                    }
                }
            }

            if (!bNoVertexSewing) {
                Dictionary<IwPolyVertex, IwPolyVertex> mspLaminaVerts = new Dictionary<IwPolyVertex, IwPolyVertex>();
                IwTArray<IwPolyVertex> aLaminaVertices = new IwTArray<IwPolyVertex>(256);

                // All edges are gathered here. The loop below keeps only lamina edges and counts
                // them.
                GetPolyEdges(aLaminaEdge); // maybe just lamina at this point - but could be 3 for very non-manifold solid edges - i.e., many (>3) faces banging into each other....

                for (int n = 0; n < aLaminaEdge.Size; n++) {
                    IwPolyEdge pEdge = aLaminaEdge[n];
                    if (!pEdge.IsLamina()) {
                        continue;
                    }
                    rlNumberLaminaRemaining++;

                    IwPolyVertex pVA = pEdge.StartVertex;
                    IwPolyVertex pVB = pEdge.EndVertex;

                    // The dictionary works as a set. It keeps aLaminaVertices free of duplicates
                    // while keeping the order in which vertices were first seen.
                    if (!mspLaminaVerts.ContainsKey(pVA)) {
                        aLaminaVertices.Add(pVA);
                        mspLaminaVerts.Add(pVA, pVA);
                    }

                    if (!mspLaminaVerts.ContainsKey(pVB)) {
                        aLaminaVertices.Add(pVB);
                        mspLaminaVerts.Add(pVB, pVB);
                    }
                }

                bool bVertsSewn = false;
                if (rlNumberLaminaRemaining > 1) { // Need at least 2 lamina edges to start merging the edges together
                    // algorithm:  for each LaminaVertex to LaminaVertex, if they're too close merge their points and glue them.
                    // NOTE:  This is an n^2 algorithm
                    IwTArray<IwPolyVertex> aVertsInBox = new IwTArray<IwPolyVertex>();

                    IwTree<IwPolyVertex> pSpatialTreeVertex = new IwTree<IwPolyVertex>(pExt);
                    IwAssert.NotNull(pSpatialTree);

                    for (int n = 0; n < aLaminaVertices.Size; n++) {
                        IwPolyVertex pV = aLaminaVertices[n];
                        IwVector3d ptV = pV.Point;

                        IwExtent3d pVExt = new IwExtent3d(ptV);
                        // Each box is grown by the vertex tolerance plus the sewing tolerance.
                        // Tree queries can then return every vertex that might be within
                        // dTolerance.
                        pVExt.ExpandAbsolute(pV.Tolerance + dTolerance);
                        pSpatialTreeVertex.AddToSpatialTree(pVExt, pV);
                    }

                    HashSet<IwPolyVertex> mspSewnVertices = new HashSet<IwPolyVertex>();
                    for (int nOuter = 0; nOuter < aLaminaVertices.Size; nOuter++) {
                        IwPolyVertex pV = aLaminaVertices[nOuter];

                        // A vertex is merged at most once in this pass. A vertex that has already
                        // moved is not picked up again by a later outer vertex.
                        if (mspSewnVertices.Contains(pV)) {
                            continue;
                        }

                        IwVector3d ptV = pV.Point;
                        IwExtent3d pVExt = new IwExtent3d(ptV);
                        pVExt.ExpandAbsolute(pV.Tolerance + dTolerance);
                        pSpatialTreeVertex.GetObjectsInBox(pVExt, aVertsInBox);

                        // check each "Vert" to see if it is close enough to "v"
                        double dClosestDistance = 1.7976931348623158e+307;
                        IwPolyVertex pClosestV = null;

                        for (int n = 0; n < aVertsInBox.Size; n++) {
                            IwPolyVertex pOtherV = aVertsInBox[n];
                            if (mspSewnVertices.Contains(pOtherV)) {
                                continue;
                            }

                            if (pOtherV == pV) {
                                continue;
                            }

                            double dDist = ptV.DistanceBetween(pOtherV.Point);
                            // Two vertices joined by an edge are not merged, because that would
                            // collapse the edge.
                            pOtherV.FindPolyEdgeBetween(pV, out var pConnectingEdge);
                            if (pConnectingEdge == null && dDist < dClosestDistance) {
                                dClosestDistance = dDist;
                                pClosestV = pOtherV;
                            }
                        }

                        // Being in the query box is not enough. The actual distance must be
                        // strictly below dTolerance. If no candidate was found, the starting value
                        // keeps this false.
                        if (dClosestDistance < dTolerance) {
                            bool bInserted1 = mspSewnVertices.Add(pClosestV);
                            bool bInserted2 = mspSewnVertices.Add(pV);
                            // sew the vertices
                            IwVector3d ptNewPoint = (pClosestV.Point + pV.Point) / 2;
                            pClosestV.Point = ptNewPoint;
                            pV.Point = ptNewPoint;

                            GlueVertices(pClosestV, pV, pHoleyCracksEdges, null);
                            bVertsSewn = true;
                        }
                    }
                }

                // Vertices that have been glued can make edges share both end vertices. The
                // topology-only pass is run again to join those edges.
                if (bVertsSewn) {
                    if (bManifoldSewing) {
                        GetLaminaEdges(aLaminaEdge);
                    } else {
                        GetPolyEdges(aLaminaEdge);
                    }
                    SewWithTopologyOnly(aLaminaEdge, dTolerance, bManifoldSewing, bOptCheckFaceDegeneracy, dSewMinAngle, out var bOutNoFurtherSteps, out var lOutNumEdgesSewn);
                }
            }

            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Simply merge one shell into another.  The initial use for the method was to support operations on tilde surfaces made up of multiple shells.  The succeeding sew operation
        /// will reconcile the edges to vertices that are added back together after these two functions are called.
        /// </summary>
        /// <param name="rFacesToMove">Faces to recreate in the new shell -- MUST originate from the same target shell.</param>
        /// <param name="pTargetBrep">Brep to create the new shell within.</param>
        public void SimpleMerge(IwTArray<IwPolyFace> rFacesToMove, IwPolyBrep pTargetBrep) {
            // The 'Target' PolyBrop will contain the new shells created from the supplied faces
            IwAssert.NotNull(pTargetBrep);

            // Each call creates a new region and shell in the target body. Faces are recreated
            // there, not moved.
            IwPolyRegion pPolyRegion = new IwPolyRegion(pTargetBrep);
            IwAssert.NotNull(pPolyRegion);

            // Since the 'Target' PolyBrop has one PolyRegion
            IwPolyShell pPolyShell = new IwPolyShell(pPolyRegion);
            IwAssert.NotNull(pPolyShell);

            for (int n = 0; n < rFacesToMove.Size; n++) {
                IwPolyFace pOtherFace = rFacesToMove[n];

                IwPolyFace pFace = new IwPolyFace(pOtherFace.Tolerance, null, null, pPolyShell);
                IwAssert.NotNull(pFace);

                // The normal, deviation, sphere centre and material are copied, so the new face
                // keeps the source face's cached geometry.
                pFace.m_vNormal = pOtherFace.m_vNormal;
                pFace.m_dMaxDeviation = pOtherFace.m_dMaxDeviation;
                pFace.m_vSphereCenter = pOtherFace.m_vSphereCenter;
                pFace.MaterialID = pOtherFace.MaterialID;

                IwTArray<IwPolyLoop> aPolyLoop = new IwTArray<IwPolyLoop>();
                pOtherFace.GetPolyLoops(aPolyLoop);

                for (int nLoop = 0; nLoop < aPolyLoop.Size; nLoop++) {
                    IwPolyLoop pOtherLoop = aPolyLoop[nLoop];

                    IwPolyLoop pLoop = new IwPolyLoop(pFace);
                    IwAssert.NotNull(pLoop);

                    pLoop.m_eOrientation = pOtherLoop.m_eOrientation;
                    pLoop.m_bClosed = pOtherLoop.m_bClosed;

                    IwTArray<IwPolyEdge> aPolyEdge = new IwTArray<IwPolyEdge>();
                    pOtherLoop.GetPolyEdges(aPolyEdge);

                    for (int nPolyEdge = 0; nPolyEdge < aPolyEdge.Size; nPolyEdge++) {
                        IwPolyEdge pOtherEdge = aPolyEdge[nPolyEdge];

                        // Each new edge gets a new persistent ID and its own new vertex. The
                        // copied faces share no vertices, and a later sew has to join them.
                        IwPolyEdge pEdge = IwPolyEdge.Recycle(pOtherEdge.m_dTolerance);
                        pEdge.PersistentID = GetNextPersistentID();
                        IwAssert.NotNull(pEdge);

                        IwPolyVertex pOtherVertex = pOtherEdge.m_pVertex;

                        // note: the tolernace doesn't come from the edge, it comes from the model - tolerance.
                        IwPolyVertex pVertex = IwPolyVertex.Recycle(pOtherVertex.Point, pOtherVertex.Tolerance);
                        IwAssert.NotNull(pVertex);

                        pVertex.PersistentID = GetNextPersistentID();

                        // Each vertex is inserted into the target body's vertex list, not this
                        // body's list.
                        pTargetBrep.m_pVertexListHead.PostInsert(pVertex); // PostInsert it to the brep's vertex list
                        pVertex.AddPolyEdge(pEdge); // gets added to shell vertices if not already there

                        // Loop's PostInsert calls the Edge's AddToLoop so you don't need to to this here
                        pLoop.PostInsert(pEdge);
                    }
                }
            }
        }

        /// <summary>
        /// Athe ability to smooth triangles.
        /// </summary>
        /// <param name="optPolysToSmooth">Optional faces to smooth.</param>
        /// <param name="optVerticesToSmooth">Optional vertices to smooth.</param>
        /// <param name="lSmoothingPasses">Number of smoothing passes to run.</param>
        /// <param name="vertexRings">Number of vertex rings.</param>
        /// <param name="dSmoothingStepSize">Step size in model space units.</param>
        /// <param name="dontExpandToOutside">If true, vertices will not be moved away from IwMesh.</param>
        /// <param name="dontContractToInside">If true, vertices will not be moved within the IwMesh.</param>
        /// <param name="fallOffStandardDeviation">The speed at which smoothing will happen on subsequent passes.</param>
        /// <param name="baseMesh">- The mesh upon which to smooth.</param>
        /// <param name="offsetDistance">Distance to keep the edge vertices from the base mesh when moving them.</param>
        public void SimpleTriangleSmooth(IwTArray<IwPolyFace> optPolysToSmooth, IwTArray<IwPolyVertex> optVerticesToSmooth, int lSmoothingPasses, int vertexRings,
                                          double dSmoothingStepSize, bool dontExpandToOutside,
                                          bool dontContractToInside, double fallOffStandardDeviation,
                                          Mesh.IwMesh baseMesh = null, double offsetDistance = 0) {
            // Gather the vertices to smooth (based off of the user input)
            HashSet<IwPolyVertex> mspVerticesToSmooth = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> aPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> aLaminaVertices = new IwTArray<IwPolyVertex>();

            if (optPolysToSmooth != null) {
                for (int n = 0; n < optPolysToSmooth.Size; n++) {
                    IwPolyFace pFace = optPolysToSmooth[n];
                    pFace.GetPolyEdges(aPolyEdges);

                    for (int n2 = 0; n2 < aPolyEdges.Size; n2++) {
                        IwPolyEdge pEdge = aPolyEdges[n2];
                        IwPolyVertex pV = pEdge.StartVertex;

                        if (mspVerticesToSmooth.Contains(pV)) {
                            continue;
                        }

                        bool bInserted = mspVerticesToSmooth.Add(pV);
                        // Lamina vertices are recorded as selected but are not indexed. UserIndex1
                        // holds each interior vertex's position in aLaminaVertices.
                        if (!pV.IsLaminaVertex()) {
                            pV.UserIndex1 = aLaminaVertices.Size;
                            aLaminaVertices.Add(pV);
                        }
                    }
                }
            }

            if (optVerticesToSmooth != null) {
                for (int n = 0; n < optVerticesToSmooth.Size; n++) {
                    IwPolyVertex pV = optVerticesToSmooth[n];

                    if (mspVerticesToSmooth.Contains(pV)) {
                        continue;
                    }

                    bool bInserted = mspVerticesToSmooth.Add(pV);
                    if (!pV.IsLaminaVertex()) {
                        pV.UserIndex1 = aLaminaVertices.Size;
                        aLaminaVertices.Add(pV);
                    }
                }
            }

            // The scale here is 1.0, so the shift equals the given standard deviation.
            double dFallShiftInSigmas = fallOffStandardDeviation * 1.0;
            Dictionary<IwPolyVertex, double> mspAdjacentVertexToDistance =
                SoftSelectionFindAdjacentVertexDistances(aLaminaVertices, dFallShiftInSigmas);

            INITParams param = new INITParams() {
                eCore = this,
                vRings = vertexRings,
                dSmoothingStepSize = dSmoothingStepSize,
                vDontExpandToOutside = dontExpandToOutside,
                pMesh = baseMesh,
                dongoffet = offsetDistance,
                vDontContractToInside = dontContractToInside,
                dFallShiftInSigmas = dFallShiftInSigmas
            };
            param.aNewPerformanceVertexPositions = new IwTArray<IwVector3d>();
            // One slot is sized for every vertex in the distance map, including the lamina ones
            // skipped below.
            param.aNewPerformanceVertexPositions.SetSize(mspAdjacentVertexToDistance.Count);
            param.aPortablePerformanceVertexArray = new IwTArray<IwPolyVertex>();
            param.aPortablePerformanceVertexSize = new IwTArray<double>();

            // Lamina vertices are left out, so boundary vertices never move.
            foreach (KeyValuePair<IwPolyVertex, double> pKVP in mspAdjacentVertexToDistance) {
                if (pKVP.Key.IsLaminaVertex()) {
                    continue;
                }

                param.aPortablePerformanceVertexArray.Add(pKVP.Key);
                param.aPortablePerformanceVertexSize.Add(pKVP.Value);
            }

            param.aPerformanceArrayOfPolyfaces = GetPolyFaces();
            int lPerformanceArrayOfPolyfacesSize = param.aPerformanceArrayOfPolyfaces.Size;
            // There is nothing to smooth without faces. Returning here also avoids building a
            // partitioner over an empty range.
            if (lPerformanceArrayOfPolyfacesSize == 0) {
                return;
            }

            if (param.pMesh != null) {
                param.pMesh.ClosestPoint(new IwVector3d(0, 0, 0), param.pMesh.Tolerance, out var bIsInside, out var vClosestPointX);
            }

            int cProcessors = Environment.ProcessorCount;
            // we now inject code to run a for loop in parallel.  there's probably a cost to this.  so we need to run cycles in large blocks.
            var rangePartitionerFaces = System.Collections.Concurrent.Partitioner.Create(0, lPerformanceArrayOfPolyfacesSize, Math.Max(1, lPerformanceArrayOfPolyfacesSize / cProcessors));

            int nPortableSize = param.aPortablePerformanceVertexArray.Size;
            if (nPortableSize > 0) {
                var rangePartition = System.Collections.Concurrent.Partitioner.Create(0, nPortableSize, Math.Max(1, nPortableSize / cProcessors));

                // Each pass runs its steps in order, and each Parallel.ForEach finishes before the
                // next one starts. This order matters because the later steps read positions the
                // earlier ones wrote.
                for (int n = 0; n < lSmoothingPasses; n++) {
                    // we've got to run this again because we changed the vertex positions:
                    if (param.vDontExpandToOutside || param.vDontContractToInside)
                        Parallel.ForEach(rangePartitionerFaces, param.action1 ?? (param.action1 = param.ACTION1));

                    Parallel.ForEach(rangePartition, param.action2 ?? (param.action2 = param.ACTION2));

                    Parallel.ForEach(rangePartition, param.action3 ?? (param.action3 = param.ACTION3));
                }
            }
        }

        /// <summary>
        /// Step from the startPoint to the endPoint until a specific mesh dictates it would be prudent to stop.
        /// </summary>
        /// <param name="startPoint">Outside point to move.</param>
        /// <param name="endPoint">Candidate point to evaluate.</param>
        /// <param name="baseMesh">Mesh to inspect.</param>
        /// <param name="offsetDistance">Distence to offset the start and end points.</param>
        /// <returns></returns>
        public IwVector3d StepBetweenOffset(IwVector3d startPoint, IwVector3d endPoint, Mesh.IwMesh baseMesh, double offsetDistance) {
            IwVector3d vStartPoint = startPoint;

            // Is the start point inside the mesh that I care about?  no? then do not move
            baseMesh.ClosestPoint(startPoint, baseMesh.Tolerance, out var bIsEndTheStartInsideTheMesh, out var vClosestPointS);
            // If the start point is already within the offset of the mesh, it is returned
            // unchanged.
            if (vClosestPointS.DistanceBetween(startPoint) < offsetDistance) {
                return vStartPoint;
            }

            // Is the end point too close to the mesh, if so - start interpolating between the points until you are away from the surface.
            baseMesh.ClosestPoint(endPoint, baseMesh.Tolerance, out var bIsEndTheEndInsideTheMesh, out var vClosestPointE);
            // The stepping test uses a 10% margin. For example, an offset of 2 requires a distance
            // greater than 2.2.
            double dOffsetReduced = offsetDistance * 1.1;
            // If the end point is already at least the offset away, no stepping is needed.
            if (vClosestPointE.DistanceBetween(endPoint) >= offsetDistance) {
                return endPoint;
            }

            const int numSteps = 10;
            for (int n = 0; n < numSteps; ++n) {
                // The ratios go from 10/11 down to 1/11, so the samples move from near the end
                // toward the start and never reach either end.
                double dSampleRatio = ((double)numSteps - n) / ((double)numSteps + 1);
                IwVector3d holdIt = startPoint + dSampleRatio * (endPoint - startPoint);
                baseMesh.ClosestPoint(holdIt, baseMesh.Tolerance, out var bIsHoldItTheEndInsideTheMesh, out var vClosestPoint);
                if (vClosestPoint.DistanceBetween(holdIt) > dOffsetReduced) {
                    return holdIt;
                }
            }
            // If no sample clears the margin, the start point is kept.
            return vStartPoint;
        }
        #endregion
    }
    #endregion
}
