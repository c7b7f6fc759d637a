/*
 * Builds a sketch circle from a centre click and a radius click, previewing it on the temporary
 * executor through one reusable CreateSketchCircleCmd. SendTemporaryCommand sets the radius from
 * the distance between the two points with notifications off. A typed number or a CircleRadius
 * edit goes through AdjustRadius, which moves the radius point along its current direction and
 * commits through the base SendPermanentCommandIfNecessary. CreateDimension is raised around those
 * edits, and CreateNewCommand copies it into the permanent command, so circles sized by value
 * carry a dimension.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// VPGACreateSketchCircleCmdMode is used to create sketch circles
    /// </summary>
    public class VPGACreateSketchCircleCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchCircleCmd>
    {


        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public VPGACreateSketchCircleCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Circle:\nClick Center Point of Circle";
            oneSelectedPointsPrompt = "Create Circle:\nClick Radius of Circle";
            // Two clicks complete a circle: the centre first, then a point on the rim.
            numPointsNeeded = 2;
        }

        #endregion

        #region Inherited Methods

        /// <summary>
        /// Sets the circle diameter from a typed value, then adjusts the radius.
        /// </summary>
        /// <param name="keyboardString">Keyboard information sent</param>
        /// <returns>Status of the keyboard entry</returns>
        public override IwStatus SendKeyboardString(string keyboardString)
        {
            double dbl;
            // Text that does not parse as a number is ignored, yet the call still reports success.
            if (ConvertStringToDoubleValue(keyboardString, out dbl) != IwParameterStatus.Success)
                return IwStatus.Success;
            keyboardString = null;
            PropertyChangeNotificationTurnedOff = true;
            CreateDimension = true;
            try
            {
                // Typed input is a diameter: entering 10 sets radius 5 before the radius point is
                // moved.
                CircleRadius = new Distance(dbl / 2.0);
                AdjustRadius(true);
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }
            CreateDimension = false;
            return IwStatus.Success;
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport);
            // The label is drawn while a second point is being placed or a permanent command is
            // active, and shows twice the radius: radius 2.5 displays 5.
            if (SelectedPoints.Size == 2 || ActivePermanentCommand != null)
            {
                string n = (2.0 * CircleRadius).ToString();
                DrawKeyboardNearCursor(n, "Diameter= ");
            }
        }
        #endregion

        #region IwProperty Accessors

        /// <summary>
        /// Determines the radius of the circle to be created.
        /// </summary>

        public Distance CircleRadius
        {
            get
            {
                return CurrentCommand.CircleRadius;
            }
            set
            {
                CurrentCommand.CircleRadius = value;
                return;
            }
        }

        #endregion

        #region Event Methods

        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff)
                return;
            if (CurrentCommand == null)
                return;

            // With only the centre selected, and no permanent command active, a copy of it is
            // appended so index 1 exists when AdjustRadius updates the selected radius point.
            if (SelectedPoints.Size == 1 && ActivePermanentCommand == null)
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));

            if (propChangeArg.PropertyName == "CircleRadius")
            {
                // Only CircleRadius edits resize the circle; the dimension flag is raised just for
                // that adjustment.
                CreateDimension = true;
                AdjustRadius(false);
                CreateDimension = false;
            }
  
        }

        public void AdjustRadius(bool skipExecUndo)
        {
            // Keeps the direction from the centre to the radius point and replaces only the
            // length: centre (0,0), radius point (3,4) and radius 10 give unit (0.6,0.8) and a new
            // point (6,8).
            IwVector3d origin = CurrentCommand.CenterPoint.Point;

            IwVector3d vert = CurrentCommand.RadiusPoint.Point - origin;
            // A radius point on the centre leaves a zero vector, so the new point stays at the
            // centre whatever the radius.
            if (vert.Length() > 1.0e-12)
                vert.Unitize();

            IwVector3d newVert = origin + (CircleRadius.DistanceInUnits * vert);

            CurrentCommand.RadiusPoint.Point = newVert;
            UpdateSelectedPointFromInfoPoint(1, CurrentCommand.RadiusPoint);


            CurrentCommand.UpdateCommandIfInvalid();
            SketchObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
            // While a permanent command is active only the preview is updated; otherwise the moved
            // radius point is committed as a new circle.
            if (ActivePermanentCommand == null)
            {
                UpdateSelectedPointFromInfoPoint(1, CurrentCommand.RadiusPoint);
                SendPermanentCommandIfNecessary();
            }

        }
        #endregion

        public override string ToString()
        {
            return String.Format
            (
@"Create Circle:
    Click to place OnVertex
    Press Backspace to remove last vertex
    Right Click to end");
        }

        #region Command Methods

        public override void SendTemporaryCommand()
        {
            if (m_selectedPoints.Size < 2)
                return;
            // A radius point on the centre would give a zero radius, so no preview is made.
            if (FirstTwoPointsAreTooClose())
                return;
            MakeTemporaryCommandActive();

            IwTArray<IwSketchVertexCreationInfo> info = CreateInfoPointsFromSelectedPoints(true);
            
            CurrentCommand.CenterPoint = info[0];
            CurrentCommand.RadiusPoint = info[1];
            // Notifications are off so setting the radius here does not trigger AdjustRadius
            // through OnCommandPropChange.
            PropertyChangeNotificationTurnedOff = true;
            try
            {
               CircleRadius = new Distance(info[0].Point.DistanceBetween(info[1].Point));
            }
            finally { PropertyChangeNotificationTurnedOff = false; }

            base.SendTemporaryCommand();

           
        }

        /// <summary>
        /// Creates the permanent command from the selected points
        /// </summary>
        /// <returns>The new command</returns>
        public override CreateSketchCircleCmd CreateNewCommand()
        {
            // The permanent circle goes to the real sketch executor, is built from the selected
            // points, and takes the radius currently held by the preview command.
            CreateSketchCircleCmd newCommand = new CreateSketchCircleCmd(SketchExec, CreateInfoPointsFromSelectedPoints(false));
            newCommand.CreateCircleDimension = CreateDimension;
            newCommand.CircleRadius = this.CurrentCommand.CircleRadius;
            newCommand.CreateCircleDimension = CreateDimension;
            return newCommand;
}
#endregion

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Checks view settings and makes temporary command active
            base.BeginMode(null);


            // The preview command is created once, with no points, and reused across later
            // BeginMode calls.
            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchCircleCmd(TempSketchExec, null);
            }
        }
    }
}
