/*
 * Drives interactive creation of an interpolating NURBS curve through clicked points, for the
 * sketch-interpolate edge type. SendTemporaryCommand refreshes a preview command on the temporary
 * executor with every point selected so far. SendPermanentCommand then sends a separate command to
 * the real executor with those points, takes Periodic and CurveParameterization from the preview,
 * and undoes the preview. Editing an existing edge starts through StartCommandModeWithSubObject,
 * which sets CurrentCommand before the mode is pushed. BeginMode and OnCommandPropChange share
 * PropertyChangeNotificationTurnedOff, so setup does not trigger a rebuild.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
    public class VPGACreateSketchInterpolatingNurbsCmdMode : AbstractSketchGeometryMultiPointCollectionCmdMode<CreateSketchInterpolatingNurbsCmd>
    {
        CreateSketchInterpolatingNurbsCmd createSketchInterpolatingNurbsCommand { get { return CurrentCommand; } }

        public VPGACreateSketchInterpolatingNurbsCmdMode()
        {
            // The fewest clicked points that make a curve; the send methods check this count on
            // their own.
            numPointsNeeded = 2;
        }

        public override string ToString()
        {
            return $"Create Interpolating Spline:\n" +
                   "      Click to draw a series of points that define a curve\n" +
                   "      Press Backspace to remove last vertex\n" +
                   "      Double Click to finish\n" +
                   "       Right Click to cancel";
        }

        public override void StartCommandModeWithSubObject(IwListNode sketchEdge)
        {
            // Only a sketch-interpolate edge is accepted; anything else reaches IwAssert.Fails and
            // leaves CurrentCommand unchanged.
            IwSketchInterpolateEdge referenceEdge = sketchEdge as IwSketchInterpolateEdge;
            if (referenceEdge == null)
            {
                IwAssert.Fails();
                return;
            }
            CurrentCommand = new CreateSketchInterpolatingNurbsCmd(SketchExec, referenceEdge);
            // The manager receives this mode's type together with the command that refers to the
            // picked edge.
            SketchObject.CommandModeManager.PushCommandModeType(typeof(VPGACreateSketchInterpolatingNurbsCmdMode), CurrentCommand);
        }

        public override void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff)
                return;

            // Only a newly drawn curve is rebuilt, by undoing and re-executing its command with
            // the changed property; an existing edge is only invalidated and redrawn.
            if ((CurrentCommand != null) && (CurrentCommand.PreExistingEdge == null))
            {
                CurrentCommand.PublicUndoInternal(CommandStack.StackChangeType.Remove);
                CurrentCommand.PublicExecuteInternal();
            }
            SketchExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics);
            Global.RepaintAllViews();
        }

        public override void SendTemporaryCommand()
        {
            if (m_selectedPoints.Size < 2)
                return;

            // No preview is made while the first two points are too close to each other.
            if (FirstTwoPointsAreTooClose())
                return;

            MakeTemporaryCommandActive();
            // Every preview takes the whole current selection as its vertex list.
            createSketchInterpolatingNurbsCommand.VertexInfos = CreateInfoPointsFromSelectedPoints(true);

            base.SendTemporaryCommand();
        }

        public override void SendPermanentCommand(bool closingCurve)
        {
            if (m_selectedPoints.Size > 1)
            {
                IwTArray<IwSketchVertexCreationInfo> points = CreateInfoPointsFromSelectedPoints(false);
                // A separate command on the real executor, so the preview can be undone without
                // touching it.
                CreateSketchInterpolatingNurbsCmd command = new CreateSketchInterpolatingNurbsCmd(SketchExec, points);

                command.Periodic = createSketchInterpolatingNurbsCommand.Periodic;
                command.CurveParameterization = createSketchInterpolatingNurbsCommand.CurveParameterization;

                command.Send();
                // Later property changes act on the sent curve, and the next permanent send copies
                // its settings.
                CurrentCommand = command;

                // Undoing the temporary command clears the preview of the curve just sent.
                TempSketchExec.Undo();
                base.SketchExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics);
                base.SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics);
            }
        }

#region CommandModeBase

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            PropertyChangeNotificationTurnedOff = true;
            base.BeginMode(null);
            // A command already set, such as one from StartCommandModeWithSubObject, is kept; only
            // an empty mode gets a placeholder.
            if (CurrentCommand == null)
            {
                // make an null temporary command to show up in temporary mode
                IwSketchVertexCreationInfo null_point = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);
                IwTArray<IwSketchVertexCreationInfo> pointList = new IwTArray<IwSketchVertexCreationInfo>();
                pointList.Add(null_point);
                // The one-point placeholder on the temporary executor holds the preview before any
                // click, and its parameters are loaded from the default table.
                CurrentCommand = new CreateSketchInterpolatingNurbsCmd(TempSketchExec, pointList);
                GlobalCore.LoadAllParametersFromDefaultTable(CurrentCommand);
            }
            PropertyChangeNotificationTurnedOff = false;
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // The last selected point is removed before the rest is committed; if fewer than two
            // remain, nothing is sent.
            SelectedPoints.RemoveLast();
            if (cancelCommand)
                SendPermanentCommand(false);
            if (!cancelCommand)
                SendPermanentCommand(false);

            base.EndMode(cancelCommand);
        }
#endregion
    }
}
