/*
 * Fills the SolidWorks command-manager flyout groups with their buttons and tells SolidWorks when
 * those flyouts are enabled. Each flyout callback uses iCmdMgr to look up its group by an ID
 * field. If the group already has buttons it leaves the group alone; otherwise it adds command
 * items that pair a resource label and tip with an image index and two callback strings, then sets
 * FlyoutType. SolidWorks resolves those callback strings to methods on this add-in by name. Most
 * items send a CommandLabels value as the argument to ExecuteCommand and EnableFunction, while the
 * dialog and creation flyouts name their own methods. The matching Enable methods fold several
 * EnableFunction results into a single 1 or 0 for the whole flyout, so iCmdMgr and the group ID
 * fields must be set before SolidWorks calls any of these methods.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SolidWorksTools;
using SolidWorksTools.File;
using Teltazo.VPGAGraphics;
using Teltazo.WPFCommon;
using Teltazo.WPFMesh;
using Teltazo.WPFSubD.ViewModels;

namespace SolidWorksImporter
{
    public partial class SwAddin : SolidWorks.Interop.swpublished.ISwAddin, SolidWorks.Interop.swpublished.ISwComFeature
    {
        /// <summary>
        /// Builds the constraint flyout: reference-surface import and clearing, constraint removal,
        /// the ratio, offset and spatial commands, and a visibility toggle. All of them go through
        /// ExecuteCommand and EnableFunction with a CommandLabels value as the argument.
        /// </summary>
        public void ConstraintFlyoutCallback()
        {
            // constraintFlyoutGroupID has to be the ID this group was created with, because every
            // later call in this method acts on the object returned here.
            FlyoutGroup flyoutGroup = iCmdMgr.GetFlyoutGroup(constraintFlyoutGroupID);

            //'//Only add the commands to the flyout if the flyout is empty
            if (flyoutGroup.ButtonCount > 0) return;

            // This line runs only when ButtonCount is 0, so the group is cleared and filled in a
            // single pass. A later call finds the buttons already there and returns at the guard,
            // so the items are never appended a second time.
            flyoutGroup.RemoveAllCommandItems();

            // The arguments are label, tooltip, image index into the group's icon list, click
            // callback and update callback. In each callback string the text inside the
            // parentheses goes to the named method as a string. So ExecuteCommand and
            // EnableFunction both receive the same CommandLabels value, and that value must match
            // the one tested in ConstraintFlyoutEnable.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_Constraints_Lbl_ImportReference, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_Constraints_Tip_ImportReference, 145, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddSurfaceConstraint + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddSurfaceConstraint + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_Constraints_Lbl_ClearReferences, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_Constraints_Tip_ClearReferences, 147, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ClearReferenceSurfaces + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ClearReferenceSurfaces + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_Constraints_Lbl_RemoveAllConstraints, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_Constraints_Tip_RemoveAllConstraints, 151, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RemoveAllConstraints + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RemoveAllConstraints + ")");
            // These three items take their label and tip from the UISubDMod resource entries
            // instead of UI_Constraints, but they dispatch exactly like the items above.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_RetainRatio, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_RetainRatio, 157, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RetainRatio + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RetainRatio + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_RetainOffset, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_RetainOffset, 158, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RetainOffset + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RetainOffset + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_SpacialConstraint, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_SpacialConstraint, 159, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SpacialConstraint + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SpacialConstraint + ")");

            //Add a button here to show / hide the reference surface.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_Constraints_Lbl_ToggleVisibility, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UI_Constraints_Tip_ToggleVisibility, 141, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ToggleReferenceSurfaceVisibility + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ToggleReferenceSurfaceVisibility + ")");

            // FlyoutType is an int property, so the enum value is cast. It is set after the items
            // are added and uses swCommandItemType_e.swMenuItem, the same value as the extrude,
            // loop, merge and face-fill flyouts.
            flyoutGroup.FlyoutType = (int)swCommandItemType_e.swMenuItem;

        }

        //Specify when the commands in the flyout should be enabled
        public int ConstraintFlyoutEnable()
        {
            // || short-circuits, so the first label whose EnableFunction returns exactly 1 decides
            // the result. For example, if AddSurfaceConstraint gives 0 and ClearReferenceSurfaces
            // gives 1, the other five labels are never evaluated. Any result other than 1, such as
            // 2, counts as not enabled here.
            if (EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddSurfaceConstraint) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ClearReferenceSurfaces) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RemoveAllConstraints) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RetainRatio) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RetainOffset) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SpacialConstraint) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ToggleReferenceSurfaceVisibility) == 1)
            {
                // At least one of the seven listed commands reported 1, so SolidWorks is told to
                // enable the flyout.
                return 1;
            }
            else
            {
                // Reached only when none of the seven labels returned 1, so the flyout is disabled
                // as a whole.
                return 0;
            }

        }

        //This flyout is for transformation commands
        public void AlignmentFlyoutCallback()
        {
            // Follows the same build pattern as the constraint flyout, for the alignment,
            // flattening and snap commands held under alignmentFlyoutGroupID.
            FlyoutGroup flyoutGroup = iCmdMgr.GetFlyoutGroup(alignmentFlyoutGroupID);

            //'//Only add the commands to the flyout if the flyout is empty
            if (flyoutGroup.ButtonCount > 0) return;

            // The group is cleared only on the pass that finds it empty, so the twelve items below
            // are added exactly once.
            flyoutGroup.RemoveAllCommandItems();

            // Axis alignment items. Their image indices (73, 74, 75, then 71, 69, 70, 72, 81
            // below) do not follow the order the items are added in, so each icon depends only on
            // its number, not on the item's position.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_AlignXAxis, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AlignXAxis, 73, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignX + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignX + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_AlignYAxis, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AlignYAxis, 74, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignY + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignY + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_AlignZAxis, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AlignZAxis, 75, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignZ + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignZ + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_AlignLinear, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AlignLinear, 71, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignLinear + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignLinear + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_AlignParallel, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AlignParallel, 69, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignParallel + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignParallel + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_AlignPerp, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AlignPerp, 70, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignPerpendicular + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignPerpendicular + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_AlignEqLength, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AlignEqLength, 72, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignEqualLength + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignEqualLength + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_AlignCoplanar, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_AlignCoplanar, 81, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignCoplanar + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignCoplanar + ")");

            // Flatten and its three axis variants use the consecutive image indices 35 to 38, in
            // the same order as the items.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_Flatten, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_Flatten, 35, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Flatten + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Flatten + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_FlattenX, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_FlattenX, 36, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenX + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenX + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_FlattenY, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_FlattenY, 37, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenY + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenY + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_FlattenZ, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_FlattenZ, 38, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenZ + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenZ + ")");

            // SnapGeomToPlane is added last, after the flatten block, and dispatches through the
            // same ExecuteCommand and EnableFunction pair.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_SnapGeomToPlane, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_SnapGeomToPlane, 77, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SnapGeomToPlane + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SnapGeomToPlane + ")");

            // This group uses swCommandFlyoutStyle_Simple from swCommandFlyoutStyle_e, the same
            // value as the dialogs flyout, cast to int for the property.
            flyoutGroup.FlyoutType = (int)swCommandFlyoutStyle_e.swCommandFlyoutStyle_Simple;

        }

        //Specify when the commands in the flyout should be enabled
        public int AlignmentFlyoutEnable()
        {
            // Tests twelve labels with a short-circuit ||. Only a return of exactly 1 from one of
            // them enables the flyout, and evaluation stops at the first such label, so the ones
            // after it are not called for that update.
            if (EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignX) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignY) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignZ) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignLinear) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignParallel) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignPerpendicular) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignEqualLength) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignCoplanar) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Flatten) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenY) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenZ) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SnapGeomToPlane) == 1)
            {
                // At least one of the twelve tested commands is available, so the alignment flyout
                // is enabled.
                return 1;
            }
            else
            {
                // None of the twelve labels returned 1, so the alignment flyout is disabled.
                return 0;
            }

        }
        // Always display this command flyout.
        public int AlwaysEnable()
        {
            // Reads no state at all, so any item or flyout that uses this as its update callback
            // stays enabled whatever the mode or selection.
            return 1;
        }

        /// <summary>
        /// Builds the flyout held under advancedFlyoutGroupID. Unlike the ExecuteCommand items,
        /// each click callback here is a bare method name with no argument, and it must match an
        /// add-in method name exactly.
        /// </summary>
        public void CreateDialogsFlyoutCallBack()
        {
            // The ID is advancedFlyoutGroupID even though the method name refers to dialogs, so
            // keep both names in mind when searching for or renaming this group.
            FlyoutGroup flyoutGroup = iCmdMgr.GetFlyoutGroup(advancedFlyoutGroupID);

            //'//Only add the commands to the flyout if the flyout is empty
            if (flyoutGroup.ButtonCount > 0) return;

            flyoutGroup.RemoveAllCommandItems();

            // Every item in this group uses the same update callback, IsEditingModeAndNotCreating,
            // so all seven buttons are enabled or disabled together.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.PMP_SelectionFilters, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.PMP_SelectionOptions, 117, "SoftSelBoxClicked", "IsEditingModeAndNotCreating");
            // For the vertex editor, section options, triad and selection-set manager items, the
            // same resource string serves as both label and tooltip.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvGrp_SelectedVertexEditor, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvGrp_SelectedVertexEditor, 86, "VertEditorClicked", "IsEditingModeAndNotCreating");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISectionGrp_SectionOptions, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISectionGrp_SectionOptions, 84, "SectionClicked", "IsEditingModeAndNotCreating");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvTriad_Header, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvTriad_Header, 88, "TriadClicked", "IsEditingModeAndNotCreating");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvGrp_SelectionSetManager, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvGrp_SelectionSetManager, 141, "SelectionSetManagerClicked", "IsEditingModeAndNotCreating");
            // The callback here is CommandStackPlayer, with no Clicked suffix. SolidWorks matches
            // the string against the add-in's methods, so a rename on either side breaks the
            // button without any compile error.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.ScriptPlayer_Lbl_CmdStackPlayer, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.ScriptPlayer_Tip_CmdStackPlayer, 199, "CommandStackPlayer", "IsEditingModeAndNotCreating");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvGrp_SubDChecker, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvGrp_SubDChecker_Tip, 203, "SubDCheckerClicked", "IsEditingModeAndNotCreating");


            // The style matches the alignment flyout and is set only after all seven items exist.
            flyoutGroup.FlyoutType = (int)swCommandFlyoutStyle_e.swCommandFlyoutStyle_Simple;

        }

        /// <summary>
        /// Builds the creation flyout from createSubDFlyoutGroupID. Each item names its own
        /// creation method, and the items are gated by three different update callbacks.
        /// </summary>
        public void CreateSubDFlyoutCallback()
        {
            FlyoutGroup flyoutGroup = iCmdMgr.GetFlyoutGroup(createSubDFlyoutGroupID);

            //'//Only add the commands to the flyout if the flyout is empty
            if (flyoutGroup.ButtonCount > 0) return;

            flyoutGroup.RemoveAllCommandItems();

            // The five primitive items, and the drawing-on-plane item further down, share
            // IsNotInEditingModeOrEditingSubD as their update callback.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Lbl_CreateBox, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_CreateBox, 109, "CreateBoxPrimitive", "IsNotInEditingModeOrEditingSubD");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Lbl_CreateTorus, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_CreateTorus, 110, "CreateTorusPrimitive", "IsNotInEditingModeOrEditingSubD");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Lbl_CreateCylinder, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_CreateCylinder, 108, "CreateCylinderPrimitive", "IsNotInEditingModeOrEditingSubD");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Lbl_CreatePlanar, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_CreatePlanar, 106, "CreatePlanePrimitive", "IsNotInEditingModeOrEditingSubD");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Lbl_CreateCone, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_CreateCone, 107, "CreateConePrimitive", "IsNotInEditingModeOrEditingSubD");
            // Creating from a sketch or from a surface uses IsNotEditingModeAndHasActiveDoc
            // instead, so these two items can be enabled or disabled separately from the
            // primitives.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Lbl_CreateFromSketch, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_CreateFromSketch, 111, "CreateFromSketch", "IsNotEditingModeAndHasActiveDoc");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Lbl_CreateFromSurf, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_CreateFromSurf, 112, "CreateFromSurface", "IsNotEditingModeAndHasActiveDoc");

            // PowerShell has its own update callback, CanExecutePowerShell, and image index 50,
            // which lies outside the 106 to 118 range used by the other items in this group.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Lbl_PowerShell, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_PowerShell, 50, "PowerShell", "CanExecutePowerShell");

            // Added after PowerShell even though it shares the primitives' update callback, so it
            // comes at the end of the list.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Lbl_CreateByDrawingOnPlane, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_CreateByDrawingOnPlane, 118, "CreateByDrawingOnPlane", "IsNotInEditingModeOrEditingSubD");



            // This is the only flyout in this set that gets swCommandItemType_e.swToolbarItem,
            // cast to int like the others.
            flyoutGroup.FlyoutType = (int)swCommandItemType_e.swToolbarItem;

        }

        /// <summary>
        /// Two-item flyout for extrude and face hinge. It is paired with CreateExtrudeFlyoutEnable,
        /// which tests exactly these two labels.
        /// </summary>
        public void CreateExtrudeFlyoutCallback()
        {
            FlyoutGroup flyoutGroup = iCmdMgr.GetFlyoutGroup(createExtrudeFlyoutGroupID);

            //'//Only add the commands to the flyout if the flyout is empty
            if (flyoutGroup.ButtonCount > 0) return;

            flyoutGroup.RemoveAllCommandItems();

            // Extrude and FaceHinge each pass the same CommandLabels value to both callbacks, so a
            // button's click and its enabled state stay tied to a single command.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_Extrude, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_Extrude, 25, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Extrude + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Extrude + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_Hinge, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_Hinge, 29, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceHinge + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceHinge + ")");

            // Same swMenuItem value as the constraint flyout, set after both items are added.
            flyoutGroup.FlyoutType = (int)swCommandItemType_e.swMenuItem;

        }
        
        //Specify when the commands in the flyout should be enabled
        public int CreateExtrudeFlyoutEnable()
        {
            // Either command reporting 1 enables the flyout. For example, Extrude 0 and FaceHinge
            // 1 gives 1, while both 0 gives 0. If Extrude returns 1, FaceHinge is not evaluated at
            // all.
            if (EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Extrude) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceHinge) == 1)
            {
                return 1;
            }
            else
            {
                return 0;
            }

        }

        /// <summary>
        /// Flyout that pairs loop insertion with QuickSlice. The slice item takes its text from the
        /// UIPolyMod resources but dispatches through the same ExecuteCommand path as the rest.
        /// </summary>
        public void CreateInsertLoopsFlyoutCallback()
        {
            FlyoutGroup flyoutGroup = iCmdMgr.GetFlyoutGroup(createInsertLoopsFlyoutGroupID);

            //'//Only add the commands to the flyout if the flyout is empty
            if (flyoutGroup.ButtonCount > 0) return;

            flyoutGroup.RemoveAllCommandItems();

            // InsertLoops and QuickSlice are the two labels tested in
            // CreateInsertLoopsFlyoutEnable, so a change to either label has to be made in both
            // places.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_InsertLoops, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_InsertLoops, 30, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.InsertLoops + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.InsertLoops + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPolyMod_Lbl_Slice, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPolyMod_Tip_Slice, 32, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuickSlice + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuickSlice + ")");

            // Set after the two items, with the same swMenuItem value as the other small command
            // flyouts.
            flyoutGroup.FlyoutType = (int)swCommandItemType_e.swMenuItem;

        }

        //Specify when the commands in the flyout should be enabled
        public int CreateInsertLoopsFlyoutEnable()
        {
            // Returns 1 if InsertLoops reports 1, or failing that if QuickSlice does, and returns
            // 0 if neither does.
            if (EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.InsertLoops) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuickSlice) == 1)
            {
                return 1;
            }
            else
            {
                return 0;
            }

        }
        /// <summary>
        /// Builds the flyout for merging vertices, sewing and unsewing under
        /// createMergeFlyoutGroupID, following the same empty-check, clear, add and style steps.
        /// </summary>
        public void CreateMergeFlyoutCallback()
        {
            FlyoutGroup flyoutGroup = iCmdMgr.GetFlyoutGroup(createMergeFlyoutGroupID);

            //'//Only add the commands to the flyout if the flyout is empty
            if (flyoutGroup.ButtonCount > 0) return;

            flyoutGroup.RemoveAllCommandItems();

            // The order of these three calls sets the order of the buttons, and each label
            // reappears in CreateMergeFlyoutEnable.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_MergeVerts, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_MergeVerts, 34, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MergeVertices + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MergeVertices + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_Sew, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_Sew, 41, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SewSelected + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SewSelected + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_UnSew, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_UnSew, 43, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Unsew + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Unsew + ")");

            // FlyoutType is assigned last, as in every flyout callback here.
            flyoutGroup.FlyoutType = (int)swCommandItemType_e.swMenuItem;

        }

        //Specify when the commands in the flyout should be enabled
        public int CreateMergeFlyoutEnable()
        {
            // The flyout gets 0 only when all three labels return something other than 1. For
            // example, MergeVertices 0, SewSelected 0 and Unsew 1 still gives 1.
            if (EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MergeVertices) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SewSelected) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Unsew) == 1)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Builds the flyout under faceFillFlyoutGroupID with QuadFill and FaceFill items, using
        /// the same guard so the items are added only once.
        /// </summary>
        public void CreateFaceFillFlyoutCallback()
        {
            FlyoutGroup flyoutGroup = iCmdMgr.GetFlyoutGroup(faceFillFlyoutGroupID);

            //'//Only add the commands to the flyout if the flyout is empty
            if (flyoutGroup.ButtonCount > 0) return;

            flyoutGroup.RemoveAllCommandItems();

            // QuadFill is added before FaceFill even though its image index, 46, is the higher of
            // the two.
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_QuadFill, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_QuadFill, 46, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadFill + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadFill + ")");
            flyoutGroup.AddCommandItem(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Lbl_FaceFill, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_FaceFill, 45, "ExecuteCommand(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceFill + ")", "EnableFunction(" + Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceFill + ")");
            // Set directly after the two items, with the same swMenuItem value as the other small
            // command flyouts.
            flyoutGroup.FlyoutType = (int)swCommandItemType_e.swMenuItem;

        }

        //Specify when the commands in the flyout should be enabled
        public int CreateFaceFillFlyoutEnable()
        {
            // QuadFill is tested first. If it returns 1, FaceFill's EnableFunction is not called
            // for this update.
            if (EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadFill) == 1 ||
                EnableFunction(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceFill) == 1)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}
