/*
 * Builds a layered PSD from a render. When a post-process cache and settings are given, the cache
 * is written as a manifest in a per-call temp folder. RenderPostProcessor then produces raw 16-bit
 * layer files plus layers.json, and the layer list is filtered by export profile. Write reads the
 * final image and each pass with ImageMagick, stacks them, and writes a temporary PSD beside the
 * destination. It then patches layer visibility flags directly in the file bytes and moves the
 * file into place, while the temp folder is deleted whether or not the export succeeds.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using ImageMagick;

namespace Teltazo.AvaloniaUI;

internal static class RenderPsdExporter
{
    /// <summary>
    /// Uses the Production profile, which keeps every generated layer.
    /// </summary>
    internal static async Task<int> ExportAsync(
        string destination,
        string? displayedImage,
        BlenderPostProcessCache? cache,
        BlenderPostProcessSettings? settings,
        CancellationToken cancellation) =>
        await ExportAsync(
            destination,
            displayedImage,
            cache,
            settings,
            RenderExportProfile.Production,
            cancellation);

    internal static async Task<int> ExportAsync(
        string destination,
        string? displayedImage,
        BlenderPostProcessCache? cache,
        BlenderPostProcessSettings? settings,
        RenderExportProfile profile,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // A fresh GUID folder per call keeps concurrent exports from sharing manifest or layer
        // files.
        string directory = Path.Combine(
            Path.GetTempPath(),
            "PowerSurfacingStudio",
            "PsdExport",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            LayerSet? layers = null;
            string? finalImage = displayedImage;
            if (cache != null && settings != null)
            {
                string manifest = Path.Combine(directory, "cache.json");
                string json = JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true });
                // Rewrites all line endings to CRLF, adds a final CRLF and writes UTF-8 without a
                // byte-order mark.
                await File.WriteAllTextAsync(manifest, json.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n", new System.Text.UTF8Encoding(false), cancellation);
                // This changes the caller's settings object, so clipping display stays off after
                // the export as well.
                settings.ShowClipping = false;
                // In the non-standalone case, a first pass with no output folder yields the final
                // image path; the pass below with the temp folder writes the layer files and
                // layers.json.
                if (!RenderPostProcessor.UsesStandalone(cache))
                    finalImage = await RenderPostProcessor.PostProcessAsync(manifest, settings, null, false, cancellation, null, false);
                await RenderPostProcessor.PostProcessAsync(manifest, settings, null, false, cancellation, directory, false);
                string layerJson = await File.ReadAllTextAsync(Path.Combine(directory, "layers.json"), cancellation);
                layers = JsonSerializer.Deserialize<LayerSet>(layerJson);
                if (layers?.Layers.Count is not > 0)
                    throw new InvalidDataException("No Photoshop layers were generated.");
                layers = FilterLayers(layers, profile);
                // Standalone exports pass no final image, so Write reads layer 0 as the final
                // render instead.
                if (RenderPostProcessor.UsesStandalone(cache))
                    finalImage = null;
            }
            return await Task.Run(
                () => Write(destination, finalImage, directory, layers, cancellation),
                cancellation);
        }
        finally
        {
            // Cleanup failures are swallowed so they never replace the export's own result or
            // exception.
            try { Directory.Delete(directory, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Production returns the list unchanged. Other profiles keep Final Render and the named passes
    /// in their original order, then make sure Final Render sits at index 0, throwing if the source
    /// has none.
    /// </summary>
    private static LayerSet FilterLayers(LayerSet source, RenderExportProfile profile)
    {
        if (source?.Layers is not { Count: > 0 })
            throw new InvalidDataException("No Photoshop layers were generated.");
        if (profile == RenderExportProfile.Production)
            return source;
        LayerSet filtered = new() { Width = source.Width, Height = source.Height };
        foreach (Layer layer in source.Layers)
        {
            if (ShouldIncludeLayer(layer.Name, profile))
                filtered.Layers.Add(layer);
        }
        if (filtered.Layers.Count == 0 ||
            !string.Equals(filtered.Layers[0].Name, "Final Render", StringComparison.Ordinal))
        {
            Layer final = source.Layers.Find(layer =>
                string.Equals(layer.Name, "Final Render", StringComparison.Ordinal)) ??
                throw new InvalidDataException("The Photoshop export is missing Final Render.");
            filtered.Layers.Insert(0, final);
        }
        return filtered;
    }

    private static bool ShouldIncludeLayer(
        string? name,
        RenderExportProfile profile)
    {
        if (string.Equals(name, "Final Render", StringComparison.Ordinal))
            return true;
        if (profile == RenderExportProfile.Production)
            return false;
        // The names must match exactly and case-sensitively; any other pass is dropped.
        return name is
            "Hidden Edges" or
            "Crosshatch" or
            "Background" or
            "Silhouettes" or
            "Base Render" or
            "Visible Edges" or
            "Ambient Occlusion (full-strength factor)" or
            "Base Render (baked background)" or
            "Ground Shadows (full strength)" or
            "Ground Reflections";
    }

    /// <summary>
    /// Returns the number of PSD layers, which is the image count minus the first image.
    /// </summary>
    internal static int Write(
        string destination,
        string? finalImage,
        string layerDirectory,
        LayerSet? layers,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        string path = Path.GetFullPath(destination);
        if (!string.Equals(Path.GetExtension(path), ".psd", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a file with the .psd extension.");

        using MagickImageCollection collection = new();
        using MagickImage image = finalImage != null
            ? new(finalImage)
            : ReadLayer(layerDirectory, layers!, layers!.Layers[0]);
        ValidateDimensions(image.Width, image.Height);
        Prepare(image, "Final Render", CompositeOperator.Over);
        // The first image added is the flattened composite; the same final render is added again
        // after the passes as the top layer.
        collection.Add(image.Clone());
        if (layers != null)
        {
            // Raw passes are read at the set's size, so a mismatch with the final image would
            // misalign layers. The checked casts throw if the size exceeds int range.
            if (layers.Width != checked((int)image.Width) || layers.Height != checked((int)image.Height))
                throw new InvalidDataException("The render passes do not match the final image dimensions.");
            // Walks from the last layer down to index 1. Because PSD records are stored bottom
            // first, the file lists the passes beneath Final Render in the same order as the set.
            // Index 0 is skipped because the final render is already added.
            for (int index = layers.Layers.Count - 1; index >= 1; index--)
            {
                cancellation.ThrowIfCancellationRequested();
                Layer layer = layers.Layers[index];
                MagickImage pass = ReadLayer(layerDirectory, layers, layer);
                // Only the exact string Multiply selects multiply blending; any other value
                // composites normally.
                Prepare(pass, layer.Name, layer.Blend == "Multiply" ? CompositeOperator.Multiply : CompositeOperator.Over);
                collection.Add(pass);
            }
        }
        collection.Add(image.Clone());
        // The temp file sits in the destination folder, so the final move replaces the target
        // within one volume and a failed write leaves any old file untouched.
        string temp = Path.Combine(
            Path.GetDirectoryName(path)!,
            $".psd-export-{Guid.NewGuid():N}.tmp");
        try
        {
            collection.Write(temp, MagickFormat.Psd);
            cancellation.ThrowIfCancellationRequested();
            // 2147483648 bytes is 2 GiB; files that reach it are rejected after writing.
            if (new FileInfo(temp).Length >= 2147483648L)
                throw new InvalidDataException("This export exceeds the PSD 2 GB limit. Reduce the render resolution.");
            // This runs on the temp file, before it replaces the destination.
            SetSourceLayersHidden(temp);
            cancellation.ThrowIfCancellationRequested();
            File.Move(temp, path, true);
            return collection.Count - 1;
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void ValidateDimensions(uint width, uint height)
    {
        // Zero or anything above 30000 on either side is rejected; for example, 1920 by 1080
        // passes and 30001 by 10 fails.
        if (width == 0 || height == 0 || width > 30000 || height > 30000)
            throw new InvalidDataException("PSD supports images up to 30,000 pixels on each side. Reduce the render resolution.");
    }

    private static MagickImage ReadLayer(
        string directory,
        LayerSet set,
        Layer layer)
    {
        // The unchecked cast turns a negative width or height into a value above 30000, so it is
        // rejected here instead of wrapping later.
        ValidateDimensions(unchecked((uint)set.Width), unchecked((uint)set.Height));
        // The name must be a bare file name with no folder part, which keeps the read inside the
        // layer folder.
        if (string.IsNullOrEmpty(layer.FileName) || Path.GetFileName(layer.FileName) != layer.FileName)
            throw new InvalidDataException("Invalid Photoshop layer file name.");
        string rawPath = Path.Combine(directory, layer.FileName);
        // Raw layers hold 16-bit RGBA at 8 bytes a pixel, little-endian, so a 1920 by 1080 pass
        // must be exactly 16,588,800 bytes. The long cast stops the product from overflowing.
        if (new FileInfo(rawPath).Length != (long)set.Width * set.Height * 8L)
            throw new InvalidDataException($"Incorrect pixel data size for layer: {layer.Name}");
        MagickReadSettings settings = new()
        {
            Format = MagickFormat.Rgba,
            Width = checked((uint)set.Width),
            Height = checked((uint)set.Height),
            Depth = 16,
            Endian = Endian.LSB,
            ColorSpace = ColorSpace.sRGB
        };
        return new(rawPath, settings);
    }

    /// <summary>
    /// Normalises every layer to 16-bit sRGB with alpha and an embedded sRGB profile. The label
    /// becomes the layer name and the compose operator its blend mode; the layer is RLE-compressed
    /// and its page offset cleared so it sits at the origin.
    /// </summary>
    private static void Prepare(IMagickImage<byte> image, string? name, CompositeOperator blend)
    {
        image.ColorType = ColorType.TrueColorAlpha;
        image.Depth = 16;
        image.ColorSpace = ColorSpace.sRGB;
        image.SetProfile(ColorProfiles.SRGB);
        image.Label = name;
        image.Compose = blend;
        image.Settings.Compression = CompressionMethod.RLE;
        image.Settings.Endian = Endian.MSB;
        image.Endian = Endian.MSB;
        image.ResetPage();
    }

    /// <summary>
    /// Walks the PSD layer records in place and rewrites only each record's flags byte. Every
    /// record but the last gets the value 2 bit set, hiding the source passes, while the last
    /// record, Final Render, stays visible.
    /// </summary>
    private static void SetSourceLayersHidden(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        uint U32()
        {
            Span<byte> buffer = stackalloc byte[4];
            stream.ReadExactly(buffer);
            return BinaryPrimitives.ReadUInt32BigEndian(buffer);
        }
        ushort U16()
        {
            Span<byte> buffer = stackalloc byte[2];
            stream.ReadExactly(buffer);
            return BinaryPrimitives.ReadUInt16BigEndian(buffer);
        }
        void Skip(long length)
        {
            long next = checked(stream.Position + length);
            if (next > stream.Length)
                throw new InvalidDataException("Invalid PSD section length.");
            stream.Position = next;
        }
        if (U32() != 0x38425053 || U16() != 1)
            throw new InvalidDataException("Expected a PSD document.");
        // The fixed PSD header is 26 bytes; the next two length-prefixed blocks are color mode
        // data and image resources.
        stream.Position = 26;
        Skip(U32());
        Skip(U32());
        uint maskLength = U32();
        long maskEnd = stream.Position + maskLength;
        // The layer info block must be non-empty and must end inside the layer and mask section.
        uint layerLayerInfoLength = U32();
        if (layerLayerInfoLength == 0 || stream.Position + layerLayerInfoLength > maskEnd)
            throw new InvalidDataException("Unexpected PSD layer information layout.");
        long layerInfoEnd = stream.Position + layerLayerInfoLength;
        // The count is a signed 16-bit value that can be negative, so only its magnitude is used.
        int count = Math.Abs(unchecked((short)U16()));
        for (int layer = 0; layer < count; layer++)
        {
            // Each record starts with a 16-byte bounding rectangle, followed by a channel list of
            // 6 bytes per channel.
            Skip(16);
            Skip(U16() * 6L);
            if (U32() != 0x3842494D)
                throw new InvalidDataException("Invalid PSD layer signature.");
            // Skips the blend mode key, opacity and clipping to reach the flags byte.
            Skip(6);
            long flagsPosition = stream.Position;
            int original = stream.ReadByte();
            stream.Position = flagsPosition;
            // Clears the two low flag bits, then sets 2 on all but the last record; for example,
            // with 4 records, indexes 0 to 2 become hidden.
            stream.WriteByte(unchecked((byte)((original & ~3) | (layer == count - 1 ? 0 : 2))));
            Skip(1);
            // Skips the filler byte and the record's extra data block.
            Skip(U32());
            if (stream.Position > layerInfoEnd)
                throw new InvalidDataException("Invalid PSD layer record.");
        }
    }

    /// <summary>
    /// Deserialized from layers.json; Width and Height describe every raw pass file.
    /// </summary>
    internal sealed class LayerSet
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public List<Layer> Layers { get; set; } = [];
    }

    internal sealed class Layer
    {
        public string? Name { get; set; }
        public string? FileName { get; set; }
        /// <summary>
        /// Only Multiply changes compositing; the default and any other value use Over.
        /// </summary>
        public string Blend { get; set; } = "Over";
    }
}
