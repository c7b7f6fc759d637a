using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using System;
using System.Windows.Forms;

namespace Teltazo.OpenGL {
    public class OpenGLUserControl : UserControl {
        #region --- Variables ---

        private System.ComponentModel.Container components;

        // Used to control mouse events.
        protected static bool IgnoreNextMouseUp = false;
        /// <summary>
        /// Number of mouse-downs since the last genuine move or forwarded double-click. It is
        /// compared against 2 to validate double-clicks.
        /// </summary>
        protected int mouseDownCount;
        protected int lastX;
        protected int lastY;
        protected DateTime dblClickTime;

        #endregion --- Variables ---

        #region --- Callback Delegates ---

        public delegate void MouseDoubleClickCallback(object sender, MouseEventArgs e);

        public delegate void MouseDownCallback(object sender, MouseEventArgs e);

        public delegate void MouseEnterCallback(object sender, EventArgs e);

        public delegate void MouseLeaveCallback(object sender, EventArgs e);

        public delegate void MouseMoveCallback(object sender, MouseEventArgs e);

        public delegate void MouseUpCallback(object sender, MouseEventArgs e);

        public delegate void MouseWheelCallback(object sender, MouseEventArgs e);

        #endregion --- Callback Delegates ---

        #region --- Callbacks ---

        /// <summary>
        /// Plain delegate fields: assigning one replaces any earlier handler, and a null field
        /// means that event is not passed on.
        /// </summary>
        public MouseEnterCallback MouseEnterEvent;
        public MouseLeaveCallback MouseLeaveEvent;
        public MouseDownCallback MouseDownEvent;
        public MouseUpCallback MouseUpEvent;
        public MouseMoveCallback MouseMoveEvent;
        public MouseDoubleClickCallback MouseDoubleClickEvent;
        public MouseWheelCallback MouseWheelEvent;

        #endregion --- Callbacks ---

        #region --- Constructor / Destructor ---

        public OpenGLUserControl() {
            components = null;
            bool ok = false;
            try {
                InitializeComponent();

                // Disposed in Dispose only after the OpenGL context has been released.
                components = new System.ComponentModel.Container();
                // OpenGL setup waits for Load, when the window handle exists, rather than running
                // in the constructor.
                Load += new System.EventHandler(InitializeOpenGL);
                this.SizeChanged += new System.EventHandler(ResizeOpenGL);
                this.MouseEnter += new System.EventHandler(MouseEnterGL);
                this.MouseLeave += new System.EventHandler(MouseLeaveGL);
                this.MouseDown += new System.Windows.Forms.MouseEventHandler(MouseDownGL);
                this.MouseUp += new System.Windows.Forms.MouseEventHandler(MouseUpGL);
                this.MouseMove += new System.Windows.Forms.MouseEventHandler(MouseMoveGL);
                this.MouseWheel += new System.Windows.Forms.MouseEventHandler(MouseWheelGL);
                this.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(MouseDoubleClickGL);

                // Init mouse states.
                mouseDownCount = 0;
                lastX = 0;
                lastY = 0;
                ok = true;
            }
            finally {
                // On a failed constructor only the base class is disposed. The override would
                // touch Handle and the mesh factory before OpenGL was ever initialised.
                if (!ok) {
                    base.Dispose(true);
                }
            }
        }

        #endregion --- Constructor / Destructor ---

        #region --- Methods - Public - OpenGL ---

        /// <summary>
        /// The viewport is reset from the current size on every call, so each frame matches the
        /// panel even if a resize was missed.
        /// </summary>
        public virtual unsafe void OnStartRender(double depthRange, double pointSize) {
            // --- Get the handle.
            HWND__ * windowHandle;
            windowHandle = ((HWND__ *) this.Handle.ToPointer());
            // --- Start Rendering.
            MeshFactory.Instance().StartRender(windowHandle);
            // --- Init View.
            MeshFactory.Instance().SetViewport(0, 0, this.Width, this.Height);
            IwgfxInterface.OnRender(depthRange, pointSize, true);
        }

        public virtual void OnEndRender() {
            // --- End Rendering.
            IwgfxInterface.EndRender();
        }

        #endregion --- Methods - Public - OpenGL ---

        #region --- Methods - Public - Methods ---

        /// <summary>
        /// Hiding the panel while the application is minimised keeps it from being drawn.
        /// </summary>
        public void MinimizedApplication() {
            this.Hide();
        }

        public void MaximizedApplication() {
            this.Show();
        }

        /// <summary>
        /// The size comes from the shared mesh factory, not from this control's Width and Height.
        /// </summary>
        public IwVector2d GetViewportSize() {
            return MeshFactory.Instance().GetViewportSize();
        }

        #endregion --- Methods - Public - Methods ---

        #region --- Methods - Paritcular - MouseEvents ---

        protected void MouseEnterGL(object sender, EventArgs e) {
            // Forwards the events
            if (this.MouseEnterEvent != null) {
                this.MouseEnterEvent(sender, e);
            }

            // Take Keyboard Focus - should be automatic but is not.
            if (!this.Focused) {
                this.Focus();
            }
        }

        protected void MouseLeaveGL(object sender, EventArgs e) {
            // Forwards the events
            if (this.MouseLeaveEvent != null) {
                this.MouseLeaveEvent(sender, e);
            }
            if (this.Focused) {
                // Gives focus back to the parent so keyboard input stops reaching the panel once
                // the pointer has left.
                this.Parent.Focus();
            }
        }

