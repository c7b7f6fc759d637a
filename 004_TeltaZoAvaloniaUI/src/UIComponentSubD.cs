/*
 * Builds the Sub-D modeling ribbon tab and registers the Sub-D command bindings for the Avalonia
 * UI. CreateTab constructs the tab hidden, wires its buttons and groups to static commands, and
 * stores it in the static SDMTab field. SetEditingObject later reads that field to show, select or
 * hide the tab and sets the status bar according to the object being edited.
 * InitializeCommandBindings adds the Sub-D modeling and Sub-D primitive bindings to the shared
 * collection and tags each batch with its subsystems. Only when its UI flag is set does it also
 * map two constraint command types to their editing groups. CreateTab must run before
 * SetEditingObject can show the tab; until then only the status bar changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.CommandModes;
using Teltazo;
using System.Windows;
using System.Windows.Input;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Supplies the Sub-D tab, its status handling and its command registrations through the
/// AbstractUIComponent overrides.
/// </summary>
public class UIComponentSubD : AbstractUIComponent
{
    /// <summary>
    /// Static, so every instance shares the one tab. Each CreateTab call replaces it, and
    /// SetEditingObject acts on whichever tab was created last. It stays null until CreateTab runs,
    /// which is why SetEditingObject checks it before every use.
    /// </summary>
    public static WPFTabSubDModeling SDMTab;

    public UIComponentSubD()
    {
    }

    void InitButton(BarButton button, UiCommand command, VariantSize varSize)
    {
        button.IsEnabled = true;
        button.VariantSize = varSize;
        ToolTip.SetTip(button, command.ScreenTipDescription);
        button.ScreenTipHeader = command.ScreenTipHeader;
        button.ScreenTipFooter = command.ScreenTipFooter;

        if (varSize == VariantSize.Small)
        {
            button.Label = "";
        }
    }

    private void contextMenu_subdLevelSpinner_SourceUpdated(object sender, EventArgs e)
    {
        Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
    }

    /// <summary>
    /// Returns null for every object, whatever its type, so callers get no flyout from this
    /// component.
    /// </summary>
    public override BarMenuFlyout LoadContextMenu(object obj)
    {
        return null;
    }

    /// <summary>
    /// Constructs a new tab on each call, stores it in SDMTab and returns the same instance.
    /// Buttons only receive commands here. Enabling and execution are left to the commands
    /// themselves.
    /// </summary>
    public override RibbonTabItem CreateTab()
    {
        SDMTab = new WPFTabSubDModeling();
        // The tab starts hidden. SetEditingObject makes it visible only when a Sub-D object is
        // being edited.
        SDMTab.IsVisible = false;

        // These locals gate the visibility of whole feature groups together with their buttons.
        // All are true here, so every gated control ends up visible. Setting one to false hides
        // that group and each button that reads the flag. EnableCurrentTools covers the per-tool
        // buttons from Twist through MakeEdgeCorner, but not Bend, CurveDeform or Smooth.
        bool EnableConstraintMenu = true;
        bool EnableMirrorMenu = true;
        bool EnableLevelMenu = true;
        bool EnableBoundaryMenu = true;
        bool EnableAlignMenu = true;
        bool EnableCurrentTools = true;
        bool EnableSewing = true;

        // These general buttons get commands but no visibility assignment, so they keep whatever
        // visibility the tab defines for them.
        SDMTab.UndoButton.Command = UISubDModelingCommands.GeomUndoCommand;
        SDMTab.RedoButton.Command = UISubDModelingCommands.GeomRedoCommand;
        SDMTab.RemoveButton.Command = UISubDModelingCommands.GeomRemoveCommand;
        SDMTab.DeleteButton.Command = UISubDModelingCommands.GeomDeleteCommand;
        SDMTab.EndEditingButton.Command = UISubDModelingCommands.EndEditingCommand;
        // CenterObject is the one button on this tab bound to the primitive command set rather
        // than the modeling set.
        SDMTab.CenterObjectButton.Command = UISubDPrimitiveCommands.SubDCenterObjectCommand;

        // The sew group carries a command of its own in addition to its three buttons.
        // EnableSewing hides or shows the group and the buttons as one unit.
        SDMTab.SewGroup.Command = UISubDModelingCommands.SubDSewGroupCommand;
        SDMTab.SewButton.Command = UISubDModelingCommands.SubDSewCommand;
        SDMTab.SewSelectedButton.Command = UISubDModelingCommands.SubDSewSelectedCommand;
        SDMTab.UnSewSelectedButton.Command = UISubDModelingCommands.SubDUnSewSelectedCommand;

        SDMTab.SewGroup.IsVisible = EnableSewing;
        SDMTab.SewButton.IsVisible = EnableSewing;
        SDMTab.SewSelectedButton.IsVisible = EnableSewing;
        SDMTab.UnSewSelectedButton.IsVisible = EnableSewing;

        // The cleanup and transform buttons from Relax to FlipAllFaces are bound without a
        // visibility flag.
        SDMTab.RelaxSelectedButton.Command = UISubDModelingCommands.RelaxSelectedCommand;
        SDMTab.CurveSelectedButton.Command = UISubDModelingCommands.CurveSelectedCommand;
        SDMTab.QuadFillLaminaLoopsButton.Command = UISubDModelingCommands.SubDQuadFillLaminaLoopsCommand;
        SDMTab.TopoCleanupButton.Command = UISubDModelingCommands.SubDTopoCleanupCommand;
        SDMTab.MergeVerticesButton.Command = UISubDModelingCommands.SubDMergeVerticesCommand;
        SDMTab.RepositionObjectButton.Command = UISubDModelingCommands.RepositionObjectCommand;
        SDMTab.ResizeObjectButton.Command = UISubDModelingCommands.ResizeObjectCommand;
        SDMTab.InsertEdgesButton.Command = UISubDModelingCommands.InsertEdgesCommand;
        SDMTab.FlipSelectedFacesButton.Command = UISubDModelingCommands.FlipSelectedFacesCommand;
        SDMTab.RemoveCoplanarSelectedFacesButton.Command = UISubDModelingCommands.RemoveCoplanarSelectedFacesCommand;
        SDMTab.FlipAllFacesButton.Command = UISubDModelingCommands.FlipAllFacesCommand;

        // Bend and CurveDeform are wired without EnableCurrentTools, so they stay visible even if
        // that flag is turned off.
        SDMTab.BendButton.Command = UISubDModelingCommands.GeomBendCommand;
        SDMTab.CurveDeformButton.Command = UISubDModelingCommands.CurveDeformCommand;
        SDMTab.TwistButton.Command = UISubDModelingCommands.GeomTwistCommand;
        SDMTab.TwistButton.IsVisible = EnableCurrentTools;

        SDMTab.TaperButton.Command = UISubDModelingCommands.GeomTaperCommand;
        SDMTab.TaperButton.IsVisible = EnableCurrentTools;

        SDMTab.ThickenButton.Command = UISubDModelingCommands.SubDThickenCommand;
        SDMTab.ThickenButton.IsVisible = EnableCurrentTools;

        SDMTab.NormalPushButton.Command = UISubDModelingCommands.SubDNormalPushCommand;
        SDMTab.NormalPushButton.IsVisible = EnableCurrentTools;

        SDMTab.ExtrudeButton.Command = UISubDModelingCommands.SubDExtrudeCommand;
        SDMTab.ExtrudeButton.IsVisible = EnableCurrentTools;


        SDMTab.BevelButton.Command = UISubDModelingCommands.SubDBevelCommand;
        SDMTab.BevelButton.IsVisible = EnableCurrentTools;

        SDMTab.ExtendButton.Command = UISubDModelingCommands.SubDExtendCommand;
        SDMTab.ExtendButton.IsVisible = EnableCurrentTools;

        SDMTab.BridgeButton.Command = UISubDModelingCommands.SubDBridgeCommand;
        SDMTab.BridgeButton.IsVisible = EnableCurrentTools;

        SDMTab.SpinEdgeButton.Command = UISubDModelingCommands.SubDSpinEdgeCommand;
        SDMTab.SpinEdgeButton.IsVisible = EnableCurrentTools;

        SDMTab.QuickSliceButton.Command = UISubDModelingCommands.QuickSliceCommand;
        SDMTab.QuickSliceButton.IsVisible = EnableCurrentTools;

        SDMTab.FaceHingeButton.Command = UISubDModelingCommands.FaceHingeCommand;
        SDMTab.FaceHingeButton.IsVisible = EnableCurrentTools;

        SDMTab.SubdivideSelectedButton.Command = UISubDModelingCommands.SubDSubdivideSelectedCommand;
        SDMTab.SubdivideSelectedButton.IsVisible = EnableCurrentTools;

        SDMTab.SubdivideAllButton.Command = UISubDModelingCommands.SubDSubdivideAllCommand;
        SDMTab.SubdivideAllButton.IsVisible = EnableCurrentTools;

        // The Connect button runs the insert-loops command, so the button name and the command
        // name differ.
        SDMTab.ConnectButton.Command = UISubDModelingCommands.SubDInsertLoopsCommand;
        SDMTab.ConnectButton.IsVisible = EnableCurrentTools;


        SDMTab.MakeSmoothEdgeButton.Command = UISubDModelingCommands.SubDMakeSmoothEdgeCommand;
        SDMTab.MakeSmoothEdgeButton.IsVisible = EnableCurrentTools;

        SDMTab.MakeCreaseEdgeButton.Command = UISubDModelingCommands.SubDMakeCreaseEdgeCommand;
        SDMTab.MakeCreaseEdgeButton.IsVisible = EnableCurrentTools;

        // FillLaminaLoops runs the face-from-lamina-loops command. QuadFillLaminaLoops, wired
        // earlier, uses a separate command.
        SDMTab.FillLaminaLoopsButton.Command = UISubDModelingCommands.SubDFaceFromLaminaLoopsCommand;
        SDMTab.FillLaminaLoopsButton.IsVisible = EnableCurrentTools;

        SDMTab.EdgeChamferButton.Command = UISubDModelingCommands.SubDEdgeChamferCommand;
        SDMTab.EdgeChamferButton.IsVisible = EnableCurrentTools;

        SDMTab.MakeEdgeCornerButton.Command = UISubDModelingCommands.SubDMakeEdgeCornerCommand;
        SDMTab.MakeEdgeCornerButton.IsVisible = EnableCurrentTools;

        // Smooth is bound without a visibility flag, unlike the edge tools around it.
        SDMTab.SmoothButton.Command = UISubDModelingCommands.SubDSmoothCommand;

        // Unlike the sew, alignment, mirror and level groups, the boundary group gets only a
        // visibility flag and no group command.
        SDMTab.BoundaryGroup.IsVisible = EnableBoundaryMenu;

        SDMTab.DefineFaceGroupButton.Command = UISubDModelingCommands.FaceGroupCommand;
        SDMTab.DefineFaceGroupButton.IsVisible = EnableBoundaryMenu;

        SDMTab.ClearFaceGroupsButton.Command = UISubDModelingCommands.ClearFaceGroupsCommand;
        SDMTab.ClearFaceGroupsButton.IsVisible = EnableBoundaryMenu;

        SDMTab.ClearAllFaceGroupsButton.Command = UISubDModelingCommands.ClearAllFaceGroupsCommand;
        SDMTab.ClearAllFaceGroupsButton.IsVisible = EnableBoundaryMenu;

        // The alignment group carries its own command, and all of its planar, axis and relational
        // align buttons share EnableAlignMenu.
        SDMTab.AlignmentGroup.Command = UISubDModelingCommands.SubDAlignGroupCommand;
        SDMTab.AlignmentGroup.IsVisible = EnableAlignMenu;

        SDMTab.MakeXPlanarButton.Command = UISubDModelingCommands.SubDMakeXPlanarCommand;
        SDMTab.MakeXPlanarButton.IsVisible = EnableAlignMenu;

        SDMTab.MakeYPlanarButton.Command = UISubDModelingCommands.SubDMakeYPlanarCommand;
        SDMTab.MakeYPlanarButton.IsVisible = EnableAlignMenu;

        SDMTab.MakeZPlanarButton.Command = UISubDModelingCommands.SubDMakeZPlanarCommand;
        SDMTab.MakeZPlanarButton.IsVisible = EnableAlignMenu;

        SDMTab.MakeXAxisAlignButton.Command = UISubDModelingCommands.SubDMakeXAxisAlignCommand;
        SDMTab.MakeXAxisAlignButton.IsVisible = EnableAlignMenu;

        SDMTab.MakeYAxisAlignButton.Command = UISubDModelingCommands.SubDMakeYAxisAlignCommand;
        SDMTab.MakeYAxisAlignButton.IsVisible = EnableAlignMenu;

        SDMTab.MakeZAxisAlignButton.Command = UISubDModelingCommands.SubDMakeZAxisAlignCommand;
        SDMTab.MakeZAxisAlignButton.IsVisible = EnableAlignMenu;

        SDMTab.MakeLinearAlignButton.Command = UISubDModelingCommands.SubDMakeLinearAlignCommand;
        SDMTab.MakeLinearAlignButton.IsVisible = EnableAlignMenu;

        SDMTab.MakeParallelAlignButton.Command = UISubDModelingCommands.SubDMakeParallelAlignCommand;
        SDMTab.MakeParallelAlignButton.IsVisible = EnableAlignMenu;

        SDMTab.MakePerpendicularAlignButton.Command = UISubDModelingCommands.SubDMakePerpendicularAlignCommand;
        SDMTab.MakePerpendicularAlignButton.IsVisible = EnableAlignMenu;

        SDMTab.MakeCoPlanarAlignButton.Command = UISubDModelingCommands.SubDMakeCoPlanarAlignCommand;
        SDMTab.MakeCoPlanarAlignButton.IsVisible = EnableAlignMenu;

        SDMTab.MakeEqualLengthAlignButton.Command = UISubDModelingCommands.SubDMakeEqualLengthAlignCommand;
        SDMTab.MakeEqualLengthAlignButton.IsVisible = EnableAlignMenu;

        SDMTab.SetAngleAlignButton.Command = UISubDModelingCommands.SubDSetAngleAlignCommand;
        SDMTab.SetAngleAlignButton.IsVisible = EnableAlignMenu;


        // The mirror group command creates a symmetry group. The remaining mirror buttons create,
        // display, edit, unify or remove symmetry and move geometry on to or off the plane, all
        // gated by EnableMirrorMenu.
        SDMTab.MirrorGroup.Command = UISubDModelingCommands.SubDCreateSymmetryGroupCommand;
        SDMTab.MirrorGroup.IsVisible = EnableMirrorMenu;

        SDMTab.SymmetryButton.Command = UISubDModelingCommands.SubDCreateSymmetryCommand;
        SDMTab.SymmetryButton.IsVisible = EnableMirrorMenu;

        SDMTab.RotationalSymmetryButton.Command = UISubDModelingCommands.SubDCreateRotationalSymmetryCommand;
        SDMTab.RotationalSymmetryButton.IsVisible = EnableMirrorMenu;


        SDMTab.ToggleSymmetryDisplayButton.Command = UISubDModelingCommands.ToggleSymmetryDisplayCommand;
        SDMTab.ToggleSymmetryDisplayButton.IsVisible = EnableMirrorMenu;

        SDMTab.EditSymmetryPlaneButton.Command = UISubDModelingCommands.EditSymmetryPlaneCommand;
        SDMTab.EditSymmetryPlaneButton.IsVisible = EnableMirrorMenu;

        SDMTab.UnifySymmetryButton.Command = UISubDModelingCommands.UnifySymmetryCommand;
        SDMTab.UnifySymmetryButton.IsVisible = EnableMirrorMenu;

        SDMTab.RemoveSymmetryButton.Command = UISubDModelingCommands.RemoveSymmetryCommand;
        SDMTab.RemoveSymmetryButton.IsVisible = EnableMirrorMenu;


        SDMTab.OnToSymmetryButton.Command = UISubDModelingCommands.SubDOnToSymmetryPlaneCommand;
        SDMTab.OnToSymmetryButton.IsVisible = EnableMirrorMenu;

        SDMTab.OffSymmetryButton.Command = UISubDModelingCommands.SubDOffSymmetryPlaneCommand;
        SDMTab.OffSymmetryButton.IsVisible = EnableMirrorMenu;

        // Like the boundary group, the constraint group gets visibility only. Its buttons import
        // references, clear them, constrain to face, edge or vertex, and adjust tangency and
        // offset.
        SDMTab.ConstraintGroup.IsVisible = EnableConstraintMenu;

        SDMTab.AddBrepReferenceButton.Command = UISubDModelingCommands.ImportSubDReferenceBrepSketchCommand;
        SDMTab.AddBrepReferenceButton.IsVisible = EnableConstraintMenu;

        SDMTab.ImportSubDReferencesButton.Command = UISubDModelingCommands.ImportSubDReferenceGeometryCommand;
        SDMTab.ImportSubDReferencesButton.IsVisible = EnableConstraintMenu;

        SDMTab.ClearBrepReferencesButton.Command = UISubDModelingCommands.SubDClearReferenceSurfacesCommand;
        SDMTab.ClearBrepReferencesButton.IsVisible = EnableConstraintMenu;

        SDMTab.ToggleBrepReferenceVisibilityButton.Command = UISubDModelingCommands.SubDToggleBrepReferenceVisibilityCommand;
        SDMTab.ToggleBrepReferenceVisibilityButton.IsVisible = EnableConstraintMenu;

        SDMTab.ConstrainToFaceButton.Command = UISubDModelingCommands.ConstrainToFaceCommand;
        SDMTab.ConstrainToFaceButton.IsVisible = EnableConstraintMenu;

        SDMTab.ConstrainToEdgeButton.Command = UISubDModelingCommands.ConstrainToEdgeCommand;
        SDMTab.ConstrainToEdgeButton.IsVisible = EnableConstraintMenu;

        SDMTab.ConstrainToVertexButton.Command = UISubDModelingCommands.ConstrainToVertexCommand;
        SDMTab.ConstrainToVertexButton.IsVisible = EnableConstraintMenu;

        SDMTab.RemoveBrepReferencesButton.Command = UISubDModelingCommands.RemoveBrepConstraintsFromSelectedCommand;
        SDMTab.RemoveBrepReferencesButton.IsVisible = EnableConstraintMenu;

        SDMTab.OverrideTangencyButton.Command = UISubDModelingCommands.SubDOverrideTangencyCommand;
        SDMTab.OverrideTangencyButton.IsVisible = EnableConstraintMenu;

        SDMTab.ConstraintOffsetButton.Command = UISubDModelingCommands.SubDConstraintOffsetCommand;
        SDMTab.ConstraintOffsetButton.IsVisible = EnableConstraintMenu;

        // The level-of-detail group has a group command, plus buttons for current-level operations
        // and fixed levels one through four.
        SDMTab.LevelOfDetailGroup.Command = UISubDModelingCommands.LevelOfDetailGroupCommand;
        SDMTab.LevelOfDetailGroup.IsVisible = EnableLevelMenu;

        SDMTab.LevelOfDetailSubdivideToCurrentLevelButton.Command = UISubDModelingCommands.LevelOfDetailSubdivideToCurrentLevelCommand;
        SDMTab.LevelOfDetailSubdivideToCurrentLevelButton.IsVisible = EnableLevelMenu;

        SDMTab.LevelOfDetailRemoveFromSelectedButton.Command = UISubDModelingCommands.LevelOfDetailRemoveFromSelectedCommand;
        SDMTab.LevelOfDetailRemoveFromSelectedButton.IsVisible = EnableLevelMenu;

        SDMTab.LevelOfDetailClearCurrentLevelButton.Command = UISubDModelingCommands.LevelOfDetailClearCurrentLevelCommand;
        SDMTab.LevelOfDetailClearCurrentLevelButton.IsVisible = EnableLevelMenu;

        SDMTab.LevelOfDetailRemoveAllButton.Command = UISubDModelingCommands.LevelOfDetailRemoveAllCommand;
        SDMTab.LevelOfDetailRemoveAllButton.IsVisible = EnableLevelMenu;

        SDMTab.LevelOfDetailOffButton.Command = UISubDModelingCommands.LevelOfDetailOffCommand;
        SDMTab.LevelOfDetailOffButton.IsVisible = EnableLevelMenu;

        SDMTab.LevelOfDetailOneButton.Command = UISubDModelingCommands.LevelOfDetailOneCommand;
        SDMTab.LevelOfDetailOneButton.IsVisible = EnableLevelMenu;

        SDMTab.LevelOfDetailTwoButton.Command = UISubDModelingCommands.LevelOfDetailTwoCommand;
        SDMTab.LevelOfDetailTwoButton.IsVisible = EnableLevelMenu;

        SDMTab.LevelOfDetailThreeButton.Command = UISubDModelingCommands.LevelOfDetailThreeCommand;
        SDMTab.LevelOfDetailThreeButton.IsVisible = EnableLevelMenu;

        SDMTab.LevelOfDetailFourButton.Command = UISubDModelingCommands.LevelOfDetailFourCommand;
        SDMTab.LevelOfDetailFourButton.IsVisible = EnableLevelMenu;

        // These last tool buttons get commands but no visibility flag.
        SDMTab.ExtractButton.Command = UISubDModelingCommands.GeomDetachCommand;
        SDMTab.SelectionFiltersButton.Command = UISubDModelingCommands.SelectionFiltersCommand;
        SDMTab.VertexEditorButton.Command = UISubDModelingCommands.VertexEditorCommand;
        SDMTab.AdvancedTriadButton.Command = UISubDModelingCommands.AdvancedTriadCommand;
        SDMTab.SelectionSetsButton.Command = UISubDModelingCommands.SelectionSetsCommand;
        SDMTab.SubDHistoryButton.Command = UISubDModelingCommands.SubDHistoryCommand;
        SDMTab.SubDCheckerButton.Command = UISubDModelingCommands.SubDCheckerCommand;

        return SDMTab;
    }

        /// <summary>
        /// Chooses the tab state and status display from the runtime type of editObject. A
        /// VPGASubDObject without reference geometry counts as stand-alone editing. One with
        /// reference geometry counts as reverse engineering. Anything else, including null because
        /// the is test fails on null, hides the tab.
        /// </summary>
        public override void SetEditingObject(object editObject)
    {
        if (editObject is VPGASubDObject)
        {
            // Whether ReferenceGeometry is null is the only thing that separates the stand-alone
            // mode from the reverse engineering mode.
            if ((editObject as VPGASubDObject).ReferenceGeometry == null)
            {
                // It is a stand-alone Sub-D editing.
                //
                GlobalCore.UICallback.SetStatusBarColor(new IwVector3d(218, 165, 32));
                GlobalCore.UICallback.SetRibbonWindowStatus("Sub-D Editing");

                // Before CreateTab has run, SDMTab is null, so only the status bar and title text
                // change.
                if (SDMTab != null)
                {
                    SDMTab.IsVisible = true;
                    // Only the stand-alone path selects the tab. The reverse engineering path
                    // makes it visible but leaves the current tab selected.
                    BarsRibbonFactory.SelectTab(SDMTab);
                }
            }
            else
            {
                // It is a reverse engineering Sub-D editing.
                //
                GlobalCore.UICallback.SetStatusBarColor(new IwVector3d(139, 69, 19));
                GlobalCore.UICallback.SetRibbonWindowStatus("Rev. Eng. Editing");

                if (SDMTab != null)
                {
                    // The tab is shown without being selected, so the user stays on whichever tab
                    // was active.
                    SDMTab.IsVisible = true;
                }
            }
        }
        else
        {
            // This branch hides the tab but does not touch the status bar colour or ribbon status
            // text, so the values set for Sub-D editing remain until other code changes them.
            if (SDMTab != null)
            {
                SDMTab.IsVisible = false;
            }
        }
    }

    #region initialization

    /// <summary>
    /// Initialize the command bindings of the application. Normally only called
    /// once during the application initialization process. Each command 
    /// setup here is instantiated only once and shared through the command line.
    /// </summary>
    public override void InitializeCommandBindings(CommandBindingCollection commandBindings,
                                                   bool initWPFUI)
    {
        #region Sub-D Modeling
        {
            // The count taken just before adding lets RegisterAddedBindings pick out only the
            // bindings added by the next call. Moving this line after the call would register
            // nothing for this batch.
            int beforeCount = commandBindings.Count;

            UISubDModelingCommands.InitializeCommandBindings(commandBindings);

            // Tags the modeling bindings with both the SubD and SubDReverseEngineering subsystems,
            // so they belong to both editing modes that SetEditingObject distinguishes.
            CommandSubsystemCatalog.RegisterAddedBindings(commandBindings, beforeCount,
                CommandSubsystem.SubD | CommandSubsystem.SubDReverseEngineering);
        }
        #endregion
        #region Sub-D Primitive
        {
            // The count is taken again here so this batch's range starts after the modeling
            // bindings. That way each binding receives only one batch's subsystem tags.
            int beforeCount = commandBindings.Count;

            UISubDPrimitiveCommands.InitializeCommandBindings(commandBindings);

            // Primitive bindings are tagged with Creation and SubD, not with reverse engineering.
            CommandSubsystemCatalog.RegisterAddedBindings(commandBindings, beforeCount,
                CommandSubsystem.Creation | CommandSubsystem.SubD);
        }
        #endregion

        // Bindings are registered either way. When initWPFUI is false, only the command-to-group
        // mapping below is skipped.
        if (initWPFUI == false)
            return;

        // Map commands to UI
        WpfGroup editCircleConstraintGroup = new WpfEditCircleConstraintGroup();
        WpfGroup editConeConstraintGroup = new WpfEditConeConstraintGroup();
        // Keys the map by command type. Each of the two group instances created above is linked to
        // one command type, edit circle constraint and edit cone constraint respectively.
        CommandTypeToWpfGroupMap.Add(typeof(EditCircleConstraintCommand), editCircleConstraintGroup);
        CommandTypeToWpfGroupMap.Add(typeof(EditConeConstraintCmd), editConeConstraintGroup);
    }

    #endregion
}
