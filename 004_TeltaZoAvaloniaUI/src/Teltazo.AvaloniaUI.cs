/*
 * Wires a reverse-engineering editing mode into the host: the component registers eight command
 * modes and adds its UI part, which builds a ribbon tab whose buttons are bound to shared command
 * objects, extends the SubD context menu with an end-editing item, and shows or hides both
 * reverse-engineering tabs by license. License visibility is recomputed when the tab is created
 * and on each change of editing object, so it follows the current license state. When unlicensed,
 * a hidden tab that is still selected gives way to another visible tab. The tab is switched to
 * only for SubD objects carrying reference geometry, and command bindings are tagged with their
 * subsystem by index range.
 */
using Teltazo.CommandModes;
using static Teltazo.CommandModes.SubDCommandModes;
using Teltazo.VPGATopLevelObjects;
using System;

namespace Teltazo.AvaloniaUI
{
    public class ComponentRevEng : AbstractComponent
    {
        public ComponentRevEng() :
            base()
        {
            // Command modes are registered through the base class before the UI component is
            // created and added to UIComponents.
            CreateCommandModes();
            UIComponentRevEng ui = new UIComponentRevEng();
            UIComponents.Add(ui);
        }

        /// <summary>
        /// Registers one new instance of each of the eight reverse-engineering command modes,
        /// including shrink-wrap acceptance and quad wrap.
        /// </summary>
        public void CreateCommandModes()
        {
            RegisterCommandMode(new VPGARefineToMeshCmdMode());
            RegisterCommandMode(new VPGACreatePolyEdgesCmdMode());
            RegisterCommandMode(new VPGAPaintPolyFacesCmdMode());
            RegisterCommandMode(new VPGAWrapAroundCmdMode());
            RegisterCommandMode(new VPGAFaceGridCmdMode());
            RegisterCommandMode(new VPGASubDSmoothCmdMode());
            RegisterCommandMode(new QuadWrapMeshCmdMode());
            RegisterCommandMode(new VPGAAcceptShrinkWrapCmdMode());
        }
    }

    public class UIComponentRevEng : AbstractUIComponent
    {
        /// <summary>
        /// Static, so it is shared by every instance; it stays null until CreateTab runs, which is
        /// why RefreshLicenseVisibility and SetEditingObject check it before use.
        /// </summary>
        public static WPFTabReverseEngineering RETab;
        public UIComponentRevEng()
            : base()
        {
        }

        /// <summary>
        /// Repaints all views whenever the bound source of the SubD level spinner updates.
        /// </summary>
        void contextMenu_subdLevelSpinner_SourceUpdated(object sender, EventArgs e)
        {
            Global.RepaintAllViews();
        }

        public override ActiproSoftware.UI.Avalonia.Controls.Bars.BarMenuFlyout LoadContextMenu(object obj)
        {
            // Any object that is not a VPGASubDObject gets no context menu, because null is
            // returned.
            if (!(obj is VPGASubDObject)) return null;
            VPGASubDObject subd = obj as VPGASubDObject;

            // The generic menu for the object's resolved customization context is loaded first,
            // and the reverse-engineering items are appended after it, below a separator.
            CustomizationUIContextType ctxtype = CustomizeUI.ResolveContextForObject(subd);
            ActiproSoftware.UI.Avalonia.Controls.Bars.BarMenuFlyout contextMenu = AbstractUIComponent.LoadSpecificContextMenu(subd, ctxtype, true);

            contextMenu.Items.Add(new ActiproSoftware.UI.Avalonia.Controls.Bars.BarMenuSeparator());
            // The same EndEditingCommand object is also bound to the ribbon's EndEditingButton, so
            // both entries run one command.
            contextMenu.Items.Add(BarsRibbonFactory.CreateMenuItem(UISubDModelingCommands.EndEditingCommand));

            

            return contextMenu;
        }

