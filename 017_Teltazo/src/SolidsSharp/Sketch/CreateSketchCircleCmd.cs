/*
 * Creates a sketch circle from two persisted vertex creation infos, a center and a point on the
 * rim, optionally with a diameter dimension. The constructor that takes infos reads the first two
 * entries as the center and the radius point. ExecuteInternal resolves the center into a sketch
 * vertex and uses the snapped distance to the radius point as the radius. It returns a topology
 * result that selects the new circle. Both infos must be set before ExecuteInternal runs.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createsketchcirclecmd", 1)]
    public class CreateSketchCircleCmd : AbstractPointCollectionSketchingCmd
    {
        /// <summary>
        /// CenterPoint becomes the circle's vertex through GetOrCreateSketchVertex. RadiusPoint
        /// only supplies the radius and the dimension's direction, and no vertex is made from it
        /// here.
        /// </summary>
        [PersistedField(1)] public IwSketchVertexCreationInfo CenterPoint;
        [PersistedField(2)] public IwSketchVertexCreationInfo RadiusPoint;

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetToolTip()
        {
            return "Create a Circle with the center point and a radial point";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetCommandName()
        {
            return "Circle";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/centerpoint_circle_32.png";
        }

        /// <summary>
        /// <see cref="IIbColleague"/>
        /// </summary>
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/centerpoint_circle_32.png";

        }

        /// <summary>
        /// Marked NonSerialized, unlike the persisted infos.
        /// </summary>
        [NonSerialized]
        private bool m_bCreateCircleDimension = true;

        public bool CreateCircleDimension
        {
            get
            {
                // Either this command's flag or the executive's CircleAutoDimension turns
                // dimensioning on, so setting false here has no effect while the executive setting
                // is on.
                return m_bCreateCircleDimension || SketchExec.CircleAutoDimension;
            }
            set
            {
                m_bCreateCircleDimension = value;
            }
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

        public CreateSketchCircleCmd(SketchExecutive executive)
            : base(executive)
        {
        }

        public CreateSketchCircleCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> infos)
            : base(executive)
        {
            // A non-null list needs at least two entries. A null list leaves both infos at their
            // defaults.
            if (infos != null)
            {
                CenterPoint = infos[0];
                RadiusPoint = infos[1];
            }
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;

            // The pixel size is measured at the center and only sets the label offset.
            double onePixelSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(CenterPoint.Point);
            var circle = new IwSketchCircleEdge(sketch, IwSketchEdgeClassification.StandardCurve);

            circle.AddSketchVertex(GetOrCreateSketchVertex(sketch, CenterPoint));

            // For example, a center at (0,0,0) and a rim point at (3,4,0) give a radius of 5
            // before IwMath.SnapAndTruncate.
            double radius = CenterPoint.Point.DistanceBetween(RadiusPoint.Point);
            radius = IwMath.SnapAndTruncate(radius);
            circle.Radius = radius;

            NewEdgeIDs.Add(circle.UniqueGUID);

            if (CreateCircleDimension)
            {
                IwVector3d radVec = RadiusPoint.Point - CenterPoint.Point;

                //move it so it isn't right on the radius
                IwVector3d tmp = radVec;
                tmp.Unitize();
                // The label is placed past the raw rim point along the radius direction.
                // Continuing the example with 0.1 units per pixel, (3,4,0) + (0.6,0.8,0) * 6 gives
                // (6.6,8.8,0), 11 units from the center. Its value, however, is twice the snapped
                // radius.
                IwVector3d dimPoint = CenterPoint.Point + radVec + tmp * onePixelSize * 60;

                IwTArray<IwSketchVertex> noVerts = new IwTArray<IwSketchVertex>();
                IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
                edges.Add(circle);
                new IwSketchDimension(sketch, edges, noVerts, dimPoint, IwConstraintType.DiameterDimension, radius * 2);
            }

            // Unlike the fit commands, the result is built here directly, as a topology change
            // whose new selection holds only the circle.
            GeomCommandExecutionResult res = new GeomCommandExecutionResult(GeomOperationTypes.Topology);

            AbstractSketchSelection selection = AbstractSketchSelection.CreateSelection(SketchExec, circle);
            res.NewSelection = selection;

            return res;
        }
    }
}
