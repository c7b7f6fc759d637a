/*
 * Removes the attribute with a given id from a set of poly edges, passing them to the base class
 * RemoveAttributeFromEdges when executed; Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwRemoveEdgesAttributePMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Neither field is serialized, so a deserialized instance has a null edge array and an
        /// attribute id of zero.
        /// </summary>
        [NonSerialized()]
        private IwTArray<IwPolyEdge> m_edges;
        [NonSerialized()]
        private int m_attributeId;

        public IwRemoveEdgesAttributePMO(IwTArray<IwPolyEdge> edges, int attributeId)
        {
            m_edges = new IwTArray<IwPolyEdge>();
            m_edges.Append(edges);
            m_attributeId = attributeId;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            RemoveAttributeFromEdges(m_edges, m_attributeId);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
