/*
 * Builds the add-in's nested command menus and, when the saved version string no longer matches
 * the running one, strips its own command tabs so they can be rebuilt.
 * NeedToResetPowerSurfacingTabs compares GlobalOptionsWindow.s_options.CurrentVersion with
 * GetTitleWithVersion(), stores and saves the new value, then walks the command tabs of assembly,
 * drawing and part documents and removes those titled CommandStrings.UI_DropdownTitle or
 * CommandStrings.UI_RetopoTitle. Each Add...Menu method creates one command group through
 * CmdGrpMgr, with a title that joins UI_DropdownTitle and a group title by a backslash, adds its
 * items and then finalizes the group. Items name their handlers either as callback and enable
 * method strings or as a CommandLabels value. Only the shader and constraint builders hand the
 * finished group back to the caller.
 */
using Microsoft.CSharp.RuntimeBinder;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SolidWorksTools;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Functionality;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Functionality;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands.Commands;
using Teltazo.VPGASubObjectCommands.Functionality.Editors;
using Teltazo.VPGASubObjectCommands.Graphics;
using Teltazo.VPGASubObjectCommands.Graphics.Externals;
using Teltazo.VPGASubObjectCommands.Interfaces.Group_of_Points.Interface;
using Teltazo.VPGASubObjectCommands.Interfaces.Mesh.Interface;
using Teltazo.VPGASubObjectCommands.Interfaces.Modeling.Interface;
using Teltazo.VPGASubObjectCommands.Utilities;
using Teltazo.VPGASubObjectCommands.UtilityWindows;
using Teltazo.VPGASubObjectCommands.Wizards;
using System.Reflection.Emit;
using Teltazo.VPGABrepCmdModes;
using Teltazo.VPGABrepCmdModes.Modes;
using Teltazo.VPGABrepCmdModes.Functionality;
using System.Xml.XPath;

namespace SolidWorksImporter
{
    #region SolidWorks Integration Logic

    /// <summary>
    /// SolidWorks-Specific Code
    /// </summary>
    public partial class SwAddin : SolidWorks.Interop.swpublished.ISwAddin, SolidWorks.Interop.swpublished.ISwComFeature
    {
        #region Private Functions

