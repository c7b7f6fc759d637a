using Avalonia.Input;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using SkiaSharp;
using System;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Control the user's interaction with a Viewport. One Tool can be
    /// active in a viewport at a time.
    /// 
    /// </summary>
    public class GizmoCommandMode : AbstractTopLevelCommandMode
    {
        #region Construction and Destruction

        /// <summary>
        /// No owner is passed to the base mode.
        /// </summary>
        public GizmoCommandMode()
            : base(null)
        {
        }
        #endregion

        #region UICommands
        /// <summary>
        /// UI toggles backed by static fields, so their state is shared by every mode instance; all
        /// default to on.
        /// </summary>
        static bool displayEditingGizmos = true;
        /// <summary>
        /// This command allows the user to display editing gizmos on the editing objects
        /// </summary>
        [UICommand(UICommandType.BooleanProperty, "Settings", "Editing Gizmos", Key.None, "Display Editing Gizmos if this is checked")]
        public static bool DisplayEditingGizmos
        {
            get { return displayEditingGizmos; }
            set { displayEditingGizmos = value; }
        }
        #endregion

        #region UICommands
        static bool minimalEditingGizmos = true;
        /// <summary>
        /// This command allows the user to display editing gizmos on the editing objects
        /// </summary>
        [UICommand(UICommandType.BooleanProperty, "Settings", "Minimal Gizmos", Key.None, "Display Minimal Editing Gizmos if this is checked")]
        public static bool MinimalEditingGizmos
        {
            get { return minimalEditingGizmos; }
            set { minimalEditingGizmos = value; }
        }
        #endregion
        #region UICommands
        /// <summary>
        /// RotationGizmo.Render reads this and draws nothing while it is off.
        /// </summary>
        static bool s_displayActiveGizmos = true;
        /// <summary>
        /// This command allows the user to display editing gizmos on the editing objects
        /// </summary>
        [UICommand(UICommandType.BooleanProperty, "Settings", "Transform Gizmos", Key.None, "Display Transform Gizmos if this is checked")]
        public static bool DisplayActiveGizmos
        {
            get { return s_displayActiveGizmos; }
            set { s_displayActiveGizmos = value; }
        }
        #endregion

        #region Mode Virtual Methods				
        /// <summary>
        /// For Subclasses to override this if they need OpenGL specific drawing code.
        /// </summary>
        /// <param name="viewport"></param>
        public override void Render(Viewport viewport)
        {
            if (Global.OpenContext == null) return;
            if (viewport != Global.ActiveViewport) return;
        }


        /// <summary>
        /// Applications will want to override this.
        /// This is called when an external object makes this the current mode.
        /// </summary>
        public override void BeginMode()
        {
            Console.WriteLine("GizmoCommandMode.BeginMode");
        }

        /// <summary>
        /// Applications will want to override this.
        /// This is called when an external object unmakes this the current mode.
        /// (Before deleting this object)
        /// </summary>
        public override void EndMode(bool cancelCommand)
        {
            Console.WriteLine("GizmoCommandMode.EndMode");
        }

        /// <summary>
        /// This is the "top-level" place to hook in our keyboard handlers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>

        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            base.KeyDownTopLevel(sender, e);
        }


        /// <summary>
        /// This is the "top-level" place to hook in our mouse handlers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseDownTopLevel(object sender, IwMouseData e)
        {
            if (Global.OpenContext == null) return;
            // Right and middle presses only repaint and never start a gizmo drag.
            if (e.RightButton || e.MiddleButton) { Global.RepaintAllViews(); return; }
            Global.OpenContext.GizmoObjContainer.OnBegin(e.X, e.Y);
        }

        /// <summary>
        /// Every button release ends the drag, even for buttons that never began one.
        /// </summary>
        public override void MouseUpTopLevel(object sender, IwMouseData e)
        {
            if (Global.OpenContext == null) return;
            {
                Global.OpenContext.GizmoObjContainer.OnEnd();
            }
        }
        public override void MouseWheelTopLevel(object sender, IwMouseData e)
        {
            if (Global.OpenContext == null) return;
            int clicks = e.Delta;
            // Wheel clicks and cursor position go to the gizmos, then all views repaint so size
            // changes show.
            Global.OpenContext.GizmoObjContainer.MouseWheel(clicks, e.X, e.Y);
            Global.RepaintAllViews();
        }

        public override void MouseClickTopLevel(object sender, IwMouseData e)
        {
            Console.WriteLine($"MouseClick - sender={sender}, event={e}");
        }

        /// <summary>
        /// Applications might want to override this to handle select/operate behavior of the widgets
        /// This is the "top-level" place to hook in our mouse handlers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseMoveTopLevel(object sender, IwMouseData e)
        {
            if (Global.OpenContext == null) return;
            // The blend result passes on as the move's t value; no drag state feeds it, so every
            // move sends the same value.
            double t = 1.0;
            t = 1 - IwMath.ComputeBlend(t, 2, 1.0, 1.0);
            Global.OpenContext.GizmoObjContainer.OnMove(e.X, e.Y, t);
        }
        public override void MouseDoubleClickTopLevel(object sender, IwMouseData e)
        {
            if (Global.OpenContext == null) return;
            // Double-click edits the active gizmo only if one exists.
            if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
                Global.OpenContext.GizmoObjContainer.ActiveGizmo.Edit(EditOptionsFlags.None);
        }

        #endregion
    };
}
