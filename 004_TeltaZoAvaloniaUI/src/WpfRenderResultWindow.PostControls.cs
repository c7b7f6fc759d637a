/*
 * Builds and drives the post-processing side panel of the render result window, which adjusts
 * cached render layers without re-rendering. The slider, checkbox and combo helpers create the
 * controls, and their handlers write each change into postSettings and then queue a processing
 * pass. The Update* methods enable controls and set their tooltips based on which layer files
 * exist in postCache. LoadPostControls pushes postSettings into the controls while
 * loadingPostControls is set, so the change handlers, which all return early while that flag is
 * set, do not echo the values back. Settings and cache are deep-copied through JSON wherever they
 * must not be shared, as with defaults and window copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;


namespace Teltazo.AvaloniaUI
{
	public partial class WpfRenderResultWindow
	{
		/// <summary>
		/// Adds a caption TextBlock and then the combo box below it to the parent, in that order,
		/// and returns the combo so the caller can read and set its selection.
		/// </summary>
		private static ComboBox PostCombo(Panel parent, string title, params string[] items)
		{
			parent.Children.Add(new TextBlock { Text = title, Margin = new Thickness(0, 5, 0, 2) });
			var result = new ComboBox { ItemsSource = items, Margin = new Thickness(0, 0, 0, 3) };
			parent.Children.Add(result);
			return result;
		}

		/// <summary>
		/// The two handlers pass on only a real checked or unchecked state, so changed runs once
		/// per switch between them and never when IsChecked becomes null (indeterminate).
		/// </summary>
		private static CheckBox PostLayerToggle(Panel parent, string title, EventHandler<RoutedEventArgs> changed)
		{
			var result = new CheckBox { Content = title, Margin = new Thickness(0, 3, 0, 3) };
			result.IsCheckedChanged += (_, args) => { if (result.IsChecked == true) changed(_, args); };
			result.IsCheckedChanged += (_, args) => { if (result.IsChecked == false) changed(_, args); };
			parent.Children.Add(result);
			return result;
		}

		/// <summary>
		/// Builds a number box and title row, then a slider, and registers the slider in
		/// postSliders under property; property must name a double property of
		/// BlenderPostProcessSettings because the value is written and read by reflection.
		/// </summary>
		private void AddPostSlider(Panel parent, string title, string property, double minimum, double maximum, double step)
		{
			var row = new DockPanel();
			IWpfParsedNumberBox valueBox;
			// Any property whose name ends in "Percent" gets the percent-formatted box; all others
			// get the plain numeric box, with the same range and step.
			if (property.EndsWith("Percent", StringComparison.Ordinal))
			{
				valueBox = new WpfParsedPercentNumberBox();
			}
			else
			{
				valueBox = new WpfParsedNumberBox();
			}
			valueBox.Minimum = minimum;
			valueBox.Maximum = maximum;
			valueBox.Increment = step;
			Control control = (Control)valueBox;
			control.Width = 72;
			DockPanel.SetDock(control, Dock.Right);
			row.Children.Add(control);
			row.Children.Add(new TextBlock { Text = title });
			parent.Children.Add(row);

			var sliderStore = new Slider { Minimum = minimum, Maximum = maximum, SmallChange = step, LargeChange = step * 10, Margin = new Thickness(0, 2, 0, 6) };
			// Typed values are applied only when the box loses focus or Enter is pressed, so
			// partial input is not pushed on every keystroke.
			valueBox.EditorTextBox.LostFocus += (_, _) => ApplyPostControlValue(valueBox, sliderStore, property);
			valueBox.EditorTextBox.KeyDown += (_, e) =>
			{
				if (e.Key == Key.Enter)
				{
					ApplyPostControlValue(valueBox, sliderStore, property);
					e.Handled = true;
				}
			};
			// The indexer overwrites any earlier slider registered under the same property name.
			postSliders[property] = sliderStore;

			// While a thumb drag is active, real-time preview queues a processing pass in place of
			// a live adjustment (see the ValueChanged branch below).
			sliderStore.AddHandler(Thumb.DragStartedEvent, (_, _) => constrainPostPreviewToCurrentViewer = true, RoutingStrategies.Direct | RoutingStrategies.Bubble);
			sliderStore.AddHandler(Thumb.DragCompletedEvent, (_, _) =>
			{
				constrainPostPreviewToCurrentViewer = false;
				// The first argument is true only when the final value differs from the
				// live-stored value by more than 0.5. With no stored entry, the default is the
				// slider's own value, so the difference is 0 and the argument is false. The entry
				// is then removed so the next drag starts fresh.
				QueuePostProcessing(Math.Abs(sliderStore.Value - postLiveStoredValues.GetValueOrDefault(property, sliderStore.Value)) > .5, false);
				postLiveStoredValues.Remove(property);
			}, RoutingStrategies.Direct | RoutingStrategies.Bubble);

			sliderStore.ValueChanged += (_, e) =>
			{
				if (!loadingPostControls && postSettings != null)
				{
					// Keeps the number box in step with the slider; typed values travel the other
					// way through ApplyPostControlValue.
					valueBox.Value = e.NewValue;
					// The settings object holds the value the next pass composites with; the
					// property name matches a double property of BlenderPostProcessSettings.
					typeof(BlenderPostProcessSettings).GetProperty(property)!.SetValue(postSettings, e.NewValue);
					// For percent properties the stored value accumulates changes divided by 100,
					// starting from the old value divided by 100: a move from 40 to 55 stores 0.40
					// + 0.15 = 0.55, and a further move to 60 stores 0.60. Other properties store
					// the raw new value.
					if (property.EndsWith("Percent", StringComparison.Ordinal))
						postLiveStoredValues[property] = postLiveStoredValues.GetValueOrDefault(property, e.OldValue / 100) + (e.NewValue - e.OldValue) / 100;
					else
						postLiveStoredValues[property] = e.NewValue;
					// Without real-time preview, every change queues a pass with second argument
					// true. With real-time preview, a thumb drag queues a pass with second
					// argument false; other changes, such as keyboard or track clicks, go to
					// QueueLiveAdjustment.
					if (!RealTimePostProcessingPreview)
						QueuePostProcessing(false, true);
					else if (constrainPostPreviewToCurrentViewer)
						QueuePostProcessing(false, false);
					else
						QueueLiveAdjustment(false, CancellationToken.None);
				}
			};
			// The box starts at zero; actual values arrive when LoadPostControls sets the sliders.
			valueBox.Value = 0;
			parent.Children.Add(sliderStore);
		}

		/// <summary>
		/// Lighting controls and background buttons are refreshed because their enabled state
		/// depends on BaseRenderEnabled.
		/// </summary>
		private void PostBaseRenderChanged(object sender, RoutedEventArgs e)
		{
			if (loadingPostControls || postSettings == null)
				return;
			postSettings.BaseRenderEnabled = postBaseRender.IsChecked.GetValueOrDefault();
			UpdatePostLightingControls();
			UpdatePostBackgroundButtons();
			QueuePostProcessing(true, true);
		}

		/// <summary>
		/// Strength is refreshed too, since its slider is usable only while AO is switched on.
		/// </summary>
		private void PostAmbientOcclusionChanged(object sender, RoutedEventArgs e)
		{
			if (loadingPostControls || postSettings == null)
				return;
			postSettings.AmbientOcclusionEnabled = postAmbientOcclusion.IsChecked.GetValueOrDefault();
			UpdatePostAmbientOcclusionControls();
			QueuePostProcessing(true, true);
		}

		private void PostLightingChanged(object sender, RoutedEventArgs e)
		{
			if (loadingPostControls || postSettings == null)
				return;
			postSettings.DiffuseEnabled = postDiffuse.IsChecked.GetValueOrDefault();
			postSettings.SpecularEnabled = postSpecular.IsChecked.GetValueOrDefault();
			UpdatePostLightingControls();
			QueuePostProcessing(true, true);
		}

		/// <summary>
		/// Lighting is available only for a non-flattened cache with the raw lighting, diffuse and
		/// specular files on disk. File.Exists returns false for a null path, so a missing cache
		/// also counts as unavailable.
		/// </summary>
		private void UpdatePostLightingControls()
		{
			bool available = postCache?.FlattenedImage != true && File.Exists(postCache?.LightingRaw) &&
				File.Exists(postCache?.Diffuse) && File.Exists(postCache?.Specular);
			bool enabled = available && postSettings?.BaseRenderEnabled == true;
			postDiffuse.IsEnabled = postSpecular.IsEnabled = enabled;
			// When enabled is true, postSettings is known to be non-null, because that part of the
			// condition has already been checked.
			postDiffuseStrength.IsEnabled = enabled && postSettings.DiffuseEnabled;
			postSpecularStrength.IsEnabled = enabled && postSettings.SpecularEnabled;
			// Export depends only on file availability, not on Base Render, so layers can be
			// exported while the base render is hidden.
			postExportDiffuse.IsEnabled = postExportSpecular.IsEnabled = available;
			string tooltip = !available
				? "No native lighting components are cached. Render again with a supported renderer."
				: !enabled
					? "Enable Base Render to adjust its lighting components."
					: "Adjust cached direct + indirect lighting before denoising and tone mapping. Both at 100% preserve the original image. Glass transmission, emission and other contributions remain unchanged. Ground Mirror has its own control.";
			ToolTip.SetTip(postDiffuse, tooltip);
			ToolTip.SetTip(postSpecular, tooltip);
			ToolTip.SetTip(postDiffuseStrength, tooltip);
			ToolTip.SetTip(postSpecularStrength, tooltip);
			ToolTip.SetTip(postExportDiffuse, "Original 32-bit linear colored radiance and shared object alpha, before denoising, strength adjustments and tone mapping. Add RGB contributions; do not alpha-over them.");
			ToolTip.SetTip(postExportSpecular, "Original 32-bit linear colored radiance and shared object alpha, before denoising, strength adjustments and tone mapping. Add RGB contributions; do not alpha-over them.");
		}

		/// <summary>
		/// Silently returns when the source layer is missing. Otherwise it asks for an .exr target
		/// and copies the file, overwriting any existing target.
		/// </summary>
		private void ExportLightingLayer(string? source, string name)
		{
			if (source == null || !File.Exists(source))
				return;
			var dialog = new SaveFileDialog { Filter = "OpenEXR image|*.exr", DefaultExt = ".exr", FileName = name + ".exr", AddExtension = true };
			if (dialog.ShowDialog(this) != true)
				return;
			try
			{
				// Copying a file onto itself throws, so the copy is skipped when both full paths
				// match, compared without regard to case.
				if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(dialog.FileName), StringComparison.OrdinalIgnoreCase))
					File.Copy(source, dialog.FileName, true);
			}
			catch (Exception x) when (x is IOException or UnauthorizedAccessException)
			{
				MessageBox.Show(this, x.Message, "Unable to save lighting layer", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// The combined GroundEnabled flag is updated before the controls are refreshed, because
		/// UpdatePostGroundControls gates the strength sliders on it.
		/// </summary>
		private void PostGroundReflectionsChanged(object sender, RoutedEventArgs e)
		{
			if (loadingPostControls || postSettings == null)
				return;
			postSettings.GroundReflectionsEnabled = postGroundReflections.IsChecked.GetValueOrDefault();
			SynchronizeLegacyGroundEnabled();
			UpdatePostGroundControls();
			QueuePostProcessing(true, true);
		}

		private void PostGroundShadowsChanged(object sender, RoutedEventArgs e)
		{
			if (loadingPostControls || postSettings == null)
				return;
			postSettings.GroundShadowsEnabled = postGroundShadows.IsChecked.GetValueOrDefault();
			SynchronizeLegacyGroundEnabled();
			UpdatePostGroundControls();
			QueuePostProcessing(true, true);
		}

		/// <summary>
		/// GroundEnabled is true when either ground shadows or ground reflections are on, and false
		/// only when both are off.
		/// </summary>
		private void SynchronizeLegacyGroundEnabled()
		{
			postSettings!.GroundEnabled = postSettings.GroundShadowsEnabled || postSettings.GroundReflectionsEnabled;
		}

		private void PostEdgeLayersChanged(object sender, RoutedEventArgs e)
		{
			if (loadingPostControls || postSettings == null)
				return;
			postSettings.VisibleEdgesEnabled = postVisibleEdges.IsChecked.GetValueOrDefault();
			postSettings.ShadedEdgesEnabled = postShadedEdges.IsChecked.GetValueOrDefault();
			postSettings.ShadedVerticesEnabled = postShadedVertices.IsChecked.GetValueOrDefault();
			postSettings.HiddenEdgesEnabled = postHiddenEdges.IsChecked.GetValueOrDefault();
			postSettings.SilhouettesEnabled = postSilhouettes.IsChecked.GetValueOrDefault();
			postSettings.CrossHatchEnabled = postCrossHatch.IsChecked.GetValueOrDefault();
			QueuePostProcessing(true, true);
		}

		/// <summary>
		/// Each layer checkbox is enabled only when its cached file exists; a null control is
		/// skipped.
		/// </summary>
		private void UpdatePostEdgeLayerControls()
		{
			void Update(CheckBox? control, string? path)
			{
				if (control == null)
					return;
				control.IsEnabled = File.Exists(path);
				ToolTip.SetTip(control, control.IsEnabled ? "Show or hide this cached display layer without rerendering. It has no lighting, shadows or reflections."
					: "No separate layer is available. Enable Display edges and Composite edges as separate layers, then render again.");
			}
			Update(postVisibleEdges, postCache?.VisibleEdges);
			Update(postShadedEdges, postCache?.ShadedEdges);
			Update(postShadedVertices, postCache?.ShadedVertices);
			// These tooltips replace the generic ones set by Update just above, so they must stay
			// after those calls.
			foreach (var control in new[] { postShadedEdges, postShadedVertices })
				ToolTip.SetTip(control, control.IsEnabled ? "Show or hide the separately rendered shaded geometry, preserving its assigned materials."
					: "Render again with the updated Cycles renderer and Display edges / Display vertices enabled. Older renders have these baked into the surface image.");
			Update(postHiddenEdges, postCache?.HiddenEdges);
			// The hidden-edges tooltip likewise overrides its generic one.
			ToolTip.SetTip(postHiddenEdges, postHiddenEdges.IsEnabled ? "Show or hide the hidden portions of edges, silhouettes and crosshatch without rerendering. Visible portions remain in their own layers."
				: "No hidden-edge layer is available. Enable Display edges and a hidden-edge overlay mode in Render Settings, then render again.");
			Update(postSilhouettes, postCache?.Silhouettes);
			Update(postCrossHatch, postCache?.CrossHatch);
		}

		private void UpdatePostBaseRenderControl()
		{
			bool available = File.Exists(postCache?.Foreground);
			postBaseRender.IsEnabled = available;
			ToolTip.SetTip(postBaseRender, available ? "Show or hide the cached base render without retracing the model." : "This render has no cached base image.");
		}

		/// <summary>
		/// AO needs an editable cache (not flattened, or flattened with effect layers), cache
		/// version 2 and the AO file. A null cache fails the version check, so it is unavailable
		/// and gets the last status message.
		/// </summary>
		private void UpdatePostAmbientOcclusionControls()
		{
			bool available = (postCache?.FlattenedImage != true || postCache.FlattenedEffectLayers) &&
				postCache?.Version == 2 && File.Exists(postCache.AmbientOcclusion);
			postAmbientOcclusion.IsEnabled = available;
			postAmbientOcclusionStrength.IsEnabled = available && postSettings?.AmbientOcclusionEnabled == true;
			postExportAmbientOcclusion.IsEnabled = available;
			// Status priority: a version 1 cache gets its own message first, then a flattened
			// cache without effect layers, then the general hint.
			postAmbientOcclusionStatus.Text = available
				? "Uses the separate cached AO layer. Strength and on/off need no retracing. Export is full-strength linear AO: white = open, black = occluded."
				: postCache?.Version == 1
					? "This older render has no separate AO layer. Render again with contact occlusion enabled."
					: (postCache?.FlattenedImage ?? false) && !postCache.FlattenedEffectLayers
						? "This older display-image cache has no editable AO layer. Render again with contact occlusion enabled."
						: "Render with contact occlusion enabled to keep an editable AO layer (even at zero strength).";
		}

		private void UpdatePostGroundControls()
		{
			// A cache is editable when it is not flattened, or when it is flattened but keeps its
			// effect layers.
			bool editableCache = postCache?.FlattenedImage != true || postCache.FlattenedEffectLayers;
			bool shadowsAvailable = editableCache && File.Exists(postCache?.Shadows);
			bool reflectionCacheMask = postCache?.FlattenedImage == true && postCache.FlattenedEffectLayers;
			// Flattened caches with effect layers also need the ground mask file before
			// reflections count as available; other caches need only the reflections file.
			bool reflectionsAvailable = editableCache && File.Exists(postCache?.Reflections) && (!reflectionCacheMask || File.Exists(postCache!.GroundMask));
			bool groundEnabled = postSettings?.GroundEnabled == true;
			postGroundShadows.IsEnabled = shadowsAvailable;
			postGroundReflections.IsEnabled = reflectionsAvailable;
			// The four keys must already be registered by AddPostSlider, or the dictionary indexer
			// throws. Each strength slider needs the combined ground flag, its layer available and
			// its own toggle on.
			postSliders["ShadowStrength"].IsEnabled = groundEnabled && shadowsAvailable && postSettings?.GroundShadowsEnabled == true;
			postSliders["ReflectionStrength"].IsEnabled = groundEnabled && reflectionsAvailable && postSettings?.GroundReflectionsEnabled == true;
			postSliders["ReflectionSoftness"].IsEnabled = groundEnabled && reflectionsAvailable && postSettings?.GroundReflectionsEnabled == true;
			// The fade slider additionally requires the reflection-distance file.
			postSliders["ReflectionFadePercent"].IsEnabled = groundEnabled && reflectionsAvailable && postSettings?.GroundReflectionsEnabled == true && File.Exists(postCache?.ReflectionDistance);
			ToolTip.SetTip(postSliders["ReflectionFadePercent"], File.Exists(postCache?.ReflectionDistance)
				? "Matches viewport fading: 20% fades out at a separation of 20% of image height; 100% disables fading. No rerender required."
				: "Render again with the ground enabled to capture reflection-distance data. Older images retain their original appearance.");
			ToolTip.SetTip(postGroundShadows, shadowsAvailable ? "Show or hide the cached ground-shadow layer." : "Render with ground shadows enabled to generate an editable layer.");
			ToolTip.SetTip(postGroundReflections, reflectionsAvailable ? "Show or hide the cached ground-reflection layer."
				: reflectionCacheMask && File.Exists(postCache?.Reflections) ? "Render again to capture the ground visibility mask needed to keep reflections behind objects."
					: "Render with ground reflections enabled to generate an editable layer.");
		}

		/// <summary>
		/// Copies the full-strength AO file to a user-chosen path and reports the outcome in the
		/// status text, not in a dialog.
		/// </summary>
		private void ExportAmbientOcclusion(object sender, RoutedEventArgs e)
		{
			if (postCache?.Version != 2 || !File.Exists(postCache.AmbientOcclusion))
				return;
			var dialog = new SaveFileDialog
			{
				Filter = "OpenEXR AO layer (*.exr)|*.exr",
				DefaultExt = ".exr",
				AddExtension = true,
				FileName = "Render_AO.exr",
				OverwritePrompt = true,
				InitialDirectory = Directory.Exists(RenderFilesDirectoryStore.DirectoryPath)
					? RenderFilesDirectoryStore.DirectoryPath
					: Path.GetDirectoryName(postManifestPath)
			};
			if (dialog.ShowDialog(this) != true)
				return;
			try
			{
				// The same self-copy guard as for lighting layers; ArgumentException is also
				// caught, as Path.GetFullPath can raise it for an invalid path.
				if (!string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(postCache.AmbientOcclusion), StringComparison.OrdinalIgnoreCase))
					File.Copy(postCache.AmbientOcclusion, dialog.FileName, true);
				PostProcessStatus.Text = "Saved full-strength AO layer: " + dialog.FileName;
			}
			catch (Exception x) when (x is IOException or UnauthorizedAccessException or ArgumentException)
			{
				PostProcessStatus.Text = "Unable to export AO: " + x.Message;
			}
		}

		private void PostClippingChanged(object sender, RoutedEventArgs e)
		{
			if (loadingPostControls || postSettings == null)
				return;
			postSettings.ShowClipping = postClipping.IsChecked.GetValueOrDefault();
			QueuePostProcessing(true, true);
		}

		/// <summary>
		/// The JSON round trip produces a separate settings object, so later edits never change
		/// postCache.Defaults. The copy is then constrained to what the cache supports before the
		/// controls are reloaded.
		/// </summary>
		private void RestorePostDefaults()
		{
			if (postCache == null)
				return;
			postSettings = JsonSerializer.Deserialize<BlenderPostProcessSettings>(JsonSerializer.Serialize(postCache.Defaults))!;
			ConstrainPostSettingsToCache(postSettings);
			LoadPostControls();
		}

		private void UpdatePostProcessPanel()
		{
			UpdateCaptureExport();
			// A null cache collapses the column to zero width and hides the scroller.
			PostProcessColumn.Width = new GridLength(postCache == null ? 0 : PostProcessPanelWidth);
			PostProcessScroller.IsVisible = postCache != null;
			bool flattened = postCache?.FlattenedImage == true;
			// Despite its name, this flag is true only for a flattened cache that still keeps
			// effect layers; the notice text and section visibility depend on it.
			bool editableCache = flattened && postCache!.FlattenedEffectLayers;
			postCacheNotice.Text = editableCache
				? "Denoising, exposure, and tone mapping are baked into Base Render. Base Render, AO, ground mirror, and ground shadows can be inspected independently; HDR export remains unavailable."
				: "Display-image adjustments. Denoising, exposure, tone mapping, and the background are baked in. This older cache has no separate AO, ground, or background layers, and HDR export is unavailable.";
			postCacheNotice.IsVisible = flattened;
			postAmbientOcclusionSection.IsVisible = !flattened || editableCache;
			postGroundSection.IsVisible = !flattened || editableCache;
			postBackgroundSection.IsVisible = !flattened || editableCache;
			// HDR and background export need an unflattened cache, so they are hidden for both
			// kinds of flattened cache.
			postExportBackground.IsVisible = !flattened;
			postExportHdr.IsVisible = !flattened;
			postExportDescription.IsVisible = !flattened;
			RefreshRendererPassControls();
		}

		private void LoadPostControls()
		{
			// While this flag is set, every change handler in this window returns early, so
			// setting control values does not write back or queue processing. The finally block
			// clears the flag even if loading throws.
			loadingPostControls = true;
			try
			{
				postSettings!.NormalizeLayerToggles();
				foreach (var entry in postSliders)
				{
					// Reads each slider's value by reflection; the unboxing cast requires the
					// property to be a non-null double.
					double value = (double)typeof(BlenderPostProcessSettings).GetProperty(entry.Key)!.GetValue(postSettings)!;
					entry.Value.Value = value;
				}
				// A name not in the list gives index -1, which clears the selection. The AgX look
				// is only editable while the first view, "Agx", is selected.
				postView.SelectedIndex = Array.IndexOf(new[] { "Agx", "KhronosPbrNeutral", "Aces20", "Aces13", "Standard" }, postSettings.ViewTransform);
				postLook.SelectedIndex = Array.IndexOf(new[] { "None", "VeryLowContrast", "LowContrast", "MediumLowContrast", "MediumHighContrast", "HighContrast", "VeryHighContrast" }, postSettings.AgxLook);
				postLook.IsEnabled = postView.SelectedIndex == 0;
				postBaseRender.IsChecked = postSettings.BaseRenderEnabled;
				postDiffuse.IsChecked = postSettings.DiffuseEnabled;
				postSpecular.IsChecked = postSettings.SpecularEnabled;
				UpdatePostLightingControls();
				postVisibleEdges.IsChecked = postSettings.VisibleEdgesEnabled;
				postShadedEdges.IsChecked = postSettings.ShadedEdgesEnabled;
				postShadedVertices.IsChecked = postSettings.ShadedVerticesEnabled;
				postHiddenEdges.IsChecked = postSettings.HiddenEdgesEnabled;
				postSilhouettes.IsChecked = postSettings.SilhouettesEnabled;
				postCrossHatch.IsChecked = postSettings.CrossHatchEnabled;
				LoadPostEdgeGlowControls();
				UpdatePostEdgeLayerControls();
				postAmbientOcclusion.IsChecked = postSettings.AmbientOcclusionEnabled;
				postGroundReflections.IsChecked = postSettings.GroundReflectionsEnabled;
				postGroundShadows.IsChecked = postSettings.GroundShadowsEnabled;
				UpdatePostBaseRenderControl();
				UpdatePostAmbientOcclusionControls();
				UpdatePostGroundControls();
				postBackground.SelectedIndex = postSettings.BackgroundMode;
				postClipping.IsChecked = postSettings.ShowClipping;
				UpdatePostBackgroundButtons();
				// This re-evaluates postLook and also disables both combos when the cache is
				// flattened, overriding the assignment above.
				UpdatePostProcessCapabilities();
				RefreshRendererPassControls();
			}
			finally
			{
				loadingPostControls = false;
			}
		}

		/// <summary>
		/// Does nothing unless both cache and settings exist. Cache and settings are deep-copied
		/// through JSON so the two windows never share these objects; the manifest path string is
		/// shared as is.
		/// </summary>
		private void CopyPostProcessingTo(WpfRenderResultWindow copy)
		{
			if (postCache == null || postSettings == null)
				return;
			copy.postCache = JsonSerializer.Deserialize<BlenderPostProcessCache>(JsonSerializer.Serialize(postCache))!;
			copy.postSettings = JsonSerializer.Deserialize<BlenderPostProcessSettings>(JsonSerializer.Serialize(postSettings))!;
			copy.postManifestPath = postManifestPath;
			// The session is reset and the panel laid out before controls load, so
			// LoadPostControls sees the copied cache.
			copy.ResetPostProcessSession();
			copy.UpdatePostProcessPanel();
			copy.LoadPostControls();
			copy.postExportBackground.IsChecked = postExportBackground.IsChecked;
			copy.captureExportPreset.SelectedValue = captureExportPreset.SelectedValue;
			copy.UpdateCaptureExport();
			// A new list is built so the two histograms do not share one point collection; the
			// rendered image source itself is shared.
			copy.postHistogram.Points = new List<Point>(postHistogram.Points);
			copy.postClippingText.Text = postClippingText.Text;
			copy.RenderImage.Source = RenderImage.Source;
			// The dirty flag is cleared because the image, histogram and clipping text were all
			// taken from this window.
			copy.postDirty = false;
			copy.UpdatePostProcessAvailability();
		}

		/// <summary>
		/// Edge glow is switched off without glow depth data. Unflattened or missing caches stop
		/// there. Flattened caches always get the Standard view and no look, and those without
		/// effect layers also lose AO, ground and background (mode 0).
		/// </summary>
		private void ConstrainPostSettingsToCache(BlenderPostProcessSettings? settings)
		{
			if (settings == null)
				return;
			settings.NormalizeLayerToggles();
			if (!HasPostEdgeGlowDepth)
				settings.EdgeGlowEnabled = false;
			if (postCache?.FlattenedImage != true)
				return;
			settings.ViewTransform = "Standard";
			settings.AgxLook = "None";
			if (!postCache.FlattenedEffectLayers)
			{
				settings.AmbientOcclusionEnabled = false;
				settings.GroundEnabled = false;
				settings.GroundShadowsEnabled = false;
				settings.GroundReflectionsEnabled = false;
				settings.BackgroundMode = 0;
			}
		}

		/// <summary>
		/// A null tooltip clears any earlier one; the look stays editable only with an unflattened
		/// cache and the first view selected.
		/// </summary>
		private void UpdatePostProcessCapabilities()
		{
			bool flattened = postCache?.FlattenedImage == true;
			postView.IsEnabled = !flattened;
			ToolTip.SetTip(postView, flattened ? "Tone mapping is already baked into this display image." : null);
			postLook.IsEnabled = !flattened && postView.SelectedIndex == 0;
			ToolTip.SetTip(postLook, flattened ? "The AgX look is already baked into this display image." : null);
		}
	}
}
