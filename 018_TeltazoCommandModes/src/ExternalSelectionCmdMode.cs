/*
 * Drives an interactive mode in which the user picks faces, edges and vertices of solid parts or
 * sketches and stores them as selection groups in the current command's active external selection
 * list. The constructor puts the given top-level command into editing with its updates switched
 * off. BeginMode hides the command stack below it and shows the command in the property grid, and
 * EndMode either disposes the command on cancel or re-enables and recomputes it. While the mode is
 * active, MouseMoveXY keeps the global hit-under-mouse state current, and MouseUp reads that state
 * to add picked sub-objects and refresh every command that uses the list. The two nested ICommand
 * classes are created lazily through their properties.
 */
namespace Teltazo.CommandModes
{
    using Teltazo.OpenGL;

    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Sketch;

    using Teltazo.VPGATopLevelObjects;
    using System;
    using System.Collections.Generic;
    using System.Windows.Input;

    /// <summary>
    /// Mode state comes from the base class (CurrentTopLevelCommand, CurrentCommand,
    /// ToggleSelectionOption, MouseDownPt), and the mouse handlers share the Global hit fields with
    /// the rest of the viewer.
    /// </summary>
    public class ExternalSelectionCmdMode : AbstractTopLevelCommandMode
    {
        //inner class command

        public class RemoveCommand : ICommand

        {
            private ExternalSelectionCmdMode m_cmdMode;

            public RemoveCommand(ExternalSelectionCmdMode command)
            {
                m_cmdMode = command;
            }
            public bool CanExecute(object parameter)
            {
                return true;
            }
            public void Execute(object parameter)
            {
                Global.RepaintAllViews();
            }

            /// <summary>
            /// Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on its
            /// own global triggers instead of this class raising the event.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// Same shape as RemoveCommand: always executable, and executing only repaints all views.
        /// </summary>
        public class ClearAllCommand : ICommand

        {
            private ExternalSelectionCmdMode m_cmdMode;

            public ClearAllCommand(ExternalSelectionCmdMode command)
            {
                m_cmdMode = command;
            }
            public bool CanExecute(object parameter)
            {
                return true;
            }
            public void Execute(object parameter)
            {
                Global.RepaintAllViews();
            }

            public event EventHandler CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// This class is not currently used.  Keep it as method for future implementation of an
        /// external selction edit command.  It will take some effort to use this.  For exambple,
        /// the command cammands tree and the part tree must be rebuilt after a top level command mode is
        /// completed.   for nor this class will be disabled to init
        /// </summary>

        private RemoveCommand m_removeSelection;

        /// <summary>
        /// Lazily creates one RemoveCommand bound to this mode on first access and returns that
        /// same instance afterwards, so bindings share it.
        /// </summary>
        public RemoveCommand RemoveSelection
        {
            get
            {
                if (m_removeSelection == null)
                {
                    m_removeSelection = new RemoveCommand(this);
                }
                return m_removeSelection;
            }
        }

        /// <summary>
        /// This class is not currently used.  Keep it as method for future implementation of an
        /// external selction edit command.  It will take some effort to use this.  For exambple,
        /// the command cammands tree and the part tree must be rebuilt after a top level command mode is
        /// completed.   for nor this class will be disabled to init
        /// </summary>
        private ClearAllCommand m_clearAll;

        /// <summary>
        /// Lazily creates one ClearAllCommand bound to this mode on first access and returns the
        /// same instance on later reads.
        /// </summary>
        public  ClearAllCommand ClearAll
        {
            get
            {
                if (m_clearAll == null)
                {
                    m_clearAll = new ClearAllCommand(this);
                }
                return m_clearAll;
            }
        }

        /// <summary>
        /// A null command is allowed and skips the setup; a non-null node that is not an
        /// AbstractTopLevelCommand makes the 'as' cast yield null, and the next line then throws.
        /// </summary>
        public ExternalSelectionCmdMode(SolidsSharp.Core.GraphNode command) : base(command)
        {
            if (command != null)
            {
                CurrentTopLevelCommand = command as AbstractTopLevelCommand;
                CurrentTopLevelCommand.StartEditing();
                // Updates stay off for as long as the mode edits the command; EndMode clears this
                // flag again when the mode is accepted.
                CurrentTopLevelCommand.DisableCommandUpdateMethod = true;
            }
            PreviewCommand = false;
        }

