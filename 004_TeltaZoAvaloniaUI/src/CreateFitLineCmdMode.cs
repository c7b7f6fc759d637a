/*
 * Mode that runs a fit-line command on the sketch. It builds a new command when constructed and on
 * every BeginMode, so each run starts fresh. Cancelling undoes the result the base class sent, and
 * Accept keeps it by popping the mode.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public class CreateFitLineCmdMode : AbstractSketchSubObjectCmdMode<CreateFitLineCmd>
    {
        public CreateFitLineCmdMode()
            : base(null)
        {
            CurrentCommand = new CreateFitLineCmd(SketchExec);
        }

        // Called after construction to begin mode
        public override void BeginMode()
        {
            // Replace the command so nothing from an earlier run carries over.
            CurrentCommand = new CreateFitLineCmd(SketchExec);
            base.BeginMode();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            //  Undo if requested.
            if (cancelCommand)
            {
                (CurrentCommand as AbstractSketchSubObjectCmd).PublicUndoInternal();
                // After the undo, invalidate so the removed line is rebuilt and redrawn.
                SketchObject.Invalidate(ValidationTypes.All | ValidationTypes.Geometry);
            }
            base.EndMode(cancelCommand);
        }

        // End mode and keep result.
        public override void Accept()
        {
            CmdModeManager.PopCommandMode(false);
            Global.RepaintAllViews();
        }
    }
}
