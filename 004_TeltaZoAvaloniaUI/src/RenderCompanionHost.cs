/*
 * Manages animation render batches outside the application that submits them. The submitting side
 * writes a receipt into the output folder and into a per-user registry, then starts or wakes a
 * separate monitor process and waits for a ready marker file. In the monitor process,
 * CompanionWindow rescans the registry every three seconds and adds each new receipt. For each one
 * it either shows a recorded completion or runs CollectReceiptAsync, which downloads samples,
 * assembles numbered frames and writes progress and completion JSON beside them. A lock file in
 * each output folder keeps collection, retry and Pictures cleanup of one folder from overlapping,
 * and a lock in the registry keeps one monitor per user. The static monitorWindow field connects
 * queue-cleanup calls to the open window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Teltazo.AvaloniaUI;

/// <summary>
/// Studio-independent app for downloading synchronized animation frames.
/// It holds every batch receipt in a per-user registry, resumes downloads
/// after restart, and cancels remote jobs only on explicit request.
/// </summary>
public static class RenderCompanionHost
{
    /// <summary>
    /// Paths compare case-insensitively on Windows and exactly elsewhere. SameDirectory and IsBelow
    /// use this comparison, and PathComparer keys dictionaries and groupings, so two spellings of
    /// one Windows folder collapse into a single entry.
    /// </summary>
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    /// <summary>
    /// Only output folders named Animation_ or Turntable_ followed by an 8-digit group, a 6-digit
    /// group and 8 lowercase hex digits, joined by underscores, count as generated. IgnoreCase is
    /// not set, so uppercase hex fails. Any other folder under Pictures is neither scanned nor
    /// deleted.
    /// </summary>
    private static readonly Regex GeneratedSequenceName = new(
        @"^(Animation|Turntable)_\d{8}_\d{6}_[0-9a-f]{8}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the top-level files that cleanup may delete: frame_ plus six digits with .png,
    /// .assembling.png or .postprocess.json, and .temporal_ plus six digits with .png. Each may
    /// carry an extra 32-hex-digit .tmp suffix. For example, frame_000012.png matches but
    /// frame_12.png does not.
    /// </summary>
    private static readonly Regex GeneratedFrameName = new(
        @"^(?:frame_\d{6}\.(?:png|assembling\.png|postprocess\.json)|\.temporal_\d{6}\.png)(?:\.[0-9a-f]{32}\.tmp)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Inside the Layers tree, only files named frame_ plus six digits with one of these image or
    /// .bin extensions are removed, optionally with the same .tmp suffix. Any other file stays, and
    /// DeleteIfEmpty then keeps its folder.
    /// </summary>
    private static readonly Regex GeneratedLayerName = new(
        @"^frame_\d{6}\.(?:png|exr|hdr|jpg|jpeg|tif|tiff|bmp|bin)(?:\.[0-9a-f]{32}\.tmp)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Fixed names deleted from the output folder after the frames, samples and layers. A missing
    /// name causes no error, because File.Delete ignores absent files and EnsureNotLink passes a
    /// path that does not exist.
    /// </summary>
    private static readonly string[] SequenceMetadata = [
        "README.txt", "Animation.json", "Turntable.json", "Turntable.json.tmp",
        "RenderMonitor.progress.json", "RenderMonitor.complete.json"];
    /// <summary>
    /// Receipt file names, checked in this order. FindPictureOutputs uses the first one present.
    /// DeletePictureOutput requires every present one to match the batch being deleted, and deletes
    /// them only after the generated files.
    /// </summary>
    private static readonly string[] SequenceReceipts = [
        "RenderMonitor.json", "RemoteAnimation.json", "RemoteTurntable.json"];
    /// <summary>
    /// Lives in the registry folder beside the *.json receipts. Scans skip it because its name is
    /// not a 32-hex-digit GUID.
    /// </summary>
    private const string DismissedAnimationBatchesFile = "dismissed-animation-batches.json";

    /// <summary>
    /// The window of this process when it runs as the monitor, and null otherwise. The static entry
    /// points below forward to it and do nothing while it is null. CreateWindow sets it, and the
    /// window's Closed handler clears it only if it still refers to that same window.
    /// </summary>
    private static CompanionWindow? monitorWindow;

    /// <summary>
    /// With no monitor window the returned task is already complete, so callers can await it
    /// unconditionally.
    /// </summary>
    internal static Task PauseForQueueCleanupAsync(
        string queue, CancellationToken token)
        => monitorWindow?.PauseForCleanupAsync(queue, token) ?? Task.CompletedTask;

    /// <summary>
    /// Only rewrites row text in the monitor. It stops no collector and touches no files.
    /// </summary>
    internal static void MarkForceCancelledBatches(
        string queue, IReadOnlySet<string> cancelled)
        => monitorWindow?.MarkForceCancelledBatches(queue, cancelled);

    /// <summary>
    /// Collects per-folder messages instead of throwing on the I/O, access, JSON, argument, key and
    /// operation errors listed below, so one bad folder does not stop the others. Cancellation
    /// still throws. Pictures and the user registry are the defaults when no roots are passed.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ClearPictureOutputsAsync(
        RenderQueue queue,
        IProgress<string>? progress,
        CancellationToken token,
        string? picturesRoot = null,
        string? registryRoot = null)
    {
        picturesRoot ??= Environment.GetFolderPath(
            Environment.SpecialFolder.MyPictures);
        registryRoot ??= RegistryDirectory;
        var errors = new List<string>();
        // GetFolderPath can yield an empty string. There is then nothing to search, and an empty
        // list is returned.
        if (string.IsNullOrWhiteSpace(picturesRoot)) return errors;
        progress?.Report("Finding generated render sequences in Pictures...");
        // The scan reads many folders, so it runs on the thread pool. Problems it finds are
        // appended to the same errors list that is returned.
        List<Receipt> outputs = await Task.Run(
            () => FindPictureOutputs(queue, picturesRoot, registryRoot, token, errors),
            token);
        foreach (Receipt output in outputs)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // Comparing with false separates a monitor that could not close every result
                // window for this batch from no monitor at all (null), which proceeds. While a
                // result window stays open, its folder is left untouched and a message is added
                // instead.
                if (monitorWindow?.CloseBatchWindows(output.BatchId) == false)
                {
                    errors.Add("Pictures: close the result window for " +
                        Path.GetFileName(output.OutputDirectory) + " and clear again.");
                    continue;
                }
                progress?.Report("Clearing generated Pictures files: " +
                    Path.GetFileName(output.OutputDirectory));
                // Deletion runs off the UI thread. The monitor forgets the batch only after the
                // deletion returns without throwing, so a failed delete leaves its row visible.
                await Task.Run(() => DeletePictureOutput(
                    output, picturesRoot, registryRoot, token, progress), token);
                monitorWindow?.ForgetBatch(output.BatchId);
            }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException
                || exception is JsonException
                || exception is ArgumentException
                || exception is KeyNotFoundException
                || exception is InvalidOperationException)
            {
                errors.Add($"Pictures: {output.OutputDirectory}: {exception.Message}");
            }
        }
        return errors;
    }

    /// <summary>
    /// Builds the receipts to clear, keyed by full output folder path, so a registry receipt and
    /// the folder's own receipt for the same folder count once. Registry receipts are read first,
    /// and the folder pass then skips folders already found. A receipt qualifies only if it names
    /// this queue and each of its jobs has a file under removed and no folder under jobs.
    /// </summary>
    private static List<Receipt> FindPictureOutputs(
        RenderQueue queue, string pictures, string registry,
        CancellationToken token, List<string> errors)
    {
        var result = new Dictionary<string, Receipt>(PathComparer);

        // Without a Pictures folder there is nothing to clear, and the queue folders are not read
        // at all.
        if (!Directory.Exists(pictures)) return [.. result.Values];
        // A Pictures root that is itself a link throws IOException. The exception propagates to
        // the caller instead of being recorded as a message.
        EnsureNotLink(pictures);
        string removedDirectory = RenderQueue.SafePath(queue.Root, "removed");
        // Job IDs that have a JSON file under the queue's removed folder. A missing removed folder
        // gives an empty set, and then no receipt can qualify.
        var removed = Directory.Exists(removedDirectory)
            ? Directory.GetFiles(removedDirectory, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .ToHashSet(StringComparer.Ordinal)!
            : [];
        // Job IDs still present as folders under jobs. Unlike removed, a missing jobs folder makes
        // GetDirectories throw.
        var remaining = Directory.GetDirectories(
            RenderQueue.SafePath(queue.Root, "jobs")).Select(Path.GetFileName)
            .ToHashSet(StringComparer.Ordinal)!;

        // Filters one candidate. It must name this queue, every job must be removed and absent
        // from jobs, and the resolved output folder must have a generated name. Example: with jobs
        // a and b both in removed but b still present under jobs, the batch is skipped. A later
        // receipt for the same folder replaces an earlier one. PicturePath throws if the folder
        // lies outside Pictures or crosses a link.
        void Add(Receipt receipt)
        {
            Validate(receipt);
            if (!SameDirectory(receipt.QueueDirectory, queue.Root)
                || !receipt.Jobs.All(id => removed.Contains(id) && !remaining.Contains(id)))
                return;
            string output = PicturePath(pictures, receipt.OutputDirectory);
            if (!GeneratedSequenceName.IsMatch(Path.GetFileName(output)))
                return;
            result[output] = receipt;
        }

        if (Directory.Exists(registry))
        {
            EnsureNotLink(registry);
            foreach (string path in Directory.EnumerateFiles(registry, "*.json"))
            {
                token.ThrowIfCancellationRequested();
                // Only files named as a 32-hex-digit GUID are treated as receipts. This skips the
                // dismissed-batch list stored in the same folder.
                if (!Guid.TryParseExact(
                        Path.GetFileNameWithoutExtension(path), "N", out _))
                    continue;
                try
                {
                    EnsureNotLink(path);
                    var receipt = RenderQueue.ReadJson<Receipt>(path);
                    Validate(receipt);
                    // A receipt whose BatchId differs from its file name, or whose output folder
                    // is not a fully qualified path below Pictures, is skipped without a message.
                    // Batches saved elsewhere therefore never enter Pictures cleanup.
                    if (receipt.BatchId != Path.GetFileNameWithoutExtension(path)
                        || !IsBelow(pictures, receipt.OutputDirectory))
                        continue;
                    Add(receipt);
                }
                catch (Exception exception) when (
                    exception is IOException
                    || exception is UnauthorizedAccessException
                    || exception is JsonException
                    || exception is ArgumentException)
                {
                    // I/O, access, JSON and argument failures on one registry file are recorded,
                    // the file is kept, and the scan moves on to the next file.
                    errors.Add("Pictures receipt retained: " + path +
                        ": " + exception.Message);
                }
            }
        }

        // Second pass over generated-name folders directly under Pictures that no registry receipt
        // covered. Each is judged by the receipt files inside it, so a folder whose registry entry
        // is gone can still be cleared.
        foreach (string directory in Directory.EnumerateDirectories(pictures))
        {
            token.ThrowIfCancellationRequested();
            if (!GeneratedSequenceName.IsMatch(Path.GetFileName(directory))
                || result.ContainsKey(directory))
                continue;
            try
            {
                // Called only for its check: it throws if the folder, or any folder between it and
                // Pictures, is a link.
                PicturePath(pictures, directory);
                foreach (string candidateName in SequenceReceipts)
                {
                    string candidate = PicturePath(
                        pictures, Path.Combine(directory, candidateName));
                    if (!File.Exists(candidate)) continue;
                    // ReadPictureReceipt throws KeyNotFoundException or InvalidOperationException
                    // for missing or wrongly typed JSON properties, which is why the catch below
                    // lists them. The break stops at the first receipt name present, even when Add
                    // rejects that receipt.
                    Add(ReadPictureReceipt(candidate, directory));
                    break;
                }
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException
                || exception is JsonException
                || exception is ArgumentException
                || exception is KeyNotFoundException
                || exception is InvalidOperationException)
            {
                errors.Add("Pictures sequence retained: " + directory +
                    ": " + exception.Message);
            }
        }
        return [.. result.Values];
    }

    /// <summary>
    /// Deletes one batch's generated files and then its registry receipt, after re-checking
    /// ownership while holding the folder's lock. It removes only names matching the generated
    /// patterns, sample folders named by the receipt's jobs, and the fixed metadata and receipt
    /// names. If the folder no longer exists, only the registry receipt is deleted.
    /// </summary>
    private static void DeletePictureOutput(
        Receipt receipt, string pictures, string registry,
        CancellationToken token, IProgress<string>? progress)
    {
        string directory = PicturePath(pictures, receipt.OutputDirectory);
        // Throttles progress so that a file name is reported at most about every 500 ms. Deletions
        // within the first half second are not reported individually.
        var reportTimer = Stopwatch.StartNew();
        // Every deletion goes through PicturePath, so a path outside Pictures or across a link
        // throws before that file is removed.
        void DeleteFile(string path)
        {
            token.ThrowIfCancellationRequested();
            if (reportTimer.ElapsedMilliseconds >= 500)
            {
                progress?.Report("Clearing Pictures: " +
                    Path.GetFileName(directory) + "/" +
                    Path.GetRelativePath(directory, path));
                reportTimer.Restart();
            }
            File.Delete(PicturePath(pictures, path));
        }
        // Depth-first: children are handled before their parent. A folder is removed only when
        // nothing that fails to match the layer pattern remains in it.
        void DeleteLayers(string path)
        {
            token.ThrowIfCancellationRequested();
            PicturePath(pictures, path);
            foreach (string child in Directory.EnumerateDirectories(path))
                DeleteLayers(child);
            foreach (string file in Directory.EnumerateFiles(path))
            {
                if (GeneratedLayerName.IsMatch(Path.GetFileName(file)))
                    DeleteFile(file);
            }
            DeleteIfEmpty(path);
        }
        // Removes every file in a sample folder without filtering names, then the folder itself.
        // The non-recursive Directory.Delete throws if anything appeared meanwhile, which stops
        // cleanup of this batch.
        void DeleteSampleTree(string path)
        {
            token.ThrowIfCancellationRequested();
            PicturePath(pictures, path);
            foreach (string child in Directory.EnumerateDirectories(path))
                DeleteSampleTree(child);
            foreach (string file in Directory.EnumerateFiles(path))
                DeleteFile(file);
            token.ThrowIfCancellationRequested();
            Directory.Delete(path, false);
        }

        // The registry receipt path comes from the batch ID, which Validate has restricted to 32
        // hex digits.
        string receiptPath = RenderQueue.SafePath(
            registry, receipt.BatchId + ".json");
        EnsureNotLink(registry);
        // If a registry receipt still exists but no longer equals the one found during the scan,
        // cleanup of this folder stops with an exception and no files are deleted.
        if (File.Exists(receiptPath) && !SameReceipt(
            RenderQueue.ReadJson<Receipt>(receiptPath), receipt))
            throw new InvalidDataException(
                "The registered render changed during cleanup.");

        if (Directory.Exists(directory))
        {
            string outputLock = PicturePath(
                pictures, Path.Combine(directory, ".render-monitor.lock"));
            // The lock is opened with FileShare.None, so an active collector or retry on this
            // folder makes this throw IOException. While the lock is held, no collector can start
            // here. The lock file is created if it is missing.
            using (new FileStream(
                outputLock, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None))
            {
                // Every receipt file present must describe exactly this batch, with its jobs in
                // the same order. At least one must exist, so a folder whose receipts are all gone
                // is not emptied.
                bool receiptFound = false;
                foreach (string candidateName in SequenceReceipts)
                {
                    string candidate = PicturePath(
                        pictures, Path.Combine(directory, candidateName));
                    if (!File.Exists(candidate)) continue;
                    if (!SameReceipt(ReadPictureReceipt(candidate, directory), receipt))
                        throw new InvalidDataException(
                            "The output folder now belongs to another render.");
                    receiptFound = true;
                }
                if (!receiptFound)
                    throw new InvalidDataException(
                        "No matching render receipt remains in this folder.");

                // Only top-level files with generated frame names are removed. Any other file
                // stays and later keeps the folder from being deleted.
                foreach (string file in Directory.EnumerateFiles(directory))
                {
                    token.ThrowIfCancellationRequested();
                    if (GeneratedFrameName.IsMatch(Path.GetFileName(file)))
                        DeleteFile(file);
                }
                string samples = PicturePath(
                    pictures, Path.Combine(directory, ".render-samples"));
                if (Directory.Exists(samples))
                {
                    // Delete only the sample folders listed by this receipt.
                    foreach (string sample in Directory.EnumerateDirectories(samples))
                    {
                        token.ThrowIfCancellationRequested();
                        string id = Path.GetFileName(sample);
                        if (receipt.Jobs.Contains(id)) DeleteSampleTree(sample);
                    }
                    // Preview.png is deleted whatever the receipt says. The samples folder then
                    // goes only if no other job's sample folder is left in it.
                    DeleteFile(Path.Combine(samples, "Preview.png"));
                    DeleteIfEmpty(samples);
                }
                string layers = PicturePath(
                    pictures, Path.Combine(directory, "Layers"));
                if (Directory.Exists(layers)) DeleteLayers(layers);
                foreach (string metadata in SequenceMetadata)
                    DeleteFile(Path.Combine(directory, metadata));
                token.ThrowIfCancellationRequested();
                // Remove the receipts only after the generated files.
                foreach (string receiptName in SequenceReceipts)
                    File.Delete(PicturePath(
                        pictures, Path.Combine(directory, receiptName)));
                // The registry receipt is deleted last, still under the lock. An exception earlier
                // in cleanup therefore leaves it for a later clear to find.
                if (File.Exists(receiptPath)) File.Delete(receiptPath);
            }
            // The lock file is removed after the using block has released the stream. The folder
            // itself goes only if nothing unmatched remains.
            File.Delete(outputLock);
            DeleteIfEmpty(directory);
            return;
        }
        // The folder is already gone, so only the registry receipt is deleted and the batch stops
        // reappearing in scans.
        token.ThrowIfCancellationRequested();
        if (File.Exists(receiptPath)) File.Delete(receiptPath);
    }

    /// <summary>
    /// Reads any of the three receipt files loosely. Jobs may hold plain ID strings or objects with
    /// an Id property. The output folder is taken from the folder being scanned, not from the file,
    /// and only RenderMonitor.json must name that same folder. Missing or mistyped properties throw
    /// KeyNotFoundException or InvalidOperationException, and malformed JSON throws JsonException.
    /// </summary>
    private static Receipt ReadPictureReceipt(string file, string directory)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
        JsonElement root = document.RootElement;
        string[] jobs = [.. root.GetProperty("Jobs").EnumerateArray()
            .Select(job => job.ValueKind == JsonValueKind.String
                ? job.GetString()!
                : job.GetProperty("Id").GetString()!)];
        if (Path.GetFileName(file) == "RenderMonitor.json"
            && !SameDirectory(
                root.GetProperty("OutputDirectory").GetString()!, directory))
            throw new InvalidDataException(
                "The render receipt belongs to another output folder.");
        var receipt = new Receipt(
            root.GetProperty("BatchId").GetString()!,
            root.GetProperty("QueueDirectory").GetString()!,
            directory,
            root.GetProperty("FramesPerSecond").GetInt32(), jobs);
        Validate(receipt);
        return receipt;
    }

    /// <summary>
    /// Order-sensitive: the same job IDs in a different order count as a different receipt.
    /// FramesPerSecond is not compared. A null left side, for example a file holding JSON null, is
    /// never equal.
    /// </summary>
    private static bool SameReceipt(Receipt? left, Receipt right)
        => left is not null && left.BatchId == right.BatchId
            && SameDirectory(left.OutputDirectory, right.OutputDirectory)
            && SameDirectory(left.QueueDirectory, right.QueueDirectory)
            && left.Jobs is not null
            && left.Jobs.SequenceEqual(right.Jobs, StringComparer.Ordinal);

    /// <summary>
    /// Any remaining entry, hidden files included, keeps the folder in place.
    /// </summary>
    private static void DeleteIfEmpty(string directory)
    {
        if (!Directory.EnumerateFileSystemEntries(directory).Any())
            Directory.Delete(directory, false);
    }

    /// <summary>
    /// Normalises both sides with GetFullPath and drops a trailing separator, so /data/out/ and
    /// /data/out compare equal. Links are not resolved.
    /// </summary>
    private static bool SameDirectory(string left, string right)
        => string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            PathComparison);

    /// <summary>
    /// True only for a fully qualified path strictly inside root, so the root itself gives false.
    /// The separator appended to root stops a sibling from matching. For root /home/u/Pictures,
    /// /home/u/Pictures/Animation_x is below it, but /home/u/Pictures2/x is not.
    /// </summary>
    private static bool IsBelow(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            return false;
        string full = Path.GetFullPath(path);
        return full.StartsWith(Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(root)) + Path.DirectorySeparatorChar, PathComparison);
    }

    /// <summary>
    /// Checks containment, then walks from the path up to the Pictures root, root included, and
    /// throws if any existing component is a link. The loop ends once the parent is shorter than
    /// the root. It returns the full path without a trailing separator, the same form
    /// FindPictureOutputs uses as its key.
    /// </summary>
    private static string PicturePath(string pictures, string path)
    {
        if (!IsBelow(pictures, path))
            throw new InvalidDataException(
                "Render output is not inside Pictures.");
        string scope = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(pictures));
        string full = Path.GetFullPath(path);
        for (string? cursor = full; cursor is not null
                && cursor.Length >= scope.Length;
            cursor = Path.GetDirectoryName(cursor))
            EnsureNotLink(cursor);
        return Path.TrimEndingDirectorySeparator(full);
    }

    /// <summary>
    /// Uses DirectoryInfo for an existing folder and FileInfo otherwise. A path that does not exist
    /// has no LinkTarget and passes.
    /// </summary>
    private static void EnsureNotLink(string path)
    {
        FileSystemInfo info = Directory.Exists(path)
            ? new DirectoryInfo(path) : new FileInfo(path);
        if (info.LinkTarget is not null)
            throw new IOException("Linked render path retained: " + path);
    }

    /// <summary>
    /// Set by CreateWindow and never reset.
    /// </summary>
    internal static bool IsMonitor { get; private set; }

    /// <summary>
    /// Per-user folder holding batch receipts, the instance lock, the activation request and the
    /// dismissed list. Its parent holds the theme preference.
    /// </summary>
    internal static string RegistryDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TeltaZo", "PowerSurfacing", "RenderMonitor", "Batches");

    /// <summary>
    /// Holds the single-instance lock. When another monitor already holds it,
    /// writes an activation request for that instance and returns null.
    /// </summary>
    public static IDisposable? AcquireInstance(string[] args)
    {
        // The returned stream is the instance lock itself. This process keeps the monitor role
        // only while the stream stays open, because FileShare.None makes a second open fail.
        Directory.CreateDirectory(RegistryDirectory);
        try
        {
            return new FileStream(
                Path.Combine(RegistryDirectory, "monitor.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33
            || !OperatingSystem.IsWindows())
        {
            // Reached when the open fails with an IOException whose HResult has 32 or 33 in its
            // low 16 bits, or with any IOException outside Windows. Other errors propagate. The
            // request carries the theme argument, the ready path, and whether a window is wanted,
            // which is true unless --background was passed. ProcessActivationRequest reads it. A
            // second request written before the first is handled replaces it.
            File.WriteAllText(
                Path.Combine(RegistryDirectory, "activate.request"),
                JsonSerializer.Serialize(new ActivationRequest(
                    ReadThemeArgument(args), ReadyPath(args),
                    !args.Contains("--background"))) + "\r\n");
            return null;
        }
    }

    /// <summary>
    /// Returns the value after the first --ready. A trailing --ready with nothing after it gives
    /// null.
    /// </summary>
    private static string? ReadyPath(string[] args)
    {
        for (int index = 0; index + 1 < args.Length; index++)
            if (args[index] == "--ready") return args[index + 1];
        return null;
    }

    /// <summary>
    /// Writing this file is what LaunchCoreAsync polls for. Without a --ready argument there is
    /// nothing to write.
    /// </summary>
    private static void Acknowledge(string[] args)
    {
        string? ready = ReadyPath(args);
        if (ready is not null) File.WriteAllText(ready, "Ready\r\n");
    }

    /// <summary>
    /// Writes the receipt into the output folder, then into the registry, with fully qualified
    /// paths as Validate requires. The monitor is then launched in background mode. A launch
    /// failure reaches the caller after both receipts are already on disk.
    /// </summary>
    internal static async Task SubmitAsync(string batchId, string queue,
        string output, int fps, IEnumerable<string> jobs)
    {
        var receipt = new Receipt(
            batchId, Path.GetFullPath(queue), Path.GetFullPath(output),
            fps, jobs.ToArray());
        RenderQueue.WriteJson(Path.Combine(output, "RenderMonitor.json"), receipt);
        Directory.CreateDirectory(RegistryDirectory);
        RenderQueue.WriteJson(
            Path.Combine(RegistryDirectory, batchId + ".json"), receipt);
        await LaunchAsync(showWindow: false);
    }

    // Concurrent launches share one startup. A visible request made while a
    // background startup is pending activates the monitor once it finishes.
    private static readonly object launchGate = new();
    /// <summary>
    /// The last launch task handed out. A completed or faulted task is replaced on the next call.
    /// </summary>
    private static Task? pendingLaunch;
    /// <summary>
    /// Records whether pendingLaunch already ends in a visible activation, so a second
    /// ActivateAfterAsync is never chained onto the same startup.
    /// </summary>
    private static bool pendingShowWindow;
    /// <summary>
    /// Example: a background launch is pending. A visible call wraps it in ActivateAfterAsync and
    /// sets the flag, and any further call then returns that same chained task. If the background
    /// startup fails, the chained task fails too, without a visible launch, because
    /// ActivateAfterAsync awaits it first.
    /// </summary>
    internal static Task LaunchAsync(bool showWindow = true)
    {
        lock (launchGate)
        {
            if (pendingLaunch is { IsCompleted: false })
            {
                if (showWindow && !pendingShowWindow)
                {
                    pendingShowWindow = true;
                    pendingLaunch = ActivateAfterAsync(pendingLaunch);
                }
                else
                    return pendingLaunch;
            }
            else
            {
                pendingShowWindow = showWindow;
                pendingLaunch = LaunchCoreAsync(showWindow);
            }
            return pendingLaunch;
        }
    }

    private static async Task ActivateAfterAsync(Task backgroundLaunch)
    {
        await backgroundLaunch;
        await LaunchCoreAsync(showWindow: true);
    }

    /// <summary>
    /// Starts the monitor executable from this application's folder and waits for it to create a
    /// uniquely named ready file in the temp folder. If AcquireInstance in the new process finds
    /// another monitor holding the lock, the ready path travels in the activation request, and
    /// ProcessActivationRequest in the running monitor writes the file.
    /// </summary>
    private static async Task LaunchCoreAsync(bool showWindow)
    {
        string executable = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows()
            ? "PowerSurfacing.RenderMonitor.exe" : "PowerSurfacing.RenderMonitor");
        if (!File.Exists(executable))
            throw new FileNotFoundException(
                "Render Monitor is not installed beside Studio. Submitted jobs remain in the remote queue.",
                executable);
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory
        };
        // Without --background the new monitor is asked to show its window.
        if (!showWindow) startInfo.ArgumentList.Add("--background");
        string readyFile = Path.Combine(Path.GetTempPath(),
            "PowerSurfacing-monitor-" + Guid.NewGuid().ToString("N") + ".ready");
        startInfo.ArgumentList.Add("--ready");
        startInfo.ArgumentList.Add(readyFile);
        // The theme flag is always True or False. Null platform settings give False.
        startInfo.ArgumentList.Add("--dark-mode");
        startInfo.ArgumentList.Add(
            (Global.PlatformSettings?.ApplicationColorTheme == UIColorThemeType.Dark)
            .ToString());
        using Process process = Process.Start(startInfo)
            ?? throw new IOException("Unable to start Render Monitor.");
        try
        {
            // A cold desktop startup can take several seconds, so allow a generous
            // deadline. The monitor writes the ready marker once its window has
            // opened or background collection has started.
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!File.Exists(readyFile))
            {
                // A process that exits with code 0 before the file exists is not treated as a
                // failure. Polling continues until the file appears or the deadline passes.
                if (process.HasExited && process.ExitCode != 0)
                    throw new IOException(
                        $"Render Monitor exited during startup (code {process.ExitCode}). Remote jobs remain queued; reopen Render Monitor to collect them.");
                if (DateTime.UtcNow >= deadline)
                    throw new IOException(
                        "Render Monitor startup was not confirmed. Remote jobs remain queued; check the monitor before closing Studio.");
                await Task.Delay(100);
            }
        }
        finally { if (File.Exists(readyFile)) File.Delete(readyFile); }
    }

    /// <summary>
    /// Marks this process as the monitor, applies the theme from --dark-mode or the saved
    /// preference, and makes the window the target of the static entry points. The ready file is
    /// written when the window opens, not when it is created.
    /// </summary>
    public static ApplicationWindow CreateWindow(string[] args)
    {
        IsMonitor = true;
        bool dark = ReadMonitorTheme(args);
        ApplyMonitorTheme(dark);
        var window = new CompanionWindow(dark);
        monitorWindow = window;
        window.Closed += (_, _) => { if (monitorWindow == window) monitorWindow = null; };
        window.Opened += (_, _) => Acknowledge(args);
        return window;
    }

    /// <summary>
    /// Builds the window without arguments, so its first theme comes from the saved preference,
    /// then applies any --dark-mode value through the checkbox. The window is not shown. Collection
    /// starts at once, and the ready file is written immediately because Opened does not fire until
    /// the window is shown.
    /// </summary>
    public static void StartInBackground(string[] args)
    {
        var window = (CompanionWindow)CreateWindow([]);
        if (ReadThemeArgument(args) is { } dark) window.SetTheme(dark);
        window.EnableBackgroundCollection();
        window.StartCollection();
        Acknowledge(args);
    }

    /// <summary>
    /// Consumes the activation file written by a later launch. It makes sure a window exists and
    /// collection has started. For a visible request it makes the window the main window, picks a
    /// shutdown mode that matches background mode, and shows and activates it. The request file is
    /// deleted only after the ready file is written. Any exception is swallowed and leaves the
    /// request in place, so a later call reads it again.
    /// </summary>
    public static void ProcessActivationRequest()
    {
        string request = Path.Combine(RegistryDirectory, "activate.request");
        try
        {
            if (!File.Exists(request)) return;
            var requested = JsonSerializer.Deserialize<ActivationRequest>(
                File.ReadAllText(request));
            if (requested is null)
                throw new InvalidDataException(
                    "Empty Render Monitor activation request.");
            if (monitorWindow is null) CreateWindow([]);
            // A background request only switches background mode on. A visible request never
            // switches it off, so an earlier background mode still decides the shutdown mode
            // below.
            if (!requested.ShowWindow) monitorWindow!.EnableBackgroundCollection();
            monitorWindow!.StartCollection();
            if (requested.ShowWindow)
            {
                if (Avalonia.Application.Current?.ApplicationLifetime
                        is Avalonia.Controls.ApplicationLifetimes
                            .IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.MainWindow = monitorWindow;
                    lifetime.ShutdownMode = monitorWindow.ContinueInBackground
                        ? Avalonia.Controls.ShutdownMode.OnExplicitShutdown
                        : Avalonia.Controls.ShutdownMode.OnLastWindowClose;
                }
                monitorWindow.ActivateFromRequest(requested.DarkMode);
            }
            if (requested.ReadyPath is not null)
                File.WriteAllText(requested.ReadyPath, "Ready\r\n");
            File.Delete(request);
        }
        catch (Exception) { }
    }
    /// <summary>
    /// Floors to whole minutes and seconds and clamps negatives to zero. For example, 125.9 gives 2
    /// min 05 sec, -3 gives 0 min 00 sec, and null, NaN or infinity give a dash.
    /// </summary>
    internal static string FormatDuration(double? value) =>
        value is double seconds && double.IsFinite(seconds)
            ? $"{Math.Floor(Math.Max(0, seconds) / 60):0} min {Math.Floor(Math.Max(0, seconds) % 60):00} sec"
            : "—";
    /// <summary>
    /// Example: a count of 1 gives Complete — 1 frame — Total time: followed by the duration.
    /// Counts use N0 grouping in the current culture, and a missing submission time shows a dash as
    /// the total.
    /// </summary>
    internal static string FormatCompletion(int frameCount,
        DateTimeOffset? submittedUtc, DateTimeOffset completedUtc) =>
        $"Complete — {frameCount:N0} {(frameCount == 1 ? "frame" : "frames")} — Total time: "
        + FormatDuration((submittedUtc is { } submitted
            ? (completedUtc - submitted).TotalSeconds : null))
        + " — Open frames / Make MP4";

    /// <summary>
    /// Serialized both as a registry file and as RenderMonitor.json. Jobs hold the requested IDs,
    /// which the methods here resolve with ReadLatestJob before reading job state.
    /// </summary>
    internal sealed record Receipt(string BatchId, string QueueDirectory,
        string OutputDirectory, int FramesPerSecond, string[] Jobs);
    /// <summary>
    /// CompletedUtc is set only for finished batches. UpdateTotals and CompletedAnimationBatchIds
    /// treat its presence as the completion signal.
    /// </summary>
    internal sealed record CollectionProgress(
        RemoteBatchProgress Batch, int SavedFrames,
        DateTimeOffset? CompletedUtc = null);
    /// <summary>
    /// Contents of RenderMonitor.complete.json. Either time may be absent: readers then show a dash
    /// for a missing submission time, or use the file's write time for a missing completion time.
    /// </summary>
    private sealed record Completion(string BatchId, int FrameCount,
        int FramesPerSecond, DateTimeOffset? SubmittedUtc = null,
        DateTimeOffset? CompletedUtc = null);
    /// <summary>
    /// ShowWindow defaults to true, so a request without that field opens the window.
    /// </summary>
    private sealed record ActivationRequest(
        bool? DarkMode, string? ReadyPath, bool ShowWindow = true);
    /// <summary>
    /// Contents of RenderMonitor.progress.json. A non-null Error makes FollowCollectionAsync stop
    /// with that message.
    /// </summary>
    internal sealed record CollectionSnapshot(
        string BatchId, CollectionProgress? Progress, string? Error = null);

    /// <summary>
    /// Rejects null, a BatchId that is not 32 hex digits, relative paths, a frame rate outside 1 to
    /// 240, and an empty, duplicated or non-GUID job list. For example, two identical job IDs fail
    /// because Distinct shrinks the count. The duplicate test uses the default comparer, so IDs
    /// differing only in letter case pass it.
    /// </summary>
    internal static void Validate(Receipt? receipt)
    {
        if (receipt is null
            || !Guid.TryParseExact(receipt.BatchId, "N", out _)
            || !Path.IsPathFullyQualified(receipt.QueueDirectory)
            || !Path.IsPathFullyQualified(receipt.OutputDirectory)
            || receipt.FramesPerSecond is < 1 or > 240
            || receipt.Jobs is null || receipt.Jobs.Length == 0
            || receipt.Jobs.Distinct().Count() != receipt.Jobs.Length
            || receipt.Jobs.Any(id => !Guid.TryParseExact(id, "N", out _)))
            throw new InvalidDataException("Invalid render receipt.");
    }

    /// <summary>
    /// Downloads and locally resolves every ready frame in one receipt. Existing
    /// frames are skipped, so restarts resume rather than reprocessing completions.
    /// </summary>
    internal static async Task CollectReceiptAsync(Receipt receipt,
        Action<string>? progress, CancellationToken token,
        Action<CollectionProgress>? totals = null)
    {
        // The folder is created and locked before any job is read. The lock is held for the whole
        // method, so retry and Pictures cleanup of this folder fail on it until collection ends or
        // throws.
        Validate(receipt);
        Directory.CreateDirectory(receipt.OutputDirectory);
        // One collector per output folder.
        using var outputLock = new FileStream(
            Path.Combine(receipt.OutputDirectory, ".render-monitor.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var queue = new RenderQueue(receipt.QueueDirectory);
        // Each requested ID is resolved to its latest job. The check that follows rejects a job
        // from another batch, and two requested IDs that resolve to the same job.
        CyclesJob[] jobs = await Task.Run(() => receipt.Jobs
            .Select(queue.ReadLatestJob).ToArray(), token);
        if (jobs.Any(j => j.BatchId != receipt.BatchId)
            || jobs.Select(j => j.Id).Distinct().Count() != jobs.Length)
            throw new InvalidDataException(
                "Receipt contains a mismatched job or batch.");
        // Groups jobs by their Frame value in ascending order. The group's position, not the Frame
        // value, becomes the output frame index. Example: frames 0, 0 and 1 give two groups, the
        // first blending two samples, while lone frames 3 and 7 would be saved under indexes 0 and
        // 1. Index is the job's position in jobs, which ReceiveAsync takes.
        IGrouping<int, (CyclesJob Job, int Index)>[] framesToCollect = [
            .. jobs.Select((job, index) => (Job: job, Index: index))
                .GroupBy(x => x.Job.Frame).OrderBy(g => g.Key) ];
        // Validate guarantees at least one job, so Min never runs on an empty sequence.
        var submitted = jobs.Min(job => job.SubmittedUtc);
        object totalsGate = new();
        // Initial progress shown before the receiver reports, using the frame and job counts known
        // here.
        var current = new RemoteBatchProgress(
            0, framesToCollect.Length, 0, jobs.Length, 0, 0,
            "Reading remote progress") { SubmittedUtc = submitted };
        // Counts frames saved by an earlier run, using the same test as the skip in the loop: a
        // non-empty file under the frame's name.
        int savedFrames = Enumerable.Range(0, framesToCollect.Length)
            .Count(frame =>
            {
                string complete = Path.Combine(
                    receipt.OutputDirectory,
                    TurntableRenderSettings.FrameFileName(frame));
                return File.Exists(complete) && new FileInfo(complete).Length > 0;
            });
        // long.MinValue means no snapshot has been written yet, so the first call always writes
        // one.
        long lastSnapshot = long.MinValue;
        // Merges receiver updates and saved-frame events under totalsGate, so calls from the
        // receiver callback and from the loop do not interleave. The progress file is rewritten on
        // the first call, on every saved frame, and otherwise at most once a second. For example,
        // updates at 0, 300 and 1100 ms write at 0 and 1100. The totals callback runs on every
        // call.
        void Totals(RemoteBatchProgress? update = null, bool saved = false)
        {
            lock (totalsGate)
            {
                if (update is not null) current = update;
                if (saved) savedFrames++;
                var snapshot = new CollectionProgress(current, savedFrames);
                long now = Environment.TickCount64;
                if (lastSnapshot == long.MinValue || saved || now - lastSnapshot >= 1000)
                {
                    WriteCollectionSnapshot(receipt, snapshot);
                    lastSnapshot = now;
                }
                totals?.Invoke(snapshot);
            }
        }
        Totals();
        string sampleDirectory = Path.Combine(
            receipt.OutputDirectory, ".render-samples");
        // await using disposes the receiver when the method ends or throws. Each receiver report
        // updates both the text callback and the totals.
        await using var downloader = new RemoteBatchReceiver(
            queue, jobs, sampleDirectory,
            p => { progress?.Invoke($"{p.OverallPercent:F1}% — {p.Detail}"); Totals(p); },
            token);
        for (int frame = 0; frame < framesToCollect.Length; frame++)
        {
            token.ThrowIfCancellationRequested();
            string target = Path.Combine(
                receipt.OutputDirectory, TurntableRenderSettings.FrameFileName(frame));
            // A non-empty target means the frame is done, so its samples are not fetched again. A
            // zero-length file is redone.
            if (File.Exists(target) && new FileInfo(target).Length > 0) continue;
            var samples = new List<string>();
            // Samples in a group are awaited one after another, in job order.
            foreach ((CyclesJob _, int index) in framesToCollect[frame])
                samples.Add(await downloader.ReceiveAsync(index, token));
            // The frame is assembled under a temporary name and moved into place afterwards, so
            // the skip test above never finds a partly written frame under the final name. One
            // sample is copied as it is, and several are blended.
            string temporary = target + ".assembling.png";
            if (samples.Count == 1)
                await Task.Run(() => File.Copy(samples[0], temporary, true), token);
            else
                await TurntableTemporalAccumulator.BlendPngsAsync(
                    samples, temporary, token);
            token.ThrowIfCancellationRequested();
            // Overwriting replaces a target that exists but is empty.
            File.Move(temporary, target, true);
            Totals(saved: true);
            progress?.Invoke(
                $"Saved frame {frame + 1}/{framesToCollect.Length} — {receipt.BatchId}");
        }
        // Keep the earlier completion time if this collector resumes after restart.
        string completePath = Path.Combine(
            receipt.OutputDirectory, "RenderMonitor.complete.json");
        var existing = File.Exists(completePath)
            ? RenderQueue.ReadJson<Completion>(completePath) : null;
        // The old time is kept only when the existing file names this batch, has the same frame
        // count and holds a time; otherwise the current time is used. A rerun over fully saved
        // frames therefore rewrites the file with the original completion time.
        DateTimeOffset completed = existing?.BatchId == receipt.BatchId
            && existing.FrameCount == framesToCollect.Length
            && existing.CompletedUtc.HasValue
            ? existing.CompletedUtc.Value : DateTimeOffset.UtcNow;
        RenderQueue.WriteJson(completePath, new Completion(
            receipt.BatchId, framesToCollect.Length, receipt.FramesPerSecond,
            submitted, completed));
    }

    /// <summary>
    /// Entries that are not 32-hex-digit GUIDs are dropped. A missing file gives an empty set,
    /// while unreadable JSON throws to the caller.
    /// </summary>
    internal static HashSet<string> LoadDismissedAnimationBatches(
        string registryDirectory)
    {
        string path = Path.Combine(
            registryDirectory, DismissedAnimationBatchesFile);
        if (!File.Exists(path))
            return new HashSet<string>(StringComparer.Ordinal);
        return RenderQueue.ReadJson<string[]>(path)
            .Where(id => Guid.TryParseExact(id, "N", out _))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Filters, deduplicates and sorts ordinally, so the same set always produces the same file
    /// content.
    /// </summary>
    internal static void SaveDismissedAnimationBatches(
        string registryDirectory, IEnumerable<string> batchIds)
    {
        string[] ordered = [.. batchIds
            .Where(id => Guid.TryParseExact(id, "N", out _))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)];
        RenderQueue.WriteJson(Path.Combine(
            registryDirectory, DismissedAnimationBatchesFile), ordered);
    }

    /// <summary>
    /// A batch counts as completed only if it is not collecting and its latest totals carry
    /// CompletedUtc. A batch with no totals yet is left out.
    /// </summary>
    internal static string[] CompletedAnimationBatchIds(
        IEnumerable<string> batchIds,
        IReadOnlyDictionary<string, CollectionProgress> totals,
        IReadOnlySet<string> collecting) =>
        [.. batchIds.Where(id => !collecting.Contains(id)
            && totals.TryGetValue(id, out var progress)
            && progress.CompletedUtc.HasValue)];

    /// <summary>
    /// Groups receipts by queue, so each queue's jobs and removed folders are listed once and job
    /// states are cached across that queue's receipts. A batch is returned only if at least one job
    /// is cancelled and every other job succeeded. Examples: Succeeded with Cancelled is returned.
    /// Cancelled with Running is kept. All Succeeded is also kept here, since completed batches
    /// come from CompletedAnimationBatchIds.
    /// </summary>
    internal static string[] CancelledAnimationBatchIds(
        IEnumerable<Receipt> receiptSource, CancellationToken token = default)
    {
        var cancelled = new List<string>();
        foreach (var byQueue in receiptSource.GroupBy(
            r => r.QueueDirectory, PathComparer))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var queue = new RenderQueue(byQueue.Key);
                var present = Directory.GetDirectories(
                        RenderQueue.SafePath(queue.Root, "jobs"))
                    .Select(Path.GetFileName).ToHashSet(StringComparer.Ordinal)!;
                string removedRoot = RenderQueue.SafePath(queue.Root, "removed");
                var removed = (Directory.Exists(removedRoot)
                    ? Directory.GetFiles(removedRoot, "*.json")
                    : Array.Empty<string>()).Select(Path.GetFileNameWithoutExtension)
                    .ToHashSet(StringComparer.Ordinal)!;
                var states = new Dictionary<string, RenderJobState?>();
                RenderJobState? State(string id)
                {
                    token.ThrowIfCancellationRequested();
                    if (states.TryGetValue(id, out var cached)) return cached;
                    RenderJobState? value = null;
                    try
                    {
                        RenderQueue.ValidateId(id);
                        // A removed entry takes precedence. An ID found neither in removed nor
                        // under jobs stays null, which the loop below counts as incomplete.
                        if (removed.Contains(id))
                            value = RenderJobState.Cancelled;
                        else if (present.Contains(id))
                        {
                            // When retry.json exists, the status is read for the ID that
                            // ReadLatestJob returns, and that ID is itself checked against
                            // removed.
                            string gui = File.Exists(Path.Combine(
                                    queue.JobDirectory(id), "retry.json"))
                                ? queue.ReadLatestJob(id).Id : id;
                            value = removed.Contains(gui)
                                ? RenderJobState.Cancelled
                                : RenderQueue.ReadJson<RenderStatus>(
                                    RenderQueue.SafePath(
                                        queue.Root, "jobs/" + gui + "/status.json")).State;
                        }
                    }
                    // A cancellation not requested by the caller counts as a
                    // cancelled job.
                    catch (OperationCanceledException)
                        when (!token.IsCancellationRequested)
                    {
                        value = RenderJobState.Cancelled;
                    }
                    catch (Exception exception) when (exception is IOException
                        || exception is UnauthorizedAccessException
                        || exception is JsonException
                        || exception is ArgumentException
                        || exception is InvalidDataException)
                    {
                        // Unreadable jobs keep their batch visible.
                    }
                    // Failures are cached as null too, so each ID is read at most once per queue.
                    states[id] = value;
                    return value;
                }
                foreach (var receipt in byQueue)
                {
                    token.ThrowIfCancellationRequested();
                    bool anyCancelled = false;
                    bool anyLeftIncomplete = false;
                    foreach (string id in receipt.Jobs)
                    {
                        var state = State(id);
                        if (state == RenderJobState.Cancelled)
                            anyCancelled = true;
                        else if (state != RenderJobState.Succeeded)
                        {
                            // The first job that is neither cancelled nor succeeded settles the
                            // batch, so the remaining jobs are not read.
                            anyLeftIncomplete = true;
                            break;
                        }
                    }
                    if (anyCancelled && !anyLeftIncomplete)
                        cancelled.Add(receipt.BatchId);
                }
            }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException
                || exception is JsonException
                || exception is ArgumentException
                || exception is InvalidDataException)
            {
                // An unreadable queue keeps its batches visible.
            }
        }
        return [.. cancelled];
    }

    /// <summary>
    /// Write failures from I/O or access errors are ignored, so a progress file that cannot be
    /// written does not stop collection.
    /// </summary>
    private static void WriteCollectionSnapshot(
        Receipt receipt, CollectionProgress? progress, string? error = null)
    {
        try
        {
            RenderQueue.WriteJson(
                Path.Combine(receipt.OutputDirectory, "RenderMonitor.progress.json"),
                new CollectionSnapshot(receipt.BatchId, progress, error));
        }
        catch (Exception exception) when (exception is IOException
            || exception is UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Follows the progress file of the receipt in one output folder.
    /// Completion is reported once the completion file has been written.
    /// </summary>
    internal static Task FollowCollectionAsync(
        string output, Action<CollectionProgress> progress, CancellationToken token) =>
        Task.Run(async () =>
        {
            // Reads the folder's own receipt, then polls every 500 ms. The completion file is
            // checked before the progress file, so a finished batch reports completion even when
            // an older snapshot remains. The completed count must lie between 1 and the job count,
            // because frames are groups of jobs and cannot outnumber them.
            Receipt receipt = RenderQueue.ReadJson<Receipt>(
                Path.Combine(output, "RenderMonitor.json"));
            Validate(receipt);
            string snapshotPath = Path.Combine(
                output, "RenderMonitor.progress.json");
            string completePath = Path.Combine(
                output, "RenderMonitor.complete.json");
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if (File.Exists(completePath))
                    {
                        var complete = RenderQueue.ReadJson<Completion>(completePath);
                        if (complete.BatchId != receipt.BatchId
                            || complete.FrameCount < 1
                            || complete.FrameCount > receipt.Jobs.Length)
                            throw new InvalidDataException(
                                "Completed render totals do not match this batch.");
                        // Completion is reported as a synthetic progress at 100% with every job
                        // counted and rendering marked started. A missing completion time falls
                        // back to the file's write time.
                        progress?.Invoke(new CollectionProgress(new RemoteBatchProgress(
                            complete.FrameCount, complete.FrameCount, receipt.Jobs.Length,
                            receipt.Jobs.Length, receipt.Jobs.Length, 100,
                            "All frames saved") { RenderingStarted = true,
                                SubmittedUtc = complete.SubmittedUtc },
                            complete.FrameCount,
                            complete.CompletedUtc
                                ?? File.GetLastWriteTimeUtc(completePath)));
                        return;
                    }
                    if (File.Exists(snapshotPath))
                    {
                        var snapshot = RenderQueue.ReadJson<CollectionSnapshot>(
                            snapshotPath);
                        if (snapshot.BatchId != receipt.BatchId)
                            throw new InvalidDataException(
                                "Render progress belongs to a different batch.");
                        // A mismatched batch or a recorded error ends following by throwing,
                        // because only IOException is ignored until the next poll.
                        if (snapshot.Error is not null)
                            throw new InvalidOperationException(
                                "Remote collection stopped: " + snapshot.Error);
                        if (snapshot.Progress is { } collected)
                            progress?.Invoke(collected);
                    }
                }
                catch (IOException) { }
                await Task.Delay(500, token);
            }
        }, token);

    /// <summary>
    /// Cancels the latest job for each requested ID when it is still Queued, Starting or Running.
    /// Finished or failed jobs and any saved frames are left alone.
    /// </summary>
    internal static Task CancelCollectionAsync(string output) =>
        Task.Run(() =>
        {
            Receipt receipt = RenderQueue.ReadJson<Receipt>(
                Path.Combine(output, "RenderMonitor.json"));
            Validate(receipt);
            var queue = new RenderQueue(receipt.QueueDirectory);
            foreach (string requested in receipt.Jobs)
            {
                string id = queue.ReadLatestJob(requested).Id;
                RenderJobState state = queue.ReadStatus(id).State;
                if (state is RenderJobState.Queued or RenderJobState.Starting
                    or RenderJobState.Running)
                    queue.Cancel(id);
            }
        });

    /// <summary>
    /// Takes the output lock, so it throws IOException while a collector or cleanup holds that
    /// folder. Jobs are resolved and checked as in CollectReceiptAsync. Only Failed or TimedOut
    /// jobs are retried, and the count of retries requested is returned. The lock is released on
    /// return, before a caller can start collection again.
    /// </summary>
    internal static async Task<int> RetryFailedReceiptAsync(
        Receipt receipt, CancellationToken token)
    {
        Validate(receipt);
        Directory.CreateDirectory(receipt.OutputDirectory);
        using var outputLock = new FileStream(
            Path.Combine(receipt.OutputDirectory, ".render-monitor.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var queue = new RenderQueue(receipt.QueueDirectory);
        CyclesJob[] jobs = receipt.Jobs.Select(queue.ReadLatestJob).ToArray();
        if (jobs.Any(job => job.BatchId != receipt.BatchId)
            || jobs.Select(job => job.Id).Distinct()
                .Count() != jobs.Length)
            throw new InvalidDataException(
                "Receipt contains a mismatched job or batch.");
        int retried = 0;
        foreach (CyclesJob job in jobs)
        {
            token.ThrowIfCancellationRequested();
            RenderJobState state = queue.ReadStatus(job.Id).State;
            if (state is not RenderJobState.Failed
                and not RenderJobState.TimedOut) continue;
            await queue.RetryJobAsync(job.Id, token);
            retried++;
        }
        return retried;
    }

    /// <summary>
    /// Reads a receipt file. A null or invalid receipt is rejected by Validate in the called
    /// method.
    /// </summary>
    public static async Task<int> RetryFailedAnimationAsync(
        string receiptPath, CancellationToken token = default) =>
        await RetryFailedReceiptAsync(
            RenderQueue.ReadJson<Receipt>(receiptPath), token);

    /// <summary>
    /// Stored in the parent of RegistryDirectory, beside the batch folder rather than inside it.
    /// </summary>
    private static string ThemePreferencePath =>
        Path.Combine(Path.GetDirectoryName(RegistryDirectory)!,
            "dark-mode.txt");

    /// <summary>
    /// Takes the first --dark-mode, in any letter case, that is followed by a parseable bool. An
    /// unparseable value is skipped and the search continues.
    /// </summary>
    private static bool? ReadThemeArgument(string[] args)
    {
        for (int index = 0; index + 1 < args.Length; index++)
            if (args[index].Equals("--dark-mode", StringComparison.OrdinalIgnoreCase)
                && bool.TryParse(args[index + 1], out bool dark))
                return dark;
        return null;
    }

    /// <summary>
    /// An argument wins over the saved preference. A missing, unreadable or unparseable preference
    /// gives light, which is false.
    /// </summary>
    private static bool ReadMonitorTheme(string[] args)
    {
        if (ReadThemeArgument(args) is { } passed) return passed;
        try
        {
            return File.Exists(ThemePreferencePath)
                && bool.TryParse(File.ReadAllText(ThemePreferencePath).Trim(), out bool dark)
                && dark;
        }
        catch (Exception exception) when (exception is IOException
            || exception is UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Writes to a .tmp file and moves it over the target, so the preference is replaced in one
    /// step rather than rewritten in place. I/O and access failures are ignored.
    /// </summary>
    private static void SaveMonitorTheme(bool dark)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ThemePreferencePath)!);
            string temp = ThemePreferencePath + ".tmp";
            File.WriteAllText(temp, dark ? "True\r\n" : "False\r\n");
            File.Move(temp, ThemePreferencePath, true);
        }
        catch (Exception exception) when (exception is IOException
            || exception is UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Sets the palette first, then restyles the windows that are already open.
    /// </summary>
    private static void ApplyMonitorTheme(bool dark)
    {
        ApplicationTheme.ApplyPalette(dark
            ? UIColorThemeType.Dark : UIColorThemeType.Light);
        ApplicationTheme.ApplyToOpenWindows();
    }

    /// <summary>
    /// Monitor window that keeps loaded receipts and per-batch state in dictionaries. Collector
    /// callbacks are posted to the UI thread before they touch this state. A 3-second timer rescans
    /// the registry for new receipts, and a 1-second clock refreshes the elapsed and remaining
    /// times of the selected batch. Each batch has at most one collector, tracked in collecting and
    /// stoppable through collectionStops.
    /// </summary>
    private sealed class CompanionWindow : ApplicationWindow
    {
        /// <summary>
        /// Token sources of running collectors, each linked to stop. PauseForCleanupAsync cancels
        /// them by batch.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> collectionStops = new();
        /// <summary>
        /// Result windows open per batch. Entries disappear as the windows close, which
        /// CloseBatchWindows relies on to report success.
        /// </summary>
        private readonly Dictionary<string, HashSet<ApplicationWindow>> batchWindows = new();
        private readonly ListBox batches = new();
        private readonly TextBlock status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        private readonly TextBlock frameTotals = new()
        {
            Text = "Frames rendered: —    Frames left: —",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        private readonly TextBlock elapsedTotal = new()
        {
            Text = "Total elapsed: —",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        private readonly TextBlock expectedTotal = new()
        {
            Text = "Estimated total: —",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        private readonly TextBlock remainingTime = new()
        {
            Text = "Time remaining: —",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        private readonly ProgressBar selectedProgress = new()
        { Minimum = 0, Maximum = 100, Height = 16 };
        private readonly CheckBox darkMode = new()
        {
            Content = "Dark mode", HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 4)
        };
        /// <summary>
        /// Cancelled when the window closes, which also cancels every collector token linked to it.
        /// </summary>
        private readonly CancellationTokenSource stop = new();
        /// <summary>
        /// Receipts by batch ID. Once added, a receipt stays until ForgetBatch, so later scans do
        /// not start it again.
        /// </summary>
        private readonly Dictionary<string, Receipt> receipts = new();
        /// <summary>
        /// Batches with a running CollectAsync. It prevents two collectors for one batch and gates
        /// progress posts after a collector ends.
        /// </summary>
        private readonly HashSet<string> collecting = new();
        /// <summary>
        /// Row text per batch. Rows show Waiting when a batch has no entry.
        /// </summary>
        private readonly Dictionary<string, string> progressByBatch = new();
        private readonly Dictionary<string, CollectionProgress> totalsByBatch = new();
        private readonly HashSet<string> dismissedBatchIds =
            new(StringComparer.Ordinal);
        private readonly string batchRegistryDirectory;
        private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
        private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Set while ScanAsync runs. It skips overlapping scans and lets PauseForCleanupAsync wait
        /// for a scan in progress.
        /// </summary>
        private bool scanning;
        /// <summary>
        /// Lets StartCollection run once, even though Opened, StartInBackground and activation
        /// requests can each call it.
        /// </summary>
        private bool collectionStarted;

        /// <summary>
        /// Waits out a running scan, cancels the collectors of every batch on this queue, then
        /// polls every 50 ms until none of them is still collecting. Waiting for the scan first
        /// covers a scan that is about to start a collector for one of these batches. The local
        /// stop is each batch's token source, not the window's field.
        /// </summary>
        internal async Task PauseForCleanupAsync(string queue, CancellationToken token)
        {
            while (scanning) await Task.Delay(50, token);
            string[] batches = receipts.Values.Where(r => SameDirectory(
                r.QueueDirectory, queue)).Select(r => r.BatchId).ToArray();
            foreach (string batch in batches)
                if (collectionStops.TryGetValue(batch, out var stop))
                    stop.Cancel();
            while (batches.Any(collecting.Contains)) await Task.Delay(50, token);
        }

        /// <summary>
        /// The Closed handler removes the window and drops the batch key once its set is empty.
        /// </summary>
        private void TrackBatchWindow(string id, ApplicationWindow window)
        {
            if (!batchWindows.TryGetValue(id, out var windows))
                batchWindows[id] = windows = new HashSet<ApplicationWindow>();
            windows.Add(window);
            window.Closed += (_, _) =>
            {
                windows.Remove(window);
                if (windows.Count == 0) batchWindows.Remove(id);
            };
        }

        /// <summary>
        /// Closes over a copy, because the Closed handlers change the set during the loop. Returns
        /// true only if every window actually closed and removed itself.
        /// </summary>
        internal bool CloseBatchWindows(string id)
        {
            if (batchWindows.TryGetValue(id, out var windows))
                foreach (var window in windows.ToArray()) window.Close();
            return !batchWindows.ContainsKey(id);
        }

        /// <summary>
        /// Drops the batch's receipt and display state but leaves collecting and collectionStops as
        /// they are. A later scan re-adds the batch only if its registry file still exists.
        /// </summary>
        internal void ForgetBatch(string id)
        {
            receipts.Remove(id);
            progressByBatch.Remove(id);
            totalsByBatch.Remove(id);
            RefreshRows();
        }

        /// <summary>
        /// Rewrites the row text of each loaded batch on that queue that has at least one listed
        /// job. A collector still running can later overwrite this text.
        /// </summary>
        internal void MarkForceCancelledBatches(
            string queue, IReadOnlySet<string> cancelled)
        {
            bool changed = false;
            foreach (Receipt receipt in receipts.Values.Where(r =>
                SameDirectory(r.QueueDirectory, queue)
                    && r.Jobs.Any(cancelled.Contains)))
            {
                progressByBatch[receipt.BatchId] =
                    "Force cancelled; files kept. Submit a new render to restart.";
                changed = true;
            }
            if (changed) RefreshRows();
        }

        /// <summary>
        /// Once EnableBackgroundCollection sets this, it stays set, and closing the window hides it
        /// instead.
        /// </summary>
        internal bool ContinueInBackground { get; private set; }
        /// <summary>
        /// Uses the per-user registry. The other constructor accepts any registry folder.
        /// </summary>
        internal CompanionWindow(bool dark)
            : this(dark, RegistryDirectory)
        { }

        internal CompanionWindow(bool dark, string registryDirectory)
        {
            batchRegistryDirectory = registryDirectory;
            Title = "Power Surfacing Render Monitor";
            Width = 1000; Height = 520;
            // A dismissed list that cannot be read is reported in the status line instead of
            // stopping the window, and every batch then shows.
            try { dismissedBatchIds.UnionWith(LoadDismissedAnimationBatches(
                batchRegistryDirectory)); }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException
                || exception is JsonException
                || exception is InvalidDataException)
            { status.Text = "Unable to load cleared animation entries: " +
                exception.Message; }

            var outputPanel = new DockPanel { Margin = new Thickness(12) };
            var toolbar = new WrapPanel { Orientation = Orientation.Horizontal };
            var queue = new Button { Content = "Render queue" };
            var frames = new Button { Content = "Open frames / Make MP4" };
            var resume = new Button { Content = "Resume collection" };
            var retry = new Button { Content = "Retry failed samples" };
            ToolTip.SetTip(retry,
                "Retry failed or interrupted samples in this animation, keep completed frames, and resume collection.");
            var open = new Button { Content = "Open render receipt…" };
            var cancel = new Button { Content = "Cancel selected job…" };
            var clearCompleted = new Button
            {
                Name = "ClearFinishedAnimationHistory",
                Content = "Clear finished"
            };
            ToolTip.SetTip(clearCompleted,
                "Hide completed, cancelled and removed batches from this list, including after restarting the monitor. Active, retryable or unverified batches stay visible. Rendered frames, exports and queue jobs are not deleted.");
            foreach (var button in new[] { queue, frames, resume, retry, open, cancel, clearCompleted })
            { button.Margin = new Thickness(0, 0, 8, 8); toolbar.Children.Add(button); }
            DockPanel.SetDock(toolbar, Dock.Bottom);

            var totals = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 12),
                Spacing = 6
            };
            totals.Children.Add(frameTotals);
            // Three equal columns for elapsed, estimated total and remaining time. Elapsed stays
            // in the default column 0.
            var totalGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
            Grid.SetColumn(expectedTotal, 1);
            Grid.SetColumn(remainingTime, 2);
            totalGrid.Children.Add(elapsedTotal);
            totalGrid.Children.Add(expectedTotal);
            totalGrid.Children.Add(remainingTime);
            totals.Children.Add(totalGrid);
            totals.Children.Add(selectedProgress);
            totals.Children.Add(status);
            DockPanel.SetDock(totals, Dock.Top);

            outputPanel.Children.Add(toolbar);
            outputPanel.Children.Add(totals);
            outputPanel.Children.Add(batches);
            ToolTip.SetTip(frameTotals, "Counts output frames, not motion-blur shutter samples. A frame is rendered once all its samples finish. Saved frames are assembled on this computer.");
            ToolTip.SetTip(elapsedTotal, "Wall-clock time since submission, displayed in minutes and seconds, including upload, queue waiting, rendering and local saving. Does not restart when the monitor is reopened.");
            ToolTip.SetTip(expectedTotal, "Estimated total elapsed time in minutes and seconds, based on recent completed-sample throughput across workers. Available after enough completions; excludes any remaining download/save delay. Completed batches show their actual total.");
            ToolTip.SetTip(remainingTime, "Estimated time until remaining remote rendering finishes. Downloads and local frame assembly are shown separately.");
            batches.SelectionChanged += (_, _) => UpdateTotals();
            // The queue window is created only to lend its content to the second tab. Its Content
            // is cleared first, because a control cannot have two parents. The Closed handler
            // closes this window with the monitor.
            var jobQueue = new RemoteRenderQueueWindow(null, null, true);
            object? jobQueueContent = jobQueue.Content;
            jobQueue.Content = null;
            var tabs = new TabControl
            {
                ItemsSource = new[]
                {
                    new TabItem { Header = "Animation batches", Content = outputPanel },
                    new TabItem { Header = "All render jobs", Content = jobQueueContent }
                }
            };

            darkMode.IsChecked = dark;
            // Changing the checkbox reapplies the theme at once. The choice is saved only when the
            // window closes.
            darkMode.IsCheckedChanged += (_, _) =>
                ApplyMonitorTheme(darkMode.IsChecked ?? false);
            ToolTip.SetTip(darkMode, "Saved when this monitor closes. Power Surfacing supplies its current mode when opening the monitor.");

            var title = new DockPanel();
            DockPanel.SetDock(darkMode, Dock.Top);
            title.Children.Add(darkMode);
            title.Children.Add(tabs);
            Content = title;
            ToolTip.SetTip(this, "This application is independent of Studio. Closing it stops downloads, not remote renders. Reopen it to resume. Cancel jobs explicitly in Render queue.");

            queue.Click += (_, _) => RemoteRenderQueueWindow.ShowQueue();
            // Disabling the button while a clear runs turns repeated clicks into no-ops.
            clearCompleted.Click += async (_, _) =>
            {
                if (!clearCompleted.IsEnabled) return;
                clearCompleted.IsEnabled = false;
                try { await ClearFinishedAnimationEntriesAsync(); }
                finally { clearCompleted.IsEnabled = true; }
            };
            frames.Click += (_, _) =>
            {
                // No result window opens while a queue clear runs. The window is registered under
                // its batch, so Pictures cleanup can close it first.
                try { if (!RemoteRenderClient.IsClearingQueue) if (Selected() is { } r)
                    {
                        var window = WpfRenderResultWindow.CreateTurntableAnimationWindow(
                            r.OutputDirectory, r.FramesPerSecond);
                        TrackBatchWindow(r.BatchId, window);
                        window.Show();
                    } }
                catch (Exception exception) { status.Text = exception.Message; }
            };
            // Ignored while the batch is collecting. CollectAsync checks again itself.
            resume.Click += (_, _) =>
            { if (Selected() is { } r && !collecting.Contains(r.BatchId)) _ = CollectAsync(r); };
            // Skips a batch that is still collecting, because its collector holds the output lock
            // the retry needs. The retry runs on the thread pool with the window's token, and
            // collection restarts after the retry has released the lock.
            retry.Click += async (_, _) =>
            {
                if (Selected() is not { } receipt
                    || collecting.Contains(receipt.BatchId)) return;
                retry.IsEnabled = false;
                try
                {
                    SetProgress(receipt, "Preparing failed samples for retry...");
                    int retried = await Task.Run(() => RetryFailedReceiptAsync(
                        receipt, stop.Token));
                    SetProgress(receipt, $"Retried {retried} failed sample(s). Resuming collection...");
                    _ = CollectAsync(receipt);
                }
                catch (Exception exception)
                {
                    SetProgress(receipt, "Unable to retry: " + exception.Message);
                }
                finally { retry.IsEnabled = true; }
            };
            // After confirmation, cancels the latest job for each requested ID that is still
            // Queued, Starting or Running, in the same way as CancelCollectionAsync.
            cancel.Click += async (_, _) =>
            {
                if (Selected() is not { } receipt) return;
                var yes = new Button { Content = "Cancel remote render" };
                var no = new Button { Content = "Keep rendering", IsDefault = true };
                var confirmBody = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
                confirmBody.Children.Add(new TextBlock { Text = "Cancel all unfinished frames in this batch? Completed files are kept." });
                confirmBody.Children.Add(yes);
                confirmBody.Children.Add(no);
                var confirm = new ApplicationWindow
                {
                    Title = "Cancel render batch?",
                    Width = 520,
                    SizeToContent = Avalonia.Controls.SizeToContent.Height,
                    Content = confirmBody
                };
                yes.Click += (_, _) => confirm.Close(true);
                no.Click += (_, _) => confirm.Close(false);
                // Closing the dialog without choosing yields the default false, so rendering is
                // kept.
                if (!await confirm.ShowDialog<bool>(this)) return;
                try
                {
                    await Task.Run(() =>
                    {
                        var q = new RenderQueue(receipt.QueueDirectory);
                        foreach (string requested in receipt.Jobs)
                        {
                            string id = q.ReadLatestJob(requested).Id;
                            var state = q.ReadStatus(id).State;
                            if (state is RenderJobState.Queued or RenderJobState.Starting or RenderJobState.Running) q.Cancel(id);
                        }
                    });
                    SetProgress(receipt, "Cancellation requested; completed frames retained.");
                }
                catch (Exception exception)
                { SetProgress(receipt, "Cancellation not confirmed: " + exception.Message); }
            };
            // Imports a receipt chosen by the user by writing a copy into the registry under its
            // BatchId, then rescans. The chosen file itself is not changed.
            open.Click += (_, _) =>
            {
                try
                {
                    var file = new OpenFileDialog
                    {
                        Title = "Open RenderMonitor.json",
                        Filter = "Render receipt|RenderMonitor.json|JSON|*.json"
                    };
                    if (file.ShowDialog(null) != true) return;
                    var receipt = RenderQueue.ReadJson<Receipt>(file.FileName);
                    Validate(receipt);
                    Directory.CreateDirectory(batchRegistryDirectory);
                    RenderQueue.WriteJson(Path.Combine(batchRegistryDirectory, receipt.BatchId + ".json"), receipt);
                    _ = ScanAsync();
                }
                catch (Exception exception) { status.Text = exception.Message; }
            };
            // Ticks arrive on the UI thread. The scanning flag turns a tick that comes during a
            // scan into a no-op.
            timer.Tick += async (_, _) => await ScanAsync();
            clock.Tick += (_, _) => UpdateTotals();
            Opened += (_, _) => StartCollection();
            Closed += (_, _) =>
            {
                // The theme is saved only when the window uses the per-user registry, so a window
                // built on another registry folder leaves the preference file alone.
                if (SameDirectory(batchRegistryDirectory, RegistryDirectory))
                    SaveMonitorTheme(darkMode.IsChecked ?? false);
                // Cancelling stop also cancels every linked collector token.
                timer.Stop(); clock.Stop(); stop.Cancel(); jobQueue.Close();
            };
        }

        /// <summary>
        /// Switches the application to explicit shutdown, so the hidden monitor keeps the process
        /// running. OnClosing then turns a close into hiding.
        /// </summary>
        internal void EnableBackgroundCollection()
        {
            ContinueInBackground = true;
            if (Avalonia.Application.Current?.ApplicationLifetime is
                Avalonia.Controls.ApplicationLifetimes
                    .IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.ShutdownMode =
                    Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
            ToolTip.SetTip(this,
                "Closing this monitor hides it while frame collection continues in the background. Cancel jobs explicitly in Render queue.");
        }

        /// <summary>
        /// In background mode, a close is cancelled and the window is hidden instead. When
        /// TurntableRenderProgressWindow.IsApplicationClosing reports that the application itself
        /// is closing, the close proceeds.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (ContinueInBackground
                && !TurntableRenderProgressWindow.IsApplicationClosing(e))
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        internal void StartCollection()
        {
            if (collectionStarted) return;
            collectionStarted = true;
            RemoteRenderClient.StartMonitoring();
            timer.Start(); clock.Start(); _ = ScanAsync();
        }

        internal void SetTheme(bool dark) => darkMode.IsChecked = dark;

        /// <summary>
        /// A null theme leaves the current theme unchanged. A minimized window is restored before
        /// it is activated.
        /// </summary>
        internal void ActivateFromRequest(bool? dark)
        {
            if (dark is { } theme) darkMode.IsChecked = theme;
            Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Null when nothing is selected or when the row's batch has been forgotten.
        /// </summary>
        private Receipt? Selected() => batches.SelectedItem is BatchRow row
            && receipts.TryGetValue(row.Id, out var receipt) ? receipt : null;

        private void SetProgress(Receipt receipt, string text)
        {
            progressByBatch[receipt.BatchId] = text;
            RefreshRows();
        }

        /// <summary>
        /// Rebuilds the rows from receipts minus dismissed batches. It keeps the previous selection
        /// if that row still exists, and otherwise selects the last row.
        /// </summary>
        private void RefreshRows()
        {
            string? selected = (batches.SelectedItem as BatchRow)?.Id;
            var rows = receipts.Values.Select(r => new BatchRow(
                r.BatchId,
                Path.GetFileName(r.OutputDirectory) + " | "
                + progressByBatch.GetValueOrDefault(r.BatchId, "Waiting"))).Where(
                row => !dismissedBatchIds.Contains(row.Id)).ToArray();
            batches.ItemsSource = rows;
            batches.SelectedItem = rows.FirstOrDefault(r => r.Id == selected)
                ?? rows.LastOrDefault();
            UpdateTotals();
        }

        /// <summary>
        /// Chooses one message by precedence: no totals, completed, collection stopped, all frames
        /// rendered but still saving, a future finish estimate, then waiting. Example: with
        /// submission at 0 s, an estimated finish at 300 s and now at 120 s, it shows an estimated
        /// total of 5 min 00 sec and 3 min 00 sec remaining.
        /// </summary>
        private void UpdateTotals()
        {
            if (Selected() is not { } receipt
                || !totalsByBatch.TryGetValue(receipt.BatchId, out CollectionProgress? collected))
            {
                frameTotals.Text = "Frames rendered: —    Frames left: —";
                elapsedTotal.Text = "Total elapsed: —";
                expectedTotal.Text = "Estimated total: waiting for progress";
                remainingTime.Text = "Time remaining: —";
                selectedProgress.Value = 0;
                return;
            }
            RemoteBatchProgress actual = collected.Batch;
            // Clamping keeps Frames left from going negative when the reported count exceeds the
            // frame count.
            int renderedFrames = Math.Clamp(actual.CompletedFrames, 0, actual.FrameCount);
            frameTotals.Text = $"Frames rendered: {renderedFrames:N0} / {actual.FrameCount:N0}    Frames left: {actual.FrameCount - renderedFrames:N0}    Saved: {collected.SavedFrames:N0} / {actual.FrameCount:N0}";
            selectedProgress.Value = Math.Clamp(actual.OverallPercent, 0, 100);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // For finished batches, elapsed time runs to CompletedUtc, so reopening the monitor
            // later still shows the real total rather than time up to now.
            double? elapsed = actual.SubmittedUtc is { } submitted
                ? Math.Max(0, ((collected.CompletedUtc ?? now)
                    - submitted).TotalSeconds) : null;
            elapsedTotal.Text = "Total elapsed: " + FormatDuration(elapsed);
            if (collected.CompletedUtc is not null)
            {
                expectedTotal.Text = "Total time: " + FormatDuration(elapsed) + " (complete)";
                remainingTime.Text = "Time remaining: " + FormatDuration(0);
                return;
            }
            if (!collecting.Contains(receipt.BatchId))
            {
                expectedTotal.Text = "Estimated total: collection stopped";
                remainingTime.Text = "Time remaining: —";
                return;
            }
            if (renderedFrames == actual.FrameCount)
            {
                expectedTotal.Text = "Estimated total: finishing downloads / saving";
                remainingTime.Text = "Rendering complete; saving frames";
                return;
            }
            // An estimate already in the past is treated as stale and shows recalculating, not a
            // negative remaining time.
            if (actual.SubmittedUtc is { } start
                && actual.EstimatedRenderFinishUtc is { } finish && finish > now)
            {
                expectedTotal.Text = "Estimated total: " + FormatDuration(Math.Max(
                    0, (finish - start).TotalSeconds));
                remainingTime.Text = "Time remaining: " + FormatDuration((finish - now).TotalSeconds);
            }
            else
            {
                expectedTotal.Text = actual.EstimatedRenderFinishUtc is not null
                    ? "Estimated total: recalculating…"
                    : "Estimated total: waiting for timed frames";
                remainingTime.Text = "Time remaining: —";
            }
        }

        /// <summary>
        /// Reads the completion file off the UI thread, rejects one whose batch or frame count does
        /// not fit this receipt, and stores full totals so the row and UpdateTotals show the batch
        /// as complete. Exceptions go to the caller, which reports them on the row.
        /// </summary>
        private async Task ShowCompletionAsync(Receipt receipt)
        {
            (Completion complete, DateTimeOffset completedUtc) = await Task.Run(() =>
            {
                string path = Path.Combine(
                    receipt.OutputDirectory, "RenderMonitor.complete.json");
                Completion value = RenderQueue.ReadJson<Completion>(path);
                return (value, value.CompletedUtc
                    ?? File.GetLastWriteTimeUtc(path));
            }, stop.Token);
            // Returns quietly if the window closed during the read.
            if (stop.IsCancellationRequested) return;
            if (complete.BatchId != receipt.BatchId || complete.FrameCount < 1
                || complete.FrameCount > receipt.Jobs.Length)
                throw new InvalidDataException(
                    "Completed render totals do not match this batch.");
            totalsByBatch[receipt.BatchId] = new CollectionProgress(
                new RemoteBatchProgress(
                    complete.FrameCount, complete.FrameCount, receipt.Jobs.Length,
                    receipt.Jobs.Length, receipt.Jobs.Length, 100, "Complete")
                { SubmittedUtc = complete.SubmittedUtc },
                complete.FrameCount, completedUtc);
            SetProgress(receipt, FormatCompletion(
                complete.FrameCount, complete.SubmittedUtc, completedUtc));
        }

        /// <summary>
        /// Skipped while another scan runs, after shutdown, or during a queue clear. Reads the
        /// registry on the thread pool against a copy of the dismissed set, because the original
        /// can change on the UI thread meanwhile. Files that fail to read or validate are skipped
        /// without a message. Known receipts are left alone, so a stopped collection resumes only
        /// through Resume or Retry.
        /// </summary>
        private async Task ScanAsync()
        {
            if (scanning || stop.IsCancellationRequested
                || RemoteRenderClient.IsClearingQueue) return;
            scanning = true;
            try
            {
                HashSet<string> dismissedSnapshot = dismissedBatchIds
                    .ToHashSet(StringComparer.Ordinal);
                Receipt[] found = await Task.Run(() => !Directory.Exists(
                    batchRegistryDirectory) ? Array.Empty<Receipt>()
                    : Directory.GetFiles(batchRegistryDirectory, "*.json")
                        .Where(p => Guid.TryParseExact(
                            Path.GetFileNameWithoutExtension(p), "N", out _)
                            && !dismissedSnapshot.Contains(
                                Path.GetFileNameWithoutExtension(p)))
                        .Select(p => { try
                        {
                            var receipt = RenderQueue.ReadJson<Receipt>(p);
                            Validate(receipt); return receipt; }
                            catch { return null!; } })
                        .Where(r => r is not null).ToArray());
                foreach (var receipt in found)
                {
                    if (stop.IsCancellationRequested || RemoteRenderClient.IsClearingQueue) break;
                    // TryAdd makes each batch start at most once per window, even though every
                    // tick finds the same receipts.
                    if (receipts.TryAdd(receipt.BatchId, receipt))
                        try
                    {
                        bool complete = await Task.Run(() => File.Exists(
                            Path.Combine(receipt.OutputDirectory,
                                "RenderMonitor.complete.json")), stop.Token);
                        if (stop.IsCancellationRequested) break;
                        if (complete)
                        { await ShowCompletionAsync(receipt); continue; }
                        // Not awaited: CollectAsync reports its own outcome on the row, so the
                        // scan moves straight on.
                        _ = CollectAsync(receipt);
                    }
                    catch (Exception exception) when (!stop.IsCancellationRequested)
                    { SetProgress(receipt, "Unable to read batch: " + exception.Message); }
                }
                RefreshRows();
            }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { scanning = false; }
        }

        /// <summary>
        /// Runs one batch on the thread pool with a token linked to stop, posting text and totals
        /// to the UI thread only while the batch is still collecting. Success shows the completion.
        /// Cancellation not caused by this token is shown as cancelled or removed. Cancellation by
        /// this token, from closing or a cleanup pause, leaves the row as it is. Any other error is
        /// written to the progress file and shown with its first line. The finally block clears
        /// collecting and collectionStops, which PauseForCleanupAsync waits on.
        /// </summary>
        private async Task CollectAsync(Receipt receipt)
        {
            if (RemoteRenderClient.IsClearingQueue) return;
            if (!collecting.Add(receipt.BatchId)) return; // Current batch is already active.
            using var collectionStop = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            collectionStops[receipt.BatchId] = collectionStop;
            try
            {
                await Task.Run(() => CollectReceiptAsync(receipt,
                    text => Dispatcher.UIThread.Post(() =>
                    {
                        if (collecting.Contains(receipt.BatchId))
                            SetProgress(receipt, text);
                    })
                    , collectionStop.Token, totals => Dispatcher.UIThread.Post(() => {
                        if (collecting.Contains(receipt.BatchId)) {
                            totalsByBatch[receipt.BatchId] = totals;
                            UpdateTotals();
                        }
                    })),
                    collectionStop.Token);
                // A cancellation that arrives just as collection finishes still counts as stopped,
                // so the batch is not shown as complete.
                collectionStop.Token.ThrowIfCancellationRequested();
                await ShowCompletionAsync(receipt);
                status.Text = "Frames ready. Select the batch and choose Open frames / Make MP4. " + receipt.OutputDirectory;
            }
            catch (OperationCanceledException) when (!collectionStop.IsCancellationRequested)
            {
                SetProgress(receipt, "Cancelled or removed from the queue; saved frames kept. Submit a new render to restart.");
            }
            catch (OperationCanceledException) { /* stopped by this monitor */ }
            catch (Exception exception)
            {
                Exception error = exception;
                // The error is written to the progress file, so FollowCollectionAsync watchers
                // stop with the same message.
                await Task.Run(() => WriteCollectionSnapshot(
                    receipt, null, error.Message));
                SetProgress(receipt, "Collection stopped; queued jobs continue. Choose Retry failed samples to recover. " + error.Message.Split('\n')[0]);
            }
            finally { collectionStops.Remove(receipt.BatchId); collecting.Remove(receipt.BatchId); UpdateTotals(); }
        }

        /// <summary>
        /// Takes completed batches from totals held in memory, then checks the remaining candidates
        /// for cancellation by reading their queue folders on the thread pool. Batches collecting
        /// at either point are excluded. The dismissed file is written before the in-memory set
        /// changes, so a failed save leaves the list as it was. No other file on disk is changed.
        /// </summary>
        private async Task ClearFinishedAnimationEntriesAsync()
        {
            try
            {
                if (RemoteRenderClient.IsClearingQueue) return;
                var candidates = receipts.Values.Where(receipt =>
                    !dismissedBatchIds.Contains(receipt.BatchId)
                    && !collecting.Contains(receipt.BatchId)).ToArray();
                HashSet<string> completed = CompletedAnimationBatchIds(
                    candidates.Select(r => r.BatchId), totalsByBatch, collecting)
                    .ToHashSet(StringComparer.Ordinal);
                status.Text = "Checking cancelled and removed animation entries...";
                string[] cancelled = await Task.Run(() => CancelledAnimationBatchIds(
                    candidates.Where(r => !completed.Contains(r.BatchId)), stop.Token), stop.Token);
                if (stop.IsCancellationRequested || RemoteRenderClient.IsClearingQueue) return;
                string[] removed = [.. completed.Concat(cancelled)
                    .Where(id => !collecting.Contains(id)).Distinct()];
                if (removed.Length == 0)
                {
                    status.Text = "No completed, cancelled or removed animation entries to clear. Active, retryable or unverified batches remain visible.";
                    return;
                }
                SaveDismissedAnimationBatches(batchRegistryDirectory,
                    dismissedBatchIds.Concat(removed));
                dismissedBatchIds.UnionWith(removed);
                RefreshRows();
                status.Text = $"Cleared {removed.Length} finished animation {(removed.Length == 1 ? "entry" : "entries")}. Rendered frames, exports and queue jobs were kept.";
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException
                || exception is JsonException
                || exception is InvalidDataException)
            { status.Text = "Unable to clear animation entries: " + exception.Message; }
        }

        /// <summary>
        /// The ListBox shows each row through ToString, which returns the folder name and progress
        /// text.
        /// </summary>
        private sealed record BatchRow(string Id, string Description)
        { public override string ToString() => Description; }
    }
}
