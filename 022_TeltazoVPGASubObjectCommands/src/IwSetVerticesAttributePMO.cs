/*
 * Adds an attribute to a set of poly vertices through the base class AddAttributeToVertices,
 * passing a flag that says whether existing attributes are overridden. A second constructor builds
 * from another instance: it holds that instance's vertices in a new array and takes over its
 * attribute and override flag. Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwSetVerticesAttributePMO : IwPolyModelingOperation
    {
        /// <summary>
        /// None of the fields is serialized, so a deserialized instance has a null vertex array, a
        /// null attribute and the override flag false.
        /// </summary>
        [NonSerialized()]
        private IwTArray<IwPolyVertex> m_vertices;
        [NonSerialized()]
        private IwAttribute m_attribute;
        [NonSerialized()]
        private bool m_forceOverrideExistingAttributes;

        public IwSetVerticesAttributePMO(IwTArray<IwPolyVertex> edges, IwAttribute attribute, bool forceOverride = false)
        {
            m_vertices = new IwTArray<IwPolyVertex>();
            m_vertices.Append(edges);
            m_attribute = attribute;
            m_forceOverrideExistingAttributes = forceOverride;
        }

        public IwSetVerticesAttributePMO(IwSetVerticesAttributePMO other)
        {
            m_vertices = new IwTArray<IwPolyVertex>();
            m_vertices.Append(other.m_vertices);
            m_attribute = other.m_attribute;
            m_forceOverrideExistingAttributes = other.m_forceOverrideExistingAttributes;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            AddAttributeToVertices(m_vertices, m_attribute, m_forceOverrideExistingAttributes);
            return IwModelerErrorCodes.Success;
        }


        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
