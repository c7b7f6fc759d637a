/*
 * Writes a viewport health line to a per-process log under local application data every two
 * seconds, starting one second after creation, from a thread-pool timer. Each line combines the
 * age of the last UI-thread snapshot, the count of completed draw calls and the latest pointer
 * input. After writing, each tick posts a background-priority UI callback that refreshes the
 * snapshot and the heartbeat, so a stalled UI thread shows up as a growing heartbeat age. The
 * static hooks reach the instance through current, which Start sets and Dispose clears.
 */
using System;
using System.IO;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.Cyborg3D
{
    /// <summary>
    /// Viewport diagnostics written to a log file from a timer thread.
    /// UI state snapshots are accessed only by posting to the UI thread.
    /// </summary>
    internal sealed class ViewportDiagnostics : IDisposable
    {
        /// <summary>
        /// Instance used by the static hooks, which do nothing while it is null.
        /// </summary>
        private static ViewportDiagnostics? current;
        private readonly Timer timer;
        private readonly string logPath;
        private long lastMoveTick;
        private long drawCalls;
        /// <summary>
        /// disposed, tickActive and uiUpdatePending are 0/1 flags changed with Interlocked or
        /// Volatile so the timer and UI threads see the same values.
        /// </summary>
        private int disposed;
        private int tickActive;
        private int uiUpdatePending;
        /// <summary>
        /// Starts at construction time, so until the first snapshot the age counts from creation.
        /// </summary>
        private long lastUiTick = System.Diagnostics.Stopwatch.GetTimestamp();
        private string lastInput = "none";
        private string uiState = "initializing";

        private ViewportDiagnostics(Window owner)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TeltaZo", "PowerSurfacingAvalonia", "Logs");
            logPath = Path.Combine(folder,
                $"viewport-state-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            // Closing the owner window disposes the diagnostics and stops the timer.
            owner.Closed += (_, _) => Dispose();
            timer = new Timer(Tick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
        }

        internal static void Start(Window owner)
        {
            current = new ViewportDiagnostics(owner);
        }

        /// <summary>
        /// Keeps only the latest event, as a formatted string. Movement is thinned to one every 250
        /// ms, so moves at 0, 100 and 300 ms record only those at 0 and 300. Other events are
        /// always recorded, and a click count is added only for presses.
        /// </summary>
        internal static void RecordPointer(Control host, PointerEventArgs args)
        {
            var current = ViewportDiagnostics.current;
            if (current == null) return;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            bool movement = args.RoutedEvent == InputElement.PointerMovedEvent;
            if (movement &&
                System.Diagnostics.Stopwatch.GetElapsedTime(current.lastMoveTick, now).TotalMilliseconds < 250)
            {
                return;
            }
            if (movement)
            {
                current.lastMoveTick = now;
            }
            var point = args.GetCurrentPoint(host);
            var properties = point.Properties;
            var clicks = args is PointerPressedEventArgs pressed ? $" clicks={pressed.ClickCount}" : "";
            Volatile.Write(ref current.lastInput,
                $"{DateTime.UtcNow:O} {args.RoutedEvent?.Name}{clicks} at={point.Position} " +
                $"L={properties.IsLeftButtonPressed} R={properties.IsRightButtonPressed} " +
                $"M={properties.IsMiddleButtonPressed} modifiers={args.KeyModifiers}");
        }

        internal static void DrawCallCompleted()
        {
            var current = ViewportDiagnostics.current;
            if (current != null) Interlocked.Increment(ref current.drawCalls);
        }

        /// <summary>
        /// Timer callbacks can overlap when a write is slow, so tickActive lets one run at a time
        /// and later ones skip.
        /// </summary>
        private void Tick(object? unused)
        {
            if (Volatile.Read(ref disposed) != 0 ||
                Interlocked.Exchange(ref tickActive, 1) != 0)
            {
                return;
            }
            try
            {
                double heartbeatAge = System.Diagnostics.Stopwatch
                    .GetElapsedTime(Volatile.Read(ref lastUiTick)).TotalSeconds;
                string line = $"{DateTime.UtcNow:O} uiHeartbeatAge={heartbeatAge:F1}s " +
                              $"drawCallsCompleted={Interlocked.Read(ref drawCalls)} " +
                              $"{Volatile.Read(ref uiState)} input=[{Volatile.Read(ref lastInput)}]";
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                // Past 4 MiB (4,194,304 bytes) the log is moved to a .previous file, replacing any
                // older one, and a new log begins.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 4L * 1024 * 1024)
                {
                    File.Move(logPath, logPath + ".previous", true);
                }
                File.AppendAllText(logPath, line + "\r\n");
                // At most one snapshot is queued at a time. If the UI thread never runs it, no
                // more are posted and the heartbeat age keeps rising.
                if (Interlocked.CompareExchange(ref uiUpdatePending, 1, 0) == 0)
                {
                    Dispatcher.UIThread.Post(CaptureUiState, DispatcherPriority.Background);
                }
            }
            catch (Exception)
            {
                // Diagnostics must never become a second fault on a damaged disk.
            }
            finally
            {
                Volatile.Write(ref tickActive, 0);
            }
        }

        /// <summary>
        /// Runs on the UI thread to read UI/input/resource state.
        /// </summary>
        private void CaptureUiState()
        {
            try
            {
                if (Volatile.Read(ref disposed) != 0) return;
                var content = GlobalUI.GraphicsDocking?.ViewportHost;
                var camera = Global.ActiveViewport?.Camera;
                // The heartbeat is stamped before the state string is built, so a snapshot that
                // throws still counts as the UI thread being alive.
                Volatile.Write(ref lastUiTick, System.Diagnostics.Stopwatch.GetTimestamp());
                Volatile.Write(ref uiState,
                    $"ready={content?.IsReady} visible={content?.IsVisible} enabled={content?.IsEffectivelyEnabled} " +
                    $"pointerDown={AvaloniaInputState.PointerPressed} captured={AvaloniaInputState.PointerCaptured} " +
                    $"uiDisabled={Global.CommandModeController.UIActionsTurnedOff} " +
                    $"repaintDisabled={GlobalCore.RepaintAllViewsDisabled} " +
                    $"insideRepaint={Global.InsideRepaintAllViews} " +
                    $"viewingButtonDown={Global.CommandModeController.ViewingCommandMouseIsDown} " +
                    $"cameraDragging={camera?.IsBeingDragged} " +
                    $"dynamicViewing={Global.DynamicViewingModeActive} " +
                    $"deviceLost={Graphics.Vulkan?.IsDeviceLost} " +
                    $"gpuBusy={Graphics.Vulkan?.IsFrameRecording}");
            }
            catch (Exception exception)
            {
                // A partial UI snapshot is still more useful than losing the file heartbeat.
                Volatile.Write(ref uiState, "snapshotError=" + exception.GetType().Name);
            }
            finally
            {
                // Cleared on every path, including the disposed early return and a failed
                // snapshot, so the next tick can queue another.
                Volatile.Write(ref uiUpdatePending, 0);
            }
        }

        /// <summary>
        /// The exchange makes repeat calls no-ops. current is cleared only if a later Start has not
        /// already replaced it.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            timer.Dispose();
            if (ReferenceEquals(current, this)) current = null;
        }
    }
}
