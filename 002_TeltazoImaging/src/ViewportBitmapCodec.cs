/*
 * Turns image files and streams into premultiplied BGRA SkiaSharp bitmaps and prepares them for
 * upload. Decoding tries a Skia codec first and falls back to Magick.NET, with a TGA header check,
 * when Skia cannot open the data. Alpha and format conversion go through CopyPixels, which reads
 * the source into a new BGRA bitmap, and every bitmap returned is new and must be disposed by the
 * caller.
 */
using System;
using System.Buffers;
using System.IO;
using ImageMagick;
using SkiaSharp;

namespace Teltazo.Imaging;

/// <summary>
/// Decodes and prepares textures. Every returned bitmap is premultiplied BGRA.
/// </summary>
[CLSCompliant(false)]
public static class ViewportBitmapCodec
{
    /// <summary>
    /// Decodes a texture file.
    /// </summary>
    public static SKBitmap Decode(string path)
    {
        using var stream = File.OpenRead(path);
        return Decode(stream);
    }

    /// <summary>
    /// Decodes the stream without requiring the caller to know its file extension.
    /// </summary>
    public static SKBitmap Decode(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The position is saved and restored below for the fallback path, so a non-seekable stream
        // is first copied into memory and decoded from there.
        if (!stream.CanSeek)
        {
            using var buffered = new MemoryStream();
            stream.CopyTo(buffered);
            buffered.Position = 0;
            return Decode(buffered);
        }

        long origin = stream.Position;
        // Passing false leaves the caller's stream open when the wrapper is disposed.
        using var managed = new SKManagedStream(stream, false);
        using (var codec = SKCodec.Create(managed))
        {
            if (codec is null)
            {
                // Creating the codec may have consumed bytes, so the stream is rewound before
                // Magick.NET reads it.
                stream.Position = origin;
                return DecodeAdditionalFormat(stream);
            }

            var info = new SKImageInfo(
                codec.Info.Width,
                codec.Info.Height,
                SKColorType.Bgra8888,
                SKAlphaType.Premul);
            var decoded = new SKBitmap(info);
            try
            {
                SKCodecResult result = codec.GetPixels(
                    info,
                    decoded.GetPixels(),
                    decoded.RowBytes,
                    SKCodecOptions.Default);
                // Truncated or corrupt data gives a non-Success result, which becomes an
                // exception; the catch then frees the bitmap's native pixels.
                if (result != SKCodecResult.Success)
                    throw new InvalidDataException("The texture image is incomplete or invalid.");
                return decoded;
            }
            catch
            {
                decoded.Dispose();
                throw;
            }
        }
    }

    private static SKBitmap DecodeAdditionalFormat(Stream stream)
    {
        try
        {
            // Only the first frame of a multi-frame file is read. TGA is named explicitly because
            // TGA data has no leading signature that format detection could find.
            var settings = new MagickReadSettings { FrameCount = 1 };
            if (HasTgaHeader(stream))
                settings.Format = MagickFormat.Tga;
            using var image = new MagickImage(stream, settings);
            using var pixels = image.GetPixels();
            // Exported BGRA bytes are straight alpha, so they are copied into an unpremultiplied
            // bitmap and then converted to premultiplied.
            byte[] data = pixels.ToByteArray(PixelMapping.BGRA);
            var decoded = new SKBitmap(checked(new SKImageInfo(
                (int)image.Width,
                (int)image.Height,
                SKColorType.Bgra8888,
                SKAlphaType.Unpremul)));
            try
            {
                data.AsSpan().CopyTo(decoded.GetPixelSpan());
                // CopyBgra converts the straight-alpha pixels to premultiplied, and the temporary
                // bitmap is disposed in finally either way.
                return CopyBgra(decoded);
            }
            finally
            {
                decoded.Dispose();
            }
        }
        catch (MagickException exception)
        {
            // Magick failures are rethrown as InvalidDataException, the same type the Skia path
            // throws for bad data.
            throw new InvalidDataException("The texture image could not be decoded.", exception);
        }
    }

    private static bool HasTgaHeader(Stream stream)
    {
        long origin = stream.Position;
        try
        {
            // Streams shorter than the 18-byte TGA header are rejected without reading; finally
            // restores the position in every case.
            if (stream.Length - origin < 18)
                return false;
            Span<byte> header = stackalloc byte[18];
            stream.ReadExactly(header);

            int imageType = header[2];
            int bitsPerPixel = header[16];
            // Image types 1, 2 and 3 are color-mapped, truecolor and grayscale, and 9, 10 and 11
            // are their run-length versions. Byte 1, the color-map type, must be 1 for
            // color-mapped images and 0 for all others.
            bool indexed = imageType is 1 or 9;
            bool truecolor = imageType is 2 or 10;
            bool grayscale = imageType is 3 or 11;
            if (!indexed && !truecolor && !grayscale)
                return false;
            if (header[1] != (indexed ? 1 : 0))
                return false;
            if (indexed && bitsPerPixel is not (8 or 16))
                return false;
            if (truecolor && bitsPerPixel is not (15 or 16 or 24 or 32))
                return false;
            if (grayscale && bitsPerPixel is not (8 or 16))
                return false;

            // Width and height are little-endian, so the bytes 0x80, 0x02 give 640; both must be
            // nonzero.
            ushort width = (ushort)(header[12] | (header[13] << 8));
            ushort height = (ushort)(header[14] | (header[15] << 8));
            int attributes = header[17];
            // In the descriptor byte the two top bits must be clear and the alpha bit count must
            // be at most 8.
            return width != 0 && height != 0 &&
                   (attributes & 0b1100_0000) == 0 &&
                   (attributes & 0x0F) <= 8;
        }
        finally
        {
            stream.Position = origin;
        }
    }

