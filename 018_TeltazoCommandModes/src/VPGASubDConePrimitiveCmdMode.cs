namespace Teltazo.CommandModes
{
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.SolidsSharp.Surface;
    using Teltazo.SubCommands;
    using Avalonia.Input;
    using Teltazo.VPGATopLevelObjects;
    using System.Runtime.ExceptionServices;

    /// <summary>
    /// Provides custom command mode to enable sub d
    /// object manipulation specific to a cone primitive.
    /// </summary>
    public class VPGASubDConePrimitiveCmdMode : VPGASubDPointCollectionCmdMode
    {
        #region Gizmo Info

        /// <summary>
        /// Store gizmo that represents the z-height.
        /// </summary>
        private ExtrudeGizmo ChangeZHeightGizmo { get; set; }

        /// <summary>
        /// Store gizmo that represents the top-radius.
        /// </summary>
        private RadiusGizmo ChangeTopRadiusGizmo { get; set; }

        /// <summary>
        /// Store gizmo that represents the bottom-radius.
        /// </summary>
        private RadiusGizmo ChangeBottomRadiusGizmo { get; set; }

        #endregion

        // Stores z-height vector.
        private IwVector3d zHeight;
        // Stores axis 2 placement data.
        private IwAxis2Placement place;
        // Store boolean value for gizmo initialization. 
        private bool gizmosInit;

        /// <summary>
        /// Gets or sets the cone creation command.
        /// </summary>
        public CreateConeCmd CreateConeCommand
        {
            get { return this.CurrentCommand as CreateConeCmd; }
            set { this.CurrentCommand = value; }
        }

        /// <summary>
        /// Gets or sets last transformation.
        /// </summary>
        IwAxis2Placement LastTransform { get; set; }

        /// <summary>
        /// Initializes a new instance of the VPGASubDConePrimitiveCmdMode class
        /// </summary>
        public VPGASubDConePrimitiveCmdMode()
            : base()
        {
        }

        protected bool PropertyChangeDisabled { get; set; }

        /// <summary>
        /// Return description of command mode.
        /// </summary>
        /// <returns>Returns The description of sub d command mode.</returns>
        public override string ToString()
        {
            return "Cone Creation";
        }

        /// <summary>
        /// Send this SubD point collection command.
        /// </summary>
        public override IwStatus SendPointCollectionCommand()
        {
            this.CreateConeCommand.Send();
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Call all rendering event methods.
        /// </summary>
        /// <param name="viewport"> current viewport </param>
        public override void Render(Viewport viewport)
        {
            // Nothing is drawn until a surface point has been picked, including the preview edges
            // of the temporary brep.
            if (this.SelectedPoints.Size > 0)
            {
                var i = 0;
                // Only the first picked point gets the red normal line and marker; the loop breaks
                // after one pass.
                foreach (var item in this.SelectedPoints)
                {
                    var pxSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(item.Placement.Origin);
                    // The normal line is scaled by the pixel size at the origin, so it stays about
                    // 75 pixels long on screen at any zoom.
                    var ws = item.Placement.Origin + 75 * pxSize * item.Placement.ZAxis;
                    viewport.DrawScreenSpaceLine(item.Placement.Origin, ws, Global.PlatformSettings.EdgeThicknessPixels, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red));
                    viewport.DrawScreenSpacePoint(item.Placement.Origin, Global.PlatformSettings.VertexSizePixels * 1.5, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red));
                    i++;
                    break;
                }

                foreach (var item in this.SelectedPoints)
                {
                    if (item.AuxGeometry != null)
                    {
                        foreach (var p in item.AuxGeometry)
                        {
                            // An auxiliary point closer than 1e-12 to the placement origin is
                            // treated as the origin and drawn larger in salmon; the others are
                            // drawn in green-yellow.
                            if (p.DistanceBetween(item.Placement.Origin) < 1e-12)
                            {
                                viewport.DrawScreenSpacePoint(p, Global.PlatformSettings.VertexSizePixels + 2, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Salmon));
                            }
                            else
                            {
                                viewport.DrawScreenSpacePoint(p, Global.PlatformSettings.VertexSizePixels + 1, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.GreenYellow));
                            }
                        }
                    }

                    i++;
                }

                // The preview edges are drawn only while the cone is still being positioned.
                if (this.CreateConeCommand.InteractiveCreation)
                {
                    var polyBrp = this.CreateConeCommand.TempPolyBrep;
                    if (polyBrp != null)
                    {
                        foreach (var iwPolyEdge in polyBrp.GetUniquePolyEdges())
                        {
                            viewport.DrawScreenSpaceLine(iwPolyEdge.StartPoint, iwPolyEdge.EndPoint, Global.PlatformSettings.EdgeThicknessPixels, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Yellow));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Perform controlled finish of this command mode.
        /// </summary>
        public void FinishCommand()
        {
            this.SendPointCollectionCommand();
            // The picked points are reset both before and after the mesh and object updates, so
            // the next mouse move always starts from an empty collection.
            this.SelectedPoints.ReSet();
            this.SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
            this.SubDObject.HideEdges = false;
            this.SubDObject.HighlightSubDMesh = false;
            this.SubDObject.ObjectOffset = ObjectOffsetType.UserDefined;
            this.SubDObject.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.Geometry);
            this.SelectedPoints.ReSet();
            this.PropertyChangeDisabled = false;
            Global.RepaintAllViews();
        }

        /// <summary>
        /// This is called when the properties in the command mode changed.
        /// This is called by event handler. Command parameters use property to stash user inputs.
        /// </summary>
        /// <param name="sender">The sender of this event.</param>
        /// <param name="propChangeArg">The property changed argument.</param>
        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            // Property changes made while this flag is set repaint the views but do not rebuild
            // the cone.
            if (!this.PropertyChangeDisabled && this.SubDObject != null)
            {
                this.SubDObject.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.Geometry);
                // The command is rebuilt only if the invalidation above has marked it invalid, so
                // the invalidate must come first.
                this.CreateConeCommand.UpdateCommandIfInvalid();
            }

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Begin command mode.
        /// </summary>
        /// <param name="workingCommand"> command object</param>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // The default radius is 5 model units, or 50 when the model is in inches; the top
            // radius starts at half of it and the height at twice it, giving 5, 2.5 and 10 in the
            // default case.
            var rad = 5.0;

            if (Global.OpenContext.ModelUnits == IwUnits.Inches)
            {
                rad = 50;
            }

            this.CreateConeCommand = new CreateConeCmd(this.SubDExec);
            this.CreateConeCommand.BottomRadius = new Distance(DistanceUnits.Relative, rad);
            this.CreateConeCommand.TopRadius = new Distance(DistanceUnits.Relative, rad/2);
            this.CreateConeCommand.ZHeight = new Distance(DistanceUnits.Relative, rad * 2);
            this.CreateConeCommand.ConcentricSegments = 2;
            this.CreateConeCommand.ZSegments = 4;
            this.CreateConeCommand.NumSides = 8;
            this.CreateConeCommand.StartAngle = new Angle(AngleUnits.Degrees, 0);
            this.CreateConeCommand.EndAngle = new Angle(AngleUnits.Degrees, 360);
            this.CreateConeCommand.XPosition = new Distance(DistanceUnits.Relative, 0);
            this.CreateConeCommand.YPosition = new Distance(DistanceUnits.Relative, 0);
            this.CreateConeCommand.ZPosition = new Distance(DistanceUnits.Relative, 0);
            this.CreateConeCommand.RelativePosition = IwRelativePrimitivePosition.CenterOfBottom;
            // Placement starts as a default axis placement; it is replaced by the picked surface
            // point on the first mouse move or click.
            this.CreateConeCommand.Placement = new IwAxis2Placement(false);
            // Subscribing here pairs with the unsubscribe in EndMode; each time the mode begins
            // without ending would add another handler.
            this.CreateConeCommand.PropertyChanged += this.OnCommandPropChange;
            base.BeginMode(this.CreateConeCommand);
            // FinishCommand runs straight after the base begins, sending the command with the
            // defaults and resetting the picked points before any interaction.
            FinishCommand();
            // Gizmos are hidden while the cone still follows the cursor; MouseMove shows them once
            // interactive creation has stopped.
            this.HideGizmos();
            Global.RepaintAllViews();
        }

        #region Gizmo Visualizations

        /// <summary>
        /// Creates all the gizmos. 
        /// </summary>
        public override void CreateGizmos()
        {
            this.gizmosInit = true;
            // Creation and initialization of z-height gizmo.
            this.ChangeZHeightGizmo = new ExtrudeGizmo("ChangeHeight", Global.OpenContext.GizmoObjContainer, this.SubDObject, this, this.UpdateChangeZHeightGizmo);
            this.ChangeZHeightGizmo.OffsetMultiplier = 0.50;
            // Creation and initialization of top-radius gizmo.
            this.ChangeTopRadiusGizmo = new RadiusGizmo("ChangeTopRadius", Global.OpenContext.GizmoObjContainer, this.SubDObject, this, this.UpdateChangeTopRadiusGizmo);
            // Creation and initialization of bottom-radius gizmo.
            this.ChangeBottomRadiusGizmo = new RadiusGizmo("ChangeBottomRadius", Global.OpenContext.GizmoObjContainer, this.SubDObject, this, this.UpdateChangeBottomRadiusGizmo);
            this.SnapGizmoPlacementToSelection();
        }

        /// <summary>
        /// Update the value of the MouseWheelGizmo.
        /// </summary>
        /// <param name="gizmo"> the gizmo being updated.</param>
        /// <param name="scopeLimit"> The minimum value of the gizmo. </param>.
        /// <returns> Returns number of segments </returns>
        public int UpdateMouseWheelGizmo(MouseWheelGizmo gizmo, int scopeLimit)
        {
            int numSegments;
            // Values below the limit are clamped up, and the gizmo is written back so it shows the
            // clamped value; with a limit of 3 an edit value of 1 becomes 3.
            if (gizmo.EditValue >= scopeLimit)
            {
                numSegments = (int)gizmo.EditValue;
            }
            else
            {
                numSegments = scopeLimit;
                gizmo.EditValue = scopeLimit;
            }

            return numSegments;
        }

        #region Update Gizmo Callback Functions

        /// <summary>
        /// Update the value of the change in the z-height gizmo.
        /// </summary>
        /// <param name="node"> the node being updated.</param>
        /// <param name="gizmo"> the ExtrudeGizmo being updated.</param>.
        /// <returns> Returns the z-height </returns>
        public double UpdateChangeZHeightGizmo(object node, ExtrudeGizmo gizmo)
        {
            IwVector3d worldLoc = this.ChangeZHeightGizmo.LocalPlacement.Origin;
            IwVector3d rectLoc = this.CreateConeCommand.Placement.Origin;
            IwVector3d normal = this.CreateConeCommand.Placement.ZAxis;                       
            // The distance along the placement Z axis to the gizmo origin is measured from the
            // placement origin, so ZPosition is subtracted to get the height above the cone's own
            // base offset.
            IwGeometryUtilities.LineClosestPoint(rectLoc, normal, worldLoc, out double exactDist);   
            var currentDistance = exactDist - CreateConeCommand.ZPosition.InUniversal();

            // With a centre-relative position the gizmo sits at half the height above the offset
            // base, so the measured distance is doubled to give the full height; for a measured 5
            // the height becomes 10.
            if (this.CreateConeCommand.RelativePosition == IwRelativePrimitivePosition.CenterOfPrimitive)
            {
                currentDistance *= 2;
            }

            this.CreateConeCommand.ZHeight = new Distance(DistanceUnits.Relative, currentDistance);

            // Snap gizmo to top.
            this.SnapGizmoPlacementToSelection();

            // The stored height is read back rather than returning currentDistance, so the caller
            // gets the value as the command holds it in universal units.
            return this.CreateConeCommand.ZHeight.InUniversal();
        }

        /// <summary>
        /// Update the value of the change in the top-radius gizmo.
        /// </summary>
        /// <param name="node"> the node being updated.</param>
        /// <param name="gizmo"> the RadiusGizmo being updated.</param>.
        public void UpdateChangeTopRadiusGizmo(object node, RadiusGizmo gizmo)
        {
            var topRadius = this.ChangeTopRadiusGizmo.Radius;
            this.CreateConeCommand.TopRadius = new Distance(DistanceUnits.Relative, topRadius);

        }

        /// <summary>
        /// Update the value of the change in the bottom-radius gizmo.
        /// </summary>
        /// <param name="node"> the node being updated.</param>
        /// <param name="gizmo"> the RadiusGizmo being updated.</param>.
        public void UpdateChangeBottomRadiusGizmo(object node, RadiusGizmo gizmo)
        {
            var bottomRadius = this.ChangeBottomRadiusGizmo.Radius;
            this.CreateConeCommand.BottomRadius = new Distance(DistanceUnits.Relative, bottomRadius);

        }
        #endregion

        /// <summary>Snaps all the Gizmo's to the current cone placement.</summary>
        public void SnapGizmoPlacementToSelection()
        {
            // This is the inverse of the height update: a centre-relative cone puts the top handle
            // at half the height, and ZPosition is added back, so height 10 with ZPosition 2
            // places the handle 7 above the placement origin.
            var currentHeight = this.CreateConeCommand.ZHeight.InUniversal();
            if (this.CreateConeCommand.RelativePosition == IwRelativePrimitivePosition.CenterOfPrimitive)
            {
                currentHeight /= 2;
            }
        
            currentHeight += this.CreateConeCommand.ZPosition.InUniversal();

            // The offset is built in placement-local coordinates and only turned into world space
            // by TransformPoint in each snap method, so it must stay a pure Z offset.
            this.zHeight = new IwVector3d(0, 0, currentHeight);
            // Each snap method copies this placement and moves only the copy's origin, so the
            // cone's own placement is left where it was.
            this.place = this.CreateConeCommand.Placement;

            SnapZHeightGizmoToSelection();
            SnapTopRadiusGizmoToSelection();
            SnapBottomRadiusGizmoToSelection();
        }

        /// <summary>
        /// Snaps the top radius gizmo to the selection.
        /// </summary>
        public void SnapTopRadiusGizmoToSelection()
        {
            var placement = this.place;
            var newOrigin = placement.TransformPoint(this.zHeight);
            placement.Origin = newOrigin;
            // The placement is composed with the object's node placement so the gizmo follows the
            // object when the node is moved.
            this.ChangeTopRadiusGizmo.LocalPlacement = placement.TransformAxis2Placement(this.SubDObject.NodePlacement);
            this.ChangeTopRadiusGizmo.Radius = this.CreateConeCommand.TopRadius.InUniversal();
            this.ChangeTopRadiusGizmo.StartAngleDeg = this.CreateConeCommand.StartAngle.InDegrees();
            this.ChangeTopRadiusGizmo.EndAngleDeg = this.CreateConeCommand.EndAngle.InDegrees();
        }

        /// <summary>
        /// Snaps the bottom radius gizmo to the selection.
        /// </summary>
        public void SnapBottomRadiusGizmoToSelection()
        {
            var placement = this.place;
            // The bottom handle sits at the placement origin itself, so a zero offset is
            // transformed instead of the height offset.
            var yunit = IwVector3d.Zero;
            var newOrigin = placement.TransformPoint(yunit);
            placement.Origin = newOrigin;
            this.ChangeBottomRadiusGizmo.LocalPlacement = placement.TransformAxis2Placement(this.SubDObject.NodePlacement);
            this.ChangeBottomRadiusGizmo.Radius = this.CreateConeCommand.BottomRadius.InUniversal();
            this.ChangeBottomRadiusGizmo.StartAngleDeg = this.CreateConeCommand.StartAngle.InDegrees();
            this.ChangeBottomRadiusGizmo.EndAngleDeg = this.CreateConeCommand.EndAngle.InDegrees();
        }

        /// <summary>
        /// Snaps the z-height gizmo to the selection.
        /// </summary>
        public void SnapZHeightGizmoToSelection()
        {
            var placement = this.place;
            var newOrigin = placement.TransformPoint(this.zHeight);
            placement.Origin = newOrigin;
            this.ChangeZHeightGizmo.LocalPlacement = placement.TransformAxis2Placement(this.SubDObject.NodePlacement);
        }
        #endregion

        /// <summary>
        /// When user types in an numerical value, it will apply it to the current gizmo.
        /// </summary>
        /// <param name="value">The value user entered</param>
        public override void SetSelectedGizmoValue(double value)
        {
            // Before CreateGizmos has run the gizmo properties are unset, so typed values are
            // ignored until then.
            if (this.gizmosInit)
            {
                // Each selected gizmo takes the typed value independently, so if several report
                // selected they all receive it.
                if (this.ChangeTopRadiusGizmo.radiusSelected)
                {
                    this.CreateConeCommand.TopRadius = new Distance(DistanceUnits.Relative, value);
                }

                if (this.ChangeBottomRadiusGizmo.radiusSelected)
                {
                    this.CreateConeCommand.BottomRadius = new Distance(DistanceUnits.Relative, value);
                }

                if (this.ChangeZHeightGizmo.zTransformSelected)
                {
                    this.CreateConeCommand.ZHeight = new Distance(DistanceUnits.Relative, value);
                }
            }
        }

        /// <summary>
        /// Called when a mouse button is pressed. 
        /// </summary>
        /// <param name="sender"> The sender of this event.</param>
        /// <param name="mData">Mouse Data.</param>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            var mouse = mData;
            // Right clicks are ignored here so they do not place the cone.
            if (mouse.RightButton == true)
            {
                return;
            }

            // A press over a gizmo starts a gizmo drag and returns, so it never places the cone.
            if (Global.OpenContext.GizmoObjContainer.HoverGizmo != null)
            {
                Global.OpenContext.GizmoObjContainer.OnBegin(mouse.X, mouse.Y);
                return;
            }

            this.MouseIsDown = true;
            var leftButtonDown = mData.LeftButton;
            var mouseX = mData.X;
            var mouseY = mData.Y;
   
            // The cone is committed only when exactly one surface point is held; the press then
            // ends interactive creation, records an undo step and sends the final command.
            if (mouse.LeftButton == true && this.SelectedPoints.Size == 1)
            {
                Global.ClearSelectionHits();
                this.CreateConeCommand.Placement = this.SelectedPoints.FirstElement.Placement;
                this.CreateConeCommand.InteractiveCreation = false;
                // The undo entry is recorded before the final send.
                this.CreateConeCommand.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
                this.CreateConeCommand.Send();
              
                this.SubDObject.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.Geometry);
                this.SubDExec.OnMeshModified(GeomOperationTypes.All);
                // The gizmos are snapped after the final send so they match the committed
                // placement and sizes.
                this.SnapGizmoPlacementToSelection();
                Global.RepaintAllViews();
                this.SelectedPoints.ReSet();
            }
        }

        /// <summary>
        /// Called when mouse moves. 
        /// </summary>
        /// <param name="sender"> The sender of this event.</param>
        /// <param name="mData">Mouse move Data.</param>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            var leftButtonDown = mData.LeftButton;
            var mouseX = mData.X;
            var mouseY = mData.Y;
            PickingExecutive.Instance.PerformPickingAt(mouseX, mouseY);

            double blend = 1;
            // The blend computed from a fixed input is passed to the gizmo container for this
            // move.
            blend = 1.0 - IwMath.ComputeBlend(blend, 2, 1.0, 1.0);
            Global.OpenContext.GizmoObjContainer.OnMove(mouseX, mouseY, blend);
            var selectionType = IwSelectionType.ExistingObjects;
            var projectionType = IwProjectionPlaneType.ConstructionPlane;

            if (this.CreateConeCommand.InteractiveCreation)
            {
                this.HideGizmos();
                Global.ClearSelectionHits();
                // The pick hits faces, projecting onto the back of the brep, and snaps against the
                // points already collected.
                var addedPlacement = new Selection(mouseX, mouseY, projectionType, selectionType, Global.ActiveViewport).PickAndSnap(new IwSnappingParameters(), this.SelectedPoints);

                // The collection holds at most one point while positioning: a new pick replaces
                // the last one rather than adding to it.
                if (this.SelectedPoints.Size == 0)
                {
                    this.SelectedPoints.Add(addedPlacement);
                }
                else
                {
                    this.SelectedPoints.RemoveLast();
                    this.SelectedPoints.Add(addedPlacement);
                }

                // The cone follows the cursor by taking the picked placement and being resent on
                // every move.
                this.CreateConeCommand.Placement = this.SelectedPoints.FirstElement.Placement;
                this.CreateConeCommand.Send();
            }
            else
            {
                this.ShowGizmos();
            }

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Called when mouse button is up. 
        /// </summary>
        /// <param name="sender"> The sender of this event.</param>
        /// <param name="mData">Mouse move Data.</param>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            // Releasing ends only a gizmo drag; releasing elsewhere does nothing here.
            if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
            {
                Global.OpenContext.GizmoObjContainer.OnEnd();
                return;
            }
        }

        /// <summary>
        /// End current command mode.
        /// </summary>
        /// <param name="cancelCommand"> cancel current command mode.</param>
        public override void EndMode(bool cancelCommand = false)
        {
            AbstractPolySelection saveSelection = null;
            if (this.SubDObject != null)
            {
                // The current selection is copied before the mode is popped, so it can be restored
                // after the edit on a normal finish.
                saveSelection = this.SubDObject.SubDExec.CurrentSelection.Copy() as AbstractPolySelection;
            }

            // Unsubscribing before the command is cleared keeps later property events from
            // reaching this mode after it ends.
            this.CreateConeCommand.PropertyChanged -= this.OnCommandPropChange;

            if (!cancelCommand)
            {
                // Only completed commands are recorded for diagnostics; a cancel skips the record.
                DiagnosticPrimitiveCommands.RecordSubD(this.SubDObject, this.CreateConeCommand);
            }

            this.CreateConeCommand = null;

            // Popping the mode comes before the edit and selection restore, which act on the
            // object after this mode is gone.
            Global.CommandModeController.PopCommandMode(/*makeRunable*/ false, false);

            if (this.SubDObject != null)
            {
                if (!cancelCommand)
                {
                    this.SubDObject.Edit(EditOptionsFlags.None);
                    if (saveSelection != null)
                    {
                        this.SubDObject.SubDExec.CurrentSelection = saveSelection;
                    }

                    this.SubDObject.Invalidate(ValidationTypes.AllGraphics);
                }
                else
                {
                    //Undo this command if the command aborted.
                    GlobalCore.UICallback.EndEditing(false);
                }
            }
            DeleteGizmos();
        }
        /// <summary>
        /// Returns a world-space length of twice the gizmo size in pixels, measured at the centre
        /// of the object's local bounding box.
        /// </summary>
        public double RecomputeRadius()
        {
            var bbox = SubDObject.LocalBoundingBox;
            var v = Global.ActiveViewport;
            // Pixel size is taken at the box centre, the 0.5 parameters on each axis, so the
            // result tracks zoom at the object.
            var pxSize = v.GetOnePixelSizeInWorldSpace(bbox.Evaluate(0.5, 0.5, 0.5));
            return 2.0 * Global.PlatformSettings.GizmoSize * pxSize;
        }
    }
}
