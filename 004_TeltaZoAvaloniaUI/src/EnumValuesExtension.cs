/*
 * Supplies every value of EnumType to XAML, for example as a list's items.
 */
using Avalonia.Markup.Xaml;

namespace Teltazo.AvaloniaUI;

public sealed class EnumValuesExtension : MarkupExtension
{
    public Type EnumType { get; set; }
    public override object ProvideValue(IServiceProvider serviceProvider) => Enum.GetValues(EnumType);
}
