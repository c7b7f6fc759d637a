/*
 * Marks a given set of poly vertices as constrained to an open mesh edge, as an undoable poly
 * modeling operation. The constructor keeps the vertex objects. ExecuteCommandInternal sets
 * IsConstraintToOpenMeshEdge on each one and records its UniqueId. Undo clears the flag through
 * the kept objects, while Update clears it through the recorded ids, which the brep's id mapper
 * resolves.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwConstraintToOpenMeshEdgePMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Not serialized, so it is null after deserialization; the id list below is the field that
        /// survives serialization.
        /// </summary>
        [NonSerialized()]
        private IwTArray<IwPolyVertex> m_verticesToRemove;
        private IwTArray<int> m_undoRemoveConstraintVertices;

        public IwConstraintToOpenMeshEdgePMO(IwTArray<IwPolyVertex> verticesToRemove)
        {
            m_verticesToRemove = verticesToRemove;
        }
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            // A fresh list on each run keeps ids from only the latest execution.
            m_undoRemoveConstraintVertices = new IwTArray<int>();
            foreach (IwPolyVertex vertex in m_verticesToRemove)
            {
                m_undoRemoveConstraintVertices.Add(vertex.UniqueId);
                vertex.IsConstraintToOpenMeshEdge = true;

            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            // Undo goes through the stored objects and skips them when the array is null, as after
            // deserialization.
            if (m_verticesToRemove != null)
            {
                foreach (IwPolyVertex vertex in m_verticesToRemove)
                {
                    vertex.IsConstraintToOpenMeshEdge = false;
                }
            }


            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            foreach (int id in m_undoRemoveConstraintVertices)
            {
                polyBrep.IDMappersGetPolyVertex(id).IsConstraintToOpenMeshEdge = false;
            }
            return IwModelerErrorCodes.Success;
        }
    }
}
