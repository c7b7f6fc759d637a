/*
 * Runs interactive torus creation on a SubD object, driving a CreateSubDTorusCmd held as the
 * mode's current command. BeginMode fills the command with unit-dependent defaults, subscribes to
 * its property changes and at once sends and finalizes a first torus. While InteractiveCreation is
 * set, mouse moves pick and snap one point and re-send the command at that placement; a left click
 * with that one point commits the placement and clears InteractiveCreation, after which two
 * RadiusGizmo instances edit the major and minor radii. Every command property change invalidates
 * the object and, once gizmos exist, re-snaps them to the command. EndMode unsubscribes, records
 * the command unless cancelled, pops the mode and restores the selection copied on entry to
 * EndMode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Media;

using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes
{
    public class VPGASubDTorusPrimitiveCmdMode : VPGASubDPointCollectionCmdMode
    {
        public bool textOn;

        /// <summary>
        /// Set only by CreateGizmos; OnCommandPropChange and SetSelectedGizmoValue check it so they
        /// never touch the radius gizmos before those objects exist.
        /// </summary>
        private bool gizmosInit = false;

        /// <summary>
        /// Typed view over CurrentCommand; because of the 'as' cast the getter yields null whenever
        /// the current command is not a CreateSubDTorusCmd, including after EndMode assigns null.
        /// </summary>
        public CreateSubDTorusCmd CreateTorusCommand
        {
            get { return CurrentCommand as CreateSubDTorusCmd; }
            set { CurrentCommand = value; }
        }

        public VPGASubDTorusPrimitiveCmdMode()
        {
        }

        /// <summary>
        /// When true, OnCommandPropChange ignores events; FinishCommand clears it after its own
        /// invalidation and repaint work.
        /// </summary>
        protected bool PropertyChangeDisabled { get; set; } = false;

        public override string ToString()
        {
            return "Torus Creation";
        }



        /// <summary>
        /// Sends without checking the outcome, so the status returned is always IW_SUCCESS.
        /// </summary>
        public override IwStatus SendPointCollectionCommand()
        {
            CreateTorusCommand.Send();

            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Order matters: the command is sent first, so ID generation, the display flag resets and
        /// the invalidation below all act on the mesh the send produced.
        /// </summary>
        public void FinishCommand()
        {
            SendPointCollectionCommand();

            SelectedPoints.ReSet();

            // Runs after the send so the regenerated IDs cover the torus just built.
            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

            SubDObject.HideEdges = false;
            SubDObject.HighlightSubDMesh = false;

            SubDObject.ObjectOffset = ObjectOffsetType.ResetToDefault;
            SubDObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.None | ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.AllGraphics);

            

            // Clears the points a second time, after the invalidation, before property change
            // handling is re-enabled.
            SelectedPoints.ReSet();
            PropertyChangeDisabled = false;
            Global.RepaintAllViews();
        }

        

        /// <summary>
        /// Subscribed in BeginMode and removed in EndMode; each change redraws the object, lets the
        /// command rebuild itself if invalid, and moves the gizmos to match the new radii and
        /// placement.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (!PropertyChangeDisabled && SubDObject != null)
            {
                SubDObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.None | ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.AllGraphics);

                CreateTorusCommand.UpdateCommandIfInvalid();

                if (gizmosInit)
                {
                    SnapGizmoPlacementToSelection();
                }

                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// A hovered gizmo takes precedence: the drag starts and the method returns before
        /// MouseIsDown is set or any placement work happens.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData e = mData;

            if (Global.OpenContext.GizmoObjContainer.HoverGizmo != null)
            {
                Global.OpenContext.GizmoObjContainer.OnBegin(e.X, e.Y);

                return;
            }

            MouseIsDown = true;

            bool leftButton = mData.LeftButton;
            int x = mData.X;
            int y = mData.Y;

            // Only a left click with exactly one point, the preview point kept by MouseMove,
            // commits the placement.
            if (e.LeftButton && SelectedPoints.Size == 1)
            {
                Global.ClearSelectionHits();

                CreateTorusCommand.Placement = SelectedPoints.FirstElement.Placement;
                // With interactive creation off, MouseMove stops tracking the cursor and shows the
                // gizmos instead, and Render stops drawing the temporary mesh.
                CreateTorusCommand.InteractiveCreation = false;

                // Steps the command stack back once before sending again at the committed
                // placement.
                CreateTorusCommand.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
                CreateTorusCommand.Send();

                SubDObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.None | ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.AllGraphics);
                SubDExec.OnMeshModified(GeomOperationTypes.All);
                SnapGizmoPlacementToSelection();

                Global.RepaintAllViews();

                // Clears the preview point; since tracking is now off, nothing re-adds it and
                // Render draws no markers afterwards.
                SelectedPoints.ReSet();
            }
        }

        /// <summary>
        /// Only finishes an active gizmo drag; any other release does nothing here and leaves
        /// MouseIsDown as it was.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
            {
                Global.OpenContext.GizmoObjContainer.OnEnd();
                SelectedPoints.ReSet();

                return;
            }
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            bool leftButton = mData.LeftButton;
            int  x = mData.X;
            int y = mData.Y;

            // Picking runs on every move, before the gizmo hit test below uses its result.
            PickingExecutive.Instance.PerformPickingAt(x, y);

            // While the cursor is over a gizmo, the preview torus is not moved.
            if (HitGizmoOnMove(x, y))
            {
                return;
            }

            IwSelectionType selectionType = IwSelectionType.ExistingObjects;
            IwProjectionPlaneType projectionPlaneType = IwProjectionPlaneType.ConstructionPlane;

            if (CreateTorusCommand.InteractiveCreation)
            {
                HideGizmos();

                Global.ClearSelectionHits();

                Selection selector = new Selection(x, y, projectionPlaneType, selectionType, Global.ActiveViewport);
                IwSelectedPoint selectedPoint = selector.PickAndSnap(new IwSnappingParameters(), SelectedPoints);

                // Keeps SelectedPoints at one entry: the first move adds the point, later moves
                // replace the last one, so after any number of moves Size stays 1.
                if (SelectedPoints.Size == 0)
                {
                    SelectedPoints.Add(selectedPoint);
                }
                else
                {
                    SelectedPoints.RemoveLast();

                    SelectedPoints.Add(selectedPoint);
                }

                // FirstElement is the point just added, because the list holds only one entry.
                CreateTorusCommand.Placement = SelectedPoints.FirstElement.Placement;

                CreateTorusCommand.Send();
            }
            else
            {
                ShowGizmos();
            }
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            CreateTorusCommand = new CreateSubDTorusCmd(SubDExec);

            // Defaults give major 5 - 2/2 = 4 and minor 2, so the outer edge sits at 4 + 2 = 6
            // units; in centimeters, major 50 - 20/2 = 40 and minor 20, outer edge 60.
            double minorRadius = 2;
            double majorRadius = 5 - minorRadius / 2.0;

            if (Global.OpenContext.ModelUnits == IwUnits.Centimeters)
            {
                minorRadius = 20;
                majorRadius = 50 - minorRadius / 2.0;
            }

            CreateTorusCommand.MajorRadius = new Distance(DistanceUnits.Universal, majorRadius);
            CreateTorusCommand.MinorRadius = new Distance(DistanceUnits.Universal, minorRadius);

            // Segment counts for the tube, the ring and the concentric direction start at 4, 8 and
            // 4.
            CreateTorusCommand.SmallRadiusSegments = 4;
            CreateTorusCommand.LargeRadiusSegments = 8;
            CreateTorusCommand.ConcentricSegments = 4;
            // Start and end angles of 0 and 360 degrees make both sweeps full circles.
            CreateTorusCommand.MajorStartAngle = new Angle(AngleUnits.Degrees, 0.0);
            CreateTorusCommand.MajorEndAngle = new Angle(AngleUnits.Degrees, 360.0);
            CreateTorusCommand.MinorStartAngle = new Angle(AngleUnits.Degrees, 0.0);
            CreateTorusCommand.MinorEndAngle = new Angle(AngleUnits.Degrees, 360.0);

            CreateTorusCommand.XPosition = new Distance(DistanceUnits.Universal, 0.0);
            CreateTorusCommand.YPosition = new Distance(DistanceUnits.Universal, 0.0);
            CreateTorusCommand.ZPosition = new Distance(DistanceUnits.Universal, 0.0);
            CreateTorusCommand.RelativePosition = IwRelativePrimitivePosition.CenterOfPrimitive;
            CreateTorusCommand.Placement = new IwAxis2Placement(false);

            // Subscribed before base.BeginMode, so property changes made during setup already
            // reach OnCommandPropChange.
            CreateTorusCommand.PropertyChanged += OnCommandPropChange;

            base.BeginMode(CreateTorusCommand);
            // Sends and finalizes the torus at the default placement right after the mode starts.
            FinishCommand();
            Global.RepaintAllViews();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            AbstractPolySelection oldInfo = null;

            if (SubDObject != null)
            {
                // The selection is copied before the mode is popped so it can be put back after
                // Edit below.
                oldInfo = SubDObject.SubDExec.CurrentSelection.Copy() as AbstractPolySelection;
            }

            // Unsubscribing must precede nulling the command, since afterwards the property getter
            // returns null.
            CreateTorusCommand.PropertyChanged -= OnCommandPropChange;

            if (!cancelCommand)
                DiagnosticPrimitiveCommands.RecordSubD(SubDObject, CreateTorusCommand);

            CreateTorusCommand =null;

            Global.CommandModeController.PopCommandMode(false, false);

            if (SubDObject != null)
            {
                if (!cancelCommand)
                {
                    // Only the non-cancelled path edits the object, restores the copied selection
                    // and invalidates graphics; a cancel just ends editing.
                    SubDObject.Edit(EditOptionsFlags.None);

                    if (oldInfo != null)
                    {
                        SubDObject.SubDExec.CurrentSelection = oldInfo;
                    }

                    SubDObject.Invalidate(ValidationTypes.AllGraphics);
                }
                else
                {
                    UICallbackClass uiCallback = GlobalCore.UICallback;
                    uiCallback.EndEditing(false);
                }
            }

            // Gizmos are deleted on both the cancel and the normal path.
            DeleteGizmos();
        }

        /// <summary>
        /// Draws only while a snapped point exists, that is, during interactive tracking before a
        /// click clears the list.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (SelectedPoints.Size > 0)
            {

                int j = 0;

                if (SelectedPoints.Size > 0)
                {
                    // The break leaves after the first point, so only that one gets the axis line
                    // and marker.
                    foreach (IwSelectedPoint selectedPoint in SelectedPoints)
                    {
                        // pixel size in world space to normalize the arrow length
                        double onePixelSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(selectedPoint.Placement.Origin);

                        // compute endpoint of Z axis in world space
                        IwVector3d origin = selectedPoint.Placement.Origin;
                        // onePixelSize is world units per screen pixel at the origin, so the Z
                        // axis line spans about 75 pixels at any zoom; at 0.01 units per pixel it
                        // is 0.75 units long.
                        IwVector3d zAxis = origin + 75.0 * onePixelSize * selectedPoint.Placement.ZAxis;

                        // Use DrawScreenSpaceLine so engine handles screen-space thickness
                        viewport.DrawScreenSpaceLine(
                            selectedPoint.Placement.Origin,
                            zAxis,
                            Global.PlatformSettings.EdgeThicknessPixels,
                            ConvertColors.IwColorFromWMColor(Colors.Red),
                            true
                        );

                        // draw the snapped vertex marker in screen space (dot)
                        viewport.DrawScreenSpacePoint(
                            selectedPoint.Placement.Origin,
                            Global.PlatformSettings.VertexSizePixels * 1.5,
                            ConvertColors.IwColorFromWMColor(Colors.Red),
                            true
                        );

                        j++;

                        break;
                    }

                    // draw helper points around snapped vertex
                    foreach (IwSelectedPoint selectedPoint in SelectedPoints)
                    {
                        if (selectedPoint.AuxGeometry != null)
                        {
                            foreach (IwVector3d auxLocation in selectedPoint.AuxGeometry)
                            {
                                // A helper point within 1e-12 of the snapped origin is drawn
                                // larger and in salmon; the rest are one pixel above vertex size,
                                // in green-yellow.
                                if (auxLocation.DistanceBetween(selectedPoint.Placement.Origin) < 0.000000000001)
                                {
                                    viewport.DrawScreenSpacePoint(
                                        auxLocation,
                                        Global.PlatformSettings.VertexSizePixels + 2,
                                        ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Salmon),
                                        true
                                    );
                                }
                                else
                                {
                                    viewport.DrawScreenSpacePoint(
                                        auxLocation,
                                        Global.PlatformSettings.VertexSizePixels + 1,
                                        ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.GreenYellow),
                                        true
                                    );
                                }
                            }
                        }

                        j++;
                    }
                     
                    
                    // The yellow wireframe of the temporary mesh is drawn only while the placement
                    // still follows the cursor.
                    if (CreateTorusCommand.InteractiveCreation)
                    {
                        var tempBrep = CreateTorusCommand.TempPolyBrep;

                        if (tempBrep != null)
                        {
                            IwTArray<IwPolyEdge> edges = tempBrep.GetUniquePolyEdges();

                            foreach (var edge in edges)
                            {
                                viewport.DrawScreenSpaceLine(
                                 edge.StartPoint,
                                 edge.EndPoint,
                                 Global.PlatformSettings.EdgeThicknessPixels,
                                 ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Yellow),
                                 true
                                );
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pausing keeps all state; nothing is torn down.
        /// </summary>
        public override void PauseMode()
        {
        }

        private RadiusGizmo ChangeMajorRadiusGizmo { get; set; }

        private RadiusGizmo ChangeMinorRadiusGizmo { get; set; }

        public override void CreateGizmos()
        {
            gizmosInit = true;

            // Each gizmo's update callback writes its radius back into the command, which raises
            // OnCommandPropChange and re-snaps both gizmos.
            ChangeMajorRadiusGizmo = new RadiusGizmo("ChangeMajorRadius", Global.OpenContext.GizmoObjContainer, SubDObject, this,
                UpdateChangeMajorRadiusGizmo);

            ChangeMinorRadiusGizmo = new RadiusGizmo("ChangeMinorRadius", Global.OpenContext.GizmoObjContainer, SubDObject, this,
                UpdateChangeMinorRadiusGizmo);


            // Positions the new gizmos from the command's current radii, angles and placement.
            SnapGizmoPlacementToSelection();
        }

        /// <summary>
        /// Clamps the gizmo value to at least scopeLimit and writes the clamped value back;
        /// EditValue 2 with limit 3 returns 3 and stores 3, while 5.7 with limit 3 returns 5 by
        /// truncation.
        /// </summary>
        public int UpdateMouseWheelGizmo(MouseWheelGizmo gizmo, int scopeLimit)
        {
            int value;

            if (gizmo.EditValue >= scopeLimit)
            {
                value = (int)gizmo.EditValue;
            }
            else
            {
                value = scopeLimit;
                gizmo.EditValue = scopeLimit;
            }

            return value;
        }

        /// <summary>
        /// The major gizmo shows the outer edge, major plus minor, so the minor radius is
        /// subtracted; gizmo radius 6 with minor 2 sets major 4.
        /// </summary>
        public void UpdateChangeMajorRadiusGizmo(object node, RadiusGizmo gizmo)
        {
            double majorRad = ChangeMajorRadiusGizmo.Radius;
            CreateTorusCommand.MajorRadius = new Distance(DistanceUnits.Universal, majorRad - CreateTorusCommand.MinorRadius.InUniversal());
        }

        /// <summary>
        /// The minor gizmo radius maps straight onto the tube radius.
        /// </summary>
        public void UpdateChangeMinorRadiusGizmo(object node, RadiusGizmo gizmo)
        {
            double minorRad = ChangeMinorRadiusGizmo.Radius;
            CreateTorusCommand.MinorRadius = new Distance(DistanceUnits.Universal, minorRad);
        }

        public void SnapGizmoPlacementToSelection()
        {
            SnapMajorRadiusGizmoToSelection();
            SnapMinorRadiusGizmoToSelection();
        }



        /// <summary>
        /// The major gizmo sits on the torus placement with radius major plus minor and spans the
        /// major sweep angles.
        /// </summary>
        public void SnapMajorRadiusGizmoToSelection()
        {

            IwAxis2Placement gizmoAxis = CreateTorusCommand.Placement;
            ChangeMajorRadiusGizmo.LocalPlacement = gizmoAxis;

            ChangeMajorRadiusGizmo.Radius = CreateTorusCommand.MajorRadius.InUniversal() + CreateTorusCommand.MinorRadius.InUniversal();

            ChangeMajorRadiusGizmo.StartAngleDeg = CreateTorusCommand.MajorStartAngle.InDegrees();
            ChangeMajorRadiusGizmo.EndAngleDeg = CreateTorusCommand.MajorEndAngle.InDegrees();
        }

        public void SnapMinorRadiusGizmoToSelection()
        {
            IwAxis2Placement gizmoAxis = CreateTorusCommand.Placement;

            // The mid angle of the major sweep: 0 to 360 gives 0 + 360/2 = 180 degrees, later
            // converted to pi radians for the translation.
            double majorMidAngle = CreateTorusCommand.MajorStartAngle.InDegrees();
            majorMidAngle += (CreateTorusCommand.MajorEndAngle.InDegrees() - CreateTorusCommand.MajorStartAngle.InDegrees())/2;

            majorMidAngle = IwMath.DegreesToRadians(majorMidAngle);

            double minorEndAngle = CreateTorusCommand.MinorRadius.InUniversal();

            // Three turns about the placement's Y, then X, then Z axes, each 90 degrees except the
            // X turn, which is 90 minus the mid angle, tilting the gizmo plane to cut across the
            // tube.
            gizmoAxis.RotateAboutAxisAtPointDegrees(90, gizmoAxis.Origin, gizmoAxis.YAxis);
            gizmoAxis.RotateAboutAxisAtPointDegrees(90 - (CreateTorusCommand.MajorEndAngle.InDegrees() + CreateTorusCommand.MajorStartAngle.InDegrees()) / 2, gizmoAxis.Origin, gizmoAxis.XAxis);
            gizmoAxis.RotateAboutAxisAtPointDegrees(90, gizmoAxis.Origin, gizmoAxis.ZAxis);

            // Shifts the gizmo onto the centre circle at the mid angle; with major 4 and mid 180
            // degrees, cos gives -4 along UnitX and sin about 0 along UnitY.
            gizmoAxis.Translate(IwVector3d.UnitX * Math.Cos(majorMidAngle) * CreateTorusCommand.MajorRadius.InUniversal());
            gizmoAxis.Translate(IwVector3d.UnitY * Math.Sin(majorMidAngle) * CreateTorusCommand.MajorRadius.InUniversal()); 


            // The minor gizmo takes the tube radius and the minor sweep angles at the rotated,
            // shifted placement.
            ChangeMinorRadiusGizmo.LocalPlacement = gizmoAxis;

            ChangeMinorRadiusGizmo.Radius = CreateTorusCommand.MinorRadius.InUniversal();
            ChangeMinorRadiusGizmo.StartAngleDeg = CreateTorusCommand.MinorStartAngle.InDegrees();
            ChangeMinorRadiusGizmo.EndAngleDeg = CreateTorusCommand.MinorEndAngle.InDegrees();
        }

        /// <summary>
        /// Applies a typed value to whichever radius gizmo is selected; if both report selected,
        /// both radii get the value, minor last. Before CreateGizmos it does nothing.
        /// </summary>
        public override void SetSelectedGizmoValue(double value)
        {
            if (gizmosInit)
            {
                if (ChangeMajorRadiusGizmo.radiusSelected)
                {
                    CreateTorusCommand.MajorRadius = new Distance(DistanceUnits.Universal, value);
                }

                if (ChangeMinorRadiusGizmo.radiusSelected)
                {
                    CreateTorusCommand.MinorRadius = new Distance(DistanceUnits.Universal, value);
                }
            }
        }

    }
}
