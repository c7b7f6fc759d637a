/*
 * Holds two sketch-drawing modes built on one point-collection base: a corner rectangle from two
 * clicks and a centre-point arc from three. Each mode keeps a preview command on TempSketchExec in
 * CurrentCommand and fills it from m_selectedPoints in SendTemporaryCommand. In
 * SendPermanentCommandIfNecessary each builds a new command for SketchExec and sends it, then
 * trims the selection to its first point and rolls the preview sketch back. Typed or edited sizes
 * (BoxWidth, BoxHeight, ArcRadius) move the free corner or the arc ends and send again. BeginMode
 * has to run before anything that reads CurrentCommand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Teltazo;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGATopLevelObjects;
using Global = Teltazo.VPGATopLevelObjects.Global; //enables easier use of classname for its static functions.


namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Rectangle mode: two corner clicks define the rectangle. After it is sent the first corner
    /// stays selected, and width or height edits resize it by moving the second corner.
    /// </summary>
    public class VPGACreateSketchCornerRectangleCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchCornerRectangleCmd>
    {
        public CreateSketchCornerRectangleCmd createSketchCornerRectangleCmd
        {
            get { return CurrentCommand; }
        }

        // True once a rectangle has been committed from the current first corner.
        bool m_rectangleCommitted;

        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff) return;
            if (CurrentCommand == null) return;
     
            // With only the first corner placed, a copy of it becomes the second corner, so the
            // resize code has two selected points to update and the send step sees two.
            if( m_selectedPoints.Size == 1 )
            {
                IwSelectedPoint selectedPoint = new IwSelectedPoint(m_selectedPoints[0]);
                m_selectedPoints.Add(selectedPoint);
            }

            // Property names are matched as strings, and any other property change is ignored.
            if ( propChangeArg.PropertyName == "BoxWidth")
                AdjustWidth();
            else if (propChangeArg.PropertyName == "BoxHeight")
                AdjustHeight();
        }

        public override void  MouseMove(object sender, IwMouseData mData)
        {
 	        // Axis snapping stays on only while the first corner is being placed.
 	        if( m_selectedPoints.Size > 1 )
                TurnOffAxisSnapping();
            else
                TurnOnAxisSnapping();

            base.MouseMove(sender, mData);

        }

        /// <summary>
        /// Keeps the end corner on the same side of the start corner. For start x 2, end x -3 and
        /// width 4, the difference -5 gives sign -1, so the new end x is -4 + 2 = -2. A zero
        /// difference counts as negative.
        /// </summary>
        private void AdjustWidth()
        {
            double width = BoxWidth.DistanceInUnits;

            double sign;

            if ((createSketchCornerRectangleCmd.EndPoint.Point - 
                createSketchCornerRectangleCmd.StartPoint.Point).x > 0)
                sign = 1;
            else
                sign = -1;

            IwVector3d newEndPoint = createSketchCornerRectangleCmd.EndPoint.Point;
            newEndPoint.x = (width * sign) + createSketchCornerRectangleCmd.StartPoint.Point.x;

            CreateSketchCornerRectangleCmd command = CurrentCommand;
            if (command != null)
            {
                command.EndPoint.Point = newEndPoint;
                command.UpdateCommandIfInvalid();
                // The rectangle already committed from this first corner, if any, is undone
                // before the rectangle is recommitted with the edited corners.
                if (m_rectangleCommitted)
                    SketchExec.Undo(CommandStack.StackChangeType.MoveBack);
                // Both selected points are refreshed from the command before sending, so the
                // rectangle that is sent again uses the edited corner.
                UpdateSelectedPointFromInfoPoint(0, command.StartPoint);
                UpdateSelectedPointFromInfoPoint(1, command.EndPoint);
                SendPermanentCommandIfNecessary();
            }
         }
        private void AdjustHeight()
        {
            // The same scheme as AdjustWidth, applied to y: the end corner's y is moved to height
            // units from the start, on the side it already lies.
            double height = BoxHeight.DistanceInUnits;

            double sign;

            if ((createSketchCornerRectangleCmd.EndPoint.Point -
                createSketchCornerRectangleCmd.StartPoint.Point).y > 0)
                sign = 1;
            else
                sign = -1;

            IwVector3d newEndPoint = createSketchCornerRectangleCmd.EndPoint.Point;
            newEndPoint.y = (height * sign) + createSketchCornerRectangleCmd.StartPoint.Point.y;

            CreateSketchCornerRectangleCmd command = CurrentCommand;
            if (command != null)
            {
                command.EndPoint.Point = newEndPoint;
                command.UpdateCommandIfInvalid();
                // As in AdjustWidth, an earlier commit is undone first, so editing produces one
                // rectangle rather than a second.
                if (m_rectangleCommitted)
                    SketchExec.Undo(CommandStack.StackChangeType.MoveBack);
                UpdateSelectedPointFromInfoPoint(0, command.StartPoint);
                UpdateSelectedPointFromInfoPoint(1, command.EndPoint);
                SendPermanentCommandIfNecessary();
            }
        }

        public VPGACreateSketchCornerRectangleCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Rectangle:\n" +
                                          "Click First Corner of Rectangle";

            oneSelectedPointsPrompt = "Create Rectangle:\n" +
                                         "Click SecondCorner of Rectangle";

            // The rectangle needs two points, and self-snapping stays off for this mode.
            numPointsNeeded = 2;
            SelfSnappingEnabled = false;
        }

        public Distance BoxWidth
        {
            get { return createSketchCornerRectangleCmd.BoxWidth; }
            set { createSketchCornerRectangleCmd.BoxWidth = value; }
        }

        public Distance BoxHeight
        {
            get { return createSketchCornerRectangleCmd.BoxHeight; }
            set { createSketchCornerRectangleCmd.BoxHeight = value; }
        }

        public override string ToString()
        {
            return string.Format("Create a Box:\n" +
                                       "    First click sets one corner\n" +
                                       "    Second click sets the other corners\n" +
                                       "    Shift Removes DependentConstraints\n" +
                                       "    Right Click to end");
        }

        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        public override bool IsStickyCommand()
        {
            return true;
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            base.BeginMode(null);
            // Cleared so that a size edit early in a new session does not undo a rectangle from an
            // earlier one.
            m_rectangleCommitted = false;

            if (CurrentCommand == null)
            {
                IwVector3d startPoint = new IwVector3d();
                Guid vertId = new Guid();
                var info = new IwSketchVertexCreationInfo(startPoint, vertId, TopologyType.Unknown);
                CurrentCommand = new CreateSketchCornerRectangleCmd(TempSketchExec);
            }
        }

        public override void SendTemporaryCommand()
        {
            // Nothing previews until both corners exist and are far enough apart.
            if (m_selectedPoints.Size < 2)
                return;

            if (FirstTwoPointsAreTooClose())
                return;

            MakeTemporaryCommandActive();

            IwTArray<IwSketchVertexCreationInfo> infoPoints =
                CreateInfoPointsFromSelectedPoints(true);

            createSketchCornerRectangleCmd.StartPoint = infoPoints[0];
            createSketchCornerRectangleCmd.EndPoint = infoPoints[1];

            // Notifications are off while BoxWidth and BoxHeight are set, so OnCommandPropChange
            // does not run AdjustWidth or AdjustHeight in response.
            PropertyChangeNotificationTurnedOff = true;

            try
            {
                // Width and height are absolute values with no direction; AdjustWidth and
                // AdjustHeight recover the direction from the corner positions. Corners (1,5) and
                // (4,1) give width 3 and height 4.
                Distance boxWidth =
                    new Distance(Math.Abs(infoPoints[0].Point.x - infoPoints[1].Point.x));

                Distance boxHeight =
                    new Distance(Math.Abs(infoPoints[0].Point.y - infoPoints[1].Point.y));

                BoxWidth = boxWidth;
                BoxHeight = boxHeight;

            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }

            base.SendTemporaryCommand();
        }

        public override void SendPermanentCommandIfNecessary()
        {
            // With two corners, a new rectangle is built for SketchExec from non-preview info
            // points and sent. m_rectangleCommitted is set so later size edits undo it first. Then
            // only the first corner stays selected and the preview sketch goes back one step.
            if (m_selectedPoints.Size == 2)
            {
                IwTArray<IwSketchVertexCreationInfo> infoPoints =
                               CreateInfoPointsFromSelectedPoints(false);

                CreateSketchCornerRectangleCmd cmd =
                    new CreateSketchCornerRectangleCmd(SketchExec, infoPoints);

                // Holding Shift when the rectangle is sent sets RemoveConstraints on it.
                if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
                    cmd.RemoveConstraints = true;

                cmd.Send();
                m_rectangleCommitted = true;

                SketchExec.Invalidate(ValidationTypes.SketchConstraints);
                SketchObject.Invalidate(ValidationTypes.SketchConstraints);

                // The first corner stays selected, so the next click draws a new rectangle from
                // the same corner.
                m_selectedPoints.SetSize(1);

                TempSketchExec.Undo(CommandStack.StackChangeType.MoveBack);

                Global.RepaintAllViews();

                MouseIsDown = false;
            }
            else if (m_selectedPoints.Size == 1)
            {
                // With one corner nothing is sent: the corner is duplicated to make a second
                // point, and the commit flag is cleared.
                m_rectangleCommitted = false;
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));

                Global.RepaintAllViews();

                MouseIsDown = false;
            }
            else
            {
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
        }
    }

    /// <summary>
    /// Arc mode with the centre as selected point 0, then start and end. A typed radius slides
    /// start and end along their rays from the centre.
    /// </summary>
    public class VPGACreateSketchCenterpointArcCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchCenterPointArcCmd>
    {
        private CreateSketchCenterPointArcCmd createSketchCenterpointArcCmd
        {
            get { return CurrentCommand; }
        }

        public VPGACreateSketchCenterpointArcCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Arc:\n" +
                                       "Click First Point of Arc";

            oneSelectedPointsPrompt = "Create Arc:\n" +
                                       "Click Center of Arc";

            oneSelectedPointsPrompt = "Create Arc:\n" +
                                       "Click Second Point of Arc";

            numPointsNeeded = 3;
        }

        public Distance ArcRadius
        {
            get { return CurrentCommand.ArcRadius; }
            set { CurrentCommand.ArcRadius = value; }
        }

        /// <summary>
        /// Builds the arc for SketchExec from the selected points with the current dimension flag,
        /// and records it as ActivePermanentCommand.
        /// </summary>
        public override CreateSketchCenterPointArcCmd CreateNewCommand()
        {
            CreateSketchCenterPointArcCmd cmd = new
             CreateSketchCenterPointArcCmd(SketchExec, CreateInfoPointsFromSelectedPoints(false));

            cmd.CreateArcDimension = CreateDimension;

            ActivePermanentCommand = cmd;

            return cmd;
        }

        public void AdjustRadius(bool skipExecUndo)
        {
            // Moves start and end to the typed radius along their directions from the centre, so
            // the arc's angle is unchanged. For centre (0,0), start (3,4) and radius 10, the
            // direction (0.6,0.8) gives a new start of (6,8). A start within 1e-12 of the centre
            // leaves everything as it was.
            IwVector3d centerPoint = CurrentCommand.CenterPoint.Point;
            IwVector3d startPoint = CurrentCommand.StartPoint.Point;
            IwVector3d endPoint = CurrentCommand.EndPoint.Point;

            IwVector3d normalStart, normalEnd;

            normalStart = startPoint - centerPoint;

            if (normalStart.Length() > 1e-12)
                normalStart.Unitize();
            else
                return;

            normalEnd = endPoint - centerPoint;

            if (normalEnd.Length() > 1e-12)
                normalEnd.Unitize();

            IwVector3d newStartPoint = centerPoint + (ArcRadius.DistanceInUnits * normalStart);
            IwVector3d newEndPoint = centerPoint + (ArcRadius.DistanceInUnits * normalEnd);

            CurrentCommand.StartPoint.Point = newStartPoint;
            CurrentCommand.EndPoint.Point = newEndPoint;

            // Indices 1 and 2 are start and end, following SendTemporaryCommand's order of centre,
            // start, end.
            UpdateSelectedPointFromInfoPoint(1, CurrentCommand.StartPoint);
            UpdateSelectedPointFromInfoPoint(2, CurrentCommand.EndPoint);

            if (CurrentCommand == ActivePermanentCommand)
                CurrentCommand.CreateArcDimension = true;

            createSketchCenterpointArcCmd.UpdateCommandIfInvalid();

            SketchObject.Invalidate(ValidationTypes.SketchConstraints);

            Global.RepaintAllViews();

            // If no arc has been sent yet, the resized arc is sent here with a dimension.
            if (ActivePermanentCommand == null)
            {
                UpdateSelectedPointFromInfoPoint(1, CurrentCommand.StartPoint);
                UpdateSelectedPointFromInfoPoint(2, CurrentCommand.EndPoint);
                CreateDimension = true;
                SendPermanentCommandIfNecessary();
                CreateDimension = false;
            }
        }

        public override IwStatus SendKeyboardString(string keyboardString)
        {
            double dValue;

            if (ConvertStringToDoubleValue(keyboardString, out dValue) != IwParameterStatus.Success)
                return IwStatus.Error;

            keyboardString = null;

            PropertyChangeNotificationTurnedOff = true;
            // CreateDimension is on while the arc is adjusted, so an arc sent from AdjustRadius
            // gets a radius dimension; it is cleared afterwards.
            CreateDimension = true;

            try
            {
                ArcRadius = new Distance(dValue);
                AdjustRadius(true);
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }

            CreateDimension = false;

            return IwStatus.IW_SUCCESS;
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport);

            if ((SelectedPoints.Size == 3) ||
                (ActivePermanentCommand != null))
            {
                DrawKeyboardNearCursor(ArcRadius.ToString(), "Radius= ");
            }
        }

        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null) return;

            if (PropertyChangeNotificationTurnedOff)
                return;

            // With only the centre placed, two copies of it are added so the selection holds the
            // three points an arc needs.
            if( m_selectedPoints.Size == 1 )
            {
                IwSelectedPoint point = new IwSelectedPoint(m_selectedPoints[0]);
                m_selectedPoints.Add(point);
                point = new IwSelectedPoint(m_selectedPoints[1]);
                m_selectedPoints.Add(point);
            }
        }

        public override string ToString()
        {
            return string.Format("Create Center Point Arc:\n" +
                                "    Click to place Center, then Start and EndIndex PointPrimitives\n" +
                                "    Press Backspace to remove last vertex\n" +
                                "    Right Click to end");
        }

        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == numPointsNeeded)
            {
                // Copies the preview's orientation onto the new arc before sending it. The sent
                // arc then becomes both ActivePermanentCommand and CurrentCommand, so later radius
                // edits change that arc and add its dimension, and the preview is kept as
                // InactiveTemporaryCommand.
                CreateSketchCenterPointArcCmd command = CreateNewCommand();

                if (CurrentCommand != null)
                {
                    command.ReverseOrientation = CurrentCommand.ReverseOrientation;
                }

                command.Send();

                InactiveTemporaryCommand = CurrentCommand;
                ActivePermanentCommand = command;
                CurrentCommand = command;

                SketchObject.Invalidate(ValidationTypes.SketchConstraints);
                // Only the centre stays selected, so the next arc starts from the same centre.
                m_selectedPoints.SetSize(1);
                TempSketchExec.Undo(CommandStack.StackChangeType.MoveBack);
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
            else if (m_selectedPoints.Size > 0)
            {
                // With one or two points, a copy of the first point is appended and nothing is
                // sent.
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
            else
            {
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
        }

        public override void SendTemporaryCommand()
        {
            if (m_selectedPoints.Size > 1)
                MakeTemporaryCommandActive();

            // Coincident first two points stop the update at two points; the arc itself is filled
            // only once three points exist.
            if (m_selectedPoints.Size == 2)
            {
                if( FirstTwoPointsAreTooClose() )
                    return;
            }

            if (m_selectedPoints.Size < 3)
                return;

            IwTArray<IwSketchVertexCreationInfo> infoPoints =
                CreateInfoPointsFromSelectedPoints(true);

            createSketchCenterpointArcCmd.CenterPoint = infoPoints[0];
            createSketchCenterpointArcCmd.StartPoint = infoPoints[1];
            createSketchCenterpointArcCmd.EndPoint = infoPoints[2];

            PropertyChangeNotificationTurnedOff = true;

            base.SendTemporaryCommand();
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            base.BeginMode(null);

            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchCenterPointArcCmd(TempSketchExec);
                // The preview's dimension flag is taken from CreateDimension when the preview is
                // created.
                CurrentCommand.CreateArcDimension = CreateDimension;
            }
        }
    }
}
