/*
 * Routes the ribbon's sub-object selection commands and supplies the CanExecute handlers that
 * enable or disable modeling commands. selectionRibbonCmd_Execute turns the invoked command into a
 * topology filter plus a filter option on the current selection command mode, tells the edited
 * object, and unhides that kind of element. selectionRibbonCmd_CanExecute reads the same filter
 * and option pair back to tick the matching ribbon item, so each pair set in one handler must be
 * tested in the other. The other handlers start with CanExecute and Handled false and set both to
 * true only once every check on the edited object, its executive, selection, symmetry or command
 * stack passes. The InvalidateRequerySuggested call at the end of the execute handler makes the UI
 * run these queries again.
 */
using Teltazo.CommandModes;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

public partial class UISubDModelingCommands
{
    /// <summary>
    /// Switches the selection filter in six steps: clear the context menu, decide whether the
    /// current selection survives, hide the gizmo, set the filter and option for the chosen
    /// command, unhide that element type, then refresh meshes and repaint.
    /// </summary>
    private static void selectionRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
    {
        // The context menu is cleared before anything else, even when the method returns early
        // because no object is being edited.
        GlobalCore.UICallback.ClearContextMenu(false);

        // With no object being edited there is nothing to filter, so the command does nothing, not
        // even a repaint.
        AbsGeometricObject geomObject = Global.OpenContext.GraphicObjContainer.EditObject;
        if (geomObject == null) return;

        // If no selection command mode is active, the whole handler is skipped, including the
        // repaint and the requery at its end.
        var selectionCmd = Global.GetSelectionCmdMode();
        if (selectionCmd != null)
        {
            // The decision uses the filter as it stood before this command. The selection is kept
            // only when the command stays in the same family: with the filter at Edge, EdgeLoop
            // keeps the selected edges, but Face clears them. Every other old filter, such as
            // Vertex or SectionEdge, always clears.
            bool clearSelection = true;
            if (selectionCmd.ActiveSelectionFilter == TopologyType.Edge)
            {
                if (e.Command == EdgeSelectionRibbonCmd) clearSelection = false;
                if (e.Command == EdgeLoopSelectionRibbonCmd) clearSelection = false;
                if (e.Command == EdgeRingSelectionRibbonCmd) clearSelection = false;
            }
            else if (selectionCmd.ActiveSelectionFilter == TopologyType.Face)
            {
                if (e.Command == FaceSelectionRibbonCmd) clearSelection = false;
                if (e.Command == FaceRingSelectionRibbonCmd) clearSelection = false;
                if (e.Command == ElementSelectionRibbonCmd) clearSelection = false;
            }

            if (clearSelection)
            {
                selectionCmd.ClearSelection();
            }

            // The gizmo is hidden on every switch, whether or not the selection was kept.
            selectionCmd.SetGizmoVisibility(false);

            // The option is reset before the branches. A command that matches none of them leaves
            // the filter unchanged but ends with no option.
            selectionCmd.ActiveFilterOptions = SubObjectOptions.None;

            // Each branch sets a filter and option pair, and selectionRibbonCmd_CanExecute tests
            // that exact pair to tick the button. A new branch therefore needs a matching check
            // there. The clearSelection flag is passed on so the object knows whether the
            // selection was kept.
            if (e.Command == FaceSelectionRibbonCmd)
            {
                selectionCmd.ActiveSelectionFilter = TopologyType.Face;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.None;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                // The faces are unhidden so that the faces that can now be selected can also be
                // seen.
                if (geomObject.HideFaces)
                {
                    geomObject.HideFaces = false;
                }
            }
            else if (e.Command == EdgeSelectionRibbonCmd)
            {
                // Plain Edge uses the Edge filter with no option. EdgeLoop and EdgeRing use the
                // same filter and differ only by their option.
                selectionCmd.ActiveSelectionFilter = TopologyType.Edge;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.None;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                if (geomObject.HideEdges)
                {
                    geomObject.HideEdges = false;
                }
            }
            else if (e.Command == VertexSelectionRibbonCmd)
            {
                selectionCmd.ActiveSelectionFilter = TopologyType.Vertex;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.None;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                if (geomObject.HideVertices)
                {
                    geomObject.HideVertices = false;
                }
            }
            else if (e.Command == SectionEdgeSelectionRibbonCmd)
            {
                selectionCmd.ActiveSelectionFilter = TopologyType.SectionEdge;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.None;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                // Only a VPGASketchObject has SuppressSectionEdges. For any other object this
                // unhide step is skipped, but the filter is still set.
                if (geomObject is VPGASketchObject sk && sk.SuppressSectionEdges)
                {
                    sk.SuppressSectionEdges = false;
                }
            }
            else if (e.Command == SectionConnectedEdgesSelectionRibbonCmd)
            {
                // Connected section edges reuse SelectLoop under the SectionEdge filter. It is the
                // filter that tells this mode apart from EdgeLoop.
                selectionCmd.ActiveSelectionFilter = TopologyType.SectionEdge;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.SelectLoop;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                if (geomObject is VPGASketchObject sk && sk.SuppressSectionEdges)
                {
                    sk.SuppressSectionEdges = false;
                }
            }
            else if (e.Command == SectionLineSelectionRibbonCmd)
            {
                selectionCmd.ActiveSelectionFilter = TopologyType.SectionEdge;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.SelectLine;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                if (geomObject is VPGASketchObject sk && sk.SuppressSectionEdges)
                {
                    sk.SuppressSectionEdges = false;
                }
            }
            else if (e.Command == SectionArcSelectionRibbonCmd)
            {
                selectionCmd.ActiveSelectionFilter = TopologyType.SectionEdge;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.SelectCircularArc;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                if (geomObject is VPGASketchObject sk && sk.SuppressSectionEdges)
                {
                    sk.SuppressSectionEdges = false;
                }
            }
            else if (e.Command == SectionVertexSelectionRibbonCmd)
            {
                // Section vertices are unhidden through SuppressSectionVertices, not
                // SuppressSectionEdges.
                selectionCmd.ActiveSelectionFilter = TopologyType.SectionVertex;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.None;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                if (geomObject is VPGASketchObject sk && sk.SuppressSectionVertices)
                {
                    sk.SuppressSectionVertices = false;
                }
            }
            else if (e.Command == ConstraintSelectionRibbonCmd)
            {
                // The constraint, dimension and primitive branches have no hide flag to reset, so
                // they only set the filter and notify the object.
                selectionCmd.ActiveSelectionFilter = TopologyType.Constraint;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.None;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);
            }
            else if (e.Command == DimensionSelectionRibbonCmd)
            {
                selectionCmd.ActiveSelectionFilter = TopologyType.Dimension;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.None;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);
            }
            else if (e.Command == PrimitiveSelectionRibbonCmd)
            {
                selectionCmd.ActiveSelectionFilter = TopologyType.Primitive;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.None;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);
            }
            else if (e.Command == AllSelectionRibbonCmd)
            {
                // This branch only sets the filter and option. Unlike the other branches, it does
                // not call OnCurrentSubobjectSelectionTypeChanged, and it changes no hide flag.
                selectionCmd.ActiveSelectionFilter = TopologyType.AllSubObjects;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.None;
            }
            else if (e.Command == EdgeLoopSelectionRibbonCmd)
            {
                // This branch is reached only after every branch above has failed to match. The
                // earlier comparisons decide which branch runs.
                selectionCmd.ActiveSelectionFilter = TopologyType.Edge;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.SelectLoop;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                if (geomObject.HideEdges)
                {
                    geomObject.HideEdges = false;
                }
            }
            else if (e.Command == EdgeRingSelectionRibbonCmd)
            {
                selectionCmd.ActiveSelectionFilter = TopologyType.Edge;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.SelectRing;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                if (geomObject.HideEdges)
                {
                    geomObject.HideEdges = false;
                }
            }
            else if (e.Command == FaceRingSelectionRibbonCmd)
            {
                selectionCmd.ActiveSelectionFilter = TopologyType.Face;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.SelectRing;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                if (geomObject.HideFaces)
                {
                    geomObject.HideFaces = false;
                }
            }
            else if (e.Command == ElementSelectionRibbonCmd)
            {
                selectionCmd.ActiveSelectionFilter = TopologyType.Face;
                selectionCmd.ActiveFilterOptions = SubObjectOptions.SelectElement;
                geomObject.OnCurrentSubobjectSelectionTypeChanged(selectionCmd.ActiveSelectionFilter, clearSelection);

                if (geomObject.HideFaces)
                {
                    geomObject.HideFaces = false;
                }
            }

            // These steps run after whichever branch matched, or after none did: mesh attributes
            // are refreshed, the window is repainted, and the requery lets each ribbon item's
            // checked state follow the new filter.
            geomObject.SetAllMeshesAttributes(true);

            GlobalCore.UICallback.RepaintMainWindow();
            CommandManager.InvalidateRequerySuggested();
        }
    }
    /// <summary>
    /// The ribbon selection commands are enabled whenever there is an open context, an edit object
    /// and a selection command mode. When the query comes from a checkable ribbon item, this
    /// handler also sets whether that item shows as checked.
    /// </summary>
    private static void selectionRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // With no open context, the method reports the command as disabled and leaves Handled
        // false.
        if (Global.OpenContext == null)
        {
            e.Handled = false;
            e.CanExecute = false;
            return;
        }

        if (Global.OpenContext.GraphicObjContainer.EditObject != null)
        {
            var selectCmd = Global.GetSelectionCmdMode();
            if (selectCmd != null)
            {
                // The source may not be checkable. In that case only the enabled state below is
                // set.
                ICheckableCommandParameter checkableItem = e.Source as ICheckableCommandParameter;

                // The command is enabled before the per-command checks, and each early return
                // keeps it enabled.
                e.Handled = true;
                e.CanExecute = true;
                if (checkableItem != null)
                {
                    // The item is marked through CheckableCommandState before its checked flag is
                    // set by the checks below.
                    CheckableCommandState.SetHandled(checkableItem);

                    // Plain Face is ticked only when no option is set. For example, with the
                    // filter at Face and the option at SelectRing, FaceRing is ticked and Face is
                    // not.
                    if (e.Command == FaceSelectionRibbonCmd)
                    {
                        if (selectCmd.ActiveFilterOptions == SubObjectOptions.None)
                        {
                            CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.Face);
                        }
                        else
                        {
                            CheckableCommandState.SetIsChecked(checkableItem, false);
                        }

                        return;
                    }

                    if (e.Command == EdgeSelectionRibbonCmd)
                    {
                        if (selectCmd.ActiveFilterOptions == SubObjectOptions.None)
                        {
                            CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.Edge);
                        }
                        else
                        {
                            CheckableCommandState.SetIsChecked(checkableItem, false);
                        }
                        return;
                    }

                    // Ring, loop and element modes share a filter with a plain mode, so their
                    // check needs both the filter and the option.
                    if (e.Command == EdgeRingSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.Edge &&
                                                                            selectCmd.ActiveFilterOptions == SubObjectOptions.SelectRing);
                        return;
                    }

                    if (e.Command == EdgeLoopSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.Edge &&
                                                                            selectCmd.ActiveFilterOptions == SubObjectOptions.SelectLoop);
                        return;
                    }

                    if (e.Command == FaceRingSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.Face &&
                                                                            selectCmd.ActiveFilterOptions == SubObjectOptions.SelectRing);
                        return;
                    }

                    // Vertex, All, Dimension and Constraint each map to one filter only, so the
                    // filter alone decides whether they are ticked.
                    if (e.Command == VertexSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.Vertex);
                        return;
                    }

                    if (e.Command == AllSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.AllSubObjects);
                        return;
                    }

                    if (e.Command == ElementSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.Face &&
                                                                            selectCmd.ActiveFilterOptions == SubObjectOptions.SelectElement);
                        return;
                    }

                    if (e.Command == DimensionSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.Dimension);
                        return;
                    }

                    if (e.Command == ConstraintSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.Constraint);
                        return;
                    }

                    // Plain SectionEdge needs the option to be None, so that it is not ticked
                    // alongside the connected, line and arc variants, which share its filter.
                    if (e.Command == SectionEdgeSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.SectionEdge &&
                                                                            selectCmd.ActiveFilterOptions == SubObjectOptions.None);
                        return;
                    }

                    if (e.Command == SectionConnectedEdgesSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.SectionEdge &&
                                                                            selectCmd.ActiveFilterOptions == SubObjectOptions.SelectLoop);
                        return;
                    }

                    if (e.Command == SectionLineSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.SectionEdge &&
                                                                            selectCmd.ActiveFilterOptions == SubObjectOptions.SelectLine);
                        return;
                    }

                    if (e.Command == SectionArcSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.SectionEdge &&
                                                                            selectCmd.ActiveFilterOptions == SubObjectOptions.SelectCircularArc);
                        return;
                    }

                    if (e.Command == SectionVertexSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(checkableItem, selectCmd.ActiveSelectionFilter == TopologyType.SectionVertex &&
                                                                            selectCmd.ActiveFilterOptions == SubObjectOptions.None);
                        return;
                    }
                }
                // A command with no case above is still enabled. Its checked state is simply left
                // untouched.
                return;
            }
        }
        // This is reached when there is no edit object or no selection command mode, and the
        // command is reported as disabled.
        e.Handled = false;
        e.CanExecute = false;
    }

    /// <summary>
    /// Enabled only when GeomObject, its AbsExecutive, the CommandStack and the CurrentCommand are
    /// all non-null. The first null in that chain leaves the command disabled.
    /// </summary>
    public static void CanExecuteCommandsInStack(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (GeomObject == null)
            return;

        if (GeomObject.AbsExecutive == null)
            return;

        if (GeomObject.AbsExecutive.CommandStack == null)
            return;

        if (GeomObject.AbsExecutive.CommandStack.CurrentCommand == null)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }


    /// <summary>
    /// Enabled only when there is no MeshObject, but there is a SubdObject with its executive, in
    /// VPGASubObjectSelectionCmdMode, and it has reference geometry.
    /// </summary>
    public static void CanExecuteCreateRetopoFromMeshPoly(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (MeshObject != null)
            return;

        if (SubdObject == null || SubdExecutive == null)
            return;

        // The "is not" test is also true when the current mode is null, so a missing mode disables
        // the command.
        if (SubdObject.CommandModeManager.CurrentCommandMode is not VPGASubObjectSelectionCmdMode)
            return;

        if (SubdObject.ReferenceGeometry == null)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }

    /// <summary>
    /// Enabled when the command stack has a LastCommand that differs from its CurrentCommand. If
    /// there is no last command, or both refer to the same command, it stays disabled.
    /// </summary>
    public static void CanExecuteCommandsUndone(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (GeomObject == null)
            return;

        if (GeomObject.AbsExecutive == null)
            return;

        var lastCmd = GeomObject.AbsExecutive.CommandStack.LastCommand;
        var currentCmd = GeomObject.AbsExecutive.CommandStack.CurrentCommand;

        if (lastCmd == null || lastCmd == currentCmd) 
            return;

        e.Handled = true;
        e.CanExecute = true;
    }

    /// <summary>
    /// This handler starts out enabled and falls back to disabled only when
    /// Global.CurrentEditingObject is null.
    /// </summary>
    public static void CanExecuteAnyCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = true;
        e.CanExecute = true;

        var editing = Global.CurrentEditingObject;
        if (editing != null)
            return;

        e.Handled = false;
        e.CanExecute = false;
    }

    /// <summary>
    /// Enabled only when symmetry is in use, a selection exists, and at least one selected poly
    /// vertex lies on some symmetry plane.
    /// </summary>
    public static void CanExecuteOffSymmetryComand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null)
            return;

        if (SubdExecutive.UsingSymmetry == false)
            return;

        if (SubdExecutive.CurrentSelection == null)
            return;

        IwTArray<IwPolyVertex> pVerts = SubdExecutive.CurrentSelection.GetPolyVertices();

        bool anySelectedVertsAreOnSymPlane = false;

        // The loop visits every vertex, even after a match has been found. An empty vertex list
        // leaves the flag false, so the command stays disabled.
        foreach (var pv in pVerts)
        {
            if (pv.IsOnAnySymmetryPlane)
            {
                anySelectedVertsAreOnSymPlane = true;
            }
        }

        if (anySelectedVertsAreOnSymPlane == false)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }


    /// <summary>
    /// This is the mirror of the check above: at least one selected vertex must lie on no symmetry
    /// plane. For example, with three selected vertices and two of them on a plane, both commands
    /// are enabled.
    /// </summary>
    public static void CanExecuteOnToSymmetryComand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null)
            return;

        if (SubdExecutive.UsingSymmetry == false)
            return;

        if (SubdExecutive.CurrentSelection == null)
            return;

        IwTArray<IwPolyVertex> pVerts = SubdExecutive.CurrentSelection.GetPolyVertices();

        bool anySelectedVertsNotOnSymPlane = false;

        foreach (var pv in pVerts)
        {
            if (pv.IsOnAnySymmetryPlane == false)
            {
                anySelectedVertsNotOnSymPlane = true;
            }
        }

        if (anySelectedVertsNotOnSymPlane == false)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }

    /// <summary>
    /// Enabled in SubD selection mode when symmetry is on and the distributor's current mode is not
    /// already VPGASymmetryCmdMode.
    /// </summary>
    public static void CanExecuteSymmetryComand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (InSubDSelectionMode() == false)
            return;

        if (SubdObject == null)
            return;

        if (SubdExecutive.UsingSymmetry == false)
            return;

        // If the active mode is not a VPGACommandModeDistributor, the cast gives null and this
        // check is skipped, so the command stays enabled.
        var distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;

        // GetType is compared exactly, so a type derived from VPGASymmetryCmdMode would not count
        // as already being in symmetry mode.
        if (distributor != null && distributor.CommandModeMgr.CurrentCommandMode.GetType() == typeof(VPGASymmetryCmdMode))
            return;

        e.Handled = true;
        e.CanExecute = true;
    }

    /// <summary>
    /// Disabled when the symmetry type is ZXYSymmetry or ZXSymmetry. Every other type passes as
    /// long as the object is in SubD selection mode.
    /// </summary>
    public static void CanExecuteStartSymmetryCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null)
            return;

        if (SubdExecutive.SymmetryType == IwSymmetryType.ZXYSymmetry ||
            SubdExecutive.SymmetryType == IwSymmetryType.ZXSymmetry)
            return;

        if (InSubDSelectionMode() == false)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }

    /// <summary>
    /// Needs SubD selection mode and at least one poly face in the control mesh. A count of zero or
    /// less disables the command.
    /// </summary>
    public static void CanExecuteSubDCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (InSubDSelectionMode() == false)
            return;

        if (SubdObject.SubDExec.ControlMesh.GetNumberPolyFaces() <= 0)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }
    /// <summary>
    /// Uses the same selection mode check but ignores the face count, so commands that use it work
    /// on an empty control mesh.
    /// </summary>
    public static void CanExecuteSubDCommandRegardlessOfFaceCount(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (InSubDSelectionMode() == false)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }

    /// <summary>
    /// Enabled only while the SubD object is in level-of-detail mode.
    /// </summary>
    public static void CanExecuteInLevelOfDetailEditing(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (InSubDLevelOfDetailMode() == false)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }

    /// <summary>
    /// Needs SubD selection mode and a LevelOfDetailTweaker with at least one entry. A null tweaker
    /// or a count of zero both disable the command.
    /// </summary>
    public static void CanExecuteLevelOfDetailRemoveAll(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (InSubDSelectionMode() == false)
            return;

        if (SubdExecutive.LevelOfDetailTweaker == null || SubdExecutive.LevelOfDetailTweaker.Count == 0)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }

    /// <summary>
    /// Follows the same pattern for RefMeshConstraintTweaker: a null tweaker or an empty one leaves
    /// the command disabled.
    /// </summary>
    public static void CanExecuteClearShrinkWrap(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (InSubDSelectionMode() == false)
            return;

        if (SubdExecutive.RefMeshConstraintTweaker == null || SubdExecutive.RefMeshConstraintTweaker.Count == 0)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }

    /// <summary>
    /// Enabled only when there is an open context and GetSingleSelectedSubDObject returns an
    /// object.
    /// </summary>
    public static void CanExecuteSingleSubDSelectedCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        if (Global.OpenContext == null)
        {
            e.Handled = false;
            e.CanExecute = false;
            return;
        }

        e.Handled = false;
        e.CanExecute = false;

        var singleSelected = Global.OpenContext.ObjectExec.GetSingleSelectedSubDObject();

        if (singleSelected == null)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }

    /// <summary>
    /// Enabled exactly when BrepObject is non-null.
    /// </summary>
    public static void CanExecuteBrepCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (BrepObject == null)
            return;

        e.Handled = true;
        e.CanExecute = true;
    }


    /// <summary>
    /// Needs SubD selection mode, some selection, and a current selection that is a
    /// PolyFaceSelection with at least one entry. An edge or vertex selection leaves the command
    /// disabled, because the false defaults set at the top still stand.
    /// </summary>
    public static void CanExecuteSelectedSubDFaceCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (InSubDSelectionMode() == false)
            return;

        if (SubdObject == null || SubdExecutive == null || SubdExecutive.HasAnySelection == false)
            return;

        if (SubdExecutive.CurrentSelection is PolyFaceSelection pfs &&
            pfs.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }
}
