/*
 * Runs the two-corner rectangle tool, where the first selected point is StartPoint and the second
 * is EndPoint on a shared CreateSketchCornerRectangleCmd. BeginMode creates a temporary executive
 * on the sketch plane and that command. SendTemporaryCommand writes the picks in sketch-local
 * coordinates and previews on the temporary executive. SendPermanentCommandIfNecessary sends a new
 * command built from the same two corners to SketchExec. Width or height edits return through
 * OnCommandPropChange and move EndPoint while keeping it on its side of StartPoint. They then undo
 * a temporary-type step on SketchExec and commit again.
 */
using System;
using System.ComponentModel;

using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.CommandStack;
using Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Renderer;
using Teltazo.SolidsSharp.ViewNode;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Feature;
using Teltazo.SolidsSharp.TopoShape;
using Teltazo.SolidsSharp.Renderer.GraphicsPrimitive;
using Teltazo.SolidsSharp.Factory;

namespace Teltazo.CoreSketch
{
    public class VPGACreateSketchCornerRectangleCmdMode : VPGACreateSketchBaseCmdMode
    {
        /// <summary>
        /// Shared between the preview, the property grid and the size edits; BoxWidth and BoxHeight
        /// read and write straight through to it.
        /// </summary>
        public CreateSketchCornerRectangleCmd createSketchCornerRectangleCmd;
        /// <summary>
        /// Keeps the value only if it is a CreateSketchCornerRectangleCmd, via the as cast, and
        /// subscribes OnCommandPropChange to it.
        /// </summary>
        public override AbstractSketchingCmd CurrentCommand
        {
            get
            {
                return createSketchCornerRectangleCmd;
            }
            set
            {
                createSketchCornerRectangleCmd = value as CreateSketchCornerRectangleCmd;
                if (createSketchCornerRectangleCmd != null)
                {
                    createSketchCornerRectangleCmd.PropertyChanged += OnCommandPropChange;
                }
            }
        }

        /// <summary>
        /// The point list is not trimmed here: for a property other than BoxWidth or BoxHeight, the
        /// copied second point stays, while the size edits cut it back to one through
        /// SendPermanentCommandIfNecessary.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            // Set while SendTemporaryCommand writes the size itself, so those writes do not
            // re-enter the adjust methods.
            if (PropertyChangeNotificationTurnedOff == true)
                return;
            
            if (CurrentCommand == null)
                return;

            // A lone first corner is copied as the second so the commit reached through the adjust
            // methods finds two points.
            if (m_selectedPoints.Size == 1)
            {
                VPGASubObjectCommands.IwSelectedPoint secondPoint = new VPGASubObjectCommands.IwSelectedPoint(m_selectedPoints[0]);
                m_selectedPoints.Add(secondPoint);
            }

            String propName = propChangeArg.PropertyName;

            if (propName == "BoxWidth")
            {
                AdjustWidth();
            }
            else if (propName == "BoxHeight")
            {
                AdjustHeight();
            }
        }

        private void AdjustWidth()
        {
            // The width keeps EndPoint on the side of StartPoint where it already lies.
            double width = BoxWidth.DistanceInUnits;

            double widthSign;
            IwVector3d delta = createSketchCornerRectangleCmd.EndPoint - createSketchCornerRectangleCmd.StartPoint;

            // Start x 5 and end x 2 give delta -3, sign -1, so width 4 yields end x 1; a delta of
            // exactly 0 also takes sign -1.
            if(delta.x > 0)
                widthSign = 1.0;
            else
                widthSign = -1.0;

            IwVector3d newCornerPoint = createSketchCornerRectangleCmd.EndPoint;
            newCornerPoint.x = width*widthSign + createSketchCornerRectangleCmd.StartPoint.x;

            CreateSketchCornerRectangleCmd command = CurrentCommand as CreateSketchCornerRectangleCmd;
            if (command != null)
            {
                command.EndPoint = newCornerPoint;
                command.Update();
                // A temporary-type step on SketchExec is undone before the resized rectangle is
                // committed, whether or not this mode has committed one yet.
                SketchExec.Undo(CommandStack.StackChangeType.TEMPORARY);
                SendPermanentCommandIfNecessary();
            }
        }
        private void AdjustHeight()
        {
            // Mirrors AdjustWidth on y: start y 0, end y 3 and height 5 give sign 1 and end y 5.
            double height = BoxHeight.DistanceInUnits;

            double heightSign;
            IwVector3d delta = createSketchCornerRectangleCmd.EndPoint - createSketchCornerRectangleCmd.StartPoint;

            if (delta.y > 0)
                heightSign = 1.0;
            else
                heightSign = -1.0;

            IwVector3d newCornerPoint = createSketchCornerRectangleCmd.EndPoint;
            newCornerPoint.y = height * heightSign + createSketchCornerRectangleCmd.StartPoint.y;

            CreateSketchCornerRectangleCmd command = CurrentCommand as CreateSketchCornerRectangleCmd;
            if(command != null)
            {
                command.EndPoint = newCornerPoint;
                command.Update();
                SketchExec.Undo(CommandStack.StackChangeType.TEMPORARY);
                SendPermanentCommandIfNecessary();
            }
        }
        
