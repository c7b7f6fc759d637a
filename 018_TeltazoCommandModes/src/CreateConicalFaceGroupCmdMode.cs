/*
 * Lets the user create or edit a cone-shaped face group on the mesh being edited, either by
 * changing command properties or by dragging two gizmos. BeginMode either takes an existing
 * command to edit, or has SendMeshCommand build, subscribe and send a new one. OnCommandPropChange
 * then routes property changes to the matching command update, re-snaps the gizmos to the
 * resulting ImplicitCone and rebuilds the brep. The gizmo drag callbacks turn motion into a new
 * cone height or a shifted cone origin by writing through the command's properties.
 * DisablePropertyChangeNotification is the shared flag that keeps these writes from re-entering
 * the handler.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;
using IwCurve = System.Collections.Generic.List<Teltazo.SolidsSharp.Core.IwVector3d>;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Command mode for creating and editing a conical face group
    /// </summary>
    public class CreateConicalFaceGroupCmdMode : AbstractCreateFaceGroupCmdMode<CreateConicalFaceGroupCmd>
    {

        #region Properties
        /// <summary>
        /// Last Placement for transform events
        /// </summary>
        IwAxis2Placement LastTransformExtrude { get; set; }

        /// <summary>
        /// Last Placement for transform event
        /// </summary>
        IwAxis2Placement LastTransformOffset { get; set; }


        /// <summary>
        /// Sits at the far end of the cone axis (Origin + Axis * Height); dragging it changes the
        /// cone height through UpdateStartRadiusGizmo.
        /// </summary>
        ExtrudeGizmo StartRadiusGizmo { get; set; }


        /// <summary>
        /// Sits at the cone Origin; dragging it slides the origin along the cone axis through
        /// UpdateEndRadiusGizmo.
        /// </summary>
        ExtrudeGizmo EndRadiusGizmo { get; set; }


        #endregion



        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public CreateConicalFaceGroupCmdMode() : base(null)
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CreateConicalFaceGroupCmdMode(CreateConicalFaceGroupCmd cmd) : base(cmd)
        {

        }

        #endregion

        #region Overrides and Callbacks

        /// <summary>
        /// BeginMode
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // A null command, or one that is not an AbstractCreateAnalyticFaceGroupCmd, leaves
            // CurrentCommand null and takes the create branch.
            CurrentCommand = workingCommand as AbstractCreateAnalyticFaceGroupCmd;
            
            
            //Test to see if a command was passed in, if it was we are editing an existing group
            if (CurrentCommand != null)
            {
                EditingExistingFaceGroup = true;

                // Removing the handler before adding it leaves exactly one subscription, even if
                // BeginMode runs again for the same command.
                CurrentCommand.PropertyChanged -= OnCommandPropChange;
                CurrentCommand.PropertyChanged += OnCommandPropChange;

                // The snapshot of the values from before editing is hidden and has its command
                // update method disabled.
                SavedCommandValues = CurrentCommand.Copy();
                SavedCommandValues.IsNodeVisible = false;
                SavedCommandValues.DisableCommandUpdateMethod = true;
            }
            else
            {
                EditingExistingFaceGroup = false;
                // SendMeshCommand builds the new command, subscribes to it and sets
                // CurrentCommand. On failure the mode is popped and base.BeginMode is never
                // reached.
                if (SendMeshCommand() == IwStatus.Error)
                {
                    GlobalCore.UICallback.DisplayError("Unable To Create Conical Group");
                    Global.CommandModeController.PopCommandMode(true, true);
                    return;
                }
            }

            // In the create branch this passes the command that SendMeshCommand has just assigned.
            base.BeginMode(CurrentCommand);

            
        }

        /// <summary>
        /// End Mode
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {

            if (CurrentCommand != null)
            {
                // After unsubscribing, property changes no longer re-snap gizmos or resend the
                // mesh command once the mode has ended.
                CurrentCommand.PropertyChanged -= OnCommandPropChange;
            }

            base.EndMode(cancelCommand);
        }

        /// <summary>
        /// Accept Command
        /// </summary>
        public override void Accept()
        {
            // The failure path in BeginMode pops with (true, true); accepting pops with (false,
            // false) and then repaints.
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Records the gizmo's placement when a drag starts, so the first step is measured from it.
        /// Gizmos other than the two cone gizmos go straight to the base handler.
        /// </summary>
        public override void BeginTransformEvent(Gizmo gizmo, int x, int y)
        {
            if (gizmo == StartRadiusGizmo)
            {
                LastTransformExtrude = gizmo.LocalPlacement;
            }
            else if (gizmo == EndRadiusGizmo)
            {
                LastTransformOffset = gizmo.LocalPlacement;
            }
            base.BeginTransformEvent(gizmo, x, y);
        }

        /// <summary>
        /// Drag callback for StartRadiusGizmo. It turns movement along the gizmo's Z axis since the
        /// last callback into a change of ConeHeight, and returns that step.
        /// </summary>
        public double UpdateStartRadiusGizmo(object node, ExtrudeGizmo gizmo)
        {
            //Disable Repaint Views Globally
            GlobalCore.RepaintAllViewsDisabled = true;

            try
            {
                InTransformEvent = true;
                // The first callback of a drag only records the starting placement and returns 0,
                // so the height does not change until the gizmo has actually moved.
                if (!MouseButtonHeld)
                {
                    LastTransformExtrude = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return 0.00;
                }

                //We are in transform mode
                
                IwVector3d origin = LastTransformExtrude.Origin;
                IwVector3d Zaxis = gizmo.LocalPlacement.ZAxis;
                IwVector3d endPoint = gizmo.LocalPlacement.Origin;

                double paramDistance;
                // paramDistance is the parameter of endPoint's closest point on the line through
                // the previous origin along Z, which makes it this step's signed movement along
                // the axis. For a unit Z axis, moving the gizmo 2.5 along it gives 2.5.
                IwGeometryUtilities.LineClosestPoint(origin, Zaxis, endPoint, out paramDistance);

                
                // Storing the current placement makes the next step measure only new movement, so
                // successive steps add up rather than being counted again.
                LastTransformExtrude = gizmo.LocalPlacement;

                CreateConicalFaceGroupCmd cmd = CurrentCommand as CreateConicalFaceGroupCmd;
                ImplicitCone implicitCone = cmd.GetMeshFaceGroup().ImplicitSurface as ImplicitCone;

                // Example: a cone of Height 10 dragged by a step of 2.5 gets ConeHeight 12.5, and
                // a step of -2.5 gives 7.5.
                double h = implicitCone.Height + paramDistance;

                cmd.ConeHeight = new Distance(h);

                return paramDistance;
            }
            finally
            {
                //Enable Repaint Views Globally
                GlobalCore.RepaintAllViewsDisabled = false;
                // The finally also runs on the early return, so repainting is re-enabled and
                // exactly one repaint happens per callback.
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Snaps the gizmos to the current implicit cone
        /// </summary>
        public override void SnapGizmoPlacements()
        {
            //Test to see if we are using a gizmos, or if they have not been created yet
            if (StartRadiusGizmo == null)
                return; //We do not have gizmos so we do not need to snap them


            //Test for null current command
            if (CurrentCommand == null)
                return;


            //Get the current mesh face group
            MeshFaceGroup MeshFaceGroup = (CurrentCommand as CreateConicalFaceGroupCmd).GetMeshFaceGroup();

            //Test implicit surface for null
            if (MeshFaceGroup.ImplicitSurface == null)
                return;

            //Get the current implicit cone
            ImplicitCone currentImplicitCone = MeshFaceGroup.ImplicitSurface as ImplicitCone;

            #region Start Radius Gizmo
            {
                //Get axis and x axis from implicit cone
                IwVector3d implicitXAxis = currentImplicitCone.StartDirection;

                // The placement uses StartDirection as its X axis and the unitized product Axis *
                // StartDirection as its other axis.
                IwVector3d implicitAxis = currentImplicitCone.Axis * currentImplicitCone.StartDirection;
                implicitAxis.Unitize();

                // The start gizmo sits Height along Axis from Origin. For example, Origin (0,0,0),
                // Axis (0,0,1) and Height 10 give (0,0,10).
                IwVector3d implicitOrigin = currentImplicitCone.Origin + currentImplicitCone.Axis * currentImplicitCone.Height;

                IwAxis2Placement absPlacement = new IwAxis2Placement(implicitOrigin, implicitXAxis, implicitAxis);

                // The absolute placement is mapped through MeshObject.NodePlacement before it
                // becomes the gizmo's LocalPlacement.
                StartRadiusGizmo.LocalPlacement = absPlacement.TransformAxis2Placement(MeshObject.NodePlacement);
            }
            #endregion

            #region End Radius Gizmo
            {
                //Get axis and x axis from implicit cone
                IwVector3d implicitXAxis = currentImplicitCone.StartDirection;

                IwVector3d implicitAxis = currentImplicitCone.Axis * currentImplicitCone.StartDirection;

                // The end gizmo sits at the cone Origin itself, oriented by StartDirection and
                // Axis * StartDirection.
                IwVector3d implicitOrigin = currentImplicitCone.Origin;

                IwAxis2Placement absPlacement = new IwAxis2Placement(implicitOrigin, implicitXAxis, implicitAxis);

                EndRadiusGizmo.LocalPlacement = absPlacement.TransformAxis2Placement(MeshObject.NodePlacement);

            }
            #endregion
        }

        /// <summary>
        /// Drag callback for EndRadiusGizmo. It slides the cone Origin along Axis by the movement
        /// since the last callback, and returns that step.
        /// </summary>
        public double UpdateEndRadiusGizmo(object node, ExtrudeGizmo gizmo)
        {
            //Disable Repaint Views Globally
            GlobalCore.RepaintAllViewsDisabled = true;

            try
            {
                InTransformEvent = true;
                // As with the start gizmo, the first callback of a drag only records the baseline
                // placement and returns 0.
                if (!MouseButtonHeld)
                {
                    LastTransformOffset = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return 0.00;
                }

                //We are in transform mode
                DisablePropertyChangeNotification = true;

                // The step is measured from the placement stored by the previous callback, the
                // same way as in UpdateStartRadiusGizmo.
                IwVector3d origin = LastTransformOffset.Origin;
                IwVector3d Zaxis = gizmo.LocalPlacement.ZAxis;
                IwVector3d endPoint = gizmo.LocalPlacement.Origin;

                double paramDistance;

                IwGeometryUtilities.LineClosestPoint(origin, Zaxis, endPoint, out paramDistance);

                LastTransformOffset = gizmo.LocalPlacement;

                CreateConicalFaceGroupCmd cmd = CurrentCommand as CreateConicalFaceGroupCmd;
                ImplicitCone implicitCone = cmd.GetMeshFaceGroup().ImplicitSurface as ImplicitCone;

                // Example: Origin (1,2,3), unit Axis (0,0,1) and a step of 0.5 give a new origin
                // of (1,2,3.5).
                IwVector3d newOrigin = implicitCone.Origin + implicitCone.Axis * paramDistance;

                
                // X and Y are written while notifications are suppressed, so OnCommandPropChange
                // returns at once for them.
                cmd.OriginX = new Distance(newOrigin.x);
                cmd.OriginY = new Distance(newOrigin.y);

                // Notifications are re-enabled before Z is written. This makes the OriginZ change
                // the one that can reach OnCommandPropChange, after all three coordinates are
                // already set, so OriginModified works on the complete new origin.
                DisablePropertyChangeNotification = false;

                cmd.OriginZ = new Distance(newOrigin.z);

                return paramDistance;
            }
            finally
            {
                //Enable Repaint Views Globally
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Both gizmos share BeginTransformEvent and EndTransformEvent but each has its own update
        /// callback. Once created, they are snapped onto the current cone.
        /// </summary>
        public override void CreateGizmos()
        {
            //Create the start radius gizmo
            StartRadiusGizmo = new ExtrudeGizmo("StartConeRadius", Global.OpenContext.GizmoObjContainer, MeshObject, this, UpdateStartRadiusGizmo);
            StartRadiusGizmo.GizmoOnBeginEvent += new Gizmo.GizmoOnBeginCallback(BeginTransformEvent);
            StartRadiusGizmo.GizmoOnEndEvent += new Gizmo.GizmoOnEndCallback(EndTransformEvent);


            //Create the end radius gizmo

            EndRadiusGizmo = new ExtrudeGizmo("EndConeRadius", Global.OpenContext.GizmoObjContainer, MeshObject, this, UpdateEndRadiusGizmo);
            EndRadiusGizmo.GizmoOnBeginEvent += new Gizmo.GizmoOnBeginCallback(BeginTransformEvent);
            EndRadiusGizmo.GizmoOnEndEvent += new Gizmo.GizmoOnEndCallback(EndTransformEvent);


            SnapGizmoPlacements();
        }

        /// <summary>
        /// Returns the filter name on most derived isntance
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "Cylindrical Face Group";
        }


        /// <summary>
        /// Picks a branch by substring of the property name, so the order of tests matters. A name
        /// containing both "Height" and "Origin" takes the Height branch, and "StartRadius" is
        /// tested before "EndRadius".
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {

            // The flag is set while this handler or a gizmo callback is writing to the command, so
            // those writes do not re-enter here.
            if (DisablePropertyChangeNotification)
                return;


            // Property names containing Deviation or ExternalSelection neither update the cone nor
            // resend the command.
            if (propChangeArg.PropertyName.Contains("Deviation"))
                return;

            if (propChangeArg.PropertyName.Contains("ExternalSelection"))
                return;


            //Get the command
            CreateConicalFaceGroupCmd cmd = CurrentCommand as CreateConicalFaceGroupCmd;


            if (propChangeArg.PropertyName.Contains("Height"))
            {
                // Suppressing notifications while HeightModified and the brep update run keeps any
                // property changes they raise from recursing into this handler.
                DisablePropertyChangeNotification = true;
                cmd?.HeightModified();


                // SnapGizmoPlacements reads the cone from the command's face group, so it runs
                // after HeightModified.
                SnapGizmoPlacements();
                //Update brep
                cmd?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();

                DisablePropertyChangeNotification = false;
                Global.RepaintAllViews();
            }

            else if (propChangeArg.PropertyName.Contains("StartRadius"))
            {
                DisablePropertyChangeNotification = true;
                cmd?.StartRadiusModified();


                SnapGizmoPlacements();
                //Update brep
                cmd?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();

                DisablePropertyChangeNotification = false;
                Global.RepaintAllViews();

            }

            else if (propChangeArg.PropertyName.Contains("EndRadius"))
            {
                DisablePropertyChangeNotification = true;
                cmd?.EndRadiusModified();


                SnapGizmoPlacements();
                //Update brep
                cmd?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();

                DisablePropertyChangeNotification = false;
                Global.RepaintAllViews();

            }

            else if (propChangeArg.PropertyName.Contains("Origin"))
            {
                //Test For Origin
                DisablePropertyChangeNotification = true;
                cmd?.OriginModified();

                SnapGizmoPlacements();

                //Update brep
                cmd?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();

                DisablePropertyChangeNotification = false;
                Global.RepaintAllViews();

            }
            else
            {
                //Test for anything that isn't a radius
                SnapGizmoPlacements();
                // Any other property rebuilds the face group by sending the command again.
                SendMeshCommand();
            }
        }

        /// <summary>
        /// Sends the current command, first creating one and subscribing to it if none exists, then
        /// pushes the resulting face group into MeshObject.
        /// </summary>
        public override IwStatus SendMeshCommand()
        {

            //Disable Repaint Views Globally
            GlobalCore.RepaintAllViewsDisabled = true;

            // Repainting stays disabled for the whole update, and the finally re-enables it and
            // repaints once, including on the error return.
            try
            {

                //Get The Command
                CreateConicalFaceGroupCmd cmd = CurrentCommand as CreateConicalFaceGroupCmd;

                //Test for null command
                if (cmd == null)
                {
                    // The new command's owner is the parent of the mesh object currently being
                    // edited.
                    VPGAMeshObject mo = Global.CurrentEditingObject as VPGAMeshObject;

                    cmd = new CreateConicalFaceGroupCmd(mo.Parent);
                    CurrentCommand = cmd;

                    // Unless the mesh is locked down for reverse engineering, the axis snap angle
                    // is set to 0 radians.
                    if (!mo.LockedDownForReverseEngineering)
                        cmd.AxisSnapAngle = new Angle(AngleUnits.Radians, 0.00);

                    // On the create path this is the only subscription, because BeginMode
                    // subscribes only when editing.
                    CurrentCommand.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
                }


                GeomOperationTypes result = cmd.Send();

                if (result == GeomOperationTypes.Error)
                    return IwStatus.Error;

                //Get the mesh face group command results
                MeshFaceGroup resultSkeletonCurve = cmd.GetMeshFaceGroup();

                UpdateVPGAMeshFaceGroup(MeshObject, resultSkeletonCurve, CurrentCommand);
                // Invalidating the graphics and the shader makes the following repaint draw the
                // updated face group.
                MeshObject.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.AllGraphics | ValidationTypes.Shader);

            }

            finally
            {
                //Enable Repaint Views Globally
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }

            return IwStatus.IW_SUCCESS;
        }
        #endregion
    }
}
