/*
 * Encodes a floating-point image as a Radiance RGBE file. After checking its arguments and writing
 * the text header, WriteFile uses new-style run-length scanlines for widths 8 to 32767, the range
 * in which IwHDRIReader.ReadPixelsRLE expects them, and flat interleaved pixels for other widths.
 * Both paths call EncodeRgbe, whose stride lets one encoder fill either a planar scanline buffer
 * or a four-byte interleaved one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.Imaging;

/// <summary>
/// Writes floating-point images as Radiance RGBE files using the new-style
/// scanline form that the corresponding reader accepts.
/// </summary>
public static class IwHDRIWriter
{
    private const int MinimumRleWidth = 8;
    private const int MaximumRleWidth = 32767;
    private const int MaximumLiteralLength = 128;

    /// <summary>
    /// Writes a floating-point image. Standard Radiance RGBE cannot contain
    /// alpha or signed values, so alpha is dropped and negative or non-finite colors become zero.
    /// </summary>
    public static void WriteFile(string fileName, int width, int height, IReadOnlyList<IwVector4f> imageData)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("An HDR file name is required.", nameof(fileName));
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));
        if (imageData == null)
            throw new ArgumentNullException(nameof(imageData));

        // checked turns an overflowing width times height into an OverflowException; entries past
        // pixelCount are ignored.
        int pixelCount = checked(width * height);
        if (imageData.Count < pixelCount)
            throw new ArgumentException("The HDR image data does not contain all declared pixels.", nameof(imageData));

        string fullPath = Path.GetFullPath(fileName);
        string directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        using FileStream stream = new(fullPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        WriteHeader(stream, width, height);

        if (width >= MinimumRleWidth && width <= MaximumRleWidth)
            WriteRlePixels(stream, width, height, imageData);
        else
            WriteFlatPixels(stream, pixelCount, imageData);
    }

    private static void WriteHeader(Stream stream, int width, int height)
    {
        const string blankLine = "\n";
        // Rows come before columns, so a 640 by 480 image gives "-Y 480 +X 640"; the blank line is
        // the one the reader skips after the FORMAT line.
        string header =
            "#?RADIANCE\n" +
            "FORMAT=32-bit_rle_rgbe\n" +
            blankLine +
            "-Y " + height + " +X " + width + "\n";
        byte[] bytes = Encoding.ASCII.GetBytes(header);
        stream.Write(bytes, 0, bytes.Length);
    }

    private static void WriteRlePixels(
        Stream stream,
        int width,
        int height,
        IReadOnlyList<IwVector4f> imageData)
    {
        // The row buffer is planar: channel c of column x sits at c * width + x.
        byte[] channels = new byte[checked(width * 4)];
        // Width 300 gives the bytes 2, 2, 1, 44; widths up to 32767 keep the third byte below 128,
        // which the reader checks.
        byte[] scanlineHeader = new byte[]
        {
            2,
            2,
            (byte)(width >> 8),
            (byte)(width & 0xFF)
        };

        for (int row = 0; row < height; row++)
        {
            int rowOffset = checked(row * width);
            for (int column = 0; column < width; column++)
                EncodeRgbe(imageData[rowOffset + column], channels, column, width);

            stream.Write(scanlineHeader, 0, scanlineHeader.Length);
            for (int channel = 0; channel < 4; channel++)
                WriteLiteralChannel(stream, channels, channel * width, width);
        }
    }

    /// <summary>
    /// Only literal runs are written: a count byte of 1 to 128, then that many bytes, because the
    /// reader treats counts above 128 as repeats. Width 300 becomes runs of 128, 128 and 44.
    /// </summary>
    private static void WriteLiteralChannel(Stream stream, byte[] channels, int offset, int length)
    {
        int remaining = length;
        while (remaining > 0)
        {
            int count = Math.Min(remaining, MaximumLiteralLength);
            stream.WriteByte((byte)count);
            stream.Write(channels, offset, count);
            offset += count;
            remaining -= count;
        }
    }

    private static void WriteFlatPixels(
        Stream stream,
        int pixelCount,
        IReadOnlyList<IwVector4f> imageData)
    {
        byte[] rgbe = new byte[4];
        for (int index = 0; index < pixelCount; index++)
        {
            // Stride 1 places the four bytes at positions 0 to 3, the interleaved order that
            // ReadPixels reads back.
            EncodeRgbe(imageData[index], rgbe, 0, 1);
            stream.Write(rgbe, 0, rgbe.Length);
        }
    }

    private static void EncodeRgbe(
        IwVector4f pixel,
        byte[] destination,
        int pixelIndex,
        int channelStride)
    {
        float red = SanitizeChannel(pixel.x);
        float green = SanitizeChannel(pixel.y);
        float blue = SanitizeChannel(pixel.z);
        float maximum = Math.Max(red, Math.Max(green, blue));
        // Black, and colors too dark to encode, become four zero bytes.
        if (maximum < 1e-32f)
        {
            destination[pixelIndex] = 0;
            destination[channelStride + pixelIndex] = 0;
            destination[2 * channelStride + pixelIndex] = 0;
            destination[3 * channelStride + pixelIndex] = 0;
            return;
        }

        // The exponent e is the smallest integer with maximum below 2^e, capped at 127, so scaling
        // by 2^(8-e) puts the largest channel in 128 to 255. Red 3.0 gives e = 2, scale 64,
        // mantissa 192 and exponent byte 130; the reader decodes this as 192 * 2^(130-136) = 3.0.
        int exponent = Math.Min(MaximumLiteralLength - 1, (int)Math.Floor(Math.Log(maximum, 2)) + 1);
        double scale = Math.Pow(2.0, 8 - exponent);
        destination[pixelIndex] = EncodeMantissa(red, scale);
        destination[channelStride + pixelIndex] = EncodeMantissa(green, scale);
        destination[2 * channelStride + pixelIndex] = EncodeMantissa(blue, scale);
        destination[3 * channelStride + pixelIndex] = (byte)(exponent + MaximumLiteralLength);
    }

    private static float SanitizeChannel(float value)
    {
        return float.IsFinite(value) && value > 0.0f ? value : 0.0f;
    }

    private static byte EncodeMantissa(float value, double scale)
    {
        // The clamp catches mantissas pushed past 255 by the capped exponent.
        return (byte)Math.Clamp((int)(value * scale), 0, 255);
    }
}
