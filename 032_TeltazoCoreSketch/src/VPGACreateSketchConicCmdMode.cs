/*
 * Lets the user sketch a conic from four clicks: start and end points, an origin, then a height
 * point, previewed on a scratch sketch before being committed. BeginMode makes a scratch executive
 * on a new sketch that shares the real sketch plane, and binds the preview command to it.
 * SendTemporaryCommand checks the picks, maps them to sketch-local coordinates and replays the
 * preview. It sets m_previewValid only when every check passes, and
 * SendPermanentCommandIfNecessary commits a fresh command to the real executive only while that
 * flag is set. Property-grid edits just refresh the preview.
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
using IwCommandStack = Teltazo.VPGASubObjectCommands.CommandStack; 
using IwGeometryUtilities = Teltazo.SolidsSharp.Core.IwGeometryUtilities; 

using static Teltazo.VPGASubObjectCommands.GlobalFramework;
using static Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.CoreSketch
{
    public class VPGACreateSketchConicCmdMode : VPGACreateSketchBaseCmdMode
    {
        #region Construction
        private CreateSketchConicCmd createSketchConicCommand;
        /// <summary>
        /// True only while the preview holds four picks that passed every check in
        /// SendTemporaryCommand. It is cleared at the start of each preview and after each commit,
        /// so a rejected layout is not committed.
        /// </summary>
        private bool m_previewValid;
        /// <summary>
        /// Anything other than a conic command sets the field to null. Each non-null assignment
        /// adds another PropertyChanged subscription to OnCommandPropChange.
        /// </summary>
        public override AbstractSketchingCmd CurrentCommand
        {
            get { return createSketchConicCommand; }
            set
            {
                createSketchConicCommand = value as CreateSketchConicCmd;
                if (createSketchConicCommand != null)
                {
                    createSketchConicCommand.PropertyChanged += OnCommandPropChange;
                }
            }
        }

        public VPGACreateSketchConicCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Conic:\nClick Start Point of Conic";
            oneSelectedPointsPrompt = "Create Conic:\nClick End Point of Conic";
            twoSelectedPointsPrompt = "Create Conic:\nClick Origin of Conic";
            moreThanTwoSelectedPointsPrompt = "Create Conic:\nClick Height of Conic";

            intData = new IwTArray<int>();
            doubleData = new IwTArray<double>();
            numPointsNeeded = 4;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Skipped while notifications are off. With only the start picked, it duplicates that
        /// entry as a second point, then refreshes the preview from the command's current values.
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

            if (SelectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }

            CreateSketchConicCmd command = CurrentCommand as CreateSketchConicCmd;
            command.Update();
        }
        #endregion
        
        public override string ToString()
        {
            String str = "Create Conic Curve:\n"
            + "    Click to place Start and End Points, then Origin, then the height of the curve\n"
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
            // Cleared first so that every early return below leaves the preview unusable for a
            // commit.
            m_previewValid = false;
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

            // Start and end must be at least 1e-12 apart in world coordinates, and so must the
            // origin and the height point, or no preview is built.
            if (firstPoint.point.DistanceBetween(secondPoint.point) < 1E-12)
            {
                // too small of a delta - no oval to create
                return;
            }

            if (fourthPoint.point.DistanceBetween(thirdPoint.point) < 1E-12)
            {
                // too small of a delta - no oval to create
                return;
            }
            
            int deltaX = System.Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX);
            int deltaY = System.Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY);
            
            // The start and end clicks also need a summed horizontal and vertical screen offset of
            // 5 or more. Offsets of 4 and 0 are rejected.
            if ((deltaX+deltaY) < 5)
            {
                // too small of a delta - no oval to create
                return;
            }

            IwSketchVertex firstVertex = firstPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex secondVertex = secondPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex thirdVertex = thirdPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex fourthVertex = fourthPoint.subObjectHit as IwSketchVertex;


            // Measures the origin against the start-end midpoint: height is the midpoint-to-origin
            // length, and the height point is checked along that unit direction. Example: start
            // (0,0,0) and end (4,0,0) give midpoint (2,0,0). An origin at (2,3,0) then gives
            // height 3 and direction (0,1,0).
            IwVector3d midpoint = (firstPoint.point + secondPoint.point)/2;
            IwVector3d diff = thirdPoint.point - midpoint;
            double height = diff.Length();
            diff.Unitize();
            double distance;
            IwGeometryUtilities.LineClosestPoint(midpoint, diff, fourthPoint.point, out distance);
            // The distance from LineClosestPoint must lie between 0 and height. With height 3, a
            // value of 1 is drawn, while -1 or 3.5 leaves no valid preview.
            if(distance < 0 || distance > height)
            {
                return;
            }

            // When the start is on a vertex, the cast results are written back, so later picks not
            // on a vertex lose their hit.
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
            IwVector3d localstart = invertedSketchPlane.TransformPoint(firstPoint.point );
            IwVector3d localend = invertedSketchPlane.TransformPoint(secondPoint.point);
            IwVector3d localtopvert = invertedSketchPlane.TransformPoint(thirdPoint.point);
            IwVector3d localmidShoulder = invertedSketchPlane.TransformPoint(fourthPoint.point);

            // Reset to -1, meaning a free point, so IDs from an earlier preview do not remain
            // after a pick leaves a vertex.
            createSketchConicCommand.StartID = -1;
            createSketchConicCommand.EndID = -1;
            createSketchConicCommand.TopVertID = -1;
            createSketchConicCommand.ShoulderID = -1;
            
            
            if (firstVertex != null)
            {
                createSketchConicCommand.StartID = firstVertex.UniqueId;
            }
            if (secondVertex != null)
            {
                createSketchConicCommand.EndID = secondVertex.UniqueId;
            }
            if (thirdVertex != null)
            {
                createSketchConicCommand.TopVertID = thirdVertex.UniqueId;
            }
            if (fourthVertex != null)
            {
                createSketchConicCommand.ShoulderID = fourthVertex.UniqueId;
            }
            createSketchConicCommand.StartPoint = localstart;
            createSketchConicCommand.EndPoint = localend;
            createSketchConicCommand.TopVertPoint = localtopvert;
            createSketchConicCommand.ShoulderPoint = localmidShoulder;
            m_previewValid = true;


            // The first preview pushes the command onto the scratch stack. Later ones undo and
            // redo that same entry so it replays with the new points, then rebuild the curves and
            // signal the change for redraw.
            if (tempSketchExec.CommandStack.Commands.Count == 0)
            {
                createSketchConicCommand.Send();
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
        /// With four picks and a valid preview, sends a new command to the real executive, built
        /// from the preview's sketch-local points and vertex IDs (-1 for free points). It then
        /// keeps only the start pick and clears the flag. Below four picks, it appends the last
        /// entry again as the next moving point. Four picks with an invalid preview change nothing
        /// but the repaint.
        /// </summary>
        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 4 && m_previewValid)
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

                
                AbstractSubObjectCommand command = new CreateSketchConicCmd(SketchExec,firstVert, secondVert, thirdVert,fourthVert ,createSketchConicCommand.StartPoint, createSketchConicCommand.EndPoint, createSketchConicCommand.TopVertPoint,createSketchConicCommand.ShoulderPoint);
                command.Send();
                SketchExec.Invalidate(ValidationTypes.kAll);
                SketchObject.Invalidate(ValidationTypes.kAll);
                // The kept first entry becomes the start point of the next conic.
                m_selectedPoints.SetSize(1);
                m_previewValid = false;
            }
            else if (m_selectedPoints.Size != 4)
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
        /// ones. The preview command is created only once, then handed to the property grid.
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
                CurrentCommand = new CreateSketchConicCmd(this.tempSketchExec, -1, -1, -1, -1, new IwVector3d(), new IwVector3d(), new IwVector3d(), new IwVector3d());
            }
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }
        #endregion
    }
}
