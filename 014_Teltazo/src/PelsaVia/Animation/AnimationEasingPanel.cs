/*
 * Builds a side panel that shows and edits easing on the animation intervals next to the selected
 * keyframes. Refresh reads the selection and asks the editor for the intervals on the chosen side
 * of each key. It then pushes their shared preset, strength and ease durations into the controls,
 * and leaves a control blank when the intervals disagree. User changes go through Apply or
 * ApplyDuration to the editor, which then call Refresh again. The updating flag mutes the change
 * events raised by Refresh's own writes, so they are not sent back to the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation;

internal sealed class AnimationEasingPanel : StackPanel
{
    private readonly AnimationEditor editor;
    /// <summary>
    /// Called on each use, so the panel always works on the current selection; when no delegate is
    /// given it reads the editor's selected nodes.
    /// </summary>
    private readonly Func<IReadOnlyList<GraphNode>> selection;
    /// <summary>
    /// Index 0 targets the interval after each key and index 1 the one before; every call passes
    /// SelectedIndex == 1 as the "before" flag.
    /// </summary>
    private readonly ComboBox side = new()
    {
        ItemsSource = new[] { "After key", "Before key" },
        SelectedIndex = 0,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    /// <summary>
    /// Starts with no selection; Refresh sets SelectedItem to null when the intervals carry
    /// different presets, which shows the placeholder.
    /// </summary>
    private readonly ComboBox preset = new()
    {
        ItemsSource = new[] { "Linear", "Ease In", "Ease Out", "Ease In/Out" },
        PlaceholderText = "Custom / mixed",
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private readonly NumericUpDown strength = new()
    {
        Minimum = 0, Maximum = 100, Increment = 5, FormatString = "0.#",
        MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private readonly Grid strengthRow;
    private readonly AnimationEaseDurationRow easeIn;
    private readonly AnimationEaseDurationRow easeOut;
    private readonly TextBlock scope = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock help = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// True while Refresh writes control values; the handlers check it so programmatic changes are
    /// not applied as edits.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Segments resolved by the last Refresh; RefreshDuration reads them, while Apply and
    /// ApplyDuration resolve the segments again from the current selection.
    /// </summary>
    private IReadOnlyList<IwAnimationSegment> intervals = Array.Empty<IwAnimationSegment>();

    internal AnimationEasingPanel(AnimationEditor editor,
                                  Func<IReadOnlyList<GraphNode>>? selection = null,
                                  string prefix = "Animation",
                                  bool showExplanation = true)
    {
        this.editor = editor;
        this.selection = selection ?? (() => editor.Selection.SelectedNodes);
        Name = prefix + "EasingProperties";
        Spacing = 8;
        Margin = new Avalonia.Thickness(6, 3, 6, 5);
        side.Name = prefix + "EasingSide";
        preset.Name = prefix + "EasingPreset";
        strength.Name = prefix + "EasingStrength";

        Children.Add(new TextBlock { Text = "Interval easing", FontWeight = FontWeight.SemiBold });
        Children.Add(side);
        if (showExplanation) Children.Add(scope);
        Children.Add(preset);
        strengthRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*"),
            ColumnSpacing = 4
        };
        strengthRow.Children.Add(new TextBlock
        {
            Text = "Strength (%)", FontSize = 11, VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(strength, 1); strengthRow.Children.Add(strength);
        Children.Add(strengthRow);
        easeIn = new AnimationEaseDurationRow(
            "Ease-in", Control("EaseIn"));
        easeOut = new AnimationEaseDurationRow(
            "Ease-out", Control("EaseOut"));
        Children.Add(easeIn);
        Children.Add(easeOut);
        if (showExplanation) Children.Add(help);

        ToolTip.SetTip(preset, "Presets start at 20% for each enabled side. Spatial motion uses interval duration; " +
            "scalar F-curves use tangent strength. Spatial path shapes are unchanged.");
        ToolTip.SetTip(strength, "0% gives linear timing; 100% gives zero speed at the eased endpoint. " +
            "Ease In/Out at 100% uses smoothstep. Matching spatial tangents automatically bypass easing at their shared key.");

        // Local factory for the ease-duration inputs, with the same 0–100 range and step of 5 as
        // strength.
        NumericUpDown Control(string name) => new() { Name = prefix + name, Minimum = 0, Maximum = 100, Increment = 5, FormatString = "0.#", MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        side.SelectionChanged += (_, _) => { if (!updating) Refresh(); };
        // Picking a preset applies it at 20% strength, as the tooltip states; a disabled preset
        // box sends nothing.
        preset.SelectionChanged += (_, _) => { if (!updating && preset.SelectedItem is string choice && preset.IsEnabled) Apply(choice, 20); };
        // Editing strength reapplies the current preset with the new percentage; a cleared (null)
        // value or a blank preset is ignored.
        strength.ValueChanged += (_, _) => { if (!updating && strength.IsEnabled && preset.SelectedItem is string choice && strength.Value is { } value) Apply(choice, (double)value); };
        easeIn.Number.ValueChanged += (_, _) => ApplyDuration(true, easeIn.Number);
        easeOut.Number.ValueChanged += (_, _) => ApplyDuration(false, easeOut.Number);
        // The first Refresh fills the controls and hides the panel when the selection has no
        // easing intervals.
        Refresh();
    }

    private void ApplyDuration(bool atStart, NumericUpDown number)
    {
        // Skips changes made during Refresh, changes from a disabled row, and a value cleared to
        // null.
        if (updating || !number.IsEffectivelyEnabled || number.Value is not { } value) return;
        // atStart true edits ease-in and false edits ease-out, on every segment on the chosen
        // side.
        editor.SetIntervalEaseDuration(editor.EasingSegments(selection(), side.SelectedIndex == 1), atStart, (double)value);
        Refresh();
    }
    private void Apply(string choice, double value)
    {
        editor.SetIntervalEasing(editor.EasingSegments(selection(), side.SelectedIndex == 1), choice, value);
        Refresh();
    }

    internal void Refresh()
    {
        // Returns at once if Refresh is called while a refresh is already running.
        if (updating) return;
        updating = true;
        try
        {
            var nodes = selection();
            // The side chooser appears only when at least one selected keyframe is owned by the
            // editor's selection.
            bool supportedKeys = nodes.OfType<IwAnimationKeyframe>().Any(editor.Selection.Owns);
            side.IsVisible = supportedKeys;
            intervals = editor.EasingSegments(nodes, side.SelectedIndex == 1);
            // If the chosen side yields nothing, for example "After key" on the last key, the box
            // flips to the other side when that side has intervals. The updating flag keeps the
            // flip from re-entering Refresh.
            if (supportedKeys && intervals.Count == 0)
            {
                var other = editor.EasingSegments(nodes, side.SelectedIndex != 1);
                if (other.Count > 0)
                {
                    side.SelectedIndex = side.SelectedIndex == 1 ? 0 : 1;
                    intervals = other;
                }
            }
            // Hides the whole panel when no interval qualifies; the finally block still clears
            // updating on this early return.
            IsVisible = intervals.Count > 0;
            if (!IsVisible) return;
            bool step = intervals.Any(s => s.PositionPath == "Constant");
            // Distinct easing values: one entry means every interval agrees, so the preset and
            // strength show it; several entries leave both blank.
            var values = intervals.Select(AnimationEditor.IntervalEasing).Distinct().ToArray();
            string? selected = values.Length == 1 ? values[0].Preset : null;
            preset.IsEnabled = SetEasingAnimationCmd.CanExecute(editor, intervals, false);
            preset.SelectedItem = selected;
            // Strength is editable only for a single shared preset other than Linear.
            strength.IsEnabled = preset.IsEnabled && selected is not null and not "Linear";
            // A non-finite percent is shown as an empty field.
            strength.Value = values.Length == 1 && double.IsFinite(values[0].Percent) ? (decimal)values[0].Percent : null;
            bool spatial = intervals.All(IwAnimationPathInterpolation.IsSpatial);
            // The strength row needs every interval on a scalar channel, and the duration rows
            // need every interval spatial, so a mixed selection can show neither.
            strengthRow.IsVisible = intervals.All(s => s.Channel.IsScalar);
            easeIn.IsVisible = easeOut.IsVisible = spatial;
            if (spatial)
            {
                RefreshDuration(easeIn, true);
                RefreshDuration(easeOut, false);
            }
            // One interval from 1 s to 3 s reads "1–3 s (2 s)"; several read as a count.
            scope.Text = intervals.Count == 1
                ? $"{intervals[0].Start:0.##}–{intervals[0].End:0.##} s ({intervals[0].Duration:0.##} s)"
                : $"{intervals.Count} selected intervals";
            bool anySpatial = intervals.Any(IwAnimationPathInterpolation.IsSpatial);
            bool anyDuration = intervals.Any(s => { var e = s.EffectiveEasing; return e.EaseOut != s.EaseIn || e.EaseIn != s.EaseOut; });
            // The message for constant (step) intervals takes priority, then the spatial messages,
            // then the scalar message.
            help.Text = step ? "Step holds do not ease. Change interpolation first." :
                anySpatial ? (anyDuration ? "Matching tangents bypass easing. Percentages follow interval length." :
                    "Percentages follow interval length. Durations totaling over 100% are fitted to the interval.") :
                "100% easing stops at the eased end. Use Linear for motion through intermediate keys.";
        }
        finally { updating = false; }
        // Shows the shared ease duration for one side, or blank when intervals differ; enabling
        // uses CanExecute with its flag set true, unlike the preset check.
        void RefreshDuration(AnimationEaseDurationRow row, bool start)
        {
            var durations = intervals.Select(s => start ? s.EaseIn : s.EaseOut).Distinct().ToArray();
            row.Number.IsEnabled = SetEasingAnimationCmd.CanExecute(editor, intervals, true);
            row.Number.Value = durations.Length == 1 ? (decimal)durations[0] : null;
            row.Refresh(intervals, start);
        }
    }
}
