/*
 * Supplies the mesh-editing UI: the right-click command names for a mesh, the context menu shown
 * while a mesh is edited, and the Mesh Modeling ribbon tab. CreateTab builds the tab hidden,
 * stores it in the static MeshTab and wires each button to a shared command. SetEditingObject
 * later shows or hides that same tab, so it does nothing until CreateTab has run. The context menu
 * adapts to what is selected or hovered, adding sketch, construction plane and face-group edit
 * entries. InitializeCommandBindings adds the mesh command bindings and tags the new ones as the
 * Mesh subsystem.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Button = Avalonia.Controls.Button;

namespace Teltazo.AvaloniaUI;

public class UIComponentMesh : AbstractUIComponent
{
    /// <summary>
    /// Because this is static, the tab built by the most recent CreateTab call is the one that
    /// every instance shows or hides.
    /// </summary>
    public static WPFTabMeshModeling MeshTab;

    public UIComponentMesh() { }

    /// <summary>
    /// Returns one submenu of command names for a mesh object, or null for anything else. The list
    /// has five fixed names, plus DecimateMeshRibbonCmd only when MeshDecimateCmd reports it is
    /// available, giving six.
    /// </summary>
    public override IwTArray<IwTArray<string>> GetObjectLevelRightClickCommands(GraphNode go)
    {
        if (go is VPGAMeshObject)
        {
            var parentCommandList = new IwTArray<IwTArray<string>>();

            var subMenuCommandList = new IwTArray<string>
            {
                "EditSelectedObjectRibbonCmd",
                "NewSubDUsingReferenceCommand"
            };
            subMenuCommandList.Add("SmoothMeshRibbonCmd");
            subMenuCommandList.Add("OffsetMeshRibbonCmd");
            subMenuCommandList.Add("RetriangulateMeshRibbonCmd");
            if (CommandModes.MeshDecimateCmd.IsAvailable)
            {
                subMenuCommandList.Add("DecimateMeshRibbonCmd");
            }
            parentCommandList.Add(subMenuCommandList);

            return parentCommandList;
        }

        return null;
    }

    private void InitButton(BarButton button, UiCommand command, VariantSize varSize)
    {
        button.IsEnabled = true;
        button.VariantSize = varSize;
        Avalonia.Controls.ToolTip.SetTip(button, command.ScreenTipDescription);
        button.ScreenTipHeader = command.ScreenTipHeader;
        button.ScreenTipFooter = command.ScreenTipFooter;
        if (varSize == VariantSize.Large)
        {
            button.Label = "";
        }
    }

    public override BarMenuFlyout LoadContextMenu(object obj)
    {

        if (obj is VPGAMeshObject vpgaMesh)
        {
            // The base menu comes from the customised context resolved for this mesh, and the
            // extra entries below are appended after a separator.
            var customizedTopContext = CustomizeUI.ResolveContextForObject(vpgaMesh);
            var contextMenu = LoadSpecificContextMenu(vpgaMesh, customizedTopContext, true);

            contextMenu.Items.Add(new BarMenuSeparator());
            contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UISubDModelingCommands.EndEditingCommand));
            // The single object selected or hovered while editing decides the extras. A face group
            // that is not the mesh itself gets sketch and face-group edit entries, and anything
            // else falls to the face-selection check.
            var editObj = Global.GetSingleEditingSelectedOrHoveredObject<AbsGeometricObject>();
            if (editObj != vpgaMesh && editObj is VPGAMeshFaceGroupObject meshFaceGroup)
            {
                contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UISketchingCommands.NewSketchCommand));
                contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UIMeshCommands.MeshFaceGroupEditCommand));
            }
            else
            {
                // check selection count i.e. faces were selected
                if (vpgaMesh.MeshExec.GetSelectionCount() > 0)
                {
                    // With one or more faces selected, sketching and a construction plane are
                    // offered.
                    contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UISketchingCommands.NewSketchCommand));
                    contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UIBrepModelingCommands.CreateConstructionPlaneCommand));
                    // The face-group edit entry needs the selection to be a MeshFaceGroupSelection
                    // holding exactly one group. A failed as-cast gives null, so that entry is
                    // skipped.
                    var faceGroupSelection = vpgaMesh.MeshExec.CurrentSelection as MeshFaceGroupSelection;
                    if (faceGroupSelection != null && faceGroupSelection.GetSelectionCount() == 1)
                    {
                        contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UIMeshCommands.MeshFaceGroupEditCommand));
                    }
                }
            }
            return contextMenu;
        }

        return null;
    }

    public override RibbonTabItem CreateTab()
    {
        // The tab starts hidden, and SetEditingObject makes it visible when an unlocked mesh is
        // being edited.
        MeshTab = new WPFTabMeshModeling();
        MeshTab.IsVisible = false;
        MeshTab.SphericalRegionButton.Command = UIMeshCommands.CreateSphericalFaceGroupRibbonCmd;
        MeshTab.ConicalRegionButton.Command = UIMeshCommands.CreateConicalFaceGroupRibbonCmd;
        MeshTab.CylindricalRegionButton.Command = UIMeshCommands.CreateCylindricalFaceGroupRibbonCmd;
        MeshTab.PlanarRegionButton.Command = UIMeshCommands.CreatePlanarFaceGroupRibbonCmd;
        MeshTab.OrientMeshButton.Command = UIMeshCommands.OrientMeshRibbonCmd;
        // Delete, end editing, undo, redo and the section, triad and selection-set buttons reuse
        // the SubD modeling commands rather than mesh-specific ones.
        MeshTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
        MeshTab.EndEditingButton.Command = UISubDModelingCommands.EndEditingCommand;
        MeshTab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
        MeshTab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;
        MeshTab.UnSewSelectedButton.Command = UISubDModelingCommands.SubDUnSewSelectedCommand;
        MeshTab.OrientToPlaneButton.Command = UIMeshCommands.OrientToPlaneRibbonCmd;
        MeshTab.SnapToPlaneButton.Command = UIMeshCommands.SnapToPlaneRibbonCmd;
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
        MeshTab.FlipAllFacesButton.Command = UIMeshCommands.FlipAllMeshFacesRibbonCmd;
        MeshTab.FlipSelectedFacesButton.Command = UIMeshCommands.FlipSelectedMeshFacesRibbonCmd;
        MeshTab.MeshOffsetButton.Command = UIMeshCommands.OffsetMeshRibbonCmd;
        MeshTab.MeshSmoothButton.Command = UIMeshCommands.SmoothMeshRibbonCmd;
        MeshTab.RevEngineerButton.Command = UIMeshCommands.ReverseEngineerMeshRibbonCmd;
        return MeshTab;
    }


    public override void SetEditingObject(object editObject)
    {
        // Before CreateTab has run there is no tab to show or hide, so editing changes are
        // ignored.
        if (MeshTab is null)
        {
            return;
        }
        // reset the UI
        if (editObject is VPGAMeshObject)
        {
            var vpgaMesh = editObject as VPGAMeshObject;
            // A mesh locked down for reverse engineering hides this tab; UIComponentMeshRevEng
            // shows its own tab in that same case.
            if (vpgaMesh.LockedDownForReverseEngineering)
            {
                // hide the tab if we are locked down reverse engineering
                MeshTab.IsVisible = false;
                return;
            }
            // The status bar is set to RGB (112, 128, 144) for mesh editing; the
            // reverse-engineering component uses (112, 144, 128).
            GlobalCore.UICallback.SetStatusBarColor(new IwVector3d(112, 128, 144));
            GlobalCore.UICallback.SetRibbonWindowStatus($"Mesh Editing");
            MeshTab.IsVisible = true;
            BarsRibbonFactory.SelectTab(MeshTab);

        }
        else
        {
            // Any non-mesh editing object, including null, hides the tab.
            MeshTab.IsVisible = false;
        }
    }

    public override void InitializeCommandBindings(CommandBindingCollection commandBindings, bool initWPFUI)
    {
        // The count taken before UIMeshCommands adds its bindings is passed along, so the newly
        // appended bindings can be told apart from earlier ones and tagged as Mesh.
        int bindingCountBefore = commandBindings.Count;
        UIMeshCommands.InitializeCommandBindings(commandBindings);
        CommandSubsystemCatalog.RegisterAddedBindings(
            commandBindings,
            bindingCountBefore,
            CommandSubsystem.Mesh);

        if (initWPFUI)
        {
            // The face clustering window is not in the ribbon yet.
            // we simply initialize it here to get dynamic events to get propagated correctly for face group boundary visualization.
            var aiClusterWindow = new WpfClusterFacesGroup();
        }
    }


}
