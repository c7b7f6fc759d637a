/*
 * Adds reverse-engineering tools to the host by registering their command modes and providing the
 * matching WPF ribbon tab, context menu and option groups. ComponentRevEng registers the command
 * modes and owns one UIComponentRevEng, which handles the UI side. CreateTab builds the tab and
 * stores it in the static RETab. SetEditingObject reads RETab later to reveal and select the tab,
 * so it does nothing until CreateTab has run. InitializeComponent sets up the command bindings and
 * maps four command types to the WPF groups that hold their options.
 */
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;
using Teltazo.CoreSubD;
using Teltazo.CoreSubD.SubDCommandModes;
using Teltazo.CoreMesh;
using ActiproSoftware.Windows.Controls.Ribbon;
using Teltazo.WPFSubD;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;

namespace Teltazo.WPFRevEng
{
    /// <summary>
    /// Top-level component; its constructor adds exactly one UI component, which supplies the tab
    /// and menus below.
    /// </summary>
    public class ComponentRevEng : AbstractComponent
    {
        public ComponentRevEng()
        {
            UIComponents.Add(new UIComponentRevEng());
        }

        /// <summary>
        /// Registers eleven command modes, a new instance of each on every call.
        /// </summary>
        public override void CreateCommandModes()
        {
            base.RegisterCommandMode(
                new VPGARefineToMeshCmdMode());
            base.RegisterCommandMode(
                new VPGACreatePolyEdgesCmdMode());
            base.RegisterCommandMode(
                new VPGAPaintPolyFacesCmdMode());
            base.RegisterCommandMode(
                new VPGAWrapAroundCmdMode());
            base.RegisterCommandMode(
                new VPGAFaceGridCmdMode());
            base.RegisterCommandMode(
                new VPGASubDSmoothCmdMode());
            base.RegisterCommandMode(
                new QuadWrapMeshCmdMode());
            base.RegisterCommandMode(
                new VPGAAcceptShrinkWrapCmdMode());
            base.RegisterCommandMode(
                new MeshOffsetCmdMode());
            base.RegisterCommandMode(
                new MeshReTriangulateCmdMode());
            base.RegisterCommandMode(
                new MeshSmoothCmdMode());
        }
    }

    /// <summary>
    /// UI side of the component: context menu, ribbon tab, tab visibility and per-command option
    /// groups.
    /// </summary>
    public class UIComponentRevEng : AbstractUIComponent
    {
        /// <summary>
        /// Static, so it is shared by every instance. It stays null until CreateTab runs and is
        /// replaced by a new tab each time CreateTab is called.
        /// </summary>
        public static WPFTabReverseEngineering RETab;
        
        public UIComponentRevEng() : base() {}

        /// <summary>
        /// Redraws all views whenever a bound value is pushed back to its source.
        /// </summary>
        void contextMenu_subdLevelSpinner_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Returns null for anything that is not a VPGASubDObject. For a subdivision object it
        /// picks one of three customizable menu contexts and appends an End Editing entry.
        /// </summary>
        public override ContextMenu LoadContextMenu(object obj)
        {
            if (!(obj is VPGASubDObject))
                return null;

            VPGASubDObject subD = (VPGASubDObject)obj;
            CustomizationUIContextType uiContext = CustomizationUIContextType.SubDMeshContextMenu;
            // Reference geometry upgrades the default mesh menu to the reference-geometry variant.
            if (subD.ReferenceGeometry != null)
            {
                uiContext = CustomizationUIContextType.SubDMeshContextMenu_WithRefGeom;
            }

            // Checked second, so it overrides the previous choice. An object that has reference
            // geometry and is also an edit of the reference mesh gets WithRefEditGeom, not
            // WithRefGeom.
            if (subD.IsEditOfReferenceMesh)
            {
                uiContext = CustomizationUIContextType.SubDMeshContextMenu_WithRefEditGeom;
            }

            ContextMenu customizableContext =
                LoadSpecificContextMenu(uiContext, true);
            // The separator and the End Editing button are added after the customizable items, so
            // they always come last in the menu.
            Separator cmdSep1 = new Separator();
            customizableContext.Items.Add(cmdSep1);

            // Collapsed variant size makes the button fit as a plain menu item.
            Button endEditingButton = MakeButton(
                UISubDModelingCommands.EndEditingCommand,
                ActiproSoftware.Windows.Controls.Ribbon.Controls.VariantSize.Collapsed
                );
            customizableContext.Items.Add(endEditingButton);

            return customizableContext;
        }

