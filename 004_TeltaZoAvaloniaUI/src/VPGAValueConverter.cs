/*
 * Formats a nullable double as text with a unit suffix and reads the number back; the base class
 * is also a markup extension that returns itself, so a converter can be used directly in XAML.
 * Convert takes its decimal places from the open context, or uses 3 places and no units when no
 * context is open. It then drops trailing zero places with RemoveZeroDecimalPlaces and formats
 * with the matching N specifier. ConvertBack parses the text before the first space and returns a
 * value only for int? targets.
 */
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Text;

namespace Teltazo.AvaloniaUI;

public abstract class VPGAValueConverter : MarkupExtension, IValueConverter
{
    public abstract object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
    public abstract object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);

    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    /// <summary>
    /// Counts down from the given number of places and stops at the first place whose digit, (value
    /// × 10^d) % 10, is not zero. For example, 1.25 with 3 places gives 1250 % 10 = 0, then 125 %
    /// 10 = 5, so it returns 2. A whole number, or zero, returns 0.
    /// </summary>
    public int RemoveZeroDecimalPlaces(double value, int numCurrentDecimalPlaces)
    {
        int decimalPlaces = numCurrentDecimalPlaces;

        for (; decimalPlaces > 0; decimalPlaces -= 1)
        {
            double power = Math.Pow(10, decimalPlaces);
            double computation = (value * power) % 10;
            if (computation != 0)
                break;
        }

        return decimalPlaces;
    }
}

public class NullableDoublePercentConverter : VPGAValueConverter
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null)
            return null;

        // With no open context, units stays null and formats as empty text, which leaves a
        // trailing space after the number.
        string units = null;
        int placesToDisplay = 3;
        if (Global.OpenContext != null)
        {
            units = "%";
            placesToDisplay = Global.OpenContext.DecimalPlacesToDisplay;
        }

        // The unboxing cast needs the boxed value to be a double; a boxed double? with a value
        // boxes as a double.
        placesToDisplay = RemoveZeroDecimalPlaces((double)value, placesToDisplay);

        var s = new StringBuilder();
        // Only counts 0 to 12 are formatted; any other count leaves the result empty. AppendFormat
        // has no format provider here, so N uses the current culture rather than the culture
        // argument.
        switch (placesToDisplay)
        {
            case 0:
                s.AppendFormat("{0:N0} {1}", value, units);
                break;
            case 1:
                s.AppendFormat("{0:N1} {1}", value, units);
                break;
            case 2:
                s.AppendFormat("{0:N2} {1}", value, units);
                break;
            case 3:
                s.AppendFormat("{0:N3} {1}", value, units);
                break;
            case 4:
                s.AppendFormat("{0:N4} {1}", value, units);
                break;
            case 5:
                s.AppendFormat("{0:N5} {1}", value, units);
                break;
            case 6:
                s.AppendFormat("{0:N6} {1}", value, units);
                break;
            case 7:
                s.AppendFormat("{0:N7} {1}", value, units);
                break;
            case 8:
                s.AppendFormat("{0:N8} {1}", value, units);
                break;
            case 9:
                s.AppendFormat("{0:N9} {1}", value, units);
                break;
            case 10:
                s.AppendFormat("{0:N10} {1}", value, units);
                break;
            case 11:
                s.AppendFormat("{0:N11} {1}", value, units);
                break;
            case 12:
                s.AppendFormat("{0:N12} {1}", value, units);
                break;
        }

        return s.ToString();
    }

    public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null)
            return null;

        // The number is the text before the first space; for example, "12.5 %" gives "12.5".
        string[] parts = value.ToString().Split(' ');
        try
        {
            var d = (double?)System.Convert.ToDouble(parts[0]);
            // The cast to int truncates toward zero, so 12.7 becomes 12; any target type other
            // than int? gets null.
            if (targetType == typeof(int?))
                return d.HasValue ? (int?)d.Value : null;
        }
        catch
        {
            return null;
        }
        return null;
    }
}

/// <summary>
/// Works the same way as the percent converter, but uses "deg" as the unit when a context is open.
/// </summary>
public class NullableDoubleAngleConverter : VPGAValueConverter
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null)
            return null;

        string units = null;
        int placesToDisplay = 3;
        if (Global.OpenContext != null)
        {
            units = "deg";
            placesToDisplay = Global.OpenContext.DecimalPlacesToDisplay;
        }

        // Trailing zero places are dropped in the same way, so 90.000 with 3 places is shown as
        // "90 deg".
        placesToDisplay = RemoveZeroDecimalPlaces((double)value, placesToDisplay);

        var s = new StringBuilder();
        switch (placesToDisplay)
        {
            case 0:
                s.AppendFormat("{0:N0} {1}", value, units);
                break;
            case 1:
                s.AppendFormat("{0:N1} {1}", value, units);
                break;
            case 2:
                s.AppendFormat("{0:N2} {1}", value, units);
                break;
            case 3:
                s.AppendFormat("{0:N3} {1}", value, units);
                break;
            case 4:
                s.AppendFormat("{0:N4} {1}", value, units);
                break;
            case 5:
                s.AppendFormat("{0:N5} {1}", value, units);
                break;
            case 6:
                s.AppendFormat("{0:N6} {1}", value, units);
                break;
            case 7:
                s.AppendFormat("{0:N7} {1}", value, units);
                break;
            case 8:
                s.AppendFormat("{0:N8} {1}", value, units);
                break;
            case 9:
                s.AppendFormat("{0:N9} {1}", value, units);
                break;
            case 10:
                s.AppendFormat("{0:N10} {1}", value, units);
                break;
            case 11:
                s.AppendFormat("{0:N11} {1}", value, units);
                break;
            case 12:
                s.AppendFormat("{0:N12} {1}", value, units);
                break;
        }

        return s.ToString();
    }

    public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null)
            return null;

        string[] parts = value.ToString().Split(' ');
        try
        {
            // Only the text before the first space is parsed, so the "deg" suffix is ignored;
            // failed parses and targets other than int? give null.
            var d = (double?)System.Convert.ToDouble(parts[0]);
            if (targetType == typeof(int?))
                return d.HasValue ? (int?)d.Value : null;
        }
        catch
        {
            return null;
        }
        return null;
    }
}
