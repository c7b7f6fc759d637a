/*
 * Command mode that sets the number of face rings for a CurveFacesCmd through one mouse-wheel
 * gizmo and draws the command's intermediate results. CreateGizmos needs at least two selected
 * items. The gizmo sits at the command's selection center, composed with the object's node
 * placement and offset along its Z axis. Wheel drags, typed values and property changes keep
 * NumberOfRings and the gizmo value in step, and each change invalidates and recomputes the
 * geometry. Render overlays help text, the ring count while the wheel is selected, ring points in
 * red and the created surface's tessellated polylines in cyan, all transformed by the node
 * placement.
 */
using System;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;

namespace Teltazo.CommandModes
{
	public partial class SubDCommandModes
	{
		public class VPGCurveSelectedCmdMode
			: VPGAEditableSubDCommandCmdMode<CurveFacesCmd>
		{
			/// <summary>
			/// Render checks this so it reads NumSegmentsGizmo only after CreateGizmos has built
			/// it.
			/// </summary>
			private bool gizmosInit = false;

			private MouseWheelGizmo NumSegmentsGizmo
			{
				get;
				set;
			}

			public double lastLineParam = 0;


			private IwAxis2Placement Place;

			public VPGCurveSelectedCmdMode()
			{
			}

			public override string ToString()
			{
				return "Curve Selected";
			}

			public override void CreateGizmos()
			{
				if (SubDExec.CurrentSelection == null || SubDExec.CurrentSelection.GetSelectionCount() < 2)
				{
					ErrorStartingMode = true;
					return;
				}

				NumSegmentsGizmo = new MouseWheelGizmo("NumberFaceRings",
						Global.OpenContext.GizmoObjContainer, GeomObject, this,
						MouseWheelGizmo.GizmoType.kNumberOfSegments, UpdateWheelGizmo, false);

				// Give the gizmos those initial values
				this.SnapGizmoPlacements();
				gizmosInit = true;
			}

			public override void SetSelectedGizmoValue(double val)
			{
				if (NumSegmentsGizmo.wheelSelected)
				{
					// Truncated and floored at 1, so a typed 0 or 0.5 gives one ring.
					WorkingCommand.NumberOfRings = Math.Max(1, (int)val);
					NumSegmentsGizmo.SetValue(WorkingCommand.NumberOfRings);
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
				lastLineParam = 0;
			}

			public override void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
			{
				base.OnCommandPropChange(sender, propChangeArg);

				NumSegmentsGizmo.EditValue = WorkingCommand.NumberOfRings;
			}

			public override void Render(Viewport viewport)
			{
				base.Render(viewport);
				Viewport currentViewport = viewport;

				if (Global.PlatformSettings.DisplayCommandModeHelp && currentViewport == Global.ActiveViewport)
				{
					Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
				}

				string gizmoOutput = "";
				if (gizmosInit)
				{
					if (NumSegmentsGizmo.wheelSelected)
					{
						gizmoOutput = "Face Rings: " + WorkingCommand.NumberOfRings.ToString();
					}
					if (gizmoOutput.Length > 0)
					{
						Viewport.DrawCmdValueAndKeyboard(gizmoOutput, KeyboardInput, LastMouseMove);
					}
				}

				// Ring points are held relative to the object and moved by NodePlacement before
				// they are drawn.
				foreach (IwVector3d op in (CurrentCommand as CurveFacesCmd).RingPoints)
				{
					IwVector3d point = GeomObject.NodePlacement.TransformPoint(op);
					currentViewport.DrawScreenSpacePoint(point, Global.PlatformSettings.VertexSizePixels + 1, ConvertColors.IwColorFromWMColor(Colors.Red));
				}

				IwSurface cSurface = (CurrentCommand as CurveFacesCmd).CreatedSurface;
				if (cSurface != null)
				{
					IwTArray<int> pPolylineIndices = new();
					IwTArray<IwVector3d> vPoints = new();

					// Fills the index and point arrays; the points are then transformed in place
					// before drawing.
					cSurface.GetTessellatedPolylinesForDrawing(0, 0, pPolylineIndices, vPoints);
					for (int i = 0; i < vPoints.Size; i++)
						vPoints[i] = GeomObject.NodePlacement.TransformPoint(vPoints[i]);

					currentViewport.DrawScreenSpacePolylines(pPolylineIndices, vPoints, 1.0, ConvertColors.IwColorFromWMColor(Colors.Cyan));
				}
			}

			public override void SnapGizmoPlacements()
			{
				SnapSectionNumGizmoToSelection();
			}

			public void SnapSectionNumGizmoToSelection()
			{
				if (SubDExec.CurrentSelection != null)
				{
					Place = new IwAxis2Placement(WorkingCommand.SelectionCenterPoint, IwVector3d.UnitX, IwVector3d.UnitY);
					NumSegmentsGizmo.LocalPlacement = Place;
					// Composing with the node placement puts the gizmo at the selection center
					// within the scene.
					NumSegmentsGizmo.LocalPlacement = Place.TransformAxis2Placement(GeomObject.NodePlacement);
					// Offsets the gizmo along its Z axis by one gizmo size.
					NumSegmentsGizmo.OffsetAlongZAxisRelativeToGizmoSize = 1.0;
				}
			}

			public void UpdateWheelGizmo(object node, MouseWheelGizmo gizmo)
			{
				if (SubDExec.CurrentSelection == null)
				{
					return;
				}

				// The first callback of a drag only marks the drag as started.
				if (!MouseButtonHeld)
				{
					MouseButtonHeld = true;
					return;
				}

				// Clamps the gizmo's own value before reading it: 0.4 becomes 1, and 3.9 truncates
				// to 3 rings.
				if (gizmo.EditValue < 1)
				{
					gizmo.EditValue = 1;
				}
				int val = Math.Max(1, (int)gizmo.EditValue);

				WorkingCommand.NumberOfRings = val;
				GeomObject.Invalidate(ValidationTypes.All);
				UpdateCommandIfInvalid();
			}

			public override void BeginMode(CommandWithParameters workingCommand)
			{
				// A missing selection, or an error flag already set earlier, skips base.BeginMode
				// entirely.
				if (SubDExec.CurrentSelection == null)
				{
					ErrorStartingMode = true;
				}

				// Don't do anything else if there was a problem
				if (ErrorStartingMode)
				{
					return;
				}

				base.BeginMode(workingCommand);
			}

			public override void PauseMode ()
			{
				base.PauseMode ();
			}
		}
	}
}
