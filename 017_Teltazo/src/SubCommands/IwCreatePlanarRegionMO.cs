/*
 * Holds a face ID list as an IwMeshOperation whose execute, update and undo steps all leave the
 * mesh unchanged and report Success. Because execution never throws here, ExecuteCommand never
 * reaches its catch-and-Undo path for this operation.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands 
{
	[Serializable]
	public class IwCreatePlanarRegionMO : IwMeshOperation
	{
		private IwTArray<int> m_faces;

		public IwCreatePlanarRegionMO(IwTArray<int> faces)
		{
			m_faces = new IwTArray<int>(faces);
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
		{
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Update(IwMesh mesh)
		{
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Undo(IwMesh mesh)
		{
			return IwModelerErrorCodes.Success;
		}
	}
}