        public override ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonTabItem CreateTab()
        {
            // Each call replaces the static tab with a new one.
            RETab = new WPFTabReverseEngineering();

            // Visibility is applied right after creation, so an unlicensed user gets the new tab
            // already hidden.
            RefreshLicenseVisibility();

            // Each button is bound to a static command object from UISubDModelingCommands or
            // UIRevEngCommands, so these buttons share their commands with any other UI bound to
            // the same objects.
            RETab.SpinEdgeButton.Command = UISubDModelingCommands.SubDSpinEdgeCommand;
            RETab.BridgeButton.Command = UISubDModelingCommands.SubDBridgeCommand;
            RETab.MakeEdgeCornerButton.Command = UISubDModelingCommands.SubDMakeEdgeCornerCommand;
            RETab.RefineToMeshButton.Command = UIRevEngCommands.RefineToMeshCommand;
            RETab.DrawEdgesButton.Command = UIRevEngCommands.DrawEdgesRetopoCommand;
            RETab.PaintFacesButton.Command = UIRevEngCommands.PaintFacesCommand;
            RETab.FaceGridButton.Command = UIRevEngCommands.FaceGridCommand;
            RETab.WrapAroundButton.Command = UIRevEngCommands.WrapAroundCommand;
            RETab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
            RETab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;
            RETab.RemoveButton.Command = UISubDModelingCommands.GeomRemoveCommand;
            RETab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
            RETab.EndEditingButton.Command = UISubDModelingCommands.EndEditingCommand;
            RETab.SmartFillButton.Command = UISubDModelingCommands.SubDSmartFillCommand;
            RETab.QuadFillButton.Command = UISubDModelingCommands.SubDQuadFillLaminaLoopsCommand;
            RETab.DistanceButton.Command = UIRevEngCommands.DistanceToReferenceCommand;
            RETab.SmoothButton.Command = UIRevEngCommands.SubDSmoothCommand;
            // Group containers as well as single buttons receive commands here, as does ToolsGroup
            // below.
            RETab.AlignmentGroup.Command = UISubDModelingCommands.SubDAlignGroupCommand;
            RETab.MakeXPlanarButton.Command = UISubDModelingCommands.SubDMakeXPlanarCommand;
            RETab.MakeYPlanarButton.Command = UISubDModelingCommands.SubDMakeYPlanarCommand;
            RETab.MakeZPlanarButton.Command = UISubDModelingCommands.SubDMakeZPlanarCommand;
            RETab.MakeXAxisAlignButton.Command = UISubDModelingCommands.SubDMakeXAxisAlignCommand;
            RETab.MakeYAxisAlignButton.Command = UISubDModelingCommands.SubDMakeYAxisAlignCommand;
            RETab.MakeZAxisAlignButton.Command = UISubDModelingCommands.SubDMakeZAxisAlignCommand;
            RETab.MakeLinearAlignButton.Command = UISubDModelingCommands.SubDMakeLinearAlignCommand;
            RETab.MakeParallelAlignButton.Command = UISubDModelingCommands.SubDMakeParallelAlignCommand;
            RETab.MakePerpendicularAlignButton.Command = UISubDModelingCommands.SubDMakePerpendicularAlignCommand;
            RETab.MakeCoPlanarAlignButton.Command = UISubDModelingCommands.SubDMakeCoPlanarAlignCommand;
            RETab.MakeEqualLengthAlignButton.Command = UISubDModelingCommands.SubDMakeEqualLengthAlignCommand;
            RETab.SetAngleAlignButton.Command = UISubDModelingCommands.SubDSetAngleAlignCommand;
            RETab.CurveSelectedButton.Command = UISubDModelingCommands.CurveSelectedCommand;
            RETab.QuadWrapButton.Command = UIRevEngCommands.QuadWrapMeshCmd;
            RETab.ShrinkWrapButton.Command = UIRevEngCommands.ShrinkWrapMeshCmd;
            RETab.UpdateShrinkWrapButton.Command = UIRevEngCommands.UpdateShrinkWrapMeshCmd;
            RETab.RemoveShrinkWrapButton.Command = UISubDModelingCommands.ClearShrinkWrapCommand;
            RETab.AddMeshConstraintButton.Command = UIRevEngCommands.AddReferenceConstraintCommand;
            RETab.RemoveMeshConstraintButton.Command = UIRevEngCommands.RemoveReferenceConstraintCommand;
            RETab.SnapVerticesToRefButton.Command = UIRevEngCommands.SnapToReferenceGeometryCommand;
            RETab.CreateBoundBoxButton.Command = UIRevEngCommands.CreateBoundingBoxCommand;
            RETab.AddToMeshButton.Command = UIRevEngCommands.AddToReferenceMeshCommand;
            RETab.GlueEdgeGroupsButton.Command = UISubDModelingCommands.SubdGlueEdgeGroupsCommand;
            RETab.IsolateOpenEdgesButton.Command = UISubDModelingCommands.SubDIsolateOpenEdgesCommand;
            RETab.IsolateSelfIntersectionsButton.Command = UISubDModelingCommands.SubDIsolateSelfIntersectionsCommand;
            RETab.RelaxButton.Command = UISubDModelingCommands.RelaxSelectedCommand;
            RETab.ToolsGroup.Command = UIRevEngCommands.AdvancedToolsGroupCommand;
            RETab.SubDCheckerButton.Command = UISubDModelingCommands.SubDCheckerCommand;
            RETab.SelectionSetsButton.Command = UISubDModelingCommands.SelectionSetsCommand;
            RETab.InsertEdgesButton.Command = UISubDModelingCommands.InsertEdgesCommand;
            RETab.MergeVerticesButton.Command = UISubDModelingCommands.SubDMergeVerticesCommand;
            RETab.ExtendButton.Command = UISubDModelingCommands.SubDExtendCommand;
            RETab.ExtrudeButton.Command = UISubDModelingCommands.SubDExtrudeCommand;
            RETab.BevelButton.Command = UISubDModelingCommands.SubDBevelCommand;
            RETab.InsertLoopsButton.Command = UISubDModelingCommands.SubDInsertLoopsCommand;
            RETab.TopoCleanupButton.Command = UISubDModelingCommands.SubDTopoCleanupCommand;
            RETab.SelectCreaseEdgesButton.Command = UISubDModelingCommands.SelectCreasesCommand;
            RETab.MakeSmoothEdgeButton.Command = UISubDModelingCommands.SubDMakeSmoothEdgeCommand;
            RETab.MakeCreaseEdgeButton.Command = UISubDModelingCommands.SubDMakeCreaseEdgeCommand;
            RETab.FillLaminaLoopsButton.Command = UISubDModelingCommands.SubDFillLaminaLoopsCommand;
            RETab.SubdivideAllButton.Command = UISubDModelingCommands.SubDSubdivideAllCommand;
            RETab.SubdivideSelectedButton.Command = UISubDModelingCommands.SubDSubdivideSelectedCommand;
            RETab.CurveSelectedButton.Command = UISubDModelingCommands.CurveSelectedCommand;
            RETab.FlipSelectedFacesButton.Command = UISubDModelingCommands.FlipSelectedFacesCommand;
            RETab.FlipAllFacesButton.Command = UISubDModelingCommands.FlipAllFacesCommand;
            RETab.ConstrainToEdgeButton.Command = UISubDModelingCommands.ConstrainToEdgeCommand;
            RETab.ConstrainToVertexButton.Command = UISubDModelingCommands.ConstrainToVertexCommand;
            RETab.UnConstrainButton.Command = UISubDModelingCommands.RemoveBrepConstraintsFromSelectedCommand;
            RETab.DefineFaceGroupButton.Command = UISubDModelingCommands.FaceGroupCommand;
            RETab.ClearFaceGroupsButton.Command = UISubDModelingCommands.ClearFaceGroupsCommand;
            RETab.ClearAllFaceGroupsButton.Command = UISubDModelingCommands.ClearAllFaceGroupsCommand;

            return RETab;
        }

