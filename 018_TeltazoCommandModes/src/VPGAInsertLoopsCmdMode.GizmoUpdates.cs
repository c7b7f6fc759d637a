using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using static Teltazo.SolidsSharp.Core.UICallbackClass;

#nullable disable
namespace Teltazo.CommandModes {
    public partial class SubDCommandModes {

        /// <summary>
        /// The command that will construct additional SubD edges on the control mesh to aid in shaping regions of the geometry.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Based on a given number of segments, this mode will construct the new edges.  Each new edge is a copy of the input edge translated along the normal
        /// by some distance based on the number of segments and the parameters indicating the gap between edges.
        /// </para>
        /// <para>
        /// After a selection of exactly one edge, either by picking or using a pre-existing selection, the start of this mode will automatically generate a minimal
        /// example of the command for the given selection and present the first input gizmo, the expand of the new edge(s) along the normal.  The normal is derived from the
        /// average of the normals of the two faces touching the selected edge, which are available either through a symmetry plane or simply a reference surface.
        /// Shift-Right clicking decreases the number of segments.
        /// </para>
        /// <para>
        /// Once the normal of the second input gizmo is accepted with a right click, the gizmo controlling the number of segments will appear to allow the user to add additional segments.
        /// An orange gizmo line determines the current number of segments, and a locator indicates the extent of the new lines.  This preview can be manipulated with rests, such
        /// as precise keyboard entry or using the wheel, however, note that editing numbers in the UI will not provide a preview of the result.  Also in this editing state is a second
        /// parameter, the pinch at the end of the edges; the pinch parameter only has an effect after there are two segments added to the result, and the Pinch must be manipulated with either
        /// editing keyboard entry or with the wheel, as clicking with the mouse on the UI box will not provide a preview of the result.  Pinch effects the positioning of the last edge relative
        /// to the second-to-last edge, and has no other effect on the overall result.
        /// </para>
        /// <para>
        /// After the choice of number of segments and pinch is accepted with a right click, the final gizmo appears which affects the final expansion of the edges, allowing for the control of
        /// control mesh edges to be created above the normal of the given face without crowding the original configuration.  The overall result can be seen with a preview, which can again be manipulated
        /// with precise entry or alternatively using the mouse wheel; the current physical gizmo manipulation does not provide a preview.
        /// </para>
        /// <para>
        /// After acceptance, the result is an extension of the control mesh of the SubD with a several edges which can be further manipulated with sculpting.
        /// </para>
        /// <para>
        /// Use a right mouse-click to accept the result of the current input.  And after a result is initially computed based on edge selection, any edge selection alteration may be performed to
        /// update the result; this includes manual selection, inverse, expanding or contracting a previous selection, etc...  Shortcut keys are also allowed during this mode but
        /// only for previously bound keyboard shortcuts not used during this mode, like 'expand selection' which is alt+(+) by default or the associated key with this command
        /// so hitting the binding key again preserves the geometry while alt+(-) contracts the geometry until the geometry is empty.
        /// </para>
        /// </remarks>
        public partial class VPGAInsertLoopsCmdMode : VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<InsertLoopsCmd> {

            /// <summary>
            /// Render
            /// <remarks>
            /// Called in the context of an individual viewport, and should regenerate the rendering that is dependent on the current state and
            /// current transform.
            /// </remarks>
            /// </summary>
            public override void Render(Viewport viewport) {
                // The base pass draws first so the help text and value readout below land on top
                // of the rendered gizmos and preview.
                base.Render(viewport);

                // Help text goes only to the active viewport so it is not repeated in every open
                // view.
                if (Global.PlatformSettings.DisplayCommandModeHelp &&
                        ReferenceEquals(viewport, Global.ActiveViewport)) {
                    Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
                }
                string valueString = "";
                // Gizmo fields are read only after initialisation; PauseMode clears gizmosInit, so
                // a paused mode draws no readouts.
                if (gizmosInit) {
                    if (NumSegmentsGizmo.wheelSelected) {
                        valueString = "# Sections: " + WorkingCommand.NumberSegments.ToString();
                    }
                    if (SlideGizmo.zTransformSelected) {
                        GlobalCore.UICallback.ShowInInfoDisplayNearCursor(WorkingCommand.SlideParameter, UnitType.None);
                    }
                    if (PinchGizmo.wheelSelected) {
                        GlobalCore.UICallback.ShowInInfoDisplayNearCursor(WorkingCommand.PinchParameter, UnitType.None);
                    }
                    // Only the segment count goes through the keyboard readout; slide and pinch
                    // values go straight to the near-cursor display above.
                    if (valueString.Length > 0) {
                        Viewport.DrawCmdValueAndKeyboard(valueString, KeyboardInput, LastMouseMove);
                    }
                }
            }

