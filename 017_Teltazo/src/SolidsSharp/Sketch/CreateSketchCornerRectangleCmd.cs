/*
 * Builds an axis-aligned rectangle of four sketch lines from two opposite corners. ExecuteInternal
 * gets or creates the two given corner vertices and creates the other two from their x and y
 * offsets. It links the four edges and adds horizontal and vertical constraints unless
 * RemoveConstraints is set. The edges are recorded in NewEdgeIDs and returned as the new
 * selection.
 */
namespace Teltazo.SolidsSharp.Sketch
{
    [System.Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.createsketchcornerrectanglecmd", 1)]
    public class CreateSketchCornerRectangleCmd : Teltazo.SolidsSharp.Sketch.AbstractPointCollectionSketchingCmd
    {
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
        public Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo StartPoint;
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(2)]
        public Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo EndPoint;
        /// <summary>
        /// Persisted field 3; true skips the four constraints. Neither constructor assigns it, so
        /// it starts false.
        /// </summary>
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(3)]
        public bool RemoveConstraints;
        public static string GetToolTip()
        {
            return "Create a Rectangle from Two Corners";
        }
        public static string GetCommandName()
        {
            return "Corner Rectangle";
        }
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_rectangle_32.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_rectangle_32.png";
        }
        /// <summary>
        /// Dialog parameters in meters, default 100, minimum 0.00001, snapped and truncated on set;
        /// ExecuteInternal builds the rectangle from the two points and does not read them.
        /// </summary>
        [Teltazo.SolidsSharp.Core.DistanceParam(Core.DistanceUnits.Meters, Title = "Width", Default = 100, Min = 0.00001)]
        [Teltazo.SolidsSharp.Core.DialogDefaultable]
        public Teltazo.SolidsSharp.Core.Distance BoxWidth
        {
            get { return (base.GetValue<Teltazo.SolidsSharp.Core.Distance>("BoxWidth")); }
            set
            {
                Teltazo.SolidsSharp.Core.Distance d = new Teltazo.SolidsSharp.Core.Distance(Teltazo.SolidsSharp.Core.IwMath.SnapAndTruncate(value.DistanceInUnits));
                base.SetValue("BoxWidth", d, true);
            }
        }
        [Teltazo.SolidsSharp.Core.DistanceParam(Core.DistanceUnits.Meters, Title = "Height", Default = 100, Min = 0.00001)]
        [Teltazo.SolidsSharp.Core.DialogDefaultable]
        public Teltazo.SolidsSharp.Core.Distance BoxHeight
        {
            get { return (base.GetValue<Teltazo.SolidsSharp.Core.Distance>("BoxHeight")); }
            set
            {
                Teltazo.SolidsSharp.Core.Distance d = new Teltazo.SolidsSharp.Core.Distance(Teltazo.SolidsSharp.Core.IwMath.SnapAndTruncate(value.DistanceInUnits));
                base.SetValue("BoxHeight", d, true);
            }
        }
        public CreateSketchCornerRectangleCmd(Teltazo.SubCommands.SketchExecutive executive) : base(executive)
        {
        }
        /// <summary>
        /// A non-null infos needs at least two entries, first corner then opposite corner; a null
        /// infos leaves both null.
        /// </summary>
        public CreateSketchCornerRectangleCmd(Teltazo.SubCommands.SketchExecutive executive, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo> infos) : base(executive)
        {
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
        public override System.Uri GetURI()
        {
            return new System.Uri(GetURI24Resource());
        }
        protected override Core.GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch cS = SketchExec.Sketch;
            IwSketchEdge l1 = new IwSketchLineEdge(cS);
            IwSketchEdge l2 = new IwSketchLineEdge(cS);
            IwSketchEdge l3 = new IwSketchLineEdge(cS);
            IwSketchEdge l4 = new IwSketchLineEdge(cS);
            IwSketchVertex v1 = GetOrCreateSketchVertex(cS, StartPoint);
            IwSketchVertex v4 = GetOrCreateSketchVertex(cS, EndPoint);

            // Worked case: start (1,1,0) and end (4,3,0) give dx 3 and dy 2, so p2 (4,1,0) shares
            // the start's y and p3 (1,3,0) shares its x; both new corners take the start's z.
            double dx = v4.Point.x - v1.Point.x;
            double dy = v4.Point.y - v1.Point.y;


            Core.IwVector3d p1 = v1.Point;
            Core.IwVector3d p2 = p1 + new Core.IwVector3d(dx, 0.0, 0.0);
            Core.IwVector3d p3 = p1 + new Core.IwVector3d(0.0, dy, 0.0);

            IwSketchVertex v3 = new IwSketchVertex(cS, p3);
            // Unlike in the center-point variant, both given vertices are corners here: v2 is the
            // start vertex and v5 the end vertex, so a snapped start or end becomes part of the
            // outline.
            IwSketchVertex v5 = v4;
            IwSketchVertex v2 = v1;
            IwSketchVertex v6 = new IwSketchVertex(cS, p2);

            // For that case, l1 runs along the bottom from the start to (4,1,0), l3 down the left
            // from (1,3,0) to the start, l2 along the top to the end, and l4 down the right from
            // the end to (4,1,0).
            l1.AddSketchVertex(v2);
            l1.AddSketchVertex(v6);
            l3.AddSketchVertex(v3);
            l3.AddSketchVertex(v2);
            l2.AddSketchVertex(v3);
            l2.AddSketchVertex(v5);
            l4.AddSketchVertex(v5);
            l4.AddSketchVertex(v6);
            
            // l1 and l2 get horizontal constraints and l3 and l4 vertical ones, matching the edge
            // directions above.
            if (!RemoveConstraints)
            {
                IwSketchConstraint d1 = new IwSketchConstraint(IwConstraintType.HorizontalConstraint, cS, l2);
                IwSketchConstraint d2 = new IwSketchConstraint(IwConstraintType.HorizontalConstraint, cS, l1);
                IwSketchConstraint d3 = new IwSketchConstraint(IwConstraintType.VerticalConstraint, cS, l3);
                IwSketchConstraint d4 = new IwSketchConstraint(IwConstraintType.VerticalConstraint, cS, l4);
            }
            // The four lines are recorded as new edges, as the center-point version records them,
            // so that Undo disposes them. IDMappersGenerateUniqueIDs is not called here.
            Core.IwTArray<IwSketchEdge> edgesToSelect = new Core.IwTArray<IwSketchEdge>();
            edgesToSelect.Add(l1);
            edgesToSelect.Add(l3);
            edgesToSelect.Add(l2);
            edgesToSelect.Add(l4);
            foreach (IwSketchEdge li in edgesToSelect)
                NewEdgeIDs.Add(li.UniqueGUID);

            // The selection starts from l1 via CreateSelection and then adds l3, l2 and l4 by
            // UniqueId, in that order.
            Core.GeomCommandExecutionResult result = new Core.GeomCommandExecutionResult(Core.GeomOperationTypes.Topology);
            Teltazo.SubCommands.AbstractSketchSelection selection = Teltazo.SubCommands.AbstractSketchSelection.CreateSelection(SketchExec, edgesToSelect[0]);
            for (int i = 1; i < edgesToSelect.Size; i++)
                selection.Add(edgesToSelect[i].UniqueId, null);

            result.NewSelection = selection;
            return (result);
        }
   
    }
}
