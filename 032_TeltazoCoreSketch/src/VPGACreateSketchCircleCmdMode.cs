/*
 * Lets the user sketch a circle from a centre click and an edge click, previewing it on a scratch
 * sketch before committing it to the real one. BeginMode builds a scratch executive on a new
 * sketch that shares the real sketch plane, and binds the preview command to it.
 * SendTemporaryCommand maps both picks into sketch-local coordinates and replays the preview.
 * SendPermanentCommandIfNecessary sends a fresh command with the same points to the real executive
 * and keeps only the centre. Radius edits from the property grid pass through OnCommandPropChange
 * into AdjustRadius, which moves the edge point and replaces the circle committed from that
 * centre.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using IwAxis2Placement = Teltazo.SolidsSharp.Core.IwAxis2Placement;
using IwSketch = Teltazo.SolidsSharp.Curve.IwSketch;
using IwSketchVertex = Teltazo.SolidsSharp.Curve.IwSketchVertex;
using IwVector3d = Teltazo.SolidsSharp.Core.IwVector3d;
using Distance = Teltazo.SolidsSharp.Core.Distance; 
using IwCommandStack = Teltazo.VPGASubObjectCommands.CommandStack; 

using static Teltazo.VPGASubObjectCommands.GlobalFramework;
using static Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.CoreSketch
{
    public class VPGACreateSketchCircleCmdMode : VPGACreateSketchBaseCmdMode
    {
        #region Construction
        /// <summary>
        /// Preview command, bound to the scratch executive and shown in the property grid. It holds
        /// the latest sketch-local centre, edge point and vertex IDs, which commits read.
        /// </summary>
        private CreateSketchCircleCmd createSketchCircleCommand;
        // Centre entry of the circle last committed to the real sketch.
        private IwSelectedPoint committedCentre;
        /// <summary>
        /// Anything other than a circle command sets the field to null. Each non-null assignment
        /// adds another PropertyChanged subscription to OnCommandPropChange.
        /// </summary>
        public override AbstractSketchingCmd CurrentCommand
        {
            get { return createSketchCircleCommand; }
            set
            {
                createSketchCircleCommand = value as CreateSketchCircleCmd;
                if (createSketchCircleCommand != null)
                {
                    createSketchCircleCommand.PropertyChanged += OnCommandPropChange;
                }
            }
        }

        public VPGACreateSketchCircleCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Circle:\nClick Center Point of Circle";
            oneSelectedPointsPrompt = "Create Circle:\nClick Radius of Circle";

            intData = new IwTArray<int>();
            doubleData = new IwTArray<double>();
            numPointsNeeded = 2;
        }
        #endregion

        #region Properties
        public Distance CircleRadius
        {
            get { return createSketchCircleCommand.CircleRadius; }
            set { createSketchCircleCommand.CircleRadius = value; }
        }
        #endregion
        #region Event Handlers

        /// <summary>
        /// Returns at once while SendTemporaryCommand writes the radius itself, so that write does
        /// not start AdjustRadius and a commit.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff)
            {
                return;
            }

            if (CurrentCommand is null)
            {
                return;
            }

            // With only the centre picked, a duplicate of it becomes the second entry, giving the
            // two-point commit path a pair to work on.
            if (SelectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }

            if (propChangeArg.PropertyName == "CircleRadius")
            {
                AdjustRadius();
            }

            CreateSketchCircleCmd command = CurrentCommand as CreateSketchCircleCmd;
            command.Update();
        }

        /// <summary>
        /// Keeps the centre fixed and slides the edge point along the centre-to-edge direction to
        /// the new radius, then swaps the committed circle for the adjusted one. Example: centre
        /// (0,0,0), edge (3,4,0) and radius 10 give direction (0.6,0.8,0) and a new edge at
        /// (6,8,0).
        /// </summary>
        public void AdjustRadius()
        {
            IwVector3d endPoint = createSketchCircleCommand.StartPoint;
            IwVector3d innerPoint = createSketchCircleCommand.EndPoint - endPoint;
            if (innerPoint.Length() > 1e-12)
                innerPoint.Unitize();
            
            IwVector3d newpoint = endPoint + CircleRadius.DistanceInUnits * innerPoint;
            
            createSketchCircleCommand.EndPoint = newpoint;

            CreateSketchCircleCmd command = CurrentCommand as CreateSketchCircleCmd;
            command.Update();

            // Undoes the circle last committed from the current centre on the real sketch without
            // changing the stack's end, before the adjusted circle is committed.
            IwSelectedPoint centre = m_selectedPoints.Size > 0 ? m_selectedPoints[0] : null;
            // The reference check matches only the entry recorded by the last commit, which is the
            // centre left after trimming. Only that circle is undone.
            if (centre != null && ReferenceEquals(centre, committedCentre))
            {
                SketchExec.Undo(IwCommandStack.StackChangeType.kNone);
            }
            else if (centre == null || createSketchCircleCommand.StartPoint.DistanceBetween(
                SketchExec.Sketch.m_sketchPlane.Invert().TransformPoint(centre.point)) > 1e-12)
            {
                // The preview is not built from the current centre, so nothing is committed.
                if (m_selectedPoints.Size == 2)
                    m_selectedPoints.SetSize(1);
                return;
            }

            // The commit records the same centre again, so repeated radius edits keep replacing
            // one circle instead of stacking new ones.
            SendPermanentCommandIfNecessary();
            

        }

        #endregion
        
        public override string ToString()
        {
            String str = "Create Circle:\n"
            + "    Click to place OnVertex\n"
            + "    Press Backspace to remove last vertex\n"
            + "    Right Click to end";
            return String.Format(str);
        }
       
        public override void SendCommand()
        {
            SendTemporaryCommand();
        }

        public override void SendTemporaryCommand()
        {
            if (m_selectedPoints.Size < 2)
            {
                return;
            }

            IwSelectedPoint firstPoint = m_selectedPoints[0];
            IwSelectedPoint secondPoint = m_selectedPoints[1];

            if (secondPoint is null || firstPoint is null)
            {
                IwAssert.Fails();
                return;
            }
            
            int deltaX = System.Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX);
            int deltaY = System.Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY);
            
            // Picks whose summed horizontal and vertical screen offset is under 5 are ignored.
            // Offsets of 2 and 2 give 4 and no preview, while 3 and 2 give 5 and a preview.
            if ((deltaX+deltaY) < 5)
            {
                // too small of a delta - no circle to create
                return;
            }

            IwSketchVertex firstVertex = firstPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex secondVertex = secondPoint.subObjectHit as IwSketchVertex;

            // Writing back the casts means that when the centre sits on a vertex, an edge pick on
            // anything but a vertex loses its hit and becomes a free point.
            if (firstVertex != null) 
            {
                this.m_selectedPoints[0].subObjectHit = firstVertex;
                this.m_selectedPoints[1].subObjectHit = secondVertex;
            }
            

            if(SketchExec.Sketch.GetConstructionCurve() != null)
            {
                this.intData = SketchExec.Sketch.GetConstructionCurve().LongData;
                this.doubleData = SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }
            IwAxis2Placement invertedSketchPlane = SketchExec.Sketch.m_sketchPlane.Invert();
            IwVector3d localcenter = invertedSketchPlane.TransformPoint(firstPoint.point );
            IwVector3d localouter = invertedSketchPlane.TransformPoint(secondPoint.point);

            // Reset first so a vertex ID from an earlier preview does not remain once the pick
            // leaves that vertex; -1 marks a free point.
            createSketchCircleCommand.StartVertexID = -1;
            createSketchCircleCommand.EndVertexID = -1;
            
            
            if (firstVertex != null)
            {
                this.createSketchCircleCommand.StartVertexID = firstVertex.UniqueId;
            }
            if (secondVertex != null)
            {
                createSketchCircleCommand.EndVertexID = secondVertex.UniqueId;
            }
            
            createSketchCircleCommand.StartPoint = localcenter;
            createSketchCircleCommand.EndPoint = localouter;

            // Notifications are off so this write does not re-enter AdjustRadius. The finally
            // block turns them back on even if the write throws.
            PropertyChangeNotificationTurnedOff = true;
            try
            {
                Distance d = new Distance(localcenter.DistanceBetween(localouter));
                this.CircleRadius = d;
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }

            // The first preview pushes the command onto the scratch stack. Later ones undo and
            // redo that same entry so it replays with the updated points, then rebuild the curves
            // and signal the change for redraw.
            if (tempSketchExec.CommandStack.Commands.Count == 0)
            {
                createSketchCircleCommand.Send();
            }
            else
            {
                tempSketchExec.Undo(IwCommandStack.StackChangeType.kNone);
                tempSketchExec.Redo(IwCommandStack.StackChangeType.kEndofStack);
                
                tempSketchExec.Sketch.UpdateCurves();
                tempSketchExec.OnMeshModified(GeomOperationTypes.kCreatingSketchRectangle);
            }
        }

        /// <summary>
        /// With two picks, sends a new command bound to the real executive, built from the
        /// preview's sketch-local points and vertex IDs. It then keeps only the centre and records
        /// it, so a radius edit can undo this circle. With one pick, adds a duplicate as the moving
        /// edge point. With none, only repaints.
        /// </summary>
        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 2)
            {
                IwSketchVertex firstVertex = m_selectedPoints[0].subObjectHit as IwSketchVertex;
                IwSketchVertex secondVertex = m_selectedPoints[1].subObjectHit as IwSketchVertex;
                
                int firstVert = -1, secondVert =-1;

                if (firstVertex != null)
                {
                    firstVert = firstVertex.UniqueId;
                }
                if (secondVertex != null)
                {
                    secondVert = secondVertex.UniqueId;
                }

                
                AbstractSubObjectCommand command = new CreateSketchCircleCmd(SketchExec, firstVert, secondVert,createSketchCircleCommand.StartPoint, createSketchCircleCommand.EndPoint);
                command.Send();
                SketchExec.Invalidate(ValidationTypes.kAll);
                SketchObject.Invalidate(ValidationTypes.kAll);
                m_selectedPoints.SetSize(1);
                committedCentre = m_selectedPoints[0];
            }
            else if (m_selectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }

            RepaintAllViews();
            MouseIsDown = false;
        }
        #region Overriden Methods
        /// <summary>
        /// The scratch sketch shares the real sketch plane so preview coordinates match committed
        /// ones. Without SketchExec the previous scratch executive stays. The preview command is
        /// created only once.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (SketchExec != null)
            {
                IwSketch tempSketch = new IwSketch();
                tempSketch.m_sketchPlane = this.SketchExec.Sketch.m_sketchPlane;
                this.tempSketchExec = new SketchExecutive(this, tempSketch);
            }
            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchCircleCmd(this.tempSketchExec, -1, -1, new IwVector3d(), new IwVector3d());
            }
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }
        #endregion
    }
}
