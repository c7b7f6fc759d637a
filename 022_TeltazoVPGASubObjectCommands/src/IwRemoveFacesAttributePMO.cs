/*
 * Removes the attribute with a given id from a set of poly faces, passing them to the base class
 * RemoveAttributeFromFaces when executed; Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwRemoveFacesAttributePMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Neither field is serialized, so a deserialized instance has a null face array and an
        /// attribute id of zero.
        /// </summary>
        [NonSerialized()]
        private IwTArray<IwPolyFace> m_faces;
        [NonSerialized()]
        private int m_attributeId;

        public IwRemoveFacesAttributePMO(IwTArray<IwPolyFace> faces, int attributeId)
        {
            m_faces = new IwTArray<IwPolyFace>();
            m_faces.Append(faces);
            m_attributeId = attributeId;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            RemoveAttributeFromFaces(m_faces, m_attributeId);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
