/*
 * Command mode for inserting edge loops, with three gizmos: a wheel for the segment count, a slide
 * handle and a wheel for pinch. CreateGizmos refuses to start with fewer than two selected items.
 * After that, typed values, mouse release and property changes pass values between the gizmos and
 * InsertLoopsCmd, invalidating and recomputing the geometry and re-snapping the placements.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;

namespace Teltazo.CommandModes
{
	public partial class SubDCommandModes
	{
		public partial class VPGAInsertLoopsCmdMode
			: VPGAEditableSubDCommandCmdMode<InsertLoopsCmd>
		{
			private MouseWheelGizmo NumSegmentsGizmo
			{
				get;
				set;
			}

			private ExtrudeGizmo SlideGizmo
			{
				get;
				set;
			}

			private MouseWheelGizmo PinchGizmo
			{
				get;
				set;
			}

			private bool gizmosInit = false;
			public double lastLineParam = 0;

			private IwAxis2Placement Place;

			public VPGAInsertLoopsCmdMode()
			{
			}

			public override string ToString()
			{
				return "Insert Edge Loops";
			}


			private IwAxis2Placement LastTransform
			{
				get;
				set;
			}

			public override void CreateGizmos()
			{
				// Fewer than two selected items sets ErrorStartingMode and leaves all three gizmos
				// unbuilt.
				if (SubDExec.CurrentSelection == null || SubDExec.CurrentSelection.GetSelectionCount() < 2)
				{
					ErrorStartingMode = true;
					return;
				}

				NumSegmentsGizmo = new MouseWheelGizmo("ExtrudeSections",
					Global.OpenContext.GizmoObjContainer, GeomObject, this, MouseWheelGizmo.GizmoType.kNumberOfSegments,
					UpdateWheelGizmo, continuous: false);

				SlideGizmo = new ExtrudeGizmo("SlideParameter",
						Global.OpenContext.GizmoObjContainer, GeomObject, this, UpdateSlideGizmo);

				PinchGizmo = new MouseWheelGizmo("PinchParameter",
						Global.OpenContext.GizmoObjContainer, GeomObject, this,
						MouseWheelGizmo.GizmoType.kPinchSegments, UpdatePinchGizmo, continuous: true);

				SlideGizmo.GizmoUnits = UICallbackClass.UnitType.Percentage;
				PinchGizmo.GizmoUnits = UICallbackClass.UnitType.Percentage;

				// The pinch wheel starts hidden when there is one segment or fewer.
				if (WorkingCommand.NumberSegments <= 1)
				{
					PinchGizmo.IsNodeVisible = false;
				}

				SlideGizmo.ValidateScreenSize(Global.ActiveViewport);
				this.SnapGizmoPlacements();
				// Marks the gizmos as built.
				gizmosInit = true;
			}

			public override void SetSelectedGizmoValue(double val)
			{
				if (NumSegmentsGizmo.wheelSelected)
				{
					// Segment count and pinch are floored at 1 after truncation: a typed 2.7 gives
					// 2, and 0 or -3 gives 1. The slide value is truncated but not floored.
					WorkingCommand.NumberSegments = Math.Max(1, (int)val);
					NumSegmentsGizmo.SetValue(WorkingCommand.NumberSegments);
				}

				if (SlideGizmo.zTransformSelected)
				{
					WorkingCommand.SlideParameter = (int)val;
				}

				if (PinchGizmo.wheelSelected)
				{
					WorkingCommand.PinchParameter = Math.Max(1, (int)val);
					PinchGizmo.SetValue(WorkingCommand.PinchParameter);
				}

				GeomObject.Invalidate(ValidationTypes.All);
				UpdateCommandIfInvalid();
				this.SnapGizmoPlacements();
			}

			public override void MouseUp(object sender, IwMouseData mData)
			{
				if (Global.PlatformSettings.CommandGizmoEnabled)
				{
					this.SnapGizmoPlacements();
				}

				Global.OpenContext.GizmoObjContainer.OnEnd();

				MouseButtonHeld = false;
				// Resetting lastLineParam together with MouseButtonHeld makes the next drag start
				// from zero.
				lastLineParam = 0;
			}

			public override void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
			{
				base.OnCommandPropChange(sender, propChangeArg);

				// Keeps the wheel's edit value in step with the command's segment count after any
				// property change.
				NumSegmentsGizmo.EditValue = WorkingCommand.NumberSegments;
			}
		}
	}
}
