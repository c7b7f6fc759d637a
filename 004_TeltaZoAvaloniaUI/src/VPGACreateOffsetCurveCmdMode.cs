/*
 * Interactive mode for creating a sketch offset curve primitive. BeginMode builds a create command
 * loaded from the default parameter table and sends it once, and later property changes resend it
 * through SendTemporaryCommand. Mouse movement is ignored, and point collection simply resends the
 * command.
 */
#nullable disable

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
    public class VPGACreateOffsetCurveCmdMode : Teltazo.AvaloniaUI.AbstractEditCreatePrimitiveCmdMode<CreateSketchOffsetCurveCmd, EditSketchOffsetCurveCmd, IwOffsetCurvePrimitive>
    {

        public override string ToString()
        {
            return $"Create Sketch Offset Curve Primitive:\n Right Click to exit.";
        }

        public override Teltazo.SolidsSharp.Core.IwStatus SendPointCollectionCommand()
        {
            this.SendTemporaryCommand();
            return Teltazo.SolidsSharp.Core.IwStatus.Success;
        }

        public override void MouseMove(System.Object sender, Teltazo.VPGATopLevelObjects.IwMouseData mData)
        { }

        public override void SendTemporaryCommand()
        {
            if (CreateCommand == null)
            {
                return;
            }

            // A PrimitiveID of 0 means the command has not produced a primitive yet, so it is sent
            // for the first time. Otherwise the existing result is refreshed: an Undo with an
            // Update change type, then a Redo with an Add change type on the sketch executor,
            // after which the sketch curves are recomputed and a geometry mesh change is
            // signalled.
            if (CreateCommand.PrimitiveID == 0)
            {
                CurrentCommand.Send();
            }
            else
            {
                SketchExec.Undo(Teltazo.SubCommands.CommandStack.StackChangeType.Update);
                SketchExec.Redo(Teltazo.SubCommands.CommandStack.StackChangeType.Add);
                this.SketchExec.Sketch.UpdateCurves();
                SketchExec.OnMeshModified(Teltazo.SolidsSharp.Core.GeomOperationTypes.Geometry);
            }

            SketchObject.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            if (CurrentCommand.ExplodeToCurves)
            {
                // make sure we're done with this command, since it exploded already
                EndMode(false);
            }
        }

        public override void SendEditCommand()
        {
            // Edits recompute the edit command through UpdateCommandIfInvalid rather than sending
            // it again.
            EditCommand.UpdateCommandIfInvalid();
        }

        public override void SendPermanentCommandIfNecessary()
        {
            this.SendTemporaryCommand();
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            MouseIsDown = false;
        }

        public override void BeginMode(Teltazo.SolidsSharp.Core.CommandWithParameters workingCommand)
        {
            // HideFaces is saved here and written back by the base EndMode, so faces stay hidden
            // only while the mode runs.
            oldHideFaces = SketchObject.HideFaces;
            SketchObject.HideFaces = true;
            if (CurrentCommand == null)
            {
                CreateSketchOffsetCurveCmd newOffsetCurveCommand = new CreateSketchOffsetCurveCmd(SketchExec);
                CurrentCommand = newOffsetCurveCommand;
                // Notifications are switched off while the defaults load so that each parameter
                // change does not go through OnCommandPropChange and resend; one explicit send
                // follows, and workingCommand is not used.
                this.PropertyChangeNotificationTurnedOff = true;
                GlobalCore.LoadAllParametersFromDefaultTable(newOffsetCurveCommand);
                this.PropertyChangeNotificationTurnedOff = false;
                this.SendTemporaryCommand();
            }
            return;
        }
    }
}
