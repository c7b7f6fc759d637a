/*
 * Routes named presentation operations, given as JSON arguments, to document, view, material, HDRI
 * and render handlers, and runs the long ones as tracked background jobs. Job-starting handlers
 * validate arguments synchronously, then pass a work delegate to StartJob, which registers an
 * McpJob, posts the work through the schedule delegate (the UI dispatcher by default) and returns
 * a status snapshot at once. Clients then poll, cancel or fetch images by job id from the shared
 * jobs dictionary. Only one job runs at a time, and Dispose blocks new operations and cancels all
 * jobs.
 */
using System.Text.Json;
using Avalonia.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using PowerSurfacing.Automation;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Presentation operations requiring the UI thread or long-running work.
/// </summary>
public sealed class McpPresentationService : IDisposable
{
    /// <summary>
    /// Supported render settings.
    /// </summary>
    public static readonly McpParameter[] RenderFields = new[]
    {
        McpParameter.Choice("RenderEngineId", "CYCLES_DIRECT", "LUXCORE_HEADLESS", "CYCLES", "BLENDER_EEVEE_NEXT"),
        McpParameter.Choice("CyclesDirectDevice", "CPU", "CUDA", "OPTIX", "METAL"),
        McpParameter.Enum<BlenderRenderQuality>("Quality"),
        McpParameter.Enum<RenderCapturePreset>("CapturePreset"),
        McpParameter.Enum<BlenderResolutionMode>("ResolutionMode"),
        McpParameter.Integer("Width", 64, 8192),
        McpParameter.Integer("Height", 64, 8192),
        McpParameter.Choice("BackgroundMode", "Hdri", "SolidColor", "VerticalGradient", "Transparent"),
        McpParameter.Number("BackgroundRed", 0, 1), McpParameter.Number("BackgroundGreen", 0, 1),
        McpParameter.Number("BackgroundBlue", 0, 1),
        McpParameter.Number("ExposurePercent", 0, 300), McpParameter.Number("HdriDiffusePercentile", 0, 100),
        McpParameter.Integer("CyclesDiffuseBounces", 0, 12),
        McpParameter.Enum<BlenderViewTransform>("ViewTransform"), McpParameter.Enum<BlenderAgxLook>("AgxLook"),
        McpParameter.Boolean("GroundPlaneEnabled"), McpParameter.Boolean("ContactOcclusionEnabled"),
        McpParameter.Boolean("AmbientOcclusionOnly"),
        McpParameter.Number("ContactOcclusionStrength", 0, 3),
        McpParameter.Number("ContactOcclusionDistancePercent", .1, 25),
        McpParameter.Number("GroundReflectivity", 0, 1),
        new("AmbientOcclusionSamplesPercent", "integer", 0, 100, new[] { "0", "25", "50", "100" }),
        new("GroundShadowSamplesPercent", "integer", 0, 100, new[] { "0", "25", "50", "100" }),
        new("GroundReflectionSamplesPercent", "integer", 0, 100, new[] { "0", "25", "50", "100" }),
    };

    /// <summary>Handler for animation presentation operations.</summary>
    public Func<string, JsonElement, Func<bool>, object?>? AnimationRendering { get; set; }

    /// <summary>
    /// Every job started in this session, keyed by its id with exact, case-sensitive matching;
    /// entries are never removed, so finished jobs stay queryable and count toward the 32-job
    /// limit.
    /// </summary>
    private readonly Dictionary<string, McpJob> jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Notification raised after imports and settings changes that alter the document; it is
    /// invoked even when an import fails.
    /// </summary>
    private readonly Action changed;
    /// <summary>
    /// Produces the image file path for a render; it receives the private settings copy, a progress
    /// callback and the job's cancellation token.
    /// </summary>
    private readonly Func<BlenderRenderSettings, Action<int, string>, CancellationToken, Task<string>> renderer;
    /// <summary>
    /// Runs a job body; the public constructor posts it to the Avalonia UI thread, so job work and
    /// the document access inside it happen there.
    /// </summary>
    private readonly Action<Action> schedule;
    /// <summary>
    /// Set once by Dispose; Execute refuses new operations and queued jobs fail their start check
    /// once it is true.
    /// </summary>
    private bool disposed;

    /// <summary>True while any long-running document, image, animation, or render output job is active.</summary>
    public bool IsBusy => jobs.Values.Any(j => j.Active);

