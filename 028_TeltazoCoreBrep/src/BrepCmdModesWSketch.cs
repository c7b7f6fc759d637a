/*
 * A command mode that carries a sketch object and, when it ends, tells its current command to push
 * an UpdateData notification forward; BeginMode and Render do nothing.
 */
namespace Teltazo.CommandModes
{
    using Teltazo.SolidsSharp.Core;

    using Teltazo.SolidsSharp;
    using VPGASSBrep = Teltazo.SolidsSharp.Brep;

    using Teltazo.VPGATopLevelObjects;
    using Teltazo.SubCommands;

    public class BrepCmdModesWSketch : AbstractTopLevelInteractiveCommandMode
    {
        public VPGASketchObject SketchObj 
        { 
            get;
            set;
        }

        public override void BeginMode()
        {
        }


        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);

            //
            // Notify the commands to update
            //
            this.CurrentCommand.NotifyForward(Notification.UpdateData);
        }

        public override void Render(Viewport viewport)
        {
        }

        public override void AcceptAndPopCommandMode()
        {
            // Accepting pops the mode the same way cancelling does, then repaints every view.
            this.CancelAndPopCommandMode();

            Global.RepaintAllViews();
        }
    }
}