        public static void RefreshLicenseVisibility()
        {
            // All three conditions must hold; short-circuiting means IsProductLicensed is never
            // called when PlatformSettings is null, and a demo version is unlicensed whatever the
            // settings say.
            bool licensed = !Global.IsDemoVersion &&
                Global.PlatformSettings != null &&
                Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.Pilet);

            // The creation component is refreshed with the same flag, so all licensed UI changes
            // together.
            UIComponentCreation.RefreshLicenseVisibility(licensed);

            // Each tab is touched only once it exists; the mesh tab belongs to
            // UIComponentMeshRevEng and is driven from here as well.
            if (RETab != null)
            {
                RETab.IsVisible = licensed;
            }

            if (UIComponentMeshRevEng.MeshRETab != null)
            {
                UIComponentMeshRevEng.MeshRETab.IsVisible = licensed;
            }

            // Hiding a tab does not change the ribbon's selection, so a selected tab that was just
            // hidden is moved away from here.
            if (!licensed)
            {
                LeaveHiddenTab(RETab);
                LeaveHiddenTab(UIComponentMeshRevEng.MeshRETab);
            }
        }

        /// <summary>
        /// Does nothing when the tab is null, is not parented to a Ribbon, or is not the selected
        /// item.
        /// </summary>
        static void LeaveHiddenTab(ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonTabItem hiddenTab)
        {
            ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon ribbon = hiddenTab?.Parent as ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon;

            if (ribbon != null && ribbon.SelectedItem == hiddenTab)
            {
                // Chooses the first other visible tab in item order; for example, with items [Home
                // visible, Reverse hidden and selected], Home becomes selected.
                foreach (object item in ribbon.Items)
                {
                    ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonTabItem tab = item as ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonTabItem;

                    if (tab != null && tab != hiddenTab && tab.IsVisible)
                    {
                        ribbon.SelectedItem = tab;
                        return;
                    }
                }

                // With no other visible tab, the selection is cleared.
                ribbon.SelectedItem = null;
            }
        }


