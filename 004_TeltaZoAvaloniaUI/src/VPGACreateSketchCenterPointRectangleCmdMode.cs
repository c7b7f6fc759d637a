/*
 * Builds a sketch rectangle from two clicks, a centre and then a corner. Once two points are
 * selected, SendTemporaryCommand fills a reusable preview command on the temporary executor and
 * derives BoxWidth and BoxHeight from them. SendPermanentCommandIfNecessary then sends a fresh
 * command to the sketch executor, sets m_rectangleCommitted, undoes the preview and trims the
 * selection back to the centre. Typing a new width or height reaches OnCommandPropChange, which
 * moves the corner. It undoes the rectangle already committed from that centre and commits a
 * replacement, so each edit replaces the last rectangle instead of adding one.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch; 
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

using System;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// VPGACreateSketchCenterPointRectangleCmdMode is used to create sketch rectangles from a center and a corner
    /// </summary>
    public class VPGACreateSketchCenterPointRectangleCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchCenterPointRectangleCmd>
    {
        /// <summary>
        /// Alias for the preview command that the base class holds in CurrentCommand.
        /// </summary>
        public CreateSketchCenterPointRectangleCmd createSketchRectangleCommand => CurrentCommand; 

        // True once a rectangle has been committed from the current centre.
        bool m_rectangleCommitted;

        /// <summary>
        /// OnCommandPropChange is called when a property of the current command has changed
        /// </summary>
        /// <param name="sender">Object that raised the change.</param>
        /// <param name="propChangeArg">Name of the changed property</param>
        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null)
                return;

            if (PropertyChangeNotificationTurnedOff)
                return;
            // With only the centre selected, a copy of it is appended so that index 1 exists for
            // UpdateSelectedPointFromInfoPoint(1, ...) in the adjust methods.
            if (m_selectedPoints.Size == 1)
            {
                IwSelectedPoint newPoint = new IwSelectedPoint(m_selectedPoints[0]);
                
                m_selectedPoints.Add(newPoint);

            }
            // Only BoxWidth and BoxHeight edits move the corner; any other property falls through
            // to the trim and repaint below.
            if (propChangeArg.PropertyName == "BoxWidth")
            {
                AdjustWidth();
            }
            else if (propChangeArg.PropertyName == "BoxHeight")
            {

                AdjustHeight();
            }
            // The selection is cut back to the centre whichever branch ran, so the next click
            // again places a corner from the same centre.
            m_selectedPoints.SetSize(1);
            SketchObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        void AdjustWidth()
        {
            // The corner sits half a box from the centre: BoxWidth 10 with centre x 2 gives corner
            // x 7, while the corner's y is left unchanged.
            double delta = BoxWidth.DistanceInUnits / 2.0;
            IwVector3d newCorner = createSketchRectangleCommand.CornerPoint.Point;
            newCorner.x = delta + createSketchRectangleCommand.CenterPoint.Point.x;
            CreateSketchCenterPointRectangleCmd cmd = CurrentCommand;
            if (cmd != null)
            {
                cmd.CornerPoint.Point = newCorner;
                cmd.UpdateCommandIfInvalid();
                // The rectangle already committed from this centre, if any, is undone before the
                // rectangle is recommitted with the edited corner.
                if (m_rectangleCommitted)
                    SketchExec.Undo();
                // The edited corner is written back into selected point 1, because the permanent
                // command is built from the selected points and not from this preview command.
                UpdateSelectedPointFromInfoPoint(1, cmd.CornerPoint);
                // With two selected points this sends the replacement rectangle and sets
                // m_rectangleCommitted again.
                SendPermanentCommandIfNecessary();
            }
        }

        void AdjustHeight()
        {
            // Same as AdjustWidth but along y: BoxHeight 6 with centre y 1 gives corner y 4.
            double delta = BoxHeight.DistanceInUnits / 2.0;
            IwVector3d newCorner = createSketchRectangleCommand.CornerPoint.Point;
            newCorner.y = delta + createSketchRectangleCommand.CenterPoint.Point.y;
            CreateSketchCenterPointRectangleCmd cmd = CurrentCommand;
            if (cmd != null)
            {
                cmd.CornerPoint.Point = newCorner;
                cmd.UpdateCommandIfInvalid();
                // Undoes the previous commit from this centre before recommitting, so only one
                // rectangle remains.
                if (m_rectangleCommitted)
                    SketchExec.Undo();
                UpdateSelectedPointFromInfoPoint(1, cmd.CornerPoint);
                SendPermanentCommandIfNecessary();
            }
        }

        public VPGACreateSketchCenterPointRectangleCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Rectangle:\nClick Center of Rectangle";
            oneSelectedPointsPrompt = "Create Rectangle:\nClick Corner of Rectangle";
            // Two clicks complete a rectangle: the prompts above cover zero and one selected
            // points.
            numPointsNeeded = 2;

  
            // Default to when command mode is created because cmdmode is created once on startup
            SelfSnappingEnabled = false;
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
     
            // Axis snapping stays on while the centre or first corner is being placed and is
            // turned off once a corner is being dragged from a two-point selection.
            if (m_selectedPoints.Size > 1)
            {
                TurnOffAxisSnapping();
            }
            else
            {
                TurnOnAxisSnapping();
            }

            base.MouseMove(sender, mData);
        }


        public Distance BoxWidth
        {
            get
            {
                return createSketchRectangleCommand.BoxWidth;
            }
            set
            {
                createSketchRectangleCommand.BoxWidth = value;
                return;
            }
        }

        public Distance BoxHeight
        {
            get
            {
                return createSketchRectangleCommand.BoxHeight;
            }
            set
            {
                createSketchRectangleCommand.BoxHeight = value;
                return;
            }
        }

        public override string ToString()
        {
            return String.Format
            (
@"Create a Box:
    First click sets the center
    Second click sets the corners
    Shift removes constraints
    Right Click to end");
        }

        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        public override bool IsStickyCommand()
        {
            return true;
        }

        #region Command Methods

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Checks view settings and makes temporary command active
            base.BeginMode(null);
            // A new mode session starts with nothing committed, so the first dimension edit cannot
            // undo a rectangle from an earlier session.
            m_rectangleCommitted = false;


            // The preview command is created once, on the temporary executor with no points, and
            // reused across later BeginMode calls.
            if (CurrentCommand == null)
            {
                new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);
                CurrentCommand = new CreateSketchCenterPointRectangleCmd(TempSketchExec, null);
            }
        }

        public override void SendTemporaryCommand()
        {
            if (m_selectedPoints.Size < 2)
                return;
            // Coincident centre and corner would give a zero-size rectangle, so no preview is
            // made.
            if (FirstTwoPointsAreTooClose())
                return;
            MakeTemporaryCommandActive();

            IwTArray<IwSketchVertexCreationInfo> info = CreateInfoPointsFromSelectedPoints(false);
            createSketchRectangleCommand.CenterPoint = info[0];
            createSketchRectangleCommand.CornerPoint = info[1];
            // Notifications are suppressed so these programmatic writes do not re-enter
            // OnCommandPropChange and move the corner.
            PropertyChangeNotificationTurnedOff = true;
            try
            {
                // Math.Abs lets the corner lie in any quadrant: centre (0,0) and corner (3,-2)
                // give width 6 and height 4.
                BoxWidth = new Distance(2.0 * Math.Abs(info[0].Point.x - info[1].Point.x));
                BoxHeight = new Distance(2.0 * Math.Abs(info[0].Point.y - info[1].Point.y));
            }
            finally { PropertyChangeNotificationTurnedOff = false; }

            base.SendTemporaryCommand();
        }

        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 2)
            {

                // The committed rectangle is a new command on the real sketch executor, built from
                // the selected points rather than from the preview command.
                CreateSketchCenterPointRectangleCmd cmd = new CreateSketchCenterPointRectangleCmd(SketchExec, CreateInfoPointsFromSelectedPoints(false));

              
                // Holding Shift at commit time creates the rectangle without constraints.
                if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
                    cmd.RemoveConstraints = true;
                cmd.Send();
                m_rectangleCommitted = true;
                SketchExec.Invalidate(ValidationTypes.All);
                SketchObject.Invalidate(ValidationTypes.All);
                // The preview is undone only after the real rectangle is sent, so the shape stays
                // visible between the two steps.
                TempSketchExec.Undo();
                m_selectedPoints.SetSize(1);
               
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
            else
            {
                // A single selected point is a freshly clicked centre: nothing has been committed
                // from it yet, and a copy of it becomes the moving corner.
                if (m_selectedPoints.Size == 1)
                {
                    m_rectangleCommitted = false;
                    m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
                }


                Global.RepaintAllViews();
                MouseIsDown = false;
            }
        }
    }
    #endregion
}
