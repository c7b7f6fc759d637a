/*
 * Records a file import as a JSON script event and later replays it against another document.
 * Begin snapshots the authored graph nodes, stores the command's files with SHA-256 hashes, STEP
 * selections and import flags, and returns a mutation whose callback lists the nodes that appeared
 * since the snapshot, plus any STEP options that SelectedStepOptions added in the meantime.
 * Prepare, registered with Replay under "ImportFile", remaps recorded paths and GUIDs into the
 * replay document before playback. Replay finds and hash-checks each source, rebuilds the command,
 * runs it through the Translate hook, and then stamps the recorded GUIDs, names and visibility
 * onto the nodes it created.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.StepFileReader;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Serializable mesh/STEP import invocation, selections and graph effects.</summary>
public static class DiagnosticImportJournal
{
    /// <summary>Runtime hook: runs a rebuilt import command with the recorded STEP options.</summary>
    public static Action<ImportObjectsCmd, StepOptions[]> Translate { get; set; }

    /// <summary>Optional runtime locator for a missing source file.</summary>
    public static Func<string, string> LocateMissingFile { get; set; }

    /// <summary>File substitutions for scripts, keyed by the recorded path.</summary>
    public static IDictionary<string, string> FileMappings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One recorded input file: its full path, its hex SHA-256, and, for STEP files, the chosen
    /// object ordinals and per-object face selections; Objects and Faces stay null when the command
    /// had no selection for the file.
    /// </summary>
    public sealed class Source
    {
        public string File { get; set; }
        public string Sha256 { get; set; }
        public int[] Objects { get; set; }
        public Dictionary<int, StepImportFaceSelection[]> Faces { get; set; }
    }

    public sealed class Inputs
    {
        /// <summary>
        /// Carried into the recorded Extension; Prepare rewrites PartPath here and clears it to
        /// null when no created node lies under it.
        /// </summary>
        public Source[] Sources { get; set; }
        public bool ImportAsRefMesh { get; set; }
        public bool BrepsNeedCleanup { get; set; }
        public bool MakeYAxisUp { get; set; }
        public bool MoveToFloor { get; set; }
        public WorldUpAxis UpDirection { get; set; }
        public bool IgnoreTexturesAndNormals { get; set; }
        public bool GammaCorrectColors { get; set; }
        /// <summary>
        /// Stored as the inverse of the legacy-history flag, and Replay passes the legacy flag back
        /// to ReplayHistory by negating it again.
        /// </summary>
        public bool UsePartHistory { get; set; }
        /// <summary>
        /// Null whenever legacy history is in use or there is no active part, which also makes
        /// TargetsPart false.
        /// </summary>
        public string PartPath { get; set; }
    }

    /// <summary>
    /// File holds the full path as recorded; Replay swaps it for the resolved path of the matching
    /// source before calling Translate.
    /// </summary>
    public sealed record StepOptions(string File, IwUnits Units, bool KeepAssemblyHierarchy);

    public sealed record Identity(string Path, string Type, string Name, bool Visible, Guid? DefinitionId);

    /// <summary>
    /// Written by the mutation callback after the import finishes, so Created holds only nodes
    /// absent from the snapshot taken in Begin.
    /// </summary>
    public sealed class Result
    {
        public StepOptions[] Options { get; set; } = Array.Empty<StepOptions>();
        public Identity[] Created { get; set; } = Array.Empty<Identity>();
    }

    /// <summary>
    /// Holds the STEP dialog decisions for each command under recording; the command is held
    /// weakly, and an entry exists only once Begin has run for that command.
    /// </summary>
    private static readonly ConditionalWeakTable<ImportObjectsCmd, List<StepOptions>> Choices = new();

    /// <summary>Install the replay binding for recorded imports.</summary>
    public static void Initialize() => DiagnosticOperationAdapters.Register("ImportFile", Replay, Prepare);

    /// <summary>
    /// Reads the whole file and returns uppercase hex, so comparisons against the recorded hash are
    /// made case-insensitively.
    /// </summary>
    private static string Hash(string file)
    {
        using FileStream stream = File.OpenRead(file);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static GraphNode[] Nodes(PlatformContext context) => context.GetChildrenRecursive<GraphNode>()
        .Where(DiagnosticObjectOperations.IsAuthoredNode)
        .ToArray();

    /// <summary>Capture one import and every resulting authored graph node.</summary>
    public static DiagnosticSessionRecorder.Mutation Begin(ImportObjectsCmd command)
    {
        DiagnosticSessionRecorder recorder = DiagnosticSessionRecorder.Current;
        if (recorder is null || recorder.InCommand)
            return null;
        // Registration happens here as well, so a recording made without an explicit Initialize
        // can still be replayed.
        Initialize();
        try
        {
            PlatformContext context = Global.OpenContext;
            // Snapshot of the authored nodes; the callback later treats any node outside this set
            // as created by the import.
            var before = Nodes(context).ToHashSet();
            // Removing first means a command that is recorded again starts with an empty options
            // list instead of appending to the old one.
            Choices.Remove(command);
            var choices = Choices.GetOrCreateValue(command);
            Source[] sources = command.FileNames.Select(file =>
            {
                string full = System.IO.Path.GetFullPath(file);
                StepImportSelection selection = null;
                // Selections are keyed by full path, so the lookup uses the normalized path and
                // not the name as the command holds it.
                command.StepSelections?.TryGetValue(full, out selection);
                return new Source
                {
                    File = full,
                    Sha256 = Hash(full),
                    Objects = selection?.Ordinals?.ToArray(),
                    Faces = selection?.Faces?.ToDictionary(pair => pair.Key, pair => pair.Value)
                };
            }).ToArray();
            var input = new Inputs
            {
                Sources = sources,
                ImportAsRefMesh = command.ImportAsRefMesh,
                BrepsNeedCleanup = command.BrepsNeedCleanup,
                MakeYAxisUp = command.MakeYAxisUp,
                MoveToFloor = command.MoveToFloor,
                UpDirection = command.EffectiveImportUpDirection,
                IgnoreTexturesAndNormals = command.IgnoreTexturesAndNormals,
                GammaCorrectColors = command.GammaCorrectColors,
                UsePartHistory = !AssemblyTraversal.UsesLegacyImportHistory,
                PartPath = AssemblyTraversal.UsesLegacyImportHistory || context.ActivePart == null ? null : AssemblyObjectPath.FromNode(context.ActivePart).ToString()
            };
            // The lambda runs later, when the recorder completes the mutation, so it reads choices
            // and the node set as they are after the import.
            return recorder.BeginExtension(context.GraphicObjContainer, "ImportFile",
                JsonSerializer.SerializeToElement(input), () =>
                {
                    var result = new Result
                    {
                        Options = choices.ToArray(),
                        Created = Nodes(context).Where(n => !before.Contains(n)).Select(n =>
                        {
                            string path = AssemblyObjectPath.FromNode(n).ToString();
                            string type = n.GetType().FullName;
                            string name = n.Name;
                            bool visible = n.IsNodeVisible;
                            Guid? definition = n is VPGAAssemblyObject o ? o.DefinitionId : null;
                            return new Identity(path, type, name, visible, definition);
                        }).ToArray()
                    };
                    return JsonSerializer.SerializeToElement(result);
                });
        }
        catch (Exception ex)
        {
            // Any failure during capture, such as an unreadable file while hashing, marks the
            // import as unsupported instead of stopping the import itself.
            recorder.Unsupported("Import recording: " + ex);
            return null;
        }
    }

    /// <summary>Record a STEP-specific dialog decision for the matching import command.</summary>
    public static void SelectedStepOptions(ImportObjectsCmd command, string file, IwUnits units, bool hierarchy)
    {
        // Decisions for commands that Begin never saw, or null commands, are dropped without
        // effect.
        if (command is not null && Choices.TryGetValue(command, out var choices))
            choices.Add(new StepOptions(System.IO.Path.GetFullPath(file), units, hierarchy));
    }

    /// <summary>
    /// A missing element and a JSON null both end in the same InvalidDataException.
    /// </summary>
    private static T Data<T>(JsonElement? data) where T : class =>
        (data.HasValue ? JsonSerializer.Deserialize<T>(data.Value) : null)
        ?? throw new InvalidDataException("Missing import script data.");

    /// <summary>
    /// The trailing slash stops a sibling that only shares a prefix from matching: with PartPath
    /// "p", a node at "p/x" counts but one at "px/y" does not.
    /// </summary>
    private static bool TargetsPart(Inputs input, Result output) => input.PartPath != null &&
        output.Created.Any(node => node.Path.StartsWith(input.PartPath + "/", StringComparison.Ordinal));

    /// <summary>
    /// Rejects empty, null or blank-file source lists, and lists that mix STEP and other
    /// extensions: .step with .stp passes, while .stp with .obj throws.
    /// </summary>
    private static void ValidateSources(Inputs input)
    {
        if (input.Sources == null || input.Sources.Length == 0 || input.Sources.Any(source => string.IsNullOrWhiteSpace(source?.File)))
            throw new InvalidDataException("Import script has no valid source files.");
        static bool IsStep(Source source) => System.IO.Path.GetExtension(source.File).Equals(".step", StringComparison.OrdinalIgnoreCase)
            || System.IO.Path.GetExtension(source.File).Equals(".stp", StringComparison.OrdinalIgnoreCase);
        if (input.Sources.Any(IsStep) && !input.Sources.All(IsStep))
            throw new InvalidDataException("An import command cannot mix STEP and non-STEP files. Split the script into separate import commands.");
    }

    private static void Prepare(DiagnosticSessionEvent entry, DiagnosticReplayMapping map)
    {
        // Validation runs before any mapping, so a malformed entry fails before map receives new
        // identities.
        ValidateSources(Data<Inputs>(entry.Extension));
        DiagnosticDocumentRoots.Map(entry, map);
        Result result = Data<Result>(entry.ExtensionResult);
        // The assembly definition container is dropped from the rewritten result, so it is neither
        // given a new identity nor listed as known.
        result.Created = result.Created.Where(i => i.Type != typeof(VPGAAssemblyDefinitionContainer).FullName).ToArray();
        entry.ObjectPath = map.MapPath(entry.ObjectPath);
        map.RequirePath(entry.ObjectPath, null);
        // Deserialized a second time so this copy can be edited and written back once PartPath is
        // settled.
        Inputs input = Data<Inputs>(entry.Extension);
        if (TargetsPart(input, result))
        {
            // The part path is mapped and required to be a PartHistoryContainer only when some
            // recorded node was created beneath it; otherwise it is cleared so Replay does not
            // switch the active part.
            input.PartPath = map.MapPath(input.PartPath);
            map.RequirePath(input.PartPath, typeof(PartHistoryContainer).FullName);
        }
        else
        {
            input.PartPath = null;
        }
        entry.Extension = JsonSerializer.SerializeToElement(input);
        // Each created node's own GUID is the last step of its path; it must be declared new
        // before MapPath runs, or the rewritten paths could not resolve it.
        foreach (Identity item in result.Created)
            map.NewIdentity(AssemblyObjectPath.Parse(item.Path).Steps.Last());
        // Several created objects can share one definition, so ids are made distinct, and empty
        // GUIDs are skipped in both this loop and the rewrite below.
        foreach (Guid id in result.Created.Where(i => i.DefinitionId is not null && i.DefinitionId != Guid.Empty)
                     .Select(i => i.DefinitionId!.Value).Distinct())
            map.NewIdentity(id);
        result.Created = result.Created.Select(i => i with
        {
            Path = map.MapPath(i.Path),
            DefinitionId = i.DefinitionId is Guid id && id != Guid.Empty ? map.MapId(id) : i.DefinitionId
        }).ToArray();
        foreach (Identity i in result.Created)
            map.AddKnown(i.Path, i.Type);
        entry.ExtensionResult = JsonSerializer.SerializeToElement(result);
    }

    /// <summary>Resolve the session source path before relying on hash matching.</summary>
    public static string ResolveFile(Source source)
    {
        string file = source.File;
        if (!File.Exists(file) && FileMappings.TryGetValue(file, out string mapped))
            file = mapped;
        if (!File.Exists(file))
        {
            string mapFile = Environment.GetEnvironmentVariable("POWERSURFACING_SCRIPT_FILE_MAP");
            if (!string.IsNullOrWhiteSpace(mapFile))
            {
                // The map file is read again on each call, and its key lookup ignores case, like
                // FileMappings.
                var mappings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(mapFile));
                if (mappings?.FirstOrDefault(pair => string.Equals(pair.Key, source.File, StringComparison.OrdinalIgnoreCase)) is { Value: { } value } &&
                    !string.IsNullOrWhiteSpace(value))
                    file = value;
            }
        }
        if (!File.Exists(file))
            file = LocateMissingFile?.Invoke(source.File);
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            throw new FileNotFoundException("Locate the imported source file or supply POWERSURFACING_SCRIPT_FILE_MAP (JSON original-path to new-path map).", source.File);
        if (!string.Equals(Hash(file), source.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The selected import source differs from the recorded file: " + file);
        return System.IO.Path.GetFullPath(file);
    }

    private static void Replay(PlatformContext context, DiagnosticSessionEvent entry)
    {
        Inputs input = Data<Inputs>(entry.Extension);
        Result output = Data<Result>(entry.ExtensionResult);
        ValidateSources(input);
        Action<ImportObjectsCmd, StepOptions[]> translate = Translate
            ?? throw new NotSupportedException("Import replay adapter is not installed.");
        // Every source is resolved before the graph is touched, so a missing or changed file
        // aborts the replay without partial effects.
        var sources = input.Sources.Select(s => (Source: s, File: ResolveFile(s))).ToArray();
        Identity rootIdentity = output.Created.FirstOrDefault(i =>
            i.Type == typeof(VPGAAssemblyDefinitionContainer).FullName);
        // The recorded definitions root is adopted only when the entry has none yet; it is then
        // removed from Created because EnsureAssemblyDefinitions supplies it and it must not count
        // toward the node total.
        if (rootIdentity is not null && entry.AssemblyDefinitionsRootId == Guid.Empty)
            entry.AssemblyDefinitionsRootId = AssemblyObjectPath.Parse(rootIdentity.Path).Steps.Last();
        output.Created = output.Created.Where(i => i.Type != typeof(VPGAAssemblyDefinitionContainer).FullName).ToArray();
        DiagnosticDocumentRoots.EnsureAssemblyDefinitions(context, entry);
        var before = Nodes(context).ToHashSet();
        using var files = new IwTArray<string>();
        foreach (var source in sources)
            files.Add(source.File);
        using var command = new ImportObjectsCmd(null, files, input.ImportAsRefMesh, input.BrepsNeedCleanup,
            input.MakeYAxisUp, input.MoveToFloor, input.IgnoreTexturesAndNormals, input.GammaCorrectColors)
        {
            ImportUpDirection = input.UpDirection,
            StepSelections = new Dictionary<string, StepImportSelection>()
        };
        // A STEP selection is rebuilt only where the recording had ordinals or a non-empty face
        // map, and it is keyed by the resolved path, which is the path the command now imports.
        foreach (var source in sources.Where(s => s.Source.Objects != null || s.Source.Faces?.Count > 0))
            command.StepSelections[source.File] = new StepImportSelection(new StepFileParser().ParseStepFile(source.File, false), source.Source.Objects)
            {
                Faces = source.Source.Faces ?? new Dictionary<int, StepImportFaceSelection[]>()
            };
        context.UpDirection = input.UpDirection;
        if (TargetsPart(input, output))
            context.ActivePart = AssemblyObjectPath.Parse(input.PartPath).Resolve(context) as PartHistoryContainer
                ?? throw new InvalidDataException("The import's part history no longer exists.");
        using (AssemblyTraversal.ReplayHistory(!input.UsePartHistory))
        {
            // Options keep their recorded order; First throws if an option names a file that is
            // not among the sources.
            translate(command, output.Options.Select(o => o with
            {
                File = sources.First(s => s.Source.File == o.File).File
            }).ToArray());
            command.RemoveAllOutputs();
            context.GraphicObjContainer.ConsolidateRollbacksAtEnd(input.UsePartHistory ? context.ActivePart : null);
            GraphNode[] created = Nodes(context).Where(n => !before.Contains(n)).ToArray();
            // A differing count means the import produced another graph shape, so replay stops
            // before any identities are assigned.
            if (created.Length != output.Created.Length)
                throw new InvalidDataException($"Import created {created.Length} graph nodes; recorded {output.Created.Length}.");
            var remaining = created.ToList();
            // Shallower paths come first, so a parent already carries its recorded GUID when its
            // children's parent paths are compared; for example, "a" is matched before "a/b".
            foreach (Identity identity in output.Created.OrderBy(i => AssemblyObjectPath.Parse(i.Path).Steps.Count))
            {
                AssemblyObjectPath path = AssemblyObjectPath.Parse(identity.Path);
                string parentPath = string.Join("/", path.Steps.SkipLast(1).Select(id => id.ToString("N")));
                var candidates = remaining.Where(node => node.GetType().FullName == identity.Type &&
                    AssemblyObjectPath.FromNode(node.Parent).ToString() == parentPath).ToArray();
                // Candidates must share both the type and the parent; an equal name is preferred,
                // otherwise the first candidate is taken, and removing each match means no node is
                // assigned twice.
                GraphNode matching = candidates.FirstOrDefault(n => n.Name == identity.Name) ?? candidates.FirstOrDefault()
                    ?? throw new InvalidDataException("Import graph branch differs: " + identity.Path);
                matching.UniqueGUID = path.Steps.Last();
                matching.Name = identity.Name;
                matching.IsNodeVisible = identity.Visible;
                if (matching is VPGAAssemblyObject referenced && identity.DefinitionId is Guid definition)
                    referenced.DefinitionId = definition;
                remaining.Remove(matching);
            }
        }
    }
}
