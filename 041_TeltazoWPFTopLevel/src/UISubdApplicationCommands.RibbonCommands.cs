/*
 * Supplies the application's ribbon commands and the CanExecute and Executed handlers that decide
 * when each one is enabled and what it does. Each command is a static property that builds its
 * RibbonCommand on the first get and returns that same instance on every later get. Because of
 * this, bindings and the handlers' own comparisons, such as e.Command == HighlightSubdRibbonCmd,
 * all see one object. The CanExecute handlers read shared state through Global (the active
 * viewport, the open context's edit object and the command mode controller) and through the
 * class's GeomObject, SubdObject and BrepObject members, and report their decision on the routed
 * event arguments. The Executed handlers flip a display or object flag and repaint all views, or
 * push or pop a command mode.
 */
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.WPFBrep;
using Teltazo.WPFSubD;
using System.Windows.Input;

namespace Teltazo.WPFTopLevel
{
    public partial class UISubdApplicationCommands
    {
        /// <summary>
        /// Lazily creates the command on first access. The arguments are the command name, the
        /// owning type used for command routing, the label, two image pack URIs and the screen tip
        /// text.
        /// </summary>
        public static RibbonCommand RunRegressionRibbonCmd
        {
            get
            {
                // A null field means the command has not been built yet. Nothing here sets the
                // field back to null, so each command is constructed once and cached from then on.
                if (runRegressionRibbonCmd == null)
                {
                    runRegressionRibbonCmd = new RibbonCommand(
                        "RunRegressionCommand",
                        typeof(Ribbon),
                        CommandLabels.RunRegression,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_CyborgIcon_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_CyborgIcon_24.png",
                        CommandStrings.UISubDApp_Tip_RunRegression)
                   
                    ;
                }
                return runRegressionRibbonCmd;
            }
        }

        /// <summary>
        /// Same lazy pattern as RunRegressionRibbonCmd, with the history-clearing label, icons and
        /// tip.
        /// </summary>
        public static RibbonCommand ClearHistoryRibbonCmd
        {   
            get 
            {
                if (clearHistoryRibbonCmd == null)
                {
                    clearHistoryRibbonCmd = new RibbonCommand(
                        "ClearHistoryCommand",
                        typeof(Ribbon),
                        CommandLabels.ClearHistory,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_HistoryStackCollapse_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_HistoryStackCollapse_24.png",
                        CommandStrings.UISubDApp_Tip_ClearHistory)
                   
                    ;
                }
                return clearHistoryRibbonCmd;
            }
        }

        /// <summary>
        /// Same lazy pattern again, here for the zebra display toggle, with separate image files
        /// for the two image arguments.
        /// </summary>
        public static RibbonCommand ZebraToggleRibbonCmd
        {   
            get 
            {
                if (zebraToggleRibbonCmd == null)
                {
                    zebraToggleRibbonCmd = new RibbonCommand(
                        "ZebraToggleCommand",
                        typeof(Ribbon),
                        CommandLabels.ToggleZebra,
                        @"pack://application:,,,/Cyborg3D;component/Resources/Toggle_Zebra_Display_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/Toggle_Zebra_Display_24.png",
                        CommandStrings.UISubDApp_Tip_ToggleZebra)
                   
                    ;
                }
                return zebraToggleRibbonCmd;
            }
        }

        /// <summary>
        /// From here on, most of the toggle commands pass the same image file for both image
        /// arguments, so one picture serves at either size.
        /// </summary>
        public static RibbonCommand AxisDisplayToggleRibbonCmd
        {
            get
            {
                if (axisDisplayToggleRibbonCmd == null)
                {
                    axisDisplayToggleRibbonCmd = new RibbonCommand(
                        "AxisDisplayToggleCommand",
                        typeof(Ribbon),
                        CommandLabels.ToggleAxis,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_ScreenAxis_24.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_ScreenAxis_24.png",
                        CommandStrings.UISubDApp_Tip_ToggleAxis)
                    ;
                }
                return axisDisplayToggleRibbonCmd;
            }
        }

