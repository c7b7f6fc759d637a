/*
 * Drives an interactive tool that builds a sketch dimension constraint from one or two picked
 * vertices or edges. Mouse moves track the pick under the cursor and update a live
 * CreateSketchGenericDimensionCmd. Mouse-up events record vertex and edge IDs, create that command
 * on the first pick and, on the second pick, place it at the midpoint and call
 * SendPointCollectionCommand. That method measures the geometry through CalculateValue and runs
 * the constraint solver; it undoes and restarts when the solver fails without redundancy, and
 * otherwise sends the command if the value is positive. A click on empty space in the second
 * stage, or a click once three points are held, marks the sketch finished and accepts.
 */
using System;
using System.ComponentModel;
using Teltazo.SketchingKernel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;


namespace Teltazo.AvaloniaUI;

public class VPGACreateSketchDimensionConstraintCmdMode : AbstractCreateDimensionCmdMode
{
    /// <summary>
    /// Picking is limited to vertices and edges; IsValidSelectionSubObjectForCommand narrows edges
    /// further to lines, circles and arcs.
    /// </summary>
    public override IwSubObjectFilterType SubObjectPickingFilter =>
        IwSubObjectFilterType.Vertex | IwSubObjectFilterType.Edge;

    /// <summary>
    /// The cast yields null when there is no current command or it is of another type, so Distance
    /// and any member dereferencing this then throw NullReferenceException.
    /// </summary>
    private CreateSketchGenericDimensionCmd createSketchDimensionConstraintCmd => CurrentCommand as CreateSketchGenericDimensionCmd;

    /// <summary>
    /// CalculateValue writes every measurement through this setter, so the value lands on the
    /// command itself; when two lines are picked it holds an angle rather than a length.
    /// </summary>
    public Distance Distance
    {
        get => SketchDimensionConstraintCmd.Distance;
        set => SketchDimensionConstraintCmd.Distance = value;
    }

    public CreateSketchGenericDimensionCmd SketchDimensionConstraintCmd => createSketchDimensionConstraintCmd;

    /// <summary>
    /// Reruns the command's internal execution for every change, whatever the property name, and
    /// unlike MyOnCommandPropChange it does not look at the notification flag.
    /// </summary>
    public void MyOnPropertyChange(object sender, PropertyChangedEventArgs propChangeArg)
    {
        CurrentCommand.PublicExecuteInternal();
    }

