/*
 * Builds a new Brep of free wire edges and lone vertices from geometry picked on existing Breps,
 * and assigns it to ResultingPartBrep. ExecuteInternal calls CreateExtractedBrepGeometry. That
 * method clears the ReferenceGeometry inputs, then runs AddSelectedGeometry over the face, edge
 * and vertex selection lists, each with its own vertex, edge and face switches. Face groups can
 * yield boundary edges, iso-parameter hatch curves placed by HatchMode, and silhouettes for the
 * active viewport camera. One HashSet of edges is shared by all lists and faces, so an edge is
 * extracted at most once per run. Copied source Breps and collected curves are disposed in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using VPGATopLevelObjects = Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes;

/// <summary>
/// The three selection-list flags carry PersistedField numbers 1 to 3. The extraction options below
/// store their values through GetValue and SetValue instead.
/// </summary>
[Serializable]
[PersistedContract("psiw.commandmodes.extractbrepcurvescmd", 1)]
public class ExtractBrepCurvesCmd : VPGATopLevelObjects.AbstractTopLevelBrepCommand
{
    /// <summary>
    /// Face list. Its groups live in ExternalSelection, which AddInitialBrepSelection fills from a
    /// face selection. CreateExtractedBrepGeometry reads this list with vertices, edges and faces
    /// all enabled.
    /// </summary>
    [Param(
        Title = "Faces", Default = false, ControlFlags = ParameterControlTypes.SelectionList0,
        ToolTip = "Select faces whose boundary, cross-hatch, and silhouette curves should be extracted.")]
    [DialogDefaultable]
    [field: PersistedField(1)]
    public bool SelectionList0 { get; set; }

    /// <summary>
    /// Edge list, held in ExternalSelection2. A group with an EntireObject tag makes
    /// AddSelectedEdges take every edge of that Brep instead of only the selected ones.
    /// </summary>
    [Param(
        Title = "Edges / Whole Breps", Default = false, ControlFlags = ParameterControlTypes.SelectionList1,
        ToolTip =
            "Select individual Brep edges. A whole Brep selected before starting this command is added here and extracts all of its edges.")]
    [DialogDefaultable]
    [field: PersistedField(2)]
    public bool SelectionList1 { get; set; }

    /// <summary>
    /// Vertex list, held in ExternalSelection3. Only vertices are read from it, and they are not
    /// deduplicated against vertices from the face list.
    /// </summary>
    [Param(Title = "Vertices", Default = false, ControlFlags = ParameterControlTypes.SelectionList2,
        ToolTip = "Select Brep vertices to extract as wire vertices.")]
    [DialogDefaultable]
    [field: PersistedField(3)]
    public bool SelectionList2 { get; set; }

    /// <summary>
    /// Read per face in AddSelectedFaces. Because only the face list enables faces, this affects
    /// face groups only. Boundary edges already taken from another face or list are skipped by the
    /// shared edge set.
    /// </summary>
    [Param(Title = "Face Edges", Default = true, ToolTip = "Extract the boundary edges of every selected face.")]
    [DialogDefaultable]
    public bool ExtractFaceEdges
    {
        get { return GetValue<bool>(nameof(ExtractFaceEdges)); }
        set { SetValue(nameof(ExtractFaceEdges), value, true); }
    }

    /// <summary>
    /// When on, each face from the face list gets constant-U and constant-V curves trimmed to the
    /// face. CreateHatchParameters places them according to HatchMode.
    /// </summary>
    [Param(Title = "Cross Hatch", Default = false,
        ToolTip = "Extract trimmed U and V surface curves from every selected face.")]
    [DialogDefaultable]
    public bool ExtractCrossHatch
    {
        get { return GetValue<bool>(nameof(ExtractCrossHatch)); }
        set { SetValue(nameof(ExtractCrossHatch), value, true); }
    }

    /// <summary>
    /// Uses Global.ActiveViewport at execution time, so the result depends on the camera at the
    /// moment the command runs.
    /// </summary>
    [Param(Title = "Silhouette Curves", Default = false,
        ToolTip = "Extract the selected faces' silhouette curves for the current viewport camera.")]
    [DialogDefaultable]
    public bool ExtractSilhouetteCurves
    {
        get { return GetValue<bool>(nameof(ExtractSilhouetteCurves)); }
        set { SetValue(nameof(ExtractSilhouetteCurves), value, true); }
    }

    /// <summary>
    /// Chooses the branch in CreateHatchParameters. UCurveCount and VCurveCount are used only by
    /// KnotsAndCurvesBetweenKnots and StraightUVCount. HatchDistance is used only by DistanceHatch.
    /// </summary>
    [Param(
        Title = "Hatch Mode", Default = ExtractBrepCurvesHatchMode.Knots,
        ToolTip =
            "Choose knots only, knots plus curves between knot spans, distance-based hatching, or a straight U/V count.")]
    [DialogDefaultable]
    public ExtractBrepCurvesHatchMode HatchMode
    {
        get { return GetValue<ExtractBrepCurvesHatchMode>(nameof(HatchMode)); }
        set { SetValue(nameof(HatchMode), value, true); }
    }

    /// <summary>
    /// CreateHatchParameters clamps negative values to 0. In StraightUVCount mode a count of 3
    /// places curves at the fractions 1/4, 1/2 and 3/4 of the face's U range.
    /// </summary>
    [Param(
        Title = "U Count", Default = 3, Min = 0, Max = 100, Inc = 1,
        ToolTip =
            "For straight U/V count, this is the number of interior constant-U curves. For knot-span mode, it is the number between each U knot pair.")]
    [DialogDefaultable]
    public int UCurveCount
    {
        get { return GetValue<int>(nameof(UCurveCount)); }
        set { SetValue(nameof(UCurveCount), value, true); }
    }

    /// <summary>
    /// Same rules as UCurveCount, applied to the V direction of each face's UV domain.
    /// </summary>
    [Param(
        Title = "V Count", Default = 3, Min = 0, Max = 100, Inc = 1,
        ToolTip =
            "For straight U/V count, this is the number of interior constant-V curves. For knot-span mode, it is the number between each V knot pair.")]
    [DialogDefaultable]
    public int VCurveCount
    {
        get { return GetValue<int>(nameof(VCurveCount)); }
        set { SetValue(nameof(VCurveCount), value, true); }
    }

    /// <summary>
    /// Converted with InUniversal and divided into the surface's approximate size along each
    /// direction. That quotient gives the curve count for DistanceHatch.
    /// </summary>
    [DistanceParam(DistanceUnits.Relative, Title = "Hatch Distance", Default = 5.0, Min = 0.0001, Max = 1000000.0,
        Inc = 1.0,
        ToolTip =
            "Approximate model-space distance between the generated U and V curves when Hatch Mode is Distance Hatch.")]
    [DialogDefaultable]
    public Distance HatchDistance
    {
        get { return GetValue<Distance>(nameof(HatchDistance)); }
        set { SetValue(nameof(HatchDistance), value, true); }
    }

    public static string GetCommandName()
    {
        return "Extract Brep Curves";
    }

    public static string GetToolTip()
    {
        return "Extract selected Brep edges, vertices, and face curves into a new Brep with wire edges.";
    }

    public static Uri GetURI24Resource()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/Brep/Extract_Faces_24.png");
    }

    public static Uri GetURI32Resource()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/Brep/Extract_Faces_32.png");
    }

    public override string GetTypeName()
    {
        return GetCommandName();
    }

    public override Uri GetURI()
    {
        return GetURI24Resource();
    }

    /// <summary>
    /// The order of these names follows ExternalSelection, ExternalSelection2 and
    /// ExternalSelection3.
    /// </summary>
    public override IwTArray<string> GetSelectionListNames()
    {
        return new IwTArray<string> { "Faces (Cross Hatch / Silhouettes)", "Edges / Whole Breps", "Vertices" };
    }

    /// <summary>
    /// Only VPGARealBrepObject is importable. The sub-object filter follows the active selection
    /// filter. With no open context it falls back to Object, which maps to None. Topology types not
    /// listed map to TopLevelObject.
    /// </summary>
    public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
    {
        var importableTypes = new IwTArray<Type>();
        importableTypes.Add(typeof(VPGATopLevelObjects.VPGARealBrepObject));

        subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
        var filter = VPGATopLevelObjects.Global.OpenContext?.ObjectExec?.ActiveSelectionFilter ??
                     TopologyType.Object;
        var activeFilter = filter switch
        {
            TopologyType.Object => IwSubObjectFilterType.None,
            TopologyType.Face => IwSubObjectFilterType.Face,
            TopologyType.Edge => IwSubObjectFilterType.Edge,
            TopologyType.Vertex => IwSubObjectFilterType.Vertex,
            _ => IwSubObjectFilterType.TopLevelObject,
        };

        subObjectFilterTypes.Add(activeFilter);
        return importableTypes;
    }

    /// <summary>
    /// Creates the three selection lists before anything can add groups to them. The
    /// VPGARealBrepObject is constructed with this command as its parent, and the reference is not
    /// kept here.
    /// </summary>
    public ExtractBrepCurvesCmd(GraphNode? parent)
        : base(parent)
    {
        EnsureExternalSelectionLists();
        _ = new VPGATopLevelObjects.VPGARealBrepObject(this);
    }

    /// <summary>
    /// Seeds the selection lists from what was selected before the command started. Faces, edges
    /// and vertices each go into their own group keyed by the occurrence's GUID. If none of these
    /// were selected, the whole object goes into the edge list as a single group.
    /// </summary>
    public void AddInitialBrepSelection(VPGATopLevelObjects.AbsGeometricObject? occurrence)
    {
        var sourceBrep = GetSourceBrep(occurrence);
        // Skips occurrences without a supported Brep. It also skips this command's own result, so
        // the command never lists its output as its input.
        if (sourceBrep == null || occurrence == ResultingPartBrep)
            return;

        EnsureExternalSelectionLists();

        // Each `as` cast yields null for other selection kinds, which leaves that array null. The
        // using declarations accept null and dispose the arrays at method exit.
        var currentSelection = occurrence.AbsExecutive?.CurrentSelection;
        using var faces = (currentSelection as FaceSelection)?.GetSelectedFaces();
        using var edges = (currentSelection as EdgeSelection)?.GetSelectedEdges();
        using var vertices = (currentSelection as VertexSelection)?.GetSelectedVertices();

        var addedSelection = false;

        if (faces != null && faces.Size > 0)
        {
            var group = new IwSelectionGroup(occurrence.UniqueGUID);
            sourceBrep.AddFacesToSelectionGroup(group, faces, null);
            ExternalSelection!.SelectionGroups.Add(group);
            addedSelection = true;
        }

        if (edges != null && edges.Size > 0)
        {
            var group = new IwSelectionGroup(occurrence.UniqueGUID);
            sourceBrep.AddEdgesToSelectionGroup(group, edges, null);
            ExternalSelection2!.SelectionGroups.Add(group);
            addedSelection = true;
        }

        if (vertices != null && vertices.Size > 0)
        {
            var group = new IwSelectionGroup(occurrence.UniqueGUID);
            sourceBrep.AddVerticesToSelectionGroup(group, vertices);
            ExternalSelection3!.SelectionGroups.Add(group);
            addedSelection = true;
        }

        // The fallback runs only when no face, edge or vertex group was added.
        if (!addedSelection)
        {
            var wholeBrepGroup = new IwSelectionGroup(occurrence.UniqueGUID);
            occurrence.AddTopLevelObjectToSelectionGroup(wholeBrepGroup);
            ExternalSelection2!.SelectionGroups.Add(wholeBrepGroup);
        }

        UpdateAllCommandSelectionLists();
    }

    /// <summary>
    /// Accepts a VPGARealBrepObject or an object whose exact type is VPGABrepObject; subclasses of
    /// the latter are rejected. A null definition fails both tests and returns null, so the final
    /// dereference is reached only with a non-null object.
    /// </summary>
    private static IwBrep? GetSourceBrep(VPGATopLevelObjects.AbsGeometricObject? occurrence)
    {
        var brepObject = VPGATopLevelObjects.AssemblyTransforms.BrepDefinition(occurrence);
        if (brepObject is not VPGATopLevelObjects.VPGARealBrepObject &&
            brepObject?.GetType() != typeof(VPGATopLevelObjects.VPGABrepObject))
            return null;
        return brepObject.Brep;
    }

    /// <summary>
    /// Each list is created only if missing. Existing groups are kept, so calling this repeatedly
    /// is harmless.
    /// </summary>
    private void EnsureExternalSelectionLists()
    {
        ExternalSelection ??= new ExternalSelectionsList();
        ExternalSelection2 ??= new ExternalSelectionsList();
        ExternalSelection3 ??= new ExternalSelectionsList();
    }

    /// <summary>
    /// Does nothing while the geometry is valid or updates are disabled. The result is rebuilt and
    /// its graphics refreshed only when ResultingPartBrep has a BrepExec. The command's own
    /// geometry is marked valid in either case.
    /// </summary>
    public override void UpdateCommandIfInvalid()
    {
        if (IsValid(ValidationTypes.Geometry) || DisableCommandUpdateMethod)
            return;

        if (ResultingPartBrep.BrepExec != null)
        {
            PublicExecuteInternal();
            ResultingPartBrep.Invalidate(
                ValidationTypes.Geometry | ValidationTypes.None |
                ValidationTypes.None);
            ResultingPartBrep.Validate(ValidationTypes.Geometry);
            ResultingPartBrep.Invalidate(ValidationTypes.None);
            ResultingPartBrep.UpdateGraphicCache();
        }

        Validate(ValidationTypes.Geometry);
    }

    /// <summary>
    /// Builds into a fresh IwBrep and assigns it only as the last step of the try. If anything
    /// throws, the new Brep is disposed, the exception is rethrown, and the previous
    /// ResultingPartBrep.Brep stays in place.
    /// </summary>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        var destination = new IwBrep();
        try
        {
            CreateExtractedBrepGeometry(destination);
            destination.IDMappersGenerateUniqueIDs();
            destination.EditingEnabled = false;
            ResultingPartBrep.Brep = destination;
        }
        catch
        {
            destination.Dispose();
            throw;
        }

        return new GeomCommandExecutionResult(
            GeomOperationTypes.None | GeomOperationTypes.Geometry |
            GeomOperationTypes.Topology | GeomOperationTypes.Geometry);
    }

    private void CreateExtractedBrepGeometry(IwBrep destination)
    {
        IwShell? shell = null;
        IwVertex? vertex = null;
        IwEdge? wireEdge = null;
        // Each tuple holds an owned curve, aux data (null everywhere in this class) and a new
        // GUID. The points tuples use the same layout.
        var curves = new IwTArray<Tuple<IwCurve, IwSelectionAuxData?, Guid>>();
        var points = new IwTArray<Tuple<IwVector3d, IwSelectionAuxData?, Guid>>();
        var extractedEdges = new HashSet<IwEdge>();
        var occurrenceBreps = new Dictionary<Guid, IwBrep>();
        // Starts at 0 and becomes the largest tolerance among the copied source Breps. It is
        // applied below only when at least one Brep was read.
        double tolerance = 0;

        try
        {
            // Each existing ReferenceGeometry relationship is disposed first. AddSelectedGeometry
            // then calls AddNamedInputUnique for each occurrence it still resolves.
            using (var relationships = GetNamedInputsRelationships("ReferenceGeometry"))
            {
                foreach (var relationship in relationships)
                {
                    relationship.Dispose();
                }
            }

            EnsureExternalSelectionLists();
            // Order matters for deduplication. Edges from face groups, both selected edges and
            // face boundaries, enter extractedEdges before the edge list is walked, so later
            // repeats are dropped.
            AddSelectedGeometry(ExternalSelection, true, true, true, ref tolerance, occurrenceBreps, extractedEdges,
                curves, points);
            AddSelectedGeometry(ExternalSelection2, false, true, false, ref tolerance, occurrenceBreps, extractedEdges,
                curves, points);
            AddSelectedGeometry(ExternalSelection3, true, false, false, ref tolerance, occurrenceBreps, extractedEdges,
                curves, points);

            if (tolerance > 0)
                destination.SetTolerance(tolerance, false);

            // Each point becomes its own shell vertex in the infinite region. The shell and vertex
            // out values are overwritten on each pass.
            foreach (var point in points)
            {
                destination.MakeShellVertex(destination.InfiniteRegion, point.Item1, out shell, out vertex);
            }

            foreach (var curve in curves)
            {
                // The wire edge is built from a copy over its natural interval. The original curve
                // stays in the curves array, which the finally block disposes.
                curve.Item1.Copy(out IwCurve copy);
                destination.CreateWireEdgeFromCurve(copy, copy.NaturalInterval, out wireEdge);
            }
        }
        finally
        {
            // Runs on success and on failure. It releases every collected curve and every
            // per-occurrence Brep copy, but not the destination, whose cleanup is left to
            // ExecuteInternal.
            foreach (var curve in curves)
            {
                curve.Item1?.Dispose();
            }

            curves.Dispose();
            points.Dispose();
            foreach (var occurrenceBrep in occurrenceBreps.Values)
            {
                occurrenceBrep.Dispose();
            }
        }
    }

    /// <summary>
    /// Does nothing for a null list. Groups whose GUID no longer resolves to a geometric object
    /// with a supported Brep are skipped without error. Each occurrence is copied once per run
    /// through occurrenceBreps, so several groups on one occurrence share a copy.
    /// </summary>
    private void AddSelectedGeometry(ExternalSelectionsList? selections, bool includeVertices, bool includeEdges,
        bool includeFaces, ref double tolerance, Dictionary<Guid, IwBrep> occurrenceBreps,
        HashSet<IwEdge> extractedEdges,
        IwTArray<Tuple<IwCurve, IwSelectionAuxData?, Guid>> curves,
        IwTArray<Tuple<IwVector3d, IwSelectionAuxData?, Guid>> points)
    {
        if (selections == null)
            return;

        foreach (var selectionGroup in selections.SelectionGroups)
        {
            if (VPGATopLevelObjects.Global.OpenContext.GetChildByGuid(selectionGroup.TopLevelObjectUniqueGUID) is not
                VPGATopLevelObjects.AbsGeometricObject occurrence ||
                GetSourceBrep(occurrence) == null)
                continue;

            AddNamedInputUnique(occurrence, "ReferenceGeometry");
            if (!occurrenceBreps.TryGetValue(occurrence.UniqueGUID, out IwBrep? sourceBrep))
            {
                sourceBrep = VPGATopLevelObjects.AssemblyTransforms.CopyBrep(occurrence, ResultingPartBrep);
                occurrenceBreps.Add(occurrence.UniqueGUID, sourceBrep);
            }

            tolerance = Math.Max(tolerance, sourceBrep.Tolerance);
            // The same placement and unit scale are passed to every helper below.
            var identity = new IwAxis2Placement(false);
            var unscaled = new IwVector3d(1.0, 1.0, 1.0);

            if (includeVertices)
                AddSelectedVertices(selectionGroup, sourceBrep, identity, unscaled, points);
            if (includeEdges)
                AddSelectedEdges(selectionGroup, sourceBrep, identity, unscaled, extractedEdges, curves);
            if (includeFaces)
                AddSelectedFaces(selectionGroup, sourceBrep, identity, unscaled, extractedEdges, curves);
        }
    }

    /// <summary>
    /// Each selected vertex point goes through TransformPoint with the given scale set on the
    /// placement, and is stored with null aux data and a new GUID. A null array adds nothing.
    /// </summary>
    private static void AddSelectedVertices(IwSelectionGroup selectionGroup, IwBrep brep,
        IwAxis2Placement placement,
        IwVector3d scale,
        IwTArray<Tuple<IwVector3d, IwSelectionAuxData?, Guid>> points)
    {
        using var vertices = brep.GetVerticesInSelectionGroup(selectionGroup);
        if (vertices == null)
            return;

        var scaledPlacement = placement;
        scaledPlacement.Scale = scale;
        foreach (var vertex in vertices)
        {
            points.Add(new Tuple<IwVector3d, IwSelectionAuxData?, Guid>(scaledPlacement.TransformPoint(vertex.Item1.Point),
                null, Guid.NewGuid()));
        }
    }

    /// <summary>
    /// The first EntireObject tag takes every edge of the Brep and returns at once, ignoring the
    /// group's other tags. Groups without such a tag fall through to the edges listed in the group.
    /// </summary>
    private static void AddSelectedEdges(IwSelectionGroup selectionGroup, IwBrep brep, IwAxis2Placement placement,
        IwVector3d scale, HashSet<IwEdge> extractedEdges,
        IwTArray<Tuple<IwCurve, IwSelectionAuxData?, Guid>> curves)
    {
        foreach (var tag in selectionGroup.SelectionTags)
        {
            if (tag.SelectionTagType != IwSelectionTagType.EntireObject)
                continue;

            using var edges = brep.GetEdges();
            if (edges == null)
                return;

            foreach (var edge in edges)
            {
                AddEdgeCurve(edge, placement, scale, extractedEdges, curves);
            }

            return;
        }

        using var selectedEdges = brep.GetEdgesInSelectionGroup(selectionGroup);
        if (selectedEdges == null)
            return;

        foreach (var edgeSelection in selectedEdges)
        {
            AddEdgeCurve(edgeSelection.Item1, placement, scale, extractedEdges, curves);
        }
    }

    /// <summary>
    /// A face can contribute boundary, hatch and silhouette curves in one pass, each controlled by
    /// its own option.
    /// </summary>
    private void AddSelectedFaces(IwSelectionGroup selectionGroup, IwBrep brep, IwAxis2Placement placement,
        IwVector3d scale, HashSet<IwEdge> extractedEdges,
        IwTArray<Tuple<IwCurve, IwSelectionAuxData?, Guid>> curves)
    {
        using var faces = brep.GetFacesInSelectionGroup(selectionGroup);
        if (faces == null)
            return;

        foreach (var faceSelection in faces)
        {
            var face = faceSelection.Item1;
            if (ExtractFaceEdges)
                AddFaceBoundaryCurves(face, placement, scale, extractedEdges, curves);
            if (ExtractCrossHatch)
                AddFaceHatchCurves(face, placement, scale, curves);
            if (ExtractSilhouetteCurves)
                AddFaceSilhouetteCurves(face, placement, scale, curves);
        }
    }

    /// <summary>
    /// Walks each loop of the face and each edge use in it. An edge shared by two selected faces is
    /// added once, because AddEdgeCurve checks the shared set.
    /// </summary>
    private static void AddFaceBoundaryCurves(IwFace face, IwAxis2Placement placement, IwVector3d scale,
        HashSet<IwEdge> extractedEdges,
        IwTArray<Tuple<IwCurve, IwSelectionAuxData?, Guid>> curves)
    {
        foreach (var loopuse in face.GetUpwardLoopuses())
        {
            foreach (var edgeuse in loopuse.GetEdgeuses())
            {
                AddEdgeCurve(edgeuse.Edge, placement, scale, extractedEdges, curves);
            }
        }
    }

    /// <summary>
    /// HashSet.Add returns false for an edge already taken, which skips it. The edge curve is
    /// copied, then trimmed to the edge interval, since the edge may use only part of its curve.
    /// </summary>
    private static void AddEdgeCurve(IwEdge? edge, IwAxis2Placement placement, IwVector3d scale,
        HashSet<IwEdge> extractedEdges,
        IwTArray<Tuple<IwCurve, IwSelectionAuxData?, Guid>> curves)
    {
        if (edge == null || !extractedEdges.Add(edge))
            return;

        edge.Curve.Copy(out IwCurve curve);
        var interval = edge.Interval;
        curve.Trim(ref interval);
        curve.Transform(placement, scale);
        curves.Add(new Tuple<IwCurve, IwSelectionAuxData?, Guid>(curve, null, Guid.NewGuid()));
    }

    /// <summary>
    /// Knots are read from the underlying surface in both directions. Each direction's parameters
    /// then yield iso-curves trimmed to this face.
    /// </summary>
    private void AddFaceHatchCurves(IwFace face, IwAxis2Placement placement, IwVector3d scale,
        IwTArray<Tuple<IwCurve, IwSelectionAuxData?, Guid>> curves)
    {
        using var uKnots = new IwTArray<double>();
        using var vKnots = new IwTArray<double>();
        face.Surface.GetKnots(IwSrfParamType.UDirection, uKnots);
        face.Surface.GetKnots(IwSrfParamType.VDirection, vKnots);

        using var uParameters = CreateHatchParameters(face, uKnots, IwSrfParamType.UDirection, UCurveCount);
        using var vParameters = CreateHatchParameters(face, vKnots, IwSrfParamType.VDirection, VCurveCount);
        AddTrimmedIsoCurves(face, IwSrfParamType.UDirection, uParameters, placement, scale, curves);
        AddTrimmedIsoCurves(face, IwSrfParamType.VDirection, vParameters, placement, scale, curves);
    }

    /// <summary>
    /// The parameter range comes from the face's UVDomain: x for U, y for V. Knot-based modes need
    /// at least two knots. Every mode filters its values through AddParameterIfInteriorAndUnique.
    /// </summary>
    private IwTArray<double> CreateHatchParameters(IwFace face, IwTArray<double> knots, IwSrfParamType direction,
        int requestedCount)
    {
        var parameters = new IwTArray<double>();
        var domain = face.UVDomain;
        var interval = direction == IwSrfParamType.UDirection
            ? new IwExtent1d(domain.Min.x, domain.Max.x)
            : new IwExtent1d(domain.Min.y, domain.Max.y);
        var safeCount = Math.Max(0, requestedCount);
        IwVector2d uvSize = default;

        switch (HatchMode)
        {
            case ExtractBrepCurvesHatchMode.Knots:
                if (knots.Size >= 2)
                    AddInteriorKnots(knots, interval, parameters);
                break;

            case ExtractBrepCurvesHatchMode.KnotsAndCurvesBetweenKnots:
                if (knots.Size >= 2)
                {
                    AddInteriorKnots(knots, interval, parameters);
                    AddCurvesBetweenKnots(knots, interval, safeCount, parameters);
                }

                break;

            case ExtractBrepCurvesHatchMode.DistanceHatch:
                face.Surface.ApproximateUVSizeOnDomain(domain, out uvSize);
                var directionSize = direction == IwSrfParamType.UDirection ? uvSize.x : uvSize.y;
                var distance = HatchDistance.InUniversal();
                // For example, a size of 20 and a distance of 5 gives ceil(4) - 1 = 3 curves at
                // 1/4, 1/2 and 3/4 of the range. A size of 0 gives -1, which is clamped to 0. The
                // 1e-12 floor avoids dividing by zero.
                var generatedCount = Math.Max(0, (int)Math.Ceiling(directionSize / Math.Max(distance, 1e-12)) - 1);
                AddEvenlySpacedParameters(interval, generatedCount, parameters);
                break;

            case ExtractBrepCurvesHatchMode.StraightUVCount:
                AddEvenlySpacedParameters(interval, safeCount, parameters);
                break;
        }

        return parameters;
    }

    /// <summary>
    /// Skips the first and last knot. Repeated knots and knots outside the face's range are
    /// filtered by the helper.
    /// </summary>
    private static void AddInteriorKnots(IwTArray<double> knots, IwExtent1d interval, IwTArray<double> parameters)
    {
        for (var i = 1; i < knots.Size - 1; i++)
        {
            AddParameterIfInteriorAndUnique(parameters, interval, knots[i]);
        }
    }

    /// <summary>
    /// Zero-length spans from repeated knots are skipped. For count 3, each span gets points at the
    /// fractions 0.25, 0.5 and 0.75 of its length.
    /// </summary>
    private static void AddCurvesBetweenKnots(IwTArray<double> knots, IwExtent1d interval, int count,
        IwTArray<double> parameters)
    {
        for (var i = 0; i < knots.Size - 1; i++)
        {
            var span = new IwExtent1d(knots[i], knots[i + 1]);
            if (span.Length <= 1e-12)
                continue;

            for (var j = 1; j <= count; j++)
            {
                AddParameterIfInteriorAndUnique(parameters, interval, span.Evaluate(j / (count + 1.0)));
            }
        }
    }

    /// <summary>
    /// Count 0 adds nothing. Count n places n values at i/(n+1) of the interval, none of them on an
    /// end.
    /// </summary>
    private static void AddEvenlySpacedParameters(IwExtent1d interval, int count, IwTArray<double> parameters)
    {
        for (var i = 1; i <= count; i++)
        {
            AddParameterIfInteriorAndUnique(parameters, interval, interval.Evaluate(i / (count + 1.0)));
        }
    }

    /// <summary>
    /// Values within 1e-12 of either end, or of a value already stored, are rejected. This keeps
    /// iso-curves off the domain boundary and avoids duplicate curves. The linear search is
    /// quadratic in the parameter count.
    /// </summary>
    private static void AddParameterIfInteriorAndUnique(IwTArray<double> parameters, IwExtent1d interval, double value)
    {
        if (value <= interval.Min + 1e-12 || value >= interval.Max - 1e-12)
            return;

        foreach (var existing in parameters)
        {
            if (Math.Abs(existing - value) <= 1e-12)
                return;
        }

        parameters.Add(value);
    }

    /// <summary>
    /// For each parameter, an iso-curve is made across the whole surface and cut by the face's
    /// trims into zero or more pieces. Ownership of the pieces passes to curves. An exception drops
    /// only that parameter, and the iso-curve is still disposed.
    /// </summary>
    private static void AddTrimmedIsoCurves(IwFace face, IwSrfParamType direction, IwTArray<double> parameters,
        IwAxis2Placement placement, IwVector3d scale,
        IwTArray<Tuple<IwCurve, IwSelectionAuxData?, Guid>> curves)
    {
        foreach (var parameter in parameters)
        {
            IwCurve? isoCurve = null;
            try
            {
                face.Surface.CreateIsoParametricCurve(direction, parameter, face.Tolerance, out isoCurve);
                if (isoCurve == null || isoCurve.IsDegenerate())
                    continue;

                var boundedCurves = new IwTArray<IwCurve>();
                var trimmedCurves = new IwTArray<IwCurve>();
                try
                {
                    boundedCurves.Add(isoCurve);
                    face.CreateCurvesByTrimming(face.Tolerance, boundedCurves, null, trimmedCurves, null, false);
                    foreach (var trimmedCurve in trimmedCurves)
                    {
                        trimmedCurve.Transform(placement, scale);
                        curves.Add(new Tuple<IwCurve, IwSelectionAuxData?, Guid>(trimmedCurve, null, Guid.NewGuid()));
                    }

                    // ReSet runs before DisposeContents in the finally block, so the pieces now
                    // stored in curves are not disposed along with the array.
                    trimmedCurves.ReSet();
                }
                finally
                {
                    boundedCurves.Dispose();
                    trimmedCurves.DisposeContents();
                    trimmedCurves.Dispose();
                }
            }
            catch
            {
            }
            finally
            {
                isoCurve?.Dispose();
            }
        }
    }

    /// <summary>
    /// Silhouettes are computed in the result's authored space. In perspective the camera eye point
    /// is mapped through the inverse authored matrix. In parallel projection a view direction is
    /// used. Only exposed curves are kept, and any exception leaves the face with no silhouettes.
    /// </summary>
    private void AddFaceSilhouetteCurves(IwFace face, IwAxis2Placement placement, IwVector3d scale,
        IwTArray<Tuple<IwCurve, IwSelectionAuxData?, Guid>> curves)
    {
        using var exposedCurves = new IwTArray<IwCurve>();
        using var interiorCurves = new IwTArray<IwCurve>();
        try
        {
            var viewport = VPGATopLevelObjects.Global.ActiveViewport;
            var isPerspective = viewport.Camera.IsPerspectiveProjection;
            var inverseAuthoredMatrix =
                VPGATopLevelObjects.AssemblyTransforms.Inverse(ResultingPartBrep.AuthoredGeometryTransformMatrix);
            var viewpoint = new IwVector3d[1];
            if (isPerspective)
            {
                viewpoint[0] = inverseAuthoredMatrix.TransformPoint(viewport.Camera.EyePoint);
            }
            else
            {
                var viewDirection = viewport.Camera.LookAtPoint - viewport.Camera.EyePoint;
                // Subtracting the transformed origin removes the matrix's translation, so only the
                // direction is carried into the authored space.
                viewpoint[0] = inverseAuthoredMatrix.TransformPoint(viewDirection) -
                               inverseAuthoredMatrix.TransformPoint(IwVector3d.Zero);
            }

            face.ComputeSilhouettesOfFace(viewpoint, isPerspective, face.Brep.Tolerance, exposedCurves, interiorCurves);
            foreach (var curve in exposedCurves)
            {
                curve.Transform(placement, scale);
                curves.Add(new Tuple<IwCurve, IwSelectionAuxData?, Guid>(curve, null, Guid.NewGuid()));
            }

            // Empties the array of the curves handed to curves before the finally block disposes
            // what remains, including every interior curve.
            exposedCurves.ReSet();
        }
        catch
        {
        }
        finally
        {
            exposedCurves.DisposeContents();
            interiorCurves.DisposeContents();
        }
    }
}
