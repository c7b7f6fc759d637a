/*
 * Midpoint constraint mode. It starts from a single vertex already selected in the sketch and lets
 * the user hover over sketch edges. On mouse-up over an edge, it sends a command holding that
 * vertex and edge, then leaves the mode. BeginMode creates the command and seeds its vertex list,
 * MouseMove only picks and repaints, and MouseUp fills in the edge list and sends. The overridden
 * send skips CalculateValue, drops the command and pops the mode itself.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// The Mouse cmd mode methods are not messages they are dungeon, they do not document what the hell the state is.  That means you probably
    /// can add a set of check/fields member of the class to DIY a state oriented logic.  Don't use MouseMove to infer other logic like using sender.
    /// </summary>
    public class VPGACreateSketchMidPointConstraintCmdMode : AbstractInteractiveCreateConstraintCmdMode
    {
        public override IwSubObjectFilterType SubObjectPickingFilter
        {
            get
            {
                return IwSubObjectFilterType.Edge;
            }
        }
        CreateSketchMidPointConstraintCmd? createSketchMidPointConstraintCmd { get { return this.CurrentCommand as CreateSketchMidPointConstraintCmd; } }

        public override void CalculateValue()
        {
        }
        public VPGACreateSketchMidPointConstraintCmdMode()
        {
            this.oneSelectedPointsPrompt = "MidPoint Constraint:\nClick an edge.";
        }
        public override bool HasMouseUpLocked()
        {
            return true;
        }

        public override string ToString()
        {
            return $"MidPoint Constraint:\n   Select an edge to make move point to it's midpoint\n";
        }
        /// <summary>
        /// After the first mouse move, PickPointAndAdd keeps exactly one hover point, so Size == 1
        /// means an edge may be under the cursor. A release before any move does nothing.
        /// </summary>
        public override void MouseUp(object? sender, IwMouseData mData)
        {
            this.MouseIsDown = false;
            if (this.SelectedPoints.Size == 1)
            {
                IwSelectedPoint selPoint = this.SelectedPoints.LastElement;
                if (selPoint.ObjectHit != null)
                {
                    IwSketchEdge edgeHit = selPoint.SubObjectHit as IwSketchEdge;
                    if (edgeHit != null)
                    {
                        // Reset first so the command carries exactly one edge: the one the mouse
                        // was released over.
                        this.EdgeIDs.ReSet();
                        this.EdgeIDs.Add(edgeHit.UniqueGUID);
                        SendPointCollectionCommand();
                    }
                }
            }
        }
        /// <summary>
        /// Overrides the base move, so there is no three-point preview and no Position update; only
        /// the hover pick and the repaint happen.
        /// </summary>
        public override void MouseMove(object? sender, IwMouseData mData)
        {
            PickPointAndAdd(mData.X, mData.Y);

            Global.RepaintAllViews();
        }
        /// <summary>
        /// Unlike the base send, this one leaves the mode right after sending. CurrentCommand is
        /// cleared first, and the accepted flag is never set.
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
        /// Creates the command only when none is held, so a repeated BeginMode keeps the existing
        /// one. The vertex list is then reset to the single selected vertex.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Placed here instead of constructor so that the command is available to the MainWindow.
            if (this.CurrentCommand == null)
            {
                this.CurrentCommand = new CreateSketchMidPointConstraintCmd(this.SketchExec);
            }

            // The single vertex from the sketch selection is the only vertex the command receives.
            IwSketchVertex vertex = this.SketchExec.GetSingleVertexFromSelection();
            this.VertexIDs.ReSet();
            this.VertexIDs.Add(vertex.UniqueGUID);
            this.dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
        }

        /// <summary>
        /// The base EndMode leaves CurrentCommand null. Afterwards the grid is pointed at the
        /// sketch again and the picked points are reset.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            GlobalCore.UICallback.SetPropertyGridObject(GlobalCore.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null)
            {
                this.CurrentCommand.Dispose();
                CurrentCommand = null;
            }
            this.SelectedPoints.ReSet();
        }
    }
}
