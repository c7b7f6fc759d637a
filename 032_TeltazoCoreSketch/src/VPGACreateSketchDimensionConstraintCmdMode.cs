/*
 * Runs the interactive mode that creates a sketch dimension constraint from two picks and a
 * placement click. MouseMove keeps the item under the cursor in the last slot of SelectedPoints,
 * and MouseUp turns that slot into a confirmed pick, recording its edge or vertex ID in the
 * command's EdgeIDs or VertexIDs lists. Once two picks are in, a third click sets the label
 * position, and SendCommand measures the current geometry with CalculateValue before sending the
 * command. BeginMode must run first: it creates the CreateSketchDimensionConstraintCmd and shows
 * it in the property grid, and edits there to Dist, LinesAngle or Inverted come back through
 * OnCommandPropChange.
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
    public class VPGACreateSketchDimensionConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
        /// <summary>
        /// The command being built. Every pass-through property below reads and writes this object,
        /// so they need a command that BeginMode has created and EndMode has not yet cleared.
        /// </summary>
        CreateSketchDimensionConstraintCmd createSketchDimensionConstraintCmd;
        /// <summary>
        /// A value that is not a CreateSketchDimensionConstraintCmd is stored as null. Only a
        /// non-null command gets OnCommandPropChange attached to its PropertyChanged event.
        /// </summary>
        public AbstractSketchingCmd CurrentCommand
        {
            get { return createSketchDimensionConstraintCmd; }
            set
            {
                createSketchDimensionConstraintCmd = value as CreateSketchDimensionConstraintCmd; 
                if (createSketchDimensionConstraintCmd != null)
                {
                    createSketchDimensionConstraintCmd.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
                }
            }
        }

        /// <summary>
        /// Angle between two lines in degrees, as CalculateValue writes it after converting from
        /// radians.
        /// </summary>
        public double Angle
        {
            get { return createSketchDimensionConstraintCmd.LinesAngle; }
            set { createSketchDimensionConstraintCmd.LinesAngle = value; }

        }

        public Distance Dist
        {
            get { return createSketchDimensionConstraintCmd.Dist; }
            set { createSketchDimensionConstraintCmd.Dist = value; }

        }

        /// <summary>
        /// IDs of the picked edges in pick order. CalculateValue reads index 0 and, when no vertex
        /// is picked, index 1 as well.
        /// </summary>
        public IwTArray<int> EdgeIDs
        {
            get { return createSketchDimensionConstraintCmd.EdgeIDs; }
            set { createSketchDimensionConstraintCmd.EdgeIDs = value; }

        }

        /// <summary>
        /// The count of vertex IDs (two, one or none) decides which measurement CalculateValue and
        /// OnCommandPropChange make.
        /// </summary>
        public IwTArray<int> VertexIDs
        {
            get { return createSketchDimensionConstraintCmd.VertIDs; }
            set { createSketchDimensionConstraintCmd.VertIDs = value; }

        }

        public VPGACreateSketchDimensionConstraintCmdMode()
        {
            oneSelectedPointsPrompt = "Dimension Constraint:\nClick a line or point.";
            twoSelectedPointsPrompt = "Dimension Constraint:\nClick another line or point.";
            RequirePickEdges = true;
            FirstPoint = true;
        }

        /// <summary>
        /// Reacts to property grid edits. Each watched property makes the command Update. A new
        /// Dist is also compared with the distance measured from the current geometry, to decide
        /// whether to offer a rescale of the sketch.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null)
                return;

            // CalculateValue sets this flag while it writes Angle, so its own change does not
            // trigger an Update.
            if (PropertyChangeNotificationTurnedOff)
                return;

            if (propChangeArg.PropertyName == "LinesAngle")
            {
                createSketchDimensionConstraintCmd.Update();
            }
            if (propChangeArg.PropertyName == "Dist")
            {
                createSketchDimensionConstraintCmd.Update();

                if (VertexIDs.Size == 2)
                {
                    IwVector3d vertexPoint0 = SketchExec.Sketch.GetVertexFromID(VertexIDs[0]).Point;
                    IwVector3d vertexPoint1 = SketchExec.Sketch.GetVertexFromID(VertexIDs[1]).Point;

                    double distanceBetweenVertices = vertexPoint0.DistanceBetween(vertexPoint1);
                    // The scale is the new value over the current length. For example, a current
                    // length of 10 and a new value of 25 give 2.5, which prompts; a new value of
                    // 15 gives 1.5, which does not. Only a change of at least double or at most
                    // half offers a rescale.
                    double scale = Dist.DistanceInUnits / distanceBetweenVertices;
                    if (scale >= 2.0 || scale <= 0.5)
                    {
                        PromptScaleSketch(scale);                        
                    }
                }
                else if (VertexIDs.Size == 1)
                {
                    // One vertex: for a line, measures perpendicular distance to its infinite
                    // extension; for an arc or circle, measures the gap to the curve.
                    IwVector3d vertexPoint0 = SketchExec.Sketch.GetVertexFromID(VertexIDs[0]).Point;
                    // The single curve is always the first picked edge, whatever order the vertex
                    // and the edge were clicked in.
                    IwSketchEdge line0 = SketchExec.Sketch.GetEdgeFromID(EdgeIDs[0]);
                    IwVector3d lineOrigin = line0.StartPoint;
                    IwVector3d lineDirection = line0.EndPoint - line0.StartPoint;

                    double outDistanceFromPoint;
                    if (line0.CurveType == IwSketchEdgeType.Sketch_Line)
                    {
                        IwGeometryUtilities.LinePointDistance(lineOrigin, lineDirection, vertexPoint0, out outDistanceFromPoint);
                    }
                    else
                    {
                        bool isCircle = line0.CurveType == IwSketchEdgeType.Sketch_Circle;
                        // A circle keeps its centre at StartPoint and a rim point at EndPoint. An
                        // arc keeps its centre as its second sketch vertex, and its radius is
                        // measured to StartPoint.
                        IwVector3d center = isCircle ? line0.StartPoint : line0.SketchVertices[1].Point;
                        double radius = center.DistanceBetween(isCircle ? line0.EndPoint : line0.StartPoint);
                        // A vertex lying on the centre is taken as a diameter dimension, so the
                        // current value is twice the radius. Any other vertex gives the gap from
                        // the rim, which is negative when the point lies inside.
                        outDistanceFromPoint = (center == vertexPoint0) ? radius * 2 : center.DistanceBetween(vertexPoint0) - radius;
                    }

                    // Same doubling-or-halving test as for two points. For example, a gap of 4 and
                    // a new value of 1 give 0.25, which prompts.
                    double scale = Dist.DistanceInUnits / outDistanceFromPoint;
                    if (scale >= 2.0 || scale <= 0.5)
                    {
                        PromptScaleSketch(scale);
                    }
                }
            }
            if (propChangeArg.PropertyName == "Inverted")
            {
                createSketchDimensionConstraintCmd.Update();
            }
        }

        public override String ToString()
        {
            return string.Format("Dimension Constraint:\n   Click two objects to set their distance from each other.\n    Right Click to end");
        }

        override public void Render(Viewport viewport)
        {
            base.Render(viewport);
        }

        /// <summary>
        /// Measures the picked geometry so that the command carries the current value: the result
        /// goes into Dist, or into Angle for two lines. Picks are classified by the VertexIDs
        /// count: two vertices, one vertex plus EdgeIDs[0], or otherwise EdgeIDs[0] and EdgeIDs[1].
        /// </summary>
        public void CalculateValue()
        {
            if (VertexIDs.Size == 2)
            {
                //point to point
                IwVector3d vertexPoint0 = SketchExec.Sketch.GetVertexFromID(VertexIDs[0]).Point;
                IwVector3d vertexPoint1 = SketchExec.Sketch.GetVertexFromID(VertexIDs[1]).Point;
                Dist = new Distance(vertexPoint0.DistanceBetween(vertexPoint1));
            }
            else if (VertexIDs.Size == 1)
            {
                //point to curve
                IwVector3d vertexPoint0 = SketchExec.Sketch.GetVertexFromID(VertexIDs[0]).Point;
                IwSketchEdge line0 = SketchExec.Sketch.GetEdgeFromID(EdgeIDs[0]);

                if (line0.CurveType == IwSketchEdgeType.Sketch_Line)
                {
                    //LINE
                    IwVector3d lineOrigin = line0.StartPoint;
                    IwVector3d lineDirection = line0.EndPoint - line0.StartPoint;
                    double outDistanceFromPoint;
                    IwGeometryUtilities.LinePointDistance(lineOrigin, lineDirection, vertexPoint0, out outDistanceFromPoint);

                    Dist = new Distance(outDistanceFromPoint);
                }
                else
                {
                    //ARC OR CIRCLE
                    IwVector3d center = line0.SketchVertices[0].Point;
                    IwVector3d radialVertex = line0.SketchVertices[1].Point;

                    double radius = center.DistanceBetween(radialVertex);
                    double distance = (line0.CurveType == IwSketchEdgeType.Sketch_Circle ? line0.StartPoint : line0.SketchVertices[1].Point).DistanceBetween(vertexPoint0);

                    // Picking that centre point makes this a diameter dimension. CalculateRadius
                    // is set on the command and Dist becomes twice the radius; for example, a
                    // radius of 3 gives 6.
                    if (line0.CurveType == IwSketchEdgeType.Sketch_Circle && line0.StartPoint == vertexPoint0)
                    {
                        createSketchDimensionConstraintCmd.CalculateRadius = true;
                        Dist = new Distance(radius * 2);
                    }
                    else if (line0.CurveType == IwSketchEdgeType.Sketch_Arc && line0.SketchVertices[1].Point == vertexPoint0)
                    {
                        createSketchDimensionConstraintCmd.CalculateRadius = true;
                        Dist = new Distance(radius * 2);
                    }
                    else
                    {
                        // The command lives until EndMode, so any other point must clear
                        // CalculateRadius, or a flag set by an earlier centre pick would stay on.
                        createSketchDimensionConstraintCmd.CalculateRadius = false;
                        // Gap from the point to the curve, measured from the centre minus the
                        // radius.
                        Dist = new Distance(distance - radius);
                    }
                }
            }
            else
            {
                //curve to curve
                IwSketchEdge line0 = SketchExec.Sketch.GetEdgeFromID(EdgeIDs[0]);
                IwSketchEdge line1 = SketchExec.Sketch.GetEdgeFromID(EdgeIDs[1]);

                // Edge order only decides which branch runs. Each curve-to-curve result is a gap
                // between the two shapes.
                if (line0.CurveType == IwSketchEdgeType.Sketch_Circle || line0.CurveType == IwSketchEdgeType.Sketch_Arc)
                {
                    if (line1.CurveType == IwSketchEdgeType.Sketch_Circle || line1.CurveType == IwSketchEdgeType.Sketch_Arc)
                    {
                        //ARC /CIRCLE to ARC / CIRCLE
                        IwVector3d center0;
                        double radius0;
                        if (line0.CurveType == IwSketchEdgeType.Sketch_Circle)
                        {
                            center0 = line0.StartPoint;

                            IwVector3d radialVertex = line0.EndPoint;
                            radius0 = radialVertex.DistanceBetween(center0);
                        }
                        else
                        {
                            center0 = line0.SketchVertices[1].Point;

                            IwVector3d startVertex = line0.StartPoint;
                            radius0 = startVertex.DistanceBetween(center0);
                        }


                        IwVector3d center1;
                        double radius1;
                        if (line1.CurveType == IwSketchEdgeType.Sketch_Circle)
                        {
                            center1 = line1.StartPoint;

                            IwVector3d radialVertex = line1.EndPoint;
                            radius1 = radialVertex.DistanceBetween(center1);
                        }
                        else
                        {
                            center1 = line1.SketchVertices[1].Point;

                            IwVector3d startVertex = line1.StartPoint;
                            radius1 = startVertex.DistanceBetween(center1);
                        }


                        double distance = center0.DistanceBetween(center1);

                        // Circle 0 lies wholly inside circle 1, so the gap is between rims on the
                        // same side. For example, r0 of 2, r1 of 10 and centres 3 apart give 10 -
                        // 2 - 3 = 5.
                        if (radius1 > (distance + radius0))
                        {
                            Dist = new Distance(radius1 - radius0 - distance);
                        }
                        else if (radius0 > (distance + radius1))
                        {
                            Dist = new Distance((radius0 - radius1 - distance));
                        }
                        else
                        {
                            // Otherwise the circles are apart or overlapping. Centres 10 apart
                            // with radii 2 and 3 give 5, and an overlap gives a negative value.
                            Dist = new Distance(distance - radius0 - radius1);
                        }
                    }
                    else
                    {
                        //ARC OR CIRCLE TO LINE

                        IwVector3d center;
                        double radius;
                        if (line0.CurveType == IwSketchEdgeType.Sketch_Circle)
                        {
                            center = line0.StartPoint;

                            IwVector3d radialVertex = line0.EndPoint;
                            radius = radialVertex.DistanceBetween(center);
                        }
                        else
                        {
                            center = line0.SketchVertices[1].Point;

                            IwVector3d startVertex = line0.StartPoint;
                            radius = startVertex.DistanceBetween(center);
                        }

                        // The line is treated as infinite through its first two sketch vertices.
                        // The result is the perpendicular distance from the centre minus the
                        // radius, which is negative when the line cuts the circle.
                        IwVector3d lineStartPoint = line1.SketchVertices[0].Point;
                        IwVector3d lineDirection = line1.SketchVertices[1].Point - lineStartPoint;

                        double outDistanceFromPoint;
                        IwGeometryUtilities.LinePointDistance(lineStartPoint, lineDirection, center, out outDistanceFromPoint);

                        Dist = new Distance(outDistanceFromPoint - radius);
                    }
                }
                else if (line1.CurveType == IwSketchEdgeType.Sketch_Circle || line1.CurveType == IwSketchEdgeType.Sketch_Arc)
                {
                    //LINE TO ARC OR CIRCLE
                    IwVector3d center;
                    // Same centre, radius and line distance as the branch above, with the roles of
                    // the two edges swapped.
                    double radius;
                    if (line1.CurveType == IwSketchEdgeType.Sketch_Circle)
                    {
                        center = line1.StartPoint;

                        IwVector3d radialVertex = line1.EndPoint;
                        radius = radialVertex.DistanceBetween(center);
                    }
                    else
                    {
                        center = line1.SketchVertices[1].Point;

                        IwVector3d startVertex = line1.StartPoint;
                        radius = startVertex.DistanceBetween(center);
                    }

                    IwVector3d lineStartPoint = line0.SketchVertices[0].Point;
                    IwVector3d lineDirection = line0.SketchVertices[1].Point - lineStartPoint;

                    double outDistanceFromPoint;
                    IwGeometryUtilities.LinePointDistance(lineStartPoint, lineDirection, center, out outDistanceFromPoint);

                    Dist = new Distance(outDistanceFromPoint - radius);
                }
                else
                {
                    //LINE to LINE
                    IwSketchEdge firstLine = SketchExec.Sketch.GetEdgeFromID(EdgeIDs[0]);
                    IwSketchEdge secondLine = SketchExec.Sketch.GetEdgeFromID(EdgeIDs[1]);

                    double[] line0clampFactors = new double[4];
                    double[] line1clampFactors = new double[4];
                    double[] segmentDistance = new double[4];
                    int outCase;
                    // The tolerance is 0.000001. Only the reported case is used below; the clamp
                    // factors and segment distances are not read.
                    IwGeometryUtilities.SegmentSegmentClosestPoint(firstLine.StartPoint, firstLine.EndPoint, secondLine.StartPoint, secondLine.EndPoint, 0.000001, out outCase, line0clampFactors, line1clampFactors, segmentDistance);

                    IwVector3d startPoint0 = firstLine.StartPoint;
                    IwVector3d endPoint0 = firstLine.EndPoint;

                    IwVector3d startPoint1 = secondLine.StartPoint;
                    IwVector3d endPoint1 = secondLine.EndPoint;

                    // Only case 1 from the closest-point routine produces an angle. Any other case
                    // leaves Dist and Angle as they were.
                    if (outCase == 1)
                    {
                        // Signed angle from atan2 of a 2D cross product over a dot product of the
                        // two lines' directions. Only x and y are used, and after conversion the
                        // angle lies between -180 and 180 degrees.
                        double angle = Math.Atan2((startPoint1.x - endPoint1.x) * (startPoint0.y - endPoint0.y) - (startPoint1.y - endPoint1.y) * (startPoint0.x - endPoint0.x),
						( startPoint0.x - endPoint0.x ) * ( endPoint1.x - startPoint1.x ) +
						( startPoint0.y - endPoint0.y ) * ( endPoint1.y - startPoint1.y ) );
                        PropertyChangeNotificationTurnedOff = true;
                        Angle = IwMath.RadiansToDegrees(angle);

                        // For example, -30 becomes 30, with the edge order reversed.
                        if (Angle < 0)
                        {
                            //switch the ids around so this measures the same as we test in for.
                            int temp = EdgeIDs[0];
                            EdgeIDs[0] = EdgeIDs[1];
                            EdgeIDs[1] = temp;

                            Angle = Math.Abs(Angle);
                        }

                        // Notifications resume only after the swap, so neither write to Angle
                        // reaches Update.
                        PropertyChangeNotificationTurnedOff = false;
                    }
                }
            }
        }

        /// <summary>
        /// A pick is confirmed by adding the hovered selectee again, which gives MouseMove a fresh
        /// last slot to overwrite. Size therefore counts confirmed picks plus one: Size 1 is the
        /// first pick, 2 is the second, and 3 means both are in and this click places the
        /// dimension.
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
                        // A curve type that CheckAcceptedCurveType refuses leaves the selection as
                        // it is, so the next click tries again.
                        if (!CheckAcceptedCurveType(edge))
                            return;

                        EdgeIDs.Add(edge.UniqueId);
                        SelectedPoints.Add(selectee);
                        return;
                    }

                    IwSketchVertex vertex = selectee.subObjectHit as IwSketchVertex;
                    if ((vertex) != null)
                    {
                        VertexIDs.Add(vertex.UniqueId);
                        SelectedPoints.Add(selectee);
                        return;
                    }

                    // A hit that is neither an edge nor a vertex confirms nothing.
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
                        if (!CheckAcceptedCurveType(edge))
                            return;

                        //edge0 is line
                        if (EdgeIDs.Size > 0 && edge.CurveType == IwSketchEdgeType.Sketch_Line)
                        {
                            // Reached only when a line is picked second after an earlier edge. If
                            // that first edge is also a line, the click is ignored.
                            IwSketchEdge edge0 = SketchExec.Sketch.GetEdgeFromID(EdgeIDs[0]);
                            if (edge0.CurveType == IwSketchEdgeType.Sketch_Line)
                                return;
                        }

                        EdgeIDs.Add(edge.UniqueId);
                        SelectedPoints.Add(selectee);
                        return;
                    }

                    IwSketchVertex vertex = selectee.subObjectHit as IwSketchVertex;
                    if ((vertex) != null)
                    {
                        VertexIDs.Add(vertex.UniqueId);
                        SelectedPoints.Add(selectee);
                        return;
                    }
                }
            }
            else if (SelectedPoints.Size == 3)
            {
                // The clicked world point is mapped into the sketch plane's own coordinates by the
                // inverse of the plane's placement, and it becomes the label position.
                IwAxis2Placement cs = SketchExec.Sketch.m_sketchPlane;
                createSketchDimensionConstraintCmd.Position = cs.Invert().TransformPoint(SelectedPoints.LastElement.point);

                // SendCommand measures and sends before Accept ends this pick cycle.
                SendCommand();
                Accept();
            }
        }

        /// <summary>
        /// Picks points and edges under the cursor. The result, which may have no hit, replaces the
        /// last slot of SelectedPoints or starts the list.
        /// </summary>
        override public void MouseMove(System.Object sender, IwMouseData mData)
        {
            IwSelectionType selMode = IwSelectionType.Use_Hit_Test_Result;

            Global.ClearSelectionHits();
 
            IwSelectedPoint selectee = Selection.PickPoint(mData.X, mData.Y,
                IwSubObjectFilterType.eMASKPoint | IwSubObjectFilterType.eMASKEdge, selMode, Global.ActiveViewport);

            if (SelectedPoints.Size == 0)
                SelectedPoints.Add(selectee);
            else
                SelectedPoints.LastElement = selectee;
        }

        /// <summary>
        /// CalculateValue must run before Send so the command carries the measured value. The ID
        /// lists are then emptied so the next dimension starts with no picks.
        /// </summary>
        override public void SendCommand()
        {
            CalculateValue();
            CurrentCommand.Send();

            EdgeIDs.ReSet();
            VertexIDs.ReSet();

            SketchExec.Invalidate(ValidationTypes.All);
            SketchObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
            MouseIsDown = false;
        }

        /// <summary>
        /// Creates the command only when none exists, with empty ID lists and a zero position.
        /// Assigning it through CurrentCommand attaches OnCommandPropChange. The one-pixel size is
        /// taken at the world origin of the active viewport.
        /// </summary>
        override public void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchDimensionConstraintCmd(SketchExec, new IwTArray<int>(), new IwTArray<int>(), IwVector3d.Zero);
            }
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        /// <summary>
        /// Hands the property grid back to the sketch object being edited, disposes the command and
        /// clears the selection. The pass-through properties cannot be used again until BeginMode
        /// runs.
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