        #region Methods

        /// <summary>
        /// Draws the two shortcut hints only in the active viewport and only when the platform
        /// setting asks for them. Each y += h adds 18 before drawing, so with y starting at 5 the
        /// lines land at y = 23 and y = 41.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                if (Global.PlatformSettings.DisplayCommandModeName)
                {
                    int y = 5;
                    int h = 18;
                    Viewport.DrawStringOnScreen("Select All: Ctrl-A", 5, y += h, Global.PlatformSettings.TextColor, 16,
                                                ViewportFontStyle.Regular);
                    Viewport.DrawStringOnScreen("Select Invert: Ctrl-I", 5, y += h, Global.PlatformSettings.TextColor, 16,
                                                ViewportFontStyle.Regular);
                }
            }
        }

        /// <summary>
        /// Pausing only posts a diagnostic message; no mode state is changed.
        /// </summary>
        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        /// <summary>
        /// Order matters here: the base setup runs first, then the commands below this one in the
        /// stack are turned off, updates are disabled again, gizmos are hidden, and the property
        /// grid and object viewer are pointed at the command being edited.
        /// </summary>
        public override void BeginMode()
        {
            base.BeginMode();
            CurrentTopLevelCommand.TurnOffBelowMeInCommandStack(true);
            CurrentTopLevelCommand.DisableCommandUpdateMethod = true;
            HideGizmos();
            GlobalCore.UICallback.SetPropertyGridObject(CurrentTopLevelCommand);
            GlobalCore.UICallback.RefreshObjectViewer();
        }

