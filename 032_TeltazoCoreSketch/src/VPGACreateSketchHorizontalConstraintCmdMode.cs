/*
 * Runs the pick sequence for a horizontal sketch constraint, either one line or two vertices, and
 * hands the result to a CreateSketchHorizontalConstraintCmd. BeginMode creates the command and
 * shows it in the property grid. MouseMove keeps the pick under the cursor in the last slot of
 * SelectedPoints, and MouseUp turns that pick into an edge id or vertex ids on the command.
 * SendCommand sends the command, clears its ids and invalidates and repaints the sketch. EndMode
 * disposes the command, so EdgeID and VertIDs only work between BeginMode and EndMode.
 */
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;
using System.ComponentModel;

namespace Teltazo.CoreSketch
{
    public class VPGACreateSketchHorizontalConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
      /// <summary>
      /// Only CurrentCommand writes this field; it is null before BeginMode and after EndMode.
      /// </summary>
      private CreateSketchHorizontalConstraintCmd createSketchHorizontalConstraintCmd;

        /// <summary>
        /// The setter casts with 'as', so a command of any other type stores null. Each non-null
        /// assignment subscribes OnCommandPropChange to PropertyChanged.
        /// </summary>
        public AbstractSketchingCmd CurrentCommand
        {
            get
            {
                return createSketchHorizontalConstraintCmd;
            }
            set
            {
                createSketchHorizontalConstraintCmd = value as CreateSketchHorizontalConstraintCmd;
                if (createSketchHorizontalConstraintCmd != null)
                    createSketchHorizontalConstraintCmd.PropertyChanged += OnCommandPropChange;
            }
        }


        /// <summary>
        /// Forwards to the command with no null check, so reading or writing it while no command
        /// exists throws NullReferenceException; -1 means no edge.
        /// </summary>
        public int EdgeID
        {
            get
            {
                return createSketchHorizontalConstraintCmd.EdgeID;
            }
            set
            {
                createSketchHorizontalConstraintCmd.EdgeID = value;
            }
        }
        /// <summary>
        /// Vertex ids live on the command itself, so adding to this list fills the command that
        /// SendCommand will send.
        /// </summary>
        public IwTArray<int> VertIDs
        {
            get
            {
                return createSketchHorizontalConstraintCmd.VertIDs;
            }
            set
            {
                createSketchHorizontalConstraintCmd.VertIDs = value;
            }
        }

        

        /// <summary>
        /// RequirePickEdges and FirstPoint are set here, and the two prompts cover the first click
        /// and the click after one vertex.
        /// </summary>
        public VPGACreateSketchHorizontalConstraintCmdMode()
        {
            

            oneSelectedPointsPrompt = "Horizontal Constraint:\nClick a line or a point.";
            twoSelectedPointsPrompt = "Horizontal Constraint:\nClick another point.";
            RequirePickEdges = true;
            FirstPoint = true;
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {

        }
        public override String ToString()
        {

            return string.Format("Horizontal Constraint:\n   Click a line or two points to make them horizontal.\n    Right Click to end");
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport); 
        }

        /// <summary>
        /// SelectedPoints holds one hover slot; its size tells which click this is: 1 means the
        /// first click, 2 means a vertex was already taken.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseIsDown = false;

            if (SelectedPoints.Size == 1)
            {
                IwSelectedPoint sp = SelectedPoints.FirstElement;
                if (sp.objectHit != null)
                {
                    IwSketchEdge e = sp.subObjectHit as IwSketchEdge;

                    if (e!= null)
                    {
                        // Arcs and circles are ignored, and the click does nothing.
                        if (e.CurveType != IwSketchEdgeType.Line)
                        {
                            return;
                        }
                        // A single line is enough on its own, so it is sent and accepted at once
                        // without a second click.
                        EdgeID = e.UniqueId;
                        SendCommand();
                        Accept();
                    }
                    IwSketchVertex p = sp.subObjectHit as IwSketchVertex;
                    if (p != null)
                    {
                        VertIDs.Add(p.UniqueId);
                        // Adding the same pick again makes the size 2, so the next MouseMove
                        // overwrites only the new last slot and the first vertex stays.
                        SelectedPoints.Add(sp);
                    }


                }
                else
                {
                    // A click on empty space drops the hover slot; the next MouseMove adds a fresh
                    // one.
                    SelectedPoints.ReSet();
                }
            }
            else if (SelectedPoints.Size == 2)
            {
                // Only a vertex completes the pair, so edges clicked as the second pick are
                // ignored.
                IwSelectedPoint sp = SelectedPoints.LastElement;
                if (sp.objectHit != null)
                {
                    IwSketchVertex p = sp.subObjectHit as IwSketchVertex;
                    if (p != null)
                    {
                        VertIDs.Add(p.UniqueId);
                        SendCommand();
                        Accept();
                    }
                }
            }
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {

            IwSelectedPoint tmpPoint;
            IwSelectionType selType = IwSelectionType.NewSelection;

            // Earlier hover hits are cleared before each new pick, so that only the current one is
            // marked.
            Global.ClearSelectionHits();

            {
                tmpPoint = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.Edge_All, selType, Global.ActiveViewport);

                // The first move creates the slot and later moves replace it, so the list never
                // grows on mouse moves.
                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(tmpPoint);
                else
                    SelectedPoints.LastElement = tmpPoint;
            }

        }

        /// <summary>
        /// The ids are reset only after Send, so the command goes out with the picked ids and the
        /// next constraint starts from -1 and an empty list.
        /// </summary>
        public override void SendCommand()
{
    CurrentCommand.Send();
    EdgeID = -1;
    VertIDs.ReSet();
    // Both the executor and the sketch object are invalidated with the full set of flags, so the
    // new constraint shows up in all derived data before the repaint.
    SketchExec.Invalidate(ValidationTypes.Faces | ValidationTypes.Edges | ValidationTypes.Vertices | ValidationTypes.Curves | ValidationTypes.Surfaces | ValidationTypes.FullVRep | ValidationTypes.Attributes);
    SketchObject.Invalidate(ValidationTypes.Faces | ValidationTypes.Edges | ValidationTypes.Vertices | ValidationTypes.Curves | ValidationTypes.Surfaces | ValidationTypes.FullVRep | ValidationTypes.Attributes);

    Global.RepaintAllViews();
    MouseIsDown = false;
}

        /// <summary>
        /// An existing command is reused; a new one starts with EdgeID -1.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchHorizontalConstraintCmd(SketchExec, -1);

            }
            // Caches the world-space size of one pixel, measured at the origin of the active
            // viewport.
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            // The grid goes back to the sketch being edited; the 'as' cast gives null if the
            // editing object is not a VPGASketchObject.
            GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null)
            {
                CurrentCommand.Dispose();
                // Clearing it lets the next BeginMode build a new command instead of reusing the
                // disposed one.
                CurrentCommand = null;
            }
            SelectedPoints.ReSet();
        }

    }
}
