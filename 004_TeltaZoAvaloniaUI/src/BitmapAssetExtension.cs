/*
 * Loads a bitmap from application assets at the Source URI when XAML evaluates the extension;
 * Source must be an absolute URI.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Teltazo.AvaloniaUI;

public sealed class BitmapAssetExtension : MarkupExtension
{
    public string Source { get; set; } = "";
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        using var stream = AssetLoader.Open(new Uri(Source));
        return new Bitmap(stream);
    }
}
