/*
 * Stands in for the desktop UI while a diagnostic replay runs with no user present. Temporary
 * files go to a private folder, and view refresh, repaint and selection callbacks do nothing.
 * Setting the editing object writes straight to the open context's container. Every question,
 * message or error becomes an InvalidOperationException that ends the replay. Background jobs run
 * synchronously: the caller blocks until the worker completes, and the worker's failure or
 * cancellation is rethrown.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.Cyborg3D;

internal sealed class DiagnosticReplayCallbacks(string? temporaryDirectory = null) : WPFUICallbackClass
{
    /// <summary>
    /// With no directory given, each instance gets its own folder under the system temp path, named
    /// with a GUID in "N" form (32 hex digits, no hyphens). GetFullPath turns a relative argument
    /// into an absolute path.
    /// </summary>
    private readonly string temporaryDirectory = Path.GetFullPath(temporaryDirectory ?? Path.Combine(
        Path.GetTempPath(),
        "PowerSurfacingReplay-" + Guid.NewGuid().ToString("N")));

    public override string GetTemporaryFilePath()
    {
        // The folder is created on demand, on the first request. CreateDirectory does nothing if
        // the folder already exists.
        Directory.CreateDirectory(temporaryDirectory);
        // The trailing separator lets callers append a file name directly.
        return temporaryDirectory + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// None of these window or view callbacks has anything to update during replay.
    /// </summary>
    public override void FocusKeyboardOnRibbonWindow() { }

    public override void UpdateSubObjectSelectionWindowStatus() { }

    public override void RefreshObjectViewer() { }

    public override void RefreshObjectViewerSelections() { }

    public override void SetPropertyGridObject(object value) { }

    public override void UpdateCommandSelectionListColoring(object value) { }

    public override void RepaintMainWindow() { }

    public override void OnRepaintAllViews() { }

    public override void AutobackSaveIfNeeded() { }

    public override void SetEditingObject(object value, bool skipModeChange = false)
    {
        // A value that is not an AbsGeometricObject becomes null and clears the edit object.
        // skipModeChange is ignored.
        Global.OpenContext.GraphicObjContainer.EditObject =
            value as AbsGeometricObject;
    }

    public override bool DisplayQuestionMessage(string header, string message)
    {
        // No one can answer, so the replay stops instead of choosing an answer.
        throw new InvalidOperationException("Replay requires a decision: " + header + " " + message);
    }

    public override void DisplayMessage(string header, string message)
    {
        throw new InvalidOperationException("Replay message: " + header + " " + message);
    }

    public override void DisplayError(string message) => throw new InvalidOperationException(message);

    public override void RunJobWithProgress(
        System.ComponentModel.BackgroundWorker worker,
        object userData,
        string progressTitle,
        bool hideProgressBar = false)
    {
        // RunContinuationsAsynchronously stops TrySetResult from running waiting continuations
        // inline on the thread that raises completion.
        TaskCompletionSource<System.ComponentModel.RunWorkerCompletedEventArgs> completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        System.ComponentModel.RunWorkerCompletedEventHandler handler = (_, result) =>
            completion.TrySetResult(result);
        SynchronizationContext? previous = SynchronizationContext.Current;

        worker.WorkerReportsProgress = true;
        worker.WorkerSupportsCancellation = true;
        worker.RunWorkerCompleted += handler;
        try
        {
            // BackgroundWorker captures the current SynchronizationContext when RunWorkerAsync is
            // called. Under a UI context, RunWorkerCompleted would be posted back to this thread,
            // which is blocked on GetResult below, and the call would deadlock. With no context,
            // completion is raised on a pool thread.
            SynchronizationContext.SetSynchronizationContext(null);
            worker.RunWorkerAsync(userData);
            System.ComponentModel.RunWorkerCompletedEventArgs result = completion.Task.GetAwaiter().GetResult();
            if (result.Error is not null)
            {
                // Rethrows the worker's exception with its original stack trace.
                ExceptionDispatchInfo.Capture(result.Error).Throw();
            }
            if (result.Cancelled)
            {
                throw new OperationCanceledException(progressTitle);
            }
        }
        finally
        {
            // Restoring the context and unhooking the handler keeps a reused worker from
            // signalling a stale completion source.
            SynchronizationContext.SetSynchronizationContext(previous);
            worker.RunWorkerCompleted -= handler;
        }
    }
}
