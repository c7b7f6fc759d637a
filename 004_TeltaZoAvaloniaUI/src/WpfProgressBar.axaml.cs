/*
 * A progress window for a long operation that can be cancelled through either a BackgroundWorker
 * or a cancel callback. Callers push updates with SetPercentage, UpdateMessage or, after
 * EnableRenderDetails, SetRenderProgress, which fills an extra panel with the stage, the device
 * and timings. Once cancellation starts or the window closes, the cancellingRender and
 * detailsClosed flags turn later updates into no-ops. With a callback, closing the window triggers
 * cancellation, but CloseAfterOperation closes it without cancelling.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

public partial class WpfProgressBar : ApplicationWindow
{
  private BackgroundWorker m_backgroundWorker;
  private Action m_cancelAction;
  private bool m_allowClose;
  private DispatcherTimer renderDetailsTimer;
  private readonly Stopwatch renderElapsed = new();
  private readonly Stopwatch renderStageElapsed = new();
  private int renderStageSequence = -1;
  private bool cancellingRender;
  private bool detailsClosed;

  public WpfProgressBar(BackgroundWorker backgroundWorker)
  {
    m_backgroundWorker = backgroundWorker;
    InitializeWindow();
  }

  public WpfProgressBar(Action cancelAction)
  {
    m_cancelAction = cancelAction;
    InitializeWindow();
    cancelButton.Content = "Cancel";
  }

  private void InitializeWindow()
  {
    InitializeComponent();
    // If the main window is not a Window, Owner is null and the window centers on the screen.
    Owner = GlobalCore.UICallback.GetMainWindow() as Window;
    WindowStartupLocation = Owner == null
      ? WindowStartupLocation.CenterScreen
      : WindowStartupLocation.CenterOwner;
  }

  public void CloseAfterOperation()
  {
    // The flag must be set before Close so that OnClosing does not treat this close as a
    // cancellation.
    m_allowClose = true;
    Close();
  }

  public void SetPercentage(int percent, string label)
  {
    if (cancellingRender || detailsClosed)
      return;

    myProgressBar.Value = percent;
    fileLabel.Content = label;

    if (RenderDetailsPanel.IsVisible)
    {
      // Setting the sequence to -1 makes the next SetRenderProgress call with any real sequence
      // count as a new stage and restart the stage timer.
      renderStageSequence = -1;
      renderStageElapsed.Restart();
      RenderStageText.Text = label;
      // Below 100 the stage bar spins and shows "Working". For example, 40 gives an indeterminate
      // bar, while 100 gives a full bar and "100%".
      RenderStageBar.IsIndeterminate = percent < 100;
      RenderStageBar.Value = percent >= 100 ? 100 : 0;
      RenderStagePercentText.Text = percent >= 100 ? "100%" : "Working";
      RenderStageDetailText.Text = "";
    }

    myProgressBar.Refresh();
  }

  /// <summary>
  /// Shows a message in the label under the bar, leaving the bar as it is; callable from any thread.
  /// </summary>
  public void UpdateMessage(string message)
  {
    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
      // The flags are checked when the posted action runs, so messages queued before a cancel or
      // close are dropped.
      if (cancellingRender || detailsClosed)
        return;
      fileLabel.Content = message;
    });
  }

  internal void EnableRenderDetails()
  {
    Width = 650;
    SizeToContent = SizeToContent.Height;
    RenderDetailsPanel.IsVisible = true;

    fileLabel.Content = "Preparing render...";
    RenderDeviceText.Text = "Render device: selecting...";
    RenderStageBar.IsIndeterminate = true;
    RenderStagePercentText.Text = "Working";
    renderElapsed.Restart();
    renderStageElapsed.Restart();
    renderDetailsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    renderDetailsTimer.Tick += (_, _) => UpdateRenderElapsed();
    renderDetailsTimer.Start();
  }

  internal void SetRenderProgress(BlenderRenderProgress update)
  {
    if (cancellingRender || detailsClosed)
      return;

    // Math.Max keeps the overall bar from moving backwards: if the bar is at 55 and an update
    // reports 50, it stays at 55.
    myProgressBar.Value = Math.Max(myProgressBar.Value, update.OverallPercent);
    fileLabel.Content = "Overall render progress";

    if (renderStageSequence != update.StageSequence)
    {
      renderStageSequence = update.StageSequence;
      renderStageElapsed.Restart();
    }

    RenderStageText.Text = update.Stage;
    RenderStageBar.IsIndeterminate = !update.StagePercent.HasValue;
    RenderStageBar.Value = update.StagePercent ?? 0;
    RenderStagePercentText.Text = update.StagePercent is { } p
      ? p.ToString("0") + "%"
      : "Working";

    // A stage starting with "Cycles" makes a missing percentage read "— no percentage reported by
    // Cycles".
    var source = update.Stage.StartsWith("Cycles", StringComparison.OrdinalIgnoreCase)
      ? "Cycles"
      : "Blender";
    RenderStageDetailText.Text = update.Detail +
      (update.StagePercent.HasValue ? "" : " — no percentage reported by " + source);
    RenderDeviceText.Text = "Render device: " + update.Device;
    UpdateRenderElapsed();
  }

  private void UpdateRenderElapsed()
  {
    // The hh field is only the hours component, so days are not shown.
    RenderElapsedText.Text =
      $"Current stage: {renderStageElapsed.Elapsed:hh\\:mm\\:ss} elapsed   •   Total: {renderElapsed.Elapsed:hh\\:mm\\:ss}";
  }

  protected override void OnClosed(EventArgs e)
  {
    detailsClosed = true;
    // The timer is null unless EnableRenderDetails ran.
    renderDetailsTimer?.Stop();
    base.OnClosed(e);
  }

  private void OnClickCancel(object sender, RoutedEventArgs e)
  {
    RequestCancellation();
    // With a callback the window closes at once, but with a BackgroundWorker it stays open until
    // the owner closes it.
    if (m_cancelAction != null)
    {
      m_allowClose = true;
      Close();
    }
  }

  protected override void OnClosing(CancelEventArgs e)
  {
    // A close by any other route, such as the title bar, first requests cancellation; the close
    // itself is not blocked.
    if (!m_allowClose && m_cancelAction != null)
    {
      RequestCancellation();
      m_allowClose = true;
    }

    base.OnClosing(e);
  }

  private void RequestCancellation()
  {
    if (m_cancelAction != null)
    {
      // This guard makes the callback run at most once, even if both the button and OnClosing
      // request cancellation.
      if (cancellingRender) return;
      cancellingRender = true;
      cancelButton.IsEnabled = false;
      fileLabel.Content = "Cancelling render...";
      m_cancelAction();
    }
    else if (m_backgroundWorker != null && m_backgroundWorker.WorkerSupportsCancellation)
      m_backgroundWorker.CancelAsync();
  }
}
