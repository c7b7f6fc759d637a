/*
 * Packs the render passes into one multilayer OpenEXR file and returns how many passes added
 * channels to it. Each usable pass is read with tinyexr as float channels. Non-EXR inputs are
 * first converted with ImageMagick into a temporary EXR. The channels are filtered by the pass's
 * source channel list and renamed into the pass's layer. Every pass must match the size of the
 * first pass loaded. The gathered channels are saved with ZIP compression to a temporary file
 * beside the destination, and that file then replaces the destination.
 */
using TinyEXR;

namespace Teltazo.AvaloniaUI;

internal static class KeyShotMultilayerExr
{
    /// <summary>
    /// Passes that are unavailable, have no path or whose file is missing are skipped without
    /// error. Any other failure throws, including when nothing is left to package.
    /// </summary>
    internal static int Write(string destination, IReadOnlyList<RenderPassInfo> passes)
    {
        var fullDestination = Path.GetFullPath(destination);
        if (!string.Equals(Path.GetExtension(fullDestination), ".exr", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The multilayer output must use the .exr extension.");

        var channels = new List<ExrImageChannel>();
        var width = 0;
        var height = 0;
        var flattenedLayers = 0;
        string? flattenedSource = null;
        // The same header is passed by ref to the parser for each pass and is refilled every time.
        ExrHeader header = default!;
        try
        {
            foreach (var pass in passes.Where(item => item.Available &&
                                                      !string.IsNullOrWhiteSpace(item.FilePath) &&
                                                      File.Exists(item.FilePath)))
            {
                var sourcePath = pass.FilePath;
                if (!string.Equals(Path.GetExtension(sourcePath), ".exr", StringComparison.OrdinalIgnoreCase))
                {
                    // Passes in other formats are converted to a temporary EXR with ImageMagick
                    // so tinyexr can read their channels by name.
                    flattenedSource = Path.Combine(
                        Path.GetTempPath(),
                        $"PowerSurfacing-KeyShotPass-{Guid.NewGuid():N}.exr");
                    using var magick = new ImageMagick.MagickImage(sourcePath);
                    magick.Depth = 16;
                    magick.Format = ImageMagick.MagickFormat.Exr;
                    magick.Write(flattenedSource);
                    sourcePath = flattenedSource;
                }

                var versionResult = Exr.ParseEXRVersionFromFile(sourcePath, out var version);
                if (versionResult != ResultCode.Success)
                    throw new InvalidDataException($"Unable to parse {pass.Name} EXR: {versionResult}");

                var headerResult = Exr.ParseEXRHeaderFromFile(sourcePath, ref version, ref header);
                if (headerResult != ResultCode.Success)
                    throw new InvalidDataException($"Unable to read {pass.Name} EXR header: {headerResult}");

                // Requesting FLOAT makes every loaded plane hold four-byte floats, whatever the
                // stored type, which matches the FLOAT input type declared for the output channels
                // below.
                foreach (var channel in header.Channels)
                    channel.RequestedPixelType = ExrPixelType.FLOAT;

                var imageResult = Exr.LoadEXRImageFromFile(sourcePath, header, out var loadedImage);
                if (imageResult != ResultCode.Success)
                    throw new InvalidDataException($"Unable to read {pass.Name} EXR pixels: {imageResult}");

                // A zero width means nothing has loaded yet. The first loaded pass therefore fixes
                // the size, even if none of its channels are kept.
                if (width == 0)
                {
                    width = loadedImage.Width;
                    height = loadedImage.Height;
                }
                else if (width != loadedImage.Width || height != loadedImage.Height)
                {
                    throw new InvalidDataException($"The {pass.Name} pass does not match the Beauty resolution.");
                }

                var countBeforePass = channels.Count;
                foreach (var source in loadedImage.Channels)
                {
                    // A source channel "diffuse.R" in a pass whose layer name is "Diffuse" is
                    // written as "Diffuse.R".
                    var leaf = ChannelLeaf(source.Channel.Name);
                    // A null or empty list keeps every channel. Otherwise only leaves named in the
                    // list are kept, compared case-insensitively.
                    if (pass.SourceChannels is { Length: > 0 } &&
                        !pass.SourceChannels.Contains(leaf, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Stored as 32-bit float only when Storage is "Float", in any case; anything
                    // else is stored as half, while the data in memory stays float.
                    var outputChannel = new ExrChannel(
                        $"{pass.ExrLayerName}.{leaf}",
                        string.Equals(pass.Storage, "Float", StringComparison.OrdinalIgnoreCase)
                            ? ExrPixelType.FLOAT
                            : ExrPixelType.HALF,
                        ExrPixelType.FLOAT,
                        source.Channel.SamplingX,
                        source.Channel.SamplingY,
                        source.Channel.Linear);
                    channels.Add(new ExrImageChannel(outputChannel, ExrPixelType.FLOAT, source.Data));
                }

                if (channels.Count > countBeforePass)
                    flattenedLayers++;

                // The converted temporary is deleted once its pixels are loaded. If an exception
                // skips this, the outer finally deletes it.
                if (flattenedSource != null)
                {
                    File.Delete(flattenedSource);
                    flattenedSource = null;
                }
            }

            if (width <= 0 || height <= 0 || channels.Count == 0)
                throw new InvalidDataException("KeyShot did not return any EXR channels to package.");

            // Bounds are inclusive, so a 1920 by 1080 image spans (0, 0) to (1919, 1079). Long
            // names are flagged when any name exceeds the 31 characters an EXR header otherwise
            // allows.
            var output = new ExrHeader
            {
                Name = Path.GetFileNameWithoutExtension(fullDestination),
                Compression = CompressionType.ZIP,
                LineOrder = LineOrderType.INCREASING_Y,
                PixelAspectRatio = 1f,
                DataWindow = new ExrBox2i(0, 0, width - 1, height - 1),
                DisplayWindow = new ExrBox2i(0, 0, width - 1, height - 1),
                HasLongNames = channels.Any(channel => channel.Channel.Name.Length > 31)
            };
            foreach (var channel in channels)
                output.Channels.Add(channel.Channel);

            var image = new ExrImage(width, height, channels);
            // The destination is replaced only after a successful save to this hidden temporary in
            // the same folder.
            var temporary = Path.Combine(
                Path.GetDirectoryName(fullDestination)!,
                $".keyshot-multilayer-{Guid.NewGuid():N}.exr");
            try
            {
                var result = Exr.SaveEXRImageToFile(image, output, temporary);
                if (result != ResultCode.Success)
                    throw new InvalidDataException($"Unable to save multilayer OpenEXR: {result}");
                File.Move(temporary, fullDestination, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }

            return flattenedLayers;
        }
        finally
        {
            if (flattenedSource != null && File.Exists(flattenedSource))
                File.Delete(flattenedSource);
        }
    }

    /// <summary>
    /// Returns the text after the last dot, or the whole name when it has no dot. A blank name
    /// becomes "Y", so "Beauty.G" gives "G".
    /// </summary>
    private static string ChannelLeaf(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Y";
        var separator = name.LastIndexOf('.');
        return separator < 0 ? name : name[(separator + 1)..];
    }
}
