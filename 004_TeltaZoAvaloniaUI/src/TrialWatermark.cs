using System;
using System.Text.RegularExpressions;

// In the parent namespace, so the render code of this assembly and the viewport preview worker
// of the application see it without a using line.
namespace Teltazo;

/// <summary>
/// Marks images rendered under an evaluation licence: staggered rows of "EVALUATION" blended over
/// the picture. Only picture passes are marked; data passes (depth, normals, IDs, mattes) would be
/// corrupted by a visible mark and carry no picture to protect.
/// </summary>
public static class TrialWatermark
{
    private const string Text = "EVALUATION";
    private const double Opacity = 0.35;

    // Five columns by seven rows per glyph, top row first, most significant bit on the left.
    private static readonly (char Letter, byte[] Rows)[] Glyphs =
    [
        ('E', [0b11111, 0b10000, 0b10000, 0b11110, 0b10000, 0b10000, 0b11111]),
        ('V', [0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b01010, 0b00100]),
        ('A', [0b01110, 0b10001, 0b10001, 0b11111, 0b10001, 0b10001, 0b10001]),
        ('L', [0b10000, 0b10000, 0b10000, 0b10000, 0b10000, 0b10000, 0b11111]),
        ('U', [0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b01110]),
        ('T', [0b11111, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100]),
        ('I', [0b01110, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b01110]),
        ('O', [0b01110, 0b10001, 0b10001, 0b10001, 0b10001, 0b10001, 0b01110]),
        ('N', [0b10001, 0b11001, 0b10101, 0b10011, 0b10001, 0b10001, 0b10001])
    ];

    private static readonly Regex DataPass = new(
        @"(^|\.)(Alpha|Depth|Z|ObjectID|MaterialID|IndexOB|IndexMA|Normal|Position|MotionVector|Vector|UV|Crypto\w*|Mask\w*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Whether a pass of this EXR layer name shows the picture and so gets the mark. A missing name
    /// stands for the whole image.
    /// </summary>
    public static bool SelectsPass(string? layerName) =>
        string.IsNullOrWhiteSpace(layerName) || !DataPass.IsMatch(layerName.Trim());

    /// <summary>
    /// Blends the mark into straight-alpha BGRA pixels in place when apply is true; transparent
    /// pixels under a glyph become partly opaque so the mark survives compositing.
    /// </summary>
    public static void ApplyBgra(byte[] bgra, int width, int height, bool apply)
    {
        if (!apply)
            return;
        ArgumentNullException.ThrowIfNull(bgra);
        if (width <= 0 || height <= 0)
            return;
        if (bgra.Length < checked(width * height * 4))
            throw new ArgumentException("The pixel buffer is smaller than width × height × 4.", nameof(bgra));

        // One glyph pixel is scale image pixels; the text stays legible from thumbnails up.
        int scale = Math.Max(2, Math.Min(width, height) / 90);
        int cell = 6 * scale;
        int textWidth = Text.Length * cell;
        int columnPitch = textWidth + 4 * cell;
        int rowPitch = 9 * scale * 3;
        for (int y = 0; y < height; y++)
        {
            int row = y / rowPitch;
            int glyphY = (y % rowPitch) / scale;
            if (glyphY >= 7)
                continue;
            // Each row is shifted by half a text width, so the marks form a diagonal pattern.
            int shift = row * (columnPitch / 2);
            for (int x = 0; x < width; x++)
            {
                int position = (x + shift) % columnPitch;
                if (position >= textWidth)
                    continue;
                int letter = position / cell;
                int glyphX = (position % cell) / scale;
                if (glyphX >= 5 || (Glyph(Text[letter])[glyphY] & (0b10000 >> glyphX)) == 0)
                    continue;
                Blend(bgra, (y * width + x) * 4);
            }
        }
    }

    private static byte[] Glyph(char letter)
    {
        foreach ((char candidate, byte[] rows) in Glyphs)
        {
            if (candidate == letter)
                return rows;
        }
        return new byte[7];
    }

    private static void Blend(byte[] bgra, int offset)
    {
        double alpha = bgra[offset + 3] / 255.0;
        double resultAlpha = alpha + (1.0 - alpha) * Opacity;
        for (int channel = 0; channel < 3; channel++)
        {
            // White over the pixel in premultiplied terms, then back to straight colour.
            double premultiplied = bgra[offset + channel] / 255.0 * alpha * (1.0 - Opacity) + Opacity;
            bgra[offset + channel] = (byte)Math.Round(Math.Clamp(premultiplied / resultAlpha, 0.0, 1.0) * 255.0);
        }
        bgra[offset + 3] = (byte)Math.Round(resultAlpha * 255.0);
    }
}
