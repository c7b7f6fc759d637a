using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.AvaloniaUI;

/// <summary>State of a remote render job as its worker reports it in status.json.</summary>
internal enum RenderJobState { Queued, Starting, Running, Rendering, Done, Succeeded, Failed, Cancelled, Interrupted, TimedOut }

/// <summary>How a finished remote render comes back: the original files, compressed, or a preview.</summary>
public enum RenderDeliveryMode { Direct, Compress, Preview, PreviewThenOriginal }

/// <summary>Clear removes finished jobs and waits for active ones to stop; Cancel only revokes
/// active jobs and keeps files; Delete and Remove take every job out at once.</summary>
internal enum RenderQueueCleanupMode { Clear, Cancel, Delete, Remove }

/// <summary>One render job as submitted to the queue (jobs/&lt;Id&gt;/job.json).</summary>
internal sealed class CyclesJob
{
    public int Version { get; set; } = 1;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? BatchId { get; set; }
    public int Frame { get; set; }
    public string Name { get; set; } = "";
    public string Engine { get; set; } = "";
    public string? SubmittedBy { get; set; }
    public DateTimeOffset SubmittedUtc { get; set; } = DateTimeOffset.UtcNow;
    public RenderDeliveryMode Delivery { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Samples { get; set; }
    public string? Device { get; set; }
    public string? CapturePreset { get; set; }
    public double HdriDiffusePercentile { get; set; }
    public bool RequireLayers { get; set; }
    public bool RetainResultLayers { get; set; }
    public bool TrialWatermark { get; set; }
    public JsonObject Recipe { get; set; } = new();
    public string? SceneId { get; set; }
    public string[]? SceneFiles { get; set; }
}

/// <summary>A worker's report of one job (jobs/&lt;Id&gt;/status.json). Preview and Result are file
/// names relative to the job directory.</summary>
internal sealed class RenderStatus
{
    public RenderJobState State { get; set; } = RenderJobState.Queued;
    public string? Message { get; set; }
    public double Percent { get; set; }
    public int Samples { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string? Preview { get; set; }
    public string? Result { get; set; }
}

/// <summary>A worker's heartbeat (workers/&lt;Id&gt;.json).</summary>
internal sealed class RenderWorkerInfo
{
    public string Id { get; set; } = "";
    public string? WorkerGroupId { get; set; }
    public string? Machine { get; set; }
    public string? JobId { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
    public int? CyclesLimit { get; set; }
    public int? ActiveCycles { get; set; }
    public int? CyclesCeiling { get; set; }
    public string? SchedulingMode { get; set; }
}

internal sealed record RenderQueueEntry(CyclesJob Job, RenderStatus Status);

/// <summary>The jobs of one animation or turntable (batches/&lt;Id&gt;.json).</summary>
internal sealed record RenderBatch(string Id, string Name, string[] JobIds, int FramesPerSecond);

internal sealed record RenderQueueClearResult(string[] RemovedJobs, string[] PendingJobs, string[] Errors)
{
    public string[] CancelledJobs { get; init; } = [];
    public bool Stopped { get; init; }
    /// <summary>Every job that was to go is gone and nothing failed.</summary>
    public bool Complete { get; init; }
}

/// <summary>
/// A render queue in a shared folder (local or NAS) that remote workers poll: each job is a
/// directory jobs/&lt;Id&gt; with job.json, its input files and the status.json the worker writes;
/// scenes/ holds published scene files shared by jobs, batches/ groups jobs, workers/ holds
/// heartbeats. Files are written to a temporary name and moved into place, and a job directory is
/// built in staging/ and moved into jobs/ whole, so a worker never sees half a job.
/// </summary>
internal sealed class RenderQueue
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
    private static readonly Regex IdPattern = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly RenderJobState[] ActiveStates = [RenderJobState.Queued, RenderJobState.Starting, RenderJobState.Running, RenderJobState.Rendering];

    private sealed record RetryLink(string JobId);
    private sealed record CancelRequest(DateTimeOffset RequestedUtc);

    public string Root { get; }

    /// <exception cref="ArgumentException">The directory is empty or not an absolute path.</exception>
    public RenderQueue(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            throw new ArgumentException("Enter an absolute path, such as \\\\SERVER\\RenderShare\\Queue or D:\\RenderQueue.");
        Root = Path.GetFullPath(root);
    }

    /// <summary>While paused (a paused.json marker in the root), workers start no new jobs.</summary>
    public bool IsPaused => File.Exists(SafePath(Root, "paused.json"));

