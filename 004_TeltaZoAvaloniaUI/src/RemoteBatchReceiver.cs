/*
 * Tracks a batch of remote render jobs by polling each job's state and downloading finished
 * results, while callers wait per job index for the local image path. The constructor starts two
 * background loops. The polling loop checks every job about every two seconds and pushes the
 * indices of newly finished jobs into a channel. The download loop drains that channel and records
 * each downloaded path. ReceiveAsync waits on a shared signal that is completed whenever a
 * download lands or a failure is recorded. The first failure cancels both loops and is rethrown to
 * every waiter, while Report turns the shared state into progress snapshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Teltazo.AvaloniaUI;

internal sealed record RemoteBatchProgress(
    int CompletedFrames,
    int FrameCount,
    int CompletedSamples,
    int SampleCount,
    int DownloadedSamples,
    double OverallPercent,
    string Detail)
{
    /// <summary>
    /// Once set, this stays true: Report ORs it with the current statuses instead of recomputing
    /// it.
    /// </summary>
    public bool RenderingStarted { get; init; }
    public DateTimeOffset? SubmittedUtc { get; init; }
    public DateTimeOffset? EstimatedRenderFinishUtc { get; init; }
}

internal sealed class RemoteBatchReceiver : IAsyncDisposable
{
    private readonly object gate = new();
    /// <summary>
    /// Carries job indices whose status has just become Done. The download loop is the only reader.
    /// Poll workers and the missing-file path write to it.
    /// </summary>
    private readonly Channel<int> ready = Channel.CreateUnbounded<int>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    private readonly RenderQueue queue;
    private readonly IReadOnlyList<CyclesJob> jobs;
    private readonly string destination;
    private readonly Action<RemoteBatchProgress> progress;
    private readonly Action<string> previewUpdated;
    private readonly CancellationTokenSource stop;
    private readonly RenderStatus[] statuses;
    private readonly string[] images;
    /// <summary>
    /// Job indices grouped by frame in first-seen order, so jobs with frames [1, 1, 2] give [[0,
    /// 1], [2]]. A frame counts as rendered only when every index in its group is Done.
    /// </summary>
    private readonly int[][] frameSamples;
    private readonly DateTimeOffset submittedUtc;
    private Exception failure;
    private readonly Task polling;
    private readonly Task downloading;
    /// <summary>
    /// One-shot wake signal. Waiters take its Task under the lock, and WakeReaders installs a fresh
    /// one before completing the old one, so each wake releases every current waiter exactly once.
    /// </summary>
    private TaskCompletionSource changed = NewSignal();
    private int requestedIndex;
    private string lastPreview;
    private string connectionMessage;
    private long lastReport;
    private bool renderingStarted;

    internal RemoteBatchReceiver(RenderQueue queue, IReadOnlyList<CyclesJob> jobs, string destination,
        Action<RemoteBatchProgress> progress, CancellationToken token, Action<string> previewUpdated = null)
    {
        this.queue = queue;
        this.jobs = jobs;
        this.destination = destination;
        this.progress = progress;
        this.previewUpdated = previewUpdated;
        statuses = jobs.Select(_ => new RenderStatus()).ToArray();
        images = new string[jobs.Count];
        frameSamples = jobs.Select((_, i) => i).GroupBy(i => jobs[i].Frame).Select(g => g.ToArray()).ToArray();
        // The job list must not be empty, because Min over an empty sequence throws here.
        submittedUtc = jobs.Min(job => job.SubmittedUtc);
        // Linked to the caller's token, so outside cancellation also stops both loops, and Fail or
        // DisposeAsync can stop them without touching the caller's source.
        stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        polling = Task.Run(PollAsync);
        downloading = Task.Run(DownloadAsync);
    }

    /// <summary>
    /// Loops because the signal fires for any download or failure, not just this index. A recorded
    /// failure is rethrown with its original stack. The WaitAsync token cancels only this caller's
    /// wait, not the receiver.
    /// </summary>
    internal async Task<string> ReceiveAsync(int index, CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            Task wake;
            lock (gate)
            {
                if (failure != null)
                    ExceptionDispatchInfo.Capture(failure).Throw();
                if (images[index] != null)
                    return images[index];
                requestedIndex = index;
                wake = changed.Task;
            }
            await wake.WaitAsync(token);
        }
    }

    /// <summary>
    /// Continuations run asynchronously, so completing a signal while the lock is held does not
    /// resume waiters inline inside it.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void WakeReaders()
    {
        var expired = changed;
        changed = NewSignal();
        expired.TrySetResult();
    }

    internal void Report(string detail = null, bool throttle = false)
    {
        lock (gate)
        {
            if (stop.IsCancellationRequested)
                return;
            var now = Environment.TickCount64;
            // TickCount64 is in milliseconds, so throttled reports are dropped if they come less
            // than 100 ms after the previous report.
            if (throttle && now - lastReport < 100)
                return;
            lastReport = now;
            renderingStarted |= statuses.Any(s => s.Samples > 0 || s.State is RenderJobState.Rendering or RenderJobState.Done);
            var samples = statuses.Count(s => s.State == RenderJobState.Done);
            var frames = frameSamples.Count(group => group.All(i => statuses[i].State == RenderJobState.Done));
            var downloaded = images.Count(path => path != null);
            var commits = statuses.Where(s => s.State == RenderJobState.Done).Select(s => s.UpdatedUtc)
                .OrderBy(time => time).ToArray();
            DateTimeOffset? estimate = null;
            // When every job is Done, the estimate is the last completion time. Otherwise the rate
            // comes from the last 16 completions at most. For example, 17 commits give window 1
            // and 15 intervals; if those span 30 s, that is 2 s per sample, so 10 remaining
            // samples put the estimate 20 s after the last commit. No estimate is made while the
            // connection is reported as unavailable.
            if (commits.Length == jobs.Count && commits.Length > 0)
                estimate = commits[^1];
            else if (commits.Length >= 2 && connectionMessage == null)
            {
                var window = Math.Max(0, commits.Length - 16);
                var elapsed = (commits[^1] - commits[window]).TotalSeconds;
                var remaining = elapsed / (commits.Length - window - 1) * (jobs.Count - samples);
                // These checks drop rates taken over less than a second, as well as NaN or
                // infinite values and results that would pass DateTimeOffset.MaxValue.
                if (elapsed >= 1 && double.IsFinite(remaining)
                    && remaining < (DateTimeOffset.MaxValue - commits[^1]).TotalSeconds)
                    estimate = commits[^1].AddSeconds(remaining);
            }
            // Unfinished jobs are capped at 97, so the total reaches 100 only when all are Done.
            // With one job Done and another reporting 100, the result is (100 + 97) / 2 = 98.5.
            var percent = statuses.Length == 0
                ? 0d : statuses.Average(s => s.State == RenderJobState.Done ? 100 : Math.Clamp(s.Percent, 0, 97));
            var text = $"Remote frames rendered: {frames}/{frameSamples.Length}. " +
                (jobs.Count == frameSamples.Length ? $"Downloaded: {downloaded}/{jobs.Count}."
                    : $"Shutter samples rendered: {samples}/{jobs.Count}; downloaded: {downloaded}/{jobs.Count}.");
            progress?.Invoke(new RemoteBatchProgress(
                    frames, frameSamples.Length, samples, jobs.Count, downloaded, percent,
                    text + (connectionMessage == null ? "" : " " + connectionMessage)
                        + (string.IsNullOrWhiteSpace(detail) ? "" : " " + detail))
                    { RenderingStarted = renderingStarted, SubmittedUtc = submittedUtc,
                      EstimatedRenderFinishUtc = estimate });
        }
    }

    private async Task PollAsync()
    {
        try
        {
            while (true)
            {
                string unavailable = null;
                // Up to four status checks run at once. An index is enqueued only on a transition
                // into Done, so a job that was reset to Failed and later reports Done again is
                // queued again.
                await Parallel.ForEachAsync(Enumerable.Range(0, jobs.Count),
                    new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = stop.Token },
                    async (index, cancel) =>
                    {
                        try
                        {
                            var previous = statuses[index].State;
                            statuses[index] = await queue.CheckRemoteJobAsync(jobs[index], cancel);
                            if (previous != RenderJobState.Done && statuses[index].State == RenderJobState.Done)
                                ready.Writer.TryWrite(index);
                        }
                        catch (InvalidOperationException failure)
                        {
                            // A status check that throws InvalidOperationException counts as a
                            // connection problem rather than a failure. Only the first message per
                            // round is kept: HTTP, authentication and event-loop messages are
                            // shown as-is, and anything else becomes a generic message.
                            lock (gate)
                                unavailable ??= failure.Message.Contains("HTTP") || failure.Message.Contains("authentication", StringComparison.OrdinalIgnoreCase)
                                    || failure.Message.Contains("event loop", StringComparison.OrdinalIgnoreCase)
                                    ? failure.Message
                                    : "Remote receiver is unreachable.";
                        }
                    });
                lock (gate)
                    connectionMessage = unavailable;
                Report();
                if (statuses.All(s => s.State == RenderJobState.Done))
                    break;
                await UpdatePreviewAsync();
                await Task.Delay(TimeSpan.FromSeconds(2), stop.Token);
            }
            ready.Writer.TryComplete();
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    private async Task UpdatePreviewAsync()
    {
        try
        {
            // Picks the Done job with the latest update time, with ties going to the higher index,
            // or -1 when none is Done.
            var index = statuses.Select((s, i) => (s, i)).Where(item => item.s.State == RenderJobState.Done)
                .OrderByDescending(item => item.s.UpdatedUtc.UtcTicks).ThenByDescending(item => item.i)
                .Select(item => item.i).DefaultIfEmpty(-1).First();
            if (index < 0 || statuses[index].Preview == null)
                return;
            var image = destination + ".preview";
            var status = statuses[index];
            // The newest preview is copied over destination + ".preview" on every round, but
            // listeners are notified only when the preview name changes.
            await Task.Run(() => File.Copy(RenderQueue.SafePath(queue.JobDirectory(jobs[index].Id),
                status.Preview), image, true), stop.Token);
            lock (gate)
            {
                if (stop.IsCancellationRequested || lastPreview == status.Preview)
                    return;
                lastPreview = status.Preview;
            }
            previewUpdated?.Invoke(image);
            Report();
        }
        catch (Exception error) when (error is FileNotFoundException or UnauthorizedAccessException or IOException)
        {
        }
    }

    private async Task DownloadAsync()
    {
        try
        {
            await foreach (var item in ready.Reader.ReadAllAsync(stop.Token))
            {
                // Skips indices whose status is no longer Done, such as a job marked Failed after
                // its image went missing.
                if (statuses[item].State != RenderJobState.Done)
                    continue;
                string path;
                try
                {
                    path = await queue.DownloadResultAsync(jobs[item], statuses[item], stop.Token);
                }
                catch (FileNotFoundException missing)
                {
                    // The missing image marks the job Failed so it is not counted, and a later
                    // poll that sees Done again re-enqueues it. If the channel is already
                    // completed the write fails, and the missing file becomes the receiver's
                    // failure.
                    statuses[item] = new RenderStatus
                    {
                        State = RenderJobState.Failed, Message = "Rendered image is missing on remote machine."
                    };
                    if (!ready.Writer.TryWrite(item))
                        Fail(missing);
                    Report();
                    continue;
                }
                lock (gate)
                {
                    images[item] = path;
                    // The path is published and readers are woken under the same lock, so a waiter
                    // cannot check the image and miss the wake.
                    WakeReaders();
                }
                Report();
            }
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    /// <summary>
    /// Only the first error is kept. Waking readers makes each of them rethrow it, while cancelling
    /// and completing the channel end both loops.
    /// </summary>
    private void Fail(Exception error)
    {
        lock (gate)
        {
            failure ??= error;
            WakeReaders();
        }
        stop.Cancel();
        ready.Writer.TryComplete();
    }

    /// <summary>
    /// Both loop bodies send their exceptions to Fail, so waiting for them here ends the loops
    /// before the token source is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        ready.Writer.TryComplete();
        await Task.WhenAll(polling, downloading);
        stop.Dispose();
    }
}
