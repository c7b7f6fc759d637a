/*
 * Drives the interactive creation of a length constraint on a single sketch line. MouseMove keeps
 * one selection entry on the edge under the cursor. A click on a line calls SendCommand, which
 * stores the line's ID and its current start-to-end distance on the
 * CreateSketchLengthConstraintCmd and sends it. Later Length changes raised by the command run
 * Update. When the new length is at least twice or at most half the line's measured length, the
 * base class is asked to prompt for scaling the sketch. BeginMode creates the command, and EndMode
 * disposes it.
 */
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.CoreSketch
{
    /// <summary>
    /// Supports the Creation of a Length Constraint edge
    /// </summary>
    public class VPGACreateSketchLengthConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
        /// <summary>
        /// Null before BeginMode and after EndMode; Length and EdgeID read and write it directly.
        /// </summary>
        private CreateSketchLengthConstraintCmd createSketchLengthConstraintCmd;
        public AbstractSketchingCmd CurrentCommand
        {
            get { return createSketchLengthConstraintCmd; }
            set
            {
                createSketchLengthConstraintCmd = value as CreateSketchLengthConstraintCmd;
                if (createSketchLengthConstraintCmd != null)
                    createSketchLengthConstraintCmd.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnCommandPropChange);
            }
        }
        public VPGACreateSketchLengthConstraintCmdMode()
            : base()
        {
            // Only the zero-selection prompt is set; edge picking is switched on for MouseMove.
            zeroSelectedPointsPrompt = "Length Constraint:\nClick a Line or Two Points";
            this.RequirePickEdges = true;
            this.FirstPoint = true;
        }

        public Distance Length
        {
            // Assigning a new Distance here replaces the command's value, which
            // OnCommandPropChange watches by the name "Length".
            get { return createSketchLengthConstraintCmd.Length; }
            set { createSketchLengthConstraintCmd.Length = value; }
        }

        int EdgeID
        {
            get { return this.createSketchLengthConstraintCmd.EdgeID; }
            set { this.createSketchLengthConstraintCmd.EdgeID = value; }
        }

        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            // No notification flag is checked here, so every Length change this handler receives
            // runs Update and the scale check.
            if (CurrentCommand == null) return;
            if (propChangeArg.PropertyName == "Length")
            {
                this.createSketchLengthConstraintCmd.Update();

                // Scale the sketch if it's too big or too small
                //
                IwSketchEdge se = base.SketchExec.Sketch.GetEdgeFromID(EdgeID);
                double dLength = se.StartPoint.DistanceBetween(se.EndPoint);
                double ScaleFactor = Length.DistanceInUnits / dLength;
                if (ScaleFactor >= 2.0 || ScaleFactor <= 0.5)
                    base.PromptScaleSketch(ScaleFactor);
            }
        }

        //
        // Overrides
        //
        public override string ToString()
        {
            return string.Format("Length Constraint:\n" +
                                 "   Click a line to specify its length.\n" +
                                 "    Right Click to end");
        }

        /// <summary>
        /// Renders the edges for selection
        /// </summary>
        /// <param name="viewport"></param>
        public override void Render(Teltazo.VPGATopLevelObjects.Viewport viewport)
        {
            base.Render(viewport);
        }


        //Gets called when you left click in the viewport
        //
        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseIsDown = false;

            if (base.SelectedPoints.Size == 1)
            {
                // Only index 0 is ever used. A non-line edge returns and leaves the entry for the
                // next hover, and a click on nothing clears the list.
                IwSelectedPoint sp = base.SelectedPoints[0];

                if (sp.objectHit != null)
                {
                    IwSketchEdge se = sp.subObjectHit as IwSketchEdge;
                    if (se != null)
                    {
                        if (IwSketchEdgeType.Line != se.CurveType)
                            return;

                        // SendCommand reads the picked entry from the list, so it runs before
                        // Accept.
                        SendCommand();
                        Accept();
                    }
                }
                else
                    base.SelectedPoints.ReSet();
            }
        }


        /// <summary>
        /// Fine tune the position on mouse move. Give visual feedback of mouse.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="mData"></param>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            Global.ClearSelectionHits();

            
            IwSelectionType selType = IwSelectionType.SELECTED;
            if (RequirePickEdges)
            {
                // The pick always replaces index 0, so in this mode the list never holds more than
                // one entry.
                IwSelectedPoint sp = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.EDGE, selType, Global.ActiveViewport);

                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(sp);
                else
                    SelectedPoints[0] = sp;
            }
        }

        /// <summary>
        /// Applies the command
        /// </summary>
        public override void SendCommand()
        {
            if (SelectedPoints.Size == 1 && SelectedPoints.FirstElement != null)
            {
                IwSketchEdge se = SelectedPoints.FirstElement.subObjectHit as IwSketchEdge;
                // EdgeID is cleared to -1 before it is taken from the picked edge.
                EdgeID = -1;
                if (se != null)
                {
                    EdgeID = se.UniqueId;
                }

                // The constraint starts from the line's current length; for example, a line from
                // (0,0) to (3,4) gets a Length of 5.
                Length = new Distance(se.StartPoint.DistanceBetween(se.EndPoint));
                CurrentCommand.Send();
                // Marks every validation type except Setup and Selection as stale on the executor
                // and on the sketch object.
                this.SketchExec.Invalidate(ValidationTypes.ALL & ~(ValidationTypes.Setup | ValidationTypes.Selection));
                this.SketchObject.Invalidate(ValidationTypes.ALL & ~(ValidationTypes.Setup | ValidationTypes.Selection));
            }

            Global.RepaintAllViews();
            MouseIsDown = false;
        }

        /// <summary>
        /// Sets up the mode for usage
        /// </summary>
        /// <param name="workingCommand"></param>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // Created only when no command exists, with EdgeID -1 and an initial length of 1.0,
            // and then shown in the property grid.
            if (CurrentCommand == null)
                CurrentCommand = new CreateSketchLengthConstraintCmd(SketchExec, -1, 1.0);

            this.dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);

            GlobalFramework.UICallback.SetPropertyGridObject(this.CurrentCommand);
        }

        /// <summary>
        /// Clean up after the mode is advanced
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            // Base cleanup runs first; then the property grid returns to the edited sketch object,
            // the command is disposed and dropped, and the selection is emptied.
            base.EndMode(cancelCommand);

            GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null) CurrentCommand.Dispose();
            CurrentCommand = null;
            base.SelectedPoints.ReSet();
        }
    }
}
