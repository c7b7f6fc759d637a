/*
 * Runs the Insert Edge Loops command interactively: BeginMode accepts only an edge selection in
 * which no face holds more than two selected edges, and CreateGizmos builds three gizmos that edit
 * the command's segment count, slide and pinch values. Gizmo drags and typed values write into
 * WorkingCommand, then invalidate gizmo and geometry display and call Update. The gizmo callbacks
 * share MouseButtonHeld: the first callback of a drag only records LastTransform and sets the
 * flag, and MouseUp clears it together with lastLineParam. Placement is rebuilt from the command's
 * EdgesCenterPt and EdgesNormal, and the section gizmo's snap computes the frame Place that the
 * other two reuse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Teltazo.Core;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGASubObjectCommands.GlobalLibrary;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.HighLevelUI;

namespace Teltazo.CoreSubD
{
	public partial class SubDCommandModes
	{
		public class VPGAInsertLoopsCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<InsertLoopsCmd>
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
			/// <summary>
			/// Arms the gizmo callbacks: while false, a callback only records LastTransform and
			/// sets it; MouseUp resets it so each drag starts this way.
			/// </summary>
			public bool MouseButtonHeld
			{
				get;
				set;
			}
			/// <summary>
			/// Gizmo placement captured at the first callback of a drag; the slide callback
			/// measures movement along this frame's Z axis.
			/// </summary>
			private IwAxis2Placement LastTransform
			{
				get;
				set;
			}

			/// <summary>
			/// Guards IsAnyGizmoSelected and Render from reading the gizmos before CreateGizmos has
			/// finished or after DeleteGizmos.
			/// </summary>
			private bool gizmosInit = false;

			/// <summary>
			/// Mouse position where mouse pressed
			/// </summary>
			public IwVector2d MouseDownPt
			{
				get;
				private set;
			}

			/// <summary>
			/// Last cursor position; Render places value text 15 pixels right of and below it.
			/// </summary>
			private IwVector2d lastMouseMove;

			/// <summary>
			/// Line parameter from the previous slide callback; each callback adds only the change
			/// since this value, and MouseUp resets it to 0.
			/// </summary>
			public double lastLineParam = 0.0;
			private double lastX = 0;
			/// <summary>
			/// Frame built by SnapSectionNumGizmoToSelection; while it is null the slide and pinch
			/// snaps leave their gizmos where they are.
			/// </summary>
			private IwAxis2Placement Place;


			#region Display methods

			public override string ToString()
			{
				return "Insert Edge Loops";
			}
			public override bool HasGizmos()
			{
				return true;
			}
			/// <summary>
			/// False before the gizmos exist; otherwise true when any of the three gizmos is
			/// currently selected.
			/// </summary>
			public override bool IsAnyGizmoSelected()
			{
				if (gizmosInit == true)
				{
					if (NumSegmentsGizmo.wheelSelected == true || SlideGizmo.zTransformSelected == true || PinchGizmo.wheelSelected == true)
					{
						return true;
					}

					else
					{
						return false;
					}
				}

				else
				{
					return false;
				}
			}
			public override void CreateGizmos()
			{

				// Fewer than two selected items aborts the start, and gizmosInit stays false.
				if (SubDExec.CurrentSelection == null || SubDExec.CurrentSelection.GetSelectionCount() < 2)
				{
					ErrorStartingMode = true;
					return;
				}
				NumSegmentsGizmo = new MouseWheelGizmo("ExtrudeSections", Global.OpenContext.GizmoObjContainer, GeomObject, 80, new MouseWheelGizmo.UpdatedCallback(UpdateWheelGizmo));
				SlideGizmo = new ExtrudeGizmo("SlideParameter", Global.OpenContext.GizmoObjContainer, GeomObject, new ExtrudeGizmo.UpdateExtrudeGizmoCallback(UpdateSlideGizmo));
				PinchGizmo = new MouseWheelGizmo("PinchParameter", Global.OpenContext.GizmoObjContainer, GeomObject, 20, new MouseWheelGizmo.UpdatedCallback(UpdatePinchGizmo));

				SlideGizmo.GizmoUnits = UICallbackClass.UnitType.Percentage;
				PinchGizmo.GizmoUnits = UICallbackClass.UnitType.Percentage;

				// Pinch only applies with more than one segment; ShowGizmos and UpdateWheelGizmo
				// keep the same rule.
				if(WorkingCommand.NumberSegments <= 1)
				{
					PinchGizmo.IsVisible = false;
				}


				// Sized against the active viewport before snapping, because the slide snap
				// offsets by SlideGizmo.Radius.
				SlideGizmo.ValidateScreenSize(Global.ActiveViewport);

				SnapGizmoPlacements();
				gizmosInit = true;
			}
			/// <summary>
			/// Applies a typed value to whichever gizmo is selected. Segments and pinch are
			/// truncated and clamped to at least 1 (2.7 gives 2, -3 gives 1); slide is truncated
			/// with no clamp. The gizmos are snapped again afterwards so they follow the recomputed
			/// command.
			/// </summary>
			public override void SetSelectedGizmoValue(double val)
			{
				if (NumSegmentsGizmo.wheelSelected == true)
				{
					WorkingCommand.NumberSegments = Math.Max(1, (int)val);
					NumSegmentsGizmo.SetValue(WorkingCommand.NumberSegments);
				}
				if (SlideGizmo.zTransformSelected == true)
				{
					WorkingCommand.SlideParameter = (int)val;
				}
				if (PinchGizmo.wheelSelected == true)
				{
					WorkingCommand.PinchParameter = Math.Max(1, (int)val);
					PinchGizmo.SetValue(WorkingCommand.PinchParameter);
				}

				GeomObject.Invalidate(Teltazo.VPGAGraphManager.ValidationTypes.Gizmo | Teltazo.VPGAGraphManager.ValidationTypes.Geometry);
				Update();
				SnapGizmoPlacements();
			}
			#endregion
			#region User input methods

			public override void MouseDown(object sender, IwMouseData mData)
			{
				// Starts a gizmo drag at the press point, which the container tracks through
				// OnMove and OnEnd.
				Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
				MouseDownPt = new IwVector2d(mData.X, mData.Y);
				lastX = mData.X;
				lastMouseMove = new IwVector2d(mData.X, mData.Y);
			}
			public override void MouseUp(object sender, IwMouseData mData)
			{
				// Gizmos are only re-snapped when command gizmos are enabled; the drag ends either
				// way.
				if (Global.PlatformSettings.CommandGizmoEnabled == true)
				{
					SnapGizmoPlacements();
				}
				Global.OpenContext.GizmoObjContainer.OnEnd();
				// Clearing these makes the next gizmo callback record a fresh LastTransform and
				// measure the slide from parameter 0.
				MouseButtonHeld = false;
				lastLineParam = 0.0;
			}

			public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
			{
				base.OnCommandPropChange(sender, propChangeArg);
				// Keeps the wheel's shown value in step when the command's segment count changes
				// elsewhere.
				NumSegmentsGizmo.EditValue = WorkingCommand.NumberSegments;
			}

			public override void MouseMove(object sender, IwMouseData mData)
			{
				int ix = mData.X;
				int iy = mData.Y;
				double zVal = 1.0;

				// zVal depends only on constants, so every move passes the same value to OnMove.
				zVal = 1.0 - IwMath.ComputeBlend(zVal, 2, 1.0, 1.0);
				Global.OpenContext.GizmoObjContainer.OnMove(ix, iy, zVal);

				lastMouseMove.Set(ix, iy);

				// Gizmo visibility follows the setting on every move, so toggling it takes effect
				// at the next mouse move.
				if (Global.PlatformSettings.CommandGizmoEnabled == false)
				{
					HideGizmos();
				}
				else
				{
					ShowGizmos();
				}
			}

			public override void Render(Viewport viewport)
			{
				base.Render(viewport);
				// Help text is drawn only in the active viewport, so it appears once.
				if(Global.PlatformSettings.DisplayCommandModeHelp == true && viewport == Global.ActiveViewport)
				{
					Viewport.DrawHelpStringsOnScreen(new[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
				}
				string infoText = "";
				if(gizmosInit == true)
				{
					if (NumSegmentsGizmo.wheelSelected)
					{
						GlobalFramework.UICallback.ShowInInfoDisplayNearCursor(WorkingCommand.NumberSegments, (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, UICallbackClass.UnitType.Integer, false);
						infoText = "# Sections: " + WorkingCommand.NumberSegments;
					}
					if (SlideGizmo.zTransformSelected == true)
					{
						GlobalFramework.UICallback.ShowInInfoDisplayNearCursor(WorkingCommand.SlideParameter, (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, UICallbackClass.UnitType.Percentage, false);
					}
					if (PinchGizmo.wheelSelected == true)
					{
						GlobalFramework.UICallback.ShowInInfoDisplayNearCursor(WorkingCommand.PinchParameter, (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, UICallbackClass.UnitType.Percentage, false);
					}
					// Only the section wheel sets infoText, so the label and the keyboard-entry
					// line, drawn 15 pixels lower, appear only while that gizmo is selected.
					if(infoText.Length > 0)
					{
						Viewport.DrawStringOnScreen(infoText, (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, Global.PlatformSettings.TextColor);
						Viewport.DrawStringOnScreen("Kbd: " + GetCurrentKeyboardString(), (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15 + 15, Global.PlatformSettings.TextColor);
					}
				}
			}

			public override void HideGizmos()
			{
				// Gizmos are null before CreateGizmos and after DeleteGizmos, hence the checks.
				if (NumSegmentsGizmo != null)
				{
					NumSegmentsGizmo.IsVisible = false;
				}

				if (SlideGizmo != null)
				{
					SlideGizmo.IsVisible = false;
				}

				if (PinchGizmo != null)
				{
					PinchGizmo.IsVisible = false;
				}
			}

			public override void ShowGizmos()
			{
				if (NumSegmentsGizmo != null)
				{
					if (NumSegmentsGizmo.IsVisible == false)
					{
						NumSegmentsGizmo.IsVisible = true;
					}
				}

				if (SlideGizmo != null)
				{
					if (SlideGizmo.IsVisible == false)
					{
						SlideGizmo.IsVisible = true;
					}
				}

				if (PinchGizmo != null)
				{
					if (PinchGizmo.IsVisible == false)
					{
						// Pinch is shown again only while there is more than one segment.
						if (WorkingCommand.NumberSegments > 1)
						{
							PinchGizmo.IsVisible = true;
						}
					}
				}
			}

			public override void DeleteGizmos()
			{
				// Cleared first so IsAnyGizmoSelected and Render stop reading gizmos that are
				// about to be disposed and nulled.
				gizmosInit = false;

				if (NumSegmentsGizmo != null)
				{
					NumSegmentsGizmo.Dispose();
					NumSegmentsGizmo = null;
				}

				if (SlideGizmo != null)
				{
					SlideGizmo.Dispose();
					SlideGizmo = null;
				}

				if (PinchGizmo != null)
				{
					PinchGizmo.Dispose();
					PinchGizmo = null;
				}
			}

			public override void SnapGizmoPlacements()
			{
				// Order matters: the section snap builds Place, which the slide and pinch snaps
				// read.
				SnapSectionNumGizmoToSelection();
				SnapSlideGizmoToSelection();
				SnapPinchGizmoToSelection();
			}

			public void SnapSectionNumGizmoToSelection()
			{
				// A zero normal gives no frame, so Place and every placement stay unchanged.
				if (WorkingCommand.EdgesNormal == IwVector3d.Zero)
				{
					return;
				}
				IwVector3d a = new IwVector3d(0, 0, 0), b = new IwVector3d(0, 0, 0), c = new IwVector3d(0, 0, 0);

				if (SubDExec.CurrentSelection != null)
				{

					WorkingCommand.EdgesNormal.CrossProduct(IwVector3d.UnitX, ref b);
					// b only tests whether the normal is parallel to the X axis (cross product
					// near zero); in that case the Y axis is used instead. For normal (0,0,1): a =
					// (0,1,0), then c = a × normal = (1,0,0).
					if (b.Length() > IwConstants.IW_EPSILON) { WorkingCommand.EdgesNormal.CrossProduct(IwVector3d.UnitX, ref a); }
					else { WorkingCommand.EdgesNormal.CrossProduct(IwVector3d.UnitY, ref a); }

					a.Unitize();
					a.CrossProduct(WorkingCommand.EdgesNormal, ref c);
					c.Unitize();

					Place = new IwAxis2Placement(WorkingCommand.EdgesCenterPt, c, a);
					NumSegmentsGizmo.LocalPlacement = Place;
					// This overwrites the previous assignment: the gizmo keeps Place transformed
					// by the object's NodePlacement.
					NumSegmentsGizmo.LocalPlacement = Place.TransformAxis2Placement(GeomObject.NodePlacement);
					NumSegmentsGizmo.OffsetAlongZAxisRelativeToGizmoSize = 1;
				}
			}

			public void SnapSlideGizmoToSelection()
			{
				if (SlideGizmo != null)
				{
					if (SubDExec.CurrentSelection != null && Place != null)
					{
						// Offset along Place's Z axis by 0.15 of the gizmo radius (radius 2 gives
						// 0.3). It is placed, resized for the viewport, then placed again with the
						// radius read afterwards.
						IwAxis2Placement SlidePlacement = new IwAxis2Placement(Place.Origin + (.15 * SlideGizmo.Radius * Place.ZAxis), Place.XAxis, Place.YAxis);
						SlideGizmo.LocalPlacement = SlidePlacement;
						SlideGizmo.ValidateScreenSize(Global.ActiveViewport);
						SlideGizmo.LocalPlacement = new IwAxis2Placement(Place.Origin + (.15 * SlideGizmo.Radius * Place.ZAxis), Place.XAxis, Place.YAxis);
					}
				}
			}

			public void SnapPinchGizmoToSelection()
			{
				if (SubDExec.CurrentSelection != null && Place != null)
				{
					PinchGizmo.LocalPlacement = Place;
				}
			}

			/// <summary>
			/// The first callback of a drag only arms MouseButtonHeld. Later ones clamp EditValue
			/// to at least 1 and truncate it (0.4 gives 1, 3.9 gives 3). Dropping to one segment
			/// hides the pinch gizmo, which ShowGizmos restores once there are more.
			/// </summary>
			public void UpdateWheelGizmo(IwObjectInWorld node, MouseWheelGizmo gizmo)
			{
				if (SubDExec.CurrentSelection == null)
				{
					return;
				}
				if (MouseButtonHeld == false)
				{
					LastTransform = gizmo.LocalPlacement;
					MouseButtonHeld = true;
					return;
				}

				if (gizmo.EditValue < 1)
				{
					gizmo.EditValue = 1;
				}
				int val = Math.Max(1, (int)gizmo.EditValue);
				WorkingCommand.NumberSegments = val;

				if (WorkingCommand.NumberSegments == 1)
				{
					PinchGizmo.IsVisible = false;
				}

				GeomObject.Invalidate(Teltazo.VPGAGraphManager.ValidationTypes.Gizmo | Teltazo.VPGAGraphManager.ValidationTypes.Geometry);
				Update();
			}
			public void UpdatePinchGizmo(IwObjectInWorld node, MouseWheelGizmo gizmo)
			{
				if (SubDExec.CurrentSelection == null)
				{
					return;
				}
				if (MouseButtonHeld == false)
				{
					LastTransform = gizmo.LocalPlacement;
					MouseButtonHeld = true;
					return;
				}
				// Truncated with no lower clamp here, unlike SetSelectedGizmoValue.
				int val = (int)gizmo.EditValue;
				WorkingCommand.PinchParameter = val;

				GeomObject.Invalidate(Teltazo.VPGAGraphManager.ValidationTypes.Gizmo | Teltazo.VPGAGraphManager.ValidationTypes.Geometry);
				Update();
			}
			public double UpdateSlideGizmo(IwObjectInWorld node, ExtrudeGizmo gizmo)
			{
				if (SubDExec.CurrentSelection == null)
				{
					// With no selection it returns double.MaxValue without changing the command.
					return double.MaxValue;
				}
				if (MouseButtonHeld == false)
				{
					LastTransform = gizmo.LocalPlacement;
					MouseButtonHeld = true;
					return WorkingCommand.SlideParameter;
				}

				IwVector3d x0 = LastTransform.Origin;
				IwVector3d d = LastTransform.ZAxis;
				IwVector3d q = gizmo.LocalPlacement.Origin;
				double r = gizmo.Radius;
				double tp = 0;
				// tp is the parameter of the point on the line through LastTransform's origin,
				// along its Z axis, that lies closest to the gizmo's current origin.
				IwGeometryUtilities.LineClosestPoint(x0, d, q, out tp);

				double sens = (tp - lastLineParam);

				// The change is scaled by 10/r and truncated. With r = 2, tp moving 0 → 0.5 adds 2
				// (2.5 truncated). A step under r/10 adds nothing, and since lastLineParam still
				// advances, that movement is not carried over.
				WorkingCommand.SlideParameter = WorkingCommand.SlideParameter + (int)(10 * sens / r);
				lastLineParam = tp;
				GeomObject.Invalidate(Teltazo.VPGAGraphManager.ValidationTypes.Gizmo | Teltazo.VPGAGraphManager.ValidationTypes.Geometry);
				Update();

				return WorkingCommand.SlideParameter;
			}

			/// <summary>
			/// Without a selection, or with a non-edge selection, ErrorStartingMode is set
			/// silently. For edges, each edge adds one to its face and its radial face, and the
			/// check runs after each edge. Three selected edges on one quad make that face reach 3,
			/// which shows the error and stops. base.BeginMode runs only when no error was set.
			/// </summary>
			public override void BeginMode(AbstractSubObjectCommand workingCommand)
			{
				if (SubDExec.CurrentSelection == null)
				{
					ErrorStartingMode = true;
				}
				else
				{
					PolyEdgeSelection PolySel = SubDExec.CurrentSelection as PolyEdgeSelection;
					if (PolySel != null)
					{
						var tmpMaxEdgesPerFace = 2;  // Each face must not have more than 2 selected edges.
						IwTArray<IwPolyEdge> TempPolyEdges = PolySel.GetUniqueEdges();
						var facesWithAtMostTwoEdgesSelected = new Dictionary<IwPolyFace, int>();
						foreach (var tmpEdge in TempPolyEdges)
						{
							var tmpFace = tmpEdge.PolyFace;
							if (tmpFace != null)
							{
								if (!facesWithAtMostTwoEdgesSelected.ContainsKey(tmpFace))
									facesWithAtMostTwoEdgesSelected.Add(tmpFace, 1);
								else
									facesWithAtMostTwoEdgesSelected[tmpFace]++;
							}
							IwPolyFace tmpFaceRadial = null;
							if (tmpEdge.Radial != null && tmpEdge.Radial.PolyFace != null)
							{
								tmpFaceRadial = tmpEdge.Radial.PolyFace;
								if (!facesWithAtMostTwoEdgesSelected.ContainsKey(tmpFaceRadial))
									facesWithAtMostTwoEdgesSelected.Add(tmpFaceRadial, 1);
								else
									facesWithAtMostTwoEdgesSelected[tmpFaceRadial]++;
							}
							if (
								(tmpFace != null && facesWithAtMostTwoEdgesSelected[tmpFace] > tmpMaxEdgesPerFace) ||
								(tmpFaceRadial != null && facesWithAtMostTwoEdgesSelected[tmpFaceRadial] > tmpMaxEdgesPerFace))
							{
								GlobalLibrary.GlobalCallback.DisplayError("Invalid selection, please select no more than " + tmpMaxEdgesPerFace + " edges per face." +
									" Canceling Insert Loops.");
								ErrorStartingMode = true;
								break;
							}
						} // foreach (var tmpEdge in TempPolyEdges)
					}
					else
					{
						ErrorStartingMode = true;
					}
				}
				if (ErrorStartingMode == true)
				{
					return;
				}

				base.BeginMode(workingCommand);
			}
			public override void PauseMode()
			{
				base.PauseMode();
			}
			#endregion
		}
	}
}
