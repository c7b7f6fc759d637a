/*
 * Places one sketch point from a single click. Clicks collect in m_selectedPoints, and
 * SendTemporaryCommand maps the first one into sketch-plane coordinates. It then previews that
 * point through a CreateSketchPointCmd running on a temporary SketchExecutive that BeginMode
 * builds. SendPermanentCommandIfNecessary sends a new CreateSketchPointCmd to the real SketchExec,
 * built from the previewed Point. BeginMode must therefore run before either send, and a preview
 * should have set Point before the permanent send.
 */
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
    public class VPGACreateSketchPointCmdMode : VPGACreateSketchBaseCmdMode
    {
        /// <summary>
        /// Preview command that runs on tempSketchExec; its Point is read back when the permanent
        /// command is built.
        /// </summary>
        private CreateSketchPointCmd createSketchPointCmd;

        public override AbstractSketchingCmd CurrentCommand
        {
            get { return this.createSketchPointCmd; }
            set
            {
                this.createSketchPointCmd = value as CreateSketchPointCmd;
                if (this.createSketchPointCmd != null)
                    this.createSketchPointCmd.PropertyChanged += this.OnCommandPropChange;
            }
        }

        public VPGACreateSketchPointCmdMode()
        {
            this.zeroSelectedPointsPrompt = "Create Polygon:\n" + "Click Center Point of Polygon";
            this.oneSelectedPointsPrompt = "Create Polygon:\n" + "Click Outer Point of Polygon";

            this.intData = new IwTArray<int>();
            this.doubleData = new IwTArray<double>();
            this.numPointsNeeded = 1;
        }

        /// <summary>
        /// Returns early when there is no command or while PropertyChangeNotificationTurnedOff is
        /// set. Otherwise, if exactly one point is selected, it appends a new IwSelectedPoint built
        /// from it.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (this.CurrentCommand == null)
                return;

            if (this.PropertyChangeNotificationTurnedOff)
                return;

            
            if (this.m_selectedPoints.Size == 1)
            {
                IwSelectedPoint secondPointCopy = new IwSelectedPoint(this.m_selectedPoints[0]);
                this.m_selectedPoints.Add(secondPointCopy);
            }
        }

        public override string ToString()
        {
            return string.Format(
    "Create Point:\n    Click to place a Point\n    Press Backspace to remove last vertex\n    Right Click to end");
        }

        public override void SendCommand()
        {
            this.SendTemporaryCommand();
        }

        /// <summary>
        /// Needs at least one selected point, and only index 0 is used; a null entry asserts and
        /// returns.
        /// </summary>
        public override void SendTemporaryCommand()
        {
            if (m_selectedPoints.Size < 1)
            {
                return;
            }
			IwSelectedPoint point = m_selectedPoints[0];
			if (point == null)
			{
				IwAssert.Fails();
				return;
			}

			IwSketchVertex sketchVertex = point.subObjectHit as IwSketchVertex;
			if (sketchVertex != null)
			{
				m_selectedPoints[0].subObjectHit = sketchVertex;
			}
			if (this.SketchExec.Sketch.GetConstructionCurve() != null)
			{
				// Set intData to the intData of the construction curve edges so it gets copied into our new edge
				intData = this.SketchExec.Sketch.GetConstructionCurve().LongData;
				// Same for anything doubleData
				doubleData = this.SketchExec.Sketch.GetConstructionCurve().DoubleData;
			}

            // The inverted sketch plane maps the world-space click into sketch-local coordinates,
            // which is what Point stores.
            IwAxis2Placement inverse = this.SketchExec.Sketch.m_sketchPlane.Invert();

            IwVector3d pt = inverse.TransformPoint(point.point);
			// -1 stands for a click that did not land on an existing IwSketchVertex; otherwise
			// that vertex's UniqueId is passed on.
			createSketchPointCmd.pointVertexID = -1;
			if (sketchVertex != null)
			{
				createSketchPointCmd.pointVertexID = sketchVertex.UniqueId;
			}
            createSketchPointCmd.Point = pt;

            // The first preview is sent onto the empty temporary stack. Later calls undo and redo
            // the existing preview after its fields changed, then refresh the curves and report a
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
        /// With one selected point, it sends a new point command to the real sketch, using the
        /// second entry's vertex ID and the last preview's Point. It then invalidates structure on
        /// the executive and the sketch object and trims the selection to one entry. With any other
        /// count it only appends the first entry again. Every path repaints and clears MouseIsDown.
        /// </summary>
        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 1)
            {
                m_selectedPoints.Add(m_selectedPoints[0]);
            
                IwSketchVertex sketchVertex1 = m_selectedPoints[1].subObjectHit as IwSketchVertex;
                int pointVertexID = -1;
                if (sketchVertex1 != null)
                    pointVertexID = sketchVertex1.UniqueId;

                new CreateSketchPointCmd(this.SketchExec,
                    pointVertexID, createSketchPointCmd.Point)
                    .Send();
                SketchExec.Invalidate(ValidationTypes.STRUCTURE_VALID);
                SketchObject.Invalidate(ValidationTypes.STRUCTURE_VALID);
                m_selectedPoints.SetSize(1);
            }
            else
            {
                m_selectedPoints.Add(m_selectedPoints[0]);
            }

            Global.RepaintAllViews();

            MouseIsDown = false;
        }

        /// <summary>
        /// Previews go to a scratch IwSketch that shares the real sketch's plane under its own
        /// SketchExecutive. If SketchExec is null, the previous tempSketchExec is kept. A default
        /// command with no vertex (-1) at the origin is shown in the property grid.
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
                this.CurrentCommand = new CreateSketchPointCmd(this.tempSketchExec, -1, new IwVector3d());

            GlobalFramework.UICallback.SetPropertyGridObject(this.CurrentCommand);
        }

    }
}
