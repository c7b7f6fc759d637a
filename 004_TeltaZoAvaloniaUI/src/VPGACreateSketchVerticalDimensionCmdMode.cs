/*
 * Command mode that creates a vertical dimension, either between two sketch vertices or between
 * the two ends of one edge. MouseUp works as a small state machine keyed on how many points are
 * selected. A first vertex creates the command and records its id. An edge records both end ids
 * and sends at once. A second vertex sends the command, and a third point accepts. MouseMove picks
 * under the cursor and, once three points exist, drags the dimension's position. Changes to
 * Distance are handled by MyOnCommandPropChange, which may prompt to scale the sketch.
 */
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;


namespace Teltazo.AvaloniaUI
{
    public class VPGACreateSketchVerticalDimensionCmdMode : AbstractCreateDimensionCmdMode
    {
        /// <summary>
        /// Only vertices and edges can be picked.
        /// </summary>
        public override IwSubObjectFilterType SubObjectPickingFilter
        {
            get { return IwSubObjectFilterType.Vertex | IwSubObjectFilterType.Edge; }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of publicly visible methods")]
        private CreateSketchVerticalDimensionCmd createSketchVerticalDimensionCmd
        {
            // Returns null if the current command is of another type, and every member below
            // relies on this property.
            get { return CurrentCommand as CreateSketchVerticalDimensionCmd; }
        }

        public Distance Distance
        {
            get { return createSketchVerticalDimensionCmd.Distance; }
            set { createSketchVerticalDimensionCmd.Distance = value; }
        }

        public IwTArray<Guid> VertIDs
        {
            get { return createSketchVerticalDimensionCmd.VertIDs; }
        }

        public VPGACreateSketchVerticalDimensionCmdMode()
        {
            // These prompts are used by the base mode while the first and second points are being
            // picked.
            oneSelectedPointsPrompt = "Vertical Dimension:\nClick first point.";
            twoSelectedPointsPrompt = "Vertical Dimension:\nClick second point.";
            RequirePickEdges = true;
            FirstPoint = true;
        }

        public void MyOnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null) return;
            if (PropertyChangeNotificationTurnedOff) return;

            // This needs at least two ids in VertexIDs. Each id must resolve to a vertex in the
            // sketch.
            IwVector3d p0 = SketchExec.Sketch.GetVertexFromGuid(VertexIDs[0]).Point;
            IwVector3d p1 = SketchExec.Sketch.GetVertexFromGuid(VertexIDs[1]).Point;

            // Only the y difference counts, so horizontal offset does not affect a vertical
            // dimension.
            double dist = Math.Abs(p0.y - p1.y);
            // For example, vertices at y=1 and y=3 give dist 2, so a new Distance of 5 gives a
            // factor of 2.5. A dist of 0 with a positive Distance gives Infinity.
            double scaleFactor = Distance.DistanceInUnits / dist;

            // Offer to scale only when the new value is at least double or at most half of the
            // current gap.
            if (propChangeArg.PropertyName == "Distance" && ((scaleFactor >= 2) || (scaleFactor <= 0.5)))
                PromptScaleSketch(scaleFactor);

            if (propChangeArg.PropertyName == "Distance")
            {
                // After a Distance change, the command is re-applied and the geometry is rebuilt.
                createSketchVerticalDimensionCmd.UpdateCommandIfInvalid();
                GeomObject.Invalidate(ValidationTypes.All | ValidationTypes.Geometry);
            }

            Global.RepaintAllViews();
        }

        public override string ToString()
        {
            return $"Vertical Dimension:\n   Click two vertices to set their vertical screenSpaceDistance from each other.\n    Right Click to end.  Escape to Cancel";
        }

