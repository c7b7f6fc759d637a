/*
 * Turns render settings into an Avalonia background brush: transparent, a two-stop top-to-bottom
 * gradient, or a solid colour for any other mode. Each colour channel is read as a 0..1 double and
 * converted to a byte.
 */
using Avalonia;
using Avalonia.Media;
using System;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

internal static class BlenderBackgroundBrush
{
    public static IBrush Create(BlenderRenderSettings settings) => settings.BackgroundMode switch
    {
        BlenderBackgroundMode.Transparent => Brushes.Transparent,
        BlenderBackgroundMode.VerticalGradient => CreateVerticalGradient(
            ToColor(settings.GradientTopRed, settings.GradientTopGreen, settings.GradientTopBlue),
            ToColor(settings.GradientBottomRed, settings.GradientBottomGreen, settings.GradientBottomBlue)),
        _ => new SolidColorBrush(
            ToColor(settings.BackgroundRed, settings.BackgroundGreen, settings.BackgroundBlue)),
    };

    /// <summary>
    /// The relative points run from the top edge to the bottom edge of whatever bounds the brush
    /// fills, so the gradient stretches with the control.
    /// </summary>
    public static LinearGradientBrush CreateVerticalGradient(Color top, Color bottom) => new()
    {
        StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0.0, 1.0, RelativeUnit.Relative),
        GradientStops = new GradientStops
        {
            new GradientStop(top, 0.0),
            new GradientStop(bottom, 1.0),
        },
    };

    private static Color ToColor(
        double red,
        double green,
        double blue) => Color.FromRgb(
        ToByte(red),
        ToByte(green),
        ToByte(blue));

    /// <summary>
    /// A non-finite channel becomes 0, and any other value is clamped to 0..1 before scaling. For
    /// example, 0.5 gives 127.5, which Math.Round's default to-even rounding turns into 128.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Round(
        (double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0) * 255.0);
}
