/*
 * Builds the add-in's command interface in three stages, run in a fixed order. First it fills the
 * main command group with items and calls helper builders for sub-menus, keeping the groups it
 * needs later, then activates all menus. Next it creates each flyout group through CmdGrpMgr and
 * calls that flyout's callback straight after creating it. Last, for each of the assembly, drawing
 * and part document types, it finds or creates a command tab and lays out panels of buttons that
 * point at command IDs gathered in the first two stages. When a retopo group exists, it also
 * builds a second, retopology tab.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SolidWorksTools;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands.Common;
using System.CodeDom.Compiler;
using System.Drawing.Drawing2D;
using Teltazo.VPGATopLevelObjects;
using System.Windows.Threading;
using Cyborg3D.Interop;
using Microsoft.Win32;
using Cyborg3D;
using Cyborg;
using Cyborg.Mesh;

namespace SolidWorksImporter
{
    /// <summary>
    /// SolidWorks addin for Power Shelling.
    /// </summary>
    public partial class SwAddin : ISwAddin, ISwComFeature
    {
        /// <summary>
        /// Receives the add-in's main command group. The groups returned by the helper builders are
        /// held in locals because the tab layout at the end of this method refers to their commands
        /// by ID or label. The callback and enable names passed to the command wrappers are plain
        /// strings. The compiler does not check them against real methods, so renaming one of those
        /// methods means changing the matching literal here too.
        /// </summary>
        void AddPowerSurfacingMenus(CommandGroup cmdGroup)
        {
            #region enable display of command items

            // The retopo group is kept for the end of the method and tested for null there; when
            // it is null, no retopology tab is built for any document type.
            CommandGroup retopoFlyout = AddRetopoMenu();
            // Add menu for operations referring to an original reference mesh.
            AddRefMeshGroup();

            // Add a menu for Dialog box commands.
            AddDialogMenu();

            // Add menu for mesh alignment commands.
            AddAlignMenu();

            // Separates the top line of commands.
            cmdGroup.AddSpacer(0);

            // Add another set of basic commands; select, move, rotate, scale.
            AddBasicToolsTwo();

            // Add menu for constraint commands.
            CommandGroup constraintFlyout = AddConstraintMenu();

            // Add a menu for basic commands used to browse and control Power Surfacing.
            CommandGroup basicToolsOne = AddBasicToolsOne();

            // Add a menu for shader commands.
            CommandGroup shaderCmds = AddShaderDisplayMenu();

            // Separates the top line of commands.
            cmdGroup.AddSpacer(0);

            // Add menu for viewing commands.
            AddViewingMenu();

            // Add menu for selecting commands.
            AddSelectionMenu();

            // Add menu for extract and reference mesh line.
            AddExtractReferenceMenu();

            // Separates the top line of commands.
            cmdGroup.AddSpacer(0);

            // Add a button to import a reference/scanned mesh (from an Obj or a Stl file).
            AddImportToCurrentMenu();

            // Add menu for export options.
            AddExportMenu();

            // Add open scanned/reference mesh.
            cmdGroup.AddCommandItemWithPosition(
                    CommandStrings.File_Lbl_ImportScannedMesh,
                    "Import a scanned/reference mesh in either the .Obj or .Stl format",
                    (int)SwCommands.UISubDMod_ImportScannedMesh,
                    "ImportScannedMesh",
                    "IsNotEditingMode",
                    0
                    );

            // The completion, cancel and show-page items that follow all use "InEditingMode" as
            // their enable name. The import item above uses "IsNotEditingMode" instead, so the two
            // sets are bound by name to different enable methods.
            AddCreationMenu();

            // Separates the top line of commands.
            cmdGroup.AddSpacer(-1);

            // Add complete editing command.
            cmdGroup.AddCommandItem(
                CommandStrings.UI_Lbl_GreenCheck,
                CommandStrings.UI_Tip_GreenCheck,
                -1,
                "CloseWithGreenCheck",
                "InEditingMode");

            // Add cancel editing command.
            cmdGroup.AddCommandItem(
                CommandStrings.UI_Lbl_RedX,
                CommandStrings.UI_Tip_RedX,
                -1,
                "CloseWithRedX",
                "InEditingMode");

            // Add show edit page command.
            cmdGroup.AddCommandItem(
                CommandStrings.UI_Lbl_ShowEditPage,
                CommandStrings.UI_Tip_ShowEditPage,
                -1,
                "ShowEditPage",
                "InEditingMode");

            // Add undo command.
            cmdGroup.AddCommandItem(
                CommandStrings.UISubDMod_Lbl_Undo,
                CommandStrings.UISubDMod_Tip_Undo,
                (int)swCommands.Undo,
                CommandLabels.Undo);

            // Add redo command.
            cmdGroup.AddCommandItem(
                CommandStrings.UISubDMod_Lbl_Redo,
                CommandStrings.UISubDMod_Tip_Redo,
                (int)swCommands.Redo,
                CommandLabels.Redo);

            // Separates the top line of commands.
            cmdGroup.AddSpacer(-1);

            // Add license command.
            cmdGroup.AddCommandItem(
                CommandStrings.UI_Lbl_License,
                CommandStrings.UI_Tip_License,
                -1,
                "License",
                ""
                );

            // Add reset toolbars command.
            cmdGroup.AddCommandItem(
                CommandStrings.UI_Lbl_ResetToolbars,
                CommandStrings.UI_Tip_ResetToolbars,
                -1,
                "ReSetPowerSurfaceToolbars",
                ""
                );

            // Add help command.
            cmdGroup.AddCommandItem(
                CommandStrings.UI_Lbl_Help,
                CommandStrings.UI_Tip_Help,
                (int)swCommands.UIPGraph_Help,
                "LaunchHelp",
                ""
                );

            // Separates the top line of commands.
            cmdGroup.AddSpacer(-1);

            // Add global options command.
            cmdGroup.AddCommandItem(
                CommandStrings.UI_Lbl_GlobalOptions,
                CommandStrings.UI_Tip_GlobalOptions,
                -1,
                "GlobalOptions",
                ""
                );

            // Add about box command.
            cmdGroup.AddCommandItem(
                CommandStrings.UI_Lbl_About,
                CommandStrings.UI_Tip_About,
                -1,
                "About",
                ""
                );

            // Activation comes after every item of the main group and the helper menus has been
            // added, and before any flyout exists. The Help item registered above is looked up
            // again by its label from cmdGroup when each tab is built, so that lookup depends on
            // the item having been added before this point.
            CmdGrpMgr.ActivateAllMenus();
            #endregion
            #region create flyout groups
            // This flyout group is created first because we want the button on the tool bar to display the commands of this flyout group at startup.
            FlyoutGroup createSubDFlyout = CmdGrpMgr.CreateFlyoutGroup(
                createSubDFlyoutGroupID,
                "Create SubD Commands",
                CommandStrings.CreateSubDFlyoutText,
                CommandStrings.CreateSubDFlyoutToolTip,
                "CreateSubDFlyoutCallback",
                "AlwaysEnable",
                false,
                null);
            // Each flyout in this region is created and then has its callback invoked at once, so
            // every callback has run one time before the tab layout below uses the flyout's CmdID.
            // This flyout passes null as its icon list.
            CreateSubDFlyoutCallback();

            // Holds six embedded resource names, one per suffix from 20 to 128, which
            // CreateFilesFromBitmapStrings turns into the image files handed to the flyout. Every
            // flyout here that has icons uses a six-entry array in this pattern, and each name
            // must match the embedded resource path exactly.
            string[] createExtrudeFilesNames = { "SolidWorksImporter.Resources.Extrude_20.bmp", "SolidWorksImporter.Resources.Extrude_32.bmp", "SolidWorksImporter.Resources.Extrude_40.bmp", "SolidWorksImporter.Resources.Extrude_64.bmp", "SolidWorksImporter.Resources.Extrude_96.bmp", "SolidWorksImporter.Resources.Extrude_128.bmp" };

            // Create the Create Extrude flyout group.
            FlyoutGroup createExtrudeFlyout = CmdGrpMgr.CreateFlyoutGroup(
                createExtrudeFlyoutGroupID,
                "SubD Extrude Commands",
                CommandStrings.ExtrudeFlyoutTitle,
                CommandStrings.ExtrudeFlyoutTips,
                "CreateExtrudeFlyoutCallback",
                "CreateExtrudeFlyoutEnable",
                false,
                CmdGrpMgr.CreateFilesFromBitmapStrings(createExtrudeFilesNames));
            // Runs the extrude callback right after creation, like every other flyout; this
            // flyout's CmdID later heads the extrude panel of each main tab.
            CreateExtrudeFlyoutCallback();

            // Create the Insert Loops flyout group.
            FlyoutGroup insertLoopsFlyout = CmdGrpMgr.CreateFlyoutGroup(
                createInsertLoopsFlyoutGroupID,
                "SubD Loop Commands",
                CommandStrings.InsertLoopsFlyoutTitle,
                CommandStrings.InsertLoopsFlyoutTips,
                "CreateInsertLoopsFlyoutCallback",
                "CreateInsertLoopsFlyoutEnable",
                false,
                null);
            // The Insert Loops flyout is created without an icon list, passing null as the last
            // argument, and its callback runs immediately.
            CreateInsertLoopsFlyoutCallback();

            // Create the Face Fill flyout group.
            string[] FillFaceFilesNames = { "SolidWorksImporter.Resources.Fill_20.bmp", "SolidWorksImporter.Resources.Fill_32.bmp", "SolidWorksImporter.Resources.Fill_40.bmp", "SolidWorksImporter.Resources.Fill_64.bmp", "SolidWorksImporter.Resources.Fill_96.bmp", "SolidWorksImporter.Resources.Fill_128.bmp" };

            // FillFaceFlyoutTitle is passed both as the title and as the tooltip, so this flyout's
            // tooltip text is the same as its title.
            FlyoutGroup createFaceFillFlyout = CmdGrpMgr.CreateFlyoutGroup(
                faceFillFlyoutGroupID,
                "SubD Face Fill Commands",
                CommandStrings.FillFaceFlyoutTitle,
                CommandStrings.FillFaceFlyoutTitle,
                "CreateFaceFillFlyoutCallback",
                "CreateFaceFillFlyoutEnable",
                false,
                CmdGrpMgr.CreateFilesFromBitmapStrings(FillFaceFilesNames));
            // Runs the face-fill callback at once; the flyout's CmdID sits next to the merge
            // flyout in one tab panel.
            CreateFaceFillFlyoutCallback();

            // Create the SubD Merge flyout group.
            string[] createMergeFilesNames = { "SolidWorksImporter.Resources.MergeVerts_20.bmp", "SolidWorksImporter.Resources.MergeVerts_32.bmp", "SolidWorksImporter.Resources.MergeVerts_40.bmp", "SolidWorksImporter.Resources.MergeVerts_64.bmp", "SolidWorksImporter.Resources.MergeVerts_96.bmp", "SolidWorksImporter.Resources.MergeVerts_128.bmp" };

            // Create the Create Merge flyout group.
            FlyoutGroup createMergeFlyout = CmdGrpMgr.CreateFlyoutGroup(
                createMergeFlyoutGroupID,
                "SubD Merge Commands",
                CommandStrings.MergeFlyoutTitle,
                CommandStrings.MergeFlyoutTips,
                "CreateMergeFlyoutCallback",
                "CreateMergeFlyoutEnable",
                false,
                CmdGrpMgr.CreateFilesFromBitmapStrings(createMergeFilesNames));
            // Runs the merge callback immediately; its CmdID opens the merge panel of each main
            // tab.
            CreateMergeFlyoutCallback();

            // Create the Bend flyout group.
            FlyoutGroup bendFlyout = CmdGrpMgr.CreateFlyoutGroup(
                bendFlyoutGroupID,
                "SubD Bend Commands",
                CommandStrings.BendFlyoutTitle,
                CommandStrings.BendFlyoutTips,
                "CreateBendFlyoutCallback",
                "CreateBendFlyoutEnable",
                false,
                null);
            // The bend flyout has no icon list, and its callback runs straight after creation like
            // the others.
            CreateBendFlyoutCallback();

            // Create the Miscellaneous flyouts.
            string[] miscFilesNames = { "SolidWorksImporter.Resources.miscTools_20.bmp", "SolidWorksImporter.Resources.miscTools_32.bmp", "SolidWorksImporter.Resources.miscTools_40.bmp", "SolidWorksImporter.Resources.miscTools_64.bmp", "SolidWorksImporter.Resources.miscTools_96.bmp", "SolidWorksImporter.Resources.miscTools_128.bmp" };
            // The miscellaneous flyout takes the miscTools image series, and its CmdID shares the
            // alignment panel on each main tab.
            FlyoutGroup miscFlyout = CmdGrpMgr.CreateFlyoutGroup(
                miscFlyoutGroupID,
                "SubD Miscellaneous Commands",
                CommandStrings.MiscellaneousFlyoutTitle,
                CommandStrings.MiscellaneousFlyoutTips,
                "MiscellaneousFlyoutCallback",
                "MiscellaneousFlyoutEnable",
                false,
                CmdGrpMgr.CreateFilesFromBitmapStrings(miscFilesNames));
            // Runs the miscellaneous callback immediately after creation, before the tab layout
            // uses the flyout's ID.
            MiscellaneousFlyoutCallback();

            // Create the Level Of Detail flyout group.
            string[] lodFilesNames = { "SolidWorksImporter.Resources.LOD_20.bmp", "SolidWorksImporter.Resources.LOD_32.bmp", "SolidWorksImporter.Resources.LOD_40.bmp", "SolidWorksImporter.Resources.LOD_64.bmp", "SolidWorksImporter.Resources.LOD_96.bmp", "SolidWorksImporter.Resources.LOD_128.bmp" };
            // The level-of-detail flyout takes the LOD image series and is later grouped in one
            // panel with the mirror and boundary flyouts.
            FlyoutGroup lodFlyout = CmdGrpMgr.CreateFlyoutGroup(
                levelOfDetailFlyoutGroupID,
                "Level Of Detail Commands",
                CommandStrings.LODFlyoutTitle,
                CommandStrings.LODFlyoutTips,
                "LevelOfDetailFlyoutCallback",
                "LevelOfDetailFlyoutEnable",
                false,
                CmdGrpMgr.CreateFilesFromBitmapStrings(lodFilesNames));
            // Runs the level-of-detail callback right after creation.
            LevelOfDetailFlyoutCallback();

            // The mirror flyout is registered under symmetryFlyoutGroupID with the symmetry
            // callback and enable names, while its title comes from UI_MirrorGroupTitle; no icon
            // list is given.
            FlyoutGroup symmetryFlyout = CmdGrpMgr.CreateFlyoutGroup(
                symmetryFlyoutGroupID,
                "Mirror Commands",
                CommandStrings.UI_MirrorGroupTitle,
                CommandStrings.MirrorFlyoutTooltip,
                "SymmetryFlyoutCallback",
                "SymmetryFlyoutEnable",
                false,
                null);
            // Runs the symmetry callback right after creation.
            SymmetryFlyoutCallback();

            // This constraint flyout is the only one created with true as the seventh argument;
            // every other flyout in this method passes false. It is kept as constrainFlyout,
            // separate from constraintFlyout, the CommandGroup returned by AddConstraintMenu, and
            // the constraint panel uses both.
            FlyoutGroup constrainFlyout = CmdGrpMgr.CreateFlyoutGroup(
                constraintFlyoutGroupID,
                "Constraint Commands",
                CommandStrings.UI_ConstraintGroup_Title,
                CommandStrings.UI_ConstraintGroup_ToolTip,
                "ConstraintFlyoutCallback",
                "ConstraintFlyoutEnable",
                true,
                null);
            // Runs the constraint callback right after creation.
            ConstraintFlyoutCallback();

            // Holds the alignmentTools image series, six names in the same suffix order as the
            // other icon arrays.
            string[] alignmentFilesNames = { "SolidWorksImporter.Resources.alignmentTools_20.bmp", "SolidWorksImporter.Resources.alignmentTools_32.bmp", "SolidWorksImporter.Resources.alignmentTools_40.bmp", "SolidWorksImporter.Resources.alignmentTools_64.bmp", "SolidWorksImporter.Resources.alignmentTools_96.bmp", "SolidWorksImporter.Resources.alignmentTools_128.bmp" };
            // The alignment flyout's CmdID is placed first in the panel that also holds the
            // miscellaneous and advanced flyouts.
            FlyoutGroup alignflyout = CmdGrpMgr.CreateFlyoutGroup(
                alignmentFlyoutGroupID,
                "Alignment Commands",
                CommandStrings.AlignmentFlyoutTitle,
                CommandStrings.AlignmentFlyoutTips,
                "AlignmentFlyoutCallback",
                "AlignmentFlyoutEnable",
                false,
                CmdGrpMgr.CreateFilesFromBitmapStrings(alignmentFilesNames));
            // Runs the alignment callback right after creation.
            AlignmentFlyoutCallback();

            // The boundary flyout passes null for its icons, and its CmdID closes the
            // level-of-detail panel.
            FlyoutGroup boundaryFlyout = CmdGrpMgr.CreateFlyoutGroup(
                boundaryFlyoutGroupID,
                "Boundary Commands",
                CommandStrings.UI_BoundaryGroupTitle,
                CommandStrings.UI_BoundaryToolsTip,
                "BoundaryFlyoutCallback",
                "BoundaryFlyoutEnable",
                false,
                null);
            // Runs the boundary callback right after creation.
            BoundaryFlyoutCallback();

            // Create Advanced flyout.
            string[] dialogsFilesNames = { "SolidWorksImporter.Resources.dialogs_20.bmp", "SolidWorksImporter.Resources.dialogs_32.bmp", "SolidWorksImporter.Resources.dialogs_40.bmp", "SolidWorksImporter.Resources.dialogs_64.bmp", "SolidWorksImporter.Resources.dialogs_96.bmp", "SolidWorksImporter.Resources.dialogs_128.bmp" };
            // The Advanced flyout takes its images from the dialogs image series.
            FlyoutGroup advancedFlyout = CmdGrpMgr.CreateFlyoutGroup(
                advancedFlyoutGroupID,
                "Advanced Commands",
                CommandStrings.UI_AdvGrpFlyoutTitle,
                CommandStrings.UI_AdvGrpFlyoutTooltip,
                "CreateAdvancedFlyoutCallBack",
                "CreateAdvancedFlyoutEnable",
                false,
                CmdGrpMgr.CreateFilesFromBitmapStrings(dialogsFilesNames));
            CreateDialogsFlyoutCallBack();

            // The normals flyout is created without icons.
            FlyoutGroup flipNormalsFlyout = CmdGrpMgr.CreateFlyoutGroup(
                flipNormalsFlyoutGroupID,
                "Flip Mesh Normals Commands",
                CommandStrings.UI_Normals_FlyoutGrp_Title,
                CommandStrings.UI_Normals_FlyoutGrp_Tips,
                "AddNormalsFlyoutCallback",
                "AddNormalsFlyoutEnable",
                false,
                null);
            // Runs the normals callback right after creation.
            AddNormalsFlyoutCallback();

            // The edit-mesh flyout is created without icons.
            FlyoutGroup editMeshFlyout = CmdGrpMgr.CreateFlyoutGroup(
                editMeshFlyoutGroupID,
                "Edit Mesh Commands",
                CommandStrings.UI_EditMesh_FlyoutGrp_Title,
                CommandStrings.UI_EditMesh_FlyoutGrp_Tips,
                "AddEditMeshFlyoutCallback",
                "AddEditMeshFlyoutEnable",
                false,
                null);
            // Runs the edit-mesh callback right after creation.
            AddEditMeshFlyoutCallback();


            #endregion

            // Assembly, drawing and part documents each get the same tab. Each pass of the loop
            // handles one type on its own, so the three tabs are looked up, kept or rebuilt
            // independently.
            int[] docTypeFlags = { (int)swDocumentTypes_e.swDocASSEMBLY, (int)swDocumentTypes_e.swDocDRAWING, (int)swDocumentTypes_e.swDocPART };

            foreach (int docType in docTypeFlags)
            {
                CommandTab cmdTab;
                // Looks up an existing tab by its localized title for this document type; null
                // means no tab with that title is registered for it.
                cmdTab = iCmdMgr.GetCommandTab(docType, CommandStrings.UI_DropdownTitle);
                // Because && binds tighter than ||, this test reads (tab exists and GetDataResult
                // is false) or IgnorePrev. The inner test then removes the tab only when it exists
                // and IgnorePrev is set. For example, with an existing tab, GetDataResult false
                // and IgnorePrev false, the outer test is true but the inner one is false, so the
                // tab is kept. The net rule is that an existing tab is kept unless IgnorePrev is
                // true.
                if (cmdTab != null && CmdGrpMgr.GetDataResult == false || CmdGrpMgr.IgnorePrev)
                {
                    if (cmdTab != null && CmdGrpMgr.IgnorePrev)
                    {
                        // The tab is removed and the local is set to null, which sends the code
                        // into the rebuild branch below so the tab is recreated with the current
                        // layout.
                        iCmdMgr.RemoveCommandTab(cmdTab);
                        cmdTab = null;
                    }
                }

                //if cmdTab is null, it must be first run, create tab for each doc dype
                if (cmdTab == null)
                {
                    // A new tab is created only when none was found or the old one was just
                    // removed. A tab that was kept gets no panels added here, so its existing
                    // layout stays as it is.
                    cmdTab = iCmdMgr.AddCommandTab(docType, CommandStrings.UI_DropdownTitle);


                    #region Create Button for Create SubD flyout group.
                    // Every panel in this method is built the same way. AddButtonPanel opens it on
                    // the tab, AddButton calls append buttons, and ActivateButtons closes it
                    // before the next panel starts. All panels of the main tab go through
                    // basicToolsOne, even when the commands belong to other groups, as the CmdID
                    // and GetCommandID arguments show.
                    basicToolsOne.AddButtonPanel(cmdTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextBelow);
                    basicToolsOne.AddButton(createSubDFlyout.CmdID, 34);
                    basicToolsOne.ActivateButtons();
                    #endregion

                    #region Create Buttons for Create Extrude flyout group.
                    // The extrude panel mixes one flyout button, given by CmdID, with two commands
                    // given by label together with a horizontal text setting.
                    basicToolsOne.AddButtonPanel(cmdTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(createExtrudeFlyout.CmdID, 36);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_InsertLoops, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_OffsetLoops, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.ActivateButtons();
                    #endregion
                    #region Create Buttons for Bend flyout group.
                    // The three edge commands in this panel are named only by label, with no
                    // display argument.
                    basicToolsOne.AddButtonPanel(cmdTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_HardEdge);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_SmoothEdge);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_Chamfer);
                    basicToolsOne.ActivateButtons();
                    #endregion

                    #region Create Buttons for Erase, Delete and Bridge.
                    // Erase, Delete and Bridge are added by label alone, so they take whatever
                    // display the label-only AddButton overload applies.
                    basicToolsOne.AddButtonPanel(cmdTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_Erase);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_Delete);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_Bridge);
                    basicToolsOne.ActivateButtons();
                    #endregion

                    #region Create Buttons for Create Merge flyout group and Insert Edges.
                    // The merge and face-fill flyouts, given by CmdID, share this panel with the
                    // Insert Edges command, given by label.
                    basicToolsOne.AddButtonPanel(cmdTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(createMergeFlyout.CmdID, 36);
                    basicToolsOne.AddButton(createFaceFillFlyout.CmdID, 36);
                    basicToolsOne.AddButton(CommandStrings.UIPolyMod_Lbl_InsertEdges, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.ActivateButtons();
                    #endregion
                    #region Create Buttons for Level Of Detail, Mirror and Boundary flyout groups.
                    // Three flyouts, for level of detail, mirror and boundary, sit together in one
                    // panel, each given by CmdID.
                    basicToolsOne.AddButtonPanel(cmdTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(lodFlyout.CmdID, 36);
                    basicToolsOne.AddButton(symmetryFlyout.CmdID, 36);
                    basicToolsOne.AddButton(boundaryFlyout.CmdID, 36);
                    basicToolsOne.ActivateButtons();
                    #endregion
                    #region Create Buttons for Relax and Curve Selected and SubD Spin.
                    // Relax, curve and spin-edge commands are added by label into one panel.
                    basicToolsOne.AddButtonPanel(cmdTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_RelaxSelected);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_CurveSelected);
                    basicToolsOne.AddButton(CommandStrings.UISubDMod_Lbl_SubDSpinEdge);
                    basicToolsOne.ActivateButtons();
                    #endregion
                    #region Creat Buttons for Constrain menu.
                    // Five commands are taken from the AddConstraintMenu group through
                    // GetCommandID using their labels, so each string must be a label in that
                    // group. The constraint flyout itself comes last.
                    basicToolsOne.AddButtonPanel(cmdTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(constraintFlyout.GetCommandID(CommandStrings.UISubDMod_Lbl_ConstrainToFace));
                    basicToolsOne.AddButton(constraintFlyout.GetCommandID(CommandStrings.UISubDMod_Lbl_ConstrainToEdge));
                    basicToolsOne.AddButton(constraintFlyout.GetCommandID(CommandStrings.UISubDMod_Lbl_ConstrainToVertex));
                    basicToolsOne.AddButton(constraintFlyout.GetCommandID(CommandStrings.UISubDMod_Lbl_RemoveReferenceConstraint));
                    basicToolsOne.AddButton(constraintFlyout.GetCommandID(CommandStrings.UISubDMod_Lbl_OverrideTangency));
                    basicToolsOne.AddButton(constrainFlyout.CmdID, 36);
                    basicToolsOne.ActivateButtons();
                    #endregion

                    // Create alignment flyout.
                    basicToolsOne.AddButtonPanel(cmdTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    // The alignment, miscellaneous and advanced flyouts share one panel.
                    basicToolsOne.AddButton(alignflyout.CmdID, 36);
                    basicToolsOne.AddButton(miscFlyout.CmdID, 36);
                    basicToolsOne.AddButton(advancedFlyout.CmdID, 36);
                    basicToolsOne.ActivateButtons();

                    // Create Shader flyout.
                    basicToolsOne.AddButtonPanel(cmdTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    // Shader command IDs are looked up by title in the group that
                    // AddShaderDisplayMenu returned, and the text display enum is cast to int for
                    // this AddButton overload.
                    basicToolsOne.AddButton(shaderCmds.GetCommandID(CommandStrings.UIViewing_Title_Zebra), (int)swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(shaderCmds.GetCommandID(CommandStrings.UIViewing_Title_DraftAngle), (int)swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(shaderCmds.GetCommandID(CommandStrings.UIViewing_Title_Curvature), (int)swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(shaderCmds.GetCommandID(CommandStrings.UIViewing_Title_Standard), (int)swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(shaderCmds.GetCommandID(CommandStrings.UIViewing_Title_Phong), (int)swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.AddButton(shaderCmds.GetCommandID(CommandStrings.UIViewing_Title_HDRI), (int)swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    basicToolsOne.ActivateButtons();

                    // Add buttons for Help tool (?).
                    basicToolsOne.AddButtonPanel(cmdTab,
                        swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    // The HDRI settings command comes from the shader group, while the help button
                    // next to it comes from the main group.
                    basicToolsOne.AddButton(shaderCmds.GetCommandID(CommandStrings.UIViewing_Title_HDRISettings),
                        (int)swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                    // Help is looked up by label in cmdGroup rather than in a sub-menu, relying on
                    // the Help item added to cmdGroup before ActivateAllMenus.
                    basicToolsOne.AddButton(cmdGroup.GetCommandID(CommandStrings.UI_Lbl_Help));
                    basicToolsOne.ActivateButtons();
                }

                // The retopology tab is handled inside the same per-document loop, so each
                // document type gets its own retopology tab, or none when the retopo group is
                // null.
                if (retopoFlyout != null)
                {
                    // An existing tab under this literal title is removed on every run, whatever
                    // the flags say, before the tab under UI_RetopoTitle is checked.
                    string uiRetopoDropdownTitle = "Power Surfacing Retopo";
                    CommandTab retopoTab;
                    retopoTab = iCmdMgr.GetCommandTab(docType, uiRetopoDropdownTitle);
                    if (retopoTab != null)
                    {
                        iCmdMgr.RemoveCommandTab(retopoTab);
                    }
                    // The local is cleared so that the lookup below by the localized title starts
                    // fresh.
                    retopoTab = null;

                    retopoTab = iCmdMgr.GetCommandTab(docType, CommandStrings.UI_RetopoTitle);
                    // Uses the same precedence and keep-or-rebuild rule as the main tab: an
                    // existing retopology tab is removed only when IgnorePrev is set.
                    if (retopoTab != null && CmdGrpMgr.GetDataResult == false || CmdGrpMgr.IgnorePrev)
                    {
                        if (retopoTab != null && CmdGrpMgr.IgnorePrev)
                        {
                            iCmdMgr.RemoveCommandTab(retopoTab);
                            retopoTab = null;
                        }
                    }

                    //if retopoTab is null, it must be first run, create tab for each doc dype
                    if (retopoTab == null)
                    {
                        // A retopology tab is created only when none exists or it was just
                        // removed. All of its panels are built through retopoFlyout, with buttons
                        // named by label.
                        retopoTab = iCmdMgr.AddCommandTab(docType, CommandStrings.UI_RetopoTitle);

                        // The first panel gathers the reference-mesh edit, offset and smooth
                        // commands with horizontal text.
                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_EditReferenceMesh);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_MeshOffset);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_MeshSmooth);
                        retopoFlyout.ActivateButtons();

                        // This panel holds the commands for creating a mesh from a reference or
                        // adding to one.
                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_NewPolyWithReference);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_AddToMesh);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_NewPolyFromReference);
                        retopoFlyout.ActivateButtons();

                        // QuadWrap is placed alone in a panel with text below its icon.
                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextBelow);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_QuadWrap);
                        retopoFlyout.ActivateButtons();

                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                        // Adding and removing reference constraints sits next to snapping to
                        // reference geometry; the remove-constraint label is also used on the main
                        // tab through the constraint group.
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_AddReferenceConstraint);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_RemoveReferenceConstraint);
                        retopoFlyout.AddButton(CommandStrings.UISubDModeling_Lbl_SnapToRefGeo);
                        retopoFlyout.ActivateButtons();

                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextBelow);
                        // The drawing and filling commands share a text-below panel.
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_DrawEdges);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_PaintFaces);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_SubDQuadFill);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_QuadFill);
                        retopoFlyout.ActivateButtons();

                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextBelow);
                        // Merge vertices, Insert Edges and Bridge use the same label strings that
                        // the main tab uses through basicToolsOne.
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_MergeVerts);
                        retopoFlyout.AddButton(CommandStrings.UIPolyMod_Lbl_InsertEdges);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_Bridge);
                        retopoFlyout.ActivateButtons();
                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextHorizontal);
                        // Glue edge list, face grid and wrap-around are placed in a
                        // horizontal-text panel.
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_GlueEdgeList);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_FaceGrid);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_WrapAround);
                        retopoFlyout.ActivateButtons();

                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextBelow);
                        // SubD smooth is paired with Relax Selected, which also appears on the
                        // main tab.
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_SubDSmooth);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_RelaxSelected);
                        retopoFlyout.ActivateButtons();

                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextBelow);
                        // The two isolate commands, for open edges and self-intersections, share
                        // one panel.
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_IsolateOpenEdges);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_IsolateSelfIntersections);
                        retopoFlyout.ActivateButtons();

                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextBelow);
                        // This panel mixes commands from several string families, UISubDApp,
                        // UISubDMod and UIViewing, and looks each one up by its label in the
                        // retopo group.
                        retopoFlyout.AddButton(CommandStrings.UISubDApp_Lbl_AddInterpolationMesh);
                        retopoFlyout.AddButton(CommandStrings.UISubDApp_Lbl_UpdateShrinkWrap);
                        retopoFlyout.AddButton(CommandStrings.UISubDMod_Lbl_BrepTweakRemoveAll);
                        retopoFlyout.AddButton(CommandStrings.UIViewing_Title_Distance);
                        retopoFlyout.ActivateButtons();
                        retopoFlyout.AddButtonPanel(retopoTab, swCommandTabButtonTextDisplay_e.swCommandTabButton_TextBelow);
                        retopoFlyout.ActivateButtons();
                    }
                }
            }
        }
    }
}
