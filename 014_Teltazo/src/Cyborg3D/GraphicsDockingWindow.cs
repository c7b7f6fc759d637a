/*
 * Hosts a 3D viewport in a document window and routes its pointer, wheel, key and drag-drop input.
 * Each pointer handler refreshes the shared input state through UpdatePointer. It then offers the
 * event to the animation path overlay and then the scene camera overlay, and passes it to the
 * global command mode controller only if neither consumes it and the viewport is ready. A drop
 * accepts either a dragged material, applied at the drop point in device pixels, or a supported
 * environment file.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.Cyborg3D.Animation;


namespace Teltazo.Cyborg3D
{
    public partial class GraphicsDockingWindow : ActiproSoftware.UI.Avalonia.Controls.Docking.DocumentWindow
    {
        /// <summary>
        /// Reuses the base DocumentWindow style key so this subclass picks up the base theme's
        /// styles instead of needing its own.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(ActiproSoftware.UI.Avalonia.Controls.Docking.DocumentWindow);

        public DockableToolBarHost CustomToolBarHost => customToolBarHost;

        /// <summary>
        /// Returns the first dropped file that has a local path and is a supported environment
        /// file, or null if there are no files or none qualifies.
        /// </summary>
        private static string? EnvironmentFile(IDataTransfer data)
            => data.TryGetFiles()?.Select(f => f.TryGetLocalPath())
                .FirstOrDefault(f => f is not null && AvaloniaUI.WpfHDRISettingsWindow.IsSupportedEnvironmentFile(f));

        private void DragOverViewport(object? sender, DragEventArgs e)
        {
            // Copy signals an acceptable payload and None refuses it, so the drag cursor reflects
            // whether a drop would be handled.
            e.DragEffects = AvaloniaUI.MaterialViewer.TryGetDraggedMaterialIdentifier(e.DataTransfer, out _) ||
                EnvironmentFile(e.DataTransfer) is not null
                ? DragDropEffects.Copy :
                DragDropEffects.None;
        }

        private void DropOnViewport(object? sender, DragEventArgs e)
        {
            bool assigned;
            // A material identifier takes precedence, so if both payloads are present the
            // environment file is never tried.
            if (AvaloniaUI.MaterialViewer.TryGetDraggedMaterialIdentifier(e.DataTransfer, out var identifier))
            {
                var position = e.GetPosition(ViewportHost);
                // Converts the drop position to device pixels, falling back to a scale of 1.0
                // without a top level. For example, X = 100.4 at scaling 1.5 gives 150.6, which
                // rounds to 151.
                var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
                assigned = AvaloniaUI.MaterialViewer.TryAssignDroppedMaterial(
                    identifier,
                    (int)Math.Round(position.X * scale),
                    (int)Math.Round(position.Y * scale));
            }
            else
            {
                var hdrFile = EnvironmentFile(e.DataTransfer);
                assigned = hdrFile is not null &&
                    AvaloniaUI.WpfHDRISettingsWindow.TryApplyEnvironmentFile(hdrFile);
            }
            e.DragEffects = assigned ? DragDropEffects.Copy : DragDropEffects.None;
            // The event is marked handled only on success, so a failed drop keeps bubbling to
            // ancestors.
            e.Handled = assigned;
        }

        public IwVector2d GetViewportSize()
        {
            return new IwVector2d(ViewportHost.PixelWidth, ViewportHost.PixelHeight);
        }

        public void MinimizedApplication()
        {
            ViewportHost.IsVisible = false;
        }

        public void MaximizedApplication()
        {
            ViewportHost.IsVisible = true;
            // Queues a repaint so the viewport draws again once it is visible.
            ViewportHost.QueueRepaint();
        }

        /// <summary>
        /// Records diagnostics, updates the shared input state and screen position, and remembers
        /// the active pointer for later capture and release.
        /// </summary>
        private void UpdatePointer(PointerEventArgs e)
        {
            ViewportDiagnostics.RecordPointer(ViewportHost, e);
            AvaloniaInputState.Update(e);
            var screen = ViewportHost.PointToScreen(e.GetPosition(ViewportHost));
            AvaloniaInputState.ScreenPosition = new Point(screen.X, screen.Y);
            ViewportHost.ActivePointer = e.Pointer;
        }

        private void PointerDown(object? sender, PointerPressedEventArgs e)
        {
            // Dismisses the popup before the readiness check, so it closes even when the viewport
            // is not ready.
            AvaloniaUI.ViewportEffectsPopup.DismissFromViewport(e);
            if (!ViewportHost.IsReady)
            {
                return;
            }

            UpdatePointer(e);
            // Focus lets the KeyDown and KeyUp handlers on ViewportHost receive keys.
            ViewportHost.Focus();
            AvaloniaInputState.PointerPressed = true;
            // Short-circuits, so the camera overlay never sees a press the path overlay consumed.
            if (AnimationPathOverlay.PointerDown(ViewportHost, e) ||
                SceneCameraOverlay.PointerDown(ViewportHost, e))
            {
                return;
            }

            AvaloniaUI.ViewportMouseInput.DispatchPress(ViewportHost, e,
                Global.CommandModeController.MouseDownCMC,
                Global.CommandModeController.MouseDoubleClickCMC);
        }

        private void PointerUp(object? sender, PointerReleasedEventArgs e)
        {
            // Unlike a press, a release updates the pointer state even when the viewport is not
            // ready.
            UpdatePointer(e);
            AvaloniaInputState.PointerPressed = false;
            if (!AnimationPathOverlay.PointerUp(ViewportHost, e) &&
                !SceneCameraOverlay.PointerUp(e) &&
                ViewportHost.IsReady)
            {
                Global.CommandModeController.MouseUpCMC(ViewportHost, new IwMouseData(ViewportHost, e));
            }
            // The release and command requery run whether or not an overlay consumed the event.
            ViewportHost.ReleasePointer();
            CommandManager.InvalidateRequerySuggested();
            if (ViewportHost.IsReady)
            {
                // Re-runs the path overlay's move logic at the release point to refresh its hover,
                // and ignores its result.
                AnimationPathOverlay.PointerMove(ViewportHost, e);
            }
        }

        private void PointerMove(object? sender, PointerEventArgs e)
        {
            UpdatePointer(e);
            if (!ViewportHost.IsReady)
            {
                return;
            }

            if (!AnimationPathOverlay.PointerMove(ViewportHost, e) &&
                !SceneCameraOverlay.PointerMove(ViewportHost, e))
            {
                Global.CommandModeController.MouseMoveCMC(ViewportHost, new IwMouseData(ViewportHost, e));
            }
        }

        private void PointerWheel(object? sender, PointerWheelEventArgs e)
        {
            UpdatePointer(e);
            // A wheel event always clears path hover, even when the viewport is not ready.
            AnimationPathOverlay.ClearHover();
            if (ViewportHost.IsReady)
            {
                Global.CommandModeController.MouseWheelCMC(ViewportHost, new IwMouseData(ViewportHost, e));
            }
        }

        public GraphicsDockingWindow()
        {
            InitializeComponent();
            ViewportFrameHost.RestoreSettings();
            BorderThickness = new Avalonia.Thickness(0);
            ViewportHost.PointerPressed += PointerDown;
            ViewportHost.PointerReleased += PointerUp;
            ViewportHost.PointerMoved += PointerMove;
            ViewportHost.PointerWheelChanged += PointerWheel;
            ViewportHost.PointerExited += (s, e) =>
            {
                var bounds = ViewportHost.Bounds;
                // Bounds is in parent coordinates, so it is rebuilt at the origin to match
                // positions relative to ViewportHost. Hover is cleared only if the pointer is
                // really outside.
                bounds = new Rect(bounds.Size);
                if (!bounds.Contains(e.GetPosition(ViewportHost)))
                    AnimationPathOverlay.ClearHover();
            };
            ViewportHost.PointerCaptureLost += (s, e) =>
            {
                // Only an existing controller is told to cancel. The pressed and captured flags
                // are reset so the shared state does not report a press that ended elsewhere.
                Global.OpenContext?.ExistingCommandModeController?.CancelPointerNavigation();
                SceneCameraOverlay.CaptureLost(e.Pointer);
                AnimationPathOverlay.CaptureLost(e.Pointer);
                AnimationPathOverlay.ClearHover();
                AvaloniaInputState.PointerCaptured = false;
                AvaloniaInputState.PointerPressed = false;
            };
            ViewportHost.KeyDown += (s, e) =>
            {
                AvaloniaInputState.Update(e, true);
                // The keyframe controller gets the first chance at key presses, while key releases
                // always reach the command controller.
                if (!AnimationKeyframeController.KeyDown(e))
                    Global.CommandModeController.KeyDownCMC(s, e);
            };
            ViewportHost.KeyUp += (s, e) =>
            {
                AvaloniaInputState.Update(e, false);
                Global.CommandModeController.KeyUpCMC(s, e);
            };
            // Drag events are raised on ViewportHost only while drop is allowed.
            DragDrop.SetAllowDrop(ViewportHost, true);
            // Direct plus Bubble handles drags raised on ViewportHost itself and those bubbling up
            // from its children.
            ViewportHost.AddHandler(
                DragDrop.DragOverEvent,
                DragOverViewport,
                Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            ViewportHost.AddHandler(
                DragDrop.DropEvent,
                DropOnViewport,
                Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        }
    }
}