        /// <summary>
        /// The property grid is released and gizmos deleted on both paths. Cancel disposes the
        /// command. Accept turns the stack below back on and clears the update-disable flag before
        /// Invalidate and UpdateCommandIfInvalid, reversing what the constructor and BeginMode set,
        /// then selects the result objects.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            GlobalCore.UICallback.SetPropertyGridObject(null);
            DeleteGizmos();
            if (cancelCommand)
            {
                CurrentTopLevelCommand.Dispose();
            }
            else
            {
                CurrentTopLevelCommand.TurnOnBelowMeInCommandStack();
                CurrentTopLevelCommand.DisableCommandUpdateMethod = false;
                CurrentTopLevelCommand.Invalidate(ValidationTypes.None);
                CurrentTopLevelCommand.UpdateCommandIfInvalid();
                SelectResultObjects();
            }
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Expects Global.ObjectUnderMouse to be a VPGARealBrepObject; MouseUp checks the type
        /// before calling. Faces, edges and vertices under the cursor are all processed, in that
        /// order, with each item sent to SelectSubObject one at a time.
        /// </summary>
        public IwStatus AddToPartSelection()
        {
            VPGARealBrepObject brepObject = Global.ObjectUnderMouse as VPGARealBrepObject;
            // Invalidating the sub-object selection before the GetSubObjectsUnderCursor calls
            // makes them work from the current cursor position.
            brepObject.Invalidate(ValidationTypes.SubObjectSelection);
            HashSet<IwFace> selectedFaces = brepObject.GetSubObjectsUnderCursor<IwFace>();
            HashSet<IwEdge> selectedEdges = brepObject.GetSubObjectsUnderCursor<IwEdge>();
            HashSet<IwVertex> selectedVertices = brepObject.GetSubObjectsUnderCursor<IwVertex>();

            if (selectedFaces != null)
            {
                foreach (IwFace fac in selectedFaces)
                {
                    // ToggleSelectionOption decides per item whether to toggle or to pass
                    // ClearSelectionListFirst; the same choice repeats in the edge and vertex
                    // loops below.
                    if (ToggleSelectionOption)
                    {
                        brepObject.BrepExec.SelectSubObject(fac, SelectAction.ToggleSelection);
                    }
                    else
                    {
                        brepObject.BrepExec.SelectSubObject(fac, SelectAction.ClearSelectionListFirst); //the start of new selection
                    }
                }
            }

            if (selectedEdges != null)
            {
                foreach (IwEdge edge in selectedEdges)
                {
                    if (ToggleSelectionOption)
                    {
                        brepObject.BrepExec.SelectSubObject(edge, SelectAction.ToggleSelection);
                    }
                    else
                    {
                        brepObject.BrepExec.SelectSubObject(edge, SelectAction.ClearSelectionListFirst); //the start of new selection
                    }
                }
            }

            if (selectedVertices != null)
            {
                foreach (IwVertex vertex in selectedVertices)
                {
                    if (ToggleSelectionOption)
                    {
                        brepObject.BrepExec.SelectSubObject(vertex, SelectAction.ToggleSelection);
                    }
                    else
                    {
                        brepObject.BrepExec.SelectSubObject(vertex, SelectAction.ClearSelectionListFirst); //the start of new selection
                    }
                }
            }
            // Error is returned only when all three queries give null; empty but non-null sets
            // still count as success, so the caller's failure branch is reached only in the
            // all-null case.
            if (selectedFaces == null && selectedEdges == null && selectedVertices == null)
            {
                return IwStatus.Error;
            }
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Unlike the part version, the three kinds are ranked: faces first, then edges, then
        /// vertices, and the method returns after the first kind with at least one item. For
        /// example, with two faces and three edges under the cursor only the two faces go to
        /// SelectSubObject. Null or empty for every kind gives Error.
        /// </summary>
        public IwStatus AddToSketchSelection()
        {
            VPGASketchObject obj = Global.ObjectUnderMouse as VPGASketchObject;
            obj.Invalidate(ValidationTypes.SubObjectSelection);
            HashSet<IwSketchFace> faces = obj.GetSubObjectsUnderCursor<IwSketchFace>();
            HashSet<IwSketchEdge> edges = obj.GetSubObjectsUnderCursor<IwSketchEdge>();
            HashSet<IwSketchVertex> vertices = obj.GetSubObjectsUnderCursor<IwSketchVertex>();

            if (faces != null && faces.Count > 0)
            {
                foreach (IwSketchFace fac in faces)
                {
                    if (ToggleSelectionOption)
                    {
                        obj.SketchExec.SelectSubObject(fac, SelectAction.ToggleSelection);
                    }
                    else
                    {
                        obj.SketchExec.SelectSubObject(fac, SelectAction.ClearSelectionListFirst); //the start of new selection
                    }
                }
                return IwStatus.IW_SUCCESS;
            }
            if (edges != null && edges.Count > 0)
            {
                foreach (IwSketchEdge edge in edges)
                {
                    if (ToggleSelectionOption)
                    {
                        obj.SketchExec.SelectSubObject(edge, SelectAction.ToggleSelection);
                    }
                    else
                    {
                        obj.SketchExec.SelectSubObject(edge, SelectAction.ClearSelectionListFirst); //the start of new selection
                    }
                }
                return IwStatus.IW_SUCCESS;
            }
            if (vertices != null && vertices.Count > 0)
            {
                foreach (IwSketchVertex vertex in vertices)
                {
                    if (ToggleSelectionOption)
                    {
                        obj.SketchExec.SelectSubObject(vertex, SelectAction.ToggleSelection);
                    }
                    else
                    {
                        obj.SketchExec.SelectSubObject(vertex, SelectAction.ClearSelectionListFirst); //the start of new selection
                    }
                }
                return IwStatus.IW_SUCCESS;
            }
            return IwStatus.Error;
        }

        /// <summary>
        /// The whole handler runs inside try/catch: any exception is reported through IwAssert and
        /// swallowed, and the final repaint is skipped in that case.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            try
            {
                // Filters are reapplied on every release, before any picking work.
                SetSelectionFilters();
                int mouseX = mData.X;
                int mouseY = mData.Y;
                // While a gizmo is being dragged, releasing the mouse only ends the gizmo
                // interaction and no sub-object selection is made.
                if (IsAnyGizmoSelected())
                {
                    Global.OpenContext.GizmoObjContainer.OnEnd();
                }
                else
                {
                    IwVector2d currMouse = new IwVector2d(mouseX, mouseY);
                    currMouse.DistanceBetween(MouseDownPt);

                    if (mData.LeftButton)
                    {
                        if (Global.ObjectUnderMouse != null)
                        {
//Add to part selection
                            if (Global.ObjectUnderMouse is VPGARealBrepObject)
                            {
                                VPGARealBrepObject brepObject = Global.ObjectUnderMouse as VPGARealBrepObject;

                                ExternalSelectionsList activeSelection = CurrentCommand.GetActiveExternalSelection();

                                // Without an active external selection list nothing is selected or
                                // stored for a part.
                                if (activeSelection != null)
                                {
//Clear the selection and gather the new selections
                                    if (activeSelection.SelectionGroups.Size == 0)
                                    {
                                        brepObject.ClearSelection();
                                    }
                                    IwStatus partStatus = AddToPartSelection();
                                    // The group is built from the part's current sub-object
                                    // selection before either branch runs, so in the failure
                                    // branch it reflects the selection as it was before
                                    // BrepExec.ClearSelection.
                                    IwSelectionGroup pSelectionGroup = brepObject.CreateSelectionGroupFromSubObjectSelection();

//Add them to the collection
                                    if (partStatus != IwStatus.IW_SUCCESS)
                                    {
                                        brepObject.BrepExec.ClearSelection();
                                        activeSelection.AddOrReplaceGroup(pSelectionGroup);

//Now you must update the operations that use that collection
                                        CurrentCommand.UpdateAllCommandSelectionLists();

                                        CurrentCommand.Invalidate(ValidationTypes.None);
                                        CurrentCommand.UpdateCommandIfInvalid(); 
                                        brepObject.SetAllMeshesAttributes(true);                                        
                                    }
                                    else
                                    {
                                        activeSelection.AddOrReplaceGroup(pSelectionGroup);

//Now you must update the opperations thqt use that collection
                                        CurrentCommand.UpdateAllCommandSelectionLists();

                                        CurrentCommand.Invalidate(ValidationTypes.None);
                                        CurrentCommand.UpdateCommandIfInvalid(); 
                                        brepObject.SetAllMeshesAttributes(true);
                                    }
                                }
//Add to sketch selection
                            }
                            else if (Global.ObjectUnderMouse is VPGASketchObject)
                            {
                                // The sketch path calls AddToSketchSelection before looking up the
                                // active selection list, so the sketch selection changes even when
                                // no list is active.
                                if (AddToSketchSelection() != IwStatus.IW_SUCCESS)
                                {
//Clear the selection and gather the new selections
                                    VPGASketchObject sketchObject = Global.ObjectUnderMouse as VPGASketchObject;
                                    // On failure the sketch selection is cleared first, so the
                                    // group created next is built from the cleared selection.
                                    sketchObject.SketchExec.ClearSelection();
                                    ExternalSelectionsList activeSelection = CurrentCommand.GetActiveExternalSelection();

                                    if (activeSelection != null)
                                    {
                                        IwSelectionGroup pSelectionGroup = sketchObject.CreateSelectionGroupFromSubObjectSelection();
                                        activeSelection.AddOrReplaceGroup(pSelectionGroup);

//Now you must update the operations that use that collection
                                        CurrentCommand.UpdateAllCommandSelectionLists();

                                        CurrentCommand.Invalidate(ValidationTypes.None);
                                        CurrentCommand.UpdateCommandIfInvalid();
                                        sketchObject.SetAllMeshesAttributes(true);
                                    }
                                }
                                else
                                {
                                    // On success the group is built from the sketch's updated
                                    // selection and goes through the same update sequence as the
                                    // part path.
                                    VPGASketchObject sketchObject = Global.ObjectUnderMouse as VPGASketchObject;
                                    ExternalSelectionsList activeSelection = CurrentCommand.GetActiveExternalSelection();
                                    if (activeSelection != null)
                                    {
                                        IwSelectionGroup pSelectionGroup = sketchObject.CreateSelectionGroupFromSubObjectSelection();
                                        activeSelection.AddOrReplaceGroup(pSelectionGroup);

//Now you must update the operations that use that collection
                                        CurrentCommand.UpdateAllCommandSelectionLists();

                                        CurrentCommand.Invalidate(ValidationTypes.None);
                                        CurrentCommand.UpdateCommandIfInvalid();
                                        sketchObject.SetAllMeshesAttributes(true);
                                    }
                                }
                            }
                        }
                    }
                    // Checked independently of the left button, so a release reporting both
                    // buttons can add a selection and then accept and leave the mode.
                    if (mData.RightButton)
                    {
                        AcceptAndPopCommandMode();
                    }
                }
                Global.RepaintAllViews();
            }
            catch
            {
                IwAssert.Message("PickingTriangle Exception");
            }
        }





