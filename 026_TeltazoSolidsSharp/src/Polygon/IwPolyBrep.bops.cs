using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	public partial class IwPolyBrep
	{
		/// <summary>
		/// Splits an edge and its radial ring at a new vertex at crSplitPoint, like the overload
		/// without the flag. For a closed edge (one vertex at both ends) the direction of its radial
		/// edges cannot be told from their vertices: bSelfClosing says they run the same way as
		/// pEdgeToSplit; when false they run against it, so each radial's first piece lies on the
		/// second piece of pEdgeToSplit and the two rings exchange those pieces.
		/// </summary>
		public void MakeVertexSplitPolyEdge(IwPolyEdge pEdgeToSplit, IwVector3d crSplitPoint, bool bSelfClosing, out IwPolyEdge rpNewEdge, out IwPolyVertex rpNewVertex)
		{
			bool bClosed = pEdgeToSplit.StartVertex == pEdgeToSplit.EndVertex;
			MakeVertexSplitPolyEdge(pEdgeToSplit, crSplitPoint, null, out rpNewEdge, out rpNewVertex);
			if (!bClosed || bSelfClosing)
				return;
			IwTArray<IwPolyEdge> firstRing = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> secondRing = new IwTArray<IwPolyEdge>();
			pEdgeToSplit.GetAllRadials(firstRing);
			rpNewEdge.GetAllRadials(secondRing);
			if (firstRing.Size < 2 && secondRing.Size < 2)
				return;
			List<IwPolyEdge> ringA = new List<IwPolyEdge> { pEdgeToSplit };
			List<IwPolyEdge> ringB = new List<IwPolyEdge> { rpNewEdge };
			for (int i = 0; i < secondRing.Size; i++)
				if (secondRing[i] != rpNewEdge) ringA.Add(secondRing[i]);
			for (int i = 0; i < firstRing.Size; i++)
				if (firstRing[i] != pEdgeToSplit) ringB.Add(firstRing[i]);
			LinkRadialRing(ringA);
			LinkRadialRing(ringB);
		}
	}
}
