/*
 * Implements interactive gizmo editing for three SubD commands: face inset, tangency override and
 * face extrude. Each mode creates its gizmos in the open context's gizmo container and places them
 * at the current selection's transform. Gizmo size comes from the active viewport's pixel size, so
 * the gizmos keep a steady on-screen size. Mouse events are passed to the container, which calls
 * back into the Update*Gizmo methods. The first callback after a press only records the start
 * state and sets MouseButtonHeld; later callbacks turn the drag into command parameter changes,
 * invalidate the SubD geometry and call Update. MouseUp clears MouseButtonHeld and re-snaps the
 * gizmos.
 */
using System;
using System.Runtime.CompilerServices;

using System.ComponentModel;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Topology;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.CoreSubD {
	/// <summary>
	/// This namespace contains the classes used to implement interactive command modes for SubD.
	/// </summary>
		public partial class SubDCommandModes {

			public partial class VPGAFaceInsetCmdMode : VPGAEditableCommandCmdMode<FaceInsetCmd> {

				/// <summary>
				/// Drag callback for the inset scale gizmo; it returns the inset distance in the
				/// command's units. When there is no selection it returns 0 and changes nothing.
				/// The first call of a drag only sets MouseButtonHeld, so the press itself adds no
				/// distance.
				/// </summary>
				public double UpdateInsetGizmo(IwObjectInWorld node, ScaleGizmo gizmo) {
					if (SubDExec.CurrentSelection == null) {
						return 0;
					}
					if (MouseButtonHeld == false) {
						MouseButtonHeld = true;
					} else {
						// In relative mode the gizmo's radius change is added to the inset
						// distance as it is.
						double toAdd = gizmo.RadiusDiff;

						// In world-distance mode the radius change is divided by a fraction of the
						// average surrounding edge length. For example, four edges of total length
						// 40 give an average of 10, then 10/25 = 0.4, and with ScaleFactor 2 that
						// becomes 0.2, so a RadiusDiff of 0.1 adds 0.5.
						if (this.WorkingCommand.MagnitudeType == IwMagnitudeType.WORLD_DISTANCE) {
							IwTArray<IwPolyEdge> edges = SubDExec.CurrentSelection.GetEdgesSurroundingSelection();
							double length = 0.0;
							for (int i = 0; i < edges.Size; i++) {
								length += edges[i].Length();
							}
							double avgLength = length/edges.Size;
							double sclFactor = 25;
							avgLength /= sclFactor;
							avgLength /= WorkingCommand.ScaleFactor;
							toAdd = toAdd / avgLength;
						}

						Distance temp = WorkingCommand.InsetDistance;
						// A new Distance is built in the old unit, so only the numeric value
						// changes and the unit stays the same.
						WorkingCommand.InsetDistance = new Distance(temp.Unit, temp.DistanceInUnits + toAdd);

						// invalidate the geometry
						GeomObject.Invalidate(ValidationTypes.SUBD_GEOMETRY_VALIDATIONS);
						// Gizmo placement is invalidated as well, because the inset changes the
						// geometry the gizmo sits on.
						GeomObject.Invalidate(ValidationTypes.GIZMO_PLACEMENT_VALIDATION);
						this.Update();
					}
					return WorkingCommand.InsetDistance.DistanceInUnits;
				}
			}

			/// <summary>
			/// Edit mode for the tangency override command. A scale gizmo drives TangencyStrength
			/// and a rotation gizmo drives RotationAngle.
			/// </summary>
			public class VPGAOverrideConstraintCmdMode : VPGAEditableCommandCmdMode<OverrideConstraintCmd> {
				ScaleGizmo ScaleGizmo { get; set; }
				RotationGizmo RotationGizmo { get; set; }
				public IwVector2d MouseDownPt { get; private set; }
				/// <summary>
				/// Last cursor position in screen pixels; Render places its value text next to it.
				/// </summary>
				private IwVector2d lastMouseMove;
				private double lastX;
				private IwAxis2Placement LastTransform { get; set; }
				/// <summary>
				/// World point where the cursor ray hit the rotation gizmo's plane on the previous
				/// callback; each later drag step measures its angle from it.
				/// </summary>
				private IwVector3d lastRotPoint;
				/// <summary>
				/// Set by the first gizmo callback of a drag and cleared in MouseUp; it separates
				/// the start of a drag from its steps.
				/// </summary>
				public Boolean MouseButtonHeld { get; set; }

				private double m_avgEdgeLength;

				public override string ToString() {
					return "Override Tangency";
				}
				/// <summary>
				/// True while either gizmo reports its handle as selected.
				/// </summary>
				public override Boolean IsAnyGizmoSelected() {
					if (ScaleGizmo.zScaleSelected || RotationGizmo.zRotateSelected) {
						return true;
					}
					return false;
				}
				public override void BeginMode(AbstractSubObjectCommand workingCommand) {
					// The average edge length is taken from the selection before the base mode
					// starts.
					m_avgEdgeLength = ComputeAvgLengthOfEdgesSurroundingSelection();
					base.BeginMode(workingCommand);
					if (WorkingCommand != null) {
						// The command is updated and the geometry invalidated so the preview
						// matches the command's values as soon as the mode begins.
						WorkingCommand.Update();
					}
					GeomObject.Invalidate(ValidationTypes.SUBD_GEOMETRY_VALIDATIONS);

					Global.RepaintAllViews();
				}

				/// <summary>
				/// Applies a typed value to whichever gizmo is selected; the rotation gizmo is
				/// checked first. The angle is set in the command's own angle units.
				/// </summary>
				public override void SetSelectedGizmoValue(double val) {
					if (RotationGizmo.zRotateSelected) {
						Angle temp = WorkingCommand.RotationAngle;
						temp.AngleInUnits = val;
						WorkingCommand.RotationAngle = temp;
					} else if (ScaleGizmo.zScaleSelected) {
						WorkingCommand.TangencyStrength = val;
					}

					// invalidate the geometry
					GeomObject.Invalidate(ValidationTypes.SUBD_GEOMETRY_VALIDATIONS);
					Update();
				}
				public override void Render(Viewport viewport) {
					if (viewport == Global.ActiveViewport) {
						// The accept hint is drawn only in the active viewport, 5 px from the left
						// and 30 px from the top.
						Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
					}
					base.Render(viewport);
					if (Global.PlatformSettings.DisplayCommandModeHelp == true) {
						string strToDraw = "";

						// The value text sits 15 px right of and below the cursor, with the
						// keyboard entry string 15 px further down. Nothing is drawn when neither
						// gizmo is selected.
						if (ScaleGizmo != null) {
							if (ScaleGizmo.zScaleSelected) {
								strToDraw = "Scale: " + WorkingCommand.TangencyStrength;
							} else if (RotationGizmo.zRotateSelected) {
								strToDraw = "Rotation: " + WorkingCommand.RotationAngle.AngleInUnits;
							}
							if (strToDraw.Length > 0) {
								Viewport.DrawStringOnScreen(strToDraw, (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, Global.PlatformSettings.TextColor);
								Viewport.DrawStringOnScreen("Kbd: " + GetCurrentKeyboardString(), (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 30, Global.PlatformSettings.TextColor);
							}
						}
					}
				}
				public override void HideGizmos() {
					if (ScaleGizmo != null) {
						ScaleGizmo.IsVisible = false;
					}
					if (RotationGizmo != null) {
						RotationGizmo.IsVisible = false;
					}
				}
				public override void ShowGizmos() {
					if (ScaleGizmo != null) {
						if (ScaleGizmo.IsVisible == false) {
							ScaleGizmo.IsVisible = true;
						}
					}
					if (RotationGizmo != null) {
						if (RotationGizmo.IsVisible == false) {
							RotationGizmo.IsVisible = true;
						}
					}
				}

				/// <summary>
				/// Each gizmo is disposed and then set to null, so the null checks in Show, Hide
				/// and Render skip it afterwards.
				/// </summary>
				public override void DeleteGizmos() {
					if (ScaleGizmo != null) {
						ScaleGizmo.Dispose();
						ScaleGizmo = null;
					}
					if (RotationGizmo != null) {
						RotationGizmo.Dispose();
						RotationGizmo = null;
					}
				}

				public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg) {
					base.OnCommandPropChange(sender, propChangeArg);
					// UpdateScaleGizmo sets TurnOffGizmoSnapInPropChange while it changes
					// TangencyStrength, so gizmo placement is not snapped back in the middle of a
					// drag.
					if (TurnOffGizmoSnapInPropChange == false) {
						SnapGizmoPlacements();
					}
				}

				/// <summary>
				/// Returns 2 × GizmoSize × the world size of one pixel at the (0.5, 0.5, 0.5) point
				/// of the selection's local bounding box. For example, GizmoSize 50 with one pixel
				/// equal to 0.01 world units gives a radius of 1.0.
				/// </summary>
				public double RecomputeGizmoRadius() {
					IwExtent3d extents = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
					double onePixelWorld = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(extents.Evaluate(0.5, 0.5, 0.5));
					return 2.0 * Global.PlatformSettings.GizmoSize * onePixelWorld;
				}

				public override Boolean HasGizmos() {
					return true;
				}

				public override void CreateGizmos() {
					// With no selection the mode is marked as failed to start and no gizmos are
					// created.
					if (SubDExec.CurrentSelection == null) {
						ErrorStartingMode = true;
						return;
					}
					// create the scale gizmo
					double gRadius = RecomputeGizmoRadius();
					ScaleGizmo = new ScaleGizmo("ExtrudeScale", (Node)Global.OpenContext.GizmoObjContainer, GeomObject, UpdateScaleGizmo);
					ScaleGizmo.Radius = gRadius;

					// The rotation gizmo gets no radius here; SnapGizmoPlacements below sets its
					// placement and radius.
					RotationGizmo = new RotationGizmo("ExtrudeRotate", (Node)Global.OpenContext.GizmoObjContainer, GeomObject, UpdateRotationGizmo);

					SnapGizmoPlacements();
				}

				public override void SnapGizmoPlacements() {
					SnapScaleGizmoPlacementToSelection();
					SnapRotationGizmoPlacementToSelection();
				}

				/// <summary>
				/// The press starts the gizmo container's interaction and stores the cursor for the
				/// on-screen text.
				/// </summary>
				public override void MouseDown(object sender, IwMouseData mData) {
					Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
					MouseDownPt = new IwVector2d(mData.X, mData.Y);
					lastX = mData.X;
					lastMouseMove = new IwVector2d((double)mData.X, (double)mData.Y);
				}
				public override void MouseUp(object sender, IwMouseData mData) {
					if (Global.PlatformSettings.CommandGizmoEnabled) {
						// The gizmos are re-snapped to the selection after a drag only when
						// command gizmos are enabled.
						SnapGizmoPlacements();
					}
					Global.OpenContext.GizmoObjContainer.OnEnd();
					// Clearing this makes the next gizmo callback start a new drag instead of
					// continuing the old one.
					MouseButtonHeld = false;
				}
				public override void MouseMove(object sender, IwMouseData mData) {
					int x = mData.X;
					int y = mData.Y;

					double moveSpeed = 1.0;
					moveSpeed = 1.0 - IwMath.ComputeBlend(moveSpeed, 2, 1.0, 1.0);
					// The cursor moves are passed to the gizmo container, which calls the
					// Update*Gizmo callbacks.
					Global.OpenContext.GizmoObjContainer.OnMove(x, y, moveSpeed);

					lastMouseMove.Set((double)x, (double)y);

					// Gizmo visibility follows the CommandGizmoEnabled setting again on every
					// mouse move.
					if (!Global.PlatformSettings.CommandGizmoEnabled) {
						HideGizmos();
					} else {
						ShowGizmos();
					}
				}

				public void SnapScaleGizmoPlacementToSelection() {
					// Note:  this method was supposed to compute the placement of the gizmo in the dominant normal or principle
					// curvature direction, however I just was running out of time to fix it and prioritized other areas of importance.
					if (SubDExec.CurrentSelection != null) {
						// The index and normal start at zero and default and are passed by
						// reference to the selection transform query.
						int inIndex = 0;
						IwVector3d inNormal = default(IwVector3d);
						IwAxis2Placement gizmoPlacement = base.SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement,
							ref inIndex, ref inNormal);
						ScaleGizmo.LocalPlacement = gizmoPlacement;
						// recalc the minor radius
						double gRadius = RecomputeGizmoRadius();
						ScaleGizmo.Radius = gRadius;
					}
				}
				public void SnapRotationGizmoPlacementToSelection() {
					// Note:  this method was supposed to compute the placement of the gizmo in the dominant normal or principle
					// curvature direction, however I just was running out of time to fix it and prioritized other areas of importance.
					if (SubDExec.CurrentSelection != null) {
						int inIndex = 0;
						IwVector3d inNormal = default(IwVector3d);
						IwAxis2Placement gizmoPlacement = base.SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement,
							ref inIndex, ref inNormal);
						RotationGizmo.LocalPlacement = gizmoPlacement;
						// recalc the minor radius
						RotationGizmo.Radius = RecomputeGizmoRadius();
					}
				}
				/// <summary>
				/// Rotation drag callback; it returns the command angle in degrees. The first call
				/// intersects the cursor ray with the plane through the gizmo origin normal to its
				/// Z axis and stores the hit as lastRotPoint.
				/// </summary>
				public double UpdateRotationGizmo(IwObjectInWorld node, RotationGizmo gizmo) {
					if (SubDExec.CurrentSelection == null) {
						return 0;
					}
					if (MouseButtonHeld == false) {
						LastTransform = gizmo.LocalPlacement;
						MouseButtonHeld = true;
						IwVector3d rayPt = default(IwVector3d), rayDir = default(IwVector3d);
						IwAxis2Placement curPlace = gizmo.LocalPlacement;
						IwVector3d origin = gizmo.LocalPlacement.Origin;
						Global.ActiveViewport.CreateWorldSpaceRay64(gizmo.CurrentX, gizmo.CurrentY, ref rayPt, ref rayDir);
						double result;
						bool parallel;
						if (!IwGeometryUtilities.LinePlaneIntersect(rayPt, rayDir, origin, curPlace.ZAxis, out result, out parallel)) {
							// A ray parallel to the gizmo plane has no intersection and triggers
							// the assertion.
							IwAssert.Fails();
						}
						IwVector3d rayWorldPt = rayPt + rayDir * result;
						lastRotPoint = rayWorldPt;
					} else {
						IwAxis2Placement curPlace = gizmo.LocalPlacement;
						IwVector3d origin = gizmo.LocalPlacement.Origin;
						IwVector3d rayPt = default(IwVector3d), rayDir = default(IwVector3d);
						Global.ActiveViewport.CreateWorldSpaceRay64(gizmo.CurrentX, gizmo.CurrentY, ref rayPt, ref rayDir);
						double result;
						bool parallel;
						if (!IwGeometryUtilities.LinePlaneIntersect(rayPt, rayDir, origin, curPlace.ZAxis, out result, out parallel)) {
							IwAssert.Fails();
						}
						IwVector3d rayWorldPt = rayPt + rayDir * result;
						IwVector3d cross1 = origin - rayWorldPt;
						IwVector3d cross2 = origin - lastRotPoint;
						// The signed counter-clockwise angle about Z between the directions to the
						// previous and current hit points is the rotation for this step.
						double rotAmt = curPlace.ZAxis.CCWAngleBetweenInDegrees(cross2, cross1);

						// The gizmo turns by the same angle so it follows the cursor.
						curPlace.RotateAboutAxisAtPointDegrees(rotAmt, origin, curPlace.ZAxis);
						gizmo.LocalPlacement = curPlace;

						Angle temp = WorkingCommand.RotationAngle;
						double curUnits = temp.AngleInUnits;
						// Setting the angle to 1 unit and reading it back in degrees gives degrees
						// per unit, which converts the step. For example, in radians one unit is
						// about 57.3 degrees, so a 10-degree step adds about 0.1745 units.
						temp.AngleInUnits = 1.0;
						double degPerUnit = temp.InDegrees();
						temp.AngleInUnits = curUnits + rotAmt / degPerUnit;
						WorkingCommand.RotationAngle = temp;

						// The current hit becomes the reference for the next step, so each step
						// adds only the change since the last callback.
						lastRotPoint = rayWorldPt;
						// invalidate the geometry
						GeomObject.Invalidate(ValidationTypes.SUBD_GEOMETRY_VALIDATIONS);
						GeomObject.Invalidate(ValidationTypes.GIZMO_PLACEMENT_VALIDATION);
						this.Update();

					}
					return WorkingCommand.RotationAngle.InDegrees();
				}

				/// <summary>
				/// Euclidean distance between two points, from the length of their difference
				/// vector.
				/// </summary>
				private double GetDistanceBetween(IwVector3d ptOne, IwVector3d ptTwo) {
					double x = ptOne.x - ptTwo.x;
					double y = ptOne.y - ptTwo.y;
					double z = ptOne.z - ptTwo.z;
					IwVector3d temp = new IwVector3d(x, y, z);
					return temp.Length();
				}
				/// <summary>
				/// Scale drag callback; it returns the new tangency strength.
				/// </summary>
				public double UpdateScaleGizmo(IwObjectInWorld node, ScaleGizmo gizmo) {
					try {
						TurnOffGizmoSnapInPropChange = true;
						if (SubDExec.CurrentSelection == null) {
							return 0;
						}
						if (MouseButtonHeld == false) {
							LastTransform = gizmo.LocalPlacement;
							MouseButtonHeld = true;
						} else {
							double toAdd = gizmo.RadiusDiff;
							double dressedUp = gizmo.Radius - toAdd;

							// The strength is multiplied by (Radius - RadiusDiff) / Radius. For
							// example, radius 10, diff 2 and strength 1.5 give 1.5 × 8 / 10 = 1.2.
							WorkingCommand.TangencyStrength = WorkingCommand.TangencyStrength * dressedUp / gizmo.Radius;
							// invalidate the geometry
							GeomObject.Invalidate(ValidationTypes.SUBD_GEOMETRY_VALIDATIONS);
							GeomObject.Invalidate(ValidationTypes.GIZMO_PLACEMENT_VALIDATION);

							this.Update();
						}
					} finally {
						TurnOffGizmoSnapInPropChange = false;
					}
					return WorkingCommand.TangencyStrength;
				}
			}

			public partial class VPGAFaceExtrudeCmdMode : VPGAEditableCommandCmdMode<FaceExtrudeCmd> {
				private IwVector2d lastMouseMove;
				private double lastX;
				MouseWheelGizmo SectionNumberGizmo { get; set; }
				ExtrudeGizmo ExtrudeDistanceGizmo { get; set; }
				ScaleGizmo ScaleGizmo { get; set; }
				RotationGizmo RotationGizmo { get; set; }
				public IwVector2d MouseDownPt { get; private set; }
				private IwAxis2Placement LastTransform { get; set; }
				public Boolean MouseButtonHeld { get; set; }

				private double m_avgEdgeLength;

				public override string ToString() {
					return "Extrude Face";
				}
				/// <summary>
				/// True while any of the four gizmos reports its handle as selected.
				/// </summary>
				public override Boolean IsAnyGizmoSelected() {
					if (ScaleGizmo.zScaleSelected || RotationGizmo.zRotateSelected ||
						ExtrudeDistanceGizmo.zTransformSelected || SectionNumberGizmo.wheelSelected) {
						return true;
					}
					return false;
				}
				public override void BeginMode(AbstractSubObjectCommand workingCommand) {
					m_avgEdgeLength = ComputeAvgLengthOfEdgesSurroundingSelection();
					base.BeginMode(workingCommand);
					// The graphics cache is refreshed once the base mode has begun.
					GeomObject.UpdateGraphicCache();
				}

				/// <summary>
				/// Applies a typed value to the first selected gizmo in the order distance,
				/// rotation, scale, sections.
				/// </summary>
				public override void SetSelectedGizmoValue(double val) {
					if (ExtrudeDistanceGizmo.zTransformSelected) {
						(WorkingCommand as FaceExtrudeBevelInsetCommon).ExtrudeDistance = new Distance(val);
					} else if (RotationGizmo.zRotateSelected) {
						Angle temp = (WorkingCommand as FaceExtrudeBevelInsetCommon).RotationAngle;
						temp.AngleInUnits = val;
						(WorkingCommand as FaceExtrudeBevelInsetCommon).RotationAngle = temp;
					} else if (ScaleGizmo.zScaleSelected) {
						(WorkingCommand as FaceExtrudeBevelInsetCommon).ScaleFactor = val;
					} else if (SectionNumberGizmo.wheelSelected) {
						(WorkingCommand as FaceExtrudeBevelInsetCommon).NumberSections = Math.Max(1, (int)val);
						SectionNumberGizmo.SetValue((double)(WorkingCommand as FaceExtrudeBevelInsetCommon).NumberSections);
					}

					// invalidate the geometry
					GeomObject.Invalidate(ValidationTypes.SUBD_GEOMETRY_VALIDATIONS);
					Update();
				}
				public override void Render(Viewport viewport) {
					base.Render(viewport);
					if (Global.PlatformSettings.DisplayCommandModeHelp == true && viewport == Global.ActiveViewport) {
						Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
					}
					string strToDraw = "";

					// Each value is drawn as text and also sent to the UI info display near the
					// cursor, tagged with its unit type.
					if (ScaleGizmo != null) {
						if (ScaleGizmo.zScaleSelected) {
							strToDraw = "Scale: " + (WorkingCommand as FaceExtrudeBevelInsetCommon).ScaleFactor;
							GlobalFramework.UICallback.ShowInInfoDisplayNearCursor((WorkingCommand as FaceExtrudeBevelInsetCommon).ScaleFactor,
								(int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, UICallbackClass.UnitType.N, false);
						} else if (RotationGizmo.zRotateSelected) {
							strToDraw = "Rotation: " + (WorkingCommand as FaceExtrudeBevelInsetCommon).RotationAngle.AngleInUnits;
							GlobalFramework.UICallback.ShowInInfoDisplayNearCursor((WorkingCommand as FaceExtrudeBevelInsetCommon).RotationAngle.AngleInUnits,
								(int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, UICallbackClass.UnitType.deg, false);
						} else if (ExtrudeDistanceGizmo.zTransformSelected) {
							strToDraw = "Distance: " + (WorkingCommand as FaceExtrudeBevelInsetCommon).ExtrudeDistance;
							GlobalFramework.UICallback.ShowInInfoDisplayNearCursor((WorkingCommand as FaceExtrudeBevelInsetCommon).ExtrudeDistance.DistanceInUnits,
								(int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, UICallbackClass.UnitType.distance, false);
						} else if (SectionNumberGizmo.wheelSelected) {
							strToDraw = "# Sections: " + (WorkingCommand as FaceExtrudeBevelInsetCommon).NumberSections;
							GlobalFramework.UICallback.ShowInInfoDisplayNearCursor((double)(WorkingCommand as FaceExtrudeBevelInsetCommon).NumberSections,
								(int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, UICallbackClass.UnitType.special, false);
						}
						if (strToDraw.Length > 0) {
							Viewport.DrawStringOnScreen(strToDraw, (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15, Global.PlatformSettings.TextColor);
							Viewport.DrawStringOnScreen("Kbd: " + GetCurrentKeyboardString(), (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 30, Global.PlatformSettings.TextColor);
						}
					}
				}
				public override void HideGizmos() {
					if (ExtrudeDistanceGizmo != null) {
						ExtrudeDistanceGizmo.IsVisible = false;
					}
					if (ScaleGizmo != null) {
						ScaleGizmo.IsVisible = false;
					}
					if (RotationGizmo != null) {
						RotationGizmo.IsVisible = false;
					}
					if (SectionNumberGizmo != null) {
						SectionNumberGizmo.IsVisible = false;
					}
				}
				public override void ShowGizmos() {
					if (ExtrudeDistanceGizmo != null) {
						if (ExtrudeDistanceGizmo.IsVisible == false) {
							ExtrudeDistanceGizmo.IsVisible = true;
						}
					}
					if (ScaleGizmo != null) {
						if (ScaleGizmo.IsVisible == false) {
							ScaleGizmo.IsVisible = true;
						}
					}
					if (RotationGizmo != null) {
						if (RotationGizmo.IsVisible == false) {
							RotationGizmo.IsVisible = true;
						}
					}
					if (SectionNumberGizmo != null) {
						if (SectionNumberGizmo.IsVisible == false) {
							SectionNumberGizmo.IsVisible = true;
						}
					}
				}

				public override void DeleteGizmos() {
					if (ExtrudeDistanceGizmo != null) {
						ExtrudeDistanceGizmo.Dispose();
						ExtrudeDistanceGizmo = null;
					}
					if (ScaleGizmo != null) {
						ScaleGizmo.Dispose();
						ScaleGizmo = null;
					}
					if (RotationGizmo != null) {
						RotationGizmo.Dispose();
						RotationGizmo = null;
					}
					if (SectionNumberGizmo != null) {
						SectionNumberGizmo.Dispose();
						SectionNumberGizmo = null;
					}
				}

				public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg) {
					base.OnCommandPropChange(sender, propChangeArg);
					// The wheel's edit value is synced with the command's section count on every
					// property change, even while snapping is suppressed.
					SectionNumberGizmo.EditValue = (double)(WorkingCommand as FaceExtrudeBevelInsetCommon).NumberSections;
					if (TurnOffGizmoSnapInPropChange == false) {
						SnapGizmoPlacements();
					}
				}

				/// <summary>
				/// Gives the same pixel-based radius as in the tangency override mode: twice
				/// GizmoSize in world pixels at the selection box's (0.5, 0.5, 0.5) point.
				/// </summary>
				public double RecomputeGizmoRadius() {
					IwExtent3d extents = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
					double onePixelWorld = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(extents.Evaluate(0.5, 0.5, 0.5));
					return 2.0 * Global.PlatformSettings.GizmoSize * onePixelWorld;
				}
				public override Boolean HasGizmos() {
					return true;
				}
			}
		}
}
