/*
 * Builds a new output folder for a script run and starts another process of the same executable on
 * it. The folder holds a copy of the model's internal script or of a chosen one, a copied starting
 * model, an optional reference snapshot of the open model, and a versioned request.json. Prepare
 * does this in the calling process, and Launch passes Argument plus the folder path to the new
 * process. There, ConfigureStartup calls Read, which checks the folder again and compares the
 * starting model's SHA-256 with the manifest before it records StartupDirectory.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.PelsaVia;

// Prepared by the caller and handed to a fresh instance.
internal sealed class CreateFromScriptJob
{
    /// <summary>
    /// Command-line switch; ConfigureStartup accepts it only as the first of exactly two arguments.
    /// </summary>
    internal const string Argument = "--create-from-script";
    private CreateFromScriptJob(string directory, bool compare) { DirectoryPath = directory; Compare = compare; }
    internal string DirectoryPath { get; }
    /// <summary>
    /// Prepare writes the script under script/events.jsonl, and Read validates it from the same
    /// place.
    /// </summary>
    internal string ScriptPath => Path.Combine(DirectoryPath, "script", "events.jsonl");
    internal string ReferencePath => Path.Combine(DirectoryPath, "reference.PwrSrf");
    internal bool Compare { get; }
    private sealed record Request(int Version, bool Compare);
    /// <summary>
    /// Set only by ConfigureStartup after Read succeeds, so it is null in a process that was not
    /// started with Argument.
    /// </summary>
    internal static string? StartupDirectory { get; private set; }

    /// <summary>
    /// The timestamp is to the second and the GUID keeps two jobs started in the same second apart;
    /// Prepare still rejects any path that already exists.
    /// </summary>
    internal static string NewDirectory() { return Path.Combine(RegressionPlaybackWindow.OutputRoot, "CreateFromScript-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")); }
    /// <summary>
    /// True when the open model carries a recorded script, or when the current recorder has
    /// commands and records to a memory stream.
    /// </summary>
    internal static bool HasInternalScript => !string.IsNullOrEmpty(Global.OpenContext?.RecordedScript) ||
                                              DiagnosticSessionRecorder.Current is { HasCommands: true } recorder && recorder.RecordingMode.HasFlag(DiagnosticRecordingMode.MemoryStream);

    // This retains the canonical start.PwrSrf from a chosen script.
    internal static CreateFromScriptJob Prepare(string? externalScript, bool compare, string? directory = null)
    {
        var context = Global.OpenContext;
        // A model must be open for the internal script and for compare, since compare saves that
        // model as the reference. Only an external script without compare works with no model
        // open.
        if (context is null && (externalScript is null || compare))
            throw new InvalidOperationException("Open a reference model first.");
        if (Global.DynamicModeActive)
            throw new InvalidOperationException("Finish the current interactive command first.");
        if (externalScript is null)
        {
            // Refreshes the model's recorded script before the emptiness check, so commands
            // recorded since the last update count.
            DiagnosticSessionRecorder.UpdateModelScript(context!);
            if (string.IsNullOrEmpty(context!.RecordedScript))
                throw new InvalidOperationException("This model has no internal script. Choose a script file or folder instead.");
        }
        // Stays null on the internal-script path, which later selects Export instead of copying.
        var selected = externalScript is null ? null : DiagnosticSessionInput.Resolve(externalScript);
        selected?.ValidateCompleted();
        // Normalised to a full path so the containment check below compares absolute paths.
        directory = Path.GetFullPath(directory ?? NewDirectory());
        if (Directory.Exists(directory) || File.Exists(directory)) throw new IOException("Choose a new Create From Script output folder.");
        // Rejects an output folder equal to or inside the selected script folder. The appended
        // separator keeps a sibling such as "scripts2" from matching "scripts". Both checks ignore
        // case.
        if (selected is not null && (directory.Equals(selected.DirectoryPath, StringComparison.OrdinalIgnoreCase) || directory.StartsWith(Path.TrimEndingDirectorySeparator(selected.DirectoryPath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("The output folder must be outside the selected script.");

        // Nothing is created on disk until every check above has passed.
        Directory.CreateDirectory(directory);
        var job = new CreateFromScriptJob(directory, compare);
        var dest = Path.GetDirectoryName(job.ScriptPath)!;
        if (selected is null) DiagnosticModelScript.Export(context!, dest);
        else
        {
            // Preserve the chosen script.
            Directory.CreateDirectory(dest);
            File.Copy(Path.Combine(selected.DirectoryPath, "start.PwrSrf"), Path.Combine(dest, "start.PwrSrf"));
            foreach (var name in new[] { "events.jsonl", "manifest.json", "start-state.json" })
            {
                // Lines are rewritten as UTF-8 without a BOM and with CRLF endings. CreateNew
                // throws if the file already exists. events.jsonl is read from
                // selected.ScriptPath, and the other files from the selected folder.
                using var output = new StreamWriter(new FileStream(Path.Combine(dest, name), FileMode.CreateNew), new System.Text.UTF8Encoding(false)) { NewLine = "\r\n" };
                foreach (var line in File.ReadLines(name == "events.jsonl" ? selected.ScriptPath : Path.Combine(selected.DirectoryPath, name))) output.WriteLine(line);
            }
        }
        // Validates the copy in the new folder, not the source, before the starting model is built
        // from it.
        DiagnosticSessionInput.Resolve(job.ScriptPath).ValidateCompleted();
        // Read later expects starting-model/Replay-start.PwrSrf to exist here.
        RegressionPlaybackWindow.CopyStartingModel(DiagnosticSessionInput.Resolve(job.ScriptPath), Path.Combine(directory, "starting-model"));
        // Saves the in-memory open model, so the reference reflects its current state, not the
        // file on disk.
        if (compare) new DocumentFileService().Save(job.ReferencePath, context!, new DocumentSaveOptions { ProductName = "Create From Script reference snapshot" });
        // Written last; Read refuses a folder without this file.
        WriteJson(Path.Combine(directory, "request.json"), new Request(1, compare));
        return job;
    }

    internal static CreateFromScriptJob Read(string directory)
    {
        directory = Path.GetFullPath(directory);
        var requestFile = Path.Combine(directory, "request.json");
        // The 4096-byte cap rejects an oversized file before it is deserialised.
        if (!File.Exists(requestFile) || new FileInfo(requestFile).Length > 4096)
            throw new InvalidDataException("Missing or invalid Create From Script request.");
        var request = JsonSerializer.Deserialize<Request>(File.ReadAllText(requestFile));
        // A null result or any version other than 1 is rejected.
        if (request?.Version != 1) throw new InvalidDataException("Unsupported Create From Script request.");
        var job = new CreateFromScriptJob(directory, request.Compare);
        DiagnosticSessionInput.Resolve(job.ScriptPath).ValidateCompleted();
        var start = Path.Combine(directory, "starting-model", "Replay-start.PwrSrf");
        // && binds tighter than ||, so the reference file is required only when Compare is set.
        if (!File.Exists(start) || request.Compare && !File.Exists(job.ReferencePath))
            throw new FileNotFoundException("Create From Script input snapshot is missing.");
        var manifest = JsonSerializer.Deserialize<DiagnosticSessionManifest>(File.ReadAllText(Path.Combine(directory, "script", "manifest.json")))!;
        using var stream = File.OpenRead(start);
        // Convert.ToHexString yields uppercase hex and != compares case-sensitively, so the
        // manifest value must use the same form.
        if (Convert.ToHexString(SHA256.HashData(stream)) != manifest.StartingDocumentSha256)
            throw new InvalidDataException("The fresh starting model no longer matches the script checksum.");
        return job;
    }

    internal static void ConfigureStartup(string[] arguments)
    {
        if (arguments.Length != 2 || arguments[0] != Argument)
            throw new ArgumentException($"Usage: {Argument} <prepared-job-directory>");
        StartupDirectory = Read(arguments[1]).DirectoryPath;
    }

    internal static ProcessStartInfo StartInfo(params string[] arguments)
    {
        // ProcessPath can be null, and without it there is nothing to relaunch.
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Cannot find this Power Surfacing executable.");
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory
        };
        // A global dotnet host needs its app dll as argv[0]; apphosts do not.
        if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
        // ArgumentList passes each entry as its own argument, so a folder path containing spaces
        // arrives intact.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    internal void Launch()
    {
        // Only the Process handle is disposed here; the child is not waited on and keeps running.
        using var _ = Process.Start(StartInfo(Argument, DirectoryPath)) ??
            throw new InvalidOperationException("The new Power Surfacing instance did not start.");
    }

    internal static void WriteJson<T>(string path, T value)
    {
        // CreateNew makes an existing file an IOException instead of overwriting it.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        JsonSerializer.Serialize(output, value, new JsonSerializerOptions { WriteIndented = true, NewLine = "\r\n" });
        // Ends the indented JSON with a CRLF to match the line endings written above.
        output.Write("\r\n"u8);
    }
}
