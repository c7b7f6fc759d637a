/*
 * Collects the picks for a point-on constraint: first a vertex, then either a second vertex or an
 * edge for it to be coincident with, and feeds them into a CreateSketchPointOnConstraintCmd.
 * RequirePickVertices decides what MouseMove may pick. It starts true, so only vertices can be
 * picked, and MouseUp sets it false after the first vertex so that vertices or edges can follow.
 * BeginMode creates the command, SendCommand sends it and resets the ids, and EndMode disposes it
 * and clears the selection.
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
    public class VPGACreateSketchPointOnConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
      /// <summary>
      /// Set only through CurrentCommand; null outside BeginMode/EndMode.
      /// </summary>
      private CreateSketchPointOnConstraintCmd createSketchPointOnConstraintCmd;

        /// <summary>
        /// A value that is not a CreateSketchPointOnConstraintCmd becomes null through the 'as'
        /// cast. Each non-null assignment adds the change handler.
        /// </summary>
        public AbstractSketchingCmd CurrentCommand
        {
            get
            {
                return createSketchPointOnConstraintCmd;
            }
            set
            {
                createSketchPointOnConstraintCmd = value as CreateSketchPointOnConstraintCmd;
                if (createSketchPointOnConstraintCmd != null)
                    createSketchPointOnConstraintCmd.PropertyChanged += OnCommandPropChange;
            }
        }


        /// <summary>
        /// The list belongs to the command, so Add here adds directly to what Send will use. It
        /// throws NullReferenceException when no command exists.
        /// </summary>
        public IwTArray<int> VertIDs
        {
            get
            {
                return createSketchPointOnConstraintCmd.VertIDs;
            }
            set
            {
                createSketchPointOnConstraintCmd.VertIDs = value;
            }
        }
        /// <summary>
        /// Set only when the second pick is an edge; -1 means no edge.
        /// </summary>
        public int EdgeID
        {
            get
            {
                return createSketchPointOnConstraintCmd.EdgeID;
            }
            set
            {
                createSketchPointOnConstraintCmd.EdgeID = value;
            }
        }

            public VPGACreateSketchPointOnConstraintCmdMode()
        {
            

            oneSelectedPointsPrompt = "PointOn Constraint:\nClick a point.";
            twoSelectedPointsPrompt = "PointOn Constraint:\nClick a point or an edge.";
            // Starting with vertex-only picking makes sure the first pick is always a point.
            RequirePickVertices = true;
            FirstPoint = true;
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {

        }
        public override String ToString()
        {

            return string.Format("PointOn Constraint:\n   Click a point and choose another point or edge for it to be coincident with.\n    Right Click to end");
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport); 
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseIsDown = false;

            // Size 1 means no vertex has been taken yet; size 2 means the first vertex is stored
            // and the last slot holds the current hover pick.
            if (SelectedPoints.Size == 1)
            {
                IwSelectedPoint sp = SelectedPoints.FirstElement;
                if (sp.objectHit != null)
                {
                    IwSketchVertex p = sp.subObjectHit as IwSketchVertex;
                    if (p != null)
                    {
                        VertIDs.Add(p.UniqueId);
                        // Duplicating the pick raises the size to 2 so the next MouseMove writes
                        // only into the new last slot.
                        SelectedPoints.Add(sp);
                        // From now on MouseMove also looks for edges, which the second click may
                        // choose.
                        RequirePickVertices = false;
                    }


                }
                else
                {
                    // Clicking empty space clears the hover slot, and MouseMove refills it.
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
                        // The base class decides which edge curve types are allowed; any other
                        // edge is ignored, and the click does nothing.
                        if (!CheckAcceptedCurveType(e))
                        {
                            return;
                        }
                        EdgeID = e.UniqueId;
                        // An edge completes the constraint as one vertex plus EdgeID.
                        SendCommand();
                        Accept();
                    }
                    IwSketchVertex p = sp.subObjectHit as IwSketchVertex;
                    if (p != null)
                    {
                        VertIDs.Add(p.UniqueId);
                        // A second vertex completes the constraint with two ids in VertIDs and
                        // EdgeID still -1.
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

            // The pick filter follows RequirePickVertices: vertices for the first click, vertices
            // or edges afterwards. The last slot is overwritten on each move.
            if (RequirePickVertices)
            {   //search for vertices
                // Only vertices can be hit here, so the first click cannot land on an edge.
                tmpPoint = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.Vertex, selType, Global.ActiveViewport);

                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(tmpPoint);
                else
                    SelectedPoints.LastElement = tmpPoint;
            }
            else
            {   //search for vertices, then edges
                tmpPoint = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.Vertex, selType, Global.ActiveViewport);
                // Vertices take priority: edges are tried only when no vertex is under the cursor,
                // so clicking at a line's endpoint picks the point.
                if (tmpPoint.objectHit == null)
                    tmpPoint = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.Edge_All, selType, Global.ActiveViewport);

                // The first move adds the slot, and later moves overwrite the last one, so the
                // count changes only in MouseUp.
                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(tmpPoint);
                else
                    SelectedPoints.LastElement = tmpPoint;
            }
        }

        public override void SendCommand()
{
    CurrentCommand.Send();
    // Clearing after Send keeps the picked ids for the command being sent and leaves the command
    // empty for the next pair.
    VertIDs.ReSet();
    EdgeID = -1;
    // The same full set of flags goes to both the executor and the sketch object, so that every
    // derived view of the sketch is rebuilt.
    SketchExec.Invalidate(ValidationTypes.Faces | ValidationTypes.Edges | ValidationTypes.Vertices | ValidationTypes.Curves | ValidationTypes.Surfaces | ValidationTypes.FullVRep | ValidationTypes.Attributes);
    SketchObject.Invalidate(ValidationTypes.Faces | ValidationTypes.Edges | ValidationTypes.Vertices | ValidationTypes.Curves | ValidationTypes.Surfaces | ValidationTypes.FullVRep | ValidationTypes.Attributes);

    Global.RepaintAllViews();
    MouseIsDown = false;
}

        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (CurrentCommand == null)
            {
                // A new command starts with an empty vertex list and EdgeID -1.
                CurrentCommand = new CreateSketchPointOnConstraintCmd(SketchExec, new IwTArray<int>(), -1);

            }
            // Stores how large one screen pixel is in world units, measured at the origin.
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            // The property grid switches back to the sketch being edited, or to null if that
            // object is not a VPGASketchObject.
            GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null)
            {
                CurrentCommand.Dispose();
                // Nulling it makes the next BeginMode build a new command.
                CurrentCommand = null;
            }
            SelectedPoints.ReSet();
        }

    }
}
