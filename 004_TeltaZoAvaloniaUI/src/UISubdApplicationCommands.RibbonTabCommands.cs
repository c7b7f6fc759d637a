/*
 * Defines ribbon commands that are created on first use, plus static handlers that decide whether
 * ribbon commands are enabled and carry them out. Each command property builds its UiCommand on
 * the first read and caches it in a static field. Later reads return that same instance, which is
 * what lets the handlers identify a command by comparing e.Command against the property.
 * CanExecute handlers read shared global state (the open context, its edit object, the active
 * viewport and the selection) and report through the routed event args. Executed handlers flip a
 * display flag and repaint all views, switch command modes, undo the camera, or pull materials.
 */
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System.Collections.Generic;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubdApplicationCommands
    {
        #region Add PowerSurfacing Studio Ribbon Tab Specific Commands

        /// <summary>
        /// Built on first read and cached, so every later read returns the same UiCommand; the
        /// remaining ribbon command properties below follow this pattern.
        /// </summary>
        public static UiCommand AiCommandRibbonCmd
        {
            get
            {
                // Null means the command has not been read yet; after this branch runs once, the
                // field stays set and the constructor is not called again.
                if (aiCommandRibbonCmd == null)
                {
                    aiCommandRibbonCmd = new UiCommand(
                        "AiCommandCommand",
                        typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                        "AI Assistant",
                        "avares://PowerSurfacingStudio/Resources/Ai_32.png",
                        "avares://PowerSurfacingStudio/Resources/Ai_24.png",
                        "Open the AI assistant to create geometry by typing commands"
                        );
                }
                return aiCommandRibbonCmd;
            }
        }

        public static UiCommand RunRegressionRibbonCmd
        {
            get
            {
                if (runRegressionRibbonCmd == null)
                {
                    runRegressionRibbonCmd = new UiCommand(
                        "RunRegressionCommand",
                        typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                        "Run Regression",
                        "avares://PowerSurfacingStudio/Resources/S_CyborgIcon_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_CyborgIcon_24.png",
                        "Run the regression tests."
                        );
                }
                return runRegressionRibbonCmd;
            }
        }

        /// <summary>
        /// Only the command object is defined here; what clearing history does lives in whatever
        /// handler is bound to it.
        /// </summary>
        public static UiCommand ClearHistoryRibbonCmd
        {
            get
            {
                if (clearHistoryRibbonCmd == null)
                {
                    clearHistoryRibbonCmd = new UiCommand(
                        "ClearHistoryCommand",
                        typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                        "Clear History",
                        "avares://PowerSurfacingStudio/Resources/S_HistoryStackCollapse_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_HistoryStackCollapse_24.png",
                        "Clear the top level object history and the sub-object undo history to shrink the model size."
                        );
                }
                return clearHistoryRibbonCmd;
            }
        }

        public static UiCommand ZebraToggleRibbonCmd
        {
            get
            {
                if (zebraToggleRibbonCmd == null)
                {
                    zebraToggleRibbonCmd = new UiCommand(
                    "ZebraToggleCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Toggle Zebra",
                    "avares://PowerSurfacingStudio/Resources/SubD/Toggle_Zebra_Display_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/Toggle_Zebra_Display_24.png",
                    "Displays the active object with zebra curvature analysis"
                    );
                }
                return zebraToggleRibbonCmd;
            }
        }



        /// <summary>
        /// Both icon arguments pass the same 24-pixel image, as the origin, build volume, help,
        /// set-volume and camera-undo commands below also do.
        /// </summary>
        public static UiCommand AxisDisplayToggleRibbonCmd
        {
            get
            {
                if (axisDisplayToggleRibbonCmd == null)
                {
                    axisDisplayToggleRibbonCmd = new UiCommand(
                    "AxisDisplayToggleCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Toggle Axis",
                    "avares://PowerSurfacingStudio/Resources/S_ScreenAxis_24.png",
                    "avares://PowerSurfacingStudio/Resources/S_ScreenAxis_24.png",
                    "Toggles the display of the X (red), Y (green), Z (blue) axis in the viewport"
                    );
                }
                return axisDisplayToggleRibbonCmd;
            }
        }


        public static UiCommand OriginDisplayToggleRibbonCmd
        {
            get
            {
                if (originDisplayToggleRibbonCmd == null)
                {
                    originDisplayToggleRibbonCmd = new UiCommand(
                    "OriginDisplayToggleCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Toggle Origin",
                    "avares://PowerSurfacingStudio/Resources/S_OriginPoint_24.png",
                    "avares://PowerSurfacingStudio/Resources/S_OriginPoint_24.png",
                    "Toggle the display of the world origin"
                    );
                }
                return originDisplayToggleRibbonCmd;
            }
        }

        public static UiCommand BuildVolumeDisplayToggleRibbonCmd
        {
            get
            {
                if (buildVolumeDisplayToggleRibbonCmd == null)
                {
                    buildVolumeDisplayToggleRibbonCmd = new UiCommand(
                    "BuildVolumeDisplayToggleCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Toggle bool",
                    "avares://PowerSurfacingStudio/Resources/S_BuildVolume_24.png",
                    "avares://PowerSurfacingStudio/Resources/S_BuildVolume_24.png",
                    "Toggle the display of the build volume"
                    );
                }
                return buildVolumeDisplayToggleRibbonCmd;
            }
        }

        public static UiCommand HelpDisplayRibbonCmd
        {
            get
            {
                if (helpDisplayRibbonCmd == null)
                {
                    helpDisplayRibbonCmd = new UiCommand(
                    "HelpDisplayCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Show Help",
                    "avares://PowerSurfacingStudio/Resources/S_Help_24.png",
                    "avares://PowerSurfacingStudio/Resources/S_Help_24.png",
                    "Display Power Surfacing Studio help window"
                    );
                }
                return helpDisplayRibbonCmd;
            }
        }

        public static UiCommand SetBuildVolumeRibbonCmd
        {
            get
            {
                if (setBuildVolumeRibbonCmd == null)
                {
                    setBuildVolumeRibbonCmd = new UiCommand(
                    "SetBuildVolumeCommand",
                    typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                    "Define",
                    "avares://PowerSurfacingStudio/Resources/S_SetBuildVolume_24.png",
                    "avares://PowerSurfacingStudio/Resources/S_SetBuildVolume_24.png",
                    "Set the current build volume"
                    );
                }
                return setBuildVolumeRibbonCmd;
            }
        }

        #endregion

        #region Override Subd Modeling UiCommand methods

        /// <summary>
        /// Enables camera undo only when there is an active viewport and it reports an undoable
        /// camera state.
        /// </summary>
        public static void CanExecuteViewportUndo(object sender, CanExecuteRoutedEventArgs e)
        {
            // Starting from disabled and unhandled means every early return reports the command as
            // unavailable. Leaving Handled false lets the routed event continue to other handlers.
            e.Handled = false;
            e.CanExecute = false;

            if (Global.ActiveViewport == null)
                return;

            // Handled is set only together with CanExecute, so a disabled result never stops
            // routing.
            if (Global.ActiveViewport.CanUndoCamera() == true)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Mirrors the undo check, using the viewport's camera redo state instead.
        /// </summary>
        public static void CanExecuteViewportRedo(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (Global.ActiveViewport == null)
                return;

            if (Global.ActiveViewport.CanRedoCamera() == true)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }



        /// <summary>
        /// Enabled only when GeomObject exists and the selection is non-empty.
        /// </summary>
        public static void CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // Both HasAnySelection and GetSelectionCount must agree. A true flag with a count of
            // zero still leaves the command disabled.
            if (GeomObject == null || AbsExecutive.HasAnySelection == false)
                return;

            if (AbsExecutive.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }


        // override the implementation of this command to support both subd and brep objects
        // this is just a verb. we will still route the command to the appropriate handler based on the type of geometry object we have.
        public static void CanExecuteGeomEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Reset first, because the delegated checks below write into this same e, and a result
            // from an earlier routing pass must not leak through.
            e.Handled = false;
            e.CanExecute = false;
            // Tries edge, then face, then vertex on the SubdObject, stopping at the first check
            // that enables the command.
            if (SubdObject != null)
            {
                UISubDModelingCommands.CanExecuteSubDEdgeCommand(sender, e);
                // Each delegated check overwrites e, so testing CanExecute right after each call
                // is what keeps an earlier success from being lost.
                if (e.CanExecute == true)
                    return;

                UISubDModelingCommands.CanExecuteSubDFaceCommand(sender, e);
                if (e.CanExecute == true)
                    return;

                UISubDModelingCommands.CanExecuteSubDVertexCommand(sender, e);
            }

            // Runs the same edge, face, vertex sequence for BrepObject. When there is no
            // SubdObject, the result comes entirely from these checks; otherwise they run on the e
            // the SubD checks left behind.
            if (BrepObject != null)
            {
                UIBrepModelingCommands.CanExecuteBrepEdgeCommand(sender, e);
                if (e.CanExecute == true)
                    return;

                UIBrepModelingCommands.CanExecuteBrepFaceCommand(sender, e);
                if (e.CanExecute == true)
                    return;

                UIBrepModelingCommands.CanExecuteBrepVertexCommand(sender, e);
            }

            _ = SketchObject;
        }

        #endregion
        /// <summary>
        /// Marks the event handled and enabled unconditionally, for commands that need no state
        /// check.
        /// </summary>
        private static void AlwaysCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }


        /// <summary>
        /// Enables the command as soon as one object in the container's tree reports IsNodeVisible
        /// as false.
        /// </summary>
        private static void haveHiddenObjects_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            // The argument false is passed through to GetVisibleGeomObjectsInTree as given; only
            // objects this call returns are inspected.
            IwTArray<AbsGeometricObject> geomObjs = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
            // Returns on the first match, so one object is enough to enable the command and the
            // rest of the list is not scanned.
            foreach (AbsGeometricObject iGeomObj in geomObjs)
            {
                if (iGeomObj.IsNodeVisible == false)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    return;
                }
            }
            // Reached when the list is empty or every object is visible; the command is then
            // disabled and left unhandled.
            e.Handled = false;
            e.CanExecute = false;
        }


        /// <summary>
        /// Toggles HighlightSubDMesh on the edit object, but only when that object is a
        /// VPGASubDObject.
        /// </summary>
        private static void highlightSubdRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var subd = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
            // The command check lets this handler be bound to several commands while acting only
            // for HighlightSubdRibbonCmd.
            if (subd != null && (e.Command == HighlightSubdRibbonCmd))
            {
                // Flipping the flag alone does not redraw; the repaint makes the change visible in
                // all views at once.
                subd.HighlightSubDMesh = !subd.HighlightSubDMesh;
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Enables the highlight toggle whenever a VPGASubDObject is being edited, and reports its
        /// current state as the check mark.
        /// </summary>
        private static void highlightSubdRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            var subd = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
            if (subd != null)
            {
                // e.Source is cast to ICheckableCommandParameter so the ribbon control can display
                // the toggle as checked or unchecked.
                ICheckableCommandParameter checkable = e.Source as ICheckableCommandParameter;
                e.Handled = true;
                e.CanExecute = true;
                CheckableCommandState.SetHandled(checkable);
                // The event is marked handled and enabled for any command routed here while a SubD
                // object is edited. The checked state is set only for HighlightSubdRibbonCmd.
                if (e.Command == HighlightSubdRibbonCmd)
                {
                    CheckableCommandState.SetIsChecked(checkable, subd.HighlightSubDMesh);
                }
                return;
            }
            e.Handled = false;
            e.CanExecute = false;
        }


        /// <summary>
        /// Flips FilletPostProcessEnabled on the current editing object and repaints all views.
        /// </summary>
        private static void filletingRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            object source = e.Source;
            // Acts only when the routed command is FilletingRibbonCmd; the source read above is
            // not otherwise used.
            if (e.Command == FilletingRibbonCmd)
            {
                VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
                subd.FilletPostProcessEnabled = !subd.FilletPostProcessEnabled;
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Enabled only when the edit object is a VPGASubDObject and the routed command is
        /// FilletingRibbonCmd. The check mark mirrors FilletPostProcessEnabled.
        /// </summary>
        private static void filletingRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            var subd = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
            if (subd != null)
            {
                ICheckableCommandParameter checkable = e.Source as ICheckableCommandParameter;
                if (e.Command == FilletingRibbonCmd)
                {
                    e.Handled = true;
                    e.CanExecute = true;

                    // The checked state is pushed only when the source supports it; the command is
                    // enabled either way.
                    if (checkable != null)
                    {
                        CheckableCommandState.SetHandled(checkable);
                        CheckableCommandState.SetIsChecked(checkable, subd.FilletPostProcessEnabled);
                    }
                    return;
                }
            }
            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Flips DisplayInteriorEdges on the active viewport only, then repaints every view.
        /// </summary>
        private static void interiorEdgesRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            object source = e.Source;
            if (e.Command == InteriorEdgesRibbonCmd && Global.ActiveViewport != null)
            {
                Global.ActiveViewport.DisplayInteriorEdges = !(Global.ActiveViewport.DisplayInteriorEdges);
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Availability depends on a SubD edit object, while the check mark reflects the active
        /// viewport's DisplayInteriorEdges.
        /// </summary>
        private static void interiorEdgesRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            var subd = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
            if (subd != null)
            {
                ICheckableCommandParameter checkable = e.Source as ICheckableCommandParameter;
                if (e.Command == InteriorEdgesRibbonCmd)
                {
                    e.Handled = true;
                    e.CanExecute = true;

                    if (checkable != null)
                    {
                        CheckableCommandState.SetHandled(checkable);
                        // With no active viewport the toggle is shown unchecked rather than
                        // failing, even though the command is still enabled.
                        CheckableCommandState.SetIsChecked(checkable, Global.ActiveViewport != null && Global.ActiveViewport.DisplayInteriorEdges);
                    }
                    return;
                }
            }

            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Acts as a toggle for viewing mode on the command-mode stack.
        /// </summary>
        private static void toggleViewModeRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // When the current mode is not a ViewingCommandMode, a new one is pushed on top and
            // the method ends. The previous mode stays underneath to return to later.
            if (Global.CommandModeController.CurrentCommandMode is ViewingCommandMode == false)
            {
                Global.CommandModeController.PushCommandMode(new ViewingCommandMode());
                return;
            }

            // Pops only while more than one mode is stacked, so the bottom mode is never removed.
            // For example, with a count of 2 the viewing mode is popped; with a count of 1 nothing
            // happens.
            if (Global.CommandModeController.CommandStackCount > 1)
            {
                Global.CommandModeController.PopCommandMode(false, false);
            }
        }


        /// <summary>
        /// Camera undo command; ViewportUndo below performs it, and CanExecuteViewportUndo above
        /// decides when it is enabled.
        /// </summary>
        public static UiCommand ViewportUndoCommand
        {
            get
            {
                if (viewportUndoCommand == null)
                {
                    viewportUndoCommand = new UiCommand(
                        "ViewportUndoCommand",
                        typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                        "Undo Camera",
                        "avares://PowerSurfacingStudio/Resources/S_UndoCamera_24.png",
                        "avares://PowerSurfacingStudio/Resources/S_UndoCamera_24.png",
                        "Undo to the previous viewport camera"
                        );
                }
                return viewportUndoCommand;
            }
        }

        /// <summary>
        /// Steps the active viewport's camera back one state. Availability is decided separately by
        /// CanExecuteViewportUndo.
        /// </summary>
        public static void ViewportUndo(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.UndoCamera();
        }

        /// <summary>
        /// Shares its icon paths with the scene-sync command below; only the label and tooltip tell
        /// the two apart.
        /// </summary>
        public static UiCommand KeyShotGetMaterialsCommand
        {
            get
            {
                if (keyShotGetMaterialsCommand == null)
                {
                    keyShotGetMaterialsCommand = new UiCommand(
                        "KeyShotGetMaterialsCommand",
                        typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                        "Load KeyShot Materials",
                        "avares://PowerSurfacingStudio/Resources/S_Material_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_Material_24.png",
                        "Load all materials from KeyShot"
                        );
                }
                return keyShotGetMaterialsCommand;
            }
        }

        /// <summary>
        /// Command object that KeyShotSyncSceneMaterials is run for.
        /// </summary>
        public static UiCommand KeyShotSyncSceneMaterialsCommand
        {
            get
            {
                if (keyShotSyncSceneMaterialsCommand == null)
                {
                    keyShotSyncSceneMaterialsCommand = new UiCommand(
                        "KeyShotSyncSceneMaterialsCommand",
                        typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                        "Sync Scene Materials",
                        "avares://PowerSurfacingStudio/Resources/S_Material_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_Material_24.png",
                        "Read assigned KeyShot materials and preview their base colors and textures in Power Surfacing"
                    );
                }
                return keyShotSyncSceneMaterialsCommand;
            }
        }

        /// <summary>
        /// Pulls materials through KeyshotHighlevelInterface while a wait cursor is shown. It then
        /// reports the outcome in a message whose title depends on success.
        /// </summary>
        public static void KeyShotSyncSceneMaterials(object sender, ExecutedRoutedEventArgs e)
        {
            // The cursor that was showing is saved first, so the finally block can restore that
            // exact cursor rather than a default one.
            var previousCursor = AvaloniaDialogs.Owner.Cursor;
            AvaloniaDialogs.Owner.Cursor = Cursors.Wait;

            // The try/finally ensures the wait cursor is removed even if the pull or the message
            // display throws.
            try
            {
                var result = KeyshotHighlevelInterface.PullMaterialsFromKeyShot();
                // Succeeded picks which of the two titles is shown, and result.Message supplies
                // the body in both cases.
                GlobalCore.UICallback.DisplayMessage(
                    result.Succeeded ? "KeyShot Materials Synchronized" : "Unable to Synchronize KeyShot Materials",
                    result.Message);
            }
            finally
            {
                // Runs on both the success path and the exception path.
                AvaloniaDialogs.Owner.Cursor = previousCursor;
            }
        }
    }
}
