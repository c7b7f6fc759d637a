using System.ComponentModel;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Avalonia.Input;
using System;
using System.Linq;
using Cursors = Teltazo.VPGATopLevelObjects.Cursors;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Top-level command mode that routes keyboard and mouse input to the current mode on the
    /// edited object's command stack, and lets the sub-object selection mode answer mouse events
    /// that the current mode does not lock.
    /// </summary>
    public class VPGACommandModeDistributor : AbstractTopLevelCommandMode
    {
        /// <summary>
        /// Modifier state is kept between events, so a key-up that never arrives leaves the flag
        /// set until the next key-down overwrites it.
        /// </summary>
        public bool ctrlPressed;
        public bool shiftPressed;
        public bool altPressed;

        /// <summary>
        /// Some commands will start a new command mode.
        /// The first command mode is this default mode.
        /// This variable gets the command mode manager
        /// used to manage the stack of sub commands.
        /// </summary>
        public CommandModeManager CommandModeMgr =>
            GeomObject == null ? null : GeomObject.CommandModeManager;

        /// <summary>
        /// Get the object that is the object that we are editing
        /// </summary>
        public AbsGeometricObject GeomObject => Global.OpenContext.GraphicObjContainer.EditObject;

        /// <summary>
        /// Filled in automatically when you begin the mode.
        /// </summary>
        /// <value></value>
        public VPGASubObjectSelectionCmdMode SubObjSelectionCmdMode { get; set; }

        /// <summary>
        /// The base receives no command, and the object is made the editing object right away,
        /// before BeginMode reads Global.CurrentEditingObject.
        /// </summary>
        public VPGACommandModeDistributor(AbsGeometricObject geomObj) : base(null)
        {
            GlobalCore.UICallback.SetEditingObject(geomObj, true);
        }

        /// <summary>
        /// Only the active viewport gets the current mode's drawing and the on-screen mode name;
        /// other viewports draw nothing from here.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                if (CommandModeMgr != null &&
                    CommandModeMgr.CurrentCommandMode != null)
                    CommandModeMgr.CurrentCommandMode.Render(viewport);

                //  Tell the user we are in command mode.
                if (CommandModeMgr != null &&
                    CommandModeMgr.CurrentCommandMode != null &&
                    Global.PlatformSettings.DisplayCommandModeName)
                {
                    // The mode name is drawn at the top-left corner with a leading indent and a
                    // trailing colon.
                    Viewport.DrawStringOnScreen("    " + CommandModeMgr.CurrentCommandMode.ToString() + ":",
                        5, 5, Global.PlatformSettings.TextColor,
                        18, ViewportFontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// Clears both the main command stack and the auxiliary modes of the controller.
        /// </summary>
        public void DeleteSelected()
        {
            Global.CommandModeController.ClearCommandStack();
            Global.CommandModeController.ClearAuxillaryCommandModes();
        }

        /*********************************************************************
         * BEGIN COMMAND MODE
         ********************************************************************/
        /// <summary>
        ///  Before you begin the mode, you have to specify the command
        /// </summary>
        public override void BeginMode()
        {
            // Leftover auxiliary modes are cleared first so they cannot take input meant for the
            // new selection mode.
            if (Global.CommandModeController != null)
                Global.CommandModeController.ClearAuxillaryCommandModes();

            AbsGeometricObject geomObj = Global.CurrentEditingObject;
            if (geomObj == null)
                IwAssert.Fails();

            // The first mode on the stack is the selection mode type that the edited object asks
            // for, and the mouse handlers rely on it through SubObjSelectionCmdMode.
            CommandModeMgr.PushCommandModeType(
                geomObj.GetSubObjectCommandModeType(), null);

            // If the pushed mode is not a VPGASubObjectSelectionCmdMode, this gives null and the
            // next line throws.
            SubObjSelectionCmdMode = CommandModeMgr.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
            
            SubObjSelectionCmdMode.Scale = true;
            SubObjSelectionCmdMode.Rotation = true;

            // Sketch objects turn off the scale and rotation handles that were switched on just
            // above.
            if (Global.CurrentEditingObject is VPGASketchObject)
            {
                SubObjSelectionCmdMode.Scale = false;
                SubObjSelectionCmdMode.Rotation = false;
            }
        }

        /// <summary>
        /// The selection mode is restarted first and then the current mode; these are the same
        /// object when nothing is stacked on top of it.
        /// </summary>
        public override void RestartMode()
        {
            if (SubObjSelectionCmdMode != null)
                SubObjSelectionCmdMode.RestartMode();

            if (CommandModeMgr != null &&
                CommandModeMgr.CurrentCommandMode != null)
                CommandModeMgr.CurrentCommandMode.RestartMode();
        }

        public override void PauseMode()
        {
            if (SubObjSelectionCmdMode != null)
                SubObjSelectionCmdMode.PauseMode();

            if (CommandModeMgr != null &&
                CommandModeMgr.CurrentCommandMode != null)
                CommandModeMgr.CurrentCommandMode.PauseMode();
        }

        /// <summary>
        /// Returns at once when no context is open, because the edited object is reached through
        /// it.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            if (Global.OpenContext == null)
                return;

            AbsGeometricObject geomObj =
                 Global.OpenContext.GraphicObjContainer.EditObject;

            if (CommandModeMgr != null)
                CommandModeMgr.ClearCommandStack();
        }



        /*********************************************************************
         * KEY METHODS
         ********************************************************************/
        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
           
            // With no command stack or current mode, keys are ignored and the modifier flags are
            // not updated.
            if (CommandModeMgr == null || CommandModeMgr.CurrentCommandMode == null)
                return;
            // Flags are set from the event modifiers, so a key-down also clears any flag that is
            // no longer held.
            ctrlPressed = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            shiftPressed = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            altPressed = e.KeyModifiers.HasFlag(KeyModifiers.Alt);

            // These ctrl hot keys are handled here and never reach the current mode.
            if (e.Key == Key.Z && ctrlPressed) // hot key for undo
            {
                GeomObject.Undo();
                return;
            }

            if (e.Key == Key.Y && ctrlPressed) // hot key for redo
            {
                GeomObject.Redo();
                return;
            }

            // Ctrl+X and Ctrl+C move through the camera history of the active viewport instead of
            // acting as cut and copy.
            if (e.Key == Key.X && ctrlPressed) // hot key for camera undo
            {
                Global.ActiveViewport.UndoCamera();
                return;
            }
            if (e.Key == Key.C && ctrlPressed) // hot key for camera redo
            {
                Global.ActiveViewport.RedoCamera();
                return;
            }
            // An exception from the mode does not propagate; it sets the severe-error flag and
            // forces a repaint.
            try
            {
                CommandModeMgr.CurrentCommandMode.KeyDown(sender, e);
            }

            catch
            {
                Global.SevereErrorExitCommand = true;
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Key-down path by key code. Modifier flags are only ever set here, never cleared;
        /// KeyUpTopLevel clears them.
        /// </summary>
        public override void KeyDownTopLevel(WindowsKey key, bool ctrlKeyPressed = false)
        {
            if (CommandModeMgr == null || CommandModeMgr.CurrentCommandMode == null)
                return;

            if (key == WindowsKey.ControlKey)
                ctrlPressed = true;
            else if (key == WindowsKey.ShiftKey)
                shiftPressed = true;
            else if (key == WindowsKey.AltKey)
                altPressed = true;
            //  Callers can report the ctrl key explicitly to emulate the application commands.
            if (ctrlKeyPressed)
            {
                ctrlPressed = true;
            }

            //  Process the hot keys.
            if (key == WindowsKey.Z && ctrlPressed)
            {
                // Undo runs only when the stack holds just the base mode, or when its first
                // element is the level-of-detail mode, so a nested command is not undone beneath
                // itself.
                if (CommandModeMgr.CommandModeStack.Count() == 1 || (CommandModeMgr.CommandModeStack.Count() > 1 && CommandModeMgr.CommandModeStack.ElementAt(0).GetType() == typeof(VPGALevelOfDetailCmdMode)))
                {
                    GlobalCore.UICallback.ExecuteUICommand("Undo");
                    GlobalCore.UICallback.RepaintMainWindow();
                }

                return;
            }

            if (key == WindowsKey.Y && ctrlPressed)
            {
                // Redo and select-all work only with a single mode on the stack.
                if (CommandModeMgr.CommandModeStack.Count() == 1)
                {
                    GlobalCore.UICallback.ExecuteUICommand("Redo");
                    GlobalCore.UICallback.RepaintMainWindow();
                }

                return;
            }

            if (key == WindowsKey.A && ctrlPressed)
            {
                if (CommandModeMgr.CommandModeStack.Count() == 1)
                {
                    GlobalCore.UICallback.ExecuteUICommand("Select All");
                    GlobalCore.UICallback.RepaintMainWindow();
                }
                return;
            }

            try
            {
                // Only Backspace is passed on to the current mode, rebuilt as an Avalonia event
                // with the current modifiers and a null sender.
                if (key == WindowsKey.Back)
                {
                    KeyEventArgs keyEventArg = new KeyEventArgs
                    {
                        Key = Key.Back,
                        KeyModifiers = AvaloniaInputState.Modifiers
                    };
                    CommandModeMgr.CurrentCommandMode.KeyDown(null, keyEventArg);
                }
            }

            catch
            {
                Global.SevereErrorExitCommand = true;
                Global.RepaintAllViews();
            }

        }



        public override void KeyUpTopLevel(object sender, KeyEventArgs e)
        {
            // Check Key Modifier on Application Key Events
            if (CommandModeMgr == null || CommandModeMgr.CurrentCommandMode == null)
                return;

            // Only the modifier flags for the released keys are cleared, and left and right keys
            // are handled the same way.
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
                ctrlPressed = false;
            else if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                shiftPressed = false;
            else if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt)
                altPressed = false;

            try
            {
                CommandModeMgr.CurrentCommandMode.KeyUp(sender, e);
            }
            catch
            {
                Global.SevereErrorExitCommand = true;
                Global.RepaintAllViews();
                return;
            }
            // Repaints after every key-up that the mode handles without an exception.
            Global.RepaintAllViews();
        }

        public override void KeyUpTopLevel(WindowsKey key)
        {
            //  Check the key modifier.
            if (CommandModeMgr == null || CommandModeMgr.CurrentCommandMode == null)
                return;
            if (key == WindowsKey.ControlKey)
                ctrlPressed = false;
            else if (key == WindowsKey.ShiftKey)
                shiftPressed = false;
            else if (key == WindowsKey.AltKey)
                altPressed = false;

            Global.RepaintAllViews();
        }

        /*********************************************************************
         * MOUSE METHODS
         ********************************************************************/
        public override void MouseDownTopLevel(object sender, IwMouseData e)
        {
            // The current mode gets the event first, and the selection mode only gets it
            // afterwards.
            if (CommandModeMgr == null ||
                CommandModeMgr.CurrentCommandMode == null)
                return;

            try
            {
                CommandModeMgr.CurrentCommandMode.MouseDown(sender, e);
            }
            catch
            {
                Global.SevereErrorExitCommand = true;
                Global.RepaintAllViews();
                return;
            }

            // The selection mode gets the press only when the current mode locks neither command
            // focus nor mouse-down and no gizmo is under the cursor.
            if (CommandModeMgr != null &&
                CommandModeMgr.CurrentCommandMode != null &&
                !CommandModeMgr.CurrentCommandMode.HasCommandFocusLocked() &&
                !CommandModeMgr.CurrentCommandMode.HasMouseDownLocked() &&
                !Global.OpenContext.GizmoObjContainer.GizmoUnderCursor)
            {
                //  If the command mode doesn't have command focus, and it doesn't have mouse down
                // focus then it is being controlled by this class.
                //  Don't end the current command mode if it is a sticky command mode.
                if (!CommandModeMgr.CurrentCommandMode.IsStickyCommand())
                    CommandModeMgr.PopCommandMode(false);

                //  Let the sub object mode respond to the mouse event.
                SubObjSelectionCmdMode.MouseDown(sender, e);

                // The transform gizmo is hidden while a sticky command stays on top.
                if (CommandModeMgr.CurrentCommandMode.IsStickyCommand() &&
                    SubObjSelectionCmdMode.XFormGizmo != null)
                    SubObjSelectionCmdMode.XFormGizmo.IsNodeVisible = false;
            }
        }

        public override void MouseUpTopLevel(object sender, IwMouseData e)
        {
            if (CommandModeMgr == null ||
                CommandModeMgr.CurrentCommandMode == null)
                return;

            //  Exit the command on a right click if needed
            if (e.RightButton && CommandModeMgr.CurrentCommandMode.RightClickExitsCommandMode())
            {
                CommandModeMgr.CurrentCommandMode.Accept();
                return;
            }

            try
            {
                CommandModeMgr.CurrentCommandMode.MouseUp(sender, e);
            }
            catch
            {
                Global.SevereErrorExitCommand = true;
                Global.RepaintAllViews();
                return;
            }
            // CurrentCommandMode is not null-checked again here, although the mode's MouseUp may
            // have popped the stack.
            if (CommandModeMgr != null &&
                !CommandModeMgr.CurrentCommandMode.HasCommandFocusLocked() &&
                !CommandModeMgr.CurrentCommandMode.HasMouseUpLocked() &&
                !Global.OpenContext.GizmoObjContainer.GizmoUnderCursor)
            {
                //  If the command mode doesn't have command focus, and it doesn't have mouse up
                // focus then it is being controlled by this class.
                //  Let the sub object mode respond to the mouse event.
                SubObjSelectionCmdMode.MouseUp(sender, e);

                if (CommandModeMgr.CurrentCommandMode.IsStickyCommand())
                {
                    if (SubObjSelectionCmdMode.XFormGizmo != null)
                        SubObjSelectionCmdMode.XFormGizmo.IsNodeVisible = false;
                    Global.RepaintAllViews();
                }
            }

            // The left-button flag is cleared on every release that gets past the right-click
            // exit.
            if (m_leftDown)
                m_leftDown = false;
        }

        public override void MouseHoverTopLevel(object sender, IwMouseData e)
        {
            if (CommandModeMgr == null ||
                CommandModeMgr.CurrentCommandMode == null)
                return;

            CommandModeMgr.CurrentCommandMode.MouseHover(sender, e);
        }

        public override void MouseWheelTopLevel(object sender, IwMouseData e)
        {
            if (CommandModeMgr == null ||
                CommandModeMgr.CurrentCommandMode == null)
                return;

            CommandModeMgr.CurrentCommandMode.MouseWheel(sender, e);

            // The current mode always sees the wheel event, and the selection mode sees it too
            // when focus is not locked and no gizmo is under the cursor.
            if (!CommandModeMgr.CurrentCommandMode.HasCommandFocusLocked() &&
                !Global.OpenContext.GizmoObjContainer.GizmoUnderCursor)
            {
                //  Don't handle gizmo motion or click -- gizmo command has the
                //  focus.
                //  Let the sub object mode respond to the mouse event.
                SubObjSelectionCmdMode.MouseWheel(sender, e);
            }
        }

        public override void MouseClickTopLevel(object sender, IwMouseData e)
        {
            if (CommandModeMgr == null ||
                CommandModeMgr.CurrentCommandMode == null)
                return;

            CommandModeMgr.CurrentCommandMode.MouseClick(sender, e);
        }

        public override void MouseMoveTopLevel(object sender, IwMouseData e)
        {
            if (CommandModeMgr == null ||
                CommandModeMgr.CurrentCommandMode == null)
                return;

            try
            {
                CommandModeMgr.CurrentCommandMode.MouseMove(sender, e);
            }
            catch
            {
                Global.SevereErrorExitCommand = true;
                Global.RepaintAllViews();
                return;
            }
            // When a gizmo is under the cursor, hover highlights on sub-objects are cleared so
            // they do not compete with the gizmo.
            if (CommandModeMgr.CurrentCommandMode != null &&
                !CommandModeMgr.CurrentCommandMode.HasCommandFocusLocked())
            {
                if (!Global.OpenContext.GizmoObjContainer.GizmoUnderCursor)
                {
                    //  Let the current sub object mode respond to the mouse event.
                    SubObjSelectionCmdMode.MouseMove(sender, e);
                }
                else
                    GeomObject.ClearSubObjectsUnderCursor(false, true);
            }
        }

        public override void MouseDoubleClickTopLevel(object sender, IwMouseData e)
        {
            if (CommandModeMgr == null ||
                CommandModeMgr.CurrentCommandMode == null)
                return;

            CommandModeMgr.CurrentCommandMode.MouseDoubleClick(sender, e);
        }

        /// <summary>
        /// Entering the viewport moves keyboard focus to the ribbon window.
        /// </summary>
        public override void MouseEnterTopLevel(object sender, EventArgs e)
        {
            GlobalCore.UICallback.FocusKeyboardOnRibbonWindow();
        }

        public override void MouseLeaveTopLevel(object sender, EventArgs e)
        {
            GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
        }


        /// <summary>
        /// This class contains command modes that are used in sub object commands where
        /// that require faces and edges to be selected.
        /// </summary>
        /// <typeparam name="TCommand"></typeparam>
        public class VPGAEditableSubDCommandCmdMode<TCommand> : VPGAEditableCommandCmdMode<TCommand>
            where TCommand : InteractiveSubDCommand
        {
            #region Lengths of Things Related to Selection

            /// <summary>
            /// This value is used in commands when the user has poor skills
            /// with selecting edges or changing the preview distances.  It can
            /// help the user if we use scale to the faces being moved to some
            /// amount of the average edge length.
            /// </summary>
            double m_averageEdgeLength;

            /// <summary>
            /// Last value set by UpdateAverageEdgeLength; it is zero until that method is called.
            /// </summary>
            public double AverageEdgeLength
            {
                get => m_averageEdgeLength;
                set => m_averageEdgeLength = value;
            }

            /// <summary>
            /// This method updates the average length of the edges surrounding
            /// the selected faces.
            /// </summary>
            public void UpdateAverageEdgeLength()
            {
                AverageEdgeLength = ComputeAvgLengthOfEdgesSurroundingSelection();
            }

            /// <summary>
            /// A method to compute average length of edges surrounding
            /// the selected faces.
            /// </summary>
            /// <returns></returns>
            public override double ComputeAvgLengthOfEdgesSurroundingSelection()
            {
                // Uses the edges around the selection, falling back to the edges of the selected
                // faces when there are none. Returns 0 after an assertion when no edges are found.
                // Example: edges of length 1, 2 and 3 give 2.
                if (this.SubDExec != null)
                {
                    IwTArray<IwPolyEdge> validEdges = new IwTArray<IwPolyEdge>();
                    validEdges = SubDExec.CurrentSelection.GetEdgesSurroundingSelection();

                    // Fall back to the edges of the selected poly faces.
                    if (validEdges.Size == 0)
                        validEdges = (SubDExec.CurrentSelection as PolyFaceSelection).GetPolyEdges();

                    if (validEdges.Size > 0)
                    {
                        double totalLength = 0.0;
                        for (int i = 0; i < validEdges.Size; i++)
                        {
                            totalLength += validEdges[i].Length();
                        }

                        return totalLength / validEdges.Size;
                    }
                }

                IwAssert.Fails();
                return 0.0;
            }

            #endregion
        } // End of class VPGAEditableSubDCommandCmdMode

        /// <summary>
        /// This class holds the general methods of mouse movements and
        /// state machine for editable commands that dont always require a
        /// face command.
        /// </summary>
        /// <typeparam name="TCommand"></typeparam>
        public class VPGAEditableCommandCmdMode<TCommand> : AbstractSubObjectCommandMode
            where TCommand : InteractiveSubDCommand
        {
            #region Calculating Cusor Position

            /// <summary>
            /// The last mouse position seen by the command mode.
            /// </summary>
            int mouseX;
            /// <summary>
            /// The last position is kept so that a mouse-up without coordinates still has the point
            /// where the drag ended.
            /// </summary>
            int mouseY;

            #endregion

            #region Command Related Methods and Data

            /// <summary>
            /// Get the command that is being operated on by the command mode.
            /// </summary>
            public new TCommand WorkingCommand
            {
                // The cast throws if CurrentCommand was set to a command of a different type.
                get => (TCommand)CurrentCommand;
                protected set {
                    // Setting the same command again returns early, so the property-changed
                    // handler is not attached twice.
                    if (value == CurrentCommand) return;
                    CurrentCommand = value;
                    if (value != null)
                        OnWorkingCommandSet();
                }
            }

            /// <summary>
            /// A new command of the mode's type on the edited Sub-D's executive, through the
            /// command's executive constructor; it is not sent.
            /// </summary>
            protected virtual TCommand CreateCommand()
            {
                return (TCommand)Activator.CreateInstance(typeof(TCommand), SubDExec)!;
            }

            /// <summary>
            /// The working command is assigned to this method, but the command
            /// is not created.  You need send command method to create the command.
            /// This will update the command if need arises.
            /// </summary>
            public override void UpdateCommandIfInvalid()
            {
                if (WorkingCommand != null)
                {
                    WorkingCommand.UpdateCommandIfInvalid();
                }
                Global.RepaintAllViews();
            }

            #endregion

            #region Mouse and Keyboard Methods

            public override void MouseDown(object sender, IwMouseData mData)
            {
                IwMouseData mouseData = mData;

                // A press over a hovered gizmo starts the gizmo drag and leaves the stored mouse
                // position unchanged.
                if (Global.OpenContext.GizmoObjContainer.HoverGizmo != null)
                    Global.OpenContext.GizmoObjContainer.OnBegin(mouseData.X, mouseData.Y);
                else
                {
                    mouseX = mouseData.X;
                    mouseY = mouseData.Y;
                }
            }

            public override void MouseMove(object sender, IwMouseData mData)
            {
                IwMouseData ma = mData;

                // Save off x and y so we never lose this info on mouse up.
                mouseX = ma.X;
                mouseY = ma.Y;

                // Picking runs before the gizmo hit test so that both see the same cursor
                // position.
                PickingExecutive.Instance.PerformPickingAt(mouseX, mouseY);

                //  Hit a pick.
                HitGizmoOnMove(ma.X, ma.Y);

                //  Make sure to call the super method.
                base.MouseMove(sender, mData);
            }

            /// <summary>
            /// Gizmo snapping runs before OnEnd, while the drag is still active.
            /// </summary>
            public override void MouseUp(object sender, IwMouseData mData)
            {
                if (Global.PlatformSettings.CommandGizmoEnabled)
                    SnapGizmoPlacements();

                Global.OpenContext.GizmoObjContainer.OnEnd();

                //  Notify manager about the end of a mouse button down/up sequence
                //  this is needed to enable proper mouse event locking with nested commands + command stack
                MouseButtonHeld = false;
            }

            /// <summary>
            /// Returning true hands all mouse events to the command, so the distributor never
            /// passes them to the selection mode.
            /// </summary>
            public override bool HasCommandFocusLocked()
            {
                return true;   // Always lock the gizmo with the commands.
            }
            #endregion

            /// <summary>
            /// A subclass is used to create a command
            /// </summary>
            /// <returns></returns>
            protected virtual GeomOperationTypes SendNewCommand()
            {
                WorkingCommand = CreateCommand();
                var result = WorkingCommand.Send();
                // A failed send resets the tweak table so the object does not keep partial edits
                // from the command.
                if (SubDObject != null && ((result & GeomOperationTypes.Error) == GeomOperationTypes.Error))
                    SubDObject.ResetBrepTweakTable();

                return result;
            }

            /// <summary>
            /// When accept is called, we have to make sure that the command methods orginate here.
            /// This is so that we can insure that the command ends with an exit on the stack, so
            /// that we can set up nested commands.
            /// </summary>
            public override void Accept()
            {
                // Accept pops this mode and commits the command; nothing else is expected to end
                // the command.
                Global.CommandModeController.PopCommandMode(true, false);
                Global.RepaintAllViews();
            }

            #region Event Linkages

            public virtual void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                UpdateCommandIfInvalid();

                // The preview is only rebuilt and repainted when the command shows a preview.
                if (WorkingCommand.ShowPreview)
                {
                    GeomObject.Invalidate(ValidationTypes.Geometry);
                    Global.RepaintAllViews();
                }
            }

            /// <summary>
            /// When the working command object is set, set up the event linkages.
            /// </summary>
            public virtual void OnWorkingCommandSet()
            {
                WorkingCommand.PropertyChanged += OnCommandPropChange;
            }
            #endregion

            /*******************************************************************************
             * BEGIN MODE
             */
            /// <summary>
            ///  Begin the commandMode.  This will start the command and tell it to render
            ///  a command preview.
            /// </summary>
            public override void BeginMode(CommandWithParameters workingCommand)
            {
                // A command passed in is used as it is; a new one is created and sent only when
                // none is passed.
                ErrorStartingMode = false;
                var result = GeomOperationTypes.None;
                //  Make a copy of the command that was created, or create it.
                if (workingCommand == null)
                    result = SendNewCommand();
                else
                    WorkingCommand = (TCommand)workingCommand;

                // Assign the working command
                if ((result & GeomOperationTypes.Error) != GeomOperationTypes.Error)
                {
                    //  We made the command so used it.
                    base.BeginMode(WorkingCommand);
                }
                else
                {
                    //  Don't let the user use the command.
                    ErrorStartingMode = true;
                }

                //  Do the intital preview
                if (result == GeomOperationTypes.None ||
                    result == GeomOperationTypes.None)
                {
                    GeomObject.Invalidate(ValidationTypes.All);
                    GeomObject.Invalidate(ValidationTypes.MeshGraphics);
                    GeomObject.Invalidate(ValidationTypes.Geometry);
                }

                Global.RepaintAllViews();
            }

            #region End Commands
            /********************************************************************************
             * END MODE
             */
            public override void EndMode(bool cancelCommand = false)
            {
                // After this mode ends, if the distributor is back on its selection mode, that
                // mode is put into the property grid.
                base.EndMode(cancelCommand);

                //  Get the current mode's current mode and store it in the property grid.
                if (Global.CommandModeController.CurrentCommandMode != null &&
                    Global.CommandModeController.CurrentCommandMode.GetType() == typeof(VPGACommandModeDistributor) &&
                    ((VPGACommandModeDistributor)Global.CommandModeController.CurrentCommandMode).CommandModeMgr.CurrentCommandMode != null &&
                    ((VPGACommandModeDistributor)Global.CommandModeController.CurrentCommandMode).CommandModeMgr.CurrentCommandMode.GetType() == typeof(VPGASubObjectSelectionCmdMode))
                {
                    var objectToSet = ((VPGACommandModeDistributor)Global.CommandModeController.CurrentCommandMode).CommandModeMgr.CurrentCommandMode;
                    GlobalCore.UICallback.SetPropertyGridObject(objectToSet);
                }
            }
            #endregion

            public override void RestartMode()
            {
                base.RestartMode();
            }
        }
    }
}
