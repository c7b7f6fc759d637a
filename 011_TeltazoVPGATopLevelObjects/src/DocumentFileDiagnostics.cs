/*
 * Appends one text line per document-open event to a log file, and also echoes it to Trace and
 * standard error. All events from one process share a random session id and a rising event number,
 * so interleaved runs can be told apart. StartSession writes the launch environment and the
 * identity of each given assembly. Write is the single entry point: it picks the log path lazily
 * on first use, appends the line under a lock, and on failure switches for good to a per-process
 * file in the temp folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>File identity logged for every document open attempt.</summary>
public static class DocumentFileDiagnostics
{
    /// <summary>Change only when this instrumentation is replaced by another stable diagnostics build.</summary>
    public const string InstrumentationVersion = "document-open-v2";

    /// <summary>
    /// Serializes every append and every change to logFilePath, so lines from different threads
    /// never interleave and the path is resolved only once.
    /// </summary>
    private static readonly object LogLock = new();
    private static readonly string SessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Null until the first Write, then either the preferred path or, after a failed append, the
    /// temp-folder fallback, which later writes keep using.
    /// </summary>
    private static string logFilePath;
    /// <summary>
    /// Bumped atomically per event, so numbering stays unique and ordered even outside the lock.
    /// </summary>
    private static long sequence;

    /// <summary>Records launch and assembly identity through a direct file sink.</summary>
    public static void StartSession(params Assembly[] assemblies)
    {
        // The first write here resolves logFilePath, so the next line can log the actual file in
        // use.
        Write("startup", Environment.ProcessPath,
              $"instrumentation={InstrumentationVersion} os={RuntimeInformation.OSDescription} " +
              $"architecture={RuntimeInformation.ProcessArchitecture} runtime={RuntimeInformation.FrameworkDescription} " +
              $"baseDirectory={AppContext.BaseDirectory}");
        Write("log-file", logFilePath, "This file is written directly, independently of Trace or console capture.");
        foreach (var assembly in assemblies)
        {
            // A failure to read one assembly's location or metadata is logged on its own line and
            // does not stop the rest of the list.
            try
            {
                Write("binary", assembly.Location,
                      $"assembly={assembly.GetName().Name} version={assembly.GetName().Version} " +
                      $"mvid={assembly.ManifestModule.ModuleVersionId} modifiedUtc={File.GetLastWriteTimeUtc(assembly.Location):O}");
            }
            catch (Exception ex)
            {
                Write("binary-identification-failed", null, error: ex);
            }
        }
    }

    /// <summary>
    /// On macOS the log goes under the user's Library/Logs folder; on every other OS it goes under
    /// local application data.
    /// </summary>
    private static string PreferredLogFilePath() => System.OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                       "Library", "Logs", "PowerSurfacingStudio", "document-open.log")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                       "TeltaZo", "PowerSurfacingAvalonia", "Logs", "document-open.log");

    public static void Write(string stage, string path = null, string detail = null, Exception error = null)
    {
        var safePath = path?
            .Replace("\r", "\\r")
            .Replace("\n", "\\n") ?? "<none>";
        var id = Interlocked.Increment(ref sequence);
        var message =
            $"[DocumentOpen] {DateTimeOffset.Now:O} session={SessionId} pid={Environment.ProcessId} " +
            $"event={id} thread={Environment.CurrentManagedThreadId} stage={stage} path=\"{safePath}\" {detail}";
        if (error is not null) message += "\r\n" + error;
        // All line endings, including those inside an exception's text, are normalized to CRLF,
        // and the message ends with one.
        message = message.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n") + "\r\n";

        // This path is deliberately independent of Trace and console capture; it is the diagnostic sink.
        lock (LogLock)
        {
            try
            {
                // The path is chosen on first use rather than in a static initializer, so a
                // failure to resolve it lands in the catch below.
                if (logFilePath is null) logFilePath = PreferredLogFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(logFilePath)!);
                File.AppendAllText(logFilePath, message, new UTF8Encoding(false));
            }
            catch (Exception sinkError)
            {
                var sinkFailure = $"[DocumentOpen] sink-failed path=\"{logFilePath}\" {sinkError}\r\n";
                try
                {
                    // The fallback file name includes the process id, so processes that fall back
                    // at the same time do not share a file.
                    logFilePath = Path.Combine(Path.GetTempPath(),
                                               $"PowerSurfacing-document-open-{Environment.ProcessId}.log");
                    File.AppendAllText(logFilePath,
                        sinkFailure.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n") + message,
                        new UTF8Encoding(false));
                    sinkFailure += $"[DocumentOpen] fallback-log=\"{logFilePath}\"\r\n";
                }
                catch (Exception fallbackError)
                {
                    sinkFailure += $"[DocumentOpen] fallback-failed {fallbackError}\r\n";
                }
                // After a sink failure, listeners receive only the failure report; the event
                // itself goes only to the fallback file, if that file could be written.
                WriteToListeners(sinkFailure);
                return;
            }
        }

        WriteToListeners(message);
    }

    private static void WriteToListeners(string message)
    {
        // Each listener write swallows its own exceptions, so diagnostics can never break a
        // document load.
        try { System.Diagnostics.Trace.Write(message); }        catch { }
        try { Console.Error.Write(message); }        catch { }
    }
}