        public static RibbonCommand OriginDisplayToggleRibbonCmd
        {
            get
            {
                if (originDisplayToggleRibbonCmd == null)
                {
                    originDisplayToggleRibbonCmd = new RibbonCommand(
                        "OriginDisplayToggleCommand",
                        typeof(Ribbon),
                        CommandLabels.ToggleOrigin,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_OriginPoint_24.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_OriginPoint_24.png",
                        CommandStrings.UISubDApp_Tip_ToggleOrigin)
                     
                    ;
                }
                return originDisplayToggleRibbonCmd;
            }
        }

        public static RibbonCommand BuildVolumeDisplayToggleRibbonCmd
        {
            get
            {
                if (buildVolumeDisplayToggleRibbonCmd == null)
                {
                    buildVolumeDisplayToggleRibbonCmd = new RibbonCommand(
                        "BuildVolumeDisplayToggleCommand",
                        typeof(Ribbon),
                        CommandLabels.ToggleBuildVolume,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_BuildVolume_24.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_BuildVolume_24.png",
                        CommandStrings.UISubDApp_Tip_ToggleBuildVolume)
                     
                    ;
                }
                return buildVolumeDisplayToggleRibbonCmd;
            }
        }

        public static RibbonCommand HelpDisplayRibbonCmd
        {
            get
            {
                if (helpDisplayRibbonCmd == null)
                {
                    helpDisplayRibbonCmd = new RibbonCommand(
                        "HelpDisplayCommand",
                        typeof(Ribbon),
                        CommandLabels.HelpDisplay,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Help_24.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Help_24.png",
                        CommandStrings.UISubDApp_Tip_HelpDisplay)
                     
                    ;
                }
                return helpDisplayRibbonCmd;
            }
        }

        /// <summary>
        /// Follows the same lazy pattern; the label and tip come from the resource string classes,
        /// so translated text needs no code change.
        /// </summary>
        public static RibbonCommand SetBuildVolumeRibbonCmd
        {
            get
            {
                if (setBuildVolumeRibbonCmd == null)
                {
                    setBuildVolumeRibbonCmd = new RibbonCommand(
                        "SetBuildVolumeCommand",
                        typeof(Ribbon),
                        CommandLabels.SetBuildVolume,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_SetBuildVolume_24.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_SetBuildVolume_24.png",
                        CommandStrings.UISubDApp_Tip_SetBuildVolume)
                     
                    ;
                }
                return setBuildVolumeRibbonCmd;
            }
        }

        #region Camera Functions
        /// <summary>
        /// Enables viewport undo only when the active viewport has a camera state to go back to. In
        /// the disabled case Handled stays false, so the CanExecute query keeps routing and another
        /// handler further along the route can still answer it.
        /// </summary>
        public static void CanExecuteViewportUndo(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (Global.ActiveViewport.CanUndoCamera())
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Mirrors CanExecuteViewportUndo for camera redo, asking CanRedoCamera instead.
        /// </summary>
        public static void CanExecuteViewportRedo(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (Global.ActiveViewport.CanRedoCamera())
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        #endregion

        #region SelectionCommandMode
        /// <summary>
        /// Enables the command only when a GeomObject exists and the executive reports a selection.
        /// Both selection checks must pass, so HasAnySelection being true with a count of zero
        /// still leaves the command disabled.
        /// </summary>
        public static void CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (GeomObject == null)
            {
                return;
            }
            if (!AbsExecutive.HasAnySelection)
            {
                return;
            }

            if (AbsExecutive.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        #endregion
        /// <summary>
        /// Delegates to the modeling handlers in a fixed order: edge, face and vertex for a SubD
        /// object, then edge, face and vertex for a Brep object. The shared event args carry each
        /// result to the next call. When an edge or face check leaves CanExecute true, the method
        /// returns at once and skips the later checks. With neither object present, the defaults
        /// set at the top leave the command disabled.
        /// </summary>
        public static void CanExecuteGeomEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject != null)
            {
                UISubDModelingCommands.CanExecuteSubDEdgeCommand(sender, e);
                if (e.CanExecute)
                {
                    return;
                }
                UISubDModelingCommands.CanExecuteSubDFaceCommand(sender, e);
                if (e.CanExecute)
                {
                    return;
                }
                UISubDModelingCommands.CanExecuteSubDVertexCommand(sender, e);
            }
            if (BrepObject != null)
            {
                UIBrepModelingCommands.CanExecuteBrepEdgeCommand(sender, e);
                if (e.CanExecute)
                {
                    return;
                }
                UIBrepModelingCommands.CanExecuteBrepFaceCommand(sender, e);
                if (e.CanExecute)
                {
                    return;
                }
                UIBrepModelingCommands.CanExecuteBrepVertexCommand(sender, e);

            }
        }

        /// <summary>
        /// Used for commands that are available in every state. Marking the event handled stops the
        /// query from routing any further.
        /// </summary>
        private static void AlwaysCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Enables the command as soon as any graphic object in the open context is not visible,
        /// and stops scanning at that first hidden object. For example, with three objects whose
        /// visibility is true, false, true, the method returns at the second object. An empty
        /// container, or one where every object is visible, reaches the disabled defaults at the
        /// end.
        /// </summary>
        private static void haveHiddenObjects_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            foreach (GraphicObject go in Global.OpenContext.GraphicObjContainer.GetAllObjects())
            {
                if (!go.IsVisible)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    return;
                }
            }
            e.Handled = false;
            e.CanExecute = false;
        }

