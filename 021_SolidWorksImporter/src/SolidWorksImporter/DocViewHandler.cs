/*
 * Connects one SolidWorks model view to the subdivision editor. The constructor registers each
 * handler in the static ActiveDocViews list and creates its mouse and keyboard hooks. The view
 * callbacks for render, buttons, moves and double clicks pass input to the current command mode of
 * Global.CommandModeController, but only while a context is open and SolidWorks' own mouse mode is
 * not set. Render blocks re-entry through _numRedraws and the static inRender flag, then
 * RenderInternal reads the OpenGL matrices and viewport, publishes them to Global through
 * SetGlobals and calls SubDEditor.OnRender. Hook callbacks keep the shared BlockedKeys and
 * BlockedButtons tables, whose true entries make the hook swallow that key or button message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksImporter
{
    using System;
    using System.Collections;
    using System.Threading;
    using Teltazo.OpenGL;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.VPGATopLevelObjects;
    using Teltazo.VPGAGraphManager;
    using Teltazo.VPGAGraphManager.WindowsInterface;
    using Mouse = SolidWorks.Interop.sldworks.Mouse;

    public partial class DocViewHandler
    {
        #region "Events"

        /// <summary>
        /// Attachment flags; of these only m_attachKeyboard is read and written here, so that
        /// AttachKeyboardHandlers and DetachKeyboardHandlers each act at most once in a row.
        /// </summary>
        private bool m_attachRender;

        private bool m_attachMouse;

        private bool m_attachKeyboard;

        /// <summary>
        /// Set by MouseRightDown and cleared by MouseRightUp, so a right-button release is only
        /// handled when this view saw the matching press.
        /// </summary>
        private bool m_rightDown;

        /// <summary>
        /// True between a left press and release in this view; MouseLeftUp ignores releases without
        /// it, and MouseMove passes it on as the drag state.
        /// </summary>
        public bool m_leftDown;

        #endregion

        #region "Class Level Variable"

        /// <summary>
        /// Application object taken from the add-in in the constructor.
        /// </summary>
        private ISldWorks iSwApp;

        private SwAddin userAddin;

        /// <summary>
        /// The view this handler serves, cast from the IModelView passed to the constructor.
        /// </summary>
        public ModelView mView;

        /// <summary>
        /// Document handler that created this view handler.
        /// </summary>
        private DocumentEventHandler parent;

        private Mouse m_Mouse;

        /// <summary>
        /// Keyboard hook owned by this view; OnKeyboardInput sets its BlockNextHooks to swallow
        /// keys.
        /// </summary>
        private LocalWindowsHook m_Keyboard;

        /// <summary>
        /// Set by OnMouseInput during a mouse wheel event and for 150 ms after it; while set,
        /// MouseMove skips command-mode updates so wheel zooming does not feed hover logic.
        /// </summary>
        private bool m_disableMouseMoveUpdates;

        #endregion

        #region Class Level Properties

        /// <summary>
        /// After SetAsActiveView at most one registered handler has this set; GetActiveView returns
        /// the first one found, and RenderInternal draws the gizmo only for it.
        /// </summary>
        public bool ActiveFlag { get; set; }

        /// <summary>
        /// Read through the add-in on every access, so it always reflects the add-in's current
        /// editor.
        /// </summary>
        private SubdivisionEditor SubDEditor
        {
            get { return userAddin.SubDEditor; }
        }

        #endregion

        #region "Constructor, Destructor"

        /// <summary>
        /// Order matters: Count is taken from the incremented static Counter first, so the first
        /// handler gets 1, the second 2, and so on; the handler then joins ActiveDocViews inactive
        /// and allocates its own matrix buffers.
        /// </summary>
        public DocViewHandler(SwAddin addin, IModelView mv, DocumentEventHandler doc)
        {
            Count = ++Counter;

            this.userAddin = addin;
            this.mView = (ModelView)mv;
            this.iSwApp = this.userAddin.SwApp;
            this.parent = doc;

            ActiveDocViews.Add(this);

            ActiveFlag = false;

            // 16 doubles hold a 4x4 OpenGL matrix, and 4 ints hold the viewport as x, y, width,
            // height; SetGlobals reads indices 2 and 3 as width and height.
            m_projectionMatrix = new double[16];
            m_modelViewMatrix = new double[16];
            m_viewport = new int[4];

            m_Mouse = mView.GetMouse();

            // Hooks are only created here; the keyboard hook is installed later by
            // AttachKeyboardHandlers.
            m_MouseHooks = new LocalWindowsHook(WinHooks.HookType.Mouse);
            m_Keyboard = new LocalWindowsHook(WinHooks.HookType.Keyboard);
        }

        /// <summary>
        /// Last position accepted by MouseMove; used to drop repeated moves and as the substitute
        /// position in MouseLeftUp.
        /// </summary>
        private IwVector2d m_lastMousePos = new IwVector2d(0, 0);

        /// <summary>
        /// Per-instance id compared with DrawOnlyWithCount and oldDocViewCount to tell views apart.
        /// </summary>
        public int Count;
        private static int Counter = 0;

        /// <summary>
        /// Number of Render calls currently past the early checks; Render returns 0 at once while
        /// it is above zero.
        /// </summary>
        private int _numRedraws;

        #endregion

        #region "Event method"

        /// <summary>
        /// Returns 1 while all views are being repainted or any handler is inside a render, and 0
        /// otherwise.
        /// </summary>
        private int Repaint(int paintType)
        {
            if (Global.InsideRepaintAllViews)
            {
                return 1;
            }

            if (inRender == true)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Runs the addin render after SolidWorks has drawn and always reports 0, ignoring the
        /// render's own result.
        /// </summary>
        private int RenderPost()
        {
            Render();

            return 0;
        }

        private int RepaintPost()
        {
            return 0;
        }

        private int GraphicsPost()
        {
            return 0;
        }

        #endregion

        #region "Attach Event Handlers"

        /// <summary>
        ///     Attach keyboard handler for On Key Press
        /// </summary>
        public void AttachKeyboardHandlers()
        {
            // The flag is set before installing, and the handler is subscribed only on the first
            // call, so repeated calls do not add OnKeyboardInput twice.
            if (!m_attachKeyboard)
            {
                m_attachKeyboard = true;
                m_Keyboard.Install();
                m_Keyboard.HookInvoked += OnKeyboardInput;
            }
        }

        #endregion

        #region "Remove Event Handlers"

        /// <summary>
        /// Remove all event handlers
        /// </summary>
        public bool DetachEventHandlers()
        {
            // Detaches the render, mouse and keyboard handlers in that order and reports true
            // whatever each step did.
            DetachRenderHandlers();
            DetachMouseHandlers();
            DetachKeyboardHandlers();
            return true;
        }

        /// <summary>
        ///     Remove keyboard handler for On Key Press
        /// </summary>
        public void DetachKeyboardHandlers()
        {
            // Acts only when attached: the hook is uninstalled and OnKeyboardInput is unsubscribed
            // once.
            if (m_attachKeyboard)
            {
                m_attachKeyboard = false;
                m_Keyboard.Uninstall();
                m_Keyboard.HookInvoked -= OnKeyboardInput;
            }
        }

        #endregion

        /// <summary>
        /// Clears every registered handler's flag and sets only this one, then redraws the handler
        /// that was active before. Example: views A (active) and B; B calls this, so A becomes
        /// inactive and A.Render runs RenderInternal(false), redrawing A without its gizmo.
        /// </summary>
        private void SetAsActiveView()
        {
            DocViewHandler dvhPreviousActive = GetActiveView();

            for (int i = 0; i < ActiveDocViews.Size; i++)
            {
                ActiveDocViews[i].ActiveFlag = false;

                if (this == ActiveDocViews[i])
                {
                    ActiveDocViews[i].ActiveFlag = true;
                }
            }

            // No extra render when nothing was active or this view already was.
            if ((dvhPreviousActive != null) && (dvhPreviousActive != this))
            {
                dvhPreviousActive.Render();
            }
        }

        /// <summary>
        /// Linear scan of the shared list; returns null when no handler is flagged, as right after
        /// construction.
        /// </summary>
        public static DocViewHandler GetActiveView()
        {
            for (int i = 0; i < ActiveDocViews.Size; i++)
            {
                if (ActiveDocViews[i].ActiveFlag)
                {
                    return ActiveDocViews[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Per-view copies of the projection and model-view matrices and viewport, refreshed in
        /// RenderInternal and published by SetGlobals.
        /// </summary>
        private double[] m_projectionMatrix;
        private double[] m_modelViewMatrix;
        private int[] m_viewport;

        /// <summary>
        /// Mouse hook whose BlockNextHooks is set by OnMouseInput.
        /// </summary>
        private LocalWindowsHook m_MouseHooks;

        /// <summary>
        /// Proxy for the single static toolbar's flag, so the setting is shared by all views.
        /// </summary>
        public static bool AcceptKeyInput
        {
            get => shortcutToolBar.AcceptKeyInput;
            set => shortcutToolBar.AcceptKeyInput = value;
        }

        /// <summary>
        /// Called on every button press or release: re-enables key input, drops the focused number
        /// box and makes this view active.
        /// </summary>
        private void ViewGetFocus()
        {
            AcceptKeyInput = true;
            ActiveNumberBox = null;
            this.SetAsActiveView();
        }

        /// <summary>
        /// Does nothing while the viewport width is 0 or less, so a collapsed view leaves Global
        /// untouched. Global matrix arrays are created once and then overwritten element by
        /// element.
        /// </summary>
        private void SetGlobals()
        {
            if (m_viewport[2] > 0)
            {
                if (Global.ProjectionMatrix == null)
                {
                    Global.ProjectionMatrix = new double[16];
                    Global.ModelViewMatrix = new double[16];
                }

                for (int i = 0; i < 16; i++)
                {
                    Global.ModelViewMatrix[i] = m_modelViewMatrix[i];
                    Global.ProjectionMatrix[i] = m_projectionMatrix[i];
                }

                // Array reference assignment, so Global.ViewPortCoordinates shares this view's
                // viewport buffer and sees later GetViewport writes to it.
                Global.ViewPortCoordinates = m_viewport;

                if (Global.ActiveViewport != null)
                {
                    Global.ActiveViewport.Width = m_viewport[2];
                    Global.ActiveViewport.Height = m_viewport[3];
                }
            }
        }

        /// <summary>
        /// Shortcut mapper for the command id passed to the base with default key S; on a fresh
        /// press of a mapped key it shows the sub-object context menu when it is hidden, or clears
        /// it when it is shown.
        /// </summary>
        private class ShortCutToolBar : KeyboardShortcutMapper
        {
            /// <summary>
            /// Keep one press from both showing and hiding the menu: showing sets m_ignoreHide,
            /// hiding sets m_ignoreShow, and both clear once more than 100 ms pass between calls.
            /// </summary>
            private bool m_ignoreShow;
            private bool m_ignoreHide;

            /// <summary>
            /// Time of the previous Execute call while key input was accepted.
            /// </summary>
            private DateTime m_lastTimeStamp;

            /// <summary>
            /// Read only by Execute and UpdateBlocking; written through
            /// DocViewHandler.AcceptKeyInput.
            /// </summary>
            public bool AcceptKeyInput;

            public ShortCutToolBar() : base("37995", WinHooks.Keys.S)
            {
                
            }

            /// <summary>
            /// Acts only when key input is accepted and prevState is 0, so auto-repeat events do
            /// nothing. Example: press at t=0 with the menu hidden shows it and sets m_ignoreHide;
            /// a call at t=50 ms keeps the flags, so the hide branch stays skipped; at t=300 ms
            /// both flags reset and a press clears the menu.
            /// </summary>
            public override void Execute(WinHooks.Keys key, int prevState)
            {
                if (AcceptKeyInput)
                {
                    //check time interval between current key entry and previous one
                    DateTime now = DateTime.Now;
                    // The timestamp is updated on every accepted call, including repeats and
                    // unmapped keys, so any key traffic inside 100 ms keeps the ignore flags
                    // alive.
                    if (now - m_lastTimeStamp > TimeSpan.FromMilliseconds(100))
                    {
                        m_ignoreShow = false;
                        m_ignoreHide = false;
                    }

                    m_lastTimeStamp = now;

                    for (int i = 0; i < m_keys.Size; i++)
                    {
                        if (key == m_keys[i])
                        {
                            if (prevState == 0)
                            {
                                if (!SwUICallback.ContextMenuIsShown && !m_ignoreShow)
                                {
                                    // user has set quick options to show this toolbar 
                                    Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.LoadSubObjectContextMenu(Global.CurrentEditingObject, 0, 0);
                                    m_ignoreHide = true;
                                }

                                if (SwUICallback.ContextMenuIsShown && !m_ignoreHide)
                                {
                                    Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.ClearContextMenu(false);
                                    m_ignoreShow = true;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Same as the base but adds mapped keys only while input is accepted and the context
            /// menu is hidden; entries are always added as false, so mapped keys are recorded but
            /// not swallowed.
            /// </summary>
            protected override void UpdateBlocking()
            {
                for (int i = 0; i < m_keys.Size; i++)
                {
                    WinHooks.Keys key = m_keys[i];
                    if (AcceptKeyInput && !SwUICallback.ContextMenuIsShown)
                    {
                        if (!BlockedKeys.ContainsKey(key))
                        {
                            BlockedKeys.Add(key, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds which keys the user has bound to a command by reading SolidWorks' custom
        /// accelerator entries under the current user's registry hive, starting from a single
        /// default key.
        /// </summary>
        private class KeyboardShortcutMapper
        {
            public KeyboardShortcutMapper(string commandName, WinHooks.Keys defaultKey)
            {
                // Registry paths are static and chosen once from the base build string of the
                // running application; later matching checks overwrite earlier ones, and if none
                // match the paths stay empty and the check runs again at the next construction.
                if (AddKeyPath == "")
                {
                    SubdivisionEditor.Addin.SwApp.GetBuildNumbers2(out var baseVersion, out var currentVersion, out var hotFixes);

                    if (baseVersion.Contains("2020"))
                    {
                        AddKeyPath = @"Software\Solidworks\SolidWorks 2020\Customization\tPlate0\Custom Accelerators\AddArray\";
                        SubKeyPath = @"Software\Solidworks\SolidWorks 2020\Customization\tPlate0\Custom Accelerators\SubArray\";
                    }

                    if (baseVersion.Contains("2019"))
                    {
                        AddKeyPath = @"Software\Solidworks\SolidWorks 2019\Customization\tPlate0\Custom Accelerators\AddArray\";
                        SubKeyPath = @"Software\Solidworks\SolidWorks 2019\Customization\tPlate0\Custom Accelerators\SubArray\";
                    }

                    if (baseVersion.Contains("2018"))
                    {
                        AddKeyPath = @"Software\Solidworks\SolidWorks 2018\Customization\tPlate0\Custom Accelerators\AddArray\";
                        SubKeyPath = @"Software\Solidworks\SolidWorks 2018\Customization\tPlate0\Custom Accelerators\SubArray\";
                    }
                    if (baseVersion.Contains("2017"))
                    {
                        AddKeyPath = @"Software\Solidworks\SolidWorks 2017\Customization\tPlate0\Custom Accelerators\AddArray\";
                        SubKeyPath = @"Software\Solidworks\SolidWorks 2017\Customization\tPlate0\Custom Accelerators\SubArray\";
                    }
                    else if (baseVersion.Contains("2016"))
                    {
                        AddKeyPath = @"Software\Solidworks\SolidWorks 2016\Customization\tPlate0\Custom Accelerators\AddArray\";
                        SubKeyPath = @"Software\Solidworks\SolidWorks 2016\Customization\tPlate0\Custom Accelerators\SubArray\";
                    }
                    else if (baseVersion.Contains("2015"))
                    {
                        AddKeyPath = @"Software\Solidworks\SolidWorks 2015\Customization\tPlate0\Custom Accelerators\AddArray\";
                        SubKeyPath = @"Software\Solidworks\SolidWorks 2015\Customization\tPlate0\Custom Accelerators\SubArray\";
                    }
                    else if (baseVersion.Contains("2014"))
                    {
                        AddKeyPath = @"Software\Solidworks\SolidWorks 2014\Customization\tPlate0\Custom Accelerators\AddArray\";
                        SubKeyPath = @"Software\Solidworks\SolidWorks 2014\Customization\tPlate0\Custom Accelerators\SubArray\";
                    }
                    else if (baseVersion.Contains("2013"))
                    {
                        AddKeyPath = @"Software\Solidworks\SolidWorks 2013\Customization\tPlate0\Custom Accelerators\AddArray\";
                        SubKeyPath = @"Software\Solidworks\SolidWorks 2013\Customization\tPlate0\Custom Accelerators\SubArray\";
                    }
                    else if (baseVersion.Contains("2012"))
                    {
                        AddKeyPath = @"Software\Solidworks\SolidWorks 2012\Customization\tPlate0\Custom Accelerators\AddArray\";
                        SubKeyPath = @"Software\Solidworks\SolidWorks 2012\Customization\tPlate0\Custom Accelerators\SubArray\";
                    }
                }

                // m_keys always starts with the default key, so the command has a key even when
                // the registry yields nothing.
                m_command = commandName;
                m_keys = new IwTArray<WinHooks.Keys>();
                m_keys.Add(defaultKey);
            }

            private static string AddKeyPath = "";

            private static string SubKeyPath = "";

            /// <summary>
            /// Removals are applied before additions, so a key listed under both SubArray and
            /// AddArray ends up mapped; OnKeyboardInput calls this on every keyboard event in
            /// editing mode, so registry changes take effect without a restart.
            /// </summary>
            public void UpdateMapping()
            {
                SearchKeys(SubKeyPath, false);
                SearchKeys(AddKeyPath, true);
                UpdateBlocking();
            }

            /// <summary>
            /// Adds every mapped key to BlockedKeys as not blocking if absent; existing entries
            /// keep their value.
            /// </summary>
            protected virtual void UpdateBlocking()
            {
                for (int i = 0; i < m_keys.Size; i++)
                {
                    WinHooks.Keys key = m_keys[i];

                    if (!BlockedKeys.ContainsKey(key))
                    {
                        BlockedKeys.Add(key, false);
                    }
                }
            }

            /// <summary>
            /// Base mapper takes no action on a key; ShortCutToolBar overrides this.
            /// </summary>
            public virtual void Execute(WinHooks.Keys key, int prevState)
            {
            }

            /// <summary>
            /// Compared with the string form of each binding's cmd value.
            /// </summary>
            private string m_command;

            /// <summary>
            /// Each subkey under the path is one binding holding cmd and key values; matching
            /// bindings are added without duplicates or removed. Any exception ends the scan
            /// silently, including a key value that is missing or not a boxed int, so the mapping
            /// keeps what it had gathered so far.
            /// </summary>
            private void SearchKeys(string path, bool additive)
            {
                try
                {
                    var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, false);

                    if (key != null)
                    {
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            var subKey = key.OpenSubKey(subKeyName);
                            if (subKey != null)
                            {
                                var value = subKey.GetValue("cmd");
                                if (value != null && value.ToString() == m_command)
                                {
                                    var final = (WinHooks.Keys)(int)subKey.GetValue("key");

                                    if (additive)
                                    {
                                        if (!m_keys.DoesContainElement(final))
                                        {
                                            m_keys.Add(final);
                                        }
                                    }
                                    else
                                    {
                                        m_keys.RemoveElement(final);

                                        // Z, Y, A, E, Escape and Enter stay in BlockedKeys because
                                        // OnKeyboardInput manages them itself; other removed keys
                                        // lose their entry.
                                        if (final != WinHooks.Keys.Z && final != WinHooks.Keys.Y && final != WinHooks.Keys.A && final != WinHooks.Keys.E && final != WinHooks.Keys.Escape && final != WinHooks.Keys.Enter
                                        ) 
                                        {
                                            if (BlockedKeys.ContainsKey(final))
                                            {
                                                BlockedKeys.Remove(final);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Current key list for the command, read by Execute and UpdateBlocking.
            /// </summary>
            public IwTArray<WinHooks.Keys> m_keys;
        }

        /// <summary>
        /// One static toolbar instance serves every view, so its mapping and ignore flags are
        /// shared.
        /// </summary>
        private static ShortCutToolBar shortcutToolBar = new ShortCutToolBar();

        /// <summary>
        /// Registry of every constructed handler, scanned by SetAsActiveView and GetActiveView.
        /// </summary>
        public static IwTArray<DocViewHandler> ActiveDocViews = new IwTArray<DocViewHandler>();
        /// <summary>
        /// When true, mouse handlers stop forwarding events to command modes.
        /// </summary>
        public static bool BlockCommandUpdates = false;

        /// <summary>
        /// State shared by all views: inRender blocks nested renders; oldSWContext and
        /// oldDocViewCount hold the last adopted GL context and the view it was seen in;
        /// changedContext and changedContextCount hold a candidate new context awaiting
        /// confirmation.
        /// </summary>
        private static bool inRender = false;
        private static uint oldSWContext = 0;
        private static int oldDocViewCount = 0;
        private static uint changedContext = 0;
        private static int changedContextCount = 0;
        /// <summary>
        /// -1 lets every view render; while a button event is forwarded it holds that view's Count
        /// so renders of other views return 0.
        /// </summary>
        public static int DrawOnlyWithCount = -1;

        /// <summary>
        /// Returns 0 without drawing when a render is already counted, repaints are disabled, all
        /// views are being repainted, another view is singled out or any handler is inside
        /// RenderInternal.
        /// </summary>
        private int Render()
        {

            if (_numRedraws > 0)
            {
                return 0;
            }

            if (Global.RepaintAllViewsDisabled)
            {
                return 0;
            }

            if (Global.InsideRepaintAllViews)
            {
                return 0;
            }

            // If no active document was saved on entry, the current one is saved for the duration
            // and the outer finally sets it back to null.
            var active = SubdivisionEditor.Addin.SavedActiveDoc;
            if (active == null)
                SubdivisionEditor.Addin.SavedActiveDoc = SubdivisionEditor.Addin.iSwApp.ActiveDoc;

            // Early returns below still pass through the finally that decrements, so the counter
            // cannot stay raised.
            Interlocked.Increment(ref _numRedraws);
            try
            {
                if (DrawOnlyWithCount > -1 && DrawOnlyWithCount != Count)
                {
                    return 0;
                }
                // The lock is per instance while inRender is static, so a render in progress in
                // any handler makes this one return 0.
                lock (this)
                {
                    if (inRender == true)
                    {
                        return 0;
                    }

                    try
                    {
                        inRender = true;

                        SwUtilities.DisableSwGraphics();

                        return RenderInternal(ActiveFlag);
                    }
                    finally
                    {
                        // Reset even if RenderInternal throws, otherwise every later render would
                        // be skipped.
                        inRender = false;
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref _numRedraws);
                if (active == null)
                    SubdivisionEditor.Addin.SavedActiveDoc = active;
            }
        }

        /// <summary>
        /// Draws in two cases: reference geometry display outside editing, or editing and
        /// pre-editing; with no open context or neither case it returns 0. A new GL context must be
        /// seen on two consecutive renders of the same view before it is adopted, and each
        /// unconfirmed frame returns 0 without drawing.
        /// </summary>
        private int RenderInternal(bool renderGizmo)
        {
            //Only render the gizmo in the last active window. This is the responsibility of
            //this OnRender handler

            if (Global.ShowReferenceGeometryInSolidworks
                && !SubDEditor.IsEditingMode && !SubdivisionEditor.IsInPreEditing
                && Global.OpenContext != null)
            {
                var RCC = MeshFactory.GetContextSolidWorks();

                // When oldSWContext is 0 nothing has been adopted yet, so the current context is
                // simply recorded below.
                if (oldSWContext != 0)
                {
                    // Example: oldSWContext is 5 for view 2; view 2 renders with context 7, so
                    // changedContext becomes 7 and drawing is skipped; the next render with 7
                    // adopts it and invalidates the edited object for a redraw, while a render
                    // with 8 instead restarts the wait with 8.
                    if ((uint)RCC != oldSWContext && oldDocViewCount == Count)
                    {
                        if (changedContextCount == 0)
                        {
                            changedContextCount++;
                            changedContext = (uint)RCC;
                            return 0;
                        }
                        if (changedContext != (uint)RCC && oldDocViewCount == Count)
                        {
                            changedContext = (uint)RCC;
                            changedContextCount = 0;
                            return 0;
                        }

                        if (changedContext == (uint)RCC)
                        {
                            oldSWContext = (uint)RCC;
                            oldDocViewCount = Count;
                            changedContextCount = 0;
                            changedContext = 0;

                            VPGASubDObject me = Global.CurrentEditingObject as VPGASubDObject;
                            if (me != null)
                                me.Invalidate(ValidationTypes.Redraw);
                        }
                    }
                    else
                    {
                        // Same context, or a different view: the pending candidate is dropped and
                        // the current context is recorded straight away.
                        changedContextCount = 0;
                        changedContext = 0;
                    }
                }
                oldSWContext = (uint)RCC;
                oldDocViewCount = Count;

                //the rendering intellesculpt openGL is initialized
                //This happens when the user has interacted with the control
                //such as resize the window which will cause this event handler
                //to be called.
                IwgfxInterface.GetProjectionMatrix(m_projectionMatrix);
                double[] mvm = new double[16];
                IwgfxInterface.GetModelViewMatrix(mvm);
                IwgfxInterface.GetViewport(m_viewport);

                SetGlobals();

                // The gizmo is drawn only when renderGizmo, the active flag, is true; the editor's
                // result becomes the render result.
                int ret = SubDEditor.OnRender(renderGizmo);

                return ret;
            }
            else if (Global.OpenContext != null)
            {
                if (SubDEditor.IsEditingMode || SubdivisionEditor.IsInPreEditing)
                {
                    var RCC = MeshFactory.GetContextSolidWorks();

                    if (oldSWContext != 0)
                    {
                        if ((uint)RCC != oldSWContext)
                        {
                            // In this branch a context change seen from a different view skips all
                            // three checks and is adopted by the assignments that follow.
                            if (changedContextCount == 0 && oldDocViewCount == Count)
                            {
                                changedContextCount++;
                                changedContext = (uint)RCC;
                                return 0;
                            }
                            if (changedContext != (uint)RCC && oldDocViewCount == Count)
                            {
                                changedContext = (uint)RCC;
                                changedContextCount = 0;
                                return 0;
                            }

                            if (changedContext == (uint)RCC)
                            {
                                oldSWContext = (uint)RCC;
                                oldDocViewCount = Count;
                                changedContextCount = 0;
                                changedContext = 0;
                            }
                        }
                        else
                        {
                            changedContextCount = 0;
                            changedContext = 0;
                        }
                    }
                    oldSWContext = (uint)RCC;
                    oldDocViewCount = Count;

                    //the rendering intellesculpt openGL is initialized
                    //This happens when the user has interacted with the control
                    //such as resize the window which will cause this event handler
                    //to be called.
                    IwgfxInterface.GetProjectionMatrix(m_projectionMatrix);
                    // The loop compares all 16 entries within IwMath.AreSame tolerance to detect a
                    // camera change, and always copies the new values so the next render compares
                    // against this frame.
                    double[] mvm = new double[16];
                    IwgfxInterface.GetModelViewMatrix(mvm);

                    bool updateGizmosPlacement = false;
                    for (int i = 0; i < 16; i++)
                    {
                        if (!IwMath.AreSame(mvm[i], m_modelViewMatrix[i]))
                        {
                            updateGizmosPlacement = true;
                        }
                        m_modelViewMatrix[i] = mvm[i];
                    }

                    IwgfxInterface.GetViewport(m_viewport);

                    SetGlobals();

                    int ret = SubDEditor.OnRender(renderGizmo);

                    // Gizmo placement is re-snapped only after the camera moved and only in the
                    // active view.
                    if (updateGizmosPlacement && renderGizmo)
                    {
                        VPGASubDObject me = Global.CurrentEditingObject as VPGASubDObject;
                        if (me != null)
                        {
                            VPGASubObjectSelectionCmdMode cip =
                                me.CommandModeManager.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
                            if (cip != null)
                                cip.SnapGizmoPlacementToSelection(false, true);
                        }
                    }

                    // Textures are released after every editing-mode render.
                    IwgfxInterface.DeleteTextures();

                    return ret;
                }
            }
            return 0;
        }

        private int PerspectiveEvent(double left, double right, double bottom, double top, double near, double far)
        {
            return 0;
        }

        /// <summary>
        /// Forwards the display mode change to the add-in and returns its result.
        /// </summary>
        private int DisplayModeChange()
        {
            return SubdivisionEditor.Addin.DisplayModeChangePostNotify();
        }


        /// <summary>
        /// Clears any context menu, records the press, makes this view active and starts
        /// intercepting before forwarding; forwarding needs an open context in editing mode, no
        /// BlockCommandUpdates, a command mode controller and SolidWorks' mouse mode unset.
        /// </summary>
        private int MouseLeftDown(int x, int y, int wParam)
        {
            Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.ClearContextMenu(false);

            m_leftDown = true;

            ViewGetFocus();

            InterceptMouse.StartIntercepting();

            if (Global.OpenContext != null)
            {
                if (!BlockCommandUpdates && Global.OpenContext.IsEditingMode)
                {
                    if (Global.CommandModeController == null)
                        return 0;

                    if (!SwUtilities.IsSWMouseModeSet())
                    {
                        // Limits rendering to this view while the command mode handles the press;
                        // the finally restores -1 even if it throws.
                        DrawOnlyWithCount = Count;
                        try
                        {
                            Global.CommandModeController.CurrentCommandMode.MouseDownTopLevel(x, y, true, false, false);
                        }
                        finally
                        {
                            DrawOnlyWithCount = -1;
                        }
                        this.SubDEditor.Redraw();
                    }
                }
            }
            return 0;
        }

        /// <summary>
        ///     Mouse up is not fired from the controller when the mouse is beyond the bounds of the window.  This check fires a
        /// </summary>
        public int MouseLeftUp(int x, int y, int wParam)
        {
            // A release without a press seen in this view returns 0 and does nothing.
            if (m_leftDown)
            {
                // With wParam 9999 the passed coordinates are replaced by the last position
                // recorded by MouseMove.
                if (wParam == 9999)
                {
                    x = (int) m_lastMousePos.x;
                    y = (int) m_lastMousePos.y;
                }

                m_leftDown = false;

                ViewGetFocus();

                InterceptMouse.FinishIntercepting();

                if (Global.OpenContext != null)
                {
                    if (!BlockCommandUpdates && Global.OpenContext.IsEditingMode)
                    {
                        if (Global.CommandModeController == null)
                            return 0;

                        if (!SwUtilities.IsSWMouseModeSet())
                        {
                            DrawOnlyWithCount = Count;
                            try
                            {
                                Global.CommandModeController.CurrentCommandMode.MouseUpTopLevel(x, y, true, false, false);
                            }
                            finally
                            {
                                DrawOnlyWithCount = -1;
                            }
                            this.SubDEditor.Redraw();
                        }
                    }

                    // The synthetic move is offset by one pixel so MouseMove does not drop it as a
                    // repeat: after the 9999 substitution, x and y equal m_lastMousePos and an
                    // unshifted move would be ignored.
                    MouseMove(x + 1, y + 1, wParam);

                    Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.EnableSWSelection();
                }

                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Unlike the left press, this forwards outside editing mode too, with the right-button
        /// flag set; when the controller is null it returns before the cursor override is reset.
        /// </summary>
        private int MouseRightDown(int x, int y, int wParam)
        {
            ViewGetFocus();
            m_rightDown = true;

            if (Global.OpenContext != null)
            {
                if (!BlockCommandUpdates)
                {
                    if (Global.CommandModeController == null)
                        return 0;

                    if (!SwUtilities.IsSWMouseModeSet())
                        Global.CommandModeController.CurrentCommandMode.MouseDownTopLevel(x, y, false, true, false);
                }
            }

            Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.ResetOverrideCursor();

            return 0;
        }

        /// <summary>
        /// Returns -1 after handling a release that matched a press in this view and 0 otherwise;
        /// the controller check here comes before the editing check.
        /// </summary>
        private int MouseRightUp(int x, int y, int wParam)
        {
            if (m_rightDown)
            {
                m_rightDown = false;

                ViewGetFocus();

                if (Global.OpenContext != null)
                {
                    if (Global.CommandModeController == null)
                        return 0;

                    if (!BlockCommandUpdates && Global.OpenContext.IsEditingMode)
                    {
                        if (!SwUtilities.IsSWMouseModeSet())
                        {
                            Global.CommandModeController.CurrentCommandMode.MouseUpTopLevel(
                                x, y, false, true, false);
                            this.SubDEditor.Redraw();
                        }
                    }
                }
				return -1;
			}
			return 0;
		}
		#region Mouse move handling
		/// <summary>
		/// Drops events at the last accepted position. Otherwise it makes this view active, and
		/// unless wheel suppression or BlockCommandUpdates applies, it leaves viewing mode,
		/// redraws, forwards the move with the left-drag state and refreshes the status bar.
		/// </summary>
		public int MouseMove (int x, int y, int wParam)
		{
            if (m_lastMousePos.x != x || m_lastMousePos.y != y)
                m_lastMousePos = new IwVector2d(x, y);
            else
                return 0;



            SetAsActiveView();

            if (Global.OpenContext != null)
            {
                if (Global.CommandModeController == null)
                    return 0;

                if (!BlockCommandUpdates && !m_disableMouseMoveUpdates)
                {
                    if (!SwUtilities.IsSWMouseModeSet())
                    {
                        if (Global.CommandModeController.CurrentCommandMode is ViewingCommandMode)
                            Global.CommandModeController.ToggleOutOfViewingMode();
                        this.SubDEditor.Redraw();

                        Global.CommandModeController.CurrentCommandMode.MouseMoveTopLevel(x, y, m_leftDown ? true : false);

                        SwUICallback.RefreshStatusBarText();
                    }
                }
            }

            return 0;
        }
		        #endregion

		/// <summary>
		/// Checks only the controller, BlockCommandUpdates and SolidWorks' mouse mode, not the open
		/// context or editing mode.
		/// </summary>
		private int MouseLeftDblClick(int x, int y, int wParam)
		{
            ViewGetFocus();

            if (Global.CommandModeController == null)
                return 0;

            if (!BlockCommandUpdates )
		    {
                if (!SwUtilities.IsSWMouseModeSet())
                {
                    Global.CommandModeController.CurrentCommandMode.MouseDoubleClickTopLevel(x, y, true, false, false);
                    this.SubDEditor.Redraw();
                }
            }

			return 0;
		}

		#region

        /// <summary>
        /// Shared by all views: a true value makes the keyboard hook swallow that key, false
        /// records it as managed but lets it through.
        /// </summary>
        public static Dictionary<WinHooks.Keys, bool> BlockedKeys = new Dictionary<WinHooks.Keys, bool>();

        /// <summary>
        /// Right-button messages to swallow while editing; rebuilt after OnMouseInput clears it
        /// outside editing.
        /// </summary>
        public static Dictionary<WinHooks.MouseMessages, bool> BlockedButtons = new Dictionary<WinHooks.MouseMessages, bool>();

        /// <summary>
        /// When true, the Z, Y and A handling in OnKeyboardInput is skipped entirely.
        /// </summary>
        public static bool PreventUndoRedoKeys = false;

        /// <summary>
        /// Focused numeric input box; Enter commits it, mouse messages other than moves are
        /// reported to it, and view focus clears it.
        /// </summary>
        public static IAcceptEnterControl ActiveNumberBox = null;

        /// <summary>
        /// Acts only when a context is open in editing mode; otherwise it stops the hook from
        /// blocking. Within editing it refreshes the shortcut mapping and default block entries,
        /// runs Escape, Delete, Enter, the shortcut toolbar, Backspace and the Z/Y/A keys, then
        /// marks the hook to swallow the key if its table entry is true.
        /// </summary>
        public void OnKeyboardInput(object sender, WinHooks.HookEventArgs e)
        {
            if (SubDEditor != null)
            {
                if (Global.OpenContext != null && Global.OpenContext.IsEditingMode)
                {
                    // In the Windows keystroke lParam, bit 30 is the previous key state and bit 31
                    // the transition state: previous is 1 for auto-repeats and bm is 1 on release.
                    // Example: lParam 0x40000001 gives previous 1 and bm 0, a repeat press.
                    var test = new BitArray(BitConverter.GetBytes(((IntPtr)e.lParam).ToInt64()));

                    int previous = Convert.ToInt32(test[30]);
                    int bm = Convert.ToInt32(test[31]);

                    shortcutToolBar.UpdateMapping();

                    WinHooks.Keys k = (WinHooks.Keys)(int)e.wParam;

                    // Default entries are added once: A, Escape and Enter blocking, Z, Y and E
                    // passing through; Z, Y and A are then overwritten on every event further
                    // down.
                    if (!BlockedKeys.ContainsKey(WinHooks.Keys.Z))
                        BlockedKeys.Add(WinHooks.Keys.Z, false);

                    if (!BlockedKeys.ContainsKey(WinHooks.Keys.Y))
                        BlockedKeys.Add(WinHooks.Keys.Y, false);

                    if (!BlockedKeys.ContainsKey(WinHooks.Keys.A))
                        BlockedKeys.Add(WinHooks.Keys.A, true);

                    if (!BlockedKeys.ContainsKey(WinHooks.Keys.E))
                        BlockedKeys.Add(WinHooks.Keys.E, false);

                    if (!BlockedKeys.ContainsKey(WinHooks.Keys.Escape))
                        BlockedKeys.Add(WinHooks.Keys.Escape, true);

                    if (!BlockedKeys.ContainsKey(WinHooks.Keys.Enter))
                        BlockedKeys.Add(WinHooks.Keys.Enter, true);

                    // Only a fresh Escape press ends the current command, so holding the key does
                    // not repeat it.
                    if (k == WinHooks.Keys.Escape && previous == 0)
                    {
                        SubDEditor.EndCurrentCommand(false);
                    }

                    // Delete runs only on a fresh press, with key input accepted and a non-empty
                    // selection in the edited object.
                    if (k == WinHooks.Keys.Delete && previous == 0 && AcceptKeyInput)
                    {
                        if (Global.CurrentEditingObject != null)
                        {
                            var selMgr = Global.CurrentEditingObject.AbsExecutive;
                            if (selMgr != null && selMgr.CurrentSelection != null)
                            {
                                if (selMgr.CurrentSelection.GetSelectionCount() > 0)
                                {
                                    SubDEditor.DeleteCommand();
                                }
                            }
                        }
                    }

                    // bm 0 means a press, including repeats; exceptions are swallowed so a failing
                    // commit does not stop the remaining key handling.
                    if (k == WinHooks.Keys.Enter && ActiveNumberBox != null && bm == 0)
                    {
                        try
                        {
                            ActiveNumberBox.ForceValueChanged();


                            var obj = Global.CurrentEditingObject as VPGASubDObject;
                            if (obj != null && ActiveNumberBox.ShouldSnapTransformGizmo())
                            {
                                obj.UpdateTransformGizmo();
                                if (obj.CommandModeManager != null && obj.CommandModeManager.CurrentCommandMode != null)
                                {
                                    obj.CommandModeManager.CurrentCommandMode.SnapGizmoPlacements();
                                }
                            }

                            SubdivisionEditor.Addin.SubDEditor.Redraw();

                        }
                        catch (Exception)
                        {
                        }
                    }

                    shortcutToolBar.Execute(k, previous);

                    // Z and Y are swallowed only while Ctrl is held, so plain letters still reach
                    // SolidWorks; A is always swallowed.
                    bool ctrlKeyIsDown = NativeMethods.IsKeyDown(WindowsKey.ControlKey);

                    BlockedKeys[WinHooks.Keys.Z] = ctrlKeyIsDown;
                    BlockedKeys[WinHooks.Keys.Y] = ctrlKeyIsDown;
                    BlockedKeys[WinHooks.Keys.A] = true;

                    var wk = (WindowsKey)(int)e.wParam;

                    if (Global.CommandModeController != null)
                    {

                        // Sends one KeyDown per physical Backspace press: the first press sets
                        // freezeBackKey, repeats are ignored and the release clears it. The flag
                        // is shared with the Z/Y/A handling below.
                        if (wk == WindowsKey.Back)
                        {
                            if (bm == 1)
                                freezeBackKey = false;
                            else if(!freezeBackKey)
                            {
                                freezeBackKey = true;
                                Global.CommandModeController.CurrentCommandMode.KeyDownTopLevel(wk, false);
                            }
                        }
                        // Records the last key other than A for the Ctrl+A check below.
                        if (wk != WindowsKey.A)
                            m_lastKey = wk;
                    }

                    // A release clears the freeze and forwards KeyUp; a press while not frozen
                    // sets the freeze and forwards KeyDown for Ctrl+A, Ctrl+Y or Ctrl+Z, subject
                    // to a 100 ms bounce check on m_kbdLastTimeStamp.
                    if (wk == WindowsKey.Z || wk == WindowsKey.Y || wk == WindowsKey.A)
                    {
                        if (!PreventUndoRedoKeys)
                        {
                            if (bm == 1)
                            {
                                freezeBackKey = false;
                                if (Global.CommandModeController != null)
                                    Global.CommandModeController.CurrentCommandMode.KeyUpTopLevel(wk);
                            }
                            else if (!freezeBackKey)
                            {
                                freezeBackKey = true;

                                if (ctrlKeyIsDown && wk == WindowsKey.A)
                                {
                                    // Since wk is A here, this passes only when the last recorded
                                    // key is not A, so consecutive A presses forward just the
                                    // first.
                                    if (wk != WindowsKey.A || m_lastKey != WindowsKey.A)
                                    {
                                        bool isKeyBounce = true;

                                        DateTime now = DateTime.Now;
                                        // Example: a Ctrl+Z press 500 ms after the previous
                                        // stamped key is forwarded; another at 60 ms after that is
                                        // treated as bounce and dropped, and the stamp still moves
                                        // to the new time.
                                        if (now - m_kbdLastTimeStamp > TimeSpan.FromMilliseconds(100))
                                        {
                                            isKeyBounce = false;
                                        }

                                        m_kbdLastTimeStamp = now;

                                        if (!isKeyBounce)
                                            Global.CommandModeController.CurrentCommandMode.KeyDownTopLevel(wk, ctrlKeyIsDown);

                                        m_lastKey = wk;
                                    }
                                }
                                else if (ctrlKeyIsDown && (wk == WindowsKey.Y || wk == WindowsKey.Z))
                                {

                                    if (wk == WindowsKey.Y || wk == WindowsKey.Z)
                                    {
                                        bool isKeyBounce = true;

                                        DateTime now = DateTime.Now;
                                        if (now - m_kbdLastTimeStamp > TimeSpan.FromMilliseconds(100))
                                        {
                                            isKeyBounce = false;
                                        }

                                        m_kbdLastTimeStamp = now;

                                        if (!isKeyBounce)
                                            Global.CommandModeController.CurrentCommandMode.KeyDownTopLevel(wk, ctrlKeyIsDown);

                                        m_lastKey = wk;
                                    }
                                }

                                m_lastKey = wk;
                            }
                            else
                            {
                                // This path is reached for a Z, Y or A event that is neither a
                                // release nor a fresh press, that is, a repeat while frozen. It
                                // clears the last key. The key-up is forwarded in the release
                                // branch above.
                                m_lastKey = 0;
                                if (Global.CommandModeController != null)
                                {
                                    if (bm == 1)
                                        Global.CommandModeController.CurrentCommandMode.KeyUpTopLevel(wk);
                                }
                            }
                        }
                    }

                    // Applies the table to the current key; the hook reads BlockNextHooks to
                    // swallow it.
                    if (BlockedKeys.ContainsKey(k) && BlockedKeys[k])
                    {
                        m_Keyboard.BlockNextHooks = true;
                    }
                }
                else
                {
                    // Outside editing mode no key is swallowed.
                    m_Keyboard.BlockNextHooks = false;
                }
            }
        }

        /// <summary>
        /// Last key recorded by the Backspace and Z/Y/A handling; Ctrl+A uses it to skip repeated A
        /// presses.
        /// </summary>
        private WindowsKey m_lastKey;

        /// <summary>
        /// Time of the last Ctrl+Z, Ctrl+Y or Ctrl+A press that passed the freeze, used for the 100
        /// ms bounce check.
        /// </summary>
        private DateTime m_kbdLastTimeStamp; 
        /// <summary>
        /// Set by a forwarded press and cleared on release, so held keys produce one KeyDown.
        /// </summary>
        private bool freezeBackKey = false;

        /// <summary>
        /// Time of the last wheel message; other messages within 150 ms of it keep mouse-move
        /// updates disabled.
        /// </summary>
        private DateTime m_lastMouseTimeStamp;

        /// <summary>
        /// Example: a wheel event at t=0 disables move updates; a message at t=100 ms keeps them
        /// disabled, and one at t=200 ms enables them, since only wheel events update the stamp.
        /// </summary>
        public void OnMouseInput(object sender, WinHooks.HookEventArgs e)
        {
            WinHooks.MouseMessages m = (WinHooks.MouseMessages)(int)e.wParam;

            DateTime now = DateTime.Now;

            if (m == WinHooks.MouseMessages.MouseWheel)
            {
                m_disableMouseMoveUpdates = true;
                m_lastMouseTimeStamp = now;
            }
            else
            {
                if (now - m_lastMouseTimeStamp < TimeSpan.FromMilliseconds(150))
                {
                    m_disableMouseMoveUpdates = true;
                }
                else
                {
                    m_disableMouseMoveUpdates = false;
                }
            }

            // Any mouse message re-enables key input except a left-button press, which turns it
            // off until the next message.
            AcceptKeyInput = true;
            if (m == WinHooks.MouseMessages.LeftButtonDown)
            {
                AcceptKeyInput = false;
            }

            // Moves are excluded, so the number box hears only clicks, wheel and similar messages.
            if (m != WinHooks.MouseMessages.MouseMove && ActiveNumberBox != null)
            {
                ActiveNumberBox.NewMouseEvent();
            }

            // While editing or while right clicks are blocked, a listed right-button release
            // clears BlockRightClick and ends the current command with true.
            if (SubDEditor.BlockRightClick || SubDEditor.IsEditingMode)
            {
                if (BlockedButtons.ContainsKey(m))
                {
                    if (m == WinHooks.MouseMessages.RightButtonUp)
                    {
                        SubDEditor.BlockRightClick = false;

                        SubDEditor.EndCurrentCommand(true);
                    }
                }

                // Right press and release are added together as blocking, keyed off the press
                // entry.
                if (!BlockedButtons.ContainsKey(WinHooks.MouseMessages.RightButtonDown))
                {
                    BlockedButtons.Add(WinHooks.MouseMessages.RightButtonDown, true);
                    BlockedButtons.Add(WinHooks.MouseMessages.RightButtonUp, true);
                }

                // Reset on every message so only messages listed in the table are swallowed.
                m_MouseHooks.BlockNextHooks = false;

                if (BlockedButtons.ContainsKey(m))
                {
                    m_MouseHooks.BlockNextHooks = BlockedButtons[m];

                    // These four selection filters let right clicks through to SolidWorks even
                    // while editing.
                    if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.SurfaceOrPlaneOrSketchForConstraint || DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForCenterSelection || DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForOrient || DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingRefMeshGeometry)
                    {
                        m_MouseHooks.BlockNextHooks = false;
                    }
                }
            }
            else
            {
                // Outside editing nothing is swallowed and the table is cleared, so the
                // right-button entries are added again in the next editing session.
                m_MouseHooks.BlockNextHooks = false;
                BlockedButtons.Clear();
            }
        }

        #endregion
    }
}
