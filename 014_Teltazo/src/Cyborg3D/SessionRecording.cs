/*
 * Keeps a diagnostic script recording running for whichever document becomes the open context, and
 * keeps recording off around script playback. Enable subscribes to settings and open-context
 * events and runs DocumentChanged once. DocumentChanged completes the previous document, stops the
 * automatic recorder and queues a background UI-thread post that rechecks every condition before
 * calling DiagnosticSessionRecorder.Start. The static fields lastDocument, blockedDocument and
 * freshStartDocument link these handlers. Playback code wraps model opening in the scope returned
 * by OpeningPlaybackModel, so a document opened inside that scope is blocked.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.Cyborg3D {
    /// <summary>
    /// Starts automatic script recording for each document the shell opens,
    /// according to the user-selected recording mode.
    /// Script playback suppresses recording of the replayed document.
    /// </summary>
    internal static class SessionRecording {
        /// <summary>
        /// Guards Enable against subscribing twice, and makes posts that are already queued do
        /// nothing after Disable.
        /// </summary>
        private static bool enabled;
        /// <summary>
        /// Number of PlaybackScope instances not yet disposed; while it is above zero, each newly
        /// opened document becomes the blocked one.
        /// </summary>
        private static int playbackDepth;
        private static PlatformContext lastDocument;
        /// <summary>
        /// Document whose queued recording is refused. StopForPlayback replaces it, and so does a
        /// document change during playback; only Disable clears it.
        /// </summary>
        private static PlatformContext blockedDocument;
        private static DiagnosticSessionRecorder automaticRecording;
        private static DiagnosticRecordingMode lastRecordingMode;
        /// <summary>
        /// The last argument to Start is false only for this document, and it is cleared after any
        /// start. It matters only when the mode leaves FreshStart, because queued posts return
        /// early while FreshStart is active.
        /// </summary>
        private static PlatformContext freshStartDocument;
        internal static DiagnosticRecordingMode RecordingMode => Global.PlatformSettings.ScriptRecordingMode;
        internal static string Error { get; private set; }
        internal static string DirectoryRoot { get; set; } = SessionDiagnosticsWindow.DefaultScriptRoot;

        internal static void Enable() {
            if (enabled)
                return;
            enabled = true;
            // Stored so that RecordingOptionsChanged can tell when the mode is leaving FreshStart.
            lastRecordingMode = RecordingMode;
            PlatformSettings.RecordingOptionsChanged += RecordingOptionsChanged;
            Global.OpenContextChanged += DocumentChanged;
            // Handles the document that is already open when Enable is called.
            DocumentChanged();
        }

        private static void DocumentChanged() {
            PlatformContext current = Global.OpenContext;
            // Repeated notifications for the same context return here, so an active recording is
            // not restarted.
            if (current == lastDocument)
                return;
            if (lastDocument != null)
                DiagnosticSessionRecorder.CompleteDocument(lastDocument);
            automaticRecording?.Stop();
            automaticRecording = null;
            lastDocument = current;
            if (playbackDepth > 0)
                blockedDocument = current;
            if (RecordingMode == DiagnosticRecordingMode.FreshStart)
                freshStartDocument = current;
            QueueRecording(current);
        }

        private static void RecordingOptionsChanged() {
            DiagnosticRecordingMode previous = lastRecordingMode;
            lastRecordingMode = RecordingMode;
            // No recording is queued on entering FreshStart, because the post would return early
            // anyway. Leaving FreshStart queues one for the open document.
            if (RecordingMode == DiagnosticRecordingMode.FreshStart) {
                freshStartDocument = Global.OpenContext;
                automaticRecording = null;
            }
            else if (previous == DiagnosticRecordingMode.FreshStart)
                QueueRecording(Global.OpenContext);
        }

        private static void QueueRecording(PlatformContext document) {
            // Runs later at Background priority, so every condition is checked again when it runs.
            // The document, mode or enabled state may have changed since the post was queued, and
            // an existing Current recorder also skips the start.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                if (!enabled || RecordingMode == DiagnosticRecordingMode.FreshStart ||
                    document == null || document.IsDisposed || document != Global.OpenContext ||
                    document == blockedDocument || DiagnosticSessionRecorder.Current != null)
                    return;
                try {
                    DateTime now = DateTime.Now;
                    string directory;
                    // Finds an unused name: if Script_…_12-00-00-000 exists as a directory or a
                    // file, the loop tries …-001, then …-002, and so on.
                    do {
                        directory = SessionDiagnosticsWindow.RecordingDirectory(DirectoryRoot,
                            "Script_" + now.ToString("yyyy-MM-dd_HH-mm-ss-fff",
                                System.Globalization.CultureInfo.InvariantCulture));
                        now = now.AddMilliseconds(1);
                    }
                    while (System.IO.Directory.Exists(directory) || System.IO.File.Exists(directory));
                    automaticRecording = DiagnosticSessionRecorder.Start(
                        document, directory, RecordingMode, document != freshStartDocument);
                    // The fresh-start marker is used only once.
                    freshStartDocument = null;
                    Error = null;
                }
                catch (Exception exception) {
                    // Error keeps the failure until a later start succeeds and sets it back to
                    // null.
                    Error = "Automatic script recording could not start: " + exception.Message;
                    GlobalCore.UICallback.DisplayError(Error);
                }
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        internal static void StopForPlayback() {
            // Blocking comes first, so a recording queued for this document returns early instead
            // of starting again after the stops.
            blockedDocument = Global.OpenContext;
            DiagnosticSessionRecorder.Current?.Stop();
            automaticRecording?.Stop();
        }

        /// <summary>
        /// Dispose the returned scope once the playback model is open, so that later documents can
        /// be recorded again.
        /// </summary>
        internal static IDisposable OpeningPlaybackModel() {
            StopForPlayback();
            return new PlaybackScope();
        }

        private sealed class PlaybackScope : IDisposable {
            /// <summary>
            /// Makes Dispose safe to call twice, so playbackDepth is decremented only once per
            /// scope.
            /// </summary>
            private bool disposed;
            internal PlaybackScope() => playbackDepth++;
            public void Dispose() {
                if (!disposed) {
                    disposed = true;
                    playbackDepth--;
                }
            }
        }

        internal static void Disable() {
            // Cleared first so that posts already queued return without starting a recorder.
            enabled = false;
            Global.OpenContextChanged -= DocumentChanged;
            PlatformSettings.RecordingOptionsChanged -= RecordingOptionsChanged;
            DiagnosticSessionRecorder.Current?.Stop();
            automaticRecording?.Stop();
            automaticRecording = null;
            freshStartDocument = null;
            blockedDocument = null;
            lastDocument = null;
        }
    }
} // namespace Teltazo.Cyborg3D
