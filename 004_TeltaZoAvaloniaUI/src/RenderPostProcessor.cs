/*
 * Locates the bundled Python runtime and postprocess.py, decides whether a render cache needs that
 * standalone compositor, and runs it as a one-shot child process. PostProcessAsync reads the
 * manifest and either delegates to BlenderHeadlessRenderer or writes a request JSON into a job
 * folder, runs the script and returns the preview PNG path. ApplyAsync here and in
 * RenderPostProcessorSession pass that path to MoveResult. MoveResult moves the image and its
 * .json and .clipping.png sidecars to the destination and reads the numeric statistics. Runtime
 * lookup tries the VPGA_RENDER_RUNTIME variable, then a folder beside the application, then the
 * LuxCore controller directory. Each candidate must also have the script.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.AvaloniaUI;

internal static class RenderPostProcessor
{
  /// <summary>Returns the platform Python executable in a native runtime.</summary>
  internal static string FindPythonExecutable(string runtimeDirectory)
    => OperatingSystem.IsWindows()
      ? Path.Combine(runtimeDirectory, "python", "python.exe")
      : Path.Combine(runtimeDirectory, "python", "bin", "python3");

  /// <summary>
  /// Finds the bundled LuxCore Python runtime.  A development machine may
  /// explicitly point VPGA_RENDER_RUNTIME at one of its runtime folders.
  /// </summary>
  internal static string FindStandaloneRuntime()
  {
    // A configured runtime that lacks Python or the script throws instead of falling back to the
    // other locations.
    string? configured = Environment.GetEnvironmentVariable("VPGA_RENDER_RUNTIME");
    if (!string.IsNullOrWhiteSpace(configured))
    {
      string runtime = Path.GetFullPath(configured);
      if (!File.Exists(FindPythonExecutable(runtime)))
        throw new FileNotFoundException("VPGA_RENDER_RUNTIME must contain a native Python runtime (python/python.exe on Windows or python/bin/python3 on macOS/Linux).", runtime);
      // Called only to throw early when postprocess.py is missing beside this runtime.
      FindStandaloneScript(runtime);
      return runtime;
    }
    // Default location inside the application's base directory.
    string shared = Path.Combine(AppContext.BaseDirectory,
                                 "PowerSurfaceExtraFiles", "RenderRuntime");
    if (File.Exists(FindPythonExecutable(shared)))
    {
      FindStandaloneScript(shared);
      return shared;
    }
    // Last resort; here the script is checked before Python, so a missing script is reported
    // first.
    string found = LuxCoreHeadlessRenderer.FindControllerDirectory();
    FindStandaloneScript(found);
    if (!File.Exists(FindPythonExecutable(found)))
      throw new FileNotFoundException("The shared render Python runtime is missing.");
    return found;
  }

  internal static bool UsesStandalone(BlenderPostProcessCache cache)
  {
    // True for a Standalone backend, a flattened image, or a Blender render with at least one
    // available pass. Renderer is compared case-insensitively, so "blender" counts; with null
    // RenderPasses, only the first two flags matter.
    return cache.PostProcessBackend == "Standalone" || cache.FlattenedImage ||
           (string.Equals(cache.Renderer, "Blender", StringComparison.OrdinalIgnoreCase) &&
            cache.RenderPasses?.Any(static pass => pass.Available) == true);
  }

  internal static RenderPostProcessorSession? CreateInteractiveSession(
    string manifestPath,
    BlenderPostProcessCache cache)
  {
    // Null when the cache is null or not standalone, so callers without a session take the
    // one-shot path.
    return cache is null || !UsesStandalone(cache) ? null :
           new RenderPostProcessorSession(manifestPath);
  }

  /// <summary>
  /// Post-processes a cached render into outputPath and returns the numeric statistics the
  /// compositor wrote beside it. Interactive requests use the same compositor; the window shows
  /// them as previews only.
  /// </summary>
  internal static async Task<Dictionary<string, double>> ApplyAsync(
    string manifestPath,
    BlenderPostProcessCache cache,
    BlenderPostProcessSettings settings,
    string outputPath,
    CancellationToken cancellationToken,
    bool interactive = false)
  {
    ArgumentNullException.ThrowIfNull(cache);
    // Runs a one-shot job with no export path or background, then moves the preview to outputPath.
    string preview = await PostProcessAsync(manifestPath, settings, null, false, cancellationToken);
    return MoveResult(preview, outputPath);
  }

  /// <summary>
  /// Moves a compositor result with its statistics and clipping sidecars to outputPath and reads
  /// the statistics' numeric values.
  /// </summary>
  internal static Dictionary<string, double> MoveResult(string preview, string outputPath)
  {
    // Old sidecars at the destination are deleted first, so stale statistics do not survive when
    // the new result has none.
    CleanupDerivedImages(outputPath);
    File.Move(preview, outputPath, true);
    foreach (string suffix in DerivedSuffixes)
    {
      // Sidecar names append the suffix to the full image name, e.g. Preview.png.json and
      // Preview.png.clipping.png.
      if (File.Exists(preview + suffix))
        File.Move(preview + suffix, outputPath + suffix, true);
    }
    // Only top-level numeric properties are kept: {"mean":0.4,"label":"x"} yields just mean = 0.4.
    // A missing .json gives an empty dictionary.
    Dictionary<string, double> statistics = new(StringComparer.Ordinal);
    if (!File.Exists(outputPath + ".json"))
      return statistics;
    using JsonDocument document = JsonDocument.Parse(File.ReadAllText(outputPath + ".json"));
    foreach (JsonProperty property in document.RootElement.EnumerateObject())
    {
      if (property.Value.ValueKind == JsonValueKind.Number)
        statistics[property.Name] = property.Value.GetDouble();
    }
    return statistics;
  }

  /// <summary>Sidecars the compositor writes beside an image.</summary>
  private static readonly string[] DerivedSuffixes = [".json", ".clipping.png"];

  /// <summary>
  /// Deletes the statistics and clipping files that belong to an image; missing or locked files
  /// are left.
  /// </summary>
  internal static void CleanupDerivedImages(string imagePath)
  {
    // A blank path does nothing instead of deleting files named only by a suffix.
    if (string.IsNullOrWhiteSpace(imagePath))
      return;
    foreach (string suffix in DerivedSuffixes)
    {
      // File.Delete does not throw for a missing file. Locked or protected files are skipped.
      try { File.Delete(imagePath + suffix); }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
    }
  }

  internal static string FindStandaloneScript(string controllerDirectory)
  {
    // The script lives in a sibling folder of the runtime: for .../RenderRuntime it is
    // .../RenderPostProcess/postprocess.py.
    string script = Path.GetFullPath(Path.Combine(controllerDirectory, "..",
                                                  "RenderPostProcess",
                                                  "postprocess.py"));
    if (!File.Exists(script)) throw new FileNotFoundException(
      "The bundled render post-processor was not found.", script);
    return script;
  }

  internal static async Task<string> PostProcessAsync(
    string manifestPath,
    BlenderPostProcessSettings settings,
    string? exportPath,
    bool exportBackground,
    CancellationToken cancellationToken,
    string? psdLayersDirectory = null,
    bool finalRenderOutput = false)
  {
    cancellationToken.ThrowIfCancellationRequested();
    // Only manifest versions 1 and 2 are accepted; a null manifest also fails this test and
    // throws.
    BlenderPostProcessCache? cache = JsonSerializer.Deserialize<BlenderPostProcessCache>(
      await File.ReadAllTextAsync(manifestPath, cancellationToken));
    if (cache?.Version is not (>= 1 and <= 2))
      throw new InvalidDataException("Unsupported render-layer cache.");
    // Non-standalone caches go to the Blender path, unless PSD layers are requested; those always
    // need the standalone script.
    if (!UsesStandalone(cache) && psdLayersDirectory is null)
      return await BlenderHeadlessRenderer.PostProcessAsync(
        manifestPath, settings, exportPath, exportBackground, cancellationToken);

    string runtime = FindStandaloneRuntime();
    string script = FindStandaloneScript(runtime);
    string python = FindPythonExecutable(runtime);
    if (!File.Exists(python)) throw new FileNotFoundException(
      "The bundled LuxCore Python runtime was not found.", python);
    // The PSD layers folder doubles as the job folder. Otherwise a unique folder under Adjustments
    // beside the manifest is used, and it stays because the returned preview lives there.
    string jobDirectory = psdLayersDirectory ?? Path.Combine(
      Path.GetDirectoryName(manifestPath)!, "Adjustments", Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(jobDirectory);
    string requestPath = Path.Combine(jobDirectory, "adjustments.json");
    string previewPath = Path.Combine(jobDirectory, "Preview.png");
    // backgroundPath is set only when exportBackground is true and an export path exists:
    // "C:\out\shot.tif" gives "C:\out\shot_background.exr".
    string request = JsonSerializer.Serialize(new
    {
      manifestPath,
      settings,
      outputPath = previewPath,
      layersDirectory = psdLayersDirectory,
      captureOutput = finalRenderOutput,
      outputOverride = exportPath,
      backgroundPath = exportBackground && !string.IsNullOrEmpty(exportPath)
        ? Path.Combine(
            Path.GetDirectoryName(exportPath)!,
            Path.GetFileNameWithoutExtension(exportPath) + "_background.exr")
        : null
    }, new JsonSerializerOptions { WriteIndented = true });
    // Line endings are normalized to CRLF, with a trailing CRLF, in UTF-8 without a byte-order
    // mark.
    await File.WriteAllTextAsync(
      requestPath, request.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n",
      new UTF8Encoding(false), cancellationToken);
    ProcessStartInfo startInfo = new()
    {
      FileName = python,
      WorkingDirectory = Path.GetDirectoryName(script)!,
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    startInfo.ArgumentList.Add("-B");
    startInfo.ArgumentList.Add(script);
    startInfo.ArgumentList.Add(requestPath);
    startInfo.Environment["LUXCORE_CONTROLLER_DIRECTORY"] = runtime;
    startInfo.Environment.Remove("PYTHONHOME");
    startInfo.Environment.Remove("PYTHONPATH");

    using Process process = Process.Start(startInfo) ??
      throw new InvalidOperationException("Unable to start render post-processing.");
    // Both pipes are read before waiting so the child cannot block on a full buffer.
    Task<string> output = process.StandardOutput.ReadToEndAsync();
    Task<string> diagnostics = process.StandardError.ReadToEndAsync();
    using CancellationTokenRegistration registration = cancellationToken.Register(() =>
    {
      // Kills only the root process; a process that already exited is ignored.
      try { process.Kill(); }
      catch (InvalidOperationException) { }
      catch (Win32Exception) { }
    });
    // A cancelled token makes this throw OperationCanceledException, so the exit-code check is
    // skipped.
    await process.WaitForExitAsync(cancellationToken);
    // The error text is stderr followed by stdout.
    string errors = await diagnostics + await output;
    cancellationToken.ThrowIfCancellationRequested();
    // A zero exit code is not enough; the preview image must also exist. Only the last 4000
    // characters of output are kept.
    if (process.ExitCode != 0 || !File.Exists(previewPath))
    {
      const int MaximumDiagnosticsLength = 4000;
      if (errors.Length > MaximumDiagnosticsLength)
        errors = errors[^MaximumDiagnosticsLength..];
      throw new InvalidOperationException(
        $"Render post-processing failed: {errors.Trim()}");
    }
    return previewPath;
  }
}
