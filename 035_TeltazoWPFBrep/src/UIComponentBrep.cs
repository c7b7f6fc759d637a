/*
 * Builds the Brep modeling ribbon tab and the Brep right-click menu, and shows the tab when
 * editing starts. CreateTab creates the tab collapsed and binds each button to a routed command,
 * some of them shared with the SubD component. It then collapses buttons according to which
 * product flags are licensed, and keeps the tab in the static BrepTab. SetEditingObject later
 * reveals and selects that tab. InitializeComponent registers the command bindings and, when WPF
 * UI is requested, maps each command-mode type to its option panel group.
 */
using System.Windows;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;
using Teltazo.CoreBrep;
using Teltazo.VPGAGraphManager;
using Teltazo.WPFSubD;

namespace Teltazo.WPFBrep
{
    public class UIComponentBrep : AbstractUIComponent
    {
        public UIComponentBrep()
        {

        }

        /// <summary>
        /// Static so that SetEditingObject reaches the tab built by CreateTab; it stays null until
        /// CreateTab runs, and each later CreateTab call replaces it.
        /// </summary>
        public static WPFTabBrepModeling BrepTab = null;

        public override ActiproSoftware.Windows.Controls.Ribbon.Controls.Tab CreateTab()
        {
            BrepTab = new WPFTabBrepModeling();
            // Kept hidden until SetEditingObject makes it visible.
            BrepTab.Visibility = Visibility.Collapsed;

            BrepTab.EdgeAnalyzeButton.Command = UIBrepModelingCommands.EdgeAnalyzeCommand;
            BrepTab.ShowOpenEdgesButton.Command = UIBrepModelingCommands.ShowOpenEdgesCommand;
            BrepTab.MergeFacesButton.Command = UIBrepModelingCommands.MergeFacesCommand;
            // Delete, End Editing, Undo and Redo reuse the SubD component's commands rather than
            // Brep-specific ones.
            BrepTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
            BrepTab.EndEditingButton.Command = Teltazo.WPFSubD.UISubDModelingCommands.EndEditingCommand;
            BrepTab.FilletBrepButton.Command = UIBrepModelingCommands.BrepFilletCommand;
            BrepTab.ShellBrepButton.Command = UIBrepModelingCommands.BrepShellCommand;
            BrepTab.BrepBooleanButton.Command = UIBrepModelingCommands.BrepBooleanCommand;

            BrepTab.BrepTrimAndSewButton.Command = UIBrepModelingCommands.BrepTrimAndSewCommand;
            BrepTab.BrepCutterButton.Command = UIBrepModelingCommands.BrepCutterCommand;
            // The cutter button is collapsed for every licence, and none of the checks below ever
            // sets a button back to visible.
            BrepTab.BrepCutterButton.Visibility = Visibility.Collapsed;

            BrepTab.ExtrudeSketchButton.Command = UIBrepModelingCommands.ExtrudeSketchCommand;
            BrepTab.ExtrudeSketchButton.Visibility = Visibility.Visible;
            BrepTab.RevolveSketchButton.Command = UIBrepModelingCommands.RevolveSketchCommand;
            BrepTab.RevolveSketchButton.Visibility = Visibility.Visible;
            BrepTab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
            BrepTab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;

            //CAD
            if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.CadOnly) == true || Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.SCM) == true)
            {
                // The three licence checks are independent and only collapse buttons, so their
                // effects add up. For example, CadOnly together with CFD hides the union of both
                // sets, MergeFaces included.
                BrepTab.CADSelection.Visibility = Visibility.Collapsed;
                BrepTab.BrepBooleanButton.Visibility = Visibility.Collapsed;
                BrepTab.BrepCutterButton.Visibility = Visibility.Collapsed;

                BrepTab.FilletBrepButton.Visibility = Visibility.Collapsed;

                BrepTab.DeleteButton.Visibility = Visibility.Collapsed;
                BrepTab.UndoButton.Visibility = Visibility.Collapsed;
                BrepTab.RedoButton.Visibility = Visibility.Collapsed;

                BrepTab.BrepTrimAndSewButton.Visibility = Visibility.Collapsed;
            }

            //CSWで、Booleanは不要
            if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.AssemblyDesign) == true)
            {
                // Unlike the CadOnly and SCM case, this leaves Delete, Undo and Redo visible.
                BrepTab.CADSelection.Visibility = Visibility.Collapsed;
                BrepTab.FilletBrepButton.Visibility = Visibility.Collapsed;
                BrepTab.BrepBooleanButton.Visibility = Visibility.Collapsed;
                BrepTab.BrepTrimAndSewButton.Visibility = Visibility.Collapsed;

            }

            //CFDで、面結合不要
            if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.CFD) == true)
            {
                // Extrude, Revolve, Fillet and Delete stay visible under this flag unless another
                // check hides them.
                BrepTab.MergeFacesButton.Visibility = Visibility.Collapsed;
                BrepTab.BrepBooleanButton.Visibility = Visibility.Collapsed;
                BrepTab.BrepTrimAndSewButton.Visibility = Visibility.Collapsed;
                BrepTab.BrepCutterButton.Visibility = Visibility.Collapsed;
            }

            return BrepTab;
        }

        public override ContextMenu LoadContextMenu(object obj)
        {
            // Null and every object that is not a VPGABrepObject get no menu.
            if ((obj is VPGABrepObject) == false)
                return null;

            ContextMenu brepContextMenu;
            // Starts from the customizable BrepForm menu, then appends a separator and a small End
            // Editing button at the very end.
            brepContextMenu = AbstractUIComponent.LoadSpecificContextMenu(CustomizationUIContextType.BrepForm, true);

            ActiproSoftware.Windows.Controls.Ribbon.Controls.Separator separator = new ActiproSoftware.Windows.Controls.Ribbon.Controls.Separator();
            brepContextMenu.Items.Add(separator);

            Button endEditingBtn = MakeButton(Teltazo.WPFSubD.UISubDModelingCommands.EndEditingCommand, ActiproSoftware.Windows.Controls.Ribbon.Controls.VariantSize.Small);
            brepContextMenu.Items.Add(endEditingBtn);
            return brepContextMenu;
        }

        public override void SetEditingObject(object editObject)
        {
            // If CreateTab has not run yet, there is no tab to show, so the call does nothing.
            if (BrepTab == null)
            {
                return;
            }

            BrepTab.Visibility = Visibility.Visible;
            // The tab is selected only when its direct parent is a Ribbon; otherwise it is just
            // made visible.
            if (BrepTab.Parent is ActiproSoftware.Windows.Controls.Ribbon.Ribbon ribbon)
            {
                ribbon.SelectedTab = BrepTab;
            }
        }

        /// <summary>
        /// Command bindings are registered even when initWPFUI is false; only the option panel
        /// groups are skipped. Eleven command-mode types get groups, including the sketch extrude
        /// and revolve modes, which ComponentBrep's factory does not create.
        /// </summary>
        public override void InitializeComponent(CommandBindingCollection commandBindings, bool initWPFUI)
        {
            UIBrepModelingCommands.InitializeComponent(commandBindings);

            if (initWPFUI == false)
                return;

            WpfGroup wpfBrepFilletGroup = new WpfFilletGroup();
            WpfGroup wpfBrepBooleanGroup = new WpfBooleanGroup();
            WpfGroup wpfBrepSketchExtrudeGroup = new WpfSketchExtrudeGroup();
            WpfGroup wpfBrepSketchRevolveGroup = new WpfSketchRevolveGroup();
            WpfGroup wpfBrepSubDToBrepGroup = new WpfSubDToBrepGroup();
            WpfGroup wpfBrepCutterGroup = new WpfCutterGroup();
            WpfGroup wpfBrepToMeshGroup = new WpfBrepToMeshGroup();
            WpfGroup wpfBrepToSubDGroup = new WpfBrepToSubDGroup();
            WpfGroup wpfTrimAndSewGroup = new WpfTrimAndSewGroup();
            WpfGroup wpfEdgeAnalyzeGroup = new WpfEdgeAnalyzeGroup();
            WpfGroup wpfBrepShellGroup = new WpfBrepShellGroup();


            CommandTypeToWpfGroupMap.Add(typeof(BooleanCmdMode), wpfBrepBooleanGroup);
            CommandTypeToWpfGroupMap.Add(typeof(FilletCmdMode), wpfBrepFilletGroup);
            CommandTypeToWpfGroupMap.Add(typeof(VPGAExtrudeSketchCmdMode), wpfBrepSketchExtrudeGroup);
            CommandTypeToWpfGroupMap.Add(typeof(VPGARevolveSketchCmdMode), wpfBrepSketchRevolveGroup);
            CommandTypeToWpfGroupMap.Add(typeof(SubDToBrepCmdMode), wpfBrepSubDToBrepGroup);
            CommandTypeToWpfGroupMap.Add(typeof(CutterCmdMode), wpfBrepCutterGroup);
            CommandTypeToWpfGroupMap.Add(typeof(BrepToMeshCmdMode), wpfBrepToMeshGroup);
            CommandTypeToWpfGroupMap.Add(typeof(BrepToSubDCmdMode), wpfBrepToSubDGroup);
            CommandTypeToWpfGroupMap.Add(typeof(BrepShellCmdMode), wpfBrepShellGroup);
            CommandTypeToWpfGroupMap.Add(typeof(TrimAndSewCmdMode), wpfTrimAndSewGroup);
            CommandTypeToWpfGroupMap.Add(typeof(EdgeAnalyzeCmdMode), wpfEdgeAnalyzeGroup);
        }
    }
}
