/*
 * Builds a sketch polyline from clicked points. SendTemporaryCommand keeps a preview of all
 * selected points on the temporary executor. SendPermanentCommandIfNecessary either appends a copy
 * of the last point so the line continues, or, when the newest point lands on an earlier one,
 * commits the polyline and starts over from the first point. SendPermanentCommand sends a separate
 * command to the real executor and undoes the preview. EndMode commits whatever remains after
 * dropping the last selected point.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
    public class VPGACreateSketchPolyLineCmdMode : AbstractSketchGeometryMultiPointCollectionCmdMode<CreateSketchPolyLineCmd>
    {
        CreateSketchPolyLineCmd createSketchPolyLineCommand { get { return CurrentCommand; } }

        public VPGACreateSketchPolyLineCmdMode()
        {
            zeroSelectedPointsPrompt = "Create LinePrimitives:\nClick to draw first point";
            oneSelectedPointsPrompt = "Create LinePrimitives:\nClick to draw rest of the points";
            twoSelectedPointsPrompt = "Create LinePrimitives:\nClick to draw rest of the points";
            moreThanTwoSelectedPointsPrompt = "Create LinePrimitives:\nClick to draw rest of the points. Right click to end. ";

            // Two points make the shortest polyline; both send methods check this count
            // themselves.
            numPointsNeeded = 2;
        }

        public override string ToString()
        {
            return $"Create PolyLine:\n" +
                   "      Left Click to draw a series of connected points\n" +
                   "      Press Backspace to remove last vertex\n" +
                   "      Double Click to finish\n" +
                   "      Right Click to cancel";
        }

        public override void SendTemporaryCommand()
        {
            // Below two points there is nothing to preview.
            if (m_selectedPoints.Size < 2)
                return;

            MakeTemporaryCommandActive();
            // Each preview takes the whole current selection as its vertex list.
            createSketchPolyLineCommand.VertexInfos = CreateInfoPointsFromSelectedPoints(true);

            base.SendTemporaryCommand();
        }

        public override void SendPermanentCommand(bool closingCurve)
        {
            if (m_selectedPoints.Size > 1)
            {
                IwTArray<IwSketchVertexCreationInfo> points = CreateInfoPointsFromSelectedPoints(false);
                // The permanent polyline is a new command on the real executor; CurrentCommand
                // stays the preview command.
                CreateSketchPolyLineCmd command = new CreateSketchPolyLineCmd(SketchExec, points);

                command.Send();
                // The preview is undone so that only the sent polyline remains.
                TempSketchExec.Undo();
                base.SketchExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics);
                base.SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics);
            }
        }

        public override void SendPermanentCommandIfNecessary()
        {
            bool closingCurve = false;
            // Closing is only tested from three points on, so a two-point line cannot close onto
            // its own start.
            if (m_selectedPoints.Size > 2)
            {
                IwVector3d p = m_selectedPoints.LastElement.ClosestPointOnObject;
                // Every earlier point is compared with the newest one, and each one within
                // tolerance is snapped to it exactly, so the joined ends coincide.
                for (int i = 0; i < m_selectedPoints.Size - 1; i++)
                {
                    IwVector3d q = m_selectedPoints[i].ClosestPointOnObject;
                    // The tolerance is 1e-5 times q.MaxDimension; for example, with a MaxDimension
                    // of 100 the points must lie within 0.001.
                    if (q.DistanceBetween(p) < 1e-06 * q.MaxDimension * 10.0)
                    {
                        closingCurve = true;
                        m_selectedPoints[i].ClosestPointOnObject = p;
                    }
                }
            }
            if (closingCurve)
            {
                SendPermanentCommand(closingCurve);

                // After closing, only the first selected point is kept and the mouse state is
                // reset.
                m_selectedPoints.SetSize(1);
                Global.RepaintAllViews();
                MouseIsDown = false;
                return;
            }

            int num = m_selectedPoints.Size;
            // Otherwise a copy of the last point is appended, starting the next vertex at the last
            // one's position.
            m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[num - 1]));
            Global.RepaintAllViews();
            MouseIsDown = false;
        }

#region CommandModeBase
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            base.BeginMode(null);
            // The one-point placeholder on the temporary executor gives preview mode a command
            // before the first click; no parameter defaults are loaded here.
            if (CurrentCommand == null)
            {
                // make an null temporary command to show up in temporary mode
                IwSketchVertexCreationInfo null_point = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);
                IwTArray<IwSketchVertexCreationInfo> pointList = new IwTArray<IwSketchVertexCreationInfo>();
                pointList.Add(null_point);
                CurrentCommand = new CreateSketchPolyLineCmd(TempSketchExec, pointList);
            }
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // The last selected point is removed before the rest is committed; with fewer than two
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
