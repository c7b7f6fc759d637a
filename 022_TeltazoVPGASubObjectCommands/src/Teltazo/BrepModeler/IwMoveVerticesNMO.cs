/*
 * Holds a placement, a scale vector and exactly one selection of faces, edges or vertices for a
 * brep operation. Each constructor fills one selection and leaves the other two null.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Construction;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.BrepModeler
{
    [Serializable]
    public class IwMoveVerticesNMO : IwNurbsModelerOperation
    {
        /// <summary>
        /// Because the placement is NonSerialized, it comes back null after binary deserialization,
        /// while the scale and the selection arrays are serialized with the object.
        /// </summary>
        [NonSerialized]
        public IwAxis2Placement m_transformation;
        public IwVector3d m_scale;
        private IwTArray<IwFace> m_facesToMove;
        private IwTArray<IwEdge> m_edgesToMove;
        private IwTArray<IwVertex> m_vertsToMove;

        /// <summary>
        /// The caller's array is stored as is, not copied, so later changes the caller makes to it
        /// are visible to this operation.
        /// </summary>
        public IwMoveVerticesNMO(IwAxis2Placement transform, IwVector3d scale, IwTArray<IwFace> facesToMove)
        {
            m_transformation = transform;
            m_scale = scale;
            m_facesToMove = facesToMove;
        }

        public IwMoveVerticesNMO(IwAxis2Placement transform, IwVector3d scale, IwTArray<IwEdge> edgesToMove)
        {
            m_transformation = transform;
            m_scale = scale;
            m_edgesToMove = edgesToMove;
        }

        public IwMoveVerticesNMO(IwAxis2Placement transform, IwVector3d scale, IwTArray<IwVertex> vertsToMove)
        {
            m_transformation = transform;
            m_scale = scale;
            m_vertsToMove = vertsToMove;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
