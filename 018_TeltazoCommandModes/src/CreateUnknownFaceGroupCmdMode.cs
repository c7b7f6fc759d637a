/*
 * Lets the user create or edit a face group through a CreateUnknownFaceGroupCmd by changing
 * command properties; this mode creates no gizmos. BeginMode either takes an existing command to
 * edit, or has SendMeshCommand build, subscribe and send a new one. OnCommandPropChange reacts to
 * radius and origin names and resends the command for other changes. EndMode removes the
 * subscription.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;
using IwCurve = System.Collections.Generic.List<Teltazo.SolidsSharp.Core.IwVector3d>;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Command mode for creating and editing a face group of unknown surface type
    /// </summary>
    public class CreateUnknownFaceGroupCmdMode : AbstractCreateFaceGroupCmdMode<CreateUnknownFaceGroupCmd>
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


        ExtrudeGizmo ExtrudeDistanceGizmo { get; set; }


        ExtrudeGizmo ExtrudeOffsetGizmo { get; set; }


        #endregion



        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public CreateUnknownFaceGroupCmdMode() : base(null)
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CreateUnknownFaceGroupCmdMode(CreateUnknownFaceGroupCmd cmd) : base(cmd)
        {

        }

        #endregion

        #region Overrides and Callbacks

        /// <summary>
        /// BeginMode
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // A null command, or one of a non-matching type, leaves CurrentCommand null and takes
            // the create branch.
            CurrentCommand = workingCommand as AbstractCreateAnalyticFaceGroupCmd;


            //Test to see if a command was passed in, if it was we are editing an existing group
            if (CurrentCommand != null)
            {
                EditingExistingFaceGroup = true;

                // Removing the handler before adding it leaves one subscription, even if BeginMode
                // runs again for the same command.
                CurrentCommand.PropertyChanged -= OnCommandPropChange;
                CurrentCommand.PropertyChanged += OnCommandPropChange;

                // The copy of the values from before editing is hidden and has its command update
                // method disabled.
                SavedCommandValues = CurrentCommand.Copy();
                SavedCommandValues.IsNodeVisible = false;
                SavedCommandValues.DisableCommandUpdateMethod = true;
            }
            else
            {
                EditingExistingFaceGroup = false;
                // SendMeshCommand creates and sets CurrentCommand. On failure the mode is popped
                // and base.BeginMode is not reached.
                if (SendMeshCommand() == IwStatus.Error)
                {
                    GlobalCore.UICallback.DisplayError("Unable To Create Spherical Group");
                    Global.CommandModeController.PopCommandMode(true, true);
                    return;
                }
            }

            base.BeginMode(CurrentCommand);


        }

        /// <summary>
        /// End Mode
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {

            // After unsubscribing, property changes no longer drive this mode once it has ended.
            CurrentCommand.PropertyChanged -= OnCommandPropChange;



            base.EndMode(cancelCommand);
        }

        /// <summary>
        /// Accept Command
        /// </summary>
        public override void Accept()
        {
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }

        public override void CreateGizmos()
        {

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
        /// Picks a branch by substring of the property name, testing "Radius" before "Origin". cmd
        /// is cast to CreateSphericalFaceGroupCmd, so when CurrentCommand is another type, every ?.
        /// call is skipped and those branches only snap the gizmos and repaint.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            // Property names containing Deviation or ExternalSelection are ignored entirely.
            if (propChangeArg.PropertyName.Contains("Deviation"))
                return;

            if (propChangeArg.PropertyName.Contains("ExternalSelection"))
                return;


            //Get the command
            CreateSphericalFaceGroupCmd cmd = CurrentCommand as CreateSphericalFaceGroupCmd;


            if (propChangeArg.PropertyName.Contains("Radius"))
            {
                cmd?.RadiusModified();


                SnapGizmoPlacements();
                //Update brep
                cmd?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();


                Global.RepaintAllViews();
            }
            else if (propChangeArg.PropertyName.Contains("Origin"))
            {

                cmd?.OriginModified();


                SnapGizmoPlacements();
                //Update brep
                cmd?.GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();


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
        /// Sends the current command, first creating a CreateUnknownFaceGroupCmd for the parent of
        /// the mesh being edited and subscribing to it if none exists, then pushes the resulting
        /// face group into MeshObject.
        /// </summary>
        public override IwStatus SendMeshCommand()
        {

            //Disable Repaint Views Globally
            GlobalCore.RepaintAllViewsDisabled = true;

            // Repainting stays disabled for the whole update; the finally re-enables it and
            // repaints once.
            try
            {

                //Get The Command
                CreateUnknownFaceGroupCmd cmd = CurrentCommand as CreateUnknownFaceGroupCmd;

                //Test for null command
                if (cmd == null)
                {
                    VPGAMeshObject mo = Global.CurrentEditingObject as VPGAMeshObject;

                    cmd = new CreateUnknownFaceGroupCmd(mo.Parent);
                    CurrentCommand = cmd;



                    // On the create path this is the only subscription, because BeginMode
                    // subscribes only when editing.
                    CurrentCommand.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
                }


                GeomOperationTypes result = cmd.Send();

                // Returning here still runs the finally, which re-enables repainting.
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
