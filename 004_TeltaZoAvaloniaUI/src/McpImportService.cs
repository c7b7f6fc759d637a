/*
 * Turns an automation request to import 1 to 64 files into a deferred job that imports them one by
 * one into the document and active part that were open when the request arrived. Prepare checks
 * every argument and file up front, then returns a delegate that, when run, disables the UI and
 * repainting, re-checks that the files and destination are unchanged, and sends each file to a
 * STEP, USD or generic reader. Each file must add non-empty geometry. After the batch the job
 * restores the UI state and reports every node created since it started, even when a later file
 * fails or the batch is cancelled. RunReader wraps the generic BackgroundWorker-based reader as an
 * awaitable task and sets the IsAutomated flag while it runs.
 */
using System.ComponentModel;
using System.Threading;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.StepFileReader;
using Path = System.IO.Path;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using System.Text.Json;

namespace Teltazo.AvaloniaUI;

internal static class McpImportService
{
    /// <summary>
    /// AsyncLocal, so the flag set inside RunReader's worker is seen only by code in that flow and
    /// is restored to its old value afterwards.
    /// </summary>
    private static readonly AsyncLocal<bool> automated = new();
    internal static bool IsAutomated => automated.Value;

    internal static Func<McpJob, Task> Prepare(JsonElement args)
    {
        if (!args.TryGetProperty("filePaths", out var files) || files.ValueKind != JsonValueKind.Array ||
            files.GetArrayLength() is < 1 or > 64)
            throw new ArgumentException("filePaths must contain 1..64 absolute file paths.");
        // Clone detaches the options from the request's JSON document so the job can still read
        // them later. With no options, an empty object makes every Flag and Text lookup return its
        // fallback.
        var options = args.TryGetProperty("options", out var o) ? o.Clone() : JsonSerializer.SerializeToElement(new { });
        bool Flag(string key, bool fallback) => options.TryGetProperty(key, out var value) ? value.GetBoolean() : fallback;
        string Text(string key, string fallback) => options.TryGetProperty(key, out var value) ? value.GetString()! : fallback;
        var paths = files.EnumerateArray().Select(value =>
        {
            if (value.ValueKind != JsonValueKind.String || !Path.IsPathFullyQualified(value.GetString()!))
                throw new ArgumentException("Each filePaths entry must be an absolute path.");
            var info = new FileInfo(value.GetString()!);
            if (!info.Exists || info.Length == 0 || info.Length > 1_073_741_824)
                throw new ArgumentException("Import file is missing, empty, or larger than 1 GiB: " + info.FullName);
            var format = McpImportCatalog.ForPath(info.FullName);
            McpImportCatalog.Validate(format, options);
            // The length and last-write time are recorded here so the job can tell whether a file
            // changed between submission and import.
            return (info.FullName, info.Length, info.LastWriteTimeUtc, format);
        }).ToArray();
        // Compares FullName without regard to case, so two spellings of the same path that differ
        // only in case are rejected.
        if (paths.Select(f => f.Item1).Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length)
            throw new ArgumentException("Duplicate import file paths are not allowed.");
        // Captured now and checked again when the job runs, because another document or part may
        // become active in between.
        var context = Global.OpenContext ?? throw new InvalidOperationException("No document is open.");
        var part = context.ActivePart ?? throw new InvalidOperationException("No active part.");
        return async job =>
        {
            // This snapshot of every node is taken before anything is imported. It lets the final
            // payload count all nodes the batch created, including those from files that finished
            // before a failure.
            var before = context.GetChildrenRecursive<GraphNode>().Select(n => n.UniqueGUID).ToHashSet();
            var reports = new List<string>();
            var completedFiles = new List<string>();
            var main = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window;
            var command = Global.CommandModeController;
            // True when there is no main window or it is enabled, so the finally block never
            // disables a window that was enabled.
            var prevWindow = main?.IsEnabled != false;
            var prevUi = command.UIActionsTurnedOff;
            var prevRepaint = GlobalCore.RepaintAllViewsDisabled;
            string? failure = null;
            var cancelled = false;
            // The using declaration keeps repainting suspended until the whole delegate ends,
            // including the job.Finish call.
            using var frozen = Global.SuspendRepainting();
            try
            {
                if (context.IsDisposed || context != Global.OpenContext || part != context.ActivePart)
                    throw new InvalidOperationException("The destination document or active part changed.");
                command.UIActionsTurnedOff = true; GlobalCore.RepaintAllViewsDisabled = true;
                if (main != null) main.IsEnabled = false;
                // Every file is checked before any import starts, so a file that changed after
                // submission stops the batch before the document is touched.
                foreach (var input in paths)
                {
                    var file = new FileInfo(input.Item1);
                    if (!file.Exists || file.Length != input.Item2 || file.LastWriteTimeUtc != input.Item3) throw new IOException("The import source changed after submission: " + input.Item1);
                }
                for (var index = 0; index < paths.Length; index++)
                {
                    job.Cancellation.Token.ThrowIfCancellationRequested();
                    var input = paths[index];
                    var current = new FileInfo(input.Item1);
                    // Checked again for each file, because it may change while earlier files are
                    // importing.
                    if (!current.Exists || current.Length != input.Item2 || current.LastWriteTimeUtc != input.Item3)
                        throw new IOException("The import source changed during the batch: " + input.Item1);
                    // Maps the per-file percent onto the whole batch. For example, the second of
                    // four files at 50% gives (1*100+50)/4 = 37.
                    void Report(int percent, string message) => job.Progress((index * 100 + Math.Clamp(percent, 0, 100)) / paths.Length, $"[{index + 1}/{paths.Length}] {Path.GetFileName(input.Item1)}: {message}");
                    // Defaults to the document's current up direction. An unknown name makes
                    // Enum.Parse throw, which is caught below and ends the job as failed.
                    var axis = Enum.Parse<WorldUpAxis>(Text("upAxis", context.UpDirection.ToString()));
                    var step = input.Item4.Id == "step"; var usd = input.Item4.Id == "usd";
                    // importAs must be exactly "Mesh" for the mesh flag. dropToGround defaults to
                    // true only for STEP files.
                    using var importCmd = new ImportObjectsCmd(null, input.Item1, Text("importAs", "Mesh") == "Mesh", false, false, Flag("dropToGround", step), Flag("ignoreTexturesAndNormals", false))
                    { ImportUpDirection = axis };
                    if (step && !string.IsNullOrWhiteSpace(Text("objectSelection", "")))
                    {
                        // The STEP file is parsed on the thread pool. Cancellation is checked once
                        // parsing ends, because the parse itself does not take the token.
                        var selection = await Task.Run(() => PrepareStepSelection(input.Item1, Text("objectSelection", "")));
                        job.Cancellation.Token.ThrowIfCancellationRequested();
                        importCmd.StepSelections = new() { [input.Item1] = selection };
                    }
                    using var journal = DiagnosticImportJournal.Begin(importCmd);
                    var info = new FileTransInfo(importCmd.FileNames, false);
                    info.m_importCmd = importCmd; info.units = (int)context.ModelUnits;
                    var oldObjects = Geometry(context).Select(g => g.UniqueGUID).ToHashSet();
                    try
                    {
                        // Only formats whose catalog options include upAxis change the document's
                        // up direction, and the change stays after the job.
                        if (input.Item4.Options.Contains("upAxis")) context.UpDirection = axis;
                        if (step)
                        {
                            var unitText = Text("modelUnits", "Document");
                            // "Document" and "File" both import into the document's units. The
                            // third StepImportOptions argument is true only for "File".
                            var unit = unitText is "Document" or "File" ? context.ModelUnits : Enum.Parse<IwUnits>(unitText);
                            var icr = new ImportCadTracker(); var seeded = await icr.TranslateForAutomationAsync(info, new StepImportOptions(unit, Flag("keepAssemblyHierarchy", true), unitText == "File"), Report, job.Cancellation.Token);
                            reports.AddRange(seeded.Warnings);
                            // Cancellation reported by the translator is turned into an exception,
                            // so it reaches the same handling as a token cancellation.
                            if (seeded.Canceled) throw new OperationCanceledException(job.Cancellation.Token);
                            if (!seeded.Succeeded) throw new InvalidDataException(seeded.Error ?? "STEP import produced no usable geometry.");
                        }
                        else if (usd)
                        {
                            // The USD reader polls the job's cancellation through the delegate
                            // instead of taking a token.
                            var scene = await Task.Run(() => OpenUsdSceneFile.Read(input.Item1, null, () => job.Cancellation.IsCancellationRequested, Report));
                            job.Cancellation.Token.ThrowIfCancellationRequested();
                            UISubdApplicationCommands.InstallOpenUsdScene(scene, importCmd, Path.GetFileNameWithoutExtension(input.Item1), true);
                            reports.AddRange(scene.Warnings);
                        }
                        else
                        {
                            await RunReader(info, Report, job.Cancellation.Token);
                        }
                        reports.AddRange(info.TransLog);
                        job.Cancellation.Token.ThrowIfCancellationRequested();
                        // A file that reads without error but adds no non-empty geometry, as
                        // Geometry defines it, is treated as a failure.
                        if (!Geometry(context).Any(n => !oldObjects.Contains(n.UniqueGUID))) throw new InvalidDataException("The file produced no usable geometry: " + input.Item1);
                        context.ActivePart.MoveRollbackToEnd();
                        journal?.Complete();
                        completedFiles.Add(input.Item1);
                        GlobalCore.UICallback.AddRecentImportedDocument(input.Item1);
                    }
                    finally { importCmd.RemoveAllOutputs(); }
                }
            }
            catch (OperationCanceledException) { cancelled = true; failure = "Import cancelled after native work stopped."; }
            catch (Exception exception) { failure = exception.GetBaseException().Message; }
            finally
            {
                // Runs whether the batch succeeded or not, so the UI and repaint flags always
                // return to the values captured before the batch.
                command.UIActionsTurnedOff = prevUi; GlobalCore.RepaintAllViewsDisabled = prevRepaint; if (main != null) main.IsEnabled = prevWindow;
                context.IsContextModified = true; GlobalCore.UICallback.RefreshObjectViewer();
                if (GlobalCore.UICallback.MaterialViewerWindow is MaterialViewer m) m.LoadTreeFromContainer(); Global.RepaintAllViews();
            }
            var created = context.GetChildrenRecursive<GraphNode>().Where(n => !before.Contains(n.UniqueGUID)).ToArray();
            var geometry = Geometry(context).Where(n => !before.Contains(n.UniqueGUID)).ToArray();
            // A cancelled batch also sets failure, so the view is fitted only after a full
            // success.
            if (failure is null && Flag("fitView", true)) { Global.ActiveViewport?.SetPredefinedView(PredefinedViews.Iso); Global.ActiveViewport?.Zoom(false, false); }
            // The status is "cancelled" first, then "failed" if any error was recorded, otherwise
            // "completed".
            job.Finish(cancelled ? "cancelled" : failure is null ? "completed" : "failed", failure ?? "Import complete",
                new
                {
                    files = paths.Select(f => f.Item1).ToArray(),
                    completedFiles,
                    options,
                    documentGuid = context.UniqueGUID,
                    units = context.ModelUnits.ToString(),
                    upAxis = context.UpDirection.ToString(),
                    reports = reports.Distinct().ToArray(),
                    createdCount = created.Length,
                    geometryCount = geometry.Length,
                    geometry = geometry.Take(250).Select(o => new { guid = o.UniqueGUID, name = o.Name, type = o.GetType().Name }).ToArray(),
                    geometryTruncated = geometry.Length > 250,
                    partialResult = failure != null && geometry.Length > 0
                });
        };
    }

