/*
 * Sets up subdivision attributes on the faces, edges and vertices of a control mesh, then computes
 * each vertex's new position for one subdivision step. In the smooth case, neighbouring points are
 * pushed out to one shared average distance from the vertex before they are summed. The
 * constructor fills the static attribute objects held on IwSSEvaluator. SetupDefaultAttributes
 * then hands these out in three passes: faces first, then edges and their start vertices, then
 * per-vertex sharpness. It calls SetBoundaryEdges for constrained edges and AssignVertexAttribute
 * to settle which vertex attribute wins. ComputeUpdatedVertexPoint reads those attributes, masks
 * and sharpness values, and uses thread-static scratch arrays that it empties before returning.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon {
    /// <summary>
    /// Evaluator whose vertex rule rescales the points around a vertex to a common distance. It
    /// also owns the attribute assignment used before subdivision.
    /// </summary>
    public class IwSSEquaDistantEvaluator : IwSSEvaluator {

        /// <summary>
        /// Every construction overwrites the shared static attributes on IwSSEvaluator, so they
        /// always refer to the evaluator built last. The vertex attributes are built first because
        /// the edge and face attributes take them as constructor arguments. Built in the other
        /// order, those arguments would still be null.
        /// </summary>
        public IwSSEquaDistantEvaluator() {
            this.UseNurbsEvaluation = false;
            IwSSEvaluator.CornerVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.Corner, 0.0);
            IwSSEvaluator.InteriorQuadVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.InteriorOfQuad, 0.0);
            IwSSEvaluator.InteriorTriVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.InteriorOfTriangle, 0.0);
            IwSSEvaluator.TriQuadBoundaryVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.TriQuadBoundary, 0.0);
            IwSSEvaluator.PlanarBoundaryVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.PlanarSurfaceBoundary, 0.0);
            // Only the dart, crease and T-vertex attributes get a non-zero strength (100, 90 and
            // 90). Every interior, corner and boundary-of-region vertex attribute uses 0.
            IwSSEvaluator.DartVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.Dart, 100);
            IwSSEvaluator.CreaseVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.Crease, 90);
            IwSSEvaluator.TVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.TVertex, 90);
            // Each edge attribute is paired with a vertex attribute created above. The boundary
            // edge attribute is paired with the crease vertex attribute and carries strength 90.
            IwSSEvaluator.InteriorQuadEdgeAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.InteriorOfQuad, IwSSEvaluator.InteriorQuadVertexAttribute, 0.0);
            IwSSEvaluator.InteriorTriEdgeAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.InteriorOfTriangle, IwSSEvaluator.InteriorTriVertexAttribute, 0.0);
            IwSSEvaluator.BoundaryEdgeAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.Boundary, IwSSEvaluator.CreaseVertexAttribute, 90);
            IwSSEvaluator.TriQuadBoundaryAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.TriQuadBoundary, IwSSEvaluator.TriQuadBoundaryVertexAttribute, 0.0);
            IwSSEvaluator.PlanarBoundaryAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.PlanarSurfaceBoundary, IwSSEvaluator.PlanarBoundaryVertexAttribute, 0.0);
            // Each face attribute gets its face type set after construction. The ComputationOnly
            // variants below differ only in m_eComputationalType. SetupDefaultAttributes picks
            // them for faces listed as computational.
            IwSSEvaluator.QuadFaceAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.QuadFaceAttribute.m_eFaceType = IwSSFaceType.Quad;
            IwSSEvaluator.TVertexFaceAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.TVertexFaceAttribute.m_eFaceType = IwSSFaceType.TVertexFace;
            IwSSEvaluator.TVertexFaceComputationalAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.TVertexFaceComputationalAttribute.m_eFaceType = IwSSFaceType.TVertexFace;
            IwSSEvaluator.TVertexFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;
            IwSSEvaluator.TriFaceAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorTriVertexAttribute, IwSSEvaluator.InteriorTriEdgeAttribute);
            IwSSEvaluator.TriFaceAttribute.m_eFaceType = IwSSFaceType.Tri;
            IwSSEvaluator.TriOptimizedFaceAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorTriVertexAttribute, IwSSEvaluator.InteriorTriEdgeAttribute);
            IwSSEvaluator.TriOptimizedFaceAttribute.m_eFaceType = IwSSFaceType.TriOptimized;
            IwSSEvaluator.PlanarFaceAttribute = new IwSSFaceAttr(this, IwSSEvaluator.PlanarBoundaryVertexAttribute, IwSSEvaluator.PlanarBoundaryAttribute);
            IwSSEvaluator.PlanarFaceAttribute.m_eFaceType = IwSSFaceType.Planar;
            IwSSEvaluator.NSidedFaceAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.NSidedFaceAttribute.m_eFaceType = IwSSFaceType.NSided;
            IwSSEvaluator.QuadFaceComputationalAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.QuadFaceComputationalAttribute.m_eFaceType = IwSSFaceType.Quad;
            IwSSEvaluator.QuadFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;
            IwSSEvaluator.TriFaceComputationalAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorTriVertexAttribute, IwSSEvaluator.InteriorTriEdgeAttribute);
            IwSSEvaluator.TriFaceComputationalAttribute.m_eFaceType = IwSSFaceType.Tri;
            IwSSEvaluator.TriFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;
            IwSSEvaluator.TriOptimizedFaceComputationalAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorTriVertexAttribute, IwSSEvaluator.InteriorTriEdgeAttribute);
            IwSSEvaluator.TriOptimizedFaceComputationalAttribute.m_eFaceType = IwSSFaceType.TriOptimized;
            IwSSEvaluator.TriOptimizedFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;
            IwSSEvaluator.PlanarFaceComputationalAttribute = new IwSSFaceAttr(this, IwSSEvaluator.PlanarBoundaryVertexAttribute, IwSSEvaluator.PlanarBoundaryAttribute);
            IwSSEvaluator.PlanarFaceComputationalAttribute.m_eFaceType = IwSSFaceType.Planar;
            IwSSEvaluator.PlanarFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;
            IwSSEvaluator.NSidedFaceComputationalAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.NSidedFaceComputationalAttribute.m_eFaceType = IwSSFaceType.NSided;
            IwSSEvaluator.NSidedFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;
        }

        /// <summary>
        /// ThreadStatic fields start out null on every thread, so ComputeUpdatedVertexPoint creates
        /// them lazily. Each thread then reuses its own lists without locking.
        /// </summary>
        [ThreadStatic]
        static protected IwTArray<IwSSEdge> s_CUVP_sEdges;

        [ThreadStatic]
        static protected IwTArray<IwSSEdge> s_CUVP_sEdges2;

        /// <summary>
        /// Fixed-length buffer filled by the fast edge lookup. Its length must match edgeCount in
        /// ComputeUpdatedVertexPoint, which creates it and clears it.
        /// </summary>
        [ThreadStatic]
        static protected IwSSEdge[] s_CUVP_edgesArray;


        /// <summary>
        /// Returns the new position of a vertex. Corner vertices keep their point. Otherwise the
        /// result is a blend of one or two mask cases: a crease-mask result weighted by the
        /// fractional mask f, and a non-crease result weighted by 1 - f. The smooth/dart rule, the
        /// crease rule or an unchanged point is applied per case. Afterwards the vertex may be
        /// flagged extraordinary and its sharpness is lowered by one level.
        /// </summary>
        public override IwVector3d ComputeUpdatedVertexPoint(IwSSVertex vertex) {
            // The same count sizes the fast-lookup buffer and bounds the clearing loop in the
            // finally block.
            int edgeCount = 16;
            // The list and the buffer are created together, so checking one of them covers both.
            if (s_CUVP_sEdges == null) { 
                s_CUVP_sEdges = new IwTArray<IwSSEdge>();
                s_CUVP_edgesArray = new IwSSEdge[edgeCount];
            }
            if (s_CUVP_sEdges2 == null)
                s_CUVP_sEdges2 = new IwTArray<IwSSEdge>();

            try {
                IwTArray<IwSSEdge> sEdges2 = s_CUVP_sEdges2;
                IwTArray<IwSSEdge> sEdges = s_CUVP_sEdges;
                // The list is emptied before use so that edges from an earlier vertex on this
                // thread cannot be counted.
                sEdges.ReSet();

                // If this is a corner vertex, the vertex point does not move.
                if (vertex.m_pAttr.VertexType == IwSSVertexType.Corner) {
                    // Returning here still runs the finally block, which clears the scratch
                    // storage.
                    return vertex.m_point;
                }

                // When the parent is an IwPolyFace, the mask calls below are skipped and both
                // masks stay 0. They then compare equal, so a single case runs with the mask value
                // 0.
                bool isQuadFace = vertex.ControlMeshParent is IwPolyFace;

                IwSSEdge pExtraordinaryEdge = null;

                // First find the starting edges.
                IwTArray<IwSSEdge> additionalEdges = null;
                int edgesFoundCount = 0;
                int numFromFoundEdges;
                IwSSEdge[] edges = null;

                // A true result sends the lookup down the list path, which refills sEdges and
                // takes the count from its size. A false result uses the buffer the fast call
                // already filled, with numFromFoundEdges as the count. Either way, edges and the
                // counts describe the same set.
                if (vertex.GetSmoothingEdgesStartingHereFast(edgeCount, s_CUVP_edgesArray, out numFromFoundEdges)) {
                    vertex.GetSmoothingEdgesStartingHere(sEdges);
                    edgesFoundCount = sEdges.Size;
                    numFromFoundEdges = edgesFoundCount;
                    edges = sEdges.DataArray;
                }
                else {
                    edgesFoundCount = numFromFoundEdges;
                    edges = s_CUVP_edgesArray;
                }

                // numEdges counts only real edges in edges. edgesFoundCount, the valence used in
                // the weights, may be one higher for a T vertex.
                int numEdges = numFromFoundEdges;

                // A T vertex with three edges counts one extra face.
                bool pDidNewFaceInsertion = false;

                // Example: a T vertex with three real edges is treated as valence 4. That gives
                // weights of 1/16, and the vertex is not flagged extraordinary further down.
                if (vertex.m_pAttr.VertexType == IwSSVertexType.TVertex) {
                    if (numFromFoundEdges == 3) {
                        pDidNewFaceInsertion = true;
                        ++edgesFoundCount;
                    }
                }

                // Holds 1/n² for valence n, for example 1/16 when n = 4. Because the numerator is
                // a float, the division runs in single precision and is then widened to double.
                double nValenceInverseSquared = (float)1.0 / (edgesFoundCount * edgesFoundCount);

                // Init both masks to 0.
                ushort maskCEIsCrease = 0;
                ushort maskCEIsNotCrease = 0;

                // If the parent is not a poly face.
                if (!isQuadFace) {
                    // The two calls differ only in their first argument. Their results are stored
                    // as the crease mask and the non-crease mask.
                    maskCEIsCrease = vertex.GetMask(false, edges, numEdges, false);
                    maskCEIsNotCrease = vertex.GetMask(true, edges, numEdges, false);

                    // Add the masks of any additional edges.
                    if (additionalEdges != null) {
                        vertex.validmask = false;
                        maskCEIsCrease += vertex.GetMask(false, additionalEdges.DataArray, additionalEdges.Size, false);
                        maskCEIsNotCrease += vertex.GetMask(true, additionalEdges.DataArray, additionalEdges.Size, false);
                    }
                }

                // If the masks are the same, crease-all and crease-some are the same thing.
                // Since the crease combination takes precedence,
                // we give the non-crease mask a weight of zero.
                double fractionalVersionOfMask;
                double zeroToOne;
                int numCasesToDeal;

                // When the masks differ, both cases run and their results are blended. For
                // example, f = 0.25 weights the crease result by 0.25 and the non-crease result by
                // 0.75. When the masks are equal, only the crease case runs, with weight 1.
                if (maskCEIsCrease != maskCEIsNotCrease) {
                    fractionalVersionOfMask = vertex.GetFractionalMask(edges, numEdges);
                    zeroToOne = (float)1.0f - fractionalVersionOfMask;
                    numCasesToDeal = 2;
                }
                else {
                    fractionalVersionOfMask = 1.0f;
                    zeroToOne = 0.0f;

                    numCasesToDeal = 1;
                }


                IwVector3d weightedSum = new IwVector3d(0, 0, 0);
                IwVector3d vertexPoint = vertex.m_point;
                double vx = vertexPoint.x;
                double vy = vertexPoint.y;
                double vz = vertexPoint.z;
                IwSSEdge pSharpEdgeWithNoCorrespondingMateEdge = null;
                IwTArray<IwVector3d> antiPodalPoints = new IwTArray<IwVector3d>();
                IwTArray<IwVector3d> otherAntiPodalPoints = new IwTArray<IwVector3d>();

                // Each pass adds its own contribution into weightedSum, already scaled by its case
                // weight. Running both passes therefore yields the blend directly.
                for (int caseIndex = 0; caseIndex < numCasesToDeal; ++caseIndex) {
                    // These accumulate the x, y and z components of the smooth/dart contribution
                    // for this pass.
                    double anyPositiveCornerValue = 0.0;
                    double anyPositiveEdgeValue = 0.0;
                    double anyPositiveFaceValue = 0.0;

                    // Default is the mask with crease edges.
                    ushort theMask = maskCEIsCrease;
                    double fractionToUse = fractionalVersionOfMask;
                    bool isNotCreaseCase = false;

                    // The second case uses the non-crease mask.
                    if (caseIndex == 1) {
                        theMask = maskCEIsNotCrease;
                        fractionToUse = zeroToOne;
                        isNotCreaseCase = true;
                    }

                    // Combines the case weight with 1/n². For example, f = 1 and n = 4 give 0.0625
                    // for each neighbouring point.
                    double overallMultiplier = fractionToUse * nValenceInverseSquared; 

                    VertexSharpnessMask vType = (VertexSharpnessMask)theMask;

                    switch (vType) {
                        case VertexSharpnessMask.k_Smooth:
                        case VertexSharpnessMask.k_Dart: {
                            // Both lists are reset per pass, because the second pass reuses them.
                            antiPodalPoints.ReSet();
                            otherAntiPodalPoints.ReSet();

                            // The vertex weight is f·n(n-2)/n² = f(n-2)/n. With the 2n
                            // neighbouring points at f/n² each, the weights add up to f, apart
                            // from the T-vertex extra term. For example, with n = 4 the vertex
                            // gets 0.5 and eight points get 0.0625 each.
                            anyPositiveCornerValue += vx * overallMultiplier * edgesFoundCount * (edgesFoundCount - 2);
                            anyPositiveEdgeValue   += vy * overallMultiplier * edgesFoundCount * (edgesFoundCount - 2);
                            anyPositiveFaceValue   += vz * overallMultiplier * edgesFoundCount * (edgesFoundCount - 2);

                            for (int i = 0; i < numFromFoundEdges; ++i) {
                                IwSSEdge thisEdge = null;
                                if (i < numEdges)
                                    thisEdge = edges[i];
                                else
                                    if (additionalEdges.Size > i - numEdges)
                                        thisEdge = additionalEdges[i - numEdges];
                                                            
                                IwSSFace face = thisEdge.m_pFace;

                                // The edge lies on a face inserted at a T junction. The next
                                // edge's clockwise neighbour is remembered for the extra term
                                // applied after the loop.
                                if (face.m_pAttr.m_eFaceType == IwSSFaceType.TVertexFace) {

                                    if (pDidNewFaceInsertion && face.m_pAttr.m_eFaceType == IwSSFaceType.TVertexFace) {
                                        pSharpEdgeWithNoCorrespondingMateEdge = thisEdge.m_CWE;
                                    }

                                    IwSSEdge thisCCWE = thisEdge.CCWE;
                                    IwVector3d thisCCWEV = thisEdge.CCWVector;
                                    IwVector3d thisCCWCCWEV = thisCCWE.CCWVector;

                                    // Parallelity test, angle in degrees.
                                    if (thisCCWEV.AngleBetweenInDegrees(thisCCWCCWEV) < 1.0) {
                                        thisEdge = thisCCWE;
                                    }

                                }
                                else {
                                    // When the next vertex is a T vertex with exactly three edges,
                                    // and the mate edge lies on a T-vertex face, the walk crosses
                                    // that face. It continues from the mate of the mate's
                                    // clockwise edge.
                                    IwSSEdge thisCCWE = thisEdge.CCWE;
                                    IwSSVertex ccweStartVertex = thisCCWE.StartVertex;
                                    if (ccweStartVertex.m_pAttr.VertexType == IwSSVertexType.TVertex) {
                                        ccweStartVertex.GetEdgesStartingHere(sEdges2);
                                        if (sEdges2.Size == 3) {
                                            IwSSEdge composedMate = thisEdge.m_mateEdge;
                                            if (composedMate != null) {
                                                // Look for the face that was inserted at the T vertex.
                                                if (composedMate.m_pFace.m_pAttr.m_eFaceType == IwSSFaceType.TVertexFace) {
                                                    IwSSEdge composedMateCWE = composedMate.m_CWE;
                                                    if (composedMateCWE.m_mateEdge != null) {
                                                        thisEdge = composedMateCWE.m_mateEdge;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // The far point normally comes from the vertex stored on the edge
                                // counter-clockwise of thisEdge.
                                IwVector3d farV = thisEdge.m_CCWE.m_vertex.m_point;
                                if (thisEdge == pExtraordinaryEdge) {
                                    farV = pExtraordinaryEdge.m_vertex.m_point;
                                }
                                // Doubles the step from the vertex to the far point. For example,
                                // vertex (0,0,0) and far point (1,0,0) give (2,0,0).
                                antiPodalPoints.Add(2.0 * farV - vertexPoint);

                                // The second point is taken two counter-clockwise steps on and is
                                // stored without doubling.
                                IwVector3d NextCCWEV = thisEdge.m_CCWE.m_CCWE.m_vertex.m_point;
                                otherAntiPodalPoints.Add(NextCCWEV);
                            }

                            // The averages are the mean distances from the vertex to each set. For
                            // example, distances 2 and 4 give 3.
                            double sum2 = 0.0;
                            foreach (IwVector3d pt in antiPodalPoints) {
                                double distance = pt.DistanceBetween(vertexPoint);
                                sum2 += distance;
                            }
                            double averageDistance = sum2 / antiPodalPoints.Size;

                            double sum3 = 0;
                            foreach (IwVector3d qr in otherAntiPodalPoints) {
                                double distance = qr.DistanceBetween(vertexPoint);
                                sum3 += distance;
                            }
                            double averageOtherDistance = sum3 / otherAntiPodalPoints.Size;

                            // Distance averaging loop
                            for (int size = 0; size < antiPodalPoints.Size; ++size) {
                                IwVector3d point = antiPodalPoints[size] - vertexPoint;
                                point.Unitize();
                                point *= averageDistance;
                                IwVector3d pt = vertexPoint + point;
                                antiPodalPoints[size] = pt;
                            }

                            // Distance averaging loop 2
                            for (int size = 0; size < otherAntiPodalPoints.Size; ++size) {
                                IwVector3d point = otherAntiPodalPoints[size] - vertexPoint;
                                point.Unitize();
                                point = point * averageOtherDistance;
                                IwVector3d pt = vertexPoint + point;
                                otherAntiPodalPoints[size] = pt;
                            }

                            // Every rescaled point enters with the same weight, overallMultiplier.
                            for (int size = 0; size < antiPodalPoints.Size; ++size) {
                                IwVector3d farP = antiPodalPoints[size];
                                anyPositiveCornerValue += farP.x * overallMultiplier;
                                anyPositiveEdgeValue +=   farP.y * overallMultiplier;
                                anyPositiveFaceValue +=   farP.z * overallMultiplier;
                            }

                            for (int size = 0; size < otherAntiPodalPoints.Size; ++size) {
                                IwVector3d nextCCWEV = otherAntiPodalPoints[size];
                                anyPositiveCornerValue += nextCCWEV.x * overallMultiplier;
                                anyPositiveEdgeValue   += nextCCWEV.y * overallMultiplier;
                                anyPositiveFaceValue   += nextCCWEV.z * overallMultiplier;
                            }

                            // Only this pass's smooth/dart accumulation is added here. A second
                            // pass starts with fresh accumulators.
                            weightedSum.x += anyPositiveCornerValue;
                            weightedSum.y += anyPositiveEdgeValue;
                            weightedSum.z += anyPositiveFaceValue;

                            // The inserted T-vertex face contributes two more points, each
                            // weighted 1/n². The first is the doubled midpoint of the edge two
                            // clockwise steps before the recorded edge. The second is that edge's
                            // end point. The recorded edge is declared outside the pass loop, so
                            // once set it also applies in the second pass.
                            if (pSharpEdgeWithNoCorrespondingMateEdge != null) {
                                IwSSEdge pSharpEdgePrevPrev = pSharpEdgeWithNoCorrespondingMateEdge.m_CWE.m_CWE;
                                IwVector3d aux = (pSharpEdgePrevPrev.StartPoint + pSharpEdgePrevPrev.EndPoint) / 2.0;
                                weightedSum += overallMultiplier * (2.0 * aux - vertexPoint);
                                weightedSum += overallMultiplier * pSharpEdgePrevPrev.EndPoint;
                            }
                        }
                            break;
                        // Crease rule: three quarters of the vertex, plus one eighth of each
                        // mirrored neighbour, all scaled by the case weight. For example, vertex
                        // at the origin with sharp edges ending at (1,1,0) and (-1,0,0) gives
                        // mirrored points (2,2,0) and (-2,0,0), and the result (0,0.25,0).
                        case VertexSharpnessMask.k_Crease: {
                            weightedSum += vertexPoint * fractionToUse * 3.0 / 4.0;

                            for (int i = 0; i < numFromFoundEdges; ++i) {
                                IwSSEdge thisEdge = null;
                                if (i < numEdges)
                                    thisEdge = edges[i];
                                else
                                    if (additionalEdges.Size > i - numEdges)
                                        thisEdge = additionalEdges[i - numEdges];

                                // At an open boundary, the missing side is handled here. A
                                // mate-less edge contributes its mirrored end point, and a
                                // mate-less clockwise edge contributes its mirrored start point.
                                // The sharpness test is then skipped for this edge, so no point is
                                // counted twice.
                                if (thisEdge.Mate == null || thisEdge.CWE.Mate == null) {
                                    bool needa = false;
                                    if (thisEdge.Mate == null) {
                                        IwVector3d pt = thisEdge.EndPoint - vertexPoint;
                                        IwVector3d other1 = vertexPoint + 2.0 * pt;
                                        weightedSum += other1 * fractionToUse * 1.0 / 8.0;
                                        needa = true;
                                    }
                                    if (thisEdge.CWE.Mate == null) {
                                        IwVector3d other_pt = thisEdge.CWE.StartPoint - vertexPoint;
                                        IwVector3d other_1 = vertexPoint + 2.0 * other_pt;
                                        weightedSum += other_1 * fractionToUse * 1.0 / 8.0;
                                        needa = true;
                                    }
                                    if (needa) continue;

                                }
                                IwVector3d endp = thisEdge.EndPoint;
                                // Away from boundaries, only edges that IsSharp accepts for this
                                // case contribute a mirrored end point.
                                if (thisEdge.IsSharp(isNotCreaseCase)) {
                                    IwVector3d dirVec = endp - vertexPoint;
                                    IwVector3d mirrored = vertexPoint + 2.0 * dirVec;
                                    weightedSum += mirrored * fractionToUse * 1.0 / 8.0;
                                }
                            }
                            break;
                        }
                        default: {
                            // Any other mask keeps the vertex where it is, weighted by the case
                            // fraction.
                            weightedSum += vertex.m_point * fractionToUse;
                            break;
                        }
                    }
                }

                // Any valence other than 4, counting the T-vertex extra, marks the vertex
                // extraordinary. This method never clears the flag.
                if (edgesFoundCount != 4)
                    vertex.extraordinary = true;


                // Adjust sharpness value of this vertex.

                double sharpnessValue = vertex.sharpness;
                // Sharpness drops one level per step. A value of 10 or more is clamped to 10, a
                // value from 0 to 10 loses 1 (for example 2.5 becomes 1.5, and 0.4 becomes 0), and
                // zero, negative or NaN becomes 0.
                if (sharpnessValue >= 10.0) {
                    vertex.sharpness = 10.0;
                } else if (sharpnessValue > 0.0) {
                    sharpnessValue -= 1.0;
                    if (sharpnessValue < 0.0) {
                        sharpnessValue = 0.0;
                    }
                    vertex.sharpness = sharpnessValue;
                } else {
                    vertex.sharpness = 0.0;
                }

                return weightedSum;
            }
            finally {
                // The finally block runs on every return path. Nulling the buffer slots keeps mesh
                // objects from staying reachable through this thread's static fields.
                s_CUVP_sEdges.ReSet();
                s_CUVP_sEdges2.ReSet();
                // Clear values in array to avoid keeping reference to objects on thread.
                for (int i = 0; i < edgeCount; ++i)
                    s_CUVP_edgesArray[i] = null;

            }

        }



        /// <summary>
        /// Decides whether a new vertex attribute replaces the current one. A vertex with no
        /// attribute, or with an interior quad or interior tri attribute, takes whatever is
        /// offered. Dart, crease, planar-boundary, corner and T-vertex attributes replace anything.
        /// So a tri/quad boundary attribute cannot replace, say, a corner. Among the attributes
        /// that always win, the last call wins, which is why callers apply corner after dart.
        /// </summary>
        public void AssignVertexAttribute(IwSSVertex vertex, IwSSVertexAttr newAttribute) {
            if (vertex.Attribute == null) {
                vertex.Attribute = newAttribute;
            }
            if (vertex.Attribute == IwSSEvaluator.InteriorQuadVertexAttribute) {
                vertex.Attribute = newAttribute;
            }
            if (vertex.Attribute == IwSSEvaluator.InteriorTriVertexAttribute) {
                vertex.Attribute = newAttribute;
            }
            if (newAttribute == IwSSEvaluator.DartVertexAttribute || (newAttribute == IwSSEvaluator.CreaseVertexAttribute || newAttribute == IwSSEvaluator.PlanarBoundaryVertexAttribute)) {
                vertex.Attribute = newAttribute;
            }
            if (newAttribute == IwSSEvaluator.CornerVertexAttribute) {
                vertex.Attribute = newAttribute;
            }
            if (newAttribute == IwSSEvaluator.TVertexAttribute) {
                vertex.Attribute = newAttribute;
            }
        }


        /// <summary>
        /// Classifies the mesh in three passes over crFaces, and the order matters. Faces get their
        /// attributes first, because the edge pass compares the face types on both sides of each
        /// edge. The edge pass also collects every endpoint for the final sharpness pass. When
        /// computational faces are given, pOptBrep must be the brep that owns them.
        /// </summary>
        public override void
        SetupDefaultAttributes(IwSSBrep brep, IwTArray<IwSSFace> crFaces, IwPolyBrep pOptBrep = null, IwTArray<IwPolyFace> aOptComputationalFaces = null) {


            // Cache the faces for faster searching.
            bool isComputational = false;
            // Holds the computational faces for constant-time lookups inside the face loop.
            HashSet<IwPolyFace> cachedFaces = new HashSet<IwPolyFace>();
            if (aOptComputationalFaces != null) {

                isComputational = true;
                IwAssert.IsTrue(pOptBrep != null);

                int arraySize = aOptComputationalFaces.Size;
                IwPolyFace[] data = aOptComputationalFaces.DataArray;

                for (int cMFIndex = 0; cMFIndex < arraySize; ++cMFIndex) {
                    IwPolyFace thisFace = data[cMFIndex];
                    // Each computational face must belong to pOptBrep, otherwise the assertion
                    // fails.
                    if (pOptBrep != thisFace.PolyBrep) { IwAssert.Fails(); }
                    var success = cachedFaces.Add(thisFace);
                }
            }

            IwTArray<IwSSEdge> pEdges = new IwTArray<IwSSEdge>();
            // Face pass: the attribute follows the number of subdivision edges. Five edges give a
            // T-vertex face, six or more give n-sided, four give quad, and fewer than four also
            // give n-sided. Each has a computational variant when the parent face is in the cache.
            for (int i = 0; i < crFaces.Size; i++) {
                IwSSFace thisFace = crFaces[i];
                IwPolyFace polyParent = thisFace.ControlMeshParent as IwPolyFace;
                bool isComputationalFace = false;

                if (isComputational) {
                    if (cachedFaces.Contains(polyParent)) {
                        isComputationalFace = true;
                    }
                }

                // pEdges is shared by both passes and refilled for each face.
                thisFace.GetSSEdges(pEdges);

                if (pEdges.Size == 5) {
                    thisFace.Attribute = IwSSEvaluator.TVertexFaceAttribute;
                    if (isComputationalFace) {
                        thisFace.Attribute = IwSSEvaluator.TVertexFaceComputationalAttribute;
                    }
                } else if (pEdges.Size > 4) {
                    thisFace.Attribute = IwSSEvaluator.NSidedFaceAttribute;
                    if (isComputationalFace) {
                        thisFace.Attribute = IwSSEvaluator.NSidedFaceComputationalAttribute;
                    }
                } else if (pEdges.Size == 4) {

                    thisFace.Attribute = IwSSEvaluator.QuadFaceAttribute;

                    if (isComputationalFace) {
                        thisFace.Attribute = IwSSEvaluator.QuadFaceComputationalAttribute;
                    }
                } else {
                    thisFace.Attribute = IwSSEvaluator.NSidedFaceAttribute;

                    if (isComputationalFace) {
                        thisFace.Attribute = IwSSEvaluator.NSidedFaceComputationalAttribute;
                    }
                }


                // The attribute found under id 323 can override the count-based choice. The planar
                // style always sets PlanarFaceAttribute and has no computational variant here. The
                // tri-dominant style sets the tri attribute or its computational variant.
                FaceSubDAttr subDAttr = polyParent.FindAttribute(323) as FaceSubDAttr;
                if (subDAttr != null) {
                    // Planar:
                    if (subDAttr.Style == FaceSubDStyle.Planar) {
                        thisFace.Attribute = IwSSEvaluator.PlanarFaceAttribute;
                    }

                    // Triangle Dominant:
                    if (subDAttr.Style == FaceSubDStyle.TriDominant) {
                        thisFace.Attribute = IwSSEvaluator.TriFaceAttribute;

                        if (isComputationalFace) {
                            thisFace.Attribute = IwSSEvaluator.TriFaceComputationalAttribute;
                        }
                    }
                }
            }


            // Edge pass: every edge first gets the interior quad attribute, which is then refined
            // from creases, mates and the face types on both sides.
            IwTArray<IwPolyEdge> pEdges2 = new IwTArray<IwPolyEdge>();
            IwTArray<IwSSVertex> vManifoldVertsToAddTo = new IwTArray<IwSSVertex>();

            // Adds each vertex only once into vManifoldVertsToAddTo, which the final pass walks.
            var vertexHashedArray = new IwHashArray<IwSSVertex>(vManifoldVertsToAddTo, 20);

            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            for (int i = 0; i < crFaces.Size; i++) {
                
                IwSSFace thisFace = crFaces[i];
                bool isTVertexFace = false;

                // Read from the face pass above, so the face attributes must already be set.
                if (thisFace.Attribute.m_eFaceType == IwSSFaceType.TVertexFace) {
                    isTVertexFace = true;
                }

                thisFace.GetSSEdges(pEdges);
                
                for (int j = 0; j < pEdges.Size; ++j) {

                    // Default attribute is applied to all.
                    IwSSEdge thisEdge = pEdges[j];
                    IwPolyEdge polyEdge = thisEdge.ControlMeshParent as IwPolyEdge;
                    IwPolyEdge ccwpolyEdge = polyEdge != null ? polyEdge.Radial : null;
                    thisEdge.Attribute = IwSSEvaluator.InteriorQuadEdgeAttribute;

                    bool has_crease = false;
                    double theta = 0.0;
                    bool constraint = false;

                    // A crease is looked for on the edge and on its radial. When both report one,
                    // the radial's theta is kept.
                    if (polyEdge != null) {
                        if (polyEdge.IsSubDCrease(out theta)) {
                            has_crease = true;
                        } 
                    }

                    if (ccwpolyEdge != null) {
                        double radialTheta;
                        if (ccwpolyEdge.IsSubDCrease(out radialTheta)) {
                            has_crease = true;
                            theta = radialTheta;
                        }
                    }

                    // A crease weaker than 100 is treated as a constraint, not a crease. For
                    // example, theta 60 makes the edge a boundary through SetBoundaryEdges with
                    // strength 60, and the edge's own sharpness stays unset.
                    if (has_crease && theta < 100) {
                        constraint = true;
                        has_crease = false;
                    }

                    // Only full creases (theta 100 or more) reach the assignment below. Exactly
                    // 100 maps to the top level, 10, and other values are divided by the crease
                    // interval.
                    double sharpness = theta / IwSSExec.CreaseSubdivisionInterval;

                    if (theta == 100) {
                        sharpness = 10;
                    }

                    if (has_crease) {
                        thisEdge.sharpness = sharpness;
                    }

                    bool addedStartVertex = vertexHashedArray.AddUnique(thisEdge.StartVertex);
                    bool addedEndVertex = vertexHashedArray.AddUnique(thisEdge.EndVertex);

                    IwSSVertex startVertex = thisEdge.StartVertex;
                    // Edges without a mate, full creases and constraints are all marked as planar
                    // boundaries. A constraint is then re-marked through SetBoundaryEdges with its
                    // own strength.
                    if (thisEdge.Mate == null || has_crease || constraint) {
                        thisEdge.Attribute = IwSSEvaluator.PlanarBoundaryAttribute;
                        AssignVertexAttribute(startVertex, IwSSEvaluator.PlanarBoundaryVertexAttribute);

                        if (constraint) {
                            IwTArray<IwSSEdge> constraintEdges = new IwTArray<IwSSEdge>();
                            constraintEdges.Add(thisEdge);
                            SetBoundaryEdges(constraintEdges, theta, 0);
                        }

                        IwPolyVertex polyVertex = startVertex.ControlMeshParent as IwPolyVertex;
                        if (polyVertex != null) {

                            // Counts the full creases among the poly edges starting at this
                            // vertex, looking at each edge or, failing that, its radial. Reading
                            // into theta overwrites it, but theta is not used again for this edge.
                            polyVertex.GetStartingPolyEdges(pEdges2);
                            int fullCreaseCount = 0;
                            foreach (IwPolyEdge thisPolyEdge in pEdges2) {
                                if (thisPolyEdge.IsSubDCrease(out theta)) {
                                    if (theta >= 100) {
                                        ++fullCreaseCount;
                                    }
                                } else  {
                                    IwPolyEdge radial = thisPolyEdge.Radial;

                                    if (radial != null) { 
                                        if (radial.IsSubDCrease(out theta) && theta >= 100) {
                                            ++fullCreaseCount;
                                        } 
                                    }
                                
                                }
                            }

                            // One full crease makes a dart. Three, or a subdivision corner, make a
                            // corner, which is assigned second so that it wins. With two, the
                            // vertex keeps the planar boundary attribute.
                            if (fullCreaseCount == 1) {
                                AssignVertexAttribute(startVertex, IwSSEvaluator.DartVertexAttribute);
                            }
                            if (fullCreaseCount == 3 || polyVertex.IsSubDCorner) {
                                AssignVertexAttribute(startVertex, IwSSEvaluator.CornerVertexAttribute);
                            }
                        }
                    }
                    else {
                        // Interior edge: the attribute depends on the face types on both sides.
                        IwSSFace mateFace = thisEdge.Mate.m_pFace;
                        IwSSFaceType thisFaceType = thisFace.m_pAttr.m_eFaceType;
                        IwSSFaceType mateFaceType = mateFace.m_pAttr.m_eFaceType;
                        // Clearing an interior attribute lets AssignVertexAttribute take the new
                        // one through its null branch.
                        if (startVertex.Attribute == IwSSEvaluator.InteriorQuadVertexAttribute || startVertex.Attribute == IwSSEvaluator.InteriorTriVertexAttribute) {
                            // Allow them to be set
                            startVertex.Attribute = null;
                        }

                        // Quad pairs and tri pairs stay interior. Any planar side, and then any
                        // n-sided side, takes precedence next. Every other mix gets the tri/quad
                        // boundary on both ends; for example, a T-vertex face next to a quad lands
                        // there.
                        if (thisFaceType == IwSSFaceType.Quad && mateFaceType == IwSSFaceType.Quad) {
                            thisEdge.Attribute = IwSSEvaluator.InteriorQuadEdgeAttribute;
                            AssignVertexAttribute(startVertex, IwSSEvaluator.InteriorQuadVertexAttribute);
                        } else if (thisFaceType == IwSSFaceType.Tri && mateFaceType == IwSSFaceType.Tri) {
                            thisEdge.Attribute = IwSSEvaluator.InteriorTriEdgeAttribute;
                            AssignVertexAttribute(startVertex, IwSSEvaluator.InteriorTriVertexAttribute);
                        } else if (thisFaceType == IwSSFaceType.Planar || mateFaceType == IwSSFaceType.Planar) {
                            thisEdge.Attribute = IwSSEvaluator.PlanarBoundaryAttribute;
                            AssignVertexAttribute(startVertex, IwSSEvaluator.PlanarBoundaryVertexAttribute);
                            AssignVertexAttribute(thisEdge.EndVertex, IwSSEvaluator.PlanarBoundaryVertexAttribute);
                        } else if (thisFaceType == IwSSFaceType.NSided || mateFaceType == IwSSFaceType.NSided) {
                            thisEdge.Attribute = IwSSEvaluator.InteriorQuadEdgeAttribute;
                            AssignVertexAttribute(startVertex, IwSSEvaluator.InteriorQuadVertexAttribute);
                        } else {
                            thisEdge.Attribute = IwSSEvaluator.TriQuadBoundaryAttribute;
                            AssignVertexAttribute(startVertex, IwSSEvaluator.TriQuadBoundaryVertexAttribute);
                            AssignVertexAttribute(thisEdge.EndVertex, IwSSEvaluator.TriQuadBoundaryVertexAttribute);
                        }
                    }

                    // A start vertex of a T-vertex face becomes a T vertex when it has valence 3,
                    // is not a lamina vertex, and touches one five-sided face and two four-sided
                    // faces.
                    if (isTVertexFace) {

                        IwPolyVertex polyVertex = startVertex.ControlMeshParent as IwPolyVertex;
                        if (polyVertex != null) {
                            if (polyVertex.ComputeValence() == 3) {
                                if (!polyVertex.IsLaminaVertex()) {
                                    polyVertex.GetPolyFaces(polyFaces);
                                    int triFaces = 0;
                                    int quadFaces = 0;
                                    foreach (IwPolyFace polyFace in polyFaces) {
                                        int sides = polyFace.GetNumberOfPolyEdges();
                                        if (sides == 4) {
                                            quadFaces++;
                                        }

                                        if (sides == 5) {
                                            triFaces++;
                                        }
                                    }

                                    if (triFaces == 1 && quadFaces == 2) {
                                        AssignVertexAttribute(startVertex, IwSSEvaluator.TVertexAttribute);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Final pass over every collected endpoint: it sets sharpness from the vertex's own
            // crease, then from constraint attributes.
            foreach (IwSSVertex thisVertex in vManifoldVertsToAddTo) {

                IwPolyVertex polyVertex = thisVertex.ControlMeshParent as IwPolyVertex;
                if (polyVertex != null) {
                    double theta80;
                    // Same scale as for edges: theta 100 or more gives 10, otherwise theta is
                    // divided by the crease interval.
                    if (polyVertex.IsSubDCrease(out theta80)) {
                        if (theta80 >= 100) {
                            thisVertex.sharpness = 10;
                        } else {
                            thisVertex.sharpness = theta80 / IwSSExec.CreaseSubdivisionInterval;
                        }
                    }
                }

                if (polyVertex != null) {
                    int countBCI = 0;
                    // Counts the edges at the vertex that carry the attribute with id 325, when
                    // the vertex carries it too. An edge counts only if it is non-manifold or
                    // starts at this vertex. Exactly one such edge gives the vertex full
                    // sharpness, replacing any crease value set above.
                    if (polyVertex.FindAttribute(325) is BrepConstraintAttribute) {
                        polyVertex.GetPolyEdges(pEdges2);
                        foreach (IwPolyEdge thisPolyEdge in pEdges2) {
                            if (thisPolyEdge.FindAttribute(325) is BrepConstraintAttribute) {
                                if (!thisPolyEdge.IsManifold() || thisPolyEdge.StartVertex == polyVertex) {
                                    ++countBCI;
                                }
                            }
                        }
                    }

                    if (countBCI == 1) {
                        thisVertex.sharpness = 10;
                    }
                }
            }
        }


        /// <summary>
        /// Marks the given edges and their mates as boundary edges of the given strength. It then
        /// reclassifies both endpoints of each by counting the full-strength boundary edges around
        /// them.
        /// </summary>
        public virtual void SetBoundaryEdges(IwTArray<IwSSEdge> crBoundaryEdges, double creaseStrength, int lLevelOff = 0) {
            IwSSEdgeAttr boundaryEdgeAttribute = IwSSEvaluator.BoundaryEdgeAttribute;
            IwSSVertexAttr cornerVertexAttribute = IwSSEvaluator.CornerVertexAttribute;
            IwSSVertexAttr dartVertexAttribute = IwSSEvaluator.DartVertexAttribute;

            // If the offset is non-zero, the crease is not full strength, or the shared
            // attribute's strength differs from the requested one.
            if (lLevelOff != 0 || creaseStrength != 100.0 || boundaryEdgeAttribute.CreaseStrength != creaseStrength) {
                // Defines a new boundary edge attribute with that crease strength
                // and the vertex attributes associated with it.
                boundaryEdgeAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.Boundary, IwSSEvaluator.CreaseVertexAttribute, creaseStrength);
                boundaryEdgeAttribute.LevelOff = lLevelOff;

                boundaryEdgeAttribute.m_pNewVertexAttr = new IwSSVertexAttr(this, IwSSVertexType.Crease, creaseStrength);
                boundaryEdgeAttribute.m_pNewVertexAttr.LevelOff = lLevelOff;
                cornerVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.Corner, creaseStrength);
                cornerVertexAttribute.LevelOff = lLevelOff;
                dartVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.Dart, creaseStrength);
                dartVertexAttribute.LevelOff = lLevelOff;

                m_vOtherAttrs.Add(boundaryEdgeAttribute);
                m_vOtherAttrs.Add(boundaryEdgeAttribute.m_pNewVertexAttr);
                m_vOtherAttrs.Add(cornerVertexAttribute);
                m_vOtherAttrs.Add(dartVertexAttribute);
            }

            // Vertex attribute given to a vertex that has exactly two full-strength boundary
            // edges.
            IwSSVertexAttr interiorEdgeVertex = boundaryEdgeAttribute.m_pNewVertexAttr;

            // Same scale as elsewhere: strength 100 gives 10, other strengths are divided by the
            // crease interval.
            double sharpness = creaseStrength / IwSSExec.CreaseSubdivisionInterval; 
            if (creaseStrength == 100.0) {
                sharpness = 10.0;
            }

            IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>(); 
              
            // Sets the sharpness and attribute on the edges and their mates.
            for (int i = 0; i < crBoundaryEdges.Size; ++i) {
                IwSSEdge thisEdge = crBoundaryEdges[i];
                thisEdge.sharpness = sharpness;
                edges.Add(thisEdge);
                thisEdge.Attribute = boundaryEdgeAttribute;
                if (thisEdge.Mate != null) {
                    edges.Add(thisEdge.Mate);
                    thisEdge.Mate.Attribute = boundaryEdgeAttribute;
                }
            }

            IwTArray<IwSSEdge> pEdges = new IwTArray<IwSSEdge>();
            for (int edgeIndex = 0; edgeIndex < edges.Size; ++edgeIndex) {
                IwSSEdge thisEdge = edges[edgeIndex];
                IwSSVertex thisVertex = thisEdge.StartVertex;

                // This loop goes through all of the edges on this vertex. It counts the boundary edges that have
                // a CreaseStrength of 100. If there is one, it assigns the Dart attribute, if there are two it assigns
                // the attribute for a crease vertex, and if there are more, it assigns the attribute for a corner vertex.
                for (int pointCount = 0; pointCount < 2; ++pointCount) {
                    if (pointCount == 1) {
                        thisVertex = thisEdge.EndVertex;
                    }

                    // pEdges is refilled for each endpoint. Shared endpoints are visited more than
                    // once but get the same count each time.
                    thisVertex.GetEdgesStartingHere(pEdges); // Find edges starting here.
                    int countOfETypeDart = 0;
                    for (int edgesCount = 0; edgesCount < pEdges.Size; ++edgesCount) {
                        IwSSEdgeAttr pEdge1Attr = pEdges[edgesCount].Attribute;
                        if (pEdge1Attr != null) {
                            if (pEdge1Attr.EdgeType == IwSSEdgeType.Boundary) {
                                if (pEdge1Attr.CreaseStrength == 100.0) {
                                    ++countOfETypeDart;
                                }
                            }
                        }
                    }

                    if (countOfETypeDart == 1) {
                        thisVertex.Attribute = dartVertexAttribute;
                    } else if (countOfETypeDart == 2) {
                        thisVertex.Attribute = interiorEdgeVertex;
                    } else if (countOfETypeDart > 2) {
                        thisVertex.Attribute = cornerVertexAttribute;
                    }
                }
            }
        }


        /// <summary>
        /// Gives every listed vertex a corner attribute. The shared one is used when the level
        /// offset is 0, and in that case creaseStrength is not used. Any other offset builds one
        /// new attribute with that strength, shared by all the listed vertices.
        /// </summary>
        public virtual void SetCornerVertices(IwTArray<IwSSVertex> crCornerVertices, double creaseStrength, int lLevelOff = 0) {
            IwSSVertexAttr attribute = IwSSEvaluator.CornerVertexAttribute;

            if (lLevelOff != 0) {
                attribute = new IwSSVertexAttr(this, IwSSVertexType.Corner, creaseStrength);
                attribute.LevelOff = lLevelOff;
            }

            for (int i = 0; i < crCornerVertices.Size; ++i) {
                crCornerVertices[i].Attribute = attribute;
            }
        }
    }
}
