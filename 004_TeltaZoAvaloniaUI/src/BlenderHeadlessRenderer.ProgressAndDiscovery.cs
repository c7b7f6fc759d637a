/*
 * Defines progress records for single Blender renders and turntable runs, and asks a headless
 * Blender process which render engines it has registered. Discovery finds the executable, runs
 * Blender in the background with an inline Python expression, and reads standard output and error
 * at the same time. It then parses the last output line that carries the discovery prefix as JSON
 * into a result holding the version and the engines.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Teltazo.VPGATopLevelObjects;
using Key = Avalonia.Input.Key;
using KeyModifiers = Avalonia.Input.KeyModifiers;
using MouseButton = Avalonia.Input.MouseButton;
using Point = Avalonia.Point;

namespace Teltazo.AvaloniaUI;

internal sealed record BlenderRenderProgress(int OverallPercent, string Stage, string Detail,
                                             double? StagePercent = null, string? Device = null, int StageSequence = 0);

/// <summary>
/// Progress of a turntable run: frames finished of the total, the overall percent, the current
/// stage and its detail; RemoteBatch is set while a remote batch renders the frames.
/// </summary>
internal sealed record TurntableRenderProgress(int CompletedFrames, int TotalFrames, double OverallPercent, string Stage,
                                               string Detail, string? Device = null)
{
    public RemoteBatchProgress? RemoteBatch { get; init; }
}

internal static partial class BlenderHeadlessRenderer
{
    private sealed partial record BlenderPreparedRender(string BlenderFilePath, BlenderRenderSettings Settings,
                                                        BlenderRenderJob Job, string JobFilePath, string RenderDirectory);

    /// <summary>
    /// Throws FileNotFoundException when no executable is found, and InvalidOperationException when
    /// Blender fails to start, exits nonzero, or gives no valid engine list; cancellation asks the
    /// process to terminate.
    /// </summary>
    public static async Task<BlenderRenderEngineDiscoveryResult> DiscoverRenderEnginesAsync(CancellationToken cancellationToken)
    {
        var path = FindBlenderExecutable();
        if (string.IsNullOrWhiteSpace(path))
            throw new FileNotFoundException("Blender was not found. Install Blender or set BLENDER_EXECUTABLE to its executable path.");
        var startInfo = new ProcessStartInfo { FileName = path, WorkingDirectory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory,
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add("--background"); startInfo.ArgumentList.Add("--python-expr"); startInfo.ArgumentList.Add(BlenderRenderEngineDiscoveryScript);
        using var process = new Process { StartInfo = startInfo };
        if (!process.Start()) throw new InvalidOperationException("Unable to start Blender.");
        // Both streams are read before waiting for exit, so Blender cannot stall on a full
        // redirected pipe.
        var output = ReadProcessOutputAsync(process.StandardOutput);
        var error = ReadProcessOutputAsync(process.StandardError);
        // Disposing the registration when the method ends stops a later cancellation from touching
        // the finished process.
        using var stopRegistration = cancellationToken.Register(() => RequestProcessTermination(process));
        await process.WaitForExitAsync(cancellationToken);
        var text = await Task.WhenAll(output, error);
        // Checked again after the output is read, so a cancellation that ended the process is
        // reported as cancellation, not as a nonzero exit code.
        cancellationToken.ThrowIfCancellationRequested();
        // The message uses standard error, or standard output when standard error is blank.
        if (process.ExitCode != 0) throw new InvalidOperationException("Blender engine discovery exited with code " + process.ExitCode + ". " + Tail(string.IsNullOrWhiteSpace(text[1]) ? text[0] : text[1], 4000));
        var combined = text[0] + Environment.NewLine + text[1];
        // Both streams are searched, and only the last line starting with the prefix is used;
        // earlier matching lines are ignored.
        var line = combined.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault(item => item.StartsWith(RenderEngineDiscoveryPrefix, StringComparison.Ordinal));
        if (line == null) throw new InvalidOperationException("Blender did not return its registered render engines. " + Tail(text[1], 2000));
        var payload = JsonSerializer.Deserialize<BlenderRenderEngineDiscoveryPayload>(line[RenderEngineDiscoveryPrefix.Length..]);
        if (payload?.Engines == null) throw new InvalidOperationException("Blender returned an invalid render engine list.");
        // A blank version falls back to "Blender", and engines with a blank Id are dropped, so the
        // array can end up empty.
        return new BlenderRenderEngineDiscoveryResult { BlenderFilePath = path, BlenderVersion = string.IsNullOrWhiteSpace(payload.Version) ? "Blender" : payload.Version,
            Engines = payload.Engines.Where(engine => !string.IsNullOrWhiteSpace(engine.Id)).ToArray() };
    }
}
