/*
 * Exports a captured render to an .exr file, and marks layered exports, by serializing a JSON
 * payload and running a Python script as a child process. CaptureCache turns a finished multilayer
 * EXR from one named renderer into a completed capture. IsAvailable and ExportAsync check that
 * capture against the requested preset, and ExportAsync then passes the job to RunAsync.
 * CopyPassAsync copies a retained pass into a pending file, marks it, then moves it over the
 * destination. Every call that reaches the script goes through RunAsync, which owns the temporary
 * folder and the child process.
 */
using System;
using System.Diagnostics; using System.IO; using System.Text.Json; using System.Threading; using System.Threading.Tasks;
using Teltazo.VPGATopLevelObjects;
namespace Teltazo.AvaloniaUI;
internal static class RenderCaptureExporter
{
    /// <summary>
    /// Returns the input unchanged when it is null, already complete, has no EXR on disk, or came
    /// from another renderer. Otherwise it builds a new object by a JSON round trip, so the
    /// caller's cache is never mutated.
    /// </summary>
    internal static BlenderPostProcessCache CaptureCache(BlenderPostProcessCache cache)
    {
        if (cache == null || cache.CaptureComplete || !File.Exists(cache.MultilayerExr)) return cache;
        bool keyShotCapture = string.Equals(cache.Renderer, "KeyShot", StringComparison.OrdinalIgnoreCase);
        if (!keyShotCapture) return cache;
        var derived = JsonSerializer.Deserialize<BlenderPostProcessCache>(JsonSerializer.Serialize(cache));
        derived.CaptureFile = cache.MultilayerExr;
        derived.CaptureComplete = true;
        derived.CaptureEngine = "KEYSHOT";
        // An OutputPreset of "Basic" stays "Basic". Any other value, including null, becomes
        // "Product".
        derived.CapturePreset = cache.OutputPreset == "Basic" ? "Basic" : "Product";
        derived.FlattenedImage = false;
        return derived;
    }

    internal static bool IsAvailable(BlenderPostProcessCache cache, RenderExportPreset preset)
        => IsCaptureAvailable(CaptureCache(cache), preset);

    /// <summary>
    /// A capture is unusable when it is incomplete, flattened, a PNG-only preset, or its file is
    /// missing.
    /// </summary>
    private static bool IsCaptureAvailable(BlenderPostProcessCache cache, RenderExportPreset preset)
    {
        if (cache?.CaptureComplete != true || cache.FlattenedImage
            || string.Equals(cache.CapturePreset, "PngImage", StringComparison.Ordinal)
            || !File.Exists(cache.CaptureFile)) return false;
        // A Basic capture serves only the Basic preset.
        if (preset != RenderExportPreset.Basic && cache.CapturePreset == "Basic") return false;
        // && binds tighter than ||, so only the Production preset needs a Production capture and
        // engine support. Example: a "Product" capture passes for Basic and Product but fails for
        // Production.
        return preset != RenderExportPreset.Production
            || cache.CapturePreset == "Production"
            && BlenderRenderSettings.SupportsProductionCapture(cache.CaptureEngine);
    }

