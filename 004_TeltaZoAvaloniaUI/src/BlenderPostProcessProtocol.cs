using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// One adjustment of a turntable sequence: the source frames (each with its layer cache
/// "frame_0001.postprocess.json" beside it) and the settings to composite them with.
/// </summary>
internal sealed class BlenderPostProcessRequest
{
    public string[] Frames { get; init; } = [];
    public BlenderPostProcessSettings Settings { get; init; } = new();

    /// <summary>True when every frame is composited from its own separated layers.</summary>
    public bool SeparatedLayers { get; init; }
}

/// <summary>
/// Composites a whole turntable sequence with one set of post-process settings, frame by frame
/// through the same compositor the single-image window uses (RenderPostProcessor), and encodes a
/// composed sequence as MP4 (TurntableVideoEncoder).
/// </summary>
internal static class BlenderPostProcessProtocol
{
    internal static BlenderPostProcessRequest CreateRequest(
        IReadOnlyList<string> frames,
        BlenderPostProcessSettings settings,
        bool separatedLayers)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // A copy, so later edits in the window cannot change a request already keyed or running.
        BlenderPostProcessSettings copy = JsonSerializer.Deserialize<BlenderPostProcessSettings>(
            JsonSerializer.Serialize(settings ?? new BlenderPostProcessSettings()))!;
        copy.ShowClipping = false;
        return new BlenderPostProcessRequest
        {
            Frames = frames.Select(Path.GetFullPath).ToArray(),
            Settings = copy,
            SeparatedLayers = separatedLayers
        };
    }

    /// <summary>
    /// The key a composed sequence is cached under: a hash of the frames (path, size and write
    /// time of each frame and of its layer cache) and of the settings. There is no key when a frame
    /// or, for separated layers, its layer cache is missing.
    /// </summary>
    internal static bool TryGetKey(BlenderPostProcessRequest request, out string key)
    {
        key = string.Empty;
        if (request is null || request.Frames.Length == 0)
            return false;
        StringBuilder text = new();
        foreach (string frame in request.Frames)
        {
            if (!File.Exists(frame))
                return false;
            string manifest = ManifestPath(frame);
            if (request.SeparatedLayers && !File.Exists(manifest))
                return false;
            FileInfo info = new(frame);
            text.Append(frame).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks);
            if (File.Exists(manifest))
                text.Append('|').Append(File.GetLastWriteTimeUtc(manifest).Ticks);
            text.Append('\n');
        }
        text.Append(JsonSerializer.Serialize(request.Settings));
        key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
        return true;
    }

    /// <summary>
    /// Writes every frame composited with the settings into directory as frame_0000.png,
    /// frame_0001.png, ... (a frame without a layer cache is copied unchanged) and returns the
    /// written paths in frame order. Progress is reported in percent of frames done.
    /// </summary>
    internal static async Task<string[]> WriteFramesAsync(
        IReadOnlyList<string> frames,
        BlenderPostProcessSettings settings,
        string directory,
        IProgress<int>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(frames);
        Directory.CreateDirectory(directory);
        BlenderPostProcessSettings frameSettings = JsonSerializer.Deserialize<BlenderPostProcessSettings>(
            JsonSerializer.Serialize(settings ?? new BlenderPostProcessSettings()))!;
        frameSettings.ShowClipping = false;
        string[] written = new string[frames.Count];
        for (int index = 0; index < frames.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            string frame = frames[index];
            string output = Path.Combine(directory, "frame_" + index.ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + ".png");
            string manifest = ManifestPath(frame);
            if (File.Exists(manifest))
            {
                string preview = await RenderPostProcessor.PostProcessAsync(
                    manifest, frameSettings, null, false, token).ConfigureAwait(false);
                RenderPostProcessor.MoveResult(preview, output);
                // The compositor's statistics are not part of a sequence; only the image is kept.
                RenderPostProcessor.CleanupDerivedImages(output);
                DeleteAdjustmentJob(preview, manifest);
            }
            else
            {
                File.Copy(frame, output, true);
            }
            written[index] = output;
            progress?.Report((int)Math.Round(100.0 * (index + 1) / frames.Count));
        }
        return written;
    }

    /// <summary>
    /// Encodes the frames, in the given order, as an MP4 at outputPath and returns its path.
    /// Frames that are not already a frame_*.png sequence of one folder are staged into one first.
    /// </summary>
    internal static async Task<string> EncodeMp4Async(
        IReadOnlyList<string> frames,
        string outputPath,
        int framesPerSecond,
        IProgress<int>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count == 0)
            throw new InvalidOperationException("There are no frames to encode.");
        string? directory = Path.GetDirectoryName(Path.GetFullPath(frames[0]));
        string? staging = null;
        bool isSequence = directory != null &&
            frames.All(frame => string.Equals(Path.GetDirectoryName(Path.GetFullPath(frame)), directory, StringComparison.OrdinalIgnoreCase)) &&
            TurntableVideoEncoder.FindFrames(directory).SequenceEqual(frames.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        if (!isSequence)
        {
            staging = Path.Combine(Path.GetTempPath(), "PowerSurfacingStudio", "TurntableComposition", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            for (int index = 0; index < frames.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                File.Copy(frames[index], Path.Combine(staging, "frame_" + index.ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + ".png"), true);
            }
            directory = staging;
        }
        try
        {
            return await TurntableVideoEncoder.CreateMp4AtPathAsync(
                directory!, outputPath, Math.Clamp(framesPerSecond, 1, 120),
                (percent, _) => progress?.Report(percent), token).ConfigureAwait(false);
        }
        finally
        {
            if (staging != null)
            {
                try { Directory.Delete(staging, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>"frame_0001.png" has its layer cache in "frame_0001.postprocess.json".</summary>
    private static string ManifestPath(string frame) => Path.ChangeExtension(frame, ".postprocess.json");

    /// <summary>
    /// Removes the compositor's job folder (…/Adjustments/&lt;id&gt;/ beside the layer cache) once
    /// its result has been moved out; a folder anywhere else is left alone.
    /// </summary>
    private static void DeleteAdjustmentJob(string preview, string manifest)
    {
        try
        {
            string job = Path.GetFullPath(Path.GetDirectoryName(preview) ?? string.Empty);
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(manifest) ?? string.Empty, "Adjustments")) + Path.DirectorySeparatorChar;
            if ((job + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(job))
                Directory.Delete(job, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
