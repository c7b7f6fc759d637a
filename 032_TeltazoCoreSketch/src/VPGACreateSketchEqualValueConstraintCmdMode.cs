/*
 * Runs the interactive mode that makes two existing sketch constraints equal in value. MouseMove
 * keeps the item under the cursor in the last slot of SelectedPoints. MouseUp stores the first
 * confirmed pick in Angle0_ID and the second in Angle1_ID. The second pick sends the command at
 * once and accepts, with no placement click. BeginMode must run first to create the
 * CreateSketchEqualValueConstraintCmd and show it in the property grid.
 */
using System;
using System.Linq;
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
    public class VPGACreateSketchEqualValueConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
        /// <summary>
        /// Despite its name, this holds the equal-value command. Angle0_ID and Angle1_ID write
        /// straight into it, so they need BeginMode to have run.
        /// </summary>
        CreateSketchEqualValueConstraintCmd createSketchDimensionConstraintCmd;
        public AbstractSketchingCmd CurrentCommand
        {
            get { return createSketchDimensionConstraintCmd; }
            set
            {
                createSketchDimensionConstraintCmd = value as CreateSketchEqualValueConstraintCmd; 
                if (createSketchDimensionConstraintCmd != null)
                {
                    createSketchDimensionConstraintCmd.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
                }
            }
        }

        public int Angle0_ID
        {
            get { return createSketchDimensionConstraintCmd.Angle0ID; }
            set { createSketchDimensionConstraintCmd.Angle0ID = value; }
        }

        public int Angle1_ID
        {
            get { return createSketchDimensionConstraintCmd.Angle1ID; }
            set { createSketchDimensionConstraintCmd.Angle1ID = value; }
        }
        public VPGACreateSketchEqualValueConstraintCmdMode()
        {
            oneSelectedPointsPrompt = "Equal Value Constraint:\nClick an angle constraint.";
            twoSelectedPointsPrompt = "Equal Value Constraint:\nClick another angle constraint.";
            RequirePickEdges = true;
            FirstPoint = true;
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {

        }

        public override String ToString()
        {
            return string.Format("Equal Value Constraint:\n   Click two angle constraints to make them equal.\n    Right Click to end");
        }

        override public void Render(Viewport viewport)
        {
            base.Render(viewport);
        }

        /// <summary>
        /// The prompts ask for angle constraints, but any hit whose sub-object is an
        /// IwSketchConstraint is accepted. Size 1 means the first pick; after it, the selectee is
        /// added again so MouseMove has a slot to overwrite.
        /// </summary>
        override public void MouseUp(System.Object sender, IwMouseData mData)
        {
            MouseIsDown = false;
            if (SelectedPoints.Size == 1)
            {
                IwSelectedPoint selectee = SelectedPoints.FirstElement;
                if( selectee.objectHit != null )
                {
                    IwSketchConstraint constraint = selectee.subObjectHit as IwSketchConstraint;
                    if ((constraint) != null)
                    {
                        Angle0_ID = constraint.UniqueId;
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
                    IwSketchConstraint constraint = selectee.subObjectHit as IwSketchConstraint;

                    // Any other hit on the second click is ignored, and the first pick stays.
                    if ((constraint) != null)
                    {
                        Angle1_ID = constraint.UniqueId;
                        SendCommand();
                        Accept();
                    }
                }
            }
        }

        override public void MouseMove(System.Object sender, IwMouseData mData)
        {
            IwSelectionType selMode = IwSelectionType.Use_Hit_Test_Result;

            Global.ClearSelectionHits();

            // Picks use the edge filter, and nothing is tracked while RequirePickEdges is false.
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
        /// No value is computed here. The command sends the two constraint IDs that MouseUp already
        /// set on it.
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
                // Both IDs start at -1 until MouseUp sets them.
                CurrentCommand = new CreateSketchEqualValueConstraintCmd(SketchExec, -1, -1);
            }
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        /// <summary>
        /// Restores the edited sketch object in the property grid, disposes the command and clears
        /// the selection.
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