    public void SetPaused(bool paused)
    {
        string marker = SafePath(Root, "paused.json");
        if (paused)
            WriteJson(marker, new CancelRequest(DateTimeOffset.UtcNow));
        else if (File.Exists(marker))
            File.Delete(marker);
    }

    public void Initialize()
    {
        foreach (string name in new[] { "jobs", "scenes", "batches", "workers", "staging", "removed" })
            Directory.CreateDirectory(SafePath(Root, name));
    }

    /// <summary>
    /// The path of <paramref name="relative"/> inside <paramref name="root"/>; a rooted path or one
    /// that climbs out of the root is refused.
    /// </summary>
    public static string SafePath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            throw new InvalidDataException("Queue paths must be relative to the queue folder: " + relative);
        string full = Path.GetFullPath(Path.Combine(root, relative));
        string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Queue path leaves the queue folder: " + relative);
        return full;
    }

    public static void ValidateId(string id)
    {
        if (id == null || !IdPattern.IsMatch(id))
            throw new InvalidDataException("Invalid queue identifier: " + id);
    }

    public static void Validate(CyclesJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        ValidateId(job.Id);
        if (job.BatchId != null) ValidateId(job.BatchId);
        if (job.SceneId != null) ValidateId(job.SceneId);
        if (string.IsNullOrWhiteSpace(job.Name) || string.IsNullOrWhiteSpace(job.Engine))
            throw new InvalidDataException("A render job needs a name and a render engine.");
        if (job.Width <= 0 || job.Height <= 0 || job.Samples <= 0)
            throw new InvalidDataException("A render job needs a positive size and sample count.");
        if (job.Recipe == null)
            throw new InvalidDataException("A render job needs a recipe.");
    }

    public static T ReadJson<T>(string path)
    {
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException("Empty JSON file: " + path);
    }

