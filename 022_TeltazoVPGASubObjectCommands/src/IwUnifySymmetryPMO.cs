/*
 * Writes the poly brep to the undo stream on execute and changes nothing else; Undo sets
 * m_forwardPointers to null, then restores what was written, and Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.VPGASubObjectCommands
{
	
	[Serializable]
	public class IwUnifySymmetryPMO : IwPolyModelingOperation
	{
		private IwAxis2Placement symmetryPlane;
		[NonSerialized]
		public Dictionary<object, object> m_forwardPointers;

		public IwUnifySymmetryPMO(IwAxis2Placement currentSymmetryPlane)
		{
			this.symmetryPlane = currentSymmetryPlane;
		}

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
			// m_forwardPointers is null after any Undo, whatever it held before.
			m_forwardPointers = null;
			return UpdatePolyBrepFromUndoStream(polyBrep);
		}

	}
}
