/*
 * Fits a straight line to each group of ordered section edges and adds it to the sketch as a line
 * edge between two vertices. The line can optionally be constrained horizontal, vertical or
 * locked. ExecuteInternal first writes the sketch to the undo stream and derives a search radius
 * from the section's bounding box. For each group it then fits a 2D line with horizontal/vertical
 * snapping, projects the group's first and last points (or the persisted overrides) onto that
 * line, and reuses nearby sketch vertices as the ends. UndoInternal restores the sketch from that
 * same stream, so the write must come before any edit.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
using System;

namespace Teltazo.SolidsSharp.Sketch
{
    /// <summary>
    /// Command to create a fit line from a set of sketch edges or if nothing is selected all edges on the section.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createfitlinecmd", 1)]
    public class CreateFitLineCmd : AbstractFittingCmd
    {
        /// <summary>
        /// When set, these persisted points replace the first and last ordered points as the end
        /// candidates for every group. When null, each group's own end points are used.
        /// </summary>
        [PersistedField(1)] public IwVector3d? OptionalStartPoint;
        [PersistedField(2)] public IwVector3d? OptionalEndPoint;

        /// <summary>
        /// This only acts when the fit reports a snap, and horizontal takes precedence when both
        /// flags are set.
        /// </summary>
        [Param(Title = "Horiz/Vert", Default = true)]
        [DialogDefaultable]
        public bool HorizVertConstraint
        {
            get { return GetValue<bool>("HorizVertConstraint"); }
            set { SetValue("HorizVertConstraint", value); }
        }

        /// <summary>
        /// Its degree value is the first argument given to BestFitLine2DWithHorizVertSnap.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "Snap Angle", Default = 2, Min = .1, Max = 360, Inc = 1, ToolTip = "Set the snapping angle for horizontal vertical constraints.")]
        [DialogDefaultable]
        public Angle HorizVertAngle
        {
            get { return GetValue<Angle>("HorizVertAngle"); }
            set { SetValue("HorizVertAngle", value); }
        }

        [Param(Title = "Lock Orientation", Default = false)]
        [DialogDefaultable]
        public bool LockLine
        {
            get { return GetValue<bool>("LockLine"); }
            set { SetValue("LockLine", value); }
        }

        /// <summary>
        /// This percentage scales the section's bounding-box diagonal (divided by 1.4) into the
        /// radius used to find existing vertices near each line end.
        /// </summary>
        [PercentParam(Title = "Sewing Dist %", Default = .2, Min = .01, Max = 100, Inc = 0.1, ToolTip = "The this defines the maximum radius to look for sketch edges matching geometry.")]
        [DialogDefaultable]
        public Percent SewingDistance
        {
            get { return GetValue<Percent>("SewingDistance"); }
            set { SetValue("SewingDistance", value); }
        }

        [DistanceParam(DistanceUnits.Relative, Title = "Length", Default = 1, Min = 0.001, Inc = 1)]
        [DialogDefaultable]
        public Distance Length
        {
            get { return GetValue<Distance>("Length"); }
            set
            {
                // The setter saves the notification flag and turns notification off while storing,
                // then restores the earlier state. As a result, the write made after each fit
                // raises no change notification, and a flag that was already off stays off.
                bool disablePropertyChangeNotification = DisablePropertyChangeNotification;
                DisablePropertyChangeNotification = true;
                SetValue("Length", value);
                DisablePropertyChangeNotification = disablePropertyChangeNotification;
            }
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetToolTip()
        {
            return "Fit one or more lines to selected section edges";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetCommandName()
        {
            return "Fit Line";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/fit_line_32.png";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/fit_line_32.png";
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public CreateFitLineCmd(SketchExecutive executive)
            : base(executive)
        {
        }

        /// <summary>
        /// <see cref="GeomCommandBase.ExecuteInternal"/>
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            //Lets look first to see if we have any selected section edges so we can use them.
            IwSketch sketch = SketchExec.Sketch;
            // This must come before any change to the sketch, because UndoInternal restores from
            // this snapshot.
            WriteSketchToUndoStream(sketch);
            var extents = SketchExec.Sketch.SectionPoly.CalculateBoundingBox();
            // For example, a box diagonal of 140 gives 140 / 1.4 = 100, and with a PercentValue of
            // 0.2 the search radius is 100 * 0.2 / 100 = 0.2.
            double radiusFilter = extents.DiagonalVector.Length() / 1.4 * SewingDistance.PercentValue / 100;

            var orderedKeyedSelectedSectionEdges = SketchExec.GetOrderedSectionEdges();
            // A null result ends the command with no geometry change before anything is created.
            if (orderedKeyedSelectedSectionEdges == null)
                return new GeomCommandExecutionResult(GeomOperationTypes.None);

            IwTArray<IwSketchEdge> newLineEdges = new IwTArray<IwSketchEdge>();

            var orderedPoints = new IwTArray<IwVector3d>();

            foreach (var orderedEdges in orderedKeyedSelectedSectionEdges)
            {
                GetOrderedPointsAndHideEdges(orderedEdges, orderedPoints);
                IwVector3d direction;
                IwVector3d avgPoint;
                bool bSnapHorizontal;
                bool bSnapVertical;
                // A group for which the fit returns false produces no line and is skipped. On
                // success, direction and avgPoint define the fitted line, and the two flags report
                // which snap applied.
                if (IwGeometryUtilities.BestFitLine2DWithHorizVertSnap(HorizVertAngle.InDegrees(), orderedPoints, out direction, out avgPoint, out bSnapHorizontal, out bSnapVertical))
                {
                    var newLine = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
                    newLineEdges.Add(newLine);

                    IwVector3d startPoint = default;
                    IwVector3d endPoint = default;
                    if (!OptionalStartPoint.HasValue)
                    {
                        // Without overrides, the ends come from the first and last ordered points
                        // of the group.
                        startPoint = orderedPoints[0];
                    }
                    else
                    {
                        startPoint = OptionalStartPoint.Value;
                    }

                    if (!OptionalEndPoint.HasValue)
                    {
                        endPoint = orderedPoints[orderedPoints.Count - 1];
                    }
                    else
                    {
                        endPoint = OptionalEndPoint.Value;
                    }

                    // Both candidates are projected onto the fitted line, so the segment lies on
                    // the line even when the raw points are off it.
                    var startPointOnLine = IwGeometryUtilities.LineClosestPoint(avgPoint, direction, startPoint);
                    var endPointOnLine = IwGeometryUtilities.LineClosestPoint(avgPoint, direction, endPoint);
                    var actualStartEndDistance = startPointOnLine.DistanceBetween(endPointOnLine);

                    // An existing vertex within radiusFilter of a projected end replaces that end:
                    // its GUID and exact point go into the creation info. GetOrCreateSketchVertex
                    // can then reuse that vertex, so the line connects to existing geometry. The
                    // end may then sit slightly off the fitted line.
                    IwSketchVertex startVertWithinRadius = sketch.FindVertexWithinRadius(startPointOnLine, radiusFilter);
                    IwSketchVertex endVertWithinRadius = sketch.FindVertexWithinRadius(endPointOnLine, radiusFilter);

                    // This constructor takes the point first and the Guid second, unlike the
                    // center-vertex creation in the circle commands.
                    IwSketchVertexCreationInfo startVertInfo = new IwSketchVertexCreationInfo(startPointOnLine, Guid.Empty, TopologyType.Vertex);
                    if (startVertWithinRadius != null)
                    {
                        startVertInfo.SubObjectGuid = startVertWithinRadius.UniqueGUID;
                        startVertInfo.SubObjectType = TopologyType.Vertex;
                        startVertInfo.Point = startVertWithinRadius.Point;
                    }
                    var startVert = GetOrCreateSketchVertex(sketch, startVertInfo);

                    IwSketchVertexCreationInfo endVertInfo = new IwSketchVertexCreationInfo(endPointOnLine, Guid.Empty, TopologyType.Vertex);
                    if (endVertWithinRadius != null)
                    {
                        endVertInfo.SubObjectGuid = endVertWithinRadius.UniqueGUID;
                        endVertInfo.SubObjectType = TopologyType.Vertex;
                        endVertInfo.Point = endVertWithinRadius.Point;
                    }
                    var endVert = GetOrCreateSketchVertex(sketch, endVertInfo);

                    newLine.AddSketchVertex(startVert);
                    newLine.AddSketchVertex(endVert);
                    // The length is measured between the final vertices, which may have snapped,
                    // rather than between the projected points. With several groups, Length ends
                    // up holding the last line's value.
                    var newDist = startVert.Point.DistanceBetween(endVert.Point);

                    newLine.SetSectionEdgeIds(orderedEdges);
                    Length = new Distance(newDist);
                    NewEdgeIDs.Add(newLine.UniqueGUID);
                    // A constraint is added only when the option is on and the fit reported a
                    // snap; otherwise the line is left free.
                    if (HorizVertConstraint)
                    {
                        if (bSnapHorizontal)
                        {
                            new IwSketchConstraint(IwConstraintType.HorizontalConstraint, sketch, newLine);
                        }
                        else if (bSnapVertical)
                        {
                            new IwSketchConstraint(IwConstraintType.VerticalConstraint, sketch, newLine);
                        }
                    }

                    if (LockLine)
                    {
                        // LockDown is applied on top of any horizontal or vertical constraint.
                        new IwSketchConstraint(IwConstraintType.LockDown, sketch, newLine);
                    }
                }
            }

            GeomCommandExecutionResult res = FinishCommandAndCreateEdgeSelection(newLineEdges);
            return res;
        }

        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            var sketch = SketchExec.Sketch;
            // Whatever the change direction, the sketch is restored from the stream written at the
            // start of ExecuteInternal, and both a selection change and a topology change are
            // reported.
            UpdateSketchFromUndoStream(sketch);

            return GeomOperationTypes.SelectionChange | GeomOperationTypes.Topology;
        }
    }
}
