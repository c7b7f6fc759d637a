/*
 * Shows enum values as their names in bindings and parses edited names back into the enum.
 */
using Avalonia.Data;
using System.Globalization;

namespace Teltazo.AvaloniaUI;

public sealed class EnumNameConverter : VPGAValueConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Enum ? value.ToString() : value;

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Nullable enum targets are unwrapped; an unparsable name returns DoNothing, so the source
        // keeps its value.
        Type type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (!type.IsEnum) return value;
        return value is string name && Enum.TryParse(type, name, out object result)
            ? result
            : BindingOperations.DoNothing;
    }
}
