/*
 * Adds an attribute to a set of poly faces through the base class AddAttributeToFaces when
 * executed. Unlike the edge and vertex variants, it takes no override flag, and Update does
 * nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwSetFacesAttributePMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Neither field is serialized, so both are null after deserialization.
        /// </summary>
        [NonSerialized()]
        private IwTArray<IwPolyFace> m_faces;
        [NonSerialized()]
        private IwAttribute m_attribute;

        public IwSetFacesAttributePMO(IwTArray<IwPolyFace> faces, IwAttribute attribute)
        {
            m_faces = new IwTArray<IwPolyFace>();
            m_faces.Append(faces);
            m_attribute = attribute;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            AddAttributeToFaces(m_faces, m_attribute);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
