/*
 * Merges a set of poly vertices by working on a separate copy of the faces around them. Execution
 * gathers the faces adjacent to the vertices, records the vertices' unique IDs, extracts those
 * faces into a separate brep, sews it and reattaches it to polyBrep. It then looks the recorded
 * IDs up again and stores the vertices that still exist in m_survivingVerticesNS. Undo reverses
 * the extraction through the base class.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwMergeVerticesPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Vertices to merge; with fewer than two, execution does nothing.
        /// </summary>
        [NonSerialized]
        protected IwTArray<IwPolyVertex> m_verticesToMerge;

        /// <summary>
        /// Chooses between sewing the whole extracted brep and sewing only the listed vertices.
        /// </summary>
        [NonSerialized]
        protected bool m_pairwiseLaminaMerge;

        /// <summary>
        /// Result of the last execution. It is left untouched when fewer than two vertices are
        /// given, so it can still be null.
        /// </summary>
        [NonSerialized]
        public IwTArray<IwPolyVertex> m_survivingVerticesNS;

        public IwMergeVerticesPMO(
            IwTArray<IwPolyVertex> verticesToMerge,
            bool pairwiseLaminaMerge
        )
        {
            m_pairwiseLaminaMerge = pairwiseLaminaMerge;
            m_verticesToMerge = new IwTArray<IwPolyVertex>(verticesToMerge);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(
            IwPolyBrep polyBrep
        )
        {
            if (m_verticesToMerge != null &&
                m_verticesToMerge.Size > 1)
            {
                m_survivingVerticesNS = new IwTArray<IwPolyVertex>();
                // assemble all the relevant faces together
                IwTArray<IwPolyFace> relevantFaces = new IwTArray<IwPolyFace>();
                IwPolyModelerFunctions.GetFacesAdjacentToVertices(
                   m_verticesToMerge,
                   relevantFaces
                );

                // IDs are taken before extraction so that the survivors can be found again in
                // polyBrep by ID after reattachment.
                IwTArray<int> vertIDsToRetain = new IwTArray<int>();
                foreach (IwPolyVertex v in m_verticesToMerge)
                    vertIDsToRetain.Add((int)v.UniqueId);

                IwPolyBrep extractedBrep;
                CreateExtractedBrep(
                    polyBrep,
                    relevantFaces,
                    out extractedBrep
                );

                // General merge: degenerate edges are removed first, then the whole extracted brep
                // is sewn at its own tolerance.
                if (m_pairwiseLaminaMerge == false)
                {
                    IwTArray<IwPolyEdge> eaa = new IwTArray<IwPolyEdge>();
                    extractedBrep.GetPolyEdges(eaa);

                    IwTArray<IwPolyEdge> dEa = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyFace> fsto = new IwTArray<IwPolyFace>();
                    extractedBrep.RemoveDegenerateEdges(
                        eaa,
                        extractedBrep.Tolerance,
                        false,
                        true,
                        dEa,
                        fsto
                    );

                    int edgesRemoved;
                    int orphanEdgesDeleted;

                    extractedBrep.Sew(
                      extractedBrep.Tolerance, true, true, true,
                      out edgesRemoved, out orphanEdgesDeleted
                    );
                }
                else
                {
                    // A pairwise lamina merge sews only the listed vertices, at one hundredth of
                    // the tolerance; for example, a tolerance of 0.01 gives 0.0001.
                    int numVerticesMerged;
                    extractedBrep.SewVertices(
                      m_verticesToMerge,
                      extractedBrep.Tolerance / 100,
                      true,
                      out numVerticesMerged
                    );
                }

                ReattachExtractedBrep(polyBrep, extractedBrep);
                // An ID that no longer maps to a vertex after reattachment is left out of the
                // survivors.
                foreach (int id in vertIDsToRetain)
                    if (polyBrep.IDMappersGetPolyVertex(id) != null)
                        m_survivingVerticesNS.Add(polyBrep.IDMappersGetPolyVertex(id));
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(
            IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Undo(
            IwPolyBrep polyBrep)
        {
            // Undoes the CreateExtractedBrep and ReattachExtractedBrep pair used in execution.
            UndoExtractedBrepOperation(
                polyBrep
            );
            return IwModelerErrorCodes.Success;
        }
    }
}
