/*
 * Registers mesh commands with the diagnostic replay registries, and records and replays a
 * whole-mesh reorientation. OrientMesh wraps a transform of every face in an "OrientMesh"
 * extension event, which holds the encoded transform and the paths of the face groups it disposes.
 * Before replay, PrepareOrientation remaps those paths. ReplayOrientation then resolves the mesh,
 * checks that its current face groups match the recorded ones, and calls OrientMesh again.
 * Face-group commands registered through RegisterFaceGroup share one completion step and one
 * replay handler, which turns recorded "Cancel" and "Invoke:" actions into method calls on the
 * command.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using VPGAMeshFaceGroup = Teltazo.VPGATopLevelObjects.VPGAMeshFaceGroupObject;
using DiagnosticJournal = Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticTopLevelJournal;

namespace Teltazo.CommandModes;

public static class DiagnosticMeshCommands
{
    /// <summary>
    /// Set before any registration, so a second call to Initialize returns at once and nothing is
    /// registered twice.
    /// </summary>
    private static bool initialized;

    public static void Initialize()
    {
        if (initialized) return;
        initialized = true;

        // The name must match the one OrientMesh passes to BeginExtension, or recorded orientation
        // events find no replay or preparation handler.
        DiagnosticOperationAdapters.Register(
            "OrientMesh",
            ReplayOrientation,
            PrepareOrientation);

        DiagnosticPolygonCommands.Register<TransformSelectedMeshCmd>(exec =>
            new TransformSelectedMeshCmd(exec));
        DiagnosticPolygonCommands.Register<PaintOnMeshCmd>(exec => new PaintOnMeshCmd(exec));
        DiagnosticPolygonCommands.Register<TopoHideFacesMeshCmd>(exec =>
            new TopoHideFacesMeshCmd(exec));
        // These two go through RequireMesh, so replay throws InvalidDataException when the
        // executive is not a MeshExecutive.
        DiagnosticPolygonCommands.Register(exec =>
            new TopoUnHideMeshFacesCmd(RequireMesh(exec)));
        DiagnosticPolygonCommands.Register(exec =>
            new TopoUnHideAllMeshFacesCmd(RequireMesh(exec)));
        DiagnosticPolygonCommands.Register(exec =>
            new TopoFlipAllNormalsMeshCmd(exec));
        DiagnosticPolygonCommands.Register(exec =>
            new TopoFlipSpecifiedNormalsMeshCmd(exec));
        DiagnosticPolygonCommands.Register(exec =>
            new TopoRebuildAllNormalsMeshCmd(exec));

        // RestoreMeshAttributes is passed as the second argument for the offset, smooth and
        // re-triangulate commands.
        DiagnosticJournal.Register(parent => new MeshOffsetCmd((PartHistoryContainer)parent),
            RestoreMeshAttributes);
        DiagnosticJournal.Register(parent => new MeshSmoothCmd((PartHistoryContainer)parent),
            RestoreMeshAttributes);
        DiagnosticJournal.Register(parent => new MeshReTriangulateCmd((PartHistoryContainer)parent),
            RestoreMeshAttributes);
        DiagnosticJournal.Register(parent => new BrepToMeshCmd(parent));
        DiagnosticJournal.Register(parent => new BrepToSubDCmd(parent));
        DiagnosticJournal.Register(parent => new SubDToMeshCmd(parent));
        DiagnosticJournal.Register(parent => new MeshToSubDCmd(parent));
        // The two strings go to the journal with the factory, in the same Type.Member form as the
        // string RegisterFaceGroup passes.
        DiagnosticJournal.Register(parent => new SubDToBrepCmd((PartHistoryContainer)parent),
            "AbstractBrepFromConversion.m_savedResultBrep",
            "SubDToBrepCmd.BackFaceTags");
        DiagnosticJournal.Register(parent => new QuadWrapHardSurfaceCmd(parent));
        DiagnosticJournal.Register(parent => new QuadWrapFixupCmd(parent));
        DiagnosticJournal.Register(parent =>
            new ImportReferenceBrepSketchToSubDCmd((VPGASubDObject)parent));
        DiagnosticJournal.Register(parent =>
            new ImportReferenceGeometryToSubDCmd((VPGASubDObject)parent));

        RegisterFaceGroup(parent => new CreateUnknownFaceGroupCmd(parent));
        RegisterFaceGroup(parent =>
            new AutoFaceGroupingCmd(((MeshContainerCmd)parent).MeshObject));
        RegisterFaceGroup(parent => new CreateSphericalFaceGroupCmd(parent));
        RegisterFaceGroup(parent => new CreateFitSurfaceFaceGroupCmd(parent));
        RegisterFaceGroup(parent => new CreateOffsetCylindricalFaceGroupCmd(parent));
        RegisterFaceGroup(parent => new CreateCylindricalFaceGroupCmd(parent));
        RegisterFaceGroup(parent => new CreateConicalFaceGroupCmd(parent));
        RegisterFaceGroup(parent => new CreateOffsetPlanarFaceGroupCmd(parent));
        RegisterFaceGroup(parent => new CreatePlanarFaceGroupCmd(parent));
    }

    /// <summary>
    /// Payload of an OrientMesh event. If the JSON omits RemovedGroups, the property keeps its
    /// empty-array default.
    /// </summary>
    public sealed class OrientationInputs
    {
        public JsonElement Transform { get; set; }
        public string[] RemovedGroups { get; set; } = Array.Empty<string>();
    }

    public static void OrientMesh(
        VPGAMeshObject mesh,
        IwAxis2Placement transform)
    {
        // Taken before recording and before the transform. Every face group on the parent
        // container is disposed afterwards, and its paths are recorded so replay can check that
        // the same set exists.
        var removed = ((MeshContainerCmd)mesh.Parent).GetAllMeshFaceGroupObjects().ToArray();
        // With no current recorder, composite is null: the transform still runs and Complete is
        // skipped through ?.
        using var composite = DiagnosticSessionRecorder.Current?
            .BeginExtension(mesh, "OrientMesh",
                JsonSerializer.SerializeToElement(new OrientationInputs
                {
                    Transform = DiagnosticCommandValueCodec.Encode(transform),
                    RemovedGroups = removed.Select(group =>
                        AssemblyObjectPath.FromNode(group).ToString()).ToArray()
                }));
        // Selecting every face makes TransformSelectedMeshCmd move the whole mesh, not a part of
        // it.
        var selection = mesh.MeshExec.CreateSelection(TopologyType.Face);
        selection.SelectAll();
        mesh.MeshExec.CurrentSelection = selection;

        new TransformSelectedMeshCmd(mesh.MeshExec)
        {
            NodeTransformWithScale = mesh.NodePlacement,
            Transform = transform
        }.Send();

        // The groups are disposed only after the transform has been sent.
        foreach (var group in removed)
            group.Dispose();
        // Clears the selection set above, so later commands do not inherit an all-faces selection.
        mesh.MeshExec.ClearSelection();
        mesh.Invalidate(ValidationTypes.Geometry);
        mesh.Invalidate(ValidationTypes.Geometry |
            ValidationTypes.Geometry |
            ValidationTypes.Geometry);
        // Reached only when every step above returned without throwing.
        composite?.Complete();
    }

    /// <summary>
    /// Throws both when the event has no extension and when the extension deserializes to null.
    /// </summary>
    private static OrientationInputs Orientation(DiagnosticSessionEvent entry) =>
        (entry.Extension is { } extension
            ? JsonSerializer.Deserialize<OrientationInputs>(extension)
            : null)
            ?? throw new InvalidDataException("Missing mesh orientation inputs.");

    private static void ReplayOrientation(
        PlatformContext context,
        DiagnosticSessionEvent entry)
    {
        if (AssemblyObjectPath.Parse(entry.ObjectPath).Resolve(context)
            is not VPGAMeshObject mesh)
            throw new InvalidDataException("Missing mesh orientation target.");
        var inputs = Orientation(entry);
        // An ordinal set comparison ignores order. Recorded [A, B] matches current {B, A}, but an
        // extra or missing group throws before any geometry changes.
        var current = ((MeshContainerCmd)mesh.Parent).GetAllMeshFaceGroupObjects()
            .Select(group => AssemblyObjectPath.FromNode(group).ToString())
            .ToHashSet(StringComparer.Ordinal);
        if (!current.SetEquals(inputs.RemovedGroups))
            throw new InvalidDataException("Mesh orientation fitted surfaces differ.");
        // The Guid mapper returns each id unchanged.
        OrientMesh(mesh, (IwAxis2Placement)DiagnosticCommandValueCodec.Decode(
            inputs.Transform,
            typeof(IwAxis2Placement),
            (Guid id) => id)!);
    }

    /// <summary>
    /// Runs before replay. It maps the mesh path and each removed-group path, requires those paths
    /// to resolve to a mesh and to face groups, and drops each group from the known paths, because
    /// the replayed call disposes it. It then writes the mapped inputs back into the extension, so
    /// ReplayOrientation reads the new paths.
    /// </summary>
    private static void PrepareOrientation(
        DiagnosticSessionEvent entry,
        DiagnosticReplayMapping mapping)
    {
        var inputs = Orientation(entry);
        entry.ObjectPath = mapping.MapPath(entry.ObjectPath);
        mapping.RequirePath(entry.ObjectPath,
            typeof(VPGAMeshObject).FullName);
        inputs.RemovedGroups = inputs.RemovedGroups.Select(mapping.MapPath).ToArray();
        foreach (var path in inputs.RemovedGroups)
        {
            mapping.RequirePath(path, typeof(VPGAMeshFaceGroup).FullName);
            mapping.RemoveKnown(path);
        }
        entry.Extension = JsonSerializer.SerializeToElement(inputs);
    }

    private static MeshExecutive RequireMesh(AbstractExecutive exec) =>
        exec as MeshExecutive
        ?? throw new InvalidDataException("A mesh command requires a mesh target.");

    /// <summary>
    /// Does nothing unless the command is fresh and OriginalMeshObject is non-null.
    /// </summary>
    private static void RestoreMeshAttributes(MeshContainerCmd command, bool fresh)
    {
        if (!fresh) return;
        command.OriginalMeshObject?.MoveAttributesTo(command.MeshObject);
    }

    /// <summary>
    /// Every face-group command gets the same null second argument, completion callback, action
    /// handler and member string.
    /// </summary>
    private static void RegisterFaceGroup<T>(Func<GraphNode, T> factory)
        where T : AbstractDeviationFaceGroupCmd
    {
        DiagnosticJournal.Register<T>(
            factory,
            null,
            CompleteFaceGroup,
            ReplayFaceGroupAction,
            "AbstractDeviationFaceGroupCmd.CreateFaceGroupMO");
    }

    private static void CompleteFaceGroup(AbstractDeviationFaceGroupCmd command)
    {
        // Only groups that carry an implicit surface are pushed back to the mesh.
        var group = command.GetMeshFaceGroup();
        if (group?.ImplicitSurface is not null)
            AbstractCreateFaceGroupCmdMode<AbstractDeviationFaceGroupCmd>
                .UpdateVPGAMeshFaceGroup(command.MeshObject, group, command);
    }

    private static bool ReplayFaceGroupAction(
        AbstractDeviationFaceGroupCmd command,
        DiagnosticSessionEvent entry)
    {
        // Returning false reports that the action was not handled here. That happens for anything
        // other than "Cancel" or an "Invoke:" prefix.
        var action = entry.Primitive.CommandInputs.Action;
        if (action == "Cancel")
        {
            command.CancelEditing();
            // Planar commands re-run their three modified notifications instead of the implicit
            // and geometry updates used for every other kind.
            if (command is CreatePlanarFaceGroupCmd planar)
            {
                planar.OriginModified();
                planar.DraftAngleModified();
                planar.RotationAngleModified();
            }
            else
            {
                command.UpdateImplicitFromCommand();
                command.UpdateFaceGroupGeometry();
            }

            CompleteFaceGroup(command);
            return true;
        }
        if (!action.StartsWith("Invoke:", StringComparison.Ordinal))
            return false;
        // 7 is the length of "Invoke:", so "Invoke:RadiusModified" yields "RadiusModified".
        string name = action[7..];
        // Only these six names are accepted, and anything else throws before reflection. The
        // method is then looked up by name with no parameters on the command's runtime type; if
        // that type has no such method, the call throws.
        if (name is not ("OriginModified" or "RadiusModified" or
            "DraftAngleModified" or "RotationAngleModified" or
            "UpdateImplicitFromCommand" or "UpdateFaceGroupGeometry"))
            throw new InvalidDataException("Unknown mesh face-group edit.");
        (command.GetType().GetMethod(name, Type.EmptyTypes)
            ?? throw new InvalidDataException(
                "Mesh face-group edit is unavailable."))
            .Invoke(command, null);
        return true;
    }
}