        /// <summary>
        /// Builds a new tab, wires every button to its routed command and returns the tab to the
        /// host.
        /// </summary>
        public override Tab CreateTab()
        {
            RETab = new WPFTabReverseEngineering();
            // Hidden at first. SetEditingObject makes it visible once a subdivision object with
            // reference geometry is edited.
            RETab.Visibility = System.Windows.Visibility.Collapsed;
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
            RETab.BridgeButton.Command = UISubDModelingCommands.SubDBridgeCommand;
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

            // With the Retopo standalone license, five tools are hidden and the three face-group
            // buttons are wired up. Those three buttons get their commands only in this branch.
            if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.Retopo))
            {
                RETab.RefineToMeshButton.Visibility = System.Windows.Visibility.Collapsed;
                RETab.CreateBoundBoxButton.Visibility = System.Windows.Visibility.Collapsed;
                RETab.AlignmentGroup.Visibility = System.Windows.Visibility.Collapsed;
                RETab.MakeEdgeCornerButton.Visibility = System.Windows.Visibility.Collapsed;
                RETab.CurveSelectedButton.Visibility = System.Windows.Visibility.Collapsed;
                RETab.DefineFaceGroupButton.Command = UISubDModelingCommands.FaceGroupCommand;
                RETab.ClearFaceGroupsButton.Command = UISubDModelingCommands.ClearFaceGroupsCommand;
                RETab.ClearAllFaceGroupsButton.Command = UISubDModelingCommands.ClearAllFaceGroupsCommand;
            }

            // The same instance stays in RETab, so SetEditingObject can reach it later.
            return RETab;
        }

        /// <summary>
        /// Only ever shows tabs and never hides them, so the reverse-engineering tab stays visible
        /// after editing moves to another object.
        /// </summary>
        public override void SetEditingObject(object editObject)
        {
			if (RETab == null)
				return;

			// The type test comes first, so the cast and the ReferenceGeometry read only run for
			// subdivision objects. Objects of other types, or without reference geometry, leave
			// visibility unchanged.
			if (editObject is VPGASubDObject && ((VPGASubDObject)editObject).ReferenceGeometry != null)
			{
				RETab.Visibility = System.Windows.Visibility.Visible;
				// The subdivision modeling tab is shown alongside it, since the
				// reverse-engineering tab also uses many of the same subdivision commands.
				UIComponentSubD.SDMTab.Visibility = System.Windows.Visibility.Visible;
				// The as cast yields null when the tab's direct parent is not a Ribbon, and then
				// tab selection is skipped.
				Ribbon ribbon = RETab.Parent as Ribbon;
				if (ribbon != null)
					ribbon.SelectedTab = RETab;
			}
		}

		/// <summary>
		/// Command bindings are registered even when initWPFUI is false. The early return only
		/// skips creating the option groups, so commands still work without the WPF panels. When
		/// the groups are created, each of the four command types gets its own group instance in
		/// CommandTypeToWpfGroupMap.
		/// </summary>
		public override void InitializeComponent(CommandBindingCollection commandBindings, bool initWPFUI)
        {
            UIRevEngCommands.InitializeComponent(commandBindings);
			if (!initWPFUI)
				return;

			WpfGroup WrapAroundGrp = new WpfWrapAroundGroup();
            WpfGroup faceSmoothGrp = new WpfSmoothGroup();
            WpfGroup shrinkWrapGrp = new WpfShrinkWrapGroup();
            WpfGroup refineToMeshGrp = new WpfRefineToMeshGroup();
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.WrapAroundCmd), WrapAroundGrp);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.FaceSmoothCmd), faceSmoothGrp);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.ShrinkWrapCmd), shrinkWrapGrp);
            CommandTypeToWpfGroupMap.Add(typeof(Teltazo.VPGASubObjectCommands.RefineToMeshCmd), refineToMeshGrp);
        }
    }
}
