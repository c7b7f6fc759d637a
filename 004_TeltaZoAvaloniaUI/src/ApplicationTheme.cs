/*
 * Picks light or dark theme variants for windows and for the application, and publishes a matching
 * set of named brushes into the application resources. ApplyToWindow chooses one window's variant,
 * and ApplyToOpenWindows and the single-argument ApplyToForm both go through it. The two-argument
 * ApplyToForm forces a variant directly. ApplyPalette rewrites the brush resources and the
 * application-wide variant together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;



public static class ApplicationTheme
{
    /// <summary>
    /// Does nothing for null. When RenderCompanionHost.IsMonitor is true, the window copies the
    /// application's requested variant, and falls back to Light if there is no current application
    /// or no variant. Otherwise Dark is chosen only when platform settings exist and say Dark, so
    /// missing settings also give Light.
    /// </summary>
    public static void ApplyToWindow(Window? window)
    {

        if (window == null)
            return;

        window.RequestedThemeVariant = RenderCompanionHost.IsMonitor
            ? Application.Current?.RequestedThemeVariant ?? ThemeVariant.Light
            : Global.PlatformSettings?.ApplicationColorTheme == UIColorThemeType.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    public static readonly Avalonia.Media.Color DarkSurface = Avalonia.Media.Color.FromRgb(0x25, 0x25, 0x26);
    public static readonly Avalonia.Media.Color DarkAlternateSurface = Avalonia.Media.Color.FromRgb(0x2D, 0x2D, 0x30);
    public static readonly Avalonia.Media.Color DarkControlSurface = Avalonia.Media.Color.FromRgb(0x25, 0x25, 0x26);
    public static readonly Avalonia.Media.Color DarkForeground = Avalonia.Media.Color.FromRgb(0xF1, 0xF1, 0xF1);

    public static void ApplyToOpenWindows()
    {
        // Only a classic desktop lifetime exposes a window list, so under any other lifetime no
        // window is touched.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        foreach (var window in desktop.Windows)
            ApplyToWindow(window);
    }

    public static void ApplyToForm(Control? control)
    {
        // Nothing happens unless the control's top level is a Window; popups and other top levels
        // are skipped.
        if (TopLevel.GetTopLevel(control) is Window window)
            ApplyToWindow(window);
    }

    /// <summary>
    /// Skips the lookup that ApplyToWindow does and forces the variant from the flag alone.
    /// </summary>
    public static void ApplyToForm(Control? control, bool dark)
    {
        if (TopLevel.GetTopLevel(control) is Window window)
            window.RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    public static void ApplyPalette(UIColorThemeType colorTheme)
    {
        var application = Application.Current;
        if (application == null)
            return;

        bool dark = colorTheme == UIColorThemeType.Dark;
        // Each call stores a new SolidColorBrush under the key and replaces whatever the key held,
        // so calling again with the other theme swaps the whole palette.
        void Brush(string key, Color color) => application.Resources[key] = new SolidColorBrush(color);

        Brush("ApplicationSurfaceBrush", dark ? Color.FromRgb(0x25, 0x25, 0x26) : Colors.WhiteSmoke);
        Brush("ApplicationAlternateSurfaceBrush", dark ? Color.FromRgb(0x2D, 0x2D, 0x30) : Colors.WhiteSmoke);
        Brush("ApplicationControlSurfaceBrush", dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
        Brush("ApplicationControlHoverBrush", dark ? Color.FromRgb(0x3E, 0x3E, 0x42) : Color.FromRgb(0xD5, 0xF1, 0xFE));
        Brush("ApplicationControlSelectionBrush", dark ? Color.FromRgb(0x09, 0x47, 0x71) : Color.FromRgb(0x9B, 0xDD, 0xFB));
        Brush("ApplicationForegroundBrush", dark ? Color.FromRgb(0xF1, 0xF1, 0xF1) : Colors.Black);
        Brush("ApplicationSecondaryForegroundBrush", dark ? Color.FromRgb(0xD0, 0xD0, 0xD0) : Color.FromRgb(0x55, 0x55, 0x55));
        Brush("ApplicationBorderBrush", dark ? Color.FromRgb(0x3F, 0x3F, 0x46) : Color.FromRgb(0xA9, 0xA9, 0xA9));
        Brush("ApplicationAccentBrush", dark ? Color.FromRgb(0x8A, 0xB4, 0xF8) : Colors.DarkBlue);
        // The focus border brush is the same in both themes.
        Brush("ApplicationFocusBorderBrush", Colors.Red);
        Brush("ApplicationSuccessBrush", dark ? Color.FromRgb(0x7B, 0xD8, 0x8F) : Color.FromRgb(0x1B, 0x7F, 0x37));
        Brush("ApplicationErrorBrush", dark ? Color.FromRgb(0xFF, 0xA0, 0xA0) : Color.FromRgb(0xB0, 0x2A, 0x2A));

        // Set after the brushes so the palette and the application variant switch together. A
        // window that has its own RequestedThemeVariant set keeps that value.
        application.RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}
