/*
 * Records top-level commands as diagnostic session events and rebuilds them during replay. Each
 * command type registers once by its simple type name, with a factory, optional prepare,
 * completion and replay hooks, and the field keys to leave out of snapshots. Capture turns a
 * command's parameters, persisted fields, input links, three external selections and some
 * type-specific extras into a DiagnosticPrimitiveData. Begin and BeginEndEditing pass that
 * snapshot to the current recorder's BeginCommand, and Restore applies one back onto an existing
 * or newly created command. BeginEditing keeps a pre-edit snapshot and a gesture id per command in
 * a weak table, so a later cancel can replay the original state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Teltazo.SolidsSharp.Core;
using System.Text.Json;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public static class DiagnosticTopLevelJournal
{
    /// <summary>
    /// Per-command edit record. Gesture is drawn when the entry is first created, so removing the
    /// entry makes the next lookup yield a new id. Initial holds the snapshot taken by
    /// BeginEditing.
    /// </summary>
    private sealed class EditState
    {
        public Guid Gesture = Guid.NewGuid();
        public DiagnosticPrimitiveData Initial;
    }

    /// <summary>
    /// AsyncLocal, so each async flow sees its own replay editor; EditorScope puts back the value
    /// it found.
    /// </summary>
    private static readonly AsyncLocal<AbstractTopLevelCommand> activeReplayEditor = new();
    public static AbstractTopLevelCommand ActiveReplayEditor => activeReplayEditor.Value;

    /// <summary>
    /// Keyed by the simple type name, so two types sharing a Name collide; Supports, Capture and
    /// Restore compare the stored Type.
    /// </summary>
    private static readonly Dictionary<string, Registration> Commands = new(StringComparer.Ordinal);
    /// <summary>
    /// Weak table: an entry lives only as long as its command object and does not keep that command
    /// alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AbstractTopLevelCommand, EditState> Edits = new();

    private sealed class EditorScope : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the outer value is saved
        /// before it is overwritten. Nested scopes must be disposed innermost first.
        /// </summary>
        private readonly AbstractTopLevelCommand previous = activeReplayEditor.Value;
        public EditorScope(AbstractTopLevelCommand command) => activeReplayEditor.Value = command;
        public void Dispose() => activeReplayEditor.Value = previous;
    }

    /// <summary>
    /// With active false the scope sets null, which hides any outer editor until it is disposed.
    /// </summary>
    public static IDisposable ReplayEditorScope(AbstractTopLevelCommand command, bool active)
        => new EditorScope(active ? command : null);
    /// <summary>
    /// ToArray returns a snapshot, so later registrations do not show up in a collection already
    /// handed out.
    /// </summary>
    public static IReadOnlyCollection<string> RegisteredCommands => Commands.Keys.ToArray();

    private sealed record Registration(
        Type Type,
        Func<GraphNode, AbstractTopLevelCommand> Create,
        Action<AbstractTopLevelCommand, bool> Prepare,
        Action<AbstractTopLevelCommand> Complete,
        Func<AbstractTopLevelCommand, DiagnosticSessionEvent, bool> Action,
        HashSet<string> Caches);

    public static void Register<T>(Func<GraphNode, T> create, params string[] executionCaches) where T : AbstractTopLevelCommand
        => Register(create, null, executionCaches);

    public static void Register<T>(Func<GraphNode, T> create,
                                   Action<T, bool> prepareReplay,
                                   params string[] executionCaches) where T : AbstractTopLevelCommand
        => Register(create, prepareReplay, null, null, executionCaches);

    /// <summary>
    /// TryAdd keeps the first registration for a name and silently ignores later ones. The wrappers
    /// cast back to T, and a missing replay hook makes ReplayAction return false.
    /// </summary>
    public static void Register<T>(Func<GraphNode, T> create, Action<T, bool> prepareReplay,
                                   Action<T> completeExecution,
                                   Func<T, DiagnosticSessionEvent, bool> replayAction,
                                   params string[] executionCaches) where T : AbstractTopLevelCommand
        => Commands.TryAdd(typeof(T).Name, new(typeof(T),
            p => create(p), (c, fresh) => prepareReplay?.Invoke((T)c, fresh),
            c => completeExecution?.Invoke((T)c), (c, e) => replayAction?.Invoke((T)c, e) ?? false,
            new(executionCaches, StringComparer.Ordinal)));

    /// <summary>
    /// Does nothing for null or an unregistered type name.
    /// </summary>
    public static void CompleteExecution(AbstractTopLevelCommand command)
    {
        if (command is not null && Commands.TryGetValue(command.GetType().Name, out Registration registration)) registration.Complete(command);
    }

    public static bool ReplayAction(AbstractTopLevelCommand command, DiagnosticSessionEvent entry)
        => command is not null && Commands.TryGetValue(command.GetType().Name, out Registration registration)
            && registration.Action(command, entry);

    /// <summary>
    /// Needs an exact type match, so a subclass of a registered type is unsupported unless it is
    /// registered itself.
    /// </summary>
    public static bool Supports(Type type) => Commands.TryGetValue(type.Name, out Registration r) && r.Type == type;

    /// <summary>
    /// Persisted fields from the codec, minus those whose key the registration listed as an
    /// execution cache.
    /// </summary>
    private static System.Reflection.FieldInfo[] Fields(Registration registration) => DiagnosticCommandValueCodec
        .PersistedFields(registration.Type, typeof(AbstractTopLevelCommand))
        .Where(f => !registration.Caches.Contains(DiagnosticCommandValueCodec.FieldKey(f))).ToArray();

    public static DiagnosticPrimitiveData Capture(AbstractTopLevelCommand command, string action = "Execute")
    {
        // Throws when the name is unregistered or belongs to a different type with the same Name.
        if (!Commands.TryGetValue(command.GetType().Name, out Registration registration)
            || registration.Type != command.GetType())
            throw new NotSupportedException("No top-level script adapter for " + command.GetType().Name);
        // Part path, parent path and name are filled only when the command sits directly under a
        // PartHistoryContainer.
        var part = command.Parent as PartHistoryContainer;
        var result = new DiagnosticPrimitiveData
        {
            Shape = command.GetType().Name,
            PartPath = part is null ? null : AssemblyObjectPath.FromNode(part).ToString(),
            PartParentPath = part is null ? null : AssemblyObjectPath.FromNode(part.Parent).ToString(),
            PartName = part?.Name,
            ContainerId = command.UniqueGUID,
            ContainerName = command.Name,
            CommandInputs = new DiagnosticCommandInputs
            {
                Action = action,
                IsActiveEditor = ReferenceEquals(Global.CurrentEditCommand, command),
                DynamicMode = Global.DynamicModeActive,
                GeometryInvalid = !command.IsValid(ValidationTypes.Geometry),
                ParentPath = AssemblyObjectPath.FromNode(command.Parent).ToString(),
                Existing = DiagnosticSessionRecorder.Current?.KnowsCommand(command) ?? false,
                Gesture = Edits.GetOrCreateValue(command).Gesture
            }
        };
        // GetAllParameters fills names so that names[i] labels parameters[i].
        using var names = new IwTArray<string>();
        using var parameters = command.GetAllParameters(names);
        for (int i = 0; i < names.Size; i++)
            result.CommandInputs.Parameters.Add(names[i],
                DiagnosticCommandValueCodec.Encode(parameters[i].Value));
        foreach (System.Reflection.FieldInfo field in Fields(registration))
            result.CommandInputs.Fields.Add(DiagnosticCommandValueCodec.FieldKey(field),
                DiagnosticCommandValueCodec.Encode(field.GetValue(command)));
        // Links pair each input node with the relation name at the same index. ToArray runs inside
        // the using block, so both arrays are read before disposal.
        var inputs = command.GetInputsWithNames(out IwTArray<string> relationNames);
        using (inputs)
        using (relationNames)
            result.CommandInputs.Links = inputs.Select((node, index) =>
                new DiagnosticCommandInputLink(AssemblyObjectPath.FromNode(node).ToString(),
                    relationNames[index])).ToArray();
        // Always three entries in a fixed order; Restore requires exactly three and reads them
        // back by index.
        result.CommandInputs.Selections = new[] { command.ExternalSelection,
            command.ExternalSelection2, command.ExternalSelection3 }
            .Select(DiagnosticCommandValueCodec.Encode).ToArray();
        if (command is MeshFaceGroupContainerCmd meshCommand && meshCommand.MeshObject is VPGAMeshObject meshObject)
        {
            result.CommandInputs.PolygonSelectionPath = meshObject.OccurrencePath.ToString();
            result.CommandInputs.PolygonSelection = DiagnosticPolygonCommands
                .CaptureSelection(meshObject.MeshExec);
        }
        if (command is CreateVolumeClipperCmd volumeClipper)
            result.CommandInputs.Clipper = DiagnosticVolumeClipperScript.Capture(volumeClipper);
        if (command is ConstructionPlaneContainerCmd planeCommand
            && planeCommand.ConstructionPlaneObject is { } plane)
        {
            IwExtent2d bounds = plane.UVDomainToDisplay;
            // Stored as minX, minY, maxX, maxY; Restore rejects any other layout.
            result.ConstructionPlaneDomain = [bounds.Min.x, bounds.Min.y, bounds.Max.x, bounds.Max.y];
        }
        return result;
    }

    public static DiagnosticSessionRecorder.Mutation Begin(AbstractTopLevelCommand command, string action = "Execute")
    {
        DiagnosticSessionRecorder recorder = DiagnosticSessionRecorder.Current;
        // The condition is true when there is no recorder or the recorder is already inside a
        // command, so nested commands produce no separate event.
        if (recorder?.InCommand != false || command is null || !recorder.Owns(command)) return null;
        if (!Supports(command.GetType()))
        {
            // An unsupported type is reported unless another owner already covers it; either way
            // nothing is recorded.
            if (!DiagnosticCommandCoverage.HasSeparateOwner(command.GetType()))
                recorder.Unsupported("Command requires a script adapter: " + command.GetType().FullName);
            return null;
        }
        try
        {
            // Capture failures are reported to the recorder as unsupported and give null rather
            // than propagating.
            return recorder.BeginCommand(command, "TopLevelCommand", Capture(command, action));
        }
        catch (Exception exception) { recorder.Unsupported(exception.ToString()); return null; }
    }

    public static void NewGesture(AbstractTopLevelCommand command)
    {
        // Dropping the entry clears Initial and makes the next capture draw a fresh Gesture id.
        if (command is not null) Edits.Remove(command);
    }

    public static void BeginEditing(AbstractTopLevelCommand command)
    {
        if (command is null || !Supports(command.GetType())
            || DiagnosticSessionRecorder.Current?.Owns(command) != true) return;
        // Starts a new gesture before snapshotting, so the stored Initial and its gesture id
        // belong to this edit session.
        NewGesture(command);
        try { Edits.GetOrCreateValue(command).Initial = Capture(command); }
        catch (Exception exception) { DiagnosticSessionRecorder.Current?.Unsupported(exception.ToString()); }
    }

    public static DiagnosticSessionRecorder.Mutation BeginEndEditing(AbstractTopLevelCommand command, bool cancel)
    {
        DiagnosticSessionRecorder recorder = DiagnosticSessionRecorder.Current;
        if (recorder?.InCommand != false || command is null || !Supports(command.GetType())
            || !recorder.Owns(command)) return null;
        try
        {
            DiagnosticPrimitiveData initial = Edits.GetOrCreateValue(command).Initial;
            // On cancel with a stored snapshot, a JSON round trip yields a separate copy, so
            // overwriting Action and Existing below leaves the stored Initial unchanged. Otherwise
            // the current state is captured.
            DiagnosticPrimitiveData data = cancel && initial != null
                ? JsonSerializer.Deserialize<DiagnosticPrimitiveData>(
                    JsonSerializer.Serialize(initial)) : Capture(command);
            // Accept maps to "Accept". Cancel maps to "Cancel" when the pre-edit snapshot was of a
            // known command. Otherwise it maps to "Delete", which also covers a cancel with no
            // snapshot.
            data.CommandInputs.Action = !cancel ? "Accept"
                : initial?.CommandInputs.Existing == true ? "Cancel" : "Delete";
            // Existing is then overwritten with what the recorder knows now, whatever the earlier
            // snapshot said.
            data.CommandInputs.Existing = recorder.KnowsCommand(command);
            return recorder.BeginCommand(command, "TopLevelCommand", data);
        }
        catch (Exception exception) { recorder.Unsupported(exception.ToString()); return null; }
    }

    public static AbstractTopLevelCommand Restore(PlatformContext context, GraphNode parent,
                                                  GraphNode existing, DiagnosticSessionEvent entry)
    {
        DiagnosticPrimitiveData primitive = entry.Primitive;
        DiagnosticCommandInputs inputs = primitive?.CommandInputs
            ?? throw new InvalidDataException("Missing top-level command inputs.");
        if (!Commands.TryGetValue(primitive.Shape, out Registration registration))
            throw new NotSupportedException("Unknown top-level command " + primitive.Shape);
        // A recorded existing command must be supplied, and a supplied one must have exactly the
        // registered type.
        if (inputs.Existing && existing is null) throw new InvalidDataException("Existing command is missing.");
        if (existing is not null && existing.GetType() != registration.Type)
            throw new InvalidDataException("Command type changed.");
        AbstractTopLevelCommand command = existing as AbstractTopLevelCommand ?? registration.Create(parent);
        command.UniqueGUID = primitive.ContainerId;
        command.Name = primitive.ContainerName;
        // Ids found in the event's ObjectIdMap take precedence; any others go through
        // DiagnosticSketchReplay.MapIdentity.
        Guid Resolve(Guid id) => entry.ObjectIdMap is not null
            && entry.ObjectIdMap.TryGetValue(id, out Guid mapped) ? mapped : DiagnosticSketchReplay.MapIdentity(context, id);
        if (inputs.Links is not null && inputs.Selections?.Length == 3 && inputs.Parameters is not null
            && inputs.Fields is not null)
        {
            (GraphNode node, string relation)[] links = inputs.Links.Select(link =>
                (AssemblyObjectPath.Parse(link.Path).Resolve(context)
                    ?? throw new InvalidDataException("Missing command input " + link.Path), link.Name)).ToArray();

            command.RemoveAllInputs();
            foreach (var link in links)
            {
                // An empty relation name was captured from an unnamed input, so it is re-added
                // without a name.
                if (string.IsNullOrEmpty(link.relation))
                {
                    command.AddInput(link.node);
                }
                else
                {
                    command.AddNamedInput(link.node, link.relation);
                }
            }
        }
        else throw new InvalidDataException("Incomplete top-level inputs.");
        using var names = new IwTArray<string>();
        using IwTArray<Parameter> parameters = command.GetAllParameters(names);
        // Brep commands recorded without PostCreationTargetCaptured get a pass. For example,
        // current parameters {A, PostCreationTargetCaptured} against recorded {A} compare equal
        // once that name is excluded; A is then decoded and the flag is set to false.
        bool legacyBooleanTarget = command is AbstractTopLevelBrepCommand
            && !inputs.Parameters.ContainsKey("PostCreationTargetCaptured");
        if (!names.Where(name => !legacyBooleanTarget || name != "PostCreationTargetCaptured")
                .ToHashSet(StringComparer.Ordinal).SetEquals(inputs.Parameters.Keys))
            throw new InvalidDataException("Unknown or missing command parameters.");
        for (int i = 0; i < names.Size; i++)
        {
            if (legacyBooleanTarget && names[i] == "PostCreationTargetCaptured") parameters[i].Value = false;
            else
            {
            // The decode target type is the current value's runtime type, or else a same-named
            // property's type; it is null when neither exists.
            Type restoredType = parameters[i].Value?.GetType()
                ?? command.GetType().GetProperty(names[i])?.PropertyType;
            parameters[i].Value = DiagnosticCommandValueCodec.Decode(
                inputs.Parameters[names[i]], restoredType, Resolve);
            }
        }
        System.Reflection.FieldInfo[] fields = Fields(registration);
        // Persisted fields must match the recorded keys exactly, the same as parameters.
        if (!fields.Select(DiagnosticCommandValueCodec.FieldKey).ToHashSet(StringComparer.Ordinal)
                .SetEquals(inputs.Fields.Keys))
            throw new InvalidDataException("Unknown or missing command fields.");
        foreach (System.Reflection.FieldInfo field in fields)
            field.SetValue(command, DiagnosticCommandValueCodec.Decode(
                inputs.Fields[DiagnosticCommandValueCodec.FieldKey(field)], field.FieldType, Resolve));
        // Selections are decoded by index in the order Capture wrote them.
        command.ExternalSelection = (ExternalSelectionsList)DiagnosticCommandValueCodec.Decode(
            inputs.Selections[0], typeof(ExternalSelectionsList), Resolve);
        command.ExternalSelection2 = (ExternalSelectionsList)DiagnosticCommandValueCodec.Decode(
            inputs.Selections[1], typeof(ExternalSelectionsList), Resolve);
        command.ExternalSelection3 = (ExternalSelectionsList)DiagnosticCommandValueCodec.Decode(
            inputs.Selections[2], typeof(ExternalSelectionsList), Resolve);
        if (inputs.PolygonSelection is not null)
        {
            // A polygon selection needs its mesh path to resolve to a VPGAMeshObject, or the
            // restore fails.
            VPGAMeshObject mesh = AssemblyObjectPath.Parse(inputs.PolygonSelectionPath)
                .Resolve(context) as VPGAMeshObject
                ?? throw new InvalidDataException("Missing mesh selection target.");
            DiagnosticPolygonCommands.RestoreSelection(mesh.MeshExec,
                inputs.PolygonSelection);
        }
        // Prepare runs after parameters, fields, selections and polygon selection are restored.
        // The flag is true only when the command was newly created here.
        registration.Prepare(command, existing is null);
        if (command is ConstructionPlaneContainerCmd planeCommand && primitive.ConstructionPlaneDomain is double[] domain)
        {
            // The domain must hold four finite values with min strictly below max on both axes.
            if (domain.Length != 4 || domain.Any(v => !double.IsFinite(v))
                || domain[0] >= domain[2] || domain[1] >= domain[3])
                throw new InvalidDataException("Invalid construction-plane display domain.");
            (planeCommand.ConstructionPlaneObject ?? new VPGAConstructionPlane(command, null,
                    new IwAxis2Placement(false))).UVDomainToDisplay
                = new IwExtent2d(new IwVector2d(domain[0], domain[1]), new IwVector2d(domain[2], domain[3]));
        }
        if (command is CreateVolumeClipperCmd restoredClipper)
            DiagnosticVolumeClipperScript.Restore(restoredClipper,
                inputs.Clipper, Resolve);
        // Geometry validity is applied last, following the recorded GeometryInvalid flag.
        if (inputs.GeometryInvalid) command.Invalidate(ValidationTypes.Geometry);
        else command.Validate(ValidationTypes.Geometry);
        return command;
    }
}
