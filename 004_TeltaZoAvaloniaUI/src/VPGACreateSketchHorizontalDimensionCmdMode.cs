/*
 * Runs the interactive creation of a horizontal dimension between two sketch vertices. A vertex
 * pick creates a CreateSketchHorizontalDimensionCmd and stores that vertex GUID; a second vertex
 * pick adds its GUID, places the dimension midway between the two picks and sends the value.
 * Picking an edge instead fills both GUIDs from the edge's start and end vertices in one step.
 * CalculateValue derives the value as the absolute x difference of the two vertices, and
 * MyOnCommandPropChange watches later edits of it. Mouse moves drag the placement while three
 * points are selected, and the next release accepts the command and prepares a fresh one.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;

using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using System;

namespace Teltazo.AvaloniaUI
{

    public class VPGACreateSketchHorizontalDimensionCmdMode : AbstractCreateDimensionCmdMode
    {
        #region Properties
        /// <summary>
        /// All sub-object types are pickable because MouseUp handles both vertices and edges.
        /// </summary>
        public override IwSubObjectFilterType SubObjectPickingFilter
        {
            get
            {
                return IwSubObjectFilterType.AllSubObjectTypes;
            }
        }

        /// <summary>
        /// Returns null until MouseUp first creates the command, so Distance and VertIDs depend on
        /// that having happened.
        /// </summary>
        CreateSketchHorizontalDimensionCmd createSketchHorizontalDimensionCmd
        {
            get
            {
                return CurrentCommand as CreateSketchHorizontalDimensionCmd;
            }
        }

        public Distance Distance
        {
            get
            {
                return createSketchHorizontalDimensionCmd.Distance;
            }
            set
            {
                createSketchHorizontalDimensionCmd.Distance = value;
            }
        }

        /// <summary>
        /// The vertex GUIDs live on the command rather than on this mode, so each newly created
        /// command starts with its own list.
        /// </summary>
        public IwTArray<Guid> VertIDs
        {
            get
            {
                return createSketchHorizontalDimensionCmd.VertIDs;
            }
        }
        #endregion
        #region Constructors
        public VPGACreateSketchHorizontalDimensionCmdMode()
        {
            this.oneSelectedPointsPrompt = "Horizontal Dimension:\nClick a point.";
            this.twoSelectedPointsPrompt = "Horizontal Dimension:\nClick another point.";
            RequirePickEdges = true;
            FirstPoint = true;
        }
        #endregion

        #region AbstractCreateDimensionCmdMode Members
        /// <summary>
        /// Reacts only to "Distance" changes, and only once a command exists and notifications are
        /// on.
        /// </summary>
        public void MyOnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null) return;
            if (PropertyChangeNotificationTurnedOff) return;

            if (propChangeArg.PropertyName == "Distance")
            {
                IwVector3d v0 = SketchExec.Sketch.GetVertexFromGuid(VertexIDs[0]).Point;
                IwVector3d v1 = SketchExec.Sketch.GetVertexFromGuid(VertexIDs[1]).Point;
                double horzDistInSketchUnits = Math.Abs(v0.x - v1.x);
                // Ratio of the entered value to the current horizontal gap; e.g. vertices at x 2
                // and 10 give 8, and entering 20 gives 2.5, which meets the 2.0 threshold and
                // prompts for scaling.
                double distInSketchUnits = Distance.DistanceInUnits / horzDistInSketchUnits;

                if (distInSketchUnits >= 2.0 ||
                    distInSketchUnits <= 0.5)
                    PromptScaleSketch(distInSketchUnits);

                createSketchHorizontalDimensionCmd.UpdateCommandIfInvalid();
                GeomObject.Invalidate(ValidationTypes.Geometry);
                Global.RepaintAllViews();
            }
        }
        #endregion
        #region AbstractSketchingCmdMode Members

        public override string ToString()
        {
            return String.Format("Horizontal Dimension:" +
                "\n   Click two points to set their horizontal screenSpaceDistance from each other." +
                "\n    Right Click to end.  Escape to Cancel.");
        }

        /// <summary>
        /// Requires exactly two vertex GUIDs. The absolute value makes the order irrelevant: x 10
        /// and 2 or 2 and 10 both give 8, and y plays no part.
        /// </summary>
        public override void CalculateValue()
        {
            if (VertIDs.Size != 2)
                IwAssert.Fails();
            
            IwVector3d v0 = SketchExec.Sketch.GetVertexFromGuid(VertIDs.FirstElement).Point;
            IwVector3d v1 = SketchExec.Sketch.GetVertexFromGuid(VertIDs.LastElement).Point;
            Distance = new Distance(Math.Abs(v0.x - v1.x));
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseIsDown = false;
            // The SelectedPoints count tracks the stage: one after the first pick, two after a
            // first vertex, three once both ends are known.
            if (SelectedPoints.Size == 1)
            {
                SkipDrawingLinesBetweenPoints = false;
                IwSelectedPoint selPntFirst = SelectedPoints.FirstElement;
                if (selPntFirst.ObjectHit != null)
                {
                    IwSketchVertex vert = selPntFirst.SubObjectHit as IwSketchVertex;
                    if (vert != null)
                    {
                        // A vertex pick starts a new command holding only this vertex; duplicating
                        // the pick brings SelectedPoints to two, so the next release takes the
                        // second-vertex branch.
                        CurrentCommand = new CreateSketchHorizontalDimensionCmd(SketchExec);
                        CurrentCommand.PropertyChanged += MyOnCommandPropChange;
                        VertIDs.Add(vert.UniqueGUID);
                        SelectedPoints.Add(selPntFirst);
                        return;
                    }

                    IwSketchEdge edg = selPntFirst.SubObjectHit as IwSketchEdge;
                    if (edg != null)
                    {
                        // Adding the pick twice brings SelectedPoints to three, skipping the
                        // second-vertex stage so the next release accepts.
                        SelectedPoints.Add(selPntFirst);
                        SelectedPoints.Add(selPntFirst);
                        CurrentCommand = new CreateSketchHorizontalDimensionCmd(SketchExec);
                        CurrentCommand.PropertyChanged += MyOnCommandPropChange;
                        VertIDs.Add(edg.StartVertex.UniqueGUID);
                        VertIDs.Add(edg.EndVertex.UniqueGUID);
                        // The dimension is placed at the edge midpoint; e.g. ends (0,0) and (4,2)
                        // give (2,1).
                        IwVector3d p = (edg.StartPoint + edg.EndPoint) / 2;
                        createSketchHorizontalDimensionCmd.Position = p;
                        SendPointCollectionCommand();
                        return;
                    }
                }
                else
                {
                    // A miss clears the selection so picking starts over.
                    SelectedPoints.ReSet();
                    return;
                }
            }
            else if (SelectedPoints.Size == 2)
            {
                IwSelectedPoint selPntLast = SelectedPoints.LastElement;

                // A second pick that misses or is not a vertex changes nothing, so the user can
                // click again.
                if (selPntLast.ObjectHit != null)
                {
                    IwSketchVertex vert = selPntLast.SubObjectHit as IwSketchVertex;
                    if (vert != null)
                    {
                        VertIDs.Add(vert.UniqueGUID);
                        SelectedPoints.Add(selPntLast);
                        // The initial placement is midway between the closest points of the two
                        // picks.
                        IwVector3d p = (SelectedPoints.FirstElement.ClosestPointOnObject + 
                            SelectedPoints.LastElement.ClosestPointOnObject) / 2;
                        createSketchHorizontalDimensionCmd.Position = p;
                        SendPointCollectionCommand();
                        return;
                    }
                }
            }
            else if (SelectedPoints.Size == 3)
            {
                // After Accept, a fresh command is created when CurrentCommand is null, so
                // Distance and VertIDs have a target for the next dimension.
                Accept();
                if (CurrentCommand == null)
                {
                    CurrentCommand = new CreateSketchHorizontalDimensionCmd(SketchExec);
                    CurrentCommand.PropertyChanged += MyOnCommandPropChange;
                }
                return;
            }
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            // Repaints are suppressed during the pick and updates; the finally block restores them
            // and repaints once, even if something throws.
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                PickPointAndAdd(mData.X, mData.Y);
                // Only in the placement stage, with three points, does the dimension follow the
                // cursor's closest point.
                if (SelectedPoints.Size == 3)
                {
                    SkipDrawingLinesBetweenPoints = true;
                    createSketchHorizontalDimensionCmd.Position = SelectedPoints.LastElement.ClosestPointOnObject;
                    createSketchHorizontalDimensionCmd.UpdateCommandIfInvalid();
                    SketchObject.Validate(ValidationTypes.SketchConstraints);
                    SketchObject.Invalidate(ValidationTypes.AllGraphics);
                }
            }
            finally { GlobalCore.RepaintAllViewsDisabled = false; Global.RepaintAllViews(); }
        }


        public override IwStatus SendPointCollectionCommand()
        {
            // Recomputes the value from the stored vertices before checking it. A zero horizontal
            // gap shows the error, yet the invalidation, repaint and IW_SUCCESS return still run.
            CalculateValue();

            if (Distance.DistanceInUnits > 0)
            {
                CurrentCommand.UpdateCommandIfInvalid();
            }
            else
                GlobalCore.UICallback.DisplayError("Invalid Zero Length Horizontal Dimension.  Aborting Command.");
            SketchExec.Invalidate(ValidationTypes.SketchConstraints);
            SketchObject.Invalidate(ValidationTypes.SketchConstraints);
            Global.RepaintAllViews();
            MouseIsDown = false;
            return IwStatus.IW_SUCCESS;

        }
        #endregion
		#region Class defines
        #endregion	// Class defines
    }
}
