/*
 * Sews the poly brep's topology with a tolerance derived from its edge lengths, then reapplies the
 * brep's tolerance. The brep is written to the undo stream first so that Undo can restore it;
 * Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.NurbsSurface;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.CadInterface;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class IwSewTopologyPMO : IwPolyModelingOperation
	{
		public IwSewTopologyPMO()
			: base()
		{
		}
		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			WritePolyBrepToUndoStream(polyBrep); 
			IwTArray<IwPolyEdge> edgesToDelete = new IwTArray<IwPolyEdge>();
			polyBrep.GetWirePolyEdges(edgesToDelete);
			double minedge, averagelength;
			ComputeMinAndAverageEdgeSize(polyBrep, out minedge, out averagelength);
			// Starts at a twentieth of the shortest edge and switches to a third of the average
			// whenever the average exceeds a fifth of that value; with shortest 2 and average 10,
			// 0.1 becomes 10/3, about 3.33.
			double sewingValue = (minedge / 20);
			if (averagelength > (sewingValue / 5))
				sewingValue = (averagelength / 3);
			int outMerges, outSplits;
			polyBrep.Sew(sewingValue, true, false, true, out outSplits, out outMerges, false, true, null, false);
			polyBrep.SetTolerance(polyBrep.Tolerance, true);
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
