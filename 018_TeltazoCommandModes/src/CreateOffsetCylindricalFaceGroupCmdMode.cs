/*
 * Drives interactive editing of a cylindrical face group on the mesh being edited, through two
 * extrude gizmos and the command's property panel. BeginMode either binds to an existing command
 * or creates and sends a new one through SendMeshCommand, then hands the command to the base mode.
 * Dragging the far-end gizmo changes only the cylinder length. Dragging the origin-end gizmo moves
 * the origin and changes the length so that the far end stays put. Command property changes flow
 * into OnCommandPropChange, which rebuilds the implicit cylinder, re-snaps both gizmos and
 * refreshes the face group's B-rep, with repainting held off during each update and restored in a
 * finally block.
 */
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;

namespace Teltazo.CommandModes
{
    public class CreateOffsetCylindricalFaceGroupCmdMode : AbstractCreateFaceGroupCmdMode<CreateOffsetCylindricalFaceGroupCmd>
    {
        /// <summary>
        /// Placement of each gizmo at the previous drag step; the next step measures its movement
        /// from this origin.
        /// </summary>
        private IwAxis2Placement LastTransformExtrude { get; set; }
        private IwAxis2Placement LastTransformOffset { get; set; }

        /// <summary>
        /// The distance gizmo sits at the far end of the cylinder and drives the length; the offset
        /// gizmo sits at the cylinder origin and moves the start.
        /// </summary>
        private ExtrudeGizmo ExtrudeDistanceGizmo { get; set; }
        private ExtrudeGizmo ExtrudeOffsetGizmo { get; set; }

        public CreateOffsetCylindricalFaceGroupCmdMode() : base(null)
        {
        }

        public CreateOffsetCylindricalFaceGroupCmdMode(CreateOffsetCylindricalFaceGroupCmd cmd)
            : base(cmd)
        {
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            #region User Mode Preamble
            // The cast yields null when no command is passed in or its type does not match, which
            // selects the create-new branch below.
            CurrentCommand = workingCommand as AbstractCreateAnalyticFaceGroupCmd;

            if (CurrentCommand != null)
            {
                //AbstractCreateAnalyticFaceGroup is the ancestor class for both CreateOffsetCylindricalFaceGroup and CreateOffsetPlanarFaceGroup
                // we can still just use the AbstractCreateAnalyticFaceGroup methods to find out things about this particular generic FaceGroup
                // the ToString method is overridden to produce a sensible string, so there are no problems
                EditingExistingFaceGroup = true;

                // Removing before adding keeps a single handler from this mode attached if the
                // mode is begun again on the same command.
                CurrentCommand.PropertyChanged -= OnCommandPropChange;
                CurrentCommand.PropertyChanged += OnCommandPropChange;
                // Snapshot of the parameters as they were on entry, kept hidden and with command
                // updates disabled.
                SavedCommandValues = CurrentCommand.Copy();
                SavedCommandValues.IsNodeVisible = false;
                SavedCommandValues.DisableCommandUpdateMethod = true;
            }
            else
            {
                EditingExistingFaceGroup = false;

                // SendMeshCommand creates, subscribes and sends a new command and sets
                // CurrentCommand; on failure the mode is popped and base.BeginMode is skipped.
                if (SendMeshCommand() == IwStatus.Error)
                {
                    GlobalCore.UICallback.DisplayError("Unable To Create Offset Cylindrical Group");
                    Global.CommandModeController.PopCommandMode(true, true);
                    return;
                }
            }

            // Runs for both branches; in the create branch CurrentCommand is the command just
            // built by SendMeshCommand.
            base.BeginMode(CurrentCommand);
        }
        #endregion


        public override void EndMode(bool cancelCommand = false)
        {
            // Important to disallow the command to update when a command gets dropped
            CurrentCommand.PropertyChanged -= OnCommandPropChange;
            // call the virtual method which the Base class also contains to remove gizmos.
            base.EndMode(cancelCommand);
        }

