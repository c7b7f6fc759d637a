/*
 * Builds an arc through picked start, middle and end points. Execution fits a circle center to the
 * three positions and resolves a center vertex tied to the new arc's GUID. It sets the radius to
 * the snapped mean distance of the start and end vertices from that center. If the generated curve
 * misses the middle point, it flips the orientation, and later restores SameOrientation by
 * re-adding the vertices in end, center, start order. Optional endpoint Tangent constraints force
 * a sketch solve, and an optional radial dimension is placed just beyond the middle point.
 */
using System;
using Teltazo.SolidsSharp.Core;
using static Teltazo.SolidsSharp.Core.GlobalLibrary;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createsketchthreepointarccmd", 1)]
    public class CreateSketchThreePointArcCmd : AbstractPointCollectionSketchingCmd
    {
        /// <summary>
        /// This field is neither serialized nor a persisted field. It starts as true, and
        /// CreateArcDimension reports true whenever the executive's ArcAutoDimension is set,
        /// whatever this holds.
        /// </summary>
        [NonSerialized]
        private bool m_bCreateArcDimension = true;

#region AbstractSketchCmd

        public static string GetToolTip()
        {
            return "Create an Arc with two endpoints and a midpoint";
        }

        public static string GetCommandName()
        {
            return "Three Point Arc";
        }

        public static String GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/three_point_arc_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/three_point_arc_32.png";
            }

