/*
 * Runs the interactive placement of a radius dimension on a sketch circle or arc. The first
 * release on an accepted edge creates a CreateSketchArcRadiusDimensionCmd seeded with the edge
 * radius, hooks MyOnCommandPropChange to its PropertyChanged event, records the edge GUID and
 * sends the value through SendPointCollectionCommand. Later mouse moves drag the dimension once
 * the cursor is more than five screen pixels from the first pick, and the next release calls
 * Accept. Distance reads and writes the command's ArcRadius, so it depends on CurrentCommand
 * holding that command type.
 */
using System;
using System.ComponentModel;

using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
    public class VPGACreateSketchRadiusConstraintCmdMode : AbstractCreateDimensionCmdMode
    {
        #region Properties
        /// <summary>
        /// Picking is limited to edges; the circle-or-arc check happens in
        /// IsValidSelectionSubObjectForCommand and MouseUp.
        /// </summary>
        public override IwSubObjectFilterType SubObjectPickingFilter
        {
            get
            {
                return IwSubObjectFilterType.Edge;
            }
        }

        /// <summary>
        /// Usable only after MouseUp creates the command, because the as-cast in
        /// SketchRadiusConstraintCmd yields null before then or for any other command type.
        /// </summary>
        public Distance Distance
        {
            get
            {
                return SketchRadiusConstraintCmd.ArcRadius;
            }
            set
            {
                SketchRadiusConstraintCmd.ArcRadius = value;
            }
        }

        public CreateSketchArcRadiusDimensionCmd SketchRadiusConstraintCmd
        {
            get
            {
                return CurrentCommand as CreateSketchArcRadiusDimensionCmd;
            }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// The prompts match the two stages: choosing the curve, then the placement point.
        /// </summary>
        public VPGACreateSketchRadiusConstraintCmdMode()
        {
            this.oneSelectedPointsPrompt = "Arc Radius Dimension:\nClick a circle or arc.";
            this.twoSelectedPointsPrompt = "ARc Radius Dimension:\nClick reference point to place dimension.";
            RequirePickEdges = false;
            FirstPoint = true;
        }
        #endregion

        #region AbstractCreateDimensionCmdMode Members
        public override IwStatus SendPointCollectionCommand()
        {
            // Resets Distance from the edge's live radius before the positivity check.
            CalculateValue();

            // A non-positive radius only shows the error; the invalidation, repaint and IW_SUCCESS
            // return run either way.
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
        /// Handles PropertyChanged from the command, acting only on "Distance" and only when a
        /// command exists and notifications are on.
        /// </summary>
        public void MyOnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null) return;
            if (PropertyChangeNotificationTurnedOff) return;

            if (propChangeArg.PropertyName == "Distance")
            {
                double radiusInSketchUnits = SketchExec.Sketch.GetEdgeFromGuid(EdgeIDs[0]).Radius;
                // Ratio of the new radius to the current one; e.g. on radius 4, entering 12 gives
                // 3 and entering 1.8 gives 0.45, and both prompt for scaling, while 5 gives 1.25
                // and does not.
                double distInSketchUnits = Distance.DistanceInUnits / radiusInSketchUnits;

                if (distInSketchUnits >= 2.0 ||
                    distInSketchUnits <= 0.5)
                    PromptScaleSketch(distInSketchUnits);

                SketchRadiusConstraintCmd.UpdateCommandIfInvalid();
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
        /// Distance is set to the edge radius only when exactly one stored edge GUID names a circle
        /// or arc; otherwise it is left unchanged.
        /// </summary>
        public override void CalculateValue()
        {
            if (EdgeIDs.Size == 1)
            {
                IwSketchEdge edg = SketchExec.Sketch.GetEdgeFromGuid(this.EdgeIDs[0]);
                if (edg.IsCircle || edg.IsArc)

                    Distance = new Distance(edg.Radius);
            }
        }

        /// <summary>
        /// Returns true only when one point is selected and its sub-object is a circle or arc edge.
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
            if (SelectedPoints.Size == 1)
            {
                SkipDrawingLinesBetweenPoints = false;
                IwSelectedPoint selPntFirst = SelectedPoints.FirstElement;
                if (selPntFirst.ObjectHit != null)
                {
                    IwSketchEdge edg = selPntFirst.SubObjectHit as IwSketchEdge;
                    if (edg != null)
                    {
                        // A rejected curve returns with no command created and the selection
                        // untouched.
                        if (!CheckAcceptedCurveType(edg))
                            return;

                        CurrentCommand = new CreateSketchArcRadiusDimensionCmd(SketchExec, edg.UniqueGUID, edg.Radius);
                        CurrentCommand.PropertyChanged += MyOnCommandPropChange;

                        EdgeIDs.Add(edg.UniqueGUID);
                        // Adding the pick again makes two selected points, so the next release
                        // goes to the Accept branch.
                        SelectedPoints.Add(selPntFirst);
                        SketchRadiusConstraintCmd.Position = SelectedPoints.LastElement.ClosestPointOnObject;
                        SendPointCollectionCommand();
                        return;
                    }
                }
                else
                {
                    // A click on empty space clears the selection so picking restarts.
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
            // Repaints stay off during picking and updates; the finally block re-enables them and
            // repaints once, even on an exception.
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

                        // The placement follows the cursor only beyond 5 screen pixels from the
                        // first pick; e.g. (100,100) to (104,103) is exactly 5 apart and does not
                        // move it.
                        if (screenSpaceDistance > 5.0)
                        {
                            SkipDrawingLinesBetweenPoints = true;
                            SketchRadiusConstraintCmd.Position = SelectedPoints.LastElement.ClosestPointOnObject;
                            SketchRadiusConstraintCmd.UpdateCommandIfInvalid();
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
