/*
 * Lets the user sketch a parabola from four clicks, previewed on a scratch sketch before being
 * committed. The first click is stored as the focus, the second as the vertex point, and the last
 * two as left and right bounds. BeginMode makes a scratch executive on a new sketch that shares
 * the real sketch plane, and binds the preview command to it. SendTemporaryCommand checks the
 * picks, maps them to sketch-local coordinates, sets FocalLength to the focus-to-vertex distance
 * and replays the preview. SendPermanentCommandIfNecessary commits a new command to the real
 * executive once four picks exist. Editing FocalLength in the property grid moves the vertex point
 * through AdjustFocalLength, which also calls that commit path.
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
    public class VPGACreateSketchParabolaCmdMode : VPGACreateSketchBaseCmdMode
    {
        #region Construction
        /// <summary>
        /// Preview command bound to the scratch executive. It holds the latest sketch-local points
        /// and vertex IDs, which commits and AdjustFocalLength read.
        /// </summary>
        private CreateSketchParabolaCmd createSketchParabolaCommand;
        /// <summary>
        /// Anything other than a parabola command sets the field to null. Each non-null assignment
        /// adds another PropertyChanged subscription to OnCommandPropChange.
        /// </summary>
        public override AbstractSketchingCmd CurrentCommand
        {
            get { return createSketchParabolaCommand; }
            set
            {
                createSketchParabolaCommand = value as CreateSketchParabolaCmd;
                if (createSketchParabolaCommand != null)
                {
                    createSketchParabolaCommand.PropertyChanged += OnCommandPropChange;
                }
            }
        }

        public VPGACreateSketchParabolaCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Parabola:\nClick Origin Point of Parabola";
            oneSelectedPointsPrompt = "Create Parabola:\nClick Vertex Point of Parabola";

            intData = new IwTArray<int>();
            doubleData = new IwTArray<double>();
            // Four picks make a parabola. Prompts are set only for the states before the first and
            // second picks.
            numPointsNeeded = 4;
        }

        /// <summary>
        /// Reads and writes go straight to the preview command, so it needs BeginMode or a
        /// CurrentCommand assignment first.
        /// </summary>
        public Distance FocalLength
        {
            get { return createSketchParabolaCommand.FocalLength; }
            set { createSketchParabolaCommand.FocalLength = value; }
        }
        #endregion
        #region Event Handlers

        /// <summary>
        /// Returns at once while SendTemporaryCommand writes FocalLength itself, so that write does
        /// not re-enter AdjustFocalLength and commit.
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

            // With only the first pick made, a duplicate of it becomes the second entry.
            if (SelectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }

            // Only a focal-length edit moves the vertex point; any other property just refreshes
            // the preview below.
            if (propChangeArg.PropertyName == "FocalLength")
            {
                AdjustFocalLength();
            }

            CreateSketchParabolaCmd command = CurrentCommand as CreateSketchParabolaCmd;
            command.Update();
        }

        /// <summary>
        /// Keeps the focus fixed and slides the vertex point along the focus-to-vertex direction to
        /// the new focal length. Example: focus (0,0,0), vertex (0,2,0) and focal length 5 give
        /// direction (0,1,0) and a vertex point at (0,5,0).
        /// </summary>
        public void AdjustFocalLength()
        {
            IwVector3d center = createSketchParabolaCommand.FocusPoint;
            IwVector3d outerPoint = createSketchParabolaCommand.VertexPoint - center;
            // A direction shorter than 1e-12 stays unnormalised, so a vertex point lying on the
            // focus stays there.
            if (outerPoint.Length() > 1e-12)
                outerPoint.Unitize();
            
            IwVector3d newpoint = center + FocalLength.DistanceInUnits * outerPoint;
            
            createSketchParabolaCommand.VertexPoint = newpoint;


            CreateSketchParabolaCmd command = CurrentCommand as CreateSketchParabolaCmd;
            command.Update();

            // Commits at once when four picks exist and trims to the first pick. With fewer picks,
            // it appends the last entry again, so each focal-length edit at that stage adds one
            // entry.
            SendPermanentCommandIfNecessary();
            

        }

        #endregion
        
        public override string ToString()
        {
            String str = "Create Parabola:\n"
            + "    Click to place Origin, then Vertex, then to set the left and right bounds\n"
            + "    Press Backspace to remove last point\n"
            + "    Right Click to end";
            return String.Format(str);
        }
       
        public override void SendCommand()
        {
            SendTemporaryCommand();
        }

        public override void SendTemporaryCommand()
        {
            // Nothing is previewed until all four picks exist.
            if (m_selectedPoints.Size < numPointsNeeded)
            {
                return;
            }

            IwSelectedPoint firstPoint = m_selectedPoints[0];
            IwSelectedPoint secondPoint = m_selectedPoints[1];
            IwSelectedPoint thirdPoint = m_selectedPoints[2];
            IwSelectedPoint fourthPoint = m_selectedPoints[3];

            if (fourthPoint is null || thirdPoint is null || secondPoint is null || firstPoint is null)
            {
                IwAssert.Fails();
                return;
            }
            
            // Focus and vertex must be at least 1e-12 apart in world coordinates, and so must the
            // left and right points.
            if (firstPoint.point.DistanceBetween(secondPoint.point) < 1E-12)
            {
                // too small of a delta - no parabola to create
                return;
            }

            if (fourthPoint.point.DistanceBetween(thirdPoint.point) < 1E-12)
            {
                // too small of a delta - no parabola to create
                return;
            }
            
            int deltaX = System.Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX);
            int deltaY = System.Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY);
            
            // The first two clicks also need a summed horizontal and vertical screen offset of 5
            // or more. Offsets of 3 and 1 give 4 and no preview.
            if ((deltaX+deltaY) < 5)
            {
                // too small of a delta - no parabola to create
                return;
            }

            IwSketchVertex firstVertex = firstPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex secondVertex = secondPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex thirdVertex = thirdPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex fourthVertex = fourthPoint.subObjectHit as IwSketchVertex;

            // When the first pick is on a vertex, the casts are written back, so later picks not
            // on a vertex lose their hit and become free points.
            if (firstVertex != null) 
            {
                this.m_selectedPoints[0].subObjectHit = firstVertex;
                this.m_selectedPoints[1].subObjectHit = secondVertex;
                this.m_selectedPoints[2].subObjectHit = thirdVertex;
                this.m_selectedPoints[3].subObjectHit = fourthVertex;
            }
            

            if(SketchExec.Sketch.GetConstructionCurve() != null)
            {
                this.intData = SketchExec.Sketch.GetConstructionCurve().LongData;
                this.doubleData = SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }
       

            // Inverting the sketch plane maps world picks into the sketch's own frame, which the
            // commands store.
            IwAxis2Placement invertedSketchPlane = SketchExec.Sketch.m_sketchPlane.Invert();
            IwVector3d localcenter = invertedSketchPlane.TransformPoint(firstPoint.point);
            IwVector3d localouter = invertedSketchPlane.TransformPoint(secondPoint.point);
            IwVector3d localleft = invertedSketchPlane.TransformPoint(thirdPoint.point);
            IwVector3d localright = invertedSketchPlane.TransformPoint(fourthPoint.point);

            // -1 marks a free point. Resetting first stops IDs from an earlier preview from
            // remaining after a pick leaves a vertex.
            createSketchParabolaCommand.FocusID = -1;
            createSketchParabolaCommand.VertexID = -1;
            createSketchParabolaCommand.LeftID = -1;
            createSketchParabolaCommand.RightID = -1;
            
            
            if (firstVertex != null)
            {
                createSketchParabolaCommand.FocusID = firstVertex.UniqueId;
            }
            if (secondVertex != null)
            {
                createSketchParabolaCommand.VertexID = secondVertex.UniqueId;
            }
            if (thirdVertex != null)
            {
                createSketchParabolaCommand.LeftID = thirdVertex.UniqueId;
            }
            if (fourthVertex != null)
            {
                createSketchParabolaCommand.RightID = fourthVertex.UniqueId;
            }
            
            createSketchParabolaCommand.FocusPoint = localcenter;
            createSketchParabolaCommand.VertexPoint = localouter;
            createSketchParabolaCommand.LeftPoint = localleft;
            createSketchParabolaCommand.RightPoint = localright;

            // FocalLength becomes the sketch-local focus-to-vertex distance; for example, focus
            // (0,0,0) and vertex (0,2,0) give 2. Notifications are off so the write does not call
            // AdjustFocalLength and commit. The finally block restores them even if the write
            // throws.
            PropertyChangeNotificationTurnedOff = true;
            try
            {
                Distance d = new Distance(localcenter.DistanceBetween(localouter));
                this.FocalLength = d;
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }

            // The first preview pushes the command onto the scratch stack. Later ones undo and
            // redo that same entry to replay it with the new points, then rebuild the curves and
            // signal the change for redraw.
            if (tempSketchExec.CommandStack.Commands.Count == 0)
            {
                createSketchParabolaCommand.Send();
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
        /// With four picks, sends a new command to the real executive, built from the preview's
        /// sketch-local points and vertex IDs (-1 for free points). It then keeps only the first
        /// pick as the start of the next parabola. With any other count, it appends the last entry
        /// again as the next moving point.
        /// </summary>
        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 4)
            {
                IwSketchVertex firstVertex = m_selectedPoints[0].subObjectHit as IwSketchVertex;
                IwSketchVertex secondVertex = m_selectedPoints[1].subObjectHit as IwSketchVertex;
                IwSketchVertex thirdVertex = m_selectedPoints[2].subObjectHit as IwSketchVertex;
                IwSketchVertex fourthVertex = m_selectedPoints[3].subObjectHit as IwSketchVertex;
                
                int firstVert = -1, secondVert = -1, thirdVert = -1, fourthVert = -1;
                if (firstVertex != null)
                {
                    firstVert = firstVertex.UniqueId;
                }
                if (secondVertex != null)
                {
                    secondVert = secondVertex.UniqueId;
                }
                if (thirdVertex != null)
                {
                    thirdVert = thirdVertex.UniqueId;
                }
                if (fourthVertex != null)
                {
                    fourthVert = fourthVertex.UniqueId;
                }

                
                AbstractSubObjectCommand command = new CreateSketchParabolaCmd(SketchExec,firstVert, secondVert, thirdVert, fourthVert, createSketchParabolaCommand.FocusPoint, createSketchParabolaCommand.VertexPoint,createSketchParabolaCommand.LeftPoint, createSketchParabolaCommand.RightPoint);
                command.Send();
                SketchExec.Invalidate(ValidationTypes.kAll);
                SketchObject.Invalidate(ValidationTypes.kAll);
                m_selectedPoints.SetSize(1);
            }
            else
            {
                int firstPoint = m_selectedPoints.Size;
                m_selectedPoints.Add(m_selectedPoints[firstPoint - 1]);
            }

            RepaintAllViews();
            MouseIsDown = false;
        }
        #region Overriden Methods
        /// <summary>
        /// The scratch sketch shares the real sketch plane so preview coordinates match committed
        /// ones. Without SketchExec the previous scratch executive stays. The preview command is
        /// created only once, then handed to the property grid.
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
                CurrentCommand = new CreateSketchParabolaCmd(this.tempSketchExec, -1, -1, -1 ,-1, new IwVector3d(), new IwVector3d(), new IwVector3d(), new IwVector3d());
            }
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }
        #endregion
    }
}