    /// <summary>True while work that can change the active document graph is active.</summary>
    public bool IsDocumentBusy => jobs.Values.Any(
        j => j.Active && j.Kind is "cad_import" or "animation_render");

    /// <summary>Create a service dispatching changes and jobs into the supplied document host.</summary>
    public McpPresentationService(Action changed) : this(
        changed,
        Render,
        action => Dispatcher.UIThread.Post(action))
    {
    }

    /// <summary>
    /// Lets code in this assembly substitute the renderer and the scheduler, for example to run job
    /// bodies inline instead of posting to the UI dispatcher.
    /// </summary>
    internal McpPresentationService(
        Action changed,
        Func<BlenderRenderSettings, Action<int, string>, CancellationToken, Task<string>> renderer,
        Action<Action> schedule)
    {
        this.changed = changed;
        this.renderer = renderer;
        this.schedule = schedule;
    }
    /// <summary>Invoke one presentation operation.</summary>
    public object Execute(string operation, JsonElement args, Func<bool> stillCurrent)
    {
        // After disposal no operation is dispatched, including read-only ones such as
        // get_job_status.
        if (disposed)
        {
            throw new InvalidOperationException("Presentation bridge has stopped.");
        }
        // Handlers that start jobs return a snapshot immediately; the remaining handlers complete
        // synchronously and return their result object directly.
        return operation switch
        {
            "close_document" => McpDocumentService.Close(args),
            "import_cad" => ImportCad(args, stillCurrent),
            "get_import_options" => McpImportCatalog.Describe(),
            "import_model" => ImportModel(args, stillCurrent),
            "import_solidworks" => ImportModel(args, stillCurrent, solidWorks: true),
            "list_materials" => ListMaterials(args),
            "import_material" => ImportMaterial(args, stillCurrent),
            "assign_material" => AssignMaterial(args),
            "get_viewport" => McpViewService.GetViewport(),
            "set_viewport" => McpViewService.SetViewport(Object(args, "parameters")),
            "get_vulkan_settings" => McpViewService.GetVulkan(),
            "set_vulkan_settings" => McpViewService.SetVulkan(Object(args, "parameters")),
            "get_hdri_settings" => McpViewService.GetHdri(),
            "set_hdri_settings" => McpViewService.SetHdri(
                Object(args, "parameters"),
                OptionalObject(args, "groundProjection"),
                args.TryGetProperty("resetGroundToScene", out JsonElement reset) && reset.GetBoolean()),
            "import_hdri" => ImportHdri(args, stillCurrent),
            "get_render_settings" => RenderSettings(),
            "set_render_settings" => SetRenderSettings(args),
            "start_render" => StartRender(args, stillCurrent),
            "get_job_status" => Job(args).Snapshot(),
            "cancel_job" => Cancel(args),
            "get_render_image" => Image(args),
            _ when BridgeOperations.IsAnimationPresentation(operation) =>
                AnimationRendering?.Invoke(operation, args, stillCurrent)
                    ?? throw new InvalidOperationException("Animation rendering is unavailable in this host."),
            _ => throw new ArgumentException("Unknown presentation operation."),
        };
    }

    /// <summary>Create and immediately return one asynchronous animation-output job.</summary>
    public object StartAnimationJob(
        string kind, Func<bool> stillCurrent,
        Func<Action<int, string>, CancellationToken, Task<object>> work)
    {
        // The job is tied to the document open at start time; if none is open, the null-forgiving
        // access throws before any job is registered.
        return StartJob(kind, Global.OpenContext!.UniqueGUID, stillCurrent, async job =>
        {
            // Progress reports from the animation work go straight to the job, so clients polling
            // status see them while the work runs.
            object output = await work(job.Progress, job.Cancellation.Token);
            // A cancel that arrives after the work returns still ends the job as cancelled rather
            // than completed, and its output is discarded.
            job.Cancellation.Token.ThrowIfCancellationRequested();
            job.Finish("completed", "Animation output complete", output);
        });
    }

