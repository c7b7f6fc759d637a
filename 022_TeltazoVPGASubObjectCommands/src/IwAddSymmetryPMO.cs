/*
 * Writes the poly brep to the undo stream when executed and makes no other change to it; Undo
 * restores what was written and Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.NurbsSurface;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.CadInterface;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class IwAddSymmetryPMO : IwPolyModelingOperation
	{
		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			WritePolyBrepToUndoStream(polyBrep);
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
		{
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
		{
			// Restores the state written by ExecuteCommandInternal.
			return UpdatePolyBrepFromUndoStream(polyBrep);
		}
	}
}
