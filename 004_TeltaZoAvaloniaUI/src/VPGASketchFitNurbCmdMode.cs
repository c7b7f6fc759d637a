/*
 * Command mode that runs a CreateFitNurbCmd in a sketch and holds it in its own FitNurbCommand
 * property. BeginMode adopts or creates the command, subscribes to its property changes and sends
 * it. Each change recomputes the command and repaints. EndMode unsubscribes and, on cancel, undoes
 * and disposes the command.
 */
#nullable disable

using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{

    public class VPGASketchFitNurbCmdMode : Teltazo.AvaloniaUI.AbstractSketchInteractiveOperationCmdMode
    {
        public Teltazo.SolidsSharp.Sketch.CreateFitNurbCmd FitNurbCommand { get; set; }

        public VPGASketchFitNurbCmdMode() : base()
        { }

        public override void OnCommandPropChange(System.Object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff == false && FitNurbCommand != null)
            {
                FitNurbCommand.UpdateCommandIfInvalid();
                SketchObject.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);

                Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            }
        }

        public override void BeginMode(Teltazo.SolidsSharp.Core.CommandWithParameters workingCommand)
        {
            if (workingCommand == null)
            {
                if (FitNurbCommand == null)
                {
                    FitNurbCommand = new Teltazo.SolidsSharp.Sketch.CreateFitNurbCmd(SketchExec);
                }
            }
            else
            {
                FitNurbCommand = workingCommand as Teltazo.SolidsSharp.Sketch.CreateFitNurbCmd;
            }
            base.BeginMode(FitNurbCommand);
            // The handler is attached on every BeginMode and detached in EndMode; removal with a
            // fresh delegate works because delegates with the same target and method compare
            // equal.
            FitNurbCommand.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
            FitNurbCommand.Send();
            SketchObject.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        public override void Accept()
        {
            // this object is already updated, so now we have to close down the command mode
            CmdModeManager.PopCommandMode(false);
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            FitNurbCommand.PropertyChanged -= new PropertyChangedEventHandler(OnCommandPropChange);
            // Cancelling undoes the command's change with an Update change type, disposes the
            // command and clears the property, so the next start creates a new one.
            if (cancelCommand == true)
            {
                FitNurbCommand.PublicUndoInternal(Teltazo.SubCommands.CommandStack.StackChangeType.Update);
                FitNurbCommand.Dispose();
                FitNurbCommand = null;
            }
            // Unless cancelled, FitNurbCommand itself is not cleared, so the next BeginMode
            // without a working command reuses it.
            CurrentCommand = null;
            base.EndMode(cancelCommand);
        }
    }

}
