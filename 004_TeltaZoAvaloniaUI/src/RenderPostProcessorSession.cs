/*
 * Keeps one Python compositor worker running in "--server" mode and exchanges one JSON line per
 * request over stdin and stdout. PostProcessAsync starts the worker on first use, or restarts it
 * once it has exited. It writes a request that names a numbered PNG in a per-session folder, then
 * reads a single reply line reporting Success or Error. Replies match requests only by order, so
 * each call treats the next stdout line as its own. A background reader keeps the tail of stderr
 * for error messages. Cancellation, an empty reply or an exited worker drops the process; Dispose
 * kills it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Keeps the bundled native Python compositor alive between interactive requests.
/// </summary>
internal sealed class RenderPostProcessorSession : IDisposable
{
  /// <summary>
  /// Upper bound on the stderr tail kept for messages.
  /// </summary>
  private const int MaximumDiagnosticsLength = 4000;
  private readonly string manifestPath;
  /// <summary>
  /// A unique folder per session under Adjustments/Interactive beside the manifest; it is created
  /// when a worker starts and is not deleted here.
  /// </summary>
  private readonly string outputDirectory;
  /// <summary>
  /// Guards the builder, because ReadDiagnosticsAsync appends from a background task while
  /// GetDiagnostics reads it.
  /// </summary>
  private readonly object diagnosticsLock = new();
  private readonly StringBuilder diagnostics = new();
  /// <summary>
  /// Null before the first request and after StopWorker.
  /// </summary>
  private Process? process;
  /// <summary>
  /// Incremented atomically and formatted with six digits, so the seventh request writes
  /// Preview_000007.png and earlier previews are not overwritten.
  /// </summary>
  private int requestNumber;
  private bool disposed;

  internal RenderPostProcessorSession(string manifestPath)
  {
    this.manifestPath = Path.GetFullPath(
      manifestPath ?? throw new ArgumentNullException(nameof(manifestPath)));
    outputDirectory = Path.Combine(
      Path.GetDirectoryName(this.manifestPath)!, "Adjustments", "Interactive",
      Guid.NewGuid().ToString("N"));
  }

  internal async Task<string> PostProcessAsync(
    BlenderPostProcessSettings settings,
    double previewScale,
    CancellationToken cancellationToken)
  {
    ObjectDisposedException.ThrowIf(disposed, this);
    cancellationToken.ThrowIfCancellationRequested();
    Process worker = StartWorker();
    string outputPath = Path.Combine(
      outputDirectory,
      "Preview_" + Interlocked.Increment(ref requestNumber).ToString("D6") + ".png");
    // Scale is clamped to 0.05–1.0 (2.0 becomes 1.0, 0.01 becomes 0.05). fastBackground uses the
    // unclamped value, so any scale below 1 sets it.
    string request = JsonSerializer.Serialize(new
    {
      manifestPath,
      settings,
      outputPath,
      previewScale = Math.Clamp(previewScale, 0.05, 1.0),
      fastBackground = previewScale < 1.0
    });

    try
    {
      // WaitAsync stops the await on cancellation but leaves the pipe operation running, which is
      // why the cancel handler stops the worker.
      await worker.StandardInput.WriteLineAsync(request)
                  .WaitAsync(cancellationToken);
      await worker.StandardInput.FlushAsync().WaitAsync(cancellationToken);
      // A null line means the worker closed stdout.
      string? response = await worker.StandardOutput.ReadLineAsync()
                                      .WaitAsync(cancellationToken);
      cancellationToken.ThrowIfCancellationRequested();
      if (string.IsNullOrWhiteSpace(response))
      {
        // Diagnostics are read before StopWorker drops the process.
        string?diagnostics = GetDiagnostics();
        StopWorker();
        throw new InvalidOperationException(
          "Render post-processing worker stopped unexpectedly" +
          (string.IsNullOrWhiteSpace(diagnostics) ? "." : ": " + diagnostics));
      }

      using JsonDocument document = JsonDocument.Parse(response);
      JsonElement root = document.RootElement;
      // Only a JSON true Success counts. Any other reply becomes a failure that uses the Error
      // text or a default message.
      if (root.TryGetProperty("Success", out JsonElement success) &&
          success.ValueKind == JsonValueKind.True)
      {
        // A successful reply must also have left the image on disk.
        if (!File.Exists(outputPath))
          throw new InvalidOperationException(
            "Render post-processing did not produce an image.");
        return outputPath;
      }

      string? message = root.TryGetProperty("Error", out JsonElement error)
        ? error.GetString()
        : "Unknown worker error.";
      throw new InvalidOperationException("Render post-processing failed: " + message);
    }
    catch (OperationCanceledException)
    {
      // After a cancel the worker is dropped, since its late reply could otherwise be waiting on
      // stdout for the next request to read.
      StopWorker();
      throw;
    }
    catch
    {
      // Other failures, including error replies, keep a live worker for reuse; only an exited one
      // is dropped.
      if (worker.HasExited)
        StopWorker();
      throw;
    }
  }

  /// <summary>
  /// Runs one request and moves its image and sidecars to outputPath. Interactive requests are
  /// composited at half size.
  /// </summary>
  internal async Task<Dictionary<string, double>> ApplyAsync(
    BlenderPostProcessSettings settings,
    string outputPath,
    CancellationToken cancellationToken,
    bool interactive = false)
  {
    // Interactive requests use scale 0.5, which also sets fastBackground; final requests use 1.0.
    string preview = await PostProcessAsync(settings, interactive ? 0.5 : 1.0, cancellationToken);
    return RenderPostProcessor.MoveResult(preview, outputPath);
  }

  private Process StartWorker()
  {
    Process? current = process;
    // A running worker is reused; an exited one is cleared by StopWorker before a new start.
    if (current is { HasExited: false })
      return current;
    StopWorker();

    string runtime = RenderPostProcessor.FindStandaloneRuntime();
    string script = RenderPostProcessor.FindStandaloneScript(runtime);
    string python = RenderPostProcessor.FindPythonExecutable(runtime);
    if (!File.Exists(python))
      throw new FileNotFoundException(
        "The bundled render Python runtime was not found.", python);
    Directory.CreateDirectory(outputDirectory);

    ProcessStartInfo startInfo = new()
    {
      FileName = python,
      WorkingDirectory = Path.GetDirectoryName(script)!,
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    startInfo.ArgumentList.Add("-B");
    startInfo.ArgumentList.Add(script);
    startInfo.ArgumentList.Add("--server");
    startInfo.Environment["LUXCORE_CONTROLLER_DIRECTORY"] = runtime;
    startInfo.Environment.Remove("PYTHONHOME");
    startInfo.Environment.Remove("PYTHONPATH");

    // Cleared before each start so messages belong only to the new worker.
    lock (diagnosticsLock)
      diagnostics.Clear();
    Process worker = Process.Start(startInfo) ??
      throw new InvalidOperationException("Unable to start the render post-processing worker.");
    process = worker;
    // Not awaited. It ends when stderr closes, and stream errors during shutdown are swallowed.
    _ = ReadDiagnosticsAsync(worker);
    return worker;
  }

  private async Task ReadDiagnosticsAsync(Process worker)
  {
    try
    {
      string? line;
      while ((line = await worker.StandardError.ReadLineAsync().ConfigureAwait(false)) is not null)
      {
        lock (diagnosticsLock)
        {
          diagnostics.AppendLine(line);
          // Trims from the front to keep the newest text: at 4100 characters, the first 100 are
          // removed.
          if (diagnostics.Length > MaximumDiagnosticsLength)
            diagnostics.Remove(0, diagnostics.Length - MaximumDiagnosticsLength);
        }
      }
    }
    catch (ObjectDisposedException) { }
    catch (IOException) { }
  }

  private string? GetDiagnostics()
  {
    lock (diagnosticsLock)
      return diagnostics.ToString().Trim();
  }

  private void StopWorker()
  {
    // The atomic exchange lets only one caller kill and dispose a given process.
    Process? current = Interlocked.Exchange(ref process, null);
    if (current is null)
      return;
    try { current.Kill(); }
    catch (InvalidOperationException) { }
    catch (Win32Exception) { }
    // Dispose runs on a thread-pool task rather than inline in the caller.
    _ = Task.Run(current.Dispose);
  }

  public void Dispose()
  {
    // Repeated calls do nothing after the first.
    if (disposed)
      return;
    disposed = true;
    StopWorker();
  }
}
