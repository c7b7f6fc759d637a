/*
 * Holds the ribbon commands and handlers for the SubD modeling tab. One handler switches the
 * shader display style of every graphic object, plus the object being edited, and opens or closes
 * the analysis window that goes with each style. The other commands each toggle a tool window.
 * They are created lazily and cached in static fields. Their CanExecute handlers always enable the
 * command and copy the window's visibility into a tab button's IsChecked state. All state is
 * static and shared through Global, GlobalFramework.UICallback and UIComponentSubD.SDMTab.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Controls.Primitives;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Actions;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands.UserInterface;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics;
using Teltazo.VPGATopLevelObjects;
using Action = ActiproSoftware.Windows.Controls.Ribbon.Input.Action;
using Teltazo.VPGASubObjectCommands.Actions.SubDActions;
using Teltazo.OpenGL;

namespace Teltazo.WPFSubD
{
    public partial class UISubDModelingCommands
    {
        /// <summary>
        /// Backing caches for the lazily built tool-window commands below. Each stays null until
        /// its property getter first runs, and the getter then creates and stores the command.
        /// </summary>
        private static RibbonCommand selectionFiltersCommand;
        private static RibbonCommand hdriSettingsCommand;
        private static RibbonCommand sectionOptionsCommand;
        private static RibbonCommand subDCheckerCommand;
        private static RibbonCommand vertexEditorCommand;
        private static RibbonCommand subDHistoryCommand;
        private static RibbonCommand advancedTriadCommand;
        private static RibbonCommand selectionSetsCommand;

        #region ShaderDisplay Commands

        /// <summary>
        /// Get-only auto-properties are built once with the type, so each access returns the same
        /// instance. This lets shaderDisplayRibbonCmd_Execute choose a branch by comparing
        /// e.Command against these properties by reference.
        /// </summary>
        public static RibbonCommand ShaderDisplaySubDDefaultCmd { get; } = new RibbonCommand("ShaderDisplaySubDDefaultCmd", typeof(Ribbon), CommandLabels.ShadedShader, "pack://application:,,,/Cyborg3D;component/Resources/S_ShadedShader_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ShadedShader_24.png", null, (object)CommandStrings.UI_Tip_SubDShaderNone);

        public static RibbonCommand ShaderDisplaySubDZebraCmd { get; } = new RibbonCommand("ShaderDisplaySubDZebraCmd", typeof(Ribbon), CommandLabels.ShaderZebra, "pack://application:,,,/Cyborg3D;component/Resources/S_ZebraShader_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ZebraShader_24.png", null, (object)CommandStrings.UI_Tip_SubDShaderZebraMap);

        public static RibbonCommand ShaderDisplaySubDDraftAngleCmd { get; } = new RibbonCommand("ShaderDisplaySubDDraftAngleCmd", typeof(Ribbon), CommandLabels.ShaderDraftAngle, "pack://application:,,,/Cyborg3D;component/Resources/S_DraftAngleShader_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_DraftAngleShader_24.png", null, (object)CommandStrings.UI_Tip_SubDShaderDraftAngle);

        public static RibbonCommand ShaderDisplaySubDCurvatureCmd { get; } = new RibbonCommand("ShaderDisplaySubDCurvatureCmd", typeof(Ribbon), CommandLabels.ShaderCurvature, "pack://application:,,,/Cyborg3D;component/Resources/S_CurvatureDisplay_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CurvatureDisplay_24.png", null, (object)CommandStrings.UI_Tip_SubDShaderCurvature);

        public static RibbonCommand ShaderDisplaySubDDistanceCmd { get; } = new RibbonCommand("ShaderDisplaySubDDistanceCmd", typeof(Ribbon), CommandLabels.ShaderMinDistance, "pack://application:,,,/Cyborg3D;component/Resources/S_MinDistance_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_MinDistance_24.png", null, (object)CommandStrings.UI_Tip_SubDShaderMinDistance);

        public static RibbonCommand ShaderDisplayPhongCmd { get; } = new RibbonCommand("ShaderDisplayPhongCmd", typeof(Ribbon), CommandLabels.ShaderPhong, "pack://application:,,,/Cyborg3D;component/Resources/S_PhongShader_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_PhongShader_24.png", null, (object)CommandStrings.UI_Tip_SubDShaderPhong);

        public static RibbonCommand ShaderDisplayHDRICmd { get; } = new RibbonCommand("ShaderDisplayHDRICmd", typeof(Ribbon), CommandLabels.ShaderHDRI, "pack://application:,,,/Cyborg3D;component/Resources/S_HDRIShader_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_HDRIShader_24.png", null, (object)CommandStrings.UI_Tip_SubDShaderHDRI);
        
        /// <summary>
        /// Shared Execute handler for all seven shader display commands. It walks every object from
        /// the container plus the edit object. On each one it closes the analysis windows tied to
        /// the style being left, sets the new style and invalidates the object. After the loop it
        /// repaints every view once.
        /// </summary>
        private static void shaderDisplayRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Starts from the array returned by GetAllObjects; the edit object is appended to that
            // same array below.
            IwTArray<GraphicObject> objectGroup = Global.OpenContext.GraphicObjContainer.GetAllObjects();
            GraphicObject obj = Global.OpenContext.GraphicObjContainer.EditObject;

            // There may be no edit object, in which case only the container's objects are
            // processed.
            if (obj != null)
                objectGroup.Add(obj);

            // The command's branch is chosen again for each object, so every object's current
            // style decides which windows get closed.
            foreach (GraphicObject selected in objectGroup)
            {
                // Default shading: closes whichever of the curvature, distance or draft windows
                // matches the style being left, then sets plain shaded display.
                if (e.Command == ShaderDisplaySubDDefaultCmd)
                {
                    if (selected.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        GlobalFramework.UICallback.CloseCurvatureDisplayWindow();

                    if (selected.ShaderDisplay == ShaderDisplayStyle.MinDistance)
                        GlobalFramework.UICallback.CloseDistanceDisplayWindow();

                    if (selected.ShaderDisplay == ShaderDisplayStyle.DraftSurface)
                        GlobalFramework.UICallback.CloseDraftAnalysisDisplayWindow();
                    
                    selected.ShaderDisplay = ShaderDisplayStyle.Shaded;
                }
                else if (e.Command == ShaderDisplaySubDZebraCmd)
                {
                    if (selected.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        GlobalFramework.UICallback.CloseCurvatureDisplayWindow();

                    if (selected.ShaderDisplay == ShaderDisplayStyle.MinDistance)
                        GlobalFramework.UICallback.CloseDistanceDisplayWindow();

                    if (selected.ShaderDisplay == ShaderDisplayStyle.DraftSurface)
                        GlobalFramework.UICallback.CloseDraftAnalysisDisplayWindow();

                    // Pushes the stripe count and orientation from the platform settings to the
                    // graphics interface before the style changes, so the zebra map is drawn with
                    // the current settings.
                    IwgfxInterface.UpdateZebraLineCount(Global.PlatformSettings.ZebraStripeCount);
                    // Orientation code passed to UpdateZebraOrientation: 0 when
                    // ZebraVerticalStripes is true, 1 when it is false.
                    int zebraOrient = 0; //vertical margin zebra
                    if (Global.PlatformSettings.ZebraVerticalStripes == false)
                        zebraOrient = 1;
                    IwgfxInterface.UpdateZebraOrientation(zebraOrient);
                    selected.ShaderDisplay = ShaderDisplayStyle.ZebraMap;
                }
                else if (e.Command == ShaderDisplaySubDDraftAngleCmd)
                {
                    // The draft-analysis window is not closed here because this branch loads it
                    // again below.
                    if (selected.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        GlobalFramework.UICallback.CloseCurvatureDisplayWindow();
                    
                    if (selected.ShaderDisplay == ShaderDisplayStyle.MinDistance)
                        GlobalFramework.UICallback.CloseDistanceDisplayWindow();

                    //see if the session context has a construction plane set and get the plane information
                    IwAxis2Placement axis2Place = new IwAxis2Placement();
                    // Filled by reference by GetConstructionPlane; it stays false when no
                    // construction plane is set.
                    bool haveConPlane = false;
                    GlobalFramework.UICallback.GetConstructionPlane(ref haveConPlane, ref axis2Place, CommandLabels.OrientToPlane);
                    // With a construction plane, its origin and Z axis become the draft reference
                    // plane, replacing any earlier plane on the object.
                    if (haveConPlane)
                    {
                        selected.DraftAnglePlanePoint = axis2Place.Origin;
                        selected.DraftAnglePlaneNormal = axis2Place.ZAxis;
                    }
                    else
                    {
                        //need to have plane before proceeding
                        if (selected.DraftAnglePlaneNormal.Length() == 0)
                        {
                            // Shows a hard-coded English message, not one from the string
                            // resources.
                            GlobalFramework.UICallback.DisplayMessage("Please select a datum plane for the Draft Angle command first!", "");
                            // Leaves the whole handler at once. Objects later in the group keep
                            // their current style, this object is not invalidated, and
                            // Global.RepaintAllViews is not reached.
                            return;
                        }
                    }

                    // The style is set before the window loads, so the window opens with the
                    // object already in draft mode.
                    selected.ShaderDisplay = ShaderDisplayStyle.DraftSurface;
                    GlobalFramework.UICallback.LoadDraftAnalysisDisplayWindow();
                }
                else if (e.Command == ShaderDisplaySubDCurvatureCmd)
                {
                    // Only the distance window is closed when switching to curvature; the
                    // curvature window is then loaded again.
                    if (selected.ShaderDisplay == ShaderDisplayStyle.MinDistance)
                        GlobalFramework.UICallback.CloseDistanceDisplayWindow();
                    selected.ShaderDisplay = ShaderDisplayStyle.Curvature;
                    GlobalFramework.UICallback.LoadCurvatureDisplayWindow();
                }
                else if (e.Command == ShaderDisplaySubDDistanceCmd)
                {
                    // Mirror of the curvature branch: closes the curvature window if it was
                    // showing, then loads the distance window.
                    if (selected.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        GlobalFramework.UICallback.CloseCurvatureDisplayWindow();

                    selected.ShaderDisplay = ShaderDisplayStyle.MinDistance;
                    GlobalFramework.UICallback.LoadDistanceDisplayWindow();
                }
                else if (e.Command == ShaderDisplayPhongCmd)
                {
                    if (selected.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        GlobalFramework.UICallback.CloseCurvatureDisplayWindow();

                    if (selected.ShaderDisplay == ShaderDisplayStyle.MinDistance)
                        GlobalFramework.UICallback.CloseDistanceDisplayWindow();

                    if (selected.ShaderDisplay == ShaderDisplayStyle.DraftSurface)
                        GlobalFramework.UICallback.CloseDraftAnalysisDisplayWindow();

                    // Both branches assign Phong. When the style is already Phong, the comment
                    // says the assignment is meant to refresh the display.
                    if (selected.ShaderDisplay == ShaderDisplayStyle.Phong)
                        selected.ShaderDisplay = ShaderDisplayStyle.Phong; //force refresh
                    else
                        selected.ShaderDisplay = ShaderDisplayStyle.Phong;
                }
                else if (e.Command == ShaderDisplayHDRICmd)
                {
                    if (selected.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        GlobalFramework.UICallback.CloseCurvatureDisplayWindow();

                    if (selected.ShaderDisplay == ShaderDisplayStyle.MinDistance)
                        GlobalFramework.UICallback.CloseDistanceDisplayWindow();

                    if (selected.ShaderDisplay == ShaderDisplayStyle.DraftSurface)
                        GlobalFramework.UICallback.CloseDraftAnalysisDisplayWindow();

                    // Same pattern as the Phong branch, applied to the HDRI style.
                    if (selected.ShaderDisplay == ShaderDisplayStyle.HDRI)
                        selected.ShaderDisplay = ShaderDisplayStyle.HDRI; //force refresh
                    else
                        selected.ShaderDisplay = ShaderDisplayStyle.HDRI;
                }

                // Every object is invalidated after its branch, whichever command ran, so
                // graphics, bounds, the rendered object and evaluation are all rebuilt.
                selected.Invalidate(ValidationTypes.Graphics | ValidationTypes.SurfaceBounds | ValidationTypes.RenderedObject 
                                    | ValidationTypes.All | ValidationTypes.Evaluation);

                
            }

            // A single repaint after all objects are updated, instead of one per object.
            Global.RepaintAllViews();
        }

        #endregion

        #region SelectionFilters Commands

        /// <summary>
        /// Lazy getter: builds the command on first access and returns the cached instance after
        /// that. This one passes the same 24-pixel image for both icon arguments.
        /// </summary>
        public static RibbonCommand SelectionFiltersCommand
        {
            get
            {
                if (selectionFiltersCommand == null)
                {
                    selectionFiltersCommand = new RibbonCommand("SelectionFiltersCommand", typeof(Ribbon),
                                                               CommandLabels.SelectionFilters,
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/S_SelectionFilters_24.png",
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/S_SelectionFilters_24.png",
                                                               CommandStrings.UI_Tip_SelectionFilters);
                }
                return selectionFiltersCommand;
            }
        }

        /// <summary>
        /// Execute handler: each call flips the selection window between shown and hidden.
        /// </summary>
        public static void SelectionFilters(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ToggleSelectionWindow();
        }

        /// <summary>
        /// Runs whenever WPF queries the command's state, and uses that query to keep the toggle
        /// button in step with the window.
        /// </summary>
        private static void SelectionFilters_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Marking the event handled stops it from routing further up the element tree.
            e.Handled = true;
            // The command is always enabled; there is no condition under which it is disabled.
            e.CanExecute = true;
            //sync up button with window
            UIComponentSubD.SDMTab.SelectionFiltersButton.IsChecked = GlobalFramework.UICallback.IsSelectionWindowVisible();
        }

        #endregion

        #region HDRI Settings Commands

        /// <summary>
        /// Lazy getter for the HDRI settings command, following the same pattern as
        /// SelectionFiltersCommand, with one 24-pixel image used for both icons.
        /// </summary>
        public static RibbonCommand HDRISettingsCommand
        {
            get
            {
                if (hdriSettingsCommand == null)
                {
                    hdriSettingsCommand = new RibbonCommand("HDRISettingsCommand", typeof(Ribbon),
                                                               CommandLabels.HDRISettings,
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/HDRIShader_24.png",
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/HDRIShader_24.png",
                                                               CommandStrings.UI_Tip_HDRISettings);
                }
                return hdriSettingsCommand;
            }
        }

        /// <summary>
        /// Toggles the HDRI settings window on each execution.
        /// </summary>
        public static void HDRISettings(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ToggleHDRISettingsWindow();
        }

        /// <summary>
        /// Always enables the command and sets a tab button's checked state from whether the HDRI
        /// settings window is visible.
        /// </summary>
        private static void HDRISettings_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            //sync up button with window
            UIComponentSubD.SDMTab.SectionOptionsButton.IsChecked = GlobalFramework.UICallback.IsHDRISettingsWindowVisible();
        }

        #endregion

        #region Section Options Commands

        /// <summary>
        /// Lazy getter for the sectioning options command. Like the two above, it uses one 24-pixel
        /// image for both icons.
        /// </summary>
        public static RibbonCommand SectionOptionsCommand
        {
            get
            {
                if (sectionOptionsCommand == null)
                {
                    sectionOptionsCommand = new RibbonCommand("SectionOptionsCommand", typeof(Ribbon),
                                                               CommandLabels.SectioningOptions,
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/section_floater_24.png",
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/section_floater_24.png",
                                                               CommandStrings.UI_Tip_SectionOptions);
                }
                return sectionOptionsCommand;
            }
        }

        /// <summary>
        /// Toggles the section window on each execution.
        /// </summary>
        public static void SectionOptions(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ToggleSectionWindow();
        }

        /// <summary>
        /// Keeps the section options button's checked state matched to the section window's
        /// visibility each time the command is queried.
        /// </summary>
        private static void SectionOptions_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            //sync up button with window
            UIComponentSubD.SDMTab.SectionOptionsButton.IsChecked = GlobalFramework.UICallback.IsSectionWindowVisible();
        }

        #endregion

        #region SubD Checker Commands

        /// <summary>
        /// Lazy getter for the SubD checker command, using 32- and 24-pixel inspect-geometry
        /// images.
        /// </summary>
        public static RibbonCommand SubDCheckerCommand
        {
            get
            {
                if (subDCheckerCommand == null)
                {
                    subDCheckerCommand = new RibbonCommand("SubDCheckerCommand", typeof(Ribbon),
                                                               CommandLabels.SubDChecker,
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/S_InspectGeometry_32.png",
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/S_InspectGeometry_24.png",
                                                               CommandStrings.UI_Tip_SubDChecker);
                }
                return subDCheckerCommand;
            }
        }

        /// <summary>
        /// Toggles the SubD checker window on each execution. No CanExecute handler for this
        /// command is defined alongside it here.
        /// </summary>
        public static void SubDChecker(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ToggleSubDCheckerWindow();
        }

        #endregion

        #region VertexEditor Commands

        /// <summary>
        /// Lazy getter for the vertex editor command, built on first access and cached in
        /// vertexEditorCommand.
        /// </summary>
        public static RibbonCommand VertexEditorCommand
        {
            get
            {
                if (vertexEditorCommand == null)
                {
                    vertexEditorCommand = new RibbonCommand("VertexEditorCommand", typeof(Ribbon),
                                                               CommandLabels.VertexEditor,
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/S_VertexEditor_32.png",
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/S_VertexEditor_24.png",
                                                               CommandStrings.UI_Tip_VertexEditor);
                }
                return vertexEditorCommand;
            }
        }

        /// <summary>
        /// Toggles the vertex editor window on each execution.
        /// </summary>
        public static void VertexEditor(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ToggleVertexEditorWindow();
        }

        /// <summary>
        /// Always enables the command and syncs the vertex editor button's checked state with the
        /// window's visibility.
        /// </summary>
        private static void VertexEditor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            //sync up button with window
            UIComponentSubD.SDMTab.VertexEditorButton.IsChecked = GlobalFramework.UICallback.IsVertexEditorWindowVisible();
        }

        #endregion

        #region SubDHistory Commands

        /// <summary>
        /// Lazy getter for the SubD history command, built on first access and cached in
        /// subDHistoryCommand.
        /// </summary>
        public static RibbonCommand SubDHistoryCommand
        {
            get
            {
                if (subDHistoryCommand == null)
                {
                    subDHistoryCommand = new RibbonCommand("SubDHistoryCommand", typeof(Ribbon),
                                                               CommandLabels.SubDHistory,
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/S_HistorySubD_32.png",
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/S_HistorySubD_24.png",
                                                               CommandStrings.UI_Tip_SubDHistory);
                }
                return subDHistoryCommand;
            }
        }

        /// <summary>
        /// Toggles the SubD history window on each execution.
        /// </summary>
        public static void SubDHistory(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ToggleSubDHistoryWindow();
        }

        /// <summary>
        /// Always enables the command and syncs the SubD history button's checked state with the
        /// window's visibility.
        /// </summary>
        private static void SubDHistory_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            //sync up button with window
            UIComponentSubD.SDMTab.SubDHistoryButton.IsChecked = GlobalFramework.UICallback.IsSubDHistoryWindowVisible();
        }

        #endregion

        #region AdvancedTriad Commands

        /// <summary>
        /// Lazy getter for the advanced triad command; one 24-pixel image supplies both icon
        /// arguments.
        /// </summary>
        public static RibbonCommand AdvancedTriadCommand
        {
            get
            {
                if (advancedTriadCommand == null)
                {
                    advancedTriadCommand = new RibbonCommand("AdvancedTriadCommand", typeof(Ribbon),
                                                               CommandLabels.AdvancedTriad,
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/adv_triad_24.png",
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/adv_triad_24.png",
                                                               CommandStrings.UI_Tip_AdvancedTriad);
                }
                return advancedTriadCommand;
            }
        }

        /// <summary>
        /// Toggles the advanced triad window on each execution.
        /// </summary>
        public static void AdvancedTriad(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ToggleAdvancedTriadWindow();
        }

        /// <summary>
        /// Always enables the command and syncs the advanced triad button's checked state with the
        /// window's visibility.
        /// </summary>
        private static void AdvancedTriad_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            //sync up button with window
            UIComponentSubD.SDMTab.AdvancedTriadButton.IsChecked = GlobalFramework.UICallback.IsAdvancedTriadWindowVisible();
        }

        #endregion

        #region SelectionSets Commands

        /// <summary>
        /// Lazy getter for the selection sets command, using 32- and 24-pixel selection manager
        /// images.
        /// </summary>
        public static RibbonCommand SelectionSetsCommand
        {
            get
            {
                if (selectionSetsCommand == null)
                {
                    selectionSetsCommand = new RibbonCommand("SelectionSetsCommand", typeof(Ribbon),
                                                               CommandLabels.SelectionSets,
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/S_SelectionManager_32.png",
                                                               @"pack://application:,,,/Cyborg3D;component/Resources/S_SelectionManager_24.png",
                                                               CommandStrings.UI_Tip_SelectionSets);
                }
                return selectionSetsCommand;
            }
        }

        /// <summary>
        /// Toggles the selection sets window on each execution.
        /// </summary>
        public static void SelectionSets(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ToggleSelectionSetsWindow();
        }

        /// <summary>
        /// Always enables the command and syncs the selection sets button's checked state with the
        /// window's visibility, matching the other toggle commands in this file.
        /// </summary>
        private static void SelectionSets_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            //sync up button with window
            UIComponentSubD.SDMTab.SelectionSetsButton.IsChecked = GlobalFramework.UICallback.IsSelectionSetsWindowVisible();
        }

        #endregion
    }
}