        public override void CalculateValue()
        {
            // Only the first and last ids are used. The absolute value makes the order of the
            // picks irrelevant.
            var vert1 = SketchExec.Sketch.GetVertexFromGuid(VertIDs.FirstElement).Point;
            var vert2 = SketchExec.Sketch.GetVertexFromGuid(VertIDs.LastElement).Point;
            Distance = new Distance(Math.Abs(vert1.y - vert2.y));
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseIsDown = false;

            // One selected point means this is the first click.
            if (SelectedPoints.Size == 1)
            {
                var lastSelPoint = SelectedPoints.FirstElement;
                if (lastSelPoint.ObjectHit != null)
                {
                    if (lastSelPoint.SubObjectHit is IwSketchVertex vert)
                    {
                        CurrentCommand = new CreateSketchVerticalDimensionCmd(SketchExec);
                        CurrentCommand.PropertyChanged += MyOnCommandPropChange;

                        VertIDs.Add(vert.UniqueGUID);
                        // Adding the point again makes the size 2, so the next MouseUp takes the
                        // two-point branch.
                        SelectedPoints.Add(lastSelPoint);
                        return;
                    }
                    else if (lastSelPoint.SubObjectHit is IwSketchEdge edge)
                    {
                        // The hit point is added twice, making the size 3, so one edge click is
                        // enough and the next MouseUp accepts.
                        SelectedPoints.Add(lastSelPoint);
                        SelectedPoints.Add(lastSelPoint);

                        CurrentCommand = new CreateSketchVerticalDimensionCmd(SketchExec);
                        CurrentCommand.PropertyChanged += MyOnCommandPropChange;

                        VertIDs.Add(edge.StartVertex.UniqueGUID);
                        VertIDs.Add(edge.EndVertex.UniqueGUID);

                        // The label starts at the midpoint of the edge until the mouse moves it.
                        IwVector3d pos = (edge.StartPoint + edge.EndPoint) / 2;
                        createSketchVerticalDimensionCmd.Position = pos;

                        SendPointCollectionCommand();
                        return;
                    }
                }
                else
                {
                    // A click that hit nothing clears the selection so picking starts over.
                    SelectedPoints.ReSet();
                }
            }
            else if (SelectedPoints.Size == 2)
            {
                var lastSelPoint = SelectedPoints.LastElement;
                if (lastSelPoint.ObjectHit != null)
                {
                    if (lastSelPoint.SubObjectHit is IwSketchVertex vert)
                    {
                        VertIDs.Add(vert.UniqueGUID);
                        SelectedPoints.Add(lastSelPoint);
                        // Start the label halfway between the two picked points.
                        IwVector3d pos = (SelectedPoints.FirstElement.ClosestPointOnObject + SelectedPoints.LastElement.ClosestPointOnObject) / 2;
                        createSketchVerticalDimensionCmd.Position = pos;

                        SendPointCollectionCommand();
                    }
                }
            }
            else if (SelectedPoints.Size == 3)
            {
                // With three points the label has been placed, so this click finishes the mode.
                Accept();
                return;
            }
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            // Repaints are held off during picking and released in finally, so one repaint happens
            // even if picking throws.
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                // Pick next point added to dimension
                PickPointAndAdd(mData.X, mData.Y);
                if (SelectedPoints.Size == 3)
                {
                    // Once both ends are set, the cursor point moves the label rather than
                    // starting another line.
                    SkipDrawingLinesBetweenPoints = true;
                    createSketchVerticalDimensionCmd.Position = SelectedPoints.LastElement.ClosestPointOnObject;
                    createSketchVerticalDimensionCmd.UpdateCommandIfInvalid();
                    SketchObject.Validate(ValidationTypes.All | ValidationTypes.Geometry);
                    SketchObject.Invalidate(ValidationTypes.BrepCurveGraphics | ValidationTypes.All);
                }
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        public override IwStatus SendPointCollectionCommand()
        {
            CalculateValue();
            // A zero gap is reported and the command is not updated. The method still returns
            // Success.
            if (Distance.DistanceInUnits > 0)
                CurrentCommand.UpdateCommandIfInvalid();
            else
                GlobalCore.UICallback.DisplayError("Invalid Zero Length Vertical Dimension.  Aborting Command.");

            SketchExec.Invalidate(ValidationTypes.All | ValidationTypes.Geometry);
            SketchObject.Invalidate(ValidationTypes.All | ValidationTypes.Geometry);
            Global.RepaintAllViews();
            MouseIsDown = false;
            return IwStatus.Success;
        }
    }
}