    /// <summary>
    /// Shared entry for every long-running operation; it enforces the one-active-job and
    /// 32-retained-jobs limits, registers the job before scheduling it, and maps every outcome of
    /// the work onto the job's final state.
    /// </summary>
    private object StartJob(
        string kind, Guid documentId, Func<bool> stillCurrent,
        Func<McpJob, Task> work)
    {
        // IsBusy spans all job kinds, so a material import blocks a render and vice versa; callers
        // must wait or cancel the active job first.
        if (IsBusy)
        {
            throw new InvalidOperationException("Another bridge job is active. Wait or cancel it first.");
        }
        // Completed, failed and cancelled jobs still count, so the 33rd start in a session is
        // refused even when nothing is running.
        if (jobs.Count >= 32)
        {
            throw new InvalidOperationException(
                "This session has 32 retained jobs. Restart the bridge before starting more.");
        }
        // The job is added before scheduling so a snapshot or a cancel_job request can find it
        // before its body has begun.
        McpJob job = new(kind, documentId);
        jobs.Add(job.Id, job);
        schedule(async () =>
        {
            try
            {
                // A job cancelled while still queued finishes as cancelled without running any of
                // its work.
                job.Cancellation.Token.ThrowIfCancellationRequested();
                // The document may have changed or the service may have been disposed between
                // submission and the dispatcher running this body; stillCurrent is re-evaluated
                // here rather than at submission time.
                if (disposed || !stillCurrent())
                {
                    throw new InvalidOperationException("Document context changed before this job started. Refresh and submit again.");
                }
                // Progress starts at zero only once the preconditions pass, so a status that is
                // still queued differs from one that is running.
                job.Progress(0, "Starting");
                // Work is expected to call job.Finish itself on success; exceptions it throws are
                // turned into cancelled or failed states below.
                await work(job);
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException, including one thrown by a renderer honouring the
                // token, becomes the cancelled state.
                job.Finish("cancelled", "Cancelled");
            }
            catch (Exception error)
            {
                // Only the exception message reaches the client, as the job's status text.
                job.Finish("failed", error.Message);
            }
            finally
            {
                // The cancellation source is released when the body ends, so it is not used after
                // this point.
                job.Cancellation.Dispose();
            }
        });
        // The snapshot is taken before the scheduled body runs, so it normally shows the freshly
        // created job rather than any progress.
        return job.Snapshot();
    }

    /// <summary>
    /// Starts a CAD import as a cad_import job, which also makes IsDocumentBusy true while it runs.
    /// </summary>
    private object ImportCad(JsonElement args, Func<bool> stillCurrent)
    {
        // Preparing the import happens before the job exists, so invalid arguments throw straight
        // back to the caller and no job slot is used.
        Func<McpJob, Task> work = McpDocumentService.PrepareImport(args);
        return StartJob("cad_import", Global.OpenContext!.UniqueGUID, stillCurrent, async job =>
        {
            try
            {
                await work(job);
            }
            finally
            {
                // The document may have been partly changed even when the import fails or is
                // cancelled, so listeners are notified in every case.
                changed?.Invoke();
            }
        });
    }

    /// <summary>
    /// Generic and SolidWorks imports share the cad_import kind and differ only in which service
    /// prepares the work delegate.
    /// </summary>
    private object ImportModel(JsonElement args, Func<bool> stillCurrent, bool solidWorks = false)
    {
        // As with CAD import, preparation errors surface synchronously before any job is
        // registered.
        Func<McpJob, Task> work = solidWorks
            ? McpSolidworksImportService.Prepare(args)
            : McpImportService.Prepare(args);
        return StartJob("cad_import", Global.OpenContext!.UniqueGUID, stillCurrent,
            async job =>
            {
                try
                {
                    await work(job);
                }
                finally
                {
                    // Listeners are notified whether the import succeeded, failed or was
                    // cancelled.
                    changed?.Invoke();
                }
            });
    }
    /// <summary>
    /// Resolves the jobId argument against this session's jobs only; a missing, non-string or blank
    /// id is rejected by Text before the lookup.
    /// </summary>
    private McpJob Job(JsonElement args)
    {
        return jobs.TryGetValue(Text(args, "jobId"), out McpJob? job)
            ? job
            : throw new ArgumentException("Unknown job in this bridge session.");
    }

