/*
 * Manages one render worker installation under a root folder. It reads its settings JSON, or
 * built-in defaults when the file is absent, validates and saves the list of queue folders, and
 * checks whether this installation's worker executable is running. It asks the worker to stop by
 * dropping a marker file in the cache folder, runs PowerShell scripts from the root, reports
 * status and the end of the log, and creates a desktop shortcut. Settings are re-read from disk on
 * every access, and nothing except the root path is held between calls.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PowerSurfacing.WorkerManager;

sealed class WorkerInstallation(string root) {
    internal string Root { get; } = Path.GetFullPath(root);
    internal string SettingsPath => Path.Combine(Root, "worker-settings.json");
    internal string Executable => Path.Combine(Root, "Worker", "PowerSurfacing.RenderWorker.exe");
    internal string Manager => Path.Combine(Root, "ControlPanel", "PowerSurfacing.WorkerManager.exe");
    /// <summary>
    /// The defaults are a new object that is never written here, so changes must be saved with
    /// WriteJson. An existing file is parsed again on each call.
    /// </summary>
    internal JsonObject Settings() {
        if (!File.Exists(SettingsPath)) {
            return new() {
                ["CacheDirectory"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowerSurfacing", "RenderWorker", "Cache", "default"),
                ["Devices"] = "Auto", ["SchedulingMode"] = "Automatic", ["MaxConcurrentJobs"] = 1, ["MaxConcurrentCycles"] = 1,
                ["MaxConcurrentCompositors"] = 2, ["CompositorThreads"] = 0, ["AutoMaxFrames"] = 26, ["AutoMaxCycles"] = 8,
                ["AutoMaxCompositors"] = 8, ["PostprocessCapacity"] = 4, ["MaxConcurrentPublishers"] = 1
            };
        }
        return JsonNode.Parse(File.ReadAllText(SettingsPath))!.AsObject();
    }
    /// <summary>
    /// Throws when CacheDirectory is absent or null. The status, stop and log paths all depend on
    /// this property.
    /// </summary>
    internal string Cache => Settings()["CacheDirectory"]?.GetValue<string>()
        ?? throw new InvalidDataException("Missing cache directory.");
    internal string[] Queues() {
        var settings = Settings();
        // A non-empty QueueDirectories array wins. Otherwise a non-empty QueueDirectory gives a
        // one-item array, else the result is empty. For example,
        // {"QueueDirectories":[],"QueueDirectory":"D:\\Q"} yields ["D:\\Q"].
        return settings["QueueDirectories"] is JsonArray values && values.Count > 0
            ? [.. values.Select(static value => value!.GetValue<string>())]
            : settings["QueueDirectory"]?.GetValue<string>() is { Length: > 0 } value ? [value] : [];
    }
    internal static string QueuePath(string value) {
        // The path is trimmed before both checks, so padded input is accepted.
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value.Trim()))
            throw new ArgumentException("Enter an absolute path, such as \\\\SERVER\\RenderShare\\Queue or D:\\RenderQueue.");
        string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value.Trim()));
        // Root paths are refused. "D:\\" stays "D:\\" after trimming and equals its own root.
        // "\\\\SERVER\\Share\\" becomes "\\\\SERVER\\Share", which is also its root.
        // "D:\\RenderQueue\\" passes and is returned as "D:\\RenderQueue".
        if (path.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(path)!),
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a queue folder inside the disk or share, not its root.");
        return path;
    }
    internal void SaveQueues(IEnumerable<string> paths) {
        if (IsRunning())
            throw new InvalidOperationException("Stop the worker before changing queue locations.");
        // The first invalid entry throws and stops the save. Entries that differ only in case or a
        // trailing separator collapse into one before the 1–16 count check.
        string[] values = [.. paths.Select(QueuePath).Distinct(StringComparer.OrdinalIgnoreCase)];
        if (values.Length is < 1 or > 16)
            throw new ArgumentException("Add between 1 and 16 queue folders.");
        var settings = Settings();
        // QueueDirectory is set to the first entry, which matches the fallback that Queues()
        // reads.
        settings["QueueDirectory"] = values[0];
        settings["QueueDirectories"] = new JsonArray([.. values.Select(q => JsonValue.Create(q)!)]);
        string cache = Path.GetFullPath(settings["CacheDirectory"]!.GetValue<string>());
        // Any cache path beginning with a double backslash (a UNC share) is rejected before
        // anything is written.
        if (cache.StartsWith("\\\\", StringComparison.Ordinal))
            throw new ArgumentException("The worker cache must be on a local disk.");
        Directory.CreateDirectory(cache);
        // Opening process.lock with FileShare.None throws if another process holds it, so the
        // settings are not written. The lock lasts until the method returns, which covers the
        // WriteJson call.
        using var guard = new FileStream(Path.Combine(cache, "process.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        WriteJson(SettingsPath, settings);
    }
    internal static void WriteJson(string path, JsonNode value) {
        // The temporary file sits beside the target, and the overwriting move replaces the target.
        // If the write or move fails, finally deletes the leftover temporary file.
        string temporary = $"{path}.tmp.{Guid.NewGuid():N}";
        try {
            // CRLF is first collapsed to LF and then every LF is expanded, so existing CRLF never
            // becomes CR CR LF. The output ends with one CRLF and is written as UTF-8 without a
            // BOM.
            string json = value.ToJsonString(new JsonSerializerOptions { WriteIndented = true })
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace("\n", "\r\n", StringComparison.Ordinal) + "\r\n";
            File.WriteAllText(temporary, json, new UTF8Encoding(false));
            File.Move(temporary, path, true);
        } finally {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
    internal bool IsRunning() {
        foreach (var process in Process.GetProcessesByName("PowerSurfacing.RenderWorker")) {
            using (process) {
                try {
                    // Matching on the full executable path ignores workers started from other
                    // installation folders that share the process name.
                    if (string.Equals(process.MainModule?.FileName, Executable, StringComparison.OrdinalIgnoreCase))
                        return true;
                } catch (System.ComponentModel.Win32Exception) {
                    throw new InvalidOperationException(
                        "Cannot inspect a running worker. Open this control window under " +
                        "the same Windows account as the worker.");
                } catch (InvalidOperationException) {
                    // The matching process may exit while it is being inspected.
                }
            }
        }
        return false;
    }
    internal void Stop() {
        if (!IsRunning())
            return;
        // Only writes the request file and returns without waiting. ReadStatus reports Stopping
        // while this file exists and the worker still runs.
        File.WriteAllText(Path.Combine(Cache, "finish.request"), "Finish current frames, then stop." + "\r\n",
            new UTF8Encoding(false));
    }
    internal async Task<string> RunScript(string name, params string[] arguments) {
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            @"WindowsPowerShell\v1.0\powershell.exe")) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Root,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // Each argument is added separately, so ProcessStartInfo handles the quoting. The script
        // path is resolved under Root, and a 90-second limit is passed to the runner.
        foreach (string value in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(Root, name) }.Concat(arguments))
            info.ArgumentList.Add(value);
        return await ScriptProcessRunner.Run(info, TimeSpan.FromSeconds(90));
    }
    internal (bool Running, bool Stopping, string Summary, string Log) ReadStatus() {
        bool running = IsRunning();
        string cache = Cache;
        bool stopping = running && File.Exists(Path.Combine(cache, "finish.request"));
        string summary = $"Queue locations: {Queues().Length}   |   Cache: {cache}";
        string state = Path.Combine(cache, "running.json");
        // The summary from running.json replaces the default one only while the worker is running.
        // An absent active count shows 0, and an absent maximum shows blank.
        if (running && File.Exists(state)) {
            var root = JsonNode.Parse(File.ReadAllText(state));
            summary = $"Frames: {root?["ActiveFrames"] ?? 0} / {root?["MaxConcurrentJobs"]}   |   " +
                      $"Renders: {root?["ActiveCycles"] ?? 0} / {root?["MaxConcurrentCycles"]}   |   " +
                      $"{root?["SchedulingMode"]}";
        }
        return (running, stopping, summary, Tail(Path.Combine(cache, "Worker.log")));
    }
    static string Tail(string path) {
        if (!File.Exists(path))
            return "No worker log yet.";
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Only the last 24,000 bytes are read. For a 30,000-byte log, reading starts at byte 6,000
        // and the text up to the first line break is discarded as a possibly cut line. The share
        // flags let the worker keep writing, or delete the file, meanwhile.
        bool partial = stream.Length > 24_000;
        if (partial)
            stream.Seek(-24_000, SeekOrigin.End);
        using var reader = new StreamReader(stream);
        if (partial)
            reader.ReadLine();
        return reader.ReadToEnd();
    }
    internal void CreateDesktopShortcut() {
        if (!File.Exists(Manager))
            throw new FileNotFoundException("Install the control window before creating a shortcut.", Manager);
        string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "Power Surfacing Render Worker.lnk");
        // Uses the WScript.Shell COM object through late binding. The icon index ",0" selects the
        // first icon in the manager executable.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")!;
        object shell = Activator.CreateInstance(shellType)!;
        object? link = null;
        try {
            link = shellType.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, [shortcut]);
            shellType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, [Manager]);
            shellType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, [Root]);
            shellType.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link,
                ["Start, stop and configure the Power Surfacing render worker"]);
            shellType.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link,
                [Manager + ",0"]);
            shellType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, []);
        } finally {
            if (link is not null)
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }
}
