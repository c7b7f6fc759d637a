/*
 * Replays a recorded diagnostic session against a fresh copy of its starting document and can
 * compare the outcome with a reference model. Run checks the manifest and the starting-document
 * checksum, reads the journal into paired start and completion records, and then applies each
 * operation. An operation goes either to a caller-supplied command adapter or to the built-in
 * Apply, with the recorded viewports restored around each step. RunModel exports the script stored
 * inside a saved model and passes it to Run with that model as the reference, while
 * CompareSavedModels compares two saved files directly. Each entry point refuses to run while a
 * recorder is active and needs a new output directory. Each also swaps in a B-rep attribute reader
 * for its duration and writes result.json in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// Static entry points with no instance state. The only shared state they touch is the static
/// IwBrepData.DirectAttributeReaderEvent, which each public entry point saves on entry and restores
/// in its finally block.
/// </summary>
public static class DiagnosticSessionReplay
{
    /// <summary>
    /// Compared by exact ordinal equality with manifest.Coverage in Run. Any edit to this text,
    /// even to whitespace or punctuation, makes every existing recording fail as unsupported
    /// coverage.
    /// </summary>
    private const string SupportedCoverage = "Semantic modeling inputs: B-rep history, sketch, Sub-D, mesh and reverse-engineering commands; previews, undo/redo and edit lifecycle; imports and their source files; assembly/object/material edits; volume clippers; authored animation; transforms, tessellation, visibility and command-boundary views. Recording stores commands and replay bindings, never geometry checkpoints. Detailed comparison is an explicit regression test against a saved reference model. Rendering, pixel output and inactive product commands are excluded; unregistered modeling commands stop recording explicitly.";

    /// <summary>
    /// The default stopBeforeSequence of long.MaxValue replays every operation. commandReplay must
    /// be supplied if any operation needs the adapter. A comparison with referenceModel runs only
    /// when the replay reaches ReplayCompleted. Once the output directory exists, failures are
    /// reported through the returned result instead of being thrown.
    /// </summary>
    public static DiagnosticReplayResult Run(
        string sessionDirectory,
        string outputDirectory,
        long stopBeforeSequence = long.MaxValue,
        System.Action<PlatformContext, DiagnosticSessionEvent>? commandReplay = null,
        PlatformContext? referenceModel = null)
    {
        // The recorder check, like the path checks below, runs before anything is created on disk,
        // so these failures are thrown to the caller and leave no result.json behind.
        if (DiagnosticSessionRecorder.Current is not null)
            throw new InvalidOperationException("Stop recording before replay, or use an isolated replay worker.");

        DiagnosticSessionInput input = DiagnosticSessionInput.Resolve(sessionDirectory);
        // Both paths are normalized without a trailing separator so the containment test below
        // compares like forms. For example, an output of C:\rec\out matches the prefix "C:\rec"
        // plus a separator and is rejected.
        sessionDirectory = Path.TrimEndingDirectorySeparator(input.DirectoryPath);
        outputDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectory));
        // Sequence 1 is always the SessionStarted record, so a value of 1 stops before the first
        // operation. Zero and negative values have no meaning here and are rejected.
        if (stopBeforeSequence <= 0)
            throw new ArgumentOutOfRangeException(nameof(stopBeforeSequence));
        // The output may not equal or sit inside the recording (compared case-insensitively), and
        // it must not already exist as a file or a directory, so neither the recording nor an
        // earlier output can be written into.
        if (outputDirectory.Equals(sessionDirectory, StringComparison.OrdinalIgnoreCase) ||
            outputDirectory.StartsWith(sessionDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            Directory.Exists(outputDirectory) || File.Exists(outputDirectory))
            throw new IOException("Replay requires a NEW output directory outside the recording. Existing files are never overwritten.");
        Directory.CreateDirectory(outputDirectory);

        DiagnosticReplayResult result = new DiagnosticReplayResult();
        var timer = Stopwatch.StartNew();
        // The current callback is saved so the finally block can put it back. The IwPolyBrep
        // reader is installed only if no callback is set, so an existing reader stays in effect.
        Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderCallback? previousReader = Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent;
        Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent ??= IwPolyBrep.DirectAttributeReader;
        try
        {
            DiagnosticSessionManifest manifest = DiagnosticSessionFiles.Read<DiagnosticSessionManifest>(Path.Combine(sessionDirectory, "manifest.json"));
            // Both the recording format version and the document schema generation must match
            // exactly. Older recordings are rejected rather than converted.
            if (manifest.Version != 6 || manifest.DocumentSchemaGeneration != DocumentSchema.Generation)
                throw new InvalidDataException("Unsupported recording or document schema version. Create a new recording with this build's checkpoint coverage; no migration is attempted.");
            if (manifest.Coverage != SupportedCoverage)
                throw new InvalidDataException("Unsupported recording coverage.");
            // A mismatch in binary identity only adds a warning, so a new build can still replay a
            // recording made with an older one.
            if (manifest.ModelAssemblyMvid != result.ReplayModelMvid || manifest.KernelAssemblyMvid != result.ReplayKernelMvid)
                result.Warnings.Add("Replay binaries differ from the recording (expected when checking a new build).");
            string start = Path.Combine(outputDirectory, "start.PwrSrf");
            // The copy is made without overwriting, and the checksum is then taken on the copy.
            // The document that gets loaded is therefore exactly the one that was verified, and
            // the recording's own file is never opened for writing.
            File.Copy(Path.Combine(sessionDirectory, "start.PwrSrf"), start, overwrite: false);
            if (!string.Equals(DiagnosticSessionFiles.Hash(start), manifest.StartingDocumentSha256, StringComparison.Ordinal))
                throw new InvalidDataException("Starting document checksum differs from the manifest.");

            // ReadJournal returns a partial, incomplete journal when the file is truncated or
            // malformed, instead of throwing. That case is reported later as IncompleteRecording.
            Journal journal = ReadJournal(input.ScriptPath);
            if (journal.InitialViewport is null)
                throw new InvalidDataException("Missing session start viewport state.");
            var service = new DocumentFileService();
            PlatformContext context = service.Load(start, debugOutput: null).Context;
            // Counts a restoration only when the saved state holds at least one viewport. States
            // with empty viewport lists are still restored.
            void RestoreView(DiagnosticViewportState view)
            {
                view.Restore(context);
                if (view.Viewports.Length > 0)
                    result.ViewportSnapshotsRestored++;
            }
            try
            {
                // This is the provisional status until a later branch sets a definite outcome. If
                // an exception escapes the loop, the result still reads as a failure.
                result.Status = "ReplayFailed";
                RestoreView(journal.InitialViewport);
                foreach (DiagnosticSessionEvent action in journal.Operations)
                {
                    // The pre-operation view is restored before the stop check, so a stopped
                    // replay leaves the view as it was just before the skipped operation.
                    RestoreView(action.Viewport);
                    // Sequence is the number of the operation's start record. For example, with
                    // starts at 2, 4 and 6 and stopBeforeSequence 5, operations 2 and 4 are
                    // replayed and the loop stops at 6.
                    if (action.Sequence >= stopBeforeSequence)
                    {
                        result.Status = "StoppedBeforeOperation";
                        result.Detail = $"Stopped before sequence {action.Sequence}; remaining operations and final checkpoint were not checked.";
                        break;
                    }
                    result.LastOperationSequence = action.Sequence;
                    // Operations named by NeedsCommandAdapter go to the caller's adapter. All
                    // others are handled by Apply in this class.
                    if (NeedsCommandAdapter(action.Operation))
                    {
                        if (commandReplay is null)
                            throw new NotSupportedException("Primitive replay adapter is not installed.");
                        commandReplay(context, action);
                    }
                    else
                        Apply(context, action);
                    // ReadJournal sets CompletedViewport from the completion record, whose
                    // viewport is checked to be present, so every operation in the list has one.
                    RestoreView(action.CompletedViewport!);
                    result.OperationsReplayed++;
                }
                // After a stop, the final viewport and the completeness checks are skipped, and
                // the stop status and detail are kept.
                if (result.Status != "StoppedBeforeOperation")
                {
                    if (journal.FinalViewport is not null)
                        RestoreView(journal.FinalViewport);
                    // A journal that is truncated, interrupted or failed still replays its
                    // completed operations but never counts as a pass.
                    if (!journal.Complete)
                    {
                        result.Status = "IncompleteRecording";
                        result.Detail = journal.Problem + " Only completed operations were replayed; this is not a passing result.";
                    }
                    else
                    {
                        result.Status = "ReplayCompleted";
                        result.Detail = "Script completed. No model comparison was requested; this is not a verified regression result.";
                    }
                }

                // The replayed document is saved for every status that reaches this point,
                // including stopped and incomplete replays, so the partial state can be inspected.
                // An exception in the loop skips the save.
                DiagnosticSketchReplay.PrepareForSave(context);
                string replayed = Path.Combine(outputDirectory, "replayed.PwrSrf");
                service.Save(replayed, context, new DocumentSaveOptions { ProductName = "Power Surfacing diagnostic replay" });
                // The comparison reloads the saved file instead of using the live context, so it
                // checks the state as it survives a save and load.
                if (referenceModel is not null && result.Status == "ReplayCompleted")
                {
                    using PlatformContext loaded = service.Load(replayed, debugOutput: null).Context;
                    string? difference = CompareDocuments(referenceModel, loaded);
                    // A null difference means verified. A message starting with "Unverified
                    // geometry:" maps to UnverifiedGeometry, and any other message maps to
                    // CheckpointMismatch.
                    result.Status = difference is null
                        ? "CoveredStateVerified"
                        : difference.StartsWith("Unverified geometry:", StringComparison.Ordinal)
                            ? "UnverifiedGeometry"
                            : "CheckpointMismatch";
                    result.Detail = difference is null ? "Replayed model matches the saved reference model for the supported geometry and authored state. Rendered pixels are not compared." : difference;
                }
            }
            finally
            {
                (context as IDisposable)?.Dispose();
            }
        }
        catch (NotSupportedException ex)
        {
            // NotSupportedException comes from a missing adapter, an unknown operation or an
            // unknown journal event kind. These are reported separately from general failures.
            result.Status = "UnsupportedOperation";
            result.Detail = ex.ToString();
        }
        catch (Exception ex)
        {
            // Every other exception becomes ReplayFailed, with the full exception text kept in
            // Detail.
            if (result.Status != "InvalidInput") result.Status = "ReplayFailed";
            result.Detail = ex.ToString();
        }
        finally
        {
            // Restores the callback that was in place before this call, even if it was null.
            Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent = previousReader;
            result.ElapsedSeconds = timer.Elapsed.TotalSeconds;
            DiagnosticSessionFiles.WriteNew(Path.Combine(outputDirectory, "result.json"), result);
        }
        return result;
    }

    /// <summary>
    /// Copies the model into the output as reference.PwrSrf, loads it, and exports its embedded
    /// script to the script subfolder. It then replays into the replay subfolder, which does not
    /// exist yet and so passes Run's new-directory check. The loaded context stays open until Run
    /// has compared against it, and Run writes its own result.json inside replay as well as the one
    /// written here.
    /// </summary>
    public static DiagnosticReplayResult RunModel(string modelPath, string outputDirectory, System.Action<PlatformContext, DiagnosticSessionEvent> commandReplay)
    {
        if (DiagnosticSessionRecorder.Current is not null)
            throw new InvalidOperationException("Run model regression in a separate worker.");
        // The output path is not trimmed of a trailing separator here, unlike in Run.
        modelPath = Path.GetFullPath(modelPath);
        outputDirectory = Path.GetFullPath(outputDirectory);
        if (Directory.Exists(outputDirectory) || File.Exists(outputDirectory))
            throw new IOException("Model regression requires a new output directory.");
        Directory.CreateDirectory(outputDirectory);

        DiagnosticReplayResult result = new();
        var timer = Stopwatch.StartNew();
        Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderCallback? previousReader = Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent;
        // Run repeats this swap. Because a reader is already set at that point, Run leaves it in
        // place and restores it on exit, so the value restored below is the one saved here.
        Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent ??= IwPolyBrep.DirectAttributeReader;
        try
        {
            string reference = Path.Combine(outputDirectory, "reference.PwrSrf");
            File.Copy(modelPath, reference);
            using (PlatformContext context = new DocumentFileService().Load(reference, null).Context)
            {
                // A model without an embedded script fails here and is reported as InvalidInput by
                // the catch below.
                if (string.IsNullOrEmpty(context.RecordedScript))
                    throw new InvalidDataException("The selected model does not contain a recorded script.");
                string scriptDirectory = Path.Combine(outputDirectory, "script");
                DiagnosticModelScript.Export(context, scriptDirectory);
                result = Run(scriptDirectory, Path.Combine(outputDirectory, "replay"), referenceModel: context,
                    commandReplay: commandReplay);
            }
        }
        catch (Exception ex)
        {
            // Exceptions that Run throws before its own try block, such as from its recorder or
            // output path checks, also land here. This replaces the status Run would otherwise
            // have returned.
            result.Status = "InvalidInput";
            result.Detail = ex.ToString();
        }
        finally
        {
            Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent = previousReader;
            result.ElapsedSeconds = timer.Elapsed.TotalSeconds;
            DiagnosticSessionFiles.WriteNew(Path.Combine(outputDirectory, "result.json"), result);
        }
        return result;
    }

    /// <summary>
    /// Copies both files into a new output directory so the inputs are never written to, loads each
    /// one, and reports the first difference as a status using the same mapping as Run.
    /// </summary>
    public static DiagnosticReplayResult CompareSavedModels(string referencePath, string actualPath, string outputDirectory)
    {
        if (DiagnosticSessionRecorder.Current is not null)
            throw new InvalidOperationException("Compare models in a separate worker.");
        outputDirectory = Path.GetFullPath(outputDirectory);
        if (Directory.Exists(outputDirectory) || File.Exists(outputDirectory))
            throw new IOException("Model comparison requires a new output directory.");
        Directory.CreateDirectory(outputDirectory);
        // ComparisonFailed stays as the status if copying or loading throws before the comparison
        // assigns one.
        DiagnosticReplayResult result = new() { Status = "ComparisonFailed" };
        var timer = Stopwatch.StartNew();
        Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderCallback? previousReader = Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent;
        Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent ??= IwPolyBrep.DirectAttributeReader;
        try
        {
            string reference = Path.Combine(outputDirectory, "reference.PwrSrf");
            string actual = Path.Combine(outputDirectory, "actual.PwrSrf");
            File.Copy(referencePath, reference);
            File.Copy(actualPath, actual);
            using PlatformContext expected = new DocumentFileService().Load(reference, null).Context;
            using PlatformContext actualContext = new DocumentFileService().Load(actual, null).Context;
            string? difference = CompareDocuments(expected, actualContext);
            result.Status = difference is null
                ? "CoveredStateVerified"
                : difference.StartsWith("Unverified geometry:", StringComparison.Ordinal)
                    ? "UnverifiedGeometry"
                    : "CheckpointMismatch";
            // Detail is set to the difference message or, on a match, to a summary of what was
            // compared.
            result.Detail = difference ?? "The models match: corresponding vertices, topology, curve/surface definitions, transforms, materials, sketches, meshes, authored animations and sampled motion. Rendered pixels are not compared.";
        }
        catch (Exception ex)
        {
            result.Detail = ex.ToString();
        }
        finally
        {
            Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent = previousReader;
            result.ElapsedSeconds = timer.Elapsed.TotalSeconds;
            DiagnosticSessionFiles.WriteNew(Path.Combine(outputDirectory, "result.json"), result);
        }
        return result;
    }

    /// <summary>
    /// Returns the first difference message or null. Objects are matched one to one after sorting,
    /// each pair's captured state is compared, then animation, and finally the viewport state.
    /// </summary>
    internal static string? CompareDocuments(PlatformContext expected, PlatformContext actual)
    {
        // Temporary B-rep objects are excluded. Sorting by occurrence path with ordinal comparison
        // makes the pairing independent of tree order and culture.
        static AbsGeometricObject[] Objects(PlatformContext doc) => doc.GetChildrenRecursive<AbsGeometricObject>()
            .Where(n => n is not VPGATemporaryBrepObject)
            .OrderBy(n => n.OccurrencePath.ToString(), StringComparer.Ordinal).ToArray();
        var a = Objects(expected); var b = Objects(actual);
        // A count mismatch ends the check before any object is captured.
        if (a.Length != b.Length) return "Object inventory differs from the saved reference model.";
        for (int i = 0; i < a.Length; i++)
        {
            // Each object is wrapped in a one-element array to reuse Compare. Because Compare
            // checks that paths are equal, two sorted lists that differ in membership but not in
            // count are reported at the first pair whose paths differ.
            string? difference = Compare([DiagnosticObjectState.CaptureObject(a[i])], [DiagnosticObjectState.CaptureObject(b[i])]);
            if (difference is not null) return difference;
        }
        // Animation is compared only when an animation adapter is installed. Without one, this
        // step is skipped without a message.
        if (DiagnosticAnimationJournal.Adapter is not null &&
            !JsonNode.DeepEquals(DiagnosticAnimationJournal.Checkpoint(expected), DiagnosticAnimationJournal.Checkpoint(actual)))
            return "Animation tracks, keyframes, scene cameras or sampled motion differ.";
        return DiagnosticViewportState.Capture(expected).RegressionDifference(DiagnosticViewportState.Capture(actual));
    }

    /// <summary>
    /// Lists the operation names that Run routes to the command adapter: every name
    /// DiagnosticOperationAdapters supports, plus the fixed names in this list.
    /// </summary>
    public static bool NeedsCommandAdapter(string operation) => DiagnosticOperationAdapters.Supports(operation) || operation is
        "TopLevelCommand" or "SketchBeginEdit" or "BrepPrimitive" or "SubDPrimitive" or "SubDBeginEdit" or "SketchCommand" or "EndEditing" or "SubDCommand" or "CreateSketch" or "SketchEndEditing";

    /// <summary>
    /// Holds the state built up while reading one journal file. Problem starts with the message
    /// used when no SessionCompleted record is seen, and later events can replace it.
    /// </summary>
    private sealed class Journal
    {
        internal DiagnosticViewportState? InitialViewport;
        internal DiagnosticViewportState? FinalViewport;
        internal readonly List<DiagnosticSessionEvent> Operations = [];
        internal bool Complete;
        internal string Problem = "Recording has no completion record.";
        /// <summary>
        /// Both checkpoint hashes are copied from the SessionCompleted record.
        /// </summary>
        internal string? CheckpointHash;
        internal string? AnimationCheckpointHash;
    }

    /// <summary>
    /// Reads one JSON event per line. Sequences must run 1, 2, 3 with no gaps, start with
    /// SessionStarted, and contain no records after SessionCompleted. Operation starts and
    /// completions must pair up without overlap.
    /// </summary>
    private static Journal ReadJournal(string path)
    {
        var info = new FileInfo(path);
        // The size limit is 32 × 1024 × 1024 = 33,554,432 bytes and is checked before any line is
        // read.
        if (info.Length > 32L * 1024 * 1024) throw new InvalidDataException("Journal exceeds the supported 32 MiB limit.");
        var result = new Journal();
        DiagnosticSessionEvent? pending = null;
        // expected holds the next sequence number and is post-incremented when each record is
        // checked. After record n is accepted it equals n + 1, so a value of 2 identifies the
        // first record.
        long expected = 1;
        bool failed = false;
        bool ended = false;
        foreach (string line in File.ReadLines(path))
        {
            DiagnosticSessionEvent? item;
            // A line that fails to parse is treated as truncation. For example, a corrupt fifth
            // line returns the operations gathered so far with the message "after sequence 4".
            try { item = System.Text.Json.JsonSerializer.Deserialize<DiagnosticSessionEvent>(line); }
            catch (System.Text.Json.JsonException)
            {
                result.Complete = false; result.Problem = $"Journal is truncated or malformed after sequence {expected - 1}."; return result;
            }
            // A line holding JSON null, a wrong sequence number, or any record after the session
            // ended is an ordering error.
            if (item is null || item.Sequence != expected++ || ended)
                throw new InvalidDataException($"Invalid journal ordering at sequence {expected - 1}.");
            if (expected == 2 && item.Kind != "SessionStarted") throw new InvalidDataException("Missing session start record.");
            // These four kinds must carry a viewport state, and it is validated as it is read.
            if (item.Kind is "SessionStarted" or "OperationStarted" or "OperationCompleted" or "SessionCompleted")
            {
                if (item.Viewport is null)
                    throw new InvalidDataException($"Missing recorded viewport state at sequence {item.Sequence}. Record a new session with this build.");
                item.Viewport.Validate();
            }
            switch (item.Kind)
            {
                case "SessionStarted":
                    if (expected != 2) throw new InvalidDataException("Duplicate session start record.");
                    result.InitialViewport = item.Viewport;
                    break;
                case "OperationStarted":
                    // A start must not overlap an open operation, and its OperationId must equal
                    // its own sequence number.
                    if (pending is not null || item.OperationId != item.Sequence) throw new InvalidDataException("Overlapping/invalid operation start.");
                    // Stores the full path of the journal's folder on the operation.
                    item.ScriptDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
                    pending = item; break;
                case "OperationCompleted":
                    // The completion's outcome is copied onto the pending start record, so one
                    // event carries both the request and its result. The start's Viewport remains
                    // the pre-operation view, and the completion's viewport becomes
                    // CompletedViewport.
                    if (pending is null || pending.OperationId != item.OperationId) throw new InvalidDataException("Unmatched operation completion.");
                    pending.Results = item.Results;
                    pending.CreatedNodes = item.CreatedNodes;
                    pending.MovedNodes = item.MovedNodes;
                    pending.ResultObjectPath = item.ResultObjectPath;
                    pending.CommandResult = item.CommandResult;
                    pending.ExecutionCount = item.ExecutionCount;
                    pending.ExtensionResult = item.ExtensionResult;
                    pending.SketchResults = item.SketchResults;
                    pending.SketchResult = item.SketchResult;
                    pending.SubDResult = item.SubDResult;
                    pending.SubDOutputs = item.SubDOutputs;
                    pending.Questions = item.Questions;
                    pending.CompletedViewport = item.Viewport;
                    // After an interruption or an application failure, later operations are still
                    // checked for pairing but are not added to the replay list.
                    if (!failed) result.Operations.Add(pending);
                    pending = null; break;
                case "OperationInterrupted":
                    if (pending is null || pending.OperationId != item.OperationId) throw new InvalidDataException("Unmatched interrupted operation.");
                    // The interrupted operation is dropped, and the failed flag stays set for the
                    // rest of the file.
                    failed = true; result.Problem = $"Operation {item.OperationId} was interrupted."; pending = null; break;
                case "ApplicationFailure":
                    failed = true; result.Problem = "Application failure: " + item.Detail; break;
                case "SessionCompleted":
                    if (pending is not null) throw new InvalidDataException("Session completed with an unfinished operation.");
                    // The session counts as complete only if no interruption or failure came
                    // before this record. Because ended is set, any later line fails the ordering
                    // check.
                    result.Complete = !failed; result.CheckpointHash = item.Detail; result.AnimationCheckpointHash = item.AnimationCheckpointHash; result.FinalViewport = item.Viewport; ended = true; break;
                default: throw new NotSupportedException("Unknown journal event: " + item.Kind);
            }
        }
        // A trailing start without a completion leaves Complete false and replaces Problem with
        // that operation's id.
        if (pending is not null) result.Problem = $"Operation {pending.OperationId} has no completion record.";
        return result;
    }

    /// <summary>
    /// Unlike Run, this accepts only a fully completed journal and throws on any incomplete one,
    /// with the reason attached.
    /// </summary>
    internal static List<DiagnosticSessionEvent> ReadCompleteOperations(string path)
    {
        Journal journal = ReadJournal(path);
        if (!journal.Complete) throw new InvalidDataException("Current-model execution requires a completed script. " + journal.Problem);
        return journal.Operations;
    }

    /// <summary>
    /// Animation and visibility operations are handed to their own handlers before any path or
    /// value checks. Every other operation needs a resolvable object path and a non-null set of
    /// values that are all finite.
    /// </summary>
    internal static void Apply(PlatformContext context, DiagnosticSessionEvent action)
    {
        if (action.Operation == "AnimationChanges") { DiagnosticAnimationJournal.Replay(context, action); return; }
        if (DiagnosticVisibility.IsOperation(action.Operation)) { DiagnosticVisibility.Apply(context, action); return; }
        if (string.IsNullOrWhiteSpace(action.ObjectPath) || action.Values is null || action.Values.Any(v => !double.IsFinite(v)))
            throw new InvalidDataException("Invalid operation target or non-finite parameters.");
        // The path must resolve to a geometric object. Anything else, including a null resolution,
        // throws.
        var target = AssemblyObjectPath.Parse(action.ObjectPath).Resolve(context) as AbsGeometricObject
            ?? throw new InvalidDataException("Cannot resolve occurrence " + action.ObjectPath);
        if (action.Operation == "SketchBeginEdit")
        {
            // Expects exactly two values, each of which must be 0 or 1.
            if (target is not VPGASketchObject sketch || action.Values.Length != 2) throw new InvalidDataException("Invalid sketch edit target.");
            sketch.BeginModelEdit(Boolean(action.Values[0]), Boolean(action.Values[1])); return;
        }
        if (action.Operation == "LocalTransform")
        {
            // The 16 values are unpacked by AssemblyTransforms into the local matrix.
            if (action.Values.Length != 16) throw new InvalidDataException("Affine placement must contain 16 values.");
            target.LocalTransformMatrix = AssemblyTransforms.Unpack(action.Values); return;
        }
        // The remaining operations need a B-rep target and exactly one value. A negative value is
        // rejected for all of them.
        if (target is not VPGABrepObject brep || action.Values.Length != 1) throw new NotSupportedException("Unsupported target/parameters for " + action.Operation);
        double value = action.Values[0];
        if (value < 0) throw new InvalidDataException("Negative tessellation parameter.");
        switch (action.Operation)
        {
            // The bounds are inclusive, so 360 degrees and 100 percent are accepted. The other
            // settings only have the non-negative check above them.
            case "AngleToleranceDeg": if (value is > 360) throw new InvalidDataException("Angle is outside 0-360 degrees."); brep.AngleToleranceDeg = value; break;
            case "ChordHeightPercent": if (value is > 100) throw new InvalidDataException("Chord height is outside 0-100 percent."); brep.ChordHeightPercent = value; break;
            case "MaxEdgeLengthAbsolute": brep.MaxEdgeLengthAbsolute = value; break;
            // The value must be a whole number within int range that names a defined enum member.
            // For example, 2.5 is rejected, and the checked cast cannot overflow after the range
            // test.
            case "PolygonCreationType": if (value != Math.Truncate(value) || value is < int.MinValue or > int.MaxValue || !Enum.IsDefined(typeof(IwPolygonCreationType), (int)value)) throw new InvalidDataException("Unknown polygon creation type."); brep.PolygonCreationType = (IwPolygonCreationType)checked((int)value); break;
            case "TessellationPerformance": if (value != Math.Truncate(value) || value is < int.MinValue or > int.MaxValue || !Enum.IsDefined(typeof(IwTessPerformanceType), (int)value)) throw new InvalidDataException("Unknown tessellation performance setting."); brep.TessellationPerformance = (IwTessPerformanceType)checked((int)value); break;
            case "UsingViewBasedTessellation": brep.UsingViewBasedTessellation = Boolean(value); break;
            case "ViewBasedTessellationChordHeightToleranceScale": brep.ViewBasedTessellationChordHeightToleranceScale = value; break;
            case "CreateMicroFillets": brep.CreateMicroFillets = Boolean(value); break;
            case "MicroFilletSize": brep.MicroFilletSize = value; break;
            default: throw new NotSupportedException("Unknown replay operation: " + action.Operation);
        }
    }

    /// <summary>
    /// Only exactly 0 or 1 is accepted. A value such as 0.5 or 2 throws instead of being rounded.
    /// </summary>
    private static bool Boolean(double value) => value switch { 0 => false, 1 => true, _ => throw new InvalidDataException("Invalid Boolean setting.") };
    /// <summary>
    /// Pairs the states by index and returns the first difference in a fixed order: identity,
    /// transforms, bounds, vertices, shape, sketch, Sub-D, visibility, mesh, materials, then
    /// clipper. An earlier mismatch hides any later ones.
    /// </summary>
    private static string? Compare(DiagnosticObjectState[]? expectedStates, DiagnosticObjectState[] actualStates)
    {
        if (expectedStates is null || expectedStates.Length != actualStates.Length) return "Object inventory differs; an unrecorded creation/deletion or failed command may be responsible.";
        for (int i = 0; i < expectedStates.Length; i++)
        {
            DiagnosticObjectState expected = expectedStates[i], actual = actualStates[i];
            // Checks path, type, shared-definition reference and face count before any numeric
            // comparison.
            if (expected is null || expected.Path != actual.Path || expected.Type != actual.Type || expected.ReferencedPath != actual.ReferencedPath || expected.FaceCount != actual.FaceCount)
                return $"Object identity, shared definition or face count differs at {actual.Path}: expected path={expected?.Path}, type={expected?.Type}, reference={expected?.ReferencedPath}, faces={expected?.FaceCount}; actual path={actual.Path}, type={actual.Type}, reference={actual.ReferencedPath}, faces={actual.FaceCount}.";
            if (!Equal(expected.LocalTransform, actual.LocalTransform) || !Equal(expected.WorldTransform, actual.WorldTransform) || !Equal(expected.Tessellation, actual.Tessellation))
                return $"Transform or tessellation setting differs at {actual.Path}";
            if (!Equal(expected.GeometryBounds, actual.GeometryBounds)) return $"Geometry bounds differ at {actual.Path}";
            if (CompareVertices(expected, actual) is { } vertexDifference) return $"{vertexDifference} at {actual.Path}";
            // With an expected shape, its Difference result decides. With no expected shape, the
            // missing-checkpoint message is returned whatever the actual object holds.
            if ((expected.Shape?.Difference(actual.Shape) ?? (expected.Shape is null ? "Missing topology/geometry checkpoint." : null)) is { } difference) return $"{difference} at {actual.Path}";
            // Both sketches absent passes, and exactly one absent fails. When both are present,
            // the structure must match exactly and the values must agree within 1e-5 instead of
            // the default 1e-8.
            if (expected.Sketch is null || actual.Sketch is null)
            {
                if (!ReferenceEquals(expected.Sketch, actual.Sketch)) return $"Missing sketch checkpoint data at {actual.Path}";
            }
            else if (expected.Sketch.Structure is null || actual.Sketch.Structure is null || !expected.Sketch.Structure.AsSpan().SequenceEqual(actual.Sketch.Structure) || !Equal(expected.Sketch.Values, actual.Sketch.Values, 0.00001))
                return $"Sketch curves, dimensions or constraints differ at {actual.Path}";
            // On a Sub-D mismatch the message adds the first differing structure entry. If the
            // structures are equal, it lists up to three differing values by index at G17
            // precision, using exact inequality. Otherwise it reports the structure lengths.
            if (expected.SubD is null || actual.SubD is null)
            {
                if (!ReferenceEquals(expected.SubD, actual.SubD)) return $"Missing Sub-D checkpoint data at {actual.Path}";
            }
            else if (expected.SubD.Structure is null || actual.SubD.Structure is null || !expected.SubD.Structure.AsSpan().SequenceEqual(actual.SubD.Structure) || !Equal(expected.SubD.Values, actual.SubD.Values))
                return $"Sub-D connectivity, visibility, materials or control attributes differ at {actual.Path}: {(expected.SubD.Structure is not null && actual.SubD.Structure is not null ? expected.SubD.Structure.Length == actual.SubD.Structure.Length ? expected.SubD.Structure.Zip(actual.SubD.Structure).Where(p => p.First != p.Second).Select(p => $"{p.First} -> {p.Second}").FirstOrDefault() ?? $"numeric values {string.Join(",", expected.SubD.Values!.Zip(actual.SubD.Values!).Select((v, index) => (v, index)).Where(v => v.v.First != v.v.Second).Take(3).Select(v => $"{v.index}: {v.v.First:G17} -> {v.v.Second:G17}"))}" : $"{expected.SubD.Structure.Length} vs {actual.SubD.Structure.Length} entries" : "missing structure")}";
            // Visibility arrays must be present on both sides and equal element by element, so a
            // null on either side fails.
            if (expected.DisplayVisibility is null || actual.DisplayVisibility is null || !expected.DisplayVisibility.AsSpan().SequenceEqual(actual.DisplayVisibility)) return $"Display visibility differs at {actual.Path}";
            // Follows the same pattern as Sub-D. The message also reports differing value counts
            // or missing values.
            if (expected.Mesh is null || actual.Mesh is null)
            {
                if (!ReferenceEquals(expected.Mesh, actual.Mesh)) return $"Missing mesh checkpoint data at {actual.Path}";
            }
            else if (expected.Mesh.Structure is null || actual.Mesh.Structure is null || !expected.Mesh.Structure.AsSpan().SequenceEqual(actual.Mesh.Structure) || !Equal(expected.Mesh.Values, actual.Mesh.Values))
                return $"Mesh connectivity, normals, visibility or face groups differ at {actual.Path}: {(expected.Mesh.Structure is not null && actual.Mesh.Structure is not null ? expected.Mesh.Structure.Length == actual.Mesh.Structure.Length ? expected.Mesh.Structure.Zip(actual.Mesh.Structure).Where(p => p.First != p.Second).Select(p => $"{p.First} -> {p.Second}").FirstOrDefault() ?? (expected.Mesh.Values is not null && actual.Mesh.Values is not null ? expected.Mesh.Values.Length == actual.Mesh.Values.Length ? $"numeric values {string.Join(", ", expected.Mesh.Values.Zip(actual.Mesh.Values).Select((v, index) => (v, index)).Where(v => v.v.First != v.v.Second).Take(3).Select(v => $"{v.index}: {v.v.First:G17} -> {v.v.Second:G17}"))}" : $"{expected.Mesh.Values.Length} vs {actual.Mesh.Values.Length} numeric values" : "missing values") : $"{expected.Mesh.Structure.Length} vs {actual.Mesh.Structure.Length} entries" : "missing structure")}";
            // Materials and clippers are compared as JSON trees. Both absent passes, and only one
            // present fails.
            if (expected.Materials.HasValue != actual.Materials.HasValue || (expected.Materials.HasValue && !System.Text.Json.JsonElement.DeepEquals(expected.Materials.Value, actual.Materials!.Value)))
                return $"Material values, texture mappings or object/subobject assignments differ at {actual.Path}";
            if (expected.VolumeClipper.HasValue != actual.VolumeClipper.HasValue ||
                (expected.VolumeClipper.HasValue && !System.Text.Json.JsonElement.DeepEquals(expected.VolumeClipper.Value, actual.VolumeClipper.Value)))
                return $"Volume clipper shape, targets, placement or transparency differs at {actual.Path}";
        }
        return null;
    }
    /// <summary>
    /// Vertices are matched by Id rather than by order. The counts must agree, and both lists
    /// absent passes.
    /// </summary>
    private static string? CompareVertices(DiagnosticObjectState expected, DiagnosticObjectState actual)
    {
        if ((DiagnosticVertexState.Validate(expected.VertexCount, expected.Vertices) ??
            DiagnosticVertexState.Validate(actual.VertexCount, actual.Vertices)) is { } problem)
            return problem;
        if (expected.VertexCount != actual.VertexCount)
            return $"Vertex count differs (expected {expected.VertexCount}, actual {actual.VertexCount})";
        if (expected.Vertices is null || actual.Vertices is null)
            return expected.Vertices is null == (actual.Vertices is null) ? null : "Missing vertex checkpoint data";
        // ToDictionary would throw if actual Ids repeat. That exception propagates to the caller's
        // catch rather than becoming a difference message.
        Dictionary<int, DiagnosticVertexState> actualVertices = actual.Vertices.ToDictionary(v => v.Id);
        // Formats the first three coordinates in invariant culture at G17, so the message shows
        // round-trip precision.
        static string Xyz(double[] p) => FormattableString.Invariant($"({p[0]:G17}, {p[1]:G17}, {p[2]:G17})");
        foreach (DiagnosticVertexState vertex in expected.Vertices)
        {
            if (!actualVertices.TryGetValue(vertex.Id, out DiagnosticVertexState? actualVertex))
                return "Missing corresponding vertex ID " + vertex.Id;
            // The looser 1e-5 tolerance applies only when both objects are sketches. Every other
            // type uses 1e-8.
            double tolerance = expected.Type == typeof(VPGASketchObject).FullName && actual.Type == expected.Type ? 0.00001 : 0.00000001;
            if (!Equal(vertex.Position, actualVertex.Position, tolerance))
                return $"Vertex {vertex.Id} position differs (expected {Xyz(vertex.Position)}, actual {Xyz(actualVertex.Position)})";
        }
        return null;
    }
    /// <summary>
    /// Null equals only null, and the lengths must match. Any non-finite entry fails, so NaN never
    /// equals NaN. The allowed gap is the absolute tolerance plus 1e-10 times the larger magnitude.
    /// For example, 1000 against 1000.0000001 differs by 1e-7, within the allowed 1.1e-7.
    /// </summary>
    private static bool Equal(double[]? a, double[]? b, double absoluteTolerance = 0.00000001)
    {
        if (a is null || b is null) return a is null && b is null;
        return a.Length == b.Length && a.Zip(b).All(p => double.IsFinite(p.First) && double.IsFinite(p.Second) && Math.Abs(p.First - p.Second) <= absoluteTolerance + 1e-10 * Math.Max(Math.Abs(p.First), Math.Abs(p.Second)));
    }
}
