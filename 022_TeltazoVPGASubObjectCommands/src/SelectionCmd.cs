/*
 * Records a sub-object selection as an undoable command and re-applies it when executed. The first
 * execution stores one reference point for each selected edge, vertex or face. Later executions
 * use those points to re-find elements whose ids no longer resolve to the same place, and rewrite
 * the ids in both the command and the executive's current selection. Soft-selection settings
 * travel with the selection, and vertex weights are recomputed when soft selection is enabled.
 * Undo asks the command stack for the selection in effect before, and WriteScript emits script
 * source that rebuilds the selection by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsApplications.ElementSupport;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp;
using Teltazo.SolidsApplications.CustomExceptions;
using System.Windows;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.SolidsWorksGeom;
using Teltazo.SolidsApplications;
using Teltazo.LicenseInterfaceCyborg;

namespace Teltazo.VPGASubObjectCommands {
	[Serializable()]
	public class SelectionCmd : AbstractSubObjectCommand {
		/// <summary>
		/// Private copy of the selection, taken in the constructor. ExecuteInternal may rewrite its
		/// ids, and Dispose releases it.
		/// </summary>
		public AbstractTopologySelection Selection { get; private set; }
		/// <summary>
		/// Holds one point per selected element, in selection order, and is null until the first
		/// execution fills it. Copy does not carry it over, so a copied command records fresh
		/// points.
		/// </summary>
		public IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> PointOnSelection { get; private set; }

		public SelectionCmd(AbstractExecutive executive, AbstractTopologySelection selection)
			: base(executive) {
			Selection = selection.Copy();
		}

		protected override void Dispose(bool disposing) {
			if (!disposed) {
				if (disposing) {
					if (Selection != null) {
						Selection.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}

		public override AbstractSubObjectCommand Copy() {
			// The new command's constructor calls Selection.Copy() again.
			return new SelectionCmd(AbsExec, Selection);
		}

		protected override GeomCommandExecutionResult ExecuteInternal() {
			// The executive gets a copy, so the id rewrites below are applied to both objects
			// separately.
			AbsExec.CurrentSelection = Selection.Copy();

			if (Selection is PolyEdgeSelection) {
				PolyEdgeSelection sel = Selection as PolyEdgeSelection;
				if (PointOnSelection == null) {
					// On the first run, the point at parameter 0.5 along each edge is stored as
					// that edge's reference.
					IwTArray<IwPolyEdge> en = sel.GetSelectedEdges(false);
					PointOnSelection = new IwTArray<IwVector3d>();
					foreach (IwPolyEdge n in en) {
						PointOnSelection.Add(n.Evaluate(0.5));
					}
				} else {
					// On replay, ids and stored points are paired by index i, so the i-th id must
					// correspond to the i-th recorded point.
					IwTArray<int> ids = sel.GetSelectedIds();
					IwSolutionArray paoa = new IwSolutionArray(4);
					for (int i = 0; i < ids.Size; i++) {
						int ix = ids[i];
						IwPolyEdge m = sel.PolyBrep.IDMappersGetPolyEdge(ix);
						if (m != null) {
							// see if the poedge is the same. If it is.. then it's been just serialized and doesn't need to be solved for.
							// Also, this happens after a new collapse and recreate when this edge may not be able to be found. Same a vertex/face below.
							if (m.Evaluate(0.5).DistanceBetween(PointOnSelection[i]) <= sel.PolyBrep.Tolerance) {
								continue;
							}
						}
						// Reached when the id is gone or its edge no longer sits at the stored
						// point. The mesh is searched within the model tolerance for any object at
						// that point, and if the first solution is an edge, its id replaces the
						// old one.
						IwPolySolver.PolyBrepPointSolve(sel.PolyBrep, PointOnSelection[i], IwSolverOperationType.e_anyObjectType, IwSolutionRequestedType.e_anyNumOfSolutions, sel.PolyBrep.Tolerance, 0d, null, paoa);
						if (paoa.Size > 0) {
							IwSolution dsol = paoa[0];
							IwPolyEdge pe = dsol.m_apObjects[0] as IwPolyEdge;
							if (pe != null) {
								AbsExec.CurrentSelection.Selection.Remove(ix);
								AbsExec.CurrentSelection.Selection.Add(pe.UniqueId);
								Selection.Selection.Remove(ix);
								Selection.Selection.Add(pe.UniqueId);
							} else {
								if (m != null) {
									// Reached when the id still resolves but the solver's first
									// hit is not an edge. If the id has vanished and there is no
									// edge hit, the element is passed over.
									IwAssert.Fails();
								}
							}
						} else {
							IwAssert.Fails();
						}
					}
				}
			}
			if (Selection is PolyVertexSelection) {
				PolyVertexSelection sel = Selection as PolyVertexSelection;
				// Vertices use their own positions as reference points, and the replay below
				// mirrors the edge case.
				if (PointOnSelection == null) {
					IwTArray<IwPolyVertex> vertices = sel.GetSelectedVertices();
					PointOnSelection = new IwTArray<IwVector3d>();
					foreach (IwPolyVertex vert in vertices) {
						PointOnSelection.Add(vert.Point);
					}
				} else {
					IwTArray<int> ids = sel.GetSelectedIds();
					IwSolutionArray paoa = new IwSolutionArray(4);
					for (int i = 0; i < ids.Size; i++) {
						int ix = ids[i];
						IwPolyVertex m = sel.PolyBrep.IDMappersGetPolyVertex(ix);
						if (m != null) {
							if (m.Point.DistanceBetween(PointOnSelection[i]) <= sel.PolyBrep.Tolerance) {
								continue;
							}
						}
						IwPolySolver.PolyBrepPointSolve(sel.PolyBrep, PointOnSelection[i], IwSolverOperationType.e_anyObjectType, IwSolutionRequestedType.e_anyNumOfSolutions, sel.PolyBrep.Tolerance, 0d, null, paoa);
						if (paoa.Size > 0) {
							IwSolution dsol = paoa[0];
							IwPolyVertex pv= dsol.m_apObjects[0] as IwPolyVertex;
							if (pv != null) {
								AbsExec.CurrentSelection.Selection.Remove(ix);
								AbsExec.CurrentSelection.Selection.Add(pv.UniqueId);
								Selection.Selection.Remove(ix);
								Selection.Selection.Add(pv.UniqueId);
							} else {
								if (m != null) {
									IwAssert.Fails();
								}
							}
						} else {
							IwAssert.Fails();
						}
					}
				}
			}
			if (Selection is PolyFaceSelection) {
				PolyFaceSelection sel = Selection as PolyFaceSelection;
				if (PointOnSelection == null) {
					// Faces use GetPoint() as their reference point.
					IwTArray<IwPolyFace> ipf = sel.GetSelectedFaces();
					PointOnSelection = new IwTArray<IwVector3d>();
					foreach (IwPolyFace ip in ipf) {
						IwVector3d pos = ip.GetPoint();
						PointOnSelection.Add(pos);
					}
				} else {
					IwTArray<int> ids = sel.GetSelectedIds();
					IwSolutionArray paoa = new IwSolutionArray(4);
					for (int i = 0; i < ids.Size; i++) {
						int ix = ids[i];
						IwPolyFace m = sel.PolyBrep.IDMappersGetPolyFace(ix);
						if (m != null) {
							if (m.GetPoint().DistanceBetween(PointOnSelection[i]) <= sel.PolyBrep.Tolerance) {
								continue;
							}
						}
						IwPolySolver.PolyBrepPointSolve(sel.PolyBrep, PointOnSelection[i], IwSolverOperationType.e_anyObjectType, IwSolutionRequestedType.e_anyNumOfSolutions, sel.PolyBrep.Tolerance, 0d, null, paoa);
						if (paoa.Size > 0) {
							IwSolution dsol = paoa[0];
							IwPolyFace pf = dsol.m_apObjects[0] as IwPolyFace;
							// Unlike the edge and vertex branches, a solution that is not a face
							// is skipped without an assertion.
							if (pf != null) {
								AbsExec.CurrentSelection.Selection.Remove(ix);
								AbsExec.CurrentSelection.Selection.Add(pf.UniqueId);
								Selection.Selection.Remove(ix);
								Selection.Selection.Add(pf.UniqueId);
							}
						} else {
							IwAssert.Fails();
						}
					}
				}
			}
			// Soft-selection settings are copied from this command's selection even when no
			// element type matched above.
			AbsExec.CurrentSelection.SoftSelectionEnabled = Selection.SoftSelectionEnabled;
			AbsExec.CurrentSelection.SoftSelectionRings = Selection.SoftSelectionRings;
			// When soft selection is enabled, the rings value becomes the expansion factor of the
			// shared IwSoftSelect, which is created on first use. Vertex weights are then
			// recomputed from it.
			if (AbsExec.CurrentSelection.SoftSelectionEnabled) {
				AbsExec.SoftSelectionRings = AbsExec.CurrentSelection.SoftSelectionRings;
				AbsExec.SoftSelectionEnabled = AbsExec.CurrentSelection.SoftSelectionEnabled;
				if (AbsExec.SoftSel == null) {
					AbsExec.SoftSel = new IwSoftSelect();
				}
				AbsExec.SoftSel.ExpansionFactor = AbsExec.CurrentSelection.SoftSelectionRings;
				AbsExec.CurrentSelection.ComputeVertexWeights(AbsExec.SoftSel);
			}
			return new GeomCommandExecutionResult(Teltazo.SolidsApplications.CommandStack.GeomOperationTypes.SelectionChange);
		}

		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
			// Events are suspended while the selection and its soft-selection settings are
			// replaced, and resumed afterwards.
			AbsExec.EventsSuspended = true;
			// The previous selection depends on the stack direction given by change and may be
			// null. In that case the current selection becomes null and the soft-selection
			// settings are left unchanged.
			AbstractTopologySelection asel = AbsExec.CommandStack.FindPreviousSelection(change);
			AbsExec.CurrentSelection = asel;
			if (AbsExec.CurrentSelection != null) {
				AbsExec.SoftSelectionRings = AbsExec.CurrentSelection.SoftSelectionRings;
				AbsExec.SoftSelectionEnabled = AbsExec.CurrentSelection.SoftSelectionEnabled;
				if (AbsExec.CurrentSelection.SoftSelectionEnabled) {
					if (AbsExec.SoftSel == null) {
						AbsExec.SoftSel = new IwSoftSelect();
					} 
					AbsExec.SoftSel.ExpansionFactor = AbsExec.CurrentSelection.SoftSelectionRings;
					AbsExec.CurrentSelection.ComputeVertexWeights(AbsExec.SoftSel);
				}
			}
			AbsExec.EventsSuspended = false;
			return GeomOperationTypes.SelectionChange;
		}
		public override bool IsGeometricOnly {
			get { return true; }
		}
		public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd) {
			// This is an exact type match, so a subclass of SelectionCmd does not merge. Merging
			// itself does nothing, since a selection never changes the mesh.
			if (previousCmd.GetType() == typeof(SelectionCmd)) {
				return true;
			}
			return false;
		}

		public override string GetName() {
			return CommandStrings.UI_SelectionGroupTitle;
		}

		public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd) {
			//do nothing because this command does not change the IwBrep.
		}

		public override void WriteScript(ScriptBuilder sb) {
			// Ids are read after any replay remapping, so the script reproduces the selection by
			// its current ids.
			IwTArray<int> selIDs = this.Selection.GetSelectedIds();
			sb.AppendIntArray("ids", selIDs);

			sb.AppendLine("AbstractGeomObject absGeom =  Global.CurrentEditingObject as AbstractGeomObject;");
			sb.AppendLine("AbstractExecutive absExec = absGeom.AbsExecutive;");
			sb.AppendFormat("AbstractTopologySelection selection = AbstractTopologySelection.CreateSelection(absExec,TopologyType.{0});", this.Selection.SelectionType);
			sb.AppendLine("selection.AddIDArray(ids);");
			sb.AppendLine("SelectionCmd selectionCmd = new SelectionCmd(absExec,selection);");
			sb.AppendLine("selectionCmd.Send();");

			// When the edited object is a VPGASubDObject, the emitted script forces a full mesh
			// view update and invalidates the object.
			sb.AppendLine("VPGASubDObject subObj = absGeom as VPGASubDObject;");
			sb.AppendLine("if (subObj != null) {");
			sb.AddIndent();
			sb.AppendLine("subObj.SubDModelViewManager.MeshModificationTypesSinceLastUpdate |= GeomOperationTypes.ForceFullUpdate;");
			sb.AppendLine("subObj.Invalidate(ValidationTypes.All);");
			sb.RemoveIndent();
			sb.AppendLine("}");
		}

	}
}
