/*
 * Two viewport command modes: a general object-selection mode and a transient mode for picking one
 * object to insert. In the selection mode, mouse down picks the visible geometric objects under
 * the cursor. A hit on reference geometry is swapped for the clone that was picked, and the
 * closest hit is selected with click, Shift or Ctrl rules, or handed to an edit callback in
 * single-click mode. Every left click also starts a rubber-band box. Mouse move refreshes the
 * hover highlight through Global's hit-under-mouse fields and stretches the box. Mouse up either
 * opens a context menu on a right click that did not move or turns the box into a selection. The
 * transient mode uses its own pick filter and insertion callback, and exits on a right-button
 * release.
 */
using Avalonia.Input;
using System;
using System.Collections.Generic;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Default top-level selection mode. The box fields and the single-click flag live on the
    /// instance, and the hover and hit state is kept in Global.
    /// </summary>
    public class ObjectSelectionCommandMode : AbstractTopLevelCommandMode
    {
        // Use a callback pattern to allow
        // plugin to override default edit graphic object command behavior
        public delegate void EditGraphicObject(AbsGeometricObject graphObj);

        /// <summary>
        /// When set, SelectInternal calls this instead of selecting the object and calling its
        /// Edit.
        /// </summary>
        private EditGraphicObject m_editGraphicObject;
        /// <summary>
        /// When true, a left click that hits an object pops the current mode and edits that object
        /// instead of changing the selection.
        /// </summary>
        private bool m_pickOnSingleClick;

        /// <summary>
        /// Hot-key text mapped to a command name, for example "Ctrl-A" to GeomObjSelectAllCommand.
        /// It is built on the first key press and matched as an exact string.
        /// </summary>
        private Dictionary<string, string> KeyToCommandMap;

        /// <summary>
        /// Screen-pixel corner where the box drag began. It is set on left mouse down and equals
        /// m_selectionBoxEnd until the mouse moves.
        /// </summary>
        private IwVector2d m_selectionBoxStart;
        /// <summary>
        /// Moving corner of the box, updated by MouseMoveInternal while IsBoxSelecting is true.
        /// </summary>
        private IwVector2d m_selectionBoxEnd;

        /// <summary>
        /// Draws only in the active viewport. Other viewports get neither the box nor the help
        /// text.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                if (IsBoxSelecting)
                {
                    DrawSelectionBox();
                }
                ComputeAndDrawSelectionBox(viewport);
                string[] helpStr =
                {
                    "   Object Selection Mode:", "",
                    "Select: Left Click",
                    "Add Selection: Hold Shift",
                    "Toggle Selection: Hold Ctrl",
                    "Select All: Ctrl+A",
                    "Select Invert: Ctrl+I",
                    "",
                    "Inside: Drag Selection Right",
                    "Crossing: Drag Selection Left",
                };
                // The help text is placed 5 pixels from the viewport's left and top edges.
                Viewport.DrawHelpStringsOnScreen(helpStr, 5, 5, Global.PlatformSettings.TextColor);
            }
        }

        /// <summary>
        /// Leaves the edit callback null and single-click picking off, so hits are handled by
        /// ordinary selection.
        /// </summary>
        public ObjectSelectionCommandMode(CommandWithParameters cmd) : base(cmd)
        {
        }

        public ObjectSelectionCommandMode(bool pickOnSingleClick = false, EditGraphicObject editCallback = null) : base(null)
        {
            m_editGraphicObject = editCallback;
            m_pickOnSingleClick = pickOnSingleClick;
        }

        /// <summary>
        /// Replaces any auxiliary modes with a single gizmo mode. It then clears the editing object
        /// and shows this mode in the property grid.
        /// </summary>
        public override void BeginMode()
        {
            if (Global.CommandModeController != null)
            {
                Global.CommandModeController.ClearAuxillaryCommandModes();
                // Clear out any aux modes.
                Global.CommandModeController.AddAuxillaryCommandMode(new GizmoCommandMode());
            }

            if (GlobalCore.UICallback != null)
            {
                GlobalCore.UICallback.RefreshObjectViewer();
            }

            GlobalCore.UICallback.SetEditingObject(null, false);
            GlobalCore.UICallback.SetPropertyGridObject(this);
        }

        /// <summary>
        /// Differs from BeginMode in two ways: it does nothing without an open context, and it
        /// makes this mode the editing object instead of clearing it.
        /// </summary>
        public override void RestartMode()
        {
            if (Global.OpenContext == null) return;
            if (Global.CommandModeController != null)
            {
                Global.CommandModeController.ClearAuxillaryCommandModes();
                // Clear out any aux modes.
                Global.CommandModeController.AddAuxillaryCommandMode(new GizmoCommandMode());
            }

            if (GlobalCore.UICallback != null)
            {
                GlobalCore.UICallback.RefreshObjectViewer();
            }

            GlobalCore.UICallback.SetEditingObject(this, false);
            GlobalCore.UICallback.SetPropertyGridObject(this);
        }

        /// <summary>
        /// Clears the context menu and the property grid but keeps the auxiliary modes. EndMode
        /// also removes those.
        /// </summary>
        public override void PauseMode()
        {
            if (GlobalCore.UICallback != null)
            {
                GlobalCore.UICallback.ClearContextMenu(false);
                GlobalCore.UICallback.SetPropertyGridObject(null);
            }
        }

        public override void EndMode(bool cancelCommand = false)
        {
            if (GlobalCore.UICallback != null)
            {
                GlobalCore.UICallback.ClearContextMenu(false);
                GlobalCore.UICallback.SetPropertyGridObject(null);
            }
            if (Global.CommandModeController != null)
            {
                // Clear out any aux modes.
                Global.CommandModeController.ClearAuxillaryCommandModes();
            }
        }

        /// <summary>
        /// Builds a key string from the Ctrl state and the key name. With Ctrl held, pressing A
        /// gives "Ctrl-A", which runs GeomObjSelectAllCommand. Pressing Ctrl itself gives
        /// "Ctrl-LeftCtrl", which has no entry and goes to the base handler.
        /// </summary>
        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            if (KeyToCommandMap == null)
            {
                KeyToCommandMap = new Dictionary<string, string>();
                KeyToCommandMap.Add("Ctrl-A", "GeomObjSelectAllCommand");
                KeyToCommandMap.Add("Ctrl-I", "GeomObjSelectInvertCommand");
            }

            // CtrlHeld is set before the string is built, so the Ctrl press itself already carries
            // the "Ctrl-" prefix. KeyUpTopLevel clears it.
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                CtrlHeld = true;
            }

            var keyString = new System.Text.StringBuilder();
            if (CtrlHeld) keyString.Append("Ctrl-");
            keyString.AppendFormat("{0}", e.Key.ToString());
            var hotKeyString = keyString.ToString();
            string command = null;
            // Only exact matches run a command. Any other key falls through to the base handler.
            if (KeyToCommandMap.ContainsKey(hotKeyString))
            {
                command = KeyToCommandMap[hotKeyString];
            }

            if (command != null)
            {
                GlobalCore.UICallback.ExecuteCommand(command);
            }
            else
            {
                base.KeyDownTopLevel(sender, e);
            }
        }

        /// <summary>
        /// Clears CtrlHeld when either Ctrl key is released, so later keys lose the "Ctrl-" prefix.
        /// </summary>
        public override void KeyUpTopLevel(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                CtrlHeld = false;
            }

            base.KeyUpTopLevel(sender, e);
        }

        public override void MouseDownTopLevel(object sender, IwMouseData e)
        {
            // Middle and right buttons are both treated as a right click.
            MouseDownInternal(e.X, e.Y, (e.RightButton || e.MiddleButton));
        }
        public virtual void MouseDownInternal(int x, int y, bool rightClick)
        {
            // The down point is stored even for right clicks. MouseUpTopLevel compares against it
            // to spot a right click that did not move.
            MouseDownPt = new IwVector2d(x, y);

            // A right click goes no further: no picking, no selection change and no box.
            if (rightClick == true) return;
            if (Global.OpenContext == null) return;
            // Hits are cleared before picking so that GetClosestSelectionHit sees only this
            // click's hits.
            Global.ClearSelectionHits();
            PickingExecutive.Instance.PerformPickingAt(x, y);
            // What gets moused over is affected by reference nodes
            // First determine reference geometry that is under the mouse.
            var objectsToPick = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
            // Reference geometry is moved behind its clones so that the clones are picked first.
            MoveReferenceNodesToEnd(objectsToPick);

            // Maps each hit object's reference geometry to that object, so a closest hit on shared
            // reference geometry can be turned back into the clone the user clicked.
            var refGeomToCloneDict = new Dictionary<AbsGeometricObject, AbsGeometricObject>();
            bool pickedObject = false;
            foreach (var obj in objectsToPick)
            {
                if (obj != null && obj.Pick(x, y, obj))
                {
                    pickedObject = true;
                    // Add on reference geometry
                    if (obj.ReferenceGeometry != null)
                    {
                        refGeomToCloneDict.Add(obj.ReferenceGeometry, obj);
                    }
                }
            }

            // The box starts on every left click, hit or not. A click without a drag is later
            // rejected by the 3-pixel test in SelectWithinBox.
            StartBoxSelecting(new IwVector2d(x, y));
            if (pickedObject == false)
            {
                // Don't mess with the context menu here.
                GlobalCore.UICallback.ClearContextMenu(false);
                // A click on empty space clears the selection unless the toggle or add option is
                // on.
                if (ToggleSelectionOption == false && AddToSelectionOption == false)
                {
                    Global.OpenContext.ObjectExec.ClearSelection();
                }

                GlobalCore.UICallback.RefreshObjectViewerSelections();
                Global.RepaintAllViews();
                GlobalCore.UICallback.RepaintMainWindow();
            }
            else
            {
                // Plain click replaces the selection and Ctrl toggles. Shift is checked last, so
                // with both keys held Shift wins and the object is added.
                SelectAction action = SelectAction.ClearSelectionListFirst;
                if (NativeMethods.IsKeyDown(WindowsKey.ControlKey) == true)
                {
                    action = SelectAction.ToggleSelection;
                }
                if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey) == true)
                {
                    action = SelectAction.AddToSelectionList;
                }
                var closestHit = Global.GetClosestSelectionHit();
                {
                    AbsGeometricObject editNode = closestHit.hitNode;
                    if (editNode is not null && refGeomToCloneDict is not null && refGeomToCloneDict.Count > 0
                        && refGeomToCloneDict.ContainsKey(editNode))
                    {
                        // The closest hit was reference geometry, so its clone is used instead.
                        editNode = refGeomToCloneDict[editNode];
                    }
                    Global.HitUnderMouse = null;
                    if (editNode is not null)
                    {
                        if (m_pickOnSingleClick)
                        {
                            // The current mode is popped before the object is selected or edited.
                            Global.CommandModeController.PopCommandMode(false, false);
                            SelectInternal(editNode);
                        }
                        else
                        {
                            Global.OpenContext.ObjectExec.Select(editNode, action);
                        }
                    }
                    Global.RepaintAllViews();
                    GlobalCore.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Either the edit callback takes the object, or the object becomes the only selection and
        /// is opened for editing.
        /// </summary>
        private void SelectInternal(AbsGeometricObject editNode)
        {
            if (editNode is not null)
            {
                if (m_editGraphicObject != null)
                {
                    // Take over the edit graphic object command.
                    m_editGraphicObject(editNode);
                }
                else
                {
                    Global.OpenContext.ObjectExec.Select(editNode, SelectAction.ClearSelectionListFirst);
                    editNode.Edit(EditOptionsFlags.None);
                }
            }
        }

        /// <summary>
        /// A right release at exactly the down pixel opens the context menu for the first selected
        /// object, or an empty-space menu when nothing is selected. Any other release ends an
        /// active box.
        /// </summary>
        public override void MouseUpTopLevel(object sender, IwMouseData mData)
        {
            int x = mData.X, y = mData.Y;
            if (mData.RightButton && x == MouseDownPt.x && y == MouseDownPt.y)
            {
                var geomObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
                if (geomObjects is not null && geomObjects.Size>0)
                {
                    AbsGeometricObject editNode = geomObjects[0];
                    GlobalCore.UICallback.LoadNodeContextMenu(editNode, x, y, null);
                }
                else
                {
                    GlobalCore.UICallback.LoadNodeContextMenu(null, x, y, null);
                }
            }
            else if (IsBoxSelecting)
            {
                SelectWithinBox();
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Middle or right drags without the left button return early, so the hover highlight and
        /// the box do not change.
        /// </summary>
        public override void MouseMoveTopLevel(object sender, IwMouseData e)
        {
            if (e.MiddleButton || e.RightButton)
            {
                if (!e.LeftButton)
                    return;
            }
            MouseMoveInternal(e.X, e.Y, e.LeftButton);
        }

        /// <summary>
        /// Updates the highlighted object under the cursor and stretches the selection box. Each
        /// object that stops being hovered is invalidated so its highlight is redrawn off.
        /// </summary>
        private void MouseMoveInternal(int screenX, int screenY, bool leftButtonDown)
        {
            if (Global.OpenContext == null)
                return;

            PickingExecutive.Instance.PerformPickingAt(screenX, screenY);
            Global.ClearSelectionHits();
            bool pickedObject = false;
            var objectsToPick = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
            foreach (AbsGeometricObject gobj in objectsToPick)
            {
                if (gobj.Pick(screenX, screenY, null) == true) pickedObject = true;
            }

            bool repaint = false;
            // Nothing is under the cursor: the old hover object loses its hit and highlight, and
            // the cursor goes back to the default.
            if (!pickedObject)
            {
                // Some objects might still be picked even though we picked nothing
                if (Global.ObjectUnderMouse != null)
                {
                    var oldObject = Global.ObjectUnderMouse;
                    oldObject.Invalidate(ValidationTypes.GraphicAttributes);
                    Global.HitUnderMouse = null;
                    Global.LastHitUnderMouse = null;
                    repaint = true;
                }
                GlobalCore.UICallback.SetDefaultCursor();
                repaint = true;
            }
            else
            {
                // The new object under the mouse is closest one to the camera.
                SelectionHit hit = Global.GetClosestSelectionHit();
                // OK we picked an object, that may not be the previously ObjectUnderMouse.
                if (Global.ObjectUnderMouse != null && Global.ObjectUnderMouse != hit.hitNode)
                {
                    // The object is not the same as previous object, so the highlight geometry
                    // must be recomputed correctly for previous object (turned off)
                    // This is why we keep only one viewport visible in edit mode.
                    var oldObject = Global.ObjectUnderMouse;
                    // The previously hovered object is invalidated so that its highlight is
                    // rebuilt without the hover state.
                    oldObject.Invalidate(ValidationTypes.GraphicAttributes);
                    Global.LastHitUnderMouse = Global.HitUnderMouse;
                    Global.HitUnderMouse = null;
                    repaint = true;
                }

                if (hit.hitNode != null)
                {
                    // The previous hit is saved only when the hovered object has changed since the
                    // last update.
                    if (Global.ObjectUnderMouse != Global.LastObjectUnderMouse)
                    {
                        Global.LastHitUnderMouse = Global.HitUnderMouse;
                    }
                    Global.HitUnderMouse = hit;
                    repaint = true;
                    // Invalidate the new Hit Object.
                    Global.ObjectUnderMouse.Invalidate(ValidationTypes.GraphicAttributes);
                }
            }

            // The box end follows the cursor. The box is drawn by Render on the next repaint.
            if (IsBoxSelecting)
            {
                m_selectionBoxEnd = new IwVector2d(screenX, screenY);
                repaint = true;
            }

            // Even if the screen doesn't change, we still need to repaint 
            // because a kernel object gets marked dirty when it gets displayed after
            // a tessellation.
            if (repaint == true)
            {
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Example: for [R, C1, X, C2], where C1 and C2 are VPGASubDObjects whose ReferenceGeometry
        /// is R, the result is [C1, X, C2, R]. Reference objects are collected in a HashSet, so
        /// each is appended once. Any collected reference is appended even if it was not in the
        /// input list.
        /// </summary>
        private static void MoveReferenceNodesToEnd(IwTArray<AbsGeometricObject> objectsToPick)
        {
            // For each reference node in the list of objects to pick, move it to the end of the list,
            // since it's clones are in the container as well, causing the objectToPick 
            // list to has two of the same object in it, reference geometry and it's clones, 
            // but the reference geom may come first. 
            // VPGASubDObjects are graphical objects linking geometry to (possibly) multiple VPGASubD references geometry.
            var referenceNodesInArray = new HashSet<AbsGeometricObject>();
            var endOfList = new IwTArray<AbsGeometricObject>();
            for (int i = 0; i < objectsToPick.Size; i++)
            {
                if (objectsToPick[i] is VPGASubDObject newObj && newObj.ReferenceGeometry is AbsGeometricObject refGeomObj)
                {
                    referenceNodesInArray.Add(refGeomObj);
                }
            }

            foreach (var sddObj in objectsToPick)
            {
                if (!referenceNodesInArray.Contains(sddObj)) endOfList.Add(sddObj);
            }

            objectsToPick.Clear();
            foreach (var obj in endOfList) objectsToPick.Add(obj);
            foreach (var obj in referenceNodesInArray) objectsToPick.Add(obj);
        }

        /// <summary>
        /// Edits the hovered object after making it the only selection. With nothing hovered, it
        /// edits the single selected object, if any.
        /// </summary>
        public override void MouseDoubleClickTopLevel(object sender, IwMouseData e)
        {
            if (Global.ObjectUnderMouse != null)
            {
                var obj = Global.ObjectUnderMouse;
                if (obj != null)
                {
                    Global.OpenContext.ObjectExec.Select(obj, SelectAction.ClearSelectionListFirst);
                    obj.Edit(EditOptionsFlags.None);
                }
            }
            else
            {
                var obj = Global.OpenContext.ObjectExec.GetSingleSelectedObject();
                obj?.Edit(EditOptionsFlags.None);
            }

            // Cancels the box started by the preceding mouse down, so the following mouse up does
            // not run a box selection.
            IsBoxSelecting = false;
        }

        public override void MouseEnterTopLevel(object sender, EventArgs e)
        {
        }

        public override void MouseLeaveTopLevel(object sender, EventArgs e)
        {
        }

        #region SelectionBox

        /// <summary>
        /// Set on left mouse down. Cleared when the box is resolved, and also by a double click.
        /// </summary>
        private bool IsBoxSelecting { get; set; }

        private void StartBoxSelecting(IwVector2d startPoint)
        {
            IsBoxSelecting = true;

            m_selectionBoxStart = startPoint;
            m_selectionBoxEnd = m_selectionBoxStart;
        }

        /// <summary>
        /// Casts rays at three screen points: corner1, (corner2.x, corner1.y) and (corner1.x,
        /// corner2.y). The X axis runs from the first ray's origin to the second, and Y from the
        /// first to the third. When the drag goes left, X points left, so xLen stays positive.
        /// </summary>
        private IwPseudoBox MakeScreenSpaceBox(IwVector2d corner1, IwVector2d corner2)
        {
            // This function creates a PseudoBox that is a 3D frustum in the intended viewport, 
            // but it is only used for a screen space comparison on intervals[0] and intervals[1].
            // The local X axis is created by crossing the corner1-corner2 vector with the view vector,
            // and the Y axis is created similarly.

            Global.ActiveViewport.CreateWorldSpaceRay((int)corner1.x, (int)corner1.y, out var basis1, out var view);
            Global.ActiveViewport.CreateWorldSpaceRay((int)corner2.x, (int)corner1.y, out var basis2, out view);
            Global.ActiveViewport.CreateWorldSpaceRay((int)corner1.x, (int)corner2.y, out var basis3, out view);
            // The view direction comes from the last ray cast and is shared by all three.
            view.Unitize();

            var pseudoBox = new IwPseudoBox();

            var x = basis2 - basis1;
            var xLen = x.Length();
            x.Unitize();
            // A box with zero width returns without a basis or intervals.
            if (xLen < 1e-12) return pseudoBox;

            var y = basis3 - basis1;
            var yLen = y.Length();
            y.Unitize();

            pseudoBox.SetBasis(x, y, view);

            // The frame sits at the world origin, so inverting basis1 gives its coordinates along
            // x and y, and the intervals start there.
            IwAxis2Placement axis = new IwAxis2Placement(IwVector3d.Zero, x, y);
            var axisStart = axis.InvertPoint3d(basis1);
            var ext1 = new IwExtent1d(axisStart.x, axisStart.x + xLen);
            var ext2 = new IwExtent1d(axisStart.y, axisStart.y + yLen);
            // Depth is unbounded, so only the two screen-space intervals limit the test.
            var zExt = new IwExtent1d(double.MinValue, double.MaxValue);
            pseudoBox.SetIntervals(ext1, ext2, zExt);

            return pseudoBox;
        }

        /// <summary>
        /// Drags smaller than 3 pixels on either axis are ignored. For example, start (100,100) and
        /// end (102,150) is only 2 pixels wide, so the selection is left as it was and the box is
        /// just cleared. Otherwise the filtered sub-object selection is tried first. If that does
        /// not handle it, the selection is reset and every swept object is added.
        /// </summary>
        private void SelectWithinBox()
        {
            // Set to true temporarily so we don't invalidate a swarm of windows during selection.
            // Since only the selection changes on mouse up we only need to update the context windows.

            GlobalCore.RepaintAllViewsDisabled = true;
            IwVector3d KernBndSpCenter = default, nearestBoxPt = default;
            double KernBndSpRadius = default;
            try
            {
                // Treat modifier buttons as overriding the default action.
                // The open window will receive all events until the button is depressed,
                // which is fine, since the selection action will not be changed afterwards.
                if (Math.Abs(m_selectionBoxStart.x - m_selectionBoxEnd.x) >= 3 &&
                    Math.Abs(m_selectionBoxStart.y - m_selectionBoxEnd.y) >= 3)
                {
                    // Toggle takes priority over add, and add over replace. This action is passed
                    // only to the sub-object path.
                    var action = (ToggleSelectionOption) ? SelectAction.ToggleSelection :
                            (AddToSelectionOption) ? SelectAction.AddToSelectionList : SelectAction.ClearSelectionListFirst;

                    // Allow the user to select groups of objects, if possible.
                    if (Global.OpenContext.ObjectExec.SelectFilteredSubObjectsInScreenBox(m_selectionBoxStart, m_selectionBoxEnd, action))
                    {
                        // The sub-object path handled the box. The finally block still restores
                        // and runs repainting.
                        IsBoxSelecting = false;
                        return;
                    }

                    var screenSpaceSelector =
                        MakeScreenSpaceBox(m_selectionBoxStart, m_selectionBoxEnd);
                    // The drag direction is passed to IsInsideOf. The help text calls a rightward
                    // drag "Inside" and a leftward one "Crossing", and DrawSelectionBox draws them
                    // red and purple.
                    bool leftToRight = m_selectionBoxStart.x < m_selectionBoxEnd.x;
                    IwTArray<AbsGeometricObject> swept = new IwTArray<AbsGeometricObject>();

                    Global.OpenContext.ObjectExec.ResetSelection();
                    foreach (var genObj in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false))
                    {
                        // KernelNodes can be null if classIO failed on a graphical object during load.
                        if (genObj != null && genObj.IsNodeVisible && genObj.IsNodeSelectable)
                        {
                            genObj.WorldSpaceBoundingBox.ComputeSphereBound(out KernBndSpCenter, out KernBndSpRadius);
                            // A cheap test comes first: the object's bounding-sphere centre must
                            // be closer to the box than its radius. Only then is IsInsideOf
                            // called.
                            if (screenSpaceSelector.DistanceToPoint(KernBndSpCenter, out nearestBoxPt) < KernBndSpRadius && genObj.IsInsideOf(screenSpaceSelector, leftToRight))
                                swept.Add(genObj);
                        }
                    }

                    Global.OpenContext.ObjectExec.Select(swept, SelectAction.AddToSelectionList);
                    GlobalCore.UICallback.RefreshObjectViewer();
                }

                IsBoxSelecting = false;
            }
            finally
            {
                // Runs on every exit, including the early return, so repaints are never left
                // turned off.
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        private IwTArray<IwVector2d> GetSelectionBoxCorners()
        {
            // The corners are listed in order around the rectangle, so joining each one to the
            // next draws its outline.
            return new IwTArray<IwVector2d>
            {
                m_selectionBoxStart,
                new IwVector2d(m_selectionBoxStart.x, m_selectionBoxEnd.y),
                m_selectionBoxEnd,
                new IwVector2d(m_selectionBoxEnd.x, m_selectionBoxStart.y)
            };
        }

        private void DrawSelectionBox()
        {
            var corners = GetSelectionBoxCorners();
            var color = (m_selectionBoxStart.x < m_selectionBoxEnd.x) ? System.Drawing.Color.Red : System.Drawing.Color.Purple;
            Viewport.DrawScreenSpaceLine(corners[0], corners[1],2, color);
            Viewport.DrawScreenSpaceLine(corners[1], corners[2],2, color);
            Viewport.DrawScreenSpaceLine(corners[2], corners[3],2, color);
            Viewport.DrawScreenSpaceLine(corners[3], corners[0],2,color);
        }

        #endregion SelectionBox
    }

    /// <summary>
    /// Mode for choosing one object to insert. Picking is limited by CanPickObjectsEvent, a
    /// right-button release exits, and there is no box selection.
    /// </summary>
    public class TransientObjectSelectionCommandMode : ObjectSelectionCommandMode
    {
        /// <summary>
        /// The editing object at BeginMode, restored in EndMode so the property window is not lost.
        /// </summary>
        private object m_savedEditObject;
        object m_Sender;
        /// <summary>
        /// The last mouse-move data. Render uses it to place the hint next to the cursor.
        /// </summary>
        IwMouseData m_e;

        public bool donePicking;
        /// <summary>
        /// Static, so the constructor that takes callbacks replaces them for every instance. The
        /// parameterless constructor keeps whatever was set before.
        /// </summary>
        public static UpdateInsertedObjectsCallback UpdateInsertedObjectsEvent;
        public static CanPickObjectsCallback CanPickObjectsEvent;
        /// <summary>
        /// The callback sets donePicking to true to make MouseDownTopLevel pop this mode.
        /// </summary>
        public delegate void UpdateInsertedObjectsCallback(GraphNode Object, out bool donePicking);
        /// <summary>
        /// Filter on pickable objects. When it is null, every selectable object can be picked.
        /// </summary>
        public delegate bool CanPickObjectsCallback(AbsGeometricObject Object);

        public TransientObjectSelectionCommandMode() : base(false, null)
        {
        }

        public TransientObjectSelectionCommandMode(UpdateInsertedObjectsCallback InsertCallBack, 
            CanPickObjectsCallback CanPickCallBack) : base(false, null)
        {
            UpdateInsertedObjectsEvent = InsertCallBack;
            CanPickObjectsEvent = CanPickCallBack;
        }

        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                if (Global.PlatformSettings.DisplayCommandModeName == true)
                {
                    Viewport.DrawStringOnScreen("Insertion Command Mode:\n Click Right Button To Exit Mode\n Click Left Button To Pick Object To Insert", 5, 5, Global.PlatformSettings.TextColor, 16);
                    if (m_e != null)
                    {
                        // The hint is drawn 15 pixels right and 5 pixels below the last mouse
                        // position.
                        Viewport.DrawStringOnScreen("Click Left Button:\n  To Pick Object To Insert", 15 + m_e.X, 5 + m_e.Y, Global.PlatformSettings.TextColor, 16);
                    }
                }
            }
        }

        public override void MouseMoveTopLevel(object sender, IwMouseData e)
        {
            m_Sender = sender;
            m_e = e;
            int screenX = e.X; int screenY = e.Y;
            var objectsToPick = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
            bool pickedObject = false;
            foreach (var Obj in objectsToPick)
            {
                // Unselectable objects are skipped before the filter is asked about them.
                if (!Obj.IsNodeSelectable) { continue; }

                if (CanPickObjectsEvent == null || CanPickObjectsEvent(Obj))
                {
                    if (Obj.Pick(screenX, screenY, null) == true) { pickedObject = true; }
                }
            }

            if (pickedObject == false)
            {
                if (Global.ObjectUnderMouse != null)
                {
                    var oldObject = Global.ObjectUnderMouse;
                    Global.HitUnderMouse = null;
                    oldObject.Invalidate(ValidationTypes.GraphicAttributes);
                    Global.RepaintAllViews();
                }
                GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
            }
            else
            {
                // The new object under the mouse is closest one to the camera.
                SelectionHit hit = Global.GetClosestSelectionHit();
                // OK we picked an object, that may not be the previously ObjectUnderMouse.
                if (Global.ObjectUnderMouse != null && Global.ObjectUnderMouse != hit.hitNode)
                {
                    // This is why we keep only one viewport visible in edit mode.
                    var oldObject = Global.ObjectUnderMouse;
                    Global.HitUnderMouse = null;
                    oldObject.Invalidate(ValidationTypes.GraphicAttributes);
                }
                // The hit is stored on every move that finds an object, whether or not it changed.
                Global.HitUnderMouse = hit;
                if (Global.ObjectUnderMouse != null)
                    Global.ObjectUnderMouse.Invalidate(ValidationTypes.GraphicAttributes);
                Global.RepaintAllViews();
            }
            // Even if the screen doesn't change, we still need to repaint because a kernel object gets marked dirty
            // when it gets displayed after a tessellation
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Restores the editing object saved in BeginMode and clears the selection made while
        /// picking.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            if (GlobalCore.UICallback != null)
            {
                GlobalCore.UICallback.ClearContextMenu(false);
            }
            if (Global.CommandModeController != null)
            {
                // Clear out any aux modes.
                Global.CommandModeController.ClearAuxillaryCommandModes();
            }

            GlobalCore.UICallback.SetEditingObject(m_savedEditObject, false);
            Global.OpenContext.ObjectExec.ClearSelection();
            Global.RepaintAllViews();
        }

        public override void BeginMode()
        {
            // Saved before base.BeginMode, because that sets the editing object to null.
            m_savedEditObject = GlobalCore.UICallback.GetEditingObject(); // Save off this so we don't kill PropertyWindow.
            base.BeginMode();
        }

        /// <summary>
        /// Unlike the base version, it leaves the editing object and the property grid as they are.
        /// </summary>
        public override void RestartMode()
        {
            if (Global.CommandModeController != null)
            {
                Global.CommandModeController.ClearAuxillaryCommandModes();
                // Clear out any aux modes.
                Global.CommandModeController.AddAuxillaryCommandMode(new GizmoCommandMode());
            }

            if (GlobalCore.UICallback != null)
            {
                GlobalCore.UICallback.RefreshObjectViewer();
            }
        }

        /// <summary>
        /// Only a right-button release does anything: it exits the mode. A left release is ignored,
        /// since this mode's mouse down never starts a box.
        /// </summary>
        public override void MouseUpTopLevel(object sender, IwMouseData mData)
        {
            if (mData.RightButton)
            {
                Global.CommandModeController.PopCommandMode(false, false);
                Global.RepaintAllViews();
                return;
            }
        }

        public override void MouseDownTopLevel(object sender, IwMouseData e)
        {
            // Only a left click picks.
            if (e.RightButton || e.MiddleButton) return;
            Global.ClearSelectionHits();
            var objectsToPick = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
            var refGeomToCloneDict = new Dictionary<AbsGeometricObject, AbsGeometricObject>();

            foreach (var Obj in objectsToPick)
            {
                if (Obj == null || !Obj.IsNodeSelectable) { continue; }
                if (CanPickObjectsEvent == null || CanPickObjectsEvent(Obj))
                {
                    if (Obj.Pick(e.X, e.Y, Obj) == true && Obj.ReferenceGeometry != null)
                    {
                        refGeomToCloneDict.Add(Obj.ReferenceGeometry, Obj);
                    }
                }
            }

            SelectionHit hit = Global.GetClosestSelectionHit();
            // With nothing hit, an error is shown and the mode stays active.
            if (hit.hitNode == null)
            {
                GlobalCore.UICallback.DisplayError("Unable to pick object to insert");
                return;
            }

            GraphNode editNode = hit.hitNode;
            Global.RepaintAllViews();
            bool stopInsertion;
            // The callback receives the node that was hit and decides whether insertion is
            // finished.
            UpdateInsertedObjectsEvent(editNode, out stopInsertion);
            if (stopInsertion == true)
            {
                Global.CommandModeController.PopCommandMode(false, false);
            }
        }
    }
}
