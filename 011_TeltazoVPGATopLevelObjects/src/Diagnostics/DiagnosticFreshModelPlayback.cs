/*
 * Plays a recorded script onto a fresh context, applying one operation per Step call, and reports
 * progress through Result and CompletedCommand. The context must stay the open context while no
 * recorder runs, and both the constructor and every Step check this. The constructor resolves the
 * script, reads the complete operations and the command list, rejects operations that belong to
 * another document, restores the first recorded viewport, and resets sketch and SubD replay state.
 * Step applies the operation at cursor, either through the supplied command-adapter callback or
 * directly, with the view restored before and after. After the last operation, one more Step
 * restores the final view, prepares sketches for saving, and can attach the script. An exception
 * marks the playback as failed for good.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Plays a complete atomic script onto a saved starting copy.</summary>
public sealed class DiagnosticFreshModelPlayback
{
    private readonly PlatformContext context;
    private readonly DiagnosticSessionInput input;
    private readonly List<DiagnosticSessionEvent> operations;
    /// <summary>
    /// Viewport of the script's last line, restored once every operation has run.
    /// </summary>
    private readonly DiagnosticViewportState finalView;
    private readonly Action<PlatformContext, DiagnosticSessionEvent> replay;
    /// <summary>
    /// Decided once in the constructor from the starting document's contents.
    /// </summary>
    private readonly bool embedScript;
    /// <summary>
    /// Index of the next operation to apply. It equals operations.Count once all of them have run.
    /// </summary>
    private int cursor;
    /// <summary>
    /// Set by any exception in Step. After that, Step only throws.
    /// </summary>
    private bool failed;

    public IReadOnlyList<DiagnosticScriptCommand> Commands { get; }
    /// <summary>
    /// Number of leading commands whose last sequence has been passed.
    /// </summary>
    public int CompletedCommand { get; private set; }
    public DiagnosticReplayResult Result { get; } =
        new() { Status = "NotStarted" };

    public DiagnosticFreshModelPlayback(
        string script,
        PlatformContext freshContext,
        Action<PlatformContext, DiagnosticSessionEvent> replay
    )
    {
        context = freshContext ?? throw new ArgumentNullException(
            nameof(freshContext)
        );
        this.replay = replay ?? throw new ArgumentNullException(nameof(replay));
        ValidateContext();
        // The script is attached at the end only when the starting document holds none of the
        // listed object kinds, ignoring objects for which StandardName returns a name.
        embedScript = !context
        .GetChildrenRecursive<AbsGeometricObject>()
            .Any(n => DiagnosticConstructionPlanes.StandardName(n) is null &&
                      n is VPGABrepObject or VPGASubDObject
                     or VPGASketchObject or VPGAMeshObject
                     or VPGAReferenceObject or VolumeClipperGraphicObject);
        input = DiagnosticSessionInput.Resolve(script);
        input.ReadPreview(true);
        operations = DiagnosticSessionReplay.ReadCompleteOperations(
            input.ScriptPath
        );
        Commands = input.ReadCommands();
        foreach (var operation in operations)
        {
            // An Empty DocumentId passes, so only entries that name another document are rejected.
            if (operation.DocumentId != System.Guid.Empty &&
                operation.DocumentId != context.UniqueGUID)
            {
                throw new InvalidDataException(
                    "Create From Script requires its saved starting model."
                );
            }
        }

        // ReadLines is lazy. First and Last each read the file separately, and both lines must
        // deserialize to events that carry a viewport.
        var lines = File.ReadLines(input.ScriptPath);
        var first = JsonSerializer.Deserialize<DiagnosticSessionEvent>(
            lines.First()
        )!;
        var last = JsonSerializer.Deserialize<DiagnosticSessionEvent>(
            lines.Last()
        )!;
        finalView = last.Viewport;
        DiagnosticCurrentModelScript.RestoreActiveView(
            context, first.Viewport, Result
        );
        DiagnosticSketchReplay.Reset(context);
        DiagnosticSubDReplay.Reset(context);
        // Clears the context's recorded script before replay begins.
        context.RecordedScript = null;
    }

    private void ValidateContext()
    {
        // A changed open document or a started recorder between steps stops the replay before
        // anything else happens.
        if (context != Global.OpenContext ||
            DiagnosticSessionRecorder.Current is not null)
        {
            throw new InvalidOperationException(
                "The fresh replay model must remain active, with recording stopped."
            );
        }
    }

    public bool Step()
    {
        ValidateContext();
        if (failed)
        {
            throw new InvalidOperationException(
                "Replay failed. Start a new Create From Script run."
            );
        }
        // Once completed, further calls return false without repeating the finishing work.
        if (Result.Status == "ReplayCompleted")
        {
            return false;
        }

        try
        {
            // The finishing work runs on the call after the last operation. A script of N
            // operations therefore returns true N times and then false.
            if (cursor == operations.Count)
            {
                DiagnosticCurrentModelScript.RestoreActiveView(
                    context, finalView, Result
                );
                DiagnosticSketchReplay.PrepareForSave(context);
                if (embedScript)
                {
                    DiagnosticModelScript.AttachCompletedScript(
                        context,
                        input.ScriptPath
                    );
                }
                context.IsContextModified = true;
                Result.Status = "ReplayCompleted";
                Result.Detail =
                    "Script completed in the new model. No detailed comparison has been performed.";
                return false;
            }

            var entry = operations[cursor];
            Result.Status = "Playing";
            Result.LastOperationSequence = entry.Sequence;
            // The context is marked modified before the operation runs, so a failing operation
            // still leaves it dirty.
            context.IsContextModified = true;
            DiagnosticCurrentModelScript.RestoreActiveView(
                context, entry.Viewport, Result
            );
            // NeedsCommandAdapter decides whether the caller's callback or the built-in Apply
            // handles this operation.
            if (DiagnosticSessionReplay.NeedsCommandAdapter(entry.Operation))
            {
                replay(context, entry);
            }
            else
            {
                DiagnosticSessionReplay.Apply(context, entry);
            }
            DiagnosticCurrentModelScript.RestoreActiveView(
                context, entry.CompletedViewport, Result
            );
            cursor++;
            Result.OperationsReplayed++;
            // Commands advance while the next operation's sequence lies beyond their LastSequence,
            // and all of them advance at the end. With LastSequence values 3 and 7 and operations
            // 1 through 8, applying 3 leaves 4 next, so the count becomes 1. Applying 7 leaves 8
            // next, so it becomes 2.
            while (CompletedCommand < Commands.Count &&
                   (cursor == operations.Count ||
                    operations[cursor].Sequence >
                        Commands[CompletedCommand].LastSequence))
            {
                CompletedCommand++;
            }
            return true;
        }
        catch (Exception ex)
        {
            // The failure is recorded in Result before the exception is rethrown to the caller.
            failed = true;
            Result.Status = "ReplayFailed";
            Result.Detail = ex.ToString();
            throw;
        }
    }
}
