using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Avalonia;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Persisted settings for the Preview viewport's preset sizes and designated display size.
/// </summary>
public sealed record ViewportSizeSettings
{
    public ViewportSizeMode Mode { get; init; }
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;

    /// <summary>
    /// Normalizes every persisted value into the supported domain.
    /// </summary>
    public ViewportSizeSettings Validated()
    {
        return this with
        {
            Mode = Enum.IsDefined(Mode) ? Mode : ViewportSizeMode.FillWindow,
            Width = Math.Clamp(Width, 64, 16384),
            Height = Math.Clamp(Height, 64, 16384)
        };
    }

    /// <summary>
    /// Gets the user-specific durable settings file location.
    /// </summary>
    internal static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "lordeDex",
        "1.0.0.0",
        "ViewportSize.json");

    /// <summary>
    /// Loads persisted settings from the supplied path or the default user settings path.
    /// Invalid, missing, or inaccessible files produce fit-window defaults.
    /// </summary>
    /// <param name="path">Optional explicit settings file path.</param>
    internal static ViewportSizeSettings Load(string? path = null)
    {
        try
        {
            var json = File.ReadAllText(path ?? SettingsPath);
            // A JSON null literal deserializes to null and becomes the defaults.
            return (JsonSerializer.Deserialize<ViewportSizeSettings>(json) ?? new()).Validated();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// Atomically replaces the persisted settings file after creating its directory.
    /// </summary>
    /// <param name="path">Optional explicit settings file path.</param>
    internal void Save(string? path = null)
    {
        path ??= SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(Validated(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(
                temp,
                json.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n",
                new UTF8Encoding(false));
            // Writing to a unique temp file and then moving it over the target means readers never
            // see a half-written file.
            File.Move(temp, path, true);
        }
        finally
        {
            // The temp file remains only when writing or moving fails, and then it is removed.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Applies these settings to a copy of the supplied render settings.
    /// Fit-window mode uses actual viewport resolution; fixed mode uses its exact dimensions.
    /// </summary>
    internal BlenderRenderSettings ApplyToRenderSettings(BlenderRenderSettings previous)
    {
        var updated = previous.ValidatedCopy();
        updated.ResolutionMode = Mode == ViewportSizeMode.FillWindow
            ? BlenderResolutionMode.Viewport
            : BlenderResolutionMode.Custom;
        // Fit-window mode keeps the previous width and height untouched.
        if (Mode != ViewportSizeMode.FillWindow)
        {
            updated.Width = Width;
            updated.Height = Height;
        }

        return updated;
    }

    /// <summary>
    /// Determines whether settings displayed as the ratio source require resampling.
    /// </summary>
    internal static bool UsesViewportResolution(BlenderRenderSettings settings)
        => settings.ResolutionMode is >= 0 and <= (BlenderResolutionMode)6;

    /// <summary>
    /// Calculates the render-pixel rectangle that should display what the camera sees.
    /// Fit Window returns the complete available viewport. Fixed displayed-size modes
    /// preserve aspect ratio and center the accurate WYSIWYG rectangle.
    /// </summary>
    /// <param name="available">Available panel size in device-independent Avalonia units.</param>
    /// <param name="scaling">Panel render scaling from Avalonia.</param>
    public Rect CalculateBounds(Size available, double scaling)
    {
        // An empty or non-finite panel yields an empty rectangle instead of a division by zero.
        if (!double.IsFinite(available.Width) || !double.IsFinite(available.Height) ||
            available.Width <= 0.0 || available.Height <= 0.0)
        {
            return new();
        }

        // A zero, negative or non-finite scaling falls back to 1.0 so that the divisions below
        // stay finite.
        if (!double.IsFinite(scaling) || scaling <= 0.0)
        {
            scaling = 1.0;
        }

        if (Mode == ViewportSizeMode.FillWindow)
        {
            return new(available);
        }

        // Validation clamps each side to at least 64, so the divisor and ratio units below are
        // never zero.
        var settings = Validated();
        // Work in device pixels so the floors land on physical pixel edges; the result is divided
        // by the scaling again on return.
        var availableWidth = Math.Max(1, (int)Math.Floor(available.Width * scaling));
        var availableHeight = Math.Max(1, (int)Math.Floor(available.Height * scaling));
        // The smaller axis ratio fits the whole image, e.g. a 1000×1000 panel with 1920×1080 gives
        // min(0.52, 0.93) = 0.52, about 1000×562.
        var scale = Math.Min(
            availableWidth / (double)settings.Width,
            availableHeight / (double)settings.Height);
        if (settings.Mode == ViewportSizeMode.ActualPixels)
        {
            // Actual-pixels mode never enlarges the image, so at most one render pixel maps to one
            // device pixel; it still shrinks to fit.
            scale = Math.Min(1.0, scale);
        }

        var width = Math.Clamp((int)Math.Floor(settings.Width * scale), 1, availableWidth);
        var height = Math.Clamp((int)Math.Floor(settings.Height * scale), 1, availableHeight);

        // Reducing the size by the greatest common divisor gives the smallest whole-pixel step of
        // the ratio, e.g. 1920×1080 has divisor 120, so each unit is 16×9.
        int gcd(int a, int b) => b == 0 ? a : gcd(b, a % b);
        var divisor = gcd(settings.Width, settings.Height);
        var ratioWidth = settings.Width / divisor;
        var ratioHeight = settings.Height / divisor;
        // Snapping to whole ratio units keeps the aspect exact after flooring; when the rectangle
        // is smaller than one unit, the floored size is kept as it is.
        var units = Math.Min(width / ratioWidth, height / ratioHeight);
        if (units > 0)
        {
            width = ratioWidth * units;
            height = ratioHeight * units;
        }

        // The centring offset is floored in device pixels, so any odd pixel of slack ends up on
        // the right or bottom side.
        return new(
            Math.Floor((availableWidth - width) / 2.0) / scaling,
            Math.Floor((availableHeight - height) / 2.0) / scaling,
            width / scaling,
            height / scaling);
    }
}
