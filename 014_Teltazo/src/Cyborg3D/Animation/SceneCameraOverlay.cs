/*
 * Lets the user pick, select, double-click to edit and drag scene cameras directly in the active
 * viewport while the selection command mode is active. Every live overlay registers in one static
 * list, and the static pointer handlers route the host's pointer events through that list.
 * PointerDown picks a camera and records a pending press, PointerMove either hover-highlights a
 * camera or turns the press into a drag once the pointer has moved far enough, and PointerUp or
 * CaptureLost clear the press. An overlay responds only while its library's container is
 * undisposed, is a child of the open context and the enabled callback returns true.
 */
using Teltazo.Cyborg3D.Animation;
using Teltazo.Cyborg3D;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.Cyborg3D.Animation
{
    internal sealed class SceneCameraOverlay : IDisposable
    {
        /// <summary>
        /// Shared by all overlays; the static handlers walk it in registration order, so the first
        /// overlay that picks or owns a camera wins.
        /// </summary>
        private static readonly List<SceneCameraOverlay> instances = [];
        private readonly SceneCameraLibrary library;
        private readonly Func<bool> enabled;
        private readonly Action<SceneCamera> select, edit;
        /// <summary>
        /// Pending single-click press; cleared on pointer up, capture loss, release without
        /// dragging, disposal, or when Drag takes it over.
        /// </summary>
        private PointerPressedEventArgs? press;
        private Avalonia.Point start;
        private SceneCamera? pressedCamera;
        /// <summary>
        /// True while SceneCameraDrag.Start is awaited, so this overlay keeps owning pointer moves
        /// and ups during the drag.
        /// </summary>
        private bool dragging;

        internal SceneCameraOverlay(SceneCameraLibrary library, Func<bool> enabled, Action<SceneCamera> select, Action<SceneCamera> edit)
        {
            this.library = library;
            this.enabled = enabled;
            this.select = select;
            this.edit = edit;
            instances.Add(this);
            // Dispose removes this handler again, so a disposed overlay stops repainting.
            library.Changed += Repaint;
        }

        private static void Repaint() => Global.RepaintAllViews();
        private bool Current => !library.Container.IsDisposed &&
            ReferenceEquals(library.Container.Parent, Global.OpenContext) && enabled();

        /// <summary>
        /// Returns the nearest visible camera whose screen distance is below the tolerance, or null
        /// when the overlay is inactive, the view has no camera or the container is hidden.
        /// </summary>
        internal SceneCamera? Pick(Viewport? view, Avalonia.Point screen, double tolerance = 7)
        {
            if (!Current || view?.Camera == null || !library.Container.IsNodeVisible) return null;
            SceneCamera? result = null;
            double best = tolerance;
            var selected = library.Selected;
            foreach (var camera in library.Container.Cameras)
            {
                if (camera.IsDisposed || !camera.IsNodeVisible) continue;
                double distance = camera.CameraObject.ScreenDistance(
                    view, screen.X, screen.Y);
                // Strict less-than lets an earlier camera keep a tie, except that the selected
                // camera also wins ties; with two cameras both at distance 3 and the second
                // selected, the second is returned.
                if (distance < best || distance <= best && ReferenceEquals(camera, selected))
                {
                    best = distance;
                    result = camera;
                }
            }
            return result;
        }

        internal static bool PointerDown(Avalonia.Controls.Control host,
            PointerPressedEventArgs e)
        {
            // Only plain left clicks in selection mode are taken; anything else returns false and
            // is left to the host.
            if (e.KeyModifiers != KeyModifiers.None ||
                !e.GetCurrentPoint(host).Properties.IsLeftButtonPressed ||
                Global.CommandModeController?.CurrentCommandMode
                    is not VPGATopLevelSelectionCmdMode) return false;
            var mouse = new IwMouseData(host, e);
            // Iterates a copy, so the list can change inside the select or edit callbacks without
            // breaking the loop.
            foreach (var overlay in instances.ToArray())
            {
                var camera = overlay.Pick(Global.ActiveViewport, new
                    Avalonia.Point(mouse.X, mouse.Y));
                if (camera == null) continue;
                overlay.select(camera);
                e.Handled = true;
                // A double click opens the editor with no pending press; a single click records
                // the press and captures the pointer so later moves reach the host.
                if (e.ClickCount == 2) overlay.edit(camera);
                else
                {
                    overlay.press = e;
                    overlay.start = e.GetPosition(host);
                    overlay.pressedCamera = camera;
                    e.Pointer.Capture(host);
                }
                return true;
            }
            return false;
        }

        internal static bool PointerMove(Avalonia.Controls.Control host,
            PointerEventArgs e)
        {
            // An overlay with a pending press or a running drag owns every move until it is
            // cleared.
            var overlay = instances.FirstOrDefault(
                o => o.press != null || o.dragging);
            if (overlay == null)
            {
                var props = e.GetCurrentPoint(host).Properties;
                // Hover highlighting happens only with no buttons or modifiers held in selection
                // mode.
                if (e.KeyModifiers == KeyModifiers.None &&
                    !props.IsLeftButtonPressed && !props.IsMiddleButtonPressed &&
                    !props.IsRightButtonPressed &&
                    Global.CommandModeController?.CurrentCommandMode
                        is VPGATopLevelSelectionCmdMode)
                {
                    var mouse = new IwMouseData(host, e);
                    var item = instances.Select(o => o.Pick(Global.ActiveViewport,
                        new Avalonia.Point(mouse.X, mouse.Y))).FirstOrDefault(c => c != null);
                    if (item != null)
                    {
                        // The hit is replaced and views repainted only when the camera under the
                        // mouse changes, not on every move.
                        if (!ReferenceEquals(Global.ObjectUnderMouse, item.CameraObject))
                        {
                            Global.HitUnderMouse = new SelectionHit
                            {
                                hitNode = item.CameraObject,
                                hitSubObject = null!,
                                instanceUsed = -1
                            };
                            Global.RepaintAllViews();
                        }
                        e.Handled = true;
                        return true;
                    }
                }
                // Leaving all cameras clears a camera highlight left by an earlier hover.
                if (Global.ObjectUnderMouse is VPGACameraObject)
                {
                    Global.HitUnderMouse = null;
                    Global.RepaintAllViews();
                }
                return false;
            }
            // The button was released without a drag starting, so the stale press is dropped.
            if (!overlay.dragging &&
                !e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
            {
                overlay.press = null;
                overlay.pressedCamera = null;
                return false;
            }
            // The drag starts once SceneCameraDrag.Distance from the press point reaches 5;
            // smaller moves are still consumed below.
            if (overlay.press != null && e.GetCurrentPoint(host).Properties.IsLeftButtonPressed &&
                SceneCameraDrag.Distance(
                    e.GetPosition(host), overlay.start) >= 5)
            {
                overlay.Drag();
            }
            e.Handled = true;
            return true;
        }

        internal static void CaptureLost(Avalonia.Input.IPointer pointer)
        {
            foreach (var overlay in instances.Where(
                o => o.press?.Pointer == pointer))
            {
                overlay.press = null;
                overlay.pressedCamera = null;
            }
        }

        /// <summary>
        /// Moves the press into locals and clears the fields before awaiting, so further moves
        /// cannot start a second drag; the finally block always ends ownership.
        /// </summary>
        private async void Drag()
        {
            var press = this.press;
            var camera = pressedCamera;
            this.press = null;
            pressedCamera = null;
            dragging = true;
            AvaloniaInputState.PointerPressed = false;
            AvaloniaInputState.PointerCaptured = false;
            try
            {
                // Rechecked because the overlay or camera may have changed since the press.
                if (Current && camera != null && camera.IsNodeVisible)
                    await SceneCameraDrag.Start(press!, camera);
            }
            finally { dragging = false; }
        }

        /// <summary>
        /// Releases capture but leaves dragging as is; a running drag keeps ownership until Start
        /// completes.
        /// </summary>
        internal static bool PointerUp(PointerReleasedEventArgs e)
        {
            var overlay = instances.FirstOrDefault(
                o => o.press != null || o.dragging);
            if (overlay == null) return false;
            overlay.press = null;
            overlay.pressedCamera = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            return true;
        }

        public void Dispose()
        {
            // Releases any capture taken for a pending press before unregistering.
            press?.Pointer.Capture(null);
            press = null;
            instances.Remove(this);
            library.Changed -= Repaint;
            Repaint();
        }
    }
}
