/*
 * Plays a recorded diagnostic script against the open document one operation at a time, so the
 * user can pause between commands. The constructor reads the script's commands and prepares its
 * operation list; each operation has a Sequence, and each command records the Sequence of its last
 * operation. StepThrough saves a recovery copy of the model before the first operation and applies
 * one operation per call. It then moves CompletedCommand past every finished command and writes
 * the progress result after every attempt. A per-document lease records which playback started
 * most recently, so a paused one can detect that another script ran.
 */
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public sealed class DiagnosticCurrentModelPlayback
{
    /// <summary>
    /// ConditionalWeakTable gives each document one lease without keeping the document alive.
    /// </summary>
    static readonly ConditionalWeakTable<PlatformContext,Lease> Leases=new();

    readonly PlatformContext context; private readonly System.Diagnostics.Stopwatch clock=new(); readonly List<DiagnosticSessionEvent> operations;
    readonly Action<PlatformContext,DiagnosticSessionEvent> commandReplay; readonly string recoveryDirectory;
    /// <summary>
    /// cursor indexes the next operation to apply. Once failed is set, StepThrough refuses to
    /// continue.
    /// </summary>
    int cursor; bool failed;
    private sealed class Lease { internal DiagnosticCurrentModelPlayback? Owner; }
    internal static void InvalidatePausedPlayback(PlatformContext context)
        => Leases.GetOrCreateValue(context).Owner = null;
    public int CompletedCommand { get; private set; }
    public IReadOnlyList<DiagnosticScriptCommand> Commands { get; }
    public DiagnosticReplayResult Result { get; } = new() { Status = "NotStarted" };
    public string? RecoveryModelPath { get; private set; }

    public DiagnosticCurrentModelPlayback(string scriptPath,PlatformContext context,string recoveryDirectory,
        Action<PlatformContext,DiagnosticSessionEvent> commandReplay)
    {
        this.context=context??throw new InvalidOperationException("Open a document first.");
        this.commandReplay=commandReplay??throw new ArgumentNullException(nameof(commandReplay));
        ValidateContext(); var input=DiagnosticSessionInput.Resolve(scriptPath);
        Commands=input.ReadCommands();
        operations=DiagnosticCurrentModelScript.Prepare(input,context,long.MaxValue);
        var scriptDirectory=Path.TrimEndingDirectorySeparator(input.DirectoryPath);
        this.recoveryDirectory=Path.TrimEndingDirectorySeparator(Path.GetFullPath(recoveryDirectory));
        // The recovery folder must not exist yet and must be outside the script folder. Names are
        // compared ignoring case, and the added separator makes the prefix test match whole folder
        // names only.
        if(this.recoveryDirectory.Equals(scriptDirectory,StringComparison.OrdinalIgnoreCase)
            || this.recoveryDirectory.StartsWith(scriptDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)
            || Directory.Exists(this.recoveryDirectory) || File.Exists(this.recoveryDirectory))
            throw new IOException("Playback needs a new recovery folder outside the script.");
    }
    void ValidateContext()
    {
        if(!ReferenceEquals(context,Global.OpenContext))
            throw new InvalidOperationException("The active document changed. Restart playback for the new document.");
        if(DiagnosticSessionRecorder.Current!=null) throw new InvalidOperationException("Stop recording before playback.");
        // The lease check only starts once the first step has saved the recovery model and taken
        // the lease.
        if(RecoveryModelPath!=null && !ReferenceEquals(Leases.GetOrCreateValue(context).Owner,this))
            throw new InvalidOperationException("Another script has run in this document. Start from scratch to resume this script safely.");
        if(Global.DynamicModeActive || context.GraphicObjContainer.EditObject!=null
            || context.GraphicObjContainer.GetChildrenRecursive<AbsGeometricObject>().Any(n=>n.HasAnimationPreview))
            throw new InvalidOperationException("Finish editing and stop animation before playing the script.");
    }

    public bool StepThrough(int commandNumber)
    {
        if(failed) throw new InvalidOperationException("Playback previously failed. Restart from the saved starting model before trying again.");
        // commandNumber is 1-based.
        if(commandNumber<=0||commandNumber>Commands.Count) throw new ArgumentOutOfRangeException(nameof(commandNumber));
        // A command already reached returns false, with no validation and no change.
        if(commandNumber<=CompletedCommand) return false;
        ValidateContext();
        var target=Commands[commandNumber-1].LastSequence;
        // If the next operation belongs to a later command, the target has nothing pending, so it
        // is marked complete without replaying anything.
        if(cursor>=operations.Count||operations[cursor].Sequence>target) { CompletedCommand=commandNumber; return false; }
        // Runs once, before the first operation touches the model. It also takes the lease and
        // resets the sketch and Sub-D replay state.
        if(RecoveryModelPath==null)
        {
            Directory.CreateDirectory(recoveryDirectory);
            RecoveryModelPath=Path.Combine(recoveryDirectory,"before-script.PwrSrf");
            new DocumentFileService().Save(RecoveryModelPath,context,
                new DocumentSaveOptions { ProductName = "Power Surfacing script recovery" });
            Result.RecoveryModelPath=RecoveryModelPath;
            Leases.GetOrCreateValue(context).Owner=this;
            DiagnosticSketchReplay.Reset(context);
            DiagnosticSubDReplay.Reset(context);
        }
        var operation=operations[cursor];
        try
        {
            clock.Start();
            Result.LastOperationSequence=operation.Sequence; Result.Status="Playing";
            context.IsContextModified=true;
            DiagnosticCurrentModelScript.RestoreActiveView(context,operation.Viewport,Result);
            // Operations that need a command adapter go through the caller's delegate; all others
            // are applied directly.
            if(DiagnosticSessionReplay.NeedsCommandAdapter(operation.Operation))
                commandReplay(context,operation);
            else
                DiagnosticSessionReplay.Apply(context,operation);
            DiagnosticCurrentModelScript.RestoreActiveView(context,operation.CompletedViewport,Result);
            cursor++; Result.OperationsReplayed++;
            // Marks every command whose last Sequence is below the next operation's Sequence as
            // complete, or all of them when no operations remain. With commands ending at 3 and 5
            // and the next operation at 6, both are counted.
            while(CompletedCommand<Commands.Count &&
                (cursor>=operations.Count || operations[cursor].Sequence>Commands[CompletedCommand].LastSequence))
                CompletedCommand++;
            Result.Status=CompletedCommand==Commands.Count?"AppliedToCurrentModel":"Paused";
            return true;
        }
        catch(Exception ex)
        {
            // Records the failure so later steps are refused, then rethrows the original
            // exception.
            failed=true; Result.Status="CurrentModelFailed"; Result.Detail=ex.ToString(); throw;
        }
        finally
        {
            clock.Stop(); Result.ElapsedSeconds=clock.Elapsed.TotalSeconds;
            // Progress goes to a temporary file that is then moved over result.json, so
            // result.json is only replaced by a fully written file.
            var progressPath=Path.Combine(recoveryDirectory,"result.next.json");
            try
            {
                DiagnosticSessionFiles.WriteNew(progressPath,Result);
                File.Move(progressPath,Path.Combine(recoveryDirectory,"result.json"),true);
            }
            catch(Exception ex)
            {
                // A failed progress write also stops playback. Throwing here replaces any
                // exception the operation itself raised.
                failed=true;
                Result.Status="CurrentModelFailed";
                Result.Detail="Could not save replay progress: "+ex;
                throw;
            }
        }
    }
}