        public override void SetEditingObject(object editObject)
        {
            // Visibility is recomputed on every change of editing object, so a license change
            // takes effect at that point.
            RefreshLicenseVisibility();
            // When the tab was never created or is hidden by licensing, the ribbon and status bar
            // are left untouched.
            if (RETab == null || !RETab.IsVisible)
            {
                return;
            }

            // Only SubD objects with reference geometry switch into reverse-engineering mode; any
            // other object leaves the status bar, window status and selected tab as they were.
            if (editObject is VPGASubDObject && (editObject as VPGASubDObject).ReferenceGeometry != null)
            {
                // The status bar color is given as an RGB vector (139, 69, 19), and the window
                // status text names the mode.
                Teltazo.SolidsSharp.Core.GlobalCore.UICallback.SetStatusBarColor(new Teltazo.SolidsSharp.Core.IwVector3d(139, 69, 19));

                Teltazo.SolidsSharp.Core.GlobalCore.UICallback.SetRibbonWindowStatus("Rev. Eng. Editing");

                RETab.IsVisible = true;
                // UIComponentSubD.SDMTab is made visible alongside, so both tabs are available
                // while editing.
                UIComponentSubD.SDMTab.IsVisible = true;

                BarsRibbonFactory.SelectTab(RETab);

                return;

            }
        }

        public override void InitializeCommandBindings(CommandBindingCollection commandBindings, bool initWPFUI)
        {
            // The count taken before adding marks where the new bindings start; if 40 bindings
            // already exist, RegisterAddedBindings receives 40 and tags the entries added after it
            // as SubDReverseEngineering, assuming they are appended at the end.
            int firstBindingIndex = commandBindings.Count;
            UIRevEngCommands.InitializeCommandBindings(commandBindings);
            CommandSubsystemCatalog.RegisterAddedBindings(commandBindings, firstBindingIndex, CommandSubsystem.SubDReverseEngineering);
        }
    }
}
