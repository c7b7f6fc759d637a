/*
 * Adds an attribute to a set of poly edges through the base class AddAttributeToEdges, passing a
 * flag that says whether existing attributes are overridden. A second constructor builds from
 * another instance: it holds that instance's edges in a new array and takes over its attribute and
 * override flag. Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwSetEdgesAttributePMO : IwPolyModelingOperation
    {
        /// <summary>
        /// None of the fields is serialized, so a deserialized instance has a null edge array, a
        /// null attribute and the override flag false.
        /// </summary>
        [NonSerialized()]
        private IwTArray<IwPolyEdge> m_edges;
        [NonSerialized()]
        private IwAttribute m_attribute;
        [NonSerialized()]
        private bool m_forceOverrideExistingAttributes;

        public IwSetEdgesAttributePMO(IwTArray<IwPolyEdge> edges, IwAttribute attribute, bool forceOverride = false)
        {
            m_edges = new IwTArray<IwPolyEdge>();
            m_edges.Append(edges);
            m_attribute = attribute;
            m_forceOverrideExistingAttributes = forceOverride;
        }

        public IwSetEdgesAttributePMO(IwSetEdgesAttributePMO other)
        {
            m_edges = new IwTArray<IwPolyEdge>();
            m_edges.Append(other.m_edges);
            m_attribute = other.m_attribute;
            m_forceOverrideExistingAttributes = other.m_forceOverrideExistingAttributes;
        }
      
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            AddAttributeToEdges(m_edges, m_attribute, m_forceOverrideExistingAttributes);
            return IwModelerErrorCodes.Success;
        }


        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
