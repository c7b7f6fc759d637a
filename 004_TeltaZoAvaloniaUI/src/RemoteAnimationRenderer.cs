/*
 * Renders an animation on remote workers as one queued job per output frame and shutter sample.
 * RenderAsync validates the inputs and builds an instance; RunAsync then uploads the shared scene
 * once, creates the jobs by cloning a prototype job, uploads each job's frame data and publishes
 * the batch. After that it either hands the job ids to a companion monitor and returns, or
 * receives results in job order and writes one PNG per output frame, blending samples when there
 * are several. The jobs, submitted and batchReleased fields carry state from upload to the failure
 * path, which cancels queued work, and the scratch folder is deleted on every exit.
 */
namespace Teltazo.AvaloniaUI;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

/// <summary>Renders a whole animation remotely as one queued job per frame and shutter sample.</summary>
internal sealed partial class RemoteAnimationRenderer
{
    /// <summary>
    /// One id shared by every job, the manifest and the published batch; IsAnimationJob relies on
    /// jobs having this BatchId.
    /// </summary>
    private readonly string batchId = Guid.NewGuid().ToString("N");
    private readonly RenderQueue queue;
    private readonly IRemoteSceneSnapshot snapshot;
    private readonly BlenderRenderSettings settings;
    private readonly IReadOnlyList<IwCamera> cameras;
    private readonly IReadOnlyList<IReadOnlyDictionary<Guid, IwAxis2Placement>> objectTransforms;
    private readonly IReadOnlyList<IReadOnlyDictionary<Guid, double>>? objectOpacities;
    private readonly int framesPerSecond;
    private readonly AnimationFrameRange sourceRange;
    private readonly int temporalSamples;
    private readonly bool separateMonitor;
    /// <summary>
    /// Set only after PublishBatch succeeds; in separate-monitor mode a failure after release
    /// leaves the jobs running for the companion host instead of cancelling them.
    /// </summary>
    private bool batchReleased;
    /// <summary>
    /// The camera list holds temporalSamples entries per output frame, so 48 cameras with 4 samples
    /// give 12 frames; RenderAsync rejects counts that do not divide evenly.
    /// </summary>
    private int FrameCount => cameras.Count / temporalSamples;
    /// <summary>
    /// Shared job fields; SceneId and SceneFiles are set on it before CreateJobs copies it into
    /// every job.
    /// </summary>
    private readonly CyclesJob prototype;
    /// <summary>
    /// Null until SubmitBatchAsync creates the jobs, so RunAsync reads it only after that call
    /// completes.
    /// </summary>
    private IReadOnlyList<CyclesJob>? jobs;
    /// <summary>
    /// A fresh folder per instance under a fixed temp root; DeleteScratch refuses to delete
    /// anything outside that root.
    /// </summary>
    private readonly string scratch = Path.Combine(Path.GetTempPath(), "PowerSurfacingStudio", "RemoteAnimation", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Only jobs actually queued, so a failure partway through upload cancels just those.
    /// </summary>
    private readonly List<CyclesJob> submitted = [];
    /// <summary>
    /// Kept across progress callbacks so a worker group stays counted once it has taken any job
    /// from this batch, even after it moves on.
    /// </summary>
    private readonly HashSet<string> seenWorkerGroups = new(StringComparer.OrdinalIgnoreCase);

    private RemoteAnimationRenderer(IRemoteSceneSnapshot snapshot, BlenderRenderSettings settings, IReadOnlyList<IwCamera> cameras,
        IReadOnlyList<IReadOnlyDictionary<Guid, IwAxis2Placement>> objectTransforms, int framesPerSecond, RemoteRenderPreferences preferences,
        IReadOnlyList<IReadOnlyDictionary<Guid, double>>? objectOpacities, AnimationFrameRange sourceRange, int temporalSamples, bool separateMonitor)
    {
        this.snapshot = snapshot;
        this.settings = settings;
        this.cameras = cameras;
        this.objectTransforms = objectTransforms;
        this.objectOpacities = objectOpacities;
        this.framesPerSecond = framesPerSecond;
        this.sourceRange = sourceRange;
        this.temporalSamples = temporalSamples;
        this.separateMonitor = separateMonitor;
        queue = new(preferences.QueueDirectory);
        prototype = RemoteRenderClient.Describe(settings, preferences, "Animation " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        prototype.CapturePreset = "PngImage";
        prototype.RetainResultLayers = false;
        prototype.SceneId = Guid.NewGuid().ToString("N");
        // The constructor runs synchronously inside RenderAsync, so an invalid prototype throws
        // directly to the caller rather than through the returned task, and before any upload.
        RenderQueue.Validate(prototype);
    }

    /// <summary>
    /// A null job, or one without a batch id or an Animation object in its recipe, is not treated
    /// as an animation job.
    /// </summary>
    internal static bool IsAnimationJob(CyclesJob job) => job?.BatchId is not null && job.Recipe?["Animation"] is JsonObject;

    internal static Task<string> RenderAsync(IRemoteSceneSnapshot snapshot, BlenderRenderSettings settings, IReadOnlyList<IwCamera> cameras,
        IReadOnlyList<IReadOnlyDictionary<Guid, IwAxis2Placement>> objectTransforms, int framesPerSecond, RemoteRenderPreferences preferences,
        string outputDirectory, Action<RemoteAnimationProgress>? progress, Action<int>? frameCompleted, CancellationToken token,
        IReadOnlyList<IReadOnlyDictionary<Guid, double>>? objectOpacities = null, AnimationFrameRange? sourceRange = null,
        int temporalSamples = 1, bool separateMonitor = false)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(cameras);
        ArgumentNullException.ThrowIfNull(objectTransforms);
        ArgumentNullException.ThrowIfNull(preferences);

        if (!RemoteRenderClient.SupportsEngine(settings.RenderEngineId))
        {
            throw new InvalidOperationException("Remote animation rendering requires Cycles Render Engine or LuxCore Render Engine.");
        }

        if (cameras.Count == 0 || objectTransforms.Count != cameras.Count || framesPerSecond <= 0)
        {
            throw new ArgumentException("One object transform set per animation frame and a positive frame rate are required.");
        }

        if (objectOpacities is not null && objectOpacities.Count != cameras.Count)
        {
            throw new ArgumentException("One opacity set per animation frame is required.");
        }

        // For example, 10 cameras with 3 samples are rejected because the last frame would lack a
        // full set of samples.
        if (temporalSamples is < 1 or > 64 || cameras.Count % temporalSamples != 0)
        {
            throw new ArgumentException("A complete set of 1–64 shutter samples per output frame is required.");
        }

        int frameCount = cameras.Count / temporalSamples;
        // The default range uses (frameCount − 1) / fps as its first argument, so 25 frames at 24
        // fps give 1.0; the check below also guards a range passed in by the caller.
        sourceRange ??= AnimationFrameRange.FromFrames((frameCount - 1) / (double)framesPerSecond, framesPerSecond, 1, frameCount);
        if (sourceRange.FrameCount != frameCount || sourceRange.FramesPerSecond != framesPerSecond)
        {
            throw new ArgumentException("The source animation range must match the supplied frames and frame rate.");
        }

        return new RemoteAnimationRenderer(snapshot, settings.ResolvedCopy(), cameras, objectTransforms,
            framesPerSecond, preferences, objectOpacities, sourceRange,
            temporalSamples, separateMonitor).RunAsync(outputDirectory, progress, frameCompleted, token);
    }

    private async Task<string> RunAsync(string outputDirectory, Action<RemoteAnimationProgress>? progress,
        Action<int>? frameCompleted, CancellationToken token)
    {
        try
        {
            await SubmitBatchAsync(outputDirectory, progress, token);

            // The companion host takes over receiving and saving the frames, so this method
            // returns as soon as the batch is handed off, before any frame is rendered.
            if (separateMonitor)
            {
                await RenderCompanionHost.SubmitAsync(batchId, queue.Root, outputDirectory,
                    framesPerSecond, jobs!.Select(job => job.Id));
                return outputDirectory;
            }

            // The receiver's batch callback is reported as Rendering progress together with the
            // current worker concurrency summary; the receiver is disposed when the loop ends or
            // throws.
            await using var receiver = new RemoteBatchReceiver(queue, jobs!, Path.Combine(scratch, "results"),
                batch => progress?.Invoke(new RemoteAnimationProgress(RemoteAnimationProgressStage.Rendering, 0, FrameCount, 0,
                    batch.Detail, DescribeCyclesConcurrency(), batch)), token);
            for (int sequentialFrame = 0; sequentialFrame < FrameCount; sequentialFrame++)
            {
                List<string> samples = new(temporalSamples);
                for (int sample = 0; sample < temporalSamples; sample++)
                {
                    // Job index is frame × samples + sample, matching CreateJobs; with 4 samples,
                    // frame 2 sample 1 is job 9. Results are awaited in this order even if later
                    // jobs finish first.
                    samples.Add(await receiver.ReceiveAsync(sequentialFrame * temporalSamples + sample, token));
                }
                string framePath = Path.Combine(outputDirectory, TurntableRenderSettings.FrameFileName(sequentialFrame));
                if (temporalSamples > 1)
                {
                    await TurntableTemporalAccumulator.BlendPngsAsync(samples, framePath, token);
                }
                else
                {
                    // With overwrite disabled, an existing frame file throws, which sends control
                    // to the catch block and cancels the remaining jobs.
                    await Task.Run(() => File.Copy(samples[0], framePath, overwrite: false), token);
                }
                frameCompleted?.Invoke(sequentialFrame + 1);

                // The second argument stays true until the last frame has been saved.
                receiver.Report($"Saved local frame {sequentialFrame + 1}/{FrameCount}.", sequentialFrame + 1 < FrameCount);
            }
            return outputDirectory;
        }
        catch
        {
            // Jobs are cancelled on any failure except when the batch was already released to the
            // separate monitor, which then owns it.
            if (!separateMonitor || !batchReleased)
            {
                await Task.Run(CancelUnfinishedJobs);
            }
            throw;
        }
        finally
        {
            await Task.Run(DeleteScratch);
        }
    }

    private Task SubmitBatchAsync(string outputDirectory, Action<RemoteAnimationProgress>? progress, CancellationToken token)
    {
        return Task.Run(async () =>
        {
            // The queue must be initialized before the scene is published or any job submitted.
            queue.Initialize();
            progress?.Invoke(new RemoteAnimationProgress(RemoteAnimationProgressStage.UploadingSharedScene, 0, FrameCount, 0,
                "Uploading the shared animation geometry and textures...", null));

            string sceneDirectory = Path.Combine(scratch, "scene");
            snapshot.WriteRemoteScene(sceneDirectory, token);
            RemoteRenderClient.PackageBackground(prototype, sceneDirectory);
            // The scene is uploaded once; storing its file list on the prototype before CreateJobs
            // puts it in every job.
            prototype.SceneFiles = await queue.PublishSceneAsync(prototype.SceneId, sceneDirectory, token);

            jobs = CreateJobs();
            // The manifest is written to the output folder before any frame data is uploaded and
            // records, per job, its sample, source frame and source time.
            RenderQueue.WriteJson(Path.Combine(outputDirectory, "RemoteAnimation.json"), new
            {
                formatVersion = 1,
                batchId,
                queueDirectory = queue.Root,
                sceneId = prototype.SceneId,
                fps = framesPerSecond,
                frameCount = FrameCount,
                sourceSamplesPerFrame = temporalSamples,
                jobs = jobs.Select(job => new
                {
                    jobId = job.Id,
                    sequenceFrame = job.Frame,
                    sample = job.Recipe["Animation"]?["Sample"],
                    sourceFrame = job.Recipe["Animation"]?["SourceFrame"],
                    sourceTimeSeconds = job.Recipe["Animation"]?["TimeSeconds"]
                })
            });

            // One input folder is reused for every job; each job's data is written and fully
            // submitted before the next iteration overwrites it.
            string input = Path.Combine(scratch, "frame");
            for (int i = 0; i < jobs.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                snapshot.WriteRemoteFrame(input, cameras[i], settings.Width, settings.Height, objectTransforms[i], objectOpacities?[i]);
                await queue.SubmitAsync(jobs[i], input, token);
                submitted.Add(jobs[i]);
                // Reports completed output frames: with 4 samples, after job index 5 the count is
                // (5 + 1) / 4 = 1.
                progress?.Invoke(new RemoteAnimationProgress(RemoteAnimationProgressStage.UploadingFrames, (i + 1) / temporalSamples, FrameCount, 0,
                    $"Uploading frame {i / temporalSamples + 1}/{FrameCount}, sample {i % temporalSamples + 1}/{temporalSamples}...", null));
            }

            // Checking cancellation again ensures a cancelled run never publishes a batch.
            token.ThrowIfCancellationRequested();
            // Publishing only after every job is queued keeps the batch from appearing with part
            // of its jobs missing.
            queue.PublishBatch(new RenderBatch(batchId, prototype.Name, jobs.Select(job => job.Id).ToArray(), framesPerSecond));
            batchReleased = true;

            RemoteRenderClient.StartMonitoring();
            progress?.Invoke(new RemoteAnimationProgress(RemoteAnimationProgressStage.WaitingForWorkers, 0, FrameCount, 0,
                $"All {FrameCount} frames ({jobs.Count} shutter samples) uploaded. Waiting for remote workers...", null));
        }, token);
    }

    private IReadOnlyList<CyclesJob> CreateJobs()
    {
        // The prototype is serialized once, and each deserialization yields an independent job
        // that can be changed without affecting the others.
        string template = JsonSerializer.Serialize(prototype);
        List<CyclesJob> result = new(cameras.Count);
        for (int sequentialFrame = 0; sequentialFrame < cameras.Count; sequentialFrame++)
        {
            // The loop variable is the job index, not the output frame: with 3 samples, index 7
            // gives source frame 2 and sample 1, stored one-based as Frame 3 and Sample 2.
            int sourceFrame = sequentialFrame / temporalSamples;
            int sample = sequentialFrame % temporalSamples;
            CyclesJob job = JsonSerializer.Deserialize<CyclesJob>(template)!;
            job.Id = Guid.NewGuid().ToString("N");
            job.BatchId = batchId;
            job.Frame = sourceFrame + 1;
            // Adding one tick per job gives strictly increasing submit times in job order.
            job.SubmittedUtc = prototype.SubmittedUtc.AddTicks(sequentialFrame);
            job.Name = $"{prototype.Name} - frame {sourceFrame + 1}/{FrameCount}, sample {sample + 1}/{temporalSamples}";
            job.Recipe["Animation"] = new JsonObject
            {
                ["Frame"] = sourceFrame + 1,
                ["Sample"] = sample + 1,
                ["SamplesPerFrame"] = temporalSamples,
                ["SourceFrame"] = sourceRange.FirstFrame + sourceFrame,
                ["TimeSeconds"] = AnimationTemporalSampling.TimeAt(sourceRange, sourceFrame, sample, temporalSamples),
                ["FramesPerSecond"] = framesPerSecond
            };
            result.Add(job);
        }
        return result;
    }

    private string? DescribeCyclesConcurrency()
    {
        // Only workers that reported within the last 20 seconds and have a positive Cycles limit
        // are considered.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var workers = RemoteRenderClient.Workers
            .Where(worker => now - worker.UpdatedUtc < TimeSpan.FromSeconds(20) && worker.CyclesLimit > 0).ToArray();

        if (jobs is not null)
        {
            // Any worker group currently running a job from this batch is remembered for later
            // summaries.
            var jobIds = jobs.Select(job => job.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var worker in workers.Where(worker => worker.JobId is not null && jobIds.Contains(worker.JobId)))
            {
                seenWorkerGroups.Add(WorkerGroup(worker));
            }
        }

        // Keeps the newest report per remembered group so each group is counted once.
        var latestPerWorker = workers.Where(worker => seenWorkerGroups.Contains(WorkerGroup(worker))).GroupBy(WorkerGroup, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(worker => worker.UpdatedUtc).First()).ToArray();
        if (latestPerWorker.Length == 0)
        {
            return null;
        }

        // Missing or negative counts contribute zero to each sum.
        int active = latestPerWorker.Sum(worker => Math.Max(0, worker.ActiveCycles ?? 0));
        int allowed = latestPerWorker.Sum(worker => Math.Max(0, worker.CyclesLimit ?? 0));
        int ceiling = latestPerWorker.Sum(worker => Math.Max(0, worker.CyclesCeiling ?? 0));
        // The mode reads automatic only if every counted worker reports Automatic scheduling.
        string mode = latestPerWorker.All(static worker => string.Equals(worker.SchedulingMode, "Automatic",
            StringComparison.OrdinalIgnoreCase)) ? "automatic" : "configured";
        string machines = string.Join(", ", latestPerWorker.Select(static worker => worker.Machine).Distinct(StringComparer.OrdinalIgnoreCase));
        // For two machines with 3 active jobs, 4 allowed and a ceiling of 8, this gives "Remote
        // renders on M1, M2: 3 active / 4 allowed (automatic ceiling 8)"; the ceiling part is
        // omitted when the ceiling sum is zero.
        return $"Remote renders on {machines}: {active} active / {allowed} allowed" + (ceiling > 0 ? $" ({mode} ceiling {ceiling})" : string.Empty);
    }

    /// <summary>
    /// Only jobs that reached the queue are passed for cancellation; the returned list is not used
    /// by its callers here.
    /// </summary>
    private List<string> CancelUnfinishedJobs() => RemoteQueueCancellation.CancelUnfinished(queue, submitted);

    /// <summary>
    /// Workers without a group id are grouped by their own id.
    /// </summary>
    private static string WorkerGroup(RenderWorkerInfo worker) => string.IsNullOrWhiteSpace(worker.WorkerGroupId) ? worker.Id : worker.WorkerGroupId!;

    private void DeleteScratch()
    {
        try
        {
            // The trailing separator keeps the prefix test from matching a sibling folder whose
            // name merely starts with RemoteAnimation.
            string root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "PowerSurfacingStudio", "RemoteAnimation")) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(scratch);
            if (target.StartsWith(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(target))
            {
                Directory.Delete(target, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* Leaving a small cache item is safe. */ }
    }
}
