/*
 * Builds and manages the ribbon tab for subdivision-surface modeling and wires its buttons to
 * commands. CreateTab creates the tab, decides from the product licenses whether seven groups of
 * tools are shown, binds each button to a static command, and keeps the tab in a static field.
 * SetEditingObject later reads that field to show, select or hide the tab as the edited object
 * changes, so it has no effect until CreateTab has run. InitializeComponent registers the command
 * bindings of both command classes and can map subdivision command types to their WPF option
 * groups.
 */
using System.Windows.Input;
using Teltazo.WPFCommon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphics;
using System.Windows.Media.Media3D;
using Teltazo.VPGASubObjectCommands;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using System.Windows.Data;

namespace Teltazo.WPFSubD
{
    /// <summary>
    /// UI component that supplies the subdivision-modeling tab, its command bindings and the map
    /// from command types to option groups, through the overrides of its base class.
    /// </summary>
    public class UIComponentSubD : AbstractUIComponent
    {
        /// <summary>
        /// Static, so every instance shares one tab; each CreateTab call replaces it, and
        /// SetEditingObject always acts on the most recently created tab.
        /// </summary>
        public static WPFTabSubDModeling SDMTab;
        public UIComponentSubD()
        {
        }
        #region Event Handlers
        /// <summary>
        /// Repaints every view after a binding on the context-menu level spinner writes its value
        /// back to the source, so the displayed subdivision level follows the new value.
        /// </summary>
        void contextMenu_subdLevelSpinner_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            Global.RepaintAllViews();
        }
        #endregion
        /// <summary>
        /// Supplies no context menu for any object: null is returned whatever is passed in.
        /// </summary>
        public override ContextMenu LoadContextMenu(object obj)
        {
            return null;
        }


