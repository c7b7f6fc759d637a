/*
 * Builds the render-pass list and the post-process preset actions for the render result window's
 * post panel. RefreshRendererPassControls rebuilds the pass rows from postCache. In turntable mode
 * it also adds enable and strength controls, which write into postSettings and queue
 * post-processing. Previewing a pass either hands it to postSettings (turntable) or loads a bitmap
 * off the UI thread into a keyed cache, and a revision counter lets only the newest request reach
 * the image. Saving copies pass files or the multilayer EXR through RenderCaptureExporter. Preset
 * handlers move BlenderPostProcessSettings as JSON in and out of the open document, and
 * loadingPostPresets mutes selection events while the preset list is refilled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

public partial class WpfRenderResultWindow : ApplicationWindow
{
	/// <summary>
	/// Rebuilds the panel from scratch; postRenderPassAdjustments is cleared together with the
	/// panel so the key-to-controls map only holds controls that are still shown.
	/// </summary>
	private void RefreshRendererPassControls()
	{
		// Any cryptomatte pick in progress is cancelled before the controls are rebuilt.
		CancelCryptomattePick();
		if (postRenderPassPanel is null || postRenderPassSection is null) return;
		postRenderPassPanel.Children.Clear();
		postRenderPassAdjustments.Clear();
		// With a null postCache the lifted comparison null > 0 is false, so the section is hidden
		// and nothing else is built.
		bool available = postCache?.RenderPasses.Count > 0;
		postRenderPassSection.IsVisible = available;
		if (!available) return;
		// Turntable mode is inferred from a set turntableSourceDirectory; it changes the intro
		// text and decides whether adjustment controls are added.
		bool turntable = turntableSourceDirectory is not null;
		postRenderPassPanel.Children.Add(new TextBlock
		{
			Text = $"{postCache!.Renderer} · {postCache.OutputPreset} preset. " +
				(turntable
					? "Radiance passes can be adjusted across the animation; data passes can be inspected without mixing them into Beauty."
					: "Available AOVs can be previewed or saved without changing the Beauty source."),
			TextWrapping = TextWrapping.Wrap,
			Opacity = 0.75,
			Margin = new Thickness(0, 0, 0, 6)
		});
		Button viewBeauty = new() { Content = "View Beauty", Margin = new Thickness(0, 2, 0, 5) };
		viewBeauty.Click += (_, _) => ViewRendererBeauty();
		postRenderPassPanel.Children.Add(viewBeauty);
		// Cryptomatte passes get one selection section (names, pick in image, mask), decoded by the
		// bundled cryptomatte_selection.py through RenderCryptomatte.
		if (postCache.RenderPasses.Any(RenderCryptomatte.IsCryptomatte))
			ConfigureCryptomatteTab();
		// Cryptomatte passes are left out here because the section above covers them, and blank
		// categories fall under "Passes". GroupBy keeps the order in which keys and passes first
		// appear.
		foreach (IGrouping<string, RenderPassInfo> group in postCache.RenderPasses
			.Where(pass => !RenderCryptomatte.IsCryptomatte(pass))
			.GroupBy(pass => string.IsNullOrWhiteSpace(pass.Category) ? "Passes" : pass.Category))
		{
			StackPanel items = new() { Margin = new Thickness(5, 3, 0, 3) };
			postRenderPassPanel.Children.Add(new Expander
			{
				Header = group.Key,
				Content = items,
				IsExpanded = true,
				Margin = new Thickness(0, 2, 0, 2)
			});
			foreach (RenderPassInfo pass in group)
			{
				// The label column takes the remaining width, while the View and Save columns size
				// to their buttons.
				Grid row = new() { Margin = new Thickness(0, 2, 0, 2) };
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				// For example, an available pass without an exact native match whose NativePass is
				// "Z" reads "mapped from Z", and a missing pass reads "unavailable".
				string category = pass.Available
					? (pass.NativeExactMatch ? "available" : $"mapped from {pass.NativePass}")
					: "unavailable";
				if (pass.Supplemental) category += " · KeyShot supplemental";
				// Unavailable rows are dimmed to 0.55 and carry their reason as a tooltip.
				TextBlock label = new()
				{
					Text = $"{pass.Name} — {category}",
					TextWrapping = TextWrapping.Wrap,
					VerticalAlignment = VerticalAlignment.Center,
					Opacity = pass.Available ? 1.0 : 0.55,
					[ToolTip.TipProperty] = pass.UnavailableReason
				};
				Grid.SetColumn(label, 0);
				row.Children.Add(label);
				Button view = new() { Content = "View", IsEnabled = pass.Available, Margin = new Thickness(5, 0, 3, 0), MinWidth = 52, [ToolTip.TipProperty] = pass.UnavailableReason };
				// Each foreach iteration has its own pass variable, so every button's lambda
				// targets its own row's pass.
				view.Click += (_, _) => PreviewRendererPass(pass);
				Grid.SetColumn(view, 1);
				row.Children.Add(view);
				Button save = new() { Content = "Save...", IsEnabled = pass.Available, Margin = new Thickness(3, 0, 0, 0), MinWidth = 58 };
				save.Click += (_, _) => SaveRendererPass(pass);
				Grid.SetColumn(save, 2);
				row.Children.Add(save);
				items.Children.Add(row);
				// Only adjustable passes with a key get controls, because the key indexes both
				// postSettings and postRenderPassAdjustments.
				if (turntable && pass.Adjustable && !string.IsNullOrWhiteSpace(pass.AdjustmentKey))
					AddRendererPassAdjustment(items, pass);
			}
		}
		// Enablement is checked once at build time; a multilayer file that appears later stays
		// disabled until the next refresh.
		Button exportMultilayer = new()
		{
			Content = "Save multilayer OpenEXR...",
			IsEnabled = File.Exists(postCache.MultilayerExr),
			Margin = new Thickness(0, 8, 0, 3),
			[ToolTip.TipProperty] = "Copies the packed scene-linear EXR with named pass channels."
		};
		exportMultilayer.Click += (_, _) => SaveRendererMultilayerExr();
		postRenderPassPanel.Children.Add(exportMultilayer);
		// The renderer name is compared case-insensitively, so "keyshot" also shows the note.
		if (string.Equals(postCache.Renderer, "KeyShot", StringComparison.OrdinalIgnoreCase))
		{
			postRenderPassPanel.Children.Add(new TextBlock
			{
				Text = "Unavailable entries are limitations of KeyShot's Python RenderOptions API. They remain visible so presets never imply that an empty or substituted AOV is exact.",
				TextWrapping = TextWrapping.Wrap,
				Opacity = 0.65,
				Margin = new Thickness(0, 4, 0, 0)
			});
		}
	}

	/// <summary>
	/// Adds an include checkbox, a "Strength (%)" header with a numeric box, and a slider for one
	/// pass, then registers them under the pass key.
	/// </summary>
	private void AddRendererPassAdjustment(StackPanel parent, RenderPassInfo pass)
	{
		// The caller has already checked that AdjustmentKey is not blank.
		string key = pass.AdjustmentKey!;
		// Alpha is capped at 100%; every other pass can be boosted up to 300%.
		double maximum = string.Equals(key, "Alpha", StringComparison.OrdinalIgnoreCase) ? 100.0 : 300.0;
		CheckBox enabled = new() { Content = "Include in composite", Margin = new Thickness(14, 1, 0, 1) };
		WpfParsedPercentNumberBox value = new()
		{
			Width = 70,
			Minimum = 0.0,
			Maximum = maximum,
			Increment = 1.0
		};
		DockPanel header = new() { Margin = new Thickness(14, 0, 0, 0) };
		DockPanel.SetDock(value, Dock.Right);
		header.Children.Add(value);
		header.Children.Add(new TextBlock { Text = "Strength (%)" });
		Slider slider = new()
		{
			Minimum = 0,
			Maximum = maximum,
			SmallChange = 1,
			LargeChange = 10,
			Margin = new Thickness(14, 1, 0, 5)
		};
		// Without postSettings, a pass starts enabled at 100%.
		bool isEnabled = postSettings?.IsRenderPassEnabled(key) ?? true;
		enabled.IsChecked = isEnabled;
		slider.IsEnabled = isEnabled;
		// A stored strength above the cap is shown clamped, for example 250 on Alpha shows as 100;
		// the stored value itself is not rewritten here.
		slider.Value = Math.Min(maximum, postSettings?.GetRenderPassStrengthPercent(key) ?? 100.0);
		value.Value = slider.Value;
		// Typed text is committed only on focus loss or Enter, not on each keystroke.
		value.EditorTextBox.LostFocus += (_, _) => ApplyRendererPassStrengthText(key, value, slider);
		value.EditorTextBox.KeyDown += (_, keyEvent) =>
		{
			if (keyEvent.Key == Avalonia.Input.Key.Enter) ApplyRendererPassStrengthText(key, value, slider);
		};
		enabled.IsCheckedChanged += (_, _) => ChangeRendererPassEnabled(key, enabled.IsChecked == true, slider);
		slider.ValueChanged += (_, _) =>
		{
			// Slider changes made while controls are being loaded, or before settings exist, are
			// not written back.
			if (loadingPostControls || postSettings is null) return;
			double strength = Math.Clamp(slider.Value, 0, maximum);
			postSettings.SetRenderPassStrengthPercent(key, strength);
			// The flag is raised while the box is updated, so handlers guarded by it ignore this
			// programmatic change.
			loadingPostControls = true;
			value.Value = strength;
			loadingPostControls = false;
			// The arguments are interactivePreview and finishPreviewAtFullResolution, the same
			// pair passed by name elsewhere.
			QueuePostProcessing(true, true);
		};
		parent.Children.Add(enabled);
		parent.Children.Add(header);
		parent.Children.Add(slider);
		postRenderPassAdjustments[key] = new RenderPassAdjustmentControls
		{
			Enabled = enabled,
			Strength = slider,
			Value = value
		};
	}

	/// <summary>
	/// The slider follows the checkbox even during loading, but the setting is stored only when
	/// settings exist and the change is not a load.
	/// </summary>
	private void ChangeRendererPassEnabled(string key, bool enabled, Slider slider)
	{
		slider.IsEnabled = enabled;
		if (loadingPostControls || postSettings is null) return;
		postSettings.RenderPassEnabled[key] = enabled;
		QueuePostProcessing(interactivePreview: true, finishPreviewAtFullResolution: true);
	}

	/// <summary>
	/// As an async void handler, it catches its own exceptions and reports them in the status text.
	/// </summary>
	private async void PreviewRendererPass(RenderPassInfo pass)
	{
		try
		{
			if (!pass.Available || !File.Exists(pass.FilePath)) return;
			// In turntable mode no bitmap is loaded here. The pass is selected in postSettings by
			// its adjustment key, or by its EXR layer name when it has none, and the queued
			// post-processing renders it.
			if (turntableSourceDirectory is not null && postSettings is not null)
			{
				postSettings.PreviewRenderPass = string.IsNullOrWhiteSpace(pass.AdjustmentKey)
					? pass.ExrLayerName
					: pass.AdjustmentKey;
				QueuePostProcessing(interactivePreview: true, finishPreviewAtFullResolution: true);
				return;
			}
			// Beauty is shown from the original source image when that file exists and is not an
			// EXR. Otherwise EXR passes go through KeyShotPassPreview.Load and other formats load
			// as plain bitmaps.
			bool isBeauty = string.Equals(pass.ExrLayerName, "Beauty", StringComparison.OrdinalIgnoreCase);
			bool displayBeauty = isBeauty && File.Exists(sourceImageFilePath) &&
				!string.Equals(Path.GetExtension(sourceImageFilePath!), ".exr", StringComparison.OrdinalIgnoreCase);
			string imagePath = displayBeauty ? sourceImageFilePath! : pass.FilePath;
			string previewCacheKey = MakeRendererPassPreviewCacheKey(imagePath, pass);
			string completeMessage = "Viewing " + pass.Name + (pass.NativeExactMatch ? "." : " (" + pass.NativePass + " mapping).");
			await ShowRendererPassPreviewAsync(previewCacheKey,
				() => displayBeauty
					? LoadBitmap(imagePath)
					: (String.Equals(Path.GetExtension(imagePath), ".exr", StringComparison.OrdinalIgnoreCase)
						? KeyShotPassPreview.Load(pass, postCache?.TrialWatermark ?? false)
						: LoadBitmap(imagePath)),
				completeMessage);
		}
		catch (Exception ex)
		{
			PostProcessStatus.Text = "Unable to preview " + pass.Name + ": " + ex.Message;
		}
	}

	/// <summary>
	/// Joins full path, last-write ticks, layer, preview kind and channels with newlines, with
	/// SourceChannels R,G,B giving "R|G|B". A rewritten file gets new ticks and so misses the
	/// cache, while a null pass yields empty fields and kind "-1".
	/// </summary>
	private static string MakeRendererPassPreviewCacheKey(string imagePath, RenderPassInfo? pass)
	{
		string channels = pass?.SourceChannels is null ? String.Empty : String.Join("|", pass.SourceChannels);
		return String.Join('\n',
			Path.GetFullPath(imagePath),
			File.GetLastWriteTimeUtc(imagePath).Ticks.ToString(),
			pass?.ExrLayerName ?? String.Empty,
			pass is null ? "-1" : ((int)pass.PreviewKind).ToString(),
			channels);
	}

	private async Task ShowRendererPassPreviewAsync(string key, Func<BitmapSource> loader, string completeMessage)
	{
		// Each request bumps the revision. An older request finishing later still fills the cache
		// but leaves the image alone, so rapid clicks end on the last pass chosen.
		int requestRevision = ++postRendererPassPreviewRevision;
		if (!postRendererPassPreviewCache.TryGetValue(key, out BitmapSource? source))
		{
			PostProcessStatus.Text = "Loading render pass preview...";
			// The loader runs on the thread pool; a cache hit skips the await entirely.
			source = await Task.Run(loader);
			// Once the window is closing, a finished load is neither cached nor shown.
			if (isClosing) return;
			postRendererPassPreviewCache[key] = source;
		}
		if (isClosing || requestRevision != postRendererPassPreviewRevision) return;
		RenderImage.Source = source;
		PostProcessStatus.Text = completeMessage;
	}

	private async void SaveRendererPass(RenderPassInfo pass)
	{
		if (!pass.Available || !File.Exists(pass.FilePath)) return;
		string extension = Path.GetExtension(pass.FilePath);
		// The filter follows the source extension, and the default name is the layer name plus
		// that extension, for example "Depth.exr". The configured render-files directory is
		// preferred as the start folder.
		SaveFileDialog dialog = new()
		{
			Title = "Save " + pass.Name,
			Filter = string.Equals(extension, ".exr", StringComparison.OrdinalIgnoreCase)
				? "OpenEXR image (*.exr)|*.exr"
				: "PNG image (*.png)|*.png",
			DefaultExt = extension,
			AddExtension = true,
			OverwritePrompt = true,
			FileName = pass.ExrLayerName + extension,
			InitialDirectory = Directory.Exists(RenderFilesDirectoryStore.DirectoryPath)
				? RenderFilesDirectoryStore.DirectoryPath
				: Path.GetDirectoryName(pass.FilePath)
		};
		// ShowDialog returns a nullable bool, and anything other than true counts as cancelled.
		if (dialog.ShowDialog(this) != true) return;
		try
		{
			// The layer name is passed only for Color previews; other kinds pass null.
			await RenderCaptureExporter.CopyPassAsync(pass.FilePath, dialog.FileName,
				postCache?.TrialWatermark ?? false,
				pass.PreviewKind == KeyShotPassPreviewKind.Color ? pass.ExrLayerName : null, CancellationToken.None);
			PostProcessStatus.Text = "Saved " + pass.Name + ": " + dialog.FileName;
		}
		catch (Exception ex)
		{
			PostProcessStatus.Text = "Unable to save " + pass.Name + ": " + ex.Message;
		}
	}

	private async void SaveRendererMultilayerExr()
	{
		// File.Exists returns false for null, so this also covers a null postCache or path and
		// makes the later null-forgiving uses hold.
		if (!File.Exists(postCache?.MultilayerExr)) return;
		SaveFileDialog dialog = new()
		{
			Title = "Save multilayer OpenEXR",
			Filter = "Multilayer OpenEXR (*.exr)|*.exr",
			DefaultExt = ".exr",
			AddExtension = true,
			OverwritePrompt = true,
			FileName = Path.GetFileName(postCache!.MultilayerExr!),
			InitialDirectory = Directory.Exists(RenderFilesDirectoryStore.DirectoryPath)
				? RenderFilesDirectoryStore.DirectoryPath
				: Path.GetDirectoryName(postCache.MultilayerExr)
		};
		if (dialog.ShowDialog(this) != true) return;
		try
		{
			await RenderCaptureExporter.CopyPassAsync(postCache.MultilayerExr!, dialog.FileName,
				postCache.TrialWatermark, null, CancellationToken.None);
			PostProcessStatus.Text = "Saved multilayer OpenEXR: " + dialog.FileName;
		}
		catch (Exception ex)
		{
			PostProcessStatus.Text = "Unable to save multilayer OpenEXR: " + ex.Message;
		}
	}

	/// <summary>
	/// Overload for callers that do not need the expander.
	/// </summary>
	private StackPanel PostSection(string title, bool expanded = false)
	{
		return PostSection(title, out _, expanded);
	}

	/// <summary>
	/// Appends a new expander to PostProcessControls in call order and returns its content panel
	/// for the caller to fill.
	/// </summary>
	private StackPanel PostSection(string title, out Expander expander, bool expanded = false)
	{
		StackPanel content = new() { Margin = new Thickness(6) };
		expander = new Expander { Header = title, Content = content, IsExpanded = expanded, Margin = new Thickness(0, 2, 0, 4) };
		PostProcessControls.Children.Add(expander);
		return content;
	}

	private void RefreshPostPresetList(string? selectedName = null)
	{
		if (postPreset is null) return;
		// The flag keeps PostPresetSelectionChanged from loading a preset while ItemsSource is
		// replaced; finally resets it even if the store throws.
		loadingPostPresets = true;
		try
		{
			// Presets live in the open document, so the box is disabled when no document is open.
			postPreset.IsEnabled = Global.OpenContext is not null;
			postPreset.ItemsSource = DocumentRenderPresetStore.GetPostProcessPresetNames(Global.OpenContext);
			if (!String.IsNullOrWhiteSpace(selectedName))
			{
				// The typed name is kept as text even if no item matches; SelectedItem is matched
				// case-insensitively and becomes null when nothing matches.
				postPreset.Text = selectedName;
				postPreset.SelectedItem = postPreset.Items.Cast<string>()
					.FirstOrDefault(name => String.Equals(name, selectedName, StringComparison.CurrentCultureIgnoreCase));
			}
		}
		finally { loadingPostPresets = false; }
	}

	private void PostPresetSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (loadingPostPresets || postSettings is null || postPreset!.SelectedItem is not string name) return;
		if (!DocumentRenderPresetStore.TryGetPostProcessPresetJson(Global.OpenContext, name, out string? json))
		{
			postPresetStatus!.Text = "The selected preset could not be read.";
			return;
		}
		try
		{
			// A null result is turned into a JsonException so the same catch reports it.
			BlenderPostProcessSettings settings = JsonSerializer.Deserialize<BlenderPostProcessSettings>(json!)
				?? throw new JsonException("The preset is empty.");
			// Missing gradient colours fall back to white at the top and dark grey (0.12) at the
			// bottom.
			settings.BackgroundTop ??= new[] { 1.0, 1.0, 1.0 };
			settings.BackgroundBottom ??= new[] { 0.12, 0.12, 0.12 };
			// The preset is fitted to the current cache before it replaces postSettings; then the
			// controls are reloaded and a preview is queued.
			ConstrainPostSettingsToCache(settings);
			postSettings = settings;
			LoadPostControls();
			QueuePostProcessing(interactivePreview: true, finishPreviewAtFullResolution: true);
			postPresetStatus!.Text = "Loaded preset: " + name;
		}
		catch (JsonException ex) { postPresetStatus!.Text = "Unable to load preset: " + ex.Message; }
	}

	private void SavePostPreset(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		if (postSettings is null) return;
		// The name comes from the editable combo text, trimmed, so a name that exists only as
		// spaces is rejected.
		string name = postPreset!.Text?.Trim() ?? String.Empty;
		if (name.Length == 0)
		{
			MessageBox.Show(this, "Enter a name for the post-process preset.",
				"Save post-process preset", MessageBoxButton.OK, MessageBoxImage.Warning);
			postPreset.Focus();
			return;
		}
		try
		{
			string json = JsonSerializer.Serialize(postSettings);
			DocumentRenderPresetStore.SavePostProcessPresetJson(Global.OpenContext, name, json);
			// The list is refilled and the saved name selected, with loadingPostPresets
			// suppressing a reload of the preset just saved.
			RefreshPostPresetList(name);
			postPresetStatus!.Text = "Saved in the current document: " + name;
		}
		catch (Exception ex) when (ex is ArgumentException or JsonException)
		{
			MessageBox.Show(this, ex.Message, "Save post-process preset", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	private void ExportSelectedPostPreset(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		string name = postPreset!.Text?.Trim() ?? String.Empty;
		// Export needs the typed name to match a stored preset whose JSON deserializes.
		if (!TryGetPostPreset(name, out BlenderPostProcessSettings? settings))
		{
			MessageBox.Show(this, "Choose a saved post-process preset to export.",
				"Export post-process preset", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		if (RenderPresetFileExporter.Export(this, "BlenderPostProcessSettings",
			new[] { (name, settings!) }, MakePostPresetFileName(name)))
		{
			postPresetStatus!.Text = "Exported preset: " + name;
		}
	}

	private void ExportAllPostPresets(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		List<(string Name, BlenderPostProcessSettings Settings)> preserved = new();
		// Presets whose JSON fails to parse or yields null are skipped silently, so the reported
		// count covers only the exported ones.
		foreach ((string name, string json) in DocumentRenderPresetStore.GetPostProcessPresetJson(Global.OpenContext))
		{
			try
			{
				BlenderPostProcessSettings? settings = JsonSerializer.Deserialize<BlenderPostProcessSettings>(json);
				if (settings is not null) preserved.Add((name, settings));
			}
			catch (JsonException) { }
		}
		if (RenderPresetFileExporter.Export(this, "BlenderPostProcessSettings", preserved,
			"BlenderPostProcessPresets.pspreset.json"))
		{
			postPresetStatus!.Text = $"Exported {preserved.Count} preset(s).";
		}
	}

	/// <summary>
	/// Returns false when the preset is missing, unparseable or deserializes to null.
	/// </summary>
	private static bool TryGetPostPreset(string name, out BlenderPostProcessSettings? settings)
	{
		settings = null;
		if (!DocumentRenderPresetStore.TryGetPostProcessPresetJson(Global.OpenContext, name, out string? json)) return false;
		try
		{
			settings = JsonSerializer.Deserialize<BlenderPostProcessSettings>(json!);
			return settings is not null;
		}
		catch (JsonException) { return false; }
	}

	private static string MakePostPresetFileName(string name)
	{
		// Each invalid file-name character becomes '_', so "A/B" gives
		// "A_B.PostProcess.pspreset.json".
		return new string(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray()) + ".PostProcess.pspreset.json";
	}
}
