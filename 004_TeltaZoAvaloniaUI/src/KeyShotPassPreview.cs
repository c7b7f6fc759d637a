/*
 * Turns one render pass EXR into a BGRA bitmap for preview. It first reads the pass's requested
 * channels with tinyexr's header-based loader and builds an interleaved float RGBA buffer from
 * them. If that yields nothing usable, it falls back to tinyexr's combined RGBA loader. Each pixel
 * is then mapped according to the pass's preview kind: alpha shown as gray, depth scaled over its
 * finite range, scalars averaged, signed normals remapped, and color converted from linear to
 * sRGB. A trial watermark step runs before the bitmap is created and frozen.
 */
using TinyEXR;

namespace Teltazo.AvaloniaUI;

internal static class KeyShotPassPreview
{
    internal static BitmapSource Load(RenderPassInfo pass, bool trial = false)
    {
        var result = LoadNamedChannels(pass, out var rgba, out var width, out var height);
        // LoadNamedChannels can return Success with a null buffer, for a multipart file or when no
        // channel matched. The null check sends both cases to the fallback.
        if (result != ResultCode.Success || rgba == null || rgba.Length < width * height * 4)
        {
            // Fall back to tinyexr's combined RGBA loader when the named channels
            // cannot be read.
            result = Exr.LoadEXR(pass.FilePath, out rgba, out width, out height);
        }
        if (result != ResultCode.Success || rgba == null || rgba.Length < width * height * 4)
            throw new InvalidDataException($"Unable to preview the EXR pass: {result}");

        // A pass asking for a single channel whose leaf is A is shown as its alpha in gray,
        // whatever its preview kind.
        var scalarAlpha = pass.SourceChannels?.Length == 1 &&
                          string.Equals(ChannelLeaf(pass.SourceChannels[0]), "A", StringComparison.OrdinalIgnoreCase);
        var minimum = 0f;
        var maximum = 1f;
        // Depth is normalized over the finite red values. With a range of 2 to 10, a value of 4
        // maps to 1 - 2/8 = 0.75, which becomes byte 191.
        if (pass.PreviewKind == KeyShotPassPreviewKind.Depth)
            (minimum, maximum) = FindFiniteRange(rgba);

        // If any non-alpha component is negative, the normals are treated as signed and mapped
        // from -1..1 to 0..1, so 0 shows as 128. Otherwise they are shown as stored.
        var masksNegativeNormals = pass.PreviewKind == KeyShotPassPreviewKind.Normal &&
                                   rgba.Where((_, index) => index % 4 != 3).Any(value => value < 0);
        var bgra = new byte[width * height * 4];
        for (var pixel = 0; pixel < width * height; pixel++)
        {
            var source = pixel * 4;
            double red, green, blue;
            if (scalarAlpha)
            {
                red = green = blue = Clamp(rgba[source + 3]);
            }
            else if (pass.PreviewKind == KeyShotPassPreviewKind.Depth)
            {
                // Brighter is closer for the depth preview.
                red = green = blue = Clamp(maximum > minimum
                    ? 1f - (rgba[source] - minimum) / (maximum - minimum)
                    : 0f);
            }
            else if (pass.PreviewKind == KeyShotPassPreviewKind.Scalar)
            {
                red = green = blue = Clamp((rgba[source] + rgba[source + 1] + rgba[source + 2]) / 3d);
            }
            else if (pass.PreviewKind == KeyShotPassPreviewKind.Normal)
            {
                red = Clamp(masksNegativeNormals ? rgba[source] * 0.5 + 0.5 : rgba[source]);
                green = Clamp(masksNegativeNormals ? rgba[source + 1] * 0.5 + 0.5 : rgba[source + 1]);
                blue = Clamp(masksNegativeNormals ? rgba[source + 2] * 0.5 + 0.5 : rgba[source + 2]);
            }
            else
            {
                red = LinearToSrgb(Clamp(rgba[source]));
                green = LinearToSrgb(Clamp(rgba[source + 1]));
                blue = LinearToSrgb(Clamp(rgba[source + 2]));
            }

            // The bytes are written in blue, green, red, alpha order. Alpha is always opaque, so
            // source alpha only appears through the scalar alpha path.
            bgra[source] = ToByte(blue);
            bgra[source + 1] = ToByte(green);
            bgra[source + 2] = ToByte(red);
            bgra[source + 3] = 255;
        }

        // The watermark flag is set only for a trial Color pass whose layer name SelectsPass
        // accepts.
        TrialWatermark.ApplyBgra(
            bgra,
            width,
            height,
            trial && pass.PreviewKind == KeyShotPassPreviewKind.Color &&
                TrialWatermark.SelectsPass(pass.ExrLayerName));
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormat.Bgra32, null, bgra, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Returns the loader's code on failure. On success it fills rgba with width times height times
    /// four floats, and unmatched channels are left out.
    /// </summary>
    private static ResultCode LoadNamedChannels(
        RenderPassInfo pass,
        out float[] rgba,
        out int width,
        out int height)
    {
        rgba = null!;
        width = height = 0;
        var versionResult = Exr.ParseEXRVersionFromFile(pass.FilePath, out var version);
        if (versionResult != ResultCode.Success || version.Multipart)
            return versionResult;

        ExrHeader header = default!;
        var headerResult = Exr.ParseEXRHeaderFromFile(pass.FilePath, ref version, ref header);
        if (headerResult != ResultCode.Success)
            return headerResult;

        foreach (var channel in header.Channels)
            channel.RequestedPixelType = ExrPixelType.FLOAT;

        var imageResult = Exr.LoadEXRImageFromFile(pass.FilePath, header, out var image);
        if (imageResult != ResultCode.Success)
            return imageResult;

        width = image.Width;
        height = image.Height;
        var pixelCount = width * height;
        // Planes too short to hold a float for every pixel come back null and are dropped here.
        var loadedChannels = image.Channels
            .Where(channel => MatchesRequestedChannel(pass.SourceChannels, channel.Channel.Name))
            .Select(channel => new PreviewChannel(channel.Channel.Name, ToFloatPlane(channel.Data, pixelCount)))
            .Where(channel => channel.Values != null)
            .ToList();
        if (loadedChannels.Count == 0)
            return imageResult;

        // Red takes an R or X leaf, green G or Y, and blue B or Z. This lets vector passes named
        // XYZ fill the colors.
        var red = FindChannel(loadedChannels, "R", "X");
        var green = FindChannel(loadedChannels, "G", "Y");
        var blue = FindChannel(loadedChannels, "B", "Z");
        var alpha = FindChannel(loadedChannels, "A");
        // The gray source prefers alpha, then Z, Y, R and I, and finally the first loaded channel.
        var grayscale = alpha ?? FindChannel(loadedChannels, "Z", "Y", "R", "I") ?? loadedChannels[0];
        if (pass.PreviewKind == KeyShotPassPreviewKind.Depth ||
            pass.PreviewKind == KeyShotPassPreviewKind.Scalar ||
            pass.SourceChannels is { Length: 1 } options &&
            string.Equals(ChannelLeaf(options[0]), "A", StringComparison.OrdinalIgnoreCase))
        {
            red = green = blue = grayscale;
        }
        else
        {
            // When some colors are missing, green and blue copy red, so a lone "Y" channel shows
            // as gray.
            red ??= grayscale;
            green ??= red;
            blue ??= red;
        }

        rgba = new float[pixelCount * 4];
        for (var pixel = 0; pixel < pixelCount; pixel++)
        {
            var source = pixel * 4;
            rgba[source] = red.Values![pixel];
            rgba[source + 1] = green.Values![pixel];
            rgba[source + 2] = blue.Values![pixel];
            // Without an alpha channel every pixel gets alpha 1.
            rgba[source + 3] = alpha?.Values![pixel] ?? 1;
        }

        return imageResult;
    }

    /// <summary>
    /// A null or empty request accepts everything. An entry matches the full name exactly, or, when
    /// it has no dot, the leaf: "A" matches "diffuse.A", but "diffuse.A" does not match "A".
    /// </summary>
    private static bool MatchesRequestedChannel(string[]? requested, string name)
    {
        if (requested is not { Length: > 0 })
            return true;
        var leaf = ChannelLeaf(name);
        return requested.Any(channel =>
            string.Equals(channel, name, StringComparison.OrdinalIgnoreCase) ||
            (!channel.Contains('.') && string.Equals(channel, leaf, StringComparison.OrdinalIgnoreCase)));
    }

    private static PreviewChannel? FindChannel(IEnumerable<PreviewChannel> channels, params string[] leaves)
        => channels.FirstOrDefault(channel =>
            leaves.Any(leaf => string.Equals(ChannelLeaf(channel.Name), leaf, StringComparison.OrdinalIgnoreCase)));

    private static float[]? ToFloatPlane(byte[]? data, int pixelCount)
    {
        // Channels are requested as FLOAT, so each plane holds four-byte floats.
        if (data == null || data.Length < pixelCount * sizeof(float))
            return null;
        var values = new float[pixelCount];
        Buffer.BlockCopy(data, 0, values, 0, pixelCount * sizeof(float));
        return values;
    }

    private static string ChannelLeaf(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;
        var separator = name.LastIndexOf('.');
        return separator < 0 ? name : name[(separator + 1)..];
    }

    /// <summary>
    /// Only every fourth value, the red one, is scanned, and NaN and infinities are skipped. If no
    /// value is finite the range is 0 to 1.
    /// </summary>
    private static (float Minimum, float Maximum) FindFiniteRange(float[] rgba)
    {
        var minimum = float.PositiveInfinity;
        var maximum = float.NegativeInfinity;
        for (var index = 0; index < rgba.Length; index += 4)
        {
            var value = rgba[index];
            if (!float.IsFinite(value))
                continue;
            minimum = Math.Min(minimum, value);
            maximum = Math.Max(maximum, value);
        }
        return float.IsFinite(minimum) && float.IsFinite(maximum)
            ? (minimum, maximum)
            : (0, 1);
    }

    /// <summary>
    /// Non-finite values become 0 instead of propagating into the byte conversion.
    /// </summary>
    private static double Clamp(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
    private static double LinearToSrgb(double value) => value <= 0.0031308
        ? value * 12.92
        : 1.055 * Math.Pow(value, 1 / 2.4) - 0.055;
    private static byte ToByte(double value) => (byte)Math.Clamp((int)Math.Round(value * 255), 0, 255);

    private sealed class PreviewChannel(string name, float[]? values)
    {
        internal string Name { get; } = name;
        internal float[]? Values { get; } = values;
    }
}
