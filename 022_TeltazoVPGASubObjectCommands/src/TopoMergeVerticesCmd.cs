/*
 * Merges the selected control-mesh vertices. It builds a move vector for each vertex and applies
 * them as one move operation, then runs a merge operation over the same vertices, then snaps the
 * moved vertices. UndoInternal reverses the merge and then the move. The merge is soft when a
 * lamina selection of more than three vertices splits into clear nearest-neighbour pairs, each
 * pair meeting at its midpoint; otherwise every vertex goes to one point. The surviving vertices
 * become the new selection.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoMergeVerticesCmd : SubDCommand
    {
        private IwMergeVerticesPMO m_mergeVertsCMD;
        private IwMoveVerticesPMO m_moveVerticesCMD;
        public TopoMergeVerticesCmd(SubDExecutive executive) : base(executive)
        {
            smartConstrain = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_mergeVertsCMD != null)
                    {
                        m_mergeVertsCMD.Dispose();
                    }

                    if (m_moveVerticesCMD != null)
                    {
                        m_moveVerticesCMD.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            TopoMergeVerticesCmd newCmd = new TopoMergeVerticesCmd(SubDExec);
            return newCmd;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
			//Makes sure we recompute the control mesh normals
			// Make sure to not to recompute the reference geometry when executing this. Setting it to ReferenceGeometrySimulation Status.Invalid and Real Status.
			SubDExec.Invalidate(ValidationTypes.GNodeTemporaryDataValid);
			SubDExec.Invalidate(ValidationTypes.GNodeControlMeshValid);

			SubDExec.CurrentSelection.GetFacesAdjacentToSelection();
            var vertices = SubDExec.CurrentSelection.GetPolyVertices();
			IwPolyVertex lastTouchedVertex = null;
			PolyVertexSelection vertsel = SubDExec.CurrentSelection as PolyVertexSelection;
			// An ID of 0 counts as no first selected vertex. Otherwise that vertex's position
			// later overrides the averaged merge point.
			if (vertsel != null && vertsel.FirstObjectSelected > 0)
			{
				lastTouchedVertex = SubDExec.ControlMesh.IDMappersGetPolyVertex(vertsel.FirstObjectSelected);
			}

            Dictionary<IwPolyVertex, IwVector3d> moveCrvs = new Dictionary<IwPolyVertex, IwVector3d>();

			// Soft merging needs every selected vertex to be a lamina vertex; a single non-lamina
			// vertex turns it off.
			bool isLamina = true;
            foreach (IwPolyVertex v in vertices)
            {
                if (!v.IsLaminaVertex())
                {
                    isLamina = false;
                }
            }

			bool wantSoft = false;
			if(vertices.Size > 3 & isLamina)
			{
				wantSoft = true;
				//find pairs that are closest and move those verts to their midpoint, then find mins for remaining, then merge verts
				IwTArray<double> closestDist = new IwTArray<double>();
				closestDist.SetSize(vertices.Size);
				IwTArray<int> pairedWithVert = new IwTArray<int>();
				pairedWithVert.SetSize(vertices.Size);
				// Each vertex searches only later vertices, so a pair is found from its lower
				// index. The last vertex gets -1 as partner and 1.7976931348623158e+307 as
				// distance.
				for (int i = 0; i < vertices.Size; i++)
				{
					double minCord = 1.7976931348623158e+307;
					int closestVertInd = -1;
					for (int j = (i + 1); j < vertices.Size; j++)
					{
						double cordLength = vertices[i].Point.DistanceBetween(vertices[j].Point);
						if (cordLength < minCord)
						{
							minCord = cordLength;
							closestVertInd = j;
						}
					}
                    closestDist[i] = minCord;
					pairedWithVert[i] = closestVertInd;

				}

                IwTArray<IwPolyVertex> vertPairs = new IwTArray<IwPolyVertex>();
                //collect the pairs first
                for (int i = 0; i < vertices.Size - 1; i++)
                {
                    // Example: lamina vertices A(0,0,0), B(0.1,0,0), C(5,0,0) and D(5.1,0,0) give
                    // partners A-B, B-C and C-D. A-B is accepted because no other vertex is nearer
                    // to B than 0.1, and B's entry is then cleared. C-D is accepted the same way,
                    // so A and B meet at (0.05,0,0) and C and D meet at (5.05,0,0).
                    if (pairedWithVert[i] >= 0)
                    {
                        double closeDist = closestDist[i];
                        IwPolyVertex v1 = vertices[i];
                        IwPolyVertex v2 = vertices[pairedWithVert[i]];
						double closestToOtherDist = 1.7976931348623158e+307;
						for (int j = 0; j < vertices.Size; j++)
						{
							IwPolyVertex curV = vertices[j];
							if (curV != v1 && curV != v2)
							{
								double curDist = curV.Point.DistanceBetween(v2.Point);
								if(curDist < closestToOtherDist)
								{
									closestToOtherDist = curDist;
								}
							}
							
						}
						bool partnerAlreadyPaired = false;
						for (int k = 0; k < vertPairs.Size; k++)
						{
							if (vertPairs[k] == v2)
							{
								partnerAlreadyPaired = true;
							}
						}
						// If any other vertex is nearer to the partner than the pair is to each
						// other, or the partner is already paired, the pairing is unclear and
						// everything is merged into one point instead.
						if(closestToOtherDist < closeDist || partnerAlreadyPaired)
						{
							wantSoft = false;
							break;
						}
						vertPairs.Add(v1);
						vertPairs.Add(v2);
						// Clearing the partner's entry stops it from starting a second pair of its
						// own.
						pairedWithVert[pairedWithVert[i]] = -1;
					}
                }
				// Only paired vertices get move vectors here; any vertex left out of the pairs
				// stays where it is before the merge.
				if (wantSoft)
				{ 
					//there are pairs, the dist wasn't too far like an island, so move them
					//must modify the loop so that it iterates by 2
					for (int i = 0; i < vertPairs.Size; i++)
					{
						// The body advances i once more, so each pass reads one stored pair and
						// the loop steps by two.
						IwPolyVertex v1 = vertPairs[i++];
						IwPolyVertex v2 = vertPairs[i];

						IwVector3d newPoint = (v1.Point + v2.Point) / 2;
						// When reference geometry exists and the closest-point lookup succeeds,
						// the midpoint is replaced by the closest point on it.
						if (SubDExec.ReferenceGeometry != null)
						{
							double closestDistance = 0;
							IwVector3d closestPoint = default(IwVector3d);
							int closestPar = 0;
							if (SubDExec.ReferenceGeometry.ClosestPoint(newPoint, 1.7976931348623158e+307, ref closestDistance, ref closestPoint, ref closestPar))
							{
								newPoint = closestPoint;
							}
						}

						IwVector3d v1ToPairDelta = newPoint - v1.Point;
						moveCrvs.Add(v1, v1ToPairDelta);


						IwVector3d v2ToPairDelta = newPoint - v2.Point;
						moveCrvs.Add(v2, v2ToPairDelta);
					}

				}
				
			}
			if(!wantSoft)
			{
				// The hard merge target is the average of all selected points; for example,
				// (0,0,0), (3,0,0) and (0,3,0) give (1,1,0). It is snapped to reference geometry
				// only if at least one vertex is constrained to it.
				IwVector3d newPoint = new IwVector3d(0, 0, 0);
				bool constrained = false;
				foreach (IwPolyVertex v in vertices)
				{
                    newPoint += v.Point;
					if (v.IsConstrainedToReference)
					{
						constrained = true;
					}
				}
				newPoint /= vertices.Size;
				if (SubDExec.ReferenceGeometry != null && constrained)
				{
					double closestDistance = 0;
					IwVector3d closestPoint = default(IwVector3d);
					int closestPar = 0;
					if (SubDExec.ReferenceGeometry.ClosestPoint(newPoint, 1.7976931348623158e+307, ref closestDistance, ref closestPoint, ref closestPar))
					{
						newPoint = closestPoint;
					}
				}
				// Applied last, so the first selected vertex's position wins over both the average
				// and the snapped point, and that vertex itself gets a zero move.
				if (lastTouchedVertex != null)
				{
					newPoint = lastTouchedVertex.Point;
				}
				foreach (IwPolyVertex v in vertices)
				{
					IwVector3d outChain = newPoint - v.Point;
					moveCrvs.Add(v, outChain);
				}


            }
			m_moveVerticesCMD = new IwMoveVerticesPMO(moveCrvs, false);
			m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);
			// The merge runs on the already-moved mesh, and wantSoft tells it which kind of merge
			// the move vectors were built for.
			m_mergeVertsCMD = new IwMergeVerticesPMO(vertices, wantSoft);
			m_mergeVertsCMD.ExecuteCommand(SubDExec.ControlMesh);
			SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveCrvs);
			GeomCommandExecutionResult ret = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
			ret.NewSelection = new PolyVertexSelection(SubDExec);
            // Survivor IDs are copied into the new selection. Then the native list is disposed and
            // the field set to null, so the command does not keep it.
            if(m_mergeVertsCMD.m_survivingVerticesNS != null)
            {
                foreach (IwPolyVertex polyVert in m_mergeVertsCMD.m_survivingVerticesNS)
                {
                    ret.NewSelection.Add(polyVert.UniqueId);
                }
                m_mergeVertsCMD.m_survivingVerticesNS.Dispose();
			}
            m_mergeVertsCMD.m_survivingVerticesNS = null;
			
			return ret;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_mergeVertsCMD.Undo(SubDExec.ControlMesh);
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Strings.CommandLabels.MergeVertices;
        }
    }
}
