/*
 * Runs edits to a finished render's post-processing without rendering again. Control changes call
 * QueuePostProcessing, which raises postRevision, marks the state dirty and restarts
 * postProcessTimer with a short or longer delay. ApplyPostProcessingAsync works on JSON copies of
 * the settings and cache: an interactive pass shows a quick preview and schedules a final pass,
 * and a final pass either replaces the render file or, for turntables and unsaved images, starts
 * sequence composition. The availability methods enable or disable controls from postCache,
 * postSettings, postProcessing, stopRenderingAction and the cancellation token. The EXR and PSD
 * exports check and set the same postProcessing flag as the apply pass, so they do not run at the
 * same time.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Teltazo.AvaloniaUI;

public partial class WpfRenderResultWindow
{
	/// <summary>
	/// Background mode 1 enables the image button, modes 2 and 3 the top colour, and mode 3 also
	/// the bottom colour; when a flattened image with effect layers has Base Render on, every
	/// background control is disabled.
	/// </summary>
	private void UpdatePostBackgroundButtons()
	{
		if (postSettings == null)
		{
			postBackground.IsEnabled = postImageButton.IsEnabled = postTopColor.IsEnabled = postBottomColor.IsEnabled = false;
			return;
		}
		var topOnly = postCache?.FlattenedImage == true && postCache.FlattenedEffectLayers && postSettings.BaseRenderEnabled;
		postBackground.IsEnabled = !topOnly;
		ToolTip.SetTip(postBackground, topOnly ? "Hide Base Render to choose an inspection background." : null);
		postImageButton.IsEnabled = !topOnly && postSettings.BackgroundMode == 1;
		postTopColor.IsEnabled = !topOnly && postSettings.BackgroundMode is 2 or 3;
		postBottomColor.IsEnabled = !topOnly && postSettings.BackgroundMode == 3;
	}

	/// <summary>
	/// Colour channels are stored as 0..1 doubles and truncated to bytes for the dialog: 0.5
	/// becomes 127, and coming back 127 / 255 gives about 0.498.
	/// </summary>
	private void ChoosePostColor(bool bottom)
	{
		var current = bottom ? postSettings!.BackgroundBottom : postSettings!.BackgroundTop;
		using var dialog = new ColorDialogExtension
		{
			FullOpen = true,
			Color = System.Drawing.Color.FromArgb(
				(int)(current[0] * 255), (int)(current[1] * 255), (int)(current[2] * 255)),
		};
		if (dialog.ShowDialog(null) != Teltazo.AvaloniaUI.DialogResult.OK)
			return;
		var color = new[] { dialog.Color.R / 255.0, dialog.Color.G / 255.0, dialog.Color.B / 255.0 };
		if (bottom)
			postSettings.BackgroundBottom = color;
		else
			postSettings.BackgroundTop = color;
		QueuePostProcessing(interactivePreview: true);
	}


	/// <summary>
	/// Controls become available once a cache exists and post-processing is not cancelled; editing
	/// also needs rendering to have stopped, and then any edits still waiting restart the debounce.
	/// </summary>
	private void UpdatePostProcessAvailability()
	{
		if (PostProcessControls == null)
			return;
		var available = postCache != null && !postProcessCancellation.IsCancellationRequested;
		var settingsAvailable = available && stopRenderingAction == null;
		UpdatePsdExportAvailability();
		PostProcessControls.IsEnabled = available;
		SetPostProcessEditingEnabled(settingsAvailable);
		UpdatePostEdgeLayerControls();
		UpdatePostBaseRenderControl();
		UpdatePostLightingControls();
		UpdatePostAmbientOcclusionControls();
		UpdatePostGroundControls();
		UpdatePostProcessCapabilities();
		UpdatePostBackgroundButtons();
		PostProcessStatus.Text = stopRenderingAction == null ? postCache?.FlattenedImage == true ? postCache.FlattenedEffectLayers ? "Adjust the completed image and cached effect layers without rerendering." : "Adjust the completed display image without rerendering." : "Adjust the completed render without retracing the model." : "Available after rendering finishes, or after Stop Rendering.";
		if (settingsAvailable && postDirty)
			postProcessTimer.Start();
	}

	/// <summary>
	/// Toggles only Expander contents, buttons and check boxes, so Expander headers stay usable
	/// while editing is off.
	/// </summary>
	private void SetPostProcessEditingEnabled(bool enabled)
	{
		foreach (var child in PostProcessControls.Children)
		{
			if (child is Expander expander && expander.Content is Avalonia.Controls.Control content)
				content.IsEnabled = enabled;
			else if (child is Button or CheckBox)
				child.IsEnabled = enabled;
		}
	}

	/// <summary>
	/// Ignored once closing or cancelled; the turntable hook runs first so that playback pauses and
	/// stale composition stops before the new edit is debounced.
	/// </summary>
	private void QueuePostProcessing(bool interactivePreview = true, bool finishPreviewAtFullResolution = true)
	{
		if (isClosing || postProcessCancellation.IsCancellationRequested)
			return;
		TurntablePostSettingsChanged();
		postRevision++;
		postDirty = true;
		postInteractivePreview = interactivePreview;
		postInteractivePreviewNeedsFinal = interactivePreview && finishPreviewAtFullResolution;
		postProcessTimer.Stop();
		// Interactive edits wait 50 ms and other edits wait 175 ms; each new edit restarts the
		// wait.
		postProcessTimer.Interval = TimeSpan.FromMilliseconds(interactivePreview ? 50 : 175);
		postProcessTimer.Start();
	}

	/// <summary>
	/// The postProcessing flag lets only one pass run, and the captured revision lets a pass
	/// discard its result if a newer edit arrived while it ran.
	/// </summary>
	private async Task ApplyPostProcessingAsync()
	{
		if (postCache == null || postSettings == null || !postDirty || postProcessing || postProcessCancellation.IsCancellationRequested)
			return;
		var revision = postRevision;
		postDirty = false;
		postProcessing = true;
		UpdatePsdExportAvailability();
		var interactivePreview = postInteractivePreview;
		postInteractivePreview = false;
		SetPostProcessEditingEnabled(false);
		PostProcessStatus.Text = interactivePreview ? "Updating preview..." : "Applying...";
		try
		{
			var stopwatch = System.Diagnostics.Stopwatch.StartNew();
			// The copies keep edits made during the await from changing the settings or cache that
			// this pass uses.
			var settings = JsonSerializer.Deserialize<BlenderPostProcessSettings>(JsonSerializer.Serialize(postSettings))!;
			var cache = JsonSerializer.Deserialize<BlenderPostProcessCache>(JsonSerializer.Serialize(postCache))!;
			ConstrainPostSettingsToCache(settings);
			var previewPath = Path.Combine(Path.GetTempPath(), $"RenderPostProcess-{Guid.NewGuid():N}.png");
			// Uses the interactive session when one exists, otherwise a one-off apply that reads
			// the manifest.
			var statistics = postProcessSession is { } session
				? await session.ApplyAsync(settings, previewPath, postProcessCancellation.Token, interactive: interactivePreview)
				: await RenderPostProcessor.ApplyAsync(postManifestPath!, cache, settings, previewPath, postProcessCancellation.Token, interactive: interactivePreview);
			if (postProcessCancellation.IsCancellationRequested || revision != postRevision)
				return;
			ShowPostProcessResult(previewPath, settings.ShowClipping);
			// After an interactive preview, a final pass is scheduled: 650 ms later when full
			// resolution was asked for, otherwise 175 ms.
			if (interactivePreview)
			{
				try { File.Delete(previewPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
				var roundedElapsed = Math.Round(stopwatch.Elapsed.TotalMilliseconds, 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
				PostProcessStatus.Text = $"Preview updated in {roundedElapsed} ms. Applying final image...";
				postDirty = true;
				postInteractivePreview = false;
				postProcessTimer.Stop();
				postProcessTimer.Interval = TimeSpan.FromMilliseconds(postInteractivePreviewNeedsFinal ? 650 : 175);
				postInteractivePreviewNeedsFinal = false;
				postProcessTimer.Start();
				return;
			}
			// The final image replaces the rendered image whose layer cache is loaded. Turntable
			// source frames are never replaced: the sequence composition reads them, and the
			// adjusted frame stays in its own file while the sequence is composed.
			var currentPath = postResultImagePath;
			// Turntable frames, and renders without a result path, keep the new image in its
			// temporary file.
			if (turntableSourceDirectory != null || string.IsNullOrEmpty(currentPath))
			{
				sourceImageFilePath = previewPath;
				TurntablePostProcessApplied(settings);
			}
			else
			{
				// The result and its .clipping.png and .json side files take the place of the
				// earlier render file.
				RenderPostProcessor.CleanupDerivedImages(currentPath);
				try { File.Delete(currentPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
				File.Move(previewPath, currentPath, overwrite: true);
				foreach (var suffix in new[] { ".clipping.png", ".json" })
					if (File.Exists(previewPath + suffix))
						File.Move(previewPath + suffix, currentPath + suffix, overwrite: true);
				sourceImageFilePath = currentPath;
			}
			// Brightening counts as supported whenever the renderer reported an average log
			// intensity.
			rendererSupportsBrighten = statistics.ContainsKey("AverageLogIntensity");
			PostProcessStatus.Text = Math.Abs(settings.ExposureEv) > 0.0001 || rendererSupportsBrighten
				? postCache.FlattenedImage ? $"Average log {statistics["AverageLogIntensity"]:0.000}." : $"Average log {statistics["AverageLogIntensity"]:0.000} remembered. Actual brightening requires flattened-image preview."
				: postCache.FlattenedEffectLayers ? "Effects layer weights updated." : postCache.FlattenedImage ? postSettings.BaseRenderEnabled ? "Display levels, depth cue, haze, screen, halftone, and background updated." : "Display adjustments, confined shadows, screen, halftone, and background updated." : "Original tone is shown; render with HDR to include post adjustments in the shared output.";
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			// A failed pass stays dirty, so the finally block schedules a retry.
			postDirty = true;
			PostProcessStatus.Text = ex.Message;
		}
		finally
		{
			postProcessing = false;
			UpdatePsdExportAvailability();
			SetPostProcessEditingEnabled(postCache != null && stopRenderingAction == null && !postProcessCancellation.IsCancellationRequested);
			if (postDirty && !postProcessCancellation.IsCancellationRequested)
			{
				postProcessTimer.Stop();
				// Retries 175 ms after an interactive pass and 50 ms after a final one.
				postProcessTimer.Interval = TimeSpan.FromMilliseconds(interactivePreview ? 175 : 50);
				postProcessTimer.Start();
			}
		}
	}

	/// <summary>
	/// The applyingPostProcess flag is held around UpdateImage and cleared even if it throws; the
	/// clipping overlay then replaces the image when requested.
	/// </summary>
	private void ShowPostProcessResult(string path, bool clipping)
	{
		applyingPostProcess = true;
		try { UpdateImage(path, rendererName); }
		finally { applyingPostProcess = false; }
		if (clipping && File.Exists(path + ".clipping.png"))
			RenderImage.Source = LoadBitmap(path + ".clipping.png");
		var statistics = JsonSerializer.Deserialize<BlenderPostProcessStatistics>(File.ReadAllText(path + ".json"))!;
		// Logarithmic bins make shadow and dark midtone placement readable.
		var maximum = Math.Log(1 + statistics.Histogram.Max());
		// Each bin's y is 53 - 52·log(1+count)/log(1+max), so the fullest bin sits at y = 1 and
		// empty bins at y = 53; Math.Max(1, …) avoids dividing by zero when every bin is empty.
		postHistogram.Points = new List<global::Avalonia.Point>(statistics.Histogram.Select((count, index) => new global::Avalonia.Point(index * 259.0 / 255.0, 53d - 52d * Math.Log(1 + count) / Math.Max(1, maximum))));
		postClippingText.Text = $"Display endpoints: black {statistics.BlackClippingPercent:0.0}% · white {statistics.WhiteClippingPercent:0.0}%";
	}

	/// <summary>
	/// Shows only the image, without the statistics or histogram refresh that ShowPostProcessResult
	/// does.
	/// </summary>
	private void ShowPostProcessPreview(string path, bool clipping)
	{
		var displayPath = clipping && File.Exists(path + ".clipping.png") ? path + ".clipping.png" : path;
		RenderImage.Source = LoadBitmap(displayPath);
	}

	/// <summary>
	/// Needs a manifest path and a cache, since the new session is built from both.
	/// </summary>
	private void ResetPostProcessSession()
	{
		postProcessSession?.Dispose();
		postProcessSession = RenderPostProcessor.CreateInteractiveSession(postManifestPath!, postCache!);
	}

	private void DisposePostProcessSession()
	{
		postProcessSession?.Dispose();
		postProcessSession = null;
	}

	/// <summary>
	/// Runs only when a cache exists, rendering has stopped, no pass is running and the source
	/// image exists; cancellation is checked again after the dialog.
	/// </summary>
	private async Task ExportPostExrAsync()
	{
		if (postCache == null || stopRenderingAction != null || postProcessing || postProcessCancellation.IsCancellationRequested || !File.Exists(sourceImageFilePath))
			return;
		var dlg = new SaveFileDialog { Title = "Save frame as OpenEXR", Filter = "OpenEXR (*.exr)|*.exr|All files (*.*)|*.*", DefaultExt = ".exr", AddExtension = true, OverwritePrompt = true, FileName = CreateRenderFileName(".exr"), InitialDirectory = Directory.Exists(RenderFilesDirectoryStore.DirectoryPath) ? RenderFilesDirectoryStore.DirectoryPath : Path.GetDirectoryName(sourceImageFilePath) };
		if (dlg.ShowDialog(this) != true || postProcessCancellation.IsCancellationRequested) return;
		try
		{
			// The compositor writes the scene-linear image (before exposure and tone mapping) to
			// the chosen file, with the clean background beside it when asked for.
			var settings = GetCurrentPostProcessSettings();
			var exportBackground = postExportBackground?.IsChecked == true;
			var preview = await RenderPostProcessor.PostProcessAsync(postManifestPath!, settings, dlg.FileName, exportBackground, postProcessCancellation.Token);
			// Only the EXR is kept; the preview image the call returns is deleted.
			try { File.Delete(preview); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			StatusTextBlock.Text = $"Saved OpenEXR: {dlg.FileName}" + (exportBackground ? " (with background)" : "");
		}
		catch (OperationCanceledException) { }
		catch (Exception ex){ StatusTextBlock.Text = $"EXR export failed: {ex.Message}"; if (!postProcessCancellation.IsCancellationRequested) MessageBox.Show(this, $"Unable to export the frame as OpenEXR.\n{ex.Message}", "Export OpenEXR", MessageBoxButton.OK, MessageBoxImage.Error); }
	}

	/// <summary>
	/// PSD export needs an idle window and an existing source image; layered EXR also needs the
	/// cache to support the Basic preset.
	/// </summary>
	private void UpdatePsdExportAvailability()
	{
		var available = !postProcessing && stopRenderingAction == null && !postProcessCancellation.IsCancellationRequested && File.Exists(sourceImageFilePath);
		if (ExportPsdButton != null)
			ExportPsdButton.IsEnabled = available;
		if (SaveLayeredExrButton != null)
			SaveLayeredExrButton.IsEnabled = available && RenderCaptureExporter.IsAvailable(postCache, RenderExportPreset.Basic);
	}

	private async void ExportPsd_Click(object? sender, RoutedEventArgs e)
	{
		if (postProcessing || stopRenderingAction != null || postProcessCancellation.IsCancellationRequested)
			return;
		// The frame and its image are captured before the modal dialog, so playback moving on does
		// not change what is exported.
		var exportFrameIndex = turntableFrameIndex;
		var exportSource = RenderImage.Source as BitmapSource;
		var dialog = new SaveFileDialog
		{
			Title = "Export to Photoshop PSD",
			Filter = "Photoshop document (*.psd)|*.psd",
			DefaultExt = ".psd", AddExtension = true, OverwritePrompt = true, FileName = CreateRenderFileName(".psd"),
			InitialDirectory = Directory.Exists(RenderFilesDirectoryStore.DirectoryPath)
				? RenderFilesDirectoryStore.DirectoryPath : Path.GetDirectoryName(sourceImageFilePath),
		};
		if (dialog.ShowDialog(this) != true)
			return;
		// Checked again because a render or another pass may have started while the dialog was
		// open.
		if (postProcessing || stopRenderingAction != null || postProcessCancellation.IsCancellationRequested)
			return;
		var cache = postCache == null ? null : JsonSerializer.Deserialize<BlenderPostProcessCache>(JsonSerializer.Serialize(postCache));
		var settings = postSettings == null ? null : JsonSerializer.Deserialize<BlenderPostProcessSettings>(JsonSerializer.Serialize(postSettings));
		if (settings != null)
		{
			ConstrainPostSettingsToCache(settings);
			// The clipping overlay is turned off so it does not end up in the exported layers.
			settings.ShowClipping = false;
		}
		postProcessTimer.Stop();
		postProcessing = true;
		UpdatePsdExportAvailability();
		SetPostProcessEditingEnabled(false);
		string? frameSnapshotPath = null;
		try
		{
			var exportSourcePath = sourceImageFilePath;
			// For turntables, the frame on screen is written to a temporary PNG and that frame's
			// own layer cache is used instead of the window's cache.
			if (turntableSourceFrames != null)
			{
				frameSnapshotPath = Path.Combine(Path.GetTempPath(), $"RenderFrame-{Guid.NewGuid():N}.png");
				WriteFramePng(frameSnapshotPath, exportSource);
				exportSourcePath = frameSnapshotPath;
				var exportCachePath = Path.ChangeExtension(turntableSourceFrames[exportFrameIndex], ".postprocess.json");
				cache = File.Exists(exportCachePath)
					? JsonSerializer.Deserialize<BlenderPostProcessCache>(File.ReadAllText(exportCachePath))
					: null;
			}
			StatusTextBlock.Text = "Exporting 16-bit Photoshop layers...";
			var count = await RenderPsdExporter.ExportAsync(dialog.FileName, exportSourcePath, cache, settings, postProcessCancellation.Token);
			StatusTextBlock.Text = $"Saved PSD ({count} layers): {dialog.FileName}";
			PostProcessStatus.Text = "PSD saved. Final Render is visible; source passes are hidden for editing.";
		}
		catch (OperationCanceledException) { }
		catch (Exception ex)
		{
			StatusTextBlock.Text = $"PSD export failed: {ex.Message}";
			if (!postProcessCancellation.IsCancellationRequested)
				MessageBox.Show(this, $"Unable to export the Photoshop document.\n{ex.Message}", "Export Photoshop document", MessageBoxButton.OK, MessageBoxImage.Error);
		}
		finally
		{
			if (frameSnapshotPath != null)
				try { File.Delete(frameSnapshotPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			postProcessing = false;
			UpdatePsdExportAvailability();
			SetPostProcessEditingEnabled(postCache != null && stopRenderingAction == null && !postProcessCancellation.IsCancellationRequested);
		}
		// The debounce was stopped for the export, so edits that arrived meanwhile are applied
		// here.
		if (postDirty && !postProcessCancellation.IsCancellationRequested)
			await ApplyPostProcessingAsync();
	}
}