            /// <summary>
            /// Snaps the local placements of all gizmos to origin of the given selection in the Place member.
            /// <remarks>
            /// Call this method to update the user interface controls after a new selection has been made or
            /// the gizmos need repositioning.
            /// </remarks>
            /// </summary>
            public override void SnapGizmoPlacements() {
                // Order matters: the section gizmo builds Place, which the slide and pinch
                // placements then read.
                SnapSectionNumGizmoToSelection();
                SnapSlideGizmoToSelection();
                SnapPinchGizmoToSelection();
            }

            public void SnapSectionNumGizmoToSelection() {
                // A zero normal cannot define an axis frame, so Place and the gizmo keep their
                // earlier placement.
                if (WorkingCommand.EdgesNormal == IwVector3d.Zero) {
                    return;
                }
                IwVector3d XAxis = default;
                IwVector3d YAxis = default, irrelvar = default;
                if (SubDExec.CurrentSelection != null) {
                    WorkingCommand.EdgesNormal.CrossProduct(IwVector3d.UnitX, out irrelvar);
                    // When the normal is parallel to UnitX the cross product is near zero, so
                    // UnitY supplies the reference axis instead.
                    if (irrelvar.Length() > 0.000001) {
                        // If the edge normal is already UnitX, then YAxis will be flush with normal and cause problems with Placement, if so use UnitY instead.
                        WorkingCommand.EdgesNormal.CrossProduct(IwVector3d.UnitX, out XAxis);
                    } else {
                        WorkingCommand.EdgesNormal.CrossProduct(IwVector3d.UnitY, out XAxis);
                    }
                    XAxis.Unitize();
                    // Crossing the unit X axis with the normal gives a Y axis at right angles to
                    // both, so the placement gets an orthogonal frame.
                    XAxis.CrossProduct(WorkingCommand.EdgesNormal, out YAxis);
                    YAxis.Unitize();
                    Place = new IwAxis2Placement(WorkingCommand.EdgesCenterPt, YAxis, XAxis);
                    NumSegmentsGizmo.LocalPlacement = Place;
                    // This overwrites the local placement just set, leaving the frame carried into
                    // node space by the object's node placement.
                    NumSegmentsGizmo.LocalPlacement = Place.TransformAxis2Placement(GeomObject.NodePlacement);
                    NumSegmentsGizmo.OffsetAlongZAxisRelativeToGizmoSize = 1;
                }
            }

            public void SnapSlideGizmoToSelection() {
                if (SlideGizmo != null && SubDExec.CurrentSelection != null) {
                    // The shaft is lifted along Z by 0.15 of the gizmo radius, e.g. radius 2 gives
                    // an offset of 0.3.
                    IwAxis2Placement localWokringPlace = new IwAxis2Placement(Place.Origin + 0.15 * SlideGizmo.Radius * Place.ZAxis, Place.XAxis, Place.YAxis);
                    // A first placement is needed before ValidateScreenSize, because the radius
                    // depends on the on-screen size.
                    SlideGizmo.LocalPlacement = localWokringPlace;
                    SlideGizmo.ValidateScreenSize(Global.ActiveViewport);

                    // After being set and validated, we can now get the radius of the gizmo shaft.
                    SlideGizmo.LocalPlacement = new IwAxis2Placement(Place.Origin + 0.15 * SlideGizmo.Radius * Place.ZAxis, Place.XAxis, Place.YAxis);
                }
            }

            public void SnapPinchGizmoToSelection() {
                if (SubDExec.CurrentSelection != null) {
                    // The pinch gizmo shares Place as computed by SnapSectionNumGizmoToSelection,
                    // so that must run first.
                    PinchGizmo.LocalPlacement = Place;
                }
            }

            public void UpdateWheelGizmo(object node, MouseWheelGizmo gizmo) {
                if (SubDExec.CurrentSelection == null) {
                    return;
                }
                // The first callback of a drag only records the start placement; values change
                // from the second callback on.
                if (!MouseButtonHeld) {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return;
                }

                // Fewer than one segment is clamped back to 1 on the gizmo too, so its shown value
                // matches the command.
                if (gizmo.EditValue < 1) {
                    gizmo.EditValue = 1;
                }
                // The cast truncates, so an edit value of 2.9 gives 2 segments.
                int segments = Math.Max(1, (int)gizmo.EditValue);

                WorkingCommand.NumberSegments = segments;
                // With one segment the pinch has no effect, so its gizmo is hidden.
                if (WorkingCommand.NumberSegments == 1) {
                    PinchGizmo.IsNodeVisible = false;
                }
                // Invalidation must come before UpdateCommandIfInvalid so the preview is rebuilt
                // with the new count.
                GeomObject.Invalidate(ValidationTypes.Geometry + (int)GeomOperationTypes.Geometry);
                UpdateCommandIfInvalid();
            }

