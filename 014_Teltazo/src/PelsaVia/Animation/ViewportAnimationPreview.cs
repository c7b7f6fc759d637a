/*
 * Runs a viewport animation preview from a settings dialog through to playback. Start asks for
 * resolution and frame rate in a modal dialog, then shows a non-modal progress window and writes a
 * job snapshot into a fresh temp folder. RunWorkerAsync launches a separate helper process that
 * renders the frames and reports progress on standard output. The frames are then encoded into an
 * MP4 under the user's Videos folder and handed to a player window, which takes over deleting the
 * temp folder. The static field active stops overlapping previews, and the Cancel button and the
 * window's Closing handler share one CancellationTokenSource that the worker and the encoder both
 * watch.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;
using Teltazo.Cyborg3D;

namespace Teltazo.PelsaVia.Animation;

/// <summary>Prepares and coordinates a background playback preview.</summary>
internal static class ViewportAnimationPreview
{
    /// <summary>
    /// The settings dialog or progress window that is currently open, or null. It is the only guard
    /// against two previews at once, and both finally blocks in Start reset it.
    /// </summary>
    private static Window active;

    /// <summary>
    /// Being async void, this catches its own exceptions and cannot be awaited. Each failure ends
    /// in a message box, and the temp folder is removed unless playback took it over.
    /// </summary>
    internal static async void Start(
        PlatformContext context,
        IwAnimationSequence sequence,
        bool animateCamera,
        Window owner)
    {
        // A second call while a preview window is open just focuses that window and returns.
        if (active != null)
        {
            active.Activate();
            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            MessageBox.Show("Animation Preview currently requires Windows.", "Power Surfacing");
            return;
        }

        Viewport viewport = Global.ActiveViewport;
        if (owner == null)
        {
            owner = GlobalUI.RibbonWindowArtToPart;
        }

        // The owner must be visible because both the dialog and the progress window are shown
        // against it.
        if (viewport?.Camera == null || sequence == null || owner?.IsVisible != true)
        {
            MessageBox.Show(
                "Select an animation in an active model viewport before creating a preview.",
                "Power Surfacing");
            return;
        }

        (int Width, int Height) previewResolution = default;
        int previewFramesPerSecond = 0;
        try
        {
            ViewportPreviewSettingsWindow settingsWindow =
                new ViewportPreviewSettingsWindow(
                    ViewportPreviewSettings.Load(), viewport.Width, viewport.Height,
                    sequence.FramesPerSecond, sequence.Length);
            // Set before awaiting the dialog so that a Start call made while the dialog is open
            // hits the check above.
            active = settingsWindow;
            ViewportPreviewSettings settings = await settingsWindow.ShowDialog<ViewportPreviewSettings>(owner);
            // A null result means the dialog was dismissed without confirming. The finally block
            // below still clears active.
            if (settings == null)
            {
                return;
            }

            // The saved settings become a pixel size relative to the viewport dimensions. The
            // frame rate is read from the window itself.
            previewResolution = settings.Resolve(viewport.Width, viewport.Height);
            previewFramesPerSecond = settingsWindow.FramesPerSecond;
            settings.Save();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Unable to prepare the animation preview: " + ex.Message, "Power Surfacing");
            return;
        }
        finally
        {
            // Clearing active here frees the slot for the progress window on every path, including
            // cancel and error.
            active = null;
        }

        using CancellationTokenSource cancellation = new CancellationTokenSource();
        TextBlock status = new TextBlock
        {
            Text = "Preparing a private copy of the scene...",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        ProgressBar progress = new ProgressBar
        {
            Minimum = 0, Maximum = 100, IsIndeterminate = true, Height = 14
        };
        Button cancel = new Button { Content = "Cancel", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        Window window = new Window
        {
            Title = "Animation Preview",
            Width = 440,
            CanResize = false,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(18),
                Spacing = 12,
                Children = { status, progress,
                    new TextBlock { Text = "You can continue working while the preview is created.", TextWrapping = Avalonia.Media.TextWrapping.Wrap }, cancel
                }
            }
        };

        // Lets the Closing handler tell a user's close, which is turned into a cancel, from the
        // close in the final finally block.
        bool finished = false;
        cancel.Click += (_, _) => CancelPreview(cancellation, cancel, status);
        window.Closing += (_, e) =>
        {
            if (!finished)
            {
                // Closing from the title bar while work runs is vetoed and treated as Cancel. The
                // window closes once the work unwinds and finished is set.
                e.Cancel = true;
                CancelPreview(cancellation, cancel, status);
            }
        };
        active = window;
        if (owner != null)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }

        // The prefix and temp location are exactly what DeletePreviewDirectory checks before it
        // deletes anything.
        string directory = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "PowerSurfacing-ViewportPreview-" + Guid.NewGuid().ToString("N"));
        // Becomes true once the player owns the folder. Until then, the finally block deletes the
        // folder itself.
        bool playbackStarted = false;
        try
        {
            // Awaiting an empty Background-priority dispatch lets the progress window render
            // before the snapshot is saved on the UI thread.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
            cancellation.Token.ThrowIfCancellationRequested();

            ViewportPreviewJob job = ViewportPreviewJob.SaveSnapshot(
                directory, context, sequence, viewport, animateCamera, previewResolution, previewFramesPerSecond);
            progress.IsIndeterminate = false;
            status.Text = $"Capturing {job.FrameCount} frames at {job.Width} x {job.Height}, {job.FramesPerSecond} fps...";
            // Created on the UI thread, so reports come back to it. Capture fills 0–85% of the
            // bar; for example, frame 60 of 120 gives 85 × 60 / 120 = 42.5.
            Progress<int> reportedProgress = new Progress<int>(count =>
            {
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }
                progress.Value = 85.0 * count / job.FrameCount;
                status.Text = $"Capturing frame {count} of {job.FrameCount}...";
            });

            await RunWorkerAsync(directory, reportedProgress, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();

            string folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                "Power Surfacing",
                "Previews");
            System.IO.Directory.CreateDirectory(folder);
            // Each character invalid in a file name becomes '_'. A blank result falls back to
            // "Animation", and the name is then capped at 80 characters.
            string name = new string((sequence?.Name ?? "Animation").Select(c =>
                Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c).ToArray());
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "Animation";
            }
            name = name.Substring(0, Math.Min(name.Length, 80));
            // The timestamp plus a GUID keeps repeated exports of the same animation from
            // colliding.
            string outputPath = System.IO.Path.Combine(folder,
                $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.mp4");
            status.Text = "Creating MP4...";
            await TurntableVideoEncoder.CreateMp4AtPathAsync(
                directory, outputPath, job.FramesPerSecond,
                (percent, detail) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (!finished && !cancellation.IsCancellationRequested)
                    {
                        // Encoding fills the last 15%; for example, a percent of 40 gives 85 +
                        // 0.15 × 40 = 91. Updates are posted to the UI thread and dropped once the
                        // preview has finished or been cancelled.
                        progress.Value = 85.0 + 0.15 * percent;
                        status.Text = "Creating MP4...";
                    }
                }), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();

            try
            {
                // The callback hands deletion of the frame folder to the player, so from here the
                // folder's lifetime follows the player.
                ViewportPreviewPlayer player = new ViewportPreviewPlayer(
                    directory, job.Width, job.Height, job.FrameCount, job.FramesPerSecond,
                    sequence?.Name ?? "Animation", outputPath, () => DeletePreviewDirectory(directory));
                try
                {
                    player.Show(owner);
                    playbackStarted = true;
                }
                catch
                {
                    // If Show throws, the player is closed and the error rethrown. playbackStarted
                    // stays false, so the finally block deletes the folder.
                    player.Close();
                    throw;
                }
            }
            catch (Exception playbackEx)
            {
                // The MP4 already exists at this point, so the message gives its path instead of
                // reporting a total failure.
                MessageBox.Show(
                    "Your preview was saved to:\n" + outputPath + "\n\nAutomatic playback could not start: " + playbackEx.Message,
                    "Power Surfacing");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            MessageBox.Show("Unable to create the animation preview: " + ex.Message, "Power Surfacing");
        }
        finally
        {
            // Set before Close so the Closing handler lets the window go instead of vetoing it.
            finished = true;
            active = null;
            window.Close();
            if (!playbackStarted)
            {
                DeletePreviewDirectory(directory);
            }
        }
    }

    /// <summary>
    /// Deletes only a folder whose parent is the temp path, compared case-insensitively, and whose
    /// name starts with the preview prefix. Any other path is ignored, and deletion errors are
    /// swallowed.
    /// </summary>
    private static void DeletePreviewDirectory(string directory)
    {
        string full = System.IO.Path.GetFullPath(directory);
        // The trailing separator is trimmed because GetDirectoryName returns the parent without
        // one, and the two strings must match exactly.
        string tempRoot = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath())
            .TrimEnd(System.IO.Path.DirectorySeparatorChar);
        if (!string.Equals(System.IO.Path.GetDirectoryName(full), tempRoot, StringComparison.OrdinalIgnoreCase) ||
            !System.IO.Path.GetFileName(full).StartsWith(
                "PowerSurfacing-ViewportPreview-", StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            if (System.IO.Directory.Exists(full))
            {
                System.IO.Directory.Delete(full, true);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Starts the helper, which by default is this application's own executable in its base
    /// directory, passing a worker flag and the job.json path. It finishes when the process exits
    /// and throws on cancellation or a nonzero exit code.
    /// </summary>
    internal static async Task RunWorkerAsync(
        string directory, IProgress<int> progress, CancellationToken token, string executable = null)
    {
        token.ThrowIfCancellationRequested();
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = executable ?? System.IO.Path.Combine(AppContext.BaseDirectory, "PowerSurfacingStudio.exe"),
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.ArgumentList.Add("--viewport-animation-preview-worker");
        startInfo.ArgumentList.Add(System.IO.Path.Combine(directory, "job.json"));

        using global::System.Diagnostics.Process worker = global::System.Diagnostics.Process.Start(startInfo)
            ?? throw new InvalidOperationException("Unable to start the animation preview process.");
        try
        {
            // Setting the priority can fail, for example if the process has already exited. The
            // helper runs either way.
            worker.PriorityClass = global::System.Diagnostics.ProcessPriorityClass.BelowNormal;
        }
        catch
        {
        }

        // Both redirected streams are drained so the helper cannot stall on a full pipe. Only
        // stdout is parsed: "PREVIEW_FRAME 37" reports 37, where 14 is the prefix length including
        // the space.
        async Task ReadOutputAsync(global::System.IO.StreamReader reader, bool report)
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (report && line.StartsWith("PREVIEW_FRAME ", StringComparison.Ordinal) &&
                    int.TryParse(line.AsSpan(14), out int count))
                {
                    progress?.Report(count);
                }
            }
        }

        using CancellationTokenRegistration registration = token.Register(() =>
        {
            try
            {
                // A cancel file is written into the job folder first, then the whole process tree
                // is killed.
                ViewportPreviewJob.WriteText(System.IO.Path.Combine(directory, "cancel"), "cancel");
            }
            catch
            {
            }
            try
            {
                if (!worker.HasExited)
                {
                    worker.Kill(true);
                }
            }
            catch
            {
            }
        });

        Task outputTask = ReadOutputAsync(worker.StandardOutput, true);
        Task errorTask = ReadOutputAsync(worker.StandardError, false);
        // The wait ignores the token, so the method awaits the actual exit and stream closure
        // after a kill before throwing on cancellation.
        Task workerTask = worker.WaitForExitAsync(CancellationToken.None);
        await Task.WhenAll(outputTask, errorTask, workerTask).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // For a nonzero exit, the message is the first line of error.txt in the job folder if that
        // file exists, otherwise the exit code.
        if (worker.ExitCode != 0)
        {
            string errorFile = System.IO.Path.Combine(directory, "error.txt");
            string message = System.IO.File.Exists(errorFile)
                ? (await System.IO.File.ReadAllTextAsync(errorFile).ConfigureAwait(false))
                    .Split('\n')[0].Trim()
                : $"The viewport helper stopped (exit {worker.ExitCode}).";
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Only requests cancellation and updates the UI. The work stops when the awaited steps in
    /// Start observe the token.
    /// </summary>
    private static void CancelPreview(
        CancellationTokenSource cancellation, Button cancel, TextBlock status)
    {
        cancellation.Cancel();
        cancel.IsEnabled = false;
        status.Text = "Cancelling preview...";
    }
}
