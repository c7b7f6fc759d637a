/*
 * Supplies the mesh reverse-engineering UI: right-click command names for a mesh, context menus
 * for a mesh or one of its face groups, and the Mesh Reverse Engineering ribbon tab. CreateTab
 * stores the tab in the static MeshRETab and wires the face-group creation buttons.
 * SetEditingObject shows and selects that tab only for a mesh locked down for reverse engineering,
 * which is the case where UIComponentMesh hides its own tab. Both call
 * UIComponentRevEng.RefreshLicenseVisibility, and SetEditingObject leaves the tab alone when it is
 * absent or not visible. Command bindings come from the same UIMeshCommands set but are tagged as
 * the MeshReverseEngineering subsystem.
 */
using Teltazo.SolidsSharp;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Button = Avalonia.Controls.Button;

namespace Teltazo.AvaloniaUI;

public class UIComponentMeshRevEng : AbstractUIComponent
{
    public static WPFTabMeshReverseEngineering MeshRETab;

    public UIComponentMeshRevEng() { }

    /// <summary>
    /// This gives the same names as the mesh modeling component: five fixed entries, plus the
    /// decimate entry when MeshDecimateCmd is available.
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

        // Face groups are tested first and receive only their customised context menu, with
        // nothing appended.
        if (obj is VPGAMeshFaceGroupObject)
        {
            var meshFaceGroup = obj as VPGAMeshFaceGroupObject;
            var customizedTopContext = CustomizeUI.ResolveContextForObject(meshFaceGroup);
            return LoadSpecificContextMenu(meshFaceGroup, customizedTopContext, true);
        }
        else if (obj is VPGAMeshObject)
        {
            var vpgaMesh = obj as VPGAMeshObject;
            var customizedTopContext = CustomizeUI.ResolveContextForObject(vpgaMesh);
            // Unlike the modeling menu, there is no face-group edit entry. The menu adds end
            // editing and, when faces are selected, sketch and construction plane entries.
            var contextMenu = LoadSpecificContextMenu(vpgaMesh, customizedTopContext, true);

            contextMenu.Items.Add(new BarMenuSeparator());
            contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UISubDModelingCommands.EndEditingCommand));
            // check selection count i.e. faces were selected
            if (vpgaMesh.MeshExec.GetSelectionCount() > 0)
            {
                contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UISketchingCommands.NewSketchCommand));
                contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UIBrepModelingCommands.CreateConstructionPlaneCommand));
            }
            return contextMenu;
        }

        return null;
    }

    public override RibbonTabItem CreateTab()
    {
        // Stored statically, so SetEditingObject on any instance acts on this tab.
        MeshRETab = new WPFTabMeshReverseEngineering();
        UIComponentRevEng.RefreshLicenseVisibility();
        MeshRETab.AutoFaceGroupingButton.Command = UIMeshCommands.AutoFaceGroupingRibbonCmd;
        MeshRETab.CylindricalRegionButton.Command = UIMeshCommands.CreateCylindricalFaceGroupRibbonCmd;
        MeshRETab.OffsetCylindricalRegionButton.Command = UIMeshCommands.CreateOffsetCylindricalFaceGroupRibbonCmd;
        MeshRETab.ConicalRegionButton.Command = UIMeshCommands.CreateConicalFaceGroupRibbonCmd;
        MeshRETab.SphericalRegionButton.Command = UIMeshCommands.CreateSphericalFaceGroupRibbonCmd;
        MeshRETab.UnknownRegionButton.Command = UIMeshCommands.CreateUnknownFaceGroupRibbonCmd;
        MeshRETab.FitSurfaceRegionButton.Command = UIMeshCommands.CreateFitSurfaceFaceGroupRibbonCmd;
        MeshRETab.PlanarRegionButton.Command = UIMeshCommands.CreatePlanarFaceGroupRibbonCmd;
        MeshRETab.OffsetPlanarRegionButton.Command = UIMeshCommands.CreateOffsetPlanarFaceGroupRibbonCmd;
        MeshRETab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
        MeshRETab.EndEditingButton.Command = UISubDModelingCommands.EndEditingCommand;
        MeshRETab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
        MeshRETab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;

        return MeshRETab;
    }

    public override void SetEditingObject(object editObject)
    {
        // This runs on every editing change and before the visibility test, so any change it makes
        // to the tab's visibility decides whether the rest runs.
        UIComponentRevEng.RefreshLicenseVisibility();
        // A hidden tab is left as it is, so this method can only reselect a tab that is already
        // visible or hide it.
        if (MeshRETab is null || !MeshRETab.IsVisible)
        {
            return;
        }
        // reset the UI
        if (editObject is VPGAMeshObject)
        {
            var vpgaMesh = editObject as VPGAMeshObject;
            // An unlocked mesh changes nothing here; UIComponentMesh shows its tab for that case.
            if (vpgaMesh.LockedDownForReverseEngineering)
            {
                // The status bar is set to RGB (112, 144, 128), which differs from the (112, 128,
                // 144) used for plain mesh editing.
                GlobalCore.UICallback.SetStatusBarColor(new IwVector3d(112, 144, 128));
                GlobalCore.UICallback.SetRibbonWindowStatus($"Mesh Reverse Engineering");
                MeshRETab.IsVisible = true;
                BarsRibbonFactory.SelectTab(MeshRETab);
            }
        }
        else
        {
            // Any non-mesh editing object, including null, hides the tab.
            MeshRETab.IsVisible = false;
        }
    }

    public override void InitializeCommandBindings(CommandBindingCollection commandBindings, bool initWPFUI)
    {
        // The count taken before UIMeshCommands adds its bindings lets the newly added bindings be
        // tagged as MeshReverseEngineering rather than Mesh.
        int bindingCountBefore = commandBindings.Count;
        UIMeshCommands.InitializeCommandBindings(commandBindings);
        CommandSubsystemCatalog.RegisterAddedBindings(
            commandBindings,
            bindingCountBefore,
            CommandSubsystem.MeshReverseEngineering);
    }

}
