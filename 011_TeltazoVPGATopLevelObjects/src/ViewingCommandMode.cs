using System;
using Avalonia.Input;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// A top level viewing mode
    /// </summary>
    public class ViewingCommandMode : AbstractTopLevelCommandMode
    {
        // mouse information
        public bool CtrlIsDown = false;
        /// <summary>
        /// Modifier flags are read from the physical key state on each key event, not from the
        /// event arguments.
        /// </summary>
        public bool AltIsDown = false;
        public bool ShiftIsDown = false;


        bool MouseHasMoved = false;
        bool LeftMouseWentDown = false;
        bool RightMouseWentDown = false;
        bool MiddleMouseWentDown = false;


        // new cursor, or the wrong dimension assert fails
        static Cursor cursor1;
        static Cursor cursor2;
        static Cursor cursor3;


        public ViewingCommandMode() : base(null)
        {
        }

        /// <summary>
        /// Render the commands help text
        /// </summary>
        /// <param name="viewport"></param>
        public override void Render(Viewport viewport)
        {
            // the help text is only drawn in the active viewport
            if (viewport == Global.ActiveViewport)
            {
                // The help text is drawn only in the active viewport, so it does not appear in
                // every view.
                Viewport.DrawHelpStringsOnScreen(new string[] {
                    "  Viewing Command Mode:",
                    "",
                    "Orbit: Right Click and Hold",
                    "Pan: Left Click and Hold",
                    "Zoom In/Out: Mouse Wheel",
                    "Center: Right Click On Object",
                    "",
                    "Exit Viewing: Space",
                    "Save View: Ctrl + (1-9)",
                    "Load View (0-9)",
                    "Iso View: Home Key"
                },
                5, 5, Global.PlatformSettings.TextColor);
            }

            // render the active virtual trackball
            if (CommandModeController.InTemporaryViewingMode == false)
            {
                Global.ActiveViewport.Camera.DrawArcballGeometry();
            }
        }

        /// <summary>
        /// This is a terminal command that wouldnt store to graph, but the dynamic view mode shortcut uses compound mode, so 
        /// we would prefer this command to work in compound mode--not be terminal
        /// </summary>
        public override bool IsTerminalCommand()
        {
            // Always returns true, even though the summary prefers the command not to be terminal.
            return true;
        }
        /// <summary>
        /// Set to back view
        /// </summary>
        public void BackViewCommand()
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Back);
        }

        /// <summary>
        /// Set to left view
        /// </summary>
        public void LeftViewCommand()
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Left);
        }

        /// <summary>
        /// Set to bottom view
        /// </summary>
        public void BottomViewCommand()
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Bottom);
        }

        /// <summary>
        /// On entering this mode
        /// </summary>
        public override void BeginMode()
        {

            Global.DynamicViewingModeActive = true;
            // set the cursor for when the mouse is down
            if (cursor1 == null)
            {
                cursor1 = Cursors.Hand;
                cursor2 = Cursors.SizeAll;
                cursor3 = Cursors.SizeNS;
            }
        }

        /// <summary>
        /// on leaving the mode
        /// </summary>
        /// <param name="cancelCommand"></param>
        public override void EndMode(bool cancelCommand = false)
        {
            Global.DynamicViewingModeActive = false;
            // reset the cursor and stop the spin thread
            if (GlobalCore.UICallback != null)
                GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
            // Ending the mode stops any ongoing camera spin so it does not continue after the mode
            // closes.
            Global.ActiveViewport.StopSpinThread();
        }

        /// <summary>
        /// When this mode gets paused stop spinning
        /// </summary>
        public override void PauseMode()
        {
            Global.DynamicViewingModeActive = false;
            Global.ActiveViewport.StopSpinThread();
        }

        /// <summary>
        /// Set modifier keys when pressed and and released
        /// </summary>
        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            ShiftIsDown = false;
            CtrlIsDown = false;
            AltIsDown = false;
            // Flags are cleared and then read again, so a release of one key leaves the others
            // correct.
            if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey)) ShiftIsDown = true;
            if (NativeMethods.IsKeyDown(WindowsKey.ControlKey)) CtrlIsDown = true;
            if (NativeMethods.IsKeyDown(WindowsKey.AltKey)) AltIsDown = true;
        }
        public override void KeyUpTopLevel(object sender, KeyEventArgs e)
        {
            ShiftIsDown = false;
            CtrlIsDown = false;
            AltIsDown = false;
            if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey)) ShiftIsDown = true;
            if (NativeMethods.IsKeyDown(WindowsKey.ControlKey)) CtrlIsDown = true;
            if (NativeMethods.IsKeyDown(WindowsKey.AltKey)) AltIsDown = true;
        }

        /// <summary>
        /// Mouse down
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseDownTopLevel(object sender, IwMouseData e)
        {
            // Remembers which buttons went down, so a release only counts as a click when it
            // matches a press seen in this mode.
            RightMouseWentDown = e.RightButton;
            LeftMouseWentDown = e.LeftButton;
            MiddleMouseWentDown = e.MiddleButton;

            Global.ActiveViewport.StopSpinThread();

            MouseHasMoved = false;
            // The left button pans, and every other button, middle included, orbits.
            DynamicMode mode = DynamicMode.Rotating;
            if (e.LeftButton)
            {
                mode = DynamicMode.Panning;
            }
            else if (e.RightButton)
            {
                mode = DynamicMode.Rotating;
            }
            Global.ActiveViewport.Camera.OnBegin(e.X, e.Y, mode);
            SetCursor(sender, e);

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Mouse up
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseUpTopLevel(object sender, IwMouseData e)
        {
            // A release counts as a click only if the same button was pressed in this mode.
            bool leftMiceClicked = e.LeftButton && LeftMouseWentDown ? true : false;
            bool rightMouseClicked = e.RightButton && RightMouseWentDown ? true : false;
            bool middleMouseClicked = e.MiddleButton && MiddleMouseWentDown ? true : false;

            LeftMouseWentDown = RightMouseWentDown = MiddleMouseWentDown = false;

            // A right click is only passed on to OnEnd as a click while the camera is in the
            // rotating state.
            if (Global.ActiveViewport.Camera.dynamicMode != DynamicMode.Rotating)
                rightMouseClicked = false;

            DynamicMode dynamicMode = Global.ActiveViewport.Camera.dynamicMode;

            Global.ActiveViewport.Camera.OnEnd(e.X, e.Y, rightMouseClicked);

            Global.RepaintAllViews();

            // if panning, turn off panning mode
            if (Global.ActiveViewport.Camera.dynamicMode == DynamicMode.Panning)
                Global.ActiveViewport.Camera.dynamicMode = DynamicMode.Rotating;

            SetCursor(sender, e);

            // A right click with no movement in between leaves viewing mode; a right drag only
            // orbits.
            if (rightMouseClicked && !MouseHasMoved)
            {
                Global.CommandModeController.PopCommandMode();
                Global.RepaintAllViews();
            }
        }


        /// <summary>
        /// Mouse wheel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseWheelTopLevel(object sender, IwMouseData e)
        {
            int delta = e.Delta;

            // Holding Shift makes a larger zoom step and also draws the trackball.
            bool BigZoom = ShiftIsDown;
            Global.ActiveViewport.Camera.MouseWheel(delta, e.X, e.Y, BigZoom);
            if (BigZoom)
            {
                Global.ActiveViewport.Camera.DrawArcballGeometry();
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// set the current cursor
        /// </summary>
        public void SetCursor(object sender, IwMouseData e)
        {
            // what cursor?

            if (Global.ActiveViewport.Camera.dynamicMode == DynamicMode.Panning)
            {
                GlobalCore.UICallback.SetActiveViewportCursor(cursor2);
                return;
            }

            // When not panning, the cursor depends on which trackball region is under the mouse;
            // other regions leave the cursor unchanged.
            ViewingOperationType voType = Global.ActiveViewport.Camera.GetViewingOperationType(e.X, e.Y);


            if (voType == ViewingOperationType.ArcBallRotation)
            {
                GlobalCore.UICallback.SetActiveViewportCursor(cursor1);
            }
            if (voType == ViewingOperationType.ScreenRotation)
            {
                GlobalCore.UICallback.SetActiveViewportCursor(cursor3);
            }
        }

        /// <summary>
        /// Mouse move
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseMoveTopLevel(object sender, IwMouseData e)
        {
            // Any movement after a press marks it as a drag, so the release will not exit the
            // mode.
            MouseHasMoved = true;
            // just in case
            if (Global.ActiveViewport == null)
                return;

            // Mouse movement stops any ongoing spin.
            Global.ActiveViewport.Camera.Spinning = false;
            // regular viewing
            if (Global.ActiveViewport.Camera.IsBeingDragged)
            {

                // With one step, t is 1 and OnMove runs once with the time factor computed from
                // the blend at t = 1.
                int steps = 1;
                for (int k = 1; k <= steps; k++)
                {
                    double t = k / (double)steps;

                    double blendPower = 2;
                    double timeFactor = 1.0 - IwMath.ComputeBlend(t, (int)blendPower, 1.0, 1.0);

                    Global.ActiveViewport.Camera.OnMove(e.X, e.Y, timeFactor);
                    Global.RepaintAllViews();
                }
                return;
            }
            else
            {
                SetCursor(sender, e);
            }
        }
        public override void MouseEnterTopLevel(object sender, EventArgs e)
        {
        }

        public override void MouseLeaveTopLevel(object sender, EventArgs e)
        {
            GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
        }
    }

    /// <summary>
    /// Set my center of viewing to a picked point
    /// </summary>
    public class CenterViewCommandMode : AbstractTopLevelCommandMode
    {
        private int lastx = 0;
        private int lasty = 0;
        bool FoundIntersection = false;


        public CenterViewCommandMode() : base(null)
        {
        }

        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                Viewport.DrawHelpStringsOnScreen(new string[] {
                    "  Center View Command Mode:",
                    "",
                    "Pick New Center Of Rotation"
                }, 5, 5, Global.PlatformSettings.TextColor);

                // If we are at a pick point, draw that to screen as well
                if (lastx > 0)
                {
                    // Draws the pick label while lastx is positive; because MouseMoveTopLevel adds
                    // 20, any recorded move sets it.
                    Viewport.DrawStringOnScreen("Pick View Center", lastx, lasty, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red), 16);
                }

                // Render asks for a repaint of all views, so the view keeps repainting while this
                // mode is active.
                Global.RepaintAllViews();
            }
        }

        public override bool IsTerminalCommand()
        {
            return true;
        }

        public override void BeginMode()
        {
            Global.DynamicViewingModeActive = true;
            GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Cross);
            // The crosshair cursor is frozen until the mode is left through Escape or a mouse-up.
            GlobalCore.UICallback.FreezeAppCursor();
        }
        public override void EndMode(bool cancelCommand = false)
        {
            Global.DynamicViewingModeActive = false;
            GlobalCore.UICallback.SetDefaultCursor();
        }
        public override void PauseMode()
        {
            Global.DynamicViewingModeActive = false;
        }

        /// <summary>
        /// Pick the geometry closest to the clicked position and set the center of rotation to there
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseDownTopLevel(object sender, IwMouseData e)
        {
            if (Global.OpenContext == null)
                return;

            if (e.LeftButton == true || false)
            {
                // perform picking

                PickingExecutive.Instance.PerformPickingAt(e.X, e.Y);

                // if we are editng an object, pick on it first
                AbsGeometricObject obj = Global.CurrentEditingObject;
                // The object being edited is picked alone, so a hit on it takes priority over all
                // other geometry.
                if (obj != null)
                {
                    Global.ClearSelectionHits();
                    FoundIntersection = obj.Pick(e.X, e.Y, null);
                    if (FoundIntersection )
                    {
                        IwVector3d closestPhysicalPoint = Global.GetClosestSelectionHit().closestPointOnObject;

                        // move the camera to the clicked point
                        var placement = Global.ActiveViewport.Camera.CameraPlacement;
                        placement.Origin = closestPhysicalPoint;
                        Global.ActiveViewport.Camera.CameraPlacement = placement;

                        Global.RepaintAllViews();
                    }
                }
                else
                {
                    Global.ClearSelectionHits();
                    bool hit = false;
                    // Only the visible and selectable direct children of visible commands are
                    // picked, and all hits are gathered before the closest one is used.
                    foreach (var me in Global.OpenContext.GraphicObjContainer.GetVisibleCommandsInTree())
                    {
                        // pick the visible objects in the command
                        if (me.IsNodeVisible == true && me != null)
                        {
                            if (me.Children != null)
                            {
                                foreach (var child in me.Children)
                                {
                                    if (child.IsNodeVisible == true)
                                    {
                                        if (child is AbsGeometricObject)
                                        {
                                            var obj2 = child as AbsGeometricObject;
                                            {
                                                if (obj2.IsNodeSelectable == true)
                                                    if (obj2.Pick(e.X, e.Y, null))
                                                        hit = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (hit)
                    {
                        IwVector3d closestPhysicalPoint = Global.GetClosestSelectionHit().closestPointOnObject;

                        // move the camera to the clicked point
                        IwAxis2Placement placement = Global.ActiveViewport.Camera.CameraPlacement;
                        // Only the camera origin moves to the hit point, while its axes are kept.
                        placement.Origin = closestPhysicalPoint;
                        Global.ActiveViewport.Camera.CameraPlacement = placement;

                        Global.RepaintAllViews();
                        FoundIntersection = true;
                    }
                }

            }
        }

        public override void KeyUpTopLevel(object sender, KeyEventArgs e)
        {
            // Escape unfreezes the cursor before leaving the mode.
            if(e.Key== Key.Escape)
            {
                // end command
                GlobalCore.UICallback.UnFreezeAppCursor();
                Global.CommandModeController.PopCommandMode();
            }
            base.KeyUpTopLevel(sender, e);
        }

        /// <summary>
        /// Mouse up
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseUpTopLevel(object sender, IwMouseData e)
        {
            // Don't end the command unless the mouse was clicked on geometry
            if (e.LeftButton && FoundIntersection)
            {
                // end command
                GlobalCore.UICallback.UnFreezeAppCursor();
                Global.CommandModeController.PopCommandMode();   
            }
            else if (e.RightButton == true || false)
            {
                // end command
                GlobalCore.UICallback.UnFreezeAppCursor();
                Global.CommandModeController.PopCommandMode();
            }
        }

        /// <summary>
        /// Mouse move
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseMoveTopLevel(object sender, IwMouseData e)
        {
            lastx = e.X + 20; lasty = e.Y + 5;
            Render(Global.ActiveViewport);
        }
    }
}
