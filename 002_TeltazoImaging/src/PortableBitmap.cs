/*
 * Loads any image that ViewportBitmapCodec can decode into a tightly packed premultiplied BGRA
 * byte array, with width * 4 bytes per row and an optional width cap. It also saves such arrays as
 * PNG through SkiaSharp.
 */
using System;
using System.IO;
using System.Linq;

namespace Teltazo.Imaging;

/// <summary>
/// 32-bit premultiplied BGRA image held in managed memory.
/// </summary>
public sealed class PortableBitmap
{
    public int PixelWidth { get; }

    public int PixelHeight { get; }

    public byte[] Pixels { get; }

    private PortableBitmap(int width, int height, byte[] pixels)
    {
        PixelWidth = width;
        PixelHeight = height;
        Pixels = pixels;
    }

    public static PortableBitmap Read(Stream stream, int maximumWidth = 0)
    {
        using var decoded = ViewportBitmapCodec.Decode(stream);
        // A maximumWidth of zero or less means no cap, and Math.Min ensures the image is never
        // widened.
        int width = maximumWidth > 0
            ? Math.Min(decoded.Width, maximumWidth)
            : decoded.Width;
        // Height keeps the aspect ratio and is at least 1: 4000 by 3000 capped at 1024 gives
        // round(768.0) = 768.
        int height = Math.Max(1, (int)Math.Round(decoded.Height * (double)width / decoded.Width));
        using var resized = ViewportBitmapCodec.Resize(decoded, width, height);
        byte[] pixels = ViewportBitmapCodec.CopyBgraPixels(resized);
        return new PortableBitmap(width, height, pixels);
    }

    public static PortableBitmap Read(string path)
    {
        using var stream = File.OpenRead(path);
        return Read(stream);
    }

    /// <summary>
    /// Destination rows are stride bytes apart, beginning at offset, so stride may exceed
    /// PixelWidth * 4 for a padded target.
    /// </summary>
    public void CopyPixels(byte[] destination, int stride, int offset)
    {
        for (int row = 0; row < PixelHeight; row++)
            Array.Copy(
                Pixels,
                row * PixelWidth * 4,
                destination,
                offset + row * stride,
                PixelWidth * 4);
    }

    public static void Save(string path, int width, int height, byte[] pixels)
    {
        // The buffer must be exactly width * height * 4 bytes, tightly packed.
        if (pixels.Length != checked(width * height * 4))
            throw new ArgumentException("Pixel buffer size mismatch.", nameof(pixels));
        using var image = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
            width, height,
            SkiaSharp.SKColorType.Bgra8888,
            SkiaSharp.SKAlphaType.Premul));
        System.Runtime.InteropServices.Marshal.Copy(
            pixels, 0, image.GetPixels(), pixels.Length);
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        using var output = File.Create(path);
        data.SaveTo(output);
    }
}
