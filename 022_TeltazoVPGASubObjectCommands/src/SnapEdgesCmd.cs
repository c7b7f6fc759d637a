/*
 * Moves the two end vertices of one control-mesh edge onto the ends of another edge. Both edges
 * are stored by unique id and looked up on each execution. The offsets go to an IwMoveVerticesPMO,
 * which is kept for undo, and the moved vertices are then snapped to the reference or symmetry
 * plane. If either id no longer resolves, nothing moves, but the geometry-change result is still
 * returned.
 */
using System;
using System.Collections.Generic;
using Teltazo.VPGA;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGA.Serialization;
using System.Collections.Concurrent;

namespace Teltazo.VPGASubObjectCommands {
	[Serializable()]
	public class SnapEdgesCmd : SubDCommand {
		private int EdgeToMove { get; set; }
		private int SnapToEdge { get; set; }
		private bool SameOrientation { get; set; }
		private IwMoveVerticesPMO MoveOperation { get; set; }
		public SnapEdgesCmd(SubDExecutive executive)
			: base(executive) { }

		protected override void Dispose(bool disposing) {
			if (!disposed) {
				if (disposing) {
					if (MoveOperation != null) {
						MoveOperation.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}

		public SnapEdgesCmd(SubDExecutive executive, IwPolyEdge edgeToMove, IwPolyEdge snapToEdge, bool sameOrientation)
			: base(executive) {
			// Ids rather than edge objects are stored, and ExecuteInternal resolves them against
			// the current control mesh.
			EdgeToMove = edgeToMove.UniqueId;
			SnapToEdge = snapToEdge.UniqueId;
			SameOrientation = sameOrientation;
		}

		protected override GeomCommandExecutionResult ExecuteInternal() {
			IwPolyEdge toMove = SubDExec.ControlMesh.IDMappersGetPolyEdge(EdgeToMove);
			IwPolyEdge snapTo = SubDExec.ControlMesh.IDMappersGetPolyEdge(SnapToEdge);
			Dictionary<IwPolyEdge, IwVector3d> delta = new Dictionary<IwPolyEdge, IwVector3d>();
			if (toMove != null && snapTo != null) {
				IwVector3d toMoveStart = new IwVector3d(0, 0, 0);
				IwVector3d toMoveEnd = new IwVector3d(0, 0, 0);
				// Example: toMove runs (0,0,0)-(1,0,0) and snapTo runs (0,1,0)-(1,1,0). Same
				// orientation gives offsets (0,1,0) for both ends. Reversed orientation gives
				// start (1,1,0) and end (-1,1,0), so the start lands on snapTo's end.
				if (SameOrientation) { 
					toMoveStart = snapTo.StartPoint - toMove.StartPoint;
					toMoveEnd = snapTo.EndPoint - toMove.EndPoint;
				} else {
					toMoveStart = snapTo.EndPoint - toMove.StartPoint;
					toMoveEnd = snapTo.StartPoint - toMove.EndPoint;
				}
				delta.Add(toMove, toMoveStart);
				// The start offset is keyed by toMove itself, and the end offset by its radial
				// edge, or by the CCW edge when there is no radial edge.
				if (toMove.Radial != null) {
					delta.Add(toMove.Radial, toMoveEnd);
				} else if (toMove.CCWPolyEdge != null) {
					delta.Add(toMove.CCWPolyEdge, toMoveEnd);
				}
				MoveOperation = new IwMoveVerticesPMO(delta,false);
				MoveOperation.ExecuteCommand(SubDExec.ControlMesh);
				SubDExec.SnapVerticesToReferenceOrSymmetryPlane(delta);
			}
			return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry);
		}
		protected override GeomOperationTypes UndoInternal(Teltazo.SolidsApplications.CommandStack.StackChangeType change = Teltazo.SolidsApplications.CommandStack.StackChangeType.MoveBack) {
			if (MoveOperation != null) {
				MoveOperation.Undo(SubDExec.ControlMesh);
			}
			return Teltazo.SolidsApplications.CommandStack.GeomOperationTypes.ControlAndSubD | Teltazo.SolidsApplications.CommandStack.GeomOperationTypes.Geometry;
		}

		public override bool IsGeometricOnly {
			get {
				return true;
			}
		}
		public override AbstractSubObjectCommand Copy() {
			return new SnapEdgesCmd(SubDExec){ EdgeToMove = this.EdgeToMove, SnapToEdge = this.SnapToEdge, SameOrientation = this.SameOrientation };
		}

		public override void WriteScript(ScriptBuilder sb) {
			this.WriteScriptStart(sb);
			sb.AppendFormat("newCommand.EdgeToMove = {0}", this.EdgeToMove);
			sb.AppendFormat("newCommand.SnapToEdge = {0}", this.SnapToEdge);
			// Written as a lowercase literal because bool.ToString() yields True or False.
			string sameOrientationStateAsString = "false";
			if (this.SameOrientation) {
				sameOrientationStateAsString = "true";
			}
			sb.AppendFormat("newCommand.SameOrientation = {0}", sameOrientationStateAsString);
			this.WriteScriptEnd(sb);
		}
	}
}
