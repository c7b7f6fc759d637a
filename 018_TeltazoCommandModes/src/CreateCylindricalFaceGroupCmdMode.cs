/*
 * Runs the interactive mode that creates or edits a cylindrical face group on a mesh. BeginMode
 * either attaches to a given command, keeping a hidden snapshot of its values, or builds and sends
 * a new one; if the fit fails, it shows an error and pops the mode. Two extrude gizmos feed drag
 * distances back into the command. One sits at the cylinder's far end and the other at its origin.
 * Each drag callback rebuilds the implicit cylinder. Property changes on the command arrive
 * through OnCommandPropChange, which refreshes geometry, the child face group's B-rep and the
 * gizmo placements. Repaints are held off during each batched update and restored in finally
 * blocks.
 */
using System.ComponentModel;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Current Command Mode for User Interface
    /// </summary>
    public class CreateCylindricalFaceGroupCmdMode : AbstractCreateFaceGroupCmdMode<CreateCylindricalFaceGroupCmd>
    {
        #region cylinder application
        /// <summary>
        /// Holds the gizmo placement from the previous drag step; each step measures movement
        /// against it and then replaces it, so distances are incremental.
        /// </summary>
        IwAxis2Placement LastTransformExtrude { get; set; } = default;
        IwAxis2Placement LastTransformOffset { get; set; } = default;

        /// <summary>
        /// Set in CreateGizmos; SnapGizmoPlacements returns early while the distance gizmo is still
        /// null.
        /// </summary>
        ExtrudeGizmo ExtrudeDistanceGizmo { get; set; } = null;
        ExtrudeGizmo ExtrudeOffsetGizmo { get; set; } = null;
        #endregion

        /// <summary>
        /// Passes null to the base; the command is assigned later by BeginMode or SendMeshCommand.
        /// </summary>
        public CreateCylindricalFaceGroupCmdMode()
            : base(null)
        {
        }
        public CreateCylindricalFaceGroupCmdMode(CreateCylindricalFaceGroupCmd cmd)
            : base(cmd)
        {
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // A command of any other type casts to null and sends control to the create branch.
            CurrentCommand = workingCommand as AbstractCreateAnalyticFaceGroupCmd;
            if (CurrentCommand != null)
            {
                EditingExistingFaceGroup = true;
                // Removing before adding leaves exactly one subscription, even if BeginMode runs
                // again with the same command.
                CurrentCommand.PropertyChanged -= OnCommandPropChange;
                CurrentCommand.PropertyChanged += OnCommandPropChange;
                // Snapshot of the values as editing begins; it is hidden and has its update method
                // disabled, so it neither shows nor recomputes.
                SavedCommandValues = CurrentCommand.Copy();
                SavedCommandValues.IsNodeVisible = false;
                SavedCommandValues.DisableCommandUpdateMethod = true;
            }
            else
            {
                EditingExistingFaceGroup = false;
                // PartialSuccess comes back only when the command's Send reports Error; the mode
                // is then popped as cancelled and base.BeginMode is skipped.
                if (SendMeshCommand() == IwStatus.PartialSuccess)
                {
                    GlobalCore.UICallback.DisplayError("Unable To Create Cylindrical Group");
                    Global.CommandModeController.PopCommandMode(cancelCurrentMode: true);
                    return;
                }
            }
            // In the create branch, CurrentCommand is now the command that SendMeshCommand built.
            base.BeginMode(CurrentCommand);
        }
        public override void EndMode(bool cancelCommand = false)
        {
            // Unsubscribes so that later property changes on the command no longer reach this
            // mode.
            CurrentCommand.PropertyChanged -= OnCommandPropChange;
            base.EndMode(cancelCommand);
        }

        public override void Accept() //O.K. Button
        {
            // Pops without cancelling, so the command keeps its current values.
            Global.CommandModeController.PopCommandMode(cancelCurrentMode: false);
            Global.RepaintAllViews();
        }

        public override void BeginTransformEvent(Gizmo gizmo, int x, int y)
        {
            // Records the starting placement of whichever gizmo was grabbed, so the first drag
            // step measures from there.
            if (gizmo == ExtrudeDistanceGizmo)
                LastTransformExtrude = gizmo.LocalPlacement;
            else if (gizmo == ExtrudeOffsetGizmo)
                LastTransformOffset = gizmo.LocalPlacement;
            base.BeginTransformEvent(gizmo, x, y);
        }

        /// <summary>
        /// Returns how far the gizmo moved since the last step. The first call while
        /// MouseButtonHeld is false only records the placement and returns 0.
        /// </summary>
        public double UpdateExtrudeGizmo(object node, ExtrudeGizmo gizmo)
        {

            // Repaints stay off while the command updates; the finally block turns them back on
            // and repaints once, even on an exception.
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                InTransformEvent = true;
                if (!MouseButtonHeld) //initializing for this transformation
                {
                    LastTransformExtrude = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return 0;
                }

                //on transform event, get line normal and project last point onto it.
                IwVector3d lastOrigin = LastTransformExtrude.Origin;
                IwVector3d normal = gizmo.LocalPlacement.ZAxis;
                IwVector3d p = gizmo.LocalPlacement.Origin;


                // The distance is added straight to the length, so its sign decides growth or
                // shrinkage: a length of 10 with a distance of 2.5 gives 12.5.
                IwGeometryUtilities.LineClosestPoint(lastOrigin, normal, p, out double distance);

                // Without this update, every step would re-add the whole distance from the start
                // of the drag.
                LastTransformExtrude = gizmo.LocalPlacement;

                CreateCylindricalFaceGroupCmd cmd = CurrentCommand as CreateCylindricalFaceGroupCmd;

                // The current length is read from the implicit cylinder, which
                // UpdateImplicitFromCommand refreshes, so the next step builds on this one.
                double length = (cmd.GetMeshFaceGroup().ImplicitSurface as ImplicitCylinder).Length + distance;
                cmd.CylinderLength = new Distance(length);
                cmd.UpdateImplicitFromCommand();

                return distance;
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Puts the distance gizmo on the far cap and the offset gizmo on the origin cap, the
        /// latter built with a negated Y axis. It returns without change when there is no gizmo,
        /// command or implicit surface.
        /// </summary>
        public override void SnapGizmoPlacements()
        {
            if (ExtrudeDistanceGizmo == null)
                return;
            if (CurrentCommand == null)
                return;
            MeshFaceGroup group = (CurrentCommand as CreateCylindricalFaceGroupCmd).GetMeshFaceGroup();
            if (group.ImplicitSurface == null)
                return;
            ImplicitCylinder cylinder = group.ImplicitSurface as ImplicitCylinder;
            IwVector3d yAxis = cylinder.YAxis;
            IwVector3d xAxis = cylinder.XAxis;
            IwVector3d origin;
            // Far end of the cylinder: an origin of (0,0,0), an axis of (0,0,1) and a length of 10
            // give (0,0,10).
            origin = cylinder.Origin + cylinder.Axis * cylinder.Length;
            var newExtrudeTransform = new IwAxis2Placement(origin, xAxis, yAxis);

            //we have to manually transform the axis so that it is relative to the mesh
            ExtrudeDistanceGizmo.LocalPlacement = newExtrudeTransform.TransformAxis2Placement(MeshObject.NodePlacement);

            yAxis = -cylinder.YAxis;
            xAxis = cylinder.XAxis;
            origin = cylinder.Origin;
            var newOffsetTransform = new IwAxis2Placement(origin, xAxis, yAxis);
            ExtrudeOffsetGizmo.LocalPlacement = newOffsetTransform.TransformAxis2Placement(MeshObject.NodePlacement);

        }

        /// <summary>
        /// Moves the start cap while keeping the far end fixed: the origin shifts against the axis
        /// by the distance, and the length grows by the same amount. An origin of (0,0,0), an axis
        /// of (0,0,1), a length of 10 and a distance of 2 give an origin of (0,0,-2) and a length
        /// of 12, so the end stays at (0,0,10).
        /// </summary>
        public double UpdateExtrudeOffsetGizmo(object node, ExtrudeGizmo gizmo)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                InTransformEvent = true;
                if (!MouseButtonHeld) //initializing for this transformation
                {
                    LastTransformOffset = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return 0;
                }

                //on transform event, get line normal and project last point onto it.
                IwVector3d lastOrigin = LastTransformOffset.Origin;
                IwVector3d normal = gizmo.LocalPlacement.ZAxis;
                IwVector3d p = gizmo.LocalPlacement.Origin;


                IwGeometryUtilities.LineClosestPoint(lastOrigin, normal, p, out double distance);

                LastTransformOffset = gizmo.LocalPlacement;

                //set new length & origin
                CreateCylindricalFaceGroupCmd cmd = CurrentCommand as CreateCylindricalFaceGroupCmd;
                ImplicitCylinder cylinder = cmd.GetMeshFaceGroup().ImplicitSurface as ImplicitCylinder;
                IwVector3d origin = cylinder.Origin + -cylinder.Axis * distance;
                double length = cylinder.Length + distance;
                // Origin and length are written to the command first, because
                // UpdateImplicitFromCommand rebuilds the cylinder from these properties.
                cmd.OriginX = new Distance(origin.x);
                cmd.OriginY = new Distance(origin.y);
                cmd.OriginZ = new Distance(origin.z);
                cmd.CylinderLength = new Distance(length);

                cmd.UpdateImplicitFromCommand();
                return distance;
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        public override void CreateGizmos()
        {

            // Each gizmo has its own drag callback but shares this mode's begin and end handlers.
            ExtrudeDistanceGizmo = new ExtrudeGizmo("Extrude", Global.OpenContext.GizmoObjContainer,
                MeshObject, this, UpdateExtrudeGizmo);

            ExtrudeDistanceGizmo.GizmoOnBeginEvent += BeginTransformEvent;
            ExtrudeDistanceGizmo.GizmoOnEndEvent += EndTransformEvent;

            ExtrudeOffsetGizmo = new ExtrudeGizmo("ExtrudeOffset", Global.OpenContext.GizmoObjContainer,
                MeshObject, this, UpdateExtrudeOffsetGizmo);
            ExtrudeOffsetGizmo.GizmoOnBeginEvent += BeginTransformEvent;
            ExtrudeOffsetGizmo.GizmoOnEndEvent += EndTransformEvent;
            // Places both new gizmos on the current cylinder at once.
            SnapGizmoPlacements();
        }

        public override string ToString()
        {
            return "Cylindrical Face Group";
        }

        /// <summary>
        /// Matches by substring, so a name like CylinderLength hits the Length branch, and the
        /// branch order decides which one wins when a name holds two keys. ExternalSelection and
        /// Deviation changes are ignored. Length and Radius rebuild the implicit surface from the
        /// command; TopCenter and Origin go through their own command handlers; any other name only
        /// re-snaps the gizmos.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (propChangeArg.PropertyName.Contains("ExternalSelection"))
            {
                return;
            }
            if (propChangeArg.PropertyName.Contains("Deviation"))
            {
                return;
            }
            // The null-conditional calls skip the updates when the current command is not
            // cylindrical.
            CreateCylindricalFaceGroupCmd cmd = CurrentCommand as CreateCylindricalFaceGroupCmd;
            if (propChangeArg.PropertyName.Contains("Length"))
            {
                cmd?.UpdateImplicitFromCommand();
                cmd?.UpdateFaceGroupGeometry();
                SnapGizmoPlacements();
                // After the geometry update, the child face group object's B-rep is rebuilt from
                // the new implicit surface.
                cmd?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();
                Global.RepaintAllViews();
            }
            else if (propChangeArg.PropertyName.Contains("Radius"))
            {
                cmd?.UpdateImplicitFromCommand();
                cmd?.UpdateFaceGroupGeometry();
                SnapGizmoPlacements();
                cmd?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();
                Global.RepaintAllViews();
            }
            else if (propChangeArg.PropertyName.Contains("TopCenter"))
            {
                cmd?.TopCenterModified();
                cmd?.UpdateFaceGroupGeometry();
                SnapGizmoPlacements();
                cmd?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();
                Global.RepaintAllViews();
            }
            else if (propChangeArg.PropertyName.Contains("Origin"))
            {
                cmd?.OriginModified();
                cmd?.UpdateFaceGroupGeometry();
                SnapGizmoPlacements();
                cmd?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();
                Global.RepaintAllViews();
            }
            else
            {
                SnapGizmoPlacements();
                return;
            }

        }

        /// <summary>
        /// Same flow as creating a new group: make the command if missing, send it, and on a failed
        /// fit (Error) report a warning so BeginMode cancels the mode.
        /// </summary>
        public override IwStatus SendMeshCommand()
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                if ((CurrentCommand as CreateCylindricalFaceGroupCmd) == null)
                {
                    // Requires the current editing object to be a VPGAMeshObject, and uses its
                    // parent as the new command's owner.
                    CurrentCommand = new CreateCylindricalFaceGroupCmd((Global.CurrentEditingObject as VPGAMeshObject).Parent);
                    CurrentCommand.PropertyChanged += OnCommandPropChange;
                }

                GeomOperationTypes res;
                CreateCylindricalFaceGroupCmd cmd = CurrentCommand as CreateCylindricalFaceGroupCmd;
                res = cmd.Send();
                if (res == GeomOperationTypes.Error)
                    return IwStatus.PartialSuccess;
                MeshFaceGroup newMeshGroup = cmd.GetMeshFaceGroup();
                // Passes the fitted group and the command to UpdateVPGAMeshFaceGroup, then
                // invalidates the mesh's graphics and geometry so they are rebuilt.
                UpdateVPGAMeshFaceGroup(MeshObject, newMeshGroup, CurrentCommand);
                MeshObject.Invalidate(ValidationTypes.None
                    | ValidationTypes.AllGraphics | ValidationTypes.Geometry);
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
            return IwStatus.IW_SUCCESS;
        }
    }
}