        /// <summary>
        /// Recomputes the hover state on every mouse move. Each visible geometric object above the
        /// command in the part, top to bottom, is tried against the import types, and the outcome
        /// is written to Global.HitUnderMouse and Global.LastHitUnderMouse for MouseUp and
        /// rendering.
        /// </summary>
        public override void MouseMoveXY(int screenX, int screenY, bool leftButtonPressed)
        {
            // Without an open context there is nothing to pick, so hover state is left unchanged.
            if (Global.OpenContext == null)
            {
                return;
            }
            Global.ClearSelectionHits();
            if (Global.ObjectUnderMouse != null)
            {
                Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);
            }


            Global.ClearSelectionHits();

            IwTArray<System.Type> objTypesToImport;
            IwTArray<IwSubObjectFilterType> filterTypeToImport;
            // The returned type array and the out filter array are parallel: index i in one pairs
            // with index i in the other.
            objTypesToImport = CurrentTopLevelCommand.GetObjectTypesToImport(out filterTypeToImport);

//Get the objects in order from top to bottom
            IwTArray<AbsGeometricObject> geomObjects = CurrentTopLevelCommand.GetVisibleGeomObjectsAboveMeInPart();

            bool newHit = false;
            foreach (AbsGeometricObject geomObj in geomObjects)
            {
                for (int objTypeIndex = 0; objTypeIndex < objTypesToImport.Size; objTypeIndex++)
                {
                    // Only the first import type matching the object's exact runtime type is
                    // tried; both the failed-pick and the hit paths break, so each object is
                    // picked at most once. newHit becomes true if any object's pick succeeds.
                    if (geomObj.GetType() == objTypesToImport[objTypeIndex])
                    {
                        if (!geomObj.Pick(screenX, screenY, filterTypeToImport[objTypeIndex]))
                        {
                            break;
                        }
                        newHit = true;
                        break;
                    }
                }
            }

