/*
 * Twists the selected control-mesh vertices with an IwTwistDeformer. Each vertex's offset is its
 * deformed position minus its current position, keyed by the vertex's FirstPolyEdge and applied
 * through an IwMoveVerticesPMO kept for undo. While the angle changes interactively, UpdateInPlace
 * rolls back the previous movement and recomputes the offsets into the same operation rather than
 * creating a new one. SetTwistAngleWithSnap pulls angles toward multiples of SnapAngleDeg before
 * storing them.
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
    public class TwistSelectedCmd : InteractiveCommand {
        protected IwMoveVerticesPMO m_twistOperation { get; set; }
       
		/// <summary>    
		/// Deformer that applies the twist
        /// </summary>
        public IwTwistDeformer m_twistDeform { get; set; }

		[DialogDefaultable]
        [AngleParam(AngleUnits.e_degrees,
        Title = "Twist Angle" ,
        Default = 0d,
        Min = -360000d,
        Max = 360000d,
        Inc = 3d)]
        public Angle TwistAngle {
            get { return GetValue<Angle>("TwistAngle"); }
            set { SetValue("TwistAngle", value); }
        }

        public void SetTwistAngleWithSnap(double angle){
            // Example with SnapAngleDeg 10: 27 gives (27+8)%10 = 5, diff 5-8 = -3, angle 30. Then
            // 21 gives 29%10 = 9, diff 1, angle 20. Then -27 gives -35%10 = -5 in C#, diff -5+8 =
            // 3, angle -30.
            if (SnapAngleDeg > 0) {
                double addOrSubtract = 8;
                if (angle < 0) {
                    addOrSubtract = -addOrSubtract;
                }
                double sign = SnapAngleDeg;
                // The positive bias is capped at SnapAngleDeg. A negative bias can never exceed
                // it, because this branch requires SnapAngleDeg > 0.
                if (addOrSubtract > sign) {
                    addOrSubtract = sign;
                }
                double diff = (angle + addOrSubtract) % SnapAngleDeg;
                if (Math.Abs(diff) < 16) {
                    diff = diff - addOrSubtract;
                    angle = angle - diff;
                }
            }
			// The snapped value is passed through the UI snap-and-truncate as a Distance and comes
			// back as degrees.
			Distance dist = GlobalFramework.UICallback.SnapAndTruncate(new Distance(angle));
			TwistAngle = new Angle(AngleUnits.e_degrees, dist.DistanceInUnits);
        }
		[DialogDefaultable]
		[Param(Title = "Snap Angle Degrees", Default = 10, Min = 0, Max = 1000, Inc = 3)]
		public double SnapAngleDeg {
			get { return GetValue<double>("SnapAngleDeg"); }
			set { SetValue("SnapAngleDeg", value); }
		}

		[DialogDefaultable]
        [Param(
            Title = "Twist Axis",
            Default = IwAxisType.e_zAxisType)]
        public IwAxisType TwistAxis {
            get { return GetValue<IwAxisType>("TwistAxis"); }
            set { SetValue("TwistAxis", value); }
        }

		[DialogDefaultable]
        [Param(
            Title = "Switch Pivot",
            Default = false)]
        public bool SwitchTwistPivot {
            get { return GetValue<bool>("SwitchTwistPivot"); }
            set { SetValue("SwitchTwistPivot", value); }
        }
        public TwistSelectedCmd(AbstractExecutive executive)
            : base(executive) {
       // Created once per command and reused by every execution and in-place update.
       m_twistDeform = new IwTwistDeformer();
        }


		protected override void Dispose(bool disposing) {
			if (!disposed) {
				if (disposing) {
					if (m_twistOperation != null) {
						m_twistOperation.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}
        protected override GeomCommandExecutionResult ExecuteInternal() {
            if (SubDExec != null) {
                SubDExec.ClearSoftSelection();
                // The deformer takes the angle in degree units on each run, so the current
                // TwistAngle is used both here and in UpdateInPlace.
                m_twistDeform.m_dTwistAngleDeg = this.TwistAngle.AngleInUnits;
                Dictionary<IwPolyEdge, IwVector3d> deltas = new Dictionary<IwPolyEdge, IwVector3d>();
                foreach (IwPolyVertex vertex in SubDExec.CurrentSelection.GetPolyVertices()) {
                    IwVector3d movement = m_twistDeform.DeformPoint(vertex.Point) - vertex.Point;
                    // Each vertex's offset is keyed by its FirstPolyEdge, the key type
                    // IwMoveVerticesPMO takes here.
                    deltas.Add(vertex.FirstPolyEdge, movement);
                }
                m_twistOperation = new IwMoveVerticesPMO(deltas,false);
                m_twistOperation.ExecuteCommand(SubDExec.ControlMesh);
				SubDExec.SnapVerticesToReferenceOrSymmetryPlane(deltas);
			}
			return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
            if (m_twistOperation != null) {
                // Reverses the operation built by ExecuteInternal; UpdateInPlace reuses that same
                // object rather than replacing it.
                m_twistOperation.Undo(SubDExec.ControlMesh);
            }
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        protected override GeomOperationTypes UpdateInPlace() {
            if (m_twistOperation != null) {
                // The previous twist is undone first so that vertex.Point below holds the
                // untwisted positions. Otherwise each update would twist on top of the last one.
                m_twistOperation.UndoVertexMovement(SubDExec.ControlMesh);
                SubDExec.CurrentSelection.GetWeightedPolyVertices();
                m_twistDeform.m_dTwistAngleDeg = this.TwistAngle.AngleInUnits;
                Dictionary<IwPolyEdge, IwVector3d> deltas = new Dictionary<IwPolyEdge, IwVector3d>();
                foreach (IwPolyVertex vertex in SubDExec.CurrentSelection.GetPolyVertices()) {
                    deltas.Add(vertex.FirstPolyEdge, m_twistDeform.DeformPoint(vertex.Point) - vertex.Point);
                }
                // The new offsets replace the operation's movements, and Update reapplies them.
                // Unlike ExecuteInternal, this path does not snap to the reference or symmetry
                // plane.
                m_twistOperation.m_vertexMovements = deltas;
                m_twistOperation.Update(SubDExec.ControlMesh);
            }
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        public override AbstractSubObjectCommand Copy() {
            // The copy gets a new deformer and only the executive. Null is returned when there is
            // no SubDExec.
            if (this.SubDExec != null) {
                return new TwistSelectedCmd(this.SubDExec);
            }
            return null;
        }

        public override string GetName() {
            return CommandLabels.Twist;
        }
    }
}
