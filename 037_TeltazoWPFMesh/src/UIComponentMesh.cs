/*
 * Supplies the mesh editing UI: a ribbon tab whose buttons are wired to shared mesh and SubD
 * commands, a context menu for mesh objects, and showing or hiding of the tab while a mesh is
 * edited. CreateTab builds the tab and stores it in the static MeshTab field. SetEditingObject
 * later reads that field to show or hide the tab, and it does nothing if CreateTab has not run
 * yet. InitializeComponent binds the mesh commands into the command binding collection it is
 * given.
 */
using System.Windows;
using Teltazo.WPFCommon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.CoreMesh;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon;
using Teltazo.WPFSubD;

namespace Teltazo.WPFMesh
{
    /// <summary>You need this class to describe your Components UI</summary>
    public class UIComponentMesh : AbstractUIComponent
    {
        /// <summary>
        /// Static, so the tab built by the most recent CreateTab call is shared by every
        /// UIComponentMesh instance; it stays null until CreateTab runs.
        /// </summary>
        public static WPFTabMeshModeling MeshTab;

        public UIComponentMesh() : base()
        {
        }
        //Implements the Mesh context menu when mesh is selected
        public override ContextMenu LoadContextMenu(object obj)
        {
            // Any object that is not a mesh, including null, gets null back instead of a menu.
            if (!(obj is VPGAMeshObject))
            {
                return null;
            }

            // Starts from the customizable mesh menu, then appends a separator and a large End
            // Editing button so that editing can be ended from the menu.
            ContextMenu contextMenu = AbstractUIComponent.LoadSpecificContextMenu(CustomizationUIContextType.CONTEXT_MESH, true);
            Separator breakLine = new Separator();
            contextMenu.Items.Add(breakLine);

            Button editButton = MakeButton(UISubDModelingCommands.EndEditingCommand, VariantSize.Large);
            contextMenu.Items.Add(editButton);

            return contextMenu;
        }


        //Mesh Ribbon Tab
        public override Tab CreateTab()
        {
            MeshTab = new WPFTabMeshModeling();
            // The tab starts hidden; SetEditingObject makes it visible once a mesh object becomes
            // the object being edited.
            MeshTab.Visibility = System.Windows.Visibility.Collapsed;

            // Generic edit actions such as delete, undo and redo reuse the SubD modeling commands,
            // while mesh-specific actions use UIMeshCommands.
            MeshTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
            MeshTab.EndEditingButton.Command = UISubDModelingCommands.EndEditingCommand;
            MeshTab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
            MeshTab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;
            MeshTab.ClusterFacesButton.Visibility = System.Windows.Visibility.Collapsed;
            MeshTab.CreateSectionButton.Command = UIMeshCommands.SectionRibbonCmd;
            // Create Section is given a command but stays collapsed, so it cannot be clicked from
            // this tab.
            MeshTab.CreateSectionButton.Visibility = System.Windows.Visibility.Collapsed;
            MeshTab.UnSewSelectedButton.Command = UISubDModelingCommands.SubDUnSewSelectedCommand;
            MeshTab.OrientToPlaneButton.Command = UIMeshCommands.OrientToPlaneRibbonCmd;
            MeshTab.SnapToPlaneButton.Command = UIMeshCommands.SnapToPlaneRibbonCmd;

            // The six axis buttons map one-to-one to alignment commands for positive and negative
            // X, Y and Z.
            MeshTab.AlighToXAxisButton.Command = UIMeshCommands.AlignToXAxisRibbonCmd;
            MeshTab.AlignToYAxisButton.Command = UIMeshCommands.AlignToYAxisRibbonCmd;
            MeshTab.AlignToZAxisButton.Command = UIMeshCommands.AlignToZAxisRibbonCmd;
            MeshTab.AlighToNegXAxisButton.Command = UIMeshCommands.AlignToNegXAxisRibbonCmd;
            MeshTab.AlignToNegYAxisButton.Command = UIMeshCommands.AlignToNegYAxisRibbonCmd;
            MeshTab.AlignToNegZAxisButton.Command = UIMeshCommands.AlignToNegZAxisRibbonCmd;

            MeshTab.CenterSelectionButton.Command = UIMeshCommands.CenterSelectionRibbonCmd;

            MeshTab.SectionOptionsButton.Command = UISubDModelingCommands.SectionOptionsCommand;
            MeshTab.AdvancedTriadButton.Command = UISubDModelingCommands.AdvancedTriadCommand;
            MeshTab.SelectionSetsButton.Command = UISubDModelingCommands.SelectionSetsCommand;

            MeshTab.EditSelectedFacesButton.Command = UIMeshCommands.EditSelectedMeshFacesRibbonCmd;
            MeshTab.UnhideAllFacesButton.Command = UIMeshCommands.UnHideAllMeshFacesRibbonCmd;
            MeshTab.HideSelectedFacesButton.Command = UIMeshCommands.HideMeshFacesRibbonCmd;

            MeshTab.FlipAllFacesButton.Command = UIMeshCommands.FlipAllMeshFacesRibbonCmd;
            MeshTab.FlipSelectedFacesButton.Command = UIMeshCommands.FlipSelectedMeshFacesRibbonCmd;

            MeshTab.IncreaseQuadWrapLevelButton.Command = UIMeshCommands.IncreaseQuadWrapLevelsRibbonCmd;
            MeshTab.ClearQuadWrapLevelButton.Command = UIMeshCommands.ClearQuadWrapLevelsRibbonCmd;

            MeshTab.FindCreaseEdgesButton.Command = UIMeshCommands.FindCreaseEdgesRibbonCmd;

            //VPGA Mesh Paint
            MeshTab.PaintOnMeshButton.Command = UIMeshCommands.PaintOnMeshRibbonCmd;

            //Hiding/Showing Buttons that user doesn't have
            if (Teltazo.VPGATopLevelObjects.Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.eMesh))
            {
                MeshTab.AdvancedTriadButton.Visibility = System.Windows.Visibility.Collapsed;

                MeshTab.OrientToPlaneButton.Visibility = System.Windows.Visibility.Collapsed;
                MeshTab.SnapToPlaneButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            return MeshTab;
        }
        //Mesh Set Editing Command
        public override void SetEditingObject(object editObject) //Make tab visible if a mesh is being edited.  
        {
            // Guards against calls that arrive before CreateTab has built the tab.
            if (MeshTab == null)
            {
                return;
            }
            if (editObject is VPGAMeshObject)
            {
                MeshTab.Visibility = System.Windows.Visibility.Visible;
                // The tab is selected only when it already sits directly inside a Ribbon;
                // otherwise it is made visible without being selected.
                Ribbon ribbon = MeshTab.Parent as Ribbon;
                if (ribbon != null)
                {
                    ribbon.SelectedTab = MeshTab;
                }
            }
            else
            {
                // Any object that is not a mesh, including null, collapses the tab.
                MeshTab.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Mesh command bindings are added to commandBindings whether or not initWPFUI is set; only
        /// the UI construction after that check is skipped when it is false.
        /// </summary>
        public override void InitializeComponent(CommandBindingCollection commandBindings, bool initWPFUI)
        {
            UIMeshCommands.InitializeCommands(commandBindings);
            if (!initWPFUI)
            {
                return;
            }
            //Cluster Faces 
            WpfClusterFacesGroup wpfClusterFacesGroup = new WpfClusterFacesGroup();
        }
    }
}
