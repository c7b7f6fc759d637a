/*
 * Builds a sketch arc from persisted center, start and end points and returns the new arc as the
 * selection. ExecuteInternal first puts start and end at the same distance from the center. It
 * then gets or creates the three sketch vertices and links them to one arc edge, in an order set
 * by ReverseOrientation. An arc sweeping more than 330 degrees counterclockwise has its order
 * flipped. When CreateArcDimension holds, a radial dimension is placed beyond the arc's middle
 * direction.
 */
namespace Teltazo.SolidsSharp.Sketch
{
    [System.Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.createsketchcenterpointarccmd", 1)]
    public class CreateSketchCenterPointArcCmd : Teltazo.SolidsSharp.Sketch.AbstractPointCollectionSketchingCmd
    {
        /// <summary>
        /// Persisted fields 1 to 3 are the inputs ExecuteInternal reads; it also rewrites the Point
        /// of StartPoint or EndPoint so both lie on the radius.
        /// </summary>
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
        public Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo CenterPoint;
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(2)]
        public Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo StartPoint;
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(3)]
        public Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo EndPoint;

        public static string GetToolTip()
        {
            return "Create an Arc with a center point and two endpoints";
        }
        public static string GetCommandName()
        {
            return "Center Point Arc";
        }
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/centerpoint_arc_32.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/centerpoint_arc_32.png";
        }
        /// <summary>
        /// Dialog parameter in meters, default 100, minimum 0.00001; ExecuteInternal assigns it the
        /// computed radius, so after execution it reports the arc actually built.
        /// </summary>
        [Teltazo.SolidsSharp.Core.DistanceParam(Core.DistanceUnits.Meters, Title = "Arc Radius", Default = 100, Min = 0.00001)]
        [Teltazo.SolidsSharp.Core.DialogDefaultable]
        public Teltazo.SolidsSharp.Core.Distance ArcRadius
        {
            get { return (base.GetValue<Teltazo.SolidsSharp.Core.Distance>("ArcRadius")); }
            set
            {
                // Each assigned value goes through SnapAndTruncate before it is stored under
                // "ArcRadius", the key the getter reads.
                Teltazo.SolidsSharp.Core.Distance d = new Teltazo.SolidsSharp.Core.Distance(Teltazo.SolidsSharp.Core.IwMath.SnapAndTruncate(value.DistanceInUnits));
                base.SetValue("ArcRadius", d, true);
            }
        }
        /// <summary>
        /// The field: target puts the attribute on the backing field, making this persisted field
        /// 4; ExecuteInternal may toggle it, and later runs then start from the toggled value.
        /// </summary>
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(4)]
        public bool ReverseOrientation { get; set; }
        

        [System.NonSerialized] private bool m_bCreateArcDimension = true;
        /// <summary>
        /// The backing flag starts true and is marked NonSerialized; the getter is true when either
        /// it or SketchExec.ArcAutoDimension is true, so setting false suppresses the dimension
        /// only while auto-dimensioning is off.
        /// </summary>
        public bool CreateArcDimension { get { return (m_bCreateArcDimension || SketchExec.ArcAutoDimension); } set { m_bCreateArcDimension = value; } }
        public CreateSketchCenterPointArcCmd(Teltazo.SubCommands.SketchExecutive executive) : base(executive)
        {
        }
        /// <summary>
        /// A non-null infos must hold at least three entries, in the order center, start, end; a
        /// null infos leaves all three points null.
        /// </summary>
        public CreateSketchCenterPointArcCmd(Teltazo.SubCommands.SketchExecutive executive, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo> infos) : base(executive)
        {
            if (infos != null)
            {
                CenterPoint = infos[0];
                StartPoint = infos[1];
                EndPoint = infos[2];
            }
        }
        public override string GetTypeName()
        {
            return GetCommandName();
        }
        public override System.Uri GetURI()
        {
            return new System.Uri(GetURI24Resource());
        }
        /// <summary>
        /// This will create the arc based on the three points. If the start point snapped to a vertex or an edge,
        /// the radius is taken from the start point and the end point is moved onto that radius; otherwise
        /// the start point is moved onto the radius given by the end point.
        /// </summary>
        protected override Core.GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch cS = SketchExec.Sketch;
            IwSketchArcEdge a1 = new IwSketchArcEdge(cS);
            NewEdgeIDs.Add(a1.UniqueGUID);
            // Radius from the end point: center (0,0,0) and end (3,4,0) give 5 before snapping.
            double dRadius = EndPoint.Point.DistanceBetween(CenterPoint.Point);
            dRadius = Core.IwMath.SnapAndTruncate(dRadius);
            // Worked case: center (0,0,0), start snapped at (0,2,0), end (3,4,0): the radius
            // becomes 2, and the end's unit direction (0.6,0.8,0) scaled by 2 moves it to
            // (1.2,1.6,0).
            if (StartPoint.SubObjectType == Core.TopologyType.Vertex || StartPoint.SubObjectType == Core.TopologyType.Edge)
            {
                dRadius = StartPoint.Point.DistanceBetween(CenterPoint.Point);
                dRadius = Core.IwMath.SnapAndTruncate(dRadius);
                Core.IwVector3d vec = EndPoint.Point - CenterPoint.Point;
                vec.Unitize();
                EndPoint.Point = CenterPoint.Point + dRadius * vec;
            }
            else
            {
                // Worked case: center (0,0,0), free start (2,0,0), end (3,4,0): the radius stays
                // 5, so the start moves to (5,0,0).
                Core.IwVector3d vec = StartPoint.Point - CenterPoint.Point;
                vec.Unitize();
                StartPoint.Point = CenterPoint.Point + dRadius * vec;
            }           
            IwSketchVertex svStart = GetOrCreateSketchVertex(cS, StartPoint);
            IwSketchVertex svCenter = GetOrCreateSketchVertex(cS, CenterPoint);
            IwSketchVertex svEnd = GetOrCreateSketchVertex(cS, EndPoint);
            // The angle test below is measured about +Z, or about -Z when the vertex order is
            // reversed.
            Core.IwVector3d normal = Core.IwVector3d.UnitZ;
            {
                if (ReverseOrientation == false)
                {
                    a1.AddSketchVertex(svStart);
                    a1.AddSketchVertex(svCenter);
                    a1.AddSketchVertex(svEnd);
                }
                else
                {
                    a1.AddSketchVertex(svEnd);
                    a1.AddSketchVertex(svCenter);
                    a1.AddSketchVertex(svStart);
                    normal = -normal;
                }
                a1.Radius = dRadius;
                ArcRadius = new Core.Distance(dRadius);
                a1.Orientation = Core.IwOrientationType.CounterClockwise;
                // ccwAngle is the counterclockwise sweep from start to end about normal; with
                // center at the origin and normal +Z, start (5,0,0) and end (0,5,0) give 90, while
                // the swapped pair gives 270.
                Core.IwVector3d v1 = svStart.Point - svCenter.Point;
                Core.IwVector3d v2 = svEnd.Point - svCenter.Point;
                double ccwAngle = normal.CCWPositiveAngleBetweenInDegrees(v1, v2);
                // special handling for the cases where the arc is really a 330 degrees or greater, so just change
                // the orientation
                if (ccwAngle > 330)
                {
                    // ReverseOrientation is a persisted field on this command, so the toggled
                    // value is kept for any later execution.
                    ReverseOrientation = !ReverseOrientation;
                    // All three links are removed before re-adding, so the arc never holds
                    // duplicate vertex references. They are re-added in the order of the new
                    // orientation, the reverse of the order used above.
                    a1.UnlinkObjects(svStart, Core.IwObjectRelationType.Equal);
                    a1.UnlinkObjects(svCenter, Core.IwObjectRelationType.Equal);
                    a1.UnlinkObjects(svEnd, Core.IwObjectRelationType.Equal);
                    a1.AddSketchVertex(ReverseOrientation ? svEnd : svStart);
                    a1.AddSketchVertex(svCenter);
                    a1.AddSketchVertex(ReverseOrientation ? svStart : svEnd);
                }
            }
            Core.GeomCommandExecutionResult retVal = new Core.GeomCommandExecutionResult(Core.GeomOperationTypes.Topology);
            Teltazo.SubCommands.AbstractSketchSelection selection = Teltazo.SubCommands.AbstractSketchSelection.CreateSelection(SketchExec, a1);
            retVal.NewSelection = selection;

            if (CreateArcDimension)
            {
                // Placement example: start (5,0,0) and end (0,5,0) about the origin give direction
                // (2.5,2.5,0) and unit vTemp (0.707,0.707,0); the label sits at that midpoint,
                // pushed 60 times zoomFactor further out along vTemp.
                double zoomFactor = Core.GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(CenterPoint.Point);
                Core.IwVector3d v1 = StartPoint.Point - CenterPoint.Point;
                Core.IwVector3d v2 = EndPoint.Point - CenterPoint.Point;
                Core.IwVector3d direction = (v1 + v2) / 2.0;
                Core.IwVector3d vTemp = (v1 + v2);
                vTemp.Unitize();
                Core.IwVector3d vPosition = CenterPoint.Point + direction + vTemp * zoomFactor * 60.0; // sep out some from nodes and put a little offset


                // The vertex list stays empty, so only the arc edge is given as the leader target,
                // and the dimension value is the same dRadius the arc received.
                Core.IwTArray<IwSketchVertex> verticesToAttractDimensionLeaderTo = new Core.IwTArray<IwSketchVertex>();
                Core.IwTArray<IwSketchEdge> edgesToAttractDimensionLeaderTo = new Core.IwTArray<IwSketchEdge>();
                edgesToAttractDimensionLeaderTo.Add(a1);
                IwSketchDimension alc = new IwSketchDimension(cS, edgesToAttractDimensionLeaderTo, verticesToAttractDimensionLeaderTo, vPosition, IwConstraintType.RadialDimension, dRadius);
            }
            return retVal;
        }
    };
}
