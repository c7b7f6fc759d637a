/*
 * Records assembly graph edits during a diagnostic session and replays them later. Begin snapshots
 * every authored node before an edit and hands the recorder a callback that diffs the graph
 * afterwards into a Result. Before replay, Prepare rewrites the recorded paths and ids through the
 * replay mapping. Replay then re-runs the action, gives newly created nodes their recorded GUIDs,
 * and restores names, visibility and definition ids. Both handlers are registered under
 * "AssemblyEdit", the same key Begin records with.
 */
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// Serializes assembly hierarchy/script edits as replayable object operations.
/// The assembly layer still owns the actual graph mutation.
/// </summary>
public static class DiagnosticObjectOperations
{
    /// <summary>
    /// Runs at module load, but Begin also calls Initialize, so registration repeats on every
    /// recorded edit.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    public static void Initialize()
    {
        DiagnosticOperationAdapters.Register("AssemblyEdit", Replay, Prepare);
        DiagnosticImportJournal.Initialize();
    }

    /// <summary>
    /// JSON payload stored as the event's Extension; Selected and Destination hold
    /// AssemblyObjectPath strings, and Action is an AssemblyEditOperation name or "Undo"/"Redo".
    /// </summary>
    public sealed class Inputs
    {
        public string? Action { get; set; }
        public string[] Selected { get; set; } = [];
        public string? Destination { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>
    /// JSON payload stored as the event's ExtensionResult, filled by Begin's completion callback.
    /// </summary>
    public sealed class Result
    {
        public string[] Before { get; set; } = [];
        public Identity[] After { get; set; } = [];
        public Guid[] CreatedDefinitions { get; set; } = [];
    }

    public sealed record Identity(
        string Path,
        string Type,
        bool Created,
        string Name,
        bool Visible,
        Guid? DefinitionId);

    /// <summary>
    /// Spans both the scene container and the assembly definitions; callers build dictionaries and
    /// sets keyed by node instance from this array.
    /// </summary>
    private static GraphNode[] Nodes(PlatformContext context) =>
        context.GraphicObjContainer.GetChildrenRecursive<GraphNode>()
        .Concat(context.AssemblyDefinitions.GetChildrenRecursive<GraphNode>())
        .Where(IsAuthoredNode)
        .ToArray();

    internal static bool IsAuthoredNode(GraphNode node)
    {
        // Walks from the node up through every ancestor, so a node lying anywhere beneath a
        // rollback command, temporary brep or executive is excluded as well.
        for (var n = node; n is not null; n = n.Parent)
        {
            if (n is RollbackCommand or VPGATemporaryBrepObject or AbstractExecutive)
                return false;
        }
        return true;
    }

    public static DiagnosticSessionRecorder.Mutation? Begin(
        PlatformContext context,
        string action,
        IEnumerable<GraphNode>? selected = null,
        GraphNode? destination = null,
        string? name = null)
    {
        var recorder = DiagnosticSessionRecorder.Current;
        // With no active recorder, or while a command is already recording, nothing is captured
        // and callers get null.
        if (recorder is null || recorder.InCommand)
            return null;
        Initialize();
        // Keyed by node instance rather than path, so a node that moves is still matched to its
        // earlier identity.
        var before = Nodes(context).ToDictionary(n => n, n => CaptureIdentity(n));

        return recorder.BeginExtension(
            context.GraphicObjContainer,
            "AssemblyEdit",
            JsonSerializer.SerializeToElement(new Inputs
            {
                Action = action,
                Selected = (selected ?? []).Select(n => AssemblyObjectPath.FromNode(n).ToString()).ToArray(),
                Destination = AssemblyObjectPath.FromNode(destination ?? context.GraphicObjContainer).ToString(),
                Name = name
            }),
            () =>
            {
                // Created is true only for nodes absent from the earlier snapshot.
                var after = Nodes(context).ToDictionary(n => n, n => CaptureIdentity(n, !before.ContainsKey(n)));
                // Before takes the old path of each node that vanished or changed path, and After
                // takes each identity that is new or differs in any field. A renamed node appears
                // only in After; a moved node appears in both. CreatedDefinitions drops
                // Guid.Empty, then removes any id already present before.
                return JsonSerializer.SerializeToElement(new Result
                {
                    Before = before.Where(pair => !after.TryGetValue(pair.Key, out var current) || current.Path != pair.Value.Path)
                        .Select(pair => pair.Value.Path).ToArray(),
                    After = after.Where(pair => !before.TryGetValue(pair.Key, out var old) || old != pair.Value)
                        .Select(pair => pair.Value).ToArray(),
                    CreatedDefinitions = after.Values
                        .Where(i => i.DefinitionId is { } id && id != Guid.Empty)
                        .Select(i => i.DefinitionId!.Value)
                        .Except(before.Values.Where(i => i.DefinitionId is not null).Select(i => i.DefinitionId!.Value))
                        .ToArray(),
                });
            }
        );
    }

    /// <summary>
    /// Throws when the element is absent or deserializes to null.
    /// </summary>
    private static T Data<T>(JsonElement? value) where T : class =>
        (value.HasValue
            ? JsonSerializer.Deserialize<T>(value.Value)
            : null)
        ?? throw new InvalidDataException("Missing assembly script data.");

    /// <summary>
    /// Order matters: created ids are registered before MapId and MapPath run, so they get fresh
    /// mappings. Old paths are removed from the known set before the new ones are added, so a moved
    /// node ends up known only at its new path.
    /// </summary>
    private static void Prepare(DiagnosticSessionEvent entry, DiagnosticReplayMapping map)
    {
        DiagnosticDocumentRoots.Map(entry, map);
        var inputs = Data<Inputs>(entry.Extension);
        var result = Data<Result>(entry.ExtensionResult);
        entry.ObjectPath = map.MapPath(entry.ObjectPath);
        map.RequirePath(entry.ObjectPath);
        inputs.Selected = inputs.Selected.Select(map.MapPath).ToArray();
        foreach (var path in inputs.Selected)
            map.RequirePath(path);
        inputs.Destination = map.MapPath(inputs.Destination);
        map.RequirePath(inputs.Destination);
        foreach (var identity in result.After.Where(i => i.Created))
        {
            // The last path step is the node's own id.
            var id = AssemblyObjectPath.Parse(identity.Path).Steps.Last();
            if (!map.Identities.ContainsKey(id))
                map.NewIdentity(id);
        }
        foreach (var definition in result.CreatedDefinitions)
        {
            if (!map.Identities.ContainsKey(definition))
                map.NewIdentity(definition);
        }

        result.CreatedDefinitions = [..result.CreatedDefinitions.Select(map.MapId)];
        foreach (var path in result.Before)
            map.RemoveKnown(map.MapPath(path));
        result.Before = result.Before.Select(map.MapPath).ToArray();
        result.After = result.After.Select(i => i with
        {
            Path = map.MapPath(i.Path),
            DefinitionId = i.DefinitionId is { } id ? map.MapId(id) : null
        }).ToArray();
        foreach (var identity in result.After)
            map.AddKnown(identity.Path, identity.Type);
        entry.Extension = JsonSerializer.SerializeToElement(inputs);
        entry.ExtensionResult = JsonSerializer.SerializeToElement(result);
    }

    private static void Replay(PlatformContext context, DiagnosticSessionEvent entry)
    {
        var inputs = Data<Inputs>(entry.Extension);
        var result = Data<Result>(entry.ExtensionResult);
        DiagnosticDocumentRoots.EnsureAssemblyDefinitions(context, entry);
        // Snapshot used to tell which nodes the replayed action creates.
        var before = Nodes(context).ToHashSet();

        if (inputs.Action == "Undo") context.AssemblyEdits.Undo();
        else if (inputs.Action == "Redo") context.AssemblyEdits.Redo();
        else
        {
            // IsDefined rejects numeric strings that parse to an undefined value, for example
            // "999".
            if (!Enum.TryParse<AssemblyEditOperation>(inputs.Action, out var action) || !Enum.IsDefined(action))
                throw new InvalidDataException("Invalid assembly operation.");
            AssemblyEditing.Execute(context, action,
                inputs.Selected.Select(path => AssemblyObjectPath.Parse(path).Resolve(context) ?? throw new InvalidDataException("Missing assembly input: " + path)),
                AssemblyObjectPath.Parse(inputs.Destination!).Resolve(context) ?? throw new InvalidDataException("Missing assembly input: " + inputs.Destination),
                inputs.Name);
        }

        var created = Nodes(context).Where(n => !before.Contains(n)).ToArray();
        var expected = result.After.Where(i => i.Created).ToArray();
        // Matching below assumes a one-to-one pairing, so any difference in count aborts the
        // replay.
        if (created.Length != expected.Length)
            throw new InvalidDataException("Assembly operation created a different number of graph nodes.");
        var remaining = created.ToList();
        // Shallow paths go first, so a created parent receives its recorded GUID before its
        // children are matched by parent path.
        foreach (var identity in expected.OrderBy(i => AssemblyObjectPath.Parse(i.Path).Steps.Count))
        {
            var path = AssemblyObjectPath.Parse(identity.Path);
            // This string is compared with FromNode's ToString output, so the two formats must
            // agree.
            var parentPath = string.Join("/", path.Steps.SkipLast(1).Select(id => id.ToString("N")));
            // Picks the first unclaimed node with the same type and parent. Among same-type
            // siblings, the enumeration order of Nodes decides which recorded GUID each one
            // receives.
            var matching = remaining.FirstOrDefault(node => node.GetType().FullName == identity.Type &&
                AssemblyObjectPath.FromNode(node.Parent).ToString() == parentPath)
                           ?? throw new InvalidDataException("Assembly operation created a different graph branch: " + identity.Path);
            matching.UniqueGUID = path.Steps.Last();
            remaining.Remove(matching);
        }
        // Applies the recorded state to every changed node, not only to created ones.
        foreach (var identity in result.After)
        {
            var node = AssemblyObjectPath.Parse(identity.Path).Resolve(context)
                       ?? throw new InvalidDataException("Missing assembly output " + identity.Type + " (" +
                           identity.Name + "; created=" + identity.Created + "; action=" +
                           inputs.Action + "): " + identity.Path);
            if (node.GetType().FullName != identity.Type)
                throw new InvalidDataException("Assembly graph differs after replay.");
            node.Name = identity.Name;
            node.IsNodeVisible = identity.Visible;
            if (node is VPGAAssemblyObject assembly && identity.DefinitionId is { } id)
                assembly.DefinitionId = id;
        }
    }

    /// <summary>
    /// Reads path, runtime type name, name, visibility and, for assembly objects, the definition
    /// id.
    /// </summary>
    internal static Identity CaptureIdentity(GraphNode n, bool created = false)=>
        new(AssemblyObjectPath.FromNode(n).ToString(), n.GetType().FullName!, created, n.Name, n.IsNodeVisible,
            (n as VPGAAssemblyObject)?.DefinitionId);
}
