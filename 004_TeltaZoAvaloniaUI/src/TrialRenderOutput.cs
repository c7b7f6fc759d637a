/*
 * Burns an evaluation watermark into a PNG in place when trial is true and otherwise leaves the
 * file alone. It decodes the file, converts it to unpremultiplied BGRA, lets TrialWatermark edit a
 * managed copy of the bytes, copies them back and re-encodes the PNG.
 */
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Teltazo.AvaloniaUI;

internal static class TrialRenderOutput
{
    internal static void MarkPng(string path, bool trial)
    {
        if (!trial) return;
        using SKBitmap source = SKBitmap.Decode(path)
            ?? throw new InvalidDataException($"Unable to read rendered image: {path}");
        using SKBitmap marked = new(
            source.Width,
            source.Height,
            SKColorType.Bgra8888,
            SKAlphaType.Unpremul);
        // ReadPixels converts whatever format was decoded into the bitmap's BGRA layout, so the
        // watermark works on 4 bytes a pixel.
        using (SKImage sourceImage = SKImage.FromBitmap(source))
        {
            if (!sourceImage.ReadPixels(
                marked.Info,
                marked.GetPixels(),
                marked.RowBytes,
                0,
                0))
            {
                throw new InvalidDataException(
                    "Unable to convert render pixels for the evaluation watermark.");
            }
        }
        byte[] pixels = new byte[checked(marked.Width * marked.Height * 4)];
        Marshal.Copy(marked.GetPixels(), pixels, 0, pixels.Length);
        TrialWatermark.ApplyBgra(pixels, marked.Width, marked.Height, true);
        Marshal.Copy(pixels, 0, marked.GetPixels(), pixels.Length);
        using SKImage image = SKImage.FromBitmap(marked);
        using SKData encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        // The PNG is written to a sibling temp file first, so a failed write leaves the original
        // intact.
        string temp = path + ".watermark-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = File.Create(temp))
                encoded.SaveTo(stream);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
