/*
 * Releases vertices from two constraints, the reference mesh and open mesh edges, and records
 * which vertices actually had each one. Vertices are stored by UniqueId and looked up through
 * IDMappersGetPolyVertex when the operation runs. Undo sets the recorded constraints back, and
 * Update clears them again.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands

{
    [Serializable]
    [PersistedContract("psiw.subcommands.iwunconstrainfromreferencemeshpmo", 1)]
    public class IwUnConstrainFromReferenceMeshPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Ids of the vertices to release; not serialized, so only the two undo lists persist.
        /// </summary>
        [NonSerialized]
        IwTArray<int>? m_verticesToRemove;

        [PersistedField(1)]
        private IwTArray<int>? m_undoRemoveReferenceVertices;

        [PersistedField(2)]
        private IwTArray<int>? m_undoRemoveMeshOpenEdgeVertices;


        public IwUnConstrainFromReferenceMeshPMO()
        {

        }

        /// <summary>
        /// Only UniqueIds are kept, so vertices are looked up again in whichever poly brep the
        /// operation runs on.
        /// </summary>
        public IwUnConstrainFromReferenceMeshPMO(IwTArray<IwPolyVertex> verticesToRemove)
        {

            m_verticesToRemove = new IwTArray<int>();
            foreach (var vertex in verticesToRemove)
            {
                m_verticesToRemove.Add(vertex.UniqueId);
            }
            return;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            // Both undo lists are recreated on each execution, so they hold only the changes from
            // the latest run.
            m_undoRemoveReferenceVertices = new IwTArray<int>();
            m_undoRemoveMeshOpenEdgeVertices = new IwTArray<int>();

            foreach (int vertex in m_verticesToRemove)
            {
                IwPolyVertex? pVert = polyBrep.IDMappersGetPolyVertex(vertex);
                // Ids with no matching vertex in the brep are skipped.
                if (pVert != null)
                {
                    // A vertex is recorded only for a constraint it actually had, so Undo never
                    // constrains a vertex that was free before; a vertex with both constraints
                    // goes into both lists.
                    if (pVert.IsConstraintToOpenMeshEdge)
                    {
                        m_undoRemoveMeshOpenEdgeVertices.Add(pVert.UniqueId);
                        pVert.IsConstraintToOpenMeshEdge = false;
                    }
                    if (pVert.IsConstrainedToReference)
                    {
                        m_undoRemoveReferenceVertices.Add(pVert.UniqueId);
                        pVert.IsConstrainedToReference = false;
                    }
                }
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            // A null list means no execution has recorded anything, and Undo then leaves that
            // constraint alone.
            if (m_undoRemoveReferenceVertices != null)
                foreach (int vUniqueId in m_undoRemoveReferenceVertices)
                {
                    polyBrep.IDMappersGetPolyVertex(vUniqueId).IsConstrainedToReference = true;
                }

            if (m_undoRemoveMeshOpenEdgeVertices != null)
                foreach (int vUniqueId in m_undoRemoveMeshOpenEdgeVertices)
                {
                    polyBrep.IDMappersGetPolyVertex(vUniqueId).IsConstraintToOpenMeshEdge = true;
                }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            // Unlike Undo, there is no null check, so this requires a prior execution. It clears the
            // recorded constraints again, reapplying the effect of the command.
            foreach (int vUniqueId in m_undoRemoveReferenceVertices)
            {
                polyBrep.IDMappersGetPolyVertex(vUniqueId).IsConstrainedToReference = false;
            }
            foreach (int vUniqueId in m_undoRemoveMeshOpenEdgeVertices)
            {
                polyBrep.IDMappersGetPolyVertex(vUniqueId).IsConstraintToOpenMeshEdge = false;
            }
            return IwModelerErrorCodes.Success;
        }
    }
}