    /// <summary>
    /// Returns one page of the open document's materials together with the import formats and the
    /// MDL conversion caveats.
    /// </summary>
    private static object ListMaterials(JsonElement args)
    {
        // Defaults are offset 0 and limit 100; a non-integer offset or limit makes GetInt32 throw.
        int offset = args.TryGetProperty("offset", out JsonElement o) ? o.GetInt32() : 0;
        int limit = args.TryGetProperty("limit", out JsonElement l) ? l.GetInt32() : 100;
        // Offset has no upper bound; an offset past the end simply yields an empty page with no
        // next offset.
        if (offset < 0 || limit is < 1 or > 250)
        {
            throw new ArgumentException("Invalid material page; limit is 1..250.");
        }
        // A missing document or material container is reported as an error rather than as an empty
        // list.
        IwTArray<IwMaterial> source = Global.OpenContext?.MaterialContainer?.GetAllMaterials()
            ?? throw new InvalidOperationException("No document material library is available.");
        // Null and disposed materials are filtered before skipping, so offsets count only live
        // materials, and one extra item is taken to learn whether another page exists.
        IwMaterial[] page = source.Where(m => m is not null && !m.IsDisposed).Skip(offset).Take(limit + 1).ToArray();
        // Example: 150 live materials, offset 0, limit 100: page holds 101 items, 100 are returned
        // and nextOffset is 100; with exactly 100 materials nextOffset is null.
        object[] materials = page.Take(limit).Select(MaterialInfo).ToArray();
        return new
        {
            materials,
            nextOffset = page.Length > limit ? offset + limit : (int?)null,
            supportedImportExtensions = new[] { ".psmat", ".mdl" },
            importWarning =
                "MDL is converted to a PBR approximation, not an exact copy of the original shader. " +
                "Procedural maps are baked over UV 0-1. View-dependent flakes/iridescence, emission, " +
                "displacement and volume scattering are not fully reproduced. Transmissive materials use " +
                "solid glass; review Thin Glass if appropriate. Baked maps remain in the MDL Imports folder " +
                "beside your saved materials. Source MDL files are not changed.",
        };
    }

    /// <summary>
    /// Finds a graph node by the full GUID path a client supplied and verifies that the path is
    /// exactly the node's ancestry in the open document.
    /// </summary>
    private static GraphNode ResolveOccurrence(JsonElement args)
    {
        // The path must be a JSON array of 1 to 128 entries, root first, target last.
        if (!args.TryGetProperty("objectPath", out JsonElement path) || path.ValueKind != JsonValueKind.Array ||
            path.GetArrayLength() is < 1 or > 128)
        {
            throw new ArgumentException("objectPath must be the complete GUID array from list_objects.");
        }
        // Every entry must be a string that parses as a GUID; one bad entry rejects the whole
        // path.
        Guid[] chain = path.EnumerateArray().Select(v =>
                v.ValueKind == JsonValueKind.String && Guid.TryParse(v.GetString(), out Guid id)
                    ? id : throw new ArgumentException("objectPath contains an invalid GUID."))
            .ToArray();
        PlatformContext context = Global.OpenContext ?? throw new InvalidOperationException("No document.");
        // Only the last GUID locates the node; the earlier entries are checked against its parents
        // below.
        GraphNode target = context.GetChildByGuid(chain[^1])
            ?? throw new ArgumentException("The target occurrence no longer exists.");
        if (target.IsDisposed)
        {
            throw new ArgumentException("The target occurrence no longer exists.");
        }
        // Walks parent links from the target upward, recording each GUID and whether the
        // document's graphic object container is passed on the way.
        var observed = new List<Guid>();
        bool reached = false;
        // The walk stops after 129 nodes, so an ancestry deeper than the 128-entry maximum cannot
        // match and the loop cannot run forever.
        for (GraphNode? node = target; node is not null && observed.Count < 129; node = node.Parent)
        {
            observed.Add(node.UniqueGUID);
            reached |= ReferenceEquals(node, context.GraphicObjContainer);
        }
        // Reversal puts the observed chain into the same root-first order as the supplied path.
        // Example: target C with parent B and root A gives observed A, B, C, which must equal the
        // input exactly.
        observed.Reverse();
        // A path that skips an ancestor, lists an extra one or does not pass through the graphic
        // object container is rejected, even when its last GUID is valid.
        if (!reached || !observed.SequenceEqual(chain))
        {
            throw new ArgumentException("The occurrence path does not match this document.");
        }
        return target;
    }
    /// <summary>
    /// Assigns a document material to one whole object occurrence identified by a verified path.
    /// </summary>
    private static object AssignMaterial(JsonElement args)
    {
        string materialId = Text(args, "materialId");
        GraphNode target = ResolveOccurrence(args);
        // The capability check runs first so an unsuitable material or node gets the specific
        // guidance message instead of a generic failure.
        if (!MaterialViewer.CanAssignDroppedMaterialToNode(materialId, target))
        {
            throw new ArgumentException(
                "Choose a document material GUID and a Brep, SubD, mesh, or an occurrence of one. " +
                "Assemblies require their individual component paths.");
        }
        // A failure that the capability check did not predict is reported as an operation error,
        // not as bad input.
        if (!MaterialViewer.TryAssignDroppedMaterialToNode(materialId, target))
        {
            throw new InvalidOperationException("Material assignment failed.");
        }
        return new
        {
            materialId,
            objectGuid = target.UniqueGUID,
            target = "whole indicated object occurrence",
        };
    }