#endregion

        public CreateSketchThreePointArcCmd(SketchExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// infos is read as start, end, middle, an order that differs from the persisted field
        /// numbering.
        /// </summary>
        public CreateSketchThreePointArcCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> infos) : base(executive)
        {

            if (infos != null)
            {
                StartPoint = infos[0];
                EndPoint = infos[1];
                MiddlePoint = infos[2];
            }
        }

        [PersistedField(1)]
        public IwSketchVertexCreationInfo MiddlePoint;

        [PersistedField(2)]
        public IwSketchVertexCreationInfo StartPoint;

        [PersistedField(3)]
        public IwSketchVertexCreationInfo EndPoint;

        [DistanceParam(DistanceUnits.Relative, Default = 100.0, Min = 0.00001, Title = "Arc Radius")]
        [DialogDefaultable]
        public Distance ArcRadius
        {
            get => GetValue<Distance>("ArcRadius");
            set
            {
                var snapped = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("ArcRadius", snapped, true);
            }
        }

        public bool CreateArcDimension
        {
            // Because of the OR, setting this to false does not suppress the dimension while
            // SketchExec.ArcAutoDimension is true.
            get => m_bCreateArcDimension || SketchExec.ArcAutoDimension;
            set => m_bCreateArcDimension = value;
        }

        [Param(Title = "Create Tangent Arc", Default = false)]
        [DialogDefaultable]
        public bool CreateTangentArc
        {
            get => GetValue<bool>("CreateTangentArc");
            set => SetValue("CreateTangentArc", value, true);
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
            var sketch = SketchExec.Sketch;
            var arc = new IwSketchArcEdge(sketch, IwSketchEdgeClassification.StandardCurve);
            // The arc's GUID is recorded first and is also reused below as the owner in the center
            // vertex's creation info.
            NewEdgeIDs.Add(arc.UniqueGUID);

            var start = GetOrCreateSketchVertex(sketch, StartPoint);
            var end   = GetOrCreateSketchVertex(sketch, EndPoint);

            bool FitOk = false;
            IwVector3d FitCenter = default;
            // The fit reads positions from the creation infos rather than from the resolved start
            // and end vertices.
            IwGeometryUtilities.CircleCenterFrom3Points3D(StartPoint.Point, MiddlePoint.Point, EndPoint.Point,
                out FitOk, out FitCenter);

            // A failed fit asserts and returns an Error result before any vertex is attached to
            // the arc.
            if (!FitOk)
            {
                IwAssert.Fails();
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);
            }

            var arcCenterCreateInfo = new IwSketchVertexCreationInfo(FitCenter, arc.UniqueGUID);
            var arcCenter = GetOrCreateSketchVertex(sketch, arcCenterCreateInfo);

            // Example: the start at 5.0 and the end at 5.2 from the center give 5.1, which is then
            // snapped. The same value is used for the edge radius, the ArcRadius parameter and the
            // dimension.
            var newRadius = (start.Point.DistanceBetween(arcCenter.Point) +
                             end.Point.DistanceBetween(arcCenter.Point)) / 2.0;
            newRadius = IwMath.SnapAndTruncate(newRadius);
            var Err = MiddlePoint.Point.DistanceBetween(FitCenter);

            // Vertex order is start, center, end. The middle point is used only to choose the
            // orientation and to place the dimension.
            arc.AddSketchVertex(start);
            arc.AddSketchVertex(arcCenter);
            arc.AddSketchVertex(end);
            arc.Radius = newRadius;
            ArcRadius = new Distance(newRadius);

            arc.Orientation = IwOrientationType.SameOrientation;
            arc.UpdateCurve();
            var curve = arc.Curve;

            if (curve == null)
            {
                IwAssert.Fails();
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);
            }

            bool testhit;
            double testpar, testu0;
            // The tolerance is one millionth of the radius, for example 0.0001 for radius 100. The
            // hit flag is taken as whether the middle point lies on the curve.
            curve.DropPoint(MiddlePoint.Point, newRadius * (0.000001), out testhit, out testpar, out testu0);
            //Also try getting the closest point parametrically
            var testclosestpar = curve.ClosestPoint(MiddlePoint.Point);
            IwVector3d testclospt = default;
            curve.EvaluatePoint(testclosestpar, out testclospt);
            var testErr = MiddlePoint.Point.DistanceBetween(testclospt);
            // On a miss the arc is switched to the other orientation. The old curve is disposed
            // and cleared so that UpdateCurve builds a new one. A second miss only asserts, and
            // execution continues.
            if (!testhit)
            {
                arc.Orientation = IwOrientationType.OppositeOrientation;
                arc.Curve?.Dispose();
                arc.Curve = null;
                arc.UpdateCurve();
                bool testhit2;
                arc.Curve.DropPoint(MiddlePoint.Point, newRadius * (0.000001), out testhit2, out testpar, out testu0);
                if (!testhit2)
                {
                    IwAssert.Fails();
                }
            }

            var result = new GeomCommandExecutionResult(GeomOperationTypes.Geometry);

            var newselection = AbstractSketchSelection.CreateSelection(SketchExec, arc);
            result.NewSelection = newselection;

            // A flipped arc is stored back as SameOrientation with its endpoints swapped. Each
            // current vertex is unlinked from the arc first, so the arc ends with just the three
            // re-added vertices.
            if (arc.Orientation == IwOrientationType.OppositeOrientation)
            {
                arc.Orientation = IwOrientationType.SameOrientation;
                var arcVertices = arc.Vertices;
                for (var idx = 0; idx < arcVertices.Size; ++idx)
                    arc.UnlinkObjects(arcVertices[idx], IwObjectRelationType.Equal);
                arc.AddSketchVertex(end);
                arc.AddSketchVertex(arcCenter);
                arc.AddSketchVertex(start);
                arc.UpdateCurve();
            }

            // Tangent constraints are made on the two endpoint vertices alone, and then the whole
            // sketch is solved. A failed solve returns a fresh Error result, which drops the
            // selection and skips the dimension.
            if (CreateTangentArc)
            {
                _ = new IwSketchConstraint(IwConstraintType.Tangent, sketch, start);
                _ = new IwSketchConstraint(IwConstraintType.Tangent, sketch, end);
                if (GlobalCallback.SketchLoadConstraintsAndSolve(SketchExec.Sketch) != SolverResultFlag.Ok)
                {
                    result = new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    return result;
                }
            }

            if (CreateArcDimension)
            {
                // The text point lies along the center-to-middle direction, 60 pixels beyond the
                // middle point in world units. Example: a pixel size of 0.1 puts it 6 units
                // outside the arc.
                var pixelSize =
                    GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(arcCenter.Point);
                var linevec = MiddlePoint.Point - arcCenter.Point;
                var normal = linevec;
                normal.Unitize();
                var textPoint = arcCenter.Point + linevec + normal * pixelSize * 60d;
                var vertices = new IwTArray<IwSketchVertex>();
                var edges = new IwTArray<IwSketchEdge> {arc};
                // The dimension references only the arc, with no vertices, and takes newRadius as
                // its value.
                _ = new IwSketchDimension(sketch, edges, vertices, textPoint, IwConstraintType.RadialDimension, newRadius);
            }

            return result;
        }

    }
}