        /// <summary>
        /// numPointsNeeded 2 matches the two corners that SendTemporaryCommand reads.
        /// </summary>
        public VPGACreateSketchCornerRectangleCmdMode()
            : base()
        {
            this.zeroSelectedPointsPrompt = "Create Rectangle:\n" +
            "Click First Corner of Rectangle";
            this.oneSelectedPointsPrompt = "Create Rectangle:\n" +
                "Click SecondCorner of Rectangle";
            this.intData = new IwTArray<int>();
            this.doubleData = new IwTArray<double>();
            this.numPointsNeeded = 2;

            this.SelfSnappingEnabled = false;


        }

        public Distance BoxWidth
        {
            set { createSketchCornerRectangleCmd.BoxWidth = value; }
            get { return createSketchCornerRectangleCmd.BoxWidth; }
        }

        public Distance BoxHeight
        {
            get { return createSketchCornerRectangleCmd.BoxHeight; }
            set { createSketchCornerRectangleCmd.BoxHeight = value; }
        }

        public override String ToString()
        {
            return String.Format("Create a Box:" +
                            "\n    First click sets one corner" +
                            "\n    Second click sets the other corners" +
                            "\n    Press Backspace to remove last vertex" +
                            "\n    Right Click to end");
        }

        public override bool HasCommandFocusLocked()
        {
            return true;
        }  

        public override bool IsStickyCommand()
        {
            return true;
        }

        /// <summary>
        /// The command is created only when none exists, so a command kept from an earlier run is
        /// reused, with its subscription already in place.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // if this is a converging workflow
            if (this.SketchExec != null)
            {
                // The preview sketch is a new IwSketch sharing only the real sketch plane, so
                // previews stack on tempSketchExec instead of SketchExec.
                IwSketch sketch = new IwSketch();
                sketch.m_sketchPlane = this.SketchExec.Sketch.m_sketchPlane;
                this.tempSketchExec = new SketchExecutive(this, sketch);
            }

            if (this.CurrentCommand == null)
            {
                this.CurrentCommand = new CreateSketchCornerRectangleCmd(tempSketchExec, -1, -1, new IwVector3d(), new IwVector3d());
            }

            // Showing the command in the property grid lets edits there raise the events handled
            // by OnCommandPropChange.
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        public override void SendCommand()
        {
            SendTemporaryCommand();
        }

