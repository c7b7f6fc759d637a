/*
 * Mirror-edges mode. Edges selected before the mode starts are recorded as edge IDs. The user then
 * picks one more edge, whose two end vertices are passed as vertex IDs. Releasing the mouse over
 * an accepted edge sends the command and leaves the mode. MouseMove only hovers, without the base
 * three-point preview. The send override drops the command and pops the mode, and it does not call
 * CalculateValue.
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
    public class VPGACreateSketchMirrorEdgesCmdMode : AbstractInteractiveCreateConstraintCmdMode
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
        CreateSketchMirrorEdgesCmd? m_createSketchMirrorEdgesConstraintCmd { get { return this.CurrentCommand as CreateSketchMirrorEdgesCmd; } }

        public VPGACreateSketchMirrorEdgesCmdMode()
        {
            this.oneSelectedPointsPrompt = "Mirror PointPrimitives Constraint:\nPick and line or construction line to mirror vertices";

        }
        public override bool HasMouseUpLocked()
        {
            return true;
        }

        public override string ToString()
        {
            return $"Mirror Edges:\n   Pick and line or construction line.\n";
        }
        /// <summary>
        /// Acts only on a release with one hover point over an edge. The base
        /// CheckAcceptedCurveType returns true for any edge, so the type check never rejects here.
        /// </summary>
        public override void MouseUp(object? sender, IwMouseData mData)
        {
            if (this.SelectedPoints.Size == 1)
            {
                IwSelectedPoint selPoint = this.SelectedPoints.LastElement;
                if (selPoint.ObjectHit !=null)
                {
                    IwSketchEdge edgeHit = selPoint.SubObjectHit as IwSketchEdge;
                    if (edgeHit != null)
                    {
                        if (!CheckAcceptedCurveType(edgeHit))
                        {
                            return;
                        }
                        // The picked edge goes in as its start and end vertex IDs, while EdgeIDs
                        // holds the edges selected at BeginMode.
                        VertexIDs.Add(edgeHit.StartVertex.UniqueGUID);
                        VertexIDs.Add(edgeHit.EndVertex.UniqueGUID);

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
        /// Creates the command if none is held, then records the selected edges.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Placed here instead of constructor so that the command is available to the MainWindow.
            if (this.CurrentCommand == null)
            {
                this.CurrentCommand = new CreateSketchMirrorEdgesCmd(this.SketchExec);
            }

            IwTArray<IwSketchEdge> selectedEdges = this.SketchExec.GetSelectedSketchEdges();
            // A null selection leaves EdgeIDs as it was.
            if (selectedEdges != null)
            {
                foreach (IwSketchEdge edge in selectedEdges)
                {
                    // The inner loop visits each edge once per vertex, but AddUnique keeps one
                    // entry per edge, so a two-vertex edge is added once, not twice.
                    foreach (IwSketchVertex vertex in edge.Vertices)
                    {
                        this.EdgeIDs.AddUnique(edge.UniqueGUID);
                    }
                }
            }
            this.dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
        }
    }
}
