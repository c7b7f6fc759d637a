/*
 * Holds an image as one packed byte array, four bytes per pixel in blue, green, red, alpha order,
 * with no row padding. Load fills it from a file through ViewportBitmapCodec. EncodePng hands the
 * same bytes to SkiaSharp as unpremultiplied Bgra8888 and returns PNG data.
 */
using Teltazo.Imaging;

using SkiaSharp;

using System;
using System.Buffers.Binary;
using System.IO;

namespace Teltazo.SolidsSharp.Core
{
    public sealed class BgraImage
    {
        public int Width { get; }
        public int Height { get; }
        public int Stride { get; }
        public byte[] Pixels { get; }

        public BgraImage(int width, int height)
        {
            if (width <= 0)
                throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0)
                throw new ArgumentOutOfRangeException(nameof(height));
            Width = width;
            Height = height;
            // checked makes an oversized row or buffer size throw OverflowException instead of
            // wrapping to a wrong length.
            Stride = checked(width * 4);
            Pixels = new byte[checked(Stride * height)];
        }

        public static BgraImage Load(string path)
        {
            using var decoded = ViewportBitmapCodec.Decode(path);
            var image = new BgraImage(decoded.Width, decoded.Height);
            decoded.GetPixelSpan().CopyTo(image.Pixels);
            return image;
        }

        public byte[] EncodePng()
        {
            // Bgra8888 with unpremultiplied alpha matches the Pixels layout, so the bytes copy
            // over unchanged. A null from Encode becomes InvalidDataException rather than being
            // returned.
            using var bitmap = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            Pixels.AsSpan().CopyTo(bitmap.GetPixelSpan());
            using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100)
                ?? throw new InvalidDataException("The image could not be encoded as PNG.");
            return data.ToArray();
        }

        public void SavePng(string path) =>
            File.WriteAllBytes(path, EncodePng());
    }
}
