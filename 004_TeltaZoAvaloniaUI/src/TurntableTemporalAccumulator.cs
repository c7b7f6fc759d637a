/*
 * Averages a set of shutter-sample images into one PNG on a thread-pool task. Each sample is
 * decoded, converted to straight RGBA, and added pixel by pixel into one shared array of double
 * sums; the first sample sets the frame size, and every later sample must match it. Once all
 * samples are summed, the totals are divided by the sample count, turned back into sRGB bytes, and
 * encoded to a temporary file that then replaces the destination. Cancellation is checked before
 * each sample and again before the file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Averages the shutter samples of one animation frame into a single PNG. The average is taken
/// in linear light on premultiplied colour, so a moving edge blurs the way a longer exposure
/// would rather than darkening.
/// </summary>
internal static class TurntableTemporalAccumulator
{
    internal static Task BlendPngsAsync(
        IReadOnlyList<string> samplePaths,
        string destinationPath,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(samplePaths);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        if (samplePaths.Count == 0)
            throw new ArgumentException("At least one shutter sample is required.", nameof(samplePaths));
        // The token is also given to Task.Run, so a token that is already cancelled cancels the
        // task before Blend starts.
        return Task.Run(() => Blend(samplePaths, destinationPath, token), token);
    }

    private static void Blend(IReadOnlyList<string> samplePaths, string destinationPath, CancellationToken token)
    {
        int width = 0, height = 0;
        double[]? sums = null;
        foreach (string path in samplePaths)
        {
            token.ThrowIfCancellationRequested();
            using SKBitmap decoded = SKBitmap.Decode(path)
                ?? throw new InvalidDataException($"Unable to read shutter sample: {path}");
            // Every sample is read as straight RGBA bytes, whatever its stored layout.
            using SKBitmap sample = new(decoded.Width, decoded.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            if (!decoded.CopyTo(sample, SKColorType.Rgba8888))
                throw new InvalidDataException($"Unable to convert shutter sample: {path}");
            if (sums == null)
            {
                width = sample.Width;
                height = sample.Height;
                // The checked multiplication throws on overflow instead of wrapping around to a
                // short array; a 1920x1080 frame needs 8,294,400 doubles.
                sums = new double[checked(width * height * 4)];
            }
            else if (sample.Width != width || sample.Height != height)
            {
                throw new InvalidDataException("Shutter samples of one frame must share one image size.");
            }

            ReadOnlySpan<byte> pixels = sample.GetPixelSpan();
            for (int index = 0; index < sums.Length; index += 4)
            {
                // Colour is weighted by alpha before it is summed. Red byte 128 at full alpha
                // gives about 0.216 linear; at alpha 128 it adds about 0.108.
                double alpha = pixels[index + 3] / 255.0;
                sums[index] += SrgbToLinear(pixels[index] / 255.0) * alpha;
                sums[index + 1] += SrgbToLinear(pixels[index + 1] / 255.0) * alpha;
                sums[index + 2] += SrgbToLinear(pixels[index + 2] / 255.0) * alpha;
                sums[index + 3] += alpha;
            }
        }

        using SKBitmap result = new(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        Span<byte> output = result.GetPixelSpan();
        double count = samplePaths.Count;
        // The null-forgiving operator holds because BlendPngsAsync rejects an empty list, so the
        // loop above has set sums.
        for (int index = 0; index < sums!.Length; index += 4)
        {
            double alpha = sums[index + 3] / count;
            // Colour is un-premultiplied again before encoding; fully transparent pixels stay
            // black.
            for (int channel = 0; channel < 3; channel++)
            {
                // Dividing by the average alpha undoes the premultiply. An opaque white sample
                // plus a transparent one gives alpha 0.5 and linear 1/2/0.5 = 1, so the pixel
                // stays white at half opacity instead of turning grey.
                double linear = alpha > 0.0 ? sums[index + channel] / count / alpha : 0.0;
                output[index + channel] = ToByte(LinearToSrgb(linear));
            }
            output[index + 3] = ToByte(alpha);
        }

        token.ThrowIfCancellationRequested();
        // Written beside the destination first, so a reader never sees a partial frame.
        string temporary = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (SKData data = result.Encode(SKEncodedImageFormat.Png, 100))
            using (FileStream stream = File.Create(temporary))
                data.SaveTo(stream);
            // The overwrite flag lets the move replace a frame that is already at the destination.
            File.Move(temporary, destinationPath, true);
        }
        finally
        {
            // The temporary file still exists here only if encoding, writing or the move failed.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static double SrgbToLinear(double value) =>
        value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);

    private static double LinearToSrgb(double value) =>
        value <= 0.0031308 ? value * 12.92 : 1.055 * Math.Pow(value, 1.0 / 2.4) - 0.055;

    /// <summary>
    /// The clamp keeps rounding inside 0 to 255; 0.5 becomes 127.5, which rounds to 128.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Round(Math.Clamp(value, 0.0, 1.0) * 255.0);
}
