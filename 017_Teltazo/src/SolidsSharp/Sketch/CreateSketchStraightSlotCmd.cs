/*
 * Builds a straight slot outline from a start vertex, an end vertex and the offset m_height: two
 * parallel lines capped by two arcs. Execution offsets both endpoints by m_height along the unit
 * perpendicular of the start-to-end direction, which gives four corner vertices. Two line edges
 * join those corners, and each end is closed by an arc whose middle vertex is the original
 * endpoint and whose radius is m_height. Unless RemoveConstraints is set, it also adds parallel
 * and tangent constraints and a construction line along the axis. The four outline edges are
 * selected, and their IDs are recorded with the construction line's.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createsketchstraightslotcmd", 1)]
    public class CreateSketchStraightSlotCmd : AbstractPointCollectionSketchingCmd
    {
        public static string GetToolTip()
        {
            return "Create a Straight Slot";
        }

        public static string GetCommandName()
        {
            return "Straight Slot";
        }

        public static String GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/straight_slot_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/straight_slot_32.png";
        }

        /// <summary>
        /// m_height is the distance of each line from the start-to-end axis and also the radius of
        /// both caps, so the slot is 2 * m_height wide. Example: endpoints (0,0) and (10,0) with
        /// m_height 2 give lines at y = 2 and y = -2 and caps of radius 2 centered on each
        /// endpoint.
        /// </summary>
        [PersistedField(1)]
        private double m_height;

        [PersistedField(2)]
        public IwSketchVertexCreationInfo StartPoint;

        [PersistedField(3)]
        public IwSketchVertexCreationInfo EndPoint;

        /// <summary>
        /// When true, only the four outline edges are made, with no constraints and no axis line.
        /// </summary>
        [PersistedField(4)]
        public bool RemoveConstraints;

        /// <summary>
        /// Height reads and writes m_height directly, without the snapping that SlotWidth and
        /// SlotHeight apply.
        /// </summary>
        public double Height
        { 
            get =>  m_height;
            set => m_height = value;
        }


        [DistanceParam(DistanceUnits.Relative, Title = "Slot Width", Min = 0.0001,
            Default = 100.0, ControlFlags =  ParameterControlTypes.None)]
        [DialogDefaultable]
        public Distance SlotWidth
        {
            get => GetValue<Distance>("SlotWidth");
            set
            {
                // The width is snapped by IwMath.SnapAndTruncate before it is stored, as is the
                // height below.
                var snapped = new Distance( IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("SlotWidth", snapped, true);
            }
        }

        [DistanceParam(DistanceUnits.Relative, Title = "Slot Height", Min = 0.0001,
            Default = 100.0, ControlFlags = ParameterControlTypes.None)]
        [DialogDefaultable]
        public Distance SlotHeight
        {
            get => GetValue<Distance>("SlotHeight");

            set
            {
                var snapped = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("SlotHeight", snapped, true);
            }
        }

        public CreateSketchStraightSlotCmd(SketchExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// The height is stored in m_height without snapping. A non-null infos is read as start at
        /// index 0 and end at index 1.
        /// </summary>
        public CreateSketchStraightSlotCmd(SketchExecutive executive, double height, IwTArray<IwSketchVertexCreationInfo> infos) : base(executive)
        {
            RemoveConstraints = false;
            m_height = height;
            if (infos != null)
            {
                StartPoint = infos[0];
                EndPoint = infos[1];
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
            var sketch = SketchExec.Sketch;
            IwSketchEdge lineA = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
            IwSketchEdge lineB = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
            IwSketchEdge arcToLineA = new IwSketchArcEdge(sketch, IwSketchEdgeClassification.StandardCurve);
            IwSketchEdge arcToLineB = new IwSketchArcEdge(sketch, IwSketchEdgeClassification.StandardCurve);

            var startSketchPoint = GetOrCreateSketchVertex(sketch, StartPoint);
            var endSketchPoint = GetOrCreateSketchVertex(sketch, EndPoint);

            var edgeVector = endSketchPoint.Point - startSketchPoint.Point;
            // The perpendicular is the start-to-end vector turned 90 degrees counterclockwise in
            // XY, with z dropped. Both vectors are unitized only above 1e-12, so coincident
            // endpoints leave the perpendicular at zero and put all four corners on the endpoints.
            var perpVector = new IwVector3d(-edgeVector.y, edgeVector.x, 0.0);
            if (edgeVector.Length() > 1e-12)
                edgeVector.Unitize();
            if (perpVector.Length() > 1e-12)
                perpVector.Unitize();

            // Line A's corners lie on the counterclockwise side of the start-to-end direction and
            // line B's on the other side. With the example, 1a = (0,2), 1b = (10,2), 2a = (0,-2)
            // and 2b = (10,-2).
            var Line1_F = startSketchPoint.Point + m_height * perpVector;
            var Line1_T = endSketchPoint.Point + m_height * perpVector;
            var Line2_F = startSketchPoint.Point - m_height * perpVector;
            var Line2_T = endSketchPoint.Point - m_height * perpVector;

            var sketchPoint1a = new IwSketchVertex(sketch, Line1_F);
            var sketchPoint1b = new IwSketchVertex(sketch, Line1_T);
            var sketchPoint2a = new IwSketchVertex(sketch, Line2_F);
            var sketchPoint2b = new IwSketchVertex(sketch, Line2_T);

            lineA.AddSketchVertex(sketchPoint1a);
            lineA.AddSketchVertex(sketchPoint1b);

            lineB.AddSketchVertex(sketchPoint2a);
            lineB.AddSketchVertex(sketchPoint2b);

            // Arc vertices follow the corner, center, corner order that the three-point arc
            // command also uses. Arc A runs 1a to 2a around the start, and arc B runs 2b to 1b
            // around the end, so line B, arc B, reversed line A and arc A trace the outline in one
            // direction.
            arcToLineA.AddSketchVertex(sketchPoint1a);
            arcToLineA.AddSketchVertex(startSketchPoint);
            arcToLineA.AddSketchVertex(sketchPoint2a);
            arcToLineA.Radius = m_height;
            arcToLineA.Orientation = IwOrientationType.SameOrientation;

            arcToLineB.AddSketchVertex(sketchPoint2b);
            arcToLineB.AddSketchVertex(endSketchPoint);
            arcToLineB.AddSketchVertex(sketchPoint1b);
            arcToLineB.Radius = m_height;
            arcToLineB.Orientation = IwOrientationType.SameOrientation;

            // The lines are made parallel to each other, and each line is made tangent to each
            // arc, giving four Tangent constraints.
            if (!RemoveConstraints)
            {
                _ = new IwSketchConstraint(IwConstraintType.Parallel, sketch, lineA, lineB);
                _ = new IwSketchConstraint(IwConstraintType.Tangent, sketch, lineA, arcToLineA);
                _ = new IwSketchConstraint(IwConstraintType.Tangent, sketch, lineB, arcToLineA);
                _ = new IwSketchConstraint(IwConstraintType.Tangent, sketch, lineA, arcToLineB);
                _ = new IwSketchConstraint(IwConstraintType.Tangent, sketch, lineB, arcToLineB);

                // The axis line joins the two endpoints. It is created as a standard curve, then
                // reclassified as construction. Its ID is recorded, but it is not part of the
                // selection.
                IwSketchEdge swmhLine = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
                swmhLine.Classification = IwSketchEdgeClassification.ConstructionCurve;
                swmhLine.AddSketchVertex(startSketchPoint);
                swmhLine.AddSketchVertex(endSketchPoint);
                NewEdgeIDs.Add(swmhLine.UniqueGUID);
            }

            var curves = new IwTArray<IwSketchEdge>
            {
                lineA,
                lineB,
                arcToLineA,
                arcToLineB
            };
            foreach (var crv in curves)
            {
                NewEdgeIDs.Add(crv.UniqueGUID);
            }
            
            var result = new GeomCommandExecutionResult(GeomOperationTypes.Geometry);

            // The selection starts from line A and adds the other three outline edges by UniqueId.
            var newselection = AbstractSketchSelection.CreateSelection(SketchExec, curves[0]);
            for (int i = 1; i < curves.Size; ++i)
            {
                newselection.Add(curves[i].UniqueId, null);
            }

            result.NewSelection = newselection;
            return result;
        }
    }
}