    /// <summary>
    /// Compact material description shared by the material list and the import result.
    /// </summary>
    private static object MaterialInfo(IwMaterial material) => new
    {
        materialId = material.UniqueGUID,
        name = material.Name,
        type = nameof(IwMaterial),
    };

    /// <summary>
    /// Validates a client file path: it must be fully qualified, end in one of the listed
    /// extensions (case-insensitive) and name an existing file of 1 byte up to maximumBytes.
    /// </summary>
    private static string ImportPath(JsonElement args, long maximumBytes, params string[] extensions)
    {
        string path = Text(args, "filePath");
        if (!Path.IsPathFullyQualified(path) || !extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        {
            // Example message for material import: "Supply an absolute path to .psmat or .mdl.".
            throw new ArgumentException("Supply an absolute path to " + string.Join(" or ", extensions) + ".");
        }
        FileInfo file = new(path);
        if (!file.Exists || file.Length <= 0 || file.Length > maximumBytes)
        {
            throw new ArgumentException(
                $"The source file is missing, empty, or exceeds the {maximumBytes / 1024 / 1024} MiB limit.");
        }
        // The normalized full name is returned so later steps use the same absolute path that was
        // checked.
        return file.FullName;
    }

    /// <summary>
    /// Imports .psmat or .mdl materials into the open document as a material_import job, attaching
    /// them only if the same document is still open when conversion ends.
    /// </summary>
    private object ImportMaterial(JsonElement args, Func<bool> stillCurrent)
    {
        string path = ImportPath(args, 32L << 20, ".psmat", ".mdl");
        // bakeResolution defaults to 512 and must be 16 to 4096; it is passed to the MDL
        // converter, and the .psmat path does not use it.
        int resolution = args.TryGetProperty("bakeResolution", out JsonElement r) ? r.GetInt32() : 512;
        if (resolution is < 16 or > 4096)
        {
            throw new ArgumentException("bakeResolution must be 16..4096.");
        }
        // The context is captured now so the job can later confirm that the very same document is
        // still open before attaching anything.
        PlatformContext context = Global.OpenContext ?? throw new InvalidOperationException("No document.");
        return StartJob("material_import", context.UniqueGUID, stillCurrent, async job =>
        {
            List<string> warnings = [];
            IList<IwMaterialDefinition> definitions;
            if (Path.GetExtension(path).Equals(".mdl", StringComparison.OrdinalIgnoreCase))
            {
                // MDL conversion writes baked maps into an MDL Imports folder under the material
                // directory and reports its text progress at a fixed 20 percent.
                MdlMaterialImporter.Result converted = await MdlMaterialImporter.ImportAsync(
                    path,
                    Path.Combine(MaterialDirectoryStore.DirectoryPath, "MDL Imports"),
                    new Progress<string>(text => job.Progress(20, text)),
                    job.Cancellation.Token,
                    resolution);
                definitions = converted.Materials;
                warnings.AddRange(converted.Warnings);
                // The general conversion caveat is placed first, ahead of the converter's own
                // warnings.
                warnings.Insert(
                    0,
                    "MDL is converted to a PBR approximation, not an exact copy of the original shader. " +
                    "Procedural maps are baked over UV 0-1. View-dependent flakes/iridescence, emission, " +
                    "displacement and volume scattering are not fully reproduced. Transmissive materials use " +
                    "solid glass; review Thin Glass if appropriate. Baked maps remain in the MDL Imports folder " +
                    "beside your saved materials. Source MDL files are not changed.");
            }
            else
            {
                // A .psmat file yields exactly one definition.
                definitions = [MaterialFileSerializer.Load(path)];
            }
            job.Cancellation.Token.ThrowIfCancellationRequested();
            // Conversion can be long; if the client context, the open document or its disposal
            // state changed meanwhile, nothing is attached.
            if (!stillCurrent() || context.IsDisposed || !ReferenceEquals(context, Global.OpenContext))
            {
                throw new InvalidOperationException(
                    "Document context changed during import; no materials were attached. Refresh and import again.");
            }
            // An empty conversion fails and includes the collected warnings in its message so the
            // client sees why.
            if (definitions.Count == 0)
            {
                throw new InvalidOperationException("No materials were converted. " + string.Join(" ", warnings));
            }
            if (definitions.Count > 250)
            {
                throw new InvalidOperationException("A single material import is limited to 250 materials.");
            }
            List<IwMaterial> added = [];
            try
            {
                // Existing names are collected case-insensitively, and each new name is added as
                // it is chosen, so duplicates within one import are also made distinct.
                HashSet<string> names = context.MaterialContainer.GetAllMaterials()
                    .Select(m => m.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (IwMaterialDefinition definition in definitions)
                {
                    // A definition with a blank name falls back to the source file name without
                    // extension.
                    string displayName = string.IsNullOrWhiteSpace(definition.MaterialName)
                        ? Path.GetFileNameWithoutExtension(path) : definition.MaterialName;
                    string uniqueName = displayName;
                    // Suffixes start at 2: if "Steel" and "Steel (2)" already exist, the next one
                    // becomes "Steel (3)".
                    for (int suffix = 2; !names.Add(uniqueName); ++suffix)
                    {
                        uniqueName = displayName + " (" + suffix + ")";
                    }
                    definition.MaterialName = uniqueName;
                    // The highlighted textured template is preferred; without it a plain material
                    // is created with the unique name.
                    IwMaterial material = context.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured]?.Instantiate()
                        ?? new IwMaterial(uniqueName, null);
                    // Each material is recorded before it is configured and attached, so a failure
                    // at any later step still includes it in the rollback.
                    added.Add(material);
                    material.Name = uniqueName;
                    material.MaterialDef = definition;
                    VPGATopLevelObjects.Diagnostics.DiagnosticMaterialJournal.AddToDocument(context.MaterialContainer, material);
                }
            }
            catch
            {
                // On any failure every material created by this import is disposed before the
                // error propagates, so the job fails without keeping a partial set.
                foreach (IwMaterial material in added)
                {
                    material.Dispose();
                }
                throw;
            }
            // The document is marked modified and the UI refreshed only after all materials were
            // attached.
            context.IsContextModified = true;
            changed?.Invoke();
            GlobalCore.UICallback?.RefreshObjectViewer();
            Global.RepaintAllViews();
            job.Finish("completed", "Materials imported", new
            {
                materials = added.Select(MaterialInfo).ToArray(),
                warnings,
            });
        });
    }

    /// <summary>
    /// Loads an .hdr or .exr file of up to 512 MiB as the scene environment through a job that
    /// finishes synchronously.
    /// </summary>
    private object ImportHdri(JsonElement args, Func<bool> stillCurrent)
    {
        string path = ImportPath(args, 512L << 20, ".hdr", ".exr");
        return StartJob("hdri_import", Global.OpenContext!.UniqueGUID, stillCurrent, job =>
        {
            job.Cancellation.Token.ThrowIfCancellationRequested();
            // The second argument is always false here.
            if (!WpfHDRISettingsWindow.TryApplyEnvironmentFile(path, false))
            {
                throw new InvalidOperationException("Unable to load the HDRI environment.");
            }
            Global.OpenContext!.IsContextModified = true;
            changed?.Invoke();
            // The job result is the HDRI settings read after loading, the same shape as
            // get_hdri_settings.
            job.Finish("completed", "HDRI loaded", McpViewService.GetHdri());
            return Task.CompletedTask;
        });
    }
    /// <summary>Load document render defaults, or the same factory defaults as the UI.</summary>
    public static BlenderRenderSettings LoadRenderDefaults() =>
        Global.OpenContext?.GetSingleChild<DocumentRenderSettings>()?.Value ?? new();

    /// <summary>
    /// Reports current render values, the parameter schema, the sample target for each quality
    /// level and the usage limits.
    /// </summary>
    private static object RenderSettings() => new
    {
        values = McpParameter.Read(LoadRenderDefaults(), RenderFields),
        schema = RenderFields,
        qualityCapabilities = Enum.GetValues<BlenderRenderQuality>()
            .Select(q => new { quality = q.ToString(), engineSampleTarget = new BlenderRenderSettings { Quality = q }.GetSampleCount() })
            .ToArray(),
        note = "Local still rendering, current visible scene and render camera. " +
               "Maximum 32 megapixels. " +
               "Engines require their installed runtimes. Set dimensions explicitly; each job uses a private settings copy." +
               " Remote farms and KeyShot sessions are not submitted by this tool.",
    };

    /// <summary>Build and validate a complete non-document private render-settings copy.</summary>
    public static BlenderRenderSettings Settings(JsonElement values)
    {
        // Starts from a validated copy of the document defaults, so changes made here never alter
        // the stored settings object.
        BlenderRenderSettings renderSettings = LoadRenderDefaults().ValidatedCopy();
        // An empty values object keeps the defaults unchanged; otherwise each supplied value is
        // checked against RenderFields before being applied.
        if (values.EnumerateObject().Any())
        {
            McpParameter.Apply(renderSettings, McpParameter.Validate(values, RenderFields));
        }
        // Supplying Width or Height without ResolutionMode switches to Custom so the given
        // dimensions take effect; an explicit ResolutionMode is honoured as given.
        if (!values.TryGetProperty("ResolutionMode", out _) &&
            (values.TryGetProperty("Width", out _) || values.TryGetProperty("Height", out _)))
        {
            renderSettings.ResolutionMode = BlenderResolutionMode.Custom;
        }
        (int width, int height) = renderSettings.GetResolvedResolution();
        // The product is computed in long to avoid overflow. Example: 8192 x 4096 is exactly
        // 33554432 and passes, while 8192 x 8192 fails.
        if ((long)width * height > 33554432L)
        {
            throw new ArgumentException("Render exceeds 32 megapixels.");
        }
        // The allowed engines come from the first RenderFields entry, so that entry must remain
        // the RenderEngineId choice.
        if (!Array.Exists(RenderFields[0].Choices!, engine => engine == renderSettings.RenderEngineId))
        {
            throw new ArgumentException("Choose a supported RenderEngineId.");
        }
        if (renderSettings.CapturePreset == RenderCapturePreset.Production &&
            !BlenderRenderSettings.SupportsProductionCapture(renderSettings.RenderEngineId))
        {
            throw new ArgumentException("Production capture is unsupported by this engine.");
        }
        // Ambient-occlusion-only output is accepted only for CYCLES and CYCLES_DIRECT.
        if (renderSettings.AmbientOcclusionOnly &&
            renderSettings.RenderEngineId is not ("CYCLES" or "CYCLES_DIRECT"))
        {
            throw new ArgumentException("AmbientOcclusionOnly requires a Cycles engine.");
        }
        return renderSettings;
    }

    /// <summary>
    /// Validates the supplied render settings, stores them as document defaults and returns the
    /// refreshed settings description.
    /// </summary>
    private static object SetRenderSettings(JsonElement args)
    {
        JsonElement values = Object(args, "parameters");
        // An empty object is refused here, although Settings itself would accept it and return the
        // defaults.
        if (!values.EnumerateObject().Any())
        {
            throw new ArgumentException("Supply at least one render setting.");
        }
        BlenderRenderSettingsStore.Save(Settings(values));
        Global.OpenContext!.IsContextModified = true;
        Global.RepaintAllViews();
        return RenderSettings();
    }

    /// <summary>
    /// Starts a still render with a private settings copy; invalid parameters throw before any job
    /// is created.
    /// </summary>
    private object StartRender(JsonElement args, Func<bool> stillCurrent)
    {
        BlenderRenderSettings renderSettings = Settings(Object(args, "parameters"));
        return StartJob("render", Global.OpenContext!.UniqueGUID, stillCurrent, async job =>
        {
            // The trial watermark decision is captured on the settings copy before rendering
            // starts.
            RenderLicensePolicy.CaptureTrialWatermark(renderSettings);
            string path = await renderer(renderSettings, job.Progress, job.Cancellation.Token);
            // A cancel that lands just as the renderer returns still ends the job as cancelled.
            job.Cancellation.Token.ThrowIfCancellationRequested();
            // The renderer must return a path to an existing file; a blank or missing path fails
            // the job.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new IOException("Renderer did not produce an image.");
            }
            (int width, int height) = renderSettings.GetResolvedResolution();
            // The image path is passed separately so get_render_image can find the file from the
            // job.
            job.Finish("completed", "Render complete", new
            {
                width, height, engineSelection = renderSettings.RenderEngineId,
                imageFilePath = path,
            }, path);
        });
    }

