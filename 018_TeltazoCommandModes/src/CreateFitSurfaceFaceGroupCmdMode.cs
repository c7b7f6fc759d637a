/*
 * Runs the interactive mode that fits a general surface to a mesh face group, with no gizmos.
 * BeginMode follows the same two branches as the cylindrical mode: a snapshot when editing, and
 * send-or-cancel when creating. After that, only property changes whose names contain Accuracy
 * act, by sending the command again to refit. SendMeshCommand names the resulting group "Fit",
 * shows it as edges only, links the child object to the command's face group GUID and invalidates
 * graphics.
 */
using System.ComponentModel;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Current Command Mode for User Interface
    /// </summary>
    public class CreateFitSurfaceFaceGroupCmdMode : AbstractCreateFaceGroupCmdMode<CreateFitSurfaceFaceGroupCmd>
    {
        #region cylinder application
        IwAxis2Placement LastTransformExtrude { get; set; } = default;
        IwAxis2Placement LastTransformOffset { get; set; } = default;

        ExtrudeGizmo ExtrudeDistanceGizmo { get; set; } = null;
        ExtrudeGizmo ExtrudeOffsetGizmo { get; set; } = null;
        #endregion

        public CreateFitSurfaceFaceGroupCmdMode()
            : base(null)
        {
        }
        public CreateFitSurfaceFaceGroupCmdMode(CreateFitSurfaceFaceGroupCmd cmd)
            : base(cmd)
        {
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Any command that is not an AbstractCreateAnalyticFaceGroupCmd casts to null and
            // triggers creation instead.
            CurrentCommand = workingCommand as AbstractCreateAnalyticFaceGroupCmd;
            if (CurrentCommand != null)
            {
                EditingExistingFaceGroup = true;
                CurrentCommand.PropertyChanged -= OnCommandPropChange;
                CurrentCommand.PropertyChanged += OnCommandPropChange;
                SavedCommandValues = CurrentCommand.Copy();
                SavedCommandValues.IsNodeVisible = false;
                SavedCommandValues.DisableCommandUpdateMethod = true;
            }
            else
            {
                EditingExistingFaceGroup = false;
                // Creation sends at once; a PartialSuccess result means Send reported Error, so
                // the mode is popped as cancelled.
                var result = SendMeshCommand();
                if (result == IwStatus.PartialSuccess)
                {
                    GlobalCore.UICallback.DisplayError("Unable To Create Spherical Group");
                    Global.CommandModeController.PopCommandMode(cancelCurrentMode: true);
                    return;
                }
            }
            base.BeginMode(CurrentCommand);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            CurrentCommand.PropertyChanged -= OnCommandPropChange;
            base.EndMode(cancelCommand);
        }

        public override void Accept() //O.K. Button
        {
            Global.CommandModeController.PopCommandMode(cancelCurrentMode: false);
            Global.RepaintAllViews();
        }

        public override void CreateGizmos()
        {
            // No gizmos are built for a fitted surface.
            return;
        }
        public override string ToString()
        {
            return "Cylindrical Face Group";
        }

        /// <summary>
        /// Names containing Deviation or ExternalSelection are ignored; a name containing Accuracy
        /// re-sends the existing command to refit; any other change does nothing.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if(propChangeArg.PropertyName.Contains("Deviation"))
            {
                return;
            }
            if (propChangeArg.PropertyName.Contains("ExternalSelection"))
            {
                return;
            }
            if (propChangeArg.PropertyName.Contains("Accuracy"))
            {
                SendMeshCommand();
                Global.RepaintAllViews();
                return;
            }
        }

        public override IwStatus SendMeshCommand()
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                // The new command's owner comes from the current editing object, while the group
                // update later targets the base's MeshObject.
                VPGAMeshObject meshObject = Global.CurrentEditingObject as VPGAMeshObject;
                if ((CurrentCommand as CreateFitSurfaceFaceGroupCmd) == null)
                {
                    CurrentCommand = new CreateFitSurfaceFaceGroupCmd(meshObject.Parent);
                    CurrentCommand.PropertyChanged += OnCommandPropChange;
                }

                GeomOperationTypes res;
                CreateFitSurfaceFaceGroupCmd cmd = CurrentCommand as CreateFitSurfaceFaceGroupCmd;
                res = cmd.Send();
                // Geometry is validated right after Send and before the error check, so this also
                // happens on a failed fit.
                cmd.Validate(ValidationTypes.Geometry);
                // A failed fit (Error) leaves no group to show, so the caller gets a warning and
                // nothing below runs.
                if (res == GeomOperationTypes.Error)
                    return IwStatus.PartialSuccess;
                MeshFaceGroup newMeshGroup = cmd.GetMeshFaceGroup();
                newMeshGroup.Name = "Fit";
                
                UpdateVPGAMeshFaceGroup(MeshObject, newMeshGroup, CurrentCommand);
                VPGAMeshFaceGroupObject g = cmd.GetSingleChild<VPGAMeshFaceGroupObject>();
                // The group is drawn as edges only, and its GUID is taken from the command's
                // FaceGroupGUID to link the child object to the fitted group.
                g.SurfaceInfoDisplay = SurfaceDisplayType.EdgesOnly;
                g.GuidOfFaceGroup = cmd.FaceGroupGUID;
                g.Invalidate(ValidationTypes.None
                    | ValidationTypes.AllGraphics);
                // The mesh geometry is validated and its graphics invalidated so the refitted
                // group is redrawn.
                meshObject.Validate(ValidationTypes.Geometry);
                meshObject.Invalidate(ValidationTypes.None
                   | ValidationTypes.AllGraphics);
                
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
