/*
 * Records, checks, compares and restores GUI state for diagnostic session replay: viewport cameras
 * and display flags, per-object show/hide flags, and volume clipper command inputs.
 * DiagnosticViewportState captures every viewport under a document's viewport container, and each
 * DiagnosticViewport copies camera placement and display settings into plain arrays and numbers.
 * Viewport restore needs a detached replay document that already holds the same viewports and
 * layouts. It writes the recorded values back, captures the document again, and throws if the
 * result fails the regression thresholds. Visibility commands and clipper inputs check a recorded
 * entry before acting. Clipper replay translates recorded GUIDs through a map supplied by the
 * caller.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Recorded viewport inventory, camera and display state.</summary>
public sealed class DiagnosticViewportState
{
    /// <summary>
    /// Guid.Empty means no active viewport; otherwise Validate requires this id to match one of
    /// Viewports.
    /// </summary>
    public Guid ActiveViewportId { get; set; }
    /// <summary>Current screen-up axis.</summary>
    public int WorldUpAxis { get; set; }
    /// <summary>
    /// Sorted by viewport GUID during capture, so two captures of the same document list viewports
    /// in the same order.
    /// </summary>
    public DiagnosticViewport[] Viewports { get; set; } = [];

    /// <summary>Captures the document's viewport state.</summary>
    public static DiagnosticViewportState Capture(PlatformContext document)
    {
        // A null container gives an empty inventory and an empty active id, not an exception.
        ViewportContainer container = document.ViewportContainer;
        // The active viewport is found two levels down: the container's active child is a layout,
        // and that layout's active child is the viewport.
        DiagnosticViewportState state = new()
        {
            ActiveViewportId = (container?.ActiveChild?.ActiveChild as Viewport)?.UniqueGUID ?? Guid.Empty,
            WorldUpAxis = (int)document.UpDirection,
            Viewports = container is null ? []
                : container.GetChildrenRecursive<Viewport>().OrderBy(v => v.UniqueGUID).Select(DiagnosticViewport.Capture).ToArray(),
        };
        // Validation on capture means a state that cannot be restored is rejected when it is
        // recorded.
        state.Validate();
        return state;
    }

    public void Validate()
    {
        // Rules checked: the axis must be a defined WorldUpAxis member, there are at most 256
        // viewports, none is null, viewport ids are unique, and the active id is empty or present.
        if (!Enum.IsDefined(typeof(WorldUpAxis), WorldUpAxis) ||
            Viewports is null || Viewports.Length > 256 ||
            Viewports.Any(v => v is null) ||
            Viewports.Select(v => v.ViewportId).Distinct().Count() != Viewports.Length ||
            ActiveViewportId != Guid.Empty && !Viewports.Any(v => v.ViewportId == ActiveViewportId))
        {
            throw new InvalidDataException("Invalid recorded viewport inventory or world-up axis.");
        }
        // Per-viewport checks run only after the inventory checks pass, so no element here is
        // null.
        foreach (DiagnosticViewport view in Viewports) view.Validate();
    }

    /// <summary>Failure thresholds for viewport regression comparisons.</summary>
    public const double OrientationFailureDegrees = 10.0;
    /// <summary>
    /// Used as a distance between view targets, compared in model units, and shared with
    /// DiagnosticViewport.RegressionDifference.
    /// </summary>
    public const double TargetFailureModelUnits = 1.0;

    /// <summary>Explains a material failure, or returns null when the state is within the thresholds.</summary>
    public string RegressionDifference(DiagnosticViewportState actual)
    {
        // This object is the expected side. Both sides are validated so that the id dictionary
        // below cannot meet duplicate keys.
        Validate();
        if (actual is null) return "Missing viewport state.";
        actual.Validate();
        // Count, active id and up axis must match exactly before any per-viewport tolerance is
        // applied.
        if (ActiveViewportId != actual.ActiveViewportId || WorldUpAxis != actual.WorldUpAxis ||
            Viewports.Length != actual.Viewports.Length)
        {
            return "Viewport inventory, active viewport or world-up axis differs.";
        }
        // Matching is by id, not by array position, so ordering differences alone do not fail the
        // comparison.
        Dictionary<Guid, DiagnosticViewport> actualById = actual.Viewports.ToDictionary(v => v.ViewportId);
        foreach (DiagnosticViewport expected in Viewports)
        {
            if (!actualById.TryGetValue(expected.ViewportId, out DiagnosticViewport found) ||
                expected.LayoutId != found.LayoutId)
            {
                return "Viewport/layout identity differs for " + expected.ViewportId;
            }
            // Only the first failing viewport is reported. Null means it passed.
            string failure = expected.RegressionDifference(found);
            if (failure is not null) return "Viewport " + expected.ViewportId + ": " + failure;
        }
        return null;
    }

    /// <summary>Restores the document's existing viewport inventory exactly before replaying view commands.</summary>
    public void Restore(PlatformContext document)
    {
        Validate();
        // A document that has a parent is refused, so only a standalone replay document is
        // changed.
        if (document.Parent is not null)
            throw new InvalidOperationException("Viewport restoration requires a detached replay document.");
        // Every recorded viewport is resolved before anything is written, so a missing viewport
        // throws with the document still untouched.
        var restored = Viewports.Select(v => (stored: v, view: document.GetChildByGuid(v.ViewportId) as Viewport)).ToArray();
        foreach (var pair in restored)
        {
            // The viewport must have a camera and sit directly in the recorded layout, and that
            // layout must be a direct child of the viewport container.
            if (pair.view?.Camera is null ||
                pair.view.Parent is not ViewportLayout layout ||
                layout.UniqueGUID != pair.stored.LayoutId ||
                layout.Parent != document.ViewportContainer)
            {
                throw new InvalidDataException("The recording's viewport/layout is missing from the replay document: " + pair.stored.ViewportId);
            }
        }
        // This catches extra viewports in the document, which the id lookups above cannot detect.
        int actualCount = document.ViewportContainer?.GetChildrenRecursive<Viewport>().Count() ?? 0;
        if (actualCount != Viewports.Length)
            throw new InvalidDataException("The recorded viewport layout changed outside the supported commands.");
        // The stored int was checked by Validate to be a defined enum value, so this cast is in
        // range.
        document.UpDirection = (WorldUpAxis)WorldUpAxis;
        // restoreSize takes its default of true here, so recorded widths and heights are written
        // back too.
        foreach (var pair in restored) pair.stored.Restore(pair.view);
        var container = document.ViewportContainer;
        if (container is not null)
        {
            // When ActiveViewportId is empty, no tuple matches and FirstOrDefault gives a default
            // tuple whose view is null, which leaves the container with no active layout.
            Viewport active = restored.FirstOrDefault(t => t.stored.ViewportId == ActiveViewportId).view;
            container.ActiveChild = active?.Parent;
            // The layout must become active first and the viewport inside it second, matching the
            // two-level lookup used by Capture.
            if (active is not null) active.Parent.ActiveChild = active;
        }
        // Restore is checked by capturing again and comparing with the same thresholds as a
        // regression run. A mismatch throws instead of leaving a half-applied state unnoticed.
        string difference = RegressionDifference(Capture(document));
        if (difference is not null) throw new InvalidDataException("Recorded viewport restoration failed: " + difference);
    }
}

/// <summary>
/// One viewport's camera placement, projection values and display toggles, kept as plain arrays and
/// numbers.
/// </summary>
public sealed class DiagnosticViewport
{
    public Guid ViewportId { get; set; }
    public Guid LayoutId { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// Origin, XAxis, YAxis and Scale are packed as [x, y, z] by Pack, and Validate requires
    /// exactly three finite values.
    /// </summary>
    public double[] Origin { get; set; }
    public double[] XAxis { get; set; }
    public double[] YAxis { get; set; }
    public double[] Scale { get; set; }
    public double TargetDistance { get; set; }
    public double ViewAngleDegrees { get; set; }
    public double ViewSize { get; set; }
    public double AspectRatio { get; set; }
    public bool Perspective { get; set; }
    public bool ShowGrid { get; set; }
    public bool ShowOrigin { get; set; }
    public bool ShowXYZAxes { get; set; }
    public bool ShowBuildVolume { get; set; }
    public bool Textures { get; set; }
    public bool PreciseRenderer { get; set; }
    public bool Wireframe { get; set; }
    public bool InteriorEdges { get; set; }
    public bool Zebra { get; set; }
    public bool Curvature { get; set; }

    private static double[] Pack(IwVector3d v) => [v.x, v.y, v.z];
    private static IwVector3d Unpack(double[] v) => new(v[0], v[1], v[2]);

    /// <summary>
    /// Display flags must match exactly. The target, orientation and field of view are compared
    /// against thresholds. Width, height, scale, target distance, view size and aspect ratio are
    /// not compared.
    /// </summary>
    internal string RegressionDifference(DiagnosticViewport actual)
    {
        if (Perspective != actual.Perspective || ShowGrid != actual.ShowGrid || ShowOrigin != actual.ShowOrigin ||
            ShowXYZAxes != actual.ShowXYZAxes || ShowBuildVolume != actual.ShowBuildVolume ||
            Textures != actual.Textures || PreciseRenderer != actual.PreciseRenderer ||
            Wireframe != actual.Wireframe || InteriorEdges != actual.InteriorEdges ||
            Zebra != actual.Zebra || Curvature != actual.Curvature)
        {
            return "Projection mode or display flags differ.";
        }
        // The camera placement origin is taken as the view target, and the straight-line distance
        // between the two is measured.
        double origin = Unpack(Origin).DistanceBetween(Unpack(actual.Origin));
        if (Reaches(origin, DiagnosticViewportState.TargetFailureModelUnits))
            return FormattableString.Invariant($"View target moved {origin:G9} model units (failure threshold: 1).");
        var (x, y, z) = Basis(this);
        var (actualX, actualY, actualZ) = Basis(actual);
        // This is the rotation angle between two orthonormal frames: the trace of the relative
        // rotation is the sum of matching axis dot products, and cos θ = (trace − 1) / 2. Equal
        // frames give 3 → 1 → 0°. A 90° turn about the normal gives 0 + 0 + 1 = 1 → 0 → 90°. The
        // clamp keeps rounding error from pushing Acos outside its domain.
        double dot = Math.Clamp((x.Dot(actualX) + y.Dot(actualY) + z.Dot(actualZ) - 1.0) * 0.5, -1.0, 1.0);
        double angle = Math.Acos(dot) * 180.0 / Math.PI;
        if (Reaches(angle, DiagnosticViewportState.OrientationFailureDegrees))
            return FormattableString.Invariant($"Camera orientation differs by {angle:G9} degrees (failure threshold: 10).");
        // The field of view is an absolute difference in degrees and uses the same 10-degree limit
        // as orientation.
        double angleDifference = Math.Abs(ViewAngleDegrees - actual.ViewAngleDegrees);
        if (Reaches(angleDifference, DiagnosticViewportState.OrientationFailureDegrees))
            return FormattableString.Invariant($"Camera field of view differs by {angleDifference:G9} degrees (failure threshold: 10).");
        return null;
    }

    /// <summary>
    /// The relative tolerance treats values just under the limit as reaching it. With threshold 1,
    /// a value of 1 − 1e-13 counts as a failure, while 0.999 does not.
    /// </summary>
    private static bool Reaches(double value, double threshold) =>
        value >= threshold || Math.Abs(value - threshold) <= 1e-12 * threshold;

    /// <summary>
    /// Builds a right-handed orthonormal frame. y holds the unit normal x × Y. z = (x × Y) × x
    /// reduces to Y minus its component along x, which is recorded Y made orthogonal to x. The
    /// tuple therefore returns (x, orthogonal Y, normal). Both sides of a comparison use this same
    /// function, so the dot products pair like axes.
    /// </summary>
    private static (IwVector3d, IwVector3d, IwVector3d) Basis(DiagnosticViewport view)
    {
        IwVector3d x = Unpack(view.XAxis);
        x.Unitize();
        IwVector3d y = Cross(x, Unpack(view.YAxis));
        y.Unitize();
        IwVector3d z = Cross(y, x);
        z.Unitize();
        return (x, z, y);
    }

    /// <summary>
    /// Standard right-handed cross product, written out component by component.
    /// </summary>
    private static IwVector3d Cross(IwVector3d a, IwVector3d b) =>
        new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    internal static DiagnosticViewport Capture(Viewport view)
    {
        // The camera must exist, because placement and projection values are read from its
        // definition.
        if (view.Camera?.CameraDefinition is not { } camera)
            throw new InvalidDataException("Cannot record a viewport without a camera.");
        IwAxis2Placement placement = camera.CameraPlacement;
        return new DiagnosticViewport
        {
            ViewportId = view.UniqueGUID,
            LayoutId = view.Parent?.UniqueGUID ?? Guid.Empty,
            Width = view.Width,
            Height = view.Height,
            Origin = Pack(placement.Origin),
            XAxis = Pack(placement.XAxis),
            YAxis = Pack(placement.YAxis),
            Scale = Pack(placement.Scale),
            TargetDistance = camera.TargetDistance,
            ViewAngleDegrees = camera.ViewAngleDeg,
            ViewSize = camera.ViewSize,
            AspectRatio = camera.AspectRatio,
            Perspective = camera.IsPerspectiveProjection,
            ShowGrid = view.ShowGrid,
            ShowOrigin = view.ShowOrigin,
            ShowXYZAxes = view.ShowXYZAxes,
            ShowBuildVolume = view.ShowBuildVolume,
            Textures = view.TextureEnabled,
            PreciseRenderer = view.PreciseRenderer,
            Wireframe = view.DisplayWireframe,
            InteriorEdges = view.DisplayInteriorEdges,
            Zebra = view.DisplayZebra,
            Curvature = view.CurvatureDisplay,
        };
    }

    internal void Validate()
    {
        // Ranges enforced: non-empty ids, three finite components per vector, finite numbers,
        // non-negative size, positive distance, view size and aspect ratio, view angle strictly
        // between 0 and 180, and no zero scale component.
        if (ViewportId == Guid.Empty || LayoutId == Guid.Empty ||
            new[] { Origin, XAxis, YAxis, Scale }.Any(v => v is null || v.Length != 3 || v.Any(n => !double.IsFinite(n))) ||
            new[] { Width, Height, TargetDistance, ViewAngleDegrees, ViewSize, AspectRatio }.Any(n => !double.IsFinite(n)) ||
            Width < 0 || Height < 0 || TargetDistance <= 0 || ViewAngleDegrees <= 0 || ViewAngleDegrees >= 180 ||
            ViewSize <= 0 || AspectRatio <= 0 || Scale.Any(n => n == 0))
        {
            throw new InvalidDataException("Invalid recorded camera or viewport dimensions.");
        }
        IwVector3d x = Unpack(XAxis), y = Unpack(YAxis);
        // Both axes must be unit length and perpendicular within 1e-6, so Basis and the restored
        // camera start from a near-orthonormal frame.
        if (Math.Abs(x.Length() - 1) > 1e-6 || Math.Abs(y.Length() - 1) > 1e-6 || Math.Abs(x.Dot(y)) > 1e-6)
            throw new InvalidDataException("Recorded camera axes must be orthonormal.");
    }

    /// <summary>
    /// Camera and display settings are always written. Width and height are written only when
    /// restoreSize is true.
    /// </summary>
    internal void Restore(Viewport view, bool restoreSize = true)
    {
        if (restoreSize)
        {
            view.Width = Width;
            view.Height = Height;
        }
        // A new camera object is assigned instead of editing the existing one, so no earlier
        // camera values carry over.
        view.Camera.CameraDefinition = new IwCamera
        {
            CameraPlacement = new IwAxis2Placement(false)
            {
                Origin = Unpack(Origin),
                XAxis = Unpack(XAxis),
                YAxis = Unpack(YAxis),
                Scale = Unpack(Scale),
            },
            TargetDistance = TargetDistance,
            ViewAngleDeg = ViewAngleDegrees,
            ViewSize = ViewSize,
            AspectRatio = AspectRatio,
            IsPerspectiveProjection = Perspective,
        };
        view.ShowGrid = ShowGrid;
        view.ShowOrigin = ShowOrigin;
        view.ShowXYZAxes = ShowXYZAxes;
        view.ShowBuildVolume = ShowBuildVolume;
        view.TextureEnabled = Textures;
        view.PreciseRenderer = PreciseRenderer;
        view.DisplayWireframe = Wireframe;
        view.DisplayInteriorEdges = InteriorEdges;
        view.DisplayZebra = Zebra;
        view.CurvatureDisplay = Curvature;
        // Without a size restore, the aspect ratio is taken from the viewport's current size, for
        // example 1920 × 1080 gives about 1.778. A zero width or height keeps the recorded ratio
        // and avoids dividing by zero.
        if (!restoreSize && view.Width > 0 && view.Height > 0)
            view.Camera.CameraDefinition.AspectRatio = view.Width / view.Height;
    }
}

/// <summary>Show/hide display commands for geometric objects.</summary>
public static class DiagnosticVisibility
{
    /// <summary>
    /// These four names are the only operations Set, Validate and Apply accept.
    /// </summary>
    public static bool IsOperation(string operation) => operation is
        "ShowPolys" or "ShowFaces" or "ShowEdges" or "ShowVertices";

    /// <summary>
    /// Order is polys (triangles), faces, edges, vertices, stored as visible flags, the inverse of
    /// the node's Hide properties. Restore reads the same order.
    /// </summary>
    public static bool[] Capture(AbsGeometricObject node) =>
        [!node.HideTriangles, !node.HideFaces, !node.HideEdges, !node.HideVertices];

    public static void Restore(AbsGeometricObject node, bool[] visible)
    {
        // A checkpoint needs exactly four entries in Capture's order.
        if (visible is null || visible.Length != 4)
            throw new InvalidDataException("Missing/invalid display visibility checkpoint.");
        node.HideTriangles = !visible[0];
        node.HideFaces = !visible[1];
        node.HideEdges = !visible[2];
        node.HideVertices = !visible[3];
    }

    /// <summary>
    /// visible true clears the matching Hide flag and false sets it. Unknown names throw and leave
    /// the node unchanged.
    /// </summary>
    public static void Set(AbsGeometricObject node, string operation, bool visible)
    {
        switch (operation)
        {
            case "ShowPolys": node.HideTriangles = !visible; break;
            case "ShowFaces": node.HideFaces = !visible; break;
            case "ShowEdges": node.HideEdges = !visible; break;
            case "ShowVertices": node.HideVertices = !visible; break;
            default: throw new NotSupportedException("Unknown display operation: " + operation);
        }
    }

    internal static bool Validate(DiagnosticSessionEvent entry)
    {
        // Requires one value that is 0 or 1, at least one target, no null or blank paths, and no
        // duplicate paths under ordinal comparison.
        if (!IsOperation(entry.Operation) || entry.Values is not { Length: 1 } || entry.Values[0] is not (0 or 1) ||
            entry.Targets is not { Length: > 0 } || entry.Targets.Any(t => t is null || string.IsNullOrWhiteSpace(t.Path)) ||
            entry.Targets.Select(t => t.Path).Distinct(StringComparer.Ordinal).Count() != entry.Targets.Length)
            throw new InvalidDataException("Invalid display visibility command.");
        // 1 means show and 0 means hide.
        return entry.Values[0] == 1;
    }

    internal static void Apply(PlatformContext context, DiagnosticSessionEvent entry)
    {
        bool visible = Validate(entry);
        // All paths are resolved before any flag is set, so one unresolvable or non-geometric
        // target throws with every node unchanged.
        AbsGeometricObject[] nodes = entry.Targets.Select(t =>
                AssemblyObjectPath.Parse(t.Path).Resolve(context) as AbsGeometricObject ??
                throw new InvalidDataException("Cannot resolve display target " + t.Path))
            .ToArray();
        foreach (AbsGeometricObject node in nodes) Set(node, entry.Operation, visible);
    }
}

/// <summary>State and command surface for the create/change volume clipper.</summary>
public sealed class DiagnosticVolumeClipperInputs
{
    public Guid SettingsId { get; set; }
    /// <summary>
    /// Guid.Empty means the clipper has no cutter object.
    /// </summary>
    public Guid Cutter { get; set; }
    /// <summary>
    /// Recorded object ids of the clipped objects, in the clipper's target order.
    /// </summary>
    public Guid[] Targets { get; set; }
    /// <summary>Target reference identities paired with Targets.</summary>
    public Guid[] TargetReferences { get; set; }
    public bool Enabled { get; set; }
    public bool Inverted { get; set; }
    public VolumeClipperShape Shape { get; set; }
    public VolumeClipperOperation Operation { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public double Fade { get; set; }
    public double Radius { get; set; }
    public double[] Size { get; set; }
    /// <summary>Packed placement matrix including scale.</summary>
    public double[] Placement { get; set; }
}

/// <summary>Records and replays the inputs of the volume clipper creation command.</summary>
public static class DiagnosticVolumeClipperScript
{
    /// <summary>
    /// Runs when the module loads and registers a factory with the journal. The factory casts the
    /// parent to PartHistoryContainer, so any other parent type throws InvalidCastException.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize() =>
        DiagnosticTopLevelJournal.Register<CreateVolumeClipperCmd>(parent => new((PartHistoryContainer)parent));

    /// <summary>
    /// Targets keeps the ids of the clipped objects, and TargetReferences keeps the GUIDs of the
    /// reference entries that point at them.
    /// </summary>
    public static DiagnosticVolumeClipperInputs Capture(CreateVolumeClipperCmd command)
    {
        VolumeClipperNode n = command.Clipper;
        return new DiagnosticVolumeClipperInputs
        {
            SettingsId = n.UniqueGUID,
            Cutter = n.CutterObjectId,
            Targets = n.Targets.Select(t => t.ObjectId).ToArray(),
            TargetReferences = n.Targets.Select(t => t.UniqueGUID).ToArray(),
            Enabled = n.Enabled,
            Inverted = n.Inverted,
            Shape = n.Shape,
            Operation = n.Operation,
            Start = n.StartTransparencyPercent,
            End = n.EndTransparencyPercent,
            Fade = n.FadeDistance,
            Radius = n.SphereRadius,
            Size = [n.BoxSize.x, n.BoxSize.y, n.BoxSize.z],
            Placement = AssemblyTransforms.Pack(n.Placement.GetIwMatrixWithScale()),
        };
    }

    /// <summary>
    /// map turns each recorded GUID into the GUID used in the replay context. The clipper's own
    /// GUID, its target objects, its reference entries and its cutter all go through it.
    /// </summary>
    public static void Restore(CreateVolumeClipperCmd command, DiagnosticVolumeClipperInputs data, Func<Guid, Guid> map)
    {
        // Both id arrays must exist and be the same length, and Size must have three components,
        // before the node is touched.
        if (data?.Targets is not { } stored || data.TargetReferences is not { Length: var targetCount } ||
            targetCount != stored.Length || data.Size is not { Length: 3 })
        {
            throw new InvalidDataException("Missing volume clipper input data.");
        }
        VolumeClipperNode node = command.Clipper;
        node.UniqueGUID = map(data.SettingsId);
        // The cutter is cleared before the targets are set. It is set again below only when one
        // was recorded.
        node.SetCutterObject(null);
        node.SetTargetObjects(stored.Select(id =>
            node.Context.GetChildByGuid(map(id)) as AbsGeometricObject ??
            throw new InvalidDataException("Missing volume clipper target: " + id)));
        // Reference GUIDs are reassigned by index, which relies on node.Targets following the
        // order of the target list just passed in.
        for (int i = 0; i < node.Targets.Count; i++) node.Targets[i].UniqueGUID = map(data.TargetReferences[i]);
        if (data.Cutter != Guid.Empty)
        {
            node.SetCutterObject(node.Context.GetChildByGuid(map(data.Cutter)) as AbsGeometricObject ??
                                 throw new InvalidDataException("Missing volume clipper target: " + data.Cutter));
        }
        node.Enabled = data.Enabled;
        node.Inverted = data.Inverted;
        node.Shape = data.Shape;
        node.Operation = data.Operation;
        node.StartTransparencyPercent = data.Start;
        node.EndTransparencyPercent = data.End;
        node.FadeDistance = data.Fade;
        node.SphereRadius = data.Radius;
        node.BoxSize = new IwVector3d(data.Size[0], data.Size[1], data.Size[2]);
        // The stored matrix includes scale, and it is converted back through
        // AssemblyTransforms.EditingPlacement before assignment.
        node.Placement = AssemblyTransforms.EditingPlacement(AssemblyTransforms.Unpack(data.Placement));
    }

    /// <summary>
    /// Checks the clipper inputs and reserves replay identities for one journal entry. It returns
    /// without doing anything when the entry has no clipper inputs.
    /// </summary>
    public static void Prepare(DiagnosticSessionEvent entry, DiagnosticReplayMapping mapping)
    {
        DiagnosticVolumeClipperInputs inputs = entry.Primitive.CommandInputs.Clipper;
        if (inputs is null) return;
        // Each target and any non-empty cutter must already be known to the mapping or present in
        // the replay context.
        foreach (Guid id in inputs.Targets.Append(inputs.Cutter).Where(id => id != Guid.Empty))
        {
            if (!mapping.Identities.ContainsKey(id) && mapping.Context.GetChildByGuid(id) is null)
                throw new InvalidDataException("Missing volume clipper input: " + id);
        }
        // When the command is not marked Existing, or the clipper is not found in the context, a
        // new identity is reserved for the clipper's GUID.
        if (!entry.Primitive.CommandInputs.Existing || mapping.Context.GetChildByGuid(inputs.SettingsId) is null)
            mapping.NewIdentity(inputs.SettingsId);
        // Each target reference GUID follows the same rule as the clipper's own GUID.
        foreach (Guid targetReference in inputs.TargetReferences)
        {
            if (!entry.Primitive.CommandInputs.Existing || mapping.Context.GetChildByGuid(targetReference) is null)
                mapping.NewIdentity(targetReference);
        }
    }
}