    /// <summary>
    /// Default renderer: CYCLES_DIRECT and LUXCORE_HEADLESS have dedicated headless renderers, and
    /// every other engine id, such as CYCLES or BLENDER_EEVEE_NEXT, goes to the Blender headless
    /// renderer.
    /// </summary>
    private static async Task<string> Render(
        BlenderRenderSettings settings, Action<int, string> progress,
        CancellationToken cancellation)
    {
        if (settings.RenderEngineId == "CYCLES_DIRECT")
        {
            return (await CyclesHeadlessRenderer.RenderAsync(settings, progress, null, cancellation, null)).ImageFilePath;
        }
        if (settings.RenderEngineId == "LUXCORE_HEADLESS")
        {
            return (await LuxCoreHeadlessRenderer.RenderAsync(settings, progress, null, cancellation)).ImageFilePath;
        }
        return (await BlenderHeadlessRenderer.RenderAsync(settings, progress, null, cancellation, null))
            .ImageFilePath;
    }
    /// <summary>
    /// Requests cancellation and returns the current snapshot, which may still show the job running
    /// until its body observes the token.
    /// </summary>
    private object Cancel(JsonElement args)
    {
        McpJob job = Job(args);
        job.Cancel();
        return job.Snapshot();
    }

    /// <summary>
    /// Returns a finished render's PNG as base64 for inline transfer.
    /// </summary>
    private object Image(JsonElement args)
    {
        // Only jobs finished with an image path qualify; imports and jobs still running are
        // refused.
        string path = Job(args).ImagePath ?? throw new InvalidOperationException("This job has no completed render image.");
        FileInfo file = new(path);
        // Files over 10 MiB are refused here; clients can still read them from imageFilePath in
        // the job status.
        if (!file.Exists || file.Length > 10L << 20)
        {
            throw new InvalidOperationException(
                "The PNG is missing or exceeds 10 MiB. Use the imageFilePath in job status.");
        }
        byte[] bytes = File.ReadAllBytes(path);
        // The first eight bytes must equal the fixed PNG file signature, and shorter files fail
        // the check.
        if (bytes.Length < 8 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            throw new InvalidDataException("Renderer output is not a PNG.");
        }
        return new
        {
            data = Convert.ToBase64String(bytes),
            mimeType = "image/png",
        };
    }


