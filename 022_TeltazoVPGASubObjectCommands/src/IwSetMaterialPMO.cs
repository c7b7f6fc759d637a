/*
 * Sets one material id on a fixed set of faces through the base SetMatieralOnFaces; Update reports
 * UnknownError.
 */
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class IwSetMaterialPMO : IwPolyModelingOperation
	{
		[NonSerialized]
		protected IwTArray<IwPolyFace> m_facesToSetMaterial;

		private int m_materialID;

		public IwSetMaterialPMO(IwTArray<IwPolyFace> faces, int materialID)
		{
			// A null face array is rejected here, so the later null check only matters for a
			// deserialized instance, whose non-serialized list is null.
			if (faces == null) throw new ArgumentNullException("faces");
			m_facesToSetMaterial = new IwTArray<IwPolyFace>(faces);
			m_materialID = materialID;
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			if (m_facesToSetMaterial != null)
			{
				SetMatieralOnFaces(m_facesToSetMaterial, m_materialID);
			}
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
		{
			return IwModelerErrorCodes.UnknownError;
		}
	}
}
