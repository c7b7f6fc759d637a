/*
 * Handles picking two edges for a tangent constraint, checking that their curve types form a pair
 * that tangency can apply to, and filling a CreateSketchTangentConstraintCmd. The first accepted
 * edge's curve type is stored in edgeType, and the second click is checked against it before
 * Edge1ID is set. MouseMove picks edges under the cursor into the last slot of SelectedPoints.
 * MouseUp reads that slot to take the first and then the second edge. SendCommand sends the
 * command and resets both ids to -1. BeginMode and EndMode create and dispose the command.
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
    public class VPGACreateSketchTangentConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
      /// <summary>
      /// Written only through CurrentCommand and null outside BeginMode/EndMode.
      /// </summary>
      private CreateSketchTangentConstraintCmd createSketchTangentConstraintCmd;
      /// <summary>
      /// Curve type of the first accepted edge; MouseUp reads it when checking the second edge. It
      /// is only meaningful after a first edge has been taken.
      /// </summary>
      private IwSketchEdgeType edgeType = IwSketchEdgeType.Line;

        /// <summary>
        /// The 'as' cast turns any other command type into null. Each non-null assignment attaches
        /// the property-change handler.
        /// </summary>
        public AbstractSketchingCmd CurrentCommand
        {
            get
            {
                return createSketchTangentConstraintCmd;
            }
            set
            {
                createSketchTangentConstraintCmd = value as CreateSketchTangentConstraintCmd;
                if (createSketchTangentConstraintCmd != null)
                    createSketchTangentConstraintCmd.PropertyChanged += OnCommandPropChange;
            }
        }


        /// <summary>
        /// Forwarded to the command; -1 means no edge. Throws NullReferenceException when no
        /// command exists.
        /// </summary>
        public int Edge0ID
        {
            get
            {
                return createSketchTangentConstraintCmd.Edge0ID;
            }
            set
            {
                createSketchTangentConstraintCmd.Edge0ID = value;
            }
        }
        /// <summary>
        /// Set only when the second edge passes the type checks in MouseUp.
        /// </summary>
        public int Edge1ID
        {
            get
            {
                return createSketchTangentConstraintCmd.Edge1ID;
            }
            set
            {
                createSketchTangentConstraintCmd.Edge1ID = value;
            }
        }

        public VPGACreateSketchTangentConstraintCmdMode()
        {
            

            oneSelectedPointsPrompt = "Tangent Constraint:\nClick an edge.";
            twoSelectedPointsPrompt = "Tangent Constraint:\nClick another edge.";
            // MouseMove picks only while RequirePickEdges is true, so setting it here is what
            // makes hovering work at all.
            RequirePickEdges = true;
            FirstPoint = true;
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {

        }
        public override String ToString()
        {

            return string.Format("Tangent Constraint:\n   Click a line and a circle/arc to make them tangent to each other.\n    Right Click to end");
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport); 
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseIsDown = false;

            // Size 1 is the first edge click; size 2 means Edge0ID is set and the last slot holds
            // the hover pick.
            if (SelectedPoints.Size == 1)
            {
                IwSelectedPoint sp = SelectedPoints.FirstElement;
                if (sp.objectHit != null)
                {
                    IwSketchEdge e = sp.subObjectHit as IwSketchEdge;

                    if (e!= null)
                    {
                        // The base class's type check runs first, so edges of rejected types never
                        // become Edge0ID.
                        if (!CheckAcceptedCurveType(e))
                        {
                            return;
                        }
                        // The type is saved before the pick is duplicated so the second click can
                        // be checked against it.
                        edgeType = e.CurveType;
                         Edge0ID = e.UniqueId;
                        // Adding the pick again makes the size 2 and leaves the first edge's slot
                        // alone while MouseMove updates the new one.
                        SelectedPoints.Add(sp);
                    }


                }
                else
                {
                    // Clicking nothing resets the list, and the next move starts a new slot.
                    SelectedPoints.ReSet();
                }
            }
            else if (SelectedPoints.Size == 2)
            {
                IwSelectedPoint sp = SelectedPoints.LastElement;
                if (sp.objectHit != null)
                {
                    IwSketchEdge e = sp.subObjectHit as IwSketchEdge;

                    if (e!= null)
                    {
                        if (!CheckAcceptedCurveType(e))
                        {
                            return;
                        }

                        // An arc as first edge needs a line as second edge: arc then circle
                        // returns here.
                        if ( (edgeType == IwSketchEdgeType.CircArc) && (e.CurveType != IwSketchEdgeType.Line))
                        {
                            return;
                        }
                        // A circle as first edge also needs a line, so circle then arc or circle
                        // then circle are refused.
                        if ( (edgeType == IwSketchEdgeType.Circle) && (e.CurveType != IwSketchEdgeType.Line))
                        {
                            return;
                        }
                        // Two edges of the same type are refused. For example, line then line
                        // stops here, while line then circle passes all three checks and is sent.
                        if (edgeType == e.CurveType)
                        {
                            return;
                        }
                        Edge1ID = e.UniqueId;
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

            Global.ClearSelectionHits();

             if (RequirePickEdges)
            {   //search for edges
                // Uses the Edge filter rather than Edge_All, so only edges can be hit.
                tmpPoint = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.Edge, selType, Global.ActiveViewport);

                // The slot is created on the first move and overwritten after, so only MouseUp
                // changes the count.
                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(tmpPoint);
                else
                    SelectedPoints.LastElement = tmpPoint;
            }
        }

        public override void SendCommand()
{
    CurrentCommand.Send();
    // Both ids are reset after Send so the command is sent with the chosen pair and starts the
    // next constraint with none.
    Edge0ID = -1;
    Edge1ID = -1;
    // Both the executor and the sketch object are invalidated with every flag so that the new
    // tangency is fully rebuilt before the repaint.
    SketchExec.Invalidate(ValidationTypes.Faces | ValidationTypes.Edges | ValidationTypes.Vertices | ValidationTypes.Curves | ValidationTypes.Surfaces | ValidationTypes.FullVRep | ValidationTypes.Attributes);
    SketchObject.Invalidate(ValidationTypes.Faces | ValidationTypes.Edges | ValidationTypes.Vertices | ValidationTypes.Curves | ValidationTypes.Surfaces | ValidationTypes.FullVRep | ValidationTypes.Attributes);

    Global.RepaintAllViews();
    MouseIsDown = false;
}

        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (CurrentCommand == null)
            {
                // A new command starts with both edge ids at -1.
                CurrentCommand = new CreateSketchTangentConstraintCmd(SketchExec, -1, -1);

            }
            // Caches the world size of one pixel measured at the origin of the active viewport.
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            // The grid goes back to the edited sketch; the 'as' cast yields null for any other
            // object type.
            GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null)
            {
                CurrentCommand.Dispose();
                // Clearing it lets the next BeginMode create a new command.
                CurrentCommand = null;
            }
            SelectedPoints.ReSet();
        }

    }
}