        /// <summary>
        /// Returns true only when a stored options object exists and its CurrentVersion differed
        /// from the running title and version; in that case the new version is saved and the
        /// matching command tabs are removed. When s_options is null or the versions already match,
        /// nothing is touched and false is returned.
        /// </summary>
        private bool NeedToResetPowerSurfacingTabs(bool remove=true)
        {
            // Stays false unless the version check below finds a mismatch, and it alone decides
            // whether the tab pass runs and what the method returns.
            bool tabsRemoved = false;
            // With no loaded options there is no stored version to compare, so the method falls
            // through with tabsRemoved still false.
            if (GlobalOptionsWindow.s_options != null)
            {
                // The running title and version string; it is both the value compared and the
                // value written back.
                string currentVersion = GetTitleWithVersion();
                // A plain string comparison, so any difference in the title or version text, even
                // a single character, counts as a new version.
                if (GlobalOptionsWindow.s_options.CurrentVersion != currentVersion)
                {
                    // reset user's tabs
                    GlobalOptionsWindow.s_options.CurrentVersion = currentVersion;
                    // The version is written first, so a second call in the same session finds a
                    // match and returns false without removing tabs again.
                    tabsRemoved = true;

                    // Saving goes through the options window instance; when it is null the new
                    // version is set in memory but not saved by this method.
                    GlobalOptionsWindow opts = this.OptionsWindow;
                    if (opts != null)
                    {
                        // The current thread's UI culture is set to the culture held by
                        // GlobalOptionsWindow before SaveConfig runs, so the save happens under
                        // that culture rather than whatever the thread had.
                        Thread.CurrentThread.CurrentUICulture = GlobalOptionsWindow.CurrentUICulture;
                        opts.SaveConfig();
                    }
                }
            }
            // Reached only after a version mismatch; the same three document types are processed
            // in turn and each is handled on its own.
            if (tabsRemoved)
            {
                // for all documents
                int j = -1;
                // Tabs are registered separately per document type, so assembly, drawing and part
                // documents each have their tabs enumerated and cleaned.
                foreach (int docType in new int[] { (int)swDocumentTypes_e.swDocASSEMBLY, (int)swDocumentTypes_e.swDocDRAWING, (int)swDocumentTypes_e.swDocPART })
                {
                    j++;

                    // CommandTabs returns a COM array as object; the as-cast yields null when
                    // there are no tabs or the result is not an object array, and that document
                    // type is then skipped.
                    object[] ar = iCmdMgr.CommandTabs(docType) as object[];
                    // The found flags and indices below are reset per document type, so a match in
                    // one type does not affect the next.
                    if (ar != null)
                    {
                        int len = ar.Length;
                        bool retopoFound = false;
                        bool shapingFound = false;
                        int shapingIndex = -1;
                        int retopoIndex = -1;
                        int visibleCheck = 0;
                        // For tabs [X, Dropdown, Y, Dropdown], i = 1 sets shapingFound and
                        // shapingIndex = 1 and removes that tab; i = 3 is a second Dropdown, so
                        // the duplicate branch removes it, falling back to removing ar[1] if that
                        // fails.
                        for (int i = 0; i < len; i++)
                        {
                            CommandTab cmdTab = (CommandTab)ar[i];
                            string name = cmdTab.Name;
                            bool visibility = cmdTab.Visible;
                            bool active = cmdTab.Active;
                            // Taken only for a tab with the dropdown title after the first one has
                            // been seen, so every repeated tab of that name is removed here.
                            if (shapingFound && name == CommandStrings.UI_DropdownTitle)
                            {
                                bool removed = iCmdMgr.RemoveCommandTab(cmdTab);
                                // When the duplicate cannot be removed directly, the first tab of
                                // the same name, held in the array at shapingIndex, is removed
                                // instead; the result of that second attempt is not checked.
                                if (!removed)
                                {
                                    // force it to be removed because we added it when we had its window id
                                    CommandTab c2 = (CommandTab)ar[shapingIndex];
                                    bool removed2 = iCmdMgr.RemoveCommandTab(c2);
                                }
                            }
                            else if (retopoFound && name == CommandStrings.UI_RetopoTitle)
                            {
                                // Mirrors the dropdown case for repeated UI_RetopoTitle tabs,
                                // falling back to the first one found at retopoIndex when removal
                                // fails.
                                bool removed = iCmdMgr.RemoveCommandTab(cmdTab);
                                if (!removed)
                                {
                                    // force it to be removed because we added it when we had its window id
                                    CommandTab c2 = (CommandTab)ar[retopoIndex];
                                    bool removed2 = iCmdMgr.RemoveCommandTab(c2);
                                }
                            }
                            else
                            {
                                // First tab with the dropdown title: its position is recorded so
                                // later duplicates have a fallback target for removal.
                                if (!shapingFound && name == CommandStrings.UI_DropdownTitle)
                                {
                                    shapingFound = true;
                                    shapingIndex = i;
                                    // This block runs only when tabsRemoved is true, so visibility
                                    // is always forced to false here and the first matching tab is
                                    // always removed, whatever Visible reported.
                                    if (tabsRemoved)
                                    {
                                        visibility = false; // force it, in case all are lost from registry
                                    }
                                    if (visibility)
                                    {
                                        visibleCheck++;
                                    }
                                    else
                                    {
                                        // Removing the first tab as well means no tab with this
                                        // title is left for this document type after the pass.
                                        iCmdMgr.RemoveCommandTab(cmdTab);
                                    }
                                }
                                // Checked independently of the dropdown test, with the same
                                // first-match handling for UI_RetopoTitle.
                                if (!retopoFound && name == CommandStrings.UI_RetopoTitle)
                                {
                                    retopoFound = true;
                                    retopoIndex = i;
                                    if (tabsRemoved)
                                    {
                                        visibility = false; // force it, in case all are lost from registry
                                    }
                                    if (visibility)
                                    {
                                        visibleCheck++;
                                    }
                                    else
                                    {
                                        iCmdMgr.RemoveCommandTab(cmdTab);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // True tells the caller the version changed and the tabs for both titles were cleared
            // in this call.
            return tabsRemoved;
        }

        /// <summary>
        /// Builds the creation submenu of primitive and import-from-geometry commands under the
        /// dropdown title.
        /// </summary>
        private void AddCreationMenu()
        {
            // The backslash in the title nests this group under UI_DropdownTitle; the second
            // argument is a fixed English tooltip and the third is 0.
            CommandGroup cmdGroup = CmdGrpMgr.CreateCommandGroup
                (CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.UI_CreationToolsGroupTitle,
                 "Creation Tools",
                 0);

            // Callback and enable handlers are passed as method-name strings, so the compiler does
            // not check that methods with these names exist; renaming a handler requires changing
            // the string here too.
            cmdGroup.AddCommandItem(CommandStrings.UIPrim_Lbl_CreateBox,
                                    CommandStrings.UIPrim_Tip_CreateBox,
                                    109,
                                    "CreateBoxPrimitive",
                                    "IsNotInEditingModeOrEditingSubD");

            cmdGroup.AddCommandItem(CommandStrings.UIPrim_Lbl_CreateTorus,
                                    CommandStrings.UIPrim_Tip_CreateTorus,
                                    110,
                                    "CreateTorusPrimitive",
                                    "IsNotInEditingModeOrEditingSubD");

            cmdGroup.AddCommandItem(CommandStrings.UIPrim_Lbl_CreateCylinder,
                CommandStrings.UIPrim_Tip_CreateCylinder,
                    108,
                    "CreateCylinderPrimitive",
                    "IsNotInEditingModeOrEditingSubD");

            cmdGroup.AddCommandItem(CommandStrings.UIPrim_Lbl_CreatePlanar,
                                    CommandStrings.UIPrim_Tip_CreatePlanar,
                                    106,
                                    "CreatePlanePrimitive",
                                    "IsNotInEditingModeOrEditingSubD");

            cmdGroup.AddCommandItem(CommandStrings.UIPrim_Lbl_CreateCone,
                                    CommandStrings.UIPrim_Tip_CreateCone,
                                    107,
                                    "CreateConePrimitive",
                                    "IsNotInEditingModeOrEditingSubD");

            // The sketch and surface items use a different enable method than the primitives,
            // IsNotEditingModeAndHasActiveDoc, so they follow their own enable rule.
            cmdGroup.AddCommandItem(CommandStrings.UIPrim_Lbl_CreateFromSketch,
                                    CommandStrings.UIPrim_Tip_CreateFromSketch,
                                    111,
                                    "CreateFromSketch",
                                    "IsNotEditingModeAndHasActiveDoc");

            cmdGroup.AddCommandItem(CommandStrings.UIPrim_Lbl_CreateFromSurf,
                                    CommandStrings.UIPrim_Tip_CreateFromSurf,
                                    112,
                                    "CreateFromSurface",
                                    "IsNotEditingModeAndHasActiveDoc");

            // Shares the enable rule of the primitive items above rather than the sketch and
            // surface items.
            cmdGroup.AddCommandItem(CommandStrings.UIPrim_Lbl_CreateByDrawingOnPlane,
                                    CommandStrings.UIPrim_Tip_CreateByDrawingOnPlane,
                                    118,
                                    "CreateByDrawingOnPlane",
                                    "IsNotInEditingModeOrEditingSubD");
            
            // Called once every item has been added, closing the group.
            cmdGroup.FinalizeGroup(true);
        }

        /// <summary>
        /// Builds the save submenu; the four ExportMesh callbacks are separate method names, so
        /// each item reaches its own handler.
        /// </summary>
        private void AddExportMenu()
        {
            // Nested under the dropdown title the same way as the other groups, with a fixed
            // English tooltip.
            CommandGroup cmdGroup = CmdGrpMgr.CreateCommandGroup
                (CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.UI_SaveGroupTitle,
                 "Save Commands",
                 0);

            // Several export items pass the same number, 66, as their third argument while calling
            // different handlers.
            cmdGroup.AddCommandItem(CommandStrings.UI_Lbl_SaveCtrlMesh,
                                    CommandStrings.UI_Tip_SaveCtrlMesh,
                                    66,
                                    "ExportMesh1",
                                    "IsEditingModeAndSelectionModeAndNotCreating");

            // Uses an enable method that also requires a face selection, unlike the neighbouring
            // items.
            cmdGroup.AddCommandItem(CommandStrings.UI_Lbl_SaveSelectedCtrlMesh,
                                    CommandStrings.UI_Tip_SaveSelectedCtrlMesh,
                                    66,
                                    "ExportMesh2",
                                    "IsEditingModeAndSelectionModeAndNotCreatingWithFaceSelection");

            cmdGroup.AddCommandItem(CommandStrings.UI_Lbl_SaveSubDMesh,
                                    CommandStrings.UI_Tip_SaveSubDMesh,
                                    67,
                                    "ExportMesh3",
                                    "IsEditingModeAndSelectionModeAndNotCreating");

            cmdGroup.AddCommandItem(CommandStrings.UI_Lbl_SaveScene,
                                    CommandStrings.UI_Tip_SaveScene,
                                    68,
                                    "ExportScene",
                                    "IsEditingModeAndSelectionModeAndNotCreating");

            // Enabled by a method that also requires a reference mesh to be present.
            cmdGroup.AddCommandItem(CommandStrings.UI_Lbl_SaveRefMesh,
                                    CommandStrings.UI_Tip_SaveRefMesh,
                                    66,
                                    "ExportMesh4",
                                    "IsEditingModeAndSelectionModeAndHaveReferenceMesh");

            // Closes the save group after its five items.
            cmdGroup.FinalizeGroup(true);
        }

        /// <summary>
        /// Builds a two-item submenu whose group title comes from
        /// CommandStrings.File_Lbl_ImportToCurrent.
        /// </summary>
        private void AddImportToCurrentMenu()
        {
            // The fixed tooltip covers import and open commands; both items share one enable
            // method.
            CommandGroup cmdGroup = CmdGrpMgr.CreateCommandGroup
                (CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.File_Lbl_ImportToCurrent,
                 "Import/Open Commands",
                 0);

            // ImportSubDToCurrent and ImportRefToCurrent are named as callback strings and must
            // exist under these exact names.
            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_ImportSubd,
                                    CommandStrings.UISubDMod_Tip_ImportSubd,
                                    67,
                                    "ImportSubDToCurrent",
                                    "IsEditingModeAndSelectionModeAndNotCreating");

            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_ImportRefMesh,
                                    CommandStrings.UISubDMod_Tip_ImportRefMesh,
                                    66,
                                    "ImportRefToCurrent",
                                    "IsEditingModeAndSelectionModeAndNotCreating");

            cmdGroup.FinalizeGroup(true);
        }

        /// <summary>
        /// Builds a one-item submenu titled by CommandStrings.UISubDMod_Lbl_CreateRefMesh.
        /// </summary>
        private void AddExtractReferenceMenu()
        {
            CommandGroup cmdGroup = CmdGrpMgr.CreateCommandGroup
                (CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.UISubDMod_Lbl_CreateRefMesh,
                 "Reference Mesh Commands",
                 0);

            // Its enable method, EnableExtractReferenceMesh, is used by no other item in this
            // document.
            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_CreateRefMeshSelBody,
                                    CommandStrings.UISubDMod_Tip_CreateRefMeshSelBody,
                                    66,
                                    "ExtractReferenceMeshFromBody",
                                    "EnableExtractReferenceMesh");

            cmdGroup.FinalizeGroup(true);
        }

        /// <summary>
        /// Builds the selection submenu; unlike the groups above, these items pass a CommandLabels
        /// value as the fourth argument and no enable method string.
        /// </summary>
        private void AddSelectionMenu()
        {
            CommandGroup cmdGroup = CmdGrpMgr.CreateCommandGroup
                (CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.UI_SelectionGroupTitle,
                 "Selection",
                 0);

            // Each selection item pairs a label, a tip, a number and a CommandLabels entry; how
            // the label is dispatched is left to AddCommandItem.
            cmdGroup.AddCommandItem(CommandStrings.UISubDApp_Lbl_SelAny,
                                    CommandStrings.UISubDApp_Tip_SelAny,
                                    9,
                                    CommandLabels.SelectAny);

            cmdGroup.AddCommandItem(CommandStrings.UISubDApp_Lbl_Verts,
                                    CommandStrings.UISubDApp_Tip_Verts,
                                    3,
                                    CommandLabels.VertexSelection);

            cmdGroup.AddCommandItem(CommandStrings.UISubDApp_Lbl_Edges,
                                    CommandStrings.UISubDApp_Tip_Edges,
                                    4,
                                    CommandLabels.EdgeSelection);

            cmdGroup.AddCommandItem(CommandStrings.UISubDApp_Lbl_Faces,
                                    CommandStrings.UISubDApp_Tip_Faces,
                                    5,
                                    CommandLabels.FaceSelection);

            cmdGroup.AddCommandItem(CommandStrings.UISubDApp_Lbl_ELoop,
                                    CommandStrings.UISubDApp_Tip_ELoop,
                                    6,
                                    CommandLabels.EdgeLoopSelection);

            cmdGroup.AddCommandItem(CommandStrings.UISubDApp_Lbl_ERing,
                                    CommandStrings.UISubDApp_Tip_ELoop,
                                    7,
                                    CommandLabels.EdgeRingSelection);

            cmdGroup.AddCommandItem(CommandStrings.UISubDApp_Lbl_FRing,
                                    CommandStrings.UISubDApp_Tip_FRing,
                                    8,
                                    CommandLabels.FaceRingSelection);

            // A spacer with argument -1 separates the selection-mode items above from the
            // select-all and selection-editing items below.
            cmdGroup.AddSpacer(-1);

            // Select all and invert selection follow the spacer, so they sit in the group's second
            // section.
            cmdGroup.AddCommandItem(CommandStrings.UISubDApp_Lbl_SelAll,
                                    CommandStrings.UISubDApp_Tip_SelAll,
                                    11,
                                    CommandLabels.SelectAll);
            
            cmdGroup.AddCommandItem(CommandStrings.UISubDApp_Lbl_InvertSel,
                                    CommandStrings.UISubDApp_Tip_InvertSel,
                                    10,
                                    CommandLabels.InvertSelection);

            // Expand and contract selection pass their own CommandLabels entries and a different
            // tip string than their label prefix suggests for contraction.
            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_ExpandSelection,
                                    CommandStrings.UISubDMod_Tip_ExpandSelection,
                                    80,
                                    CommandLabels.ExpandSelection);

            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_ContractSelection,
                                    CommandStrings.UISubDMod_Tip_ShrinkSelection,
                                    79,
                                    CommandLabels.ContractSelection);

            cmdGroup.FinalizeGroup(true);
        }

        /// <summary>
        /// Builds the view-mode submenu: three display modes, a spacer, then hide and unhide.
        /// </summary>
        private void AddViewingMenu()
        {
            CommandGroup cmdGroup = CmdGrpMgr.CreateCommandGroup
                (CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.UI_ViewModeGroupTitle,
                 "View Modes",
                 0);

            // Display items take a CommandLabels entry in the fourth argument, the same form as
            // the selection items.
            cmdGroup.AddCommandItem( CommandStrings.UISubDApp_Lbl_Control,
                                     CommandStrings.UISubDApp_Tip_Control,
                                     0,
                                     CommandLabels.DisplayControlMesh);

            cmdGroup.AddCommandItem( CommandStrings.UISubDApp_Lbl_SubD,
                                     CommandStrings.UISubDApp_Tip_SubD,
                                     1,
                                     CommandLabels.DisplaySubDMesh);

            cmdGroup.AddCommandItem( CommandStrings.UISubDApp_Lbl_SubDCage,
                                     CommandStrings.UISubDApp_Tip_SubDCage,
                                     2,
                                     CommandLabels.DisplaySubDCage);

            // The spacer divides display mode choices from the hide and unhide actions.
            cmdGroup.AddSpacer(-1);

            // Hide and Unhide pass CommandLabels.Hide and CommandLabels.Unhide, which this builder
            // places after the spacer.
            cmdGroup.AddCommandItem( CommandStrings.UISubDMod_Lbl_Hide,
                                     CommandStrings.UISubDMod_Tip_Hide,
                                     16,
                                     CommandLabels.Hide);

            cmdGroup.AddCommandItem( CommandStrings.UISubDMod_Lbl_UnHide,
                                     CommandStrings.UISubDMod_Tip_UnHide,
                                     18,
                                     CommandLabels.Unhide);

            cmdGroup.FinalizeGroup(true);
        }

        /// <summary>
        /// Builds the shader display submenu and returns the finalized group so the caller can hold
        /// on to it.
        /// </summary>
        private CommandGroup AddShaderDisplayMenu()
        {
            CommandGroup cmdGroup = CmdGrpMgr.CreateCommandGroup
                (CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.UI_ShaderDisplayGroupTitle,
                 "Shader Displays",
                 0);

            // The shader label is written into the callback and enable strings in parentheses, so
            // one ExecuteShader and one EnableShader name serve every shader item, each item
            // carrying its own CommandLabels value as the argument.
            cmdGroup.AddCommandItem(CommandStrings.UIViewing_Title_Standard,
                                    CommandStrings.UIViewing_Standard,
                                    213,
                                    "ExecuteShader(" + CommandLabels.ShaderDisplayDefault + ")",
                                    "EnableShader(" + CommandLabels.ShaderDisplayDefault + ")");

            cmdGroup.AddCommandItem(CommandStrings.UIViewing_Title_Phong,
                                    CommandStrings.UIViewing_Phong,
                                    212,
                                    "ExecuteShader(" + CommandLabels.ShaderDisplayPhong + ")",
                                    "EnableShader(" + CommandLabels.ShaderDisplayPhong + ")");

            cmdGroup.AddCommandItem(CommandStrings.UIViewing_Title_HDRI,
                                    CommandStrings.UIViewing_HDRI,
                                    214,
                                    "ExecuteShader(" + CommandLabels.ShaderDisplayHDRI + ")",
                                    "EnableShader(" + CommandLabels.ShaderDisplayHDRI + ")");

            // The HDRI settings item is the exception: it calls HDRISettingsClicked with
            // IsEditingModeAndNotCreating instead of the parameterized shader pair.
            cmdGroup.AddCommandItem(CommandStrings.UIViewing_Title_HDRISettings,
                                    CommandStrings.UIViewing_Tip_HDRISettings,
                                    215,
                                    "HDRISettingsClicked",
                                    "IsEditingModeAndNotCreating");

            cmdGroup.AddCommandItem(CommandStrings.UIViewing_Title_Zebra,
                                    CommandStrings.UIViewing_Zebra, 
                                    143,
                                    "ExecuteShader(" + CommandLabels.ShaderDisplayZebra + ")",
                                    "EnableShader(" + CommandLabels.ShaderDisplayZebra + ")");

            cmdGroup.AddCommandItem(CommandStrings.UIViewing_Title_DraftAngle,
                                    CommandStrings.UIViewing_DraftAngle,
                                    61,
                                    "ExecuteShader(" + CommandLabels.ShaderDisplayDraftAngle + ")",
                                    "EnableShader(" + CommandLabels.ShaderDisplayDraftAngle + ")");

            cmdGroup.AddCommandItem(CommandStrings.UIViewing_Title_Curvature,
                                    CommandStrings.UIViewing_CurvatureAnalysis,
                                    137,
                                    "ExecuteShader(" + CommandLabels.ShaderDisplayCurvature + ")",
                                    "EnableShader(" + CommandLabels.ShaderDisplayCurvature + ")");

            // Finalized before it is returned, so the caller receives a completed group.
            cmdGroup.FinalizeGroup(true);
            return cmdGroup;
        }

        /// <summary>
        /// Builds the constraints submenu and, like the shader builder, returns the finalized
        /// group.
        /// </summary>
        private CommandGroup AddConstraintMenu()
        {
            CommandGroup cmdGroup = CmdGrpMgr.CreateCommandGroup
                (CommandStrings.UI_DropdownTitle + "\\" + CommandStrings.UI_Constraints_GroupTitle,
                 "Constraints",
                 0);

            // Every constraint item uses the four-argument form with a CommandLabels entry rather
            // than callback and enable strings.
            cmdGroup.AddCommandItem(CommandStrings.UI_Constraints_Lbl_ImportReference,
                                    CommandStrings.UI_Constraints_Tip_ImportReference,
                                    145,
                                    CommandLabels.AddSurfaceConstraint);

            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_ConstrainToFace,
                                    CommandStrings.UISubDMod_Tip_ConstrainToFace,
                                    150,
                                    CommandLabels.ConstrainToFace);
            
            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_ConstrainToEdge,
                                    CommandStrings.UISubDMod_Tip_ConstrainToEdge,
                                    149,
                                    CommandLabels.ConstrainToEdge);

            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_ConstrainToVertex,
                                    CommandStrings.UISubDMod_Tip_ConstrainToVertex,
                                    148,
                                    CommandLabels.ConstrainToVertex);

            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_RemoveReferenceConstraint,
                                    CommandStrings.UISubDMod_Tip_RemoveReferenceConstraint,
                                    151,
                                    CommandLabels.RemoveConstraints);

            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_OverrideTangency,
                                    CommandStrings.UISubDMod_Tip_OverrideTangency,
                                    201,
                                    CommandLabels.OverrideTangency);

            // Clearing reference surfaces and removing all constraints are separate entries with
            // their own labels even though RemoveAllConstraints reuses the number 151 from
            // RemoveConstraints.
            cmdGroup.AddCommandItem(CommandStrings.UI_Constraints_Lbl_ClearReferences,
                                    CommandStrings.UI_Constraints_Tip_ClearReferences,
                                    147,
                                    CommandLabels.ClearReferenceSurfaces);

            cmdGroup.AddCommandItem(CommandStrings.UI_Constraints_Lbl_RemoveAllConstraints,
                                    CommandStrings.UI_Constraints_Tip_RemoveAllConstraints,
                                    151,
                                    CommandLabels.RemoveAllConstraints);

            // Retain ratio, retain offset and spatial constraint each map to a distinct
            // CommandLabels value.
            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_RetainRatio,
                                    CommandStrings.UISubDMod_Tip_RetainRatio,
                                    157,
                                    CommandLabels.RetainRatio);

            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_RetainOffset,
                                    CommandStrings.UISubDMod_Tip_RetainOffset,
                                    158,
                                    CommandLabels.RetainOffset);

            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_SpacialConstraint,
                                    CommandStrings.UISubDMod_Tip_SpacialConstraint,
                                    159,
                                    CommandLabels.SpacialConstraint);

            // The visibility toggle and the bake entry close the list before the group is
            // finalized.
            cmdGroup.AddCommandItem(CommandStrings.UI_Constraints_Lbl_ToggleVisibility,
                                    CommandStrings.UI_Constraints_Tip_ToggleVisibility,
                                    141,
                                    CommandLabels.ToggleReferenceSurfaceVisibility);

            cmdGroup.AddCommandItem(CommandStrings.UISubDMod_Lbl_BakeTweakToLevelOfDetail,
                                    CommandStrings.UISubDMod_Tip_BakeTweakToLevelOfDetail,
                                    174,
                                    CommandLabels.BakeTweakToLevelOfDetail);

            // The group is finalized only after all twelve items are added and is then returned to
            // the caller.
            cmdGroup.FinalizeGroup(true);
            return cmdGroup;
        }

        #endregion

    }

    #endregion
}
