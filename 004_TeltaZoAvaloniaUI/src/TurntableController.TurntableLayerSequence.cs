/*
 * Copies one rendered frame's separated layer files into the folder of a destination image and
 * writes an updated post-process manifest beside it. SaveFrameAsync reads the renderer's JSON
 * manifest and rejects unsupported ones. It then passes each file the manifest references through
 * a local copy helper, which stores the file under Layers/<layer>/<frame><ext> and points the
 * manifest at the copy. When the manifest's trial watermark flag is set, beauty, diffuse, capture,
 * multilayer and selected color pass files go to _PostProcessSources instead and are queued for
 * RenderCaptureExporter.CopyTrialLayersAsync. The manifest is written last, through a temporary
 * file, with CRLF line endings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Teltazo.Imaging;

namespace Teltazo.AvaloniaUI
{
    internal static class TurntableLayerSequence
    {
        internal static async Task<string> SaveFrameAsync(
            string sourceManifestPath,
            string destinationImagePath,
            CancellationToken token)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sourceManifestPath);
            ArgumentException.ThrowIfNullOrWhiteSpace(destinationImagePath);
            if (!File.Exists(sourceManifestPath))
                throw new FileNotFoundException(
                    "The renderer did not create separated layers for this frame.",
                    sourceManifestPath);

            var cache = JsonSerializer.Deserialize<BlenderPostProcessCache>(
                File.ReadAllText(sourceManifestPath))
                ?? throw new InvalidDataException("The renderer created an empty post-process manifest.");
            // Only versions 1 and 2 are accepted, and Defaults must be present because its
            // BackgroundImagePath is read and rewritten below.
            if (cache.Version is not 1 and not 2 || cache.Defaults is null)
                throw new InvalidDataException("The renderer created an unsupported post-process manifest.");

            // Every copy is named after the destination image and placed under its parent folder,
            // so frames of one sequence sit side by side: out/frame_0012.png with an .EXR
            // foreground source gives out/Layers/Foreground/frame_0012.exr.
            var sequenceDirectory = Path.GetDirectoryName(Path.GetFullPath(destinationImagePath))
                ?? throw new ArgumentException(
                    "The destination image needs a parent folder.",
                    nameof(destinationImagePath));
            var frameName = Path.GetFileNameWithoutExtension(destinationImagePath);
            // Maps a source's full path to its copy, so a file referenced by several manifest
            // fields is copied once and every field gets the first destination, under the first
            // layer name used.
            var copiedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var deliveryCopies = new List<object>();
            // Filled before any copy so the copy helper can route these sources. TryAdd keeps the
            // first layer name recorded for a path, and the name may be null for the capture and
            // multilayer files.
            var protectedSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void Protect(string? path, string? name)
            {
                if (cache.TrialWatermark && !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    protectedSources.TryAdd(Path.GetFullPath(path), name);
            }
            Protect(cache.Foreground, "Beauty");
            Protect(cache.LightingRaw, "Beauty");
            Protect(cache.Diffuse, "Diffuse");
            Protect(cache.CaptureFile, null);
            Protect(cache.MultilayerExr, null);
            foreach (var pass in cache.RenderPasses ?? [])
            {
                if (pass is not null && pass.PreviewKind == KeyShotPassPreviewKind.Color
                    && TrialWatermark.SelectsPass(pass.ExrLayerName))
                    Protect(pass.FilePath, pass.ExrLayerName);
            }

            string copy(string sourcePath, string layerName)
            {
                // A blank or missing source comes back unchanged, so the manifest keeps its
                // original value. For Foreground and Background that case is caught by the check
                // after all copies.
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return sourcePath;
                var fullPath = Path.GetFullPath(sourcePath);
                if (copiedPaths.TryGetValue(fullPath, out var existing)) return existing;
                var extension = Path.GetExtension(fullPath);
                if (string.IsNullOrWhiteSpace(extension)) extension = ".bin";
                var protectedSource = protectedSources.TryGetValue(fullPath, out var sourceLayer);
                var directory = Path.Combine(sequenceDirectory, protectedSource ? "_PostProcessSources" : "Layers", layerName);
                Directory.CreateDirectory(directory);
                var destination = Path.Combine(
                    directory,
                    frameName + extension.ToLowerInvariant());
                // Copying to a uniquely named temporary file and then moving it over the
                // destination replaces the frame file in one step, including a file left by an
                // earlier run.
                var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.Copy(fullPath, temp, true);
                File.Move(temp, destination, true);
                // A protected source's copy stays in _PostProcessSources and the manifest points
                // there. The queued record names the Layers path that the delivery step should
                // fill.
                if (protectedSource)
                    deliveryCopies.Add(new
                    {
                        Source = destination,
                        Layer = sourceLayer,
                        Destination = Path.Combine(sequenceDirectory, "Layers", layerName,
                            frameName + extension.ToLowerInvariant())
                    });
                copiedPaths.Add(fullPath, destination);
                return destination;
            }

            // The null-forgiving operator is harmless here because copy returns a null or blank
            // path without touching it.
            cache.Defaults.BackgroundImagePath = copy(
                cache.Defaults.BackgroundImagePath!,
                "BackgroundImage");
            cache.Foreground = copy(cache.Foreground, "Foreground");
            cache.Background = copy(cache.Background, "Background");
            cache.LightingRaw = copy(cache.LightingRaw, "LightingRaw");
            cache.Diffuse = copy(cache.Diffuse, "Diffuse");
            cache.Specular = copy(cache.Specular, "Specular");
            cache.LightingNormal = copy(cache.LightingNormal, "LightingNormal");
            cache.LightingAlbedo = copy(cache.LightingAlbedo, "LightingAlbedo");
            cache.AmbientOcclusion = copy(cache.AmbientOcclusion, "AmbientOcclusion");
            cache.Shadows = copy(cache.Shadows, "Shadows");
            cache.Reflections = copy(cache.Reflections, "Reflections");
            cache.ReflectionDistance = copy(cache.ReflectionDistance, "ReflectionDistance");
            cache.ReflectionAmbientOcclusion = copy(
                cache.ReflectionAmbientOcclusion,
                "ReflectionAmbientOcclusion");
            cache.GroundMask = copy(cache.GroundMask, "GroundMask");
            cache.VisibleEdges = copy(cache.VisibleEdges, "VisibleEdges");
            cache.ShadedEdges = copy(cache.ShadedEdges, "ShadedEdges");
            cache.ShadedVertices = copy(cache.ShadedVertices, "ShadedVertices");
            cache.ShadedEdgesDepth = copy(cache.ShadedEdgesDepth, "ShadedEdgesDepth");
            cache.ShadedVerticesDepth = copy(
                cache.ShadedVerticesDepth,
                "ShadedVerticesDepth");
            cache.HiddenEdges = copy(cache.HiddenEdges, "HiddenEdges");
            cache.Silhouettes = copy(cache.Silhouettes, "Silhouettes");
            cache.CrossHatch = copy(cache.CrossHatch, "CrossHatch");
            if (cache.RenderPasses is not null)
            {
                foreach (var pass in cache.RenderPasses)
                {
                    if (pass is null || string.IsNullOrWhiteSpace(pass.FilePath))
                        continue;
                    // ExrLayerName wins over Name. The name is filtered before it becomes a folder
                    // under Layers/RenderPasses, and Available is recomputed from whichever path
                    // the pass now holds.
                    var layer = string.IsNullOrWhiteSpace(pass.ExrLayerName)
                        ? pass.Name : pass.ExrLayerName;
                    pass.FilePath = copy(
                        pass.FilePath,
                        Path.Combine("RenderPasses", SafeLayerName(layer)));
                    pass.Available = File.Exists(pass.FilePath);
                }
            }
            cache.CaptureFile = copy(cache.CaptureFile!, "CaptureFile");
            cache.MultilayerExr = copy(cache.MultilayerExr!, "MultilayerExr");

            // This check runs after copying, so the files already copied stay in place when it
            // throws.
            if (!File.Exists(cache.Foreground) || !File.Exists(cache.Background))
                throw new InvalidDataException(
                    "Separated-layer output requires both foreground and background render passes.");

            // Awaited only when the trial watermark flag protected at least one existing file that
            // was copied.
            if (deliveryCopies.Count > 0)
                await RenderCaptureExporter.CopyTrialLayersAsync(deliveryCopies, token);

            // frame_0012.png gives frame_0012.postprocess.json. The indented JSON gets a trailing
            // newline and replaces any earlier manifest through a temporary file.
            var outputPath = Path.ChangeExtension(destinationImagePath, ".postprocess.json");
            var temporaryPath = outputPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var json = JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true });
            WriteCrLfText(temporaryPath, json + "\n");
            File.Move(temporaryPath, outputPath, true);
            return outputPath;
        }

        /// <summary>
        /// Keeps letters, digits, '-', '.' and '_'. For example "Z Depth/Raw" becomes "ZDepthRaw".
        /// A null value or one with nothing left falls back to "Pass".
        /// </summary>
        private static string SafeLayerName(string value)
        {
            var safe = new string((value ?? string.Empty)
                .Where(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
                .ToArray());
            return string.IsNullOrWhiteSpace(safe) ? "Pass" : safe;
        }

        private static void WriteCrLfText(string path, string text)
        {
            // Collapsing CRLF and lone CR to LF before expanding every LF to CRLF avoids doubled
            // carriage returns. The file is UTF-8 without a byte order mark.
            var normalized = (text ?? string.Empty)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace("\r", "\n", StringComparison.Ordinal)
                .Replace("\n", "\r\n", StringComparison.Ordinal);
            File.WriteAllText(path, normalized, new System.Text.UTF8Encoding(false));
        }

    }
}
