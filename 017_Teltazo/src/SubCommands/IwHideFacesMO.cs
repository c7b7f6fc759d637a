/*
 * Hides faces by setting a hide flag in each face's flag word, and undoes this by writing back the
 * flag words saved before the change. Face IDs are one-based while FaceBitFlags is zero-based,
 * hence the ID - 1 indexing. Both execution and undo clear the mesh's BVHTree afterwards.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands
{
	[Serializable]
	public class IwHideFacesMO : IwMeshOperation
	{
		[NonSerialized]
		protected IwTArray<int> m_facesToHide;
		private IwTArray<int> m_undoFaces;
		private IwTArray<ListNodeBitFlags>
		m_visibilityUndo;

		public IwHideFacesMO(IwTArray<int> facesToHide)
		{
			m_facesToHide = new IwTArray<int>(facesToHide);
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
		{
			// m_undoFaces is recreated on every run; when undo is enabled, both undo arrays get
			// one slot per requested face, and slot i holds the old flag word and the ID of
			// m_facesToHide[i].
			m_undoFaces = new IwTArray<int>();
			if (!UndoDisabled)
			{
			m_visibilityUndo = new IwTArray<ListNodeBitFlags>();
			m_visibilityUndo.SetSize(m_facesToHide.Size);
			m_undoFaces.SetSize(m_facesToHide.Size);
			for (int i = 0; i < m_facesToHide.Size; i++)
			{
				// An ID whose index ID - 1 is not below FaceBitFlags.Size leaves its slots at
				// their default values.
				if (i < m_facesToHide.Size && m_facesToHide[i] - 1 < mesh.FaceBitFlags.Size)
				{
					m_visibilityUndo[i] = mesh.FaceBitFlags[m_facesToHide[i] - 1];
					m_undoFaces[i] = m_facesToHide[i];
				}
			}
			}

			foreach (int faceID in m_facesToHide)
			{
				// SetFlagStatic returns the updated flag word, and that word replaces the face's
				// entry.
				mesh.FaceBitFlags[faceID - 1] = IwAObject.SetFlagStatic(mesh.FaceBitFlags[faceID - 1], ListNodeBitFlags.HideBitFlag);
			}
			mesh.BVHTree = null; //trigger a reset

			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Update(IwMesh mesh)
		{
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Undo(IwMesh mesh)
		{
			// The whole saved flag word goes back for each recorded face, so every bit returns to
			// its pre-hide value, not only the hide bit.
			for (int i = 0; i < m_visibilityUndo.Size; i++)
			{
				mesh.FaceBitFlags[m_undoFaces[i] - 1] = m_visibilityUndo[i];
			}
			mesh.BVHTree = null; //trigger a reset

			return IwModelerErrorCodes.Success;
		}
	}
}
