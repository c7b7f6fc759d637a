/*
 * A command mode that runs automatic face grouping on the mesh being edited. When no command is
 * passed in, BeginMode builds an AutoFaceGroupingCmd for Global.CurrentEditingObject and hooks
 * AFGOnCommandPropChange to it, so each parameter change re-sends the command through
 * SendMeshCommand. EndMode unhooks that handler before calling the base. Accept pops the mode
 * without cancelling and repaints.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.Global;
using System.ComponentModel;

namespace Teltazo.CommandModes
{
    public class AutoFaceGroupingCmdMode : AbstractCreateFaceGroupCmdMode<AutoFaceGroupingCmd>
    {
        #region Constructor
        //-------------------------------------------------------------------
        // Constructor
        //-------------------------------------------------------------------
        public AutoFaceGroupingCmdMode() : base(null)
        {
        }

        //-------------------------------------------------------------------
        // Constructor
        //-------------------------------------------------------------------
        public AutoFaceGroupingCmdMode(AutoFaceGroupingCmd cmd) : base(cmd)
        {
        }
        #endregion

        public void AFGOnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            SendMeshCommand();
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // If the current editing object is not a VPGAMeshObject, workingCommand stays null and
            // the base BeginMode receives null.
            if (workingCommand == null)
            {
                VPGAMeshObject obj = Global.CurrentEditingObject as VPGAMeshObject;
                if (obj != null)
                {
                    workingCommand = new AutoFaceGroupingCmd(obj);
                    workingCommand.PropertyChanged += AFGOnCommandPropChange;
                }
            }          
            base.BeginMode(workingCommand);
            GlobalCore.UICallback.RefreshObjectViewer();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // Removing the handler stops a command that outlives this mode from calling
            // SendMeshCommand on it after the mode has ended.
            if (CurrentCommand != null)
                CurrentCommand.PropertyChanged -= AFGOnCommandPropChange;
            base.EndMode(cancelCommand);
        }

        public override void Accept()
        {
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }

        public override string ToString()
        {
            return "Auto Face Group";
        }

        public override IwStatus SendMeshCommand()
        {
            GlobalCore.UICallback.SetBusyCursor();
            AutoFaceGroupingCmd cmd = CurrentCommand as AutoFaceGroupingCmd;
            // When BeginMode set no usable command, one is built here for the current editing
            // object and gets the same handler, so later parameter edits also re-send.
            if (cmd == null)
            {
                cmd = new AutoFaceGroupingCmd(Global.CurrentEditingObject as VPGAMeshObject);
                CurrentCommand = cmd;
                CurrentCommand.PropertyChanged += AFGOnCommandPropChange;
            }
            cmd.Send();
            // Marks the graphics and geometry of MeshObject as out of date before the views are
            // repainted, so the new grouping is drawn.
            MeshObject.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.Geometry);
            GlobalCore.UICallback.SetDefaultCursor();
            Global.RepaintAllViews();
            return IwStatus.Success;
        }
    }
}
