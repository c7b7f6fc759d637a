/*
 * Turns the render settings window's controls into a validated BlenderRenderSettings, and manages
 * render and post-process presets stored in the open document. Slider handlers refresh their
 * labels, and colour buttons update shared colour fields that later feed the capture.
 * TryCaptureSettings is the central path. It validates each input in turn, stopping at the first
 * failure. It gathers primitive options through TryCapturePrimitiveOptions and builds the final
 * object, filling fields that have no control from the current Settings. Saving a preset and
 * closing the dialog both go through it. Most handlers do nothing until the initialized flag is
 * set, and preset selection also waits while loadingPresets is true.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI;

public partial class WpfBlenderRenderSettingsWindow : ApplicationWindow
{
    /// <summary>
    /// Strength is formatted with "0%", which multiplies by 100, so 0.35 shows "35%". Distance is
    /// already a percent, so "%" is appended literally: 2.5 shows "2.5%".
    /// </summary>
    private void UpdateContactOcclusionText()
    {
        ContactOcclusionStrengthText.Text = ContactOcclusionStrengthSlider.Value.ToString("0%", System.Globalization.CultureInfo.InvariantCulture);
        ContactOcclusionDistanceText.Text = ContactOcclusionDistanceSlider.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// The initialized guard stops label updates while the window is still being set up.
    /// </summary>
    private void GroundReflectivitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (initialized)
            UpdateReflectivityText();
    }

    /// <summary>
    /// The "0%" format scales the 0..1 slider value, so 0.4 shows "40%".
    /// </summary>
    private void UpdateReflectivityText() =>
        GroundReflectivityText.Text = GroundReflectivitySlider.Value.ToString("0%", System.Globalization.CultureInfo.InvariantCulture);

    private void ExposureSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (initialized)
            UpdateExposureText();
    }

    /// <summary>
    /// The exposure value is already a percent (125 shows "125%"). Unlike the other labels, it uses
    /// the current culture.
    /// </summary>
    private void UpdateExposureText() => ExposurePercentText.Text = ExposureSlider.Value.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "%";

    /// <summary>
    /// The path box changes only when the picker returns Ok, so cancelling keeps the old path.
    /// Whether the file exists is checked later, in TryCaptureSettings.
    /// </summary>
    private void BrowseBackgroundButton_Click(object sender, RoutedEventArgs e)
    {
        CommonOpenFileDialog dialog = new(null)
        {
            IsFolderPicker = false,
            Title = "Choose a render background image"
        };
        dialog.Filters.Add(new CommonFileDialogFilter("Image Files", "*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"));
        if (dialog.ShowDialog(null) == CommonFileDialogResult.Ok)
            BackgroundImageTextBox.Text = dialog.FileName;
    }

    private void ChooseBackgroundColorButton_Click(object sender, RoutedEventArgs e)
    {
        // Background mode index 3 makes this button edit the gradient's top colour. Any other mode
        // edits the solid background colour. The gradient's bottom colour has its own button.
        bool gradientTop = BackgroundModeComboBox.SelectedIndex == 3;
        if (TryChooseColor(gradientTop ? gradientTopColor : backgroundColor, out var selected))
        {
            if (gradientTop)
                gradientTopColor = selected;
            else
                backgroundColor = selected;
            UpdateColorSwatches();
        }
    }

    private void PrimitiveAppearance_Changed(object? sender, RoutedEventArgs e)
    {
        if (initialized)
            UpdatePrimitiveAppearanceControls();
    }

    private void UpdatePrimitiveAppearanceControls()
    {
        // A custom colour is in use unless the checkbox is definitely checked, so an unchecked or
        // indeterminate box both enable the colour button.
        bool customLineColor = UseVertexDisplayColorCheckBox.IsChecked != true;
        ChooseVertexColorButton.IsEnabled = customLineColor;
        VertexColorSwatch.Background = new SolidColorBrush(vertexColor);
        // When display colours are used, the swatch is dimmed to 30% opacity but still shows the
        // stored colour, so that colour returns if the option is turned off.
        VertexColorSwatch.Opacity = customLineColor ? 1d : .3d;
        ToolTip.SetTip(VertexColorSwatch,
            customLineColor ? vertexColor.ToString() : "Uses each vertex's display color");
    }

    private void ChooseVertexColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (TryChooseColor(vertexColor, out Color selected))
        {
            vertexColor = selected;
            UpdatePrimitiveAppearanceControls();
        }
    }

    /// <summary>
    /// The RGB values always come from the current line appearance, and UseDisplayColor is always
    /// true. Only the material type is read from the combo box, and it falls back to Color when the
    /// selected value is not an IwMaterialType.
    /// </summary>
    private static RenderPrimitiveAppearance CaptureLineAppearance(
        RenderPrimitiveAppearance current,
        ComboBox materialType) =>
        new()
        {
            UseDisplayColor = true,
            Red = current.Red,
            Green = current.Green,
            Blue = current.Blue,
            MaterialType = materialType.SelectedValue is IwMaterialType material
                ? material : IwMaterialType.Color
        };

    /// <summary>
    /// Byte channels are mapped to the 0..1 range: 128 becomes 128/255 ≈ 0.502. The material type
    /// is always Color.
    /// </summary>
    private static RenderPrimitiveAppearance CaptureVertexAppearance(
        CheckBox useDisplayColor,
        Color color) =>
        new()
        {
            UseDisplayColor = useDisplayColor.IsChecked == true,
            Red = color.R / 255d,
            Green = color.G / 255d,
            Blue = color.B / 255d,
            MaterialType = IwMaterialType.Color
        };

    private void ChooseGradientBottomColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (TryChooseColor(gradientBottomColor, out var selected))
        {
            gradientBottomColor = selected;
            UpdateColorSwatches();
        }
    }

    /// <summary>
    /// Exchanges the two gradient colours through temporaries and then redraws the swatches. The
    /// background mode is left as it is.
    /// </summary>
    private void SwapGradientColorsButton_Click(object sender, RoutedEventArgs e)
    {
        Color top = gradientBottomColor;
        Color bottom = gradientTopColor;
        gradientTopColor = top;
        gradientBottomColor = bottom;
        UpdateColorSwatches();
    }

    /// <summary>
    /// Only RGB goes into the system colour dialog, and the result is built with FromRgb, so any
    /// alpha is dropped and the result is opaque. On cancel, the initial colour is returned with
    /// false, so callers can leave their state untouched.
    /// </summary>
    private static bool TryChooseColor(Color initialColor, out Color selectedColor)
    {
        using ColorDialogExtension dialog = new(0, 0, null)
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb(initialColor.R, initialColor.G, initialColor.B)
        };
        if (dialog.ShowDialog(null) == Teltazo.AvaloniaUI.DialogResult.OK)
        {
            selectedColor = Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
            return true;
        }

        selectedColor = initialColor;
        return false;
    }

    private void BlenderPresetComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection events that fire during setup or while the preset lists are reloading are
        // ignored, as are non-string selections.
        if (!initialized || loadingPresets ||
            BlenderPresetComboBox.SelectedItem is not string name)
            return;
        // If the preset cannot be read, the remembered preset name and all controls stay
        // unchanged. Only the status text reports the failure.
        if (!DocumentRenderPresetStore.TryGetBlenderRenderPreset(
            Global.OpenContext, name, out BlenderRenderSettings settings))
        {
            PresetStatusText.Text = "The selected render preset could not be read.";
            return;
        }

        // The name is recorded before the controls are reloaded from the stored settings.
        selectedBlenderPresetName = name;
        LoadSettingsIntoControls(settings);
        PresetStatusText.Text = "Loaded render preset: " + name;
    }

    private void PostProcessPresetComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!initialized || loadingPresets)
            return;
        string name = PostProcessPresetComboBox.SelectedItem as string;
        // An empty selection or the defaults entry clears both the name and the JSON. The next
        // capture then stores empty strings for both.
        if (string.IsNullOrWhiteSpace(name) ||
            name == RenderDefaultsPostProcessPreset)
        {
            selectedPostProcessPresetName = string.Empty;
            selectedPostProcessSettingsJson = string.Empty;
            PresetStatusText.Text = "Post-process defaults will be derived from the render settings.";
            return;
        }

        // The JSON is kept as read, without being parsed here. TryCaptureSettings copies it into
        // the settings object.
        if (DocumentRenderPresetStore.TryGetPostProcessPresetJson(
            Global.OpenContext, name, out string json))
        {
            selectedPostProcessPresetName = name;
            selectedPostProcessSettingsJson = json;
            PresetStatusText.Text = "Selected post-process preset: " + name;
        }
        else
            PresetStatusText.Text = "The selected post-process preset could not be read.";
    }

    private void SaveBlenderPresetButton_Click(object sender, RoutedEventArgs e)
    {
        // The name is taken from the editable combo box text and trimmed, so a name made only of
        // spaces is treated as empty.
        string name = BlenderPresetComboBox.Text?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            DisplayValidationError("Enter a name for the render preset.");
            BlenderPresetComboBox.Focus();
            return;
        }

        // When capture fails, it has already shown its own message and focused the bad field.
        if (!TryCaptureSettings(out BlenderRenderSettings settings))
            return;
        try
        {
            // The store may throw ArgumentException or JsonException, which are shown as
            // validation errors. Any other exception propagates. Settings and the selected name
            // change only after the save succeeds.
            DocumentRenderPresetStore.SaveBlenderRenderPreset(Global.OpenContext, name, settings);
            selectedBlenderPresetName = name;
            Settings = settings;
            RefreshPresetLists();
            // The text is set after the lists refresh so the combo box still shows the saved name.
            BlenderPresetComboBox.Text = name;
            PresetStatusText.Text = "Saved render preset in the current document: " + name;
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException)
        {
            DisplayValidationError(exception.Message);
        }
    }

    private void ExportSelectedBlenderPresetButton_Click(object sender, RoutedEventArgs e)
    {
        // The lookup uses the typed text, not SelectedItem, so the text must match a stored preset
        // name.
        string name = BlenderPresetComboBox.Text?.Trim() ?? string.Empty;
        if (!DocumentRenderPresetStore.TryGetBlenderRenderPreset(
            Global.OpenContext, name, out BlenderRenderSettings settings))
        {
            DisplayValidationError("Choose a saved render preset to export.");
            return;
        }

        // The status text changes only when the exporter reports success.
        if (RenderPresetFileExporter.Export(this, "BlenderRenderSettings",
            [(name, settings)], MakePresetFileName(name, "Blender")))
            PresetStatusText.Text = "Exported render preset: " + name;
    }

    private void ExportAllBlenderPresetsButton_Click(object sender, RoutedEventArgs e)
    {
        // Every stored preset goes to one file, even when the count is zero.
        var presets = DocumentRenderPresetStore.GetBlenderRenderPresets(Global.OpenContext);
        if (RenderPresetFileExporter.Export(this, "BlenderRenderSettings",
            presets, "BlenderRenderPresets.pspreset.json"))
            PresetStatusText.Text = $"Exported {presets.Count} render preset(s).";
    }

    /// <summary>
    /// Every character that is invalid in a file name becomes '_'. For example, "Studio/Top" with
    /// suffix "Blender" gives "Studio_Top.Blender.pspreset.json".
    /// </summary>
    private static string MakePresetFileName(string name, string suffix)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string safe = new(name.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        return safe + "." + suffix + ".pspreset.json";
    }

    /// <summary>
    /// Save and Render Now differ only in the RenderRequested flag.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e) => CompleteDialog(false);
    private void RenderNowButton_Click(object sender, RoutedEventArgs e) => CompleteDialog(true);

    /// <summary>
    /// Settings is replaced before the remote preferences are saved. If that save fails, the dialog
    /// stays open but keeps the new Settings. DialogResult is set last, only after both steps
    /// succeed.
    /// </summary>
    private void CompleteDialog(bool renderRequested)
    {
        if (!TryCaptureSettings(out BlenderRenderSettings settings))
            return;
        Settings = settings;
        if (!SaveRemotePreferences())
            return;
        RenderRequested = renderRequested;
        DialogResult = true;
    }

    /// <summary>
    /// Inputs are checked in a fixed order. At the first failure, the method shows a message,
    /// focuses that control and returns false with settings null.
    /// </summary>
    private bool TryCaptureSettings(out BlenderRenderSettings settings)
    {
        settings = null;
        if (RenderEngineComboBox.SelectedItem is not BlenderRenderEngineInfo engine)
        {
            RenderEngineStatusText.Text = "No render engine is available. Install Blender and click Refresh.";
            return false;
        }
        // Width and height must be whole numbers from 64 to 16384 inclusive. 63 fails the range
        // check, and 1920.5 fails TryGetWholeNumber.
        if (!TryGetWholeNumber(WidthTextBox, out int width) || width < 64 || width > 16384)
        {
            DisplayValidationError("Image width must be between 64 and 16384 pixels.");
            WidthTextBox.Focus();
            return false;
        }
        if (!TryGetWholeNumber(HeightTextBox, out int height) || height < 64 || height > 16384)
        {
            DisplayValidationError("Image height must be between 64 and 16384 pixels.");
            HeightTextBox.Focus();
            return false;
        }

        // An empty box, NaN or infinity, or a value outside 0..100 is rejected. Both 0 and 100 are
        // allowed.
        if (HdriDiffusePercentileTextBox.Value is not { } diffusePercentile ||
            !double.IsFinite(diffusePercentile) || diffusePercentile < 0d || diffusePercentile > 100d)
        {
            DisplayValidationError("HDRI cutoff must be a percentile from 0 to 100, such as 90, 99, or 99.9.");
            HdriDiffusePercentileTextBox.Focus();
            return false;
        }

        // The combo index is clamped into the enum's count and cast directly, so no selection (-1)
        // becomes 0.
        BlenderBackgroundMode background = (BlenderBackgroundMode)Math.Clamp(
            BackgroundModeComboBox.SelectedIndex, 0, Enum.GetValues<BlenderBackgroundMode>().Length - 1);
        string backgroundPath = BackgroundImageTextBox.Text?.Trim() ?? string.Empty;
        // Ambient-occlusion-only applies only when Cycles lighting is supported. When it is on, an
        // image background does not need an existing file.
        bool ambientOcclusionOnly = SupportsCyclesLighting() &&
            AmbientOcclusionOnlyCheckBox.IsChecked == true;
        if (!ambientOcclusionOnly && background == BlenderBackgroundMode.Image &&
            !File.Exists(backgroundPath))
        {
            DisplayValidationError("Choose an existing background image file.");
            BackgroundImageTextBox.Focus();
            return false;
        }

        if (!TryCapturePrimitiveOptions(out RenderPrimitiveOptions primitiveOptions))
            return false;
        // With tubes off, the previous radius is kept without validation. Either way, the radius
        // is also used as the cross-hatch radius.
        double tubeRadius = Settings.LineTubeRadius;
        if (RenderLinesAsTubesCheckBox.IsChecked == true)
        {
            if (LineTubeRadiusTextBox.Value is not { } tubeValue ||
                !double.IsFinite(tubeValue) || tubeValue <= 0d)
            {
                DisplayValidationError("Line tube radius must be a positive finite number in model units.");
                LineTubeRadiusTextBox.Focus();
                return false;
            }
            tubeRadius = tubeValue;
        }
        primitiveOptions.CrossHatchRadius = tubeRadius;
        // The sphere radius is read and validated only when spheres are on and the vertex size
        // space is Model. Otherwise the previous value is kept.
        double sphereRadius = Settings.VertexSphereRadius;
        if (RenderVerticesAsSpheresCheckBox.IsChecked == true &&
            primitiveOptions.VertexSizeSpace == RenderPrimitiveSizeSpace.Model)
        {
            if (VertexSphereRadiusTextBox.Value is not { } sphereValue ||
                !double.IsFinite(sphereValue) || sphereValue <= 0d)
            {
                DisplayValidationError("Vertex sphere radius must be a positive finite number in model units.");
                VertexSphereRadiusTextBox.Focus();
                return false;
            }
            sphereRadius = sphereValue;
        }

        // The ground settings are a validated copy, so the stored Settings object is not changed.
        // Enabling the ground without an anchor resets it to the scene.
        ViewportHdriGroundSettings ground = Settings.ViewportHdriGround
            .ValidatedCopy();
        ground.Enabled = ProjectHdriGroundCheckBox.IsChecked == true;
        if (ground.Enabled && ground.Anchor == null)
            ground.ResetToScene();

        // HDRI background, view transform and AgX look come straight from Settings, since no
        // control sets them here. An empty zoom box gives 100. Device index 0, -1 or any unknown
        // index gives "CUDA". Diffuse bounces are clamped to 0..12. The ground plane is enabled
        // only when object-only reflections are supported.
        settings = new BlenderRenderSettings
        {
            AmbientOcclusionSamplesPercent = LayerSamplesPercent(
                AmbientOcclusionSamplesComboBox.SelectedIndex),
            GroundShadowSamplesPercent = LayerSamplesPercent(
                GroundShadowSamplesComboBox.SelectedIndex),
            GroundReflectionSamplesPercent = LayerSamplesPercent(
                GroundReflectionSamplesComboBox.SelectedIndex),
            ViewportHdriGround = ground,
            HdriBackgroundZoomPercent = (double)(HdriBackgroundZoomBox.Value ?? 100m),
            ViewportHdriBackground = Settings.ViewportHdriBackground,
            PrimitiveOptions = primitiveOptions,
            RenderLinesAsTubes = RenderLinesAsTubesCheckBox.IsChecked == true,
            LineTubeRadius = tubeRadius,
            LineAppearance = CaptureLineAppearance(Settings.LineAppearance, LineMaterialTypeComboBox),
            RenderVerticesAsSpheres = RenderVerticesAsSpheresCheckBox.IsChecked == true,
            VertexSphereRadius = sphereRadius,
            VertexAppearance = CaptureVertexAppearance(UseVertexDisplayColorCheckBox, vertexColor),
            CyclesDirectDevice = DirectCyclesDeviceComboBox.SelectedIndex switch
            {
                1 => "OPTIX",
                2 => "CPU",
                3 => "METAL",
                _ => "CUDA"
            },
            RenderEngineId = (RenderEngineComboBox.SelectedItem as BlenderRenderEngineInfo)?.Id
                ?? "CYCLES_DIRECT",
            CapturePreset = CapturePresetComboBox.SelectedValue is RenderCapturePreset presetValue
                ? presetValue : RenderCapturePreset.Basic,
            Quality = QualityComboBox.SelectedValue is BlenderRenderQuality quality
                ? quality : BlenderRenderQuality.High,
            ResolutionMode = (BlenderResolutionMode)Math.Clamp(ResolutionComboBox.SelectedIndex, 0,
                Enum.GetValues<BlenderResolutionMode>().Length - 1),
            Width = width,
            Height = height,
            BackgroundMode = background,
            BackgroundImagePath = backgroundPath,
            BackgroundRed = backgroundColor.R / 255d,
            BackgroundGreen = backgroundColor.G / 255d,
            BackgroundBlue = backgroundColor.B / 255d,
            GradientTopRed = gradientTopColor.R / 255d,
            GradientTopGreen = gradientTopColor.G / 255d,
            GradientTopBlue = gradientTopColor.B / 255d,
            GradientBottomRed = gradientBottomColor.R / 255d,
            GradientBottomGreen = gradientBottomColor.G / 255d,
            GradientBottomBlue = gradientBottomColor.B / 255d,
            ExposurePercent = ExposureSlider.Value,
            HdriDiffusePercentile = diffusePercentile,
            CyclesDiffuseBounces = Math.Clamp(DiffuseBouncesComboBox.SelectedIndex, 0, 12),
            ContactOcclusionEnabled = ContactOcclusionCheckBox.IsChecked == true,
            AmbientOcclusionOnly = ambientOcclusionOnly,
            ContactOcclusionStrength = ContactOcclusionStrengthSlider.Value,
            ContactOcclusionDistancePercent = ContactOcclusionDistanceSlider.Value,
            ViewTransform = Settings.ViewTransform,
            AgxLook = Settings.AgxLook,
            PostProcessPresetName = selectedPostProcessPresetName,
            PostProcessSettingsJson = selectedPostProcessSettingsJson,
            OpenEachRenderInNewWindow = OpenEachRenderInNewWindowCheckBox.IsChecked == true,
            GroundPlaneEnabled = SupportsObjectOnlyReflections() &&
                GroundPlaneCheckBox.IsChecked == true,
            GroundReflectivity = GroundReflectivitySlider.Value
        };
        // The object is returned only after its own ValidatedCopy.
        settings = settings.ValidatedCopy();
        return true;
    }

    /// <summary>
    /// This is the inverse of LayerSamplesPercent. A value of 25 and any unlisted percent both map
    /// to index 0.
    /// </summary>
    private static int LayerSamplesIndex(int percent) => percent switch
    {
        50 => 1,
        0 => 2,
        100 => 3,
        _ => 0
    };

    /// <summary>
    /// Index 0, -1 and any unlisted index all give 25 percent. For example, index 2 gives 0
    /// percent.
    /// </summary>
    private static int LayerSamplesPercent(int index) => index switch
    {
        1 => 50,
        2 => 0,
        3 => 100,
        _ => 25
    };

    /// <summary>
    /// These handlers have no initialized guard. The null check in UpdatePrimitiveSizeControls
    /// covers events raised before the controls exist.
    /// </summary>
    private void PrimitiveSize_Changed(object? sender, SelectionChangedEventArgs e) => UpdatePrimitiveSizeControls();
    private void PrimitiveEnable_Changed(object? sender, RoutedEventArgs e) => UpdatePrimitiveSizeControls();

    private void UpdatePrimitiveSizeControls()
    {
        if (LineTubeRadiusTextBox == null || VertexSphereRadiusTextBox == null)
            return;
        LineTubeRadiusTextBox.IsEnabled = RenderLinesAsTubesCheckBox.IsChecked == true;
        // The sphere radius box is disabled for size-space index 1, which matches
        // TryCaptureSettings reading a radius only in Model space.
        VertexSphereRadiusTextBox.IsEnabled = RenderVerticesAsSpheresCheckBox.IsChecked == true &&
            VertexSizeSpaceComboBox.SelectedIndex != 1;
    }

    private bool TryCapturePrimitiveOptions(out RenderPrimitiveOptions options)
    {
        // Starts from a validated copy of the saved options, then forces several fields to fixed
        // values whatever was stored.
        options = Settings.PrimitiveOptions.ValidatedCopy();

        options.EdgeSizeSpace = RenderPrimitiveSizeSpace.Model;
        options.EdgeOpacity = 1d;
        options.SeparateEdgeLayers = false;
        // Math.Max turns no selection (-1) into the first size space.
        options.VertexSizeSpace = (RenderPrimitiveSizeSpace)Math.Max(
            0, VertexSizeSpaceComboBox.SelectedIndex);
        // The crease angle and hidden overlay opacity are read only when lines render as tubes.
        // Otherwise the copied values stay.
        if (RenderLinesAsTubesCheckBox.IsChecked == true)
        {
            // An unchecked crease box leaves the minimum angle at 0, so no edges are filtered by
            // angle.
            double creaseAngle = 0d;
            if (CreaseEdgesCheckBox.IsChecked == true &&
                !TryReadInclusiveDoubleRange(CreaseEdgeAngleTextBox, 0d, 180d,
                    "Crease edge angle", out creaseAngle))
            {
                return false;
            }
            if (!TryReadInclusiveDoubleRange(HiddenEdgeOpacityTextBox, 0d, 100d,
                "Hidden overlay opacity", out double hiddenPercent))
            {
                return false;
            }

            options.MinimumEdgeAngle = creaseAngle;
            options.MaximumEdgeAngle = 180d;
            // The percent becomes a fraction, so 35 gives 0.35.
            options.HiddenEdgeOpacity = hiddenPercent / 100d;
        }
        options.VertexDiameterPixels = 4d;
        options.SharpOnly = false;
        options.SelectedEdgesOnly = false;
        options.SelectedVerticesOnly = false;
        // No hidden-edge selection (-1) becomes the first mode.
        options.HiddenEdgeMode = (RenderHiddenEdgeMode)Math.Max(
            0, HiddenEdgeModeComboBox.SelectedIndex);
        return true;
    }

    /// <summary>
    /// Rejects an empty box, NaN or infinity, fractions and values outside the int range. 1920.0
    /// gives 1920, while 1920.5 gives false.
    /// </summary>
    private static bool TryGetWholeNumber(IWpfParsedNumberBox box, out int value)
    {
        value = 0;
        if (box.Value is not { } numeric || !double.IsFinite(numeric) ||
            numeric != Math.Truncate(numeric) ||
            numeric is < int.MinValue or > int.MaxValue)
        {
            return false;
        }

        value = (int)numeric;
        return true;
    }

    private void DisplayValidationError(string message)
    {
        // Shows a modal warning owned by this window, with only an OK button.
        MessageBox.Show(this, message, "Render Settings",
            MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, 520);
    }
}