        public override void Accept()
        {
            // Leaves this mode with both flags false, unlike the failure path in BeginMode, which
            // passes true for both.
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }

        public override void BeginTransformEvent(Gizmo gizmo, int x, int y)
        {
            // Records where the dragged gizmo started, so that the first update step measures from
            // the drag start rather than from an older placement.
            if (gizmo == ExtrudeDistanceGizmo)
                LastTransformExtrude = gizmo.LocalPlacement;
            else if (gizmo == ExtrudeOffsetGizmo)
                LastTransformOffset = gizmo.LocalPlacement;

            base.BeginTransformEvent(gizmo, x, y);
        }
        public double UpdateExtrudeGizmo(object node, ExtrudeGizmo gizmo)
        {
            // Repaints are held off while the command changes and are restored in finally, which
            // runs on every exit, including the early return.
            GlobalCore.RepaintAllViewsDisabled = true;
            {
                try
                {
                    InTransformEvent = true;

                    // Deal with the initial case
                    if (!MouseButtonHeld)
                    {
                        // The first call of a drag only records the placement and falls through to
                        // return 0.0, so the length does not change until the gizmo has moved.
                        LastTransformExtrude = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        IwVector3d lOldPoint = LastTransformExtrude.Origin;
                        // Movement is measured along the gizmo's current Z axis, the direction the
                        // extrude arrow points.
                        IwVector3d lOldDirection = gizmo.LocalPlacement.ZAxis;

                        IwVector3d lCurrentPoint = gizmo.LocalPlacement.Origin;
                        double lParameter = 0.0;
                        // lParameter is the position of the current origin projected onto the line
                        // through the previous origin along that axis, so sideways movement
                        // contributes nothing.
                        IwGeometryUtilities.LineClosestPoint(lOldPoint, lOldDirection, lCurrentPoint, out lParameter);

                        // Moving the reference forward each step makes lParameter an increment, so
                        // each step adds only its own movement rather than the whole drag offset.
                        LastTransformExtrude = gizmo.LocalPlacement;

                        //apply parameter to the surface
                        var locCommand = CurrentCommand as CreateCylindricalFaceGroupCmd;

                        // Example: a length of 10 and a step of 2.5 along the arrow gives 12.5;
                        // dragging back gives a negative step that shortens it.
                        double newLength = ((ImplicitCylinder)locCommand.GetMeshFaceGroup().ImplicitSurface).Length + lParameter;
                        locCommand.CylinderLength = new Distance(newLength);
                        return lParameter;
                    }
                }
                finally
                {
                    GlobalCore.RepaintAllViewsDisabled = false;
                    Global.RepaintAllViews();
                }
            }
            return 0.0;
        }
        public override void SnapGizmoPlacements()
        {
            if (ExtrudeDistanceGizmo == null)
                return;

            if (CurrentCommand == null)
                return;

            // Both gizmo placements are derived from the implicit cylinder, in the mesh's local
            // frame.
            MeshFaceGroup lFaceGroup = (CurrentCommand as CreateCylindricalFaceGroupCmd).GetMeshFaceGroup();
            if (lFaceGroup.ImplicitSurface == null)
                return;

            ImplicitCylinder locImplicitCylinder = lFaceGroup.ImplicitSurface as ImplicitCylinder;
            IwVector3d yAxis = locImplicitCylinder.YAxis;
            IwVector3d xAxis = locImplicitCylinder.XAxis;
            // The far end of the cylinder: the origin plus Length along the axis.
            IwVector3d calculatedOrigin = locImplicitCylinder.Origin + locImplicitCylinder.Axis * locImplicitCylinder.Length;


            IwAxis2Placement localPlacement = new IwAxis2Placement(calculatedOrigin, xAxis, yAxis);

            // Converted through the node's placement so that the gizmo sits on the displayed mesh.
            ExtrudeDistanceGizmo.LocalPlacement = localPlacement.TransformAxis2Placement(MeshObject.NodePlacement);

            // Negating Y flips the placement's derived Z direction, so the offset gizmo's arrow
            // points along -Axis, away from the cylinder body.
            yAxis = -locImplicitCylinder.YAxis;
            xAxis = locImplicitCylinder.XAxis;
            calculatedOrigin = locImplicitCylinder.Origin;

            IwAxis2Placement localPlacement2 = new IwAxis2Placement(calculatedOrigin, xAxis, yAxis);

            // ExtrudeOffsetGizmo is not null-checked here; CreateGizmos creates it alongside
            // ExtrudeDistanceGizmo.
            ExtrudeOffsetGizmo.LocalPlacement = localPlacement2.TransformAxis2Placement(MeshObject.NodePlacement);
        }

