/*
 * Runs the interactive centre-point rectangle tool, where the first selected point is the centre
 * and the second is a corner. BeginMode must run first: it builds a temporary executive on the
 * sketch plane and the shared CreateSketchCenterPointRectangleCmd. The preview, the property grid
 * and the size edits all work on that shared command. SendTemporaryCommand writes the picks into
 * it in sketch-local coordinates and previews on the temporary executive.
 * SendPermanentCommandIfNecessary commits a new command with the same centre and corner to
 * SketchExec. Width or height edits come back through OnCommandPropChange, which moves the corner,
 * undoes the earlier commit and commits again.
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
    public class VPGACreateSketchCenterPointRectangleCmdMode : VPGACreateSketchBaseCmdMode
    {
        /// <summary>
        /// Shared command used for the preview and shown in the property grid; BoxWidth, BoxHeight
        /// and the adjust methods read and write it directly, so it must be set before they run.
        /// </summary>
        public CreateSketchCenterPointRectangleCmd createSketchRectangleCommand;
        // True once a rectangle has been committed from the current centre.
        private bool m_rectangleCommitted;
        /// <summary>
        /// The setter keeps the value only if it is a CreateSketchCenterPointRectangleCmd, because
        /// the as cast gives null otherwise, and subscribes OnCommandPropChange to that command's
        /// PropertyChanged event.
        /// </summary>
        public override AbstractSketchingCmd CurrentCommand
        {
            get
            {
                return createSketchRectangleCommand;
            }
            set
            {
                createSketchRectangleCommand = value as CreateSketchCenterPointRectangleCmd;
                if (createSketchRectangleCommand != null)
                {
                    createSketchRectangleCommand.PropertyChanged += OnCommandPropChange;
                }
            }
        }
        

        /// <summary>
        /// Handles property edits on the shared command; whatever the property, the point list ends
        /// with the centre alone, the sketch object is invalidated and all views repaint.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)            
        {
            if (CurrentCommand == null)
                return;

            // SendTemporaryCommand sets this while writing BoxWidth and BoxHeight itself, so its
            // own writes do not come back here and move the corner.
            if (PropertyChangeNotificationTurnedOff == true)
                return;
            
            // With only the centre picked, it is copied as the second point so the commit reached
            // through AdjustWidth or AdjustHeight sees the two points it requires.
            if (m_selectedPoints.Size == 1)
            {
                VPGASubObjectCommands.IwSelectedPoint secondPoint = new VPGASubObjectCommands.IwSelectedPoint(m_selectedPoints[0]);
                m_selectedPoints.Add(secondPoint);
            }

            String propName = propChangeArg.PropertyName;

            // Only the two size properties move the corner; any other property goes straight to
            // the trim, invalidate and repaint steps below.
            if (propName == "BoxWidth")
            {
                AdjustWidth();
            }
            else if (propName == "BoxHeight")
            {
                AdjustHeight();
            }

            // Trims back to the centre so the next click or edit starts from it.
            m_selectedPoints.SetSize(1);
            SketchObject.Invalidate((ValidationTypes)524255L);

            Global.RepaintAllViews();
        }

        private void AdjustWidth()
        {
            // Half the width is the centre-to-corner offset in x: BoxWidth 10 with centre x 3
            // gives corner x 8, so a positive width always puts the corner on the positive x side
            // of the centre.
            double radius = BoxWidth.DistanceInUnits / 2.0;

            IwVector3d newCornerPoint = createSketchRectangleCommand.CornerPoint;
            newCornerPoint.x = radius + createSketchRectangleCommand.CenterPoint.x;

            CreateSketchCenterPointRectangleCmd command = CurrentCommand as CreateSketchCenterPointRectangleCmd;
            if (command != null)
            {
                command.CornerPoint = newCornerPoint;
                // The new corner is set and Update called on the same command whose CenterPoint
                // and CornerPoint the commit below reads.
                command.Update();
                // The rectangle already committed from this centre, if any, is undone on the real
                // sketch before the edited rectangle is committed in its place.
                if (m_rectangleCommitted)
                    SketchExec.Undo(CommandStack.StackChangeType.TEMPORARY);
                SendPermanentCommandIfNecessary();
            }
        }
        private void AdjustHeight()
        {
            // Mirrors AdjustWidth along y: BoxHeight 4 with centre y -1 puts the corner at y 1.
            double halfHeight = BoxHeight.DistanceInUnits / 2.0;

            IwVector3d newCornerPoint = createSketchRectangleCommand.CornerPoint;
            newCornerPoint.y = halfHeight + createSketchRectangleCommand.CenterPoint.y;

            CreateSketchCenterPointRectangleCmd command = CurrentCommand as CreateSketchCenterPointRectangleCmd;
            if (command != null)
            {
                command.CornerPoint = newCornerPoint;
                command.Update();
                if (m_rectangleCommitted)
                    SketchExec.Undo(CommandStack.StackChangeType.TEMPORARY);
                SendPermanentCommandIfNecessary();
            }            
        }

        /// <summary>
        /// numPointsNeeded 2 matches the centre and corner that SendTemporaryCommand reads from
        /// m_selectedPoints.
        /// </summary>
        public VPGACreateSketchCenterPointRectangleCmdMode()
            : base()
        {
            this.zeroSelectedPointsPrompt = "Create Rectangle:\n" +
            "Click Center of Rectangle";
            this.oneSelectedPointsPrompt = "Create Rectangle:\n" +
                "Click Corner of Rectangle";
            this.intData = new IwTArray<int>();
            this.doubleData = new IwTArray<double>();
            this.numPointsNeeded = 2;

            this.SelfSnappingEnabled = false;
        }        

        public Distance BoxWidth
        {
            set{createSketchRectangleCommand.BoxWidth = value;}
            get{return createSketchRectangleCommand.BoxWidth;}
        }

        public Distance BoxHeight
        {
            get { return createSketchRectangleCommand.BoxHeight; }
            set { createSketchRectangleCommand.BoxHeight = value; }
        }

        public override String ToString()
        {
            return String.Format("Create a Box:"+
                            "\n    First click sets the center" +
                            "\n    Second click sets the corners" +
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

        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // Cleared so that size edits made before this mode's first commit skip the undo in
            // AdjustWidth and AdjustHeight.
            m_rectangleCommitted = false;
            // if this is a converging workflow
            if (this.SketchExec != null)
            {
                // The preview sketch is a new IwSketch sharing only the real sketch plane, so
                // preview commands go onto tempSketchExec's own stack instead of SketchExec's.
                IwSketch sketch = new IwSketch();
                sketch.m_sketchPlane = this.SketchExec.Sketch.m_sketchPlane;
                this.tempSketchExec = new SketchExecutive(this, sketch);
            }

            // Created once and kept across later BeginMode calls; -1 ids mean no vertex is
            // attached.
            if (this.CurrentCommand == null)
            {
                this.CurrentCommand = new CreateSketchCenterPointRectangleCmd(tempSketchExec, -1, -1, new IwVector3d(), new IwVector3d());
            }

            // Showing the shared command in the property grid lets edits there raise the
            // PropertyChanged events handled by OnCommandPropChange.
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        public override void SendCommand()
        {
            SendTemporaryCommand();
        }

        public override void SendTemporaryCommand()
        {
            // No preview until both centre and corner exist.
            if (m_selectedPoints.Size < 2)
                return;
            VPGASubObjectCommands.IwSelectedPoint point1 = m_selectedPoints[0];
            VPGASubObjectCommands.IwSelectedPoint point2 = m_selectedPoints[1];
            if (point2 == null || point1 == null)
            {
                IwAssert.Fails();
                return;
            }
            // Skips picks closer than 5 pixels in Manhattan screen distance: offsets of 2 and 2
            // sum to 4 and are ignored.
            if ((Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX) + (Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY)) < 5))
                return;

            IwSketchVertex sketchVertex1 = point1.subObjectHit as IwSketchVertex;
            IwSketchVertex sketchVertex2 = point2.subObjectHit as IwSketchVertex;
            if (sketchVertex1 != null)
            {
                m_selectedPoints[0].subObjectHit = sketchVertex1;
                m_selectedPoints[1].subObjectHit = sketchVertex2;
            }

            // With a construction curve on the real sketch, its LongData and DoubleData replace
            // intData and doubleData; otherwise those are left as they are.
            if (SketchExec.Sketch.GetConstructionCurve() != null)
            {
                this.intData = SketchExec.Sketch.GetConstructionCurve().LongData;
                this.doubleData = SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }            

            // The inverted sketch-plane placement maps the world-space picks into sketch-local
            // coordinates, whose x and y give the width and height below.
            IwAxis2Placement invertPlacement = SketchExec.Sketch.m_sketchPlane.Invert();
            IwVector3d transP1 = invertPlacement.TransformPoint(point1.point);
            IwVector3d transP2 = invertPlacement.TransformPoint(point2.point);

            // Reset first so a vertex attached on an earlier pass is dropped when the current pick
            // is not on a vertex.
            createSketchRectangleCommand.CenterVertexID = -1;
            createSketchRectangleCommand.CornerVertexID = -1;

            if (sketchVertex1 != null)
                createSketchRectangleCommand.CenterVertexID = sketchVertex1.UniqueId;
            if (sketchVertex2 != null)
                createSketchRectangleCommand.CornerVertexID = sketchVertex2.UniqueId;

            createSketchRectangleCommand.CenterPoint = transP1;
            createSketchRectangleCommand.CornerPoint = transP2;

            try
            {
                // The finally block turns notifications back on even if a size setter throws.
                PropertyChangeNotificationTurnedOff = true;

                // Full size is twice the centre-to-corner offset: centre (0,0) and corner (3,-2)
                // give width 6 and height 4.
                double lengthX = 2 * Math.Abs(transP1.x - transP2.x);
                double lengthY = 2 * Math.Abs(transP1.y - transP2.y);

                Distance width = new Distance(lengthX);
                Distance height = new Distance(lengthY);

                BoxWidth = width;
                BoxHeight = height;
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }


            // The first preview sends the command onto the empty temporary stack; later ones undo
            // it as temporary and redo it as permanent, replaying that command with the values
            // just set, then refresh the temporary sketch's curves and mesh.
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
            // Two points mean a complete rectangle; snapped vertex ids are passed along, or -1
            // when a pick is not on a vertex.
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

                // The commit is a new command on the real SketchExec, not the preview command,
                // which was built on tempSketchExec.
                new CreateSketchCenterPointRectangleCmd(SketchExec, point1Id, point2Id, createSketchRectangleCommand.CenterPoint, createSketchRectangleCommand.CornerPoint).Send();
                m_rectangleCommitted = true;

                SketchExec.Invalidate((ValidationTypes)524255L);
                this.SketchObject.Invalidate((ValidationTypes)524255L);
                // Keeps only the centre, so the next corner click draws another rectangle from it.
                m_selectedPoints.SetSize(1);
            }
            else if (m_selectedPoints.Size == 1)
            {
                // With only the centre, a new rectangle is starting, so the flag is cleared before
                // the centre is copied as a second point.
                m_rectangleCommitted = false;
                m_selectedPoints.Add(new VPGASubObjectCommands.IwSelectedPoint(m_selectedPoints[0]));
            }

            Global.RepaintAllViews();

            // MouseIsDown is cleared on every path, including when neither branch ran.
            MouseIsDown = false;
        }

    }
}
