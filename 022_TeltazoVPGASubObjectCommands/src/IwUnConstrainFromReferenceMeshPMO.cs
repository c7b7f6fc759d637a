/*
 * Clears both the reference-mesh and the open-mesh-edge constraints from a set of vertices, which
 * are identified by UniqueId and resolved through the brep's id mapper when executed. Execution
 * records, in two separate lists, which vertices actually had each flag set, so Undo sets back
 * exactly those flags. Update sets the same recorded flags back to true in the same way as Undo.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwUnConstrainFromReferenceMeshPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Only the ids are kept, and they are not serialized, so a deserialized instance holds a
        /// null id list here.
        /// </summary>
        [NonSerialized()]
        private IwTArray<int> m_verticesToRemove;
        private IwTArray<int> m_undoRemoveReferenceVertices;
        private IwTArray<int> m_undoRemoveMeshOpenEdgeVertices;

        public IwUnConstrainFromReferenceMeshPMO(IwTArray<IwPolyVertex> verticesToRemove)
        {
            m_verticesToRemove = new IwTArray<int>();
            foreach (IwPolyVertex vertex in verticesToRemove)
            {
                m_verticesToRemove.Add(vertex.UniqueId);
            }
        }
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            m_undoRemoveReferenceVertices = new IwTArray<int>();
            m_undoRemoveMeshOpenEdgeVertices = new IwTArray<int>();
            foreach (int id in m_verticesToRemove)
            {
                IwPolyVertex vertex = polyBrep.IDMappersGetPolyVertex(id);
                // Ids that resolve to no vertex on the brep are skipped, so they appear in neither
                // undo list.
                if (vertex != null)
                {
                    // Each flag is checked separately. A vertex with both flags set lands in both
                    // lists, so for example id 7 with both flags is recorded twice and has both
                    // flags restored by Undo.
                    if (vertex.IsConstraintToOpenMeshEdge)
                    {
                        m_undoRemoveMeshOpenEdgeVertices.Add(vertex.UniqueId);
                        vertex.IsConstraintToOpenMeshEdge = false;
                    }

                    if (vertex.IsConstrainedToReference)
                    {
                        m_undoRemoveReferenceVertices.Add(vertex.UniqueId);
                        vertex.IsConstrainedToReference = false;
                    }
                }


            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            foreach (int id in m_undoRemoveReferenceVertices)
            {
                polyBrep.IDMappersGetPolyVertex(id).IsConstrainedToReference = true;
            }

            foreach (int id in m_undoRemoveMeshOpenEdgeVertices)
            {
                polyBrep.IDMappersGetPolyVertex(id).IsConstraintToOpenMeshEdge = true;
            }


            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            foreach (int id in m_undoRemoveReferenceVertices)
            {
                polyBrep.IDMappersGetPolyVertex(id).IsConstrainedToReference = true;
            }

            foreach (int id in m_undoRemoveMeshOpenEdgeVertices)
            {
                polyBrep.IDMappersGetPolyVertex(id).IsConstraintToOpenMeshEdge = true;
            }
            return IwModelerErrorCodes.Success;
        }
    }
}
