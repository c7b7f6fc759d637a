/*
 * Fits one circle to all groups of ordered section edges together and adds it to the sketch,
 * optionally with a diameter dimension. ExecuteInternal gathers each group's ordered points and
 * edges into combined lists and runs a single best-fit circle on all the points. It then creates
 * one circle edge at the fitted center and radius and links it to every source edge. The circle is
 * passed to FinishCommandAndCreateEdgeSelection, whose result is returned.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using System;

namespace Teltazo.SolidsSharp.Sketch
{
    /// <summary>
    /// Command to create a fit circle from a set of sketch edges or if nothing is selected all edges on the section.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createfitsinglecirclecmd", 1)]
    public class CreateFitSingleCircleCmd : AbstractFittingCmd
    {
        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetToolTip()
        {
            return "Fit one circle to a set of selected section edges";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetCommandName()
        {
            return "Single Circle";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_circle_from_arcs_32.png";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_circle_from_arcs_32.png";
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        [DistanceParam(DistanceUnits.Relative, Title = "Circle Radius", Default = 100, Min = .00001)]
        [DialogDefaultable]
        public Distance CircleRadius
        {
            get { return GetValue<Distance>("CircleRadius"); }
            set
            {
                Distance newVal = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("CircleRadius", newVal);
            }
        }

        public CreateFitSingleCircleCmd(SketchExecutive executive)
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

            var orderedKeyedSelectedSectionEdges = SketchExec.GetOrderedSectionEdges();
            // A null result ends the command with no geometry change. An empty collection still
            // reaches the fit, but with no points.
            if (orderedKeyedSelectedSectionEdges == null)
                return new GeomCommandExecutionResult(GeomOperationTypes.None);

            IwTArray<IwSketchEdge> newCircleEdges = new IwTArray<IwSketchEdge>();
            IwTArray<IwVector3d> pointsForCircle = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> edgesForCircle = new IwTArray<IwPolyEdge>();
            // This buffer is shared across groups and filled by GetOrderedPointsAndHideEdges on
            // each pass.
            var orderedPoints = new IwTArray<IwVector3d>();

            foreach (var orderedEdges in orderedKeyedSelectedSectionEdges)
            {
                GetOrderedPointsAndHideEdges(orderedEdges, orderedPoints);

                // Appending each group's points and edges makes the single fit cover all selected
                // groups together. For example, two arcs of the same circle give one circle
                // through all of their points.
                pointsForCircle.Append(orderedPoints);
                edgesForCircle.Append(orderedEdges);
            }

            IwVector3d center;
            double radius;
            //find circle center
            IwGeometryUtilities.BestFitCircle(pointsForCircle, null, IwVector3d.Zero, IwVector3d.UnitZ, out center, out radius);


            //now create circle model
            var circle = new IwSketchCircleEdge(sketch, IwSketchEdgeClassification.StandardCurve);
            newCircleEdges.Add(circle);

            // The center is described with an empty Guid, and GetOrCreateSketchVertex resolves
            // that description to the sketch vertex added to the circle.
            IwSketchVertexCreationInfo centerVertInfo = new IwSketchVertexCreationInfo(Guid.Empty, center, 0, TopologyType.Vertex);
            circle.AddSketchVertex(GetOrCreateSketchVertex(sketch, centerVertInfo));
            circle.Radius = radius;
            NewEdgeIDs.Add(circle.UniqueGUID);
            // Every source edge from every group is linked to this one circle.
            circle.SetSectionEdgeIds(edgesForCircle);


            if (CreateDimension)
            {

                // A radius just off a whole number is snapped to four decimals for the dimension
                // only. For example, 8 - 1e-14 is 1e-14 from 8, which is under 8e-12, so
                // Math.Round(79999.9999999999) / 10000 gives 8. Radii farther from an integer are
                // left as they are.
                double dimRadius = Math.Round(radius);
                if (dimRadius != radius && Math.Abs(radius - dimRadius) < radius * 1e-12)
                {
                    radius = Math.Round(radius * 10000.0) / 10000.0;
                }
                // The label sits on the 45-degree XY diagonal at the rim, pushed 60 screen pixels
                // further out. With radius 4 and 0.1 world units per pixel, it is 10 units from
                // the center.
                IwVector3d xyDirection = new IwVector3d(1, 1, 0);
                xyDirection.Unitize();
                IwVector3d xyDirection2 = xyDirection;

                xyDirection = xyDirection * radius; //put it slightly off
                double onePixelSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(center);
                IwVector3d dimensionLocation = center + xyDirection + xyDirection2 * onePixelSize * 60;
                IwTArray<IwSketchVertex> noVerts = new IwTArray<IwSketchVertex>();
                IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
                edges.Add(circle);
                // The dimension value is the diameter, and the object is not stored here.
                new IwSketchDimension(sketch, edges, noVerts, dimensionLocation, IwConstraintType.DiameterDimension, radius * 2);
            }


            GeomCommandExecutionResult res = FinishCommandAndCreateEdgeSelection(newCircleEdges);
            return res;
        }
    }
}
