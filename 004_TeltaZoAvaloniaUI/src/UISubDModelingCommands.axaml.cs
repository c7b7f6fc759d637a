/*
 * Handlers for ribbon commands that act on the subdivision object in edit: extracting and
 * inserting topology, starting interactive deform tools, managing level-of-detail edits, ending
 * editing, and undo/redo. Most handlers first check SubdObject or AbsExecutive and return silently
 * when nothing is in edit. Direct edits are built as command objects and applied with Send(),
 * after which the target is invalidated and every view repainted; interactive tools instead push a
 * command mode onto the subD's CommandModeManager. Level-of-detail handlers share the static
 * VPGALevelOfDetailCmdMode.EditingLevel, which the level buttons set before pushing the mode and
 * the clear and subdivide handlers read after popping it. Insertion spans two calls that share
 * m_savedSubD: GeomInsert stores the target and GeomInsertAfterPick uses it later.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Input;
using Teltazo.CommandModes;
using static Teltazo.CommandModes.SubDCommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.AvaloniaUI;

public partial class UISubDModelingCommands
{

    #region "Group: GeomProcessing"

    /// <summary>
    /// Sends an extract command on the current executive, then moves each resulting geometric
    /// object to the placement of the source subD, makes its parent node visible, and refreshes the
    /// object viewer and all views.
    /// </summary>
    public static void GeomExtract(object sender, ExecutedRoutedEventArgs e)
    {
        if (AbsExecutive != null)
        {
            VPGASubDObject subdObj = SubdObject;
            // The placement is read before Send so that every new object gets the placement the
            // subD had when the command started.
            IwAxis2Placement subdParentPlacement = subdObj.NodePlacement;

            TopoExtractCmd command = new(AbsExecutive)
            { DeleteFaces = true };
            command.Send();

            // Entries that are not AbsGeometricObject fail the as cast and are skipped, so only
            // geometric results are placed.
            foreach (object obj in command.NewGraphicalObjects)
            {
                AbsGeometricObject absGeomObj = obj as AbsGeometricObject;
                if (absGeomObj != null)
                {
                    absGeomObj.Parent.IsNodeVisible = true;
                    absGeomObj.NodePlacement = subdParentPlacement;
                }
            }
            subdObj.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
            // The object viewer is refreshed because the extraction adds new objects to the scene.
            GlobalCore.UICallback.RefreshObjectViewer();
            VPGATopLevelObjects.Global.RepaintAllViews();
        }
    }

    /// <summary>
    /// Created on first access and cached in the backing field, so later reads return the same
    /// UiCommand instance; the other command properties below follow the same pattern.
    /// </summary>
    public static UiCommand GeomExtractAndDeleteCommand => geomExtractAndDeleteCommand ?? (geomExtractAndDeleteCommand = new UiCommand("GeomExtractAndDeleteCommand", typeof(Ribbon), "Extract and Delete", @"avares://PowerSurfacingStudio/Resources/SubD/S_Extract_32.png", @"avares://PowerSurfacingStudio/Resources/SubD/S_Extract_24.png", "Detach and create a new SubD object and delete the original selected topology. [SubD command: requires selected faces]"));
    /// <summary>
    /// After extracting, this handler clears the command-mode stack and the object selection, then
    /// selects each new geometric object, so the extracted objects end up as the selection.
    /// </summary>
    public static void GeomExtractAndDelete(object sender, ExecutedRoutedEventArgs e)
    {
        if (AbsExecutive != null)
        {
            IwAxis2Placement subdParentPlacement = SubdObject.NodePlacement;

            TopoExtractCmd command = new(AbsExecutive)
            { DeleteFaces = true };
            command.Send();

            // The edited object is invalidated and its graphic cache rebuilt before the stack and
            // selection are cleared.
            GeomObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);

            GeomObject.UpdateGraphicCache();
            Global.CommandModeController.ClearCommandStack();
            Global.OpenContext.ObjectExec.ClearSelection();
            foreach (object obj in command.NewGraphicalObjects)
            {
                AbsGeometricObject absGeomObj = obj as AbsGeometricObject;
                if (absGeomObj != null)
                {
                    absGeomObj.NodePlacement = subdParentPlacement;

                    if (absGeomObj != null)
                    {
                        // AddToSelectionList keeps the objects selected in earlier iterations, so
                        // all extracted objects stay selected together.
                        Global.OpenContext.ObjectExec.Select(absGeomObj, SelectAction.AddToSelectionList);
                    }
                }
            }
            VPGATopLevelObjects.Global.RepaintAllViews();
        }

    }

    #region "Twist"
    /// <summary>
    /// Pushes the twist mode on the subD's own command-mode manager, which does the interactive
    /// work; does nothing when no subD is in edit.
    /// </summary>
    public static void GeomTwist(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<VPGATwistTranformCmdMode>();
    }
    #endregion

    #region "Bend"
    /// <summary>
    /// Same pattern as GeomTwist, pushing the bend mode instead.
    /// </summary>
    public static void GeomBend(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<VPGABendTransformCmdMode>();
    }
    #endregion

    /// <summary>
    /// Unlike most commands here, the name, both icons and the tooltip come from CurveDeformCmd's
    /// static accessors rather than literals.
    /// </summary>
    public static UiCommand CurveDeformCommand => curveDeformCommand ?? (curveDeformCommand = new UiCommand("CurveDeformCommand", typeof(Ribbon), CurveDeformCmd.GetCommandName(), CurveDeformCmd.GetURI32Resource().ToString(), CurveDeformCmd.GetURI24Resource().ToString(), CurveDeformCmd.GetToolTip()));
    /// <summary>
    /// Starts the curve-deform mode on the subD in edit; returns when there is none.
    /// </summary>
    public static void CurveDeform(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<VPGACurveDeformCmdMode>();
    }
    /// <summary>
    /// Starts the taper mode on the subD in edit; returns when there is none.
    /// </summary>
    public static void GeomTaper(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<VPGATaperCmdMode>();
    }

    #endregion
    #region "Group: LODEditing"

    public static UiCommand LevelOfDetailGroupCommand => levelOfDetailGroupCommand ?? (levelOfDetailGroupCommand = new UiCommand(@"LevelOfDetailGroupCommand", typeof(Ribbon), "LOD Group", @"avares://PowerSurfacingStudio/Resources/SubD/level_2_24.png", @"avares://PowerSurfacingStudio/Resources/SubD/level_2_24.png", "Level Of Detail Tool Group. [SubD command: ]"));


    public static UiCommand LevelOfDetailOffCommand => levelOfDetailOffCommand ?? (levelOfDetailOffCommand = new UiCommand(@"LevelOfDetailOffCommand", typeof(Ribbon), "Base Level", @"avares://PowerSurfacingStudio/Resources/SubD/level_0_24.png", @"avares://PowerSurfacingStudio/Resources/SubD/level_0_24.png", "Turn off level of detail editing. [SubD command: ]"));
    /// <summary>
    /// Leaves level-of-detail editing by popping the current command mode and invalidating the subD
    /// geometry.
    /// </summary>
    public static void LevelOfDetailOff(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // Repainting is suppressed during the pop and invalidation so the views repaint only once
        // at the end; the finally block turns repainting back on even if either call throws.
        GlobalCore.RepaintAllViewsDisabled = true;
        try
        {
            Global.CommandModeController.PopCommandMode(false, false);
            SubdObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
        }
        finally
        {
            GlobalCore.RepaintAllViewsDisabled = false;
        }
        VPGATopLevelObjects.Global.RepaintAllViews();
    }

    public static UiCommand LevelOfDetailOneCommand => levelOfDetailOneCommand ?? (levelOfDetailOneCommand = new UiCommand(@"LevelOfDetailOneCommand", typeof(Ribbon), "Level One", @"avares://PowerSurfacingStudio/Resources/SubD/level_1_24.png", @"avares://PowerSurfacingStudio/Resources/SubD/level_1_24.png", "Edit level of detail for subD with one subdivisions applied. [SubD command: ]"));
    public static void LevelOfDetailOne(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // EditingLevel is static and must be set before the push; the clear-current and subdivide
        // handlers read it later, after the mode is popped.
        VPGALevelOfDetailCmdMode.EditingLevel = 1;
        SubdObject.CommandModeManager.PushCommandMode<VPGALevelOfDetailCmdMode>();
    }

    public static UiCommand LevelOfDetailTwoCommand => levelOfDetailTwoCommand ?? (levelOfDetailTwoCommand = new UiCommand(@"LevelOfDetailTwoCommand", typeof(Ribbon), "Level Two", @"avares://PowerSurfacingStudio/Resources/SubD/level_2_24.png", @"avares://PowerSurfacingStudio/Resources/SubD/level_2_24.png", "Edit level of detail for subD with two subdivisions applied. [SubD command: ]"));
    public static void LevelOfDetailTwo(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // Level two; otherwise identical to LevelOfDetailOne.
        VPGALevelOfDetailCmdMode.EditingLevel = 2;
        SubdObject.CommandModeManager.PushCommandMode<VPGALevelOfDetailCmdMode>();
    }

    public static UiCommand LevelOfDetailThreeCommand => levelOfDetailThreeCommand ?? (levelOfDetailThreeCommand = new UiCommand(@"LevelOfDetailThreeCommand", typeof(Ribbon), "Level Three", @"avares://PowerSurfacingStudio/Resources/SubD/level_3_24.png", @"avares://PowerSurfacingStudio/Resources/SubD/level_3_24.png", "Edit level of detail for subD with three subdivisions applied. [SubD command: ]"));
    public static void LevelOfDetailThree(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // Level three; otherwise identical to LevelOfDetailOne.
        VPGALevelOfDetailCmdMode.EditingLevel = 3;
        SubdObject.CommandModeManager.PushCommandMode<VPGALevelOfDetailCmdMode>();
    }

    public static UiCommand LevelOfDetailFourCommand => levelOfDetailFourCommand ?? (levelOfDetailFourCommand = new UiCommand(@"LevelOfDetailFourCommand", typeof(Ribbon), "Level Four", @"avares://PowerSurfacingStudio/Resources/SubD/level_4_24.png", @"avares://PowerSurfacingStudio/Resources/SubD/level_4_24.png", "Edit level of detail for subD with four subdivisions applied. [SubD command: ]"));
    public static void LevelOfDetailFour(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // Level four; otherwise identical to LevelOfDetailOne.
        VPGALevelOfDetailCmdMode.EditingLevel = 4;
        SubdObject.CommandModeManager.PushCommandMode<VPGALevelOfDetailCmdMode>();
    }

    public static UiCommand LevelOfDetailRemoveAllCommand => levelOfDetailRemoveAllCommand ?? (levelOfDetailRemoveAllCommand = new UiCommand(@"LevelOfDetailRemoveAllCommand", typeof(Ribbon), "Clear All Levels", @"avares://PowerSurfacingStudio/Resources/SubD/LOD_clear_all_24.png", @"avares://PowerSurfacingStudio/Resources/SubD/LOD_clear_all_24.png", "Remove subD edits from all levels of detail. [SubD command: ]"));
    public static void LevelOfDetailRemoveAll(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // A new tweaker is built from the subD's current tweak table, cleared, and handed to
        // LevelOfDetailEditCmd as the replacement table, so the change goes through a sent
        // command.
        IwSubdivisionTweaker newTable = new IwSubdivisionTweakerVersion2(SubdObject.SubDExec.m_levelOfDetailTweakTable);
        newTable.ClearTweaks();
        LevelOfDetailEditCmd command = new(SubdObject.SubDExec)
        { NewLODTweakTable = newTable };
        command.Send();
        // SUBD_REFRESH is combined with the geometry flag so the subdivision result is rebuilt
        // along with the geometry.
        SubdObject.Invalidate(VPGASubDObject.SUBD_REFRESH | ValidationTypes.Geometry);
        VPGATopLevelObjects.Global.RepaintAllViews();
    }

    public static UiCommand LevelOfDetailClearCurrentLevelCommand => levelOfDetailClearCurrentLevelCommand ?? (levelOfDetailClearCurrentLevelCommand = new UiCommand(@"LevelOfDetailRemoveCurrentCommand", typeof(Ribbon), "Clear Current Level", @"avares://PowerSurfacingStudio/Resources/SubD/LOD_clear_current_24.png", @"avares://PowerSurfacingStudio/Resources/SubD/LOD_clear_current_24.png", "Remove subD edits from current level of detail. [SubD command: ]"));
    public static void LevelOfDetailClearCurrentLevel(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // The level-of-detail mode is popped first; EditingLevel keeps its value because it is
        // static, so the level being cleared is the one that was being edited.
        Global.CommandModeController.PopCommandMode(false, false);
        // When the subD has no tweak table there is nothing to clear, but the mode is still pushed
        // again below.
        if (SubdObject.SubDExec.m_levelOfDetailTweakTable != null)
        {
            IwSubdivisionTweaker newTable = new IwSubdivisionTweakerVersion2(SubdObject.SubDExec.m_levelOfDetailTweakTable);
            // Only tweaks on the current editing level are removed; tweaks on other levels are
            // kept in the new table.
            newTable.ClearTweaksOnGivenLevel(VPGALevelOfDetailCmdMode.EditingLevel);
            LevelOfDetailEditCmd command = new(SubdObject.SubDExec)
            { NewLODTweakTable = newTable };
            command.Send();
            SubdObject.Invalidate(VPGASubDObject.SUBD_REFRESH | ValidationTypes.Geometry);
            VPGATopLevelObjects.Global.RepaintAllViews();
        }
        // The mode is pushed again so the user stays in level-of-detail editing at the same level
        // after the clear.
        SubdObject.CommandModeManager.PushCommandMode<VPGALevelOfDetailCmdMode>();
    }

    public static UiCommand LevelOfDetailSubdivideToCurrentLevelCommand => levelOfDetailSubdivideToCurrentLevelCommand ?? (levelOfDetailSubdivideToCurrentLevelCommand = new UiCommand(@"LevelOfDetailSubdivideToCurrentCommand", typeof(Ribbon), "Subdivide To Current Level", @"avares://PowerSurfacingStudio/Resources/SubD/bake_LOD_24.png", @"avares://PowerSurfacingStudio/Resources/SubD/bake_LOD_24.png", "Subdivides to the current LOD level and replace editing mesh.  "));

    public static void LevelOfDetailSubdivideToCurrentLevel(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // The level is read before the pop so the value used is the one that was being edited.
        int levelOfDetail = VPGALevelOfDetailCmdMode.EditingLevel;
        Global.CommandModeController.PopCommandMode(false, false);
        // When a selection exists, a selection of the same selection type is created and sent as a
        // SelectionCmd before subdividing.
        if (SubdObject.AbsExecutive.CurrentSelection != null)
        {
            AbstractTopologySelection selFiltered = AbstractTopologySelection.CreateSelection(SubdObject.AbsExecutive, SubdObject.AbsExecutive.CurrentSelection.SelectionType);
            SelectionCmd selCmd = new(SubdObject.AbsExecutive, selFiltered);
            selCmd.Send();
        }
        SubdivideToCurrentLevelCmd command = new(SubdExecutive)
        {
            CurrentLODLevel = levelOfDetail
        };
        command.Send();
        // After the command runs, the display subdivision level of the view manager is set to 3.
        SubdObject.SubDModelViewManager.SubdivisionLevel = 3;

        SubdObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
        VPGATopLevelObjects.Global.RepaintAllViews();
    }

    public static UiCommand LevelOfDetailRemoveFromSelectedCommand => levelOfDetailRemoveFromSelectedCommand ?? (levelOfDetailRemoveFromSelectedCommand = new UiCommand(@"LevelOfDetailRemoveFromSelectedCommand", typeof(Ribbon), "Remove From Selected", @"avares://PowerSurfacingStudio/Resources/SubD/LOD_clear_selected_24.png", @"avares://PowerSurfacingStudio/Resources/SubD/LOD_clear_selected_24.png", "Remove level of detail edits from current subD selection. [SubD command: requires selected faces.]"));
    public static void LevelOfDetailRemoveFromSelected(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // Nothing happens when the subD has no tweak table.
        if (SubdObject.SubDExec.m_levelOfDetailTweakTable != null) {
            IwTArray<IIdentifiable> selObjects = SubdObject.SubDExec.CurrentSelection.GetSelectedObjects();
            IwSubdivisionTweaker tweakerTable = new IwSubdivisionTweakerVersion2(SubdObject.SubDExec.m_levelOfDetailTweakTable);
            // Only tweaks belonging to the currently selected objects are cleared; tweaks on
            // everything else stay in the table.
            tweakerTable.ClearTweaksOfObjects(selObjects);
            LevelOfDetailEditCmd command = new(SubdObject.SubDExec)
            { NewLODTweakTable = tweakerTable };
            command.Send();
            SubdObject.Invalidate(VPGASubDObject.SUBD_REFRESH | ValidationTypes.Geometry);
            VPGATopLevelObjects.Global.RepaintAllViews();
        }

    }

    #endregion

    #region "Group: Topology"


    /// <summary>
    /// This command passes null for the 32-pixel icon and gives no tooltip, unlike the others.
    /// </summary>
    public static UiCommand PolyCheckCommandMode => polyCheckCommandMode ?? (polyCheckCommandMode = new UiCommand(@"PolyMeshCheckCommandMode", typeof(Ribbon), "poly mesh check cmd mode", null, @"avares://PowerSurfacingStudio/Resources/SubD/insert_24.png"));
    public static void polyCheckCmd(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<PolyMeshCheckCommandMode>();
    }


    /// <summary>
    /// Like CurveDeformCommand, its name, icons and tooltip come from TopoInsertCmd's static
    /// accessors.
    /// </summary>
    public static UiCommand GeomInsertCommand => geomInsertCommand ?? (geomInsertCommand = new UiCommand("GeomInsertCommand", typeof(Ribbon), TopoInsertCmd.GetCommandName(), TopoInsertCmd.GetURI32Resource().ToString(), TopoInsertCmd.GetURI24Resource().ToString(), TopoInsertCmd.GetToolTip()));

    public static void GeomInsert(object sender, ExecutedRoutedEventArgs e)
    {
        if (AbsExecutive != null)
        {
            // The subD is saved because the pick mode takes it out of edit, so SubdObject is null
            // when the pick callback runs.
            m_savedSubD = SubdObject;
            // A transient pick mode is pushed with GeomInsertAfterPick as its callback; the actual
            // insertion happens when the user picks an object.
            Global.CommandModeController.PushCommandMode(new TransientObjectSelectionCommandMode(GeomInsertAfterPick, null));
        }
    }

    /// <summary>
    /// Callback for the transient pick mode started by GeomInsert. It merges the picked subdivision
    /// object's control mesh into the object that was in edit when GeomInsert ran.
    /// </summary>
    public static void GeomInsertAfterPick(GraphNode go, out bool donePicking)
    {
        // Picking goes on after each pick, and anything that is not a subdivision object other
        // than the saved one is ignored.
        donePicking = false;

        VPGASubDObject inserted = go as VPGASubDObject;

        // Non-subdivision nodes make the cast return null, and picking the saved subD itself is
        // ignored, so neither inserts anything.
        if (inserted != null && inserted != m_savedSubD)
        {
            // Composing the inverse of the target placement with the picked object's placement
            // expresses the picked object in the target's local frame; with pure translations, a
            // target at x=10 and a picked object at x=12 give a relative placement at x=2.
            IwAxis2Placement invPlace = m_savedSubD.NodePlacement.Invert();
            IwAxis2Placement subPlace = inserted.NodePlacement;

            IwAxis2Placement transPlacement = invPlace.TransformAxis2Placement(subPlace);
            IwPolyBrep meshCopy = inserted.SubDExec.ControlMesh;
            // The scale of the relative placement is passed separately from the placement to the
            // mesh transform.
            meshCopy.Transform(transPlacement, transPlacement.Scale);

            // The transformed mesh is inserted into the saved subD through its executive, not into
            // whichever object is current now.
            TopoInsertCmd command = new(m_savedSubD.AbsExecutive, meshCopy);
            command.Send();

            // The target is the subD saved by GeomInsert.
            VPGASubDObject subD = m_savedSubD;

            Global.OpenContext.ObjectExec.ClearSelection();
            // The picked node is disposed once its mesh has been inserted, after the selection is
            // cleared.
            go.Dispose();

            subD.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
            VPGATopLevelObjects.Global.RepaintAllViews();
        }
    }

    #endregion

    /// <summary>
    /// Both editing handlers end editing through the UI callback and differ only in the flag, true
    /// here and false in EndEditing.
    /// </summary>
    public static void CancelEditing(object sender, ExecutedRoutedEventArgs e)
    {
        GlobalCore.UICallback.EndEditing(true);
    }

    public static void EndEditing(object sender, ExecutedRoutedEventArgs e)
    {
        GlobalCore.UICallback.EndEditing(false);
    }

    public static UiCommand EndCommandCommand => endCommandCommand ?? (endCommandCommand = new UiCommand(@"EndCommandCommand", typeof(Ribbon), "EndIndex Command", @"avares://PowerSurfacingStudio/Resources/End_Editing_24.png", @"avares://PowerSurfacingStudio/Resources/End_Editing_24.png", "EndIndex the current command"));
    /// <summary>
    /// Removes the top mode only when the current mode is a distributor and its stack holds more
    /// than one mode; with one mode nothing is removed, with three the top is removed and two
    /// remain.
    /// </summary>
    public static void EndCommand(object sender, ExecutedRoutedEventArgs e)
    {
        VPGACommandModeDistributor distributor = VPGATopLevelObjects.Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
        if (distributor != null)
        {
            if (distributor.CommandModeMgr.CommandModeStack.Count > 1)
            {
                distributor.RemoveCurrentMode(false);
            }
        }
    }

    public static UiCommand GeomUndoCommand => undoCommand ?? (undoCommand = new UiCommand(@"UndoCommand", typeof(Ribbon), "Undo", @"avares://PowerSurfacingStudio/Resources/S_Undo_32.png", @"avares://PowerSurfacingStudio/Resources/S_Undo_24.png", "Undo the previous command"));
    /// <summary>
    /// Repainting is suppressed during Undo and turned back on in the finally block, which also
    /// repaints, so views refresh even if Undo throws.
    /// </summary>
    public static void GeomObjectUndo(object sender, ExecutedRoutedEventArgs e)
    {
        if (GeomObject != null)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                GeomObject.Undo();
                // The static IconsNeedUpdate flag is set after each undo and redo.
                AbstractExecutive.IconsNeedUpdate = true;
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                VPGATopLevelObjects.Global.RepaintAllViews();
            }
        }
    }

    /// <summary>
    /// Redo is also bound to Ctrl+Y through its input gesture; GeomUndoCommand defines no gesture
    /// here.
    /// </summary>
    public static UiCommand GeomRedoCommand => redoCommand ?? (redoCommand = new UiCommand(@"RedoCommand", typeof(Ribbon), "Redo", @"avares://PowerSurfacingStudio/Resources/S_Redo_32.png", @"avares://PowerSurfacingStudio/Resources/S_Redo_24.png", "Redo the command", new InputGestureCollection() { new KeyGesture(Avalonia.Input.Key.Y, KeyModifiers.Control) }));
    /// <summary>
    /// Unlike undo, redo does not suppress repainting and repaints once after the redo.
    /// </summary>
    public static void GeomObjectRedo(object sender, ExecutedRoutedEventArgs e)
    {
        if (GeomObject != null)
        {
            GeomObject.Redo();
            AbstractExecutive.IconsNeedUpdate = true;
            VPGATopLevelObjects.Global.RepaintAllViews();
        }
    }

    public static UiCommand CollapseCommandStackCommand => collapseCommandStackCommand ?? (collapseCommandStackCommand = new UiCommand(@"CollapseCommandStack", typeof(Ribbon), "Collapse Command Stack", @"avares://PowerSurfacingStudio/Resources/S_Undo_24.png", @"avares://PowerSurfacingStudio/Resources/S_Undo_24.png", "Clear the command history to reduce memory usage"));
    public static void CollapseCommandStack(object sender, ExecutedRoutedEventArgs e)
    {
        // Sends a collapse command to the current executive; there is no subD check in this
        // handler.
        CollapseCommandStackCommand command = new CollapseCommandStackCommand(AbsExecutive);
        command.Send();
    }

    #region "-Obsolete-"
    /// <summary>
    /// Pushes the constraint-offset mode on the subD in edit; returns when there is none.
    /// </summary>
    public static void SubDConstraintOffset(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        SubdObject.CommandModeManager.PushCommandMode<VPGAConstraintOffsetCmdMode>();
    }

    public static void SubDSew(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // Sewing runs directly as a sent command on the subD executive, with no interactive mode.
        TopoSewCmd command = new(SubdExecutive);
        command.Send();
        SubdObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();

    }

    public static void SubDSewSelected(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        // The selected-sew variant works through an interactive mode instead of a single command.
        SubdObject.CommandModeManager.PushCommandMode<VPGASewSelectedCmdMode>();
    }

    public static void SubDQuadFillLaminaLoops(object sender, ExecutedRoutedEventArgs e)
    {
        if (SubdObject == null)
        {
            return;
        }
        TopoQuadFillLaminaLoopsCmd command = new(SubdExecutive);
        command.ForceIgnoreMesh = true;
        IwTArray<IwPolyFace> polyfaces = SubdObject.SubDExec.ControlMesh.GetPolyFaces();
        // Counts the control-mesh faces that have three edges.
        int bkwCount = 0;
        for (int i = 0; i < polyfaces.Size; i++)
        {
            if (polyfaces[i].GetNumberOfPolyEdges() == 3)
            {
                bkwCount++;
            }
        }
        // Triangulation is turned on when more than half the faces are triangles, using integer
        // division: with 7 faces, 7/2 is 3, so 4 triangles turn it on and 3 do not.
        if (bkwCount > polyfaces.Size / 2)
        {
            command.Triangulate = true;
        }
        command.Send();
        SubdObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }
    #endregion   "-Obsolete-"
}