        public double UpdateExtrudeOffsetGizmo(object node, ExtrudeGizmo gizmo)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            {
                try
                {
                    InTransformEvent = true;

                    // Deal with the initial case
                    if (!MouseButtonHeld)
                    {
                        // Same first-call handling as the distance gizmo: record the placement and
                        // change nothing.
                        LastTransformOffset = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        IwVector3d lOldPoint = LastTransformOffset.Origin;
                        IwVector3d lOldDirection = gizmo.LocalPlacement.ZAxis;

                        IwVector3d lCurrentPoint = gizmo.LocalPlacement.Origin;
                        double lParameter = 0.0;
                        IwGeometryUtilities.LineClosestPoint(lOldPoint, lOldDirection,
                            lCurrentPoint, out lParameter);

                        LastTransformOffset = gizmo.LocalPlacement;

                        var locCommand = CurrentCommand as CreateCylindricalFaceGroupCmd;
                        ImplicitCylinder lImplicitCylinder = locCommand.GetMeshFaceGroup().ImplicitSurface as ImplicitCylinder;

                        // Because the arrow points along -Axis, a positive step moves the origin
                        // backwards and adds the same amount to the length, so the far end stays
                        // fixed. Example: origin at 0 on the axis, length 10 and a step of 3 give
                        // an origin at -3 and a length of 13, with the far end still at 10.
                        IwVector3d newOrigin = lImplicitCylinder.Origin + (-lImplicitCylinder.Axis * lParameter);
                        double newLength = lImplicitCylinder.Length + lParameter;

                        // Origin components and length are written as separate command properties,
                        // one assignment each.
                        locCommand.OriginX = new Distance(newOrigin.x);
                        locCommand.OriginY = new Distance(newOrigin.y);
                        locCommand.OriginZ = new Distance(newOrigin.z);
                        locCommand.CylinderLength = new Distance(newLength);

                        return lParameter;
                    }
                }
                finally
                {
                    GlobalCore.RepaintAllViewsDisabled = false;
                    Global.RepaintAllViews();
                }
            }
            return 0.0;
        }
        public override void CreateGizmos()
        {
            // Each gizmo gets its own update callback; the shared begin handler records which one
            // started dragging.
            ExtrudeDistanceGizmo = new ExtrudeGizmo("Extrude", Global.OpenContext.GizmoObjContainer, MeshObject, this,
            UpdateExtrudeGizmo);
            ExtrudeDistanceGizmo.GizmoOnBeginEvent += BeginTransformEvent;
            ExtrudeDistanceGizmo.GizmoOnEndEvent += EndTransformEvent;

            ExtrudeOffsetGizmo = new ExtrudeGizmo("ExtrudeOffset", Global.OpenContext.GizmoObjContainer, MeshObject, this,
            UpdateExtrudeOffsetGizmo);
            ExtrudeOffsetGizmo.GizmoOnBeginEvent += BeginTransformEvent;
            ExtrudeOffsetGizmo.GizmoOnEndEvent += EndTransformEvent;

            // Places both gizmos on the current cylinder before the first drag.
            SnapGizmoPlacements();
        }
        public override string ToString()
        {
            return "Cylindrical Face Group";
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {

            // We want to make sure any updates to the gizmos (such as dragging, etc.) does not pass through here.
            // only panel changes should reach this method.
            if (propChangeArg.PropertyName.Contains("ExternalSelection"))
                return;

            // Deviation changes are ignored here, so they neither rebuild the cylinder nor move
            // the gizmos.
            if (propChangeArg.PropertyName.Contains("Deviation"))
                return;

            CreateCylindricalFaceGroupCmd lCommand = CurrentCommand as CreateCylindricalFaceGroupCmd;

            // Names are matched with Contains, so a property such as CylinderLength lands here;
            // Length is tested before Radius and Origin, and the first match wins.
            if (propChangeArg.PropertyName.Contains("Length"))
            {
                lCommand?.UpdateImplicitFromCommand();
                SnapGizmoPlacements();
                // The face group object under the command rebuilds its B-rep from the regenerated
                // implicit surface; this step is skipped when the command or that child is absent.
                lCommand?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();
                Global.RepaintAllViews();
                return;
            }

            if (propChangeArg.PropertyName.Contains("Radius"))
            {
                lCommand?.UpdateImplicitFromCommand();
                SnapGizmoPlacements();
                lCommand?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();
                Global.RepaintAllViews();
                return;
            }

            // Origin changes go through OriginModified instead of UpdateImplicitFromCommand, then
            // follow the same refresh steps.
            if (propChangeArg.PropertyName.Contains("Origin"))
            {
                lCommand?.OriginModified();
                SnapGizmoPlacements();
                lCommand?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();
                Global.RepaintAllViews();
                return;
            }

            // Any other property only re-snaps the gizmos, without rebuilding the geometry.
            SnapGizmoPlacements();

        }

        public override IwStatus SendMeshCommand()
        {
            // Start of (disabling repaint) Block
            GlobalCore.RepaintAllViewsDisabled = true;
            {
                try
                {
                    var locCommand = CurrentCommand as CreateCylindricalFaceGroupCmd;
                    if (locCommand == null)
                    {
                        #region Make New Face Group
                        // When editing an existing face group, the corresponding command is already loaded
                        // When editing a new cylindrical face group, the command is created under the parent of the mesh being edited.
                        VPGAMeshObject lMeshObject = Global.CurrentEditingObject as VPGAMeshObject;

                        // The new command is created under the parent of the mesh currently being
                        // edited and becomes the current command.
                        locCommand = new CreateCylindricalFaceGroupCmd(lMeshObject.Parent!);
                        CurrentCommand = locCommand;

                        if (lMeshObject.LockedDownForReverseEngineering == false)
                        {
                            // Important to do this before we try to create a new preview then send the command.
                            // if we don't do this before a new implicit and a new preview (since length changed from cmd constructor)
                            // the calculation will be right, but the axes of the cylinder will be wrong.
                            locCommand.AxisSnapAngle = new Angle(AngleUnits.Degrees, 0.0);
                        }

                        // we'll want to update the mesh face group which fill end up creating
                        CurrentCommand.PropertyChanged += OnCommandPropChange;

                        #endregion
                    }

                    // A failed send returns Error, and the finally block still re-enables
                    // repainting.
                    if (locCommand.Send() == GeomOperationTypes.Error)
                        return IwStatus.Error;

                    MeshFaceGroup locFaceGroup = locCommand.GetMeshFaceGroup();

                    // Pushes the resulting face group into the mesh object, then invalidates its
                    // graphics so that it is redrawn.
                    UpdateVPGAMeshFaceGroup(MeshObject, locFaceGroup, CurrentCommand);

                    MeshObject.Invalidate(ValidationTypes.MeshGraphics);
                }
                finally
                {
                    GlobalCore.RepaintAllViewsDisabled = false;
                    Global.RepaintAllViews(); // visually updates
                }
            }// End of (enabling repaint) block

            return IwStatus.IW_SUCCESS;
        }
    }

}
