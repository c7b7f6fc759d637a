/*
 * A grid row holding a label, a text with the ease time in seconds, and a numeric ease box.
 * DurationText turns a segment's effective ease percentage into seconds, and Refresh reduces the
 * texts for several selected intervals to one summary.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>An ease spinner row that also shows the corresponding time in seconds.</summary>
internal sealed class AnimationEaseDurationRow : Grid
{
    private readonly TextBlock seconds;

    internal NumericUpDown Number { get; }
    internal WpfParsedPercentNumberBox PercentNumber { get; }

    /// <summary>
    /// Each public constructor records its box in one property, and the other property stays null.
    /// </summary>
    internal AnimationEaseDurationRow(string label, NumericUpDown number)
        : this(label, number, false) => Number = number;

    internal AnimationEaseDurationRow(string label, WpfParsedPercentNumberBox number)
        : this(label, number, true) => PercentNumber = number;

    private AnimationEaseDurationRow(string label, Control number, bool percentage)
    {
        // The percentage layout adds a fourth column and gives the box twice the share of the
        // remaining width.
        ColumnDefinitions = new(percentage ? "62,Auto,2*,*" : "62,Auto,*");
        ColumnSpacing = 3;
        Children.Add(new TextBlock
        {
            Text = percentage ? label : label + " %",
            FontSize = 11, VerticalAlignment = VerticalAlignment.Center
        });
        seconds = new TextBlock
        {
            Name = number.Name + "Time", FontSize = 11, MaxWidth = 82,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(seconds, 1); Children.Add(seconds);
        Grid.SetColumn(number, 2); Children.Add(number);
        ToolTip.SetTip(number,
            "Percentage of the adjacent interval used for easing. 20% of a 2-second interval is 0.4 seconds. " +
            "Retiming keeps the percentage. If both durations total over 100%, they are fitted proportionally.");
    }

    /// <summary>The effective duration for the start or end of an interval.</summary>
    internal static string DurationText(IwAnimationSegment segment, bool atStart)
    {
        if (segment is null) return "—";
        // A "Constant" position path means a step with no easing. "off" means the effective ease
        // is zero even though an ease was authored.
        if (segment.PositionPath == "Constant") return "off: Step";
        var effective = segment.EffectiveEasing;
        var chosen = atStart ? effective.EaseIn : effective.EaseOut;
        var authored = atStart ? segment.EaseIn : segment.EaseOut;
        if (chosen == 0 && authored > 0) return "off";
        var fractions = IwAnimationTiming.DurationFractions(effective.EaseIn, effective.EaseOut);
        // The interval length times the fraction from DurationFractions. A fraction of 0.2 on a
        // 2-second interval prints "0.4 s", with up to three decimals. " fitted" is added when the
        // two effective percentages total more than 100.
        var duration = segment.Duration * (atStart ? fractions.EaseIn : fractions.EaseOut);
        return $"{duration:0.###} s" + (effective.EaseIn + effective.EaseOut > 100 ? " fitted" : "");
    }

    internal void Refresh(System.Collections.Generic.IEnumerable<IwAnimationSegment> intervals, bool atStart)
    {
        var values = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(intervals, s => DurationText(s, atStart))));
        // One distinct text is shown as is, none shows a dash, and several show "varies" with the
        // tooltip listing each value.
        var text = values.Length == 1 ? values[0] : values.Length == 0 ? "—" : "varies";
        seconds.Text = "(" + text + ")";
        ToolTip.SetTip(seconds, values.Length > 1 ? string.Join(", ", values) : text);
    }
}
