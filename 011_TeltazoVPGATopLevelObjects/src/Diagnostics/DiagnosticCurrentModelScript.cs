/*
 * Replays a recorded diagnostic script onto the model that is already open, rather than onto a
 * saved starting model. Run checks that the open model is idle, not recording and not previewing
 * animation, then calls Prepare to rewrite every recorded identity and path so it points at
 * objects in the open model. After that it saves a recovery copy into a new directory and applies
 * the operations in list order, restoring the recorded active view before and after each one, and
 * writes result.json at the end. Prepare keeps two pieces of state across operations: a map from
 * recorded GUIDs to current GUIDs, and a dictionary from object paths to type names. Each
 * operation updates both, so later operations are checked against objects that earlier ones
 * created, moved or deleted.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public static class DiagnosticCurrentModelScript
{
    /// <summary>
    /// Operation names handled like LocalTransform in Prepare: each must carry exactly one finite
    /// value and a target path that resolves in the open model. Matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Settings = new(StringComparer.Ordinal)
    {
        "AngleToleranceDeg",
        "ChordHeightPercent",
        "MaxEdgeLengthAbsolute",
        "PolygonCreationType",
        "TessellationPerformance",
        "UsingViewBasedTessellation",
        "ViewBasedTessellationChordHeightToleranceScale",
        "CreateMicroFillets",
        "MicroFilletSize"
    };

    /// <summary>
    /// The model is in the plain selection mode with nothing under edit and no drag in progress:
    /// the only state a script run, or an edit from outside, may start from.
    /// </summary>
    public static bool IsIdle(PlatformContext context) =>
        context.GraphicObjContainer.EditObject == null && !Global.DynamicModeActive &&
        context.ExistingCommandModeController?.CurrentCommandMode is null or VPGATopLevelSelectionCmdMode;

    /// <summary>
    /// Operations whose Sequence is at or above stopBeforeSequence are neither prepared nor
    /// applied; the default long.MaxValue runs the whole script. Exceptions thrown before the try
    /// block, from validation, Prepare or the recovery-directory checks, reach the caller directly
    /// and no result.json is written.
    /// </summary>
    public static DiagnosticReplayResult Run(
        string scriptPath,
        PlatformContext context,
        string recoveryDirectory,
        Action<PlatformContext, DiagnosticSessionEvent> commandReplay,
        long stopBeforeSequence = long.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(commandReplay);
        // The script may only target the model that is open now, and the loop checks this again
        // before every operation.
        if (!ReferenceEquals(context, Global.OpenContext))
            throw new InvalidOperationException("The target must be the currently open model.");
        if (DiagnosticSessionRecorder.Current != null)
            throw new InvalidOperationException("Stop recording before running a script.");
        if (context.GraphicObjContainer.GetChildrenRecursive<AbsGeometricObject>()
            .Any(n => n.HasAnimationPreview))
            throw new InvalidOperationException("Stop animation preview before running a script in this model.");
        if (!IsIdle(context))
            throw new InvalidOperationException(
                "Finish the current command and End Editing before running a script in this model.");
        // Zero or a negative value would stop before any operation could run, so only positive
        // values are accepted.
        if (stopBeforeSequence <= 0L)
            throw new ArgumentOutOfRangeException(nameof(stopBeforeSequence));

        var input = DiagnosticSessionInput.Resolve(scriptPath);
        input.ReadPreview(false);
        // Prepare runs before the recovery directory is created, so a script whose targets cannot
        // be resolved fails without leaving a recovery folder behind.
        var operations = Prepare(input, context, stopBeforeSequence);
        // The trailing separator is trimmed from both paths so the equality and prefix tests below
        // compare like with like.
        var scriptPathFull = Path.TrimEndingDirectorySeparator(input.DirectoryPath);
        recoveryDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(recoveryDirectory));
        // The recovery directory must not exist yet and must lie outside the script folder. The
        // prefix test appends a separator: with script folder "runs\a", the path "runs\a\rec" is
        // rejected but "runs\ab" is accepted. Comparisons ignore case.
        if (recoveryDirectory.Equals(scriptPathFull, StringComparison.OrdinalIgnoreCase) ||
            recoveryDirectory.StartsWith(scriptPathFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            Directory.Exists(recoveryDirectory) || File.Exists(recoveryDirectory))
            throw new IOException("Choose a new recovery directory outside the script folder.");
        Directory.CreateDirectory(recoveryDirectory);

        // The status starts as failed, so any exception caught below leaves it as
        // "CurrentModelFailed" without further assignment.
        var result = new DiagnosticReplayResult { Status = "CurrentModelFailed" };
        var stopwatch = Stopwatch.StartNew();
        // Becomes true once any operation begins. It selects the failure message and decides
        // whether the model is flagged as changed in the finally block.
        var modified = false;
        try
        {
            // The pre-script state is saved before any operation runs, and its path goes into the
            // result so the caller can reopen it to undo the script.
            var recovery = Path.Combine(recoveryDirectory, "before-script.PwrSrf");
            new DocumentFileService().Save(recovery, context,
                new DocumentSaveOptions { ProductName = "Power Surfacing script recovery" });
            result.RecoveryModelPath = recovery;
            DiagnosticCurrentModelPlayback.InvalidatePausedPlayback(context);
            DiagnosticSketchReplay.Reset(context);
            DiagnosticSubDReplay.Reset(context);
            foreach (var operation in operations)
            {
                // An operation may change which model is open, so the target is checked again
                // before each operation rather than only once.
                if (!ReferenceEquals(context, Global.OpenContext))
                    throw new InvalidOperationException("The current model changed during script execution.");
                // Prepare returns the whole list but rewrites only operations before
                // stopBeforeSequence, so this break is what keeps the unmapped later operations
                // from being applied.
                if (operation.Sequence >= stopBeforeSequence)
                {
                    result.Status = "StoppedBeforeOperation";
                    result.Detail = "Stopped before sequence " + operation.Sequence +
                        ". Earlier commands remain applied to the open model.";
                    break;
                }
                // The sequence number and the modified flag are set before the operation is
                // applied, so a failure partway through still reports which operation was running
                // and warns that it may be partly applied.
                result.LastOperationSequence = operation.Sequence;
                modified = true;
                context.IsContextModified = true;
                RestoreActiveView(context, operation.Viewport, result);
                // Operations that need a command adapter go through the caller's delegate; all
                // others are applied directly by the replay helper.
                if (DiagnosticSessionReplay.NeedsCommandAdapter(operation.Operation))
                    commandReplay(context, operation);
                else
                    DiagnosticSessionReplay.Apply(context, operation);
                RestoreActiveView(context, operation.CompletedViewport, result);
                result.OperationsReplayed++;
            }
            // A stop leaves its own status and detail untouched; any other loop exit without an
            // exception means every prepared operation ran.
            if (result.Status != "StoppedBeforeOperation")
            {
                result.Status = "AppliedToCurrentModel";
                result.Detail = "Commands applied to the open model. Save the model to keep the changes. " +
                    "This is not a regression comparison with the recorded model.";
            }
        }
        catch (Exception ex)
        {
            // The full exception text goes into Detail, followed by a note whose wording depends
            // on whether any operation had started.
            result.Detail = ex + (modified
                ? "\r\nEarlier commands or part of the failing command may remain applied. Reopen the recovery copy to discard them."
                : "\r\nNo script commands were applied.");
        }
        finally
        {
            // The flag is set again after the loop, so the model still reports unsaved changes
            // whatever the replayed operations did to it.
            if (modified)
                context.IsContextModified = true;
            result.ElapsedSeconds = stopwatch.Elapsed.TotalSeconds;
            // result.json is written on success, stop and failure alike, and always into the new
            // recovery directory.
            DiagnosticSessionFiles.WriteNew(Path.Combine(recoveryDirectory, "result.json"), result);
        }

        return result;
    }

    /// <summary>
    /// Finds the snapshot whose id equals the recorded active viewport id and restores it into the
    /// current active viewport. Nothing happens when there is no such snapshot, no active viewport
    /// or no camera. Only successful restores are counted.
    /// </summary>
    internal static void RestoreActiveView(
        PlatformContext context,
        DiagnosticViewportState state,
        DiagnosticReplayResult result)
    {
        var viewport = state.Viewports.FirstOrDefault(v => v.ViewportId == state.ActiveViewportId);
        if (context.ViewportContainer?.ActiveChild?.ActiveChild is not Viewport target ||
            viewport == null || target.Camera == null)
            return;
        viewport.Restore(target, false);
        result.ViewportSnapshotsRestored++;
    }

    /// <summary>
    /// Rewrites the operations in place so they target the open model, and fails with
    /// InvalidDataException or NotSupportedException on anything it cannot map. identities maps
    /// recorded GUIDs to current ones, and unmapped GUIDs pass through unchanged. known maps
    /// current path strings to type names. Both grow in sequence order, so each operation is
    /// checked against the model as earlier operations would leave it.
    /// </summary>
    internal static List<DiagnosticSessionEvent> Prepare(
        DiagnosticSessionInput input,
        PlatformContext context,
        long stopBeforeSequence)
    {
        var operations = DiagnosticSessionReplay.ReadCompleteOperations(input.ScriptPath);
        var startStatePath = Path.Combine(input.DirectoryPath, "start-state.json");
        // start-state.json is required and is rejected above 33554432 bytes (32 MiB). Without it,
        // objects that existed before recording could not be told apart from objects the script
        // creates.
        if (!File.Exists(startStatePath) || new FileInfo(startStatePath).Length > 33554432L)
            throw new InvalidDataException("Current-model execution needs start-state.json to distinguish existing objects from script-created objects.");
        var startState = DiagnosticSessionFiles.Read<DiagnosticObjectIdentity[]>(startStatePath);
        // Holds every GUID on every start-state path. In several cases below, an id outside this
        // set is treated as script-created and is given a fresh GUID.
        var startStateIds = startState.SelectMany(s => AssemblyObjectPath.Parse(s.Path).Steps).ToHashSet();
        // An empty script still needs a readable start state, but needs no mapping.
        if (operations.Count == 0)
            return operations;
        var firstOperation = operations[0];
        if (DiagnosticVisibility.IsOperation(firstOperation.Operation))
            DiagnosticVisibility.Validate(firstOperation);
        // Takes the recorded document id and object root id from the first operation's explicit
        // fields, else from its animation data, else from the first two steps of its target or
        // object path. Both index 0 and index 1 are used below, hence the count check.
        IReadOnlyList<Guid> first = firstOperation.DocumentId != Guid.Empty && firstOperation.ObjectRootId != Guid.Empty
            ? [firstOperation.DocumentId, firstOperation.ObjectRootId, Guid.Empty]
            : firstOperation.Animation is { } firstAnimation
                ? [firstAnimation.DocumentId, firstAnimation.ObjectRootId, Guid.Empty]
                : AssemblyObjectPath.Parse(
                    DiagnosticVisibility.IsOperation(firstOperation.Operation)
                        ? firstOperation.Targets[0].Path
                        : firstOperation.ObjectPath).Steps;
        if (first.Count < 2)
            throw new InvalidDataException("The script has no supported object container.");

        // The recorded document, object root and, when present, material root are mapped onto the
        // open model's own containers, so paths that start with them resolve here.
        var identities = new Dictionary<Guid, Guid> { [first[0]] = context.UniqueGUID };
        identities[first[1]] = context.GraphicObjContainer.UniqueGUID;
        if (firstOperation.MaterialRootId != Guid.Empty &&
            context.MaterialContainer is { } materialContainer)
            identities[firstOperation.MaterialRootId] = materialContainer.UniqueGUID;
        // Seeded with every node currently in the model, keyed by the same path string form that
        // Map produces.
        var known = context.GetChildrenRecursive<GraphNode>()
            .ToDictionary(
                n => AssemblyObjectPath.FromNode(n).ToString(),
                n => n.GetType().FullName!);
        DiagnosticDocumentRoots.PrepareAssemblyDefinitions(operations, context, identities, known);
        var sourceTypes = startState.ToDictionary(s => s.Path, s => s.Type);
        // Start-state construction planes that have a standard name are resolved by that name in
        // the current model instead of by GUID.
        var standardPlanes = startState
            .Where(s => s.Type == typeof(VPGAConstructionPlane).FullName &&
                s.StandardConstructionPlaneName != null)
            .ToDictionary(s => s.Path, s => s.StandardConstructionPlaneName!);
        // Null when no animation adapter is registered; an AnimationChanges operation then fails.
        var sourceAnimation = DiagnosticAnimationJournal.Adapter?.Capture(context);

        // Rejects paths with fewer than two steps or a first step outside the recorded document. A
        // standard plane path becomes that plane's current occurrence path, and its GUID is
        // remembered. Any other path is rebuilt step by step through Identity: a tracked step gets
        // its new GUID, while an untracked step keeps its recorded GUID.
        string Map(string path)
        {
            var steps = AssemblyObjectPath.Parse(path).Steps;
            if (steps.Count < 2 || steps[0] != first[0])
                throw new InvalidDataException("Script target is outside the recorded document.");
            if (standardPlanes.TryGetValue(path, out var standardPlane))
            {
                var current = DiagnosticConstructionPlanes.Resolve(context, standardPlane);
                identities[steps[^1]] = current.UniqueGUID;
                return current.OccurrencePath.ToString();
            }
            return string.Join("/", steps.Select(id => Identity(id).ToString("N")));
        }

        // Assigns a fresh GUID the first time an id is seen and keeps any existing mapping, so
        // tracking the same id twice, or an id already mapped to the model, does not change it.
        void Track(Guid id)
        {
            if (id == Guid.Empty) throw new InvalidDataException("Missing script object identity.");
            if (!identities.ContainsKey(id)) identities.Add(id, Guid.NewGuid());
        }
        Guid Identity(Guid id) => identities.TryGetValue(id, out var mapped) ? mapped : id;

        // The path must already be in known, and when expectedType is given its recorded type must
        // match exactly.
        void RequireCurrent(string path, string? expectedType = null)
        {
            if (!known.TryGetValue(path, out var actual) || (expectedType != null && actual != expectedType))
                throw new InvalidDataException("Cannot resolve the script's existing object in the current model: " +
                    path + ". Model objects require matching identities; the three built-in sketch planes use " +
                    "their recorded standard names. Use Start from scratch to replay on the saved starting model. " +
                    "If this recording lacks standard plane names, make a new recording to play it in another model.");
        }

        // The linked object must exist after mapping; the link record itself is copied with the
        // new path.
        DiagnosticCommandInputLink MapLink(DiagnosticCommandInputLink link)
        {
            var path = Map(link.Path);
            RequireCurrent(path);
            return link with { Path = path };
        }

        DiagnosticGraphIdentity MapGraphIdentity(DiagnosticGraphIdentity node) =>
            node with { Path = Map(node.Path), MeshFaceGroupId = node.MeshFaceGroupId is { } id ? Identity(id) : null };

        DiagnosticGraphMove MapGraphMove(DiagnosticGraphMove move) =>
            move with { Before = Map(move.Before), After = Map(move.After) };

        // Path segments that are not 32-digit GUIDs, such as section names, pass through
        // unchanged.
        string? MapPathSegment(string? p)
        {
            if (!Guid.TryParseExact(p, "N", out var id)) return p;
            return Identity(id).ToString("N");
        }
        // Round-trips through JsonNode so the element can be rebuilt with mapped identities.
        JsonElement? MapJson(JsonElement? value)
        {
            if (value == null) return null;
            var node = JsonNode.Parse(value.Value.GetRawText())!;
            return JsonSerializer.SerializeToElement(MapNode(node));
        }
        // Object keys that parse as GUIDs are mapped and written in "D" form. String values that
        // parse as GUIDs are mapped and keep their shape: a 32-character value stays in "N" form,
        // anything else becomes "D". Values under a "Name" property, including the elements of a
        // "Name" array, are left as text. All other nodes are deep-cloned.
        JsonNode? MapNode(JsonNode? item, string? name = null) => item switch
        {
            JsonObject obj => new JsonObject(obj.Select(p => new KeyValuePair<string, JsonNode?>(
                Guid.TryParse(p.Key, out var id) ? Identity(id).ToString("D") : p.Key, MapNode(p.Value, p.Key)))),
            JsonArray arr => new JsonArray(arr.Select(v => MapNode(v, name)).ToArray()),
            JsonValue val when name != "Name" && val.TryGetValue<string>(out var text) && Guid.TryParse(text, out var id) =>
                JsonValue.Create(Identity(id).ToString(text.Length == 32 ? "N" : "D"))!,
            _ => item?.DeepClone()
        };

        // Order matters here: later operations resolve paths through mappings and known entries
        // that earlier operations added.
        foreach (var operation in operations.TakeWhile(o => o.Sequence < stopBeforeSequence))
        {
            var sourcePath = operation.ObjectPath;
            if (DiagnosticOperationAdapters.Supports(operation.Operation))
            {
                DiagnosticOperationAdapters.Prepare(operation, new DiagnosticReplayMapping(
                    context, identities, Map, Identity, Track, RequireCurrent, known));
                // Each operation gets its own copy of the map, so Track calls made for later
                // operations do not change what this one replays with.
                operation.ObjectIdMap = new Dictionary<Guid, Guid>(identities);
            }
            else switch (operation.Operation)
            {
                case "TopLevelCommand":
                {
                    var primitive = operation.Primitive ?? throw new InvalidDataException("Missing top-level command.");
                    var inputs = primitive.CommandInputs ?? throw new InvalidDataException("Missing command inputs.");
                    // The recorded object path must equal the parent path followed by the
                    // container id.
                    if (sourcePath != inputs.ParentPath + "/" + primitive.ContainerId.ToString("N"))
                        throw new InvalidDataException("Command parent mismatch.");
                    // When the command's part is not in the current model, its parent must be, the
                    // part gets a fresh id, and it is registered as a part history container so
                    // later lookups succeed.
                    if (primitive.PartPath != null && !known.ContainsKey(Map(primitive.PartPath)))
                    {
                        RequireCurrent(Map(primitive.PartParentPath));
                        Track(AssemblyObjectPath.Parse(primitive.PartPath).Steps.Last());
                        known[Map(primitive.PartPath)] = typeof(PartHistoryContainer).FullName!;
                    }
                    // Commands that edit an existing container require it to be present; new
                    // commands get a fresh container id instead.
                    if (inputs.Existing) RequireCurrent(Map(sourcePath));
                    else Track(primitive.ContainerId);
                    DiagnosticVolumeClipperScript.Prepare(operation, new DiagnosticReplayMapping(
                        context, identities, Map, Identity, Track, RequireCurrent, known));
                    // A face group GUID recorded for a new command is renamed along with the
                    // objects it creates; an empty GUID is skipped.
                    if (!inputs.Existing &&
                        inputs.Fields.TryGetValue("MeshFaceGroupContainerCmd.FaceGroupGUID", out var faceGroup) &&
                        faceGroup.ValueKind == JsonValueKind.String &&
                        faceGroup.TryGetGuid(out var faceGroupId) && faceGroupId != Guid.Empty)
                        Track(faceGroupId);
                    // Results that were not in the start state are script-created and get fresh
                    // ids. Results is mandatory for this operation.
                    foreach (var result in operation.Results ?? throw new InvalidDataException("Missing command result identities."))
                        if (!startStateIds.Contains(result.Id)) Track(result.Id);
                    foreach (var node in operation.CreatedNodes ?? [])
                    {
                        Track(AssemblyObjectPath.Parse(node.Path).Steps.Last());
                        if (node.MeshFaceGroupId is { } meshFaceGroup) Track(meshFaceGroup);
                    }
                    // Paths are mapped only after all Track calls, so new ids already appear in
                    // them.
                    inputs.ParentPath = Map(inputs.ParentPath);
                    RequireCurrent(inputs.ParentPath);
                    if (inputs.PolygonSelectionPath != null)
                    {
                        inputs.PolygonSelectionPath = Map(inputs.PolygonSelectionPath);
                        RequireCurrent(inputs.PolygonSelectionPath);
                    }
                    inputs.Links = inputs.Links.Select(MapLink).ToArray();
                    if (primitive.PartPath != null)
                    {
                        primitive.PartPath = Map(primitive.PartPath);
                        primitive.PartParentPath = Map(primitive.PartParentPath);
                    }
                    primitive.ContainerId = Identity(primitive.ContainerId);
                    operation.ObjectPath = Map(sourcePath);
                    // The command container and each of its results are registered under their
                    // mapped paths for later operations.
                    known[operation.ObjectPath] = primitive.Shape;
                    foreach (var result in operation.Results)
                    {
                        result.Id = Identity(result.Id);
                        known[operation.ObjectPath + "/" + result.Id.ToString("N")] = result.Type;
                    }
                    if (operation.CreatedNodes != null)
                    {
                        operation.CreatedNodes = operation.CreatedNodes.Select(MapGraphIdentity).ToArray();
                        foreach (var node in operation.CreatedNodes) known[node.Path] = node.Type;
                    }
                    // Moves are validated as a set: no two moves share a source or a destination.
                    // Each source must exist, keep its final GUID, actually change path, and match
                    // the move's type either in full or by the name after the last dot. A
                    // destination may already be occupied only when that path is itself moving
                    // away; for example, A→B together with B→C is allowed.
                    if (operation.MovedNodes != null)
                    {
                        var moved = operation.MovedNodes.Select(MapGraphMove).ToArray();
                        var sources = moved.Select(m => m.Before).ToHashSet(StringComparer.Ordinal);
                        if (sources.Count != moved.Length ||
                            moved.Select(m => m.After).Distinct(StringComparer.Ordinal).Count() != moved.Length)
                            throw new InvalidDataException("Duplicate command graph movement.");
                        foreach (var move in moved)
                        {
                            RequireCurrent(move.Before);
                            var sourceType = known[move.Before];
                            if (move.Before == move.After ||
                                AssemblyObjectPath.Parse(move.Before).Steps.Last() !=
                                AssemblyObjectPath.Parse(move.After).Steps.Last())
                                throw new InvalidDataException("Invalid command graph movement: " + move.Before);
                            if (sourceType != move.Type && sourceType != move.Type?.Split('.').Last())
                                throw new InvalidDataException("Invalid command graph movement: " + move.Before);
                            if (known.ContainsKey(move.After) && !sources.Contains(move.After))
                                throw new InvalidDataException("Invalid command graph movement: " + move.Before);
                        }
                        // Every source is removed before any destination is added, so a path that
                        // is both a source and a destination ends up with its new type.
                        foreach (var move in moved) known.Remove(move.Before);
                        foreach (var move in moved) known[move.After] = move.Type;
                        operation.MovedNodes = moved;
                    }
                    if (operation.ResultObjectPath != null)
                    {
                        operation.ResultObjectPath = Map(operation.ResultObjectPath);
                        // When the command moves its own object without a matching recorded move,
                        // the whole subtree is re-keyed. With ObjectPath "p/x" and
                        // ResultObjectPath "q/x", the entry "p/x/r" becomes "q/x/r".
                        if (operation.ResultObjectPath != operation.ObjectPath &&
                            operation.MovedNodes?.Any(move => move.Before == operation.ObjectPath &&
                                move.After == operation.ResultObjectPath) != true)
                            foreach (var moved in known.Keys
                                .Where(k => k == operation.ObjectPath ||
                                    k.StartsWith(operation.ObjectPath + "/", StringComparison.Ordinal))
                                .ToArray())
                            {
                                known[operation.ResultObjectPath +
                                    moved[operation.ObjectPath.Length..]] = known[moved];
                                known.Remove(moved);
                            }
                    }
                    // Deleting or disposing commands drop the object and every path beneath it
                    // from known.
                    if (inputs.Action is "Delete" or "CommitAndDispose")
                        foreach (var path in known.Keys.Where(k => k == operation.ObjectPath ||
                            k.StartsWith(operation.ObjectPath + "/", StringComparison.Ordinal)).ToArray())
                            known.Remove(path);
                    operation.ObjectIdMap = new Dictionary<Guid, Guid>(identities);
                    break;
                }
                case "AnimationChanges":
                {
                    var animation = operation.Animation ?? throw new InvalidDataException("Missing animation changes.");
                    // Between 1 and 100000 non-null changes are accepted, and the recording must
                    // belong to the same document and root as the first operation.
                    if (animation.Changes is not { Length: > 0 and <= 100000 } ||
                        animation.Changes.Any(c => c == null))
                        throw new InvalidDataException("Invalid animation edit list.");
                    if (animation.DocumentId != first[0] || animation.ObjectRootId != first[1] ||
                        sourceAnimation == null)
                        throw new InvalidDataException("Cannot resolve animation recording.");
                    // Ids that appear in an After value but in no Before value are taken as
                    // created by this edit and get fresh GUIDs.
                    var priorAnimationIds = animation.Changes!
                        .Where(c => c.Before.HasValue)
                        .SelectMany(c => Ids(c.Before!.Value))
                        .ToHashSet();
                    foreach (var id in animation.Changes!
                        .Where(c => c.After.HasValue)
                        .SelectMany(c => Ids(c.After!.Value))
                        .Where(id => !priorAnimationIds.Contains(id)))
                        Track(id);
                    foreach (var change in animation.Changes ?? throw new InvalidDataException("Missing animation changes."))
                    {
                        // Path[0] names an animation section and Path[1] must be an item id in
                        // 32-digit form.
                        if (change.Path is not { Length: >= 2 } ||
                            !Guid.TryParseExact(change.Path[1], "N", out var id))
                            throw new InvalidDataException("Invalid animation target.");
                        // A two-segment path with no previous value adds a new item, so that
                        // item's id is tracked.
                        if (change.Path.Length == 2 && !change.HadValue)
                        {
                            Track(id);
                        }
                        else if (!identities.ContainsKey(id) &&
                            sourceAnimation[change.Path[0]]?[id.ToString("N")] == null &&
                            change.Path[0] == "Sequences" &&
                            sourceAnimation["Sequences"] is JsonObject sequences &&
                            sequences.Count == 1)
                            identities[id] = Guid.ParseExact(sequences.First().Key, "N");
                        change.Path = change.Path.Select(p => MapPathSegment(p)).ToArray();
                        change.Before = MapJson(change.Before);
                        change.After = MapJson(change.After);
                    }
                    // The edit is retargeted to the open model and applied to the captured
                    // animation state that later AnimationChanges operations consult.
                    animation.DocumentId = context.UniqueGUID;
                    animation.ObjectRootId = context.GraphicObjContainer.UniqueGUID;
                    DiagnosticAnimationJournal.ApplyChanges(sourceAnimation, animation);
                    break;
                }
                case "BrepPrimitive" or "SubDPrimitive" or "EndEditing" or "CreateSketch" or "SketchEndEditing":
                {
                    var primitive = operation.Primitive ?? throw new InvalidDataException("Missing primitive data.");
                    // Two path rules are enforced: ObjectPath equals PartPath plus the container
                    // id, and PartPath equals PartParentPath plus the part id.
                    if (sourcePath != primitive.PartPath + "/" +
                        primitive.ContainerId.ToString("N") ||
                        primitive.PartPath != primitive.PartParentPath + "/" +
                        AssemblyObjectPath.Parse(primitive.PartPath).Steps.Last().ToString("N"))
                        throw new InvalidDataException("Invalid primitive history path.");
                    RequireCurrent(Map(primitive.PartParentPath));
                    var partId = AssemblyObjectPath.Parse(primitive.PartPath).Steps.Last();
                    // The part gets a fresh id when it was script-created or is absent from the
                    // current model.
                    if (!startStateIds.Contains(partId) || !known.ContainsKey(Map(primitive.PartPath)))
                        Track(partId);
                    // A container that existed at the start must be present now; otherwise it gets
                    // a fresh id.
                    if (!startStateIds.Contains(primitive.ContainerId))
                        Track(primitive.ContainerId);
                    else
                        RequireCurrent(Map(sourcePath));
                    if (primitive.ObjectId != Guid.Empty && !startStateIds.Contains(primitive.ObjectId))
                        Track(primitive.ObjectId);
                    // Start-state results must exist under the mapped path with the same type;
                    // other results get fresh ids.
                    foreach (var result in operation.Results ??
                        throw new InvalidDataException("Missing primitive results."))
                        if (!startStateIds.Contains(result.Id)) Track(result.Id);
                        else RequireCurrent(Map(sourcePath + "/" + result.Id.ToString("N")), result.Type);
                    if (primitive.ConstructionPlaneCommand is { } planeContainer)
                    {
                        var planeInputs = planeContainer.CommandInputs;
                        // A generated sketch plane is accepted only for CreateSketch with a new
                        // EditableConstructionPlaneCmd parented on the sketch path. Its domain
                        // must be four finite values with u0 < u1 and v0 < v1, and it must yield
                        // exactly one construction plane result.
                        if (operation.Operation != "CreateSketch" ||
                            planeContainer.Shape != "EditableConstructionPlaneCmd" ||
                            planeInputs == null || planeInputs.ParentPath != sourcePath ||
                            planeInputs.Existing || planeInputs.Links == null ||
                            primitive.ConstructionPlaneDomain is not [var u0, var v0, var u1, var v1] ||
                            primitive.ConstructionPlaneDomain.Any(v => !double.IsFinite(v)) ||
                            u0 >= u1 || v0 >= v1 || primitive.ConstructionPlaneResults is not [{ Type: var planeType }] ||
                            planeType != typeof(VPGAConstructionPlane).FullName)
                            throw new InvalidDataException("Invalid generated sketch-plane inputs.");
                        // The plane container and its results are always new, so all of them are
                        // tracked before their paths are mapped.
                        Track(planeContainer.ContainerId);
                        foreach (var result in primitive.ConstructionPlaneResults)
                            Track(result.Id);
                        planeInputs.ParentPath = Map(planeInputs.ParentPath);
                        planeInputs.Links = planeInputs.Links.Select(MapLink).ToArray();
                        planeContainer.ContainerId = Identity(planeContainer.ContainerId);
                        var planeContainerPath = planeInputs.ParentPath + "/" +
                            planeContainer.ContainerId.ToString("N");
                        known[planeContainerPath] = "Teltazo.CommandModes.EditableConstructionPlaneCmd";
                        foreach (var result in primitive.ConstructionPlaneResults)
                        {
                            result.Id = Identity(result.Id);
                            known[planeContainerPath + "/" + result.Id.ToString("N")] = result.Type;
                        }
                        operation.ObjectIdMap = new Dictionary<Guid, Guid>(identities);
                    }
                    primitive.PartParentPath = Map(primitive.PartParentPath);
                    primitive.PartPath = Map(primitive.PartPath);
                    if (primitive.CommandInputs is { } inputs)
                    {
                        inputs.ParentPath = Map(inputs.ParentPath);
                        inputs.Links = inputs.Links.Select(MapLink).ToArray();
                        operation.ObjectIdMap = new Dictionary<Guid, Guid>(identities);
                    }
                    if (primitive.ConstructionPlanePath != null)
                    {
                        primitive.ConstructionPlanePath = Map(primitive.ConstructionPlanePath);
                        RequireCurrent(primitive.ConstructionPlanePath, typeof(VPGAConstructionPlane).FullName);
                    }
                    primitive.ContainerId = Identity(primitive.ContainerId);
                    primitive.ObjectId = Identity(primitive.ObjectId);
                    operation.ObjectPath = Map(sourcePath);
                    // TryAdd keeps an entry that is already known, so an existing part keeps its
                    // recorded type.
                    known.TryAdd(primitive.PartPath, typeof(PartHistoryContainer).FullName!);
                    // Ending an edit, and re-running a Sub-D primitive on an existing object, need
                    // that object to be present already.
                    if (operation.Operation is "EndEditing" or "SketchEndEditing" ||
                        (operation.Operation == "SubDPrimitive" && !primitive.NewObject))
                        RequireCurrent(operation.ObjectPath);
                    // The container type is registered only when the path is not yet known; Sub-D
                    // operations and BeginEditing-style cases fall to the Sub-D container type.
                    known.TryAdd(operation.ObjectPath, operation.Operation switch
                    {
                        "BrepPrimitive" => primitive.Shape,
                        "CreateSketch" or "SketchEndEditing" => typeof(SketchContainerCmd).FullName!,
                        _ => typeof(SubDContainerCmd).FullName!
                    });
                    foreach (var result in operation.Results)
                    {
                        result.Id = Identity(result.Id);
                        known[operation.ObjectPath + "/" + result.Id.ToString("N")] = result.Type;
                    }
                    break;
                }
                case not null when DiagnosticVisibility.IsOperation(operation.Operation):
                {
                    DiagnosticVisibility.Validate(operation);
                    // Each visibility target is mapped and must exist; its type is checked only
                    // when the start state recorded one for the original path.
                    foreach (var target in operation.Targets)
                    {
                        var source = target.Path;
                        target.Path = Map(source);
                        sourceTypes.TryGetValue(source, out var expected);
                        RequireCurrent(target.Path, expected);
                    }
                    break;
                }
                case "LocalTransform" or "SketchCommand" or "SubDCommand" or "SketchBeginEdit" or "SubDBeginEdit":
                case not null when Settings.Contains(operation.Operation):
                {
                    // Command operations carry no numeric values. The others must carry finite
                    // values in a fixed count: 16 for LocalTransform, 2 for SketchBeginEdit and 1
                    // for every setting.
                    if (operation.Operation is not ("SketchCommand" or "SubDCommand") &&
                        (operation.Values == null ||
                        operation.Values.Length != (operation.Operation == "LocalTransform" ? 16 :
                            operation.Operation == "SketchBeginEdit" ? 2 : 1) ||
                        operation.Values.Any(v => !double.IsFinite(v))))
                        throw new InvalidDataException("Invalid script operation values.");
                    operation.ObjectPath = Map(sourcePath);
                    sourceTypes.TryGetValue(sourcePath, out var sourceType);
                    RequireCurrent(operation.ObjectPath, sourceType);
                    if (operation.Operation is "SketchCommand" or "SubDCommand")
                        operation.ObjectIdMap = new Dictionary<Guid, Guid>(identities);
                    // Every Sub-D output gets a fresh id and is registered under its mapped path,
                    // so later operations can target it.
                    if (operation.Operation == "SubDCommand")
                    {
                        foreach (var output in operation.SubDOutputs ?? throw new InvalidDataException("Missing Sub-D output identities."))
                        {
                            var outputSteps = AssemblyObjectPath.Parse(output.Path).Steps;
                            Track(outputSteps[^1]);
                        }
                        operation.SubDOutputs = operation.SubDOutputs.Select(MapSubDOutput).ToArray();
                        foreach (var output in operation.SubDOutputs) known[output.Path] = output.Type;
                        operation.ObjectIdMap = new Dictionary<Guid, Guid>(identities);
                    }
                    break;
                }
                // Operation names that match no case stop preparation of the whole script.
                default: throw new NotSupportedException("Unsupported script operation: " + operation.Operation);
            }
        }
        return operations;

        // Declared after the return statement; as a local function it is still callable from the
        // Sub-D case above.
        DiagnosticSubDOutput MapSubDOutput(DiagnosticSubDOutput output) =>
            output with { Path = Map(output.Path) };
    }

    /// <summary>
    /// Recursively collects GUIDs from string properties named "Id" or "AutomaticEndpointId", and
    /// from every GUID string directly inside an object held by an "Identifiers" property. For
    /// {"Identifiers":{"k":"&lt;guid&gt;"}}, the guid is returned. Non-GUID strings are skipped,
    /// and scalars yield nothing.
    /// </summary>
    internal static IEnumerable<Guid> Ids(JsonElement value, bool identitiesObject = false)
    {
        // Array elements are searched without the identitiesObject flag, so it applies only to
        // properties directly under that object.
        if (value.ValueKind == JsonValueKind.Array)
            return value.EnumerateArray().SelectMany(v => Ids(v));
        if (value.ValueKind != JsonValueKind.Object)
            return [];
        var result = new List<Guid>();
        foreach (var property in value.EnumerateObject())
        {
            if ((identitiesObject || property.Name is "Id" or "AutomaticEndpointId") &&
                property.Value.ValueKind == JsonValueKind.String &&
                property.Value.TryGetGuid(out var id))
                result.Add(id);
            result.AddRange(Ids(property.Value, property.Name == "Identifiers"));
        }
        return result;
    }
}