    /// <summary>
    /// Bounds the texture size for viewport upload. The result never upscales.
    /// </summary>
    public static SKBitmap CopyForViewport(SKBitmap source, int maximumDimension)
    {
        Validate(source);
        if (maximumDimension <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumDimension));
        // Scale is the tighter of the two ratios, capped at 1 so the image never grows: 4096 by
        // 2048 with a limit of 1024 gives 0.25, which is 1024 by 512.
        double scale = Math.Min(
            1.0,
            Math.Min(
                (double)maximumDimension / source.Width,
                (double)maximumDimension / source.Height));
        // Flooring can reach 0 for very thin images, so each side is kept at least 1; 10000 by 1
        // at limit 100 gives 100 by 1.
        int width = Math.Max(1, (int)Math.Floor(source.Width * scale));
        int height = Math.Max(1, (int)Math.Floor(source.Height * scale));
        return width == source.Width && height == source.Height
            ? CopyBgra(source)
            : Resize(source, width, height);
    }

    /// <summary>
    /// Returns an independent, resampled premultiplied BGRA copy.
    /// </summary>
    public static SKBitmap Resize(SKBitmap source, int width, int height)
    {
        Validate(source);
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));
        if (width == source.Width && height == source.Height)
            return CopyBgra(source);

        // Resampling runs on an unpremultiplied copy, and CopyBgra converts the result back to
        // premultiplied.
        using var unpremultiplied = CopyPixels(source, SKAlphaType.Unpremul);
        var target = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        // Mipmaps are used once either side drops below half the source, using integer division:
        // shrinking 1000 wide to 400 is under 500, so mipmaps apply.
        var sampling = new SKSamplingOptions(
            SKFilterMode.Linear,
            width < source.Width / 2 || height < source.Height / 2
                ? SKMipmapMode.Linear
                : SKMipmapMode.None);
        using var resized = unpremultiplied.Resize(target, sampling)
            ?? throw new InvalidDataException("The texture image could not be resized.");
        return CopyBgra(resized);
    }

    public static byte[] EncodePng(SKBitmap bitmap)
    {
        Validate(bitmap);
        using SKData encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidDataException("The image could not be encoded as PNG.");
        return encoded.ToArray();
    }

    public static void SavePng(SKBitmap bitmap, string path)
    {
        File.WriteAllBytes(path, EncodePng(bitmap));
    }

    /// <summary>
    /// Flips the rows of the bitmap in place, converting to OpenGL's lower-left origin.
    /// </summary>
    public static void FlipVertical(SKBitmap bitmap)
    {
        Validate(bitmap);
        Span<byte> pixels = bitmap.GetPixelSpan();
        // Only width * bytes-per-pixel bytes of each row are swapped, leaving any RowBytes padding
        // untouched.
        int rowLength = checked(bitmap.Width * bitmap.BytesPerPixel);
        byte[] first = new byte[rowLength];
        // Rows i and height-1-i are swapped through a copy; for height 5 that swaps 0 with 4 and 1
        // with 3, and leaves row 2 in place.
        for (int upper = 0; upper < bitmap.Height / 2; upper++)
        {
            Span<byte> row = pixels.Slice(upper * bitmap.RowBytes, rowLength);
            Span<byte> mirrored = pixels.Slice(
                (bitmap.Height - 1 - upper) * bitmap.RowBytes, rowLength);
            row.CopyTo(first);
            mirrored.CopyTo(row);
            first.AsSpan().CopyTo(mirrored);
        }
        // The span points into native pixel memory, so the bitmap is kept alive until the swapping
        // is done.
        GC.KeepAlive(bitmap);
    }

    public static SKBitmap CopyBgra(SKBitmap source)
    {
        return CopyPixels(source, SKAlphaType.Premul);
    }

    private static SKBitmap CopyPixels(SKBitmap source, SKAlphaType alphaType)
    {
        Validate(source);
        var target = new SKBitmap(new SKImageInfo(
            source.Width,
            source.Height,
            SKColorType.Bgra8888,
            alphaType));
        try
        {
            using SKPixmap pixels = source.PeekPixels();
            // PeekPixels gives null when the pixels cannot be accessed directly; ReadPixels
            // performs the color and alpha conversion into target.
            if (pixels is null || !pixels.ReadPixels(target.Info, target.GetPixels(), target.RowBytes))
                throw new InvalidDataException("The texture pixels could not be converted.");
            return target;
        }
        catch
        {
            target.Dispose();
            throw;
        }
    }

    public static byte[] CopyBgraPixels(SKBitmap bitmap)
    {
        Validate(bitmap);
        // Any other color or alpha type is converted first; the copy is premultiplied BGRA, so the
        // recursion ends after one level.
        if (bitmap.ColorType != SKColorType.Bgra8888 ||
            bitmap.AlphaType != SKAlphaType.Premul)
        {
            using SKBitmap copy = CopyBgra(bitmap);
            return CopyBgraPixels(copy);
        }
        int rowLength = checked(bitmap.Width * 4);
        var result = new byte[checked(rowLength * bitmap.Height)];
        Span<byte> source = bitmap.GetPixelSpan();
        // Rows are copied one at a time to drop RowBytes padding, giving a tight width * 4 layout.
        for (int row = 0; row < bitmap.Height; row++)
            source.Slice(row * bitmap.RowBytes, rowLength)
                .CopyTo(result.AsSpan(row * rowLength, rowLength));
        GC.KeepAlive(bitmap);
        return result;
    }

    private static void Validate(SKBitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        if (bitmap.Handle == IntPtr.Zero)
            throw new ObjectDisposedException(nameof(bitmap));
        if (bitmap.Width <= 0 || bitmap.Height <= 0)
            throw new ArgumentException("A texture must have nonempty pixels.", nameof(bitmap));
    }
}
