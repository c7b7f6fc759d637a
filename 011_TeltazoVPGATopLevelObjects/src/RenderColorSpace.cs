namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Saved swatch colors are authored as display-referred sRGB. Physically based renderers
/// must convert those authored component values to linear color before scene lighting.
/// </summary>
internal static class RenderColorSpace
{
    internal static double SrgbToLinear(double value)
    {
        // NaN and infinities become 0; other inputs are clamped to 0..1 before the sRGB curve.
        double clamped = double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0d;
        // The piecewise sRGB decode: 0.04045 maps to about 0.00313, and 0.5 to about 0.214.
        return clamped <= 0.04045d ? clamped / 12.92d : Math.Pow((clamped + 0.055d) / 1.055d, 2.4d);
    }

    internal static float[] LinearRgb(double red, double green, double blue)
        => [(float)SrgbToLinear(red), (float)SrgbToLinear(green), (float)SrgbToLinear(blue)];
}
