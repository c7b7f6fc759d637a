/*
 * Removes the attribute with a given id from a set of poly vertices, passing them to the base
 * class RemoveAttributeFromVertices when executed; Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwRemoveVerticesAttributePMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Neither field is serialized, so a deserialized instance has a null vertex array and an
        /// attribute id of zero.
        /// </summary>
        [NonSerialized()]
        private IwTArray<IwPolyVertex> m_vertices;
        [NonSerialized()]
        private int m_attributeId;

        public IwRemoveVerticesAttributePMO(IwTArray<IwPolyVertex> verts, int attributeId)
        {
            m_vertices = new IwTArray<IwPolyVertex>();
            m_vertices.Append(verts);
            m_attributeId = attributeId;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            RemoveAttributeFromVertices(m_vertices, m_attributeId);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