        #region subd commands
        /// <summary>
        /// Toggles mesh highlighting on the SubD object being edited. A missing edit object, or one
        /// that is not a VPGASubDObject, makes the call do nothing.
        /// </summary>
        private static void highlightSubdRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            VPGASubDObject o = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
            if (o == null)
            {
                return;
            }
            // Only HighlightSubdRibbonCmd flips the flag. Any other command routed to this handler
            // passes the edit-object check and then does nothing.
            if (e.Command == HighlightSubdRibbonCmd)
            {
                o.HighlightSubDMesh = !o.HighlightSubDMesh;
                // Repaints so every open view shows the new highlight state straight away.
                Global.RepaintAllViews();
            }
        }
        /// <summary>
        /// Enables highlighting whenever a SubD object is being edited. When the ribbon passes a
        /// checkable parameter, the handler marks it handled and copies HighlightSubDMesh into
        /// IsChecked, so a toggle button reflects the object's current state.
        /// </summary>
        private static void highlightSubdRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            VPGASubDObject o = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
            if (o != null)
            {
                ICheckableCommandParameter checkableParameter = e.Parameter as ICheckableCommandParameter;
                e.Handled = true;
                e.CanExecute = true;
                if (checkableParameter != null)
                {
                    checkableParameter.Handled = true;
                    if (e.Command == HighlightSubdRibbonCmd)
                    {
                        checkableParameter.IsChecked = o.HighlightSubDMesh;
                    }
                }
            }
            else
            {
                e.Handled = false;
                e.CanExecute = false;
            }
        }
        #endregion
        #region object settings

        /// <summary>
        /// Flips fillet post-processing and repaints. It reads Global.CurrentEditingObject rather
        /// than the container's EditObject that filletingRibbonCmd_CanExecute tests.
        /// </summary>
        private static void filletingRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == FilletingRibbonCmd)
            {
                var o = Global.CurrentEditingObject as VPGASubDObject;
                o.FilletPostProcessEnabled = !o.FilletPostProcessEnabled;
                Global.RepaintAllViews();
            }
        }
        /// <summary>
        /// Unlike the highlight handler, this one tests the command before enabling anything. A
        /// command other than FilletingRibbonCmd falls through to the disabled defaults even while
        /// a SubD object is being edited.
        /// </summary>
        private static void filletingRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            VPGASubDObject o = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
            if (o != null)
            {
                ICheckableCommandParameter checkableParameter = e.Parameter as ICheckableCommandParameter;
                if (e.Command == FilletingRibbonCmd)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    if (checkableParameter != null)
                    {
                        checkableParameter.Handled = true;
                        // The checked state mirrors FilletPostProcessEnabled, so the toggle shows
                        // whether post-processing is on for the edited object.
                        checkableParameter.IsChecked = o.FilletPostProcessEnabled;
                    }
                    return;
                }
            }
            e.Handled = false;
            e.CanExecute = false;
        }
        #endregion
        #region debug tools

        /// <summary>
        /// The interior-edge flag belongs to the active viewport, not to the edited object, so only
        /// that viewport's setting changes even though all views are repainted.
        /// </summary>
        private static void interiorEdgesRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == InteriorEdgesRibbonCmd)
            {
                Global.ActiveViewport.DisplayInteriorEdges = !Global.ActiveViewport.DisplayInteriorEdges;
                Global.RepaintAllViews();
            }
        }
        /// <summary>
        /// Whether the command is available depends on a SubD edit object, but its checked state
        /// comes from the active viewport. With no active viewport, IsChecked is set to false
        /// instead of reading the flag.
        /// </summary>
        private static void interiorEdgesRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext.GraphicObjContainer.EditObject is VPGASubDObject)
            {
                ICheckableCommandParameter checkableParameter = e.Parameter as ICheckableCommandParameter;
                if (e.Command == InteriorEdgesRibbonCmd)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    if (checkableParameter != null)
                    {
                        checkableParameter.Handled = true;
                        checkableParameter.IsChecked = Global.ActiveViewport != null && Global.ActiveViewport.DisplayInteriorEdges;
                    }
                    return;
                }
            }
            e.Handled = false;
            e.CanExecute = false;
        }
        #endregion
        #region Viewing mode

        /// <summary>
        /// Toggles the viewing command mode: it pushes a new ViewingCommandMode when that is not
        /// the current mode, and otherwise pops the current mode.
        /// </summary>
        private static void toggleViewModeRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(Global.CommandModeController.CurrentCommandMode is ViewingCommandMode))
            {
                Global.CommandModeController.PushCommandMode(new ViewingCommandMode());        // entering the Viewing Command Mode
            }
            else
            {
                // The pop is skipped when the stack holds only one mode, so the bottom mode is
                // never removed. With a count of 1 and viewing mode on top, the command does
                // nothing.
                if (Global.CommandModeController.CommandStackCount > 1)
                    Global.CommandModeController.PopCommandMode(false, false);// back to the Selection Command Mode from the Viewing Command Mode
            }
        }
        #endregion
        #region tools

        /// <summary>
        /// Camera-undo command, built on first access with one image file for both image arguments
        /// and its tip from CommandStrings.
        /// </summary>
        public static RibbonCommand ViewportUndoCommand
        {
            get
            {
                if (viewportUndoCommand == null)
                {
                    viewportUndoCommand = new RibbonCommand(
                        "ViewportUndoCommand",
                        typeof(Ribbon),
                        CommandLabels.UndoViewport,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_UndoCamera_24.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_UndoCamera_24.png",
                        CommandStrings.UISubDMod_Tip_UndoViewport)
                        ;
                }
                return viewportUndoCommand;
            }
        }

        /// <summary>
        /// Steps the active viewport's camera back by calling UndoCamera. CanExecuteViewportUndo
        /// checks CanUndoCamera on that same viewport.
        /// </summary>
        public static void ViewportUndo(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.UndoCamera();
        }

        /// <summary>
        /// Built on first access like the others, with separate large and small icon files and its
        /// label and tip from the resource string classes.
        /// </summary>
        public static RibbonCommand KeyShotGetMaterialsCommand
        {
            get
            {
                if (keyShotGetMaterialsCommand == null)
                {
                    keyShotGetMaterialsCommand = new RibbonCommand(
                        "KeyShotGetMaterialsCommand",
                        typeof(Ribbon),
                        CommandLabels.KeyShotGetMaterials,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Material_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Material_24.png",
                        CommandStrings.UISubDMod_Tip_KeyShotGetMaterials)
                        ;
                }
                return keyShotGetMaterialsCommand;
            }
        }

        #endregion
    }
}
