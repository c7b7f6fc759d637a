/*
 * Runs an interactive mode for selecting top-level objects and their faces, edges or vertices by
 * clicking, box-dragging, keyboard shortcuts and the mouse wheel. Most selection edits build a
 * working selection, change it, and submit it as a SelectionCmd instead of changing the
 * executive's selection in place. The working selection is a copy of the executive's current
 * selection when its type matches CurrentSelectionType, and a new empty one otherwise. A mouse
 * down picks under the cursor or starts a box, a mouse move updates hover highlighting and the
 * box's far corner, and a mouse up turns the box into a selection. Many properties read and write
 * shared state on Global.OpenContext or its object executive. Repainting is held back through
 * GlobalCore.RepaintAllViewsDisabled during multi-step work and is requested once in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Selection command mode that keeps modifier-key state, box-drag corners and a typed numeric
    /// buffer across input events, and sends selection changes through the object executive.
    /// </summary>
    public class VPGATopLevelSelectionCmdMode : ObjectSelectionCommandMode
    {
        protected bool m_constrainedMove;
        protected bool m_connectedConstrainedSelection;
        public bool MultEdgesSelected;
        /// <summary>
        /// Holds the characters typed for a gizmo value: a minus sign, digits and periods. It is
        /// null until the first key is added, is emptied after a successful Enter, and is also
        /// emptied when parsing fails.
        /// </summary>
        private string kbdInput;
        public IwAxis2Placement GizmoLockPosition;
        public bool ButtonFlag;
        /// <summary>
        /// Screen-pixel corner where the box drag began, set by StartBoxSelecting on mouse down.
        /// </summary>
        private IwVector2d m_selectionBoxStart;
        /// <summary>
        /// Opposite box corner in screen pixels, moved by MouseMoveXY while IsBoxSelecting is true.
        /// </summary>
        private IwVector2d m_selectionBoxEnd;
        /// <summary>
        /// Evaluated on every access, so it always follows the executive of whichever context is
        /// open at that moment; nothing is cached.
        /// </summary>
        private ObjectExecutive ObjExecutive => Global.OpenContext.ObjectExec;

        /// <summary>
        /// Stores nothing locally: reads and writes Global.OpenContext, so the value is shared with
        /// every other user of that context. BrushSize and the expansion settings follow the same
        /// pattern.
        /// </summary>
        public EditingUpdateMode UpdatingModeForEditing
        {
            get
            {
                return Global.OpenContext.UpdatingModeForEditing;
            }
            set
            {
                Global.OpenContext.UpdatingModeForEditing = value;
            }
        }

        /// <summary>
        /// Decides which selection kind the working-selection helpers create or reuse. A current
        /// selection of another type is replaced by a fresh one instead of being edited.
        /// </summary>
        public TopologyType CurrentSelectionType
        {
            get
            {
                return ObjExecutive.CurrentSelectionType;
            }
            set
            {
                ObjExecutive.CurrentSelectionType = value;
            }
        }

        /// <summary>
        /// Writes straight to the executive's filter. The constructor sets it to Face for mesh
        /// objects, and MouseMoveXY passes it into hover hit testing.
        /// </summary>
        public TopologyType ActiveSelectionFilter
        {
            get
            {
                return ObjExecutive.ActiveSelectionFilter;
            }
            set
            {
                ObjExecutive.ActiveSelectionFilter = value;
            }
        }

        public SubObjectOptions ActiveFilterOptions
        {
            get
            {
                return ObjExecutive.ActiveFilterOptions;
            }
            set
            {
                ObjExecutive.ActiveFilterOptions = value;
            }
        }
        

        bool MouseDoubleClicking
        {
            get;
            set;
        }

        public bool ContinuousSelectionMode
        {
            get;
            set;
        }

        public int BrushSize
        {
            get
            {
                return Global.OpenContext.BrushSize;
            }
            set
            {
                Global.OpenContext.BrushSize = value;
            }
        }

        /// <summary>
        /// Kept only on this mode, unlike the ring count and angle below, which live on the open
        /// context.
        /// </summary>
        public bool AdvancedExpansionEnabled
        {
            get;
            set;
        }
        
        public int AdvancedExpansionRings
        {
            get
            {
                return Global.OpenContext.AdvancedExpansionRings;
            }
            set
            {
                Global.OpenContext.AdvancedExpansionRings = value;
            }
        }

        public double AdvancedExpansionAngle
        {
            get
            {
                return Global.OpenContext.AdvancedExpansionAngle;
            }
            set
            {
                Global.OpenContext.AdvancedExpansionAngle = value;
            }
        }
        /// <summary>
        /// Clamps writes to the range 1.1 to 1000 before storing them on the context. For example,
        /// 0.5 becomes 1.1, 5000 becomes 1000, and 50 is stored unchanged. Reads return the context
        /// value as is.
        /// </summary>
        public double SensitiveTransformFactor
        {
            get
            {
                return Global.OpenContext.SensitiveTransformFactor;
            }
            set
            {
                if (value < 1.1)
                {
                    value = 1.1;
                }
                else if (value > 1000)
                {
                    value = 1000;
                }
                Global.OpenContext.SensitiveTransformFactor = value;
            }
        }
        public bool SensitiveTransformMode
        {
            get
            {
                return Global.OpenContext.UseSensitiveTransforms;
            }
            set
            {
                Global.OpenContext.UseSensitiveTransforms = value;
            }
        }

        /// <summary>
        /// Sets the fence distance to 15. When the object being edited is a VPGAMeshObject, it also
        /// switches the shared executive filter to faces, so the filter stays changed after this
        /// mode ends.
        /// </summary>
        public VPGATopLevelSelectionCmdMode(AbsGeometricObject geomObject)
            : base(false, null)
        {
            MouseDownFenceDistance = 15;
            if (Global.CurrentEditingObject is VPGAMeshObject)
            {
                ObjExecutive.ActiveSelectionFilter = TopologyType.Face;
            }
        }

        /// <summary>
        /// Submits the selection by wrapping it in a SelectionCmd. Every editing method below ends
        /// here instead of assigning the executive's selection directly.
        /// </summary>
        protected void SendSelection(AbstractTopologySelection selection)
        {
            SelectionCmd cmd = new SelectionCmd(ObjExecutive, selection);
            cmd.Send();
        }

        /// <summary>
        /// Reuses the current selection only when it exists and has the same type as
        /// CurrentSelectionType. Edits then go to the result of Copy(), and the executive's
        /// selection changes only through SendSelection.
        /// </summary>
        private AbstractTopologySelection GetWorkingSelection()
        {
            AbstractTopologySelection workingSelection;
            if ((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType))
            {
                workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                workingSelection = ObjExecutive.CurrentSelection.Copy();
            }
            return workingSelection;
        }

        /// <summary>
        /// Flips one ordinal in the working selection and submits it.
        /// </summary>
        public virtual void ToggleSelection(int ordinal)
        {
            AbstractTopologySelection workingSelection;
            if ((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType))
            {
                workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                workingSelection = ObjExecutive.CurrentSelection.Copy();
            }
            workingSelection.ToggleIndex(ordinal);
            this.SendSelection(workingSelection);

        }

        /// <summary>
        /// With toggleOffOnly, only ordinals that are already selected are flipped, so nothing is
        /// newly added. Example: with {1,2} selected and ordinals {2,3}, the result is {1} when
        /// toggleOffOnly is set and {1,3} when it is not.
        /// </summary>
        public virtual void ToggleSelection(IwTArray<int> ordinals, bool toggleOffOnly = false)
        {
            AbstractTopologySelection workingSelection;
            if ((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType))
            {
                workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                workingSelection = ObjExecutive.CurrentSelection.Copy();
            }
            foreach (int ordinal in ordinals)
            {
                if (toggleOffOnly)
                {
                    if (workingSelection.IsSelected(ordinal))
                    {
                        workingSelection.ToggleIndex(ordinal);
                    }
                }
                else
                {
                    workingSelection.ToggleIndex(ordinal);
                }
            }
            this.SendSelection(workingSelection);
        }

        /// <summary>
        /// Always starts from a new selection of the current type, so any earlier selection, even
        /// of the same type, is replaced by the full set.
        /// </summary>
        public virtual void SelectAll()
        {
            AbstractTopologySelection workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            workingSelection.SelectAll();
            this.SendSelection(workingSelection);
        }

        /// <summary>
        /// Inverts a copy of the current selection, or a newly created one when the types differ.
        /// </summary>
        public virtual void SelectInvert()
        {
            AbstractTopologySelection workingSelection = GetWorkingSelection();
            workingSelection.Invert();
            this.SendSelection(workingSelection);
        }

        /// <summary>
        /// Virtual hook that EndMode and AcceptAndPopCommandMode call when something is selected.
        /// </summary>
        public virtual void ClearSelection()
        {
        }

        /// <summary>
        /// Returns false when no executive is available, so callers can use it before an object
        /// context exists.
        /// </summary>
        public bool IsAnythingSelected()
        {
            if (ObjExecutive != null && ObjExecutive.GetSelectionCount() > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds one ordinal, passing null as the second argument of Add. Re-adding an ordinal that
        /// is already present depends on Add.
        /// </summary>
        public virtual void AddToSelection(int ordinal)
        {
            AbstractTopologySelection workingSelection;
            if ((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType))
            {
                workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                workingSelection = ObjExecutive.CurrentSelection.Copy();
            }
            workingSelection.Add(ordinal, null);
            this.SendSelection(workingSelection);
        }

        /// <summary>
        /// The sequence is enumerated exactly once, in the same pass that adds its items.
        /// </summary>
        public virtual void AddToSelection(IEnumerable<int> ordinals)
        {
            AbstractTopologySelection workingSelection;
            if ((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType))
            {
                workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                workingSelection = ObjExecutive.CurrentSelection.Copy();
            }

            foreach (int ordinal in ordinals)
            {
                workingSelection.Add(ordinal, null);
            }

            this.SendSelection(workingSelection);
        }

        public virtual void RemoveFromSelection(int ordinal)
        {
            AbstractTopologySelection workingSelection;
            if ((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType))
            {
                workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                workingSelection = ObjExecutive.CurrentSelection.Copy();
            }
            workingSelection.Remove(ordinal);
            this.SendSelection(workingSelection);
        }

        public virtual void RemoveFromSelection(IwTArray<int> ordinals)
        {
            AbstractTopologySelection workingSelection;
            if ((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType))
            {
                workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                workingSelection = ObjExecutive.CurrentSelection.Copy();
            }
            foreach (int ordinal in ordinals)
            {
                workingSelection.Remove(ordinal);
            }

            this.SendSelection(workingSelection);
        }

        /// <summary>
        /// When bClearOldSelection is true, a fresh selection is used even if the types match, so
        /// the result holds only the given indices. Example: {1,2} selected plus indices {5} gives
        /// {1,2,5}, or {5} when clearing.
        /// </summary>
        public virtual void SelectList(IwTArray<int> indices, bool bClearOldSelection = false)
        {
            AbstractTopologySelection workingSelection;
            if (((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType)) || (bClearOldSelection))
            {
                workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                workingSelection = ObjExecutive.CurrentSelection.Copy();
            }
            foreach (int index in indices)
            {
                workingSelection.Add(index, null);

            }
            this.SendSelection(workingSelection);
        }

        public virtual void DeselectList(IwTArray<int> indices)
        {
            AbstractTopologySelection workingSelection;
            if ((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType))
            {
                workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                workingSelection = ObjExecutive.CurrentSelection.Copy();
            }
            foreach (int index in indices)
            {
                workingSelection.Remove(index);
            }
            this.SendSelection(workingSelection);
        }

        /// <summary>
        /// Flips each index by checking IsSelected, then calling Remove or Add. An index listed
        /// twice is flipped twice, so {5,5} leaves index 5 as it was.
        /// </summary>
        public virtual void ToggleList(IwTArray<int> indices)
        {
            AbstractTopologySelection workingSelection;
            if ((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType))
            {
                workingSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                workingSelection = ObjExecutive.CurrentSelection.Copy();
            }
            foreach (int index in indices)
            {
                if (workingSelection.IsSelected(index))
                {
                    workingSelection.Remove(index);
                }
                else
                {
                    workingSelection.Add(index, null);
                }
            }
            this.SendSelection(workingSelection);
        }

        /// <summary>
        /// Reports that this mode keeps command focus.
        /// </summary>
        public virtual bool HasCommandFocusLocked()
        {
            return true;
        }


        #region scaled rotate stuff
        /// <summary>
        /// Accepts "-" alone so a minus sign can begin the buffer. Anything else must parse as an
        /// Int32, which excludes "." and multi-character key names. The period is handled
        /// separately in NumericKeyDown.
        /// </summary>
        private bool IsNumeric(string num)
        {
            if (num == "-")
            {
                return true;
            }
            try
            {
                Convert.ToInt32(num);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// May return null when no numeric key has been typed yet.
        /// </summary>
        public string GetCurrentKeyboardString()
        {
            return this.kbdInput;
        }

        /// <summary>
        /// Runs only while a gizmo is selected. Steps in order: Enter parses the buffer and applies
        /// it, Backspace removes the last character, the period key appends ".", and any key string
        /// that passes IsNumeric is appended. Example: keys 1, 2, period, 5, Enter build "12.5" and
        /// pass 12.5 to SetSelectedGizmoValue.
        /// </summary>
        public virtual void NumericKeyDown(object sender, KeyEventArgs e)
        {
            if(IsAnyGizmoSelected())
            {
                if (e != null)
                {
                    KeyConverter converter = new KeyConverter();
                    string keyCharacter = converter.ConvertToString(e.Key);
                    try
                    {
                        if (e.Key == Key.Enter)
                        {
                            // Parses with the invariant culture so "." is the decimal separator on
                            // every locale. A parse failure lands in the catch and empties the
                            // buffer.
                            double typedNumber = Convert.ToDouble(this.kbdInput, System.Globalization.CultureInfo.InvariantCulture);
                            SetSelectedGizmoValue(typedNumber);
                            this.kbdInput = "";
                        }

                    }
                    catch
                    {
                        this.kbdInput = "";
                    }
                    // Backspace on an empty or null buffer does not return here. It falls through
                    // to the checks below, where the key's string is tested but is not numeric.
                    if(e.Key == Key.Back)
                    {
                        if(this.kbdInput != null && this.kbdInput.Length > 0)
                        {
                            var j = kbdInput.Length - 1;
                            this.kbdInput = kbdInput.Remove(j, 1);
                            return;
                        }
                    }
                    if(e.Key == Key.OemPeriod)
                    {
                        kbdInput += ".";
                        return;
                    }
                    // Relies on the converter's string for the key. Only strings equal to "-" or
                    // parsing as an integer are appended.
                    if (IsNumeric(keyCharacter))
                    {
                        kbdInput += keyCharacter;
                    }
                }
            }
        }

        

        /// <summary>
        /// Set to the press point on mouse down.
        /// </summary>
        public IwVector2d LastMouseDragPoint
        {
            get;
            set;
        }
        public bool LeftMouseIsDown
        {
            get;
            set;
        }
        public bool DraggingWithLMBDown
        {
            get;
            set;
        }
        public bool BoxSelection
        {
            get;
            set;
        }
        public bool MouseButtonHeldOnGizmo
        {
            get;
            set;
        }
        public bool MouseIsDown
        {
            get;
            set;
        }

        public double MouseDownFenceDistance
        {
            get;
            set;
        }
        public bool AddedGeometryOnMouseDown
        {
            get;
            set;
        }

        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            if (!CtrlHeld)
            {
                CtrlHeld = e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl;
            }

            if (e.Key == Key.A && CtrlHeld)
            {
                GlobalCore.UICallback.ExecuteCommand("GeomObjSelectAllCommand");
                return;
            }
            if (e.Key == Key.I && CtrlHeld)
            {
                GlobalCore.UICallback.ExecuteCommand("GeomObjSelectInvertCommand");
                return;
            }
            if (!ShiftHeld)
            {
                ShiftHeld = e.Key == Key.LeftShift || e.Key == Key.RightShift;
            }

            if(CtrlHeld || ShiftHeld)
            {
                SetGizmoVisibility(false);
            }
            
            NumericKeyDown(sender, e);
        }

        /// <summary>
        /// Draws only in the active viewport. The help text goes at offset 5,5, and the drag
        /// rectangle is drawn while a box is in progress. ComputeAndDrawSelectionBox is called for
        /// the viewport whether or not a box is active.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                int top = (int)Global.ActiveViewport.Height;
                Viewport.DrawHelpStringsOnScreen(new string[]
                {
                    "   Object Selection Mode:",
                    "",
                    "Select: Left Click",
                    "Add Selection: Hold Shift",
                    "Toggle Selection: Hold Ctrl",
                    "Select All: Ctrl+A",
                    "Select Invert: Ctrl+I",
                    "",
                    "Inside: Drag Selection Right",
                    "Crossing: Drag Selection Left"

                }, 5, 5, Global.PlatformSettings.TextColor);

                if (IsBoxSelecting)
                {
                    DrawSelectionBox();
                }
                ComputeAndDrawSelectionBox(viewport);

            }
        }

        public virtual void DisconnectSelectionCallbacks()
        {
        }


        /// <summary>
        /// Order: disconnect callbacks, clear any selection, pop this mode with both flags false,
        /// then repaint.
        /// </summary>
        public override void AcceptAndPopCommandMode()
        {
            DisconnectSelectionCallbacks();
            if (IsAnythingSelected())
            {
                ClearSelection();
            }
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Clears a modifier flag only when that modifier key itself is released, so releasing
        /// another key leaves the flags unchanged.
        /// </summary>
        public override void KeyUpTopLevel(object sender, KeyEventArgs e)
        {
            KeyEventArgs keyEvent = e;
            if (keyEvent != null)
            {
                if (CtrlHeld)
                {
                    if (keyEvent.Key == Key.LeftCtrl || keyEvent.Key == Key.RightCtrl)
                    {
                        CtrlHeld = false;
                    }
                }
                if (ShiftHeld)
                {
                    if (keyEvent.Key == Key.LeftShift || keyEvent.Key == Key.RightShift)
                    {
                        ShiftHeld = false;
                    }
                }
            }
        }

        /// <summary>
        /// Polls the physical key state instead of using the event-tracked flags, and overwrites
        /// CtrlHeld and ShiftHeld with it. The A key or AdditiveMode turns on adding geometry, and
        /// Ctrl+Shift or CopyMode turns on copying. Example: Ctrl and Shift both down gives add,
        /// toggle and copy all true.
        /// </summary>
        public override void SetSelectionFilters()
        {
            CtrlHeld = NativeMethods.IsKeyDown(WindowsKey.ControlKey);
            ShiftHeld = NativeMethods.IsKeyDown(WindowsKey.ShiftKey);

            AddToSelectionOption = ShiftHeld;
            ToggleSelectionOption = CtrlHeld;
            AddGeometryOption = (NativeMethods.IsKeyDown(WindowsKey.A) ||
                this.AdditiveMode);
            CopyGeometryOption = (CtrlHeld && ShiftHeld) || this.CopyMode;
        }

        /// <summary>
        /// Suppresses repaints for the whole press and restores them in finally, which also runs on
        /// the early returns. Right and middle presses record the press point and return without
        /// selecting. A left press picks, selects the closest hit using the live modifier keys, or
        /// clears the selection when nothing is hit.
        /// </summary>
        public override void MouseDownTopLevel(object sender, IwMouseData mData)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                this.MouseIsDown = true;

                bool right = mData.RightButton || mData.MiddleButton;
                bool bDoubleClicking = this.MouseDoubleClicking;
                MouseDownPt = new IwVector2d(mData.X, mData.Y);
                LastMouseDragPoint = MouseDownPt;
                this.DraggingWithLMBDown = false;
                this.BoxSelection = false;
                int screenX = mData.X;
                int screenY = mData.Y;
                MouseDownPt = new IwVector2d(screenX, screenY);

                if (right)
                {
                    return;
                }

                if (Global.OpenContext == null)
                {
                    return;
                }
                bool foundSomething = false;
                Dictionary<AbsGeometricObject, AbsGeometricObject> geomToPickDict = null;

                // A hover hit left by MouseMoveXY counts as found without picking again. On this
                // path no box selection is started.
                if (Global.HitUnderMouse != null)
                {
                    foundSomething = true;
                }
                else
                {
                    // Clears old hits and runs occlusion picking at the cursor. Each visible
                    // command is then asked to pick, and a single success is enough to set
                    // foundSomething.
                    Global.ClearSelectionHits();
                    // Perform the picking to take advantage of occlusion
                    PickingExecutive.Instance.PerformPickingAt(screenX, screenY);
                    var objectsToPick = Global.OpenContext.GraphicObjContainer.GetVisibleCommandsInTree();
                    MoveReferenceNodesToEnd(objectsToPick);
                    foreach (AbstractTopLevelCommand topLevelCmd in objectsToPick)
                    {
                        if (topLevelCmd.Pick(screenX, screenY))
                        {
                            foundSomething = true;
                        }
                    }
                    // The box starts on this path even when something was hit. It is cancelled
                    // below once a closest object is selected.
                    StartBoxSelecting(new IwVector2d(screenX, screenY));
                }


                if (!foundSomething)
                {
                    GlobalCore.UICallback.ClearContextMenu(false);

                    // Without toggle or add options, clicking empty space clears the executive's
                    // selection. With them, the existing selection stays.
                    if (!this.ToggleSelectionOption && !this.AddToSelectionOption)
                    {
                        ObjExecutive.ClearSelection();
                    }
                    GlobalCore.UICallback.RefreshObjectViewer();
                    Global.RepaintAllViews();
                    GlobalCore.UICallback.RepaintMainWindow();
                    return;
                }

                // Shift is checked after Ctrl, so with both held the mode is AddToSelectionList.
                SelectAction nSelectMode = SelectAction.ClearSelectionListFirst;
                if (NativeMethods.IsKeyDown(WindowsKey.ControlKey))
                {
                    nSelectMode = SelectAction.ToggleSelection;
                }
                if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
                {
                    nSelectMode = SelectAction.AddToSelectionList;
                }

                SelectionHit closestHit = Global.GetClosestSelectionHit();

                AbsGeometricObject closestObject = closestHit.hitNode;

                if (closestObject != null && geomToPickDict != null)
                {
                    if ((geomToPickDict.Count > 0) && geomToPickDict.ContainsKey(closestObject))
                    {
                        closestObject = geomToPickDict[closestObject];
                    }
                }

                // Reset so the next press picks fresh instead of reusing this hover hit.
                Global.HitUnderMouse = null;

                if (closestObject != null)
                {
                    this.IsBoxSelecting = false;
                    ObjExecutive.SelectWithClosestHit(closestHit, closestObject, nSelectMode);
                    // Re-runs hover picking at the same point so the highlighting reflects the new
                    // selection.
                    this.MouseMoveXY(screenX, screenY, true);
                }
                GlobalCore.UICallback.RefreshObjectViewerSelections();
                GlobalCore.UICallback.RepaintMainWindow();
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
            
        }

        /// <summary>
        /// A right release that moved less than RightClickMoveTolerance from the press opens the
        /// context menu, for the first selected object or with no object. Any other release while a
        /// box is active resolves the box. Example: with a tolerance of 5, a 3-pixel right drag
        /// shows the menu.
        /// </summary>
        public override void MouseUpTopLevel(object sender, IwMouseData mData)
        {
            int screenX = mData.X;
            int screenY = mData.Y;
            IwVector2d XY = new IwVector2d(screenX, screenY);
            double distanceStarted = XY.DistanceBetween(this.MouseDownPt);
            if (mData.RightButton && distanceStarted < Global.PlatformSettings.RightClickMoveTolerance)
            {
                IwTArray<AbsGeometricObject> selectedObjs = ObjExecutive.GetSelectedGeometryObjects();
                if (selectedObjs != null && selectedObjs.Size > 0)
                {
                    AbsGeometricObject geomObj = selectedObjs[0];
                    GlobalCore.UICallback.LoadNodeContextMenu(geomObj, screenX, screenY, null);
                }
                else
                {
                    GlobalCore.UICallback.LoadNodeContextMenu(null, screenX, screenY, null);
                }
            }
            else if (this.IsBoxSelecting)
            {
                this.SelectWithinBox();
                Global.RepaintAllViews();
            }
        }

        public override void MouseClickTopLevel(object sender, IwMouseData mData)
        {
        }

        /// <summary>
        /// Set by StartBoxSelecting. Cleared when a click selects an object and at the end of
        /// SelectWithinBox.
        /// </summary>
        bool IsBoxSelecting
        {
            get;
            set;
        }

        /// <summary>
        /// Both corners start equal, so the box has zero size until the mouse moves.
        /// SelectWithinBox ignores a box with zero width or height.
        /// </summary>
        void StartBoxSelecting(IwVector2d startPoint)
        {
            this.IsBoxSelecting = true;
            m_selectionBoxStart = startPoint;
            m_selectionBoxEnd = m_selectionBoxStart;
        }

        /// <summary>
        /// Casts view rays through corner1, (corner2.x, corner1.y) and (corner1.x, corner2.y). The
        /// spans between their origins give the x and y axes and sizes, and the view direction is
        /// the third axis. The depth interval is unbounded, so the box covers everything behind the
        /// rectangle. A width below 1e-12 returns a default-constructed box.
        /// </summary>
        IwPseudoBox MakeScreenSpaceBox(IwVector2d corner1, IwVector2d corner2)
        {
            Global.ActiveViewport.CreateWorldSpaceRay((int)corner1.x, (int)corner1.y, out IwVector3d ptStart, out IwVector3d viewDir);
            Global.ActiveViewport.CreateWorldSpaceRay((int)corner2.x, (int)corner1.y, out IwVector3d ptEnd, out viewDir);
            Global.ActiveViewport.CreateWorldSpaceRay((int)corner1.x, (int)corner2.y, out IwVector3d ptYAxis, out viewDir);
            viewDir.Unitize();

            IwPseudoBox boundingVolume = new IwPseudoBox();
            IwVector3d xAxis = ptEnd - ptStart;
            double xDim = xAxis.Length();
            if (xDim < 1e-12)
            {
                return boundingVolume;
            }
            xAxis.Unitize();
            IwVector3d yAxis = ptYAxis - ptStart;
            double yDim = yAxis.Length();
            yAxis.Unitize();
            boundingVolume.SetBasis(xAxis, yAxis, viewDir);
            // Expresses ptStart in the frame spanned by xAxis and yAxis. Each interval then runs
            // from that point across the positive size, which points toward the other corners, so
            // either drag direction gives the same volume.
            IwAxis2Placement box = new IwAxis2Placement(IwVector3d.Zero, xAxis, yAxis);
            IwVector3d transformedStart = box.InvertPoint3d(ptStart);
            IwExtent1d xInterval = new IwExtent1d(transformedStart.x, transformedStart.x + xDim);
            IwExtent1d yInterval = new IwExtent1d(transformedStart.y, transformedStart.y + yDim);
            IwExtent1d zInterval = new IwExtent1d(double.MinValue, double.MaxValue);
            boundingVolume.SetIntervals(xInterval, yInterval, zInterval);
            return boundingVolume;
        }


        /// <summary>
        /// Requires non-zero width and height, otherwise it only ends the box. It tries the
        /// executive's screen-box selection of filtered sub-objects first, then a world-space
        /// sub-object pass, then whole-object selection.
        /// </summary>
        void SelectWithinBox()
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                if (m_selectionBoxStart.x != m_selectionBoxEnd.x && m_selectionBoxStart.y != m_selectionBoxEnd.y)
                {
                    // Ctrl has priority over Shift here. Toggle wins, then add, otherwise the old
                    // selection is replaced.
                    SelectAction mode = this.ToggleSelectionOption ? SelectAction.ToggleSelection : (this.AddToSelectionOption ? SelectAction.AddToSelectionList : SelectAction.ClearSelectionListFirst);

                    if (ObjExecutive.SelectFilteredSubObjectsInScreenBox(m_selectionBoxStart, m_selectionBoxEnd, mode))
                    {
                        // The return still runs the finally block, so repainting is turned back on
                        // and requested.
                        this.IsBoxSelecting = false;
                        return;
                    }

                    IwPseudoBox selectionVolume = MakeScreenSpaceBox(m_selectionBoxStart, m_selectionBoxEnd);

                    // True when the drag went left to right. It is passed as the
                    // must-be-completely-inside flag, which matches the help text where a
                    // rightward drag selects only enclosed items.
                    bool crossingMode = m_selectionBoxStart.x < m_selectionBoxEnd.x;
                    if (SelectTopLevelSubObjectsWithinBox(selectionVolume, crossingMode))
                    {
                        GlobalCore.UICallback.RefreshObjectViewerSelections();
                    }
                    else
                    {
                        IwVector3d sphereCenter;
                        IwVector3d pt = new IwVector3d();
                        IwTArray<AbsGeometricObject> allObjs = new IwTArray<AbsGeometricObject>();
                        // The selection is reset before the objects are gathered. The gathered
                        // objects are then added with AddToSelectionList, whatever mode was
                        // computed above.
                        ObjExecutive.ResetSelection();

                        foreach (AbsGeometricObject nextObj in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree())
                        {
                            if (nextObj != null && nextObj.IsNodeVisible && nextObj.IsNodeSelectable)
                            {
                                // Cheap pre-test: an object is tested with IsInsideOf only if its
                                // bounding-sphere center lies closer to the volume than its
                                // radius. Example: radius 2 at distance 3 is skipped.
                                nextObj.WorldSpaceBoundingBox.ComputeSphereBound(out sphereCenter, out double radius);
                                if (selectionVolume.DistanceToPoint(sphereCenter, out pt) < radius)
                                {
                                    if (nextObj.IsInsideOf(selectionVolume, crossingMode))
                                    {
                                        allObjs.Add(nextObj);
                                    }
                                }
                            }
                        }
                        Global.OpenContext.ObjectExec.Select(allObjs, SelectAction.AddToSelectionList);
                        GlobalCore.UICallback.RefreshObjectViewer();
                        
                    }

                }
                this.IsBoxSelecting = false;
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Lets the executive handle filtered sub-objects first. Otherwise, for each selected
        /// object that already holds a non-empty selection other than faces, it fence-selects in
        /// that same topology type and sends the result through that object's own executive. It
        /// returns true if any such object was found, even when its fence returned null.
        /// </summary>
        bool SelectTopLevelSubObjectsWithinBox(IwPseudoBox selectionBox, bool mustBeCompletelyInsideBox)
        {
            SelectAction selectAction = this.ToggleSelectionOption ? SelectAction.ToggleSelection : (this.AddToSelectionOption ? SelectAction.AddToSelectionList : SelectAction.ClearSelectionListFirst);

            if (ObjExecutive.SelectFilteredSubObjects(selectionBox, mustBeCompletelyInsideBox, selectAction))
            {
                return true;
            }

            // check top-level object selection - these don't go through all the graphic nodes so we're missing any previously selected node items...
            IwTArray<AbsGeometricObject> selectedObjects = ObjExecutive.GetSelectedGeometryObjects();
            if (selectedObjects == null)
            {
                return false;
            }

            bool foundSubobjectSelection = false;
            foreach (AbsGeometricObject obj in selectedObjects)
            {
                AbstractExecutive absExec = obj?.AbsExecutive;
                AbstractTopologySelection currentSelection = absExec?.CurrentSelection;
                if (currentSelection != null && currentSelection.GetSelectionCount() > 0 && currentSelection.SelectionType != TopologyType.Face)
                {
                    foundSubobjectSelection = true;
                    IwTArray<int> fenceFound = obj.FenceSelection(currentSelection.SelectionType, selectionBox, mustBeCompletelyInsideBox, false, default(IwVector3d), out bool bIsFirstObj, out IwAxis2Placement transform);
                    if (fenceFound != null)
                    {
                        AbstractTopologySelection newSelection = currentSelection.Copy();
                        // Without toggle or add options, the copy is emptied so only the fenced
                        // indices remain.
                        if (!this.ToggleSelectionOption && !this.AddToSelectionOption)
                        {
                            newSelection.Clear();
                        }

                        bool notEmpty = false;
                        
                        if(this.ToggleSelectionOption)
                        {
                            notEmpty = true;
                            foreach (int newIndex in fenceFound)
                            {
                                newSelection.ToggleIndex(newIndex);
                            }
                        }
                        else
                        {
                            // The first and second markers are reset only when the selection was
                            // empty and the fence found more than one index. Example: empty plus
                            // {4,7} resets them and sets First to 4 if bIsFirstObj is true, while
                            // empty plus {4} leaves them unchanged.
                            if (newSelection.GetSelectionCount() == 0 && fenceFound.Size > 1)
                            {
                                notEmpty = true;

                            }
                            foreach (int newIndex in fenceFound)
                            {
                                newSelection.Add(newIndex);
                            }

                        }


                        if (notEmpty)
                        {
                            newSelection.FirstObjectSelected = -1;
                            newSelection.SecondObjectSelected = -1;
                            if (bIsFirstObj && fenceFound.Size > 0)
                            {
                                newSelection.FirstObjectSelected = fenceFound[0];
                                newSelection.FirstObjectTransform = transform;
                            }
                        }
                        SelectionCmd selCmd = new SelectionCmd(absExec, newSelection);
                        selCmd.Send();
                        // Invalidates the object's sub-object selection state after sending the
                        // command.
                        obj.Invalidate(ValidationTypes.SubObjectSelection);
                    }
                }
            }
            return foundSubobjectSelection;
        }

        /// <summary>
        /// Returns the corners in order around the rectangle: start, (start.x,end.y), end,
        /// (end.x,start.y). Each pair of neighbours, with the last wrapping to the first, forms one
        /// edge.
        /// </summary>
        IwTArray<IwVector2d> GetSelectionBoxCorners()
        {
            IwVector2d p1 = m_selectionBoxStart;
            IwVector2d p2 = new IwVector2d(m_selectionBoxStart.x, m_selectionBoxEnd.y);
            IwVector2d p3 = m_selectionBoxEnd;
            IwVector2d p4 = new IwVector2d(m_selectionBoxEnd.x, m_selectionBoxStart.y);
            return new IwTArray<IwVector2d>() { p1, p2, p3, p4 };
        }

        void DrawSelectionBox()
        {
            var corners = GetSelectionBoxCorners();

            // Red marks a left-to-right drag, where only enclosed items are selected, and purple
            // marks a right-to-left drag.
            var col = m_selectionBoxStart.x < m_selectionBoxEnd.x ? Color.Red : Color.Purple;

            Viewport.DrawScreenSpaceLine(corners[0], corners[1], 2, col);
            Viewport.DrawScreenSpaceLine(corners[1], corners[2], 2, col);
            Viewport.DrawScreenSpaceLine(corners[2], corners[3], 2, col);
            Viewport.DrawScreenSpaceLine(corners[3], corners[0], 2, col);
        }

        /// <summary>
        /// Does nothing while mouse moves are globally disabled. LeftMouseIsDown is updated only
        /// after MouseMoveXY, so during that call it still holds the previous event's value.
        /// </summary>
        public override void MouseMoveTopLevel(object sender, IwMouseData mData)
        {
            if (Global.MouseMoveDisabled)
            {
                return;
            }
            int screenX = mData.X;
            int screenY = mData.Y;
            bool leftButtonPressed = mData.LeftButton;
            bool rightButtonPressed = mData.RightButton;
            if (leftButtonPressed || rightButtonPressed)
            {
                MouseIsDown = true;
            }
            else
            {
                MouseIsDown = false;
            }
            MouseMoveXY(screenX, screenY, leftButtonPressed);
            LeftMouseIsDown = leftButtonPressed;
            LastMouseMove = new IwVector2d(screenX, screenY);
        }


        /// <summary>
        /// Saves the previous repaint-suppression state and restores it, instead of forcing false,
        /// so that a call from MouseDownTopLevel leaves that method's suppression in place. It
        /// re-picks under the cursor for hover highlighting and moves the box's far corner while a
        /// box is active.
        /// </summary>
        public override void MouseMoveXY(int screenX, int screenY, bool leftButtonPressed)
        {
            bool wasDisabled = GlobalCore.RepaintAllViewsDisabled;
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                if (Global.OpenContext == null)
                {
                    return;
                }

                if (Global.ObjectUnderMouse != null)
                    Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);

                Global.ClearSelectionHits();
                PickingExecutive.Instance.PerformPickingAt(screenX, screenY);
                bool foundSomething = false;
                var objectsToPick = Global.OpenContext.GraphicObjContainer.GetVisibleCommandsInTree();
                foreach (AbstractTopLevelCommand topLevelCmd in objectsToPick)
                {
                    // Hover picking checks visibility and selectability and tests all sub-object
                    // types.
                    if (topLevelCmd.IsNodeVisible &&
                        topLevelCmd.IsNodeSelectable &&
                        topLevelCmd.Pick(screenX, screenY, IwSubObjectFilterType.AllSubObjectTypes))
                    {
                        foundSomething = true;
                    }
                }
                if (!foundSomething)
                {
                    // With nothing under the cursor, the old hover object is invalidated, both
                    // hover hits are cleared and the default cursor is restored.
                    if (Global.ObjectUnderMouse != null)
                    {
                        Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);
                        AbsGeometricObject oldHit = Global.ObjectUnderMouse;
                        Global.HitUnderMouse = null;
                        Global.LastHitUnderMouse = null;
                    }

                    GlobalCore.UICallback.SetDefaultCursor();
                }
                else
                {
                    SelectionHit closestHit = Global.GetClosestSelectionHit();

                    if (Global.ObjectUnderMouse != null)
                    {
                        // When the hover moves to a different node, the old one is invalidated and
                        // its hit becomes the last hit.
                        if (closestHit.hitNode != Global.ObjectUnderMouse)
                        {
                            Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);
                            Global.LastHitUnderMouse = Global.HitUnderMouse;
                            Global.HitUnderMouse = null;
                        }
                    }
                    if (closestHit.hitNode != null)
                    {
                        if (Global.ObjectUnderMouse != Global.LastObjectUnderMouse)
                        {
                            Global.LastHitUnderMouse = Global.HitUnderMouse;
                        }
                        closestHit.hitNode.SetHitUnderMouse(closestHit, 1, this.ActiveSelectionFilter);

                        VPGAMeshObject mesh = closestHit.hitNode as VPGAMeshObject;
                        if(mesh != null)
                        {
                            // For mesh hits, the mesh's filter options are set to group and angle
                            // selection, and the hover hit is set again so it is computed with
                            // those options.
                            mesh.MeshExec.ActiveFilterOptions = SubObjectOptions.SelectGroup | SubObjectOptions.SelectByAngle;
                            closestHit.hitNode.SetHitUnderMouse(closestHit, 1, this.ActiveSelectionFilter);
                        }
                        if (Global.ObjectUnderMouse != null)
                        {
                            Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);
                        }
                    }

                    
                }

                GlobalCore.UICallback.RefreshObjectViewerSelections();

                // Extends the box to the cursor, so Render and SelectWithinBox see the current
                // drag extent.
                if (this.IsBoxSelecting)
                {
                    m_selectionBoxEnd = new IwVector2d(screenX, screenY);
                }
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = wasDisabled;
                Global.RepaintAllViews();
            }
        }

        private static void MoveReferenceNodesToEnd(IwTArray<AbstractTopLevelCommand> objectsToPick)
        {
        }

        /// <summary>
        /// Only sets the flag, which MouseDownTopLevel reads into a local.
        /// </summary>
        public override void MouseDoubleClickTopLevel(object sender, IwMouseData mData)
        {
            int screenX = mData.X;
            int screenY = mData.Y;
            this.MouseDoubleClicking = true;
        }

        /// <summary>
        /// Grows by one ring with an angle argument of 90, then adds the grown items' UniqueId
        /// values as ordinals. The current selection must be non-null; MouseWheelTopLevel checks
        /// this before calling.
        /// </summary>
        public void ExpandSelection()
        {
            IwTArray<int> newPolyVerts = new IwTArray<int>();
            foreach (IIdentifiable selectedItem in ObjExecutive.CurrentSelection.GetTopologyForSelectionGrow(1, 90.0))
            {
                newPolyVerts.Add(selectedItem.UniqueId);
            }
            AddToSelection(newPolyVerts);
        }

        /// <summary>
        /// Removes the items returned by the shrink query, matched by UniqueId. Same non-null
        /// precondition as ExpandSelection.
        /// </summary>
        public void ShrinkSelection()
        {
            IwTArray<int> newPolyVerts = new IwTArray<int>();
            foreach (IIdentifiable selectedItem in ObjExecutive.CurrentSelection.GetTopologyForSelectionShrink())
            {
                newPolyVerts.Add(selectedItem.UniqueId);
            }
            RemoveFromSelection(newPolyVerts);
        }

        /// <summary>
        /// Works only when a current selection exists. A positive delta grows it and a negative one
        /// shrinks it. A zero delta changes nothing but still invalidates and repaints.
        /// </summary>
        public override void MouseWheelTopLevel(object sender, IwMouseData mData)
        {
            LeftMouseIsDown = false;

            int screenX = mData.X;
            int screenY = mData.Y;
            int delta = mData.Delta;
            if (ObjExecutive.CurrentSelection != null)
            {
                if (delta > 0)
                {
                    ExpandSelection();
                }
                else if (delta < 0)
                {
                    ShrinkSelection();
                }
                Invalidate(ValidationTypes.SubObjectSelection);
                Global.RepaintAllViews();
            }
        }

        public void AddToSelection(IwPseudoBox pseudoBox, bool mustBeCompletelyInsideBox, bool frontFacingOnly, IwVector3d viewVector)
        {
            IwTArray<int> newObjects;
            // When the filter holds 9999, the selection type is taken from the class of the
            // current selection, or Vertex if nothing is selected. Any other filter value is used
            // directly.
            if ((int)ObjExecutive.ActiveSelectionFilter == 9999)
            {
                if (ObjExecutive.GetSelectionCount() > 0)
                {
                    AbstractTopologySelection curSel = ObjExecutive.CurrentSelection;
                    // A current selection that matches none of the three pairs leaves
                    // CurrentSelectionType unchanged.
                    if (curSel is PolyFaceSelection || curSel is FaceSelection)
                    {
                        this.CurrentSelectionType = TopologyType.Face;
                    }
                    else if (curSel is PolyEdgeSelection || curSel is EdgeSelection)
                    {
                        this.CurrentSelectionType = TopologyType.Edge;
                    }
                    else if (curSel is PolyVertexSelection || curSel is VertexSelection)
                    {
                        this.CurrentSelectionType = TopologyType.Vertex;
                    }
                }
                else
                {
                    this.CurrentSelectionType = TopologyType.Vertex;
                }
            }
            else
            {
                this.CurrentSelectionType = ObjExecutive.ActiveSelectionFilter;

            }
            newObjects = new IwTArray<int>();
            AbstractTopologySelection newSelection;
            if ((ObjExecutive.CurrentSelection == null) || (ObjExecutive.CurrentSelection.SelectionType != this.CurrentSelectionType))
            {
                newSelection = AbstractTopologySelection.CreateSelection(ObjExecutive, this.CurrentSelectionType);
            }
            else
            {
                newSelection = ObjExecutive.CurrentSelection.Copy();
            }

            // Without toggle or add options, the working selection is emptied before new indices
            // are added.
            if (!this.ToggleSelectionOption && !this.AddToSelectionOption)
            {
                newSelection.Clear();
            }

            bool notEmpty = false;
            if (this.ToggleSelectionOption)
            {
                notEmpty = true;
                foreach (int newIndex in newObjects)
                {
                    newSelection.Add(newIndex);
                }
            }
            else
            {
                if (newSelection.GetSelectionCount() == 0 && newObjects.Size > 1)
                {
                    notEmpty = true;
                }
                foreach (int newIndex in newObjects)
                {
                    newSelection.Add(newIndex);
                }
            }

            // The first and second markers are reset to -1 only when notEmpty was set, that is in
            // toggle mode or when an empty selection receives more than one index.
            if (notEmpty && newSelection != null)
            {
                newSelection.FirstObjectSelected = -1;
                newSelection.SecondObjectSelected = -1;
            }

            this.SendSelection(newSelection);
        }

        /// <summary>
        /// Resets input state and hands this mode to the property grid, so the public settings
        /// above become editable there.
        /// </summary>
        public override void BeginMode()
        {
            ContinuousSelectionMode = false;
            this.LeftMouseIsDown = false;
            GlobalCore.UICallback.SetPropertyGridObject(this);
        }

        public override string ToString()
        {
            return string.Format("Top Level Object Editing");
        }

        /// <summary>
        /// Clears any selection and the context menu, then repaints. cancelCommand does not change
        /// what happens.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            this.LeftMouseIsDown = false;

            if (IsAnythingSelected())
            {
                ClearSelection();
            }
            GlobalCore.UICallback.ClearContextMenu(false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Unlike EndMode, pausing keeps the selection and only clears the mouse flag and the
        /// context menu.
        /// </summary>
        public override void PauseMode()
        {
            this.LeftMouseIsDown = false;
            GlobalCore.UICallback.ClearContextMenu(false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Hands this mode back to the property grid when the mode resumes.
        /// </summary>
        public override void RestartMode()
        {
            this.LeftMouseIsDown = false;
            GlobalCore.UICallback.SetPropertyGridObject(this);
        }
        #endregion
    }
}