    /// <summary>
    /// Parses the STEP file and checks the selector against its import-part count. Parts that name
    /// faces are bound to surface selections and validated. The result lists every requested part
    /// number, with or without faces. Any invalid selector or face choice throws
    /// InvalidDataException.
    /// </summary>
    internal static StepImportSelection PrepareStepSelection(string path, string selector)
    {
        var data = new StepFileParser().ParseStepFile(path, false);
        if (!StepImportRequest.TryParseObjects(selector, data.GetImportParts().Count, out var requested, out var error))
            throw new InvalidDataException(error);
        var initial = requested.Where(p => p.Faces != null).ToDictionary(p => p.Number, p => p.Faces!);
        var selections = data.BindSurfaceSelections(initial);
        if (!data.ValidateFaceSelections(selections, out error)) throw new InvalidDataException(error);
        return new StepImportSelection(data, requested.Select(p => p.Number).ToArray()) { Faces = selections };
    }

    /// <summary>
    /// Counts an object only if it holds real content: a B-rep with faces or edges, a SubD control
    /// mesh with vertices, a mesh with vertex points, or any sketch. Every other type is ignored.
    /// </summary>
    private static IEnumerable<AbsGeometricObject> Geometry(PlatformContext context)
        => context.GetChildrenRecursive<AbsGeometricObject>().Where(o => o switch
        {
            VPGABrepObject brep => brep.Brep != null && (brep.Brep.GetFaces().Size > 0 || brep.Brep.GetEdges().Size > 0),
            VPGASubDObject subd => subd.SubDExec?.ControlMesh != null && subd.SubDExec.ControlMesh.GetPolyVertices().Size > 0,
            VPGAMeshObject mesh => mesh.Mesh != null && mesh.Mesh.VertexPoints.Size > 0,
            VPGASketchObject sketch => sketch.Sketch != null,
            _ => false
        });

    /// <summary>
    /// Bridges the BackgroundWorker reader to a task. The task completes from RunWorkerCompleted
    /// and rethrows any worker error. RunContinuationsAsynchronously keeps the awaiting code off
    /// the completion handler. Token cancellation only asks the worker to stop through CancelAsync;
    /// after the worker ends, the token is checked again so a cancelled run still throws.
    /// </summary>
    private static async Task RunReader(FileTransInfo info, Action<int, string> progress, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        worker.DoWork += (_, __) =>
        {
            // The old value is saved and restored so the flag is set only while
            // ReadImportForAutomation runs.
            var old = automated.Value;
            automated.Value = true;
            try { UISubdApplicationCommands.ReadImportForAutomation(info, worker); }
            finally { automated.Value = old; }
        };
        worker.ProgressChanged += (_, e) => progress(e.ProgressPercentage, e.UserState?.ToString()!);
        worker.RunWorkerCompleted += (_, e) => { if (e.Error != null) completion.TrySetException(e.Error); else completion.TrySetResult(true); };
        using var registration = cancellation.Register(worker.CancelAsync);
        worker.RunWorkerAsync();
        await completion.Task;
        cancellation.ThrowIfCancellationRequested();
    }
}
