/*
 * Mode that runs an auto-fit-curves command on the sketch. It builds a new command both when
 * constructed and on every BeginMode, so each run starts fresh. Cancelling undoes the result the
 * base class sent, and Accept keeps it by popping the mode.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public class CreateAutoFitCurvesCmdMode : AbstractSketchSubObjectCmdMode<CreateAutoFitCurvesCmd>
    {
        public CreateAutoFitCurvesCmdMode()
            : base(null)
        {
            CurrentCommand = new CreateAutoFitCurvesCmd(SketchExec);
        }

        // Called after construction to begin mode
        public override void BeginMode()
        {
            // Replace the command so nothing from an earlier run carries over.
            CurrentCommand = new CreateAutoFitCurvesCmd(SketchExec);
            base.BeginMode();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            //  Undo if requested.
            if (cancelCommand)
            {
                (CurrentCommand as AbstractSketchSubObjectCmd).PublicUndoInternal();
                // After the undo, invalidate so the removed geometry is rebuilt and redrawn.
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
