/*
 * Runs the three-point circle tool: three selected points are passed to a
 * CreateSketchPerimeterCircleCmd in sketch-local coordinates. The circle is previewed on a
 * temporary executive built by BeginMode and committed to SketchExec by
 * SendPermanentCommandIfNecessary. SendTemporaryCommand fills the shared command's points and
 * vertex ids, and records half the distance between the first two points in CircleRadius.
 * SendPermanentCommandIfNecessary either commits a full set of three points or extends a shorter
 * list by copying its last point.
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
    public class VPGACreateSketchPerimeterCircleCmdMode : VPGACreateSketchBaseCmdMode
    {
        /// <summary>
        /// Shared preview command, set through CurrentCommand; SendTemporaryCommand writes the
        /// three perimeter points and their vertex ids into it.
        /// </summary>
        CreateSketchPerimeterCircleCmd createSketchPeriCircleCommand;
        /// <summary>
        /// Keeps the value only if it is a CreateSketchPerimeterCircleCmd, via the as cast, and
        /// subscribes OnCommandPropChange to it.
        /// </summary>
        public override AbstractSketchingCmd CurrentCommand
        {
            get
            {
                return createSketchPeriCircleCommand;
            }
            set
            {
                createSketchPeriCircleCommand = value as CreateSketchPerimeterCircleCmd;
                if (createSketchPeriCircleCommand != null)
                {
                     createSketchPeriCircleCommand.PropertyChanged += OnCommandPropChange;
                }
            }
        }

        /// <summary>
        /// numPointsNeeded is 3, matching the three perimeter points read in SendTemporaryCommand
        /// and SendPermanentCommandIfNecessary.
        /// </summary>
        public VPGACreateSketchPerimeterCircleCmdMode()
            : base()
        {
            this.zeroSelectedPointsPrompt = "Create Circle:\n" +
            "Click First Point of Circle";
            this.oneSelectedPointsPrompt = "Create Circle:\n" +
                "Click Second Point of Circle";
            this.oneSelectedPointsPrompt = "Create Circle:\n" +
                "Click Third Point of Circle";
            this.intData = new IwTArray<int>();
            this.doubleData = new IwTArray<double>();
            this.numPointsNeeded = 3;
        }

        /// <summary>
        /// Written by SendTemporaryCommand from the first two points.
        /// </summary>
        public double CircleRadius {get;set;}
        
        /// <summary>
        /// Every property change on the shared command calls its Update, with no filtering by
        /// property name.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            CurrentCommand.Update();
        }

        public void AdjustRadius()
        {
            
        }

        public override String ToString()
        {
            return String.Format("Create Circle:" +
                            "\n    Click to place a Vertex" +
                            "\n    Press Backspace to remove last vertex" +
                            "\n    Right Click to end");
        }

        public override void SendCommand()
        {
            SendTemporaryCommand();
        }

        public override void SendTemporaryCommand()
        {
            // All three perimeter points must exist before a preview.
            if (m_selectedPoints.Size < 3)
                return;
            VPGASubObjectCommands.IwSelectedPoint point1 = m_selectedPoints[0];
            VPGASubObjectCommands.IwSelectedPoint point2 = m_selectedPoints[1];
            VPGASubObjectCommands.IwSelectedPoint point3 = m_selectedPoints[2];
            // A missing point asserts and abandons the preview.
            if (point3 == null || point2 == null || point1 == null)
            {
                IwAssert.Fails();
                return;
            }
            // The 5-pixel Manhattan test compares only the first and second picks; the third pick
            // is not measured against either.
            if ((Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX) + (Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY)) < 5))
                return;

            IwSketchVertex sketchVertex1 = point1.subObjectHit as IwSketchVertex;
            IwSketchVertex sketchVertex2 = point2.subObjectHit as IwSketchVertex;
            IwSketchVertex sketchVertex3 = point3.subObjectHit as IwSketchVertex;
            if (sketchVertex1 != null)
            {
                m_selectedPoints[0].subObjectHit = sketchVertex1;
                m_selectedPoints[1].subObjectHit = sketchVertex2;
                m_selectedPoints[2].subObjectHit = sketchVertex3;
            }

            // A construction curve on the real sketch supplies intData and doubleData; without one
            // they keep their current values.
            if (SketchExec.Sketch.GetConstructionCurve() != null)
            {
                this.intData = SketchExec.Sketch.GetConstructionCurve().LongData;
                this.doubleData = SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }

            // All three picks are mapped from world space into sketch-local coordinates through
            // the inverted sketch-plane placement.
            IwAxis2Placement invertPlacement = SketchExec.Sketch.m_sketchPlane.Invert();
            IwVector3d transP1 = invertPlacement.TransformPoint(point1.point);
            IwVector3d transP2 = invertPlacement.TransformPoint(point2.point);
            IwVector3d transP3 = invertPlacement.TransformPoint(point3.point);

            // Ids are reset so any pick not on a vertex leaves -1 instead of an id from an earlier
            // pass.
            createSketchPeriCircleCommand.Point1ID = -1;
            createSketchPeriCircleCommand.Point2ID = -1;
            createSketchPeriCircleCommand.Point3ID = -1;

            if (sketchVertex1 != null)
                createSketchPeriCircleCommand.Point1ID = sketchVertex1.UniqueId;
            if (sketchVertex2 != null)
                createSketchPeriCircleCommand.Point2ID = sketchVertex2.UniqueId;
            if (sketchVertex3 != null)
                createSketchPeriCircleCommand.Point3ID = sketchVertex3.UniqueId;

            createSketchPeriCircleCommand.PointOne = transP1;
            createSketchPeriCircleCommand.PointTwo = transP2;
            createSketchPeriCircleCommand.PointThree = transP3;

            // Half the distance between the first two points: points (0,0) and (6,8) are 10 apart,
            // giving 5.
            double defaultRadius = transP1.DistanceBetween(transP2) / 2.0;
            CircleRadius = defaultRadius;

            // The first preview is sent onto the empty temporary stack; later ones replay that
            // command as a temporary undo and a permanent redo, then refresh the temporary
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
            // With three points the circle is committed as a fresh command on the real sketch
            // executive, using the selected points converted to sketch-local coordinates.
            if (m_selectedPoints.Size == 3)
            {
                IwSketchVertex sketchVertex1 = m_selectedPoints[0].subObjectHit as IwSketchVertex;
                IwSketchVertex sketchVertex2 = m_selectedPoints[1].subObjectHit as IwSketchVertex;
                IwSketchVertex sketchVertex3 = m_selectedPoints[2].subObjectHit as IwSketchVertex;

                int point1Id = -1;
                int point2Id = -1;
                int point3Id = -1;

                if (sketchVertex1 != null)
                    point1Id = sketchVertex1.UniqueId;
                if (sketchVertex2 != null)
                    point2Id = sketchVertex2.UniqueId;
                if (sketchVertex3 != null)
                    point3Id = sketchVertex3.UniqueId;

                // The picks are transformed here from m_selectedPoints themselves, not read back
                // from the shared preview command.
                IwAxis2Placement invertPlacement = SketchExec.Sketch.m_sketchPlane.Invert();
                new CreateSketchPerimeterCircleCmd(SketchExec, point1Id, point2Id, point3Id, invertPlacement.TransformPoint(m_selectedPoints[0].point), invertPlacement.TransformPoint(m_selectedPoints[1].point), invertPlacement.TransformPoint(m_selectedPoints[2].point)).Send();

                SketchExec.Invalidate((ValidationTypes)524255L);
                this.SketchObject.Invalidate((ValidationTypes)524255L);
                // After the commit, the list is reset instead of being trimmed to one point as the
                // rectangle modes do.
                m_selectedPoints.ReSet();
            }
            // The checks are not else-linked and run from two down to one: two points gain a copy
            // of the second and become three, which the size-one check then skips, while one point
            // gains a copy of the first, so these checks add at most one point per call.
            if (m_selectedPoints.Size == 2)
            {
                m_selectedPoints.Add(new VPGASubObjectCommands.IwSelectedPoint(m_selectedPoints[1]));
            }
            if (m_selectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new VPGASubObjectCommands.IwSelectedPoint(m_selectedPoints[0]));
            }

            Global.RepaintAllViews();

            // MouseIsDown is cleared whatever branch ran.
            MouseIsDown = false;
        }

        /// <summary>
        /// Builds the temporary executive when SketchExec exists, creates the shared command once,
        /// and shows it in the property grid.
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
                // -1 ids and default vectors stand for no points picked yet; SendTemporaryCommand
                // overwrites them.
                this.CurrentCommand = new CreateSketchPerimeterCircleCmd(tempSketchExec, -1, -1, -1, new IwVector3d(), new IwVector3d(), new IwVector3d());
            }

            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }
    }
}
