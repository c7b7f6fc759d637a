/*
 * Points-onto-edge mode. BeginMode rebuilds the command's vertex and edge lists from the current
 * sketch selection. The user then picks one more vertex, which is appended to the vertex list
 * before the command is sent. Picking uses the vertex filter, so only vertices are hit while
 * hovering. Like the other single-pick modes, MouseMove skips the three-point preview, and the
 * send override drops the command and pops the mode.
 */
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// The Mouse cmd mode methods are not messages they are dungeon, they do not document what the hell the state is.  That means you probably
    /// can add a set of check/fields member of the class to DIY a state oriented logic.  Don't use MouseMove to infer other logic like using sender.
    /// </summary>
    public class VPGACreateSketchPointsOntoEdgeConstraintCmdMode : AbstractInteractiveCreateConstraintCmdMode
    {
        public override IwSubObjectFilterType SubObjectPickingFilter
        {
            get
            {
                return IwSubObjectFilterType.Vertex;
            }
        }
        public override void CalculateValue()
        {
        }
        CreateSketchPointsOnToEdgeConstraintCmd? m_createSketchPointsOnEdgeConstraintCmd { get { return this.CurrentCommand as CreateSketchPointsOnToEdgeConstraintCmd; } }

        public VPGACreateSketchPointsOntoEdgeConstraintCmdMode()
        {
            this.oneSelectedPointsPrompt = "PointOn Constraint:\nPick and edge to move selected vertices onto.";

        }
        public override bool HasMouseUpLocked()
        {
            return true;
        }

        public override string ToString()
        {
            return $"Point(s) On Edge Constraint:\n   Click to choose an edge for vertices to be moved to.\n";
        }
        /// <summary>
        /// Fires the command on the first release with a vertex under the cursor, adding that
        /// vertex's ID to the selected vertices. A release over nothing does nothing.
        /// </summary>
        public override void MouseUp(object? sender, IwMouseData mData)
        {
            if (this.SelectedPoints.Size == 1)
            {
                IwSelectedPoint selPoint = this.SelectedPoints.LastElement;
                if (selPoint.ObjectHit !=null)
                {
                    IwSketchVertex vertexHit = selPoint.SubObjectHit as IwSketchVertex;
                    if (vertexHit != null)
                    {
                        this.VertexIDs.Add(vertexHit.UniqueGUID);
                        SendPointCollectionCommand();
                    }
                }
            }
        }
        public override void MouseMove(object? sender, IwMouseData mData)
        {
            PickPointAndAdd(mData.X, mData.Y);

            Global.RepaintAllViews();
        }
        /// <summary>
        /// Sends, then clears the command and leaves the mode. CalculateValue is not called here.
        /// </summary>
        public override IwStatus SendPointCollectionCommand()
        {
            this.CurrentCommand.Send();
            this.CurrentCommand = null;
            this.SketchExec.Invalidate(ValidationTypes.None | ValidationTypes.AllGraphics);
            this.SketchObject.Invalidate(ValidationTypes.None | ValidationTypes.AllGraphics);
            Global.RepaintAllViews();
            Global.CommandModeController.PopCommandMode(cancelCurrentMode: false);

            return IwStatus.Success;
        }
        /// <summary>
        /// Both lists are reset before refilling, so a repeated BeginMode reflects only the current
        /// selection. A null selection of either kind leaves that list empty.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Placed here instead of constructor so that the command is available to the MainWindow.
            if (this.CurrentCommand == null)
            {
                this.CurrentCommand = new CreateSketchPointsOnToEdgeConstraintCmd(this.SketchExec);
            }

            IwTArray<IwSketchVertex> selectedVerts = this.SketchExec.GetSelectedSketchVertices();
            this.VertexIDs.ReSet();
            if (selectedVerts != null)
            {
                foreach (IwSketchVertex vert in selectedVerts)
                {
                    this.VertexIDs.Add(vert.UniqueGUID);
                }
            }
            this.EdgeIDs.ReSet();
            var edges = this.SketchExec.GetSelectedSketchEdges();
            if (edges != null)
            {
                foreach (IwSketchEdge edge in edges)
                {
                    this.EdgeIDs.Add(edge.UniqueGUID);
                }
            }
            this.dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
        }
    }
}
