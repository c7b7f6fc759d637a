/*
 * Clears the X, Y and Z symmetry-plane flags on every vertex of the poly brep after writing the
 * brep to the undo stream; Undo restores what was written and Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
	
	[Serializable]
	public class IwRemoveSymmetryPMO : IwPolyModelingOperation
	{
		private IwAxis2Placement symmetryPlane;

		public IwRemoveSymmetryPMO(IwAxis2Placement currentSymmetryPlane)
		{
			this.symmetryPlane = currentSymmetryPlane;
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			// Written before the flags change, so Undo reads back the earlier state.
			WritePolyBrepToUndoStream(polyBrep);
			foreach (IwPolyVertex vertex in polyBrep.GetPolyVertices())
			{
				vertex.IsOnSymmetryZPlane = false;
				vertex.IsOnSymmetryXPlane = false;
				vertex.IsOnSymmetryYPlane = false;
			}
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
		{
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
		{
			return UpdatePolyBrepFromUndoStream(polyBrep);
		}

	}
}
