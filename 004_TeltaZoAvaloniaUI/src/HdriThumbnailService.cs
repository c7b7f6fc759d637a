/*
 * Builds the HDRI browser's list by scanning a folder tree for supported environment files, sorted
 * by path ignoring case. It loads each environment's beside-it PNG icon, first creating one where
 * none exists. Icon creation scales the image down by nearest sampling, tone-maps it, and writes
 * it through a temporary file. A failure to create or read an icon becomes that item's Error text,
 * and the scan goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using Teltazo.Imaging;

namespace Teltazo.AvaloniaUI;

/// <summary>One environment of the HDRI library as the browser shows it.</summary>
internal sealed class HdriBrowserItem
{
    public string EnvironmentPath { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string RelativeDirectory { get; init; } = string.Empty;
    public BitmapSource? Thumbnail { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// The tooltip is the path alone, or the path with the error on a second line.
    /// </summary>
    public string ToolTip => string.IsNullOrWhiteSpace(Error) ? EnvironmentPath : EnvironmentPath + Environment.NewLine + Error;
}

/// <summary>
/// Lists the HDR and EXR environments under a library folder. Each environment's PNG icon sits
/// beside it with the same name; a missing icon is made from the environment, exposed so the
/// image's average brightness shows as mid grey.
/// </summary>
internal static class HdriThumbnailService
{
    private const int IconWidth = 460;
    private const int IconHeight = 230;

    internal static List<HdriBrowserItem> Scan(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // The full root path is what each item's relative directory is measured from.
        string root = Path.GetFullPath(folder);
        List<HdriBrowserItem> items = [];
        foreach (string path in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
                     .Where(WpfHDRISettingsWindow.IsSupportedEnvironmentFile)
                     .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            string iconPath = Path.ChangeExtension(path, ".png");
            string? error = null;
            // An existing icon is reused as it is and never regenerated.
            if (!File.Exists(iconPath))
            {
                try
                {
                    CreateIcon(path, iconPath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or OverflowException)
                {
                    error = "Icon not created: " + exception.Message;
                }
            }
            BitmapSource? thumbnail = null;
            // An icon that exists but cannot be loaded adds a message only when creation has not
            // already set one.
            if (File.Exists(iconPath) && !TextureBitmapThumbnailCache.TryLoadImage(iconPath, IconWidth, out thumbnail))
                error ??= "The icon could not be read.";
            // An environment directly in the root gives ".", which is stored as an empty string.
            string relative = Path.GetRelativePath(root, Path.GetDirectoryName(path)!);
            items.Add(new HdriBrowserItem
            {
                EnvironmentPath = path,
                DisplayName = Path.GetFileNameWithoutExtension(path),
                RelativeDirectory = relative == "." ? string.Empty : relative,
                Thumbnail = thumbnail,
                Error = error
            });
        }
        return items;
    }

    /// <summary>
    /// Samples the equirectangular environment down to the icon size and tone-maps it
    /// (Reinhard after scaling the mean intensity to 0.18), then writes it as PNG.
    /// </summary>
    private static void CreateIcon(string environmentPath, string iconPath)
    {
        IwHDRIImage image = new(environmentPath);
        image.ReadFile();
        // A read that yields no pixels, or reports a different file than the one requested, is
        // rejected.
        if (image.ImageData == null || image.WidthOfScanLine <= 0 || image.NumberOfScanlines <= 0 ||
            !string.Equals(Path.GetFullPath(image.HDRIFIleName), Path.GetFullPath(environmentPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The environment could not be read.");
        double mean = image.ImageData.Average(pixel => (pixel.x + pixel.y + pixel.z) / 3.0);
        // A mean of 0.36 gives exposure 0.5, which brings the average to 0.18; a mean of zero or
        // less leaves the exposure at 1.
        double exposure = mean > 0.0 ? 0.18 / mean : 1.0;
        using SKBitmap icon = new(IconWidth, IconHeight, SKColorType.Rgba8888, SKAlphaType.Opaque);
        Span<byte> pixels = icon.GetPixelSpan();
        for (int y = 0; y < IconHeight; y++)
        {
            // Each icon row samples near the centre of its band of source rows: with 2000
            // scanlines, y = 0 reads row 4. Math.Min keeps the last index in range.
            int sourceY = Math.Min(image.NumberOfScanlines - 1, (int)((y + 0.5) * image.NumberOfScanlines / IconHeight));
            for (int x = 0; x < IconWidth; x++)
            {
                int sourceX = Math.Min(image.WidthOfScanLine - 1, (int)((x + 0.5) * image.WidthOfScanLine / IconWidth));
                var pixel = image.ImageData[sourceY * image.WidthOfScanLine + sourceX];
                int offset = (y * IconWidth + x) * 4;
                pixels[offset] = ToDisplay(pixel.x * exposure);
                pixels[offset + 1] = ToDisplay(pixel.y * exposure);
                pixels[offset + 2] = ToDisplay(pixel.z * exposure);
                pixels[offset + 3] = 255;
            }
        }
        // The unique temporary name keeps parallel writers apart. A move that finds the icon
        // already present throws IOException, which Scan records; finally removes any leftover
        // temporary file.
        string temporary = iconPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (SKData data = icon.Encode(SKEncodedImageFormat.Png, 100))
            using (FileStream stream = File.Create(temporary))
                data.SaveTo(stream);
            File.Move(temporary, iconPath, false);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static byte ToDisplay(double linear)
    {
        // Reinhard x/(1+x) treats negative values as zero, so 1.0 maps to 0.5.
        double mapped = Math.Max(0.0, linear) / (1.0 + Math.Max(0.0, linear));
        // The sRGB transfer curve turns 0.5 into about 0.735, which rounds to 188.
        double encoded = mapped <= 0.0031308 ? mapped * 12.92 : 1.055 * Math.Pow(mapped, 1.0 / 2.4) - 0.055;
        return (byte)Math.Round(Math.Clamp(encoded, 0.0, 1.0) * 255.0);
    }
}
