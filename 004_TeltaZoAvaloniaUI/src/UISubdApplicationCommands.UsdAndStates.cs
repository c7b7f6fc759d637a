/*
 * Installs a parsed USD scene into the open document, opens regression scripts, builds
 * material-library category trees and drives renders that report progress and show result windows;
 * it also holds the shared state used by the parallel CAD import. A USD scene becomes one part
 * container holding group and mesh containers, plus one material group whose materials every mesh
 * instances in the same order. The render and progress state classes have their fields set from
 * outside and then receive callbacks from renderer threads, sending window work to the UI
 * dispatcher. Progress values are clamped and kept from moving backward under a shared lock. The
 * import context ties its validation and graphics phases to one brep list: validation appends to
 * it, graphics pops from its end, and progress is split into the lower and upper halves.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubdApplicationCommands
    {
        private static readonly DocumentFileService DocumentFiles = new DocumentFileService();

        /// <summary>
        /// Builds the part and its materials while they are detached from the document, and
        /// attaches both only after every node has been converted. A failure midway therefore
        /// leaves the document untouched, and the finally block disposes the half-built objects.
        /// Returns the attached part; passing updateGraphics as false skips building graphic caches
        /// for the new meshes.
        /// </summary>
        internal static PartHistoryContainer InstallOpenUsdScene(OpenUsdSceneData scene, ImportObjectsCmd command, string sceneName, bool updateGraphics = true)
        {
            // Validation runs before any object is created, so a rejected scene allocates nothing
            // that needs disposal.
            OpenUsdSceneFile.Validate(scene);
            PlatformContext md = Global.OpenContext;
            // GetUniqueName keeps the new part from clashing with an existing name; a null scene
            // name falls back to a fixed default.
            var part = new PartHistoryContainer(null) { Name = md.GetUniqueName(sceneName ?? "USD Scene") };
            var materialGroup = new GraphNode { Name = part.Name };
            var materials = new List<IwMaterial>();
            var visibleNodes = new List<VPGAMeshObject>();
            var groups = new Dictionary<string, PartHistoryContainer>(StringComparer.Ordinal);
            // Ids of every node that is some other node's parent. A mesh node listed here still
            // gets its own group container, so its children have somewhere to go.
            var parents = scene.Nodes.Where(n => n.ParentId != null).Select(n => n.ParentId).ToHashSet(StringComparer.Ordinal);
            // Set only after both containers are attached; until then the finally block treats the
            // build as failed.
            bool installed = false;
            try
            {
                // A face material index of -1 marks a face with no assigned material. When any
                // mesh has one, an extra default material is appended after the scene materials,
                // at index scene.Materials.Count, the same count later passed to CreateMesh; with
                // three scene materials, for example, the default sits at index 3.
                IEnumerable<OpenUsdMaterialData> materialDefinitions = scene.Nodes.Any(n => n.Mesh?.FaceMaterials.Contains(-1) ?? false)
                    ? scene.Materials.Concat(new[] { new OpenUsdMaterialData { Name = "USD Default" } })
                    : scene.Materials;
                foreach (var materialDefinition in materialDefinitions)
                {
                    // Each material is a fresh instance of the view-dependent template, with its
                    // definition converted from the USD data; conversion problems are added to
                    // scene.Warnings.
                    var material = md.MaterialTemlateContainer[BuiltinMaterialType.ViewDependent].Instantiate();
                    material.MaterialDef = OpenUsdSceneFile.CreateMaterial(materialDefinition, scene.Warnings);
                    material.Name = materialDefinition.Name ?? "USD Material";
                    materialGroup.AddChild(material);
                    materials.Add(material);
                }
                // Meters per model unit, passed to CreateMesh together with the scene's own meters
                // per unit so coordinates can be scaled into model units.
                double lenpm = IwMath.LengthInMeters(md.ModelUnits);
                foreach (var node in scene.Nodes)
                {
                    // Parents must appear before their children in scene.Nodes; otherwise the
                    // group lookup throws KeyNotFoundException and the finally block discards
                    // everything built so far.
                    PartHistoryContainer target = node.ParentId == null ? part : groups[node.ParentId];
                    // A node gets a group when it has no mesh or has children, so a mesh node with
                    // children becomes a group with its mesh inside it, next to those children.
                    if (node.Mesh == null || parents.Contains(node.Id))
                    {
                        var c = new PartHistoryContainer(target) { Name = node.Name ?? "USD Group", IsNodeVisible = node.Visible };
                        groups[node.Id] = c;
                        target = c;
                    }
                    if (node.Mesh != null)
                    {
                        // The mesh is turned from the scene's up axis to the import command's up
                        // direction and rescaled by both unit factors.
                        IwMesh mesh = OpenUsdSceneFile.CreateMesh(node.Mesh, scene.UpAxis, scene.MetersPerUnit, command.EffectiveImportUpDirection, lenpm, scene.Materials.Count);
                        var container = new MeshContainerCmd(target, null) { Name = node.Name ?? "USD Mesh" };
                        var visibleObject = container.MeshObject;
                        visibleObject.Mesh = mesh;
                        visibleObject.Name = container.Name;
                        // Only faces are shown, drawn with their materials, and the node's USD
                        // visibility carries over.
                        visibleObject.HideFaces = false;
                        visibleObject.HideVertices = true;
                        visibleObject.HideEdges = true;
                        visibleObject.DisplayMaterials = true;
                        visibleObject.IsNodeVisible = node.Visible;
                        // The existing material instances are disposed so the mesh ends up with
                        // exactly one instance per material, in the same order as materials, which
                        // keeps face material indices pointing at the right entries. ToArray takes
                        // a snapshot of the children before they are disposed.
                        foreach (var old in visibleObject.MaterialInstances.GetChildren<IwMaterialInstance>().ToArray())
                        {
                            old.Dispose();
                        }
                        foreach (var material in materials)
                        {
                            // The instance is created with visibleObject.MaterialInstances as its
                            // parent; the returned object itself is not kept.
                            new IwMaterialInstance(visibleObject.MaterialInstances, material);
                        }
                        visibleNodes.Add(visibleObject);
                    }
                }
                // Each container's rollback node is moved from wherever it sits to the end of its
                // children, after all the groups and meshes added above.
                foreach (var p in groups.Values.Append(part))
                {
                    var rb = p.RollbackNode;
                    p.RemoveChild(rb);
                    p.InsertChild(rb, p.GetChildren().Size);
                }
                // Once both containers are attached, a later failure no longer disposes them.
                md.MaterialContainer.AddChild(materialGroup);
                md.ActivePart.AddChild(part);
                installed = true;
                // Outputs are registered only after installation, so the command never refers to
                // objects that the finally block could still dispose.
                foreach (var visibleNode in visibleNodes)
                {
                    command.AddOutput(visibleNode);
                    if (updateGraphics)
                    {
                        visibleNode.UpdateGraphicCache();
                    }
                }
                return part;
            }
            finally
            {
                if (!installed)
                {
                    part.Dispose();
                    materialGroup.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns false with no side effects when path is neither a script file, a script folder
        /// nor an existing directory, so the caller can try other ways to open it. A matching path
        /// is only loaded into the main window's regression host; the logged entry records that the
        /// current document is unchanged and that execution waits for an explicit run.
        /// </summary>
        private static bool TryOpenRegressionScript(string path)
        {
            if (!VPGATopLevelObjects.Diagnostics.DiagnosticSessionInput.IsScriptFile(path) &&
                !VPGATopLevelObjects.Diagnostics.DiagnosticSessionInput.IsScriptFolder(path) &&
                !Directory.Exists(path))
            {
                return false;
            }
            // Throws rather than returning false, because the path was recognised as a script but
            // no window can take it.
            if (GlobalCore.UICallback.GetMainWindow() is not IRegressionScriptHost host)
            {
                throw new InvalidOperationException("The regression testing window is unavailable.");
            }
            host.OpenRegressionScript(path);
            DocumentFileDiagnostics.Write("regression-script-opened", path, "current-document=unchanged execution=explicit-run-button", null);
            return true;
        }

        /// <summary>
        /// Fixed material names compared ignoring case, so a lookup for "gun metal" matches "Gun
        /// Metal".
        /// </summary>
        private static readonly HashSet<string> KeyShotAxaltaHotHueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "A Little Lilac",
            "Amazing Grape",
            "Amazon Moss",
            "Blackberry Brandy",
            "Blazing Copper",
            "Blue By-You",
            "Bombay Blue",
            "Brick House",
            "Cappuccino Craze",
            "Catalina Dream",
            "Champagne Fizz",
            "Cherry Bomb",
            "Fire Thorn",
            "Fuschia Kiss",
            "Ginger Bronze",
            "Green Xtreme",
            "Gun Metal",
            "Hot Azalea",
            "Hot Poppy",
            "Iguana Run",
            "Jazzy Blue",
            "Jennie Marine",
            "Juiced Melon",
            "Lemon Drop",
            "Lemon Glow",
            "Lime Light",
            "Midnight Storm",
            "Night Tides",
            "Ocean Teal",
            "Orange-A-Peal",
            "Pacific Gold",
            "Perplexed Pink",
            "Plum Crazy",
            "Purple Haze",
            "Raging Ruby",
            "Red Hot Meltdown",
            "Sand Storm",
            "Sapphire Trance",
            "Sassy Orchid",
            "Scarlet Fever",
            "Silva",
            "Silver Leaf",
            "Snow Storm",
            "Solar Eclipse",
            "Sonic Boom",
            "Sunshower",
            "Techno",
            "Tempting Turquoise",
            "Underground",
            "Warped Speed Blue",
        };

        /// <summary>
        /// Creates a child under the node already registered for parentPath and registers it under
        /// parentPath + "/" + name. parentPath must already be a key, or the lookup throws. A
        /// second call with the same name creates another node and replaces the registered entry.
        /// </summary>
        private static GraphNode AddLibraryCategoryChild(string parentPath, string name, Dictionary<string, GraphNode> categoryNodes, GraphNode keyshotMaterials)
        {
            string path = parentPath + "/" + name;
            var n = new GraphNode(categoryNodes[parentPath]);
            n.Name = name;
            categoryNodes[path] = n;
            return n;
        }
        /// <summary>
        /// Adds the names as siblings, in array order, under one parent; each goes through
        /// AddLibraryCategoryChild, so the same key rules apply.
        /// </summary>
        private static void AddLibraryCategoryChildren(string parentPath, string[] names, Dictionary<string, GraphNode> categoryNodes, GraphNode keyshotMaterials)
        {
            foreach (string name in names)
            {
                AddLibraryCategoryChild(parentPath, name, categoryNodes, keyshotMaterials);
            }
        }

        private static GraphNode EnsureLibraryCategoryNode(string requestedPath, Dictionary<string, GraphNode> categoryNodes, GraphNode keyshotMaterials, GraphNode keyshotMiscellaneous)
        {
            // Normalize the slash convention and create one category node per
            // missing path segment below the KeyShot materials node.
            string normalized = (requestedPath ?? string.Empty).Replace('\\', '/').Trim('/');
            // A path that is empty or only whitespace after trimming, such as null or "/", goes to
            // the miscellaneous node instead of the materials root.
            if (string.IsNullOrWhiteSpace(normalized))
                return keyshotMiscellaneous;

            // Example: "\Metals\Paint\" becomes "Metals/Paint". The loop reuses or creates
            // "Metals" under keyshotMaterials, then "Metals/Paint" under it, and returns the
            // latter.
            GraphNode parent = keyshotMaterials;
            string cumulative = string.Empty;
            // RemoveEmptyEntries drops doubled slashes, so "Metals//Paint" gives the same keys as
            // "Metals/Paint". Keys are cumulative paths, so segments with the same name under
            // different parents stay separate nodes.
            foreach (string part in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                cumulative = string.IsNullOrEmpty(cumulative) ? part : cumulative + "/" + part;
                if (!categoryNodes.TryGetValue(cumulative, out GraphNode node))
                {
                    node = new GraphNode(parent);
                    node.Name = part;
                    categoryNodes[cumulative] = node;
                }
                parent = node;
            }
            return parent;
        }

        /// <summary>
        /// Renders the active scene through KeyShotRenderer while a progress window shows status;
        /// the window's cancel action cancels the token passed to the renderer. Cancellation ends
        /// silently, any other failure is shown as an error message, and the progress window, once
        /// created, is closed on every path.
        /// </summary>
        internal static async Task RenderKeyShotAsync(BlenderRenderSettings requestedSettings)
        {
            // The render works from the settings returned by ResolvedCopy, not from
            // requestedSettings itself.
            BlenderRenderSettings settings = requestedSettings.ResolvedCopy();
            // Interlocked.Increment gives each concurrent render its own sequence number, used in
            // the window title and when showing the result.
            long renderSequence = Interlocked.Increment(ref nextKeyShotRenderSequence);
            using (var renderCancellation = new CancellationTokenSource())
            {
                WpfProgressBar progressWindow = null;
                try
                {
                    progressWindow = new WpfProgressBar(renderCancellation.Cancel) { Title = "KeyShot Render " + renderSequence + " Progress" };
                    progressWindow.Show();
                    progressWindow.SetPercentage(1, "Preparing the KeyShot render...");
                    // The scene-update callback and the progress callback are handed to the
                    // renderer, which may call the progress callback from another thread.
                    KeyShotRenderResult result = await KeyShotRenderer.RenderActiveSceneAsync(
                        settings,
                        () => KeyshotHighlevelInterface.UpdateKeyshot(true, settings),
                        (percent, status) =>
                        {
                            // A progress call on the window's UI thread updates the window
                            // directly; a call from any other thread posts the update to that
                            // dispatcher. Updates are skipped while the application is shutting
                            // down.
                            if (progressWindow.Dispatcher.CheckAccess())
                            {
                                if (progressWindow != null && !ApplicationLifecycle.IsShuttingDown)
                                    progressWindow.SetPercentage(percent, status);
                                return;
                            }
                            progressWindow.Dispatcher.Post(() =>
                            {
                                if (progressWindow != null && !ApplicationLifecycle.IsShuttingDown)
                                    progressWindow.SetPercentage(percent, status);
                            });
                        },
                        renderCancellation.Token);
                    // The result window may be null, in which case nothing is marked complete.
                    ShowKeyShotRenderResult(
                        result.ImageFilePath,
                        settings.OpenEachRenderInNewWindow,
                        renderSequence,
                        KeyShotRenderPassCatalog.DisplayName(settings.CapturePreset))?.SetRenderingComplete();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    GlobalCore.UICallback.DisplayError("Unable to render with KeyShot: " + ex.Message);
                }
                finally
                {
                    progressWindow?.CloseAfterOperation();
                }
            }
        }

        private sealed class MaterialNameMatcher
        {
            /// <summary>
            /// Both fields must be set before matching, because IndexOf is called on them and a
            /// null field throws.
            /// </summary>
            public string name;
            public string type;

            public MaterialNameMatcher()
            {
            }

            /// <summary>
            /// True when any term occurs in name, ignoring case. No terms gives false, and an empty
            /// term always matches because IndexOf returns 0 for it.
            /// </summary>
            internal bool NameContainsAny(params string[] terms)
            {
                return terms.Any(term => name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            internal bool TypeContainsAny(params string[] terms)
            {
                return terms.Any(term => type.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        private sealed class LuxCoreRenderState
        {
            /// <summary>
            /// Fields are set by the caller before the renderer starts sending output.
            /// </summary>
            public WpfProgressBar progressWindow;
            public BlenderRenderSettings settings;
            public WpfRenderResultWindow previewWindow;
            public long renderSequence;
            public CancellationTokenSource renderCancellation;

            public LuxCoreRenderState()
            {
            }

            /// <summary>
            /// Shows each intermediate image. It reuses the preview window only when every render
            /// opens in its own window and that window is still visible; otherwise it asks
            /// ShowLuxCoreRenderResult for a window. The steps run inline when there is no
            /// dispatcher or the caller is on the UI thread, and are otherwise posted to the
            /// dispatcher.
            /// </summary>
            internal void OnRenderOutput(string imageFilePath, int samples)
            {
                Dispatcher dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    string label = $"{RenderEngineChoices.ResultLabel("LUXCORE_HEADLESS")} — {samples} samples";
                    if (settings.OpenEachRenderInNewWindow && previewWindow != null && previewWindow.IsVisible)
                    {
                        previewWindow.UpdateImage(imageFilePath, label);
                    }
                    else
                    {
                        WpfRenderResultWindow shownWindow = ShowLuxCoreRenderResult(
                            imageFilePath,
                            settings.OpenEachRenderInNewWindow,
                            renderSequence,
                            label);
                        // No window was shown, so the previous preview and its stop action stay as
                        // they were.
                        if (shownWindow == null)
                        {
                            return;
                        }
                        previewWindow = shownWindow;
                    }
                    // The shown window's stop button cancels this render's token.
                    previewWindow?.SetStopRenderingAction(renderCancellation.Cancel);
                    return;
                }

                dispatcher.Post(() =>
                {
                    string label = $"{RenderEngineChoices.ResultLabel("LUXCORE_HEADLESS")} — {samples} samples";
                    if (settings.OpenEachRenderInNewWindow && previewWindow != null && previewWindow.IsVisible)
                    {
                        previewWindow.UpdateImage(imageFilePath, label);
                    }
                    else
                    {
                        WpfRenderResultWindow shownWindow = ShowLuxCoreRenderResult(
                            imageFilePath,
                            settings.OpenEachRenderInNewWindow,
                            renderSequence,
                            label);
                        if (shownWindow == null)
                        {
                            return;
                        }
                        previewWindow = shownWindow;
                    }
                    previewWindow?.SetStopRenderingAction(renderCancellation.Cancel);
                });
            }
        }

        private sealed class LuxCoreProgressState
        {
            public object progressLock;
            public int lastProgress;
            public LuxCoreRenderState render;

            public LuxCoreProgressState()
            {
            }

            internal void OnProgress(int percent, string status)
            {
                // Blender's progress writer is separate from the output consumer.
                // Serialize and monotonically clamp here so a delayed 42% heartbeat
                // can never make the screen move backward after 70%.
                percent = Math.Max(0, Math.Min(100, percent));
                // The check and the update of lastProgress share the lock, so two threads cannot
                // both get through with out-of-order values. An equal value still passes, which
                // lets the status text change at the same percent; for example, 130 arrives here
                // as 100 and -4 as 0.
                lock (progressLock)
                {
                    if (percent < lastProgress)
                        return;
                    lastProgress = percent;
                }
                // The window update runs outside the lock, either directly on the UI thread or
                // posted to it.
                if (render.progressWindow.Dispatcher.CheckAccess())
                {
                    if (render.progressWindow != null && !ApplicationLifecycle.IsShuttingDown)
                        render.progressWindow.SetPercentage(percent, status);
                }
                else
                {
                    render.progressWindow.Dispatcher.Post(delegate
                    {
                        if (render.progressWindow != null && !ApplicationLifecycle.IsShuttingDown)
                            render.progressWindow.SetPercentage(percent, status);
                    });
                }
            }
        }

        private sealed class BlenderRenderState
        {
            /// <summary>
            /// Unlike LuxCoreRenderState, this state reuses any visible preview window whatever
            /// OpenEachRenderInNewWindow says, and it stores even a null result from
            /// ShowBlenderRenderResult.
            /// </summary>
            public WpfProgressBar progressWindow;
            public CancellationTokenSource renderCancellation;
            public string renderLabel;
            public WpfRenderResultWindow previewWindow;
            public BlenderRenderSettings settings;
            public long renderSequence;

            public BlenderRenderState()
            {
            }

            internal void OnRenderOutput(string imageFilePath, int samples)
            {
                // The label is built once, before the thread is chosen: a renderLabel of X with
                // 128 samples gives "X — 128 samples".
                string label = $"{renderLabel} — {samples} samples";
                Dispatcher dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    // A visible preview gets the new image in place; otherwise a new result window
                    // is shown and becomes the preview, which may be null.
                    if (previewWindow != null && previewWindow.IsVisible)
                        previewWindow.UpdateImage(imageFilePath, label);
                    else
                        previewWindow = ShowBlenderRenderResult(
                            imageFilePath,
                            settings.OpenEachRenderInNewWindow,
                            renderSequence,
                            label);
                    previewWindow?.SetStopRenderingAction(renderCancellation.Cancel);
                    return;
                }

                // Cycles emits native progress from its own worker-control
                // thread. The UI thread owns every popup/result-window mutation,
                // so the final output is marshaled to it.
                dispatcher.Post(() =>
                {
                    if (previewWindow != null && previewWindow.IsVisible)
                        previewWindow.UpdateImage(imageFilePath, label);
                    else
                        previewWindow = ShowBlenderRenderResult(
                            imageFilePath,
                            settings.OpenEachRenderInNewWindow,
                            renderSequence,
                            label);
                    previewWindow?.SetStopRenderingAction(renderCancellation.Cancel);
                });
            }
        }

        private sealed class BlenderProgressState
        {
            /// <summary>
            /// One lock guards both the coarse percent stream and the detailed snapshot stream, so
            /// both respect the same lastProgress and finished flag.
            /// </summary>
            public object progressLock;
            public int lastProgress;
            public bool progressFinished;
            public BlenderRenderProgress pendingRenderProgress;
            public bool detailedUpdateQueued;
            public BlenderRenderState render;

            public BlenderProgressState()
            {
            }

            internal void OnProgress(int percent, string status)
            {
                // Progress and output events can come from different native
                // callback threads but must update the same UI owner thread.
                percent = Math.Max(0, Math.Min(100, percent));
                lock (progressLock)
                {
                    if (percent < lastProgress)
                        return;
                    lastProgress = percent;
                    // Reaching 100 marks the render finished, after which OnRenderProgress drops
                    // every later snapshot, including one already queued.
                    if (percent >= 100)
                        progressFinished = true;
                }
                if (render.progressWindow.Dispatcher.CheckAccess())
                {
                    if (render.progressWindow != null && !ApplicationLifecycle.IsShuttingDown)
                        render.progressWindow.SetPercentage(percent, status);
                }
                else
                {
                    render.progressWindow.Dispatcher.Post(delegate
                    {
                        if (render.progressWindow != null && !ApplicationLifecycle.IsShuttingDown)
                            render.progressWindow.SetPercentage(percent, status);
                    });
                }
            }

            internal void OnRenderProgress(BlenderRenderProgress update)
            {
                // The renderer emits bounded-frequency snapshots. Keep only the
                // newest one and let at most one UI continuation consume it;
                // this prevents a backlog of progress messages from delaying a
                // completed render after the window has closed.
                lock (progressLock)
                {
                    // Snapshots that arrive after completion or cancellation are dropped.
                    if (progressFinished || render.renderCancellation.IsCancellationRequested)
                        return;
                    // The newest snapshot always replaces the pending one. If a post is already
                    // queued it will pick this snapshot up, so no second post is made; three
                    // snapshots arriving before the UI runs produce one post that shows only the
                    // third.
                    pendingRenderProgress = update;
                    if (detailedUpdateQueued)
                        return;
                    detailedUpdateQueued = true;
                }

                render.progressWindow.Dispatcher.Post(() =>
                {
                    BlenderRenderProgress snapshot;
                    lock (progressLock)
                    {
                        // The flag is cleared inside the lock before the snapshot is read, so a
                        // snapshot that arrives after this point queues a fresh post.
                        detailedUpdateQueued = false;
                        if (progressFinished || render.renderCancellation.IsCancellationRequested)
                            return;
                        snapshot = pendingRenderProgress;
                        // Raising lastProgress to the snapshot's overall percent makes later,
                        // smaller values from OnProgress be discarded, so neither stream moves the
                        // display backward.
                        lastProgress = Math.Max(lastProgress, snapshot.OverallPercent);
                    }
                    // A window that is no longer visible gets no detailed update.
                    if (render.progressWindow.IsVisible)
                        render.progressWindow.SetRenderProgress(snapshot);
                });
            }
        }

        /// <summary>
        /// The shared state of one CAD import's two parallel phases: validating the translated
        /// breps (CreateEbo over newEbos) and then building their graphics (CreateGraphics over
        /// the validated ebos), with the cancellation test both phases poll (BUI).
        /// </summary>
        private sealed class UIEditableGeometryContext
        {
            private readonly GeometryValidationState validation;
            private readonly GraphicsCacheState graphics;

            /// <summary>
            /// Links the three states so they share one brep list and one cancellation test:
            /// validation appends to graphics.ebos, and the graphics phase pops from it.
            /// </summary>
            public UIEditableGeometryContext(IwTArray<VPGABrepObject> ebos, IwTArray<int> ebosNumFaces,
                System.ComponentModel.BackgroundWorker worker, bool automatedImport, bool brepsNeedCleanup)
            {
                BUI = new ImportCancellationState { worker = worker, automatedImport = automatedImport, brepsNeedCleanup = brepsNeedCleanup };
                graphics = new GraphicsCacheState { ebos = ebos, ebosNumFaces = ebosNumFaces, importState = BUI };
                validation = new GeometryValidationState { graphicsState = graphics };
            }

            public ImportCancellationState BUI { get; }

            /// <summary>
            /// These properties forward to the inner states, so the caller sets the input list,
            /// counters and token source through the context before starting the loops.
            /// </summary>
            public IwTArray<VPGABrepObject> newEbos { get => validation.newEbos; set => validation.newEbos = value; }
            public int totalProcessed { get => validation.totalProcessed; set => validation.totalProcessed = value; }
            public int numEbos { get => validation.numEbos; set => validation.numEbos = value; }
            public System.Threading.CancellationTokenSource cts { get => validation.cts; set => validation.cts = value; }
            public int lNumB { get => graphics.lNumB; set => graphics.lNumB = value; }
            public int numProcessed { get => graphics.numProcessed; set => graphics.numProcessed = value; }

            /// <summary>
            /// Each call covers indices from Item1 up to, but not including, Item2.
            /// </summary>
            internal void CreateEbo(Tuple<int, int> range, ParallelLoopState loopState) => validation.ValidateRange(range, loopState);

            internal void CreateGraphics(Tuple<int, int> range, ParallelLoopState loopState) => graphics.UpdateGraphicsRange(range, loopState);
        }

        private sealed class ImportCancellationState
        {
            public bool automatedImport;
            public System.ComponentModel.BackgroundWorker worker;
            public bool brepsNeedCleanup;

            public ImportCancellationState()
            {
            }

            /// <summary>
            /// Automated imports follow the background worker's cancellation flag, which counts as
            /// false when there is no worker; interactive imports follow the global
            /// translation-canceled flag.
            /// </summary>
            internal bool IsCanceled()
            {
                return automatedImport ? worker?.CancellationPending == true : ImportCadTracker.CanceledTranslation;
            }
        }

        private sealed class GraphicsCacheState
        {
            public IwTArray<VPGABrepObject> ebos;
            public IwTArray<int> ebosNumFaces;
            public int numProcessed;
            public int lNumB;
            public ImportCancellationState importState;

            public GraphicsCacheState()
            {
            }

            /// <summary>
            /// Each iteration pops the last brep under a lock on ebos, so the range decides only
            /// how many items this call takes, not which ones, and parallel calls never take the
            /// same brep. The list must hold at least as many items as the ranges cover in total.
            /// </summary>
            internal void UpdateGraphicsRange(Tuple<int, int> range, ParallelLoopState loopState)
            {
                int lnBeg = range.Item1;
                int lnEnd = range.Item2;
                for (int ln = lnBeg; ln < lnEnd; ln++)
                {
                    // Cancellation stops only this range's loop; each other range runs the same
                    // test for itself.
                    if (importState.IsCanceled())
                    {
                        break;
                    }
                    VPGABrepObject pSubd = null;
                    lock (ebos)
                    {
                        pSubd = ebos.LastElement;
                        ebos.RemoveLast();
                    }
                    // Graphics are built outside the list lock, so other workers can keep taking
                    // items meanwhile.
                    pSubd.UpdateGraphicCache();
                    if (importState.worker != null)
                    {
                        int num = 0;
                        // The counter is incremented under a lock on the open context, the same
                        // lock the validation counter uses.
                        lock (Global.OpenContext)
                        {
                            int numProcessed = this.numProcessed;
                            this.numProcessed = numProcessed + 1;
                        }
                        // Graphics fills the upper half of the bar: with lNumB = 4 and two breps
                        // done, 100 * 2 / 8 = 25, which is reported as 75.
                        num = (int)(100 * this.numProcessed / (double)(2 * lNumB));
                        importState.worker.ReportProgress(50 + num, "[Creating Graphics] - " + pSubd.Name);
                        Thread.Sleep(10);
                    }
                }
            }
        }

        private sealed class GeometryValidationState
        {
            public IwTArray<VPGABrepObject> newEbos;
            public int totalProcessed;
            public System.Threading.CancellationTokenSource cts;
            public int numEbos;
            public GraphicsCacheState graphicsState;

            public GeometryValidationState()
            {
            }

            /// <summary>
            /// Walks its index range of newEbos. Each brep and its face count are appended to the
            /// shared graphics lists under one lock, so the two lists stay paired; then the brep is
            /// optionally cleaned and progress is reported.
            /// </summary>
            internal void ValidateRange(Tuple<int, int> range, ParallelLoopState loopState)
            {
                int lnBeg = range.Item1;
                int lnEnd = range.Item2;
                bool cleanupChanged = false;
                for (int ln = lnBeg; ln < lnEnd; ln++)
                {
                    // A cancellation request is passed on to the shared token source cts.
                    if (graphicsState.importState.IsCanceled())
                    {
                        cts.Cancel();
                    }
                    VPGABrepObject pNewEbo = this.newEbos[ln];
                    // The face count is taken before cleanup, so it reflects the brep as
                    // translated.
                    int nbFaces = pNewEbo.Brep.GetFaces().Size;
                    lock (graphicsState.ebos)
                    {
                        graphicsState.ebos.Add(pNewEbo);
                        graphicsState.ebosNumFaces.Add(nbFaces);
                    }
                    if (graphicsState.importState.brepsNeedCleanup)
                    {
                        pNewEbo.Brep.PostTranslationCleanup(false, out cleanupChanged);
                    }
                    if (graphicsState.importState.worker != null)
                    {
                        int num = 0;
                        lock (Global.OpenContext)
                        {
                            int totalProcessed = this.totalProcessed;
                            this.totalProcessed = totalProcessed + 1;
                        }
                        // Validation fills the lower half of the bar: with numEbos = 4 and two
                        // breps done, 100 * 2 / 8 = 25.
                        num = (int)(100 * this.totalProcessed / (double)(2 * numEbos));
                        graphicsState.importState.worker.ReportProgress(num, "[Validating Geometry] - " + pNewEbo.Name);
                        Thread.Sleep(10);
                    }
                }
            }
        }
    }
}
