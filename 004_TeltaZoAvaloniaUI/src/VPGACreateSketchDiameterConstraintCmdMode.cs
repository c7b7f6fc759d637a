/*
 * Runs the interactive placement of a diameter dimension on a sketch circle or arc. The first
 * mouse release on an accepted edge creates a CreateSketchCircleDiameterDimensionCmd seeded with
 * twice the edge radius, hooks MyOnCommandPropChange to its PropertyChanged event, records the
 * edge GUID and pushes the value through SendPointCollectionCommand. Later mouse moves drag the
 * dimension once the cursor is more than five screen pixels from the first pick, and the next
 * release calls Accept. The Distance property reads and writes the command's CircleDiameter, so it
 * works only while CurrentCommand holds that command type.
 */
using System;
using System.ComponentModel;

using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
    public class VPGACreateSketchDiameterConstraintCmdMode : AbstractCreateDimensionCmdMode
    {
        #region Properties
        /// <summary>
        /// Picking is limited to edges; IsValidSelectionSubObjectForCommand and MouseUp narrow this
        /// further to circles and arcs.
        /// </summary>
        public override IwSubObjectFilterType SubObjectPickingFilter
        {
            get
            {
                return IwSubObjectFilterType.Edge;
            }
        }

        /// <summary>
        /// Proxies the command's CircleDiameter; the as-cast in SketchDiameterConstraintCmd yields
        /// null until MouseUp creates the command, so this is usable only after the first edge
        /// pick.
        /// </summary>
        public Distance Distance
        {
            get
            {
                return SketchDiameterConstraintCmd.CircleDiameter;
            }
            set
            {
                SketchDiameterConstraintCmd.CircleDiameter = value;
            }
        }

        public CreateSketchCircleDiameterDimensionCmd SketchDiameterConstraintCmd
        {
            get
            {
                return CurrentCommand as CreateSketchCircleDiameterDimensionCmd;
            }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// The two prompts match the two MouseUp stages: choosing the curve, then clicking the
        /// placement point.
        /// </summary>
        public VPGACreateSketchDiameterConstraintCmdMode()
        {
            this.oneSelectedPointsPrompt = "Circle Diameter Dimension:\nClick a circle or arc.";
            this.twoSelectedPointsPrompt = "Circle Diameter Dimension:\nClick reference point to place dimension.";
            RequirePickEdges = false;
            FirstPoint = true;
        }
        #endregion

        #region AbstractCreateDimensionCmdMode Members
        public override IwStatus SendPointCollectionCommand()
        {
            // The command is created with twice the radius, and this recalculation sets the value
            // to the diameter as well.
            CalculateValue();

            // A non-positive value only shows the error; the invalidation, repaint and IW_SUCCESS
            // return below run in either case.
            if (Distance.DistanceInUnits > 0)
            {
                CurrentCommand.UpdateCommandIfInvalid();
            }
            else
                GlobalCore.UICallback.DisplayError("Invalid Zero Length Dimension.  Aborting Command.");
            SketchExec.Invalidate(ValidationTypes.SketchConstraints);
            SketchObject.Invalidate(ValidationTypes.SketchConstraints);
            Global.RepaintAllViews();
            MouseIsDown = false;
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Handles PropertyChanged from the command; it reacts only to the "Distance" name and does
        /// nothing before a command exists or while notifications are turned off.
        /// </summary>
        public void MyOnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null) return;
            if (PropertyChangeNotificationTurnedOff) return;

            if (propChangeArg.PropertyName == "Distance")
            {
                double radiusInSketchUnits = SketchExec.Sketch.GetEdgeFromGuid(EdgeIDs[0]).Radius;
                // Ratio of the entered diameter to the current radius; e.g. entering 30 on a
                // radius-5 circle gives 6, which is at least 2.0 and prompts for scaling the
                // sketch, while 7 gives 1.4 and does not.
                double distInSketchUnits = Distance.DistanceInUnits / radiusInSketchUnits;

                if (distInSketchUnits >= 2.0 ||
                    distInSketchUnits <= 0.5)
                    PromptScaleSketch(distInSketchUnits);

                // After any scaling prompt the command is refreshed and geometry is invalidated so
                // the views repaint with the new value.
                SketchDiameterConstraintCmd.UpdateCommandIfInvalid();
                GeomObject.Invalidate(ValidationTypes.Geometry);
                Global.RepaintAllViews();
            }
        }
        #endregion
        #region AbstractSketchingCmdMode Members

        public override string ToString()
        {
            return String.Format("Arc Radius Dimension:" +
                "\n   Click circle or arc to set radius." +
                "\n    Right Click to end. Escape to Cancel");
        }

        /// <summary>
        /// Sets Distance only when exactly one edge GUID is stored and that edge is a circle or
        /// arc, e.g. radius 5 gives 10; in every other case Distance keeps its old value.
        /// </summary>
        public override void CalculateValue()
        {
            if (EdgeIDs.Size == 1)
            {
                IwSketchEdge edg = SketchExec.Sketch.GetEdgeFromGuid(this.EdgeIDs[0]);
                if (edg.IsCircle || edg.IsArc)

                    Distance = new Distance(edg.Radius * 2);
            }
        }

        /// <summary>
        /// Accepts a pick only while exactly one point is selected and its sub-object is a circle
        /// or arc edge; every other case returns false.
        /// </summary>
        public override bool IsValidSelectionSubObjectForCommand(IwSelectedPoint selPnt)
        {
            if (SelectedPoints.Size == 1)
            {
                IwSketchEdge edg = selPnt.SubObjectHit as IwSketchEdge;
                if (edg != null)
                    if (edg.IsCircleOrArc)
                        return true;
                    else
                        return false;
                else
                    return false;
            }
            else
                return false;
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseIsDown = false;
            // One selected point means the curve is being chosen; two means the placement is set
            // and this release commits through Accept.
            if (SelectedPoints.Size == 1)
            {
                SkipDrawingLinesBetweenPoints = false;
                IwSelectedPoint selPntFirst = SelectedPoints.FirstElement;
                if (selPntFirst.ObjectHit != null)
                {
                    IwSketchEdge edg = selPntFirst.SubObjectHit as IwSketchEdge;
                    if (edg != null)
                    {
                        // A rejected curve returns with no command created and the selection left
                        // as it is.
                        if (!CheckAcceptedCurveType(edg))
                            return;

                        // The command starts with the diameter as twice the picked edge's radius.
                        CurrentCommand = new CreateSketchCircleDiameterDimensionCmd(SketchExec, edg.UniqueGUID, edg.Radius * 2);
                        CurrentCommand.PropertyChanged += MyOnCommandPropChange;

                        EdgeIDs.Add(edg.UniqueGUID);
                        // Adding the first pick again brings SelectedPoints to two entries, so the
                        // following release takes the Accept branch.
                        SelectedPoints.Add(selPntFirst);
                        SketchDiameterConstraintCmd.Position = SelectedPoints.LastElement.ClosestPointOnObject;
                        SendPointCollectionCommand();
                        return;
                    }
                }
                else
                {
                    // A click on empty space clears the selection so picking starts over.
                    SelectedPoints.ReSet();
                    return;
                }
            }
            else if (SelectedPoints.Size == 2)
            {
                Accept();
                return;
            }
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            // Repaints are held off while picking and updating; the finally block clears the flag
            // and repaints once, even if a step throws.
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                PickPointAndAdd(mData.X, mData.Y);


                if (SelectedPoints.Size == 2)
                {
                    IwSketchEdge edg = SelectedPoints.FirstElement.SubObjectHit as IwSketchEdge;

                    if (edg.IsCircle || edg.IsArc)
                    {
                        IwVector2d p0 = new IwVector2d(SelectedPoints[0].ScreenX, SelectedPoints[0].ScreenY);
                        IwVector2d p1 = new IwVector2d(SelectedPoints[1].ScreenX, SelectedPoints[1].ScreenY);

                        double screenSpaceDistance = p0.DistanceBetween(p1);

                        // The placement moves only when the cursor is more than 5 screen pixels
                        // from the first pick; e.g. picks at (100,100) and (103,104) are exactly 5
                        // apart and leave the position unchanged.
                        if (screenSpaceDistance > 5.0)
                        {
                            SkipDrawingLinesBetweenPoints = true;
                            SketchDiameterConstraintCmd.Position = SelectedPoints.LastElement.ClosestPointOnObject;
                            SketchDiameterConstraintCmd.UpdateCommandIfInvalid();
                            SketchObject.Validate(ValidationTypes.SketchConstraints);
                            SketchObject.Invalidate(ValidationTypes.AllGraphics);
                            Global.RepaintAllViews();
                        }
                    }
                }


            } // try
            finally { GlobalCore.RepaintAllViewsDisabled = false; Global.RepaintAllViews(); }
        }

        #endregion
		#region Class defines
        #endregion	// Class defines
    }
}
