/*
 * Loads render settings into this window's controls and keeps the dependent controls in step with
 * the chosen render engine, background mode, ground plane and ambient-occlusion options.
 * LoadSettingsIntoControls clears the shared initialized flag while it fills the controls, so
 * change handlers skip their work, then runs each Update method once itself. Engine choices come
 * from Blender discovery or from RenderEngineChoices.Fallback; both paths go through
 * ApplyRenderEngineChoices, which sets updatingRenderEngineChoices so automatic fallback
 * selections do not overwrite requestedRenderEngineId. Most Update methods read engine support
 * from the selected combo item together with IsDirectCycles and luxCoreMode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfBlenderRenderSettingsWindow : ApplicationWindow
    {
        private void LoadSettingsIntoControls(BlenderRenderSettings settings)
        {
            // The caller's initialized value is saved so this method also works when it runs
            // before the window has finished initializing, and the finally block restores that
            // value even if filling a control throws.
            bool previousInitialized = initialized;
            // With initialized false, the SelectionChanged and Changed handlers below return at
            // once, so each control assignment does not trigger its partial refresh; the full
            // refresh runs once after the finally block.
            initialized = false;

            try
            {
                // Settings is replaced with the result of ValidatedCopy, and the engine and device
                // corrections below change that object rather than the settings argument.
                Settings = settings.ValidatedCopy();
                // When headless engines are not offered, a stored LuxCore headless id or
                // CYCLES_DIRECT could not be selected, so it is replaced with CYCLES before the
                // engine list is built.
                if (!includeHeadless
                    && (Teltazo.VPGATopLevelObjects.BlenderRenderSettings.IsLuxCoreHeadlessEngine(this.Settings.RenderEngineId)
                    || this.Settings.RenderEngineId == "CYCLES_DIRECT"))
                {
                    this.Settings.RenderEngineId = "CYCLES";
                }
                // This records the id as requestedRenderEngineId and rebuilds the engine choices,
                // so a later discovery result can still try to select it.
                SelectRenderEngine(Settings.RenderEngineId);
                if (OperatingSystem.IsMacOS())
                {
                    // On macOS a stored CUDA or OPTIX device is switched to CPU before the device
                    // index is chosen.
                    if (Settings.CyclesDirectDevice is "CUDA" or "OPTIX")
                    {
                        Settings.CyclesDirectDevice = "CPU";
                    }
                    if (DirectCyclesDeviceComboBox.Items[0] is ComboBoxItem cpu)
                    {
                        cpu.IsEnabled = false;
                    }
                }
                // Device names map to fixed combo positions: "OPTIX" gives 1, "CPU" 2, "METAL" 3,
                // and "CUDA" or any other string falls to index 0.
                DirectCyclesDeviceComboBox.SelectedIndex = Settings.CyclesDirectDevice switch
                {
                    "OPTIX" => 1,
                    "CPU" => 2,
                    "METAL" => 3,
                    _ => 0
                };
                QualityComboBox.SelectedValue = Settings.Quality;
                // Each layer's sample percentage is turned into a combo index by
                // LayerSamplesIndex.
                AmbientOcclusionSamplesComboBox.SelectedIndex = LayerSamplesIndex(Settings.AmbientOcclusionSamplesPercent);
                GroundShadowSamplesComboBox.SelectedIndex = LayerSamplesIndex(Settings.GroundShadowSamplesPercent);
                GroundReflectionSamplesComboBox.SelectedIndex = LayerSamplesIndex(Settings.GroundReflectionSamplesPercent);
                CapturePresetComboBox.SelectedValue = Settings.CapturePreset;
                WidthTextBox.Value = Settings.Width;
                HeightTextBox.Value = Settings.Height;
                // The viewport resolution labels are computed from Settings, so they show pixel
                // sizes for the settings just loaded.
                UpdateViewportResolutionLabels();
                // Enum values are cast straight to indices, so the combo item order has to match
                // the BlenderResolutionMode order; the background mode below relies on the same
                // rule.
                ResolutionComboBox.SelectedIndex = (int)Settings.ResolutionMode;
                BackgroundModeComboBox.SelectedIndex = (int)Settings.BackgroundMode;
                // The stored zoom is a double and the zoom box takes a decimal, so it is converted
                // here.
                HdriBackgroundZoomBox.Value = (decimal)Settings.HdriBackgroundZoomPercent;
                BackgroundImageTextBox.Text = Settings.BackgroundImagePath;
                // The three colors are kept in fields, not in controls; UpdateColorSwatches paints
                // them after the finally block.
                backgroundColor = ToColor(Settings.BackgroundRed, Settings.BackgroundGreen, Settings.BackgroundBlue);
                gradientTopColor = ToColor(Settings.GradientTopRed, Settings.GradientTopGreen, Settings.GradientTopBlue);
                gradientBottomColor = ToColor(Settings.GradientBottomRed, Settings.GradientBottomGreen, Settings.GradientBottomBlue);
                ExposureSlider.Value = Settings.ExposurePercent;
                HdriDiffusePercentileTextBox.Value = Settings.HdriDiffusePercentile;
                // The bounce count is used directly as the combo index, so item n has to stand for
                // n bounces.
                DiffuseBouncesComboBox.SelectedIndex = Settings.CyclesDiffuseBounces;
                ContactOcclusionCheckBox.IsChecked = Settings.ContactOcclusionEnabled;
                AmbientOcclusionOnlyCheckBox.IsChecked = Settings.AmbientOcclusionOnly;
                ContactOcclusionStrengthSlider.Value = Settings.ContactOcclusionStrength;
                ContactOcclusionDistanceSlider.Value = Settings.ContactOcclusionDistancePercent;
                OpenEachRenderInNewWindowCheckBox.IsChecked = Settings.OpenEachRenderInNewWindow;
                GroundPlaneCheckBox.IsChecked = Settings.GroundPlaneEnabled;
                ProjectHdriGroundCheckBox.IsChecked = Settings.ViewportHdriGround.Enabled;
                RenderLinesAsTubesCheckBox.IsChecked = Settings.RenderLinesAsTubes;
                RenderPrimitiveOptions primitives = Settings.PrimitiveOptions;
                VertexSizeSpaceComboBox.SelectedIndex = (int)primitives.VertexSizeSpace;
                // A minimum edge angle of zero or less means crease edges are off.
                CreaseEdgesCheckBox.IsChecked = primitives.MinimumEdgeAngle > 0.0;
                // When creasing is off the angle box still shows 2.0, so ticking the check box
                // later starts from that angle rather than from 0.
                CreaseEdgeAngleTextBox.Value = primitives.MinimumEdgeAngle > 0.0 ? primitives.MinimumEdgeAngle : 2.0;
                HiddenEdgeModeComboBox.SelectedIndex = (int)primitives.HiddenEdgeMode;
                // Opacity is stored as a fraction and shown as a percentage, so a stored 0.25
                // appears as 25.
                HiddenEdgeOpacityTextBox.Value = primitives.HiddenEdgeOpacity * 100.0;
                LineTubeRadiusTextBox.Value = Settings.LineTubeRadius;
                RenderVerticesAsSpheresCheckBox.IsChecked = Settings.RenderVerticesAsSpheres;
                VertexSphereRadiusTextBox.Value = Settings.VertexSphereRadius;
                LineMaterialTypeComboBox.SelectedValue = Settings.LineAppearance.MaterialType;
                UseVertexDisplayColorCheckBox.IsChecked = Settings.VertexAppearance.UseDisplayColor;
                vertexColor = ToColor(
                    Settings.VertexAppearance.Red,
                    Settings.VertexAppearance.Green,
                    Settings.VertexAppearance.Blue);
                GroundReflectivitySlider.Value = Settings.GroundReflectivity;
                // The stored preset name and JSON are put in fields first; SelectPostProcessPreset
                // then matches the name against the list and may replace both or clear them.
                selectedPostProcessPresetName = Settings.PostProcessPresetName;
                selectedPostProcessSettingsJson = Settings.PostProcessSettingsJson;
                SelectPostProcessPreset();
            }
            finally
            {
                initialized = previousInitialized;
            }

            // These refreshes run after initialized is restored, so enabled states, visibility,
            // texts and tooltips reflect the loaded values whatever the handlers skipped above.
            UpdateResolutionControls();
            UpdatePrimitiveSizeControls();
            UpdateColorSwatches();
            UpdatePrimitiveAppearanceControls();
            UpdateBackgroundControls();
            UpdateGroundControls();
            UpdateReflectivityText();
            UpdateExposureText();
            UpdateHdriControls();
            UpdateCyclesLightingControls();
            UpdateContactOcclusionText();
            UpdateCaptureControls();
        }

        private void UpdateCaptureControls()
        {
            if (ProductionCaptureItem is null)
            {
                return;
            }

            // The engine comes from the combo selection and falls back to the stored Settings id;
            // if Settings is also null, null is passed to SupportsProductionCapture.
            string? engineId = (RenderEngineComboBox.SelectedItem as BlenderRenderEngineInfo)?.Id
                ?? Settings?.RenderEngineId;
            ProductionCaptureItem.IsEnabled = BlenderRenderSettings.SupportsProductionCapture(engineId);
            if (!ProductionCaptureItem.IsEnabled
                && CapturePresetComboBox.SelectedValue is RenderCapturePreset selectedPreset
                && selectedPreset == RenderCapturePreset.Production)
            {
                CapturePresetComboBox.SelectedValue = RenderCapturePreset.Production;
            }
        }

        private void RefreshPresetLists()
        {
            // loadingPresets stays true while the lists are rebuilt and is cleared in the finally
            // block even if a store call throws.
            loadingPresets = true;
            try
            {
                PlatformContext? context = Global.OpenContext;
                // With no open context the preset group is disabled, but the store is still
                // queried with the null context.
                PresetGroupBox.IsEnabled = context is not null;
                IReadOnlyList<string> blenderPresets = DocumentRenderPresetStore.GetBlenderRenderPresetNames(context);
                BlenderPresetComboBox.ItemsSource = blenderPresets;
                // Replacing ItemsSource can change the displayed text, so the remembered Blender
                // preset name is written back afterwards.
                BlenderPresetComboBox.Text = selectedBlenderPresetName;

                // The render-defaults entry is always first, at index 0, which
                // SelectPostProcessPreset uses as its fallback selection.
                List<string> postProcessPresets = new() { RenderDefaultsPostProcessPreset };
                postProcessPresets.AddRange(DocumentRenderPresetStore.GetPostProcessPresetNames(context));
                PostProcessPresetComboBox.ItemsSource = postProcessPresets;
                SelectPostProcessPreset();
            }
            finally
            {
                loadingPresets = false;
            }
        }

        private void SelectPostProcessPreset()
        {
            if (PostProcessPresetComboBox is null || PostProcessPresetComboBox.ItemsSource is null)
            {
                return;
            }

            // A blank name skips matching and falls through to the defaults entry.
            if (!string.IsNullOrWhiteSpace(selectedPostProcessPresetName))
            {
                // Matching ignores case under the current culture, so a stored "studio" finds a
                // listed "Studio".
                string? match = PostProcessPresetComboBox.Items.Cast<string>()
                    .FirstOrDefault(name => string.Equals(name, selectedPostProcessPresetName, StringComparison.CurrentCultureIgnoreCase));
                if (match is not null)
                {
                    // The name and JSON are replaced only when the store returns JSON for the
                    // match; otherwise the stored name and JSON stay as they were, though the item
                    // is still selected.
                    if (DocumentRenderPresetStore.TryGetPostProcessPresetJson(Global.OpenContext, match, out string json))
                    {
                        // Taking the name from the list makes its stored casing match the list
                        // entry.
                        selectedPostProcessPresetName = match;
                        selectedPostProcessSettingsJson = json;
                    }
                    PostProcessPresetComboBox.SelectedItem = match;
                    return;
                }
            }

            // With no name or no match, both fields are cleared and the defaults entry at index 0
            // is selected.
            selectedPostProcessPresetName = string.Empty;
            selectedPostProcessSettingsJson = string.Empty;
            PostProcessPresetComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// The handler is async void, so an exception from RefreshRenderEnginesAsync is not
        /// returned to the caller.
        /// </summary>
        private async void Window_Loaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await RefreshRenderEnginesAsync();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The closed flag is set and pending engine discovery is cancelled through its
            // cancellation source before base closing runs.
            closed = true;
            renderEngineDiscoveryCancellation?.Cancel();
            base.OnClosed(e);
        }

        private async void RefreshRenderEnginesButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await RefreshRenderEnginesAsync();
        }


        private void ApplyDiscoveredRenderEngines(BlenderRenderEngineDiscoveryResult result)
        {
            // A null result, a null engine list or an empty list throws instead of showing an
            // empty engine combo.
            if (result?.Engines is null || result.Engines.Count == 0)
            {
                throw new InvalidOperationException("Blender did not report any registered render engines.");
            }

            // Discovered engines are merged with the engines that need no discovery, following
            // includeHeadless.
            IReadOnlyList<BlenderRenderEngineInfo> engines = RenderEngineChoices.Combine(result.Engines, includeHeadless);
            // This is true only when the requested id is in the merged list; otherwise a fallback
            // engine may be selected.
            bool requestedAvailable = ApplyRenderEngineChoices(engines, requestedRenderEngineId);
            BlenderRenderEngineInfo? selected = RenderEngineComboBox.SelectedItem as BlenderRenderEngineInfo;
            // There are three messages: the requested engine exists; nothing could be selected; or
            // a substitute was chosen. The count is of the engines Blender reported, not of the
            // merged list.
            RenderEngineStatusText.Text = requestedAvailable
                ? $"{result.BlenderVersion} reported {result.Engines.Count} available render engine(s)."
                : selected is null
                    ? "No compatible Blender render engines are available. Install Blender and click Refresh."
                    : $"{result.BlenderVersion} does not provide {requestedRenderEngineId}; {selected.DisplayName} was selected instead.";
            // The tooltip shows the path of the Blender executable that answered the discovery.
            ToolTip.SetTip(RenderEngineStatusText, result.BlenderFilePath);
        }

        private void ApplyRenderEngineDiscoveryFailure(Exception error)
        {
            // After a discovery failure the fallback list is used, so engines that need no Blender
            // can still be selected.
            ApplyRenderEngineChoices(RenderEngineChoices.Fallback(includeHeadless), requestedRenderEngineId);
            // The message differs with includeHeadless and ends with the exception's own message.
            RenderEngineStatusText.Text = "Blender render engines are unavailable. " + (includeHeadless ? "Cycles Render Engine and LuxCore Render Engine do not require Blender discovery. " : "Install Blender and click Refresh to enable rendering. ") + error.Message;
            // The tooltip is cleared because no Blender path is known after a failure.
            ToolTip.SetTip(RenderEngineStatusText, null);
        }

        private bool ApplyRenderEngineChoices(IReadOnlyList<BlenderRenderEngineInfo> engines, string engineId)
        {
            // While this flag is set, RenderEngineComboBox_SelectionChanged leaves
            // requestedRenderEngineId alone, so a fallback pick made here does not replace the
            // user's request.
            updatingRenderEngineChoices = true;
            try
            {
                RenderEngineComboBox.ItemsSource = engines;
                // Ids are compared ordinally ignoring case, so "cycles" finds "CYCLES".
                var requested = engines.FirstOrDefault(engine => string.Equals(engine.Id, engineId, StringComparison.OrdinalIgnoreCase));
                bool available = requested is not null;
                // When the requested id is missing, the preferred fallback is CYCLES_DIRECT if
                // headless engines are offered and CYCLES if not; for example a missing
                // "BLENDER_WORKBENCH" with includeHeadless selects CYCLES_DIRECT and the method
                // returns false.
                requested ??= engines.FirstOrDefault(engine => string.Equals(engine.Id, includeHeadless ? "CYCLES_DIRECT" : "CYCLES", StringComparison.OrdinalIgnoreCase));
                // If neither id exists the first engine is used, and an empty list leaves the
                // selection null.
                RenderEngineComboBox.SelectedItem = requested ?? engines.FirstOrDefault();
                UpdateRenderEngineAvailability();
                return available;
            }
            finally
            {
                updatingRenderEngineChoices = false;
            }
        }

        /// <summary>
        /// With no engine selected, the engine combo, Save and Render Now are all disabled
        /// together.
        /// </summary>
        private void UpdateRenderEngineAvailability()
        {
            bool available = RenderEngineComboBox.SelectedItem is BlenderRenderEngineInfo;
            RenderEngineComboBox.IsEnabled = available;
            SaveButton.IsEnabled = available;
            RenderNowButton.IsEnabled = available;
        }

        private void SelectRenderEngine(string engineId)
        {
            requestedRenderEngineId = engineId;
            // The current list is reused when it is a list of engine infos; before anything has
            // been assigned, the fallback list is used instead.
            IReadOnlyList<BlenderRenderEngineInfo> engines = RenderEngineComboBox.ItemsSource as IReadOnlyList<BlenderRenderEngineInfo>
                ?? RenderEngineChoices.Fallback(includeHeadless);
            ApplyRenderEngineChoices(engines, engineId);
        }



        /// <summary>
        /// Each channel is clamped to 0..1, scaled to 255 and rounded, so 0.5 gives 127.5, which
        /// rounds to 128, while 1.2 gives 255 and -0.1 gives 0.
        /// </summary>
        private static Color ToColor(double red, double green, double blue)
        {
            return Color.FromRgb(
                (byte)Math.Round(Math.Clamp(red, 0d, 1d) * 255d),
                (byte)Math.Round(Math.Clamp(green, 0d, 1d) * 255d),
                (byte)Math.Round(Math.Clamp(blue, 0d, 1d) * 255d));
        }

        private void ResolutionComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (initialized)
            {
                UpdateResolutionControls();
            }
        }

        private void UpdateViewportResolutionLabels()
        {
            // Each viewport-based item gets its label followed by the pixel size that mode would
            // produce with the current settings.
            UpdateViewportResolutionLabel(ViewportQuarterResolutionItem, BlenderResolutionMode.ViewportQuarter, "Vulkan viewport ×¼");
            UpdateViewportResolutionLabel(ViewportThirdResolutionItem, BlenderResolutionMode.ViewportThird, "Vulkan viewport ×⅓");
            UpdateViewportResolutionLabel(ViewportHalfResolutionItem, BlenderResolutionMode.ViewportHalf, "Vulkan viewport ×½");
            UpdateViewportResolutionLabel(ViewportResolutionItem, BlenderResolutionMode.Viewport, "Vulkan viewport");
            UpdateViewportResolutionLabel(Viewport2xResolutionItem, BlenderResolutionMode.Viewport2x, "Vulkan viewport ×2");
            UpdateViewportResolutionLabel(Viewport3xResolutionItem, BlenderResolutionMode.Viewport3x, "Vulkan viewport ×3");
            UpdateViewportResolutionLabel(Viewport4xResolutionItem, BlenderResolutionMode.Viewport4x, "Vulkan viewport ×4");
        }

        private void UpdateViewportResolutionLabel(ComboBoxItem item, BlenderResolutionMode mode, string label)
        {
            // The mode is changed on the object returned by ValidatedCopy, so
            // Settings.ResolutionMode itself is not changed by building the labels.
            BlenderRenderSettings copy = Settings.ValidatedCopy();
            copy.ResolutionMode = mode;
            (int width, int height) = copy.GetResolvedResolution();
            // Invariant culture keeps the numbers free of culture-specific grouping characters.
            item.Content = label + " — " + width.ToString(CultureInfo.InvariantCulture)
                + " × " + height.ToString(CultureInfo.InvariantCulture);
        }

        private void UpdateResolutionControls()
        {
            // The index is clamped into the enum's range, so -1 with no selection becomes the
            // first mode and an index past the end becomes the last mode.
            BlenderResolutionMode mode = (BlenderResolutionMode)Math.Clamp(
                ResolutionComboBox.SelectedIndex,
                0,
                Enum.GetValues<BlenderResolutionMode>().Length - 1);
            // Only Custom shows the editable width and height.
            bool custom = mode == BlenderResolutionMode.Custom;
            CustomSizeLabel.IsVisible = custom;
            CustomSizePanel.IsVisible = custom;
            // For every other mode the boxes are overwritten with the resolved size, so they show
            // the size that mode will render; in Custom mode the user's values are left alone.
            if (!custom)
            {
                BlenderRenderSettings copy = Settings.ValidatedCopy();
                copy.ResolutionMode = mode;
                (int width, int height) = copy.GetResolvedResolution();
                WidthTextBox.Value = width;
                HeightTextBox.Value = height;
            }
        }

        private void UpdateColorSwatches()
        {
            // Index 3 is the gradient mode, in which the main swatch shows the gradient's top
            // color instead of the solid background color.
            bool gradient = BackgroundModeComboBox.SelectedIndex == 3;
            BackgroundColorSwatch.Background = new SolidColorBrush(gradient ? gradientTopColor : backgroundColor);
            // The bottom swatch and the preview are refreshed in every mode, even when their
            // panels are hidden.
            GradientBottomColorSwatch.Background = new SolidColorBrush(gradientBottomColor);
            GradientPreviewSwatch.Background = BlenderBackgroundBrush.CreateVerticalGradient(
                gradientTopColor,
                gradientBottomColor);
        }

        private void BackgroundModeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (initialized)
            {
                UpdateBackgroundControls();
            }
        }

        private void UpdateBackgroundControls()
        {
            // Indices are 0 HDRI, 1 image, 2 solid color and 3 gradient. This zoom state is
            // replaced by UpdateGroundControls, called at the end of this method.
            HdriBackgroundZoomBox.IsEnabled = BackgroundModeComboBox.SelectedIndex == 0;
            bool image = BackgroundModeComboBox.SelectedIndex == 1;
            bool gradient = BackgroundModeComboBox.SelectedIndex == 3;
            // Gradient counts as a solid mode here because its top color uses the same swatch and
            // button.
            bool solid = BackgroundModeComboBox.SelectedIndex == 2 || gradient;
            BackgroundImageTextBox.IsEnabled = image;
            BrowseBackgroundButton.IsEnabled = image;
            BackgroundColorSwatch.IsEnabled = solid;
            ChooseBackgroundColorButton.IsEnabled = solid;
            BackgroundColorLabel.Content = gradient ? "Top color:" : "Color:";
            GradientBottomPanel.IsVisible = gradient;
            GradientPreviewPanel.IsVisible = gradient;
            // Both calls are needed because the swatch colors and the HDRI ground options depend
            // on the background mode.
            UpdateColorSwatches();
            UpdateGroundControls();
        }

        private void GroundPlaneCheckBox_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (initialized)
            {
                UpdateGroundControls();
            }
        }

        private void UpdateGroundControls()
        {
            // The device choice is shown only for native direct Cycles.
            DirectCyclesDevicePanel.IsVisible = IsDirectCycles;
            bool enabled = GroundPlaneCheckBox.IsChecked == true;
            bool supportsReflections = SupportsObjectOnlyReflections();
            // AO-only counts only when the engine supports Cycles lighting, so a checked box left
            // over from a Cycles session has no effect on other engines.
            bool ambientOcclusionOnly = SupportsCyclesLighting() && AmbientOcclusionOnlyCheckBox.IsChecked == true;
            // HDRI ground projection needs the HDRI background (index 0) and is unavailable in
            // AO-only previews.
            ProjectHdriGroundCheckBox.IsEnabled = !ambientOcclusionOnly && BackgroundModeComboBox.SelectedIndex == 0;
            // Zoom is editable only while projection is possible but not checked.
            HdriBackgroundZoomBox.IsEnabled = ProjectHdriGroundCheckBox.IsEnabled && ProjectHdriGroundCheckBox.IsChecked != true;
            GroundPlaneCheckBox.IsEnabled = supportsReflections;
            // Ground shadow samples apply only to direct Cycles and LuxCore mode; reflection
            // samples additionally need AO-only to be off.
            GroundShadowSamplesComboBox.IsEnabled = enabled && (IsDirectCycles || luxCoreMode);
            GroundReflectionSamplesComboBox.IsEnabled = enabled && !ambientOcclusionOnly && (IsDirectCycles || luxCoreMode);
            // The reflectivity slider and its text need the ground plane, reflection support and
            // AO-only off, so their enabled states always match.
            GroundReflectivitySlider.IsEnabled = enabled && supportsReflections && !ambientOcclusionOnly;
            GroundReflectivityText.IsEnabled = enabled && supportsReflections && !ambientOcclusionOnly;
            ToolTip.SetTip(GroundPlaneCheckBox,
                ambientOcclusionOnly
                    ? IsDirectCycles
                        ? "AO-only preview: white model with geometric occlusion. Optional ground shadows stay separate; reflections are disabled."
                        : "AO-only preview: include a white ground surface to inspect contact occlusion. Reflections are disabled."
                    : supportsReflections
                        ? "The ground is invisible. It catches shadows and reflects objects, not the HDRI. It does not add light to the model."
                        : "Ground shadows and object reflections require Cycles, LuxCore, or EEVEE.");
        }

        private bool SupportsObjectOnlyReflections()
        {
            string engineId = (RenderEngineComboBox.SelectedItem as BlenderRenderEngineInfo)?.Id
                ?? string.Empty;
            // Engine ids are compared ordinally and case-sensitively here; StartsWith lets every
            // id beginning with BLENDER_EEVEE count.
            return IsDirectCycles
                || luxCoreMode
                || engineId == "CYCLES"
                || engineId == "LUXCORE"
                || engineId.StartsWith("BLENDER_EEVEE");
        }

        private void RenderEngineComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Capture controls are updated before the initialized check, so the production item
            // follows the engine even while settings are loading.
            UpdateCaptureControls();
            if (!initialized) { return; }
            // Only selections made outside ApplyRenderEngineChoices change the requested engine.
            if (!updatingRenderEngineChoices && RenderEngineComboBox.SelectedItem is BlenderRenderEngineInfo selected)
            {
                requestedRenderEngineId = selected.Id;
            }
            UpdateGroundControls();
            UpdateHdriControls();
            UpdateCyclesLightingControls();
            // The status text distinguishes three cases: direct Cycles, LuxCore mode, or an engine
            // that runs inside Blender.
            RenderEngineStatusText.Text = IsDirectCycles
                ? "Native Cycles with separate AO, shadows and object reflections on the selected device. Blender is not required and turntable rendering is supported."
                : luxCoreMode
                    ? "LuxCore Render Engine uses the bundled renderer; Blender is not required."
                    : "The selected engine runs inside Blender. Refresh checks installed engines.";
        }

        private void UpdateHdriControls()
        {
            // && binds tighter than ||, so this reads (supports reflections and not LuxCore mode)
            // or direct Cycles; in LuxCore mode the percentile is disabled unless direct Cycles is
            // also true.
            bool physical = SupportsObjectOnlyReflections() && !luxCoreMode || IsDirectCycles;
            HdriDiffusePercentileLabel.IsEnabled = physical;
            HdriDiffusePercentileTextBox.IsEnabled = physical;
        }

        private bool SupportsCyclesLighting()
        {
            string engineId = (RenderEngineComboBox.SelectedItem as BlenderRenderEngineInfo)?.Id
                ?? string.Empty;
            // Only direct Cycles or the CYCLES id, ignoring case, counts as Cycles lighting; EEVEE
            // and LUXCORE do not.
            return IsDirectCycles || string.Equals(
                engineId,
                "CYCLES",
                StringComparison.OrdinalIgnoreCase);
        }

        private bool SupportsContactOcclusion()
        {
            string engineId = (RenderEngineComboBox.SelectedItem as BlenderRenderEngineInfo)?.Id ?? string.Empty;
            // Contact occlusion is broader than Cycles lighting: it also accepts LuxCore mode and
            // the LUXCORE engine id.
            return IsDirectCycles || luxCoreMode
                || string.Equals(engineId, "CYCLES", StringComparison.OrdinalIgnoreCase)
                || string.Equals(engineId, "LUXCORE", StringComparison.OrdinalIgnoreCase);
        }

        private void ContactOcclusionCheckBox_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (initialized)
            {
                UpdateCyclesLightingControls();
            }
        }

        private void UpdateCyclesLightingControls()
        {
            bool cycles = SupportsCyclesLighting();
            bool contactOcclusion = SupportsContactOcclusion();
            // This is equal to contactOcclusion, so the distance controls below follow the same
            // rule as contact support.
            bool backendAmbientOcclusion = contactOcclusion;
            // AO-only is honored only with Cycles lighting, matching the check in
            // UpdateGroundControls.
            bool aoOnly = cycles && AmbientOcclusionOnlyCheckBox.IsChecked == true;
            // Local AO controls are active when contact occlusion is supported and checked, or
            // whenever AO-only is on, even if the contact box is off.
            bool localAo = (contactOcclusion && ContactOcclusionCheckBox.IsChecked == true) || aoOnly;
            AmbientOcclusionOnlyCheckBox.IsEnabled = cycles;
            // AO-only disables both diffuse bounces and the contact check box, because the preview
            // has no lighting.
            DiffuseBouncesComboBox.IsEnabled = (cycles || IsDirectCycles) && !aoOnly;
            ContactOcclusionCheckBox.IsEnabled = contactOcclusion && !aoOnly;
            // AO sample counts can be chosen only for direct Cycles and LuxCore mode.
            AmbientOcclusionSamplesComboBox.IsEnabled = localAo && (IsDirectCycles || luxCoreMode);
            ContactOcclusionStrengthLabel.IsEnabled = localAo;
            ContactOcclusionStrengthSlider.IsEnabled = localAo;
            ContactOcclusionStrengthText.IsEnabled = localAo;
            ContactOcclusionDistanceLabel.IsEnabled = backendAmbientOcclusion && localAo;
            ContactOcclusionDistanceSlider.IsEnabled = backendAmbientOcclusion && localAo;
            ContactOcclusionDistanceText.IsEnabled = backendAmbientOcclusion && localAo;
            ToolTip.SetTip(ContactOcclusionDistanceSlider, backendAmbientOcclusion
                ? "Maximum contact distance as a percentage of the visible model's bounding-box diagonal"
                : "Contact occlusion requires Cycles or LuxCore.");
            // The middle case, contact support without Cycles lighting and outside LuxCore mode,
            // is the Blender LUXCORE engine, for which a separate Cycles pass measures the
            // occlusion.
            ToolTip.SetTip(ContactOcclusionCheckBox,
                aoOnly
                    ? "AO-only preview shows occlusion on white, without lighting or material colors. Strength can be adjusted afterward in Render Result; distance requires a new render. Uncheck this option to return to the normal render."
                    : contactOcclusion && !cycles && !luxCoreMode
                        ? "LuxCore renders the image; a separate Cycles pass measures Ambient Occlusion. Adjust its strength or turn it off afterward in Render Result. Distance is relative to model size and requires a new render."
                        : backendAmbientOcclusion
                            ? "Ambient Occlusion is saved as a separate layer. Adjust its strength or turn it off afterward in Render Result. Distance is relative to model size and requires a new render."
                            : "Diffuse-bounce and Ambient Occlusion controls require Cycles or LuxCore; the AO-only diagnostic is Cycles-only.");
        }

        private void AmbientOcclusionOnlyCheckBox_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!initialized)
            {
                return;
            }
            // Ground controls are refreshed as well because AO-only changes which ground options
            // are available.
            UpdateCyclesLightingControls();
            UpdateGroundControls();
        }

        private void ContactOcclusionStrengthSlider_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // During loading the text is not updated here; LoadSettingsIntoControls calls
            // UpdateContactOcclusionText itself once all values are set.
            if (initialized)
            {
                UpdateContactOcclusionText();
            }
        }

        private void ContactOcclusionDistanceSlider_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The distance slider shares the same text refresh as strength, and it is also skipped
            // while initialized is false.
            if (initialized)
            {
                UpdateContactOcclusionText();
            }
        }
    }
}
