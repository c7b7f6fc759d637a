/*
 * Builds a straight slot from three clicks: a start, an end, and a point whose distance from the
 * start–end line sets the height. SendTemporaryCommand maps the clicks into sketch-plane
 * coordinates and computes the height with CalculateSlotHeight. It stores width and height on the
 * preview command and shows it on the temporary executive. SendPermanentCommandIfNecessary sends a
 * new slot to the real SketchExec and records the real stack count in permanentSlotStackCount.
 * Width or height edits from the grid reshape the preview and, while that count still matches,
 * undo the recorded slot before sending the edited one.
 */
using System;
using System.ComponentModel;
using System.Xml;

using Teltazo.VPGASubObjectCommands;
using Teltazo.CoreSketch;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Solid;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;

namespace Teltazo.CoreSketch
{
    public class VPGACreateSketchStraightSlotCmdMode : VPGACreateSketchBaseCmdMode
    {
        private CreateSketchStraightSlotCmd createSketchStraightSlotCmd;
        /// <summary>
        /// Holds the real-stack command count right after this mode's last permanent slot. It is -1
        /// at start and after that slot is undone here, so no undo happens before the first
        /// permanent send.
        /// </summary>
        private int permanentSlotStackCount = -1;

        public override AbstractSketchingCmd CurrentCommand
        {
            get { return this.createSketchStraightSlotCmd; }
            set
            {
                this.createSketchStraightSlotCmd = value as CreateSketchStraightSlotCmd;
                if (this.createSketchStraightSlotCmd != null)
                    this.createSketchStraightSlotCmd.PropertyChanged += this.OnCommandPropChange;
            }
        }

        public VPGACreateSketchStraightSlotCmdMode()
        {
            this.zeroSelectedPointsPrompt = "Create Slot:\n" + "Click First Point of Slot";
            this.oneSelectedPointsPrompt = "Create Slot:\n" + "Click Second Point of Slot";
            this.twoSelectedPointsPrompt = "Create Slot:\n" + "Click Height of Slot";

            this.intData = new IwTArray<int>();
            this.doubleData = new IwTArray<double>();
            // Index 0 is the start, index 1 the end, and index 2 the height point.
            this.numPointsNeeded = 3;
        }

        /// <summary>
        /// Returns early without a command or while notifications are off. A lone selected point is
        /// padded to three entries, the second built from the first and the third from the second.
        /// After the matching adjustment, the command is updated once more.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (this.CurrentCommand == null)
                return;

            if (this.PropertyChangeNotificationTurnedOff)
                return;

            if (this.SelectedPoints.Size == 1)
            {
                this.m_selectedPoints.Add(new IwSelectedPoint(this.m_selectedPoints[0]));
                this.m_selectedPoints.Add(new IwSelectedPoint(this.m_selectedPoints[1]));
            }

            if (propChangeArg.PropertyName == "SlotWidth")
            {
                this.AdjustWidth();
            }
            else if (propChangeArg.PropertyName == "SlotHeight")
            {
                this.AdjustHeight();
            }

            this.CurrentCommand.Update();
        }

        public void AdjustWidth()
        {
            // Keeps the start point and the start-to-end direction and moves the end to the new
            // width. Example: start (0,0,0), end (3,4,0) and width 10 give direction (0.6,0.8,0)
            // and end (6,8,0).
            double lengthInUnits = this.SlotWidth.DistanceInUnits;
            CreateSketchStraightSlotCmd cmd = this.CurrentCommand as CreateSketchStraightSlotCmd;
            IwVector3d dir = cmd.EndPoint - cmd.StartPoint;
            
            // A direction of length 1e-12 or less stays unnormalized, so a coincident start and
            // end remain coincident.
            if ( dir.Length() > Math.Pow(10, -12))
                dir.Unitize();
            
            cmd.EndPoint = cmd.StartPoint + lengthInUnits * dir;

            cmd.Update();
            // A slot this mode sent, if still last on the real sketch, is undone with a replace
            // before the edited one is sent again, so a property edit replaces the slot rather than adding a second one.
            if (this.permanentSlotStackCount == this.SketchExec.CommandStack.Commands.Count)
            {
                // Example: if a slot was sent when the real stack reached 7 entries, it is undone
                // only while the stack still holds 7. If another command raised the count to 8,
                // nothing is undone.
                this.SketchExec.Undo(CommandStack.StackChangeType.CHANGE_STACK_REPLACE);
                this.permanentSlotStackCount = -1;
            }
            this.SendPermanentCommandIfNecessary();
        }