        /// <summary>
        /// Creates a new tab, gates seven groups of tools by license, binds every button to its
        /// command, and returns the tab after storing it in SDMTab.
        /// </summary>
        public override Tab CreateTab()
        {
            // Replaces any tab created earlier, so a second call leaves SetEditingObject working
            // on the new tab only.
            SDMTab = new WPFTabSubDModeling();
            // The tab starts hidden; SetEditingObject makes it visible once a subdivision object
            // is being edited.
            SDMTab.Visibility = System.Windows.Visibility.Collapsed;
            // -----------------------------------------------------------------------
            // Apply Licensing to all the tab items/command groups below
            // -----------------------------------------------------------------------
            System.Windows.Visibility constraintGroupVisible = System.Windows.Visibility.Collapsed;
            // Each of the seven flags starts collapsed, so with none of the checked licenses every
            // gated group and button stays hidden.
            System.Windows.Visibility mirrorGroupVisible = System.Windows.Visibility.Collapsed;
            System.Windows.Visibility levelOfDetailGroupVisible = System.Windows.Visibility.Collapsed;
            System.Windows.Visibility boundaryGroupVisible = System.Windows.Visibility.Collapsed;
            System.Windows.Visibility alignmentGroupVisible = System.Windows.Visibility.Collapsed;
            System.Windows.Visibility twistTaperVisible = System.Windows.Visibility.Collapsed;
            System.Windows.Visibility sewVisible = System.Windows.Visibility.Collapsed;

            // An SDM, Solids or MoldTools license shows all seven gated groups.
            if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.SDM)
                || Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.Solids)
                || Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.MoldTools))
            {
                constraintGroupVisible = System.Windows.Visibility.Visible; ;
                mirrorGroupVisible = System.Windows.Visibility.Visible; ;
                boundaryGroupVisible = System.Windows.Visibility.Visible; ;
                alignmentGroupVisible = System.Windows.Visibility.Visible; ;
                twistTaperVisible = System.Windows.Visibility.Visible; ;
                levelOfDetailGroupVisible = System.Windows.Visibility.Visible; ;
                sewVisible = System.Windows.Visibility.Visible;
            }
            // A ValveModeler license on its own also shows all seven groups.
            if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.ValveModeler))
            {
                twistTaperVisible = System.Windows.Visibility.Visible; ;
                boundaryGroupVisible = System.Windows.Visibility.Visible; ;
                sewVisible = System.Windows.Visibility.Visible;

                constraintGroupVisible = System.Windows.Visibility.Visible;
                mirrorGroupVisible = System.Windows.Visibility.Visible;
                boundaryGroupVisible = System.Windows.Visibility.Visible;
                alignmentGroupVisible = System.Windows.Visibility.Visible;
                twistTaperVisible = System.Windows.Visibility.Visible;
                levelOfDetailGroupVisible = System.Windows.Visibility.Visible;
                sewVisible = System.Windows.Visibility.Visible;
            }
            // SolidsManufacturing, Manufacturing or SubD show all seven groups too. Each of the
            // three blocks sets every flag to Visible and no line sets one back, so any one of
            // these seven licenses shows everything. For example, with only ValveModeler licensed,
            // the first and third blocks are skipped and the second alone makes all seven flags
            // Visible.
            if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.SolidsManufacturing)
                || Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.Manufacturing)
                || Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.SubD))
            {

                constraintGroupVisible = System.Windows.Visibility.Visible; ;
                mirrorGroupVisible = System.Windows.Visibility.Visible; ;
                boundaryGroupVisible = System.Windows.Visibility.Visible; ;
                alignmentGroupVisible = System.Windows.Visibility.Visible; ;
                twistTaperVisible = System.Windows.Visibility.Visible; ;
                levelOfDetailGroupVisible = System.Windows.Visibility.Visible; ;
                sewVisible = System.Windows.Visibility.Visible;
            }
            // Commands are bound whether or not the licenses allow them; the visibility flags only
            // hide the buttons, they do not unbind them.
            SDMTab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
            SDMTab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;
            SDMTab.RemoveButton.Command = UISubDModelingCommands.GeomRemoveCommand;
            SDMTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
            SDMTab.EndEditingButton.Command = UISubDModelingCommands.EndEditingCommand;
            SDMTab.CenterObjectButton.Command = UISubDPrimitiveCommands.SubDCenterObjectCommand;
            // The sew group itself is bound to a command as well as its three buttons.
            SDMTab.SewGroup.Command = UISubDModelingCommands.SubDSewGroupCommand;
            SDMTab.SewButton.Command = UISubDModelingCommands.SubDSewCommand;
            SDMTab.SewSelectedButton.Command = UISubDModelingCommands.SubDSewSelectedCommand;
            SDMTab.UnSewSelectedButton.Command = UISubDModelingCommands.SubDUnSewSelectedCommand;
            // The sew flag hides the whole group and each of its buttons, so no sew button can
            // appear while the group is collapsed.
            SDMTab.SewGroup.Visibility = sewVisible;
            SDMTab.SewButton.Visibility = sewVisible;
            SDMTab.SewSelectedButton.Visibility = sewVisible;
            SDMTab.UnSewSelectedButton.Visibility = sewVisible;
            // Relax, curve, quad fill, merge, reposition, resize, insert edges and the two flip
            // buttons get no visibility here and keep whatever the tab itself gives them.
            SDMTab.RelaxSelectedButton.Command = UISubDModelingCommands.RelaxSelectedCommand;
            SDMTab.CurveSelectedButton.Command = UISubDModelingCommands.CurveSelectedCommand;
            SDMTab.QuadFillLaminaLoopsButton.Command = UISubDModelingCommands.SubDQuadFillLaminaLoopsCommand;
            SDMTab.MergeVerticesButton.Command = UISubDModelingCommands.SubDMergeVerticesCommand;
            SDMTab.RepositionObjectButton.Command = UISubDModelingCommands.RepositionObjectCommand;
            SDMTab.ResizeObjectButton.Command = UISubDModelingCommands.ResizeObjectCommand;
            SDMTab.InsertEdgesButton.Command = UISubDModelingCommands.InsertEdgesCommand;
            SDMTab.FlipSelectedFacesButton.Command = UISubDModelingCommands.FlipSelectedFacesCommand;
            SDMTab.FlipAllFacesButton.Command = UISubDModelingCommands.FlipAllFacesCommand;
            // Bend is not gated, unlike Twist and Taper just below.
            SDMTab.BendButton.Command = UISubDModelingCommands.GeomBendCommand;
            SDMTab.TwistButton.Command = UISubDModelingCommands.GeomTwistCommand;
            // The twist/taper flag gates far more than its name: thicken, normal push, extrude,
            // bevel, extend, bridge, quick slice, face hinge, subdivide, connect, smooth and
            // crease edge, topology cleanup, chamfer and corner buttons all follow it.
            SDMTab.TwistButton.Visibility = twistTaperVisible;
            SDMTab.TaperButton.Command = UISubDModelingCommands.GeomTaperCommand;
            SDMTab.TaperButton.Visibility = twistTaperVisible;
            SDMTab.ThickenButton.Command = UISubDModelingCommands.SubDThickenCommand;
            SDMTab.ThickenButton.Visibility = twistTaperVisible;
            SDMTab.NormalPushButton.Command = UISubDModelingCommands.SubDNormalPushCommand;
            SDMTab.NormalPushButton.Visibility = twistTaperVisible;
            SDMTab.ExtrudeButton.Command = UISubDModelingCommands.SubDExtrudeCommand;
            SDMTab.ExtrudeButton.Visibility = twistTaperVisible;
            SDMTab.BevelButton.Command = UISubDModelingCommands.SubDBevelCommand;
            SDMTab.BevelButton.Visibility = twistTaperVisible;
            SDMTab.ExtendButton.Command = UISubDModelingCommands.SubDExtendCommand;
            SDMTab.ExtendButton.Visibility = twistTaperVisible;
            SDMTab.BridgeButton.Command = UISubDModelingCommands.SubDBridgeCommand;
            SDMTab.BridgeButton.Visibility = twistTaperVisible;
            SDMTab.QuickSliceButton.Command = UISubDModelingCommands.QuickSliceCommand;
            SDMTab.QuickSliceButton.Visibility = twistTaperVisible;
            SDMTab.FaceHingeButton.Command = UISubDModelingCommands.FaceHingeCommand;
            SDMTab.FaceHingeButton.Visibility = twistTaperVisible;
            SDMTab.SubdivideSelectedButton.Command = UISubDModelingCommands.SubDSubdivideSelectedCommand;
            SDMTab.SubdivideSelectedButton.Visibility = twistTaperVisible;
            SDMTab.SubdivideAllButton.Command = UISubDModelingCommands.SubDSubdivideAllCommand;
            SDMTab.SubdivideAllButton.Visibility = twistTaperVisible;
            SDMTab.ConnectButton.Command = UISubDModelingCommands.SubDInsertLoopsCommand;
            SDMTab.ConnectButton.Visibility = twistTaperVisible;
            SDMTab.MakeSmoothEdgeButton.Command = UISubDModelingCommands.SubDMakeSmoothEdgeCommand;
            SDMTab.MakeSmoothEdgeButton.Visibility = twistTaperVisible;
            SDMTab.MakeCreaseEdgeButton.Command = UISubDModelingCommands.SubDMakeCreaseEdgeCommand;
            SDMTab.MakeCreaseEdgeButton.Visibility = twistTaperVisible;
            SDMTab.TopoCleanupButton.Command = UISubDModelingCommands.SubDTopoCleanupCommand;
            SDMTab.TopoCleanupButton.Visibility = twistTaperVisible;
            SDMTab.EdgeChamferButton.Command = UISubDModelingCommands.SubDEdgeChamferCommand;
            SDMTab.EdgeChamferButton.Visibility = twistTaperVisible;
            SDMTab.MakeEdgeCornerButton.Command = UISubDModelingCommands.SubDMakeEdgeCornerCommand;
            SDMTab.MakeEdgeCornerButton.Visibility = twistTaperVisible;
            // Smooth gets a command but no visibility, so it does not follow any license flag.
            SDMTab.SmoothButton.Command = UISubDModelingCommands.SubDSmoothCommand;
            // The boundary flag controls the face-group definition and clearing buttons along with
            // their group.
            SDMTab.BoundaryGroup.Visibility = boundaryGroupVisible;
            SDMTab.DefineFaceGroupButton.Command = UISubDModelingCommands.FaceGroupCommand;
            SDMTab.DefineFaceGroupButton.Visibility = boundaryGroupVisible;
            SDMTab.ClearFaceGroupsButton.Command = UISubDModelingCommands.ClearFaceGroupsCommand;
            SDMTab.ClearFaceGroupsButton.Visibility = boundaryGroupVisible;
            SDMTab.ClearAllFaceGroupsButton.Command = UISubDModelingCommands.ClearAllFaceGroupsCommand;
            SDMTab.ClearAllFaceGroupsButton.Visibility = boundaryGroupVisible;
            // The alignment group has its own command, and the planar, axis, linear, parallel,
            // perpendicular, coplanar, equal-length and angle alignment buttons follow the same
            // flag.
            SDMTab.AlignmentGroup.Command = UISubDModelingCommands.SubDAlignGroupCommand;
            SDMTab.AlignmentGroup.Visibility = alignmentGroupVisible;
            SDMTab.MakeXPlanarButton.Command = UISubDModelingCommands.SubDMakeXPlanarCommand;
            SDMTab.MakeXPlanarButton.Visibility = alignmentGroupVisible;
            SDMTab.MakeYPlanarButton.Command = UISubDModelingCommands.SubDMakeYPlanarCommand;
            SDMTab.MakeYPlanarButton.Visibility = alignmentGroupVisible;
            SDMTab.MakeZPlanarButton.Command = UISubDModelingCommands.SubDMakeZPlanarCommand;
            SDMTab.MakeZPlanarButton.Visibility = alignmentGroupVisible;
            SDMTab.MakeXAxisAlignButton.Command = UISubDModelingCommands.SubDMakeXAxisAlignCommand;
            SDMTab.MakeXAxisAlignButton.Visibility = alignmentGroupVisible;
            SDMTab.MakeYAxisAlignButton.Command = UISubDModelingCommands.SubDMakeYAxisAlignCommand;
            SDMTab.MakeYAxisAlignButton.Visibility = alignmentGroupVisible;
            SDMTab.MakeZAxisAlignButton.Command = UISubDModelingCommands.SubDMakeZAxisAlignCommand;
            SDMTab.MakeZAxisAlignButton.Visibility = alignmentGroupVisible;
            SDMTab.MakeLinearAlignButton.Command = UISubDModelingCommands.SubDMakeLinearAlignCommand;
            SDMTab.MakeLinearAlignButton.Visibility = alignmentGroupVisible;
            SDMTab.MakeParallelAlignButton.Command = UISubDModelingCommands.SubDMakeParallelAlignCommand;
            SDMTab.MakeParallelAlignButton.Visibility = alignmentGroupVisible;
            SDMTab.MakePerpendicularAlignButton.Command = UISubDModelingCommands.SubDMakePerpendicularAlignCommand;
            SDMTab.MakePerpendicularAlignButton.Visibility = alignmentGroupVisible;
            SDMTab.MakeCoPlanarAlignButton.Command = UISubDModelingCommands.SubDMakeCoPlanarAlignCommand;
            SDMTab.MakeCoPlanarAlignButton.Visibility = alignmentGroupVisible;
            SDMTab.MakeEqualLengthAlignButton.Command = UISubDModelingCommands.SubDMakeEqualLengthAlignCommand;
            SDMTab.MakeEqualLengthAlignButton.Visibility = alignmentGroupVisible;
            SDMTab.SetAngleAlignButton.Command = UISubDModelingCommands.SubDSetAngleAlignCommand;
            SDMTab.SetAngleAlignButton.Visibility = alignmentGroupVisible;
            // The mirror flag covers creating, displaying, editing, unifying and removing
            // symmetry, and moving vertices on or off the symmetry plane.
            SDMTab.MirrorGroup.Command = UISubDModelingCommands.SubDCreateSymmetryGroupCommand;
            SDMTab.MirrorGroup.Visibility = mirrorGroupVisible;
            SDMTab.SymmetryButton.Command = UISubDModelingCommands.SubDCreateSymmetryCommand;
            SDMTab.SymmetryButton.Visibility = mirrorGroupVisible;
            SDMTab.RotationalSymmetryButton.Command = UISubDModelingCommands.SubDCreateRotationalSymmetryCommand;
            SDMTab.RotationalSymmetryButton.Visibility = mirrorGroupVisible;
            SDMTab.ToggleSymmetryDisplayButton.Command = UISubDModelingCommands.ToggleSymmetryDisplayCommand;
            SDMTab.ToggleSymmetryDisplayButton.Visibility = mirrorGroupVisible;
            SDMTab.EditSymmetryPlaneButton.Command = UISubDModelingCommands.EditSymmetryPlaneCommand;
            SDMTab.EditSymmetryPlaneButton.Visibility = mirrorGroupVisible;
            SDMTab.UnifySymmetryButton.Command = UISubDModelingCommands.UnifySymmetryCommand;
            SDMTab.UnifySymmetryButton.Visibility = mirrorGroupVisible;
            SDMTab.RemoveSymmetryButton.Command = UISubDModelingCommands.RemoveSymmetryCommand;
            SDMTab.RemoveSymmetryButton.Visibility = mirrorGroupVisible;
            SDMTab.OnToSymmetryButton.Command = UISubDModelingCommands.SubDOnToSymmetryPlaneCommand;
            SDMTab.OnToSymmetryButton.Visibility = mirrorGroupVisible;
            SDMTab.OffSymmetryButton.Command = UISubDModelingCommands.SubDOffSymmetryPlaneCommand;
            SDMTab.OffSymmetryButton.Visibility = mirrorGroupVisible;
            // The constraint flag covers the reference B-rep and surface buttons,
            // constrain-to-face, edge and vertex, tangency override and offset.
            SDMTab.ConstraintGroup.Visibility = constraintGroupVisible;
            SDMTab.AddBrepReferenceButton.Command = UISubDModelingCommands.SubDAddBrepAsReferenceCommand;
            SDMTab.AddBrepReferenceButton.Visibility = constraintGroupVisible;
            SDMTab.AddSurfaceReferenceButton.Command = UISubDModelingCommands.SubDAddSurfaceAsReferenceCommand;
            SDMTab.AddSurfaceReferenceButton.Visibility = constraintGroupVisible;
            SDMTab.UpdateReferenceSurfacesButton.Command = UISubDModelingCommands.SubDUpdateSurfaceConstraintCommand;
            // This button stays collapsed under every license, although its command is still
            // bound.
            SDMTab.UpdateReferenceSurfacesButton.Visibility = System.Windows.Visibility.Collapsed;
            SDMTab.ClearBrepReferencesButton.Command = UISubDModelingCommands.SubDClearReferenceSurfacesCommand;
            SDMTab.ClearBrepReferencesButton.Visibility = constraintGroupVisible;
            SDMTab.ToggleBrepReferenceVisibilityButton.Command = UISubDModelingCommands.SubDToggleBrepReferenceVisibilityCommand;
            SDMTab.ToggleBrepReferenceVisibilityButton.Visibility = constraintGroupVisible;
            SDMTab.ConstrainToFaceButton.Command = UISubDModelingCommands.ConstrainToFaceCommand;
            SDMTab.ConstrainToFaceButton.Visibility = constraintGroupVisible;
            SDMTab.ConstrainToEdgeButton.Command = UISubDModelingCommands.ConstrainToEdgeCommand;
            SDMTab.ConstrainToEdgeButton.Visibility = constraintGroupVisible;
            SDMTab.ConstrainToVertexButton.Command = UISubDModelingCommands.ConstrainToVertexCommand;
            SDMTab.ConstrainToVertexButton.Visibility = constraintGroupVisible;
            SDMTab.RemoveBrepReferencesButton.Command = UISubDModelingCommands.RemoveBrepConstraintsFromSelectedCommand;
            SDMTab.RemoveBrepReferencesButton.Visibility = constraintGroupVisible;
            SDMTab.OverrideTangencyButton.Command = UISubDModelingCommands.SubDOverrideTangencyCommand;
            SDMTab.OverrideTangencyButton.Visibility = constraintGroupVisible;
            SDMTab.ConstraintOffsetButton.Command = UISubDModelingCommands.SubDConstraintOffsetCommand;
            SDMTab.ConstraintOffsetButton.Visibility = constraintGroupVisible;
            // The level-of-detail group and all nine of its buttons follow one flag, including the
            // fixed levels Off through Four.
            SDMTab.LevelOfDetailGroup.Command = UISubDModelingCommands.LevelOfDetailGroupCommand;
            SDMTab.LevelOfDetailGroup.Visibility = levelOfDetailGroupVisible;
            SDMTab.LevelOfDetailSubdivideToCurrentLevelButton.Command = UISubDModelingCommands.LevelOfDetailSubdivideToCurrentLevelCommand;
            SDMTab.LevelOfDetailSubdivideToCurrentLevelButton.Visibility = levelOfDetailGroupVisible;
            SDMTab.LevelOfDetailRemoveFromSelectedButton.Command = UISubDModelingCommands.LevelOfDetailRemoveFromSelectedCommand;
            SDMTab.LevelOfDetailRemoveFromSelectedButton.Visibility = levelOfDetailGroupVisible;
            SDMTab.LevelOfDetailClearCurrentLevelButton.Command = UISubDModelingCommands.LevelOfDetailClearCurrentLevelCommand;
            SDMTab.LevelOfDetailClearCurrentLevelButton.Visibility = levelOfDetailGroupVisible;
            SDMTab.LevelOfDetailRemoveAllButton.Command = UISubDModelingCommands.LevelOfDetailRemoveAllCommand;
            SDMTab.LevelOfDetailRemoveAllButton.Visibility = levelOfDetailGroupVisible;
            SDMTab.LevelOfDetailOffButton.Command = UISubDModelingCommands.LevelOfDetailOffCommand;
            SDMTab.LevelOfDetailOffButton.Visibility = levelOfDetailGroupVisible;
            SDMTab.LevelOfDetailOneButton.Command = UISubDModelingCommands.LevelOfDetailOneCommand;
            SDMTab.LevelOfDetailOneButton.Visibility = levelOfDetailGroupVisible;
            SDMTab.LevelOfDetailTwoButton.Command = UISubDModelingCommands.LevelOfDetailTwoCommand;
            SDMTab.LevelOfDetailTwoButton.Visibility = levelOfDetailGroupVisible;
            SDMTab.LevelOfDetailThreeButton.Command = UISubDModelingCommands.LevelOfDetailThreeCommand;
            SDMTab.LevelOfDetailThreeButton.Visibility = levelOfDetailGroupVisible;
            SDMTab.LevelOfDetailFourButton.Command = UISubDModelingCommands.LevelOfDetailFourCommand;
            SDMTab.LevelOfDetailFourButton.Visibility = levelOfDetailGroupVisible;
            // Shader display buttons and the editor, triad, selection-set, history and checker
            // buttons get commands only and are never hidden by licensing here.
            SDMTab.ZebraButton.Command = UISubDModelingCommands.ShaderDisplaySubDZebraCmd;
            SDMTab.CurvatureButton.Command = UISubDModelingCommands.ShaderDisplaySubDCurvatureCmd;
            SDMTab.DefaultButton.Command = UISubDModelingCommands.ShaderDisplaySubDDefaultCmd;
            SDMTab.PhongButton.Command = UISubDModelingCommands.ShaderDisplayPhongCmd;
            SDMTab.HDRIButton.Command = UISubDModelingCommands.ShaderDisplayHDRICmd;
            SDMTab.HDRISettingsButton.Command = UISubDModelingCommands.HDRISettingsCommand;
            SDMTab.ExtractButton.Command = UISubDModelingCommands.GeomDetachCommand;
            SDMTab.VertexEditorButton.Command = UISubDModelingCommands.VertexEditorCommand;
            SDMTab.AdvancedTriadButton.Command = UISubDModelingCommands.AdvancedTriadCommand;
            SDMTab.SelectionSetsButton.Command = UISubDModelingCommands.SelectionSetsCommand;
            SDMTab.SubDHistoryButton.Command = UISubDModelingCommands.SubDHistoryCommand;
            SDMTab.SubDCheckerButton.Command = UISubDModelingCommands.SubDCheckerCommand;
            // The returned tab is the same instance now held in SDMTab.
            return SDMTab;
        }

        /// <summary>
        /// Shows, selects or hides the tab according to the object being edited; when CreateTab has
        /// not run, SDMTab is null and nothing changes.
        /// </summary>
        public override void SetEditingObject(object editObject)
        {
            if (editObject is VPGASubDObject)
            {
                // A subdivision object with no reference geometry shows the tab and also makes it
                // the selected ribbon tab.
                if ((editObject as VPGASubDObject).ReferenceGeometry == null)
                {
                    if (SDMTab != null)
                    {
                        SDMTab.Visibility = System.Windows.Visibility.Visible;
                        // The selection happens only when the tab's parent is a ribbon; under any
                        // other parent, or with no parent, the tab is only made visible.
                        ActiproSoftware.Windows.Controls.Ribbon.Ribbon ribbon = SDMTab.Parent as ActiproSoftware.Windows.Controls.Ribbon.Ribbon;
                        if (ribbon != null)
                            ribbon.SelectedTab = SDMTab;
                    }
                }
                else
                {
                    // A subdivision object that has reference geometry shows the tab but leaves
                    // the current ribbon selection alone.
                    if (SDMTab != null)
                        SDMTab.Visibility = System.Windows.Visibility.Visible;                    
                }
            }
            else
            {
                // Any other object, including null (which fails the type test), hides the tab.
                if (SDMTab != null)
                    SDMTab.Visibility = System.Windows.Visibility.Collapsed;                
            }
        }

        /// <summary>
        /// Registers the command bindings of the modeling and primitive command classes on every
        /// call. Only when initWPFUI is true does it create one option group per tool and map each
        /// command type to it; with false, no command type gets a group. The vertex-extrude and
        /// edge-extrude commands share a single group instance, so both commands use that one
        /// group, while every other command type gets its own.
        /// </summary>
        public override void InitializeComponent(CommandBindingCollection commandBindings, bool initWPFUI) {
            UISubDModelingCommands.InitializeComponent(commandBindings);
            UISubDPrimitiveCommands.InitializeComponent(commandBindings);

            if (initWPFUI)
            {
                WpfGroup selectCreasesGroup = new WpfSelectCreasesGroup();
                WpfGroup extrudeGroup = new WpfExtrudeGroup();
                WpfGroup edgeExtrudeGroup = new WpfEdgeExtrudeGroup();
                WpfGroup chamferEdgesGroup = new WpfChamferEdgesGroup();
                WpfGroup bevelGroup = new WpfBevelGroup();
                WpfGroup insetGroup = new WpfInsetGroup();
                WpfGroup bridgeGroup = new WpfBridgeGroup();
                WpfGroup extendGroup = new WpfExtendGroup();
                WpfGroup insertegesGroup = new WpfInsertEdgesGroup();
                WpfGroup faceHingeGroup = new WpfFaceHingeGroup();
                WpfGroup extrudeAndThickenGroup = new WpfThickenGroup();
                WpfGroup normalPushGroup = new WpfNormalPushGroup();
                WpfGroup insertLoopsGroup = new WpfInsertLoopsGroup();
                WpfGroup bendGroup = new WpfBendGroup();
                WpfGroup twistGroup = new WpfTwistGroup();
                WpfGroup taperGroup = new WpfTaperGroup();
                WpfGroup symmetryGroup = new WpfSymmetryGroup();
                WpfGroup editSymmetryPlaneGroup = new WpfEditSymmetryPlaneGroup();
                WpfGroup circleConstraintGroup = new WpfEditCircleConstraintGroup();
                WpfGroup coneConstraintGroup = new WpfEditConeConstraintGroup();
                WpfGroup tangencyGroup = new WpfTangencyOverrideGroup();
                WpfGroup smoothGroup = new WpfSmoothCommandGroup();
                WpfGroup sewGroup = new WpfSewGroup();
                WpfGroup relaxGroup = new WpfRelaxGroup();
                CommandTypeToWpfGroupMap.Add(typeof(SelectCreasesCmd), selectCreasesGroup);
                CommandTypeToWpfGroupMap.Add(typeof(FaceExtrudeCmd), extrudeGroup);
                CommandTypeToWpfGroupMap.Add(typeof(VertexExtrudeCmd), edgeExtrudeGroup);
                CommandTypeToWpfGroupMap.Add(typeof(EdgeExtrudeCmd), edgeExtrudeGroup);
                CommandTypeToWpfGroupMap.Add(typeof(EdgeChamferCmd), chamferEdgesGroup);
                CommandTypeToWpfGroupMap.Add(typeof(FaceBevelCmd), bevelGroup);
                CommandTypeToWpfGroupMap.Add(typeof(FaceInsetCmd), insetGroup);
                CommandTypeToWpfGroupMap.Add(typeof(TopoBridgeCmd), bridgeGroup);
                CommandTypeToWpfGroupMap.Add(typeof(TopoExtendCmd), extendGroup);
                CommandTypeToWpfGroupMap.Add(typeof(CreatePolyEdgeCmd), insertegesGroup);
                CommandTypeToWpfGroupMap.Add(typeof(FaceHingeCmd), faceHingeGroup);
                CommandTypeToWpfGroupMap.Add(typeof(NormalPushCmd), normalPushGroup);
                CommandTypeToWpfGroupMap.Add(typeof(FaceThickenCmd), extrudeAndThickenGroup);
                CommandTypeToWpfGroupMap.Add(typeof(InsertLoopsCmd), insertLoopsGroup);
                CommandTypeToWpfGroupMap.Add(typeof(BendSelectedCmd), bendGroup);
                CommandTypeToWpfGroupMap.Add(typeof(TwistSelectedCmd), twistGroup);
                CommandTypeToWpfGroupMap.Add(typeof(TaperSelectedCmd), taperGroup); 
                CommandTypeToWpfGroupMap.Add(typeof(TopoSymmetryCmd), symmetryGroup);
                CommandTypeToWpfGroupMap.Add(typeof(EditSymmetryPlaneCmd), editSymmetryPlaneGroup);
                CommandTypeToWpfGroupMap.Add(typeof(EditCircleConstraintCommand), circleConstraintGroup);
                CommandTypeToWpfGroupMap.Add(typeof(EditConeConstraintCmd), coneConstraintGroup);
                CommandTypeToWpfGroupMap.Add(typeof(OverrideConstraintCmd), tangencyGroup);
                CommandTypeToWpfGroupMap.Add(typeof(CurveFacesCmd), smoothGroup);
                CommandTypeToWpfGroupMap.Add(typeof(TopoSewSelectedCmd), sewGroup);
                CommandTypeToWpfGroupMap.Add(typeof(TopoRelaxCmd), relaxGroup);
            }
        }
    }
}
