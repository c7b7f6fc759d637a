/*
 * Submits renders to a folder-based render queue and watches that queue for results. SubmitAsync
 * turns render settings into a job description, writes scene and frame files into local cache
 * directories and publishes them through RenderQueue. In monitor mode, a three-second dispatcher
 * timer runs PollAsync. Each poll replaces the shared Jobs, Workers and ConnectionMessage values,
 * raises Updated, and shows preview windows and completion notices for this client's jobs. Windows
 * are tracked by job id so that queue cleanup can close them. The clearing flag and the transfers
 * counter stop cleanup from overlapping with polls, uploads, downloads or retries.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Teltazo.AvaloniaUI
{
    public static class RemoteRenderClient
    {
        /// <summary>
        /// Every window opened for a job id; an id is removed when its last window closes. Cleanup
        /// uses this to close windows of removed jobs and to decide whether the local cache may be
        /// deleted.
        /// </summary>
        static readonly Dictionary<string, HashSet<ApplicationWindow>> jobWindows = [];
        /// <summary>
        /// The preview path last displayed for each job, so a poll copies a preview only when the
        /// worker reports a different path.
        /// </summary>
        static readonly Dictionary<string, string> shownPreviews = [];
        /// <summary>
        /// The single live preview window for each job, reused for later preview frames and for the
        /// final image.
        /// </summary>
        static readonly Dictionary<string, WpfRenderResultWindow> previewWindows = [];
        /// <summary>
        /// Job ids whose preview window the user closed; polls and CompletePreviewAsync stop
        /// reopening a preview for them.
        /// </summary>
        static readonly HashSet<string> closedPreviews = [];
        /// <summary>
        /// Replaced as a whole by each poll and by cleanup; other windows read it after Updated
        /// fires.
        /// </summary>
        internal static IReadOnlyList<RenderQueueEntry> Jobs { get; private set; } = Array.Empty<RenderQueueEntry>();
        internal static IReadOnlyList<RenderWorkerInfo> Workers { get; private set; } = Array.Empty<RenderWorkerInfo>();
        internal static string ConnectionMessage { get; private set; } = "Connecting...";
        internal static event Action Updated;
        /// <summary>
        /// Created once by StartMonitoring; later calls see it set and return.
        /// </summary>
        static DispatcherTimer timer;
        /// <summary>
        /// Set while a poll runs, so a tick that arrives during a slow poll returns at once instead
        /// of starting a second poll.
        /// </summary>
        static bool polling;
        /// <summary>
        /// The running poll's token source, which lets ClearQueueAsync cancel that poll; it is null
        /// between polls.
        /// </summary>
        static CancellationTokenSource pollCancellation;
        /// <summary>
        /// True while ClearQueueAsync runs; submissions, opening a result, retries and polls are
        /// refused meanwhile.
        /// </summary>
        static bool clearing;
        /// <summary>
        /// Number of submissions, result downloads and retries in progress; ClearQueueAsync refuses
        /// to start while it is nonzero.
        /// </summary>
        static int transfers;
        internal static bool IsClearingQueue => clearing;
        /// <summary>
        /// Does nothing unless the host runs as a monitor, and does nothing after the first call,
        /// so only one timer ever polls.
        /// </summary>
        public static void StartMonitoring()
        {
            if (!RenderCompanionHost.IsMonitor) return;
            if (timer is not null) return;
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += async (_, _) => await PollAsync();
            timer.Start();
        }

        public static void ShowQueue() => RemoteRenderQueueWindow.ShowQueue();

        /// <summary>
        /// Remote rendering accepts only these two engine ids; any other id makes SubmitAsync fail
        /// before files are written.
        /// </summary>
        internal static bool SupportsEngine(string engine) => engine == "CYCLES_DIRECT" || engine == "LUXCORE_HEADLESS";

        internal static IRemoteSceneSnapshot CaptureSnapshot(BlenderRenderSettings settings)
        {
            // Every engine other than LuxCore is captured by the Cycles exporter.
            if (settings.RenderEngineId != "LUXCORE_HEADLESS")
                return CyclesSceneExporter.Capture(settings, true);

            // LuxCore needs the scene HDRI as a file on disk, so a missing or blank file name
            // throws before capture starts.
            var hdri = Global.OpenContext?.HDRIImage;
            var path = hdri?.HDRIFIleName;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("The current scene HDRI image is unavailable.", path);
            // The delegate blocks on the asynchronous controller setup, so the setup runs to
            // completion inside the snapshot's capture call.
            return LuxCoreSceneSnapshot.Capture(settings, () => LuxCoreHeadlessRenderer.ConfigureControllerAsync(8765, settings, hdri, Path.GetFullPath(path)).GetAwaiter().GetResult());
        }

        /// <summary>
        /// Summarises remote Cycles capacity, or returns null when no agent qualifies. Only workers
        /// reported within the last 20 seconds with a positive CyclesLimit count. Workers are
        /// grouped by WorkerGroupId, or by Id when that is blank, and only the newest report in
        /// each group is kept. For example, group A has reports with limits 2 (older) and 4
        /// (newer), and worker B has limit 3 with 1 active; the limit total is 4 + 3 = 7.
        /// </summary>
        internal static string DescribeCyclesConcurrency()
        {
            var now = DateTimeOffset.UtcNow;
            var agents = Workers.Where(worker => now - worker.UpdatedUtc < TimeSpan.FromSeconds(20) && worker.CyclesLimit > 0)
                .GroupBy(worker => string.IsNullOrWhiteSpace(worker.WorkerGroupId) ? worker.Id : worker.WorkerGroupId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(worker => worker.UpdatedUtc).First())
                .ToArray();
            if (agents.Length == 0) return null;
            // Null or negative counts add zero, so one malformed report cannot lower the totals.
            var active = agents.Sum(worker => Math.Max(0, worker.ActiveCycles ?? 0));
            var limit = agents.Sum(worker => Math.Max(0, worker.CyclesLimit ?? 0));
            var ceiling = agents.Sum(worker => Math.Max(0, worker.CyclesCeiling ?? 0));
            // Reported as automatic only when every counted agent is automatic; one configured
            // agent makes the whole line "configured".
            var mode = agents.All(worker => string.Equals(worker.SchedulingMode, "Automatic", StringComparison.OrdinalIgnoreCase)) ? "automatic" : "configured";
            var machines = string.Join(", ", agents.Select(worker => worker.Machine).Distinct(StringComparer.OrdinalIgnoreCase));
            // The ceiling suffix is left off when no agent reports a ceiling.
            return $"Remote renders on {machines}: {active} active / {limit} allowed" + (ceiling > 0 ? $" ({mode} ceiling {ceiling})" : string.Empty);
        }

        /// <summary>
        /// Builds the job record a worker executes. The post-process recipe starts from the
        /// settings and is then adjusted; scene and frame files are attached later by SubmitAsync.
        /// </summary>
        internal static CyclesJob Describe(BlenderRenderSettings settings, RemoteRenderPreferences preferences, string name)
        {
            var recipe = BlenderPostProcessSettings.FromRenderSettings(settings);
            // Ambient-occlusion-only renders turn off the base image and ground reflections and
            // keep only the occlusion layer.
            if (settings.AmbientOcclusionOnly)
            {
                recipe.BaseRenderEnabled = false;
                recipe.AmbientOcclusionEnabled = true;
                recipe.GroundReflectionsEnabled = false;
            }
            // Applies only when the recipe has no background mode of its own and the scene does
            // not use its HDRI. Image maps to 2, VerticalGradient to 3 and any other mode to 1.
            // Gradients take the top color, and the other modes take the flat background color.
            if (recipe.BackgroundMode == 0 && settings.BackgroundMode != BlenderBackgroundMode.Hdri)
            {
                recipe.BackgroundMode = settings.BackgroundMode switch { BlenderBackgroundMode.Image => 2, BlenderBackgroundMode.VerticalGradient => 3, _ => 1 };
                recipe.BackgroundImagePath = settings.BackgroundImagePath;
                recipe.BackgroundTop = settings.BackgroundMode == BlenderBackgroundMode.VerticalGradient
                    ? [settings.GradientTopRed, settings.GradientTopGreen, settings.GradientTopBlue]
                    : [settings.BackgroundRed, settings.BackgroundGreen, settings.BackgroundBlue];
            }
            // Version is 2 when a trial watermark is captured and 1 otherwise. LuxCore jobs always
            // request the AUTO device. Layer output is required when the ground plane, contact
            // occlusion or AO-only mode is on. Result layers are kept unless the preset is Basic.
            var job = new CyclesJob
            {
                Version = RenderLicensePolicy.CaptureTrialWatermark(settings) ? 2 : 1,
                TrialWatermark = RenderLicensePolicy.CaptureTrialWatermark(settings),
                Engine = settings.RenderEngineId,
                Name = name,
                SubmittedBy = preferences.ClientId,
                Delivery = preferences.Delivery,
                Width = settings.Width,
                Height = settings.Height,
                Samples = settings.GetSampleCount(),
                Device = settings.RenderEngineId == "LUXCORE_HEADLESS" ? "AUTO" : settings.CyclesDirectDevice,
                CapturePreset = settings.CapturePreset.ToString(),
                HdriDiffusePercentile = settings.HdriDiffusePercentile,
                RequireLayers = settings.GroundPlaneEnabled || settings.ContactOcclusionEnabled || settings.AmbientOcclusionOnly,
                RetainResultLayers = settings.CapturePreset != RenderCapturePreset.Basic,
                Recipe = new JsonObject
                {
                    ["Defaults"] = JsonSerializer.SerializeToNode(recipe),
                    ["HdriBackground"] = settings.BackgroundMode == BlenderBackgroundMode.Hdri,
                    ["RenderPasses"] = JsonSerializer.SerializeToNode(RenderCapturePassCatalog.Create(settings.RenderEngineId, settings.CapturePreset, "Capture.exr")),
                    ["LuxCoreGround"] = settings.GroundPlaneEnabled,
                    ["LuxCoreAO"] = settings.ContactOcclusionEnabled || settings.AmbientOcclusionOnly,
                    ["AmbientOcclusionSamples"] = settings.GetLayerSampleCount(settings.AmbientOcclusionSamplesPercent),
                    ["GroundShadowSamples"] = settings.GetLayerSampleCount(settings.GroundShadowSamplesPercent),
                    ["GroundReflectionSamples"] = settings.GetLayerSampleCount(settings.GroundReflectionSamplesPercent),
                    ["HiddenEdges"] = "HiddenEdges.png",
                    ["VisibleEdges"] = "VisibleEdges.png",
                    ["Silhouettes"] = "Silhouettes.png",
                    ["CrossHatch"] = "CrossHatch.png"
                }
            };
            return job;
        }

        /// <summary>
        /// Queues the current scene. Errors are shown to the user and not thrown. The transfers
        /// count is raised for the whole call, so cleanup cannot start while files are being
        /// written or published.
        /// </summary>
        internal static async Task SubmitAsync(BlenderRenderSettings settings)
        {
            // Refused outright during cleanup, because cleanup may be deleting the cache and queue
            // folders this call writes into.
            if (clearing) { GlobalCore.UICallback.DisplayError("Wait for queue cleanup to finish before submitting a render."); return; }
            transfers++;
            try
            {
                var preferences = RemoteRenderPreferences.Load();
                preferences.Save();
                var queue = new RenderQueue(preferences.QueueDirectory);
                // Settings are resolved before the engine check, so the check sees the engine that
                // will actually be used.
                settings = RenderSceneSettings.Resolve(settings, _ => { });
                if (!SupportsEngine(settings.RenderEngineId)) throw new InvalidOperationException("Remote rendering supports Cycles Render Engine and LuxCore Render Engine.");
                var root = NewCacheDirectory("submit");
                var scenePath = Path.Combine(root, "scene");
                var framePath = Path.Combine(root, "frame");
                Directory.CreateDirectory(framePath);
                var snapshot = CaptureSnapshot(settings);
                // The frame folder gets the turntable pose, the edge overlay and, through
                // PackageBackground, the background image; all of these are sent together with the
                // job.
                snapshot.WriteRemoteFrame(framePath, settings.TurntableAngleDegrees, settings.TurntableAxis);
                RenderHiddenEdgeOverlay.Save(settings, framePath);
                // Job names are the engine's result label plus the local submit time, for example
                // "... 2024-01-31 14:05:09".
                var job = Describe(settings, preferences, RenderEngineChoices.ResultLabel(settings.RenderEngineId) + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Must follow Describe, because it rewrites the background path inside the recipe
                // Describe built, and must come before submission so the copied image goes out
                // with the frame folder.
                PackageBackground(job, framePath);
                job.SceneId = Guid.NewGuid().ToString("N");
                // Scene writing and publishing run on the thread pool. SceneFiles is set before
                // queue.SubmitAsync so the submitted job lists the published files.
                await Task.Run(async () =>
                {
                    snapshot.WriteRemoteScene(scenePath, CancellationToken.None);
                    job.SceneFiles = await queue.PublishSceneAsync(job.SceneId, scenePath);
                    await queue.SubmitAsync(job, framePath);
                });
                // Monitoring starts after a successful submission, so the result is picked up by
                // later polls.
                StartMonitoring();
                RemoteRenderQueueWindow.ShowQueue();
            }
            catch (Exception exception) { GlobalCore.UICallback.DisplayError("Unable to queue render: " + exception.Message); }
            finally { transfers--; }
        }

        /// <summary>
        /// Copies a background image into the job's frame folder and points the recipe at the copy
        /// by file name only. For example, a source of sky.jpg becomes BackgroundImage.jpg,
        /// overwriting any earlier copy. Nothing happens without a Defaults object or a background
        /// path.
        /// </summary>
        internal static void PackageBackground(CyclesJob job, string directory)
        {
            if (job.Recipe["Defaults"] is not JsonObject defaults) return;
            var source = defaults["BackgroundImagePath"]?.GetValue<string>(); if (string.IsNullOrWhiteSpace(source)) return;
            var name = "BackgroundImage" + Path.GetExtension(source); File.Copy(source, Path.Combine(directory, name), true); defaults["BackgroundImagePath"] = name;
        }

        /// <summary>
        /// Refreshes queue state and reacts to this client's jobs. It returns at once while another
        /// poll or cleanup runs. With no queue directory configured it returns quietly and leaves
        /// Jobs and Workers unchanged.
        /// </summary>
        internal static async Task PollAsync()
        {
            if (polling || clearing) return; polling = true;
            // The token source is published so ClearQueueAsync can cancel this poll. The using
            // statement disposes it when the poll ends, and the finally block then clears the
            // reference.
            using var cancellation = new CancellationTokenSource(); pollCancellation = cancellation;
            var token = cancellation.Token;
            try
            {
                var preferences = RemoteRenderPreferences.Load();
                if (string.IsNullOrWhiteSpace(preferences.QueueDirectory)) return;
                var queue = new RenderQueue(preferences.QueueDirectory);
                (IReadOnlyList<RenderQueueEntry> jobs, IReadOnlyList<RenderWorkerInfo> workers) = await Task.Run(() =>
                {
                    // An unreachable queue folder throws; the catch below turns the message into
                    // ConnectionMessage.
                    if (!Directory.Exists(queue.Root)) throw new DirectoryNotFoundException("Queue directory is offline.");
                    return (queue.ReadJobs(token), queue.ReadWorkers());
                });
                // Checked after the read so that a poll cancelled by cleanup never overwrites the
                // lists cleanup is rebuilding.
                token.ThrowIfCancellationRequested();
                Jobs = jobs; Workers = workers;
                // Uses the same 20-second freshness window as DescribeCyclesConcurrency.
                var online = Workers.Count(w => DateTimeOffset.UtcNow - w.UpdatedUtc < TimeSpan.FromSeconds(20));
                ConnectionMessage = $"{online} worker(s) online — {Jobs.Count(j => j.Status.State == RenderJobState.Queued)} queued";
                Updated?.Invoke();
                foreach (var entry in Jobs.Where(x => x.Job.SubmittedBy == preferences.ClientId))
                {
                    token.ThrowIfCancellationRequested();
                    // Turntable and animation jobs are skipped here, so this loop shows no preview
                    // or completion window for them.
                    if (RemoteTurntableRenderer.IsTurntableJob(entry.Job) || RemoteAnimationRenderer.IsAnimationJob(entry.Job)) continue;
                    var id = entry.Job.Id;
                    // A running preview job gets a window only when its preview path changed since
                    // the last display and the user has not closed its window. The image is copied
                    // into a fresh cache folder, so the window does not open the queue's own file.
                    if (entry.Job.Delivery == RenderDeliveryMode.Preview && entry.Status.State == RenderJobState.Running)
                    {
                        var preview = entry.Status.Preview;
                        if (preview is not null && !closedPreviews.Contains(id) && shownPreviews.GetValueOrDefault(id) != preview)
                        {
                            var directory = NewCacheDirectory("preview");
                            var image = Path.Combine(directory, "Preview.png");
                            await Task.Run(() => File.Copy(RenderQueue.SafePath(queue.JobDirectory(id), preview), image));
                            token.ThrowIfCancellationRequested();
                            // Recorded only after the copy succeeds, so a failed copy is attempted
                            // again on the next poll.
                            shownPreviews[id] = preview;
                            if (previewWindows.TryGetValue(id, out var preview_window)) preview_window.UpdateImage(image, entry.Job.Name);
                            else
                            {
                                preview_window = new WpfRenderResultWindow(image, entry.Job.Name);
                                TrackPreviewWindow(id, preview_window);
                                // The window's stop action cancels the job through the queue;
                                // failures are shown and not thrown.
                                preview_window.SetStopRenderingAction(async () =>
                                {
                                    try { await Task.Run(() => queue.Cancel(id)); }
                                    catch (Exception exception) { ShowMonitorError(exception.Message); }
                                });
                                preview_window.Show();
                            }
                        }
                    }
                    // Finished jobs are announced once. The id is added to a freshly loaded copy
                    // of the preferences, so other preference changes saved since this poll began
                    // are kept. The in-memory copy is updated too.
                    if ((entry.Status.State is RenderJobState.Succeeded or RenderJobState.Failed or RenderJobState.Cancelled or RenderJobState.Interrupted) && !preferences.Notified.Contains(id))
                    {
                        WpfRenderResultWindow previewCompletion = null;
                        // A successful preview job finishes in its preview window. If the user
                        // closed that window, previewCompletion stays null and the full completion
                        // notice is shown instead.
                        if (entry.Status.State == RenderJobState.Succeeded && entry.Job.Delivery == RenderDeliveryMode.Preview)
                            previewCompletion = await CompletePreviewAsync(queue, entry.Job, token);
                        token.ThrowIfCancellationRequested();
                        // Marks an existing preview window complete for every finished state, not
                        // only for success.
                        if (previewWindows.TryGetValue(id, out var completedPreview)) completedPreview.SetRenderingComplete();
                        var latest = RemoteRenderPreferences.Load();
                        latest.Notified.Add(id);
                        latest.Save();
                        preferences.Notified.Add(id);
                        if (previewCompletion is not null) ShowBriefCompletion(entry.Job, previewCompletion);
                        else ShowCompletion(entry, queue);
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception) { ConnectionMessage = exception.Message; Updated?.Invoke(); }
            finally { polling = false; pollCancellation = null; }
        }
        /// <summary>
        /// Registers a job's preview window. Closing it removes the live entry and marks the id so
        /// that no later poll or completion reopens a preview.
        /// </summary>
        static void TrackPreviewWindow(string id, WpfRenderResultWindow window)
        {
            TrackJobWindow(id, window);
            previewWindows[id] = window;
            window.Closed += (_, _) =>
            {
                previewWindows.Remove(id);
                closedPreviews.Add(id);
            };
        }

        /// <summary>
        /// Adds a window to its job's set. The Closed handler is attached only on the first add,
        /// and the id is dropped when its last window closes.
        /// </summary>
        static void TrackJobWindow(string id, ApplicationWindow window)
        {
            if (!jobWindows.TryGetValue(id, out var windows)) jobWindows[id] = windows = [];
            if (!windows.Add(window)) return;
            window.Closed += (_, _) =>
            {
                windows.Remove(window);
                if (windows.Count == 0) jobWindows.Remove(id);
            };
        }

        /// <summary>
        /// Downloads the final image into the job's preview window, or returns null if the user
        /// closed the preview before or during the download. The window is reused if it is still
        /// open and created otherwise.
        /// </summary>
        internal static async Task<WpfRenderResultWindow> CompletePreviewAsync(RenderQueue queue, CyclesJob job, CancellationToken token = default)
        {
            if (closedPreviews.Contains(job.Id)) return null;
            var image = await DownloadResultAsync(queue, job, token);
            token.ThrowIfCancellationRequested();
            if (closedPreviews.Contains(job.Id)) return null;
            WpfRenderResultWindow window;
            if (previewWindows.TryGetValue(job.Id, out window)) window.UpdateImage(image, job.Name);
            else
            {
                window = new WpfRenderResultWindow(image, job.Name);
                TrackPreviewWindow(job.Id, window);
                window.Show();
            }
            window.SetRenderingComplete();
            return window;
        }

        /// <summary>
        /// Shows a small non-activating notice centred on the owner that closes itself after three
        /// seconds. Closing it early stops the timer, so the timer never tries to close it a second
        /// time.
        /// </summary>
        internal static ApplicationWindow ShowBriefCompletion(CyclesJob job, ApplicationWindow owner)
        {
            var notice = new ApplicationWindow
            {
                Title = "Remote render", Width = 360, SizeToContent = SizeToContent.Height,
                CanResize = false, ShowInTaskbar = false, ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new TextBlock { Text = job.Name + "\nRendering complete.", Margin = new Thickness(16), TextWrapping = Avalonia.Media.TextWrapping.Wrap }
            };
            var dismiss = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            dismiss.Tick += (_, _) => { dismiss.Stop(); notice.Close(); };
            notice.Closed += (_, _) => dismiss.Stop();
            TrackJobWindow(job.Id, notice);
            notice.Show(owner); dismiss.Start();
            return notice;
        }

        /// <summary>
        /// Completion dialog with the job's state and message. Only succeeded jobs get an Open
        /// result button; the dialog closes after a successful open and stays open when the open
        /// fails.
        /// </summary>
        static void ShowCompletion(RenderQueueEntry entry, RenderQueue queue)
        {
            var panel = new StackPanel { Margin = new Thickness(16), Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = entry.Job.Name + "\n" + entry.Status.State + ": " + entry.Status.Message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            var notice = new ApplicationWindow { Title = "Remote render", Width = 430, SizeToContent = SizeToContent.Height, Content = panel };
            TrackJobWindow(entry.Job.Id, notice);
            if (entry.Status.State == RenderJobState.Succeeded)
            {
                var open = new Button { Content = "Open result" };
                open.Click += async (_, _) =>
                {
                    try
                    {
                        await OpenResultAsync(queue, entry.Job);
                        notice.Close();
                    }
                    catch (Exception exception) { ShowMonitorError(exception.Message); }
                };
                panel.Children.Add(open);
            }
            var close = new Button { Content = "Close" };
            close.Click += (_, _) => notice.Close();
            panel.Children.Add(close);
            notice.Show();
        }

        /// <summary>
        /// Unlike SubmitAsync, this throws during cleanup so the caller reports the error. The
        /// download counts as a transfer, which blocks cleanup until the window is shown.
        /// </summary>
        internal static async Task OpenResultAsync(RenderQueue queue, CyclesJob job)
        {
            if (clearing) throw new InvalidOperationException("Wait for queue cleanup to finish before opening a result.");
            transfers++;
            try
            {
                var window = new WpfRenderResultWindow(await DownloadResultAsync(queue, job), job.Name);
                TrackJobWindow(job.Id, window);
                window.Show();
            }
            finally { transfers--; }
        }

        /// <summary>
        /// Uses the UI callback when one is set and otherwise opens its own window, for example in
        /// a monitor process without that callback.
        /// </summary>
        static void ShowMonitorError(string message)
        {
            if (GlobalCore.UICallback is not null) { GlobalCore.UICallback.DisplayError(message); return; }
            var window = new ApplicationWindow { Title = "Render Monitor", Width = 500, SizeToContent = SizeToContent.Height, Content = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(16) } };
            window.Show();
        }

        /// <summary>
        /// Downloads a result into a fresh cache folder on the thread pool. When the job kept its
        /// layers and a post-process sidecar came with it, the sidecar's paths are resolved against
        /// the download folder and the file is written back.
        /// </summary>
        static async Task<string> DownloadResultAsync(RenderQueue queue, CyclesJob job, CancellationToken token = default)
        {
            var destination = NewCacheDirectory("result");
            return await Task.Run(async () =>
            {
                var image = await queue.DownloadResultAsync(job.Id, destination, token);
                token.ThrowIfCancellationRequested();
                var sidecar = Path.Combine(destination, "Final.postprocess.json");
                if (job.RetainResultLayers && File.Exists(sidecar))
                {
                    var metadata = RenderQueue.ReadJson<JsonObject>(sidecar);
                    CyclesOutput.ResolvePaths(metadata, destination);
                    RenderQueue.WriteJson(sidecar, metadata);
                }
                return image;
            });
        }

        /// <summary>
        /// Only failed, cancelled or interrupted jobs may be retried. A running job is refused even
        /// when its worker stopped reporting.
        /// </summary>
        internal static async Task RetryAsync(RenderQueueEntry entry)
        {
            if (clearing) throw new InvalidOperationException("Wait for queue cleanup to finish before retrying a render.");
            transfers++;
            try
            {
                if (entry.Status.State is not (RenderJobState.Failed or RenderJobState.Cancelled or RenderJobState.Interrupted))
                    throw new InvalidOperationException("Only finished or explicitly interrupted jobs can be retried. A lost heartbeat alone does not release a running job.");
                var preferences = RemoteRenderPreferences.Load();
                var queue = new RenderQueue(preferences.QueueDirectory);
                await Task.Run(() => queue.RetryJobAsync(entry.Job.Id));
            }
            finally { transfers--; }
        }

        /// <summary>
        /// Clears or force-cancels the queue. It refuses while another cleanup or any transfer
        /// runs. In order, it cancels and waits for the running poll, pauses the companion host,
        /// and clears the queue with a 30-second allowance. It then drops notified ids of removed
        /// jobs and, in Remove mode only, clears generated picture outputs and possibly the local
        /// cache. The finally block always rebuilds Jobs and clears the flag.
        /// </summary>
        internal static async Task<RenderQueueClearResult> ClearQueueAsync(RenderQueue queue, IProgress<string> progress = null, string cacheRoot = null, CancellationToken token = default, RenderQueueCleanupMode mode = RenderQueueCleanupMode.Remove)
        {
            if (clearing || transfers != 0) throw new InvalidOperationException("Wait for current uploads/downloads or queue cleanup to finish, then try again.");
            clearing = true; var result = new RenderQueueClearResult([], [], []); var displayedRemovals = new HashSet<string>();
            // Closes every window of a removed job and forgets its preview state.
            // displayedRemovals makes repeat calls for the same id do nothing. The window set is
            // copied first because each Closed handler removes itself from it.
            void ForgetWindows(string id)
            {
                if (!displayedRemovals.Add(id)) return;
                if (jobWindows.TryGetValue(id, out var windows)) foreach (var window in windows.ToArray()) window.Close();
                shownPreviews.Remove(id); previewWindows.Remove(id); closedPreviews.Remove(id);
            }
            try
            {
                progress?.Report("Stopping queue refresh/downloads before cleanup...");
                pollCancellation?.Cancel();
                while (polling) await Task.Delay(50, token);
                await RenderCompanionHost.PauseForQueueCleanupAsync(queue.Root, token);
                // Progress<T> runs ForgetWindows on the context captured when it is created, so
                // windows close as each job is removed, not only at the end.
                var removedProgress = new Progress<string>(ForgetWindows);
                result = await Task.Run(() => queue.ClearAsync(TimeSpan.FromSeconds(30), progress, token, removedProgress, mode));
                var removed = result.RemovedJobs.ToHashSet();
                // Catches removed ids whose progress reports were not handled; ids already
                // forgotten are skipped.
                foreach (var id in removed) ForgetWindows(id);
                var preferences = RemoteRenderPreferences.Load();
                if (preferences.Notified.RemoveAll(removed.Contains) > 0) preferences.Save();
                if (result.Stopped) return Report(result);
                token.ThrowIfCancellationRequested();
                // Cancel mode keeps all files: it re-reads the queue and returns without touching
                // pictures or the local cache.
                if (mode == RenderQueueCleanupMode.Cancel)
                {
                    Jobs = await Task.Run(() => queue.ReadJobs(token));
                    return Report(result);
                }
                var archived = await RenderCompanionHost.ClearPictureOutputsAsync(queue, progress, token, cacheRoot is null ? null : Path.Combine(cacheRoot, "Pictures"), cacheRoot is null ? null : Path.Combine(cacheRoot, "Batches"));
                result = result with { Errors = result.Errors.Concat(archived).ToArray() };
                progress?.Report("Refreshing remaining queue entries...");
                Jobs = await Task.Run(() => queue.ReadJobs(token));
                token.ThrowIfCancellationRequested();
                var errors = result.Errors.ToList();
                // The local cache is deleted only when cleanup completed, no jobs remain and no
                // job window is open; otherwise open windows could still be showing cached files.
                if (result.Complete && Jobs.Count == 0 && jobWindows.Count == 0)
                {
                    errors.AddRange(await Task.Run(() => ClearLocalCache(cacheRoot, token, progress)));
                }
                else if (result.Complete && Jobs.Count == 0 && jobWindows.Count != 0)
                    errors.Add("Local downloads are still in use by result windows from another queue; close those windows and clear again.");
                result = result with { Errors = errors.ToArray() };
                return Report(result);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return Report(result with { Stopped = true }); }
            finally
            {
                var cancelled = result.CancelledJobs.ToHashSet();
                // Jobs removed during this run are dropped from the list, and force-cancelled jobs
                // are shown as Cancelled with a note that their files were kept. This runs on
                // success, on a stop and on failure.
                Jobs = Jobs.Where(j => !displayedRemovals.Contains(j.Job.Id)).Select(j => cancelled.Contains(j.Job.Id) ? new RenderQueueEntry(j.Job, new RenderStatus { State = RenderJobState.Cancelled, Message = "Force cancelled; files kept." }) : j).ToArray();
                RenderCompanionHost.MarkForceCancelledBatches(queue.Root, cancelled);
                clearing = false; Updated?.Invoke();
            }
            // Sets the status line. In Cancel mode it reports the revoked count and errors.
            // Otherwise it reports a stop, full completion, or the removed count with the jobs
            // still stopping and the errors.
            RenderQueueClearResult Report(RenderQueueClearResult value)
            {
                ConnectionMessage = mode == RenderQueueCleanupMode.Cancel
                    ? $"{(value.Stopped ? "Force cancellation stopped." : "Force cancellation finished.")} Revoked {value.CancelledJobs.Length} job(s). Files kept; submit a new render to restart. " + string.Join("; ", value.Errors)
                    : value.Stopped
                        ? $"Cleanup stopped. Removed {value.RemovedJobs.Length} job(s). Remaining files were kept; Clear can resume cleanup."
                        : value.Complete
                            ? "Queue, local cache and matching generated render files in Pictures cleared."
                            : $"Removed {value.RemovedJobs.Length} job(s). {value.PendingJobs.Length} worker job(s) still stopping. " + string.Join("; ", value.Errors);
                return value;
            }
        }
        /// <summary>
        /// Deletes per-use cache folders under the given root, or under the default root
        /// NewCacheDirectory also uses. Only folders named by a 32-digit GUID are removed, so
        /// unrelated folders stay. IO and permission errors are collected and the rest continue,
        /// while cancellation propagates.
        /// </summary>
        static IEnumerable<string> ClearLocalCache(string cacheRoot, CancellationToken token, IProgress<string> progress)
        {
            var errors = new List<string>();
            var root = cacheRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowerSurfacing", "RemoteRenders");
            foreach (var kind in new[] { "submit", "preview", "result", "retry" })
            {
                token.ThrowIfCancellationRequested();
                progress?.Report("Clearing local downloaded files: " + kind);
                try
                {
                    var directory = RenderQueue.SafePath(root, kind);
                    if (!Directory.Exists(directory)) continue;
                    foreach (var cache in Directory.EnumerateDirectories(directory))
                    {
                        token.ThrowIfCancellationRequested();
                        var name = Path.GetFileName(cache);
                        if (Guid.TryParseExact(name, "N", out _))
                        {
                            try { RenderQueue.DeleteGeneratedDirectory(root, kind + "/" + name, token, progress); }
                            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { errors.Add("Local cache: " + exception.Message); }
                        }
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { errors.Add("Local cache: " + exception.Message); }
            }
            return errors;
        }
        /// <summary>
        /// Creates and returns a new uniquely named folder for one submission, preview or download.
        /// ClearLocalCache later recognises it by its GUID name.
        /// </summary>
        internal static string NewCacheDirectory(string kind)
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowerSurfacing", "RemoteRenders", kind, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory); return directory;
        }
    }
}
