/*
 * Fits a circle to each group of ordered section edges returned by the sketch executive and adds
 * it to the sketch as a circle edge, optionally with a diameter dimension. ExecuteInternal gets
 * the groups and turns each one into an ordered point list through the inherited
 * GetOrderedPointsAndHideEdges. It then runs a best-fit circle with the origin and the unit Z
 * vector as inputs, and links the new circle back to the edges it came from. The collected circles
 * are passed to FinishCommandAndCreateEdgeSelection, which produces the returned result.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using System;

namespace Teltazo.SolidsSharp.Sketch
{
    /// <summary>
    /// Command to create fit circles from a set of sketch edges or if nothing is selected all edges on the section.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createfitcirclecmd", 1)]
    public class CreateFitCircleCmd : AbstractFittingCmd
    {
        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetToolTip()
        {
            return "Fit one or more circles to selected section edges";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetCommandName()
        {
            return "Fit Circle";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetURI24Resource()
        {
            // The 24 and 32 resource getters return the same image path.
            return "avares://PowerSurfacingStudio/Resources/Sketch/fit_circle_32.png";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/fit_circle_32.png";
        }

        public override Uri GetURI()
        {
            // The Uri constructor needs an absolute string, which the avares scheme provides.
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        /// <summary>
        /// The setter passes the value through IwMath.SnapAndTruncate before storing it under the
        /// key "CircleRadius", so a read may not return exactly what was assigned.
        /// </summary>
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

        public CreateFitCircleCmd(SketchExecutive executive)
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

            // A null result ends the command with no geometry change. An empty collection runs no
            // iterations and passes an empty list on to FinishCommandAndCreateEdgeSelection.
            var orderedKeyedSelectedSectionEdges = SketchExec.GetOrderedSectionEdges();
            if (orderedKeyedSelectedSectionEdges == null)
                return new GeomCommandExecutionResult(GeomOperationTypes.None);

            IwTArray<IwSketchEdge> newCircleEdges = new IwTArray<IwSketchEdge>();
            // One point buffer is shared by every group and handed to GetOrderedPointsAndHideEdges
            // on each pass.
            IwTArray<IwVector3d> orderedPoints = new IwTArray<IwVector3d>();

            foreach (var orderedEdges in orderedKeyedSelectedSectionEdges)
            {
                GetOrderedPointsAndHideEdges(orderedEdges, orderedPoints);

                IwVector3d center;
                double radius;
                // No outcome of the fit is checked here, so every group yields exactly one circle.
                IwGeometryUtilities.BestFitCircle(orderedPoints, null, IwVector3d.Zero, IwVector3d.UnitZ, out center, out radius);

                var circle = new IwSketchCircleEdge(sketch, IwSketchEdgeClassification.StandardCurve);
                newCircleEdges.Add(circle);

                // The center is described with an empty Guid, and GetOrCreateSketchVertex resolves
                // that description to the sketch vertex added to the circle.
                IwSketchVertexCreationInfo centerVertInfo = new IwSketchVertexCreationInfo(Guid.Empty, center, 0, TopologyType.Vertex);

                circle.AddSketchVertex(GetOrCreateSketchVertex(sketch, centerVertInfo));
                circle.Radius = radius;
                // Recording the GUID in NewEdgeIDs and the source edges through SetSectionEdgeIds
                // ties the circle to the section edges it was fitted from.
                NewEdgeIDs.Add(circle.UniqueGUID);
                circle.SetSectionEdgeIds(orderedEdges);


                if (CreateDimension)
                {
                    // A radius within a relative 1e-12 of a whole number, but not equal to it, is
                    // rounded to four decimals. For example, 25.0000000000001 is 1e-13 from 25,
                    // which is under 25e-12, so it becomes 25. This rounded value only feeds the
                    // dimension, because circle.Radius was already set.
                    double dimRadius = Math.Round(radius);
                    if (dimRadius != radius && Math.Abs(radius - dimRadius) < radius * 1e-12)
                    {
                        radius = Math.Round(radius * 10000.0) / 10000.0;
                    }
                    // The label goes along the 45-degree XY diagonal: first out to the rim (the
                    // unit diagonal times the radius), then 60 screen pixels further so it clears
                    // the curve. With radius 10 and 0.05 world units per pixel, it sits 13 units
                    // from the center.
                    IwVector3d xyDirection = new IwVector3d(1, 1, 0);
                    xyDirection.Unitize();
                    IwVector3d xyDirection2 = xyDirection;

                    xyDirection = xyDirection * radius; //put it slightly off
                    double onePixelSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(center);
                    IwVector3d dimensionLocation = center + xyDirection + xyDirection2 * onePixelSize * 60;
                    IwTArray<IwSketchVertex> noVerts = new IwTArray<IwSketchVertex>();
                    IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
                    edges.Add(circle);
                    // The dimension object is not stored here, and its value is the diameter,
                    // twice the radius.
                    new IwSketchDimension(sketch, edges, noVerts, dimensionLocation, IwConstraintType.DiameterDimension, radius * 2);
                }
            }
            // The result from FinishCommandAndCreateEdgeSelection is returned unchanged.
            GeomCommandExecutionResult res = FinishCommandAndCreateEdgeSelection(newCircleEdges);
            return res;
        }
    }
}
