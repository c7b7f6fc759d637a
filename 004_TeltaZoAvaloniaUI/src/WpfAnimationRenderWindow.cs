/*
 * Collects animation render options for one sequence, turns them into a request, and drives a
 * frame renderer while a separate progress window shows its state. The options are frame rate,
 * range, camera source, engine, effect toggles, layer sample percentages, motion blur and output
 * folder. The constructor builds and wires every control; UpdateCameraSummary and
 * UpdateSettingsSummary recompute their text whenever a related input changes. StartRenderAsync
 * checks all inputs into an AnimationRenderRequest, hides this window and awaits
 * RenderSequenceAsync; for a remote queue it then follows frame collection, and afterwards it may
 * open Make MP4. A non-null renderCancellation marks a running render, and the progress callbacks
 * update completedFrames and outputDirectory. Engine discovery starts after Loaded and is
 * cancelled when the window closes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Brush = Avalonia.Media.IBrush;
using Brushes = Avalonia.Media.Brushes;
using Button = Avalonia.Controls.Button;
using Control = Avalonia.Controls.Control;
using Grid = Avalonia.Controls.Grid;
using Orientation = Avalonia.Layout.Orientation;
using TextBox = Avalonia.Controls.TextBox;
using ToolTip = Avalonia.Controls.ToolTip;

namespace Teltazo.AvaloniaUI;

internal sealed class WpfAnimationRenderWindow : ApplicationWindow
{
    /// <summary>
    /// Context captured at construction. StartRenderAsync refuses to render unless
    /// Global.OpenContext is still this same object, and EditRenderSettings saves into it.
    /// </summary>
    private readonly VPGATopLevelObjects.PlatformContext documentContext;
    private readonly IwAnimationSequence sequence;
    private readonly Action<double> applyObjectPreview;
    private readonly Action restoreObjectPreview;
    /// <summary>
    /// Working settings, not readonly because EditRenderSettings replaces them. The engine combo
    /// writes RenderEngineId into them, and SelectedRenderSettings derives the per-render settings
    /// from them.
    /// </summary>
    private BlenderRenderSettings renderSettings;
    private readonly ComboBox engine;
    private readonly ComboBox cameraSource;
    private readonly ComboBox frameRate;
    private readonly ComboBox rangeMode;
    /// <summary>
    /// Fixed for the window's lifetime; the "From current playhead" range always starts here, even
    /// if the editor's playhead moves later.
    /// </summary>
    private readonly double playheadTime;
    private readonly WpfTimeTextBox playheadDuration;
    private readonly StackPanel playheadRangeRow;
    private readonly TextBox firstFrame;
    private readonly TextBox lastFrame;
    private readonly WpfTimeTextBox startTime;
    private readonly WpfTimeTextBox endTime;
    private readonly StackPanel frameRangeRow;
    private readonly StackPanel timeRangeRow;
    private readonly CheckBox motionBlur;
    private readonly NumericUpDown temporalSamples;
    private readonly CheckBox groundPlane;
    private readonly CheckBox ambientOcclusion;
    private readonly ComboBox aoSamples;
    private readonly ComboBox shadowSamples;
    private readonly ComboBox reflectionSamples;
    private readonly TextBox outputFolder;
    private readonly TextBlock sequenceSummary;
    private readonly TextBlock settingsSummary;
    private readonly TextBlock status;
    private readonly Button render;
    private readonly Button cancel;
    /// <summary>
    /// Cancelled and disposed in OnClosed so a pending engine discovery ends with the window.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource discoveryCancellation =
        new();
    /// <summary>
    /// Non-null only while a render runs. StartRenderAsync, ApplyEngineChoices and OnClosing use it
    /// as the busy flag, and the finally block in StartRenderAsync resets it to null.
    /// </summary>
    private System.Threading.CancellationTokenSource? renderCancellation;
    private TurntableRenderProgressWindow? progressWindow;
    private string? outputDirectory;
    /// <summary>
    /// Written from the renderer's progress callback, the remote collection callback and
    /// RenderSequenceAsync's finally block; the final status text and Animation.json report this
    /// value.
    /// </summary>
    private int completedFrames;
    /// <summary>
    /// Set in OnClosed; async continuations check it before touching controls or reopening the
    /// window.
    /// </summary>
    private bool closed;
    /// <summary>
    /// True once a remote render has been queued and StartRenderAsync is following collection; only
    /// then may application shutdown detach instead of being refused.
    /// </summary>
    private bool remoteHandedOff;
    /// <summary>
    /// True after the progress window detaches; the cancellation then skips CancelCollectionAsync
    /// and the "Stopped" record, and the dialog is not shown again.
    /// </summary>
    private bool remoteDetached;

    /// <summary>
    /// Assigned in RenderSequenceAsync before rendering starts; the progress lambda reads its
    /// OutputDirectory and CompletedFrames on each report.
    /// </summary>
    private AnimationFrameRenderer? frameRenderer;

    /// <summary>
    /// The sequence is required; the preview callbacks are optional and passed straight to the
    /// frame renderer. The playhead time sets the start of the playhead range mode.
    /// </summary>
    internal WpfAnimationRenderWindow(
        IwAnimationSequence sequence,
        Action<double>? applyObjectPreview = null,
        Action? restoreObjectPreview = null,
        double currentPlayheadTime = 0)
    {
        this.sequence = sequence ??
            throw new ArgumentNullException(nameof(sequence));
        // A non-finite playhead (NaN or infinity) becomes 0, and finite values are clamped: a
        // playhead of 12 with a length of 10 gives 10.
        playheadTime = double.IsFinite(currentPlayheadTime)
            ? Math.Clamp(currentPlayheadTime, 0, sequence.Length)
            : 0;
        playheadDuration = new WpfTimeTextBox
        {
            Name = "AnimationRenderPlayheadDuration",
            Width = 130,
            Value = Math.Min(1, Math.Max(0, sequence.Length - playheadTime))
        };
        this.applyObjectPreview = applyObjectPreview;
        this.restoreObjectPreview = restoreObjectPreview;
        Title = "Render Animation";
        Width = 700;
        MinWidth = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Without an open context the constructor throws, so the window never exists without a
        // document to save settings into.
        documentContext = VPGATopLevelObjects.Global.OpenContext ??
            throw new InvalidOperationException(
                "Animation rendering requires an active model context.");
        renderSettings = BlenderRenderSettingsStore.Load(documentContext)
            .ValidatedCopy();
        engine = new ComboBox
        {
            Name = "AnimationRenderEngine",
            MinWidth = 230,
            DisplayMemberBinding = new Avalonia.Data.Binding("DisplayText")
        };
        cameraSource = new ComboBox
        {
            Name = "AnimationRenderCameraSource",
            MinWidth = 280
        };
        frameRate = new ComboBox
        {
            Name = "AnimationRenderFrameRate",
            ItemsSource = new[] { 30, 60 },
            Width = 100
        };
        // The item order is meaningful: UpdateCameraSummary and SelectedRange test SelectedIndex
        // 1, 2 and 3, so reordering these strings changes which range is used.
        rangeMode = new ComboBox
        {
            Name = "AnimationRenderRange",
            ItemsSource = new[]
            {
                "All frames",
                "Frame range",
                "Time range",
                "From current playhead"
            },
            SelectedIndex = 0,
            Width = 210
        };
        firstFrame = new TextBox
        {
            Name = "AnimationRenderFirstFrame",
            Width = 100,
            Text = "1"
        };
        lastFrame = new TextBox { Name = "AnimationRenderLastFrame", Width = 100 };
        startTime = new WpfTimeTextBox
        {
            Name = "AnimationRenderStartTime",
            Width = 130,
            Value = 0
        };
        endTime = new WpfTimeTextBox
        {
            Name = "AnimationRenderEndTime",
            Width = 130
        };
        endTime.Value = sequence.Length;
        // Any sequence rate other than exactly 60 starts the dialog at 30.
        frameRate.SelectedItem = sequence.FramesPerSecond == 60 ? 60 : 30;
        // Set after the frame rate is chosen because FrameCount depends on it; a 2.5 s sequence at
        // 30 fps gives ceil(75) + 1 = 76 as the default last frame.
        lastFrame.Text = FrameCount.ToString(CultureInfo.CurrentCulture);
        ToolTip.SetTip(
            frameRate,
            "Frame rate used to render and play this animation. " +
            "Does not change its duration or keyframe timing.");
        motionBlur = new CheckBox
        {
            Name = "AnimationMotionBlur",
            Content = "Enable motion blur",
            IsChecked = false
        };
        // Stays disabled until motion blur is checked; the handler below keeps IsEnabled in step
        // with the checkbox.
        temporalSamples = new NumericUpDown
        {
            Name = "AnimationMotionBlurSamples",
            Minimum = 1,
            Maximum = 64,
            Increment = 1,
            Value = 8,
            FormatString = "0",
            Width = 90,
            IsEnabled = false
        };
        groundPlane = new CheckBox
        {
            Name = "AnimationRenderGroundPlane",
            Content = "Ground plane"
        };
        ambientOcclusion = new CheckBox
        {
            Name = "AnimationRenderAmbientOcclusion",
            Content = "Ambient Occlusion"
        };
        // The three layer sample combos share one item list, decoded by SamplePercent and
        // SampleIndex.
        aoSamples = SampleChoice("AnimationRenderAoSamples");
        shadowSamples = SampleChoice("AnimationRenderShadowSamples");
        reflectionSamples = SampleChoice("AnimationRenderReflectionSamples");
        outputFolder = new TextBox
        {
            Name = "AnimationRenderOutputFolder",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        sequenceSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        settingsSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        render = new Button { Content = "Render Animation", IsDefault = true };
        cancel = new Button { Content = "Cancel Render", IsEnabled = false };
        // Sample choices are loaded before their SelectionChanged handlers are attached further
        // down, so loading does not trigger summary updates; the summary is built once at the end
        // of the constructor.
        LoadSampleChoices();
        groundPlane.IsChecked = renderSettings.GroundPlaneEnabled;
        // One checkbox stands for both contact occlusion and AO-only rendering, so it starts
        // checked if either is enabled.
        ambientOcclusion.IsChecked =
            renderSettings.ContactOcclusionEnabled ||
            renderSettings.AmbientOcclusionOnly;

        var panel = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "Render the current animation",
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 16
                },
                sequenceSummary,
                Row("Frame rate (fps)", frameRate),
                Row("Render range", rangeMode),
                (frameRangeRow = Row(
                    "First frame",
                    firstFrame,
                    new TextBlock
                    {
                        Text = "Last frame:",
                        Margin = new Thickness(12, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    lastFrame)),
                (timeRangeRow = Row(
                    "Start time",
                    startTime,
                    new TextBlock
                    {
                        Text = "End time:",
                        Margin = new Thickness(12, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    endTime))
            }
        };
        // The caption shows the playhead time frozen at construction, formatted to at most three
        // decimals.
        panel.Children.Add(playheadRangeRow = Row(
            "Duration",
            playheadDuration,
            new TextBlock
            {
                Text = $"from {playheadTime:0.###} sec",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            }));
        panel.Children.Add(Row(
            "Motion blur",
            motionBlur,
            new TextBlock
            {
                Text = "Samples:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 4, 0)
            },
            temporalSamples));
        ToolTip.SetTip(
            motionBlur,
            "Accumulate intermediate camera, object and opacity poses " +
            "into each output PNG. MP4 uses these blurred frames. Uses " +
            "a centered one-frame shutter; render cost increases with " +
            "sample count.");
        ToolTip.SetTip(
            temporalSamples,
            "Shutter samples per output frame (1–64; default 8). More " +
            "samples smooth fast motion but require more rendering. " +
            "Independent of the renderer's pixel samples.");
        // The spinner is enabled only while blur is checked; SelectedTemporalSamples ignores its
        // value otherwise and returns 1.
        motionBlur.IsCheckedChanged += (_, __) =>
            temporalSamples.IsEnabled = motionBlur.IsChecked == true;
        ToolTip.SetTip(
            playheadDuration,
            "Render from the playhead position when this dialog opened, " +
            "for this many seconds. Stops at the animation end. Includes frame " +
            "samples within that interval; zero renders the current " +
            "sampled frame if available.");
        ToolTip.SetTip(
            rangeMode,
            "Render the full animation, an inclusive frame range, or " +
            "frames sampled within an inclusive time interval. Frame 1 " +
            "is at 0 sec. Output files are numbered consecutively for " +
            "MP4 creation.");
        foreach (var control in new TextBox[] { firstFrame, lastFrame })
            ToolTip.SetTip(
                control,
                "Original animation frame number, starting at 1. " +
                "Both endpoints are included. Frame numbers depend on " +
                "the selected frame rate.");
        foreach (var control in new[] { startTime, endTime })
            ToolTip.SetTip(
                control,
                "Animation time in seconds. Only frame samples inside " +
                "the start/end interval are rendered; the animation is " +
                "not retimed.");
        panel.Children.Add(Row("Camera source", cameraSource));
        var editSettings = new Button
        {
            Content = "Render settings…",
            Margin = new Thickness(8, 0, 0, 0)
        };
        editSettings.Click += (_, __) => EditRenderSettings();
        panel.Children.Add(Row("Render engine", engine, editSettings));
        var renderEffects = Row("Render effects", groundPlane);
        // The AO checkbox joins the ground-plane row with a left gap, followed by the
        // lighting-only button.
        ambientOcclusion.Margin = new Thickness(12, 0, 0, 0);
        renderEffects.Children.Add(ambientOcclusion);
        var lightingOnly = new Button
        {
            Name = "AnimationRenderLightingOnly",
            Content = "Lighting only",
            Margin = new Thickness(12, 0, 0, 0)
        };
        // Unchecks both effects for this render only; the checkboxes' IsCheckedChanged handlers
        // then refresh the settings summary. Saved settings are not touched.
        lightingOnly.Click += (_, __) =>
        {
            groundPlane.IsChecked = false;
            ambientOcclusion.IsChecked = false;
        };
        renderEffects.Children.Add(lightingOnly);
        panel.Children.Add(renderEffects);
        var quality = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        // Each tuple pairs a caption with its combo, so the quality row reads label, combo, label,
        // combo.
        foreach (var item in new[]
        {
            ("AO", aoSamples),
            ("Shadows", shadowSamples),
            ("Reflections", reflectionSamples)
        })
        {
            quality.Children.Add(new TextBlock
            {
                Text = item.Item1,
                VerticalAlignment = VerticalAlignment.Center
            });
            quality.Children.Add(item.Item2);
        }
        panel.Children.Add(Row("Layer samples", quality));
        ToolTip.SetTip(
            groundPlane,
            "Include the ground plane and its shadow/reflection passes " +
            "in this animation render. Turn off to skip those passes. Does " +
            "not change the saved render settings.");
        ToolTip.SetTip(
            ambientOcclusion,
            "Include the additional ambient-occlusion pass in this " +
            "animation render. Turn off to skip AO, including AO-only " +
            "rendering. Lighting and materials remain enabled; saved " +
            "render settings are unchanged.");
        ToolTip.SetTip(
            lightingOnly,
            "Turn off ground-plane and ambient-occlusion passes for a faster " +
            "render. Lighting, materials, background, quality and motion blur " +
            "are unchanged.");
        // Effect toggles change both the summary text and which sample combos are enabled.
        groundPlane.IsCheckedChanged += (_, __) => UpdateSettingsSummary();
        ambientOcclusion.IsCheckedChanged += (_, __) => UpdateSettingsSummary();
        foreach (var choice in new[] { aoSamples, shadowSamples, reflectionSamples })
            choice.SelectionChanged += (_, __) => UpdateSettingsSummary();
        // The 130-unit left margin lines the summary up with the value column that Row creates
        // after its fixed-width label.
        settingsSummary.Margin = new Thickness(130, 0, 0, 2);
        panel.Children.Add(settingsSummary);
        var folder = new DockPanel();
        folder.Children.Add(new TextBlock
        {
            Text = "Output parent folder",
            Width = 130,
            VerticalAlignment = VerticalAlignment.Center
        });
        var browse = new Button { Content = "Browse…", Margin = new Thickness(8, 0, 0, 0) };
        // The browse button is docked right before the text box is added, so the text box, as the
        // last child, fills the remaining width.
        DockPanel.SetDock(browse, Dock.Right);
        folder.Children.Add(browse);
        folder.Children.Add(outputFolder);
        panel.Children.Add(folder);
        status.Text =
            "Choose a camera source and output folder. Each frame uses " +
            "the camera pose at its own animation time.";
        panel.Children.Add(status);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 6, 0, 0)
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(render);
        panel.Children.Add(buttons);
        Content = panel;

        // The default output folder comes from the turntable render settings store, not from the
        // per-document render settings.
        outputFolder.Text = TurntableRenderSettingsStore.Load().OutputParentDirectory;
        browse.Click += (_, __) => BrowseOutputFolder();
        // The async handler awaits the whole render, including remote collection and the Make MP4
        // hand-off; StartRenderAsync reports its own errors in the status text.
        render.Click += async (_, __) => await StartRenderAsync();
        cancel.Click += (_, __) => CancelRender();
        // Choosing an engine writes its id into the working settings, so SelectedRenderSettings,
        // the summary and a later settings dialog all see it.
        engine.SelectionChanged += (_, __) =>
        {
            if (engine.SelectedItem is BlenderRenderEngineInfo selectedEngine)
                renderSettings.RenderEngineId = selectedEngine.Id;
            UpdateSettingsSummary();
        };
        cameraSource.SelectionChanged += (_, __) => UpdateCameraSummary();
        // Frame rate and range changes alter FrameCount and the selected range, so the sequence
        // summary is recomputed.
        frameRate.SelectionChanged += (_, __) => UpdateCameraSummary();
        rangeMode.SelectionChanged += (_, __) => UpdateCameraSummary();
        // Every keystroke in the range inputs revalidates the range; bad input shows its message
        // in the sequence summary instead of failing.
        foreach (var control in new TextBox[]
        {
            firstFrame, lastFrame, startTime, endTime, playheadDuration
        })
        {
            control.TextChanged += (_, __) => UpdateCameraSummary();
        }
        // A fallback engine list is shown at once so a render can start before discovery finishes;
        // discovery later replaces this list.
        ApplyEngineChoices(RenderEngineChoices.Fallback(true), renderSettings.RenderEngineId);
        PopulateCameraSources();
        UpdateSettingsSummary();
        // Engine discovery waits until the window has loaded and runs without blocking the
        // constructor.
        Loaded += async (_, __) => await DiscoverEnginesAsync();
    }

    /// <summary>
    /// Builds a horizontal row: a 130-wide caption with a colon added, the main control, then any
    /// extra controls in the given order.
    /// </summary>
    private static StackPanel Row(
        string label,
        Control control,
        params Control[] extra)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    Text = label + ":",
                    Width = 130,
                    VerticalAlignment = VerticalAlignment.Center
                },
                control
            }
        };
        foreach (var item in extra)
            panel.Children.Add(item);
        return panel;
    }

    /// <summary>
    /// The fixed viewport camera is always offered first; animation keys and compositions appear
    /// only if they have keys. Animation keys are preselected when present, otherwise the viewport.
    /// </summary>
    private void PopulateCameraSources()
    {
        var choices = new System.Collections.Generic.List<
            CameraSourceChoice>
        {
            new(CameraSourceKind.Viewport, null)
        };
        if (sequence.CameraKeys.Count > 0)
            choices.Add(new(CameraSourceKind.AnimationKeys, null));
        choices.AddRange(
            from composition in sequence.CameraCompositions
            where composition.Keys.Count > 0
            select new CameraSourceChoice(
                CameraSourceKind.Composition,
                composition));
        cameraSource.ItemsSource = choices;
        cameraSource.SelectedItem = choices.FirstOrDefault(
                choice => choice.Kind == CameraSourceKind.AnimationKeys) ??
            choices[0];
        UpdateCameraSummary();
    }

    /// <summary>
    /// Replaces the fallback engine list with discovered engines. Cancellation from window close is
    /// ignored silently; any other failure leaves the fallback list and explains in the status
    /// text.
    /// </summary>
    private async System.Threading.Tasks.Task DiscoverEnginesAsync()
    {
        try
        {
            var result = await BlenderHeadlessRenderer.DiscoverRenderEnginesAsync(
                discoveryCancellation.Token);
            // The window may have closed during the await, so no control is updated after that.
            if (closed) return;
            // The engine chosen in the combo wins over the stored id, so a choice made while
            // discovery ran is kept if it is still in the new list.
            string wanted = (engine.SelectedItem as BlenderRenderEngineInfo)?.Id ??
                renderSettings.RenderEngineId;
            var engines = RenderEngineChoices.Combine(result.Engines, true);
            ApplyEngineChoices(engines, wanted);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (!closed)
                status.Text = "Blender engines were not discovered. Cycles Render Engine and LuxCore Render Engine remain available. " + exception.Message;
        }
    }

    /// <summary>
    /// Selection falls back in order: the wanted id (case-insensitive), then CYCLES_DIRECT, then
    /// the first item. An empty list selects nothing and disables Render.
    /// </summary>
    private void ApplyEngineChoices(
        System.Collections.Generic.IReadOnlyList<BlenderRenderEngineInfo> choices,
        string wanted)
    {
        choices ??= Array.Empty<BlenderRenderEngineInfo>();
        engine.ItemsSource = choices;
        var selected = choices.FirstOrDefault(item =>
                string.Equals(item.Id, wanted, StringComparison.OrdinalIgnoreCase)) ??
            choices.FirstOrDefault(item =>
                string.Equals(item.Id, "CYCLES_DIRECT", StringComparison.OrdinalIgnoreCase)) ??
            choices.FirstOrDefault();
        engine.SelectedItem = selected;
        // Render stays disabled while a render runs even if an engine is selected.
        render.IsEnabled = selected is not null && renderCancellation is null;
        // The resolved id is written back, so a missing wanted id is replaced by the fallback
        // choice in the working settings.
        if (selected is not null) renderSettings.RenderEngineId = selected.Id;
    }

    /// <summary>
    /// Opens the full settings dialog on a copy, adopts its result, and saves it to the document.
    /// Ground and AO checkboxes change only if the dialog changed those settings, so per-render
    /// toggles the user set here otherwise survive.
    /// </summary>
    private void EditRenderSettings()
    {
        bool originalGround = renderSettings.GroundPlaneEnabled;
        bool originalAmbient = renderSettings.ContactOcclusionEnabled ||
            renderSettings.AmbientOcclusionOnly;
        // The preview copy carries the current sample-combo choices, so the dialog opens with what
        // this window shows.
        var preview = renderSettings.ValidatedCopy();
        preview.AmbientOcclusionSamplesPercent = SamplePercent(aoSamples);
        preview.GroundShadowSamplesPercent = SamplePercent(shadowSamples);
        preview.GroundReflectionSamplesPercent = SamplePercent(reflectionSamples);
        var dialog = new WpfBlenderRenderSettingsWindow(preview, false, true)
        {
            Owner = this,
            Title = "Animation Render Settings"
        };
        ((Button)dialog.FindName("RenderNowButton")).IsVisible = false;
        // The dialog's buttons are looked up by name: its render-now button is hidden and its save
        // button becomes the default "Use" button.
        var use = (Button)dialog.FindName("SaveButton");
        use.Content = "Use";
        use.IsDefault = true;
        // A dialog that closes without confirming leaves every setting and control as it was.
        if (dialog.ShowDialog() != true) return;
        renderSettings = dialog.Settings.ValidatedCopy();
        LoadSampleChoices();
        // A false result means the document is gone; the method stops after the status message,
        // before the checkboxes and engine combo are synced.
        if (!BlenderRenderSettingsStore.Save(
                documentContext,
                renderSettings))
        {
            status.Text = "The document that opened this window " +
                "is no longer available.";
            return;
        }
        if (renderSettings.GroundPlaneEnabled != originalGround)
            groundPlane.IsChecked = renderSettings.GroundPlaneEnabled;
        bool newAmbient = renderSettings.ContactOcclusionEnabled ||
            renderSettings.AmbientOcclusionOnly;
        if (newAmbient != originalAmbient) ambientOcclusion.IsChecked = newAmbient;
        // The engine from the dialog is selected only if the current list contains it; otherwise
        // the combo keeps its selection.
        if (engine.Items.Cast<BlenderRenderEngineInfo>().FirstOrDefault(item =>
            string.Equals(item.Id, renderSettings.RenderEngineId, StringComparison.OrdinalIgnoreCase)) is
            { } settingsEngine)
        {
            engine.SelectedItem = settingsEngine;
        }
        UpdateSettingsSummary();
    }

    /// <summary>
    /// Starts the folder picker in the current folder when that folder exists; the text box changes
    /// only when the user confirms a folder.
    /// </summary>
    private void BrowseOutputFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose parent folder for rendered animation frames"
        };
        if (Directory.Exists(outputFolder.Text))
            dialog.InitialDirectory = outputFolder.Text;
        if (dialog.ShowDialog(this) == true)
            outputFolder.Text = dialog.FolderName;
    }

    /// <summary>
    /// Shows the input row for the selected range mode, recomputes the frame and time summary, and
    /// rewrites the status text for the camera source, replacing any earlier status message.
    /// </summary>
    private void UpdateCameraSummary()
    {
        frameRangeRow.IsVisible = rangeMode.SelectedIndex == 1;
        timeRangeRow.IsVisible = rangeMode.SelectedIndex == 2;
        playheadRangeRow.IsVisible = rangeMode.SelectedIndex == 3;
        try
        {
            var range = SelectedRange();
            sequenceSummary.Text =
                $"{sequence.Name} • {range.FrameCount} of {FrameCount} " +
                $"frames at {FramesPerSecond} fps • " +
                $"frames {range.FirstFrame}–{range.LastFrame} • " +
                $"{range.TimeAt(0):0.###}–" +
                $"{range.TimeAt(range.FrameCount - 1):0.###} sec";
        }
        catch (ArgumentException exception)
        {
            sequenceSummary.Text = exception.Message;
        }
        if (cameraSource.SelectedItem is CameraSourceChoice selected)
            status.Text = selected.Kind switch
            {
                CameraSourceKind.Viewport =>
                    "The render camera is captured once and held for " +
                    "every frame; the viewport is not changed.",
                CameraSourceKind.AnimationKeys =>
                    "The camera-key timeline is evaluated at every " +
                    "rendered frame.",
                _ =>
                    $"Camera composition “{selected.Composition!.Name}” " +
                    "is evaluated at every rendered frame."
            };
    }

    /// <summary>
    /// For engines that RemoteRenderClient supports, an effect counts as on only if its checkbox is
    /// set and a related sample percentage is above zero; for other engines the checkbox alone
    /// decides. For example, AO checked with "0% (Off)" on such an engine reports AO off.
    /// </summary>
    private void UpdateSettingsSummary()
    {
        bool remoteEngine = RemoteRenderClient.SupportsEngine(renderSettings.RenderEngineId);
        bool ao = ambientOcclusion.IsChecked == true &&
            (!remoteEngine || SamplePercent(aoSamples) > 0);
        bool ground = groundPlane.IsChecked == true &&
            (!remoteEngine || SamplePercent(shadowSamples) > 0 ||
            SamplePercent(reflectionSamples) > 0);
        // Sample combos are usable only for those engines and only while their effect is checked;
        // reflections are also disabled for AO-only settings.
        aoSamples.IsEnabled = remoteEngine && ambientOcclusion.IsChecked == true;
        shadowSamples.IsEnabled = remoteEngine && groundPlane.IsChecked == true;
        reflectionSamples.IsEnabled = remoteEngine && groundPlane.IsChecked == true &&
            !renderSettings.AmbientOcclusionOnly;
        var (w, h) = renderSettings.GetResolvedResolution();
        // The remote-queue marker needs both a supported engine and enabled remote preferences;
        // with both effects off the text reads "lighting only".
        settingsSummary.Text =
            $"{w} × {h} • {renderSettings.GetSampleCount()} samples/frame • " +
            RenderEngineChoices.ResultLabel(renderSettings.RenderEngineId) +
            (RemoteRenderClient.SupportsEngine(renderSettings.RenderEngineId) &&
             RemoteRenderPreferences.Load().Enabled ? " • remote queue" : string.Empty) +
            (!ground && !ao ? " • lighting only (no ground / AO)" :
             $" • ground {(ground ? "on" : "off")} • AO {(ao ? "on" : "off")}");
    }

    /// <summary>
    /// Builds the settings for one render from the working settings and the per-render controls
    /// without saving anything. AO-only survives only if AO stays on. Existing post-process JSON is
    /// rewritten to match the toggles.
    /// </summary>
    private BlenderRenderSettings SelectedRenderSettings()
    {
        var selected = renderSettings.ResolvedCopy();
        selected.AmbientOcclusionSamplesPercent = SamplePercent(aoSamples);
        selected.GroundShadowSamplesPercent = SamplePercent(shadowSamples);
        selected.GroundReflectionSamplesPercent = SamplePercent(reflectionSamples);
        bool ground = groundPlane.IsChecked == true;
        // This rule matches UpdateSettingsSummary: for supported engines a 0% AO sample choice
        // turns AO off even with the box checked.
        bool ao = ambientOcclusion.IsChecked == true &&
            (!RemoteRenderClient.SupportsEngine(selected.RenderEngineId) ||
             selected.AmbientOcclusionSamplesPercent > 0);
        bool aoOnly = selected.AmbientOcclusionOnly;
        selected.GroundPlaneEnabled = ground;
        selected.ContactOcclusionEnabled = ao;
        selected.AmbientOcclusionOnly = aoOnly && ao;
        // Empty or blank post-process JSON is left as it is; only existing JSON is adjusted.
        if (!string.IsNullOrWhiteSpace(selected.PostProcessSettingsJson))
        {
            var post = BlenderPostProcessSettings.FromRenderSettings(selected);
            if (!ground)
            {
                post.GroundEnabled = false;
                post.GroundShadowsEnabled = false;
                post.GroundReflectionsEnabled = false;
            }
            if (!ao)
            {
                post.AmbientOcclusionEnabled = false;
                // Turning AO off in AO-only mode, or with the ground also off, turns the base
                // render pass on.
                if (aoOnly || !ground) post.BaseRenderEnabled = true;
            }
            // With both effects off, the preview pass name is cleared.
            if (!ground && !ao) post.PreviewRenderPass = string.Empty;
            selected.PostProcessSettingsJson =
                System.Text.Json.JsonSerializer.Serialize(post);
        }
        return selected;
    }

    /// <summary>
    /// Falls back to 30 for anything other than 30 or 60, including no selection, so FrameCount can
    /// always be computed.
    /// </summary>
    private int FramesPerSecond => frameRate.SelectedItem is int rate &&
        (rate == 30 || rate == 60) ? rate : 30;

    /// <summary>
    /// The item order is not ascending: index 2 is 0% and index 3 is 100%. SamplePercent and
    /// SampleIndex must follow this order.
    /// </summary>
    private static ComboBox SampleChoice(string name)
    {
        var choice = new ComboBox
        {
            Name = name,
            Width = 86,
            ItemsSource = new[] { "25%", "50%", "0% (Off)", "100%" },
            SelectedIndex = 0
        };
        ToolTip.SetTip(
            choice,
            "Direct LuxCore and Cycles: percentage of main render samples. Nonzero " +
            "choices use at least 16 samples; 0% skips the effect. AO also controls " +
            "reflected AO. Applies to every frame of this render.");
        return choice;
    }

    /// <summary>
    /// Any other index, including -1 for no selection, reads as 25.
    /// </summary>
    private static int SamplePercent(ComboBox choice) =>
        choice.SelectedIndex switch { 1 => 50, 2 => 0, 3 => 100, _ => 25 };

    private void LoadSampleChoices()
    {
        aoSamples.SelectedIndex = SampleIndex(renderSettings.AmbientOcclusionSamplesPercent);
        shadowSamples.SelectedIndex = SampleIndex(renderSettings.GroundShadowSamplesPercent);
        reflectionSamples.SelectedIndex = SampleIndex(
            renderSettings.GroundReflectionSamplesPercent);
    }

    /// <summary>
    /// An unlisted percentage maps to index 0: a stored 75 shows as 25% and reads back as 25.
    /// </summary>
    private static int SampleIndex(int percent) => percent switch
    {
        50 => 1,
        0 => 2,
        100 => 3,
        _ => 0
    };

    private int FrameCount =>
        CountFrames(sequence.Length, FramesPerSecond);

    /// <summary>
    /// Counts both endpoints: ceil(duration × rate) + 1. A 2.5 s sequence at 30 fps gives 76
    /// frames, and zero length gives 1. A result that does not fit an int throws OverflowException.
    /// </summary>
    private static int CountFrames(double duration, int rate) =>
        checked((int)Math.Ceiling(duration * rate) + 1);

    /// <summary>
    /// Parses the inputs for the selected range mode into an AnimationFrameRange; bad input throws
    /// ArgumentException with a message for the user. Mode 0 and any unmatched index render frames
    /// 1 through FrameCount.
    /// </summary>
    private AnimationFrameRange SelectedRange()
    {
        if (rangeMode.SelectedIndex == 3)
        {
            if (!WpfTimeTextBox.TryParseSeconds(
                    playheadDuration.Text,
                    out double duration) ||
                duration < 0)
                throw new ArgumentException(
                    "Enter a non-negative render duration in seconds.");
            // The end is limited to the sequence end: playhead 9.4, length 10 and duration 5 give
            // times 9.4 to 10. A duration of 0 gives a single time.
            return AnimationFrameRange.FromTimes(
                sequence.Length,
                FramesPerSecond,
                playheadTime,
                playheadTime + Math.Min(duration, sequence.Length - playheadTime));
        }
        if (rangeMode.SelectedIndex == 1)
        {
            // int.TryParse uses the current culture and rejects blanks and decimals; range limits
            // are left to AnimationFrameRange.FromFrames.
            if (!int.TryParse(firstFrame.Text, out int first) ||
                !int.TryParse(lastFrame.Text, out int last))
                throw new ArgumentException(
                    "Enter whole numbers for the first and last frames.");
            return AnimationFrameRange.FromFrames(
                sequence.Length,
                FramesPerSecond,
                first,
                last);
        }
        if (rangeMode.SelectedIndex == 2)
        {
            if (!WpfTimeTextBox.TryParseSeconds(
                    startTime.Text,
                    out double start) ||
                !WpfTimeTextBox.TryParseSeconds(endTime.Text, out double end))
                throw new ArgumentException(
                    "Enter valid start and end times in seconds.");
            return AnimationFrameRange.FromTimes(
                sequence.Length,
                FramesPerSecond,
                start,
                end);
        }
        return AnimationFrameRange.FromFrames(
            sequence.Length,
            FramesPerSecond,
            1,
            FrameCount);
    }

    /// <summary>
    /// Marks the run as detached before cancelling, so StartRenderAsync stops following collection
    /// without cancelling the remote job or writing "Stopped", and does not reopen this window.
    /// </summary>
    private void DetachRemoteProgress()
    {
        remoteDetached = true;
        renderCancellation?.Cancel();
    }

    /// <summary>
    /// Runs one render. Every check and the request build happen first; any exception there only
    /// sets the status text. The controls then lock, this window hides behind a progress window,
    /// and the finally block always restores the idle state.
    /// </summary>
    private async System.Threading.Tasks.Task StartRenderAsync()
    {
        // A second click during a render is ignored.
        if (renderCancellation is not null) return;
        AnimationRenderRequest request;
        try
        {
            // The window renders only for the document that opened it, and only while that
            // document is open and not disposed.
            if (!ReferenceEquals(
                    documentContext,
                    VPGATopLevelObjects.Global.OpenContext) ||
                documentContext.IsDisposed)
                throw new InvalidOperationException(
                    "Return to the document that opened this window " +
                    "before rendering.");
            if (sequence.IsDisposed ||
                VPGATopLevelObjects.Global.OpenContext is null ||
                VPGATopLevelObjects.Global.RenderCamera is null)
                throw new InvalidOperationException(
                    "Open a document with a render camera or an " +
                    "active viewport before rendering animation frames.");
            sequence.Validate();
            int framesPerSecond = frameRate.SelectedItem is int rate &&
                    (rate == 30 || rate == 60)
                ? rate
                : throw new InvalidOperationException(
                    "Choose 30 or 60 frames per second.");
            var selectedSource = cameraSource.SelectedItem as CameraSourceChoice ??
                throw new InvalidOperationException("Choose a camera source.");
            string folder = outputFolder.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(folder) ||
                !Path.IsPathFullyQualified(folder))
                throw new ArgumentException(
                    "Choose an absolute output parent folder.");
            var selectedEngine = engine.SelectedItem as BlenderRenderEngineInfo ??
                throw new InvalidOperationException("Choose a render engine.");
            RemoteRenderPreferences? remote = null;
            if (RemoteRenderClient.SupportsEngine(selectedEngine.Id))
            {
                var preferences = RemoteRenderPreferences.Load();
                if (preferences != null && preferences.Enabled)
                {
                    if (string.IsNullOrWhiteSpace(preferences.QueueDirectory))
                        throw new InvalidOperationException(
                            "Remote rendering is enabled, but no shared render " +
                            "queue directory is configured.");
                    // The queue object is built and discarded; any exception its constructor
                    // throws stops the start here.
                    _ = new RenderQueue(preferences.QueueDirectory);
                    remote = preferences;
                }
            }
            // All control values are read once into the request, so edits made during the render
            // do not affect it.
            request = new AnimationRenderRequest(
                selectedSource,
                selectedEngine.Id,
                SelectedRenderSettings(),
                Path.GetFullPath(folder),
                remote,
                framesPerSecond,
                sequence.Length,
                SelectedRange(),
                SelectedTemporalSamples());
            // Checked after the request is built so a camera source without keys is rejected
            // before anything changes.
            ValidateCameraSource(request.Source);
        }
        catch (Exception exception)
        {
            status.Text = exception.Message;
            return;
        }
        // The frame rate is locked during the render; the finally block unlocks it.
        render.IsEnabled = false;
        frameRate.IsEnabled = false;
        cancel.IsEnabled = true;
        completedFrames = 0;
        remoteHandedOff = false;
        remoteDetached = false;
        outputDirectory = null;
        renderCancellation = new System.Threading.CancellationTokenSource();
        progressWindow = new TurntableRenderProgressWindow(
            "Animation Render");
        // The progress window takes this window's owner because this window is hidden while
        // rendering.
        if (Owner is not null) progressWindow.Owner = Owner;
        progressWindow.CancelRequested += (_, __) => CancelRender();
        progressWindow.BackgroundDetached += (_, __) => DetachRemoteProgress();
        if (request.RemotePreferences is not null)
            progressWindow.EnableRenderMonitor(() => RenderCompanionHost.LaunchAsync(true));
        Hide();
        progressWindow.Show();
        bool opened = false;
        try
        {
            // For remote requests this returns once frames are queued; the collection follow below
            // then runs until frames are collected, cancelled or detached.
            string directory = await RenderSequenceAsync(
                request,
                renderCancellation.Token);
            outputDirectory = directory;
            if (request.RemotePreferences is not null)
            {
                remoteHandedOff = true;
                progressWindow.ContinueInBackground = true;
                try
                {
                    await RenderCompanionHost.FollowCollectionAsync(
                        outputDirectory,
                        update =>
                        {
                            // The count is set at once, and the progress window updates are posted
                            // to the UI thread.
                            completedFrames = update.SavedFrames;
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                progressWindow?.SetProgress(
                                    update.Batch.OverallPercent,
                                    update.Batch.CompletedFrames,
                                    update.Batch.FrameCount,
                                    update.SavedFrames,
                                    update.Batch.RenderingStarted);
                                progressWindow?.SetRemoteRenderingStatus(update.Batch.Detail);
                                progressWindow?.SetRemoteCyclesConcurrency(update.Batch.Detail);
                            });
                        },
                        renderCancellation.Token);
                    SaveStatus(request, "Complete");
                }
                catch (OperationCanceledException)
                {
                    // Unless detached, a stop cancels the remote collection and records "Stopped";
                    // rethrowing lets the outer handler set the status and MP4 decision.
                    if (!remoteDetached)
                    {
                        await RenderCompanionHost.CancelCollectionAsync(outputDirectory);
                        SaveStatus(request, "Stopped");
                    }
                    throw;
                }
            }
            status.Text = $"Complete: {completedFrames} frames saved. Opening Make MP4…\n{outputDirectory}";
            // Make MP4 opens only with at least two frames, both after completion and after a
            // stop.
            opened = completedFrames >= 2;
        }
        catch (OperationCanceledException)
        {
            status.Text = $"Stopped. Kept {completedFrames} completed frames.\n{outputDirectory}";
            opened = completedFrames >= 2;
        }
        catch (Exception exception)
        {
            // Other failures keep the frames already saved and never open Make MP4.
            status.Text = $"Unable to finish: {exception.Message}\nKept {completedFrames} completed frames. {outputDirectory}";
        }
        finally
        {
            // Clearing renderCancellation ends the busy state, so Render, engine changes and
            // closing work normally again.
            renderCancellation.Dispose();
            renderCancellation = null;
            cancel.IsEnabled = false;
            render.IsEnabled = engine.SelectedItem != null;
            frameRate.IsEnabled = true;
            progressWindow?.CloseWhenFinished();
            progressWindow = null;
        }
        // After a detach or a close nothing is shown. Otherwise this window closes once Make MP4
        // opens, or reappears with its status text.
        if (!remoteDetached && !closed)
        {
            if (opened && OpenMakeMp4(request.FramesPerSecond))
                Close();
            else
            {
                Show();
                Activate();
            }
        }
    }

    /// <summary>
    /// Captures the render camera pose once, so the viewport source stays fixed for all frames. It
    /// builds the frame renderer with camera, preview and progress callbacks and returns its output
    /// directory.
    /// </summary>
    private async System.Threading.Tasks.Task<string> RenderSequenceAsync(
        AnimationRenderRequest request,
        System.Threading.CancellationToken token)
    {
        var document = VPGATopLevelObjects.Global.RenderCamera ??
            throw new InvalidOperationException(
                "No render or active viewport camera.");
        var fixedViewportPose = IwCameraPose.Capture(
            document.MakeCopyOfCameraDefinition());
        frameRenderer = new AnimationFrameRenderer(sequence,
            new AnimationFrameRenderer.Request(request.EngineId, request.Settings,
                request.OutputParentDirectory, request.RemotePreferences,
                request.FramesPerSecond, request.DurationSeconds, request.Range,
                request.TemporalSamples, request.Source.ToString()),
            time => EvaluateCamera(request.Source, fixedViewportPose, time),
            applyObjectPreview, restoreObjectPreview,
            (index, count, frame, percent, text) =>
            {
                // Each progress report copies the renderer's output directory and count, so a stop
                // or failure can still report partial results.
                outputDirectory = frameRenderer!.OutputDirectory;
                completedFrames = frameRenderer.CompletedFrames;
                ReportProgress(index, count, frame, percent, text);
            },
            ReportRemoteProgress);
        try { return await frameRenderer.RenderAsync(token); }
        finally
        {
            // Runs on success, cancellation and failure, so the caller sees the final directory
            // and count.
            outputDirectory = frameRenderer.OutputDirectory;
            completedFrames = frameRenderer.CompletedFrames;
        }
    }

    /// <summary>
    /// Returns the camera pose for one animation time according to the chosen source.
    /// </summary>
    private IwCameraPose EvaluateCamera(
        CameraSourceChoice source,
        IwCameraPose fixedViewportPose,
        double time)
    {
        return source.Kind switch
        {
            CameraSourceKind.Viewport => fixedViewportPose,
            CameraSourceKind.AnimationKeys =>
                sequence.CameraTrack?.Enabled == false
                    ? fixedViewportPose
                    : IwCameraAnimation.Evaluate(
                               sequence.CameraKeys,
                               time,
                               false) ??
                           throw new InvalidOperationException(
                               "The animation camera track has no enabled camera keyframes."),
            CameraSourceKind.Composition =>
                sequence.ApplyCameraUp(
                        source.Composition?.Evaluate(time)) ??
                    throw new InvalidOperationException(
                        "The selected camera composition has no camera keyframes."),
            _ => throw new InvalidOperationException(
                "Unknown animation camera source.")
        };
    }

    /// <summary>
    /// Rejects keyframe sources that have no keys before the render starts, with a message
    /// suggesting another source.
    /// </summary>
    private void ValidateCameraSource(CameraSourceChoice source)
    {
        if (source.Kind == CameraSourceKind.AnimationKeys &&
            sequence.CameraKeys.Count == 0)
            throw new InvalidOperationException(
                "The animation does not contain camera keyframes. " +
                "Choose the viewport camera or a saved camera composition.");
        if (source.Kind == CameraSourceKind.Composition &&
            source.Composition?.Keys.Count == 0)
            throw new InvalidOperationException(
                "The selected camera composition has no keyframes.");
    }

    /// <summary>
    /// Overall percent = 100 × (index + clamped frame percent / 100) / frameCount: index 2 at 50%
    /// of 10 frames gives 25. Updates are posted to the UI thread.
    /// </summary>
    private void ReportProgress(
        int index,
        int frameCount,
        int frame,
        int framePercent,
        string text)
    {
        double overall = 100 * (index +
            Math.Clamp(framePercent, 0, 100) / 100.0) / frameCount;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            progressWindow?.SetProgress(
                overall,
                completedFrames,
                frameCount,
                null,
                TurntableRenderProgressWindow.IsSamplingProgress(text));
            status.Text = $"Frame {frame}/{frameCount}: {text}";
        });
    }

    /// <summary>
    /// Upload stages show upload progress only. Other stages show render progress, using the
    /// batch's overall percent when there is one and the frame-based estimate otherwise.
    /// </summary>
    private void ReportRemoteProgress(RemoteAnimationProgress update)
    {
        int total = Math.Max(0, update.FrameCount);
        if (update.Stage is RemoteAnimationProgressStage.UploadingSharedScene or
            RemoteAnimationProgressStage.UploadingFrames)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                progressWindow?.SetUploadProgress(
                    update.CurrentFrame,
                    total,
                    update.Detail);
                status.Text = "Uploading animation: " + update.Detail;
            });
            return;
        }
        double framePercent = Math.Clamp(update.FramePercent, 0, 100);
        // CurrentFrame counts from 1: frame 3 at 40% of 10 gives 100 × (2 + 0.4) / 10 = 24. A
        // total of zero gives 0.
        double overall = update.Batch?.OverallPercent ??
            (total == 0
                ? 0
                : 100 * (Math.Max(0, update.CurrentFrame - 1) + framePercent / 100) /
                    total);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            progressWindow?.SetProgress(
                overall,
                update.Batch?.CompletedFrames ?? completedFrames,
                total,
                update.Batch is null ? null : completedFrames,
                update.Batch?.RenderingStarted ?? false);
            progressWindow?.SetRemoteRenderingStatus(update.Detail);
            progressWindow?.SetRemoteCyclesConcurrency(
                update.CyclesConcurrency ??
                "Remote rendering: waiting for worker concurrency telemetry...");
            // The per-frame prefix is used only without a batch and outside the
            // waiting-for-workers stage.
            string prefix = update.Batch is not null ||
                    update.Stage == RemoteAnimationProgressStage.WaitingForWorkers
                ? "Remote render"
                : $"Remote frame {Math.Clamp(update.CurrentFrame, 0, total)}/{total}";
            status.Text = prefix + ": " + update.Detail;
        });
    }

    /// <summary>
    /// Writes Animation.json with the run's state, frame counts, range, camera and effect flags
    /// into the output directory, replacing any earlier file. It does nothing until the output
    /// directory is known.
    /// </summary>
    private void SaveStatus(
        AnimationRenderRequest request,
        string state,
        string? error = null)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory)) return;
        string file = Path.Combine(outputDirectory, "Animation.json");
        string json = System.Text.Json.JsonSerializer.Serialize(new
        {
            Version = 2,
            State = state,
            CompletedFrames = completedFrames,
            FrameCount = request.FrameCount,
            FramesPerSecond = request.FramesPerSecond,
            DurationSeconds = request.DurationSeconds,
            MotionBlurEnabled = request.TemporalSamples > 1,
            TemporalSampleCount = request.TemporalSamples,
            FirstFrame = request.Range.FirstFrame,
            LastFrame = request.Range.LastFrame,
            StartTime = request.Range.TimeAt(0),
            EndTime = request.Range.TimeAt(request.FrameCount - 1),
            CameraSource = request.Source.ToString(),
            RenderEngineId = request.EngineId,
            GroundPlaneEnabled = request.Settings.GroundPlaneEnabled,
            ContactOcclusionEnabled = request.Settings.ContactOcclusionEnabled ||
                request.Settings.AmbientOcclusionOnly,
            Error = error
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // Line endings are normalized to CRLF and the file ends with one, written as UTF-8 without
        // a byte-order mark.
        json = json.Replace("\r\n", "\n").Replace("\r", "\n")
            .Replace("\n", "\r\n") + "\r\n";
        File.WriteAllText(file, json, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Opens the Make MP4 window for the output directory at the render's frame rate. It returns
    /// false with a status message if that fails, so the caller shows this window again.
    /// </summary>
    private bool OpenMakeMp4(int framesPerSecond)
    {
        try
        {
            var viewer = WpfRenderResultWindow.CreateTurntableAnimationWindow(
                outputDirectory!,
                framesPerSecond);
            if (Owner is not null) viewer.Owner = Owner;
            viewer.Show();
            return true;
        }
        catch (Exception exception)
        {
            status.Text =
                "Frames were rendered, but Make MP4 could not open: " +
                exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Requests a stop; the render ends through OperationCanceledException in StartRenderAsync.
    /// Without a running render only the cancel button and a missing progress window are affected.
    /// </summary>
    private void CancelRender()
    {
        renderCancellation?.Cancel();
        cancel.IsEnabled = false;
        progressWindow?.SetStopping();
    }

    /// <summary>
    /// Closing during a render is refused and turns into a cancel request. The exception is a
    /// remote render already handed off while the application itself closes: the window detaches
    /// and closes.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (renderCancellation is not null)
        {
            if (remoteHandedOff && TurntableRenderProgressWindow.IsApplicationClosing(e))
                DetachRemoteProgress();
            else
            {
                e.Cancel = true;
                CancelRender();
            }
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Setting closed first lets pending async work see that the window is gone before discovery is
    /// cancelled and its token source disposed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        closed = true;
        discoveryCancellation.Cancel();
        discoveryCancellation.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Returns 1, meaning no motion blur, when the box is off. Otherwise the spinner must hold a
    /// whole number from 1 to 64; an empty value or 8.5 throws.
    /// </summary>
    private int SelectedTemporalSamples()
    {
        if (motionBlur.IsChecked != true) return 1;
        if (temporalSamples.Value is not { } value ||
            value is < 1 or > 64 || decimal.Truncate(value) != value)
            throw new ArgumentException(
                "Choose a whole number of motion blur samples between 1 and 64.");
        return (int)value;
    }

    /// <summary>
    /// The ToString text is what the camera-source combo displays, and it is stored as CameraSource
    /// in the request and in Animation.json.
    /// </summary>
    private sealed record CameraSourceChoice(
        CameraSourceKind Kind,
        IwCameraComposition? Composition)
    {
        public override string ToString() => Kind switch
        {
            CameraSourceKind.Viewport => "Render / viewport camera (fixed)",
            CameraSourceKind.AnimationKeys => "Animation camera keyframes",
            _ => "Camera composition: " + Composition?.Name
        };
    }

    /// <summary>
    /// Immutable snapshot of one render's inputs; FrameCount delegates to the range.
    /// </summary>
    private sealed record AnimationRenderRequest(
        CameraSourceChoice Source,
        string EngineId,
        BlenderRenderSettings Settings,
        string OutputParentDirectory,
        RemoteRenderPreferences? RemotePreferences,
        int FramesPerSecond,
        double DurationSeconds,
        AnimationFrameRange Range,
        int TemporalSamples)
    {
        internal int FrameCount => Range.FrameCount;
    }
    /// <summary>
    /// Switched on by ToString, UpdateCameraSummary, EvaluateCamera and ValidateCameraSource. In
    /// ToString and UpdateCameraSummary, Composition is the default arm.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Persistence.PersistedEnum("psiw.avaloniaui.wpfanimationrenderwindow.camerasourcekind")]
    private enum CameraSourceKind { Viewport, AnimationKeys, Composition }
}