            public void UpdatePinchGizmo(object node, MouseWheelGizmo gizmo) {
                if (SubDExec.CurrentSelection == null) {
                    return;
                }
                if (!MouseButtonHeld) {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return;
                }

                // Pinch is truncated to a whole number; fractional wheel steps are dropped.
                int parameter = (int)gizmo.EditValue;

                WorkingCommand.PinchParameter = parameter;
                GeomObject.Invalidate(ValidationTypes.Geometry + (int)GeomOperationTypes.Geometry);
                UpdateCommandIfInvalid();
            }

            public double UpdateSlideGizmo(object node, ExtrudeGizmo gizmo) {
                if (SubDExec.CurrentSelection == null) {
                    // With no selection a very large sentinel value is returned instead of a slide
                    // parameter.
                    return 1.7976931348623158e+307;
                }
                // The first callback of a drag records the start frame and reports the current
                // value unchanged.
                if (!MouseButtonHeld) {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return (WorkingCommand.SlideParameter);
                }

                IwVector3d Ray = LastTransform.Origin;
                IwVector3d ShaftVector = LastTransform.ZAxis;
                IwVector3d newPoint = gizmo.LocalPlacement.Origin;
                double gizShaftRad = gizmo.Radius;
                double closestOne = 0.0;

                // The gizmo's new origin is projected onto the shaft line of the start frame to
                // get a parameter along it.
                IwGeometryUtilities.LineClosestPoint(Ray, ShaftVector, newPoint, out closestOne);
                double diff = closestOne - lastLineParam;

                // The change is scaled by shaft radius so drag speed follows gizmo size; e.g. diff
                // 0.5 with radius 1 adds 5. Steps under 0.1 of a radius truncate to zero.
                WorkingCommand.SlideParameter += (int)(10 * diff / gizShaftRad);
                // Storing the parameter makes each update add only the change since the last
                // callback.
                lastLineParam = closestOne;

                GeomObject.Invalidate(ValidationTypes.Geometry + (int)GeomOperationTypes.Geometry);
                UpdateCommandIfInvalid();
                return (WorkingCommand.SlideParameter);
            }

            /// <summary>
            /// BeginMode
            /// </summary>
            /// <param name="workingCommand"></param>
            public override void BeginMode(CommandWithParameters workingCommand) {
                if (SubDExec.CurrentSelection == null) {
                    ErrorStartingMode = true;
                } else if (SubDExec.CurrentSelection is PolyEdgeSelection selection) {
                    // Each face may be touched by at most this many selected edges; a third edge
                    // on one face stops the mode.
                    int maxNumFacesPerEdge = 2; // Max number of faces sharing an edge for insert loops to maintain integrity.
                    IwTArray<IwPolyEdge> uniqueEdges = selection.GetUniqueEdges();

                    // Checking of any faces are present on more edges than is acceptable.
                    Dictionary<IwPolyFace, int> polyFaceCountHash = new Dictionary<IwPolyFace, int>();
                    // Each edge counts its own face and, through Radial, the face across it;
                    // boundary edges count just one face.
                    foreach (IwPolyEdge polyEdge in uniqueEdges) {
                        IwPolyFace edgeAFace = polyEdge.PolyFace;
                        if (edgeAFace != null) { // Add the face A in the dict, and count as 1 occurance
                            if (!polyFaceCountHash.ContainsKey(edgeAFace)) {
                                polyFaceCountHash.Add(edgeAFace, 1); // Put in as one occurrence
                            } else {
                                polyFaceCountHash[edgeAFace]++; // Increment the occurrence
                            }
                        }

                        IwPolyFace edgeBFace = null;
                        if (polyEdge.Radial != null && polyEdge.Radial.PolyFace != null) {
                            edgeBFace = polyEdge.Radial.PolyFace;
                            if (!polyFaceCountHash.ContainsKey(edgeBFace)) {
                                polyFaceCountHash.Add(edgeBFace, 1);
                            } else {
                                polyFaceCountHash[edgeBFace]++;
                            }
                        }

                        // If either of the faces has been counted onto at more than once, prohibit move on from selection stage.
                        if (((edgeAFace != null) && (polyFaceCountHash[edgeAFace] > maxNumFacesPerEdge))
                           || ((edgeBFace != null) && (polyFaceCountHash[edgeBFace] > maxNumFacesPerEdge))) {

                            GlobalCore.UICallback.DisplayError("Invalid selection, please select no more than " + maxNumFacesPerEdge + " edges per face. Canceling Insert Loops.");

                            ErrorStartingMode = true;
                            break;
                        }
                    }
                } else {
                    ErrorStartingMode = true;
                }
                // On any error the base BeginMode is skipped, so no working command or gizmos are
                // set up.
                if (ErrorStartingMode) {
                    return;
                }
                base.BeginMode(workingCommand);
            }

