/*
 * Applies a caller-supplied list of per-vertex displacements to a mesh through the base
 * MoveVertices, which records the original positions for undo.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwMoveVerticesMO : IwMeshOperation
    {
        [NonSerialized]
        public IwTArray<KeyValuePair<int, IwVector3d>> m_vertexMovements;

        [NonSerialized]
        public IwTArray<KeyValuePair<int, IwVector3d>> m_normalMovements;

        /// <summary>
        /// The arrays are kept by reference, not copied, so a caller can change the public fields
        /// and then call Update to apply the new values.
        /// </summary>
        public IwMoveVerticesMO(IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements, IwTArray<KeyValuePair<int, IwVector3d>> normalMovements)
        {
            if (vertexMovements != null)
            {
                m_vertexMovements = vertexMovements;
            }
            else
            {
                m_vertexMovements = null;
            }
            if (normalMovements != null)
            {
                m_normalMovements = normalMovements;
            }
            else
            {
                m_normalMovements = null;
            }
        }
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            MoveVertices(m_vertexMovements, m_normalMovements, mesh);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            // Positions are first put back from the recorded originals, then the current
            // displacements are applied, so repeated Updates do not accumulate.
            UndoVertexMovement(mesh);
            MoveVertices(m_vertexMovements, m_normalMovements, mesh);
            return IwModelerErrorCodes.Success;
        }
    }
}
