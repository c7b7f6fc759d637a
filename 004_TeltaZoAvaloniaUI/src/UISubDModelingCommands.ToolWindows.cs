/*
 * Connects the SubD modeling ribbon tab to its tool windows and to a sectioning mode. Each command
 * property builds its UiCommand the first time it is read, stores it in a static field, and
 * returns that same instance on later reads. The Executed handlers pass the work to
 * GlobalCore.UICallback, which toggles the matching window. The CanExecute handlers enable their
 * command and copy the window's current visibility onto the matching SDMTab toggle button.
 * SectionOptions does not toggle a window: it starts a section command mode built from the
 * geometry that is currently visible.
 */
using System.Windows.Input;

using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// This Class will initialize and display the SubD modeling commands of
    /// Power Surfacing Studio using an event driven
    /// RotuedCommand method as per the Avalonia Specifications.
    /// </summary>
    /// <preliminary>No</preliminary>
    public partial class UISubDModelingCommands
    {
        /// <summary>
        /// Runs the section command by building a new SectionObjectsCmdMode on each call and
        /// pushing it onto the command mode controller, which makes it the active mode.
        /// </summary>
        public static void SectionOptions(object sender, ExecutedRoutedEventArgs e)
        {
            // The section mode receives the visible geometry objects from the graphics container
            // of the currently open context, so hidden objects are left out of sectioning.
            SectionObjectsCmdMode aSectionObjectsCmdMode = new SectionObjectsCmdMode(Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false));
            Global.CommandModeController.PushCommandMode(aSectionObjectsCmdMode);
        }

        /// <summary>
        /// Handles the routed event so no other handler changes the result, and keeps the section
        /// command enabled whatever the current state is.
        /// </summary>
        private static void SectionOptions_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        //*******************************************//


        /// <summary>
        /// Check the Current SubD for Errors
        /// </summary>
        public static UiCommand SubDCheckerCommand
        {
            get
            {
                // Builds the command only while the backing field is still null, so every caller
                // gets one shared UiCommand.
                if (subDCheckerCommand == null)
                {
                    // The arguments are the command name, the owner type Ribbon, the button label,
                    // a 32-pixel and a 24-pixel icon given as avares resource URIs, and the
                    // description text.
                    subDCheckerCommand = new UiCommand("SubDCheckerCommand", typeof(Ribbon),
                        "Inspect SubD",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_InspectGeometry_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_InspectGeometry_24.png",
                        "Create Window to Check the SubD for Validity");
                }
                return subDCheckerCommand;
            }
        }



        /// <summary>
        /// Check the Current SubD for Errors
        /// </summary>
        public static void SubDChecker(object sender, ExecutedRoutedEventArgs e)
        {
            // Execution only toggles the window. Whether it opens or closes depends on its current
            // state inside UICallback.
            GlobalCore.UICallback.ToggleSubDCheckerWindow();
        }

        //*******************************************//


        /// <summary>
        /// Bring Up the Current SubD Vertex Editor
        /// </summary>
        public static UiCommand VertexEditorCommand
        {
            get
            {
                // Same lazy build-and-cache pattern as SubDCheckerCommand: the instance is created
                // on the first read only.
                if (vertexEditorCommand == null)
                {
                    vertexEditorCommand = new UiCommand("VertexEditorCommand", typeof(Ribbon),
                        "Vertex Editor",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_VertexEditor_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_VertexEditor_24.png",
                        "Toggle the Vertex Editor Window bool");
                }
                return vertexEditorCommand;
            }
        }



        /// <summary>
        /// Bring Up the Current SubD Vertex Editor
        /// </summary>
        public static void VertexEditor(object sender, ExecutedRoutedEventArgs e)
        {
            // Each execution flips the Vertex Editor window between shown and hidden.
            GlobalCore.UICallback.ToggleVertexEditorWindow();
        }
        /// <summary>
        /// Besides enabling the command, this handler keeps the ribbon button's checked state in
        /// line with the window. If the window is closed some other way, the button updates the
        /// next time the command system asks whether the command can run.
        /// </summary>
        private static void VertexEditor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            // IsChecked is read straight from the window's actual visibility rather than from a
            // stored flag, so the button cannot drift from the window's real state.
            UIComponentSubD.SDMTab.VertexEditorButton.IsChecked = GlobalCore.UICallback.IsVertexEditorWindowVisible();
        }

        //*******************************************//

        /// <summary>
        /// Bring Up the Current Graphics Toolbar
        /// </summary>
        public static UiCommand GraphicsToolbarCommand
        {
            get
            {
                // Created on the first read and cached afterwards, like the other command
                // properties.
                if (graphicsToolbarCommand == null)
                {
                    graphicsToolbarCommand = new UiCommand("GraphicsToolbarCommand", typeof(Ribbon),
                        "GraphicsToolbar",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_VertexEditor_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_VertexEditor_24.png",
                        "Toggle the Graphics Toolbar Window bool");
                }
                return graphicsToolbarCommand;
            }
        }



        /// <summary>
        /// Bring Up the Current Graphics Toolbar
        /// </summary>
        public static void GraphicsToolbar(object sender, ExecutedRoutedEventArgs e)
        {
            // Toggles the graphics toolbar window. No CanExecute handler here updates a ribbon
            // button's checked state for it.
            GlobalCore.UICallback.ToggleGraphicsToolbarWindow();
        }

        //*******************************************//


        /// <summary>
        /// Bring Up the Current SubD History Window
        /// </summary>
        public static UiCommand SubDHistoryCommand
        {
            get
            {
                // Lazily created and cached in the same way as the other SubD window commands.
                if (subDHistoryCommand == null)
                {
                    subDHistoryCommand = new UiCommand("SubDHistoryCommand", typeof(Ribbon),
                        "SubD History",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_HistorySubD_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_HistorySubD_24.png",
                        "Toggle the Sub-D Hisotory Window bool");
                }
                return subDHistoryCommand;
            }
        }



        /// <summary>
        /// Bring Up the Current SubD History Window
        /// </summary>
        public static void SubDHistory(object sender, ExecutedRoutedEventArgs e)
        {
            // Flips the SubD History window between shown and hidden.
            GlobalCore.UICallback.ToggleSubDHistoryWindow();
        }
        private static void SubDHistory_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            // Mirrors the History window's visibility onto SubDHistoryButton, so the toggle button
            // shows checked only while the window is shown.
            UIComponentSubD.SDMTab.SubDHistoryButton.IsChecked = GlobalCore.UICallback.IsSubDHistoryWindowVisible();
        }

        //*******************************************//

        /// <summary>
        /// Enable the Advanced Triad to increase the radius of the Triad
        /// </summary>
        public static UiCommand AdvancedTriadCommand
        {
            get
            {
                // The same 24-pixel icon is passed for both icon sizes of this command.
                if (advancedTriadCommand == null)
                {
                    advancedTriadCommand = new UiCommand("AdvancedTriadCommand", typeof(Ribbon),
                        "Advanced Triad",
                        "avares://PowerSurfacingStudio/Resources/SubD/adv_triad_24.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/adv_triad_24.png",
                        "Advanced Triad Option Enables user Positioning of Triad");
                }
                return advancedTriadCommand;
            }
        }



        /// <summary>
        /// Toggle the Advanced Triad Window
        /// </summary>
        public static void AdvancedTriad(object sender, ExecutedRoutedEventArgs e)
        {
            // Toggles the Advanced Triad window through the UI callback.
            GlobalCore.UICallback.ToggleAdvancedTriadWindow();
        }

        private static void AdvancedTriad_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            // Syncs AdvancedTriadButton with the Advanced Triad window's visibility each time the
            // enabled state is queried.
            UIComponentSubD.SDMTab.AdvancedTriadButton.IsChecked = GlobalCore.UICallback.IsAdvancedTriadWindowVisible();
        }

        //*******************************************//

        /// <summary>
        /// Bring Up the Current Selection Sets Window
        /// </summary>
        public static UiCommand SelectionSetsCommand
        {
            get
            {
                // The icons for this command come from the Resources root folder rather than the
                // SubD subfolder used by the other commands.
                if (selectionSetsCommand == null)
                {
                    selectionSetsCommand = new UiCommand("SelectionSetsCommand", typeof(Ribbon),
                        "Selection Sets",
                        "avares://PowerSurfacingStudio/Resources/S_SelectionManager_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_SelectionManager_24.png",
                        "Toggle the Selection Sets Window bool");
                }
                return selectionSetsCommand;
            }
        }



        /// <summary>
        /// Bring Up the Current Selection Sets Window
        /// </summary>
        public static void SelectionSets(object sender, ExecutedRoutedEventArgs e)
        {
            // Flips the Selection Sets window between shown and hidden.
            GlobalCore.UICallback.ToggleSelectionSetsWindow();
        }

        private static void SelectionSets_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            // Keeps SelectionSetsButton checked only while the Selection Sets window is visible.
            UIComponentSubD.SDMTab.SelectionSetsButton.IsChecked = GlobalCore.UICallback.IsSelectionSetsWindowVisible();
        }

        //*******************************************//

    }
}
