/*
 * Builds two dropdown command groups of modeling tools for the add-in's menu, each through the
 * shared CmdGrpMgr member. Each group is created from a backslash-joined path that starts with
 * CommandStrings.UI_DropdownTitle. It is filled with items that pair a CommandStrings label and
 * tooltip, a CommandBitmaps value cast to int, and a CommandLabels value, then finalized and
 * returned to the caller. AddBasicToolsOne also creates three sub-groups whose paths extend its
 * own path by one more segment, so they sit one level below it. Each sub-group is filled and
 * finalized right away, before the parent is finalized. Spacers split each group's items into
 * runs.
 */
using System.Windows.Forms;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SolidWorksTools;
using SolidWorksTools.File;

using Teltazo.SolidsApplication;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using VPGASubObjectCommands.Commands;
using Teltazo.VPGABrepCmdModes;
using Teltazo.VPGASubDCmdModes;
using Teltazo.VPGAMeshCmdModes;
using VPGASubObjectCommands.OtherModes;
using Teltazo.WPFCommon;
using WPFTopLevel.MessageWnd;
using WPFBrep.BrepModes;
using WPFSubD.SubDModes;
using WPFMesh.MeshModes;
using WPFRevEng.RevEngModes;
using WPFSketch.SketchModes;
using Teltazo.VPGASubObjectCommands;
using System.Windows.Interop;
using Teltazo.SolidsSharp.Common.SwSharp.SldWorksGlue;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace SolidWorksImporter
{
    public partial class SwAddin : ISwAddin, ISwComFeature
    {

        #region BasicOneMenu------------------------------------------------------------------

        /// <summary>
        /// Creates, fills and finalizes the first tools group and returns it. Each call asks
        /// CmdGrpMgr for a new group and three new sub-groups with the same paths as any earlier
        /// call.
        /// </summary>
        CommandGroup AddBasicToolsOne()
        {
            // The path is the dropdown title, a backslash, then the group title. The three
            // sub-group paths below rebuild this prefix from the same CommandStrings entries
            // rather than from this variable, so a change to either string must also be made in
            // those three CreateSubCommandGroup calls.
            CommandGroup commandGroupBasicToolsOne = CmdGrpMgr.CreateCommandGroup(CommandStrings.UI_DropdownTitle + @"\" + CommandStrings.UI_BasicToolsOneGroupTitle,
                                                                            "Basic Modeling Tools 1", 0);

            // Items are added in call order, so moving an AddCommandItem call moves its entry
            // within the group.
            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_Extrude,               // Command name
                                                        CommandStrings.UISubDMod_Tip_Extrude,               // Command Tooltip
                                                        (int)CommandBitmaps.Extrude,                        // Command bitmap
                                                        CommandLabels.Extrude);                             // LabelManager mode

            // The bitmap argument is the CommandBitmaps value cast to int, so each item passes
            // that enum member's underlying number; renumbering or reordering the enum changes the
            // number every item passes.
            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_Hinge,
                                                        CommandStrings.UISubDMod_Tip_Hinge,           
                                                        (int)CommandBitmaps.Bold_Hinge,
                                                        CommandLabels.FaceHinge);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_InsertLoops,
                                                        CommandStrings.UISubDMod_Tip_InsertLoops,
                                                        (int)CommandBitmaps.Bold_InsertLoops,
                                                        CommandLabels.InsertLoops);

            // Name and tooltip come from the OffsetLoops strings, while the fourth argument is
            // CommandLabels.Bevel. The displayed name and the label value need not share a name,
            // so trace this entry by its label value.
            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_OffsetLoops,
                                                        CommandStrings.UISubDMod_Tip_OffsetLoops,
                                                        (int)CommandBitmaps.Bold_OffsetLoops,
                                                        CommandLabels.Bevel);

            // Spacer between runs: this one ends the extrude, hinge and loop run and begins the
            // hard edge, smooth edge and chamfer run. Every spacer in this file passes -1.
            commandGroupBasicToolsOne.AddSpacer(-1);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_HardEdge,
                                                        CommandStrings.UISubDMod_Tip_HardEdge,
                                                        (int)CommandBitmaps.Bold_HardEdge,
                                                        CommandLabels.HardEdge);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_SmoothEdge,
                                                        CommandStrings.UISubDMod_Tip_SmoothEdge,
                                                        (int)CommandBitmaps.Bold_SmoothEdge,
                                                        CommandLabels.SmoothEdge);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_Chamfer,
                                                        CommandStrings.UISubDMod_Tip_Chamfer,
                                                        (int)CommandBitmaps.Chamfer,
                                                        CommandLabels.EdgeChamfer);

            // Closes the edge run; the next run holds Erase, Delete and Bridge.
            commandGroupBasicToolsOne.AddSpacer(-1);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_Erase,
                                                        CommandStrings.UISubDMod_Tip_Erase,
                                                        (int)CommandBitmaps.Bold_Erase,
                                                        CommandLabels.Erase);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_Delete,
                                                        CommandStrings.UISubDMod_Tip_Delete,
                                                        (int)CommandBitmaps.Delete,
                                                        CommandLabels.Delete);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_Bridge,
                                                        CommandStrings.UISubDMod_Tip_Bridge,
                                                        (int)CommandBitmaps.Bold_Bridge,
                                                        CommandLabels.Bridge);


            commandGroupBasicToolsOne.AddSpacer(-1);

            // In code order, this run runs from Merge Vertices through Insert Edges with no spacer
            // inside it. The three sub-groups are then built before the next spacer is added to
            // the parent.
            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_MergeVerts,
                                                        CommandStrings.UISubDMod_Tip_MergeVerts,
                                                        (int)CommandBitmaps.Bold_MergeVertices,
                                                        CommandLabels.MergeVertices);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_Sew,
                                                        CommandStrings.UISubDMod_Tip_Sew,
                                                        (int)CommandBitmaps.Bold_Sew,
                                                        CommandLabels.SewSelected);

            // UnSew pairs the Knit bitmap with the Unsew label value. The bitmap is picked per
            // item and does not have to follow the item's name.
            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_UnSew,
                                                            CommandStrings.UISubDMod_Tip_UnSew,
                                                            (int)CommandBitmaps.Knit,
                                                            CommandLabels.Unsew);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_QuadFill,
                                                        CommandStrings.UISubDMod_Tip_QuadFill,
                                                        (int)CommandBitmaps.Bold_QuadFill,
                                                        CommandLabels.QuadFill);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_FaceFill,
                                                        CommandStrings.UISubDMod_Tip_FaceFill,
                                                        (int)CommandBitmaps.Bold_FaceFill,
                                                        CommandLabels.FaceFill);


            // Insert Edges takes its name and tooltip from the UIPolyMod strings. It is the only
            // item in this group that does not use UISubDMod strings.
            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UIPolyMod_Lbl_InsertEdges,          // Command name
                                               CommandStrings.UIPolyMod_Tip_InsertEdges,                // Command tooltip
                                               (int)CommandBitmaps.InsertEdges,                         // Command bitmap
                                               CommandLabels.InsertEdges);                              // Command mode

            // The Level of Detail path is the parent path plus a segment typed here as a literal.
            // Unlike the Mirror and Boundary sub-groups, its last segment does not come from
            // CommandStrings, and its second argument is also a literal.
            CommandGroup subcmdGrpLOD = CmdGrpMgr.CreateSubCommandGroup(CommandStrings.UI_DropdownTitle + @"\" + CommandStrings.UI_BasicToolsOneGroupTitle + @"\" + "Level of Detail", "Level of detail");

            // Holds the four level items in ascending order, followed by clear current, remove
            // all, remove from selected and off.
            subcmdGrpLOD.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailOne,
                                                        CommandStrings.UISubDMod_Tip_LevelOfDetailOne,
                                                        (int)CommandBitmaps.LevelOfDetailOne,
                                                        CommandLabels.LevelOfDetailOne);

            subcmdGrpLOD.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailTwo,
                                                        CommandStrings.UISubDMod_Tip_LevelOfDetailTwo,
                                                        (int)CommandBitmaps.LevelOfDetailTwo,
                                                        CommandLabels.LevelOfDetailTwo);

            subcmdGrpLOD.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailThree,
                                                        CommandStrings.UISubDMod_Tip_LevelOfDetailThree,
                                                        (int)CommandBitmaps.LevelOfDetailThree,
                                                        CommandLabels.LevelOfDetailThree);
            subcmdGrpLOD.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailFour,
                                                        CommandStrings.UISubDMod_Tip_LevelOfDetailFour,
                                                        (int)CommandBitmaps.LevelOfDetailFour,
                                                        CommandLabels.LevelOfDetailFour);

            subcmdGrpLOD.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailClearCurrentLevel,
                                                        CommandStrings.UISubDMod_Tip_LevelOfDetailClearCurrentLevel,
                                                        (int)CommandBitmaps.LevelOfDetailClearCurrentLevel,
                                                        CommandLabels.LevelOfDetailClearCurrentLevel);

            subcmdGrpLOD.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailRemoveAll,
                                                       CommandStrings.UISubDMod_Tip_LevelOfDetailRemoveAll,
                                                       (int)CommandBitmaps.LevelOfDetailRemoveAll,
                                                       CommandLabels.LevelOfDetailRemoveAll);

            // The Remove Selected strings and bitmap are paired with
            // CommandLabels.LevelOfDetailRemoveFromSelected, whose name differs from the string
            // and bitmap keys.
            subcmdGrpLOD.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailRemoveSelected,
                                                       CommandStrings.UISubDMod_Tip_LevelOfDetailRemoveSelected,
                                                       (int)CommandBitmaps.LevelOfDetailRemoveSelected,
                                                       CommandLabels.LevelOfDetailRemoveFromSelected);

            subcmdGrpLOD.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailOff,
                                                           CommandStrings.UISubDMod_Tip_LevelOfDetailOff,
                                                           (int)CommandBitmaps.LevelOfDetailsOff,
                                                           CommandLabels.LevelOfDetailOff);
            // Finalizes the sub-group with true, the argument every FinalizeGroup call in this
            // file uses. No item is added to subcmdGrpLOD after this call.
            subcmdGrpLOD.FinalizeGroup(true);


            // The Mirror path ends in CommandStrings.UI_MirrorGroupTitle, so a change to that
            // string changes where this sub-group sits. The second argument stays the literal
            // shown.
            CommandGroup subcmdGrpMirror = CmdGrpMgr.CreateSubCommandGroup(CommandStrings.UI_DropdownTitle + @"\" + CommandStrings.UI_BasicToolsOneGroupTitle + @"\" + CommandStrings.UI_MirrorGroupTitle, "Mirror");

            // Seven mirror items follow, in this order: mirror, toggle, unify, on, off, edit plane
            // and remove.
            subcmdGrpMirror.AddCommandItem(CommandStrings.UISubDMod_Lbl_Mirror,                     // Command name
                                                CommandStrings.UISubDMod_Tip_Mirror,                // Command Tooltip
                                                (int)CommandBitmaps.Bold_Mirror,                    // Command bitmap
                                                CommandLabels.Mirror);                             // LabelManager mode

            subcmdGrpMirror.AddCommandItem(CommandStrings.UISubDMod_Lbl_MirrorToggle,                     // Command name
                                                CommandStrings.UISubDMod_Tip_MirrorToggle,                // Command Tooltip
                                                (int)CommandBitmaps.MirrorToggle,                    // Command bitmap
                                                CommandLabels.ToggleMirror);                             // LabelManager mode

            subcmdGrpMirror.AddCommandItem(CommandStrings.UISubDMod_Lbl_MirrorUnify,
                                                CommandStrings.UISubDMod_Tip_MirrorUnify,
                                                (int)CommandBitmaps.Bold_Unify,
                                                CommandLabels.UnifyMirror);

            subcmdGrpMirror.AddCommandItem(CommandStrings.UISubDMod_Lbl_MirrorOn,
                                                CommandStrings.UISubDMod_Tip_MirrorOn,
                                                (int)CommandBitmaps.MirrorOn,
                                                CommandLabels.OnMirror);

            subcmdGrpMirror.AddCommandItem(CommandStrings.UISubDMod_Lbl_MirrorOff,
                                                CommandStrings.UISubDMod_Tip_MirrorOff,
                                                (int)CommandBitmaps.MirrorOff,
                                                CommandLabels.OffMirror);
            subcmdGrpMirror.AddCommandItem(CommandStrings.UISubDMod_Lbl_EditMirrorPlane,                  // Command name
                                                CommandStrings.UISubDMod_Tip_EditMirrorPlane,             // Command Tooltip
                                                (int)CommandBitmaps.MirrorEdit,                           // Command bitmap
                                                CommandLabels.EditMirrorPlane);                        // LabelManager mode

            subcmdGrpMirror.AddCommandItem(CommandStrings.UISubDMod_Lbl_MirrorRemove,
                                                CommandStrings.UISubDMod_Tip_MirrorRemove,
                                                (int)CommandBitmaps.Bold_MirrorRemove,
                                                CommandLabels.RemoveMirror);
            // Finalized before the Boundary sub-group is created, so each sub-group is complete
            // before the next one starts.
            subcmdGrpMirror.FinalizeGroup(true);


            // Same prefix as the other sub-groups, ending in CommandStrings.UI_BoundaryGroupTitle.
            // It holds three items: boundary, clear all and clear one.
            CommandGroup subcmdGrpBoundary = CmdGrpMgr.CreateSubCommandGroup(CommandStrings.UI_DropdownTitle + @"\" + CommandStrings.UI_BasicToolsOneGroupTitle + @"\" + CommandStrings.UI_BoundaryGroupTitle, "Boundary");

            subcmdGrpBoundary.AddCommandItem(CommandStrings.UISubDMod_Lbl_Boundary,
                                                        CommandStrings.UISubDMod_Tip_Boundary,
                                                        (int)CommandBitmaps.Bold_Boundary,
                                                        CommandLabels.SurfaceBoundary);

            subcmdGrpBoundary.AddCommandItem(CommandStrings.UISubDMod_Lbl_ClearAllBoundary,
                                                        CommandStrings.UISubDMod_Tip_CleraAllBoundary,
                                                        (int)CommandBitmaps.ClearAllBoundary,
                                                        CommandLabels.ClearAllSurfaceBoundaries);

            subcmdGrpBoundary.AddCommandItem(CommandStrings.UISubDMod_Lbl_BoundaryClear,
                                                        CommandStrings.UISubDMod_Tip_BoundaryClear,
                                                        (int)CommandBitmaps.ClearBoundary,
                                                        CommandLabels.ClearSurfaceBoundary);
            // Last sub-group finalized. From here on, items go to the parent group again.
            subcmdGrpBoundary.FinalizeGroup(true);

            // This spacer follows the three sub-groups and starts the parent's last run: relax,
            // curve, spin edge and topology cleanup.
            commandGroupBasicToolsOne.AddSpacer(-1);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_RelaxSelected,
                                                        CommandStrings.UISubDMod_Tip_RelaxSelected,
                                                        (int)CommandBitmaps.Bold_RelaxSelected,
                                                        CommandLabels.RelaxSelected);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_CurveSelected,
                                                        CommandStrings.UISubDMod_Tip_CurveSelected,
                                                        (int)CommandBitmaps.CurveSelected,
                                                        CommandLabels.CurveSelected);

            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_SubDSpinEdge,
                                                    CommandStrings.UISubDMod_Tip_SubDSpinEdge,
                                                    (int)CommandBitmaps.SpinEdge,
                                                    CommandLabels.SubDSpinEdge);
            // Topology cleanup is the last item added to the first group, because FinalizeGroup
            // follows directly.
            commandGroupBasicToolsOne.AddCommandItem(CommandStrings.UISubDMod_Lbl_SubDTopoCleanup,
                            CommandStrings.UISubDMod_Tip_SubDTopoCleanup,
                            (int)CommandBitmaps.SubDRedundantTopoCleanup,
                            CommandLabels.SubDTopoCleanup);

            // Finalizes the parent only after all three sub-groups have been finalized and every
            // parent item is in place.
            commandGroupBasicToolsOne.FinalizeGroup(true);

            // Returns the group object that CmdGrpMgr created. The sub-group variables are not
            // returned, and this method keeps no other reference to them.
            return commandGroupBasicToolsOne;
        }
        #endregion

        #region BasicTwoMenu------------------------------------------------------------------

        /// <summary>
        /// Creates, fills and finalizes the second tools group and returns it. Unlike the first
        /// group, it creates no sub-groups.
        /// </summary>
        CommandGroup AddBasicToolsTwo()
        {
            // Same path scheme as the first group, with UI_BasicToolsTwoGroupTitle as the last
            // segment. It passes a literal second argument and 0 as the third, like the first
            // group.
            CommandGroup commandGroupBasicToolsTwo = CmdGrpMgr.CreateCommandGroup(CommandStrings.UI_DropdownTitle + @"\" + CommandStrings.UI_BasicToolsTwoGroupTitle,
                                                                            "Basic Modeling Tools 2", 0);

            // First run: subdivide all and subdivide selected, closed by the spacer below.
            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_SubDAll,                // Command name
                                                        CommandStrings.UISubDMod_Tip_SubDAll,               // Command Tooltip
                                                        (int)CommandBitmaps.SubDAll,                        // Command bitmap
                                                        CommandLabels.SubDAll);                             // LabelManager mode

            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_SubDSelected,
                                                        CommandStrings.UISubDMod_Tip_SubDSelected,
                                                        (int)CommandBitmaps.Bold_SubDSelected,
                                                        CommandLabels.SubDSelected);

            commandGroupBasicToolsTwo.AddSpacer(-1);

            // Bend, twist and taper form the deform run. Bend uses the Bold_Normal bitmap, another
            // case where the picture is chosen per item rather than from the label name.
            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_Bend,
                                                        CommandStrings.UISubDMod_Tip_Bend,
                                                        (int)CommandBitmaps.Bold_Normal,
                                                        CommandLabels.Bend);


            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_Twist,
                                                        CommandStrings.UISubDMod_Tip_Twist,
                                                        (int)CommandBitmaps.Twist,
                                                        CommandLabels.Twist);

            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_Taper,
                                                        CommandStrings.UISubDMod_Tip_Taper,
                                                        (int)CommandBitmaps.Bold_Taper,
                                                        CommandLabels.Taper);

            commandGroupBasicToolsTwo.AddSpacer(-1);

            // Thicken, normal push and the two face flips form the next run.
            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_Thicken,
                                                        CommandStrings.UISubDMod_Tip_Thicken,
                                                        (int)CommandBitmaps.Bold_Thicken,
                                                        CommandLabels.Thicken);

            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_NormalPush,
                                                            CommandStrings.UISubDMod_Tip_NormalPush,
                                                            (int)CommandBitmaps.Bold_NormalPush,
                                                            CommandLabels.NormalPush);

            // The flip items take the DeleteFaces and DeleteOpposite bitmaps with the
            // FlipSelectedFaces and FlipAllFaces label values. Bitmap and label come from separate
            // enums and are chosen independently for each item.
            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_FlipSelectedFaces,
                                                            CommandStrings.UISubDMod_Tip_FlipSelectedFaces,
                                                            (int)CommandBitmaps.DeleteFaces,
                                                            CommandLabels.FlipSelectedFaces);

            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_FlipAllFaces,
                                                            CommandStrings.UISubDMod_Tip_FlipAllFaces,
                                                            (int)CommandBitmaps.DeleteOpposite,
                                                            CommandLabels.FlipAllFaces);

            commandGroupBasicToolsTwo.AddSpacer(-1);

            // Face group with angle, slice, extend and collapse command stack form the final run
            // of items.
            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_FaceGroupWithAngle,
                                                            CommandStrings.UISubDMod_Tip_FaceGroupWithAngle,
                                                            (int)CommandBitmaps.FaceGroupWithAngle,
                                                            CommandLabels.FaceGroupWithAngle);

            // Slice uses UIPolyMod strings, like Insert Edges in the first group, and is tied to
            // CommandLabels.QuickSlice.
            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UIPolyMod_Lbl_Slice,               // Command name
                                                            CommandStrings.UIPolyMod_Tip_Slice,                 // Command tooltip
                                                            (int)CommandBitmaps.Bold_Slice,                          // Command bitmap
                                                            CommandLabels.QuickSlice);                              // LabelManager mode

            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_Extend,
                                                            CommandStrings.UISubDMod_Tip_Extend,
                                                            (int)CommandBitmaps.Extend,
                                                            CommandLabels.Extend);
            // Collapse Command Stack is the last item added to the second group.
            commandGroupBasicToolsTwo.AddCommandItem(CommandStrings.UISubDMod_Lbl_CollapseCmdStack,
                                                            CommandStrings.UISubDMod_Tip_CollapseCmdStack,
                                                            (int)CommandBitmaps.CollapseCmdStack,
                                                            CommandLabels.CollapseCommandStack);

            // This spacer is added after the last item, so this group's entry list ends with a
            // spacer instead of an item.
            commandGroupBasicToolsTwo.AddSpacer(-1);

            // Finalizes with true, as every group here does; no item is added after this call.
            commandGroupBasicToolsTwo.FinalizeGroup(true);


            // Returns the finalized second group to the caller.
            return commandGroupBasicToolsTwo;
        }
        #endregion
}
}
