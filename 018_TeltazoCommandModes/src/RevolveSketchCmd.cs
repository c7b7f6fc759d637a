/*
 * Revolves a sketch profile about an axis to make a brep, which can then be cut or combined with
 * boolean targets. The constructor picks a starting axis: a construction line lying outside the
 * slightly shrunk sketch extent if there is one, otherwise a Y-direction axis through the sketch's
 * minimum corner. Before each revolve, UpdateRevolvePointAxis recomputes the persisted
 * RevolvePoint and RevolveAxis from selection list 1. It uses a construction-line object if one is
 * present, otherwise the last edge tag or the last two vertex tags. GetRevolveBrep builds the
 * solid in sketch space. GetBrepAfterOperationsInWorldSpace moves it to world space with the
 * sketch's transform, applies fillets and runs the post-creation operations.
 */
using System;
using System.Linq;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.revolvesketchcmd", version:2, MinimumReaderVersion = 2)]
    [PersistedRetiredFields(6)]
    public class RevolveSketchCmd : SketchBasedCommands
    {
        /// <summary>
        /// Returns "Revolve Cut" only for the Cutting operation; every other operation gives
        /// "Revolve".
        /// </summary>
        public override string BooleanResultOperationName
        {
            get
            {
                if (PostCreationOperation == IwPostCreationOperation.Cutting)
                    return "Revolve Cut";

                return "Revolve";
            }
        }

        /// <summary>
        /// Stores nothing: reads give false and writes are dropped. Its Param flags supply the
        /// "Boolean targets" list control, which is index 3 in GetSelectionListNames.
        /// </summary>
        [Param(Title = "Boolean targets",
            Default = false,
            ControlFlags = ParameterControlTypes.SpecialSelectionListBoolean)]
        public bool BooleanTargetsSelectionList
        {
            get { return false; }
            set { }
        }

        /// <summary>
        /// Fillets are applied in world space. The brep is moved to world space, filleted and moved
        /// back by the inverse, so the caller still gets sketch-local geometry. On any exception,
        /// the brep is disposed and the exception rethrown, so the caller never receives a
        /// half-processed brep.
        /// </summary>
        public override IwBrep GetBrepAfterMirrorAndFIlletInLocalSpace()
        {
            IwBrep revolveBrep = GetDynamicBrepInLocalSpace();
            if (revolveBrep == null)
                return null;

            try
            {
                IwMatrix worldXform = BooleanOperandToWorldTransform;
                AssemblyTransforms.TransformBrep(revolveBrep, worldXform);
                revolveBrep.PopulateIDMappers(true, true, true);
                PostProcessSweepFillets(revolveBrep);
                AssemblyTransforms.TransformBrep(revolveBrep, AssemblyTransforms.Inverse(worldXform));
                return revolveBrep;
            }
            catch
            {
                revolveBrep.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Hidden flag stored as persisted field 1.
        /// </summary>
        [Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.NotInUserInterface)]
        [DialogDefaultable]
        [field: PersistedField(1)]
        public bool SelectionList0 { get; set; }

        /// <summary>
        /// Range is -360 to 360 degrees; GetRevolveBrep passes it to the revolve as a degree value
        /// through InDegrees.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, TabOrder = 1, Title = "Start Angle", Default = 0.0, Min = -360, Max = 360, Inc = 5)]
        [DialogDefaultable]
        public Angle StartAngleDegrees
        {
            get
            {
                return GetValue<Angle>("StartAngleDegrees");
            }
            set
            {
                SetValue("StartAngleDegrees", value);
            }
        }

        /// <summary>
        /// With the start angle's default of 0, the default end of 360 gives a full turn.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, TabOrder = 2, Title = "End Angle", Default = 360, Min = -360, Max = 360, Inc = 5)]
        [DialogDefaultable]
        public Angle EndAngleDegrees
        {
            get
            {
                return GetValue<Angle>("EndAngleDegrees");
            }
            set
            {
                SetValue("EndAngleDegrees", value);
            }
        }

        /// <summary>
        /// Flag for the axis selection list, which is index 1 ("Revolve Axis"); stored as persisted
        /// field 2.
        /// </summary>
        [Param(Title = "SelectionList1", Default = false, ControlFlags = ParameterControlTypes.SelectionList1)]
        [DialogDefaultable]
        [field: PersistedField(2)]
        public bool SelectionList1 { get; set; }

        [DialogDefaultable]
        [Param(Title = "Operation:", Default = IwPostCreationOperation.NoOperations)]
        public override IwPostCreationOperation PostCreationOperation
        {
            get
            {
                return GetValue<IwPostCreationOperation>("PostCreationOperation");
            }
            // The object viewer is refreshed after every write, even an unchanged one.
            // BooleanResultOperationName reads this value.
            set
            {
                SetValue("PostCreationOperation", value);
                GlobalCore.UICallback.RefreshObjectViewer();
                return;
            }
        }

        public static string GetToolTip() => "Create a new brep by revolving a sketch";

        public static string GetCommandName() => "Revolve Sketch";

        public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Brep/Revolve_24.png";

        public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Brep/Revolve_32.png";

        [DialogDefaultable]
        [Param(Title = "Cap Ends (E)", Default = true)]
        public bool CapEnds    // cap it option
        {
            get
            {
                return GetValue<bool>("CapEnds");
            }
            // SetValue is skipped when the value is unchanged.
            set
            {
                if (CapEnds != value)
                    SetValue("CapEnds", value);
            }
        }

        /// <summary>
        /// GetRevolveBrep negates the unit axis when this is set. A reversed axis turns the same
        /// start and end angles the opposite way.
        /// </summary>
        [DialogDefaultable]
        [Param(Title = "Reverse Direction (R)", Default = false)]
        public bool ReverseDirection 
        {
            get
            {
                return GetValue<bool>("ReverseDirection");
            }
            set
            {
                SetValue("ReverseDirection", value);
            }
        }

        /// <summary>
        /// Axis point and direction are kept in sketch-local coordinates. The direction is not
        /// always unit length and is unitized again before revolving.
        /// </summary>
        [field: PersistedField(3)] private IwVector3d RevolvePoint { get; set; }
        [field: PersistedField(4)] private IwVector3d RevolveAxis { get; set; }
        [field: PersistedField(5)] public IwExtent3d SketchExtent { get; set; }
        /// <summary>
        /// Sets no axis; RevolvePoint and RevolveAxis keep their defaults until
        /// UpdateRevolvePointAxis assigns them.
        /// </summary>
        public RevolveSketchCmd(GraphNode parent) : base(parent, null) { }

        public RevolveSketchCmd(GraphNode parent, VPGASketchObject sketchObj)
            : base(parent, sketchObj)
        {
            if (ExternalSelection2 == null)
                ExternalSelection2 = new ExternalSelectionsList();

            // The extent is built from curve end points only, so parts of a curve between its ends
            // can lie outside it.
            IwTArray<IwCurve> allSketchCurves = sketchObj.Sketch.GetVisibleCurves();

            IwExtent3d sketchExtent = new IwExtent3d();
            sketchExtent.Init();
            foreach (IwCurve crv in allSketchCurves)
            {
                IwVector3d crvSt, crvEnd;
                crv.GetEnds(out crvSt, out crvEnd);
                sketchExtent.AddPoint3d(crvSt);
                sketchExtent.AddPoint3d(crvEnd);
            }
            // The minimum corner is captured before the box is shrunk and serves as the fallback
            // axis point.
            IwVector3d xAxisOrigin = sketchExtent.Min;
            // Shrinking the box slightly lets a line that only touches the profile boundary count
            // as disjoint, so an axis along a profile edge still qualifies.
            sketchExtent.ExpandRelative(-.001);
            IwCurve constructionLineForAxis = null;
            foreach (IwCurve crv in sketchObj.Sketch.GetCopiesOfConstructionCurves())
            {
                IwVector3d end0, end1;
                if (crv.IsLine(10, GlobalCore.GeometricTolerance, out end0, out end1))
                {
                    IwExtent3d lineExtent = new IwExtent3d();
                    lineExtent.Init();
                    crv.GetEnds(out end0, out end1);
                    // Stretching the line's box from z -100 to z 100 covers a flat sketch's z
                    // range, so disjointness is decided by x and y.
                    end0.z = -100; end1.z = 100;
                    lineExtent.AddPoint3d(end0);
                    lineExtent.AddPoint3d(end1);
                    // There is no break, so the last qualifying construction line wins.
                    if (lineExtent.AreDisjoint(sketchExtent))
                        constructionLineForAxis = crv;
                }
            }
            RevolveAxis = new IwVector3d(0, 1, 0);
            if (constructionLineForAxis != null)
            {
                // The point and first derivative at the start of the interval give the axis. The
                // derivative is not normalized here.
                IwExtent1d activeInterval = constructionLineForAxis.NaturalInterval;
                constructionLineForAxis.Evaluate1st(activeInterval.Min, true, out IwVector3d point, out IwVector3d derivative);
                RevolvePoint = point;
                RevolveAxis = derivative;
                // If the line maps back to a sketch edge, that edge becomes the only group in
                // ExternalSelection2, replacing any earlier axis selection, and selection list 1
                // is refreshed.
                IwGuidAttribute guidAtt = constructionLineForAxis.FindAttribute(113) as IwGuidAttribute;
                if (guidAtt != null)
                {
                    IwSketchEdge sketchEdgeForAxis = sketchObj.Sketch.GetEdgeFromGuid(guidAtt.GetValue());
                    if (sketchEdgeForAxis != null)
                    {
                        if (this.ExternalSelection2 == null)
                            ExternalSelection2 = new ExternalSelectionsList();
                        IwSelectionGroup revolveAxisGroup = new IwSelectionGroup(sketchObj.UniqueGUID);
                        IwTArray<IwSketchEdge> edgeList = new IwTArray<IwSketchEdge>();
                        edgeList.Add(sketchEdgeForAxis);
                        sketchObj.Sketch.AddEdgesToSelectionGroup(revolveAxisGroup, edgeList);
                        ExternalSelection2.Clear();
                        ExternalSelection2.SelectionGroups.Add(revolveAxisGroup);
                        UpdateCommandSelectionList(1);
                    }
                }

            }
            else
            {
                // Fallback axis is the Y direction through the minimum corner, with x clamped to
                // at most 0. For example, a corner of (5, 2) gives the point (0, 2), and a corner
                // of (-3, 2) is kept as it is.
                if (xAxisOrigin.x > 0)
                {
                    xAxisOrigin.x = 0;
                    RevolvePoint = xAxisOrigin;
                }
                else
                {
                    this.RevolvePoint = xAxisOrigin;
                }
            }
        }

        /// <summary>
        /// Works only when the axis list has a group. A construction-line object takes priority:
        /// its origin and origin plus Z axis are projected onto the sketch plane and mapped into
        /// sketch coordinates, and their unit difference becomes the axis.
        /// </summary>
        public void UpdateRevolvePointAxis()
        {
            if (this.ExternalSelection2.SelectionGroups.Size > 0)
            {
                VPGAConstructionLine constLineObj = this.GetSingleInputObjectOfType(typeof(VPGAConstructionLine)) as VPGAConstructionLine;
                VPGASketchObject sketchObj = this.GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;
                if (constLineObj != null && sketchObj != null)
                {
                    IwVector3d points0 = constLineObj.NodePlacement.Origin;
                    IwVector3d points1 = constLineObj.NodePlacement.Origin + constLineObj.NodePlacement.ZAxis;

                    IwAxis2Placement planeAxis = sketchObj.Sketch.SketchPlane;

                    IwVector3d projPoint0, projPoint1;
                    IwGeometryUtilities.PointProjectToPlane(points0, planeAxis.Origin, planeAxis.ZAxis, out projPoint0);
                    IwGeometryUtilities.PointProjectToPlane(points1, planeAxis.Origin, planeAxis.ZAxis, out projPoint1);

                    this.RevolvePoint = sketchObj.Sketch.SketchPlane.InvertPoint3d(projPoint0);
                    IwVector3d revAxis = sketchObj.Sketch.SketchPlane.InvertPoint3d(projPoint1) - this.RevolvePoint;
                    revAxis.Unitize();
                    this.RevolveAxis = revAxis;
                    return;
                }

                IwSelectionGroup axisSelectGroup = this.ExternalSelection2.SelectionGroups[0];
                // This runs only when the construction line or the sketch is missing. Without the
                // sketch the stored axis stays as it is.
                if (sketchObj == null)
                    return;
                if (axisSelectGroup.TopLevelObjectUniqueGUID != sketchObj.UniqueGUID) // selection not on current sketch, bad data
                {
                    IwAssert.Fails();
                    return;
                }

                // Set when older tags are trimmed, so the sketch's highlighted selection is synced
                // afterwards.
                bool keepLastTag = false;
                if (axisSelectGroup.SelectionTags.Size > 0)
                {
                    IwSelectionTag lastTag = axisSelectGroup.SelectionTags.LastElement;
                    // An edge tag defines the axis from the edge's start to its end. When several
                    // tags exist, earlier ones are removed starting at index 0 so the latest pick
                    // remains.
                    if (lastTag.SelectionTagType == IwSelectionTagType.CurvesByTag)
                    {
                        IwSketchEdge edge = sketchObj.Sketch.GetEdgeFromGuid(lastTag.GuidIdentifier);
                        this.RevolvePoint = edge.StartPoint;
                        IwVector3d revAxis = edge.EndPoint - edge.StartPoint;
                        revAxis.Unitize();
                        this.RevolveAxis = revAxis;
                        if (axisSelectGroup.SelectionTags.Size > 1)
                        {
                            axisSelectGroup.SelectionTags.RemoveAt(0, axisSelectGroup.SelectionTags.Size - 1);
                            keepLastTag = true;
                        }
                    }
                    else if (lastTag.SelectionTagType == IwSelectionTagType.VertexByVertexTag && axisSelectGroup.SelectionTags.Size > 1)
                    {
                        IwSketchVertex vertex = sketchObj.Sketch.GetVertexFromGuid(lastTag.GuidIdentifier);
                        IwSketchVertex prevVertex = sketchObj.Sketch.GetVertexFromGuid(axisSelectGroup.SelectionTags.NextToLastElement.GuidIdentifier);
                        this.RevolvePoint = prevVertex.Point;
                        IwVector3d revAxis = vertex.Point - prevVertex.Point;
                        revAxis.Unitize();
                        this.RevolveAxis = revAxis;
                        if (axisSelectGroup.SelectionTags.Size > 2)
                        {
                            axisSelectGroup.SelectionTags.RemoveAt(0, axisSelectGroup.SelectionTags.Size - 2);
                            keepLastTag = true;
                        }
                    }
                }
                // The list is refreshed on every pass. After trimming, the sketch's sub-object
                // selection is reset to match the first group of list 1.
                this.UpdateCommandSelectionList(1);
                if (keepLastTag)
                {
                    sketchObj.SelectSubObjectsUsingSelectionGroup(this.GetExternalSelection(1).SelectionGroups.FirstElement);
                    sketchObj.Invalidate(ValidationTypes.None);
                }
            }
        }

        /// <summary>
        /// Positions matter: 0 is the profile, 1 is the axis and 3 is the boolean targets. Index 2
        /// has an empty name.
        /// </summary>
        public override IwTArray<string> GetSelectionListNames()
        {
            IwTArray<string> selectionNames = new IwTArray<string>();
            selectionNames.Add("Revolve Profile");
            selectionNames.Add("Revolve Axis");
            selectionNames.Add("");
            selectionNames.Add("Boolean targets");

            return selectionNames;
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override void Evaluate()
        {
            UpdateCommandIfInvalid();
        }

        /// <summary>
        /// The axis is refreshed from the selection first, so edits to the axis list take effect on
        /// every rebuild.
        /// </summary>
        public IwBrep GetRevolveBrep()
        {
            IwBrep resultBrep = new IwBrep(); //this brep gets returned
            UpdateRevolvePointAxis();
            IwVector3d revolvePoint = this.RevolvePoint;
            IwVector3d revolveAxis = this.RevolveAxis;
            VPGASketchObject sketchObj = this.GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject; //the sketch curves profile
            IwTagAttribute createedInNodeGuidAttribute = new IwTagAttribute(40, this.UniqueGUID);
            resultBrep.AddAttribute(createedInNodeGuidAttribute);


            // Profile curves are taken with zero offset and zero inset.
            IwTArray<IwCurve> copyOfCurves = ProcessProfileWithOffsetInset(0, 0);
            // Unitizing is needed because an axis taken from a construction-line derivative is not
            // unit length.
            revolveAxis.Unitize();
            if (this.ReverseDirection)
                revolveAxis *= -1;

            IwRevolveSketchNMO revolveCmd = new IwRevolveSketchNMO(copyOfCurves,
                        revolveAxis,
                        revolvePoint,
                        this.StartAngleDegrees.InDegrees(),
                        this.EndAngleDegrees.InDegrees(),
                        this.CapEnds);

            // The finally block disposes the native revolve command whether execution succeeds or
            // throws.
            try
            {
                revolveCmd.ExecuteCommand(resultBrep);  // this is where it executes the command, result is resultBrep
                resultBrep.PopulateIDMappers(true, true, true);
                return resultBrep;
            }
            finally
            {
                revolveCmd?.Dispose();
            }
        }

        /// <summary>
        /// Local space here is the sketch's coordinate system.
        /// </summary>
        public override IwBrep GetDynamicBrepInLocalSpace() //you get back local (in this case local is sketch) 
        {
            return GetRevolveBrep();
        }

        public override IwBrep GetBrepAfterOperationsInWorldSpace(out VPGABrepObject prevBrepObj)
        {
            // prevBrepObj is preset to null, so the early return below still leaves the out
            // parameter assigned.
            prevBrepObj = null;
            IwBrep resultBrep = GetDynamicBrepInLocalSpace();
            VPGASketchObject sketchObj = this.GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject; //gets the sketch plane
            if (sketchObj == null)
                return null;
            // The sketch's authored transform carries the sketch-space solid into world space
            // before fillets and booleans.
            IwMatrix xform = sketchObj.AuthoredGeometryTransformMatrix; //applies the transform to get back to world space
            AssemblyTransforms.TransformBrep(resultBrep, xform);
            resultBrep.PopulateIDMappers(true, true, true);
            PostProcessSweepFillets(resultBrep);
            resultBrep = DoPostCreationAndBooleanOperations(resultBrep, out prevBrepObj);
            return resultBrep;
        }
    }
}
