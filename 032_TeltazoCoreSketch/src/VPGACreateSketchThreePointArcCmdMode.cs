/*
 * Drives interactive creation of a sketch arc through a start point, an end point and a third
 * point that sets its height. Picks collect in m_selectedPoints. SendTemporaryCommand converts
 * them to sketch coordinates and feeds them into one preview command on a temporary executive made
 * by BeginMode, which must run first. SendPermanentCommandIfNecessary builds a matching command on
 * the real executive once three points exist and resets the picks. Edits in the property grid only
 * re-run the preview command's Update.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSketch
{
    /// <summary>
    /// This class manages the Create Sketch Three Point Arc Mode
    /// </summary>
    public class VPGACreateSketchThreePointArcCmdMode : VPGACreateSketchBaseCmdMode
    {
        /// <summary>
        /// Preview command on the temporary executive. All point and vertex ID updates go here
        /// until commit.
        /// </summary>
        private CreateSketchThreePointArcCmd createSketchThreePointArcCmd;

        public override AbstractSketchingCmd CurrentCommand
        {
            get
            {
                return createSketchThreePointArcCmd;
            }
            set
            {
                // A value of any other type is stored as null and gets no property-change handler.
                createSketchThreePointArcCmd = value as CreateSketchThreePointArcCmd;
                if (createSketchThreePointArcCmd != null)
                {
                    createSketchThreePointArcCmd.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public VPGACreateSketchThreePointArcCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Arc:\nClick First Point of Arc";
            oneSelectedPointsPrompt = "Create Arc:\nClick Second Point of Arc";
            oneSelectedPointsPrompt = "Create Arc:\nClick Height of Arc";
            intData = new IwTArray<int>(); ;
            doubleData = new IwTArray<double>();
            numPointsNeeded = 3;
            SelfSnappingEnabled = false;
        }

        /// <summary>
        /// There is no suppression flag here: every property change on the preview command triggers
        /// its Update.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            CurrentCommand.Update();
        }

        public void AdjustRadius()
        {
        }

        public override string ToString()
        {
            return string.Format("Create Three Point Arc:\n    Click to place Start and End Points, then determine height\n    Press Backspace to remove last vertex\n    Right Click to end");
        }


        public override void SendCommand()
        {
            SendTemporaryCommand();
        }

        public override void SendTemporaryCommand()
        {
            // Needs the start, end and height points before previewing.
            if (m_selectedPoints.Size < 3)
            {
                return;
            }

            IwSelectedPoint startPoint = m_selectedPoints[0];
            IwSelectedPoint endPoint = m_selectedPoints[1];
            // Index order is start, end, then the height point.
            IwSelectedPoint middlePoint = m_selectedPoints[2];

            if (middlePoint == null || endPoint == null || startPoint == null)
            {
                IwAssert.Fails();
                return;
            }


            int deltaScreenX = Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX);
            int deltaScreenY = Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY);

            // If start and end are within 5 summed pixels, they count as the same spot and nothing
            // is previewed.
            if (deltaScreenX + deltaScreenY < 5)
            {
                return;
            }

            IwSketchVertex startVert = startPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex endVert = endPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex middleVert = middlePoint.subObjectHit as IwSketchVertex;

            // When the start snapped to a vertex, end and height hits that are not vertices become
            // null.
            if (startVert != null)
            {
                m_selectedPoints[0].subObjectHit = startVert;
                m_selectedPoints[1].subObjectHit = endVert;
                m_selectedPoints[2].subObjectHit = middleVert;
            }

            if (SketchExec.Sketch.GetConstructionCurve() != null)
            {
                intData = SketchExec.Sketch.GetConstructionCurve().LongData;
                doubleData = SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }

            // The inverted sketch plane maps picked world points into sketch coordinates.
            IwAxis2Placement sketchCoords = SketchExec.Sketch.m_sketchPlane.Invert();

            IwVector3d sketchStartPoint = sketchCoords.TransformPoint(startPoint.point);
            IwVector3d sketchEndPoint = sketchCoords.TransformPoint(endPoint.point);
            IwVector3d sketchMiddlePoint = sketchCoords.TransformPoint(middlePoint.point);

            // -1 stands for a point not tied to an existing vertex. The IDs are reset on each pass
            // so that an old snap does not persist.
            createSketchThreePointArcCmd.StartVertexID = -1;
            createSketchThreePointArcCmd.EndVertexID = -1;
            createSketchThreePointArcCmd.MiddleVertexID = -1;


            if (startVert != null)
            {
                createSketchThreePointArcCmd.StartVertexID = startVert.UniqueId;
            }
            if (endVert != null)
            {
                createSketchThreePointArcCmd.EndVertexID = endVert.UniqueId;
            }
            if (middleVert != null)
            {
                createSketchThreePointArcCmd.MiddleVertexID = middleVert.UniqueId;
            }

            createSketchThreePointArcCmd.StartPoint = sketchStartPoint;
            createSketchThreePointArcCmd.EndPoint = sketchEndPoint;
            createSketchThreePointArcCmd.MiddlePoint = sketchMiddlePoint;

            // The first call sends the preview into the empty temporary stack. Later calls undo
            // and redo it with the new points, then refresh curves and mesh.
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

        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 3)
            {
                IwSketchVertex startVert = m_selectedPoints[0].subObjectHit as IwSketchVertex;
                IwSketchVertex endVert = m_selectedPoints[1].subObjectHit as IwSketchVertex;
                IwSketchVertex middleVert = m_selectedPoints[2].subObjectHit as IwSketchVertex;

                int startVertUnique = -1;
                int endVertUnique = -1;
                int middleVertUnique = -1;


                if (startVert != null)
                {
                    startVertUnique = startVert.UniqueId;
                }
                if (endVert != null)
                {
                    endVertUnique = endVert.UniqueId;
                }
                if (middleVert != null)
                {
                    middleVertUnique = middleVert.UniqueId;
                }

                // The constructor takes the height point's ID and position before those of start
                // and end.
                CreateSketchThreePointArcCmd c = new CreateSketchThreePointArcCmd(SketchExec, middleVertUnique, startVertUnique, endVertUnique, createSketchThreePointArcCmd.MiddlePoint, createSketchThreePointArcCmd.StartPoint, createSketchThreePointArcCmd.EndPoint);

                c.Send();
                SketchExec.Invalidate(ValidationTypes.ALL);
                SketchObject.Invalidate(ValidationTypes.ALL);
                // Keeps only the start point, so the next arc begins where this one began.
                m_selectedPoints.SetSize(1);
            }
            else
            {
                // With fewer than three points, a copy of the last point is appended, growing the
                // list toward three.
                int m_selectedPointSize = m_selectedPoints.Size;
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[m_selectedPointSize-1]));
            }
            Global.RepaintAllViews();
            MouseIsDown = false;

        }

        /// <summary>
        /// Creates a temporary executive on the sketch plane and, once only, the preview command.
        /// It then shows the command in the property grid.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (SketchExec != null)
            {
                IwSketch sketch = new IwSketch();
                sketch.m_sketchPlane = SketchExec.Sketch.m_sketchPlane;
                tempSketchExec = new SketchExecutive(this, sketch);
            }

            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchThreePointArcCmd(tempSketchExec, -1, -1, -1, new IwVector3d(), new IwVector3d(), new IwVector3d());
            }
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }
    }
}
