/*
 * Builds the post-processing side panel of the render result window. It adds preset controls,
 * render-layer toggles, lighting, tone, color, ambient-occlusion, ground, background and histogram
 * sections, and export buttons to PostProcessControls. Most combo and slider changes write into
 * postSettings and call QueuePostProcessing, and the combo handlers ignore changes while
 * loadingPostControls is set or postSettings is null. A 175 ms DispatcherTimer stops itself on its
 * first tick and then awaits ApplyPostProcessingAsync, so each start of the timer produces a
 * single delayed run. InitializePostEdgeGlow and InitializeCaptureExport add their own sections at
 * fixed points in the build order.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI;

public partial class WpfRenderResultWindow
{
    private void InitializePostProcessing()
    {
        postProcessTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(175)
        };
        // The timer is stopped before the await, so it cannot tick again while
        // ApplyPostProcessingAsync is still running; without the Stop it would fire every 175 ms
        // indefinitely.
        postProcessTimer.Tick += async (_, _) =>
        {
            postProcessTimer.Stop();
            await ApplyPostProcessingAsync();
        };

        postCacheNotice = new TextBlock
        {
            Text = "Display-image adjustments. Denoising, exposure, tone mapping, and the background are already baked into this result.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(6, 4, 6, 8),
            Opacity = 0.8,
            IsVisible = false
        };
        // Added before any section, so the hidden notice comes first among PostProcessControls'
        // children and can be shown above everything else.
        PostProcessControls.Children.Add(postCacheNotice);

        var presetSection = PostSection("Named presets");
        presetSection.Children.Add(new TextBlock
        {
            Text = "Choose an existing preset, or type a name for the current settings.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            Margin = new(0, 0, 0, 4)
        });
        postPreset = new ComboBox
        {
            IsEditable = true,
            Margin = new(0, 0, 0, 5)
        };
        // Subscribed before RefreshPostPresetList(null) runs below, so any selection change that
        // refresh makes also reaches PostPresetSelectionChanged.
        postPreset.SelectionChanged += PostPresetSelectionChanged;
        presetSection.Children.Add(postPreset);

        var presetButtons = new WrapPanel();
        var save = new Button
        {
            Content = "Save Named",
            MinWidth = 92,
            Margin = new(0, 2, 5, 3)
        };
        save.Click += SavePostPreset;
        presetButtons.Children.Add(save);

        var export = new Button
        {
            Content = "Export Selected...",
            MinWidth = 118,
            Margin = new(0, 2, 5, 3)
        };
        export.Click += ExportSelectedPostPreset;
        presetButtons.Children.Add(export);

        var exportAll = new Button
        {
            Content = "Export All...",
            MinWidth = 92,
            Margin = new(0, 2, 5, 3)
        };
        exportAll.Click += ExportAllPostPresets;
        presetButtons.Children.Add(exportAll);
        presetSection.Children.Add(presetButtons);

        postPresetStatus = new TextBlock
        {
            Text = "Named presets are stored in the current document.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            Margin = new(0, 3, 0, 0)
        };
        presetSection.Children.Add(postPresetStatus);
        RefreshPostPresetList(null);

        var layers = PostSection("Render layers");
        // Each toggle is added to the layers section and kept in a field. The five edge-style
        // toggles share PostEdgeLayersChanged, while base render, ambient occlusion, ground mirror
        // and ground shadows each have their own handler.
        postBaseRender = PostLayerToggle(
            layers,
            "Base Render",
            PostBaseRenderChanged);
        postVisibleEdges = PostLayerToggle(
            layers,
            "Visible Edges",
            PostEdgeLayersChanged);
        postShadedEdges = PostLayerToggle(
            layers,
            "Edges (shaded)",
            PostEdgeLayersChanged);
        postShadedVertices = PostLayerToggle(
            layers,
            "Vertices (shaded)",
            PostEdgeLayersChanged);
        postHiddenEdges = PostLayerToggle(
            layers,
            "Hidden Edges",
            PostEdgeLayersChanged);
        postSilhouettes = PostLayerToggle(
            layers,
            "Silhouettes",
            PostEdgeLayersChanged);
        postCrossHatch = PostLayerToggle(
            layers,
            "Crosshatch",
            PostEdgeLayersChanged);
        postAmbientOcclusion = PostLayerToggle(
            layers,
            "Ambient Occlusion",
            PostAmbientOcclusionChanged);
        postGroundReflections = PostLayerToggle(
            layers,
            "Ground Mirror",
            PostGroundReflectionsChanged);
        postGroundShadows = PostLayerToggle(
            layers,
            "Ground Shadows",
            PostGroundShadowsChanged);
        // This overload also returns the section through an out field, and the panel is left empty
        // here for renderer pass controls filled elsewhere.
        postRenderPassPanel = PostSection(
            "Renderer passes",
            out postRenderPassSection);
        var lighting = PostSection(
            "Diffuse and specular lighting",
            expanded: false);
        postDiffuse = PostLayerToggle(
            lighting,
            "Diffuse",
            PostLightingChanged);
        // The slider goes into its own StackPanel held in a field, so the strength control can be
        // reached as a group apart from the Diffuse toggle above it.
        postDiffuseStrength = new StackPanel();
        lighting.Children.Add(postDiffuseStrength);
        // The key is a literal string rather than nameof, and the range runs from 0 to 300 in
        // steps of 1.
        AddPostSlider(
            postDiffuseStrength,
            "Diffuse strength (%)",
            "DiffuseStrengthPercent",
            0,
            300,
            1);
        postSpecular = PostLayerToggle(
            lighting,
            "Specular / Highlights",
            PostLightingChanged);
        postSpecularStrength = new StackPanel();
        lighting.Children.Add(postSpecularStrength);
        AddPostSlider(
            postSpecularStrength,
            "Specular strength (%)",
            "SpecularStrengthPercent",
            0,
            300,
            1);
        postExportDiffuse = new Button
        {
            Content = "Save Diffuse layer (.exr)...",
            Margin = new(0, 3, 0, 3)
        };
        postExportSpecular = new Button
        {
            Content = "Save Specular / Highlights layer (.exr)...",
            Margin = new(0, 3, 0, 3)
        };
        // postCache is read when the button is clicked, not when it is built. A null cache passes
        // null to ExportLightingLayer.
        postExportDiffuse.Click += (_, _) =>
            ExportLightingLayer(postCache?.Diffuse, "Diffuse");
        postExportSpecular.Click += (_, _) =>
            ExportLightingLayer(postCache?.Specular, "Specular");
        lighting.Children.Add(postExportDiffuse);
        lighting.Children.Add(postExportSpecular);

        var tone = PostSection("Exposure and tone mapping", expanded: false);
        // Exposure spans -32 to +8 stops in 0.05 steps. The key comes from nameof, so renaming the
        // settings property updates it too.
        AddPostSlider(tone, "Exposure (stops)", nameof(BlenderPostProcessSettings.Exposure), -32, 8, 0.05);
        postView = PostCombo(tone, "View transform",
            "AgX", "Khronos PBR Neutral", "ACES 2.0", "ACES 1.3",
            "Standard (no tone mapping)");
        postView.SelectionChanged += (_, _) =>
        {
            // This guard keeps programmatic loading of the controls from writing back into the
            // settings or queuing processing.
            if (loadingPostControls || postSettings is null)
            {
                return;
            }

            // Maps the display order to settings identifiers. For example, index 2 gives "Aces20".
            // Index 0, and -1 when nothing is selected, fall to "Agx".
            postSettings.ViewTransform = postView.SelectedIndex switch
            {
                1 => "KhronosPbrNeutral",
                2 => "Aces20",
                3 => "Aces13",
                4 => "Standard",
                _ => "Agx"
            };
            // The look combo is enabled only for AgX at index 0. postLook is assigned further
            // down, but this lambda reads it only when the event fires.
            postLook.IsEnabled = postView.SelectedIndex == 0;
            QueuePostProcessing(true, true);
        };
        postLook = PostCombo(tone, "AgX look",
            "None", "Very Low Contrast", "Low Contrast",
            "Medium Low Contrast", "Medium High Contrast",
            "High Contrast", "Very High Contrast");
        postLook.SelectionChanged += (_, _) =>
        {
            if (loadingPostControls || postSettings is null)
            {
                return;
            }

            // As with the view transform, index 0 and -1 both map to "None". For example, index 4
            // gives "MediumHighContrast".
            postSettings.AgxLook = postLook.SelectedIndex switch
            {
                1 => "VeryLowContrast",
                2 => "LowContrast",
                3 => "MediumLowContrast",
                4 => "MediumHighContrast",
                5 => "HighContrast",
                6 => "VeryHighContrast",
                _ => "None"
            };
            QueuePostProcessing(true, true);
        };
        // Each name is both the slider label and the settings key passed to AddPostSlider, and all
        // five span -100 to 100.
        foreach (string name in new[]
                 { "Highlights", "Whites", "Shadows", "Blacks", "Contrast" })
        {
            AddPostSlider(tone, name, name, -100, 100, 1);
        }

        var color = PostSection("Color and detail", expanded: false);
        foreach (string name in new[]
                 { "Temperature", "Tint", "Vibrance", "Saturation", "Texture",
                     "Clarity", "Dehaze", "Sharpening" })
        {
            // Sharpening starts at 0, giving 0 to 100, while every other color control spans -100
            // to 100.
            AddPostSlider(color, name, name, name == "Sharpening" ? 0 : -100, 100, 1);
        }
        color.Children.Add(new TextBlock
        {
            Text = "Image-space artistic controls; not Adobe Camera Raw equivalents.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7
        });
        // Called at this point so the edge glow section sits between the color section and the
        // ambient-occlusion section.
        InitializePostEdgeGlow();

        var ambientOcclusionSection = PostSection(
            "Ambient occlusion",
            out postAmbientOcclusionSection,
            expanded: false);
        postAmbientOcclusionStrength = new StackPanel();
        ambientOcclusionSection.Children.Add(postAmbientOcclusionStrength);
        // AO strength runs from 0 to 3 in 0.01 steps, inside its own StackPanel held in a field
        // like the lighting strengths.
        AddPostSlider(
            postAmbientOcclusionStrength,
            "AO strength (0–3)",
            nameof(BlenderPostProcessSettings.AmbientOcclusionStrength),
            0,
            3,
            0.01);
        postAmbientOcclusionStatus = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7
        };
        ambientOcclusionSection.Children.Add(postAmbientOcclusionStatus);
        postExportAmbientOcclusion = new Button
        {
            Content = "Save AO layer (.exr)...",
            Margin = new(0, 6, 0, 3)
        };
        postExportAmbientOcclusion.Click += ExportAmbientOcclusion;
        ambientOcclusionSection.Children.Add(postExportAmbientOcclusion);

        var ground = PostSection(
            "Ground effects",
            out postGroundSection,
            expanded: false);
        AddPostSlider(ground, "Shadow strength", nameof(BlenderPostProcessSettings.ShadowStrength), 0, 3, 0.05);
        AddPostSlider(ground, "Reflection strength", nameof(BlenderPostProcessSettings.ReflectionStrength), 0, 1, 0.01);
        AddPostSlider(ground, "Reflection softness", nameof(BlenderPostProcessSettings.ReflectionSoftness), 0, 1, 0.01);
        // The fade's lower bound is 1, so it can never reach 0% of the height.
        AddPostSlider(ground, "Reflection fade (% height)", "ReflectionFadePercent", 1, 100, 1);

        var background = PostSection(
            "Background",
            out postBackgroundSection,
            expanded: false);
        postBackground = PostCombo(background, "Display",
            "Original (including HDRI)",
            "Image",
            "Solid color", "Top-to-bottom gradient",
            "Transparent (PNG alpha)");
        postBackground.SelectionChanged += (_, _) =>
        {
            if (loadingPostControls || postSettings is null)
            {
                return;
            }

            // Math.Max turns a SelectedIndex of -1 (no selection) into 0, the "Original" mode.
            postSettings.BackgroundMode = Math.Max(0, postBackground.SelectedIndex);
            UpdatePostBackgroundButtons();
            QueuePostProcessing(true, true);
        };
        postImageButton = new Button
        {
            Content = "Choose background image...",
            Margin = new(0, 5, 0, 5)
        };
        postImageButton.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool, so cancel and a null result both leave the
            // settings unchanged.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            postSettings!.BackgroundImagePath = dialog.FileName;
            // Setting SelectedIndex can raise the combo's SelectionChanged handler, which writes
            // the same mode 1 and queues processing again.
            postSettings.BackgroundMode = 1;
            postBackground.SelectedIndex = 1;
            QueuePostProcessing(true, true);
        };
        background.Children.Add(postImageButton);
        postTopColor = new Button
        {
            Content = "Choose color / top color...",
            Margin = new(0, 3, 0, 3)
        };
        postBottomColor = new Button
        {
            Content = "Choose bottom color...",
            Margin = new(0, 3, 0, 3)
        };
        // The flag picks the target: false sets the solid or top color, true sets the bottom
        // gradient color.
        postTopColor.Click +=
            (_, _) => ChoosePostColor(false);
        postBottomColor.Click +=
            (_, _) => ChoosePostColor(true);
        background.Children.Add(postTopColor);
        background.Children.Add(postBottomColor);
        background.Children.Add(new TextBlock
        {
            Text = "Changes only the visible backdrop—not HDRI lighting on objects. " +
            "With a flattened render and Base Render off, " +
            "Original uses a neutral white inspection background.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7
        });

        var histogram = PostSection("Histogram and clipping", expanded: false);
        histogram.Children.Add(new Canvas
        {
            Width = 260,
            Height = 54,
            Background = new SolidColorBrush(Color.FromRgb(35, 35, 35)),
            ClipToBounds = true
        });
        // The canvas must stay the last child of the histogram section at this point, because
        // Children[^1] and the cast find it by position to host the polyline.
        postHistogram = new Avalonia.Controls.Shapes.Polyline
        {
            Stroke = Brushes.LightGray,
            StrokeThickness = 1
        };
        ((Canvas)histogram.Children[^1]).Children.Add(postHistogram);
        postClippingText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 4, 0, 4)
        };
        histogram.Children.Add(postClippingText);
        postClipping = new CheckBox
        {
            Content = "Show display clipping (blue / red)"
        };
        // Only a null IsChecked (indeterminate) is filtered out, so both checking and unchecking
        // reach PostClippingChanged.
        postClipping.IsCheckedChanged += (sender, args) =>
        {
            if (postClipping.IsChecked.HasValue)
            {
                PostClippingChanged(sender, args);
            }
        };
        histogram.Children.Add(postClipping);
        var reset = new Button
        {
            Content = "Reset to render settings",
            Margin = new(4, 8, 4, 4)
        };
        // Defaults are restored before processing is queued, so the queued run sees the reset
        // settings.
        reset.Click += (_, _) =>
        {
            RestorePostDefaults();
            QueuePostProcessing(true, true);
        };
        PostProcessControls.Children.Add(reset);

        // The capture-export controls are added before the EXR controls, which keeps them above
        // the EXR options in the panel.
        InitializeCaptureExport();
        postExportBackground = new CheckBox
        {
            Content = "Include clean background EXR",
            IsChecked = true,
            Margin = new(4, 8, 4, 4)
        };
        PostProcessControls.Children.Add(postExportBackground);
        postExportHdr = new Button
        {
            Content = "Save HDR image (.exr)...",
            Margin = new(4, 3, 4, 4)
        };
        // The async lambda returns void to the event, so the click handler does not wait for
        // ExportPostExrAsync to finish.
        postExportHdr.Click += async (_, _) => await ExportPostExrAsync();
        PostProcessControls.Children.Add(postExportHdr);
        postExportDescription = new TextBlock
        {
            Text = "EXR: 32-bit linear Rec.709 before exposure/color grading/tone mapping. Ground/background choices are included. Clipping warnings are never saved in the main image.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(4),
            Opacity = 0.7
        };
        PostProcessControls.Children.Add(postExportDescription);
    }
}
