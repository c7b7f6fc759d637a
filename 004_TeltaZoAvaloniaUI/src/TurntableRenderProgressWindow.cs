/*
 * Shows the progress of a turntable render: overall percent, frames rendered, elapsed time,
 * average time per frame, time remaining and expected finish. Callers push state through
 * SetUploadProgress and then SetProgress. Each of those calls, and a one-second timer tick after
 * the window opens, runs UpdateTiming, which derives every estimate from the shared counters. A
 * close attempt is refused unless CloseWhenFinished was called or the app is shutting down with
 * ContinueInBackground set; a refused close starts cancellation and raises CancelRequested.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI;

internal sealed class TurntableRenderProgressWindow : ApplicationWindow
{
  /// <summary>
  /// Wall clock started when the window is built. It drives the Elapsed label, which therefore
  /// includes preparation and uploading, and it is the default render clock.
  /// </summary>
  private readonly Stopwatch elapsed = Stopwatch.StartNew();
  /// <summary>
  /// Time source for render timing, so a caller can supply its own clock. RenderElapsed and
  /// lastFrameCompletedAt are measured against it.
  /// </summary>
  private readonly Func<TimeSpan> renderClock;
  private readonly TextBlock overallLabel = new() { Text = "Overall: 0%" };
  private readonly ProgressBar overallProgress = new()
  {
    Minimum = 0,
    Maximum = 100,
    Height = 17,
    HorizontalAlignment = HorizontalAlignment.Stretch
  };
  private readonly TextBlock frameStatus = new() { Text = "Frames rendered: 0/0" };
  private readonly TextBlock elapsedStatus = new()
  {
    Text = "Elapsed: 0s",
    TextTrimming = TextTrimming.CharacterEllipsis
  };
  private readonly TextBlock averageStatus = new()
  {
    Text = "Average per frame: —",
    TextTrimming = TextTrimming.CharacterEllipsis
  };
  private readonly TextBlock remainingStatus = new()
  {
    Text = "Time remaining: —",
    HorizontalAlignment = HorizontalAlignment.Right,
    TextTrimming = TextTrimming.CharacterEllipsis
  };
  private readonly TextBlock finishStatus = new()
  {
    Text = "Expected finish: waiting for first frame",
    TextWrapping = TextWrapping.Wrap
  };
  private readonly TextBlock remoteCyclesStatus = new()
  {
    IsVisible = false,
    TextWrapping = TextWrapping.Wrap
  };
  private readonly DispatcherTimer timingTimer = new() { Interval = TimeSpan.FromSeconds(1) };
  private readonly Button cancel = new()
  {
    Content = "Cancel Render",
    HorizontalAlignment = HorizontalAlignment.Right
  };
  /// <summary>
  /// Zero until rendering has started; after that, the render time since the start was recorded.
  /// </summary>
  private TimeSpan RenderElapsed =>
    renderingStartedAt.HasValue ? renderClock() - renderingStartedAt.Value : TimeSpan.Zero;
  private TimeSpan? renderingStartedAt;
  /// <summary>
  /// Frames already rendered when timing began. They are excluded from the average because their
  /// duration was never measured.
  /// </summary>
  private int timingBaselineFrames;
  /// <summary>
  /// RenderElapsed at the last increase of renderedFrameCount. It is the anchor for both the
  /// average and the in-progress frame time.
  /// </summary>
  private TimeSpan lastFrameCompletedAt;
  private int renderedFrameCount;
  /// <summary>
  /// Null when no saving stage has been reported; otherwise the number of frames saved so far.
  /// </summary>
  private int? savedFrameCount;
  private int frameCount;
  /// <summary>
  /// Set by SetUploadProgress and cleared by SetProgress, so the estimate stays blank until render
  /// reports arrive.
  /// </summary>
  private bool uploading;
  private bool cancellationRequested;
  /// <summary>
  /// Lets OnClosing allow the close. Only CloseWhenFinished and a background detach set it.
  /// </summary>
  private bool mayClose;
  private readonly Button openMonitor = new()
  {
    Content = "Open Render Monitor",
    IsVisible = false
  };

  internal event EventHandler? CancelRequested;
  internal event EventHandler? BackgroundDetached;
  internal bool ContinueInBackground { get; set; }

  /// <summary>
  /// Shows the monitor button and wires its click. The button is disabled while open runs, so
  /// repeated clicks cannot overlap, and a failure is shown in the concurrency line instead of
  /// being thrown.
  /// </summary>
  internal void EnableRenderMonitor(Func<Task> open)
  {
    openMonitor.IsVisible = true;
    openMonitor.Click += async (_, _) =>
    {
      openMonitor.IsEnabled = false;
      try { await open(); }
      catch (Exception ex) { SetRemoteCyclesConcurrency("Unable to open Render Monitor: " + ex.Message); }
      finally { openMonitor.IsEnabled = true; }
    };
  }

  /// <summary>
  /// True only for closes caused by the owner window closing, application shutdown or OS shutdown.
  /// A user closing the window, or args of any other type, gives false.
  /// </summary>
  internal static bool IsApplicationClosing(CancelEventArgs args) =>
    args is WindowClosingEventArgs { CloseReason: WindowCloseReason.OwnerWindowClosing
    or WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown };

  internal TurntableRenderProgressWindow(string title = "Turntable Animation",
    Func<TimeSpan>? renderClock = null)
  {
    this.renderClock = renderClock ?? (() => elapsed.Elapsed);
    Title = title;
    Width = 560;
    MinWidth = 560;
    MaxWidth = 560;
    CanResize = false;
    // Width is fixed at 560 and only the height follows the content.
    SizeToContent = SizeToContent.Height;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    var content = new StackPanel
    {
      Margin = new Thickness(16),
      Spacing = 8
    };
    content.Children.Add(TopStatusRow(overallLabel, averageStatus, remainingStatus));
    content.Children.Add(overallProgress);
    content.Children.Add(StatusRow(frameStatus, elapsedStatus));
    content.Children.Add(remoteCyclesStatus);
    content.Children.Add(finishStatus);
    ToolTip.SetTip(elapsedStatus, "Elapsed includes preparation and uploading.");
    ToolTip.SetTip(averageStatus,
      "Average elapsed time per completed frame since sampling began; excludes initial setup, uploading and waiting for workers. Includes concurrent throughput, not summed GPU time. If the first render report arrives after frames finish, those unmeasured frames are excluded. Downloads and saving do not change the average.");
    ToolTip.SetTip(remainingStatus,
      "Estimated from the average time of completed frames and progress through the current frame.");
    cancel.Padding = new Thickness(14, 5, 14, 5);
    var bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
    openMonitor.HorizontalAlignment = HorizontalAlignment.Left;
    openMonitor.Padding = cancel.Padding;
    Grid.SetColumn(cancel, 1);
    bottom.Children.Add(openMonitor);
    bottom.Children.Add(cancel);
    content.Children.Add(bottom);
    Content = content;
    // The Cancel button and a window close both go through RequestCancellation, so CancelRequested
    // is raised at most once.
    cancel.Click += (_, _) => RequestCancellation();
    timingTimer.Tick += (_, _) => UpdateTiming();
    // The timer starts only once the window is shown. The immediate update fills the labels
    // without waiting a full second.
    Opened += (_, _) =>
    {
      timingTimer.Start();
      UpdateTiming();
    };
  }

  /// <summary>
  /// The first cell keeps its natural width. The second fills the rest, starting 16 pixels to the
  /// right.
  /// </summary>
  private static Grid StatusRow(TextBlock first, TextBlock second)
  {
    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
    second.Margin = new Thickness(16, 0, 0, 0);
    Grid.SetColumn(second, 1);
    row.Children.Add(first);
    row.Children.Add(second);
    return row;
  }

  /// <summary>
  /// The middle cell stretches, so the third cell sits against the right edge.
  /// </summary>
  private static Grid TopStatusRow(TextBlock first, TextBlock second, TextBlock third)
  {
    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
    second.Margin = new Thickness(16, 0, 0, 0);
    third.Margin = new Thickness(16, 0, 0, 0);
    Grid.SetColumn(second, 1);
    Grid.SetColumn(third, 2);
    row.Children.Add(first);
    row.Children.Add(second);
    row.Children.Add(third);
    return row;
  }

  /// <summary>Returns true only for log lines that describe actual sampling progress.</summary>
  internal static bool IsSamplingProgress(string detail) =>
    !string.IsNullOrWhiteSpace(detail) && SamplingReport.IsMatch(detail);

  /// <summary>
  /// Matches counts such as "12/128 samples" or "3 of 64 new samples", in any letter case. Both
  /// numbers must start with a digit from 1 to 9, so "0/128 samples" does not count as progress.
  /// </summary>
  private static readonly Regex SamplingReport = new(
    @"\b[1-9]\d*\s*(?:/|of)\s*[1-9]\d*\s+(?:new\s+)?samples\b",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  /// <summary>
  /// The percent is clamped to 0–100, or to 0–99 while saving is unfinished. For example, 100% with
  /// 50 of 120 frames saved shows 99%. The rendered count only ever rises: lower reports are
  /// ignored, so the frame label never goes backwards and the last completion time is kept.
  /// </summary>
  internal void SetProgress(double percent, int renderedFrames, int totalFrames,
    int? savedFrames = null, bool renderingStarted = false)
  {
    savedFrameCount = savedFrames;
    var completedRenderPercent = savedFrames.HasValue && savedFrames.Value < totalFrames ? 99 : 100;
    var value = Math.Clamp(percent, 0, completedRenderPercent);
    overallProgress.Value = value;
    overallLabel.Text = $"Overall: {value:0}%";
    // A negative total is treated as zero, which also caps the rendered count at zero.
    var denominator = Math.Max(0, totalFrames);
    frameCount = denominator;
    uploading = false;
    var rendered = Math.Clamp(renderedFrames, 0, denominator);
    // Only the first call with rendering started or frames done records the start time. Frames
    // already finished at that moment become the baseline excluded from timing.
    if (!renderingStartedAt.HasValue && (renderingStarted || rendered > 0))
    {
      renderingStartedAt = renderClock();
      timingBaselineFrames = rendered;
    }
    if (rendered > renderedFrameCount)
    {
      renderedFrameCount = rendered;
      lastFrameCompletedAt = RenderElapsed;
    }
    frameStatus.Text = $"Frames rendered: {renderedFrameCount}/{denominator}";
    UpdateTiming();
  }

  /// <summary>
  /// The bar shows upload progress: 30 of 120 frames is 25%. A zero total gives 0% instead of
  /// dividing by zero. The rendered label resets to 0 of the total.
  /// </summary>
  internal void SetUploadProgress(int uploadedFrames, int totalFrames, string? detail)
  {
    var total = Math.Max(0, totalFrames);
    var uploaded = Math.Clamp(uploadedFrames, 0, total);
    var percent = total == 0 ? 0 : 100.0 * uploaded / total;
    overallProgress.Value = percent;
    overallLabel.Text = $"Uploading frames: {uploaded}/{total}";
    ToolTip.SetTip(overallProgress, (detail?.Trim() ?? "Uploading animation data.") +
      " Remote rendering begins after all frames are uploaded.");
    frameStatus.Text = $"Frames rendered: 0/{total}";
    frameCount = total;
    uploading = true;
    UpdateTiming();
  }

  /// <summary>
  /// Time to the last frame completion divided by the frames measured since the baseline. For
  /// example, a baseline of 2, 12 rendered and the last completion at 50 s give 5.00 s. The value
  /// is null until at least one timed frame exists.
  /// </summary>
  internal double? AverageFrameSeconds =>
    renderedFrameCount > timingBaselineFrames && lastFrameCompletedAt > TimeSpan.Zero
      ? lastFrameCompletedAt.TotalSeconds / (renderedFrameCount - timingBaselineFrames) : null;

  internal void SetRemoteRenderingStatus(string detail) =>
    ToolTip.SetTip(overallProgress, detail?.Trim() ?? string.Empty);

  /// <summary>Shows framework-agnostic remote rendering concurrency evidence when available.</summary>
  internal void SetRemoteCyclesConcurrency(string detail)
  {
    // The line is hidden whenever the trimmed text is empty.
    remoteCyclesStatus.Text = detail?.Trim() ?? string.Empty;
    remoteCyclesStatus.IsVisible = remoteCyclesStatus.Text.Length != 0;
  }

  /// <summary>
  /// Also callable from outside. It sets the same flag RequestCancellation checks, so a later
  /// Cancel click or close attempt raises no event.
  /// </summary>
  internal void SetStopping()
  {
    cancellationRequested = true;
    cancel.IsEnabled = false;
    cancel.Content = "Stopping...";
    UpdateTiming();
  }

  /// <summary>
  /// Checks run in priority order: stopping, then uploading or no frames yet, then all frames
  /// rendered (saving or complete), then no timed frame, and only then the numeric estimate.
  /// </summary>
  private void UpdateTiming()
  {
    elapsedStatus.Text = "Elapsed: " + FormatDuration(elapsed.Elapsed);
    var averageSeconds = AverageFrameSeconds;
    averageStatus.Text = averageSeconds is { } average
      ? $"Average per frame: {average:0.00} seconds" : "Average per frame: —";
    if (cancellationRequested)
    {
      remainingStatus.Text = "Time remaining: stopping...";
      finishStatus.Text = "Expected finish: stopping...";
      return;
    }
    if (uploading || renderedFrameCount == 0)
    {
      remainingStatus.Text = "Time remaining: —";
      finishStatus.Text = uploading
        ? "Expected finish: available after rendering starts"
        : "Expected finish: waiting for first frame";
      return;
    }
    if (renderedFrameCount >= frameCount)
    {
      if (savedFrameCount is { } saved && saved < frameCount)
      {
        remainingStatus.Text = "Time remaining: saving...";
        finishStatus.Text = $"Rendering complete; saving frames: {saved}/{frameCount}";
        return;
      }
      remainingStatus.Text = "Time remaining: 0s";
      finishStatus.Text = "Expected finish: complete";
      return;
    }

    if (averageSeconds is not { } averageFrame)
    {
      remainingStatus.Text = "Time remaining: —";
      finishStatus.Text = "Expected finish: waiting for a timed frame";
      return;
    }

    // A frame completion is the measurable boundary; partial frames must not look as if a new frame began.
    var remaining = averageFrame * (frameCount - renderedFrameCount) -
      (RenderElapsed - lastFrameCompletedAt).TotalSeconds;
    // Example: an average of 5 s, 120 frames, 12 rendered and 3 s since the last completion give 5
    // × 108 − 3 = 537 s. The current time is read once, so the bound check and the finish time use
    // the same instant.
    var now = DateTime.Now;
    // The estimate is not positive when the current frame has run longer than all remaining frames
    // are predicted to take. The upper bound keeps AddSeconds from overflowing DateTime.
    if (remaining <= 0 || remaining >= (DateTime.MaxValue - now).TotalSeconds)
    {
      remainingStatus.Text = "Time remaining: recalculating...";
      finishStatus.Text = "Expected finish: recalculating...";
      return;
    }

    // Recalculate from elapsed time, so runtime caused by sampling or retries updates the estimate.
    remainingStatus.Text = "Time remaining: " +
      FormatDuration(TimeSpan.FromSeconds(remaining));
    // A same-day finish shows only the long time; a later day shows the short date and time.
    var finish = now.AddSeconds(remaining);
    finishStatus.Text = "Expected finish (estimated): " +
      finish.ToString(finish.Date == now.Date ? "T" : "g");
  }

  /// <summary>
  /// Under a second, one decimal is shown, for example "0.4s". Otherwise units start at the largest
  /// non-zero one and fractions of a second are dropped: 3725 s gives "1h 2m 5s".
  /// </summary>
  private static string FormatDuration(TimeSpan duration)
  {
    if (duration.TotalSeconds < 1)
      return $"{duration.TotalSeconds:0.0}s";
    if (duration.TotalDays >= 1)
      return $"{duration.Days}d {duration.Hours}h {duration.Minutes}m {duration.Seconds}s";
    if (duration.TotalHours >= 1)
      return $"{duration.Hours}h {duration.Minutes}m {duration.Seconds}s";
    if (duration.TotalMinutes >= 1)
      return $"{duration.Minutes}m {duration.Seconds}s";
    return $"{duration.Seconds}s";
  }

  /// <summary>
  /// The only route to an ordinary close. Without mayClose, OnClosing would cancel the close and
  /// start cancellation.
  /// </summary>
  internal void CloseWhenFinished()
  {
    mayClose = true;
    Close();
  }

  /// <summary>
  /// During shutdown with ContinueInBackground set, the window closes and BackgroundDetached lets
  /// the caller keep the render running. Any other unpermitted close stays open showing "stopping"
  /// until the caller calls CloseWhenFinished.
  /// </summary>
  protected override void OnClosing(CancelEventArgs e)
  {
    if (!mayClose && ContinueInBackground && IsApplicationClosing(e))
    {
      mayClose = true;
      BackgroundDetached?.Invoke(this, EventArgs.Empty);
    }
    if (!mayClose)
    {
      e.Cancel = true;
      RequestCancellation();
    }
    base.OnClosing(e);
  }

  /// <summary>
  /// Stops both clocks so no tick updates a closed window.
  /// </summary>
  protected override void OnClosed(EventArgs e)
  {
    timingTimer.Stop();
    elapsed.Stop();
    base.OnClosed(e);
  }

  /// <summary>
  /// The flag check makes repeated requests harmless, so CancelRequested fires at most once per
  /// window.
  /// </summary>
  private void RequestCancellation()
  {
    if (cancellationRequested)
      return;
    cancellationRequested = true;
    SetStopping();
    CancelRequested?.Invoke(this, EventArgs.Empty);
  }
}
