/*
 * Builds a turntable animation preview and MP4 export for a directory of rendered frames. The
 * factory finds the frames and a frame rate, then ConfigureTurntableAnimation adds playback,
 * slider, FPS, stop and progress controls to the toolbar tray, and a dispatcher timer that steps
 * through the frames. Selecting a frame wraps the index and loads that frame's bitmap into
 * RenderImage. Post-process edits call TurntablePostSettingsChanged, which pauses playback, raises
 * turntableCompositionRevision and cancels any running sequence composition; applied settings
 * start a new composition whose completion handler reports only while its revision is still
 * current and no export runs. SaveMp4_Click waits for that composition, pauses playback, encodes
 * with its own cancellation source, then restores the controls and resumes playback if it was
 * paused for the export or for an edit.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI;

public partial class WpfRenderResultWindow
{
	/// <summary>
	/// Uses framesPerSecond when it lies in 1..120 and otherwise reads the rate from the directory,
	/// so the default 0 falls back to Turntable.json or 30; the first frame found seeds the
	/// window's image.
	/// </summary>
	internal static WpfRenderResultWindow CreateTurntableAnimationWindow(string directory, int framesPerSecond = 0)
	{
		var fullDirectory = Path.GetFullPath(directory ?? string.Empty);
		var frames = TurntableVideoEncoder.FindFrames(fullDirectory);
		var frameRate = framesPerSecond is >= 1 and <= 120 ? framesPerSecond : ReadTurntableFrameRate(fullDirectory);
		var window = new WpfRenderResultWindow(frames[0], "Turntable MP4");
		window.ConfigureTurntableAnimation(fullDirectory, frames, frameRate);
		return window;
	}

	/// <summary>
	/// Stores the directory and frames in fields that playback, composition and export all read,
	/// then builds the toolbar controls; it is meant to run once per window, since every call adds
	/// new panels.
	/// </summary>
	private void ConfigureTurntableAnimation(string directory, string[] frames, int framesPerSecond)
	{
		turntableSourceDirectory = directory;
		turntableSourceFrames = frames;
		turntableDisplayFrames = frames;
		turntableFramesPerSecond = Math.Clamp(framesPerSecond, 1, 120);
		// Separated layers means every frame has a sibling layer cache, for example frame_001.png
		// with frame_001.postprocess.json; anyLayersAvailable only chooses the status message
		// further down.
		var separatedLayersAvailable = frames.All(frame => File.Exists(Path.ChangeExtension(frame, ".postprocess.json")));
		var anyLayersAvailable = frames.Any(frame => File.Exists(Path.ChangeExtension(frame, ".postprocess.json")));
		// A failed or final-only frame set must not leave the generic renderer's edit engine looking capable of every frame.
		if (!separatedLayersAvailable && postCache != null)
		{
			// Stops the debounce and clears the dirty flag before the session and cache are
			// dropped, then refreshes both panels so they show no editable layers.
			postProcessTimer.Stop();
			postDirty = false;
			DisposePostProcessSession();
			postCache = null;
			postSettings = null;
			postManifestPath = null;
			UpdatePostProcessPanel();
			UpdatePostProcessAvailability();
		}
		else if (separatedLayersAvailable)
		{
			// A stale single-frame debounce must not write old layers over the selected turntable frame.
			postProcessTimer.Stop();
			postDirty = false;
		}
		RefreshRendererPassControls();
		// Starts the preview revision at 0; composition and export later set it to -1.
		turntablePreviewRevision = 0;
		Title = "Power Surfacing MP4 - " + (separatedLayersAvailable
			? "Separated Layers"
			: "Final PNG Sequence");
		var playbackControls = new WrapPanel
		{
			Background = this.TryFindResource("ApplicationAlternateSurfaceBrush") as Avalonia.Media.IBrush,
		};
		RenderToolBarTray.Children.Add(playbackControls);
		var previous = ToolbarButton("◀", "Previous frame");
		previous.Click += (_, _) => SelectTurntableFrame(turntableFrameIndex - 1, true);
		playbackControls.Children.Add(previous);
		turntablePlayButton = ToolbarButton("Pause", "Play or pause the animation preview");
		turntablePlayButton.Click += (_, _) => ToggleTurntablePlayback();
		playbackControls.Children.Add(turntablePlayButton);
		var step = ToolbarButton("▶", "Next frame");
		step.Click += (_, _) => SelectTurntableFrame(turntableFrameIndex + 1, true);
		playbackControls.Children.Add(step);
		turntableFrameSlider = new Slider
		{
			Minimum = 0,
			Maximum = frames.Length - 1,
			Width = 230,
			IsSnapToTickEnabled = true,
			TickFrequency = 1,
			Margin = new Avalonia.Thickness(8, 0, 6, 0),
			[ToolTip.TipProperty] = "Choose a frame",
		};
		// The slider's rounded value is compared with the current index so that the write made by
		// SelectTurntableFrame does not trigger a second selection, and updateSlider: false keeps
		// this handler from writing the value back.
		turntableFrameSlider.ValueChanged += (_, _) =>
		{
			var requested = (int)Math.Round(turntableFrameSlider.Value);
			if (requested != turntableFrameIndex)
				SelectTurntableFrame(requested, updateSlider: false);
		};
		playbackControls.Children.Add(turntableFrameSlider);
		turntableFrameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 90 };
		playbackControls.Children.Add(turntableFrameText);
		playbackControls.Children.Add(new Separator());
		playbackControls.Children.Add(new TextBlock { Text = "FPS:", VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(4, 0, 3, 0) });
		// Editable list of common rates; a typed value takes effect only when focus leaves the box
		// or the selection changes, and text outside 1..120 is ignored.
		turntableFps = new ComboBox
		{
			ItemsSource = new[] { 12, 15, 24, 25, 30, 48, 60 },
			IsEditable = true,
			Text = turntableFramesPerSecond.ToString(CultureInfo.CurrentCulture),
			Width = 58
		};
		turntableFps.LostFocus += (_, _) => CommitTurntableFrameRate();
		turntableFps.SelectionChanged += (_, _) => CommitTurntableFrameRate();
		playbackControls.Children.Add(turntableFps);
		// Reuses the layout's MP4 button, which is otherwise hidden, rather than adding a new one.
		turntableSaveButton = SaveMp4Button;
		turntableSaveButton.IsVisible = true;
		turntableStopButton = ToolbarButton("Stop", "Stop compositing or MP4 encoding");
		turntableStopButton.IsEnabled = false;
		turntableStopButton.Click += (_, _) => CancelTurntableWork();
		playbackControls.Children.Add(turntableStopButton);
		var progressControls = new WrapPanel
		{
			Background = this.TryFindResource("ApplicationAlternateSurfaceBrush") as Avalonia.Media.IBrush,
		};
		RenderToolBarTray.Children.Add(progressControls);
		turntableProgress = new ProgressBar { Width = 220, Height = 15, Minimum = 0, Maximum = 100 };
		progressControls.Children.Add(turntableProgress);
		turntableProgressText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(8, 0, 4, 0) };
		progressControls.Children.Add(turntableProgressText);
		// One tick per frame: at 24 fps the interval is 1/24 s, about 41.7 ms.
		turntablePlaybackTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1d / turntableFramesPerSecond) };
		// The modulo wraps playback from the last frame back to frame 0.
		turntablePlaybackTimer.Tick += (_, _) => SelectTurntableFrame((turntableFrameIndex + 1) % turntableDisplayFrames.Length, true);
		UpdateTurntableFrameText();
		turntableProgressText.Text = separatedLayersAvailable
			? "Separated layers available for every frame."
			: anyLayersAvailable ? "Some frame layers are missing; using the final PNG sequence." : "Final PNG sequence. MP4 composition controls require Separated Layers output.";
		// Playback begins only once the window is loaded, matching the button's initial "Pause"
		// label.
		Loaded += (_, _) => turntablePlaybackTimer.Start();
	}

	private static Button ToolbarButton(string text, string toolTip)
	{
		var button = new Button { Content = text };
		ToolTip.SetTip(button, toolTip);
		button.Padding = new Avalonia.Thickness(9, 3, 9, 3);
		return button;
	}

	/// <summary>
	/// Returns FramesPerSecond from Turntable.json only when it is an integer in 1..120; a missing
	/// file, a missing, non-integer or out-of-range value, and IO, JSON or access errors all give
	/// 30.
	/// </summary>
	private static int ReadTurntableFrameRate(string directory)
	{
		try
		{
			if (File.Exists(Path.Combine(directory, "Turntable.json")))
			{
				using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "Turntable.json")));
				if (document.RootElement.TryGetProperty("FramesPerSecond", out var frameRate)
					&& frameRate.TryGetInt32(out var value)
					&& value is >= 1 and <= 120)
					return value;
			}
		}
		catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
		return 30;
	}

	/// <summary>
	/// The button label names the action the next click performs, not the current state.
	/// </summary>
	private void ToggleTurntablePlayback()
	{
		if (turntablePlaybackTimer.IsEnabled)
		{
			turntablePlaybackTimer.Stop();
			turntablePlayButton.Content = "Play";
		}
		else
		{
			turntablePlaybackTimer.Start();
			turntablePlayButton.Content = "Pause";
		}
	}

	/// <summary>
	/// The double modulo also maps negative indices: with 10 frames, -1 becomes ((-1 % 10) + 10) %
	/// 10 = 9 and 10 becomes 0; a missing frame file leaves the previous image on screen while the
	/// counter still moves.
	/// </summary>
	private void SelectTurntableFrame(int index, bool updateSlider = true)
	{
		if (turntableDisplayFrames == null || turntableDisplayFrames.Length == 0)
			return;
		turntableFrameIndex = ((index % turntableDisplayFrames.Length) + turntableDisplayFrames.Length) % turntableDisplayFrames.Length;
		if (updateSlider)
			turntableFrameSlider.Value = turntableFrameIndex;
		var displayAlpha = turntableDisplayFrames[turntableFrameIndex];
		if (File.Exists(displayAlpha))
			RenderImage.Source = LoadBitmap(displayAlpha);
		UpdateTurntableFrameText();
	}

	private void UpdateTurntableFrameText()
	{
		if (turntableFrameText != null && turntableDisplayFrames != null)
			turntableFrameText.Text = $"Frame {turntableFrameIndex + 1}/{turntableDisplayFrames.Length}";
	}

	/// <summary>
	/// Parses the combo text in the current culture; text that is not an integer, or lies outside
	/// 1..120, leaves both the rate and the timer unchanged.
	/// </summary>
	private void CommitTurntableFrameRate()
	{
		if (turntableFps == null || !int.TryParse(turntableFps.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) || value is < 1 or > 120)
			return;
		turntableFramesPerSecond = value;
		if (turntablePlaybackTimer != null)
			turntablePlaybackTimer.Interval = TimeSpan.FromSeconds(1d / value);
	}

	/// <summary>
	/// A non-null turntableCancellation marks an export in progress, so a second click is ignored
	/// until the finally block clears it.
	/// </summary>
	private async void SaveMp4_Click(object? sender, RoutedEventArgs e)
	{
		if (turntableSourceDirectory == null || turntableCancellation != null)
			return;
		var dialog = new SaveFileDialog
		{
			Title = "Export MP4",
			Filter = "MP4 video (*.mp4)|*.mp4",
			DefaultExt = ".mp4", AddExtension = true,
			FileName = $"{SafeTitleForFileName(Title)} {DateTime.Now:yyyy-MM-dd HH_mm_ss}.mp4",
			InitialDirectory = Directory.Exists(RenderFilesDirectoryStore.DirectoryPath) ? RenderFilesDirectoryStore.DirectoryPath : turntableSourceDirectory
		};
		if (dialog.ShowDialog(this) != true)
			return;
		// When any frame has layers, the sequence is composed again with the current settings at
		// the current revision, and the wait below makes the encoder read the finished frames.
		if (turntableSourceFrames != null && turntableSourceFrames.Any(frame => File.Exists(Path.ChangeExtension(frame, ".postprocess.json"))))
			StartTurntableSequenceComposition(postSettings, turntableCompositionRevision);
		if (turntableCompositionTask is { IsCompleted: false } composition)
		{
			try { await composition; }
			catch (Exception ex) when (ex is OperationCanceledException or FileNotFoundException or InvalidOperationException)
			{
				StatusTextBlock.Text = "Export cancelled until the current frame finishes compositing.";
				return;
			}
			catch (Exception ex)
			{
				StatusTextBlock.Text = "MP4 export failed: " + ex.Message;
				return;
			}
		}
		// Read after the composition has finished so that the count matches the frames that are
		// displayed.
		var itemCount = turntableDisplayFrames.Length;
		CommitTurntableFrameRate();
		// Kept so that playback resumes on the frame it showed before the export.
		var savedPlaybackFrame = turntableFrameIndex;
		// Playback is paused while encoding, and the flag lets the finally block restart it.
		if (turntablePlaybackTimer!.IsEnabled)
		{
			turntablePlaybackTimer.Stop();
			turntableResumePlaybackAfterComposition = true;
			turntablePlayButton!.Content = "Play";
		}
		turntablePreviewRevision = -1;
		// The image on screen is passed to the encoder as a fallback frame.
		var frameFallback = RenderImage.Source as BitmapSource;
		var cancellation = new CancellationTokenSource();
		turntableCancellation = cancellation;
		turntableSaveButton!.IsEnabled = false;
		if (turntableStopButton != null)
			turntableStopButton.IsEnabled = true;
		turntableProgress!.Value = 0;
		SetTurntableProgressText("Reading the Turntable layout");
		try
		{
			// This blocking CLI call belongs on a pool thread, not the UI dispatcher.
			var quality = await Task.Run(() => TurntableVideoEncoder.QualityReport(turntableSourceDirectory),
				cancellation.Token);
			// A quality fraction of 0.85 gives 85 and the label "… WARNING 85%"; a missing
			// fraction gives -1, so no warning is added.
			var qualityPercentage = quality.Fraction is { } fraction ? (int)Math.Round(fraction * 100) : -1;
			var resolution = quality.ResolutionLabel ?? "final";
			if (qualityPercentage >= 0 && qualityPercentage < 90)
				resolution += " WARNING " + qualityPercentage + "%";
			var heading = $"Turntable MP4 {itemCount}f {resolution}";
			SetTurntableProgressText("Queued " + heading);
			// The progress callback may run off the UI thread, so every update is marshalled to
			// the dispatcher.
			await TurntableVideoEncoder.EncodeAsync(turntableSourceDirectory, dialog.FileName, cancellation.Token,
				value => RunOnDispatcher(() =>
				{
					var cancelling = value.Phase == "Cancelling";
					// Without a frame number, progress comes from the fraction: 0.5 of 120 items
					// gives 60 - 1 = 59, never less than 0.
					var completedItems = value.Frame > 0 ? value.Frame :
						Math.Max(0, (int)Math.Round(value.Fraction * itemCount) - 1);
					turntableProgress!.Value = cancelling ? 0 : 100 * value.Fraction;
					SetTurntableProgressText(cancelling ? "Cancelling " + value.Phase
						: $"Step {completedItems} of {itemCount}, {value.Phase}");
				}), frameFallback);
			turntableProgress.Value = 100;
			// If a cancel arrived during encoding, IsBuilt decides whether the output was still
			// written before reporting.
			SetTurntableProgressText(turntableCancellation?.IsCancellationRequested == true
				? (TurntableVideoEncoder.IsBuilt(turntableSourceDirectory, dialog.FileName)
					? "Cancel requested after " + heading + " saved"
					: "Cancelled before " + heading)
				: heading + " saved");
			StatusTextBlock.Text = "MP4 output saved: " + dialog.FileName;
		}
		catch (OperationCanceledException) when (turntableManuallyCancelling)
		{
			turntableProgress.Value = 0;
			SetTurntableProgressText("Composition cancelled");
		}
		catch (OperationCanceledException)
		{
			turntableProgress.Value = 100;
			SetTurntableProgressText("Cancel requested after Turntable MP4 saved");
		}
		catch (Exception ex)
		{
			StatusTextBlock.Text = "MP4 export failed: " + ex.Message;
			MessageBox.Show(this, ex.Message, "Export MP4", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
		finally
		{
			// Clears the export state so another export can start, and resumes playback only if it
			// was paused for this export or for an edit.
			turntableManuallyCancelling = false;
			turntableCancellation.Dispose();
			turntableCancellation = null;
			turntableSaveButton.IsEnabled = true;
			if (turntableStopButton != null)
				turntableStopButton.IsEnabled = false;
			if (turntableResumePlaybackAfterComposition && !turntablePlaybackTimer!.IsEnabled)
			{
				// Use the actual selected item, not the encoder count after stitch steps.
				SelectTurntableFrame(savedPlaybackFrame, updateSlider: false);
				turntablePlaybackTimer.Start();
				turntablePlayButton!.Content = "Pause";
			}
			turntableResumePlaybackAfterComposition = false;
		}
	}


	/// <summary>
	/// The window title with the characters a file name may not hold replaced by '_'; a blank title
	/// gives "Power Surfacing".
	/// </summary>
	private static string SafeTitleForFileName(string? title)
	{
		string safe = title == null ? string.Empty : global::System.Text.RegularExpressions.Regex.Replace(title, @"[\\/:*?""<>|]", "_").Trim();
		return string.IsNullOrWhiteSpace(safe) ? "Power Surfacing" : safe;
	}

	/// <summary>
	/// Opens the turntable directory, or otherwise the folder of the source image, through the
	/// shell; failures are only shown in the status bar.
	/// </summary>
	private void OpenRenderFolder_Click(object? sender, RoutedEventArgs e)
	{
		try
		{
			Process.Start(new ProcessStartInfo(turntableSourceDirectory ?? Path.GetDirectoryName(sourceImageFilePath)!) { UseShellExecute = true });
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			StatusTextBlock.Text = $"Unable to open folder: {ex.Message}";
		}
	}

	/// <summary>
	/// Runs for every post-process edit; it does nothing unless the window is showing a turntable.
	/// </summary>
	private void TurntablePostSettingsChanged()
	{
		if (turntableSourceDirectory == null)
			return;
		// The |= keeps a resume request already recorded by an earlier edit or export.
		turntableResumePlaybackAfterComposition |= turntablePlaybackTimer?.IsEnabled == true;
		turntablePlaybackTimer?.Stop();
		if (turntablePlayButton != null)
			turntablePlayButton.Content = "Play";
		// Raising the revision makes a composition that is still running discard its result once
		// it completes.
		turntableCompositionRevision++;
		turntablePreviewRevision = -1;
		turntableCompositionCancellation?.Cancel();
		turntableProgressText!.Text = "Updating the selected frame...";
	}

	private void TurntablePostProcessApplied(BlenderPostProcessSettings settings)
	{
		// Sequence composition needs layer caches for every frame; with any missing, only the
		// selected frame is adjusted.
		if (turntableSourceDirectory == null || settings == null || turntableSourceFrames.Any(frame => !File.Exists(Path.ChangeExtension(frame, ".postprocess.json"))))
			return;
		StartTurntableSequenceComposition(settings, turntableCompositionRevision);
	}

	/// <summary>
	/// Cancels and disposes any earlier composition and links the new token to
	/// postProcessCancellation, so cancelling post-processing also stops it.
	/// </summary>
	private void StartTurntableSequenceComposition(BlenderPostProcessSettings? settings, int revision)
	{
		turntableCompositionCancellation?.Cancel();
		turntableCompositionCancellation?.Dispose();
		turntableCompositionCancellation = CancellationTokenSource.CreateLinkedTokenSource(postProcessCancellation.Token);
		// The JSON round trip copies the settings, so later edits do not change what the running
		// composition uses.
		var payload = JsonSerializer.Deserialize<BlenderPostProcessSettings>(JsonSerializer.Serialize(settings))!;
		var token = turntableCompositionCancellation.Token;
		turntableCompositionTaskRevision = revision;
		turntableCompositionTask = ComposeTurntableSequenceAsync(payload, revision, token);
		// Completion is handled separately and the task is also kept in turntableCompositionTask,
		// which the MP4 export awaits.
		_ = CompleteTurntableSequenceCompositionAsync(turntableCompositionTask, revision, token);
	}

	/// <summary>
	/// Saves a thumbnail of the current frame and reports readiness only when the composition was
	/// not cancelled, its revision is still current and no export is running; cancellation stays
	/// silent and other errors go to the progress text.
	/// </summary>
	private async Task CompleteTurntableSequenceCompositionAsync(Task<string[]> task, int revision, CancellationToken token)
	{
		try
		{
			await task;
			if (!token.IsCancellationRequested && revision == turntableCompositionRevision && turntableCancellation == null)
			{
				TurntableVideoEncoder.SaveThumbnail(turntableSourceDirectory!, turntableFrameIndex);
				turntableProgressText!.Text = "Ready to preview and export";
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			turntableProgressText!.Text = ex.Message;
		}
	}
	}
