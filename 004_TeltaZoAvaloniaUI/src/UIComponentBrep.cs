/*
 * Builds the brep modeling ribbon tab, supplies the right-click menu for brep objects, reacts when
 * the editing object changes, and registers brep command bindings. CreateTab stores the tab in the
 * static BrepTab, and SetEditingObject depends on it: until CreateTab has run, SetEditingObject
 * returns without doing anything. InitializeCommandBindings always registers the brep bindings
 * under the Creation and Brep subsystems. Only when its flag is set does it also map seven command
 * mode types to their group controls.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.CommandModes;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public class UIComponentBrep : AbstractUIComponent
    {
        /// <summary>
        /// Shared by all instances, and each CreateTab call replaces it, so SetEditingObject always
        /// works on the most recently created tab.
        /// </summary>
        public static WPFTabBrepModeling BrepTab;

        public UIComponentBrep() { }

        /// <summary>
        /// Create the Ribbon tab, a user control that contains
        /// the controls for brep modeling.  
        /// </summary>
        /// <returns>The RibbonTabItem</returns>
        public override RibbonTabItem CreateTab()
        {
            BrepTab = new WPFTabBrepModeling();
            BrepTab.IsVisible = true;

            // Delete, end editing, undo and redo are bound to UISubDModelingCommands; every other
            // button uses UIBrepModelingCommands.
            BrepTab.ShowOpenEdgesButton.Command = UIBrepModelingCommands.ShowOpenEdgesCommand;
            BrepTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
            BrepTab.EndEditingButton.Command = UISubDModelingCommands.EndEditingCommand;
            BrepTab.FilletBrepButton.Command = UIBrepModelingCommands.BrepFilletCommand;
            BrepTab.DeleteFacesButton.Command = UIBrepModelingCommands.BrepDeleteFacesCommand;
            BrepTab.CopyFacesButton.Command = UIBrepModelingCommands.BrepExtractFacesCommand;
            BrepTab.BrepShellButton.Command = UIBrepModelingCommands.BrepShellCommand;
            BrepTab.BrepThickenButton.Command = UIBrepModelingCommands.BrepThickenCommand;
            BrepTab.PowerShellButton.Command = UIBrepModelingCommands.PowerShellCommand;
            BrepTab.PowerThickenButton.Command = UIBrepModelingCommands.PowerThickenCommand;
            BrepTab.BrepBooleanButton.Command = UIBrepModelingCommands.BrepBooleanCommand;
            BrepTab.BrepTrimAndSewButton.Command = UIBrepModelingCommands.BrepTrimAndSewCommand;
            BrepTab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
            BrepTab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;
            BrepTab.ExtrudeSketchButton.Command = UIBrepModelingCommands.ExtrudeSketchCommand;
            BrepTab.RevolveSketchButton.Command = UIBrepModelingCommands.RevolveSketchCommand;
            BrepTab.ExtrudeCutButton.Command = UIBrepModelingCommands.ExtrudeCutCommand;


            return BrepTab;
        }

        /// <summary>
        /// OnContextMenu is the top level method which loads
        /// the Context Menu that appears when a user right mouse clicks
        /// </summary>
        /// <param name="obj">The parent object or UI item</param>
        /// <returns>The merged context menu</returns>
        public override BarMenuFlyout LoadContextMenu(object obj)
        {
            // Any object that is not a VPGABrepObject, including null, gets no menu from this
            // component.
            if (!(obj is VPGABrepObject)) return null;


            var ctx = CustomizeUI.ResolveContextForObject(obj);
            // The resolved context and the true flag are handed to the shared loader, and the
            // editing items below are appended to whatever menu it returns.
            var menu = LoadSpecificContextMenu(obj as SolidsSharp.Core.GraphNode, ctx, true);

            // Append editing commands
            menu.Items.Add(new BarMenuSeparator());
            // End editing the currently active object
            menu.Items.Add(BarsRibbonFactory.CreateMenuItem(UISubDModelingCommands.EndEditingCommand));

            return menu;
        }

        public override void SetEditingObject(object editObject)
        {
            // Guard: Avalonia may construct the component before ribbon tabs exist.
            if (BrepTab == null) return;

            if (editObject is VPGABrepObject)
            {
                // Only a brep editing object updates the status bar and window status and selects
                // the tab; other objects skip this block.
                SolidsSharp.Core.GlobalCore.UICallback.SetStatusBarColor(new SolidsSharp.Core.IwVector3d(95, 42, 42));
                SolidsSharp.Core.GlobalCore.UICallback.SetRibbonWindowStatus("Sketch Editing");
                BrepTab.IsVisible = true;
                BarsRibbonFactory.SelectTab(BrepTab);
            }
            // Runs for every editing object, including non-brep objects and null, so the tab stays
            // visible whichever branch was taken.
            BrepTab.IsVisible = true;
        }

        public override void InitializeCommandBindings(CommandBindingCollection commandBindings, bool initWPFUI)
        {
            // The count taken before adding marks where the new bindings begin. For example, with
            // 10 existing bindings start is 10, and the entries added by UIBrepModelingCommands
            // sit from index 10 onward.
            int start = commandBindings.Count;
            UIBrepModelingCommands.InitializeCommandBindings(commandBindings);
            CommandSubsystemCatalog.RegisterAddedBindings(commandBindings, start,
                CommandSubsystem.Creation | CommandSubsystem.Brep);

            // When the flag is false, only the bindings are registered and no groups are created
            // or mapped.
            if (!initWPFUI) return;

            WpfGroup fGroup = new WpfFilletGroup();
            WpfGroup bGroup = new WpfBooleanGroup();
            WpfGroup cGroup = new WpfCutterGroup();
            WpfGroup meshGroup = new WpfBrepToMeshGroup();
            WpfGroup subDGroup = new WpfBrepToSubDGroup();
            WpfGroup trimGroup = new WpfTrimAndSewGroup();
            WpfGroup edgeGroup = new WpfEdgeAnalyzeGroup();
            // Only these seven mode types get a group here; other modes that CreateTLCommandMode
            // builds, such as the shell or pattern modes, are not mapped in this method.
            CommandTypeToWpfGroupMap.Add(typeof(BooleanCmdMode), bGroup);
            CommandTypeToWpfGroupMap.Add(typeof(FilletCmdMode), fGroup);
            CommandTypeToWpfGroupMap.Add(typeof(CutterCmdMode), cGroup);
            CommandTypeToWpfGroupMap.Add(typeof(BrepToMeshCmdMode), meshGroup);
            CommandTypeToWpfGroupMap.Add(typeof(BrepToSubDCmdMode), subDGroup);
            CommandTypeToWpfGroupMap.Add(typeof(TrimAndSewCmdMode), trimGroup);
            CommandTypeToWpfGroupMap.Add(typeof(EdgeAnalyzeCmdMode), edgeGroup);
        }
    }
}