    public override IwStatus SendPointCollectionCommand()
    {
        // The previous flag value is saved so a nested call restores it rather than forcing
        // notifications back on.
        bool saveTurnedOffValue = PropertyChangeNotificationTurnedOff;
        PropertyChangeNotificationTurnedOff = true;
        try
        {
            // Measuring runs with notifications muted, so MyOnCommandPropChange returns early for
            // any change this raises; the finally block restores the flag even if measuring
            // throws.
            CalculateValue();
        }
        finally
        {
            PropertyChangeNotificationTurnedOff = saveTurnedOffValue;
        }

        // The solver only runs when sketch-constraint validation is stale.
        if (!SketchExec.IsValid(ValidationTypes.SketchConstraints))
        {
            IwSketchInterface interfaceSketch = new(SketchExec.Sketch);
            interfaceSketch.LoadConstraintsAndSolve();

            if (!SketchExec.Sketch.ConstraintsConverge)
            {
                // A redundant but non-converging system keeps the dimension and is solved again
                // through the global callback; the dimension lookup result is not used.
                if (SketchExec.Sketch.ConstraintsRedundant)
                {
                    SketchExec.Sketch.GetDimensionFromGuid(SketchDimensionConstraintCmd.DimensionID);
                    GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(SketchExec.Sketch);
                    SketchExec.Sketch.UpdateCurves();
                }
                else
                {
                    // Any other solver failure undoes the dimension, re-solves to restore the
                    // curves, then starts a fresh empty command wired to the handler and trims the
                    // selection to the first pick so the user can choose the second object again.
                    SketchExec.Undo();
                    GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(SketchExec.Sketch);
                    SketchExec.Sketch.UpdateCurves();

                    CurrentCommand = new CreateSketchGenericDimensionCmd(SketchExec, new(), new(), new());
                    CurrentCommand.PropertyChanged += MyOnCommandPropChange;
                    SelectedPoints.SetSize(1);
                    GlobalCore.UICallback.DisplayError("Constraint Solver Failed to Converge - Removing Dimension.");
                    SketchExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);
                    SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);
                    Global.RepaintAllViews();
                    MouseIsDown = false;
                    // This path returns success after removing the dimension and skips the send
                    // below.
                    return IwStatus.IW_SUCCESS;
                }
            }
        }


        // A value that is not positive in units is reported as an error and not sent; the
        // invalidate, repaint and mouse reset below run in both cases.
        if (Distance.DistanceInUnits > 0)
        {
            CurrentCommand.Send();
        }
        else
        {
            GlobalCore.UICallback.DisplayError("Invalid Zero Length Dimension.  Aborting Command.");
        }

        SketchExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);
        SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);
        Global.RepaintAllViews();
        MouseIsDown = false;
        return IwStatus.IW_SUCCESS;
    }

    /// <summary>
    /// Sets the prompts shown for the first and second pick and the base-class pick flags.
    /// </summary>
    public VPGACreateSketchDimensionConstraintCmdMode()
    {
        //Setup prompts to help the User select the correct Points.
        oneSelectedPointsPrompt = "Dimension Constraint:\nClick a line, arc or point.";
        twoSelectedPointsPrompt = "Dimension Constraint:\nClick another line, arc or point.";
        RequirePickEdges = false;
        FirstPoint = true;
    }

    /// <summary>
    /// Handler attached to each command this class creates; it does nothing when no command exists
    /// or while SendPointCollectionCommand has notifications muted.
    /// </summary>
    public void MyOnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
    {
        if (CurrentCommand == null)
        {
            return;
        }

        if (PropertyChangeNotificationTurnedOff)
        {
            return;
        }

        // Each recognised property calls UpdateCommandIfInvalid and repaints; only Distance also
        // re-solves all sketch parameters and invalidates GeomObject's geometry.
        if (propChangeArg.PropertyName == "LinesAngle")
        {
            SketchDimensionConstraintCmd.UpdateCommandIfInvalid();
            Global.RepaintAllViews();
        }

        if (propChangeArg.PropertyName == "Distance")
        {
            SketchDimensionConstraintCmd.UpdateCommandIfInvalid();
            VPGASketchObject.SolveAllParametersAndUpdateDimensions();
            GeomObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }

        if (propChangeArg.PropertyName == "Inverted")
        {
            SketchDimensionConstraintCmd.UpdateCommandIfInvalid();
            Global.RepaintAllViews();
        }
    }

    /// <summary>
    /// Help text shown for the mode.
    /// </summary>
    public override string ToString() => $"""
                                          Dimension Constraint:
                                             Click two objects to set their screenSpaceDistance from each other.
                                              Right Click to end. Escape to Cancel.
                                          """;

    /// <summary>
    /// Chooses the measurement from how many vertex and edge IDs are held; combinations not matched
    /// leave Distance at its earlier value.
    /// </summary>
    public override void CalculateValue()
    {
        // One edge and no vertex: an arc gives its radius and a circle its diameter, so radius 5
        // gives 5 or 10; a line sets nothing.
        if (VertexIDs.Size == 0 && EdgeIDs.Size == 1)
        {
            IwSketchEdge useEdge = SketchExec.Sketch.GetEdgeFromGuid(EdgeIDs[0]);
            if (useEdge.IsArc)
            {
                Distance = new Distance(useEdge.Radius);
                return;
            }

            if (useEdge.IsCircle)
            {
                Distance = new Distance(useEdge.Radius * 2);
                return;
            }
        }
        else if (VertexIDs.Size == 2)
        {
            // Two vertices give the straight distance, e.g. (0,0,0) and (3,4,0) give 5.
            IwVector3d firstPoint = SketchExec.Sketch.GetVertexFromGuid(VertexIDs[0]).Point;
            IwVector3d secondPoint = SketchExec.Sketch.GetVertexFromGuid(VertexIDs[1]).Point;
            Distance = new Distance(firstPoint.DistanceBetween(secondPoint));
        }
        else if (VertexIDs.Size == 1)
        {
            // With one vertex, the picked edge is expected in EdgeIDs slot 0.
            IwVector3d firstPoint = SketchExec.Sketch.GetVertexFromGuid(VertexIDs[0]).Point;
            IwSketchEdge useEdge = SketchExec.Sketch.GetEdgeFromGuid(EdgeIDs[0]);
            if (useEdge.IsLine)
            {
                IwVector3d lineStartPoint = useEdge.StartPoint;
                IwVector3d lineEndPoint = useEdge.EndPoint;
                IwVector3d lineVector = lineEndPoint - lineStartPoint;
                double shortestDistanceToLine;
                // For a line, LinePointDistance measures from the vertex to the line given by its
                // start point and start-to-end vector.
                IwGeometryUtilities.LinePointDistance(lineStartPoint, lineVector, firstPoint, out shortestDistanceToLine);
                Distance = new Distance(shortestDistanceToLine);
                return;
            }

            if (useEdge.IsArc)
            {
                _ = useEdge.Vertices[0].Point;
                double radius = useEdge.Radius;

                // A vertex equal to the arc's StartPoint switches the command to radius mode and
                // dimensions the radius.
                if (useEdge.IsArc && useEdge.StartPoint == firstPoint)
                {
                    SketchDimensionConstraintCmd.CalculateRadius = true;
                    Distance = new Distance(radius);
                    return;
                }

                // Vertices[1] of an arc is used as its center here and in the two-edge case below.
                double distanceToPoint = useEdge.Vertices[1].Point.DistanceBetween(firstPoint);
                // Point outside the curve: distance 8 from the center with radius 5 gives 3;
                // inside, distance 2 gives 5 - 2 = 3.
                if (distanceToPoint > radius)
                {
                    double outsideDistance = distanceToPoint - radius;
                    Distance = new Distance(outsideDistance);
                    return;
                }

                double insideDistance = radius - distanceToPoint;
                Distance = new Distance(insideDistance);
                return;
            }

            if (useEdge.IsCircle)
            {
                _ = useEdge.Vertices[0].Point;
                // The circle radius comes from Doubles[0], and this method treats the circle's
                // StartPoint as its center.
                double radius = useEdge.Doubles[0];

                // A vertex at that StartPoint switches the command to radius mode and dimensions
                // the diameter, e.g. radius 4 gives 8.
                if (useEdge.IsCircle && useEdge.StartPoint == firstPoint)
                {
                    SketchDimensionConstraintCmd.CalculateRadius = true;
                    Distance = new Distance(radius * 2);
                    return;
                }

                // Point outside gives distance minus radius, inside gives radius minus distance:
                // center distance 1 with radius 4 gives 3.
                double distanceToPoint = useEdge.StartPoint.DistanceBetween(firstPoint);
                double outsideDistance;
                if (distanceToPoint > radius)
                {
                    outsideDistance = distanceToPoint - radius;
                    Distance = new Distance(outsideDistance);
                    return;
                }

                double insideDistance = radius - distanceToPoint;
                Distance = new Distance(insideDistance);
                return;
            }
        }
        else
        {
            // Every remaining count combination reads two edges, so EdgeIDs must hold at least two
            // entries here.
            IwSketchEdge firstEdge = SketchExec.Sketch.GetEdgeFromGuid(EdgeIDs[0]);
            IwSketchEdge secondEdge = SketchExec.Sketch.GetEdgeFromGuid(EdgeIDs[1]);

            //       Find out what type each curve is
            if (firstEdge.IsCircle || firstEdge.IsArc)
            {
                if (secondEdge.IsCircle || secondEdge.IsArc)
                {
                    // A circle's center is its StartPoint and its radius Doubles[0]; an arc's
                    // center is Vertices[1] and its radius is the StartPoint-to-center distance.
                    IwVector3d firstCenter;
                    double firstRadius;
                    if (firstEdge.IsCircle)
                    {
                        firstCenter = firstEdge.StartPoint;
                        firstRadius = firstEdge.Doubles[0];
                    }
                    else
                    {
                        firstCenter = firstEdge.Vertices[1].Point;
                        firstRadius = firstEdge.StartPoint.DistanceBetween(firstCenter);
                    }

                    IwVector3d secondCenter;
                    double secondRadius;
                    if (secondEdge.IsCircle)
                    {
                        secondCenter = secondEdge.StartPoint;
                        secondRadius = secondEdge.Doubles[0];
                    }
                    else
                    {
                        secondCenter = secondEdge.Vertices[1].Point;
                        secondRadius = secondEdge.StartPoint.DistanceBetween(secondCenter);
                    }

                    // When one circle lies inside the other, the gap is bigger radius minus
                    // smaller radius minus center distance: radii 10 and 3 with centers 2 apart
                    // give 10 - 3 - 2 = 5.
                    double centerDistance = firstCenter.DistanceBetween(secondCenter);
                    if (secondRadius > centerDistance + firstRadius)
                    {
                        Distance = new Distance(secondRadius - firstRadius - centerDistance);
                        return;
                    }

                    if (firstRadius > centerDistance + secondRadius)
                    {
                        Distance = new Distance(firstRadius - secondRadius - centerDistance);
                        return;
                    }

                    // Otherwise the gap is center distance minus both radii: centers 10 apart with
                    // radii 3 and 2 give 5, and overlapping circles give a negative value.
                    Distance = new Distance(centerDistance - firstRadius - secondRadius);
                    return;
                }
                else //(secondEdge.IsLine)
                {
                    IwVector3d firstCenter;
                    double firstRadius;
                    if (firstEdge.IsCircle)
                    {
                        firstCenter = firstEdge.StartPoint;
                        firstRadius = firstEdge.RadiusOfCirOrArc;
                    }
                    else
                    {
                        firstCenter = firstEdge.Vertices[1].Point;
                        firstRadius = firstEdge.StartPoint.DistanceBetween(firstCenter);
                    }

                    // The line runs from Vertices[0] to Vertices[1]; the result is the center's
                    // distance to it less the radius, e.g. 7 - 2 = 5.
                    IwVector3d lineStart = secondEdge.Vertices[0].Point;
                    IwVector3d lineVector = secondEdge.Vertices[1].Point - lineStart;
                    double distanceToLine;
                    IwGeometryUtilities.LinePointDistance(lineStart, lineVector, firstCenter, out distanceToLine);
                    Distance = new Distance(distanceToLine - firstRadius);
                    return;
                }
            }

            // First edge is a line here; the second edge's radius comes from its Radius property
            // for both circles and arcs.
            if (secondEdge.IsCircle || secondEdge.IsArc)
            {
                //       We Already Know test one is not an arc
                IwVector3d secondCenter;
                double secondRadius;
                if (secondEdge.IsCircle)
                {
                    secondCenter = secondEdge.StartPoint;
                    secondRadius = secondEdge.Radius;
                }
                else
                {
                    //It better be an Arc
                    secondCenter = secondEdge.Vertices[1].Point;
                    secondRadius = secondEdge.Radius;
                }

                IwVector3d lineStart = firstEdge.Vertices[0].Point;
                IwVector3d lineVector = firstEdge.Vertices[1].Point - lineStart;
                double distanceToLine;
                IwGeometryUtilities.LinePointDistance(lineStart, lineVector, secondCenter, out distanceToLine);
                Distance = new Distance(distanceToLine - secondRadius);
                return;
            }
            //       Otherwise it must be a line
            if (firstEdge.IsLine && secondEdge.IsLine)
            {
                // Two lines reuse the dimension already registered under the command's
                // DimensionID.
                CreateSketchGenericDimensionCmd dimensionCommand = SketchDimensionConstraintCmd;
                IwSketchDimension actualDimension = SketchExec.Sketch.GetDimensionFromGuid(dimensionCommand.DimensionID);
                // A vertical dimension takes its value from the current geometry, snapped and
                // truncated.
                if (actualDimension.ConstraintType == Teltazo.SolidsSharp.Sketch.IwConstraintType.VerticalDimension)
                {
                    actualDimension.UpdateValueFromGeometry();
                    Distance = new Distance(IwMath.SnapAndTruncate(actualDimension.Value));
                    return;
                }

                // Otherwise the angle between the lines is measured; when revertOrder is set, the
                // edge IDs are swapped and the dimension's edges are unlinked and relinked in the
                // new order, so its edges follow the order the angle was computed in.
                double angle = IwConstraintOrDimensionAbstract.ComputeAngleFromLines(firstEdge, secondEdge, out bool revertOrder);
                if (revertOrder)
                {
                    (EdgeIDs[1], EdgeIDs[0]) = (EdgeIDs[0], EdgeIDs[1]);
                    foreach (IwSketchEdge edge in actualDimension.Edges)
                    {
                        actualDimension.UnlinkObjects(edge);
                    }

                    foreach (System.Guid edgeGuid in EdgeIDs)
                    {
                        actualDimension.LinkToToOtherObject(SketchExec.Sketch.GetEdgeFromGuid(edgeGuid));
                    }
                }

                // Distance carries the snapped angle in this case.
                Distance = new Distance(IwMath.SnapAndTruncate(angle));
            }
        }
    }


    /// <summary>
    /// Decides whether the candidate under the cursor may be picked, given how many points are
    /// already held.
    /// </summary>
    public override bool IsValidSelectionSubObjectForCommand(IwSelectedPoint selPnt)
    {
        // With one point held, any vertex or any line, circle or arc edge is accepted.
        if (SelectedPoints.Size == 1)
        {
            IwSketchVertex firstPointAsVertex = selPnt.SubObjectHit as IwSketchVertex;
            IwSketchEdge firstPointAsEdge = selPnt.SubObjectHit as IwSketchEdge;
            if (firstPointAsVertex != null)
            {
                return true;
            }

            if (firstPointAsEdge != null && firstPointAsEdge.IsLineOrCircleOrArc)
            {
                return true;
            }

            return false;
        }

        if (SelectedPoints.Size == 2)
        {
            // Despite their names, both casts read the earlier pick at index 0.
            IwSketchVertex secondPointAsVertex = SelectedPoints[0].SubObjectHit as IwSketchVertex;
            IwSketchEdge secondPointAsEdge = SelectedPoints[0].SubObjectHit as IwSketchEdge;
            // A vertex candidate is accepted after a vertex or after a line, circle or arc.
            if (selPnt.SubObjectHit is IwSketchVertex)
            {
                if (secondPointAsVertex != null)
                {
                    return true;
                }

                if (secondPointAsEdge != null && secondPointAsEdge.IsLineOrCircleOrArc)
                {
                    return true;
                }

                return false;
            }

            IwSketchEdge newEdge = selPnt.SubObjectHit as IwSketchEdge;
            if (newEdge != null)
            {
                // An edge candidate is accepted after a vertex if it is a line, circle or arc;
                // after an edge, the four clauses accept any pairing of lines with circles or
                // arcs.
                if (secondPointAsVertex != null && newEdge.IsLineOrCircleOrArc)
                {
                    return true;
                }

                if (secondPointAsEdge != null)
                {
                    if ((newEdge.IsLine && secondPointAsEdge.IsCircleOrArc) ||
                        (newEdge.IsCircleOrArc && secondPointAsEdge.IsLine) ||
                        (newEdge.IsCircleOrArc && secondPointAsEdge.IsCircleOrArc) ||
                        (newEdge.IsLine && secondPointAsEdge.IsLine))
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        // Any other count of held points, or a candidate that is neither vertex nor edge, is
        // rejected.
        return false;
    }

    /// <summary>
    /// Global repainting is disabled while the pick and preview update run; the finally block
    /// re-enables it and repaints once, so an exception cannot leave it disabled.
    /// </summary>
    public override void MouseMove(object sender, IwMouseData mData)
    {
        GlobalCore.RepaintAllViewsDisabled = true;
        try
        {
            PickPointAndAdd(mData.X, mData.Y);
            // Once two points are held, the live command previews the dimension at the closest
            // point on the last picked object.
            if (SelectedPoints.Size >= 2)
            {
                SkipDrawingLinesBetweenPoints = true;
                // A disposed command is dropped so it is not updated.
                if (CurrentCommand != null && CurrentCommand.IsDisposed)
                {
                    CurrentCommand = null;
                }

                if (CurrentCommand != null)
                {
                    CurrentCommand.Position = SelectedPoints.LastElement.ClosestPointOnObject;
                    CurrentCommand.LastSubObjectHit = SelectedPoints.LastElement.SubObjectHit as IwSketchSubObject;
                    CurrentCommand.UpdateCommandIfInvalid();
                }


                // The sketch is validated for geometry, then invalidated with All so the next draw
                // rebuilds it.
                SketchObject.Validate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None |
                                      ValidationTypes.Geometry);
                SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.None |
                                        ValidationTypes.None | ValidationTypes.All);
            }
        }
        finally
        {
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }
    }

    public override void MouseUp(object sender, IwMouseData mData)
    {
        MouseIsDown = false;

        // A disposed command resets the tool to the first pick.
        if (CurrentCommand != null && CurrentCommand.IsDisposed)
        {
            CurrentCommand = null;
            SelectedPoints.SetSize(1);
            return;
        }

        // First click: an accepted edge or a vertex creates the command, wires its handler,
        // records the ID and adds the point again, so Size reaches 2 and MouseMove starts
        // previewing.
        if (SelectedPoints.Size == 1)
        {
            SkipDrawingLinesBetweenPoints = false;
            IwSelectedPoint updatePoint = SelectedPoints.FirstElement;
            if (updatePoint.ObjectHit != null)
            {
                if (updatePoint.SubObjectHit is IwSketchEdge edgeHit)
                {
                    if (!CheckAcceptedCurveType(edgeHit))
                    {
                        return;
                    }

                    CurrentCommand = new CreateSketchGenericDimensionCmd(SketchExec, new(), new(), new());
                    CurrentCommand.PropertyChanged += MyOnCommandPropChange;
                    EdgeIDs.Add(edgeHit.UniqueGUID);
                    SelectedPoints.Add(updatePoint);
                    return;
                }

                if (updatePoint.SubObjectHit is IwSketchVertex vertexHit)
                {
                    CurrentCommand = new CreateSketchGenericDimensionCmd(SketchExec, new(), new(), new());
                    CurrentCommand.PropertyChanged += MyOnCommandPropChange;
                    VertexIDs.Add(vertexHit.UniqueGUID);
                    SelectedPoints.Add(updatePoint);
                    return;
                }
            }
            else
            {
                // A click on no object clears the selection.
                SelectedPoints.ReSet();
                return;
            }
        }
        else if (SelectedPoints.Size == 2)
        {
            // In the second stage, a click that hits neither edge nor vertex finishes the dynamic
            // sketch, sends and accepts.
            if (SelectedPoints.LastElement.SubObjectHit is not (IwSketchEdge or IwSketchVertex))
            {
                SketchDimensionConstraintCmd.FinishedDynamicSketch = true;
                SendPointCollectionCommand();
                Accept();
                return;
            }


            SkipDrawingLinesBetweenPoints = false;
            IwSelectedPoint updatePoint = SelectedPoints.LastElement;
            if (updatePoint.ObjectHit != null)
            {
                if (updatePoint.SubObjectHit is IwSketchEdge edgeHit)
                {
                    if (!CheckAcceptedCurveType(edgeHit))
                    {
                        return;
                    }

                    // A second edge pick records its ID, then places the dimension and sends.
                    EdgeIDs.Add(edgeHit.UniqueGUID);
                    SelectedPoints.Add(updatePoint);
                    if (SelectedPoints.Size == 1)
                    {
                        SelectedPoints.Add(updatePoint);
                    }
                    else if (SelectedPoints.Size == 2)
                    {
                        SelectedPoints.RemoveLast();
                        SelectedPoints.Add(updatePoint);
                    }


                    // The dimension sits halfway between the two picks' closest points, e.g.
                    // (0,0,0) and (4,2,0) give (2,1,0).
                    IwVector3d midPoint =
                        (SelectedPoints.FirstElement.ClosestPointOnObject + SelectedPoints.LastElement.ClosestPointOnObject) / 2;
                    SketchDimensionConstraintCmd.Position = midPoint;
                    SendPointCollectionCommand();
                    return;
                }

                if (updatePoint.SubObjectHit is IwSketchVertex vertexHit)
                {
                    VertexIDs.Add(vertexHit.UniqueGUID);
                    SelectedPoints.Add(updatePoint);
                    IwVector3d midPoint =
                        (SelectedPoints.FirstElement.ClosestPointOnObject + SelectedPoints.LastElement.ClosestPointOnObject) / 2;
                    SketchDimensionConstraintCmd.Position = midPoint;
                    SendPointCollectionCommand();
                    return;
                }
            }
        }
        else if (SelectedPoints.Size == 3)
        {
            // With three points held, the next click finishes the sketch and accepts.
            SketchDimensionConstraintCmd.FinishedDynamicSketch = true;
            Accept();
        }
    }
}