    /// <summary>
    /// Reads a required string argument; a missing key, a non-string value or a blank string all
    /// produce the same error.
    /// </summary>
    private static string Text(JsonElement args, string key)
    {
        if (!args.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new ArgumentException("Missing string: " + key);
        }
        return value.GetString()!;
    }

    /// <summary>
    /// Reads a required nested object argument; null, arrays and scalars are rejected.
    /// </summary>
    private static JsonElement Object(JsonElement args, string key)
    {
        if (!args.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException(key + " must be a JSON object.");
        }
        return value;
    }

    /// <summary>
    /// Returns an empty JSON object when the key is missing or null, so callers handle absence and
    /// an empty object the same way.
    /// </summary>
    private static JsonElement OptionalObject(JsonElement args, string key)
    {
        if (!args.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return JsonSerializer.SerializeToElement(new { });
        if (value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException(key + " must be a JSON object.");
        return value;
    }

    /// <summary>Stop accepting operations and request cancellation of all jobs.</summary>
    public void Dispose()
    {
        // The flag is set before cancelling so Execute and any job still queued see the stopped
        // state.
        disposed = true;
        // Cancellation is requested for all retained jobs, including ones that have already
        // finished.
        foreach (McpJob job in jobs.Values)
        {
            job.Cancel();
        }
    }
}
