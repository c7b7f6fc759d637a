using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Sets up and starts a turntable: the model turns once about its bounding-box centre while the
/// camera stays. Each frame renders with the document's render settings through the chosen
/// engine (or the remote queue), a progress window follows the run, and the finished folder opens
/// in the Make MP4 viewer.
/// </summary>
internal sealed class WpfTurntableRenderWindow : ApplicationWindow
{
    private readonly NumericUpDown frameCount = new() { Minimum = 2, Maximum = 10000, Increment = 1, Width = 130 };
    private readonly ComboBox frameRate = new() { ItemsSource = new[] { 24, 25, 30, 50, 60 }, Width = 130 };
    private readonly ComboBox axis = new() { ItemsSource = new[] { "X", "Y", "Z" }, Width = 130 };
    private readonly CheckBox clockwise = new() { Content = "Clockwise" };
    private readonly NumericUpDown easeIn = new() { Minimum = 0, Maximum = 100, Increment = 5, Width = 130 };
    private readonly NumericUpDown easeOut = new() { Minimum = 0, Maximum = 100, Increment = 5, Width = 130 };
    private readonly CheckBox motionBlur = new() { Content = "Motion blur" };
    private readonly NumericUpDown temporalSamples = new() { Minimum = 1, Maximum = 64, Increment = 1, Width = 130 };
    private readonly ComboBox outputMode = new() { ItemsSource = new[] { "Final PNG frames only", "Separated layers" }, Width = 220 };
    private readonly TextBox outputFolder = new() { MinWidth = 320 };
    private readonly TextBlock status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = 0.8 };
    private readonly Button render = new() { Content = "Render Turntable", IsDefault = true };
    private CancellationTokenSource? cancellation;
    private TurntableRenderProgressWindow? progressWindow;

    internal WpfTurntableRenderWindow()
    {
        Title = "Turntable Animation";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        TurntableRenderSettings stored = TurntableRenderSettingsStore.Load();
        frameCount.Value = stored.FrameCount;
        frameRate.SelectedItem = ((int[])frameRate.ItemsSource!).Contains(stored.FramesPerSecond) ? stored.FramesPerSecond : 30;
        axis.SelectedItem = stored.Axis;
        clockwise.IsChecked = stored.Clockwise;
        easeIn.Value = (decimal)stored.EaseInPercent;
        easeOut.Value = (decimal)stored.EaseOutPercent;
        motionBlur.IsChecked = stored.MotionBlurEnabled;
        temporalSamples.Value = stored.TemporalSamples;
        outputMode.SelectedIndex = (int)stored.OutputMode;
        outputFolder.Text = stored.OutputParentDirectory;

        StackPanel panel = new() { Margin = new Thickness(12), Spacing = 6 };
        panel.Children.Add(Row("Frames", frameCount));
        panel.Children.Add(Row("Frames per second", frameRate));
        panel.Children.Add(Row("Turn axis", axis));
        panel.Children.Add(Row(string.Empty, clockwise));
        panel.Children.Add(Row("Ease in (%)", easeIn));
        panel.Children.Add(Row("Ease out (%)", easeOut));
        panel.Children.Add(Row(string.Empty, motionBlur));
        panel.Children.Add(Row("Shutter samples", temporalSamples));
        panel.Children.Add(Row("Output", outputMode));
        Button browse = new() { Content = "Browse…", Margin = new Thickness(6, 0, 0, 0) };
        StackPanel folder = new() { Orientation = Orientation.Horizontal };
        folder.Children.Add(outputFolder);
        folder.Children.Add(browse);
        panel.Children.Add(Row("Output folder", folder));
        status.Text = "Frame 1 is the current view. The model turns once about its bounding-box centre; camera, HDRI and ground stay fixed.";
        panel.Children.Add(status);
        Button close = new() { Content = "Close", IsCancel = true };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(close);
        buttons.Children.Add(render);
        panel.Children.Add(buttons);
        Content = panel;

        browse.Click += async (_, _) => await BrowseOutputFolderAsync();
        render.Click += async (_, _) => await RenderAsync();
        close.Click += (_, _) => Close();
        motionBlur.IsCheckedChanged += (_, _) => temporalSamples.IsEnabled = motionBlur.IsChecked == true;
        temporalSamples.IsEnabled = motionBlur.IsChecked == true;
    }

    private static Control Row(string label, Control control)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = label, Width = 150, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(control);
        return row;
    }

    private async Task BrowseOutputFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the folder for turntable sequences",
            AllowMultiple = false
        });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
            outputFolder.Text = path;
    }

    private TurntableRenderSettings ReadSettings() => new TurntableRenderSettings
    {
        FrameCount = (int)(frameCount.Value ?? 120),
        FramesPerSecond = frameRate.SelectedItem is int fps ? fps : 30,
        Axis = axis.SelectedItem as string ?? "Z",
        Clockwise = clockwise.IsChecked == true,
        EaseInPercent = (double)(easeIn.Value ?? 0),
        EaseOutPercent = (double)(easeOut.Value ?? 0),
        MotionBlurEnabled = motionBlur.IsChecked == true,
        TemporalSamples = (int)(temporalSamples.Value ?? 1),
        OutputMode = (TurntableOutputMode)Math.Max(0, outputMode.SelectedIndex),
        OutputParentDirectory = outputFolder.Text?.Trim() ?? string.Empty
    }.ValidatedCopy();

    /// <summary>
    /// Renders every frame with the document's render settings. Cycles Direct, LuxCore and
    /// Blender engines render locally; with remote rendering on, the queue renders the frames.
    /// </summary>
    private async Task RenderAsync()
    {
        TurntableRenderSettings animation;
        try
        {
            animation = ReadSettings();
            Directory.CreateDirectory(animation.OutputParentDirectory);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            status.Text = exception.Message;
            return;
        }
        TurntableRenderSettingsStore.Save(animation);
        BlenderRenderSettings settings = BlenderRenderSettingsStore.Load().ResolvedCopy();
        RemoteRenderPreferences remote = RemoteRenderPreferences.Load();
        bool useRemote = remote.Enabled && RemoteRenderClient.SupportsEngine(settings.RenderEngineId);
        string engineLabel = RenderEngineChoices.ResultLabel(settings.RenderEngineId);

        render.IsEnabled = false;
        cancellation = new CancellationTokenSource();
        progressWindow = new TurntableRenderProgressWindow("Turntable Animation");
        if (Owner is not null) progressWindow.Owner = Owner;
        progressWindow.CancelRequested += (_, _) => { cancellation?.Cancel(); progressWindow?.SetStopping(); };
        progressWindow.Show();
        string? directory = null;
        int completed = 0;
        void Progress(TurntableRenderProgress progress) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            progressWindow?.SetProgress(progress.OverallPercent, progress.CompletedFrames, progress.TotalFrames));
        try
        {
            directory = useRemote
                ? await RemoteTurntableRenderer.RenderAsync(settings, animation, remote, Progress,
                    folder => directory = folder, (_, count) => completed = count, _ => { }, cancellation.Token)
                : await HeadlessTurntableRenderer.RenderAsync(settings, animation, engineLabel, RenderFrameAsync, Progress,
                    folder => directory = folder, (_, count) => completed = count, cancellation.Token);
            status.Text = $"Complete: {completed} frames saved.\n{directory}";
        }
        catch (OperationCanceledException)
        {
            status.Text = $"Stopped. Kept {completed} completed frames.\n{directory}";
        }
        catch (Exception exception)
        {
            status.Text = "The turntable could not be rendered: " + exception.Message;
        }
        finally
        {
            progressWindow?.Close();
            progressWindow = null;
            cancellation.Dispose();
            cancellation = null;
            render.IsEnabled = true;
        }
        // The Make MP4 viewer needs at least two frames.
        if (directory != null && completed >= 2)
        {
            WpfRenderResultWindow viewer = WpfRenderResultWindow.CreateTurntableAnimationWindow(directory, animation.FramesPerSecond);
            if (Owner is not null) viewer.Owner = Owner;
            viewer.Show();
        }
    }

    /// <summary>
    /// One frame through the engine the settings name: Cycles Direct, headless LuxCore, or Blender.
    /// </summary>
    private static async Task<string> RenderFrameAsync(BlenderRenderSettings settings, Action<int, string>? report, CancellationToken token)
    {
        if (string.Equals(settings.RenderEngineId, "CYCLES_DIRECT", StringComparison.OrdinalIgnoreCase))
            return (await CyclesHeadlessRenderer.RenderAsync(settings, (percent, text) => report?.Invoke(percent, text ?? string.Empty), null, token)).ImageFilePath;
        if (BlenderRenderSettings.IsLuxCoreHeadlessEngine(settings.RenderEngineId))
            return (await LuxCoreHeadlessRenderer.RenderAsync(settings, report, null, token)).ImageFilePath;
        return (await BlenderHeadlessRenderer.RenderAsync(settings, report, null, token)).ImageFilePath;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Closing the dialog stops a run in progress; the frames already saved stay.
        cancellation?.Cancel();
        base.OnClosing(e);
    }
}
