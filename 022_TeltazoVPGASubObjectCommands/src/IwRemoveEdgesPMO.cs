/*
 * Removes the selected edges from a poly brep. An edge bounding a face is removed by joining the
 * coplanar faces on its sides, and a wire edge with a radial partner is removed from that lamina;
 * degenerate faces are cleaned up afterward. The brep is written to the undo stream first, and
 * Undo restores it; Update does nothing.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.NurbsSurface;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.CadInterface;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class IwRemoveEdgesPMO : IwPolyModelingOperation
	{
		[NonSerialized]
		protected IwTArray<IwPolyEdge> m_edgesToRemove;

		public bool MakeNewFace
		{
			get;set;
		}
		public IwRemoveEdgesPMO(IwTArray<IwPolyEdge> edgesToRemove, bool makeNewFace)
		{
			this.MakeNewFace = makeNewFace;
			this.m_edgesToRemove = new IwTArray<IwPolyEdge>(edgesToRemove);
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			WritePolyBrepToUndoStream(polyBrep);
			UndoDisabled = true;
			// Edges reported as modified by an earlier removal are skipped when the loop reaches
			// them, so a later step does not try to remove them again.
			HashSet<IwPolyEdge> edgesNotToConsider = new HashSet<IwPolyEdge>();
			IwTArray<IwPolyEdge> adjacentEdgesModifiedWhenEdgesRemoved = new IwTArray<IwPolyEdge>();
			foreach (IwPolyEdge edgeToRemove in this.m_edgesToRemove)
			{
				if (!edgesNotToConsider.Contains(edgeToRemove))
				{
					// Edges that have no face and are not wire edges with a radial partner are
					// left unchanged.
					if (edgeToRemove.PolyFace != null)
						polyBrep.RemoveEdgeBetweenCoplanarFaces(edgeToRemove, true, adjacentEdgesModifiedWhenEdgesRemoved);
					else if (edgeToRemove.IsWire() && edgeToRemove.Radial != null)
						polyBrep.RemoveWireEdgeFromLamina(edgeToRemove.Radial);
					foreach(IwPolyEdge edge in adjacentEdgesModifiedWhenEdgesRemoved)
						edgesNotToConsider.Add(edge);
				}
			}
			polyBrep.RemoveDegenerateFaces(0);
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
