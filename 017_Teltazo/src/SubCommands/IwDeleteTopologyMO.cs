/*
 * Deletes a set of faces from a mesh and undoes the deletion by reading back a serialized copy of
 * the whole mesh taken just before it. WriteMeshToUndoStream in the base class captures the
 * snapshot in MemStream, and Undo restores it through UpdateMeshFromUndoStream, so undo does not
 * depend on what DeleteFaces changed.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands 
{
	[Serializable]
	[PersistedValueContractAttribute("psiw.subcommands.iwdeletetopologymo", 1)]
	public class IwDeleteTopologyMO : IwMeshOperation
	{
		[NonSerialized]
		protected IwTArray<int> m_facesToDelete;

		public IwDeleteTopologyMO(IwTArray<int> facesToDelete)
		{
			m_facesToDelete = new IwTArray<int>(facesToDelete);
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
		{
			if(m_facesToDelete != null)
			{

				// The caller's flag is kept so the finally block can put it back even when
				// DeleteFaces throws.
				bool bDisableStateTemp = UndoDisabled;
				// No snapshot is taken when undo is disabled, leaving MemStream as it was; a later
				// Undo with no snapshot asserts and returns UnknownError.
				WriteMeshToUndoStream(mesh);

				UndoDisabled = true;
				try
				{
					mesh.DeleteFaces(m_facesToDelete);
				}
				finally
				{
					UndoDisabled = bDisableStateTemp;
				}

			}
			else
			{
				// Reached when the face list is null, as after deserialization since the field is
				// NonSerialized; the method still returns Success.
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
			// ExecuteCommand also calls this when DeleteFaces throws an IwException, which puts
			// back the pre-deletion snapshot.
			return UpdateMeshFromUndoStream(mesh);
		}
	}
}
