/*
 * Builds an export package from a render result under names of the form "<stem>_<profile>" in a
 * chosen folder. It copies the displayed PNG, writes a multilayer EXR from the cache's pass files,
 * and delegates the PSD to RenderPsdExporter. Formats run in the order PNG, EXR, PSD, so a later
 * failure leaves earlier files in place. Passes are taken from the cache's pass list, or from a
 * fixed list built from its file fields. They are then filtered by existence and profile and
 * deduplicated by layer name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Init-only choices for one package. At least one of the three format flags must be set.
/// </summary>
internal sealed class RenderExportPackageOptions
{
    internal string DestinationDirectory { get; init; }
    internal string FileNameStem { get; init; }
    internal RenderExportProfile Profile { get; init; }
    internal bool ExportPng { get; init; }
    internal bool ExportMultilayerExr { get; init; }
    internal bool ExportPsd { get; init; }
}

/// <summary>
/// Holds the paths written and layer counts. A null path means that format was not produced.
/// </summary>
internal sealed class RenderExportPackageResult
{
    internal string PngPath { get; set; }
    internal string MultilayerExrPath { get; set; }
    internal string PsdPath { get; set; }
    internal int ExrLayerCount { get; set; }
    internal int PsdLayerCount { get; set; }

    /// <summary>
    /// Example: a PNG and an EXR with 1 pass give "PNG, OpenEXR (1 pass)", and a PSD with 3 layers
    /// adds "PSD (3 layers)". With nothing written the result is an empty string.
    /// </summary>
    internal string Summary()
    {
        var formats = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(PngPath))
            formats.Add("PNG");
        if (!string.IsNullOrWhiteSpace(MultilayerExrPath))
            formats.Add($"OpenEXR ({ExrLayerCount} pass{(ExrLayerCount == 1 ? string.Empty : "es")})");
        if (!string.IsNullOrWhiteSpace(PsdPath))
            formats.Add($"PSD ({PsdLayerCount} layer{(PsdLayerCount == 1 ? string.Empty : "s")})");
        return string.Join(", ", formats);
    }
}

internal static class RenderExportPackage
{
    /// <summary>
    /// Counts the passes that would be handed to the EXR writer for this cache and profile.
    /// </summary>
    internal static int GetAvailableMultilayerPassCount(BlenderPostProcessCache cache, RenderExportProfile profile)
        => GetMultilayerPasses(cache, profile).Count;

    internal static async Task<RenderExportPackageResult> ExportAsync(
        RenderExportPackageOptions options,
        string displayedPng,
        BlenderPostProcessCache cache,
        BlenderPostProcessSettings settings,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!options.ExportPng && !options.ExportMultilayerExr && !options.ExportPsd)
            throw new InvalidOperationException("Choose at least one export format.");
        if (string.IsNullOrWhiteSpace(displayedPng) || !File.Exists(displayedPng))
            throw new FileNotFoundException("The displayed render snapshot is unavailable.", displayedPng);

        string directory = Path.GetFullPath(options.DestinationDirectory ?? string.Empty);
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException("The export folder is unavailable: " + directory);
        string stem = ValidateStem(options.FileNameStem);
        // The profile's enum name is appended, for example stem "car" with Product gives
        // "car_Product.png".
        string profileStem = $"{stem}_{options.Profile}";
        cancellationToken.ThrowIfCancellationRequested();

        var result = new RenderExportPackageResult();
        if (options.ExportPng)
        {
            string destination = Path.Combine(directory, profileStem + ".png");
            // An existing PNG at the destination is overwritten.
            await CopyAsync(displayedPng, destination, cancellationToken);
            result.PngPath = destination;
        }

        if (options.ExportMultilayerExr)
        {
            var passes = GetMultilayerPasses(cache, options.Profile);
            if (passes.Count == 0)
                throw new InvalidOperationException("This result has no scene-linear render passes available for a multilayer OpenEXR.");
            string destination = Path.Combine(directory, profileStem + ".exr");
            // A dot-prefixed GUID name in the destination folder keeps the half-written EXR apart
            // from the final name until it is complete.
            string pending = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".exr");
            try
            {
                int count = await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return KeyShotMultilayerExr.Write(pending, passes);
                }, cancellationToken);
                // A non-empty pass list implies a non-null cache, because GetMultilayerPasses
                // returns an empty list for null.
                await RenderCaptureExporter.MarkLayeredExportAsync(
                    pending, cache.TrialWatermark, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // The final file is replaced only after writing, marking and a last cancellation
                // check. The finally block deletes the pending file on any failure.
                File.Move(pending, destination, overwrite: true);
                result.MultilayerExrPath = destination;
                result.ExrLayerCount = count;
            }
            finally
            {
                if (File.Exists(pending))
                    File.Delete(pending);
            }
        }

        if (options.ExportPsd)
        {
            string destination = Path.Combine(directory, profileStem + ".psd");
            // The PSD exporter returns the layer count stored in the result.
            result.PsdLayerCount = await RenderPsdExporter.ExportAsync(
                destination, displayedPng, cache, settings, options.Profile, cancellationToken);
            result.PsdPath = destination;
        }

        return result;
    }

    private static async Task CopyAsync(string source, string destination, CancellationToken cancellationToken)
    {
        await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Copy(source, destination, overwrite: true);
        }, cancellationToken);
    }

    /// <summary>
    /// Flattened or missing caches yield no passes. A pass list that is null or empty falls back to
    /// the renderer-neutral list.
    /// </summary>
    private static IReadOnlyList<RenderPassInfo> GetMultilayerPasses(BlenderPostProcessCache cache, RenderExportProfile profile)
    {
        if (cache == null || cache.FlattenedImage)
            return Array.Empty<RenderPassInfo>();
        IEnumerable<RenderPassInfo> source = cache.RenderPasses?.Count > 0
            ? cache.RenderPasses
            : CreateRendererNeutralPasses(cache);
        return source
            .Where(pass => pass != null && pass.Available
                && !string.IsNullOrWhiteSpace(pass.ExrLayerName)
                && !string.IsNullOrWhiteSpace(pass.FilePath)
                && File.Exists(pass.FilePath)
                && IsIncluded(pass, profile))
            .GroupBy(pass => pass.ExrLayerName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Production keeps every pass that survived the filters above.
    /// </summary>
    private static bool IsIncluded(RenderPassInfo pass, RenderExportProfile profile)
    {
        if (profile == RenderExportProfile.Production)
            return true;
        // Product intentionally contains only usable passes, even when some
        // requested passes are unavailable or the renderer generated no files.
        if (profile == RenderExportProfile.Product)
            return !pass.Supplemental;
        // Basic must yield a primary OpenEXR-compatible image, not merely an image
        // plus metadata that could make the export look empty if the image is absent.
        return pass.Name is "Beauty" or "Alpha" or "Depth" or "Object ID" or "Clown ID";
    }

    /// <summary>
    /// Lazily yields 21 passes in a fixed order, with Beauty first. Entries whose cache path is
    /// blank or missing come back unavailable and are filtered out later.
    /// </summary>
    private static IEnumerable<RenderPassInfo> CreateRendererNeutralPasses(BlenderPostProcessCache cache)
    {
        yield return Pass("Beauty", "Beauty", cache.Foreground);
        yield return Pass("Background", "Background", cache.Background);
        yield return Pass("Ambient Occlusion", "AO", cache.AmbientOcclusion);
        yield return Pass("Ground Shadows", "Ground.Shadows", cache.Shadows);
        yield return Pass("Ground Reflections", "Ground.Reflections", cache.Reflections);
        yield return Pass("Ground Mask", "Ground.Mask", cache.GroundMask);
        yield return Pass("Visible Edges", "Graphics.VisibleEdges", cache.VisibleEdges);
        yield return Pass("Shaded Edges", "Graphics.ShadedEdges", cache.ShadedEdges);
        yield return Pass("Shaded Vertices", "Graphics.ShadedVertices", cache.ShadedVertices);
        yield return Pass("Shaded Edges Depth", "Data.ShadedEdgesDepth", cache.ShadedEdgesDepth, supplemental: true);
        yield return Pass("Shaded Vertices Depth", "Data.ShadedVerticesDepth", cache.ShadedVerticesDepth, supplemental: true);
        yield return Pass("Hidden Edges", "Graphics.HiddenEdges", cache.HiddenEdges);
        yield return Pass("Silhouettes", "Graphics.Silhouettes", cache.Silhouettes);
        yield return Pass("Crosshatch", "Graphics.Crosshatch", cache.CrossHatch);
        yield return Pass("Raw Lighting", "Lighting.Raw", cache.LightingRaw, supplemental: true);
        yield return Pass("Diffuse", "Lighting.Diffuse", cache.Diffuse, supplemental: true);
        yield return Pass("Specular", "Lighting.Specular", cache.Specular, supplemental: true);
        yield return Pass("Normal", "Data.Normal", cache.LightingNormal, supplemental: true);
        yield return Pass("Albedo", "Data.Albedo", cache.LightingAlbedo, supplemental: true);
        yield return Pass("Reflection Distance", "Ground.ReflectionDistance", cache.ReflectionDistance, supplemental: true);
        yield return Pass("Reflection Ambient Occlusion", "Ground.ReflectionAO", cache.ReflectionAmbientOcclusion, supplemental: true);
    }

    /// <summary>
    /// Available is true only for a non-blank path that exists on disk. NativePass repeats the
    /// display name.
    /// </summary>
    internal static RenderPassInfo Pass(
        string name, string layer, string path, bool supplemental = false)
        => new()
        {
            Name = name,
            ExrLayerName = layer,
            NativePass = name,
            FilePath = path,
            Available = !string.IsNullOrWhiteSpace(path) && File.Exists(path),
            // Storage is unknown for legacy caches. Prefer widening over clipping
            // unless the renderer metadata explicitly states a narrower format.
            Storage = "Float",
            Supplemental = supplemental
        };

    private static string ValidateStem(string value)
    {
        // Trims the value, then drops any directory part and the last extension. For example, "
        // render.png " becomes "render" and "a.b.c" becomes "a.b".
        string trimmed = Path.GetFileNameWithoutExtension((value ?? string.Empty).Trim());
        // Blank results and names containing invalid file-name characters are rejected.
        if (string.IsNullOrWhiteSpace(trimmed) || trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Enter a valid file name without an extension.");
        return trimmed;
    }
}
