/*
 * Runs the interactive mode that makes two sketch lines parallel. MouseMove keeps the edge under
 * the cursor in the last slot of SelectedPoints. MouseUp accepts only straight-line edges, storing
 * the first in Edge0ID and the second in Edge1ID. The second line sends the command at once and
 * accepts. BeginMode creates the CreateSketchParallelConstraintCmd with both IDs at -1 and shows
 * it in the property grid, and EndMode disposes it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;

using System.Windows;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;

using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Base;

namespace Teltazo.CoreSketch
{
    public class VPGACreateSketchParallelConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
        /// <summary>
        /// Despite its name, this holds the parallel command. Edge0ID and Edge1ID read and write it
        /// directly, so they need BeginMode to have run.
        /// </summary>
        CreateSketchParallelConstraintCmd createSketchDimensionConstraintCmd;
        public AbstractSketchingCmd CurrentCommand
        {
            get { return createSketchDimensionConstraintCmd; }
            set
            {
                // A value of any other command type is stored as null and gets no handler.
                createSketchDimensionConstraintCmd = value as CreateSketchParallelConstraintCmd; 
                if (createSketchDimensionConstraintCmd != null)
                {
                    createSketchDimensionConstraintCmd.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
                }
            }
        }

        public int Edge0ID
        {
            get { return createSketchDimensionConstraintCmd.Edge0_ID; }
            set { createSketchDimensionConstraintCmd.Edge0_ID = value; }
        }

        public int Edge1ID
        {
            get { return createSketchDimensionConstraintCmd.Edge1_ID; }
            set { createSketchDimensionConstraintCmd.Edge1_ID = value; }
        }
        public VPGACreateSketchParallelConstraintCmdMode()
        {
            oneSelectedPointsPrompt = "Parallel Constraint:\nClick a line.";
            twoSelectedPointsPrompt = "Parallel Constraint:\nClick another line.";
            RequirePickEdges = true;
            FirstPoint = true;
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {

        }

        public override String ToString()
        {
            return string.Format("Parallel Constraint:\n   Click two lines to make them parallel.\n    Right Click to end");
        }

        override public void Render(Viewport viewport)
        {
            base.Render(viewport);
        }

        /// <summary>
        /// A pick counts as confirmed once the selectee is added again: Size 1 is the first pick
        /// and Size 2 the second. Arcs and circles are ignored at either step.
        /// </summary>
        override public void MouseUp(System.Object sender, IwMouseData mData)
        {
            MouseIsDown = false;
            if (SelectedPoints.Size == 1)
            {
                IwSelectedPoint selectee = SelectedPoints.FirstElement;
                if( selectee.objectHit != null )
                {
                    IwSketchEdge edge = selectee.subObjectHit as IwSketchEdge;
                    if ((edge) != null)
                    {
                        // A non-line first pick is not confirmed, so the same hover slot is reused
                        // on the next click.
                        if (edge.CurveType != IwSketchEdgeType.Sketch_Line)
                            return;

                        Edge0ID = edge.UniqueId;
                        SelectedPoints.Add(selectee);
                        return;
                    }

                    return;
                }

                // A click on empty space clears the hover slot, and MouseMove adds a new one.
                SelectedPoints.ReSet();
            }
            else if (SelectedPoints.Size == 2)
            {
                IwSelectedPoint selectee = SelectedPoints.LastElement;
                if( selectee.objectHit != null )
                {
                    IwSketchEdge edge = selectee.subObjectHit as IwSketchEdge;

                    if ((edge) != null)
                    {
                        // A non-line second pick leaves the first line picked, so the user can
                        // click again.
                        if (edge.CurveType != IwSketchEdgeType.Sketch_Line)
                            return;

                        if (edge.CurveType == IwSketchEdgeType.Sketch_Line)
                        {
                            Edge1ID = edge.UniqueId;
                            SendCommand();
                            Accept();
                        }
                    }
                }
            }
        }

        override public void MouseMove(System.Object sender, IwMouseData mData)
        {
            IwSelectionType selMode = IwSelectionType.Use_Hit_Test_Result;

            Global.ClearSelectionHits();

            // Only edges are picked, and nothing is tracked while RequirePickEdges is false.
            if (RequirePickEdges)
            {
                IwSelectedPoint selectee = Selection.PickPoint(mData.X, mData.Y,
                    IwSubObjectFilterType.eMASKEdge, selMode, Global.ActiveViewport);

                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(selectee);
                else
                    SelectedPoints.LastElement = selectee;
            }
        }

        /// <summary>
        /// Sends the two edge IDs that MouseUp set, then invalidates the sketch and repaints every
        /// view.
        /// </summary>
        override public void SendCommand()
        {
            CurrentCommand.Send();

            SketchExec.Invalidate(ValidationTypes.All);
            SketchObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
            MouseIsDown = false;
        }

        override public void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (CurrentCommand == null)
            {
                // Both edge IDs start at -1 until MouseUp sets them.
                CurrentCommand = new CreateSketchParallelConstraintCmd(SketchExec, -1, -1);
            }
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        /// <summary>
        /// Restores the edited sketch object in the property grid and disposes the command, so
        /// Edge0ID and Edge1ID cannot be used until BeginMode runs again.
        /// </summary>
        override public void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null)
            {
                CurrentCommand.Dispose();
                CurrentCommand = null;
            }

            SelectedPoints.ReSet();
        }
    }
}
