/*
 * Builds an axis-aligned rectangle of four sketch lines from a center and one corner by mirroring
 * the corner through the center in x and y. ExecuteInternal creates the three other corners as new
 * vertices and links them into four edges. It adds horizontal and vertical constraints unless
 * RemoveConstraints is set, records the edges in NewEdgeIDs and returns all four as the new
 * selection.
 */
namespace Teltazo.SolidsSharp.Sketch
{
    [System.Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.createsketchcenterpointrectanglecmd", 1)]
    public class CreateSketchCenterPointRectangleCmd : Teltazo.SolidsSharp.Sketch.AbstractPointCollectionSketchingCmd
    {
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
        public Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo CenterPoint;
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(2)]
        public Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo CornerPoint;
        /// <summary>
        /// Persisted field 3; when true, the edges are built without horizontal or vertical
        /// constraints. The infos constructor sets it false, and the other constructor leaves the
        /// bool default of false.
        /// </summary>
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(3)]
        public bool RemoveConstraints;
        public static string GetToolTip()
        {
            return "Create a Rectangle with a Center Point and a Corner";
        }
        public static string GetCommandName()
        {
            return "Rectangle";
        }
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_center_rectangle.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_center_rectangle.png";
        }
        /// <summary>
        /// Width and height are dialog parameters in meters, default 100, minimum 0.00001, snapped
        /// and truncated on set; ExecuteInternal does not read them.
        /// </summary>
        [Teltazo.SolidsSharp.Core.DistanceParam(Core.DistanceUnits.Meters, Title = "Width", Default = 100, Min = 0.00001, ControlFlags = Core.ParameterControlTypes.None)]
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
        [Teltazo.SolidsSharp.Core.DistanceParam(Core.DistanceUnits.Meters, Title = "Height", Default = 100, Min = 0.00001, ControlFlags = Core.ParameterControlTypes.None)]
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
        public CreateSketchCenterPointRectangleCmd(Teltazo.SubCommands.SketchExecutive executive) : base(executive)
        {
        }
        /// <summary>
        /// A non-null infos must hold at least two entries, center then corner; a null infos leaves
        /// both null.
        /// </summary>
        public CreateSketchCenterPointRectangleCmd(Teltazo.SubCommands.SketchExecutive executive, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo> infos) : base(executive)
        {
            RemoveConstraints = false;
            if (infos != null)
            {
                CenterPoint = infos[0];
                CornerPoint = infos[1];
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
            // Only the corner and the center go through GetOrCreateSketchVertex; the center vertex
            // gives the mirror point but is linked to none of the four edges.
            IwSketchVertex v4 = GetOrCreateSketchVertex(cS, CornerPoint);
            IwSketchVertex v1 = GetOrCreateSketchVertex(cS, CenterPoint);
            // Only the x and y offsets are mirrored; the new corners take the center's z.
            double dx = v4.Point.x - v1.Point.x;
            double dy = v4.Point.y - v1.Point.y;
            // Worked case: center (0,0,0) and corner (3,2,0) give p2 (-3,-2,0), p3 (3,-2,0) and p4
            // (-3,2,0).
            Core.IwVector3d p2 = v1.Point + new Core.IwVector3d(-dx, -dy, 0.0);
            Core.IwVector3d p3 = v1.Point + new Core.IwVector3d(dx, -dy, 0.0);
            Core.IwVector3d p4 = v1.Point + new Core.IwVector3d(-dx, dy, 0.0);
            IwSketchVertex v3 = new IwSketchVertex(cS, p4);
            IwSketchVertex v5 = v4;
            IwSketchVertex v2 = new IwSketchVertex(cS, p2);
            IwSketchVertex v6 = new IwSketchVertex(cS, p3);
            // For that case, l1 runs along the bottom from v2 to v6, l3 down the left from v3 to
            // v2, l2 along the top from v3 to the corner v5, and l4 down the right from v5 to v6;
            // neighbouring edges share vertex objects, so the outline is closed.
            l1.AddSketchVertex(v2);
            l1.AddSketchVertex(v6);
            l3.AddSketchVertex(v3);
            l3.AddSketchVertex(v2);
            l2.AddSketchVertex(v3);
            l2.AddSketchVertex(v5);
            l4.AddSketchVertex(v5);
            l4.AddSketchVertex(v6);
            if (!RemoveConstraints)
            {
                // Following that layout, l1 and l2 get horizontal constraints and l3 and l4
                // vertical ones.
                IwSketchConstraint dc11 = new IwSketchConstraint(IwConstraintType.HorizontalConstraint, cS, l2);
                IwSketchConstraint d11 = new IwSketchConstraint(IwConstraintType.HorizontalConstraint, cS, l1);
                IwSketchConstraint d12 = new IwSketchConstraint(IwConstraintType.VerticalConstraint, cS, l3);
                IwSketchConstraint d13 = new IwSketchConstraint(IwConstraintType.VerticalConstraint, cS, l4);
            }
            // The order l1, l3, l2, l4 sets both the NewEdgeIDs order and which edge starts the
            // selection.
            Core.IwTArray<IwSketchEdge> rectEdges = new Core.IwTArray<IwSketchEdge>();
            rectEdges.Add(l1);
            rectEdges.Add(l3);
            rectEdges.Add(l2);
            rectEdges.Add(l4);
            foreach (IwSketchEdge li in rectEdges)
                NewEdgeIDs.Add(li.UniqueGUID);

            // Unique IDs are generated before the selection is built, because the selection adds
            // the remaining edges by UniqueId.
            cS.IDMappersGenerateUniqueIDs();
            Core.GeomCommandExecutionResult result = new Core.GeomCommandExecutionResult(Core.GeomOperationTypes.Topology);
            Teltazo.SubCommands.AbstractSketchSelection selection = Teltazo.SubCommands.AbstractSketchSelection.CreateSelection(SketchExec, rectEdges[0]);
            // The first edge seeds the selection through CreateSelection; the other three are
            // added by UniqueId with a null second argument.
            for (int i = 1; i < rectEdges.Size; i++)
                selection.Add(rectEdges[i].UniqueId, null);

            result.NewSelection = selection;
            return (result);

        }

    };
}
