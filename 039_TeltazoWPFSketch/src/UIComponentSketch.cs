/*
 * Supplies the sketching UI for the main window: a ribbon tab, a context menu and command wiring.
 * CreateTab builds the tab, stores it in the static SKTab, binds each button to a command from
 * UISubDModelingCommands or UISketchingCommands and leaves the tab collapsed. SetEditingObject
 * later shows and selects the tab only while a VPGASketchObject is being edited.
 * InitializeComponent first registers the sketching command bindings and, on the first load only,
 * maps sketch and constraint command types to the WPF groups that supply their extra UI.
 * LoadContextMenu returns a menu only for sketch objects.
 */
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;
using Teltazo.WPFSubD;
using ActiproSoftware.Windows.Controls;
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Docking.Serialization.Wpf;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon;
using System.Windows.Documents;
using System.Xml.Serialization;
using Teltazo.VPGAGraphManager;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;

namespace Teltazo.WPFSketch
{
    /// <summary>
    /// Component UI class for communication with Main Window framework
    /// </summary>
    public class UIComponentSketch : AbstractUIComponent
    {

        public UIComponentSketch()
        {
        }

        /// <summary>
        /// Any value pushed back from the bound spinner triggers a repaint of every view, so the
        /// change shows at once.
        /// </summary>
        private void contextMenu_subdLevelSpinner_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            Global.RepaintAllViews();
        }

        /// <summary>
        /// This method is called when the context menu is about to be shown.
        /// </summary>
        /// <param name="obj">The current data object</param>
        /// <returns>The contextmenu for obj</returns>
        public override ContextMenu LoadContextMenu(object obj)
        {
            // Only sketch objects get a menu here; for anything else null is returned.
            if (obj is VPGASketchObject)
            {
                ContextMenu contextMenu = LoadSpecificContextMenu(CustomizationUIContextType.SketchContextMenu, true);

                // The separator and the End Editing button are appended after the customizable
                // sketch items, so they always come last in the menu.
                Separator separator = new Separator();
                contextMenu.Items.Add(separator);

                Button endEdittingButton = MakeButton(UISubDModelingCommands.EndEditingCommand, VariantSize.Large);
                contextMenu.Items.Add(endEdittingButton as Button);

                return contextMenu;

            }
            return null;
        }

        /// <summary>
        /// Shared across instances: written by CreateTab and read by SetEditingObject, which does
        /// nothing while it is still null.
        /// </summary>
        public static WPFTabSketching SKTab;

        /// <summary>
        /// Reads the ribbon from the compiled XAML file and returns the Tab that will be
        /// added to the main Ribbon
        /// </summary>
        public override ActiproSoftware.Windows.Controls.Ribbon.Controls.Tab CreateTab()
        {
            //load the ribbon stored in the XAML file -> Tab is root element
            SKTab = new WPFTabSketching();
            // The tab stays hidden until SetEditingObject sees a sketch object, so it does not
            // appear outside sketch editing.
            SKTab.Visibility = Visibility.Collapsed;

            //set commands and other initialization tasks for all buttons, galleries and menus
            SKTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
            SKTab.EndEditingButton.Command = UISubDModelingCommands.EndEditingCommand;
            SKTab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
            SKTab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;

            // Bound to a group command from UISketchingCommands instead of a single sketch
            // command.
            SKTab.MoreSketchingCommands.Command = UISketchingCommands.MoreSketchingCommandsGroup;

            // Shape buttons. StyleSpline and SplineCurve map to the control-point and
            // interpolating NURBS commands respectively.
            SKTab.CenterCircle.Command = UISketchingCommands.SketchCenterPointCircleCommand;
            SKTab.PerimeterCircle.Command = UISketchingCommands.SketchPeriCircleCommand;
            SKTab.CenterRectangle.Command = UISketchingCommands.SketchCenterRectangleCommand;
            SKTab.CornerRectangle.Command = UISketchingCommands.SketchCornerRectangleCommand;
            SKTab.Line.Command = UISketchingCommands.SketchLineCommand;
            SKTab.CenterPointArc.Command = UISketchingCommands.SketchCenterPointArcCommand;
            SKTab.ThreePointArc.Command = UISketchingCommands.SketchThreePointArcCommand;
            SKTab.StraightSlot.Command = UISketchingCommands.SketchStraightSlotCommand;
            SKTab.Polygon.Command = UISketchingCommands.SketchPolygonCommand;
            SKTab.Point.Command = UISketchingCommands.SketchPointCommand;
            SKTab.PolyLine.Command = UISketchingCommands.SketchPolyLineCommand; ;
            SKTab.Ellipse.Command = UISketchingCommands.SketchEllipseCommand;
            SKTab.Parabola.Command = UISketchingCommands.SketchParabolaCommand;
            SKTab.ConicCurve.Command = UISketchingCommands.SketchConicCommand;
            SKTab.ConstructionLine.Command = UISketchingCommands.SketchConstructionLineCommand;
            SKTab.StyleSpline.Command = UISketchingCommands.SketchControlNurbsCommand;
            SKTab.SplineCurve.Command = UISketchingCommands.SketchInterpolatingNurbsCommand;

            SKTab.RemoveButton.Command = UISubDModelingCommands.GeomRemoveCommand;
            SKTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
            SKTab.FilletButton.Command = UISketchingCommands.SketchFilletCommand;

            // Constraint buttons, one per constraint command; the last one opens constraint
            // editing.
            SKTab.Length.Command = UISketchingCommands.SketchLengthConstraintCommand;
            SKTab.Equal.Command = UISketchingCommands.SketchEqualConstraintCommand;
            SKTab.Dimension.Command = UISketchingCommands.SketchDimensionConstraintCommand;
            SKTab.FixPoint.Command = UISketchingCommands.SketchFixPointConstraintCommand;
            SKTab.Perpendicular.Command = UISketchingCommands.SketchPerpendicularConstraintCommand;
            SKTab.Parallel.Command = UISketchingCommands.SketchParallelConstraintCommand;
            SKTab.Angle.Command = UISketchingCommands.SketchAngleConstraintCommand;
            SKTab.Vertical.Command = UISketchingCommands.SketchVerticalConstraintCommand;
            SKTab.Horizontal.Command = UISketchingCommands.SketchHorizontalConstraintCommand;
            SKTab.PointOn.Command = UISketchingCommands.SketchPointOnConstraintCommand;
            SKTab.Tangent.Command = UISketchingCommands.SketchTangentConstraintCommand;
            SKTab.MidPoint.Command = UISketchingCommands.SketchMidPointConstraintCommand;
            SKTab.HorizontalOffset.Command = UISketchingCommands.SketchHorizontalOffsetConstraintCommand;
            SKTab.VerticalOffset.Command = UISketchingCommands.SketchVerticalOffsetConstraintCommand;
            SKTab.EditConstraintsButton.Command = UISketchingCommands.EditSketchConstraintCommand;

            return SKTab;
        }