            bool repaint = false;
            // With no hit, both hit fields are cleared and the default cursor is restored; repaint
            // is always set on this path.
            if (newHit == false)
            {
                if (Global.ObjectUnderMouse != null)
                {
                    Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);
                    GraphNode UnderMouse = Global.ObjectUnderMouse;
                    Global.HitUnderMouse = null;
                    Global.LastHitUnderMouse = null;
                    repaint = true;
                }
                GlobalCore.UICallback.SetDefaultCursor();
                repaint = true;
            }
            else
            {
                // The closest of the hits collected during picking becomes the current hit.
                Global.HitUnderMouse = Global.GetClosestSelectionHit();
                if (Global.ObjectUnderMouse != null)
                {
                    Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);
                    // HitUnderMouse is read through .Value, so it is a nullable of SelectionHit;
                    // this 'is' test passes only when it holds a value.
                    if (Global.HitUnderMouse is SelectionHit)
                    {
                        SelectionHit hit = Global.HitUnderMouse.Value;
                        IwSubObjectFilterType filterType = IwSubObjectFilterType.None;
                        for (int objTypeIndex = 0; objTypeIndex < objTypesToImport.Size; objTypeIndex++)
                        {
                            // The hit is a copy of a value type, so after hitSubObject is changed
                            // it has to be assigned back to Global.HitUnderMouse for the change to
                            // take effect.
                            if (hit.hitNode.GetType() == objTypesToImport[objTypeIndex])
                            {
                                filterType = filterTypeToImport[objTypeIndex];
                                hit.hitSubObject = hit.GetHitSubObject();
                                Global.HitUnderMouse = hit;
                            }
                        }
                        // A hit on a node whose type is not among the import types keeps the node
                        // but drops its sub-object.
                        if (filterType == IwSubObjectFilterType.None)
                        {
                            hit.hitSubObject = null;
                            Global.HitUnderMouse = hit;
                        }
                    }
                    repaint = true;
                }
                // LastHitUnderMouse is updated on every hit, including when ObjectUnderMouse is
                // null and no repaint is requested.
                Global.LastHitUnderMouse = Global.HitUnderMouse;
            }
            if (repaint)
            {
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Returns a fixed display name for the mode.
        /// </summary>
        public override string ToString()
        {
            return "External Selection Command Mode";
        }

        #endregion
    }
}
