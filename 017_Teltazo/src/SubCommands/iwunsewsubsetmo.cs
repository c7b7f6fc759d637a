/*
 * Runs the mesh's UnSewFaces on a stored face ID list after writing a serialized snapshot of the
 * whole mesh, which Undo reads back to restore the mesh; Update changes nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands 
{
	[Serializable]
	public class IwUnsewSubsetMO : IwMeshOperation
	{
		[NonSerialized]
		protected IwTArray<int> m_facesToDetach;

		public IwUnsewSubsetMO(IwTArray<int> facesToDelete)
		{
			m_facesToDetach = new IwTArray<int>(facesToDelete);
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
		{
			if(m_facesToDetach != null)
			{

				// The caller's flag is kept so the finally block can put it back even when
				// UnSewFaces throws.
				bool bDisableStateTemp = UndoDisabled;
				WriteMeshToUndoStream(mesh);

				UndoDisabled = true;
				try
				{
					mesh.UnSewFaces(m_facesToDetach);
				}
				finally
				{
					UndoDisabled = bDisableStateTemp;
				}

			}
			else
			{
				// Reached when the face list is null, as after deserialization since the field is
				// NonSerialized; Success is still returned.
				IwAssert.Fails();
			}


			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Update(IwMesh mesh)
		{
			return IwModelerErrorCodes.Success; //currently not needed as the PMRepresentation is sticky
		}

		public override IwModelerErrorCodes Undo(IwMesh mesh)
		{
			// With no snapshot, as when undo was disabled during execution, this asserts and
			// returns UnknownError.
			return UpdateMeshFromUndoStream(mesh);
		}
	}
}
