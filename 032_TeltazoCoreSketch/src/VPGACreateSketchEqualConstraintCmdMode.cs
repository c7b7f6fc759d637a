/*
 * Drives the interactive creation of an equal constraint between two sketch edges of the same
 * curve type. MouseMove keeps the last entry of SelectedPoints on the edge under the cursor. The
 * first accepted click records that edge's curve type and ID and duplicates the entry. The second
 * click must land on an edge of the recorded type before SendCommand sends the command and Accept
 * is called. BeginMode creates the CreateSketchEqualConstraintCmd whose edge IDs this mode writes,
 * and EndMode disposes it and clears the selection.
 */
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;
namespace Teltazo.CoreSketch
{
    /// <summary>
    /// Supports the Creation of a Equal Constraint edge
    /// </summary>
    public class VPGACreateSketchEqualConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
        /// <summary>
        /// Null before BeginMode and after EndMode; the edge ID properties read and write it
        /// directly.
        /// </summary>
        private CreateSketchEqualConstraintCmd createSketchEqualConstraintCmd;
        /// <summary>
        /// Curve type of the first picked edge; the second edge is accepted only when its type
        /// equals this one, so a line pairs only with a line.
        /// </summary>
        private IwSketchEdgeType lookingFor;

        public AbstractSketchingCmd CurrentCommand
        {
            get { return createSketchEqualConstraintCmd; }
            set
            {
                createSketchEqualConstraintCmd = value as CreateSketchEqualConstraintCmd;
                if (createSketchEqualConstraintCmd != null)
                    createSketchEqualConstraintCmd.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnCommandPropChange);
            }
        }

        public VPGACreateSketchEqualConstraintCmdMode()
            : base()
        {
            // Separate prompts are set for the one-entry and two-entry states of the selection
            // list.
            oneSelectedPointsPrompt = "Equal Value Constraint:\nClick any edge.";
            twoSelectedPointsPrompt = "Equal Value Constraint:\nClick another edge to make them equal.";
            this.RequirePickEdges = true;
            this.FirstPoint = true;
        }

        public int Edge0_ID
        {
            // These forward straight to the command, so they can be used only between BeginMode
            // and EndMode.
            get { return createSketchEqualConstraintCmd.Edge0_ID; }
            set { createSketchEqualConstraintCmd.Edge0_ID = value; }
        }
        public int Edge1_ID
        {
            get { return createSketchEqualConstraintCmd.Edge1_ID; }
            set { createSketchEqualConstraintCmd.Edge1_ID = value; }
        }


        /// <summary>
        /// Attached by the CurrentCommand setter but empty, so property changes on the command
        /// cause no update in this mode.
        /// </summary>
        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
        }


        //
        // Overrides
        //
        public override string ToString()
        {
            return string.Format("Equal Constraint:\n" +
                                 "   Click two edges to make them equal in length (or circumference).\n" +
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
                        // When CheckAcceptedCurveType rejects the edge, the method returns with
                        // the list still at one entry, so the next hover simply replaces it.
                        if (!CheckAcceptedCurveType(se)) return;

                        lookingFor = se.CurveType;

                        Edge0_ID = se.UniqueId;

                        // Adding the same entry again grows the list to two; MouseMove then
                        // overwrites only the copy, which keeps the first edge at index 0.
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

                // Should select a circle/arc or line
                //
                if (sp.objectHit != null)
                {
                    IwSketchEdge se = sp.subObjectHit as IwSketchEdge;
                    if (se != null)
                    {
                        // Only the curve type is compared here; a click on an edge of another
                        // type, or on nothing, leaves both entries for another try.
                        if (se.CurveType == lookingFor)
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
            // Sends with the edge IDs that MouseUp stored, marks everything except Setup and
            // Selection as stale on the executor and the sketch object, and then repaints all
            // views.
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
                CurrentCommand = new CreateSketchEqualConstraintCmd(this.SketchExec, -1, -1);

            this.dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);

            GlobalFramework.UICallback.SetPropertyGridObject(this.CurrentCommand);
        }

        /// <summary>
        /// Clean up after the mode is advanced
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);

            // The property grid returns to the edited sketch object, or null if the editing object
            // is not a VPGASketchObject, before the command is disposed and the selection emptied.
            GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null) CurrentCommand.Dispose();
            CurrentCommand = null;
            base.SelectedPoints.ReSet();
        }
    }

}
