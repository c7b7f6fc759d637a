/*
 * Holds a fixed list of named render and display sizes for the viewport, ending with a
 * zero-by-zero entry that stands for a user-chosen custom size or ratio.
 */
namespace Teltazo.AvaloniaUI;

/// <summary>
/// A fixed render/display-size preset.
/// </summary>
internal sealed record ViewportSizePreset(string Name, int Width, int Height)
{
    /// <summary>
    /// Built-in presets.
    /// </summary>
    internal static readonly ViewportSizePreset[] All =
    {
        new("HD (16:9)", 1280, 720),
        new("Full HD (16:9)", 1920, 1080),
        new("QHD / 1440p (16:9)", 2560, 1440),
        new("4K UHD (16:9)", 3840, 2160),
        new("4K DCI", 4096, 2160),
        new("8K UHD (16:9)", 7680, 4320),
        new("Square (1:1)", 1080, 1080),
        new("Portrait (9:16)", 1080, 1920),
        new("Standard (4:3)", 1440, 1080),
        new("Photo (3:2)", 1620, 1080),
        new("Widescreen (16:10)", 1920, 1200),
        new("Ultrawide (21:9)", 2520, 1080),
        new("Custom size / ratio", 0, 0)
    };

    /// <summary>
    /// A nonzero width gives, for example, "Full HD (16:9) — 1920 × 1080"; the zero-width custom
    /// entry shows its name alone.
    /// </summary>
    public override string ToString() => Width != 0 ? $"{Name} — {Width} × {Height}" : Name;
}