            /// <summary>
            /// PauseMode
            /// </summary>
            public override void PauseMode() {
                // Resetting the drag state makes the next drag start fresh instead of adding to a
                // stale line parameter.
                lastLineParam = 0.0;
                LastTransform = default;
                NumSegmentsGizmo.LocalPlacement = default;
                SlideGizmo.LocalPlacement = default;
                PinchGizmo.LocalPlacement = default;
                // Clearing the error flag lets a later BeginMode check the selection again.
                ErrorStartingMode = false;
                gizmosInit = false;
                MouseButtonHeld = false;
                base.PauseMode();
            }
        }

        /// <summary>
        /// CommandModes
        /// </summary>
        public class VPGASetAttributesCmdMode : AbstractSubObjectCommandMode {
            SetAttributesAutoCmd WorkingCommand { get; set; } = null;

            bool TemporaryPropertiesDisplay { get; set; } = false;

            Avalonia.Controls.Button ButtonSetAuto { get; set; } = null;

            /// <summary>
            /// CommandModes
            /// </summary>
            public VPGASetAttributesCmdMode() {
            }

            /// <summary>
            /// BeginMode
            /// </summary>
            /// <param name="workingCommand"></param>
            public override void BeginMode(CommandWithParameters workingCommand) {
                base.BeginMode(workingCommand);
                // A new command is built on each start so the property grid edits fresh values.
                WorkingCommand = new SetAttributesAutoCmd(SubDExec);
                GlobalCore.UICallback.SetPropertyGridObject(WorkingCommand);
            }

            private void btnSetAuto_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e) {
                // After sending, a new command takes its place so later edits never change the one
                // already sent.
                WorkingCommand.Send();
                WorkingCommand = new SetAttributesAutoCmd(SubDExec);
                GlobalCore.UICallback.SetPropertyGridObject(WorkingCommand);
                SubDObject.Invalidate(ValidationTypes.Geometry);
                Global.RepaintAllViews();
            }

            /// <summary>
            /// EndMode
            /// </summary>
            /// <param name="cancelCommand"></param>
            public override void EndMode(bool cancelCommand = false) {
                base.EndMode(cancelCommand);
            }

            /// <summary>
            /// Accept
            /// </summary>
            public override void Accept() {
            }

            /// <summary>
            /// MouseClick
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="mData"></param>
            public override void MouseClick(object sender, IwMouseData mData) {
                Global.ClearSelectionHits();

                if (SubDObject.Pick(IwSubObjectFilterType.AllSubObjectTypes, mData.X, mData.Y)) {
                    Global.GetClosestSelectionHit();
                }
            }
        }

        /// <summary>
        /// The command mode to import planar bounding curves or shapes to use a references during sculpting
        /// </summary>
        public class VPGAImportReferenceSurfaceCmdMode : AbstractSubObjectCommandMode {
            /// <summary>
            /// Constructor
            /// </summary>
            public VPGAImportReferenceSurfaceCmdMode() :
                base() {
            }

            /// <summary>
            /// GetTypeName
            /// </summary>
            /// <returns></returns>
            public override string GetTypeName() {
                return "Import References";
            }

            public override Uri GetURI() {
                return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Hinge_24.png");
            }

            /// <summary>
            /// BeginMode
            /// </summary>
            /// <param name="workingCommand"></param>
            public override void BeginMode(CommandWithParameters workingCommand) {
                base.BeginMode(workingCommand);

                // There is no command mode to use the property grid with right now.
                GlobalCore.UICallback.SetPropertyGridObject(null);
            }

            /// <summary>
            /// EndMode
            /// </summary>
            /// <param name="cancelCommand"></param>
            public override void EndMode(bool cancelCommand = false) {
                GlobalCore.UICallback.SetPropertyGridObject(null);

                base.EndMode(cancelCommand);
            }

            /// <summary>
            /// GetCommandExecuteCount
            /// </summary>
            /// <returns></returns>
            public override int GetCommandExecuteCount() {
                // Zero is returned because this mode runs no command.
                return 0;
            }

            /// <summary>
            /// Accept
            /// </summary>
            public override void Accept() {
            }
        }
    }
}
