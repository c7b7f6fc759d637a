/*
 * Marks a given set of poly vertices as constrained to the reference mesh, as an undoable poly
 * modeling operation. Execution sets IsConstrainedToReference on each kept vertex and records its
 * UniqueId. Undo clears the flag through the kept vertex objects when they are present. Update
 * clears it through the recorded ids, which the brep's id mapper resolves.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwConstraintToReferenceMeshPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Not serialized, so it is null after deserialization, which is why Undo checks it.
        /// </summary>
        [NonSerialized()]
        private IwTArray<IwPolyVertex> m_verticesToRemove;
        private IwTArray<int> m_undoRemoveReferenceVertices;

        public IwConstraintToReferenceMeshPMO(IwTArray<IwPolyVertex> verticesToRemove)
        {
            m_verticesToRemove = verticesToRemove;
        }
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            // A fresh list on each run keeps ids from only the latest execution.
            m_undoRemoveReferenceVertices = new IwTArray<int>();
            foreach (IwPolyVertex vertex in m_verticesToRemove)
            {
                m_undoRemoveReferenceVertices.Add(vertex.UniqueId);
                vertex.IsConstrainedToReference = true;

            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            if (m_verticesToRemove != null)
            {
                foreach (IwPolyVertex vertex in m_verticesToRemove)
                {
                    vertex.IsConstrainedToReference = false;
                }
            }


            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            foreach (int id in m_undoRemoveReferenceVertices)
            {
                polyBrep.IDMappersGetPolyVertex(id).IsConstrainedToReference = false;
            }
            return IwModelerErrorCodes.Success;
        }
    }
}
