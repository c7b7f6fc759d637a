/*
 * Base mode for sketch sub-object commands that keeps one live result of its command. BeginMode
 * sends the command once with notifications turned off, and then subscribes to its property
 * changes. Each later change undoes the previous send and sends again. EndMode unsubscribes before
 * the base ends the mode.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI
{
    public abstract class AbstractSketchSubObjectCmdMode<CMDTYPE>
        : AbstractSubObjectCommandMode where CMDTYPE : AbstractSubObjectCommand
    {
        public AbstractSketchSubObjectCmdMode(CMDTYPE command)
        {
            CurrentCommand = command;
        }

        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        public override void BeginMode(CommandWithParameters cmd)
        {
            // Prevent re-calc until mode reset.
            DisablePropertyChangeNotification = true;
            // A null argument keeps the command set by the constructor. A command of another type
            // becomes null through the cast.
            if (cmd != null)
            {
                CurrentCommand = cmd as CMDTYPE;
            }

            base.BeginMode(CurrentCommand);
            SendCommand();

            // Enable property change notification after mode reset is complete.
            DisablePropertyChangeNotification = false;

            // Subscribing only after the first send keeps that send from firing an extra
            // undo-and-resend.
            CurrentCommand.PropertyChanged += OnCommandPropChangeMine;
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // Unsubscribe first so that changes made while ending cannot send the command again.
            CurrentCommand.PropertyChanged -= OnCommandPropChangeMine;
            base.EndMode(cancelCommand);
        }

        public virtual void SendCommand()
        {
            (CurrentCommand as AbstractSketchSubObjectCmd).Send();
            // The sketch must be invalidated after each send so its geometry and graphics are
            // rebuilt before the repaint.
            SketchObject.Invalidate(ValidationTypes.All | ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }

        public void OnCommandPropChangeMine(object sender, PropertyChangedEventArgs propChangeArg)
        {
            // Guards against changes made while BeginMode is still setting up.
            if (DisablePropertyChangeNotification) return;

            // Undo last command before sending a new one.
            (CurrentCommand as AbstractSketchSubObjectCmd).PublicUndoInternal();

            SendCommand();
        }
    }
}
