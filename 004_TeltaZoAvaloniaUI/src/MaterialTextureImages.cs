using System;
using System.IO;
using SkiaSharp;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>A texture's preview and the pixel size of the full image.</summary>
internal sealed record MaterialTextureImage(BitmapSource Image, int Width, int Height);

/// <summary>
/// Decodes a material texture for preview: the bytes a map carries in memory when it has them,
/// else its file.
/// </summary>
internal static class MaterialTextureImages
{
    /// <summary>
    /// The preview fits inside maxSize × maxSize; null when the texture has no readable image.
    /// </summary>
    internal static MaterialTextureImage? Load(IwTextureMap? texture, int maxSize)
    {
        if (texture == null || maxSize <= 0)
            return null;
        try
        {
            using SKBitmap? decoded = Decode(texture);
            if (decoded == null || decoded.Width <= 0 || decoded.Height <= 0)
                return null;
            double scale = Math.Min(1.0, maxSize / (double)Math.Max(decoded.Width, decoded.Height));
            using SKBitmap preview = scale < 1.0
                ? ViewportBitmapCodec.Resize(decoded,
                    Math.Max(1, (int)Math.Round(decoded.Width * scale)),
                    Math.Max(1, (int)Math.Round(decoded.Height * scale)))
                : decoded.Copy();
            BitmapSource image = BitmapSource.FromBitmap(preview);
            image.Freeze();
            return new MaterialTextureImage(image, decoded.Width, decoded.Height);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private static SKBitmap? Decode(IwTextureMap texture)
    {
        if (texture.MemStreamOfFile is { } memory)
        {
            // The map's stream is shared with the viewport, so a copy is decoded.
            using MemoryStream copy = new(memory.ToArray());
            return ViewportBitmapCodec.Decode(copy);
        }
        return !string.IsNullOrWhiteSpace(texture.FileName) && File.Exists(texture.FileName)
            ? ViewportBitmapCodec.Decode(texture.FileName)
            : null;
    }
}
