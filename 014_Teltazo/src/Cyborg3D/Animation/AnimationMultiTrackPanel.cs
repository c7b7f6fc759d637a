/*
 * Shows and edits the shared properties of several selected animation tracks, with each field
 * showing either the common value or "Mixed" when the tracks differ. User edits go through Apply,
 * which calls the matching method on the command object, shows any rejection message, then calls
 * Refresh. Refresh re-reads every value from the command. It sets the updating flag while it does
 * so, so the change events raised by its own assignments do not reach Apply. The panel subscribes
 * to the editor's Changed event, so Dispose must be called to unsubscribe it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class AnimationMultiTrackPanel : StackPanel, IDisposable {
    private readonly AnimationEditor editor;
    private readonly EditTracksAnimationCommand parameters;
    private readonly TextBlock count;
    private readonly TextBlock error;
    private readonly WpfParsedTimeNumberBox start;
    private readonly WpfParsedTimeNumberBox duration;
    private readonly CheckBox mirror;
    private readonly WpfParsedTimeNumberBox mirrorOffset;
    private readonly WpfParsedPercentNumberBox easeIn;
    private readonly WpfParsedPercentNumberBox easeOut;
    private readonly ComboBox curve;
    private readonly ComboBox playback;
    private readonly ComboBox visible;
    /// <summary>
    /// True only while Refresh is writing values into the controls, so Apply ignores the change
    /// events those writes raise.
    /// </summary>
    private bool updating;

    internal AnimationMultiTrackPanel(AnimationEditor editor, EditTracksAnimationCommand parameters) {
        this.editor = editor;
        this.parameters = parameters;
        Name = "AnimationMultiTrackProperties";
        Margin = new Thickness(6);
        Spacing = 10;
        count = new TextBlock { FontWeight = FontWeight.SemiBold };
        error = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        start = TimeBox("AnimationTracksStart");
        duration = TimeBox("AnimationTracksDuration");
        mirror = new CheckBox { Name = "AnimationTracksMirror", Content = "Mirror" };
        mirrorOffset = TimeBox("AnimationTracksMirrorOffset");
        easeIn = PercentBox("AnimationTracksEaseIn");
        easeOut = PercentBox("AnimationTracksEaseOut");
        curve = Choice("AnimationTracksCurve", "NURBS", "Bezier", "Linear", "Step");
        playback = Choice("AnimationTracksPlayback", "On", "Off");
        visible = Choice("AnimationTracksVisible", "Shown", "Hidden");
        Children.Add(count);
        Children.Add(new TextBlock { Text = "Mixed means the tracks have different values. Changing a field applies it to every selected track.", FontSize = 11, TextWrapping = TextWrapping.Wrap });
        Add("Start", start);
        Add("Duration", duration);
        Add("Curve type", curve);
        Add("Ease-in (%)", easeIn);
        Add("Ease-out (%)", easeOut);
        Children.Add(mirror);
        Add("Mirror Delay", mirrorOffset);
        Add("Playback", playback);
        Add("Visibility", visible);
        Children.Add(error);
        ToolTip.SetTip(start, "Set the same start time on each selected track without changing its duration.");
        ToolTip.SetTip(duration, "Set each track's duration, preserving its start and proportional timing in all channels.");
        ToolTip.SetTip(mirror, "Play each selected object track backward after its forward motion and mirror delay. A dash means Mixed; click to enable Mirror for all. Camera tracks are unchanged.");
        ToolTip.SetTip(mirrorOffset, "Delay in seconds after each selected object track's forward motion ends, before its mirrored return starts. Changing the delay does not enable Mirror.");

        start.ValueChanged += (_, _) => { if (start.Value is { } value) Apply(() => parameters.SetTiming(value, false)); };
        duration.ValueChanged += (_, _) => { if (duration.Value is { } value) Apply(() => parameters.SetTiming(value, true)); };
        // A mixed state (null) counts as false, so clicking while Mixed enables Mirror on every
        // track, and clicking while checked turns it off.
        mirror.Click += (_, _) => Apply(() => parameters.SetMirror(!(parameters.MirrorPlayback ?? false)));
        mirrorOffset.ValueChanged += (_, _) => { if (mirrorOffset.Value is { } value) Apply(() => parameters.SetMirrorOffset(value)); };
        easeIn.ValueChanged += (_, _) => { if (easeIn.Value is { } value) Apply(() => parameters.SetEase(value, true)); };
        easeOut.ValueChanged += (_, _) => { if (easeOut.Value is { } value) Apply(() => parameters.SetEase(value, false)); };
        curve.SelectionChanged += (_, _) => { if (curve.SelectedItem is string value) Apply(() => parameters.SetCurve(value)); };
        // Passes false as the second argument to SetState, where the visibility handler passes
        // true, so the same method sets playback or visibility.
        playback.SelectionChanged += (_, _) => { if (playback.SelectedItem is string value) Apply(() => parameters.SetState(value == "On", false)); };
        visible.SelectionChanged += (_, _) => { if (visible.SelectedItem is string value) Apply(() => parameters.SetState(value == "Shown", true)); };
        // Refresh runs on every editor change and once right away so the fields are filled before
        // first display.
        editor.Changed += Refresh;
        Refresh();
    }

    /// <summary>
    /// Caps the value at 86400 seconds (24 × 60 × 60). NaN width with stretch alignment lets the
    /// box fill the panel. The "Mixed" placeholder appears when Value is null.
    /// </summary>
    private static WpfParsedTimeNumberBox TimeBox(string name) => new() { Name = name, Minimum = 0, Maximum = 24 * 60 * 60, Increment = .1, Width = double.NaN, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, EditorTextBox = { PlaceholderText = "Mixed" } };
    private static WpfParsedPercentNumberBox PercentBox(string name) => new() { Name = name, Minimum = 0, Maximum = 100, Increment = 5, Width = double.NaN, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, EditorTextBox = { PlaceholderText = "Mixed" } };
    /// <summary>
    /// The first item is a disabled "Mixed" entry, so code can select it but the user cannot. The
    /// real choices are plain strings, which is why the handlers' "is string" test skips the Mixed
    /// entry.
    /// </summary>
    private static ComboBox Choice(string name, params string[] values) => new() { Name = name, ItemsSource = new object[] { new ComboBoxItem { Content = "Mixed", IsEnabled = false } }.Concat(values).ToArray(), PlaceholderText = "Mixed", HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// A null value selects the first item, the Mixed entry.
    /// </summary>
    private static void SetChoice(ComboBox box, string? value) => box.SelectedItem = value ?? box.ItemsSource!.Cast<object>().First();
    private void Add(string label, Control control) { Children.Add(new TextBlock { Text = label }); Children.Add(control); }

    private void Apply(Action action) {
        // Skips edits raised by Refresh itself and any edits made while the panel is disabled.
        if (updating || !IsEffectivelyEnabled) return;
        // Only the three listed exception types are shown to the user as a message. Any other
        // exception is not caught here and propagates.
        try { action(); error.Text = ""; error.IsVisible = false; }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or InvalidOperationException) { error.Text = ex.Message; error.IsVisible = true; }
        // Refresh runs whether the edit succeeded or failed, so a rejected value snaps back to
        // what the tracks actually hold.
        Refresh();
    }

    internal void Refresh() {
        if (updating) return;
        updating = true;
        try {
            // The whole panel is disabled unless the command is available and the editor allows
            // editing.
            IsEnabled = parameters.Available && AnimationEditCommand.CanEdit(editor);
            count.Text = $"{parameters.Targets.Length} tracks";
            start.Value = parameters.CommonNumber(t => t.Start);
            duration.Value = parameters.CommonNumber(t => t.Duration);
            // The mirror controls apply only to object tracks, so both are disabled when the
            // selection has none.
            mirror.IsEnabled = mirrorOffset.IsEnabled = parameters.HasObjectTracks;
            // A null MirrorPlayback sets the check box to its indeterminate (dash) state.
            mirror.IsChecked = parameters.MirrorPlayback;
            mirror.Content = parameters.HasObjectTracks && parameters.MirrorPlayback is null ? "Mirror (Mixed)" : "Mirror";
            mirrorOffset.Value = parameters.MirrorOffset;
            easeIn.Value = parameters.CommonNumber(t => t.EaseIn);
            easeOut.Value = parameters.CommonNumber(t => t.EaseOut);
            SetChoice(curve, parameters.CurveType);
            SetChoice(playback, parameters.Enabled is null ? null : parameters.Enabled.Value ? "On" : "Off");
            // CommonBoolean gives null when the tracks disagree, which selects Mixed. Otherwise
            // true maps to "Shown" and false to "Hidden".
            SetChoice(visible, parameters.CommonBoolean(t => t.IsNodeVisible) is { } shown ? shown ? "Shown" : "Hidden" : null);
        } finally { updating = false; }
    }

    /// <summary>
    /// Undoes the subscription made in the constructor so the editor stops holding this panel.
    /// </summary>
    public void Dispose() => editor.Changed -= Refresh;
}
