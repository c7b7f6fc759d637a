/*
 * Fills holes bounded by lamina edges with new faces. When undo is enabled, it first walks the
 * lamina loop of each selected edge once and records lamina–radial id pairs. The new faces take
 * the highest material id found on the selected laminas' faces. Each new face is recorded for undo
 * and gets attribute 325 copied from the radial partners of its edges.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class IwFillLaminaLoopsPMO : IwPolyModelingOperation
	{
		[NonSerialized]
		protected IwTArray<IwPolyEdge> m_laminasToFill;

		[NonSerialized] public IwTArray<IwPolyFace> newFaces;

		/// <summary>
		/// Forwarded to FillLaminaHoles as its triangulate argument.
		/// </summary>
		private bool m_triangulate;

		public IwFillLaminaLoopsPMO(IwTArray<IwPolyEdge> laminasToFill, bool triangulate)
		{
			m_laminasToFill = new IwTArray<IwPolyEdge>(laminasToFill);
			m_triangulate = triangulate;
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			if (m_laminasToFill != null)
			{
				newFaces = new IwTArray<IwPolyFace>();

				IwTArray<IwPolyEdge> edgeLoop = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
				if (!UndoDisabled)
				{

					// Every lamina edge in the brep is collected because FindLaminaLoop walks from
					// the seed edge through this list.
					polyBrep.GetLaminaEdges(laminaEdges);

					HashSet<IwPolyEdge> hash = new HashSet<IwPolyEdge>();
					foreach (IwPolyEdge lamina in m_laminasToFill)
					{
						// A seed already in the hash set belongs to a loop walked from an earlier
						// seed, so each loop's pairs are recorded only once.
						if (!hash.Contains(lamina) && IwPolyBrep.FindLaminaLoop(laminaEdges, lamina, edgeLoop, true))
						{
							foreach (IwPolyEdge lam in edgeLoop)
							{
								if (!hash.Contains(lam))
								{
									hash.Add(lam);
									// if the lamina bounds some wires, cache it the him and wire, for undo removal.
									if (lam.Radial != null)
									{
										RemoveWiresFromLaminasUndoGet.Add(
											new KeyValuePair<int, int>(lam.UniqueId, lam.Radial.UniqueId));
									}
								}
							}
						}
					}
				}
				// Starts at 0, so the new faces get 0 when no selected lamina has a face; laminas
				// on faces with ids 2 and 5 give 5.
				int matID = 0;

				foreach (var lam in m_laminasToFill)
				{
					if (lam.PolyFace != null)
						matID = Math.Max(matID, lam.PolyFace.MaterialID);
				}
				polyBrep.FillLaminaHoles(20000, newFaces, m_laminasToFill, m_triangulate, true);

				foreach (var face in newFaces)
				{
					face.MaterialID = matID;
                    // Face ids are recorded only when undo is enabled, matching the wire pairs
                    // gathered above.
                    if (!UndoDisabled)
                        MakeFacesUndoGet.Add(face.UniqueId);

					foreach (var edge in face.GetPolyEdges())
					{
						// New edges without a radial partner, or whose partner lacks attribute
						// 325, are left unchanged.
						var edgeFromNext = edge.Radial;
						if (edgeFromNext != null)
						{
							var edgeEv = edgeFromNext.FindAttribute(325);
							if (edgeEv != null)
							{
								edge.AddAttribute(edgeEv);
							}
						}
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
		{
			return IwModelerErrorCodes.Success;
		}

		
	}
}
