using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Sets IsShuttingDown once the main window closes or the desktop lifetime exits, whichever comes
/// first.
/// </summary>
public static class ApplicationLifecycle
{
    private static bool registered;

    public static bool IsShuttingDown { get; private set; }

    public static void Initialize(Window mainWindow)
    {
        // Only the first window passed in is hooked; later calls are ignored.
        if (registered)
        {
            return;
        }
        registered = true;
        mainWindow.Closed += (_, _) => IsShuttingDown = true;
        if (Avalonia.Application.Current.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Exit += (_, _) => IsShuttingDown = true;
        }
    }
}
