using Avalonia;
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Hosts the viewport and gives it the rectangle its size settings call for: the whole panel in
/// Fit Window mode, otherwise the defined render frame centred in the panel (see
/// ViewportSizeSettings.CalculateBounds). Around a smaller frame the panel's background shows.
/// </summary>
public class ViewportFrame : Decorator
{
    public ViewportSizeSettings Settings { get; private set; } = new();

    /// <summary>
    /// Reads the saved size settings (defaults when there are none) and lays the viewport out
    /// again with them.
    /// </summary>
    public void RestoreSettings()
    {
        Settings = ViewportSizeSettings.Load();
        InvalidateArrange();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Child?.Arrange(Settings.CalculateBounds(finalSize, TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0));
        return finalSize;
    }
}
