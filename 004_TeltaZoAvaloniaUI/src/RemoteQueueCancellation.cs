namespace Teltazo.AvaloniaUI;

/// <summary>
/// Cancels the jobs a remote batch already put in the queue when the run fails or is cancelled.
/// </summary>
internal static class RemoteQueueCancellation
{
    /// <summary>
    /// Jobs a worker already finished are left alone. Returns one message per job whose
    /// cancellation could not be written.
    /// </summary>
    internal static List<string> CancelUnfinished(RenderQueue queue, IEnumerable<CyclesJob> submitted)
    {
        List<string> failures = [];
        foreach (CyclesJob job in submitted.ToArray())
        {
            try
            {
                RenderJobState state = queue.ReadStatus(job.Id).State;
                if (state is RenderJobState.Done or RenderJobState.Succeeded or RenderJobState.Failed
                    or RenderJobState.Cancelled or RenderJobState.Interrupted or RenderJobState.TimedOut)
                    continue;
                queue.Cancel(job.Id);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                failures.Add(job.Name + ": " + exception.Message);
            }
        }
        return failures;
    }
}