        public override void SendTemporaryCommand()
        {
            // Both corners must exist before a preview.
            if (m_selectedPoints.Size < 2)
                return;
            VPGASubObjectCommands.IwSelectedPoint point1 = m_selectedPoints[0];
            VPGASubObjectCommands.IwSelectedPoint point2 = m_selectedPoints[1];
            if (point2 == null || point1 == null)
            {
                IwAssert.Fails();
                return;
            }
            // Picks closer than 5 pixels in Manhattan screen distance are ignored: offsets of 3
            // and 1 sum to 4.
            if ((Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX) + (Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY)) < 5))
                return;

            IwSketchVertex sketchVertex1 = point1.subObjectHit as IwSketchVertex;
            IwSketchVertex sketchVertex2 = point2.subObjectHit as IwSketchVertex;
            if (sketchVertex1 != null)
            {
                m_selectedPoints[0].subObjectHit = sketchVertex1;
                m_selectedPoints[1].subObjectHit = sketchVertex2;
            }

            // A construction curve on the real sketch supplies intData and doubleData; without one
            // they keep their current values.
            if (SketchExec.Sketch.GetConstructionCurve() != null)
            {
                this.intData = SketchExec.Sketch.GetConstructionCurve().LongData;
                this.doubleData = SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }

            // The inverted sketch-plane placement turns world picks into sketch-local points,
            // whose x and y differences give width and height.
            IwAxis2Placement invertPlacement = SketchExec.Sketch.m_sketchPlane.Invert();
            IwVector3d transP1 = invertPlacement.TransformPoint(point1.point);
            IwVector3d transP2 = invertPlacement.TransformPoint(point2.point);

            // Ids are reset so a pick not on a vertex leaves -1 instead of an id from an earlier
            // pass.
            createSketchCornerRectangleCmd.StartVertexID = -1;
            createSketchCornerRectangleCmd.EndVertexID = -1;

            if (sketchVertex1 != null)
                createSketchCornerRectangleCmd.StartVertexID = sketchVertex1.UniqueId;
            if (sketchVertex2 != null)
                createSketchCornerRectangleCmd.EndVertexID = sketchVertex2.UniqueId;

            createSketchCornerRectangleCmd.StartPoint = transP1;
            createSketchCornerRectangleCmd.EndPoint = transP2;

            // Notifications stay off while the size is written and are restored in finally even if
            // a setter throws.
            try
            {
                PropertyChangeNotificationTurnedOff = true;

                // The size is the full corner-to-corner offset: corners (1,1) and (4,-1) give
                // width 3 and height 2.
                double lengthX = Math.Abs(transP1.x - transP2.x);
                double lengthY = Math.Abs(transP1.y - transP2.y);

                Distance width = new Distance(lengthX);
                Distance height = new Distance(lengthY);

                BoxWidth = width;
                BoxHeight = height;
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }

            // The first preview is sent onto the empty temporary stack; later previews replay that
            // command as a temporary undo followed by a permanent redo, then refresh the temporary
            // sketch's curves and mesh.
            if (tempSketchExec.CommandStack.Commands.Count == 0)
            {
                CurrentCommand.Send();
            }
            else
            {
                tempSketchExec.Undo(CommandStack.StackChangeType.TEMPORARY);
                tempSketchExec.Redo(CommandStack.StackChangeType.PERMANENT);
                tempSketchExec.Sketch.UpdateCurves(false);
                tempSketchExec.OnMeshModified((GeomOperationTypes)31);
            }
        }

        public override void SendPermanentCommandIfNecessary()
        {
            // Two points commit a rectangle; each snapped vertex id is passed along, or -1 when
            // the pick is not on a vertex.
            if (m_selectedPoints.Size == 2)
            {
                IwSketchVertex sketchVertex1 = m_selectedPoints[0].subObjectHit as IwSketchVertex;
                IwSketchVertex sketchVertex2 = m_selectedPoints[1].subObjectHit as IwSketchVertex;

                int point1Id = -1;
                int point2Id = -1;

                if (sketchVertex1 != null)
                    point1Id = sketchVertex1.UniqueId;
                if (sketchVertex2 != null)
                    point2Id = sketchVertex2.UniqueId;

                // The commit is a separate command on the real SketchExec; the preview command
                // stays on tempSketchExec.
                new CreateSketchCornerRectangleCmd(SketchExec, point1Id, point2Id, createSketchCornerRectangleCmd.StartPoint, createSketchCornerRectangleCmd.EndPoint).Send();

                SketchExec.Invalidate((ValidationTypes)524255L);
                this.SketchObject.Invalidate((ValidationTypes)524255L);
                // Keeps the first corner so another click draws a new rectangle from it.
                m_selectedPoints.SetSize(1);
            }
            else if (m_selectedPoints.Size == 1)
            {
                // A lone first corner is copied as the second so the list has the two entries the
                // commit path reads.
                m_selectedPoints.Add(new VPGASubObjectCommands.IwSelectedPoint(m_selectedPoints[0]));
            }
        
            Global.RepaintAllViews();

            // MouseIsDown is cleared on every path, including when neither branch ran.
            MouseIsDown = false;
        }

    }
}
