using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using System.Linq;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Reports screen metrics from the screens of the dialog owner window, with fixed fallbacks when no
/// screen is available. AvaloniaDialogs.Owner must be set before any screen-based member is read.
/// </summary>
public static class SystemParameters
{
    private static Screens Screens => VPGATopLevelObjects.AvaloniaDialogs.Owner.Screens;
    private static Screen Primary => Screens.Primary;
    /// <summary>
    /// Pixels are divided by scaling, so 2560 pixels at scaling 2 gives 1280; with no primary
    /// screen the result is 1280.
    /// </summary>
    public static double PrimaryScreenWidth => Primary?.Bounds.Width / Primary?.Scaling ?? 1280;
    public static double PrimaryScreenHeight => Primary?.Bounds.Height / Primary?.Scaling ?? 800;
    public static Rect WorkArea
    {
        get
        {
            // Position stays in pixels while the size is divided by scaling: a working area of
            // 0,0,3840x2120 at scaling 2 gives 0,0,1920x1060.
            Screen screen = Screens.ScreenFromWindow(VPGATopLevelObjects.AvaloniaDialogs.Owner) ?? Primary;
            return screen is null
                ? new Rect(0, 0, 1280, 800)
                : new Rect(screen.WorkingArea.X, screen.WorkingArea.Y,
                    screen.WorkingArea.Width / screen.Scaling, screen.WorkingArea.Height / screen.Scaling);
        }
    }
    /// <summary>
    /// Pixel union of all screens, unscaled: screens at 0,0,1920x1080 and -1280,0,1280x1024 give
    /// -1280,0,3200x1080.
    /// </summary>
    private static PixelRect VirtualBounds
    {
        get
        {
            var screens = Screens.All;
            if (screens.Count == 0) return new PixelRect(0, 0, 1280, 800);
            int left = screens.Min(s => s.Bounds.X);
            int top = screens.Min(s => s.Bounds.Y);
            return new(left, top, screens.Max(s => s.Bounds.Right) - left, screens.Max(s => s.Bounds.Bottom) - top);
        }
    }
    public static double VirtualScreenLeft => VirtualBounds.X;
    public static double VirtualScreenTop => VirtualBounds.Y;
    public static double VirtualScreenWidth => VirtualBounds.Width;
    public static double VirtualScreenHeight => VirtualBounds.Height;
    public static double MinimumHorizontalDragDistance => Application.Current?.PlatformSettings?.GetTapSize(PointerType.Mouse).Width ?? 4;
    public static double MinimumVerticalDragDistance => Application.Current?.PlatformSettings?.GetTapSize(PointerType.Mouse).Height ?? 4;
}
