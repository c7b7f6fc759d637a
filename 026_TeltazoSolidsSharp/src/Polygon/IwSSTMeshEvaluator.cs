/*
 * Replaces the base evaluator's updated and limit positions around T-vertices and T-faces with
 * fixed-weight masks built from nearby half-edges. FindTEdges picks at most one qualifying
 * half-edge per T-face, once per instance, and every later pass starts from that set.
 * SetupForSmoothingBeforeSplit fills vertex-keyed and edge-keyed tables for the given level,
 * SetupForSmoothingAfterSplit moves the edge-keyed values onto vertices reached from those edges,
 * and ComputeUpdatedVertexPoint returns them instead of the base rule.
 * ComputeSpecialPointsOnLimitSurface separately fills the table that EvaluatePointOnLimit prefers,
 * and SetupDefaultAttributes marks T-faces, T-vertices and corners.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Every insertion into the tables below is guarded by ContainsKey, so within one fill the
    /// first mask that reaches a key wins and later values for the same key are dropped. Call order
    /// matters: SetupForSmoothingBeforeSplit must run before SetupForSmoothingAfterSplit for the
    /// edge tables to be moved, and m_setTEdges must be filled before
    /// ComputeSpecialPointsOnLimitSurface iterates it.
    /// </summary>
    public class IwSSTMeshEvaluator : IwSSPIXARCatmulClarkLoopEvaluator
    {
        /// <summary>
        /// Vertex-keyed results of the 36/6/1-over-64 masks plus the values moved in by
        /// SetupForSmoothingAfterSplit. Cleared at the start of every SetupForSmoothingBeforeSplit
        /// and read by ComputeUpdatedVertexPoint, so a vertex absent here gets the base class's
        /// updated point.
        /// </summary>
        private Dictionary<IwSSVertex, IwVector3d> m_limitPointOfNewVertexOrientationPerturbation = new Dictionary<IwSSVertex, IwVector3d>();
        /// <summary>
        /// Edge-keyed results of the two-endpoint masks, with weights over 16 or over 9.
        /// SetupForSmoothingBeforeSplit does not clear it; SetupForSmoothingAfterSplit copies each
        /// value to the key edge's EndVertex as read at that call and then empties the table.
        /// </summary>
        private Dictionary<IwSSEdge, IwVector3d> m_limitPointOfNewEdgeOrientationPerturbation = new Dictionary<IwSSEdge, IwVector3d>();
        /// <summary>
        /// Edge-keyed values that SetupForSmoothingAfterSplit assigns to the EndVertex of the key
        /// edge's m_CCWE edge, not to the key's own end. They come from the level 1 inline mask and
        /// from the MaterialEdge-on-template-boundary mask, and the table is emptied after the
        /// move.
        /// </summary>
        private Dictionary<IwSSEdge, IwVector3d> m_limitPointOfExtraordinaryEdgeOrientationPerturbation = new Dictionary<IwSSEdge, IwVector3d>();
        /// <summary>
        /// Vertex-keyed limit positions from the 16/4/1-over-36 masks. Cleared at the start of each
        /// ComputeSpecialPointsOnLimitSurface and consulted first by EvaluatePointOnLimit.
        /// </summary>
        private Dictionary<IwSSVertex, IwVector3d> m_limitPointOfNewVertex = new Dictionary<IwSSVertex, IwVector3d>();
        /// <summary>
        /// Half-edges chosen by FindTEdges, at most one per T-face. It stays null until FindTEdges
        /// runs and is never reset afterwards, so one instance keeps the set from the first brep it
        /// scanned.
        /// </summary>
        private HashSet<IwSSEdge> m_setTEdges;
        public IwSSTMeshEvaluator()
            : base()
        {
        }

        /// <summary>
        /// Looks up the vertex in the table filled by ComputeSpecialPointsOnLimitSurface. Any
        /// vertex not stored there, including one whose mask returned early on a missing mate,
        /// falls through to the base class's limit point.
        /// </summary>
        public override IwVector3d EvaluatePointOnLimit(IwSSVertex vertex)
        {
            if (!m_limitPointOfNewVertex.ContainsKey(vertex))
                return base.EvaluatePointOnLimit(vertex);
            return m_limitPointOfNewVertex[vertex];
        }

        /// <summary>
        /// Computes a limit position with 16/4/1 weights, centred on pBaseNextEdge.EndVertex
        /// (reached through the given edge's m_CWE), and stores it under pBaseEdge.StartVertex in
        /// m_limitPointOfNewVertex. In the ring of outgoing edges, each end point takes weight 4
        /// and the point one m_CCWE step further takes weight 1. Two closing terms, reached through
        /// pBaseBaseEdge and the mate of pBaseNextEdge, complete the mask.
        /// </summary>
        private void add_PointOnLimit_newFaceVertex_TNURMS(IwSSEdge pBaseEdge)
        {
            IwSSEdge pBaseNextEdge = pBaseEdge.m_CWE; if (pBaseNextEdge.m_mateEdge == null) return;
            IwSSEdge pBaseBaseEdge = pBaseNextEdge.m_CWE;
            IwVector3d limitPosition = 16.0 * pBaseNextEdge.EndPoint;

            IwTArray<IwSSEdge> llEdges = new IwTArray<IwSSEdge>();
            pBaseNextEdge.EndVertex.GetEdgesStartingHere(llEdges);
            foreach (IwSSEdge pEdge in llEdges)
            {
                // A single outgoing edge without a mate abandons the whole mask. No entry is
                // stored, and EvaluatePointOnLimit falls back to the base class for that vertex.
                if (pEdge.m_mateEdge == null)
                    return;

                // An edge contributes only when both its own face and its mate's face differ from
                // pBaseEdge.Face; each edge that passes adds 4 + 1 = 5 to the weight total.
                if (pEdge.Face != pBaseEdge.Face)
                {
                    if (pEdge.m_mateEdge.Face != pBaseEdge.Face)
                    {
                        limitPosition += 4.0 * pEdge.EndPoint + pEdge.m_CCWE.EndPoint;
                    }
                }
            }

            limitPosition += 4.0 * pBaseBaseEdge.StartPoint + pBaseNextEdge.m_mateEdge.m_CCWE.EndPoint;

            // The divisor is n(n + 5) with n fixed at 4, that is 4 · 9 = 36, matching a centre
            // weight of n² = 16.
            int n = 4;
            limitPosition = limitPosition / (n * (n + 5));

            // The first mask to reach a vertex keeps it; a later call for the same vertex in the
            // same pass computes its value and discards it.
            if (!m_limitPointOfNewVertex.ContainsKey(pBaseEdge.StartVertex))
                m_limitPointOfNewVertex.Add(pBaseEdge.StartVertex, limitPosition);

            return;

        }

        /// <summary>
        /// Builds a limit position for pBaseEdge.StartVertex from a fixed nine-term mask. The mask
        /// mixes mesh points with points sampled on neighbouring edges (midpoints and the 0.25 and
        /// 0.75 parameters), reached through a chain of mates. Each mate on the chain is checked
        /// before use, and any missing one returns without storing anything.
        /// </summary>
        private void add_PointOnLimit_newFaceVertex_TgHalfEdge1(IwSSEdge pBaseEdge)
        {
            IwSSEdge pBaseBaseEdge = pBaseEdge.m_CCWE.m_CCWE;

            if (pBaseEdge.m_mateEdge == null) return;
            if (pBaseEdge.m_CWE.m_mateEdge == null) return;

            IwSSEdge pM_baseEdge = pBaseEdge.m_mateEdge.m_CCWE;
            IwVector3d oneNMid = pBaseEdge.m_CWE.m_mateEdge.m_CWE.MidPoint;
            IwVector3d otherNMid = pM_baseEdge.MidPoint;

            if (pM_baseEdge.m_mateEdge == null) return;
            IwSSEdge pM_otherEdge = pM_baseEdge.m_mateEdge.m_CWE;

            if (pM_otherEdge.m_mateEdge == null) return;

            if (pM_otherEdge.m_CWE.m_mateEdge == null) return;

            IwSSEdge pM_otherBaseEdge = pM_otherEdge.m_mateEdge.m_CCWE;

            // Two of the weight-1 terms are samples taken by Evaluate at parameters 0.75 and 0.25
            // on edges reached via pM_otherEdge, not vertex positions.
            IwVector3d otherNMidMid = pM_otherEdge.m_CWE.m_mateEdge.m_CWE.Evaluate(0.75);
            IwVector3d nextNMidMid = pM_otherBaseEdge.Evaluate(0.25);

            // The centre has weight 16, four terms have weight 4 and four have weight 1: 16 + 16 +
            // 4 = 36, equal to the divisor below, so the weights sum to one.
            IwVector3d limitPosition = 16.0 * pBaseEdge.StartPoint + 4.0 * pBaseBaseEdge.StartPoint + pBaseBaseEdge.EndPoint
                + 4.0 * oneNMid + otherNMidMid + 4.0 * pM_otherEdge.StartPoint + nextNMidMid
                + 4.0 * otherNMid + pBaseBaseEdge.m_CWE.StartPoint;
            int n = 4;
            limitPosition /= n * (n + 5.0);

            if (!m_limitPointOfNewVertex.ContainsKey(pBaseEdge.StartVertex))
                m_limitPointOfNewVertex.Add(pBaseEdge.StartVertex, limitPosition);
        }

        /// <summary>
        /// Computes the 16/4/1 limit position for pBaseEdge.StartVertex from the centre's own
        /// outgoing edges plus two closing pairs. Each pair uses a midpoint on an edge reached
        /// through the mate of the m_CCWE edge or of the second m_CCWE edge. The other mate lookups
        /// only decide whether a result is stored: when any is missing, the method returns first.
        /// </summary>
        private void add_PointOnLimit_newFaceVertex_TgHalfEdge2(IwSSEdge pBaseEdge)
        {
            IwTArray<IwSSEdge> llEdges = new IwTArray<IwSSEdge>();

            if (pBaseEdge.m_CCWE.m_CCWE.m_mateEdge == null) return;
            IwSSEdge pM_baseBaseEdge = pBaseEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE;
            IwVector3d nextNMid = pM_baseBaseEdge.MidPoint;

            if (pBaseEdge.m_CCWE.m_mateEdge == null) return;
            IwSSEdge pM_baseEdge = pBaseEdge.m_CCWE.m_mateEdge.m_CWE;
            IwVector3d otherNMid = pM_baseEdge.MidPoint;

            IwSSEdge pBaseBaseEdge = pBaseEdge.m_CCWE.m_CCWE;
            IwSSEdge pM_otherEdge = pM_baseEdge.m_mateEdge;


            // Returning here and at the next check means the point is stored only when the mate of
            // pM_baseEdge exists and so does the mate of that mate's second m_CCWE edge.
            if (pM_baseEdge.m_mateEdge == null)
                return;

            IwSSEdge pM_otherBaseEdge = pM_otherEdge.m_CCWE.m_CCWE;

            if (pM_otherEdge.m_CCWE.m_CCWE.m_mateEdge == null)
                return;

            IwVector3d otherNMidMid = pM_otherEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE.MidPoint;

            IwVector3d limitPosition = 16.0 * pBaseEdge.StartPoint;

            pBaseEdge.StartVertex.GetEdgesStartingHere(llEdges);
            foreach (IwSSEdge pEdge in llEdges)
            {
                // Only edges lying on pBaseEdge's own face are left out. Unlike
                // newFaceVertex_TNURMS, an edge whose mate is on that face still contributes.
                if (pEdge.m_pFace != pBaseEdge.m_pFace)
                {
                    limitPosition += 4.0 * pEdge.EndPoint;
                    limitPosition += pEdge.m_CCWE.EndPoint;
                }
            }
            // Two weight-4 mesh points are each paired with a weight-1 midpoint:
            // pBaseEdge.EndPoint with otherNMid, and pM_baseBaseEdge.StartPoint with nextNMid.
            limitPosition += 4.0 * pBaseEdge.EndPoint + otherNMid;
            limitPosition += 4.0 * pM_baseBaseEdge.StartPoint + nextNMid;

            int n = 4;
            limitPosition = limitPosition / (n * (n + 5.0));

            if (!m_limitPointOfNewVertex.ContainsKey(pBaseEdge.StartVertex))
                m_limitPointOfNewVertex.Add(pBaseEdge.StartVertex, limitPosition);
        }

        /// <summary>
        /// Computes an updated position for primaryEdge.EndVertex with 36/6/1 weights over 64 and
        /// stores it in the orientation-perturbation vertex table. The ring comes from edges that
        /// leave the end vertex off primaryEdge's face. The closing pair is the midpoint across the
        /// mate of the m_CCWE edge plus the start of the second m_CCWE edge. That mate is read
        /// before any check, so the m_CCWE edge is expected to have one.
        /// </summary>
        private void add_PointOnLimit_newFaceVertex_extraordinaryFaceVertex_orientationPerturbation(IwSSEdge primaryEdge)
        {
            IwSSEdge fourthTg2Info = primaryEdge.m_CCWE.m_CCWE;
            IwVector3d centerMateCenter = primaryEdge.m_CCWE.m_mateEdge.m_CWE.MidPoint;
            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();

            IwVector3d limitPosition = 36.0 * primaryEdge.EndPoint;

            IwSSVertex pEdgeEnd = primaryEdge.EndVertex;
            pEdgeEnd.GetEdgesStartingHere(tmpEdges);
            foreach (var pEdge in tmpEdges)
            {
                if (pEdge.m_pFace != primaryEdge.m_pFace)
                {
                    limitPosition += 6.0 * pEdge.EndPoint;
                    limitPosition += pEdge.m_CCWE.EndPoint;
                }
            }

            limitPosition += 6.0 * centerMateCenter + fourthTg2Info.StartPoint;

            // Each passing ring edge adds 6 + 1 = 7; with three of them plus the closing pair the
            // total is 36 + 4 · 7 = 64, the divisor.
            limitPosition /= 64.0;
            if (!m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(pEdgeEnd))
                m_limitPointOfNewVertexOrientationPerturbation.Add(pEdgeEnd, limitPosition);
        }

        /// <summary>
        /// Uses the same traversal as the orientation-perturbation variant above, but with 16/4/1
        /// weights over n(n + 5) = 36. The result goes into m_limitPointOfNewVertex, which
        /// EvaluatePointOnLimit reads, rather than into the perturbation table.
        /// </summary>
        private void add_PointOnLimit_newFaceVertex_extraordinaryFaceVertexOnTemplateBoundary_orientationPerturbation(IwSSEdge primaryEdge)
        {
            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();
            IwSSEdge fourthTg2Info = primaryEdge.m_CCWE.m_CCWE;
            IwVector3d centerMateCenter = primaryEdge.m_CCWE.m_mateEdge.m_CWE.MidPoint;

            IwVector3d limitPosition = 16.0 * primaryEdge.EndPoint;

            primaryEdge.EndVertex.GetEdgesStartingHere(tmpEdges);
            foreach (var pEdge in tmpEdges)
            {
                if (pEdge.m_pFace != primaryEdge.m_pFace)
                {
                    limitPosition += 4.0 * pEdge.EndPoint;
                    limitPosition += pEdge.m_CCWE.EndPoint;
                }
            }

            limitPosition += 4.0 * centerMateCenter + fourthTg2Info.StartPoint;

            int n = 4;
            limitPosition = limitPosition / (n * (n + 5));

            if (!m_limitPointOfNewVertex.ContainsKey(primaryEdge.EndVertex))
                m_limitPointOfNewVertex.Add(primaryEdge.EndVertex, limitPosition);
        }

        /// <summary>
        /// Computes the 16/4/1 limit position for the start of primaryEdge.m_CWE. Ring edges must
        /// leave that vertex with neither their own face nor their mate's face being primaryEdge's
        /// face. Two closing pairs follow: one built across the mate of the second m_CCWE edge (a
        /// midpoint and an end point), and one from primaryEdge's start and that second edge's
        /// start. Those mates are read directly, so they are expected to exist.
        /// </summary>
        private void add_PointOnLimit_newFaceVertex_extraordinaryFaceVertex_continous(IwSSEdge primaryEdge)
        {
            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();

            IwSSEdge firstTg2Info = primaryEdge.m_CWE;

            IwSSEdge fourthTg2Info = primaryEdge.m_CCWE.m_CCWE;
            IwVector3d fourtMateCenter = primaryEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE.MidPoint;


            IwVector3d limitPosition = 16.0 * firstTg2Info.StartPoint;

            firstTg2Info.StartVertex.GetEdgesStartingHere(tmpEdges);
            foreach (var pEdge in tmpEdges)
            {
                if (pEdge.m_pFace != primaryEdge.m_pFace)
                {
                    if (pEdge.m_mateEdge.m_pFace != primaryEdge.m_pFace)
                    {
                        limitPosition += 4.0 * pEdge.EndPoint;
                        limitPosition += pEdge.m_CCWE.EndPoint;
                    }
                }
            }

            // Weight 4 goes to the midpoint found across the mate of the second m_CCWE edge, and
            // weight 1 to the end of that mate's m_CCWE edge.
            limitPosition += 4.0 * fourtMateCenter + fourthTg2Info.m_mateEdge.m_CCWE.EndPoint;
            limitPosition += 4.0 * primaryEdge.StartPoint + fourthTg2Info.StartPoint;

            int n = 4;
            limitPosition = limitPosition / (n * (n + 5));

            if (!m_limitPointOfNewVertex.ContainsKey(firstTg2Info.StartVertex))
                m_limitPointOfNewVertex.Add(firstTg2Info.StartVertex, limitPosition);
        }

        /// <summary>
        /// Computes the 16/4/1 limit position for primaryEdge.EndVertex from its outgoing edges. It
        /// leaves out the reverse of primaryEdge and the edge whose mate is the m_CWE of
        /// primaryEdge's mate. The remaining terms come from walking across primaryEdge's mate. Any
        /// outgoing edge without a mate, or a primaryEdge without a mate, abandons the mask.
        /// </summary>
        private void add_PointOnLimit_newFaceVertexOnTemplateBoundary_regularFaceVertex_continous(IwSSEdge primaryEdge)
        {

            IwVector3d limitPosition = 16.0 * primaryEdge.EndPoint;
            IwTArray<IwSSEdge> llEdges = new IwTArray<IwSSEdge>();
            primaryEdge.EndVertex.GetEdgesStartingHere(llEdges);
            foreach (IwSSEdge pEdge in llEdges)
            {
                if (pEdge.m_mateEdge == null)
                    return;

                // The mate check on primaryEdge sits inside this branch, so it runs only once some
                // outgoing edge is not the reverse of primaryEdge.
                if (pEdge.m_mateEdge != primaryEdge)
                {
                    if (primaryEdge.m_mateEdge == null)
                        return;

                    if (pEdge.m_mateEdge != primaryEdge.m_mateEdge.m_CWE)
                        limitPosition += 4.0 * pEdge.EndPoint + pEdge.m_CCWE.EndPoint;
                }
            }

            // Closing terms: primaryEdge's start (weight 4) with the start of its mate's m_CWE
            // edge (weight 1). Then, across that edge's mate, the m_CCWE edge contributes its
            // midpoint (weight 4) and its end point (weight 1).
            IwSSEdge firstTg2Info = primaryEdge.m_mateEdge.m_CWE;
            limitPosition += 4.0 * primaryEdge.StartPoint + firstTg2Info.StartPoint;

            IwSSEdge thirdTg2Info = firstTg2Info.m_mateEdge.m_CCWE;
            limitPosition += 4.0 * thirdTg2Info.MidPoint + thirdTg2Info.EndPoint;

            int n = 4;
            limitPosition /= (n * (n + 5.0));


            if (!m_limitPointOfNewVertex.ContainsKey(primaryEdge.EndVertex))
                m_limitPointOfNewVertex.Add(primaryEdge.EndVertex, limitPosition);
        }

        /// <summary>
        /// Computes the 16/4/1 limit position for primaryEdge.StartVertex, leaving out the outgoing
        /// edge primaryEdge.m_mateEdge.m_CCWE. The closing pair is the midpoint (weight 4) and end
        /// point (weight 1) of the m_CWE edge across that skipped edge's mate. A missing mate on
        /// any outgoing edge or on primaryEdge returns without storing.
        /// </summary>
        private void add_PointOnLimit_newFaceVertexOnTemplateBoundary_regularFaceVertexOnTemplateBoundary_continous(IwSSEdge primaryEdge)
        {
            IwVector3d limitPosition = 16.0 * primaryEdge.StartPoint;
            IwTArray<IwSSEdge> llEdges = new IwTArray<IwSSEdge>();

            primaryEdge.StartVertex.GetEdgesStartingHere(llEdges);
            foreach (IwSSEdge pEdge in llEdges)
            {
                if (pEdge.m_mateEdge == null)
                    return;

                if (primaryEdge.m_mateEdge == null)
                    return;

                if (pEdge != primaryEdge.m_mateEdge.m_CCWE)
                    limitPosition += 4.0 * pEdge.EndPoint + pEdge.m_CCWE.EndPoint;
            }

            IwSSEdge firstTg2Info = primaryEdge.m_mateEdge.m_CCWE.m_mateEdge.m_CWE;
            limitPosition += 4.0 * firstTg2Info.MidPoint + firstTg2Info.EndPoint;

            int n = 4;
            limitPosition = limitPosition / (n * (n + 5.0));

            if (!m_limitPointOfNewVertex.ContainsKey(primaryEdge.StartVertex))
                m_limitPointOfNewVertex.Add(primaryEdge.StartVertex, limitPosition);
            return;
        }

        /// <summary>
        /// Uses the same walk and filters as newFaceVertex_TNURMS, but with 36/6/1 weights over 64.
        /// The result is written to the orientation-perturbation vertex table that
        /// ComputeUpdatedVertexPoint reads.
        /// </summary>
        private void add_PointOnLimit_TEdge_TNURMS(IwSSEdge pBaseEdge)
        {
            IwSSEdge pBaseNextEdge = pBaseEdge.m_CWE;
            if (pBaseNextEdge.m_mateEdge == null) return;
            IwSSEdge pBaseBaseEdge = pBaseNextEdge.m_CWE;
            IwVector3d limitPosition = 36.0 * pBaseNextEdge.EndPoint;

            IwTArray<IwSSEdge> llEdges = new IwTArray<IwSSEdge>();
            pBaseNextEdge.EndVertex.GetEdgesStartingHere(llEdges);
            foreach (IwSSEdge pEdge in llEdges)
            {
                if (pEdge.m_mateEdge == null)
                    return;

                if (pEdge.Face != pBaseEdge.Face)
                {
                    if (pEdge.m_mateEdge.Face != pBaseEdge.Face)
                    {
                        limitPosition += 6.0 * pEdge.EndPoint + pEdge.m_CCWE.EndPoint;
                    }
                }
            }

            limitPosition += 6.0 * pBaseBaseEdge.StartPoint + pBaseNextEdge.m_mateEdge.m_CCWE.EndPoint;
            // With three outgoing edges passing both face filters, the weights total 36 + 3 · 7 +
            // 7 = 64.
            limitPosition = limitPosition / 64.0;
            if (!m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(pBaseEdge.StartVertex))
                m_limitPointOfNewVertexOrientationPerturbation.Add(pBaseEdge.StartVertex, limitPosition);
        }

        /// <summary>
        /// Counterpart of newFaceVertexOnTemplateBoundary_regularFaceVertex_continous with 36/6/1
        /// weights over 64. It is written to the orientation-perturbation vertex table for
        /// primaryEdge.EndVertex.
        /// </summary>
        private void add_PointOnLimit_TEdgeTemplate_TNURMS(IwSSEdge primaryEdge)
        {
            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();
            IwVector3d limitPosition = 36.0 * primaryEdge.EndPoint;
            primaryEdge.EndVertex.GetEdgesStartingHere(tmpEdges);
            foreach (IwSSEdge pEdge in tmpEdges)
            {
                if (pEdge.m_mateEdge == null)
                    return;

                if (pEdge.m_mateEdge != primaryEdge)
                {
                    if (primaryEdge.m_mateEdge == null)
                        return;

                    if (pEdge.m_mateEdge != primaryEdge.m_mateEdge.m_CWE)
                        limitPosition += 6.0 * pEdge.EndPoint + pEdge.m_CCWE.EndPoint;
                }
            }

            IwSSEdge pSecondCenterEdge = primaryEdge.m_mateEdge.m_CWE;
            limitPosition += 6.0 * primaryEdge.StartPoint + pSecondCenterEdge.StartPoint;

            IwSSEdge thirdTg2Info = pSecondCenterEdge.m_mateEdge.m_CCWE;
            limitPosition += 6.0 * thirdTg2Info.MidPoint + thirdTg2Info.EndPoint;
            limitPosition /= 64.0;

            if (!m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(primaryEdge.EndVertex))
                m_limitPointOfNewVertexOrientationPerturbation.Add(primaryEdge.EndVertex, limitPosition);
        }

        /// <summary>
        /// Counterpart of
        /// newFaceVertexOnTemplateBoundary_regularFaceVertexOnTemplateBoundary_continous with
        /// 36/6/1 weights over 64. It is keyed by primaryEdge.StartVertex in the
        /// orientation-perturbation vertex table.
        /// </summary>
        private void add_PointOnLimit_TEdgeTemplate_inBetween_TNURMS(IwSSEdge primaryEdge)
        {
            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();
            IwVector3d limitPosition = 36.0 * primaryEdge.StartPoint;
            primaryEdge.StartVertex.GetEdgesStartingHere(tmpEdges);
            foreach (IwSSEdge pEdge in tmpEdges)
            {
                if (pEdge.m_mateEdge == null)
                    return;

                if (primaryEdge.m_mateEdge == null)
                    return;

                if (pEdge != primaryEdge.m_mateEdge.m_CCWE)
                    limitPosition += 6.0 * pEdge.EndPoint + pEdge.m_CCWE.EndPoint;
            }

            IwSSEdge pThridTg2Info = primaryEdge.m_mateEdge.m_CCWE.m_mateEdge.m_CWE;
            limitPosition += 6.0 * pThridTg2Info.MidPoint + pThridTg2Info.EndPoint;

            limitPosition /= 64.0;

            if (!m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(primaryEdge.StartVertex))
                m_limitPointOfNewVertexOrientationPerturbation.Add(primaryEdge.StartVertex, limitPosition);
        }

        /// <summary>
        /// Computes a two-endpoint mask for primaryEdge.m_CWE: weight 6 on each end of that edge,
        /// and weight 1 on four points. Two of those points lie around its mate; the others are the
        /// start of the second m_CCWE edge and the midpoint across that edge's mate. The result is
        /// keyed by the edge, so SetupForSmoothingAfterSplit later hands it to that edge's
        /// EndVertex.
        /// </summary>
        private void add_PointOnLimit_oneFaceVertexTOfTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(IwSSEdge primaryEdge)
        {
            IwSSEdge pBaseNextEdge = primaryEdge.m_CCWE.m_CCWE;
            IwVector3d nextMidPosition = primaryEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE.MidPoint;

            IwSSEdge pBaseEdge = primaryEdge.m_CWE;

            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();

            // The weights are 6 + 6 + 4 · 1 = 16, matching the divisor.
            IwVector3d limitPosition = 6.0 * pBaseEdge.StartPoint + 6.0 * pBaseEdge.EndPoint + nextMidPosition
                + pBaseNextEdge.StartPoint + pBaseEdge.m_mateEdge.m_CCWE.EndPoint + pBaseEdge.m_mateEdge.m_CWE.StartPoint;
            limitPosition /= 16.0;

            if (!m_limitPointOfNewEdgeOrientationPerturbation.ContainsKey(pBaseEdge))
                m_limitPointOfNewEdgeOrientationPerturbation.Add(pBaseEdge, limitPosition);

        }

        /// <summary>
        /// Uses the same 6/6/1/1/1/1 mask as above, but on primaryEdge itself. The midpoint is
        /// taken across the mate of primaryEdge.m_CCWE rather than of the second m_CCWE edge, and
        /// the result is keyed by primaryEdge.
        /// </summary>
        private void add_PointOnLimit_oneFaceVertexT_oneRegularFaceVertex_fourTEdgeT_NURMS(IwSSEdge primaryEdge)
        {

            IwSSEdge pBaseNextEdge = primaryEdge.m_CCWE.m_CCWE;
            IwVector3d nextMidPosition = primaryEdge.m_CCWE.m_mateEdge.m_CWE.MidPoint;

            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();

            IwVector3d limitPosition = 6.0 * primaryEdge.StartPoint + 6.0 * primaryEdge.EndPoint + nextMidPosition
                + pBaseNextEdge.StartPoint + primaryEdge.m_mateEdge.m_CCWE.EndPoint + primaryEdge.m_mateEdge.m_CWE.StartPoint;
            limitPosition /= 16.0;

            if (!m_limitPointOfNewEdgeOrientationPerturbation.ContainsKey(primaryEdge))
                m_limitPointOfNewEdgeOrientationPerturbation.Add(primaryEdge, limitPosition);

            return;
        }

        /// <summary>
        /// Two-endpoint mask for primaryEdge.m_CWE. pBaseNextEdge is found by crossing
        /// primaryEdge's mate, taking the m_CCWE edge, crossing its mate and taking m_CWE. Its
        /// start joins the midpoint across the second m_CCWE edge's mate, that edge's start, and
        /// the start of pBaseEdge's mate's m_CWE edge. The weights are 6, 6 and four 1s, totalling
        /// 16.
        /// </summary>
        private void add_PointOnLimit_oneFaceVertexT_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(IwSSEdge primaryEdge)
        {
            // if okay(only one FaceVertexT is associated with pMateEdge)
            IwSSEdge pBaseNextEdge = primaryEdge.m_mateEdge.m_CCWE.m_mateEdge.m_CWE;

            // if okay(only one FaceVertexT is associated with pEdge)
            IwSSEdge pBaseEdge = primaryEdge.m_CWE;

            IwSSEdge centralBaseEdge = primaryEdge.m_CCWE.m_CCWE;

            IwVector3d limitPosition = 6.0 * pBaseEdge.StartPoint + 6.0 * pBaseEdge.EndPoint + centralBaseEdge.m_mateEdge.m_CCWE.MidPoint
                + centralBaseEdge.StartPoint + pBaseEdge.m_mateEdge.m_CWE.StartPoint + pBaseNextEdge.StartPoint;
            limitPosition /= 16.0;

            if (!m_limitPointOfNewEdgeOrientationPerturbation.ContainsKey(pBaseEdge))
                m_limitPointOfNewEdgeOrientationPerturbation.Add(pBaseEdge, limitPosition);

            return;
        }

        /// <summary>
        /// Same as the preceding mask but applied to primaryEdge. The midpoint comes from across
        /// the mate of primaryEdge.m_CCWE. The other weight-1 terms are the second m_CCWE edge's
        /// start, the start of the m_CWE edge of primaryEdge's mate, and pBaseNextEdge's start.
        /// </summary>
        private void add_PointOnLimit_oneFaceVertexT_oneFaceVertexTOfTemplateBoundaryMaterialEdge_fourTEdgeT_NURMS(IwSSEdge primaryEdge)
        {
            IwSSEdge pBaseNextEdge = primaryEdge.m_mateEdge.m_CCWE.m_mateEdge.m_CWE;

            IwSSEdge centralBaseEdge = primaryEdge.m_CCWE.m_CCWE;
            IwVector3d centerMidPosition = primaryEdge.m_CCWE.m_mateEdge.m_CWE.MidPoint;

            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();

            IwVector3d limitPosition = 6.0 * primaryEdge.StartPoint + 6.0 * primaryEdge.EndPoint + centerMidPosition
                + centralBaseEdge.StartPoint + primaryEdge.m_mateEdge.m_CWE.StartPoint + pBaseNextEdge.StartPoint;
            limitPosition /= 16.0;

            if (!m_limitPointOfNewEdgeOrientationPerturbation.ContainsKey(primaryEdge))
                m_limitPointOfNewEdgeOrientationPerturbation.Add(primaryEdge, limitPosition);

            return;
        }

        /// <summary>
        /// Computes a mask on the second m_CCWE edge. Weight 2 goes to its two ends, to the
        /// midpoint across its mate and to primaryEdge's start; weight 0.5 goes to two points
        /// around that mate. 4 · 2 + 2 · 0.5 = 9, the divisor, so the six weights sum to one.
        /// </summary>
        private void add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_fourTEdgeT_NURMS(IwSSEdge primaryEdge)
        {
            IwSSEdge pBaseNextEdge = primaryEdge.m_CCWE.m_CCWE;
            IwVector3d nextMidPosition = primaryEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE.MidPoint;

            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();

            IwVector3d limitPosition = (2.0 * pBaseNextEdge.StartPoint + 2.0 * pBaseNextEdge.EndPoint + 2.0 * nextMidPosition + 2.0 * primaryEdge.StartPoint
                + 0.5 * pBaseNextEdge.m_mateEdge.m_CCWE.EndPoint + 0.5 * pBaseNextEdge.m_mateEdge.m_CWE.StartPoint) / 9.0;
            if (!m_limitPointOfNewEdgeOrientationPerturbation.ContainsKey(pBaseNextEdge))
                m_limitPointOfNewEdgeOrientationPerturbation.Add(pBaseNextEdge, limitPosition);

            return;
        }

        /// <summary>
        /// Applies the same 2/2/2/2/0.5/0.5-over-9 mask to primaryEdge.m_CCWE, with the midpoint
        /// taken across that edge's mate. The result is keyed by primaryEdge.m_CCWE.
        /// </summary>
        private void add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(IwSSEdge primaryEdge)
        {
            IwSSEdge pCenterEdge = primaryEdge.m_CCWE;
            IwVector3d centerMidPosition = primaryEdge.m_CCWE.m_mateEdge.m_CWE.MidPoint;

            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();

            IwVector3d limitPosition = (2.0 * pCenterEdge.StartPoint + 2.0 * pCenterEdge.EndPoint + 2.0 * centerMidPosition + 2.0 * primaryEdge.StartPoint
                + 0.5 * pCenterEdge.m_mateEdge.m_CCWE.EndPoint + 0.5 * pCenterEdge.m_mateEdge.m_CWE.StartPoint) / 9.0;
            if (!m_limitPointOfNewEdgeOrientationPerturbation.ContainsKey(pCenterEdge))
                m_limitPointOfNewEdgeOrientationPerturbation.Add(pCenterEdge, limitPosition);

            return;
        }

        /// <summary>
        /// Computes a 6/6/1/1/1/1-over-16 mask, with weight 6 on primaryEdge's start and on the
        /// start of the second m_CCWE edge. It stores the result in the extraordinary-edge table
        /// under that second edge, so SetupForSmoothingAfterSplit assigns it to the EndVertex of
        /// that edge's m_CCWE. Both mates it reads are checked first, and either one missing
        /// returns without storing.
        /// </summary>
        private void add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundaryMaterialEdge_fourTEdgeT_NURMS(IwSSEdge primaryEdge)
        {
            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();

            if (primaryEdge.m_CCWE.m_CCWE.m_mateEdge == null) return;
            IwVector3d nextMidPosition = primaryEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE.MidPoint;

            if (primaryEdge.m_CCWE.m_mateEdge == null) return;
            IwVector3d centerMidPosition = primaryEdge.m_CCWE.m_mateEdge.m_CWE.MidPoint;

            IwSSEdge pBaseNextEdge = primaryEdge.m_CCWE.m_CCWE;

            IwVector3d limitPosition = (6.0 * primaryEdge.StartPoint + 6.0 * pBaseNextEdge.StartPoint + nextMidPosition + centerMidPosition
                + primaryEdge.EndPoint + primaryEdge.m_CWE.StartPoint) / 16.0;
            if (!m_limitPointOfExtraordinaryEdgeOrientationPerturbation.ContainsKey(pBaseNextEdge))
                m_limitPointOfExtraordinaryEdgeOrientationPerturbation.Add(pBaseNextEdge, limitPosition);

            return;
        }

        /// <summary>
        /// Rebuilds the table EvaluatePointOnLimit reads, applying a fixed set of 16/4/1 masks
        /// around every T-edge according to subdLevel. Level 0 computes the mask inline. Levels 1
        /// to 3 dispatch to the helpers with edges found by mate-and-step hops from each T-edge.
        /// Any other level leaves the table empty after the clear.
        /// </summary>
        public override void ComputeSpecialPointsOnLimitSurface(int subdLevel)
        {
            // Clearing first keeps entries from an earlier level out of this one; vertices left
            // unfilled use the base limit point.
            m_limitPointOfNewVertex.Clear();
            if (subdLevel == 0)
            {
                IwTArray<IwSSEdge> llEdges = new IwTArray<IwSSEdge>();
                // m_setTEdges must already have been filled by FindTEdges, which
                // SetupForSmoothingBeforeSplit calls; if it is still null, this foreach throws.
                foreach (IwSSEdge pEdge in m_setTEdges)
                {
                    IwSSVertex pStartVertex = pEdge.StartVertex;
                    IwSSEdge pBaseNextEdge = pEdge.m_CCWE.m_CCWE;


                    // The average of the two ends of the second m_CCWE edge takes weight 4, and
                    // that edge's end point takes weight 1 after the ring.
                    IwVector3d nextNi_ = (pBaseNextEdge.StartPoint + pBaseNextEdge.EndPoint) / 2.0;
                    pStartVertex.GetEdgesStartingHere(llEdges);
                    int n = 4;
                    // Every outgoing edge of the start vertex contributes, with no face filter.
                    // Worked total: a vertex with three outgoing edges gives 16 + 3 · (4 + 1) + (4
                    // + 1) = 36, the n(n + 5) divisor for n = 4.
                    IwVector3d limitPosition0 = 16.0 * pStartVertex.m_point;
                    foreach (IwSSEdge edge in llEdges)
                    {
                        limitPosition0 += 4.0 * edge.EndPoint + edge.m_CCWE.EndPoint;
                    }
                    limitPosition0 += 4.0 * nextNi_ + pBaseNextEdge.EndPoint;
                    limitPosition0 /= n * (n + 5.0);

                    if (!m_limitPointOfNewVertex.ContainsKey(pStartVertex))
                        m_limitPointOfNewVertex.Add(pStartVertex, limitPosition0);
                }
            }
            // Level 1 runs four helpers per T-edge, all writing this table. newFaceVertex_TNURMS
            // receives the T-edge's second m_CCWE edge; the other three receive the T-edge itself.
            if (subdLevel == 1)
            {
                IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();
                foreach (IwSSEdge pEdge in m_setTEdges)
                {
                    add_PointOnLimit_newFaceVertex_TgHalfEdge2(pEdge);
                    IwSSEdge pBaseNextEdge = pEdge.m_CCWE.m_CCWE;
                    add_PointOnLimit_newFaceVertex_TNURMS(pBaseNextEdge);
                    add_PointOnLimit_newFaceVertex_extraordinaryFaceVertex_continous(pEdge);
                    add_PointOnLimit_newFaceVertex_extraordinaryFaceVertexOnTemplateBoundary_orientationPerturbation(pEdge);
                }
            }
            else if (subdLevel == 2)
            {
                IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();
                // Level 2 runs TgHalfEdge2 on the T-edge and TgHalfEdge1 on its second m_CCWE edge
                // before any check. The continue statements below skip only the masks reached
                // across further mates.
                foreach (IwSSEdge pEdge in m_setTEdges)
                {
                    add_PointOnLimit_newFaceVertex_TgHalfEdge2(pEdge);
                    IwSSEdge pBaseNextEdge = pEdge.m_CCWE.m_CCWE;
                    add_PointOnLimit_newFaceVertex_TgHalfEdge1(pBaseNextEdge);
                    // Both of these mates are read just below, so the T-edge's remaining masks are
                    // skipped when either one is missing.
                    if (pEdge.m_CCWE.m_mateEdge == null || pEdge.m_CCWE.m_CCWE.m_mateEdge == null)
                        continue;
                    IwSSEdge pMateBaseEdge = pEdge.m_CCWE.m_mateEdge.m_CWE;
                    IwSSEdge pMateBaseNextEdge = pEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE;
                    if (pMateBaseEdge.m_mateEdge == null)
                        continue;
                    // pOtherBaseEdge is found by crossing pMateBaseEdge's mate and taking two
                    // m_CCWE steps; newFaceVertex_TNURMS then centres its mask at the end of that
                    // edge's m_CWE.
                    IwSSEdge pOtherBaseEdge = pMateBaseEdge.m_mateEdge.m_CCWE.m_CCWE;
                    add_PointOnLimit_newFaceVertex_TNURMS(pOtherBaseEdge);
                    add_PointOnLimit_newFaceVertex_extraordinaryFaceVertex_continous(pEdge);
                    add_PointOnLimit_newFaceVertex_extraordinaryFaceVertexOnTemplateBoundary_orientationPerturbation(pEdge);
                    add_PointOnLimit_newFaceVertexOnTemplateBoundary_regularFaceVertex_continous(pMateBaseNextEdge);
                    add_PointOnLimit_newFaceVertexOnTemplateBoundary_regularFaceVertexOnTemplateBoundary_continous(pMateBaseEdge);
                }
            }
            else if (subdLevel == 3)
            {
                IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();
                foreach (IwSSEdge pEdge in m_setTEdges)
                {
                    // Level 3 reaches all its edges through unchecked mate hops, so every mate on
                    // those paths is expected to exist.
                    IwSSEdge pBaseNextEdge = pEdge.m_CCWE.m_CCWE;
                    IwSSEdge pBaseEdge = pEdge.m_CWE;

                    IwSSEdge pSixthBaseNextEdge = pEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE;

                    IwSSEdge pMateBaseEdge = pEdge.m_CCWE.m_mateEdge.m_CWE;
                    IwSSEdge pOtherBaseEdge = pMateBaseEdge.m_mateEdge;
                    IwSSEdge pOtherBaseNextEdge = pOtherBaseEdge.m_CCWE.m_CCWE;

                    IwSSEdge pThridBaseNextEdge = pOtherBaseNextEdge.m_mateEdge.m_CCWE;

                    IwSSEdge pThridBaseEdge = pOtherBaseEdge.m_CCWE.m_mateEdge.m_CWE;

                    add_PointOnLimit_newFaceVertex_TgHalfEdge2(pEdge);
                    add_PointOnLimit_newFaceVertex_TgHalfEdge1(pBaseNextEdge);
                    // Each pNextTgEdge is reached from the previous one by crossing its mate,
                    // taking m_CCWE, crossing that mate and taking m_CWE. The first three edges of
                    // the chain get the TgHalfEdge1 mask and the fourth, pNextTgEdge3, gets the
                    // TNURMS mask.
                    IwSSEdge pNextTgEdge1 = pBaseNextEdge.m_mateEdge.m_CCWE.m_mateEdge.m_CWE;
                    add_PointOnLimit_newFaceVertex_TgHalfEdge1(pNextTgEdge1);
                    IwSSEdge pNextTgEdge2 = pNextTgEdge1.m_mateEdge.m_CCWE.m_mateEdge.m_CWE;
                    add_PointOnLimit_newFaceVertex_TgHalfEdge1(pNextTgEdge2);
                    IwSSEdge pNextTgEdge3 = pNextTgEdge2.m_mateEdge.m_CCWE.m_mateEdge.m_CWE;
                    add_PointOnLimit_newFaceVertex_TNURMS(pNextTgEdge3);

                    IwSSEdge pForthMateBaseEdge1 = pNextTgEdge2.m_CWE.m_mateEdge.m_CWE;
                    IwSSEdge pForthMateBaseNextEdge = pNextTgEdge2.m_mateEdge.m_CCWE;

                    add_PointOnLimit_newFaceVertex_extraordinaryFaceVertex_continous(pEdge);
                    add_PointOnLimit_newFaceVertex_extraordinaryFaceVertexOnTemplateBoundary_orientationPerturbation(pEdge);

                    // The two template-boundary masks are applied as pairs to three edge pairs:
                    // the one across the second m_CCWE edge's mate with pMateBaseEdge, the pThrid
                    // pair, and the pair beside pNextTgEdge2.
                    add_PointOnLimit_newFaceVertexOnTemplateBoundary_regularFaceVertex_continous(pSixthBaseNextEdge);
                    add_PointOnLimit_newFaceVertexOnTemplateBoundary_regularFaceVertexOnTemplateBoundary_continous(pMateBaseEdge);
                    add_PointOnLimit_newFaceVertexOnTemplateBoundary_regularFaceVertex_continous(pThridBaseNextEdge);
                    add_PointOnLimit_newFaceVertexOnTemplateBoundary_regularFaceVertexOnTemplateBoundary_continous(pThridBaseEdge);
                    add_PointOnLimit_newFaceVertexOnTemplateBoundary_regularFaceVertex_continous(pForthMateBaseNextEdge);
                    add_PointOnLimit_newFaceVertexOnTemplateBoundary_regularFaceVertexOnTemplateBoundary_continous(pForthMateBaseEdge1);

                }
            }
        }

        /// <summary>
        /// Returns the stored perturbation for vertices recorded by SetupForSmoothingBeforeSplit or
        /// SetupForSmoothingAfterSplit, otherwise the base class's rule. The table stays in force
        /// until the next SetupForSmoothingBeforeSplit clears it.
        /// </summary>
        public override IwVector3d ComputeUpdatedVertexPoint(IwSSVertex vertex)
        {
            if (m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(vertex))
            {
                IwVector3d limitPoint = m_limitPointOfNewVertexOrientationPerturbation[vertex];
                return limitPoint;
            }
            return base.ComputeUpdatedVertexPoint(vertex);
        }

        /// <summary>
        /// For each T-face of the brep, collects the first of its edges that starts at a T-vertex
        /// and has no sharp edge among itself, its m_CWE edge and its mate's m_CCWE edge. A missing
        /// mate counts as not sharp. The scan runs once per instance.
        /// </summary>
        public void FindTEdges(IwSSBrep brep)
        {
            // The early return keeps the set from the first call; a brep passed to a later call is
            // not scanned.
            if (m_setTEdges != null) return;

            m_setTEdges = new HashSet<IwSSEdge>();
            IwTArray<IwSSFace> faces = new IwTArray<IwSSFace>();
            brep.GetSSFaces(faces, false);
            IwTArray<IwTFaceDataNURSS> vDataArray = new IwTArray<IwTFaceDataNURSS>();
            IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();
            IwTArray<IwSSEdge> vEdges = new IwTArray<IwSSEdge>();
            foreach (IwSSFace pFace in faces)
            {
                if (pFace.IsTFace())
                {
                    pFace.GetSSEdges(edges);
                    foreach (IwSSEdge pEdge in edges)
                    {
                        if (pEdge.StartVertex.IsTVertex())
                        {
                            if (!pEdge.IsSharp(false))
                            {
                                if (!pEdge.m_CWE.IsSharp(false))
                                {
                                    IwSSEdge pMateEdge = pEdge.m_mateEdge;
                                    if (pMateEdge == null || !pMateEdge.m_CCWE.IsSharp(false))
                                    {
                                        // The break ends the scan of this face, so each T-face
                                        // adds at most one edge, the first qualifying one in
                                        // GetSSEdges order; the HashSet ignores a repeated edge.
                                        bool p = m_setTEdges.Add(pEdge);
                                        break;
                                    }
                                }
                            }
                        }

                    }
                }

            }

        }

        /// <summary>
        /// The 36/6/1-over-64 version of TgHalfEdge2, writing to the orientation-perturbation
        /// vertex table. It has the same mate checks, which only decide whether anything is stored.
        /// </summary>
        private void add_PointOnLimit_newFaceVertex_TgHalfEdge2_continous(IwSSEdge pBaseEdge)
        {
            IwTArray<IwSSEdge> llEdges = new IwTArray<IwSSEdge>();

            if (pBaseEdge.m_CCWE.m_CCWE.m_mateEdge == null) return;

            IwSSEdge pM_baseBaseEdge = pBaseEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE;
            IwVector3d nextNMid = pM_baseBaseEdge.MidPoint;

            if (pBaseEdge.m_CCWE.m_mateEdge == null) return;
            IwSSEdge pM_baseEdge = pBaseEdge.m_CCWE.m_mateEdge.m_CWE;
            IwVector3d otherNMid = pM_baseEdge.MidPoint;

            IwSSEdge pBaseBaseEdge = pBaseEdge.m_CCWE.m_CCWE;
            IwSSEdge pM_otherEdge = pM_baseEdge.m_mateEdge;


            if (pM_baseEdge.m_mateEdge == null)
                return;

            IwSSEdge pM_otherBaseEdge = pM_otherEdge.m_CCWE.m_CCWE;

            if (pM_otherEdge.m_CCWE.m_CCWE.m_mateEdge == null)
                return;

            IwVector3d otherNMidMid = pM_otherEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE.MidPoint;

            // Worked total: 36, plus 7 for each ring edge off pBaseEdge's face, plus 7 for each of
            // the two closing pairs; with two ring edges that is 36 + 14 + 14 = 64.
            IwVector3d limitPosition = 36.0 * pBaseEdge.StartPoint;

            pBaseEdge.StartVertex.GetEdgesStartingHere(llEdges);
            foreach (IwSSEdge pEdge in llEdges)
            {
                if (pEdge.m_pFace != pBaseEdge.m_pFace)
                {
                    limitPosition += 6.0 * pEdge.EndPoint;
                    limitPosition += pEdge.m_CCWE.EndPoint;
                }
            }
            limitPosition += 6.0 * pBaseEdge.EndPoint + otherNMid;
            limitPosition += 6.0 * pM_baseBaseEdge.StartPoint + nextNMid;

            limitPosition /= 64.0;

            if (!m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(pBaseEdge.StartVertex))
                m_limitPointOfNewVertexOrientationPerturbation.Add(pBaseEdge.StartVertex, limitPosition);
        }

        /// <summary>
        /// The 36/6/1-over-64 version of TgHalfEdge1, with the same mate chain and
        /// quarter-parameter samples. It writes to the orientation-perturbation vertex table for
        /// pBaseEdge.StartVertex.
        /// </summary>
        private void add_PointOnLimit_newFaceVertex_TgHalfEdge1_continous(IwSSEdge pBaseEdge)
        {
            IwSSEdge pBaseBaseEdge = pBaseEdge.m_CCWE.m_CCWE;

            if (pBaseEdge.m_mateEdge == null) return;
            if (pBaseEdge.m_CWE.m_mateEdge == null) return;

            IwSSEdge pM_baseEdge = pBaseEdge.m_mateEdge.m_CCWE;
            IwVector3d oneNMid = pBaseEdge.m_CWE.m_mateEdge.m_CWE.MidPoint;
            IwVector3d otherNMid = pM_baseEdge.MidPoint;

            if (pM_baseEdge.m_mateEdge == null) return;
            IwSSEdge pM_otherEdge = pM_baseEdge.m_mateEdge.m_CWE;

            if (pM_otherEdge.m_mateEdge == null) return;

            if (pM_otherEdge.m_CWE.m_mateEdge == null) return;

            IwSSEdge pM_otherBaseEdge = pM_otherEdge.m_mateEdge.m_CCWE;

            IwVector3d otherNMidMid = pM_otherEdge.m_CWE.m_mateEdge.m_CWE.Evaluate(0.75);
            IwVector3d nextNMidMid = pM_otherBaseEdge.Evaluate(0.25);

            // 36 + 4 · 6 + 4 · 1 = 64, the divisor below.
            IwVector3d limitPosition = 36.0 * pBaseEdge.StartPoint;
            limitPosition += 6.0 * pBaseBaseEdge.StartPoint + pBaseBaseEdge.EndPoint;
            limitPosition += 6.0 * oneNMid + otherNMidMid;
            limitPosition += 6.0 * pM_otherEdge.StartPoint + nextNMidMid;
            limitPosition += 6.0 * otherNMid + pBaseBaseEdge.m_CWE.StartPoint;

            limitPosition /= 64.0;

            if (!m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(pBaseEdge.StartVertex))
                m_limitPointOfNewVertexOrientationPerturbation.Add(pBaseEdge.StartVertex, limitPosition);
        }

        /// <summary>
        /// Computes a 36/6/1-over-64 position for the start of pBaseEdge.m_CWE. It uses ring edges
        /// that lie off pBaseEdge's face on both sides, then two closing pairs, and stores the
        /// result only when the second m_CCWE edge has a mate. nextMidPosition reads that mate
        /// before the check, so the edge is expected to have one.
        /// </summary>
        private void add_PointOnLimit_newFaceVertexCentric_extraordinaryVertexOnTemplate_TNURMS(IwSSEdge pBaseEdge)
        {
            IwSSEdge pEdge = pBaseEdge.m_CCWE.m_CCWE;
            IwVector3d nextMidPosition = pBaseEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE.MidPoint;
            IwTArray<IwSSEdge> llEdges = new IwTArray<IwSSEdge>();

            IwSSEdge pCenteralEdge = pBaseEdge.m_CWE;

            IwVector3d limitPosition = 36.0 * pCenteralEdge.StartPoint;

            pCenteralEdge.StartVertex.GetEdgesStartingHere(llEdges);
            foreach (IwSSEdge pEdge1 in llEdges)
            {
                if (pEdge1.m_pFace != pBaseEdge.m_pFace)
                {
                    // A ring edge without a mate is skipped here rather than dereferenced, and one
                    // whose mate lies on pBaseEdge's face is skipped too.
                    if (pEdge1.m_mateEdge != null && pEdge1.m_mateEdge.m_pFace != pBaseEdge.m_pFace)
                    {
                        limitPosition += 6.0 * pEdge1.EndPoint;
                        limitPosition += pEdge1.m_CCWE.EndPoint;
                    }
                }
            }

            // With no mate on the second m_CCWE edge nothing is divided or stored, and the vertex
            // keeps the base rule.
            if (pEdge.m_mateEdge != null)
            {
                limitPosition += 6.0 * nextMidPosition + pEdge.m_mateEdge.m_CCWE.EndPoint;
                limitPosition += 6.0 * pBaseEdge.StartPoint + pEdge.StartPoint;
                limitPosition /= 64.0;
                if (!m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(pCenteralEdge.StartVertex))
                    m_limitPointOfNewVertexOrientationPerturbation.Add(pCenteralEdge.StartVertex, limitPosition);
            }
        }

        /// <summary>
        /// Per T-edge, fills the perturbation tables for the current level (1 to 4; other levels
        /// only find T-edges and clear the vertex table). Level 1 computes its masks inline. Levels
        /// 2 to 4 call the helpers on edges reached by mate hops, and their first hops are guarded
        /// by continue statements that skip the T-edge before any helper runs.
        /// </summary>
        public override void SetupForSmoothingBeforeSplit(IwSSBrep brep, int currentSubdivisionLevel, bool useLimitPoint)
        {
            FindTEdges(brep);
            // Only the vertex table is cleared here. The two edge tables are emptied by
            // SetupForSmoothingAfterSplit, so entries left from an earlier call win any key clash
            // by first-key order.
            m_limitPointOfNewVertexOrientationPerturbation.Clear();
            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();
            foreach (IwSSEdge primaryEdge in m_setTEdges)
            {
                IwSSEdge pBaseNextEdge = primaryEdge.m_CCWE.m_CCWE;
                if (currentSubdivisionLevel == 1)
                {
                    IwVector3d pBaseNextEdgeMid = pBaseNextEdge.MidPoint;
                    // Inline 36/6/1-over-64 vertex mask over every outgoing edge of the T-edge's
                    // start, closed by the second m_CCWE edge's midpoint (weight 6) and end
                    // (weight 1). Three outgoing edges give 36 + 3 · 7 + 7 = 64.
                    IwVector3d newVertex = 36.0 * primaryEdge.StartPoint;

                    primaryEdge.StartVertex.GetEdgesStartingHere(tmpEdges);
                    foreach (IwSSEdge pEdge in tmpEdges)
                    {
                        newVertex += 6.0 * pEdge.EndPoint;
                        newVertex += pEdge.m_CCWE.EndPoint;
                    }
                    newVertex += 6.0 * pBaseNextEdgeMid + pBaseNextEdge.EndPoint;
                    newVertex /= 64.0;

                    if (!m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(primaryEdge.StartVertex))
                        m_limitPointOfNewVertexOrientationPerturbation.Add(primaryEdge.StartVertex, newVertex);

                    // ============extraordinary vertex
                    newVertex = (6.0 * primaryEdge.StartPoint + 6.0 * pBaseNextEdgeMid + primaryEdge.EndPoint + primaryEdge.m_CWE.StartPoint
                        + pBaseNextEdge.StartPoint + pBaseNextEdge.EndPoint) / 16.0;

                    // The extraordinary value puts weight 6 on primaryEdge's start and on the
                    // midpoint, and 1 on four points (6 + 6 + 4 = 16). It is keyed by the second
                    // m_CCWE edge and later assigned to the EndVertex of that edge's m_CCWE.
                    if (!m_limitPointOfExtraordinaryEdgeOrientationPerturbation.ContainsKey(pBaseNextEdge))
                        m_limitPointOfExtraordinaryEdgeOrientationPerturbation.Add(pBaseNextEdge, newVertex);

                    // ===========edge orientation preturbation
                    newVertex = 6.0 * primaryEdge.StartPoint + 6.0 * primaryEdge.EndPoint;
                    // The edge mask for primaryEdge takes two of its four weight-1 terms from its
                    // mate, so without a mate no entry is made; the same holds for m_CWE below.
                    IwSSEdge pOtherthBaseEdge = primaryEdge.m_mateEdge;
                    if (pOtherthBaseEdge != null)
                    {
                        newVertex += pBaseNextEdge.StartPoint + pBaseNextEdgeMid + pOtherthBaseEdge.m_CWE.StartPoint + pOtherthBaseEdge.m_CCWE.EndPoint;
                        newVertex /= 16.0;
                        if (!m_limitPointOfNewEdgeOrientationPerturbation.ContainsKey(primaryEdge))
                            m_limitPointOfNewEdgeOrientationPerturbation.Add(primaryEdge, newVertex);
                    }

                    // For primaryEdge.m_CWE the mask uses pBaseNextEdge's EndPoint in place of its
                    // StartPoint, and keeps the midpoint and the two points around the mate.
                    IwSSEdge pTedge = primaryEdge.m_CWE;
                    IwSSEdge pOthertgEdge = pTedge.m_mateEdge;
                    if (pOthertgEdge != null)
                    {
                        newVertex = 6.0 * pTedge.StartPoint + 6.0 * pTedge.EndPoint;
                        newVertex += pBaseNextEdge.EndPoint + pBaseNextEdgeMid + pOthertgEdge.m_CWE.StartPoint + pOthertgEdge.m_CCWE.EndPoint;
                        newVertex /= 16.0;
                        if (!m_limitPointOfNewEdgeOrientationPerturbation.ContainsKey(pTedge))
                            m_limitPointOfNewEdgeOrientationPerturbation.Add(pTedge, newVertex);
                    }
                }
                if (currentSubdivisionLevel == 2)
                {
                    // Level 2 skips a T-edge whose second m_CCWE edge has no mate, since several
                    // of its helpers read that mate.
                    if (primaryEdge.m_CCWE.m_CCWE.m_mateEdge == null)
                        continue;
                    add_PointOnLimit_newFaceVertex_TgHalfEdge2_continous(primaryEdge);
                    IwSSEdge pBaseEdge = primaryEdge.m_CCWE.m_CCWE;
                    add_PointOnLimit_TEdge_TNURMS(pBaseEdge);

                    add_PointOnLimit_newFaceVertex_extraordinaryFaceVertex_orientationPerturbation(primaryEdge);
                    add_PointOnLimit_newFaceVertexCentric_extraordinaryVertexOnTemplate_TNURMS(primaryEdge);
                    // Five edge-keyed masks follow: three with weights over 16 (the first into the
                    // extraordinary-edge table) and two over 9. SetupForSmoothingAfterSplit moves
                    // them onto vertices.
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundaryMaterialEdge_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexT_oneRegularFaceVertex_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexTOfTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(primaryEdge);

                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(primaryEdge);

                }
                if (currentSubdivisionLevel == 3)
                {
                    if (primaryEdge.m_CCWE.m_CCWE.m_mateEdge == null)
                        continue;

                    // Level 3 also needs the mate of primaryEdge.m_CCWE and the mate of
                    // pMateBaseEdge; either one missing skips this T-edge.
                    IwSSEdge pSixthBaseNextEdge = primaryEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE;
                    if (primaryEdge.m_CCWE.m_mateEdge == null)
                        continue;
                    IwSSEdge pMateBaseEdge = primaryEdge.m_CCWE.m_mateEdge.m_CWE;
                    IwSSEdge pMateBaseNextEdge = primaryEdge.m_CCWE.m_CCWE;
                    IwSSEdge pOtherBaseEdge = pMateBaseEdge.m_mateEdge;
                    if (pOtherBaseEdge == null)
                        continue;
                    IwSSEdge pOtherBaseNextEdge = pOtherBaseEdge.m_CCWE.m_CCWE;

                    // Compared with level 2, the second m_CCWE edge gets the TgHalfEdge1 mask and
                    // the TEdge_TNURMS centre moves out to pOtherBaseNextEdge. The template pair
                    // is added, and the edge masks are applied on pOtherBaseEdge as well.
                    add_PointOnLimit_newFaceVertex_TgHalfEdge2_continous(primaryEdge);
                    add_PointOnLimit_newFaceVertex_TgHalfEdge1_continous(pMateBaseNextEdge);
                    add_PointOnLimit_TEdge_TNURMS(pOtherBaseNextEdge);
                    add_PointOnLimit_TEdgeTemplate_TNURMS(pSixthBaseNextEdge);
                    add_PointOnLimit_TEdgeTemplate_inBetween_TNURMS(pMateBaseEdge);

                    add_PointOnLimit_newFaceVertex_extraordinaryFaceVertex_orientationPerturbation(primaryEdge);
                    add_PointOnLimit_newFaceVertexCentric_extraordinaryVertexOnTemplate_TNURMS(primaryEdge);

                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundaryMaterialEdge_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundaryMaterialEdge_fourTEdgeT_NURMS(pOtherBaseEdge);

                    add_PointOnLimit_oneFaceVertexTOfTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexT_oneRegularFaceVertex_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexT_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(pOtherBaseEdge);
                    add_PointOnLimit_oneFaceVertexT_oneFaceVertexTOfTemplateBoundaryMaterialEdge_fourTEdgeT_NURMS(pOtherBaseEdge);

                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_fourTEdgeT_NURMS(pOtherBaseEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(pOtherBaseEdge);
                }

                // Level 4 checks two more mates before deriving pThirdBaseNextEdge and
                // pThirdBaseEdge; the pNextTgEdge chain below is hopped without checks.
                if (currentSubdivisionLevel == 4)
                {
                    if (primaryEdge.m_CCWE.m_CCWE.m_mateEdge == null)
                        continue;
                    IwSSEdge pSixthBaseNextEdge = primaryEdge.m_CCWE.m_CCWE.m_mateEdge.m_CCWE;
                    if (primaryEdge.m_CCWE.m_mateEdge == null)
                        continue;
                    IwSSEdge pMateBaseEdge = primaryEdge.m_CCWE.m_mateEdge.m_CWE;
                    IwSSEdge pMateBaseNextEdge = primaryEdge.m_CCWE.m_CCWE;
                    IwSSEdge pOtherthBaseEdge = pMateBaseEdge.m_mateEdge;
                    if (pOtherthBaseEdge == null)
                        continue;
                    IwSSEdge pOtherthBaseNextEdge = pOtherthBaseEdge.m_CCWE.m_CCWE;
                    if (pOtherthBaseNextEdge.m_mateEdge == null)
                        continue;
                    IwSSEdge pThirdBaseNextEdge = pOtherthBaseNextEdge.m_mateEdge.m_CCWE;
                    if (pOtherthBaseEdge.m_CCWE.m_mateEdge == null)
                        continue;
                    IwSSEdge pThirdBaseEdge = pOtherthBaseEdge.m_CCWE.m_mateEdge.m_CWE;

                    // =========regular face vertex
                    add_PointOnLimit_newFaceVertex_TgHalfEdge2_continous(primaryEdge);
                    // TgHalfEdge1_continous runs on pMateBaseNextEdge and on the first two chain
                    // edges, and the fourth centre, pNextTgEdge3, gets the TEdge_TNURMS mask.
                    add_PointOnLimit_newFaceVertex_TgHalfEdge1_continous(pMateBaseNextEdge);
                    // Each chain step crosses the current edge's mate, takes m_CCWE, crosses that
                    // edge's mate and takes m_CWE.
                    IwSSEdge pNextTgEdge1 = pMateBaseNextEdge.m_mateEdge.m_CCWE.m_mateEdge.m_CWE;
                    add_PointOnLimit_newFaceVertex_TgHalfEdge1_continous(pNextTgEdge1);
                    IwSSEdge pNextTgEdge2 = pNextTgEdge1.m_mateEdge.m_CCWE.m_mateEdge.m_CWE;
                    add_PointOnLimit_newFaceVertex_TgHalfEdge1_continous(pNextTgEdge2);
                    IwSSEdge pNextTgEdge3 = pNextTgEdge2.m_mateEdge.m_CCWE.m_mateEdge.m_CWE;
                    add_PointOnLimit_TEdge_TNURMS(pNextTgEdge3);

                    // The template masks are applied as end/between pairs: across the second
                    // m_CCWE edge's mate with pMateBaseEdge, then the pThird pair, then the pair
                    // beside pNextTgEdge2 derived just below.
                    add_PointOnLimit_TEdgeTemplate_TNURMS(pSixthBaseNextEdge);
                    add_PointOnLimit_TEdgeTemplate_inBetween_TNURMS(pMateBaseEdge);
                    add_PointOnLimit_TEdgeTemplate_TNURMS(pThirdBaseNextEdge);
                    add_PointOnLimit_TEdgeTemplate_inBetween_TNURMS(pThirdBaseEdge);

                    IwSSEdge pForthMateBaseEdge1 = pNextTgEdge2.m_CWE.m_mateEdge.m_CWE;
                    IwSSEdge pForthMateBaseNextEdge = pNextTgEdge2.m_mateEdge.m_CCWE;
                    add_PointOnLimit_TEdgeTemplate_TNURMS(pForthMateBaseNextEdge);
                    add_PointOnLimit_TEdgeTemplate_inBetween_TNURMS(pForthMateBaseEdge1);

                    // =========extraordinary face vertex
                    add_PointOnLimit_newFaceVertex_extraordinaryFaceVertex_orientationPerturbation(primaryEdge);
                    add_PointOnLimit_newFaceVertexCentric_extraordinaryVertexOnTemplate_TNURMS(primaryEdge);

                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundaryMaterialEdge_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundaryMaterialEdge_fourTEdgeT_NURMS(pOtherthBaseEdge);
                    // pThirdPrevEdge and pForthPrevEdge lie two m_CCWE steps from pNextTgEdge2 and
                    // pNextTgEdge3. Together with primaryEdge and pOtherthBaseEdge, they form four
                    // edges that each get the same five edge masks below.
                    IwSSEdge pThirdPrevEdge = pNextTgEdge2.m_CCWE.m_CCWE;
                    IwSSEdge pForthPrevEdge = pNextTgEdge3.m_CCWE.m_CCWE;
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundaryMaterialEdge_fourTEdgeT_NURMS(pThirdPrevEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundaryMaterialEdge_fourTEdgeT_NURMS(pForthPrevEdge);

                    add_PointOnLimit_oneFaceVertexTOfTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexT_oneRegularFaceVertex_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexTOfTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(pOtherthBaseEdge);
                    add_PointOnLimit_oneFaceVertexT_oneRegularFaceVertex_fourTEdgeT_NURMS(pOtherthBaseEdge);
                    add_PointOnLimit_oneFaceVertexTOfTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(pThirdPrevEdge);
                    add_PointOnLimit_oneFaceVertexT_oneRegularFaceVertex_fourTEdgeT_NURMS(pThirdPrevEdge);
                    add_PointOnLimit_oneFaceVertexTOfTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(pForthPrevEdge);
                    add_PointOnLimit_oneFaceVertexT_oneRegularFaceVertex_fourTEdgeT_NURMS(pForthPrevEdge);

                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(primaryEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_fourTEdgeT_NURMS(pOtherthBaseEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(pOtherthBaseEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_fourTEdgeT_NURMS(pThirdPrevEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(pThirdPrevEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_fourTEdgeT_NURMS(pForthPrevEdge);
                    add_PointOnLimit_oneFaceVertexTOnTemplateBoundary_oneFaceVertexTOfTemplateBoundary_fourTEdgeT_NURMS(pForthPrevEdge);
                }
            }
        }

        /// <summary>
        /// Moves edge-keyed results onto vertices in the perturbation table. Each new-edge value
        /// goes to its edge's EndVertex, and each extraordinary value goes to the EndVertex of its
        /// edge's m_CCWE, both read at this call. A vertex that already has a value keeps it, and
        /// new-edge values are moved first, so they win over extraordinary ones.
        /// </summary>
        public override void SetupForSmoothingAfterSplit(IwSSBrep brep, int currentSubdivisionLevel, bool useLimitPoint)
        {
            foreach (var pEdgen in m_limitPointOfNewEdgeOrientationPerturbation)
            {
                IwSSEdge pEdge = pEdgen.Key;
                if (!m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(pEdge.EndVertex))
                    m_limitPointOfNewVertexOrientationPerturbation.Add(pEdge.EndVertex, pEdgen.Value);
            }

            foreach (var pEdgen in m_limitPointOfExtraordinaryEdgeOrientationPerturbation)
            {
                IwSSEdge pEdge = pEdgen.Key;
                if (!m_limitPointOfNewVertexOrientationPerturbation.ContainsKey(pEdge.m_CCWE.EndVertex))
                    m_limitPointOfNewVertexOrientationPerturbation.Add(pEdge.m_CCWE.EndVertex, pEdgen.Value);
            }
            // Both edge tables are emptied so that the next SetupForSmoothingBeforeSplit refills
            // them from scratch. The vertex table keeps its values for ComputeUpdatedVertexPoint.
            m_limitPointOfNewEdgeOrientationPerturbation.Clear();
            m_limitPointOfExtraordinaryEdgeOrientationPerturbation.Clear();
        }

        /// <summary>
        /// After applying the base attributes, marks five-edged faces that touch a valence-3
        /// control vertex as T-faces, picks one T-vertex per such face, and marks corner vertices
        /// on the boundary.
        /// </summary>
        public override void SetupDefaultAttributes(
            IwSSBrep brep, IwTArray<IwSSFace> crFaces,
            IwPolyBrep pOptBrep = null,
            IwTArray<IwPolyFace> aOptComputationalFaces = null)
        {
            base.SetupDefaultAttributes(brep, crFaces, pOptBrep, aOptComputationalFaces);

            bool computationalFaces = false;
            System.Collections.Generic.HashSet<IwPolyFace> computationalFacesHashSet = new System.Collections.Generic.HashSet<IwPolyFace>();
            // When computational faces are given, they are gathered into a set for constant-time
            // lookup; each must belong to pOptBrep, as the assertions check.
            if (aOptComputationalFaces != null)
            {
                computationalFaces = true;

                IwAssert.IsTrue(pOptBrep != null);
                var count = aOptComputationalFaces.Size;
                var aOptComputationalFacesArray = aOptComputationalFaces.DataArray;
                for (int i = 0; i < count; i++)
                {
                    var pOptComputationalFace = aOptComputationalFacesArray[i];
                    if (pOptBrep != pOptComputationalFace.PolyBrep)
                    {
                        IwAssert.Fails();
                    }

                    bool p = computationalFacesHashSet.Add(pOptComputationalFace);
                }
            }

            IwTArray<IwSSEdge> coincidentEdges = new IwTArray<IwSSEdge>();
            IwTArray<IwSSEdge> pEdges = new IwTArray<IwSSEdge>();
            foreach (IwSSFace pSSFace in crFaces)
            {
                // A face counts as computational when its control-mesh parent is in that set; a
                // parent that is not an IwPolyFace comes out null and is not found.
                IwPolyFace parentPolyFace = pSSFace.ControlMeshParent as IwPolyFace;
                bool isComputationalFace = false;
                if (computationalFaces)
                {
                    if (computationalFacesHashSet.Contains(parentPolyFace))
                    {
                        isComputationalFace = true;
                    }
                }

                pSSFace.GetSSEdges(pEdges);
                // Only faces with exactly five edges are considered, and coincidentEdges is reset
                // per face so candidates do not carry over.
                if (pEdges.Size == 5)
                {
                    coincidentEdges.ReSet();
                    // its import to check if is associated with valence 3 
                    foreach (IwSSEdge pEdge in pEdges)
                    {
                        IwPolyVertex parentVertex = pEdge.StartVertex.ControlMeshParent as IwPolyVertex;
                        if (parentVertex != null)
                        {
                            // Candidates are edges whose start vertex has an IwPolyVertex
                            // control-mesh parent of valence 3; vertices without such a parent are
                            // skipped.
                            if (parentVertex.ComputeValence() == 3)
                            {
                                coincidentEdges.Add(pEdge);
                            }
                        }
                    }
                    if (coincidentEdges.Size > 0)
                    {
                        // For a computational face the second assignment overrides the first, so
                        // it ends up with the computational T-face attribute.
                        pSSFace.Attribute = TVertexFaceAttribute;
                        if (isComputationalFace)
                        {
                            pSSFace.Attribute = TVertexFaceComputationalAttribute;
                        }

                        IwSSEdge pChoosedEdge = null;
                        foreach (IwSSEdge t_pEdge in coincidentEdges)
                        {
                            var pEdge = t_pEdge;
                            // Among the candidates, the edge with the smallest angle between its
                            // CCWVector and that of its m_CWE edge is chosen, and the strict
                            // comparison keeps the earlier candidate on ties. For example, angles
                            // of 90 and 85 degrees pick the second edge.
                            double angle1 = pEdge.CCWVector.AngleBetweenInDegrees(pEdge.CWE.CCWVector);

                            if (pChoosedEdge == null)
                            {
                                pChoosedEdge = pEdge;
                            }
                            else
                            {
                                double angle2 = pChoosedEdge.CCWVector.AngleBetweenInDegrees(pChoosedEdge.CWE.CCWVector);

                                if (angle1 < angle2)
                                {
                                    pChoosedEdge = pEdge;
                                }
                            }
                        }

                        if (pChoosedEdge != null)
                        {
                            // The T-vertex attribute goes on the chosen edge's start only when
                            // both that edge and its m_CWE edge have mates; otherwise the face is
                            // marked but no vertex is.
                            if (pChoosedEdge.m_mateEdge != null)
                            {
                                if (pChoosedEdge.CWE.m_mateEdge != null)
                                {
                                    AssignVertexAttribute(pChoosedEdge.StartVertex, TVertexAttribute);
                                }
                            }
                        }
                    }
                }
            }

            IwTArray<IwSSEdge> escopeEdges = new IwTArray<IwSSEdge>();
            IwTArray<IwSSEdge> tmpEdges = new IwTArray<IwSSEdge>();

            brep.GetSSEdges(escopeEdges);
            foreach (IwSSEdge pEdge in escopeEdges)
            {
                // For each half-edge without a mate, its start vertex becomes a corner when it has
                // exactly one outgoing edge or more than two; a vertex with exactly two stays
                // unmarked.
                if (pEdge.m_mateEdge == null)
                {
                    pEdge.StartVertex.GetEdgesStartingHere(tmpEdges);
                    if (tmpEdges.Size == 1)
                    {
                        AssignVertexAttribute(pEdge.StartVertex, CornerVertexAttribute);
                    }
                    if (tmpEdges.Size > 2)
                    {
                        AssignVertexAttribute(pEdge.StartVertex, CornerVertexAttribute);
                    }
                }
            }

            foreach (IwSSEdge pEdge in escopeEdges)
            {
                if (pEdge.StartVertex.IsTVertex() || pEdge.EndVertex.IsTVertex())
                {
                    if (pEdge.m_pFace.IsTFace())
                    {
                        IwSSEdge pM_edge = pEdge.m_mateEdge;
                        for (; pM_edge != null; pM_edge = (pM_edge == null || pM_edge.m_pFace.IsTFace()) ? null : pM_edge)
                        {
                            IwSSEdge tmp = pM_edge.m_CCWE.m_CCWE;
                            if (tmp.StartVertex.IsTVertex())
                            {
                                if (pM_edge.m_pFace.IsTFace())
                                {
                                    tmp = tmp.m_CCWE;
                                }
                            }

                            pM_edge = tmp.m_mateEdge;
                        }
                    }
                }
            }
        }
    }
}
