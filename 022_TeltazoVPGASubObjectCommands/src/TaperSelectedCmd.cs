/*
 * Tapers the selected control-mesh vertices. Each vertex is offset by the difference between its
 * position as deformed by taperDeformer and its current position, and the offsets are applied
 * through an IwMoveVerticesPMO kept for undo. The taper settings are dialog parameters stored
 * through GetValue and SetValue under their property names. Mesh normals are recomputed after
 * moving and after undoing.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsApplications.CustomExceptions;
using Teltazo.SolidsApplications;
using Teltazo.SolidsApplications.ElementSupport;
using Teltazo.SolidsApplications.MenuBuilding;
using Teltazo.SolidsApplications.UserInteraction;
using Teltazo.VPGA;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using System.Windows;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using System.Windows.Media;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.VPGASubObjectCommands {
	[Serializable()]
	public class TaperSelectedCmd : InteractiveCommand {

        /// <summary>
        /// Holds the move that ExecuteInternal applied, so UndoInternal can reverse it and Dispose
        /// can release it.
        /// </summary>
        protected IwMoveVerticesPMO taperOperation { get; set; }
		/// <summary>
		/// Must be assigned before ExecuteInternal runs; nothing in this class creates it.
		/// </summary>
		public IwTaperDeformer taperDeformer;
		/// <summary>
		/// Each value lives in the base-class store under the property name, so the string keys
		/// must match.
		/// </summary>
		[DialogDefaultable]
		[Param(Title = "Taper Amount", Default = 0, Min = -0.9, Max = 10, Inc = 0.1)]
		public double TaperAmount {
			get { return GetValue<double>("TaperAmount"); }
			set { SetValue("TaperAmount", value); }
		}
		
		[DialogDefaultable]
		[Param(Title = "Taper Curve Strength", Default = 0, Min = -0.8, Max = 3, Inc = 0.1)]
		public double TaperCurveStrength {
			get { return GetValue<double>("TaperCurveStrength"); }
			set { SetValue("TaperCurveStrength", value); }
		}
		
		[DialogDefaultable]
		[Param(Title = "TaperCurveType", Default = IwTaperCurveType.e_taperLinear)]
		public IwTaperCurveType TaperCurveType {
			get { return GetValue<IwTaperCurveType>("TaperCurveType"); }
			set { SetValue("TaperCurveType", value); }
		}
		
		[DialogDefaultable]
		[Param(Title = "Taper Direction", Default = IwTaperAxisToggle.e_taperAsymmetricalRadial)]
		public IwTaperAxisToggle TaperDirection {
			get { return GetValue<IwTaperAxisToggle>("TaperDirection"); }
			set { SetValue("TaperDirection", value); }
		}
		
		[DialogDefaultable]
		[Param(Title = "Switch Taper Direction", Default = false)]
		public bool SwitchTaperDirection {
			get { return GetValue<bool>("SwitchTaperDirection"); }
			set { SetValue("SwitchTaperDirection", value); }
		}
		
		public TaperSelectedCmd(AbstractExecutive executive)
			: base(executive) {
			}


		protected override void Dispose(bool disposing) {
			if (!disposed) {
				if (disposing) {
					if (taperOperation != null) {
						taperOperation.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}

        protected override GeomCommandExecutionResult ExecuteInternal() {
            // When SubDExec is null nothing moves, yet the geometry-change result is still
            // returned.
            if (SubDExec != null) {
                Dictionary<IwPolyVertex, IwVector3d> deltas = new Dictionary<IwPolyVertex, IwVector3d>();
                foreach (IwPolyVertex vertex in SubDExec.CurrentSelection.GetPolyVertices()) {
                    IwVector3d movement = taperDeformer.DeformPoint(vertex.Point) - vertex.Point;
                    // Dictionary.Add throws if the selection yields the same vertex twice.
                    deltas.Add(vertex, movement);
                }
                taperOperation = new IwMoveVerticesPMO(deltas,false);
                taperOperation.ExecuteCommand(SubDExec.ControlMesh);
				// snap to reference, snapping is dependant on positions of the vertices being pre transform.
				SubDExec.SnapVerticesToReferenceOrSymmetryPlane(deltas);
                // Normals are recomputed after the vertices have moved, and again after undo.
                SubDExec.ControlMesh.UpdateNormalInformation(null);
            }
            return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
            if (taperOperation != null) {
                // Does nothing if the command never executed with a SubDExec.
                taperOperation.Undo(SubDExec.ControlMesh);
                 SubDExec.ControlMesh.UpdateNormalInformation(null);
            }
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// In-place updates are reported as allowed, but UpdateInPlace moves no vertices; it only
        /// returns the change flags.
        /// </summary>
        protected override bool CanUpdateInPlace() {
			return true;
		}

		protected override GeomOperationTypes UpdateInPlace() {
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

		public override AbstractSubObjectCommand Copy() {
            // The copy gets only the executive, so the taper operation and deformer are not
            // carried over. Null is returned when there is no SubDExec.
            if (this.SubDExec != null) {
                return new TaperSelectedCmd(this.SubDExec);
            }
            return null;
		}

		public override string GetName() {
			return CommandLabels.Taper;
		}
	}
}