    public static void WriteJson<T>(string path, T value)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false));
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>Deletes a generated directory below <paramref name="root"/>, reporting what it removes.</summary>
    public static void DeleteGeneratedDirectory(string root, string relative, CancellationToken token, IProgress<string>? progress)
    {
        string path = SafePath(root, relative);
        token.ThrowIfCancellationRequested();
        if (!Directory.Exists(path))
            return;
        progress?.Report("Removing " + relative + "...");
        Directory.Delete(path, true);
    }

    public string JobDirectory(string id)
    {
        ValidateId(id);
        return SafePath(Root, "jobs/" + id);
    }

    /// <summary>Copies the scene files into scenes/&lt;sceneId&gt; and returns their relative names.</summary>
    public Task<string[]> PublishSceneAsync(string sceneId, string sourceDirectory, CancellationToken token = default)
    {
        ValidateId(sceneId);
        return Task.Run(() =>
        {
            string target = SafePath(Root, "scenes/" + sceneId);
            string staging = SafePath(Root, "staging/" + Guid.NewGuid().ToString("N"));
            var files = CopyTree(sourceDirectory, staging, token);
            if (Directory.Exists(target))
                Directory.Delete(target, true);
            Directory.Move(staging, target);
            return files;
        }, token);
    }

    /// <summary>
    /// Queues <paramref name="job"/> with <paramref name="input"/> (a file or a directory) as its
    /// input files.
    /// </summary>
    public Task SubmitAsync(CyclesJob job, string input, CancellationToken token = default)
    {
        Validate(job);
        return Task.Run(() =>
        {
            string target = JobDirectory(job.Id);
            if (Directory.Exists(target))
                throw new IOException("A job with this identifier is already queued: " + job.Id);
            string staging = SafePath(Root, "staging/" + job.Id);
            Directory.CreateDirectory(staging);
            try
            {
                string inputDirectory = Path.Combine(staging, "input");
                if (File.Exists(input))
                {
                    Directory.CreateDirectory(inputDirectory);
                    File.Copy(input, Path.Combine(inputDirectory, Path.GetFileName(input)));
                }
                else if (input != null)
                    CopyTree(input, inputDirectory, token);
                WriteJson(Path.Combine(staging, "job.json"), job);
                WriteJson(Path.Combine(staging, "status.json"), new RenderStatus());
                token.ThrowIfCancellationRequested();
                Directory.Move(staging, target);
            }
            catch
            {
                if (Directory.Exists(staging))
                    Directory.Delete(staging, true);
                throw;
            }
        }, token);
    }

    public void PublishBatch(RenderBatch batch)
    {
        ValidateId(batch.Id);
        WriteJson(SafePath(Root, "batches/" + batch.Id + ".json"), batch);
    }

    /// <summary>The queued jobs, oldest first; a directory that cannot be read is skipped.</summary>
    public IReadOnlyList<RenderQueueEntry> ReadJobs(CancellationToken token)
    {
        var entries = new List<RenderQueueEntry>();
        string jobs = SafePath(Root, "jobs");
        if (!Directory.Exists(jobs))
            return entries;
        foreach (string directory in Directory.EnumerateDirectories(jobs))
        {
            token.ThrowIfCancellationRequested();
            string file = Path.Combine(directory, "job.json");
            if (!File.Exists(file) || File.Exists(Path.Combine(directory, "retry.json")))
                continue;
            try
            {
                var job = ReadJson<CyclesJob>(file);
                entries.Add(new RenderQueueEntry(job, ReadStatus(job.Id)));
            }
            catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
            {
            }
        }
        return entries.OrderBy(entry => entry.Job.SubmittedUtc).ToArray();
    }

    public IReadOnlyList<RenderWorkerInfo> ReadWorkers()
    {
        string workers = SafePath(Root, "workers");
        if (!Directory.Exists(workers))
            return Array.Empty<RenderWorkerInfo>();
        var result = new List<RenderWorkerInfo>();
        foreach (string file in Directory.EnumerateFiles(workers, "*.json"))
        {
            try { result.Add(ReadJson<RenderWorkerInfo>(file)); }
            catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException or UnauthorizedAccessException) { }
        }
        return result;
    }

    /// <summary>The job, or the retry that replaced it (following retry.json links).</summary>
    public CyclesJob ReadLatestJob(string id)
    {
        for (int hops = 0; hops < 100; hops++)
        {
            string link = Path.Combine(JobDirectory(id), "retry.json");
            if (!File.Exists(link))
                return ReadJson<CyclesJob>(Path.Combine(JobDirectory(id), "job.json"));
            id = ReadJson<RetryLink>(link).JobId;
        }
        throw new InvalidDataException("The retry links of a job form a loop: " + id);
    }

    /// <summary>The worker's status of the job; a job no worker has claimed yet is Queued.</summary>
    public RenderStatus ReadStatus(string id)
    {
        string file = Path.Combine(JobDirectory(id), "status.json");
        return File.Exists(file) ? ReadJson<RenderStatus>(file) : new RenderStatus();
    }

    /// <summary>
    /// Asks the worker to stop the job; a job still waiting in the queue is marked Cancelled at once.
    /// </summary>
    public void Cancel(string id)
    {
        string directory = JobDirectory(id);
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException("The job is no longer in the queue: " + id);
        WriteJson(Path.Combine(directory, "cancel.json"), new CancelRequest(DateTimeOffset.UtcNow));
        if (ReadStatus(id).State == RenderJobState.Queued)
            WriteJson(Path.Combine(directory, "status.json"), new RenderStatus { State = RenderJobState.Cancelled, Message = "Cancelled before a worker started it." });
    }

    /// <summary>Queues a copy of the job's latest run under a new identifier and links the old one to it.</summary>
    public Task RetryJobAsync(string id, CancellationToken token = default)
    {
        return Task.Run(async () =>
        {
            CyclesJob latest = ReadLatestJob(id);
            var retry = JsonSerializer.Deserialize<CyclesJob>(JsonSerializer.Serialize(latest, JsonOptions), JsonOptions)!;
            retry.Id = Guid.NewGuid().ToString("N");
            retry.SubmittedUtc = DateTimeOffset.UtcNow;
            await SubmitAsync(retry, Path.Combine(JobDirectory(latest.Id), "input"), token);
            WriteJson(Path.Combine(JobDirectory(latest.Id), "retry.json"), new RetryLink(retry.Id));
        }, token);
    }

    /// <summary>
    /// The status of the job's latest run. An unreachable queue folder is reported as
    /// InvalidOperationException.
    /// </summary>
    public Task<RenderStatus> CheckRemoteJobAsync(CyclesJob job, CancellationToken token)
    {
        return Task.Run(() =>
        {
            try
            {
                return ReadStatus(ReadLatestJob(job.Id).Id);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException("Remote receiver is unreachable: " + exception.Message, exception);
            }
        }, token);
    }

    /// <summary>
    /// Copies the finished job's result files to <paramref name="destination"/> and returns the
    /// path of its result image.
    /// </summary>
    public async Task<string> DownloadResultAsync(string id, string destination, CancellationToken token = default)
    {
        CyclesJob job = ReadLatestJob(id);
        return await DownloadResultAsync(job, ReadStatus(job.Id), destination, token);
    }

    /// <summary>Downloads a finished job's result into a new local cache folder.</summary>
    public Task<string> DownloadResultAsync(CyclesJob job, RenderStatus status, CancellationToken token)
    {
        string destination = Path.Combine(Path.GetTempPath(), "PowerSurfacing", "RemoteResults", job.Id, Guid.NewGuid().ToString("N"));
        return DownloadResultAsync(job, status, destination, token);
    }

    private Task<string> DownloadResultAsync(CyclesJob job, RenderStatus status, string destination, CancellationToken token)
    {
        if (status.State is not (RenderJobState.Done or RenderJobState.Succeeded))
            throw new InvalidOperationException($"The job has not finished ({status.State}).");
        if (string.IsNullOrWhiteSpace(status.Result))
            throw new FileNotFoundException("The worker reported no result image.");
        return Task.Run(() =>
        {
            string directory = JobDirectory(job.Id);
            string result = SafePath(directory, status.Result);
            if (!File.Exists(result))
                throw new FileNotFoundException("Rendered image is missing on remote machine.", result);
            string resultDirectory = Path.GetDirectoryName(result)!;
            CopyTree(resultDirectory, destination, token);
            return Path.Combine(destination, Path.GetRelativePath(resultDirectory, result));
        }, token);
    }

    /// <summary>
    /// Cleans the queue by <paramref name="mode"/>: Cancel revokes active jobs and keeps every file;
    /// Clear removes finished jobs and asks active ones to stop, waiting up to
    /// <paramref name="wait"/> before leaving them pending; Delete and Remove take every job out.
    /// Each removed job is reported to <paramref name="removed"/>.
    /// </summary>
    public async Task<RenderQueueClearResult> ClearAsync(TimeSpan wait, IProgress<string>? progress, CancellationToken token,
        IProgress<string>? removed, RenderQueueCleanupMode mode)
    {
        var removedJobs = new List<string>();
        var cancelled = new List<string>();
        var errors = new List<string>();
        var pending = new List<string>();
        try
        {
            IReadOnlyList<RenderQueueEntry> entries = ReadJobs(token);
            bool force = mode is RenderQueueCleanupMode.Delete or RenderQueueCleanupMode.Remove;
            foreach (RenderQueueEntry entry in entries.Where(e => ActiveStates.Contains(e.Status.State)))
            {
                token.ThrowIfCancellationRequested();
                try { Cancel(entry.Job.Id); cancelled.Add(entry.Job.Id); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { errors.Add(entry.Job.Id + ": " + exception.Message); }
            }
            if (mode != RenderQueueCleanupMode.Cancel)
            {
                DateTime deadline = DateTime.UtcNow + wait;
                var remaining = entries.Select(e => e.Job.Id).ToList();
                while (remaining.Count > 0)
                {
                    foreach (string id in remaining.ToArray())
                    {
                        token.ThrowIfCancellationRequested();
                        bool active;
                        try { active = ActiveStates.Contains(ReadStatus(id).State); }
                        catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException) { active = false; }
                        if (active && !force && DateTime.UtcNow < deadline)
                            continue;
                        if (active && !force)
                        {
                            pending.Add(id);
                            remaining.Remove(id);
                            continue;
                        }
                        progress?.Report("Removing job " + id + "...");
                        try
                        {
                            string moved = SafePath(Root, "removed/" + id + "-" + Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(SafePath(Root, "removed"));
                            Directory.Move(JobDirectory(id), moved);
                            Directory.Delete(moved, true);
                            removedJobs.Add(id);
                            removed?.Report(id);
                        }
                        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                        {
                            errors.Add(id + ": " + exception.Message);
                        }
                        remaining.Remove(id);
                    }
                    if (remaining.Count > 0)
                        await Task.Delay(500, token);
                }
            }
            return new RenderQueueClearResult(removedJobs.ToArray(), pending.ToArray(), errors.ToArray())
            {
                CancelledJobs = cancelled.ToArray(),
                Complete = pending.Count == 0 && errors.Count == 0
            };
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return new RenderQueueClearResult(removedJobs.ToArray(), pending.ToArray(), errors.ToArray())
            {
                CancelledJobs = cancelled.ToArray(),
                Stopped = true
            };
        }
    }

    private static string[] CopyTree(string source, string target, CancellationToken token)
    {
        if (!Directory.Exists(source))
            throw new DirectoryNotFoundException("Input folder not found: " + source);
        var names = new List<string>();
        Directory.CreateDirectory(target);
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            token.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(source, file);
            string destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
            names.Add(relative.Replace('\\', '/'));
        }
        return names.ToArray();
    }
}
