/*
 * Drives the interactive creation of a perpendicular constraint between two different sketch
 * lines. MouseMove keeps the last entry of SelectedPoints on the edge under the cursor. A first
 * click on a line records Edge0_ID and duplicates the entry. A second click on a different line
 * records Edge1_ID, sends the CreateSketchPerpendicularConstraintCmd and calls Accept. BeginMode
 * must create that command before any click, because the edge ID properties write straight into
 * it; EndMode disposes it and clears the selection.
 */
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.CoreSketch
{
    /// <summary>
    /// Supports the Creation of a Perpendicular Constraint edge
    /// </summary>
    public class VPGACreateSketchPerpendicularConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
        /// <summary>
        /// Null before BeginMode and after EndMode.
        /// </summary>
        private CreateSketchPerpendicularConstraintCmd createSketchPerpendicularConstraintCmd;

        public AbstractSketchingCmd CurrentCommand
        {
            get { return createSketchPerpendicularConstraintCmd; }
            set
            {
                createSketchPerpendicularConstraintCmd = value as CreateSketchPerpendicularConstraintCmd;
                if (createSketchPerpendicularConstraintCmd != null)
                    createSketchPerpendicularConstraintCmd.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnCommandPropChange);
            }
        }

        public VPGACreateSketchPerpendicularConstraintCmdMode()
            : base()
        {
            // Separate prompts are set for the one-entry and two-entry states of the selection
            // list.
            oneSelectedPointsPrompt = "Perpendicular Constraint:\nClick a line.";
            twoSelectedPointsPrompt = "Perpendicular Constraint:\nClick another line.";
            this.RequirePickEdges = true;
            this.FirstPoint = true;
        }

        public int Edge0_ID
        {
            // These forward straight to the command, so they throw until BeginMode has created it.
            get { return createSketchPerpendicularConstraintCmd.Edge0_ID; }
            set { createSketchPerpendicularConstraintCmd.Edge0_ID = value; }
        }
        public int Edge1_ID
        {
            get { return createSketchPerpendicularConstraintCmd.Edge1_ID; }
            set { createSketchPerpendicularConstraintCmd.Edge1_ID = value; }
        }


        /// <summary>
        /// Attached by the CurrentCommand setter but empty, so command property changes trigger
        /// nothing here.
        /// </summary>
        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
        }


        //
        // Overrides
        //
        public override string ToString()
        {
            return string.Format("Perpendicular Constraint:\n" +
                                 "   Click two lines to make them perpendicular.\n" +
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

            // Can accept a line:
            //      1. get Edge0 as a line
            //      2. add so that another line must be selected
            //
            if (base.SelectedPoints.Size == 1)
            {
                // The first entry is the hovered pick; a click that hits no object clears the
                // list.
                IwSelectedPoint sp = base.SelectedPoints.FirstElement;

                // Should select a line 
                //
                if (sp.objectHit != null)
                {
                    IwSketchEdge se = sp.subObjectHit as IwSketchEdge;
                    if (se != null)
                    {
                        // A non-line edge is ignored and the list stays at one entry, so the next
                        // hover replaces it.
                        if (IwSketchEdgeType.Line != se.CurveType)
                            return;

                        Edge0_ID = se.UniqueId;

                        // Adding the same entry again grows the list to two; MouseMove then
                        // overwrites only the copy, keeping the first line at index 0.
                        base.SelectedPoints.Add(sp);
                    }
                }
                else
                    base.SelectedPoints.ReSet();
            }

            // Two lines need to be selected
            //
            else if (base.SelectedPoints.Size == 2)
            {
                IwSelectedPoint sp = base.SelectedPoints.LastElement;

                // Should only select a line...
                //
                if (sp.objectHit != null)
                {
                    IwSketchEdge se = sp.subObjectHit as IwSketchEdge;
                    if (se != null)
                    {
                        if (IwSketchEdgeType.Line == se.CurveType && se.UniqueId != Edge0_ID)
                        {
                            Edge1_ID = se.UniqueId;
                            SendCommand();
                            Accept();
                        }
                    }
                }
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
                // The pick, hit or miss, becomes the first entry when the list is empty and
                // otherwise replaces the last entry.
                IwSelectedPoint sp = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.EDGE, selType, Global.ActiveViewport);

                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(sp);
                else
                    SelectedPoints.LastElement = sp;
            }
        }

        /// <summary>
        /// Applies the command
        /// </summary>
        public override void SendCommand()
        {
            // Sends with the two IDs stored by MouseUp, then marks everything except Setup and
            // Selection as stale on the executor and the sketch object and repaints all views.
            CurrentCommand.Send();
            
            this.SketchExec.Invalidate(ValidationTypes.ALL & ~(ValidationTypes.Setup | ValidationTypes.Selection));
            this.SketchObject.Invalidate(ValidationTypes.ALL & ~(ValidationTypes.Setup | ValidationTypes.Selection));

            Global.RepaintAllViews();
            MouseIsDown = false;
        }

        /// <summary>
        /// Sets up the mode for usage
        /// </summary>
        /// <param name="workingCommand"></param>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // Created only when no command exists, with both edge IDs at -1, and then shown in the
            // property grid.
            if (CurrentCommand == null)
                CurrentCommand = new CreateSketchPerpendicularConstraintCmd(this.SketchExec, -1, -1);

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
