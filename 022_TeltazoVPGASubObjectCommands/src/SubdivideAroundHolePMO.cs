/*
 * Writes the whole brep to the undo stream, turns off incremental undo and assigns IDs to new
 * topology. The lamina edges are only checked for null. Undo reloads the stream, and Update
 * reports UnknownError.
 */
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class SubdivideAroundHolePMO : IwPolyModelingOperation
	{
		[NonSerialized] protected IwTArray<IwPolyEdge> m_laminaEdges;

		public SubdivideAroundHolePMO(IwTArray<IwPolyEdge> laminaEdges)
		{
			if (laminaEdges == null) throw new ArgumentNullException("loop");
			m_laminaEdges = laminaEdges;
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			if (m_laminaEdges != null)
			{
				WritePolyBrepToUndoStream(polyBrep);
				// Set after the snapshot, so Undo relies only on the stream and not on per-step
				// records.
				UndoDisabled = true;

				polyBrep.IDMappersAssignIDsToNewTopology();
			}
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
		{

			return UpdatePolyBrepFromUndoStream(polyBrep);
		}
		
		public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
		{
			return IwModelerErrorCodes.UnknownError;
		}


	}
}
