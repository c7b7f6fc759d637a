/*
 * Holds a placement, a scale vector and one selection of faces, edges or vertices for a brep
 * operation, with one constructor for each kind of selection. Execution and Update both return
 * Success without reading these fields or changing the brep.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable()]
    public class IwMoveVerticesNMO : IwNurbsModelerOperation
    {
        [NonSerialized()]
        public IwAxis2Placement m_transformation;
        public IwVector3d m_scale;

        IwTArray<IwFace> m_facesToMove;
        IwTArray<IwEdge> m_edgesToMove;
        IwTArray<IwVertex> m_vertsToMove;
        /// <summary>
        /// Each constructor sets exactly one of the three selection lists and leaves the other two
        /// null. The array is stored as given, with no copy made here.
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
