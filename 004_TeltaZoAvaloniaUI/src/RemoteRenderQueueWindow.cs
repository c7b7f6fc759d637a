/*
 * Shows the shared remote render queue as a list of jobs and offers per-job actions (open result,
 * cancel, retry) plus pause and three cleanup modes. ShowQueue either launches the companion
 * monitor process or starts monitoring and reuses one window. Every button goes through Queue()
 * and then polls RemoteRenderClient, whose Updated event calls Refresh to rebuild the rows. While
 * a cleanup runs, the clearing flag disables the button bars and makes Refresh leave the status
 * text alone until the cleanup's finally block restores the UI.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Teltazo.SolidsSharp.Core;
namespace Teltazo.AvaloniaUI;
sealed internal class RemoteRenderQueueWindow : ApplicationWindow
{
    /// <summary>
    /// Set by ShowQueue and reset to null by the window's Closed handler, so a later call opens a
    /// fresh window.
    /// </summary>
    private static RemoteRenderQueueWindow current; // reuses a single monitor instead of opening duplicate windows
    private sealed record Row(RenderQueueEntry Entry)
    {
        /// <summary>
        /// The list shows this text: job name, state with percent, and status message, separated by
        /// pipes.
        /// </summary>
        public override string ToString() { return Entry.Job.Name+"  |  "+Entry.Status.State+" "+Entry.Status.Percent+"%  |  "+Entry.Status.Message; }
    }
    private readonly ListBox list = new() { MinHeight = 250 };
    private readonly TextBlock status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly Button pause = new() { Content = "Pause queue" };
    /// <summary>
    /// True only while RunCleanupAsync is past confirmation. It blocks a second cleanup and makes
    /// Refresh return early.
    /// </summary>
    private bool clearing;
    /// <summary>
    /// Outcome of the last cleanup. Refresh shows it instead of the connection message until the
    /// Refresh button sets it back to null.
    /// </summary>
    private string cleanupMessage;
    /// <summary>
    /// When these are null, Queue() and the status line read the queue directory from preferences
    /// each time.
    /// </summary>
    private readonly RenderQueue queueOverride; private readonly string cacheRootOverride;

    internal static void ShowQueue()
    {
        // Not awaited. LaunchMonitorAsync reports its own failures through UICallback, so nothing
        // is thrown here.
        if (!RenderCompanionHost.IsMonitor) { _ = LaunchMonitorAsync(); return; }
        // Called on every invocation, including when the existing window is only activated.
        RemoteRenderClient.StartMonitoring();
        if (current != null) { current.Activate(); return; }
        current = new RemoteRenderQueueWindow(); current.Closed += (_, _) => current = null; current.Show();
    }
    private static async Task LaunchMonitorAsync()
    {
        try { await RenderCompanionHost.LaunchAsync(showWindow: true); }
        catch (Exception ex) { GlobalCore.UICallback?.DisplayError(ex.Message); }
    }

    /// <summary>
    /// Passing monitor as false skips the initial poll, so the window starts with whatever jobs the
    /// client already holds.
    /// </summary>
    internal RemoteRenderQueueWindow(RenderQueue? renderQueue = null, string? cacheRoot = null, bool monitor = true)
    {
        queueOverride = renderQueue; cacheRootOverride = cacheRoot;
        Title = "Remote Cycles queue"; Width = 900; Height = 470;
        DockPanel root = new() { Margin = new Avalonia.Thickness(12) };
        StackPanel bar = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0,8,0,0) };
        Button open = new() { Content = "Open result" }, cancel = new() { Content = "Cancel job" }, retry = new() { Content = "Retry job" }, refresh = new() { Content = "Refresh" };
        Button clear = new() { Name = "ClearCyclesQueue", Content = "Clear queue and files..." };
        // Unlike Clear, these two remove the shared queue directly rather than waiting for every stale worker to acknowledge cancellation.
        Button forceCancel = new() { Name = "ForceCancelCyclesQueue", Content = "Force cancel all..." };
        Button forceDelete = new() { Name = "ForceDeleteCyclesQueue", Content = "Force delete queue and files..." };
        ToolTip.SetTip(forceCancel, "Revoke unfinished jobs without waiting for old worker claims. Keep all files; restarting requires a new render submission.");
        ToolTip.SetTip(forceDelete, "Permanently remove this queue's jobs and generated files without waiting for worker acknowledgement. Late results are rejected; locked or inaccessible files are reported and kept.");
        Button stop = new() { Name = "StopCyclesQueueCleanup", Content = "Stop cleanup", IsVisible = false };
        ToolTip.SetTip(stop, "Stop after the current file operation returns. Deleted files cannot be restored; remaining files are kept. Cleanup can be resumed later.");
        // Holds a cleanup's token source only while that cleanup runs. Stop and the Closed handler
        // cancel through it and do nothing when it is null.
        CancellationTokenSource? cleanupCancellation = null;
        stop.Click += (_, _) => { cleanupCancellation?.Cancel(); stop.IsEnabled = false; };
        ToolTip.SetTip(clear, "Cancel and remove jobs from this shared queue, delete their input/result files and unused scenes, close their result windows, and clear local downloads plus matching generated animation frames, layers and samples in Pictures. Source models, saved MP4/PSD exports, unrelated pictures, worker caches on other computers, and in-progress uploads are not deleted.");
        foreach (var b in new[] { open, cancel, retry, pause, refresh, clear }) bar.Children.Add(b);
        StackPanel actions = new() { Spacing = 6 }; actions.Children.Add(bar); actions.Children.Add(stop);
        StackPanel forceBar = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        forceBar.Children.Add(forceCancel); forceBar.Children.Add(forceDelete); actions.Children.Add(forceBar);
        // Status docks top and actions bottom. The list is added last and takes the remaining
        // space.
        DockPanel.SetDock(status, Dock.Top); root.Children.Add(status); DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions); root.Children.Add(list); Content = root;
        // Each per-job action goes through Act, so it does nothing without a selected row.
        open.Click += (_, _) => Act(async entry => await RemoteRenderClient.OpenResultAsync(Queue(), entry.Job));
        // Task.Run keeps the queue's Cancel call off the UI thread.
        cancel.Click += (_, _) => Act(entry => Task.Run(() => Queue().Cancel(entry.Job.Id)));
        retry.Click += (_, _) => Act(RemoteRenderClient.RetryAsync);
        // Clearing cleanupMessage first means the next Refresh shows the client's connection
        // message again.
        refresh.Click += async (_, _) => { cleanupMessage = null; await RemoteRenderClient.PollAsync(); };

        // Shared implementation for Clear and both forceful commands. The mode selects queue-wide
        // clearing, conservative cancellation or destructive removal; all non-queue user files remain outside its scope.
        async Task RunCleanupAsync(RenderQueueCleanupMode mode)
        {
            // Also checks the client-wide flag, so a cleanup started from another window blocks
            // this one.
            if (clearing || RemoteRenderClient.IsClearingQueue) return;
            // Building the queue from preferences can throw. The message goes to the status line
            // and nothing is confirmed.
            RenderQueue queue; try { queue = Queue(); } catch (Exception ex) { status.Text = ex.Message; return; }
            if (!await ConfirmClearAsync(queue.Root, mode)) return;
            // Set before the bars are disabled so that Refresh stops overwriting the live progress
            // text.
            clearing = true; cleanupMessage = null;
            bar.IsEnabled = false;
            forceBar.IsEnabled = false;
            // Disposed when the method exits, after finally has already cleared
            // cleanupCancellation, so Stop never cancels a disposed source.
            using var cleanup = new CancellationTokenSource();
            cleanupCancellation = cleanup; stop.IsVisible = true; stop.IsEnabled = true;
            var elapsed = Stopwatch.StartNew(); string phase = "Starting cleanup...";
            // With phase "Starting cleanup..." and 65 seconds elapsed, this shows "Starting
            // cleanup...\nElapsed: 01:05". After Stop is pressed, the stopping notice comes first
            // and the phase second.
            void Show() => status.Text = (cleanup.IsCancellationRequested
                ? "Stopping cleanup; waiting for the current file operation to return... (" + elapsed.Elapsed.ToString(@"mm\:ss") + ")\n" + phase
                : phase + "\nElapsed: " + elapsed.Elapsed.ToString(@"mm\:ss"));
            // Ticks once per second so the elapsed time advances even when no progress message
            // arrives.
            var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) => Show(); timer.Start();
            Show();
            try
            {
                // The Progress is created on the UI thread, so messages come back there. Checking
                // clearing drops any that arrive after finally has reset it.
                await RemoteRenderClient.ClearQueueAsync(queue,
                    new Progress<string>(message => { if (clearing) { phase = message; Show(); } }),
                    cacheRootOverride, cleanup.Token, mode);
                // On success, the summary shown afterwards is the client's connection message at
                // that moment.
                cleanupMessage = RemoteRenderClient.ConnectionMessage;
            }
            catch (Exception ex) { cleanupMessage = "Queue cleanup was not completed: " + ex.Message; }
            finally
            {
                // Runs on success, failure and cancellation alike, so the bars are always
                // re-enabled.
                timer.Stop();
                cleanupCancellation = null; stop.IsVisible = false;
                clearing = false;
                bar.IsEnabled = true;
                forceBar.IsEnabled = true;
                // Refresh comes after clearing is reset because it returns immediately while
                // clearing is true.
                Refresh();
            }
        }

        clear.Click += async (_, _) => await RunCleanupAsync(RenderQueueCleanupMode.Clear);
        // Unlike queue-wide Clear, these two commands revoke or remove the shared queue
        // immediately after confirmation. Each still preserves unrelated saved
        // picture/animation files; to start again the job must be re-submitted.
        forceCancel.Click += async (_, _) => await RunCleanupAsync(RenderQueueCleanupMode.Cancel);
        forceDelete.Click += async (_, _) => await RunCleanupAsync(RenderQueueCleanupMode.Delete);
        pause.Click += async (_, _) =>
        {
            try
            {
                // Reads the current paused state and flips it on the thread pool, then polls so
                // the list reflects the change.
                await Task.Run(() => { var q = Queue(); q.SetPaused(!q.IsPaused); });
                await RemoteRenderClient.PollAsync();
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        RemoteRenderClient.Updated += Refresh;
        // Unsubscribing stops Refresh from running for a closed window. Any running cleanup is
        // also asked to stop.
        Closed += (_, _) => { cleanupCancellation?.Cancel(); RemoteRenderClient.Updated -= Refresh; };
        // Shows the jobs the client already holds before the first poll completes.
        Refresh(); if (monitor) _ = RemoteRenderClient.PollAsync();
    }
    /// <summary>
    /// A new RenderQueue on each call, so a changed queue directory in preferences takes effect on
    /// the next action.
    /// </summary>
    private RenderQueue Queue() => queueOverride ?? new(RemoteRenderPreferences.Load().QueueDirectory);
    private Task<bool> ConfirmClearAsync(string directory, RenderQueueCleanupMode mode)
    {
        // Cancel mode sets both flags, Delete sets only force, and Clear sets neither. These
        // choose the question, warnings, button label and title.
        bool cancelOnly = mode == RenderQueueCleanupMode.Cancel, force = mode != RenderQueueCleanupMode.Clear;
        StackPanel content = new() { Margin = new Avalonia.Thickness(16), Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = (cancelOnly ?
                "Force cancel all unfinished jobs in this shared queue, including jobs submitted by other computers?" :
                force ? "Force delete all jobs and generated files in this shared queue, including jobs submitted by other computers?" :
                "Clear every job currently in this shared Cycles queue, including jobs submitted by other computers?") + "\n\n"
                + directory + (cancelOnly ?
                "\n\nOld worker claims will be revoked without waiting for acknowledgement. Files are kept. Late results will be rejected; restarting requires a NEW render submission." :
                "\n\nTheir queue input files, previews, results, unused scenes and batch records will be permanently deleted. " +
                "Associated result windows will close and local downloaded queue files will be removed. Matching generated animation frames, layers and " +
                "temporary samples in this computer's Pictures folder will also be deleted once all jobs in their batch have been removed.\n\n" +
                "Source models, saved MP4/PSD exports and unrelated pictures are kept.") +
                (force ? "\n\nA disconnected or busy worker may keep running until it observes cancellation, but cannot publish late results. Locked or inaccessible files cannot be forcibly unlocked and will be reported." : " Offline workers must acknowledge cancellation before their files can be removed."),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        StackPanel buttons = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        // Cancel is both default and cancel button, so Enter or Escape keeps the queue unchanged.
        Button cancel = new() { Name = "KeepCyclesQueue", Content = "Cancel", IsDefault = true, IsCancel = true };
        Button clear = new() { Name = "ConfirmClearCyclesQueue", Content = cancelOnly ? "Force cancel jobs; keep files" : force ? "Force delete jobs and files" : "Clear queue and delete files" };
        buttons.Children.Add(cancel); buttons.Children.Add(clear); content.Children.Add(buttons);
        ApplicationWindow dialog = new()
        {
            Title = cancelOnly ? "Force cancel render queue?" : force ? "Force delete render queue?" : "Clear Remote Cycles queue?",
            Width = 520, SizeToContent = Avalonia.Controls.SizeToContent.Height, CanResize = false,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Content = content
        };
        cancel.Click += (_, _) => dialog.Close(false); clear.Click += (_, _) => dialog.Close(true);
        // The owner is the window that hosts the list, falling back to this window. The task
        // completes with the value passed to Close.
        return dialog.ShowDialog<bool>((TopLevel.GetTopLevel(list) as ApplicationWindow) ?? (Avalonia.Controls.Window)this);
    }

    /// <summary>
    /// With no selected row, this returns without acting. After the action it polls, and any
    /// exception from the action or the poll is shown in the status line.
    /// </summary>
    private async Task Act(Func<RenderQueueEntry, Task> action) { if (list.SelectedItem is not Row row) return; try { await action(row.Entry); await RemoteRenderClient.PollAsync(); } catch (Exception ex) { status.Text = ex.Message; } }
    private void Refresh()
    {
        if (clearing || RemoteRenderClient.IsClearingQueue) return; // preserve the cleanup summary and ignore normal progress polling
        // Rows are rebuilt as new instances, so selection is restored by job Id. If that job is
        // gone, FirstOrDefault yields null and nothing is selected.
        string selected = (list.SelectedItem as Row)?.Entry.Job.Id;
        var rows = RemoteRenderClient.Jobs.Select(x => new Row(x)).ToArray(); list.ItemsSource = rows;
        list.SelectedItem = rows.FirstOrDefault(x => x.Entry.Job.Id == selected);
        // Two lines: the cleanup or connection message, then the queue directory in use.
        if (!clearing) status.Text = (cleanupMessage ?? RemoteRenderClient.ConnectionMessage) + "\n" + (queueOverride?.Root ?? RemoteRenderPreferences.Load().QueueDirectory);
        // The paused state is not read here, so the label names both actions.
        pause.Content = "Pause / resume queue";
    }
}