        protected void MouseDownGL(object sender, MouseEventArgs e) {
            // Work around issue where OpenGL app (which produces successive mouse-down events without intervening
            // mouse-up events) incorrectly recognizes this as a double-click event.
            TimeSpan dblClickElapse = System.DateTime.Now - dblClickTime;
            // A mouse-down arriving within 20 ms of the last forwarded double-click is swallowed,
            // and its mouse-up is flagged to be swallowed as well. Before any double-click,
            // dblClickTime holds its default value, so the elapsed time is huge and the first
            // clicks are always forwarded.
            if (dblClickElapse.TotalMilliseconds < 20) {
                // The flag is static, so it is shared by every panel: a press swallowed here also
                // suppresses the next mouse-up in any other instance.
                IgnoreNextMouseUp = true;
            } else {
                mouseDownCount++;
                // Forwards the events
                if (this.MouseDownEvent != null) {
                    this.MouseDownEvent(sender, e);
                }
            }
        }

        protected void MouseUpGL(object sender, MouseEventArgs e) {
            // Work around issue where OpenGL app (which produces successive mouse-down events without intervening
            // mouse-up events) incorrectly recognizes this as a double-click event.
            if (IgnoreNextMouseUp) {
                IgnoreNextMouseUp = false;
            } else {
                // Forwards the events
                if (this.MouseUpEvent != null) {
                    this.MouseUpEvent(sender, e);
                }
            }
        }

        protected void MouseMoveGL(object sender, MouseEventArgs e) {
            // Moves that report the last recorded position are dropped entirely, not forwarded.
            // Because lastX and lastY start at 0, a first move reported at (0,0) is dropped too.
            if (e.X != lastX || e.Y != lastY) {
                // Some mouse drivers send false mouse-move events, which disrupts double-click recognition.
                // Move events are checked here to ensure they're not counterfeit.
                lastX = e.X;
                lastY = e.Y;

                // If move is "legitimate", it disqualifies a double-click
                mouseDownCount = 0;

                // Forwards the events
                if (this.MouseMoveEvent != null) {
                    this.MouseMoveEvent(sender, e);
                }
            }
        }

        protected void MouseDoubleClickGL(object sender, MouseEventArgs e) {
            // A double-click is forwarded only when exactly two mouse-downs were counted since the
            // last genuine move or the last double-click. Any other count drops it.
            if (mouseDownCount == 2) {
                // Record double-click time to work around mouse bugs on certain systems or configurations.
                dblClickTime = System.DateTime.Now;

                // Forwards the events
                if (this.MouseDoubleClickEvent != null) {
                    this.MouseDoubleClickEvent(sender, e);
                }
                // The mouse-up that ends the double-click is not forwarded, and counting restarts
                // from zero.
                IgnoreNextMouseUp = true;
                mouseDownCount = 0;
            }
        }

        protected void MouseWheelGL(object sender, MouseEventArgs e) {
            // Forwards the events
            if (this.MouseWheelEvent != null) {
                this.MouseWheelEvent(sender, e);
            }
        }

        #endregion --- Methods - Paritcular - MouseEvents ---

        #region --- Methods - Protected - Designer ---

        protected void InitializeComponent() {
            this.Name = "OpenGLUserControl";
        }

        #endregion --- Methods - Protected - Designer ---

        #region --- Methods - Protected - Windows.Paint ---

        /// <summary>
        /// Handles the PaintBackground event of the control.
        /// Does not draw the background so the panel is always clean.
        /// </summary>
        /// <param name="e">The <see cref="PaintEventArgs"/> instance containing the event data.</param>
        protected override void OnPaintBackground(PaintEventArgs e) {
            // Do nothing - Prevents flicker from OpenGL context
        }

        /// <summary>
        /// Handles the Paint event of the control.
        /// Requests a repaint of the framework.
        /// </summary>
        /// <param name="e">The <see cref="PaintEventArgs"/> instance containing the event data.</param>
        protected override void OnPaint(PaintEventArgs e) {
            // All drawing goes through the framework. base.OnPaint is not called, so handlers
            // attached to the Paint event are never raised.
            GlobalFramework.Repaint();
        }

        #endregion --- Methods - Protected - Windows.Paint ---

        #region --- Methods - Protected - Windows.OpenGL ---

        protected virtual unsafe void InitializeOpenGL(object sender, EventArgs e) {
            HWND__ * windowHandle;
            windowHandle = ((HWND__ *) this.Handle.ToPointer());
            IwgfxInterface.Initialize(windowHandle);
        }

        /// <summary>
        /// Handles the Resize event of the panel window.
        /// Updates the viewport.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void ResizeOpenGL(object sender, EventArgs e) {
            // --- Init View.
            MeshFactory.Instance().SetViewport(0, 0, this.Width, this.Height);
        }

        #endregion --- Methods - Protected - Windows.OpenGL ---

        #region --- Methods - Protected - Windows.Dispose ---

        /// <summary>
        /// Lets this method's try/finally deal with corrupted-state exceptions from the native
        /// context cleanup, so base cleanup still runs.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override unsafe void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
            if (disposing != false) {
                try {
                    // Clean up any components being used.
                    System.ComponentModel.IContainer container = components;
                    HWND__* my_handle;

                    // Release rendering handle and kill OpenGL - this needs to occur before any other cleanup or the application will crash and burn - OpenGL needs to be taken care of first.
                    my_handle = ((HWND__*)(Handle.ToPointer()));
                    // Reading Handle creates the window handle if it does not exist yet.
                    MeshFactory.Instance().DeleteHWNDContext(my_handle);

                    // Clean up controls
                    if (container != null) {
                        ((IDisposable) (container)).Dispose();
                    }
                } finally {
                    // Clean up base class
                    base.Dispose(true);
                }
            } else {
                // Clean up base class
                base.Dispose(false);
            }
        }

        #endregion --- Methods - Protected - Windows.Dispose ---
    }
}
