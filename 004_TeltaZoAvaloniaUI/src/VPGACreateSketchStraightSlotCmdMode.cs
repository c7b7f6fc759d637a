/*
 * Creates a straight slot from three clicks: start, end, then a point whose distance from the
 * start-to-end line sets the height. The preview copies start and end into the shared
 * CreateSketchStraightSlotCmd and computes the height, or uses a default until the third click. It
 * then writes SlotWidth and SlotHeight back with change handling suppressed. Three points commit a
 * new command on the real sketch, set m_slotCommitted, undo the preview and trim the list to the
 * first point. A width or height edit from the property grid undoes the committed slot, when there
 * is one, and commits the adjusted slot in its place.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interactive SketchGeometry sketch straight slot mode to create a sketch straight slot.
    /// </summary>
    public class VPGACreateSketchStraightSlotCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchStraightSlotCmd>
    {
        //-----------------------------------------------------------------------------
        #region Properties

        CreateSketchStraightSlotCmd createSketchStraightSlotCmd
        {
            get
            {
                // This is a typed view of the inherited current command, which both the preview
                // and the width and height edits change.
                return CurrentCommand;
            }
        }

        // True once a slot has been committed from the current first point.
        bool m_slotCommitted;

        #endregion
        
        //-----------------------------------------------------------------------------
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public VPGACreateSketchStraightSlotCmdMode()
            : base()
        {
            zeroSelectedPointsPrompt = "Create Slot:\nClick First Point of Slot";
            oneSelectedPointsPrompt = "Create Slot:\nClick Second Point of Slot";
            twoSelectedPointsPrompt = "Create Slot:\nClick Height of Slot";
            numPointsNeeded = 3; // Start, end and height point of slot
        }

        #endregion
        
        //-----------------------------------------------------------------------------
        #region Public Methods

        public override void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null) return;

            // Return if we are in the middle of recreating the command.
            if (PropertyChangeNotificationTurnedOff) return;

            // After both adds, all three entries are copies of the first point. This brings the
            // count to 3, the count at which the adjust methods' commit fires.
            if (this.SelectedPoints.Size == 1)
            {
                // Need to hack in the second selected vertex.
                this.m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
                this.m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[1]));
            }

            if (propChangeArg.PropertyName == "SlotWidth")
            {
                AdjustWidth();
            }
            else if (propChangeArg.PropertyName == "SlotHeight")
            {
                AdjustHeight();
            }
            // The command is revalidated after any property change that got past the guards, not
            // only after width or height edits.
            CurrentCommand.UpdateCommandIfInvalid();
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            // Once start and end are placed, the third pick is the height point. Connecting lines
            // and snapping are turned off for it; before that, snapping stays on.
            if (m_selectedPoints.Size > 2)
            {
                this.DrawLinesBetweenPoints = false;
                this.TurnOffSnapping();
            }
            else
            {
                this.TurnOnSnapping();
            }
            base.MouseMove(sender, mData);
        }

        public void AdjustWidth() // Want to change width and height with out new points being created
        {
            // The end point is moved along the current start-to-end direction. Start (0,0) and end
            // (4,0) with a width of 10 put the end at (10,0).
            double desiredWidthInUnits = this.SlotWidth.DistanceInUnits;

            var slotCmdToAdjust = CurrentCommand;

            // Use cmd internal vector directly instead of creating new point
            IwVector3d dirVec = slotCmdToAdjust.EndPoint.Point - slotCmdToAdjust.StartPoint.Point;
            // A near-zero direction is left unnormalised, so the end stays almost on the start.
            if (dirVec.Length() > 1e-12) dirVec.Unitize();

            // Move end point to the desired width along the slot direction
            slotCmdToAdjust.EndPoint.Point = slotCmdToAdjust.StartPoint.Point + desiredWidthInUnits * dirVec;
            // The end point to commit follows the moved one.
            UpdateSelectedPointFromInfoPoint(1, slotCmdToAdjust.EndPoint);
            slotCmdToAdjust.UpdateCommandIfInvalid();

            // The slot already committed from this first point, if any, is undone before the
            // edited one is committed in its place.
            if (m_slotCommitted)
                this.SketchExec.Undo();
            this.SendPermanentCommandIfNecessary();
        }

        public void AdjustHeight()
        {
            double desiredHeightInUnits = this.SlotHeight.DistanceInUnits;

            var cmd = this.CurrentCommand;
            // The height goes straight onto the command, and the commit reads that same Height
            // value.
            cmd.Height = desiredHeightInUnits;
            cmd.UpdateCommandIfInvalid();

            if (m_slotCommitted)
                this.SketchExec.Undo();
            this.SendPermanentCommandIfNecessary();
        }

        public Distance SlotWidth
        {
            get { return this.createSketchStraightSlotCmd.SlotWidth; }
            set { this.createSketchStraightSlotCmd.SlotWidth = value; }
        }

        public Distance SlotHeight
        {
            get { return this.createSketchStraightSlotCmd.SlotHeight; }
            set { this.createSketchStraightSlotCmd.SlotHeight = value; }
        }

        public override String ToString()
        {
            return String.Format("Create Straight Slot:\n" +
                "    Click to place Start and EndIndex PointPrimitives, then determine height\n" +
                "    Shift removed constraints\n" +
                "    Right Click to end");
        }

        #region Create a CreateSketchStraightSlotCmd Command

        public override void SendTemporaryCommand()
        {
            // Add the first two points as vertices of the temporary sketch for self snapping
            if (m_selectedPoints.Size == 2)
            {
                SelfSnappingEnabled = true;
                if (TempSketchExec.Sketch.GetVertices().Size == 0)
                {
                    IwAxis2Placement placement = SketchExec.Sketch.SketchPlane.Invert();
                    IwSelectedPoint aPoint = m_selectedPoints[0];
                    IwSelectedPoint bPoint = m_selectedPoints[1];
                    IwVector3d start = placement.TransformPoint(aPoint.ClosestPointOnObject);
                    IwVector3d end = placement.TransformPoint(bPoint.ClosestPointOnObject);
                    new IwSketchVertex(base.TempSketchExec.Sketch).Point = start;
                    new IwSketchVertex(base.TempSketchExec.Sketch).Point = end;
                }
            }

            if (m_selectedPoints.Size < 1) return;

            this.MakeTemporaryCommandActive();
            // Self snapping is switched off right after MakeTemporaryCommandActive, so it is on
            // only across that call in the two-point case.
            SelfSnappingEnabled = false;

            if (m_selectedPoints.Size < 2) return;

            SelfSnappingEnabled = false;

            if (this.FirstTwoPointsAreTooClose()) return;

            var infoPoints = CreateInfoPointsFromSelectedPoints(true);
            IwVector3d sPoint = infoPoints[0].Point;
            IwVector3d ePoint = infoPoints[1].Point;
            // This default height applies while only start and end exist.
            double slotHeight = 0.010; // 1cm
            if (infoPoints.Size > 2)
            {
                IwVector3d heightPoint = infoPoints[2].Point;
                slotHeight = CalculateSlotHeight(sPoint, ePoint, heightPoint);
                // A zero height, with the third point on the line, becomes one hundredth of the
                // length: a slot 50 long gets height 0.5.
                if (slotHeight == 0) slotHeight = sPoint.DistanceBetween(ePoint) / 100;
            }
            createSketchStraightSlotCmd.StartPoint = infoPoints[0];
            createSketchStraightSlotCmd.EndPoint = infoPoints[1];
            createSketchStraightSlotCmd.Height = slotHeight;

            // Make a silent trip through our property setting model to update our values.
            this.PropertyChangeNotificationTurnedOff = true;
            try
            {
                // The width is the plain start-to-end distance.
                Distance width = new Distance(sPoint.DistanceBetween(ePoint));
                Distance height = new Distance(slotHeight);
                this.SlotWidth = width;
                this.SlotHeight = height;
            }
            finally
            {
                // The finally block restores notifications even if a setter throws.
                this.PropertyChangeNotificationTurnedOff = false;
            }

            base.SendTemporaryCommand();
        }
        /// <summary>
        /// Returns the perpendicular distance from heightPoint to the line through start and end.
        /// Start (0,0), end (10,0) and height point (4,3) give a projection of 4, a foot at (4,0)
        /// and a height of 3.
        /// </summary>
        private double CalculateSlotHeight(IwVector3d startPoint, IwVector3d endPoint, IwVector3d heightPoint)
        {
            // Project heightPoint's distance to line through startPoint on xAxis
            double height = 0;
            IwVector3d xAxis = endPoint - startPoint;
            IwVector3d heightPointVector = heightPoint - startPoint;
            // When start and end coincide, the axis stays near zero, so the result is about the
            // distance from start to the height point.
            if (xAxis.Length() > 1e-12)
                xAxis.Unitize();
            double dist = xAxis.Dot(heightPointVector);
            IwVector3d xAxisProjection = xAxis * dist;
            IwVector3d projectedPoint = startPoint + xAxisProjection;
            height = projectedPoint.DistanceBetween(heightPoint);
            return height;
        }

        public override void SendPermanentCommandIfNecessary()
        {
            // Create the command if necessary
            if (m_selectedPoints.Size == 3)
            {
                // The height comes from the preview command rather than being recomputed from the
                // points.
                var cmd = new CreateSketchStraightSlotCmd(this.SketchExec, createSketchStraightSlotCmd.Height, CreateInfoPointsFromSelectedPoints(false));
                if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey)) cmd.RemoveConstraints = true;
                cmd.Send();
                m_slotCommitted = true;
                this.SketchExec.Invalidate(ValidationTypes.BrepCurveGraphics);
                this.SketchObject.Invalidate(ValidationTypes.BrepCurveGraphics);
                // The undo removes the preview from the temporary sketch after the real slot is
                // sent.
                this.TempSketchExec.Undo();

                // Keeping only the first point lets the next clicks start another slot from the
                // same start point.
                m_selectedPoints.SetSize(1);
                Global.RepaintAllViews();
                this.MouseIsDown = false;
            }
            else
            {
                if (m_selectedPoints.Size == 2)
                {
                    this.m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[1]));
                }
                else if (m_selectedPoints.Size == 1)
                {
                    m_slotCommitted = false;
                    this.m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
                }

                Global.RepaintAllViews();
                this.MouseIsDown = false;
            }
        }

        #endregion

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            base.BeginMode(null);
            // The flag is reset on every BeginMode, so an adjust edit never undoes a slot
            // committed in an earlier session of the mode.
            m_slotCommitted = false;
            if (CurrentCommand == null)
            {
                IwSketchVertexCreationInfo kInfo = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);
                // Height 0 and a null point list are placeholders until the first preview fills
                // them in.
                CurrentCommand = new CreateSketchStraightSlotCmd(TempSketchExec, 0.0, null);
            }
        }
        #endregion
    }
}
