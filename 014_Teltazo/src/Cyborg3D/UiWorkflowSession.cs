/*
 * Records a UI workflow into a new folder. The constructor saves the open model and its viewport
 * state as starting files and stores their SHA-256 hashes on the recorder's workflow. It then
 * listens for the main window closing or the active document changing. Either event, an explicit
 * call or Dispose ends recording through Stop, which runs its body only once. Stop captures the
 * expected final viewport only after a clean stop, saves the workflow and leaves a summary in
 * Status.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Avalonia.Controls;
using Teltazo.AvaloniaUI.Diagnostics;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.Cyborg3D
{
    /// <summary>
    /// Recorder tied to the main window whose controls and model are recorded.
    /// Recording stops when that window closes or the active document changes.
    /// </summary>
    internal sealed class UiWorkflowSession : IDisposable
    {
        private readonly Window owner;
        private readonly PlatformContext document;
        internal UiWorkflowRecorder Recorder { get; }

        internal string DirectoryPath { get; }
        internal bool IsRecording { get; private set; }
        internal string Status { get; private set; }

        /// <summary>
        /// owner and document must not be null, and directory must name a path that exists neither
        /// as a file nor as a folder, so no earlier recording is overwritten. If setup fails,
        /// recording-error.json with the message is written into the new folder before the
        /// exception propagates.
        /// </summary>
        internal UiWorkflowSession(Window owner, Window controls, PlatformContext document, string directory)
        {
            this.owner = owner ?? throw new InvalidOperationException(
                "Open Script Creation from the main Power Surfacing window.");
            this.document = document ?? throw new InvalidOperationException("Open a model before recording UI input.");
            DirectoryPath = Path.GetFullPath(directory);
            if (Directory.Exists(DirectoryPath) || File.Exists(DirectoryPath))
            {
                throw new IOException("Choose a new UI recording folder.");
            }
            Directory.CreateDirectory(DirectoryPath);
            try
            {
                string startModel = Path.Combine(DirectoryPath, "start.PwrSrf");
                new DocumentFileService().Save(startModel, document,
                    new DocumentSaveOptions { ProductName = "Power Surfacing UI workflow" });
                string startViewport = Path.Combine(DirectoryPath, "start-viewport.json");
                UiWorkflow.WriteNew(startViewport, DiagnosticViewportState.Capture(document));
                Recorder = new UiWorkflowRecorder(owner, DirectoryPath, controls);
                // The hashes come from the files just written, so a replay can check that it
                // starts from the same bytes.
                Recorder.Workflow.StartingModelSha256 = Hash(startModel);
                Recorder.Workflow.StartingViewportSha256 = Hash(startViewport);
                IsRecording = true;
                // Handlers are attached only after every step that can fail, so a failed
                // constructor leaves no subscriptions behind.
                owner.Closing += OwnerClosing;
                Global.OpenContextChanged += DocumentChanged;
                Status = "UI recording active. Typed text is recorded; password and clipboard input are excluded.";
            }
            catch (Exception exception)
            {
                Recorder?.Dispose();
                UiWorkflow.WriteNew(Path.Combine(DirectoryPath, "recording-error.json"), new
                {
                    Status = "Incomplete",
                    Error = exception.Message
                });
                throw;
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the file's bytes as uppercase hex.
        /// </summary>
        private static string Hash(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }

        private void OwnerClosing(object? sender, WindowClosingEventArgs e)
        {
            Stop("Main window closed before UI recording was stopped.");
        }

        /// <summary>
        /// The event may fire while this document is still the active one; only a different open
        /// document ends recording.
        /// </summary>
        private void DocumentChanged()
        {
            if (!ReferenceEquals(Global.OpenContext, document))
                Stop("The active document changed; split workflows at document boundaries.");
        }

        /// <summary>
        /// Only the first call does any work. IsRecording is cleared and both handlers are detached
        /// before the recorder stops, so a close or document event during saving cannot re-enter. A
        /// null problem means a normal stop.
        /// </summary>
        internal void Stop(string? problem = null)
        {
            if (!IsRecording) return;
            IsRecording = false;
            owner.Closing -= OwnerClosing;
            Global.OpenContextChanged -= DocumentChanged;
            Recorder.Stop(problem);
            try
            {
                // The expected viewport is written only on a clean stop while the recorded
                // document is undisposed and still active. Otherwise the workflow is marked
                // incomplete and keeps any problem the recorder already set.
                if (problem == null && !document.IsDisposed && ReferenceEquals(Global.OpenContext, document))
                {
                    UiWorkflow.WriteNew(Path.Combine(DirectoryPath, "expected-viewport.json"),
                        DiagnosticViewportState.Capture(document));
                }
                else
                {
                    Recorder.Workflow.Completed = false;
                    Recorder.Workflow.Problem ??= "Final model was unavailable.";
                }
            }
            catch (Exception exception)
            {
                Recorder.Workflow.Completed = false;
                Recorder.Workflow.Problem = "Final viewport capture failed: " + exception.Message;
            }
            try
            {
                // For a non-replayable result, Status gives the workflow's problem first, then the
                // first step's problem, then "No input events".
                Recorder.Save();
                Status = Recorder.Workflow.Replayable
                    ? "UI workflow saved: " + Recorder.Workflow.Steps.Count +
                      " input events. Geometry was not captured or checked; model comparison requires an explicit regression test."
                    : "UI recording saved but not replayable: " + (Recorder.Workflow.Problem
                        ?? Recorder.Workflow.Steps.FirstOrDefault(s => s.Problem != null)?.Problem
                        ?? "No input events.");
            }
            catch (Exception exception)
            {
                Status = "UI recording could not finish: " + exception.Message;
            }
        }

        /// <summary>
        /// If Stop already ran, this problem text is ignored and only the recorder is disposed.
        /// </summary>
        public void Dispose()
        {
            Stop("Script Creation closed before Stop UI workflow.");
            Recorder.Dispose();
        }
    }
}
