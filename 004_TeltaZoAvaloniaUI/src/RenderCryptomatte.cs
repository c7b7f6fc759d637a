/*
 * Finds Cryptomatte object and material layers among render passes and hands them to an external
 * Python decoder, one run per request. Sources keeps only available passes with a readable file
 * and a CryptoObjectN or CryptoMaterialN layer name, preferring a capture file when one exists.
 * CatalogAsync, PickAsync and MaskAsync each build a request with a Mode and pass it to RunAsync.
 * RunAsync writes the request as JSON into a fresh temporary folder, runs the script, and returns
 * its stdout together with any PNG it wrote. The folder is deleted afterwards; Catalog and Pick
 * parse stdout, and Mask decodes the PNG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace Teltazo.AvaloniaUI;

internal static class RenderCryptomatte
{
  /// <summary>
  /// Identifies decoded object and material Cryptomatte EXR channels.
  /// </summary>
  internal static bool IsCryptomatte(RenderPassInfo pass)
  {
    // A pass matches when its name starts with "Cryptomatte" in any letter case, or when its EXR
    // layer name ends in CryptoObject or CryptoMaterial plus digits, either as the whole name or
    // after a dot; "ViewLayer.CryptoObject00" matches, "ViewLayer.CryptoObject" does not.
    return pass.Name?.StartsWith("Cryptomatte", StringComparison.OrdinalIgnoreCase) == true ||
           Regex.IsMatch(pass.ExrLayerName ?? "", @"(?:^|\.)Crypto(Object|Material)\d+$");
  }

  internal static List<CryptomatteSource> Sources(
    IEnumerable<RenderPassInfo> passes,
    string? captureFile = null)
  {
    List<CryptomatteSource> sources = [];
    // A null pass list is treated as empty.
    foreach (RenderPassInfo pass in passes ?? [])
    {
      // File.Exists returns false for null, so without a capture file each pass must have its own
      // existing file.
      if (!pass.Available || (!File.Exists(captureFile) && !File.Exists(pass.FilePath)))
        continue;
      Match match = Regex.Match(
        pass.ExrLayerName ?? "",
        @"(?:^|\.)Crypto(Object|Material)\d+$");
      // Group 1 captures "Object" or "Material", which becomes the source Kind.
      if (!match.Success)
        continue;
      // With a capture file, every source points at it and uses layer-qualified channels such as
      // "ViewLayer.CryptoObject00.R" through ".A"; otherwise the pass's four source channels are
      // copied, or plain R, G, B, A are used.
      sources.Add(new CryptomatteSource
      {
        Kind = match.Groups[1].Value,
        Path = Path.GetFullPath(File.Exists(captureFile) ?
               captureFile! : pass.FilePath),
        Channels = File.Exists(captureFile)
          ? "RGBA".Select(c => $"{pass.ExrLayerName}.{c}").ToArray()
          : pass.SourceChannels?.Length == 4
          ? [.. pass.SourceChannels]
          : ["R", "G", "B", "A"]
      });
    }

    // Passes that resolve to the same file and channels collapse into one source, and the first
    // one is kept.
    return sources.DistinctBy(source => source.Path + "|" +
                                      string.Join("|", source.Channels)).ToList();
  }

  internal static async Task<List<CryptomatteGroup>> CatalogAsync(
    List<CryptomatteSource> sources,
    CancellationToken token)
  {
    (string json, _) = await RunAsync(new Dictionary<string, object?>
    {
      ["Mode"] = "Catalog",
      ["Sources"] = sources
    }, token);
    // A JSON null reply gives an empty list rather than null.
    return JsonSerializer.Deserialize<List<CryptomatteGroup>>(json) ?? [];
  }

  internal static async Task<string?> PickAsync(
    List<CryptomatteSource> sources,
    string kind,
    double x,
    double y,
    CancellationToken token)
  {
    (string json, _) = await RunAsync(new Dictionary<string, object?>
    {
      ["Mode"] = "Pick", ["Sources"] = sources,
      ["Kind"] = kind, ["X"] = x, ["Y"] = y
    }, token);
    // A JSON null reply yields a null hash.
    return JsonSerializer.Deserialize<string>(json);
  }

  internal static async Task<BitmapSource> MaskAsync(
    List<CryptomatteSource> sources,
    string kind,
    string[] hashes,
    CancellationToken token)
  {
    (_, byte[] png) = await RunAsync(new Dictionary<string, object?>
    {
      ["Mode"] = "Mask", ["Sources"] = sources, ["Kind"] = kind, ["Hashes"] = hashes
    }, token);
    using MemoryStream stream = new(png);
    // OnLoad reads every pixel before returning, so the memory stream can be disposed when the
    // method exits.
    BitmapFrame frame = BitmapDecoder.Create(
      stream, BitmapCreateOptions.PreservePixelFormat,
      BitmapCacheOption.OnLoad).Frames[0];
    frame.Freeze();
    return frame;
  }

  /// <summary>
  /// Adds an "Output" entry to the caller's dictionary before serializing it.
  /// </summary>
  private static async Task<(string Json, byte[] Png)> RunAsync(
    Dictionary<string, object?> request, CancellationToken token)
  {
    token.ThrowIfCancellationRequested();
    string runtime = RenderPostProcessor.FindStandaloneRuntime();
    // The decoder script must sit in the same folder as postprocess.py.
    string script = Path.Combine(
      Path.GetDirectoryName(RenderPostProcessor.FindStandaloneScript(runtime))!,
      "cryptomatte_selection.py");
    if (!File.Exists(script)) throw new FileNotFoundException(
      "The Cryptomatte decoder is not installed.", script);
    // A new GUID folder per call keeps concurrent requests from sharing request or mask files.
    string directory = Path.Combine(
      Path.GetTempPath(), "PowerSurfacingStudio", "Cryptomatte",
      Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(directory);
    try
    {
      string output = Path.Combine(directory, "mask.png");
      string input = Path.Combine(directory, "request.json");
      request["Output"] = output;
      // Written as UTF-8 without a byte-order mark, ending in CRLF.
      await File.WriteAllTextAsync(input, JsonSerializer.Serialize(request) + "\r\n",
        new System.Text.UTF8Encoding(false), token);
      ProcessStartInfo startInfo = new(RenderPostProcessor.FindPythonExecutable(runtime))
      {
        WorkingDirectory = Path.GetDirectoryName(script)!,
        UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardOutput = true, RedirectStandardError = true
      };
      // -B stops Python from writing bytecode cache files next to the script.
      startInfo.ArgumentList.Add("-B");
      startInfo.ArgumentList.Add(script);
      startInfo.ArgumentList.Add(input);
      startInfo.Environment["LUXCORE_CONTROLLER_DIRECTORY"] = runtime;
      // Inherited PYTHONHOME and PYTHONPATH are removed so they cannot redirect the bundled
      // interpreter to another library tree.
      startInfo.Environment.Remove("PYTHONHOME");
      startInfo.Environment.Remove("PYTHONPATH");
      using Process process = Process.Start(startInfo) ??
        throw new InvalidOperationException("Cannot start Cryptomatte decoding.");
      // Both pipes are drained before waiting, so a child that fills one pipe cannot stall.
      Task<string> stdout = process.StandardOutput.ReadToEndAsync();
      Task<string> stderr = process.StandardError.ReadToEndAsync();
      using CancellationTokenSource timeout =
        CancellationTokenSource.CreateLinkedTokenSource(token);
      // The linked token fires on caller cancellation or after five minutes; either way the
      // registration kills the whole process tree.
      timeout.CancelAfter(TimeSpan.FromMinutes(5));
      using CancellationTokenRegistration registration = timeout.Token.Register(() =>
      {
        try { if (!process.HasExited) process.Kill(true); }
        catch (InvalidOperationException) { }
      });
      // An uncancelled caller token means the timeout fired, which is reported as a
      // TimeoutException. Both branches wait for the killed process to exit so the folder can be
      // deleted in finally.
      try { await process.WaitForExitAsync(timeout.Token); }
      catch (OperationCanceledException) when (!token.IsCancellationRequested)
      { await process.WaitForExitAsync(CancellationToken.None);
        throw new TimeoutException("Cryptomatte decoding exceeded five minutes. Try a smaller capture."); }
      catch (OperationCanceledException)
      { await process.WaitForExitAsync(CancellationToken.None); throw; }
      string json = await stdout, diagnostics = await stderr;
      // Only the last 2000 characters of stderr go into the message.
      if (process.ExitCode != 0)
        throw new InvalidOperationException(diagnostics.Length > 2000 ?
          diagnostics[^2000..] : diagnostics);
      token.ThrowIfCancellationRequested();
      // When no PNG exists, the byte element is null; Catalog and Pick use only the JSON.
      return (json, File.Exists(output) ? await File.ReadAllBytesAsync(output, token) : null!);
    }
    finally
    {
      // A folder that cannot be deleted is left behind without an error.
      try { Directory.Delete(directory, true); }
      catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
  }
}