        /// <summary>
        /// Writes the new height to the preview and clears the height point's hit. That makes
        /// SendPermanentCommandIfNecessary use the preview's Height instead of measuring between
        /// hit vertices. The same stack-count check as in AdjustWidth then guards the undo.
        /// </summary>
        public void AdjustHeight()
        {
            double height = this.SlotHeight.DistanceInUnits;
            CreateSketchStraightSlotCmd cmd = this.CurrentCommand as CreateSketchStraightSlotCmd;

            cmd.Height = height;
            if (this.m_selectedPoints.Size == 3)
                this.m_selectedPoints[2].subObjectHit = null;

            cmd.Update();
            if (this.permanentSlotStackCount == this.SketchExec.CommandStack.Commands.Count)
            {
                this.SketchExec.Undo(CommandStack.StackChangeType.CHANGE_STACK_REPLACE);
                this.permanentSlotStackCount = -1;
            }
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

        public override string ToString()
        {
            return string.Format(
    "Create Straight Slot:\n    Click to place Start and End Points, then determine height\n    Press Backspace to remove last vertex\n    Right Click to end");
        }

        public override void SendCommand()
        {
            this.SendTemporaryCommand();
        }

        public override void SendTemporaryCommand()
        {
            // Needs all three points; a null entry asserts and returns.
            if (m_selectedPoints.Size < 3)
            {
                return;
            }
            IwSelectedPoint p1 = m_selectedPoints[0];
            IwSelectedPoint p2 = m_selectedPoints[1];
            IwSelectedPoint h = m_selectedPoints[2];

            if (h == null || p2 == null || p1 == null)
            {
                IwAssert.Fails();
                return;
            }
            // Only start and end are checked. If their summed horizontal and vertical screen
            // distance is under 5 pixels, e.g. 3 and 1, no preview is made.
            int x = Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX);
            int y = Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY);
            if (x + y < 5)
            {
                // do not allow degenerate curves
                return;
            }

            IwSketchVertex sketchVertex1 = p1.subObjectHit as IwSketchVertex;
            IwSketchVertex sketchVertex2 = p2.subObjectHit as IwSketchVertex;
            IwSketchVertex sketchVertex3 = h.subObjectHit as IwSketchVertex;
            if (sketchVertex1 != null)
            {
                // if it exists and is hit
                m_selectedPoints[0].subObjectHit = sketchVertex1;
                m_selectedPoints[1].subObjectHit = sketchVertex2;
                m_selectedPoints[2].subObjectHit = sketchVertex3;
            }
            if (this.SketchExec.Sketch.GetConstructionCurve() != null)
            {
                // Set intData to the intData of the construction curve edges so it gets copied into our new edge
                intData = this.SketchExec.Sketch.GetConstructionCurve().LongData;
                // Same for anything doubleData
                doubleData = this.SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }

            // The inverted sketch plane maps all three clicks into sketch-local coordinates before
            // width and height are measured.
            IwAxis2Placement inverse = this.SketchExec.Sketch.m_sketchPlane.Invert();

            IwVector3d pt1 = inverse.TransformPoint(p1.point);
            IwVector3d pt2 = inverse.TransformPoint(p2.point);
            IwVector3d pt3 = inverse.TransformPoint(h.point);
            double height = CalculateSlotHeight(pt1, pt2, pt3);

            // Vertex IDs default to -1 and are set only for clicks that hit an existing
            // IwSketchVertex. The height point's vertex is not passed.
            createSketchStraightSlotCmd.StartVertexID = -1;
            createSketchStraightSlotCmd.EndVertexID = -1;
            createSketchStraightSlotCmd.Height = height;
            if (sketchVertex1 != null)
            {
                createSketchStraightSlotCmd.StartVertexID = sketchVertex1.UniqueId;
            }
            if (sketchVertex2 != null)
            {
                createSketchStraightSlotCmd.EndVertexID = sketchVertex2.UniqueId;
            }
            createSketchStraightSlotCmd.StartPoint = pt1;
            createSketchStraightSlotCmd.EndPoint = pt2;

            // With the flag set, OnCommandPropChange returns early, so storing SlotWidth and
            // SlotHeight here does not trigger AdjustWidth or AdjustHeight. The finally block
            // clears the flag even on an exception.
            PropertyChangeNotificationTurnedOff = true;
            try
            {
                Distance slotWidth = new Distance(pt1.DistanceBetween(pt2));
                Distance slotHeight = new Distance(height);
                this.SlotWidth = slotWidth;
                this.SlotHeight = slotHeight;
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }

            // The first preview is sent to the empty temporary stack. Later calls undo and redo
            // the existing preview with its updated fields, then refresh the curves and report a
            // construction-curve change.
            if (tempSketchExec.CommandStack.Commands.Count == 0)
            {
                this.CurrentCommand.Send();
            }
            else
            {
                tempSketchExec.Undo(CommandStack.StackChangeType.CHANGE_STACK_REPLACE);
                tempSketchExec.Redo(CommandStack.StackChangeType.CHANGE_STACK_ADD);
                tempSketchExec.Sketch.UpdateCurves(false);
                tempSketchExec.OnMeshModified(GeomOperationTypes.CHANGE_TYPE_CONSTRUCTION_CURVE);
            }
        }

        /// <summary>
        /// Returns the perpendicular distance from heightPoint to the start–end line by projecting
        /// onto the unit start-to-end direction. Example: start (0,0,0), end (4,0,0) and height
        /// point (1,3,0) give dot 1, foot (1,0,0) and height 3. If start and end coincide, the
        /// direction stays zero and the result is the distance from the start.
        /// </summary>
        private double CalculateSlotHeight(IwVector3d startPoint, IwVector3d endPoint, IwVector3d heightPoint)
        {
            IwVector3d startEndDir = endPoint - startPoint;
            IwVector3d startHeightDir = heightPoint - startPoint;

            if ( startEndDir.Length() > Math.Pow(10, -12))
                startEndDir.Unitize();

            double dotProdLength = startEndDir.Dot(startHeightDir);
            IwVector3d proj = startEndDir * dotProdLength;
            IwVector3d onEdge = startPoint + proj;

            return onEdge.DistanceBetween(heightPoint);
        }

        /// <summary>
        /// With three points, it sends a new slot to the real sketch, stores the resulting stack
        /// count for later edits, invalidates structure and trims the selection to its first entry.
        /// With two points or one, it appends an entry built from the last one.
        /// </summary>
        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 3)
            {

                IwSketchVertex sketchVertex1 = m_selectedPoints[0].subObjectHit as IwSketchVertex;
                IwSketchVertex sketchVertex2 = m_selectedPoints[1].subObjectHit as IwSketchVertex;
                IwSketchVertex sketchVertex3 = m_selectedPoints[2].subObjectHit as IwSketchVertex;
                int startVertexID = -1;
                int endVertexID = -1;
                if (sketchVertex1 != null)
                    startVertexID = sketchVertex1.UniqueId;
                if (sketchVertex2 != null)
                    endVertexID = sketchVertex2.UniqueId;

                
                double height;
                // The height is measured between the vertices' own points only when all three
                // clicks hit vertices; otherwise the preview's Height is used.
                if (sketchVertex3 != null && sketchVertex1 != null && sketchVertex2 != null)
                {
                    height = CalculateSlotHeight(sketchVertex1.Point, sketchVertex2.Point, sketchVertex3.Point);
                }
                else
                {
                    height = createSketchStraightSlotCmd.Height;
                }

                new CreateSketchStraightSlotCmd(this.SketchExec,
                    startVertexID, endVertexID, height, createSketchStraightSlotCmd.StartPoint, createSketchStraightSlotCmd.EndPoint)
                    .Send();
                permanentSlotStackCount = this.SketchExec.CommandStack.Commands.Count;
                SketchExec.Invalidate(ValidationTypes.STRUCTURE_VALID);
                SketchObject.Invalidate(ValidationTypes.STRUCTURE_VALID);
                m_selectedPoints.SetSize(1);
            }
            else if ( m_selectedPoints.Size == 2 )
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[1]));
            }
            else if ( m_selectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }

            Global.RepaintAllViews();

            MouseIsDown = false;
        }

        /// <summary>
        /// Previews go to a scratch IwSketch that shares the real plane under its own
        /// SketchExecutive; if SketchExec is null, the previous tempSketchExec stays. The default
        /// command has no vertices, height 1 and both points at the origin, and it is shown in the
        /// property grid.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (this.SketchExec != null)
            {
                IwSketch tempSketch = new IwSketch();
                tempSketch.m_sketchPlane = this.SketchExec.Sketch.m_sketchPlane;
                this.tempSketchExec = new SketchExecutive(this, tempSketch);
            }

            if (this.CurrentCommand == null)
                this.CurrentCommand = new CreateSketchStraightSlotCmd(this.tempSketchExec, -1, -1, 1, new IwVector3d(), new IwVector3d());

            GlobalFramework.UICallback.SetPropertyGridObject(this.CurrentCommand);
        }

    }
}