        public override void SetEditingObject(object editObject)
        {
            // SetEditingObject can run before CreateTab has built the tab; in that case there is
            // nothing to show or hide.
            if (SKTab == null)
                return;

            if (editObject is VPGASketchObject)
            {
                SKTab.Visibility = Visibility.Visible;

                // Parent is only a Ribbon once the tab has been inserted into one; otherwise the
                // tab is made visible but not selected.
                ActiproSoftware.Windows.Controls.Ribbon.Ribbon rc = SKTab.Parent as ActiproSoftware.Windows.Controls.Ribbon.Ribbon;

                if (rc != null)
                    rc.SelectedTab = SKTab;
            }
            else
                SKTab.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hooks Tab content with corresponding commands and other initialization
        /// </summary>
        public override void InitializeComponent(CommandBindingCollection commandBindings, bool initWPFUI)
        {
            //This has to be the first line executed in this method, otherwise other CanExecute methods might overwrite this
            UISketchingCommands.InitializeComponent(commandBindings);

            //this should only be done for the first loading process, and not when the workspace is reloaded (Ribbon)
            if (!initWPFUI)
                return;

            //add commands that require an additional UI like dialogs to the commandToCommandGroup
            WpfGroup group1 = new WpfCreateSketchCircleGroup();
            WpfGroup group2 = new WpfCreateSketchRectangleGroup();
            WpfGroup group3 = new WpfCreateSketchArcGroup();
            WpfGroup group4 = new WpfCreateSketchSlotGroup();
            WpfGroup group5 = new WpfCreateSketchPolygonGroup();
            WpfGroup group6 = new WpfCreateSketchEllipseGroup();
            WpfGroup group7 = new WpfCreateSketchContinuousLinesGroup();
            WpfGroup group8 = new WpfConstrainSketchLengthGroup();
            WpfGroup group9 = new WpfConstrainSketchAngleGroup();
            WpfGroup group10 = new WpfConstrainSketchDimensionGroup();
            WpfGroup group11 = new WpfConstrainSketchHVOffsetGroup();
            WpfGroup group12 = new WpfEditSketchConstraintsGroup();

            // Sketch Commands Section
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchCircleCmd), group1);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchCenterPointRectangleCmd), group2);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchCornerRectangleCmd), group2);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchCenterPointArcCmd), group3);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchStraightSlotCmd), group4);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchPolygonCmd), group5);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchEllipseCmd), group6);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchPolyLineCmd), group7);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchInterpolatingNurbsCmd), group7);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchControlNurbsCmd), group7);

            //  Constraint Commands Section    
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchLengthConstraintCmd), group8);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchAngleConstraintCmd), group9);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchDimensionConstraintCmd), group10);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchHorizontalOffsetConstraintCmd), group11);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.CreateSketchVerticalOffsetConstraintCmd), group11);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.EditSketchConstraintCmd), group12);
        }

        //disable all keyboard shortcuts when mode is for object selection
        public static void CanExecuteInObjectSelectionMode(object sender, CanExecuteRoutedEventArgs e)
        {
            // Defaults to not handled and not executable, so outside object selection the routed
            // query keeps travelling and other bindings can decide.
            e.Handled = false;
            e.CanExecute = false;

            // The is test also accepts any mode derived from ObjectSelectionCommandMode.
            if (!(Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode))
                return;

            //we have to set these two properties since we are in objectselectionmode
            e.Handled = true;
            // Marking the query handled stops it here, so no later CanExecute handler can disable
            // the shortcut.
            e.CanExecute = true;
        }
    }
}
