/*
 * Moves vertices and normals by stored offset lists, using the base class's MoveVertices to apply
 * them and record the old values. Update first rolls back the previous application and then
 * reapplies the same offsets.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System.Collections.Generic;

namespace Teltazo.SubCommands 
{	
	[Serializable]
	public class IwMoveVerticesMO : IwMeshOperation
	{
		[NonSerialized]
		public IwTArray<KeyValuePair< int, IwVector3d > > m_vertexMovements;
		[NonSerialized]
		public IwTArray<KeyValuePair< int, IwVector3d > > m_normalMovements;

		public IwMoveVerticesMO(IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements, 
								IwTArray<KeyValuePair<int, IwVector3d>> normalMovements)
		{
			// The lists are stored by reference, so changes the caller later makes to them take
			// effect on the next Update.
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
			// Restoring first means the offsets are applied to the original positions rather than
			// stacked: a vertex at (0,0,0) with offset (1,0,0) ends at (1,0,0) after any number of
			// updates.
			UndoVertexMovement(mesh);

			MoveVertices(m_vertexMovements, m_normalMovements, mesh);

			return IwModelerErrorCodes.Success;
		}
	}
}
