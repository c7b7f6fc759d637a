/*
 * Runs the pick sequence for a vertical sketch constraint, accepting one line or a pair of
 * vertices, and passes the result to a CreateSketchVerticalConstraintCmd. BeginMode creates the
 * command and puts it in the property grid. While the mouse moves, the pick under the cursor is
 * kept in the last slot of SelectedPoints. MouseUp turns that slot into EdgeID or VertIDs, and
 * after one line or two vertices SendCommand sends, clears the ids, invalidates and repaints.
 * EndMode disposes the command, so the id properties only work while the mode is active.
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
    public class VPGACreateSketchVerticalConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
      /// <summary>
      /// Written only through CurrentCommand; null before BeginMode and after EndMode.
      /// </summary>
      private CreateSketchVerticalConstraintCmd createSketchVerticalConstraintCmd;

        /// <summary>
        /// Because of the 'as' cast, a command of another type is stored as null; each non-null
        /// value gets the change handler attached.
        /// </summary>
        public AbstractSketchingCmd CurrentCommand
        {
            get
            {
                return createSketchVerticalConstraintCmd;
            }
            set
            {
                createSketchVerticalConstraintCmd = value as CreateSketchVerticalConstraintCmd;
                if (createSketchVerticalConstraintCmd != null)
                    createSketchVerticalConstraintCmd.PropertyChanged += OnCommandPropChange;
            }
        }


        /// <summary>
        /// Forwards to the command without a null check, so it throws NullReferenceException when
        /// none exists; -1 means no edge.
        /// </summary>
        public int EdgeID
        {
            get
            {
                return createSketchVerticalConstraintCmd.EdgeID;
            }
            set
            {
                createSketchVerticalConstraintCmd.EdgeID = value;
            }
        }
        /// <summary>
        /// The list is the command's own, so vertices added here are the ones Send uses.
        /// </summary>
        public IwTArray<int> VertIDs
        {
            get
            {
                return createSketchVerticalConstraintCmd.VertIDs;
            }
            set
            {
                createSketchVerticalConstraintCmd.VertIDs = value;
            }
        }

        

        public VPGACreateSketchVerticalConstraintCmdMode()
        {
            

            oneSelectedPointsPrompt = "Vertical Constraint:\nClick a line to make vertical, or a point.";
            twoSelectedPointsPrompt = "Vertical Constraint:\nClick a second point to make them vertical.";
            // Sets the pick flags and the prompts for the first click and for the click after one
            // vertex.
            RequirePickEdges = true;
            FirstPoint = true;
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {

        }
        public override String ToString()
        {

            return string.Format("Vertical Constraint:\n   Click a line or two points to make them vertical.\n    Right Click to end");
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport); 
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseIsDown = false;

            // Size 1 means nothing is taken yet; size 2 means one vertex is stored and the last
            // slot is the hover pick.
            if (SelectedPoints.Size == 1)
            {
                IwSelectedPoint sp = SelectedPoints.FirstElement;
                if (sp.objectHit != null)
                {
                    IwSketchEdge e = sp.subObjectHit as IwSketchEdge;

                    if (e!= null)
                    {
                        // Only straight lines can be made vertical here; other edges are ignored,
                        // and the click does nothing.
                        if (e.CurveType != IwSketchEdgeType.Line)
                        {
                            return;
                        }
                        // A line needs no second pick, so it is sent and accepted right away.
                        EdgeID = e.UniqueId;
                        SendCommand();
                        Accept();
                    }
                    IwSketchVertex p = sp.subObjectHit as IwSketchVertex;
                    if (p != null)
                    {
                        VertIDs.Add(p.UniqueId);
                        // Adding the pick again raises the size to 2, so the following MouseMove
                        // writes only to the new slot.
                        SelectedPoints.Add(sp);
                    }


                }
                else
                {
                    // A click on nothing clears the slot, and the next move recreates it.
                    SelectedPoints.ReSet();
                }
            }
            else if (SelectedPoints.Size == 2)
            {
                IwSelectedPoint sp = SelectedPoints.LastElement;
                if (sp.objectHit != null)
                {
                    // Only a vertex can finish the pair; an edge picked second is ignored.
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

            // Clearing old hits first keeps only the current hover pick marked.
            Global.ClearSelectionHits();

            {
                tmpPoint = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.Edge_All, selType, Global.ActiveViewport);

                // The first move creates the slot and later moves overwrite it, so mouse movement
                // alone never grows the list.
                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(tmpPoint);
                else
                    SelectedPoints.LastElement = tmpPoint;
            }

        }

        public override void SendCommand()
{
    // Send comes first, so the picked ids go out with the command before being reset to -1 and an
    // empty list.
    CurrentCommand.Send();
    EdgeID = -1;
    VertIDs.ReSet();
    // Both the executor and the sketch object get every flag, so all data derived from the sketch
    // is rebuilt before the repaint.
    SketchExec.Invalidate(ValidationTypes.Faces | ValidationTypes.Edges | ValidationTypes.Vertices | ValidationTypes.Curves | ValidationTypes.Surfaces | ValidationTypes.FullVRep | ValidationTypes.Attributes);
    SketchObject.Invalidate(ValidationTypes.Faces | ValidationTypes.Edges | ValidationTypes.Vertices | ValidationTypes.Curves | ValidationTypes.Surfaces | ValidationTypes.FullVRep | ValidationTypes.Attributes);

    Global.RepaintAllViews();
    MouseIsDown = false;
}

        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (CurrentCommand == null)
            {
                // A new command starts with EdgeID -1; an existing one is kept.
                CurrentCommand = new CreateSketchVerticalConstraintCmd(SketchExec, -1);

            }
            // Stores the world-space size of one pixel at the origin of the active viewport.
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            // The grid shows the edited sketch again, or null if that object is not a
            // VPGASketchObject.
            GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null)
            {
                CurrentCommand.Dispose();
                // With the field null, the next BeginMode builds a new command.
                CurrentCommand = null;
            }
            SelectedPoints.ReSet();
        }

    }
}
