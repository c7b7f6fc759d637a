/*
 * Links a slider to a parsed number box so that either one can edit the same nullable number.
 * Assigning NumberBox subscribes to the box's value, range and enabled notifications, and each of
 * these calls Synchronize to rebuild the slider's range, steps, value, enabled state and tooltip
 * from the box. Slider value changes flow back through SetNumberValue. The synchronizing flag
 * stops each direction from echoing into the other. A pointer drag gathers its changes and raises
 * ValueCommitted once when it ends.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Teltazo.AvaloniaUI;

public sealed class WpfParsedNumberSlider : Slider
{
    public static readonly AvaloniaProperty NumberBoxProperty = UiProperty.Register(nameof(NumberBox), typeof(IWpfParsedNumberBox), typeof(WpfParsedNumberSlider), new PropertyMetadata(null, OnNumberBoxChanged, null), null);

    /// <summary>
    /// Re-entrancy guard set while the slider writes to the box or rebuilds itself from it.
    /// </summary>
    private bool synchronizing;
    private bool mouseEdit;
    private bool changedDuringMouseEdit;
    /// <summary>
    /// Box value captured at the first change of a drag; it is the old value of the drag's single
    /// commit.
    /// </summary>
    private double? valueBeforeMouseEdit;

    public IWpfParsedNumberBox NumberBox
    {
        get
        {
            return (IWpfParsedNumberBox)GetValue(NumberBoxProperty);
        }

        set
        {
            SetValue(NumberBoxProperty, value);
        }
    }

    /// <summary>
    /// Raised with old and new box values: at once for keyboard or programmatic changes, and once
    /// at the end of a pointer drag.
    /// </summary>
    public event RoutedPropertyChangedEventHandler<double?> ValueCommitted;

    public WpfParsedNumberSlider()
    {
        IsSnapToTickEnabled = false;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // Stays disabled until a number box is attached and Synchronize enables it.
        IsEnabled = false;
    }

    private static void OnNumberBoxChanged(AvaloniaObject sender, AvaloniaPropertyChangedEventArgs e)
    {
        WpfParsedNumberSlider slider = (WpfParsedNumberSlider)sender;
        if (e.OldValue is IWpfParsedNumberBox oldNumberBox)
        {
            oldNumberBox.ValueChanged -= slider.NumberValueChanged;
            oldNumberBox.RangeChanged -= slider.NumberRangeChanged;
            oldNumberBox.PropertyChanged -= slider.NumberEnabledChanged;
        }

        // Drag state from the previous box must not leak into commits for the new one.
        slider.mouseEdit = slider.changedDuringMouseEdit = false;
        if (e.NewValue is IWpfParsedNumberBox newNumberBox)
        {
            newNumberBox.ValueChanged += slider.NumberValueChanged;
            newNumberBox.RangeChanged += slider.NumberRangeChanged;
            newNumberBox.PropertyChanged += slider.NumberEnabledChanged;
        }

        // A full reset, so open bounds widened for the old box are dropped.
        slider.Synchronize(true);
    }

    private void NumberValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
    {
        Synchronize(false);
    }

    private void NumberRangeChanged(object sender, EventArgs e)
    {
        Synchronize(true);
    }

    private void NumberEnabledChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Avalonia.Input.InputElement.IsEnabledProperty)
        {
            Synchronize(false);
        }
    }

    private void Synchronize(bool resetRange)
    {
        if (synchronizing)
        {
            return;
        }

        synchronizing = true;
        try
        {
            IWpfParsedNumberBox numberBox = NumberBox;
            if (numberBox == null)
            {
                IsEnabled = false;
                return;
            }

            // A missing, non-finite or non-positive increment falls back to 0.01.
            double step = double.IsFinite(numberBox.Increment) && numberBox.Increment > 0.0 ? numberBox.Increment : 0.01;
            // An open end is placed 100 steps from the other end, but never less than 1 away. For
            // example, with step 0.5, Minimum null and Maximum 10, the span is 50 and the range
            // becomes -40 to 10.
            double sourceSpan = Math.Max(1.0, Math.Min(step, 8.988465674311578e+305) * 100.0);
            double minimum = numberBox.Minimum ?? (numberBox.Maximum != null ? numberBox.Maximum.Value - sourceSpan : -sourceSpan);
            double maximum = numberBox.Maximum ?? (numberBox.Minimum != null ? numberBox.Minimum.Value + sourceSpan : sourceSpan);
            if (!resetRange)
            {
                // A source can publish its final range after its first value.
                minimum = numberBox.Minimum == null ? Math.Min(minimum, Minimum) : minimum;
                // Keeps open bounds already widened, so the slider does not shrink back as the
                // value moves.
                maximum = numberBox.Maximum == null ? Math.Max(maximum, Maximum) : maximum;
            }

            if (numberBox.Value is { } incomingValue && double.IsFinite(incomingValue))
            {
                // Widen an open range so that it includes a finite source value.
                minimum = numberBox.Minimum == null ? Math.Min(minimum, incomingValue) : minimum;
                maximum = numberBox.Maximum == null ? Math.Max(maximum, incomingValue) : maximum;
            }

            // Forces a non-empty or zero-width range even if the box reports minimum above
            // maximum.
            maximum = Math.Max(minimum, maximum);
            // A difference can overflow even when both ends are finite; for example, -1e308 to
            // 1e308 gives an infinite span.
            if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || !double.IsFinite(maximum - minimum))
            {
                // The range is too wide for the slider; only the number box stays usable.
                IsEnabled = false;
                ToolTip.SetTip(this, "Use the number box for this range; it exceeds the slider's numeric span.");
                return;
            }

            // Raising the maximum first keeps the pair from passing through a state with minimum
            // above maximum.
            if (minimum > Maximum)
            {
                Maximum = maximum;
                Minimum = minimum;
            }
            else
            {
                Minimum = minimum;
                Maximum = maximum;
            }

            SmallChange = step;
            LargeChange = Math.Max(step, (maximum - minimum) / 10.0);
            TickFrequency = step;
            // An unset or non-finite box value shows as 0 clamped into range; for example, a range
            // of 5 to 20 shows 5.
            double currentValue = numberBox.Value is double value && double.IsFinite(value) ? value : Math.Clamp(0.0, minimum, maximum);
            Value = Math.Clamp(currentValue, minimum, maximum);
            // A zero-width range disables the slider even when the box is enabled.
            IsEnabled = numberBox.IsEnabled && maximum > minimum;
            ToolTip.SetTip(this, numberBox.Value == null
                ? $"Not set. Move the slider to set a value ({minimum:G6} to {maximum:G6})."
                : $"{minimum:G6} to {maximum:G6}. Type a value or expression for precise control.");
        }
        finally
        {
            synchronizing = false;
        }
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // Changes made by Synchronize are ignored so that box-driven updates are not written back.
        if (change.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty && !synchronizing && NumberBox != null)
        {
            SetNumberValue(change.GetNewValue<double>());
        }
    }

    private void SetNumberValue(double value)
    {
        double? previous = NumberBox.Value;
        // Only the first change of a drag records the pre-drag value.
        if (mouseEdit && !changedDuringMouseEdit)
        {
            valueBeforeMouseEdit = previous;
        }

        // Suppresses the Synchronize that the box's ValueChanged would trigger during this write.
        synchronizing = true;
        try
        {
            NumberBox.SetCurrentValuePreservingBinding(value);
        }
        finally
        {
            synchronizing = false;
        }

        double? current = NumberBox.Value;
        // The box may parse or coerce the value, so the commit compares what it actually holds.
        if (previous == current)
        {
            return;
        }

        if (mouseEdit)
        {
            changedDuringMouseEdit = true;
            return;
        }

        ValueCommitted?.Invoke(this, new RoutedPropertyChangedEventArgs<double?>(previous, current));
    }

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        mouseEdit = true;
        changedDuringMouseEdit = false;
        base.OnPointerPressed(e);
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A click that leaves the slider's Value unchanged raises no Value change, so an unset box
        // would otherwise stay unset.
        if (mouseEdit && NumberBox?.Value == null)
        {
            // An unset number takes the slider's value on an explicit mouse edit.
            SetNumberValue(Value);
        }

        CompleteMouseEdit();
    }

    protected override void OnPointerCaptureLost(Avalonia.Input.PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        CompleteMouseEdit();
    }

    private void CompleteMouseEdit()
    {
        if (!mouseEdit)
        {
            return;
        }

        mouseEdit = false;
        // A drag that ends where it started raises no commit.
        if (changedDuringMouseEdit && valueBeforeMouseEdit != NumberBox?.Value)
        {
            ValueCommitted?.Invoke(this, new RoutedPropertyChangedEventArgs<double?>(valueBeforeMouseEdit, NumberBox.Value));
        }

        changedDuringMouseEdit = false;
        // Re-reads the box, since a coerced value can leave the thumb out of step with it.
        Synchronize(false);
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Navigation keys give an unset number the slider's value.
        if (NumberBox != null && NumberBox.Value == null
            && e.Key is Avalonia.Input.Key.Up or Avalonia.Input.Key.Down or Avalonia.Input.Key.Home or Avalonia.Input.Key.End
                or Avalonia.Input.Key.PageUp or Avalonia.Input.Key.PageDown or Avalonia.Input.Key.Left or Avalonia.Input.Key.Right)
        {
            SetNumberValue(Value);
        }
    }
}
