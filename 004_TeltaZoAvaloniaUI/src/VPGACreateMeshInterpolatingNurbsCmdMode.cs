/*
 * Drives interactive creation of an interpolating NURBS curve through clicked points, for the
 * mesh-interpolate edge type. While points are collected, SendTemporaryCommand keeps a preview
 * command on the temporary sketch executor. SendPermanentCommand builds a separate command on the
 * real executor from the same points, copies the preview's Periodic and CurveParameterization onto
 * it, and then undoes the preview. CurrentCommand must be set, by BeginMode or
 * StartCommandModeWithSubObject, before a permanent send, because that send reads its settings.
 * PropertyChangeNotificationTurnedOff keeps OnCommandPropChange quiet while BeginMode sets the
 * command up.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
    public class VPGACreateMeshInterpolatingNurbsCmdMode : AbstractSketchGeometryMultiPointCollectionCmdMode<CreateMeshInterpolatingNurbsCmd>
    {
        CreateMeshInterpolatingNurbsCmd createSketchInterpolatingNurbsCommand { get { return CurrentCommand; } }

        public VPGACreateMeshInterpolatingNurbsCmdMode()
        {
            // Two clicked points are the fewest this mode treats as a curve; the send methods
            // check the same count themselves.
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
            // Only a mesh-interpolate edge can be edited here; any other node reaches
            // IwAssert.Fails and returns without creating a command.
            IwMeshInterpolateEdge referenceEdge = sketchEdge as IwMeshInterpolateEdge;
            if (referenceEdge == null)
            {
                IwAssert.Fails();
                return;
            }
            // The new command refers to the picked edge and is handed to the command mode manager
            // together with this mode's type.
            CurrentCommand = new CreateMeshInterpolatingNurbsCmd(SketchExec, referenceEdge);
            SketchObject.CommandModeManager.PushCommandModeType(typeof(VPGACreateMeshInterpolatingNurbsCmdMode), CurrentCommand);
        }

        public override void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff)
                return;

            // A curve that is not editing an existing edge is undone and executed again, so its
            // geometry is rebuilt with the changed property; an edited edge only gets the redraw
            // below.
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

            // No preview is made while FirstTwoPointsAreTooClose reports the first two clicks as
            // too close.
            if (FirstTwoPointsAreTooClose())
                return;

            MakeTemporaryCommandActive();
            // Each preview replaces the command's vertex list with the whole current selection.
            createSketchInterpolatingNurbsCommand.VertexInfos = CreateInfoPointsFromSelectedPoints(true);

            base.SendTemporaryCommand();
        }

        public override void SendPermanentCommand(bool closingCurve)
        {
            if (m_selectedPoints.Size > 1)
            {
                IwTArray<IwSketchVertexCreationInfo> points = CreateInfoPointsFromSelectedPoints(false);
                // A new command on the real executor, separate from the preview, so the temporary
                // one can be undone on its own.
                CreateMeshInterpolatingNurbsCmd command = new CreateMeshInterpolatingNurbsCmd(SketchExec, points);

                command.Periodic = createSketchInterpolatingNurbsCommand.Periodic;
                command.CurveParameterization = createSketchInterpolatingNurbsCommand.CurveParameterization;

                command.Send();
                // It becomes CurrentCommand, so later property changes act on it and the next
                // permanent send copies its settings.
                CurrentCommand = command;

                // The preview is removed from the temporary stack now that the real curve is sent.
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
            // A placeholder is made only when no command is already set, so a command given by
            // StartCommandModeWithSubObject is kept.
            if (CurrentCommand == null)
            {
                // make an null temporary command to show up in temporary mode
                IwSketchVertexCreationInfo null_point = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);
                IwTArray<IwSketchVertexCreationInfo> pointList = new IwTArray<IwSketchVertexCreationInfo>();
                pointList.Add(null_point);
                // A one-point command on the temporary executor gives preview mode something to
                // hold before any click; its parameters come from the default table.
                CurrentCommand = new CreateMeshInterpolatingNurbsCmd(TempSketchExec, pointList);
                GlobalCore.LoadAllParametersFromDefaultTable(CurrentCommand);
            }
            PropertyChangeNotificationTurnedOff = false;
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // The last selected point is dropped before the rest is committed; with fewer than two
            // left, SendPermanentCommand sends nothing.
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
