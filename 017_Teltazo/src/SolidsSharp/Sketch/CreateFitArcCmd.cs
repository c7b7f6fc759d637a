/*
 * Fits a circular arc to each ordered section of the selected sketch edges and returns the new arc
 * edges as a selection. For each section, ExecuteInternal gathers the section's ordered points
 * while hiding its source edges, fits a circle in the plane through the origin with normal +Z, and
 * places the arc endpoints on that circle. It reuses nearby existing sketch vertices or creates
 * new ones, and it adds a new center vertex. The GUIDs of every newly created vertex and edge are
 * collected in NewEdgeIDs, and the edges are handed to FinishCommandAndCreateEdgeSelection.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using System;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createfitarccmd", 1)]
    public class CreateFitArcCmd : AbstractFittingCmd
    {
        public static string GetToolTip()
        {
            return "Fit one or more NURBS curves to selected section edges";
        }

        public static string GetCommandName()
        {
            return "Fit Arc";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/fit_arc_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/fit_arc_32.png";
        }

        /// <summary>
        /// Both resource getters return the same path, so the 24 and 32 variants give the same
        /// icon.
        /// </summary>
        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        /// <summary>
        /// Radius length of the centered arc
        /// </summary>
        [DistanceParam(SolidsSharp.Core.DistanceUnits.Relative, Title = "Arc Radius", Default = 100, Min = 1e-05)]
        [DialogDefaultable]
        public Distance ArcRadius
        {
            get
            {
                return GetValue<Distance>(nameof(ArcRadius));
            }
            set
            {
                // The incoming value is passed through IwMath.SnapAndTruncate before it is stored.
                var input_value = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue(nameof(ArcRadius), input_value, true);
            }
        }

        public CreateFitArcCmd(SketchExecutive executive)
            : base(executive)
        {
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            var sketch = base.SketchExec.Sketch;
            var sections = SketchExec.GetOrderedSectionEdges();

            // With no ordered sections, no edges are built and the result carries
            // GeomOperationTypes.None.
            if (sections is null)
                return new GeomCommandExecutionResult(GeomOperationTypes.None);

            var edges = new IwTArray<IwSketchEdge>();
            var pointData = new IwTArray<IwVector3d>();

            foreach (var sec in sections)
            {
                GetOrderedPointsAndHideEdges(sec, pointData);

                IwVector3d centerPoint = new IwVector3d();
                double radius = 0;
                
                // The fit yields the circle's center and radius as out values, using the section
                // points projected against the XY plane at the origin.
                if (!IwGeometryUtilities.BestFitCircle(pointData, null, IwVector3d.Zero, IwVector3d.UnitZ, out centerPoint, out radius))  
                {
                    IwSketchEdge edge = new IwSketchArcEdge(sketch, IwSketchEdgeClassification.StandardCurve);
           
                    // start point for a CCW orientation
                    IwVector3d startDirection = pointData[0] - centerPoint;
                    // Each endpoint is the direction from the fitted center to the first or last
                    // sample, unitized and scaled by the fitted radius, so it lies exactly on the
                    // circle. For example, with center (0,0), radius 5 and a first sample at
                    // (6,8), the direction is (0.6,0.8) and pt1 is (3,4).
                    IwVector3d endDirection = pointData.LastElement - centerPoint;
                    startDirection.Unitize();
                    endDirection.Unitize();

                    IwVector3d pt1 = centerPoint + radius * startDirection;
                    IwVector3d pt2 = centerPoint + radius * endDirection;


                    // The search tolerance scales with the arc, so a radius of 30 snaps to any
                    // vertex within 1 unit.
                    IwSketchVertex startVertex = sketch.FindVertexWithinRadius(pt1, radius / 30);
                    IwSketchVertex endVertex = sketch.FindVertexWithinRadius(pt2, radius / 30);

                    // deal with start vertex
                    var creationInfo = new IwSketchVertexCreationInfo(pt1, Guid.Empty);
                    // When a vertex is found nearby, the creation info points at it and copies its
                    // exact position, so the arc attaches to that vertex instead of adding one
                    // beside it. Only vertices that did not already exist are added to NewEdgeIDs.
                    if (startVertex != null)
                    {
                        creationInfo.SubObjectGuid = startVertex.UniqueGUID;
                        creationInfo.SubObjectType = TopologyType.Vertex;
                        creationInfo.Point = startVertex.Point;
                    }
                    var startSketchVertex = GetOrCreateSketchVertex(sketch, creationInfo);
                    if (startVertex == null)
                    {
                        NewEdgeIDs.Add(startSketchVertex.UniqueGUID);
                    }

                    // deal with center
                    var center = new IwSketchVertexCreationInfo(centerPoint, Guid.Empty);
                    // The center is always passed without an existing vertex reference and is
                    // always recorded as new.
                    var centerVertex = GetOrCreateSketchVertex(sketch, center);
                    NewEdgeIDs.Add(centerVertex.UniqueGUID);

                    // deal with end vertex 
                    var creationInfo2 = new IwSketchVertexCreationInfo(pt2, Guid.Empty);
                    if (endVertex != null)
                    {
                        creationInfo2.SubObjectGuid = endVertex.UniqueGUID;
                        creationInfo2.SubObjectType = TopologyType.Vertex;
                        creationInfo2.Point = endVertex.Point;
                    }
                    var endSketchVertex = GetOrCreateSketchVertex(sketch, creationInfo2);
                    if (endVertex == null)
                    {
                        NewEdgeIDs.Add(endSketchVertex.UniqueGUID);
                    }

                    // add verticies to get the orientation correct :/ 
                    int midPt = 1;
                    // the 5 is just what we trust as a good approximation for testing if the orientation is right
                    if (pointData.Size > 5)
                    {
                        // The orientation probe uses a sample a quarter of the way along, for
                        // example index 3 for 12 points, and otherwise index 1. Either way, at
                        // least two points are needed.
                        midPt = pointData.Size / 4;
                    }
                    
                    var midDirection = pointData[midPt] - centerPoint;
                    var cross = IwVector3d.Cross(startDirection, midDirection);

                    // A negative z in start × mid means the points run clockwise about +Z.
                    // Reversing the vertex order keeps the stored arc counterclockwise, as start,
                    // center, end.
                    if (cross.z < 0)
                    {
                        edge.AddSketchVertex(endSketchVertex);
                        edge.AddSketchVertex(centerVertex);
                        edge.AddSketchVertex(startSketchVertex);
                    }
                    else // counterclockwise
                    {
                        edge.AddSketchVertex(startSketchVertex);
                        edge.AddSketchVertex(centerVertex);
                        edge.AddSketchVertex(endSketchVertex);
                    }

                   
                    (edge as IwSketchArcEdge).Radius = radius;
                    // Orientation is set to SameOrientation because the vertex order already
                    // encodes the direction.
                    edge.Orientation = IwOrientationType.SameOrientation;

                    edges.Add(edge);
                    NewEdgeIDs.Add(edge.UniqueGUID); // keep track of the guids of the new edges.

                    // Store info for matching upon document load
                    edge.SetSectionEdgeIds(sec);

                }               
            }

            // All arcs fitted across the sections are finished together.
            return FinishCommandAndCreateEdgeSelection(edges);
        }
    }
}
