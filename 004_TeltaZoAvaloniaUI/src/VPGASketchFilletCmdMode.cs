/*
 * Command mode that fillets a sketch vertex through a SketchFilletCmd and shows the result live.
 * StartCommandModeWithSubObject starts from an existing fillet dimension by pushing a new instance
 * of this mode with a command bound to that dimension, and BeginMode adopts it as the working
 * command and sends it. Radius values typed on the keyboard and property changes update the
 * command and repaint the sketch. EndMode can convert the accepted fillet into tangent arcs.
 */
#nullable disable

using System;
using System.ComponentModel;

using Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
    public class VPGASketchFilletCmdMode : AbstractSketchInteractiveOperationCmdMode
    {
        /// <summary>
        /// Null whenever CurrentCommand is not a fillet command.
        /// </summary>
        public Teltazo.SolidsSharp.Sketch.SketchFilletCmd CurrentFilletCommand { get => CurrentCommand as Teltazo.SolidsSharp.Sketch.SketchFilletCmd; }

        public VPGASketchFilletCmdMode() : base()
        { }

        public override Teltazo.SolidsSharp.Core.IwStatus SendKeyboardString(String keyboardString)
        {
            double valueData;
            // Text that does not convert to a number is rejected with Error and the radius is left
            // unchanged; for example, "2.5" sets FilletRadius to a Distance of 2.5.
            if (ConvertStringToDoubleValue(keyboardString, out valueData) != Teltazo.SolidsSharp.Core.IwParameterStatus.Success)
            {
                return Teltazo.SolidsSharp.Core.IwStatus.Error;
            }
            CurrentFilletCommand.FilletRadius = new Teltazo.SolidsSharp.Core.Distance(valueData);
            return Teltazo.SolidsSharp.Core.IwStatus.Success;
        }

        public override string ValueName()
        {
            return "New Radius = ";
        }

        public override void OnCommandPropChange(System.Object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff == false && CurrentFilletCommand != null)
            {
                CurrentFilletCommand.UpdateCommandIfInvalid();
                SketchObject.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);

                Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            }
        }

        public override void BeginMode(Teltazo.SolidsSharp.Core.CommandWithParameters workingCommand)
        {
            if (workingCommand == null)
            {
                // Without a working command, an existing CurrentCommand is kept, and a new one is
                // created only when none exists.
                if (CurrentCommand == null)
                {
                    CurrentCommand = new Teltazo.SolidsSharp.Sketch.SketchFilletCmd(SketchExec);
                }
            }
            else
            {
                CurrentCommand = workingCommand as Teltazo.SolidsSharp.Sketch.SketchFilletCmd;
            }
            base.BeginMode(CurrentCommand);
            // Fillets are unsuppressed so that the sent fillet is visible in the sketch.
            SketchObject.SuppressFillets = false;
            CurrentFilletCommand.Send();
            SketchObject.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        public override void StartCommandModeWithSubObject(Teltazo.SolidsSharp.Core.IwListNode filletDim)
        {
            Teltazo.SolidsSharp.Sketch.IwSketchDimension constraint = filletDim as Teltazo.SolidsSharp.Sketch.IwSketchDimension;
            // Only a sketch dimension of the fillet vertex operation type can start this mode;
            // anything else asserts and returns.
            if (constraint == null || constraint.ConstraintType != Teltazo.SolidsSharp.Sketch.IwConstraintType.FilletVertexOperation)
            {
                Teltazo.SolidsSharp.Core.IwAssert.Fails();
                return;
            }

            CurrentCommand = new SketchFilletCmd(SketchExec);
            CurrentFilletCommand.Dimension = constraint;
            // A new mode of this type is pushed with the command as its working command, so that
            // mode's BeginMode takes the else branch and sends it.
            SketchObject.CommandModeManager.PushCommandModeType(typeof(Teltazo.AvaloniaUI.VPGASketchFilletCmdMode), CurrentFilletCommand);
        }

        public override void Accept()
        {
            // this object is already updated, so now we have to close down the command mode
            CmdModeManager.PopCommandMode(false);
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // Conversion happens only on accept and only when the command has a dimension. A
            // SketchFilletToArcsCmd is built from that dimension and sent, and the selection gizmo
            // is then re-snapped to the current selection.
            if (!cancelCommand && CurrentFilletCommand.ConvertToTangentArcs)
            {
                IwSketchDimension filletConstraint = CurrentFilletCommand.Dimension;
                if (filletConstraint != null)
                {
                    SketchFilletToArcsCmd fillerToArcsCmd = new SketchFilletToArcsCmd(SketchExec, filletConstraint);
                    fillerToArcsCmd.Send();
                    GeomObject.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
                    Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
                    Teltazo.VPGATopLevelObjects.Global.GetSelectionCmdMode().SnapGizmoPlacementToSelection(false, false);
                    Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
                }
            }
            // The command is dropped before the base EndMode runs.
            CurrentCommand = null;
            base.EndMode(cancelCommand);
        }
    }
}
