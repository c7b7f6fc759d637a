/*
 * Drives interactive creation of a sketch arc from a center, a start point and an end point.
 * Picked points collect in m_selectedPoints. SendTemporaryCommand maps them into sketch
 * coordinates, loads them into one preview command held by a temporary executive, and derives the
 * radius and angle shown in the property grid. Grid edits to radius or angle come back through
 * OnCommandPropChange, which moves the start point through AdjustRadius or the end point through
 * AdjustAngle. SendPermanentCommandIfNecessary copies the preview into a new command on the real
 * executive once three points exist. BeginMode must run first, because it creates the temporary
 * executive and the preview command.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;
using System.Drawing;

namespace Teltazo.CoreSketch
{
    /// <summary>
    /// This class manages the Create Sketch Center Point Arc Mode
    /// </summary>
    public class VPGACreateSketchCenterpointArcCmdMode : VPGACreateSketchBaseCmdMode
    {
        /// <summary>
        /// Preview command. It lives on the temporary executive created in BeginMode, not on the
        /// sketch being edited.
        /// </summary>
        private CreateSketchCenterPointArcCmd createSketchCenterpointArcCmd;
        public override AbstractSketchingCmd CurrentCommand
        { 
            get
            {
                return createSketchCenterpointArcCmd;
            }
            set
            {
                // A value of any other type is stored as null and gets no property-change handler.
                createSketchCenterpointArcCmd = value as CreateSketchCenterPointArcCmd;
                if (createSketchCenterpointArcCmd != null)
                {
                    createSketchCenterpointArcCmd.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public VPGACreateSketchCenterpointArcCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Arc:\nClick First Point of Arc";
            oneSelectedPointsPrompt = "Create Arc:\nClick Center of Arc";
            oneSelectedPointsPrompt = "Create Arc:\nClick Second Point of Arc";
            intData = new IwTArray<int>();
            doubleData = new IwTArray<double>();
            // Center, start and end: three picks complete an arc.
            numPointsNeeded = 3;
        }

        /// <summary>
        /// Radius shown in the property grid. Reads and writes go straight to the preview command,
        /// so BeginMode must have created it.
        /// </summary>
        public Distance ArcRadius
        {
            get
            {
                return createSketchCenterpointArcCmd.ArcRadius;

            }
            set
            {
                createSketchCenterpointArcCmd.ArcRadius = value;
            }
        }

        public double ArcAngle
        {
            get
            {
                return createSketchCenterpointArcCmd.ArcAngle;
            }
            set
            {
                // The angle is rounded to three decimals, so 45.12345 is stored as 45.123.
                createSketchCenterpointArcCmd.ArcAngle = Math.Round(value,3);
            }
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null)
            {
                return;
            }

            // SendTemporaryCommand sets this flag while it writes radius and angle itself, so its
            // own writes do not trigger AdjustRadius or AdjustAngle.
            if (PropertyChangeNotificationTurnedOff)
            {
                return;
            }
            // With only the first point picked, two copies are appended. The list then holds three
            // points, and SendPermanentCommandIfNecessary, called by the adjust methods, sees a
            // complete set.
            if(m_selectedPoints.Size == 1)
            {
                IwSelectedPoint point1 = new IwSelectedPoint(m_selectedPoints[0]);
                m_selectedPoints.Add(point1);
                // Copies index 1, which is itself the copy of index 0 just added.
                point1 = new IwSelectedPoint(m_selectedPoints[1]);
                m_selectedPoints.Add(point1);
            }
            if (propChangeArg.PropertyName == "ArcRadius")
            {
                AdjustRadius();
            }
            if(propChangeArg.PropertyName == "ArcAngle")
            {
                AdjustAngle();
            }
        }

        /// <summary>
        /// Keeps the start point's direction from the center and sets its distance to the grid
        /// radius. Example: center (0,0), start (3,4) and radius 10 give direction (0.6,0.8) and a
        /// new start of (6,8). If start and center nearly coincide, the difference is not
        /// normalized, so the start stays at about the center whatever the radius.
        /// </summary>
        public void AdjustRadius()
        {
            double radius = ArcRadius.DistanceInUnits;
            CreateSketchCenterPointArcCmd cmd = CurrentCommand as CreateSketchCenterPointArcCmd;
            IwVector3d diff = cmd.StartPoint - cmd.CenterPoint;
            if (diff.Length() > 1e-12)
            {
                diff.Unitize();
            }
            IwVector3d pointOnRadius = (diff * radius) + cmd.CenterPoint;

            if (cmd != null)
            {
                cmd.StartPoint = pointOnRadius;
                // Rebuilds the preview and undoes one step on the main executive. It then commits
                // a permanent arc if three points are selected.
                cmd.Update();
                SketchExec.Undo(CommandStack.StackChangeType.NORMAL);
                SendPermanentCommandIfNecessary();
            }

        }

        /// <summary>
        /// Places the end point at the grid angle from the start direction, rotated in the sketch's
        /// x-y plane about the center, at the grid radius. Example: center (1,1), start direction
        /// (1,0), angle 90 and radius 2 give rotated direction (0,1) and end (1,3).
        /// </summary>
        public void AdjustAngle()
        {
            double angle = IwMath.DegreesToRadians(ArcAngle);
            CreateSketchCenterPointArcCmd cmd = CurrentCommand as CreateSketchCenterPointArcCmd;
            IwVector3d diff = cmd.StartPoint - cmd.CenterPoint;
            if (diff.Length() > 1e-12)
            {
                diff.Unitize();
            }

            IwVector3d pointOnCircle = new IwVector3d(cmd.StartPoint);
            pointOnCircle.x = Math.Cos(angle) * diff.x - Math.Sin(angle) * diff.y;
            pointOnCircle.y = Math.Sin(angle) * diff.x + Math.Cos(angle) * diff.y;
            IwVector3d newEndPoint = cmd.CenterPoint + pointOnCircle * ArcRadius.DistanceInUnits;

            if (cmd != null)
            {
                cmd.EndPoint = newEndPoint;
                cmd.Update();
                SketchExec.Undo(CommandStack.StackChangeType.NORMAL);
                SendPermanentCommandIfNecessary();
            }
        }
        public override string ToString()
        {
            return string.Format("Create Center Point Arc:\n    Click to place Center, then Start and End Points\n    Press Backspace to remove last vertex\n    Right Click to end");
        }


        /// <summary>
        /// This entry point only refreshes the preview. Committing happens in
        /// SendPermanentCommandIfNecessary.
        /// </summary>
        public override void SendCommand()
        {
            SendTemporaryCommand();
        }
        public override void SendTemporaryCommand()
        {
            // Nothing is previewed until center, start and end are all present.
            if (m_selectedPoints.Size < 3)
            {
                return;
            }

            IwSelectedPoint centerPoint = m_selectedPoints[0];
            IwSelectedPoint startPoint = m_selectedPoints[1];
            IwSelectedPoint endPoint = m_selectedPoints[2];

            if (endPoint == null || startPoint == null || centerPoint == null)
            {
                IwAssert.Fails();
                return;
            }


            // If center and start are within 5 pixels (summed x and y offsets, e.g. 2+2), they
            // count as one click and no preview is made.
            int deltaScreenX = Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX);
            int deltaScreenY = Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY);

            if (deltaScreenX + deltaScreenY < 5)
            {
                return;
            }

            IwSketchVertex centerVert = centerPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex startVert = startPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex endVert = endPoint.subObjectHit as IwSketchVertex;

            // When the center snapped to a sketch vertex, start and end hits that are not vertices
            // are replaced by null.
            if (centerVert != null)
            {
                m_selectedPoints[0].subObjectHit = centerVert;
                m_selectedPoints[1].subObjectHit = startVert;
                m_selectedPoints[2].subObjectHit = endVert;
            }

            if (SketchExec.Sketch.GetConstructionCurve() != null)
            {
                intData = SketchExec.Sketch.GetConstructionCurve().LongData;
                doubleData = SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }

            // The inverted sketch plane maps picked world points into the sketch's own
            // coordinates.
            IwAxis2Placement sketchCoords = SketchExec.Sketch.m_sketchPlane.Invert();

            IwVector3d sketchCenterPoint = sketchCoords.TransformPoint(centerPoint.point);
            IwVector3d sketchStartPoint = sketchCoords.TransformPoint(startPoint.point);
            IwVector3d sketchEndPoint = sketchCoords.TransformPoint(endPoint.point);

            // -1 marks a point that is not tied to an existing vertex. The IDs are reset on each
            // pass so that an old snap does not carry over.
            createSketchCenterpointArcCmd.CenterVertexID = -1;
            createSketchCenterpointArcCmd.StartVertexID = -1;
            createSketchCenterpointArcCmd.EndVertexID = -1;

            if (centerVert != null)
            {
                createSketchCenterpointArcCmd.CenterVertexID = centerVert.UniqueId;
            }
            if (startVert != null)
            {
                createSketchCenterpointArcCmd.StartVertexID = startVert.UniqueId;
            }
            if (endVert != null)
            {
                createSketchCenterpointArcCmd.EndVertexID = endVert.UniqueId;
            }

            createSketchCenterpointArcCmd.CenterPoint = sketchCenterPoint;
            createSketchCenterpointArcCmd.StartPoint = sketchStartPoint;
            createSketchCenterpointArcCmd.EndPoint = sketchEndPoint;

            IwVector3d startVector = createSketchCenterpointArcCmd.StartPoint - createSketchCenterpointArcCmd.CenterPoint;
            IwVector3d endVector = createSketchCenterpointArcCmd.EndPoint - createSketchCenterpointArcCmd.CenterPoint;
                       
            // The try/finally makes sure notifications come back on even if computing radius or
            // angle throws.
            PropertyChangeNotificationTurnedOff = true;
            try
            {
                double magn = startVector.Length();
                ArcRadius = new Distance(magn);
                // Angle between the start and end rays as seen from the center, in degrees.
                ArcAngle = startVector.AngleBetweenInDegrees(endVector);
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }
            
            // On the first preview, the command is sent into the empty temporary executive. Later
            // passes undo and redo that same command with the points just assigned, then refresh
            // curves and mesh so the preview redraws.
            if (tempSketchExec.CommandStack.Commands.Count == 0)
            {
                CurrentCommand.Send();
                return;
            }

            tempSketchExec.Undo(CommandStack.StackChangeType.NORMAL);
            tempSketchExec.Redo(CommandStack.StackChangeType.NO_UNDO);
            tempSketchExec.Sketch.UpdateCurves(false);
            tempSketchExec.OnMeshModified(GeomOperationTypes.ALL);
        }

        /// <summary>
        /// Commits once three points exist. A new command on the real executive receives the
        /// preview's points and vertex IDs, and the selection shrinks to the first point, the
        /// center. With one or two points, the last point is duplicated instead.
        /// </summary>
        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 3)
            {
                IwSketchVertex centerVert = m_selectedPoints[0].subObjectHit as IwSketchVertex;
                IwSketchVertex startVert = m_selectedPoints[1].subObjectHit as IwSketchVertex;
                IwSketchVertex endVert = m_selectedPoints[2].subObjectHit as IwSketchVertex;

                int centerVertUnique = -1;
                int startVertUnique = -1;
                int endVertUnique = -1;


                if (centerVert != null)
                {
                    centerVertUnique = centerVert.UniqueId;
                }
                if (startVert != null)
                {
                    startVertUnique = startVert.UniqueId;
                }
                if (endVert != null)
                {
                    endVertUnique = endVert.UniqueId;
                }

                CreateSketchCenterPointArcCmd c = new CreateSketchCenterPointArcCmd(SketchExec, centerVertUnique, startVertUnique, endVertUnique, createSketchCenterpointArcCmd.CenterPoint, createSketchCenterpointArcCmd.StartPoint, createSketchCenterpointArcCmd.EndPoint);
                c.Send();
                SketchExec.Invalidate(ValidationTypes.ALL);
                SketchObject.Invalidate(ValidationTypes.ALL);
                m_selectedPoints.SetSize(1);
            }
            else if (m_selectedPoints.Size == 2)
                {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[1]));
            }
            else if (m_selectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }
            Global.RepaintAllViews();
            // Clears the mouse-down state in every branch, after the views repaint.
            MouseIsDown = false;

        }

        /// <summary>
        /// A fresh sketch sharing the real sketch's plane gives previews their own executive and
        /// command stack.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (SketchExec != null)
            {
                IwSketch sketch = new IwSketch();
                sketch.m_sketchPlane = SketchExec.Sketch.m_sketchPlane;
                tempSketchExec = new SketchExecutive(this, sketch);
            }

            // The preview command is created once, with empty points and no vertex IDs. The setter
            // hooks the property-change handler before the grid shows the command.
            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchCenterPointArcCmd(tempSketchExec, -1, -1, -1, new IwVector3d(), new IwVector3d(), new IwVector3d());
            }
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

    }
}