    internal static async Task ExportAsync(BlenderPostProcessCache cache, RenderExportPreset preset, string destination, CancellationToken token)
    {
        cache = CaptureCache(cache);
        if (!IsAvailable(cache, preset)) throw new InvalidOperationException("This export preset was not captured or is unsupported by this renderer.");
        if (!string.Equals(Path.GetExtension(destination), ".exr", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Choose an .exr file.");
        // Full paths are compared case-insensitively, so the script is never asked to overwrite
        // its own source capture.
        if (string.Equals(Path.GetFullPath(destination), Path.GetFullPath(cache.CaptureFile), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Choose a destination other than the original capture file.");
        await RunAsync(new { cache, mode = preset.ToString(), destination = Path.GetFullPath(destination) }, token);
    }
    /// <summary>
    /// Non-trial exports return at once without starting the script.
    /// </summary>
    internal static Task MarkLayeredExportAsync(string destination, bool trial, CancellationToken token, string layerName = null)
    {
        if (!trial) return Task.CompletedTask;
        return RunAsync(new { mode = "Watermark", destination = Path.GetFullPath(destination), layer = layerName }, token);
    }
    internal static Task CopyTrialLayersAsync(System.Collections.Generic.IReadOnlyList<object> copies, CancellationToken token)
        => RunAsync(new { mode = "TrialLayerCopies", copies }, token);

    internal static async Task CopyPassAsync(string source, string destination, bool trial, string layerName, CancellationToken token)
    {
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a destination other than the retained source layer.");
        // The pending name is the destination plus a 32-hex-digit GUID and the source extension,
        // for example out.exr.<guid>.exr. It stays in the destination folder, and the copy below
        // fails rather than overwrite an existing file.
        string pending = destination + "." + Guid.NewGuid().ToString("N") + Path.GetExtension(source);
        try
        {
            File.Copy(source, pending, false);
            // EXR files are marked through the script. Other files are marked only when the layer
            // is selected by TrialWatermark.SelectsPass.
            if (string.Equals(Path.GetExtension(source), ".exr", StringComparison.OrdinalIgnoreCase))
            {
                await MarkLayeredExportAsync(pending, trial, token, layerName);
            }
            else if (TrialWatermark.SelectsPass(layerName)) TrialRenderOutput.MarkPng(pending, trial);
            // Checking cancellation before the move means a cancelled copy never replaces the
            // destination. The finally block removes the pending file whenever the move did not
            // happen.
            token.ThrowIfCancellationRequested();
            File.Move(pending, destination, true);
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }

    private static async Task RunAsync(object payload, CancellationToken token)
    {
        string runtime = RenderPostProcessor.FindStandaloneRuntime();
        // The exporter script is expected in the same folder as the standalone script located for
        // this runtime.
        string script = Path.Combine(Path.GetDirectoryName(RenderPostProcessor.FindStandaloneScript(runtime)), "capture_io.py");
        if (!File.Exists(script)) throw new FileNotFoundException("The render capture exporter is not installed.", script);
        // A GUID-named folder gives each run its own export.json.
        string temp = Path.Combine(Path.GetTempPath(), "PowerSurfacingStudio", "CaptureExport", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        string exportJson = Path.Combine(temp, "export.json");
        string json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // Line endings are normalized to CRLF with a trailing CRLF, and the file is written as
        // UTF-8 without a byte-order mark.
        await File.WriteAllTextAsync(exportJson, json.Replace("\r\n","\n").Replace("\n","\r\n") + "\r\n", new System.Text.UTF8Encoding(false), token);
        var start = new ProcessStartInfo(RenderPostProcessor.FindPythonExecutable(runtime))
        {
            WorkingDirectory = Path.GetDirectoryName(script), UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // -B stops Python from writing bytecode cache files next to the script.
        start.ArgumentList.Add("-B"); start.ArgumentList.Add(script); start.ArgumentList.Add(exportJson);
        // Use only the project's explicit standalone controller location.
        start.Environment["LUXCORE_CONTROLLER_DIRECTORY"] = runtime;
        // Removing the inherited Python path variables keeps module lookup limited to the
        // runtime's own locations.
        start.Environment.Remove("PYTHONPATH"); start.Environment.Remove("PYTHONHOME");
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Cannot start EXR export.");
        // Both streams are drained concurrently before waiting, so a full pipe cannot stall the
        // child.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync(); Task<string> stderr = process.StandardError.ReadToEndAsync();
        // On cancellation the whole process tree is killed. InvalidOperationException, raised when
        // there is no process to kill, is ignored.
        using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
        try
        {
            await process.WaitForExitAsync(token);
            string output = await stdout + await stderr;
            // Failure messages keep only the last 3000 characters of stdout followed by stderr.
            if (process.ExitCode != 0) throw new InvalidOperationException(output.Length > 3000 ? output[^3000..] : output);
        }
        finally { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } Directory.Delete(temp, true); }
    }
}
