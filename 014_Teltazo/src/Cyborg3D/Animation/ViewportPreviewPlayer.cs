/*
 * Shows a window that plays a directory of numbered PNG frames in a loop, with a play button and a
 * frame slider. A DispatcherTimer derives the wanted frame from a stopwatch, and RequestFrame
 * records it; only one LoadRequestedFrameAsync loop runs at a time, reading frames on the thread
 * pool and swapping the displayed bitmap until it reaches the newest request. The fields loading,
 * closed, seekRevision and updatingPosition coordinate the timer, the slider and that loop. On
 * close the current bitmap is disposed and, once any pending read has finished, the releaseFrames
 * callback runs; CloseCompletion exposes that step.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Teltazo.Imaging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Teltazo.Cyborg3D.Animation;

internal sealed partial class ViewportPreviewPlayer : Window
{
    private const double ControlsHeight = 34;

    /// <summary>
    /// Stays completed until OnClosed replaces it with the release task.
    /// </summary>
    internal Task CloseCompletion { get; private set; } = Task.CompletedTask;

    internal Task PendingFrame => pendingFrame;
    internal int FrameIndex => frameIndex;

    private readonly string directory;
    private readonly int pixelWidth;
    private readonly int pixelHeight;
    private readonly int frameCount;
    private readonly int framesPerSecond;
    private readonly Action releaseFrames;
    private readonly Avalonia.Controls.Image image;
    private readonly Slider position;
    private readonly TextBlock error;
    private readonly Button play;
    private readonly DispatcherTimer timer;
    private readonly System.Diagnostics.Stopwatch clock;
    /// <summary>
    /// The displayed bitmap, owned here: disposed when a new frame replaces it or when the window
    /// closes.
    /// </summary>
    private Bitmap bitmap;
    private int frameIndex;
    /// <summary>
    /// Only the latest request is kept; the loader reads it on each pass, so requests made during a
    /// read are collapsed into one.
    /// </summary>
    private int requestedFrame;
    private int startFrame;
    /// <summary>
    /// Bumped on each user seek so that a read started before the seek is discarded.
    /// </summary>
    private int seekRevision;
    private bool closed;
    private bool loading;
    /// <summary>
    /// Set while playback moves the slider so the change handler does not treat it as a seek.
    /// </summary>
    private bool updatingPosition;
    private Task pendingFrame = Task.CompletedTask;

    /// <summary>
    /// Plays the numbered PNG frames in directory at framesPerSecond. The first frame is read
    /// here, so a missing or wrongly sized frame fails before the window is shown. releaseFrames
    /// runs once the window has closed and no frame is being read.
    /// </summary>
    internal ViewportPreviewPlayer(string directory, int pixelWidth, int pixelHeight, int frameCount,
        int framesPerSecond, string name, string outputPath, Action releaseFrames)
    {
        // One check covers all four counts and reports frameCount as the parameter.
        if (pixelWidth <= 0 || pixelHeight <= 0 || frameCount <= 0 || framesPerSecond <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameCount));
        this.directory = directory;
        this.pixelWidth = pixelWidth;
        this.pixelHeight = pixelHeight;
        this.frameCount = frameCount;
        this.framesPerSecond = framesPerSecond;
        this.releaseFrames = releaseFrames;
        // Read synchronously so a bad first frame throws from the constructor.
        bitmap = ReadFrame(0);
        Title = $"{name} preview - {Path.GetFileName(outputPath)}";
        MinWidth = 320;
        image = new Avalonia.Controls.Image { Source = bitmap, Stretch = Stretch.Uniform };
        ToolTip.SetTip(image, outputPath);
        play = new Button { Content = "Play", Width = 64, VerticalAlignment = VerticalAlignment.Center };
        play.Click += (_, _) => { if (timer.IsEnabled) Pause(); else Play(); };
        // A large change moves one second of frames.
        position = new Slider { Minimum = 0, Maximum = frameCount - 1, SmallChange = 1, LargeChange = framesPerSecond,
            IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
        position.PropertyChanged += (_, e) =>
        {
            // A user seek pauses playback; the slider moved by playback itself is ignored.
            if (e.Property != RangeBase.ValueProperty || updatingPosition) return;
            Pause();
            // A read already in flight is dropped; if the seek lands on the shown frame the loop
            // simply ends.
            seekRevision++;
            RequestFrame((int)Math.Round(position.Value));
        };
        ToolTip.SetTip(position, $"Frame 1 of {frameCount} • {framesPerSecond} fps");
        error = new TextBlock { IsVisible = false, Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        clock = new Stopwatch();
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0 / framesPerSecond) };
        // The frame follows the clock rather than counting ticks, so a slow read skips frames
        // instead of slowing playback; the preview loops until paused.
        timer.Tick += (_, _) => RequestFrame((startFrame + (int)(clock.Elapsed.TotalSeconds * framesPerSecond)) % frameCount);
        var controls = new DockPanel { Height = ControlsHeight, Margin = new Thickness(4, 0) };
        DockPanel.SetDock(play, Dock.Left);
        controls.Children.Add(play);
        controls.Children.Add(position);
        var root = new DockPanel();
        DockPanel.SetDock(controls, Dock.Bottom);
        root.Children.Add(controls);
        root.Children.Add(new Grid { Children = { image, error } });
        Content = root;
        // The window is sized and centered before playback starts.
        Opened += (_, _) => { FitToResolution(center: true); Play(); };
    }

    internal static Size FitImageSize(int width, int height, double scaling, Size available)
    {
        if (width <= 0 || height <= 0 || !double.IsFinite(scaling) || scaling <= 0 ||
            !double.IsFinite(available.Width) || !double.IsFinite(available.Height) ||
            available.Width <= 0 || available.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(available));
        }
        // The factor never exceeds 1, so the image is never shown larger than one image pixel per
        // device pixel: 1920x1080 at scaling 1.5 in 1000x600 gives min(0.78125, 0.8333), so
        // 1000x562.5.
        var fit = Math.Min(1, Math.Min(available.Width * scaling / width,
            available.Height * scaling / height));
        return new Size(width * fit / scaling, height * fit / scaling);
    }

    private void FitToResolution(bool center = false)
    {
        if (closed)
        {
            return;
        }
        var scaling = RenderScaling;
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // Without any screen a 1280x720 area is assumed.
        var available = screen == null
            ? new Size(1280, 720)
            : new Size(screen.WorkingArea.Width / scaling, screen.WorkingArea.Height / scaling);
        // Room is left for the window frame and the controls row, with at least 1 in each
        // direction.
        available = new Size(Math.Max(1, available.Width - 40),
            Math.Max(1, available.Height - ControlsHeight - 72));
        var imageSize = FitImageSize(pixelWidth, pixelHeight, scaling, available);
        // These limits keep a later manual resize from stretching the image past its pixel size.
        image.MaxWidth = pixelWidth / scaling;
        image.MaxHeight = pixelHeight / scaling;
        WindowState = WindowState.Normal;
        Width = Math.Max(MinWidth, imageSize.Width);
        Height = imageSize.Height + ControlsHeight;
        if (screen != null)
        {
            var area = screen.WorkingArea;
            // The size in physical pixels includes fixed allowances of 16 and 40 for the frame.
            var framedWidth = (int)Math.Ceiling((Width + 16) * scaling);
            var framedHeight = (int)Math.Ceiling((Height + 40) * scaling);
            var x = Position.X;
            var y = Position.Y;
            if (center)
            {
                var centerX = area.X + area.Width / 2.0;
                var centerY = area.Y + area.Height / 2.0;
                // An owner window, when present, is the center instead of the working area.
                if (Owner is Window owner)
                {
                    centerX = owner.Position.X + owner.Bounds.Width * owner.RenderScaling / 2;
                    centerY = owner.Position.Y + owner.Bounds.Height * owner.RenderScaling / 2;
                }
                x = (int)Math.Round(centerX - framedWidth / 2.0);
                y = (int)Math.Round(centerY - framedHeight / 2.0);
            }
            // Clamping keeps the framed window inside the working area; a window larger than the
            // area is pinned to its top-left corner.
            Position = new PixelPoint(
                Math.Clamp(x, area.X, Math.Max(area.X, area.Right - framedWidth)),
                Math.Clamp(y, area.Y, Math.Max(area.Y, area.Bottom - framedHeight)));
        }
    }

    private void Play()
    {
        // Once an error is shown, playback cannot restart.
        if (closed || error.IsVisible)
        {
            return;
        }
        // The clock restarts from the current frame so the timer continues from there.
        startFrame = frameIndex; clock.Restart(); timer.Start(); play.Content = "Pause";
    }

    private void Pause()
    {
        timer.Stop(); clock.Stop(); play.Content = "Play";
    }

    private void RequestFrame(int index)
    {
        if (closed)
        {
            return;
        }
        requestedFrame = index;
        // A running loop will pick up the new index itself, so no second loader starts.
        if (!loading && frameIndex != index)
        {
            pendingFrame = LoadRequestedFrameAsync();
        }
    }

    private async Task LoadRequestedFrameAsync()
    {
        loading = true;
        try
        {
            while (!closed && requestedFrame != frameIndex)
            {
                var index = requestedFrame;
                var revision = seekRevision;
                var frame = await Task.Run(() => ReadFrame(index));
                // A frame read for a stale seek or after closing is disposed instead of shown.
                if (closed || revision != seekRevision)
                {
                    frame.Dispose();
                    continue;
                }
                var old = bitmap;
                bitmap = frame;
                image.Source = frame;
                frameIndex = index;
                // The old bitmap is disposed only after the image points at the new one.
                old.Dispose();
                updatingPosition = true;
                position.Value = index;
                updatingPosition = false;
                ToolTip.SetTip(position, $"Frame {index + 1} of {frameCount} • {framesPerSecond} fps");
            }
        }
        catch (Exception ex)
        {
            // A failed read ends the loop and shows the message, which also pauses playback.
            if (!closed) ShowError("Preview playback stopped: " + ex.Message);
        }
        finally
        {
            // Cleared in every case so the next request can start a fresh loop.
            loading = false;
        }
    }

    private Bitmap ReadFrame(int index)
    {
        // Indices are zero-padded to seven digits: index 42 reads frame_0000042.png.
        using var stream = File.OpenRead(Path.Combine(directory, $"frame_{index:D7}.png"));
        var result = new Bitmap(stream);
        if (result.PixelSize.Width != pixelWidth || result.PixelSize.Height != pixelHeight)
        {
            result.Dispose();
            throw new InvalidDataException("The preview frame has an unexpected size.");
        }
        return result;
    }

    private void ShowError(string text)
    {
        Pause(); error.Text = text; error.IsVisible = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Setting closed first stops new requests and makes the loader discard its current read.
        closed = true; Pause(); image.Source = null; bitmap.Dispose();
        CloseCompletion = ReleaseFramesAsync();
        base.OnClosed(e);
    }

    private async Task ReleaseFramesAsync()
    {
        // Waiting for the loader means releaseFrames never runs while a frame file is being read;
        // any exception from the callback is swallowed.
        await pendingFrame;
        try { releaseFrames?.Invoke(); }
        catch (Exception) { }
    }
}
