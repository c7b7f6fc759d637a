/*
 * Mirror-vertices mode. The command's vertex IDs come from the vertices selected before the mode
 * starts, or from the vertices of the selected edges when the vertex selection is null. The user
 * then picks one edge, and its ID is appended to the edge list before the command is sent. As in
 * the other single-pick modes, MouseMove only hovers, and the send override drops the command and
 * pops the mode.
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
    public class VPGACreateSketchMirrorVerticesCmdMode : AbstractInteractiveCreateConstraintCmdMode
    {
        public override IwSubObjectFilterType SubObjectPickingFilter
        {
            get
            {
                return IwSubObjectFilterType.Edge;
            }
        }
        public override void CalculateValue()
        {
        }
        CreateSketchMirrorVerticesCmd? m_createSketchMirrorEdgesCmd { get { return this.CurrentCommand as CreateSketchMirrorVerticesCmd; } }

        public VPGACreateSketchMirrorVerticesCmdMode()
        {
            this.oneSelectedPointsPrompt = "Mirror Vertices:\nPick and line or construction line to mirror vertices";

        }
        public override bool HasMouseUpLocked()
        {
            return true;
        }

        public override string ToString()
        {
            return $"Mirror Vertices Constraint:\n   Pick and line or construction line.\n";
        }
        /// <summary>
        /// The picked edge becomes the command's edge entry and the command is sent at once.
        /// Releases over vertices or empty space do nothing.
        /// </summary>
        public override void MouseUp(object? sender, IwMouseData mData)
        {
            if (this.SelectedPoints.Size == 1)
            {
                IwSelectedPoint selPoint = this.SelectedPoints.LastElement;
                if (selPoint.ObjectHit != null)
                {
                    IwSketchEdge? edgeHit = selPoint.SubObjectHit as IwSketchEdge;
                    if (edgeHit != null)
                    {
                        if (!CheckAcceptedCurveType(edgeHit))
                        {
                            return;
                        }
                        this.EdgeIDs.Add(edgeHit.UniqueGUID);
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
        /// Creates the command only when none is held, then fills the vertex list from the current
        /// selection.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Placed here instead of constructor so that the command is available to the MainWindow.
            if (this.CurrentCommand == null)
            {
                this.CurrentCommand = new CreateSketchMirrorVerticesCmd(this.SketchExec);
            }

            IwTArray<IwSketchVertex> selectedVerts = this.SketchExec.GetSelectedSketchVertices();
            if (selectedVerts != null)
            {
                // The list is reset only in this branch. A selection that is non-null but empty
                // yields an empty list, and the edge fallback is not tried.
                this.VertexIDs.ReSet();
                foreach (IwSketchVertex vert in selectedVerts)
                {
                    this.VertexIDs.Add(vert.UniqueGUID);
                }
            }
            else
            {
                // Fallback when the vertex selection is null: the vertices of every selected edge,
                // deduplicated. For example, two edges sharing a corner give three IDs rather than
                // four.
                IwTArray<IwSketchEdge> selectedEdges = this.SketchExec.GetSelectedSketchEdges();
                foreach (IwSketchEdge edge in selectedEdges)
                {
                    foreach (IwSketchVertex vertex in edge.Vertices)
                    {
                        this.VertexIDs.AddUnique(vertex.UniqueGUID);
                    }
                }
            }
            this.dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
        }
    }
}
