/*
 * Builds and drives the SolidWorks PropertyManager page used while a subdivision body is edited,
 * and switches that page between a selection layout and many command layouts.
 * CreatePropertyManagerPage makes the page once, and AddControls adds each group and host window
 * only while its field is still null. Show then places WinForms panels into those host windows by
 * native handle and displays the page. Each Set... command method swaps the panel inside baseForm,
 * sets the title, message and button states, and mostly goes through SetSelectionOff and UpdateUI,
 * which rebuild and re-show the page. During a file import the setters only record themselves in
 * m_lastSetPage, and Show runs that request later.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using SolidWorksImporter.Resources.Strings;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksImporter
{
    /// <summary>
    /// Derives from UserPMPage and overrides AddControls, CreatePropertyManagerPage, Show and
    /// Close; the handler field that GetHandler returns is not declared here, so it comes from the
    /// base class.
    /// </summary>
    public class EditSubdPMPage : UserPMPage
    {
        /// <summary>
        /// Parameterless void callback type that matches the Set... page methods, so any one of
        /// them can be stored by method group and run later by Show.
        /// </summary>
        private delegate void LastSetPage();
        /// <summary>
        /// Most recent page request made while SubdivisionEditor.Addin.ImportingFromFile was true;
        /// each deferred setter overwrites it, and null means nothing is pending.
        /// </summary>
        private LastSetPage m_lastSetPage;

        #region Variables
        #region Property Manager Page, Buttons
        /// <summary>
        /// The SolidWorks page itself: null until CreatePropertyManagerPage succeeds and again
        /// after OnClose. Many methods test it for null to tell whether a page exists, while others
        /// call it directly and so assume one does.
        /// </summary>
        public IPropertyManagerPage2 editSubdPropertyPage = null;
        #endregion

        #region Property Manager Page, Groups
        /// <summary>
        /// True while the page shows the selection layout. Command setters clear it, either through
        /// SetSelectionOff or by direct assignment, and SetSelection sets it back; AddControls
        /// reads it to choose the command group's options value and whether that group starts
        /// hidden.
        /// </summary>
        public bool IsSelectionMode = true;
        private IPropertyManagerPageGroup convertGroup;
        
        public IPropertyManagerPageCombobox optionsCombo = null;

        public IPropertyManagerPageGroup topoCountsGroup = null;
        public IPropertyManagerPageLabel topoCountsLbl = null;

        public IPropertyManagerPageGroup meshSelGroup = null;

        public IPropertyManagerPageGroup retopoGroup = null;
        public IPropertyManagerPageLabel retopoLbl = null;
        /// <summary>
        /// Host window inside retopoGroup, created by AddControls with a height of 116; Show embeds
        /// the retopo panel's native window in it.
        /// </summary>
        private IPropertyManagerPageWindowFromHandle retopoForm = null;
        /// <summary>
        /// Retopo panel, created by Show on first use; SetRetopoGroupPanelVisibility calls its Init
        /// each time the group is shown.
        /// </summary>
        public UIRetopoGroup retopo = null;

        // Properties and Controls
        public IPropertyManagerPageNumberbox ringExpNumberBox = null;
        public IPropertyManagerPageCheckbox showAdvOptCheck = null;
        public IPropertyManagerPageCheckbox showAdvSel = null;
        public IPropertyManagerPageLabel cmdTipsLbl = null;
        public const int wpfFormID = 123090;
        public const int wpfGroupID = 123091;

        public System.Windows.Forms.Integration.ElementHost controlHost = null;
        public HideTopologyGroup hideChecks = null;
        public UISelectionGroup selGroup = null;
        /// <summary>
        /// Host window in topoCountsGroup that Show fills with selGroup's window; AddControls sets
        /// its height from selectionFormHeight when it creates it.
        /// </summary>
        public IPropertyManagerPageWindowFromHandle selectionForm = null;
        public const int selectionFormHeight = 310;

        /// <summary>
        /// Reference-mesh selection panel, created lazily by SetReferenceMeshSelection inside
        /// refMeshBaseForm and dropped by ClearSavedReferenceMesh, so it keeps its saved mesh state
        /// between those two calls.
        /// </summary>
        public UIReferenceMeshSelectionGroup refMeshSelGroup = null;
        private IPropertyManagerPageWindowFromHandle refSelectionForm = null;
        public const int refSelectionFormHeight = 220;

        /// <summary>
        /// Group that holds commandForm. It is hidden in the selection layout and shown by most
        /// command setters, and many methods dereference it without a check, which requires
        /// AddControls to have run.
        /// </summary>
        private IPropertyManagerPageGroup cmdPropertyGroup;

        /// <summary>
        /// Each field below keeps the panel that its command setter most recently put into
        /// baseForm; every call of that setter replaces it with a new instance.
        /// </summary>
        public UIExtrudeGroup extrudeGroup = null;
        public UIChamferGroup chamferGroup = null;
        public UINormalPushGroup normalPushGroup = null;
        public UIEdgeExtrudeGroup edgeExtrudeGroup = null;
        public UIBevelGroup bevelGroup = null;
        public UIInsetGroup insetGroup = null;
        public UIBridgeGroup bridgeGroup = null;
        public UIExtendGroup extendGroup = null;
        public UISymmetryGroup symGroup = null;
        public UIEditSymmetryPlaneGroup editSymPlaneGroup = null;
        public UIInsertEdgesGroup insertEdgesGroup = null;
        public UIFaceHingeGroup hingeGroup = null;
        public UIFaceGroupWithAngle faceGroupWithAngleGroup = null;
        public UISmoothGroup smoothGroup = null;
        public UIRelaxSelectedGroup relaxSelectedGroup = null;
        public UIBendGroup bendGroup = null;
        public UITwistGroup twistGroup = null;
        public UITaperGroup taperGroup = null;
        public UIInsertLoops insertLoopsGroup = null;
        public UIThickenGroup thickenGroup = null;
        public UIAutoFillGrid autoFillGridGroup = null;
        public UIAdvancedTriad triadPlacementGroup = null;
        public CurvatureAnalysis curvatureAnalysisGroup = null;
        public DraftAnalysis draftAnalysisGroup = null;
        public UISurfaceConstraint surfaceConstraintGroup = null;
        public UIInterpolateGroup interpolateGroup = null;
        public UITangencyOverrideGroup tangencyOverrideGroup = null;
        public UICurveFacesGroup curveFacesGroup = null;
        public UIQuadWrapMeshGroup addShrinkWrapGroup = null;
        public UIMeshOffsetGroup meshOffsetGroup = null;
        public UISewSelectedGroup sewGroup = null;

        /// <summary>
        /// Host window inside cmdPropertyGroup. Show hands it baseForm's handle, so whatever panel
        /// a command setter places in baseForm is what appears in the page.
        /// </summary>
        public IPropertyManagerPageWindowFromHandle commandForm = null;
        /// <summary>
        /// Container whose contents change per command. Show creates it when null, and command
        /// setters clear and refill its Controls.
        /// </summary>
        public UIEmptyParent baseForm = null;
        /// <summary>
        /// Container for the reference-mesh panel, hosted by refSelectionForm.
        /// ClearSavedReferenceMesh sets it to null so the next Show builds a new one and attaches
        /// it.
        /// </summary>
        public UIEmptyParent refMeshBaseForm = null;

        /// <summary>
        /// Panel for the creation settings, tied to the object being edited when Show first builds
        /// it and refreshed with SetValues on every later Show.
        /// </summary>
        public UIConversionOptions conversionOptions = null;
        private IPropertyManagerPageWindowFromHandle conversionForm = null;

        public UIShaderSettings shaderSettingsGroup = null;

        public IPropertyManagerPageGroup viewingGroup = null;
        public UIViewingGroup viewing = null;
        private IPropertyManagerPageWindowFromHandle viewingForm = null;

        /// <summary>
        /// Surface-selection group and its selection box, which exist only when AddControls ran
        /// while m_showSurfaceSelector was true. TurnOffSurfaceOrPlaneOrSketchContraintPicking and
        /// OnClose set both back to null.
        /// </summary>
        private IPropertyManagerPageGroup constraintSelectionGroup = null;
        private IPropertyManagerPageSelectionbox constraintSelectionList = null;

        /// <summary>
        /// Written only by UpdateUI from its argument; AddControls adds the surface-selection group
        /// when it is true and that group is still null.
        /// </summary>
        private bool m_showSurfaceSelector = false;
        /// <summary>
        /// When true, UpdateUI does nothing at all. Show raises it while it replays a deferred
        /// SetSelection and lowers it afterwards.
        /// </summary>
        public bool SuppressShow;
        public bool forcePageOptions;
        public bool needsUpdate;
        public bool TransparencyEnabled;
        /// <summary>
        /// Read-only view of the flag that UpdateUI last recorded.
        /// </summary>
        public bool ShowSurfaceSelector
        {
            get
            {
                return m_showSurfaceSelector;
            }
        }
        #endregion

        #region Variables, Button IDs
        /// <summary>
        /// IDs handed to AddGroupBox and AddControl. Every control on one page needs its own ID,
        /// since the page reports control events by it.
        /// </summary>
        public int convertID = 123018;
        public int optionsLblID = 123057;
        public int optionsID = 123020;

        public int topoCountsID = 123024;
        public int faceLabelID = 123025;

        public int meshSelID = 123158;

        public int retopoGroupID = 123026;
        public int retopoLblID = 123027;
        public int retopoFormID = 123028;

        public int softSelGroupID = 123040;
        public int softSelEnableID = 123041;
        public int ringCaptionID = 123042;
        public int ringExpansionID = 43;

        public int advGrpID = 123052;
        public int advOptID = 123053;
        public int advSelID = 123054;
        public int cmdTipsLabelID = 123059;

        public int selFilterGroupID = 123060;
        public int hideFacesID = 123061;
        public int hideVertsID = 123062;
        public int hideEdgesID = 123063;
        public int hideTopoFormID = 123092;

        public int selectionFormID = 123093;

        public int refSelectionFormID = 123157;

        public int cmdPropertyGroupID = 123095;
        public int commandFormID = 123096;
        public int conversionFormID = 123097;

        public int shaderGroupID = 123098;
        public int shaderFormID = 123099;

        public int viewingGroupID = 123102;
        public int viewingFormID = 123103;

        public int constraintSelectionGroupID = 123155;
        public int constraintSelectionListID = 123156;

        public int planeSelGroupID = 123126;
        public int planeListID = 123127;
        #endregion
        #endregion

        #region Construction, Constants
        /// <summary>
        /// Sets the thread's UI culture before anything else, so the resource strings used later
        /// for captions and messages resolve in the language chosen in the global options.
        /// </summary>
        public EditSubdPMPage()
        {
            // Any failure while setting the culture is swallowed, and the thread then keeps its
            // current culture.
            try
            {
                // Set localization here first
                System.Threading.Thread.CurrentThread.CurrentUICulture = GlobalOptionsWindow.CurrentUICulture;
            }
            catch (Exception ex)
            {
            }
            IsSelectionMode = true;
        }
        #endregion

        #region Required Implementations
        /// <summary>
        /// Returns the handler that CreatePropertyManagerPage creates when none exists and OnClose
        /// sets to null, so the result is null before the first create and after a close.
        /// </summary>
        public PMPHandler GetHandler()
        {
            return handler;
        }        

        /// <summary>
        /// Has an empty body, so calls leave both the feature and the page untouched.
        /// </summary>
        public void UpdateMacroFeature(SolidWorks.Interop.sldworks.Feature feat, Constants.swPageCmdState state)
        {
        }
        #endregion

        #region Members
        /// <summary>
        /// Adds the groups and host windows to editSubdPropertyPage, which must already be set.
        /// Each block runs only while its field is null, so a second call on the same page adds
        /// just what is missing, such as the surface-selection group after UpdateUI(true). The
        /// locals leftPos, rightPos and ctrlWidth are reused by every block and reassigned before
        /// each use.
        /// </summary>
        protected override void AddControls()
        {
            // In AddControl the second argument is the control type, the fourth the left alignment
            // and the fifth the options; in AddGroupBox the third is the options value. These
            // locals feed those slots, and the control type chosen must match the interface the
            // result is cast to.
            short leftPos = -1;
            short rightPos = -1;
            int ctrlWidth = -1;

            #region Surface Selection
            // Builds the surface-selection group only when UpdateUI asked for it and it is not
            // already on the page.
            if (constraintSelectionGroup == null && m_showSurfaceSelector)
            {
                ctrlWidth = 12;
                constraintSelectionGroup = editSubdPropertyPage.IAddGroupBox(constraintSelectionGroupID,
                    CommandStrings.PMP_SurfaceSelectionCaption, ctrlWidth);

                //add list
                ctrlWidth = 3;
                rightPos = 2;
                leftPos = 9;
                // Here leftPos fills the control-type slot and rightPos the alignment slot, and
                // the result is cast to a selection box.
                constraintSelectionList = (IPropertyManagerPageSelectionbox)constraintSelectionGroup.
                    AddControl((short)constraintSelectionListID,
                        (short)leftPos, CommandStrings.PMP_SurfaceListBox_Title, (short)rightPos, ctrlWidth,
                            CommandStrings.PMP_SurfaceListBox_Hint);
                // The box accepts faces, datum planes and sketches; SetSelectionFilters takes its
                // filter list as an object, hence the assignment to selectionFilters.
                swSelectType_e[] selArray = new swSelectType_e[3] {
                    swSelectType_e.swSelFACES, swSelectType_e.swSelDATUMPLANES, 
                    swSelectType_e.swSelSKETCHES };
                object selectionFilters = null;
                selectionFilters = selArray;
                // One entity may not be picked twice in this box but may also sit in other boxes,
                // and several entities may be selected together.
                constraintSelectionList.AllowMultipleSelectOfSameEntity = false;
                constraintSelectionList.AllowSelectInMultipleBoxes = true;
                constraintSelectionList.SingleEntityOnly = false;
                constraintSelectionList.Height = 60;
                constraintSelectionList.SetSelectionFilters(selectionFilters);
            }
            #endregion

            ctrlWidth = 4;
            // Group holding the conversion-options host; it is shown in the selection layout and
            // hidden by the command layouts.
            if (convertGroup == null)
            {
                convertGroup = (IPropertyManagerPageGroup)editSubdPropertyPage.
                    AddGroupBox(convertID, CommandStrings.PMPHeader_FeatureCreationSettings, ctrlWidth);

                ctrlWidth = 3;
                rightPos = 1;
                leftPos = 15;
                // Host window with a height of 170; Show embeds conversionOptions in it.
                conversionForm = (IPropertyManagerPageWindowFromHandle)convertGroup.AddControl((short)conversionFormID,
                    (short)leftPos, CommandStrings.PMP_ConversionOptions, (short)rightPos, ctrlWidth,
                    CommandStrings.PMP_ConversionOptions);
                conversionForm.Height = 170;
            }

            // The command group's options value depends on the mode, but it is only used when the
            // group is first created, so later mode switches go through its Visible and Expanded
            // properties instead.
            if (IsSelectionMode)
            {
                ctrlWidth = 4;
            }
            else
            {
                ctrlWidth = 12;
            }

            if (cmdPropertyGroup == null)
            {
                cmdPropertyGroup = (IPropertyManagerPageGroup)editSubdPropertyPage.
                    AddGroupBox(cmdPropertyGroupID, CommandStrings.PMP_CommandOptions, ctrlWidth);
            }

            // hide it by default, callers can show it again
            if (IsSelectionMode && cmdPropertyGroup != null)
            {
                cmdPropertyGroup.Expanded = false;
                cmdPropertyGroup.Visible = false;
            }

            // The command host is added only once its group exists. In this block and in the host
            // blocks after it, rightPos goes into the control-type slot and leftPos into the
            // alignment slot, the reverse of the surface-selection block.
            if (commandForm == null && cmdPropertyGroup != null)
            {
                rightPos = 1;
                ctrlWidth = 2;
                rightPos = 15;
                leftPos = 1;

                commandForm = (IPropertyManagerPageWindowFromHandle)cmdPropertyGroup.AddControl((short)commandFormID,
            (short)rightPos, CommandStrings.PMP_CommandOptions, (short)leftPos, ctrlWidth,
                    CommandStrings.PMP_CommandOptions);
                commandForm.Height = 145;
            }

            // Group that carries the selection panel; the selection layout shows it and the
            // command layouts hide it.
            if (topoCountsGroup == null)
            {
                ctrlWidth = 12;
                topoCountsGroup = (IPropertyManagerPageGroup)editSubdPropertyPage.AddGroupBox(
                    topoCountsID, CommandStrings.PMP_SelectionUtility, ctrlWidth);
            }

            rightPos = 1;
            ctrlWidth = 3;

            if (selectionForm == null)   // Show these checks only for selection, hide for commands
            {
                rightPos = 15;
                leftPos = 1;

                selectionForm = (IPropertyManagerPageWindowFromHandle)topoCountsGroup.AddControl((short)selectionFormID,
                    (short)rightPos, 
                    CommandStrings.PMP_SelectionOptions, (short)leftPos, ctrlWidth,
                    CommandStrings.PMP_SelectionOptions);
                // Show later embeds selGroup's window in this host.
                selectionForm.Height = EditSubdPMPage.selectionFormHeight;
            }

            // Group for reference-mesh selection. Only SetReferenceMeshSelection makes it visible,
            // while SetSelectionOff and SetSelectionTabVisibility hide it.
            if (meshSelGroup == null)
            {
                ctrlWidth = 8;
                meshSelGroup = (IPropertyManagerPageGroup)editSubdPropertyPage.AddGroupBox(
                    meshSelID, CommandStrings.PMP_SelectionUtility, ctrlWidth);
            }

            rightPos = 1;
            ctrlWidth = 2;

            if (refSelectionForm == null)   // Show these checks only for selection, hide for commands
            {
                rightPos = 15;
                leftPos = 1;

                refSelectionForm = (IPropertyManagerPageWindowFromHandle)meshSelGroup.AddControl((short)refSelectionFormID,
                    (short)rightPos,
                    CommandStrings.PMP_SelectionOptions, (short)leftPos, ctrlWidth,
                    CommandStrings.PMP_SelectionOptions);
                refSelectionForm.Height = EditSubdPMPage.refSelectionFormHeight;
            }

            rightPos = 1;
            ctrlWidth = 3;

            // Group for viewing options, visible in the selection layout and in most command
            // layouts.
            if (viewingGroup == null)
            {
                ctrlWidth = 12;
                viewingGroup = (IPropertyManagerPageGroup)editSubdPropertyPage.AddGroupBox(viewingGroupID,
                    CommandStrings.PMP_Viewing, ctrlWidth);
            }

            // Different properties pages will hide depending on if it is command or not. 
            if (viewingForm == null)
            {
                rightPos = 1;
                ctrlWidth = 3;
                rightPos = 15;
                leftPos = 1;

                viewingForm = (IPropertyManagerPageWindowFromHandle)viewingGroup.
                    AddControl((short)viewingFormID, (short)rightPos, CommandStrings.PMP_Viewing, (short)leftPos, ctrlWidth,
                    CommandStrings.PMP_ViewingOptions);
                // Show embeds the viewing panel's window in this host.
                viewingForm.Height = 115;
            }

            // Group for the retopo panel; its visibility is set by SetRetopoGroupPanelVisibility.
            if (retopoGroup == null)
            {
                ctrlWidth = 8;
                retopoGroup = (IPropertyManagerPageGroup)editSubdPropertyPage.AddGroupBox(
                    retopoGroupID, CommandStrings.UI_RetopoGroupTitle, ctrlWidth);
            }

            if (retopoForm == null)
            {
                rightPos = 1;
                ctrlWidth = 3;
                rightPos = 15;
                leftPos = 1;

                retopoForm = (IPropertyManagerPageWindowFromHandle)retopoGroup.
                    AddControl((short)retopoFormID, (short)rightPos, 
                    CommandStrings.UI_RetopoGroupTitle, (short)leftPos, ctrlWidth,
                    CommandStrings.UI_RetopoGroupTitle);
                retopoForm.Height = 116;
            }

            // Chooses the retopo panel's visibility from the object being edited. When
            // Global.CurrentEditingObject is a VPGASubDObject, obj is replaced by the top-level
            // SubD from the editor; when it is not, obj stays null and the panel is hidden.
            VPGASubDObject obj = Global.CurrentEditingObject as VPGASubDObject;
            if (obj != null)
            {
                obj = SubdivisionEditor.Addin.SubDEditor.GetTopLevelSubD();
            }
            // The panel is asked to show only for an object that has reference geometry.
            if ( obj != null && obj.ReferenceGeometry != null )
            {
                SubdivisionEditor.Addin.SubDEditor.SetRetopoPanelVisibility(true);
            }
            else
            {
                SubdivisionEditor.Addin.SubDEditor.SetRetopoPanelVisibility(false);
            }
        }

        /// <summary>
        /// Creates the page with OK, Cancel, Undo and Redo buttons on the first call, then runs
        /// AddControls. Later calls reuse the existing page and handler and only add missing
        /// controls. An exception from AddControls is shown to the user as a message instead of
        /// propagating, which can leave groups that were not reached still null.
        /// </summary>
        public override void CreatePropertyManagerPage()
        {
            int error = 0;

            int options = (int)(
                (int)swPropertyManagerPageOptions_e.swPropertyManagerOptions_OkayButton |
                    (int)swPropertyManagerPageOptions_e.swPropertyManagerOptions_CancelButton |
                (int)swPropertyManagerPageOptions_e.swPropertyManagerOptions_UndoButton |
                (int)swPropertyManagerPageOptions_e.swPropertyManagerOptions_RedoButton);

            // The handler is created once and passed to the page, which routes its events to it.
            if (handler == null)
            {
                handler = new PMPHandler(SubdivisionEditor.Addin);
            }

            if (editSubdPropertyPage == null)
            {
                editSubdPropertyPage = (IPropertyManagerPage2)SubdivisionEditor.Addin.iSwApp.
                    CreatePropertyManagerPage(CommandStrings.PMP_EditPowerBody, options, handler, ref error);

                // forcePageOptions is reset only when a new page is actually created.
                this.forcePageOptions = false;
            }
            // error is written only by the create call. When the page already existed it keeps its
            // initial 0, and AddControls runs only if that value equals the Okay status.
            if (editSubdPropertyPage != null && error == (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay)
            {
                try
                {
                    AddControls();
                }
                catch (Exception x)
                {
                    SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(x.Message, 0, 0);
                }
            }            
        }
        
        /// <summary>
        /// Copies the editor's Undo and Redo availability onto the page buttons, but only while the
        /// selection group is visible, or the mesh-selection group is visible with the command
        /// group hidden. In other layouts the buttons keep what the last setter chose. A command
        /// counts as available only when its CmdDictionary value is exactly 1; cmdPropertyGroup is
        /// read only after meshSelGroup has passed its checks.
        /// </summary>
        public void UpdateUndoRedo()
        {
            if ((topoCountsGroup != null && topoCountsGroup.Visible) || (meshSelGroup != null && meshSelGroup.Visible && !cmdPropertyGroup.Visible))
            {
                bool isUndoEnabled = 
                    SubdivisionEditor.Addin.SubDEditor.CmdDictionary[CommandLabels.Undo] == 1 ? true : false;
                bool isRedoEnabled =
                    SubdivisionEditor.Addin.SubDEditor.CmdDictionary[CommandLabels.Redo] == 1 ? true : false;

                editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Undo, 
                    isUndoEnabled);
                editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Redo, 
                    isRedoEnabled);
            }
        }

        /// <summary>
        /// Showing calls retopo.Init before making the group visible, so retopo must exist, which
        /// Show ensures. Does nothing before AddControls has created retopoGroup.
        /// </summary>
        public void SetRetopoGroupPanelVisibility(bool show)
        {
            if (retopoGroup != null)
            {
                if (show)
                {
                    retopo.Init();
                    retopoGroup.Visible = true;
                }
                else
                {
                    retopoGroup.Visible = false;
                }
            }
        }

        /// <summary>
        /// Shows an expanded information message and a layout where OK, Undo and Redo are disabled
        /// and Close is enabled. The conversion and selection groups are hidden while the viewing
        /// and command groups follow the flags. Callers that need OK, such as SetFaceGrid, turn it
        /// back on afterwards with SetGreenCheckEnabled. Only the page is null-checked, so the
        /// groups must already exist.
        /// </summary>
        public void SetPageMessage(string msg, string caption, bool showViewingGroup = false, 
            bool showCommandGroup = false)
        {
            if (editSubdPropertyPage != null)
            {
                editSubdPropertyPage.SetMessage3(msg, 
                    (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                    (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Expand,
                        caption);
                editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Ok,
                        false);
                editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Close,
                        true);
                editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Undo,
                        false);
                editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Redo,
                        false);
                cmdPropertyGroup.Expanded = showCommandGroup;
                cmdPropertyGroup.Visible = showCommandGroup;
                convertGroup.Visible = false;
                topoCountsGroup.Visible = false;
                viewingGroup.Visible = showViewingGroup;
            }
        }

        /// <summary>
        /// Produces the same layout as SetPageMessage with both flags true, except that OK stays
        /// enabled so the plane edit can be accepted.
        /// </summary>
        public void SetEditSymmetryPlaneMessage(string msg, string caption)
        {
            if (editSubdPropertyPage != null)
            {
                editSubdPropertyPage.SetMessage3(msg,
                    (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                    (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Expand,
                        caption);
                editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Ok,
                        true);
                editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Close,
                        true);
                editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Undo,
                        false);
                editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Redo,
                        false);

                cmdPropertyGroup.Expanded = true;
                cmdPropertyGroup.Visible = true;
                convertGroup.Visible = false;
                topoCountsGroup.Visible = false;
                viewingGroup.Visible = true;
            }
        }

        /// <summary>
        /// Unlike SetPageMessage it has no null check on the page and leaves the command group as
        /// it is; OK stays enabled and the viewing group is hidden too.
        /// </summary>
        public void SetBendMessage(string msg, string caption)
        {
            editSubdPropertyPage.SetMessage3(msg,
                (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Expand,
                    caption);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Ok,
                    true);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Close,
                    true);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Undo,
                    false);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Redo,
                    false);
            convertGroup.Visible = false;
            topoCountsGroup.Visible = false;
            viewingGroup.Visible = false;
        }

        /// <summary>
        /// Sets the same button and group states as SetBendMessage: OK and Close on, Undo and Redo
        /// off, and the conversion, selection and viewing groups hidden.
        /// </summary>
        public void SetWrapAroundMessage(string msg, string caption )
        {
            editSubdPropertyPage.SetMessage3(msg,
                (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Expand,
                    caption);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Ok,
                    true);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Close,
                    true);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Undo,
                    false);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Redo,
                    false);
            convertGroup.Visible = false;
            topoCountsGroup.Visible = false;
            viewingGroup.Visible = false;
        }
        /// <summary>
        /// Keeps OK enabled and the viewing group visible. showCmdGroup decides whether the command
        /// group is shown and expanded, so SetDrawEdges passes false to hide it while
        /// SetInsertEdges passes true.
        /// </summary>
        public void SetDrawEdgesMessage(string msg, string caption, bool showCmdGroup = true)
        {
            editSubdPropertyPage.SetMessage3(msg,
                (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Expand,
                    caption);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Ok,
                    true);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Close,
                    true);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Undo,
                    false);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Redo,
                    false);
            if (showCmdGroup)
            {
                cmdPropertyGroup.Expanded = true;
                cmdPropertyGroup.Visible = true;
            }
            else
            {
                cmdPropertyGroup.Expanded = false;
                cmdPropertyGroup.Visible = false;
            }
            convertGroup.Visible = false;
            topoCountsGroup.Visible = false;
            viewingGroup.Visible = true;
        }
        /// <summary>
        /// Sets the same states as SetDrawEdgesMessage; SetPaintFaces passes false, so the command
        /// group is hidden while the viewing group stays visible.
        /// </summary>
        public void SetPaintFacesMessage(string msg, string caption, bool showCmdGroup = true)
        {
            editSubdPropertyPage.SetMessage3(msg,
                (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Expand,
                    caption);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Ok,
                    true);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Close,
                    true);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Undo,
                    false);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Redo,
                    false);
            if (showCmdGroup)
            {
                cmdPropertyGroup.Expanded = true;
                cmdPropertyGroup.Visible = true;
            }
            else
            {
                cmdPropertyGroup.Expanded = false;
                cmdPropertyGroup.Visible = false;
            }
            convertGroup.Visible = false;
            topoCountsGroup.Visible = false;
            viewingGroup.Visible = true;
        }

        /// <summary>
        /// Hides and collapses the message box and enables OK and Close, leaving Undo and Redo
        /// unchanged. With setupPagesForSelection true it also restores the selection layout;
        /// SetSelectionOff and SetReferenceMeshSelection pass false to keep their own layouts.
        /// </summary>
        public void ClearPageMessage(bool setupPagesForSelection = true)
        {
            editSubdPropertyPage.SetMessage3(CommandStrings.PMP_ClosedMessage,
                (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_Hide,
                (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Collapse,
                    CommandStrings.PMP_Closed);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Ok,
                    true);
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Close,
                    true);
            if (setupPagesForSelection)
            {
                cmdPropertyGroup.Expanded = false;
                cmdPropertyGroup.Visible = false;
                convertGroup.Visible = true;
                topoCountsGroup.Visible = true;
                viewingGroup.Visible = true;
            }
        }

        /// <summary>
        /// Shows a collapsed information message for the selection layout; the not-for-resale
        /// reseller version shows its notice instead of the instructions.
        /// </summary>
        public void SetSelectionMessage()
        {
            if (SubdivisionEditor.Addin.PsVersion == SwAddin.ProductVersion.PowerSurfacingNFRReseller)
            {
                string message = LocalizeStrings.UI_NFR;
                string caption = LocalizeStrings.UI_NFR;
                editSubdPropertyPage.SetMessage3(message,
                (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Collapse,
                    caption);
            }
            else
            {
                string caption = CommandStrings.PMP_SelectMsgCaption;
                string message = "";
                string message01 = CommandStrings.PMP_SelMsgText8;
                string message02 = CommandStrings.PMP_SelMsgText9;
                string message03 = CommandStrings.PMP_SelMsgText10;
                string message04 = CommandStrings.PMP_SelMsgText12;
                string message05 = CommandStrings.PMP_SelMsgText13;
                string message06 = CommandStrings.PMP_SelMsgText14;
                string message07 = CommandStrings.PMP_SelMsgText15;
                string message08 = CommandStrings.PMP_SelMsgText16;
                string message09 = CommandStrings.PMP_SelMsgText17;
                string message10 = CommandStrings.PMP_SelMsgText18;
                // The ten instruction strings are joined with newlines, so the message has ten
                // lines and no trailing newline.
                message = message01 + "\n" +
                        message02 + "\n" +
                        message03 + "\n" +
                        message04 + "\n" +
                        message05 + "\n" +
                        message06 + "\n" +
                        message07 + "\n" +
                        message08 + "\n" +
                        message09 + "\n" +
                        message10;
                editSubdPropertyPage.SetMessage3(message,
                    (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                    (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Collapse,
                        caption);
            }
        }

        /// <summary>
        /// Prompts for reference picking and shows the command group, where
        /// SetSurfaceOrPlaneOrSketchConstraintPicking places the surface-constraint panel. The text
        /// is a literal rather than a resource string, so the UI culture set in the constructor
        /// does not change it.
        /// </summary>
        public void SetSurfaceConstraintMessage()
        {
            string caption = CommandStrings.PMP_ActionRequired;
            string message = "Pick sketchs, surfaces or planes to import it as a references to use with your SubD object.  The selection works as a toggle so that any de-select will clear the reference.";
            editSubdPropertyPage.SetMessage3(message,
                (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Expand,
                    caption);
            cmdPropertyGroup.Expanded = true;
            cmdPropertyGroup.Visible = true;
        }

        /// <summary>
        /// Prompts for a plane and hides the command group again. SetPlaneConstraintPicking calls
        /// it after SetSelectionOff has shown that group, so the order of those two calls decides
        /// the final layout.
        /// </summary>
        public void SetPlaneConstraintMessage()
        {
            string caption = CommandStrings.PMP_ActionRequired;
            string message = "Pick a plane to extract it as a constraint for use with your SubD object.";
            editSubdPropertyPage.SetMessage3(message,
                (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Expand,
                    caption);
            // lets hide it
            cmdPropertyGroup.Expanded = false;
            cmdPropertyGroup.Visible = false;
        }

        /// <summary>
        /// Puts the editing level into the title, so a level of 2 gives "Level Of Detail 2";
        /// VPGALevelOfDetailCmdMode.EditingLevel is read at the moment of the call.
        /// </summary>
        public void SetLevelOfDetailMessage()
        {
            string caption = CommandStrings.PMP_ActionRequired;
            string message = "Edit Current level of detail using only selection and transform tools.  " +
                "Cancel will clear current level edits.";
            editSubdPropertyPage.SetMessage3(message,
                (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Expand,
                    caption);
            int level = VPGALevelOfDetailCmdMode.EditingLevel;
            editSubdPropertyPage.Title = "Level Of Detail " + level.ToString();
        }

        /// <summary>
        /// Drops the page, the handler and the listed groups, host windows and panels, so the next
        /// CreatePropertyManagerPage builds a new page and AddControls and Show recreate them. The
        /// SolidWorks page is not closed here; Close does that.
        /// </summary>
        public void OnClose()
        {
            handler = null;
            editSubdPropertyPage = null;

            topoCountsGroup = null;
            optionsCombo = null;

            convertGroup = null;

            selGroup = null;
            cmdPropertyGroup = null;

            baseForm = null;
            conversionOptions = null;
            shaderSettingsGroup = null;
            selectionForm = null;
            refSelectionForm = null;
            commandForm = null;
            conversionForm = null;
            shaderSettingsGroup = null;
            viewing = null;
            viewingForm = null;
            
            viewingGroup = null;
            
            triadPlacementGroup = null;

            constraintSelectionGroup = null;
            surfaceConstraintGroup = null;
            constraintSelectionList = null;
        }

        /// <summary>
        /// Pattern shared by most command setters: during a file import it only records itself for
        /// Show to replay. Otherwise SetSelectionOff switches to the command layout and, through
        /// UpdateUI, rebuilds and shows the page, which also creates baseForm; then the previous
        /// panel is removed, the new one added and the title set.
        /// </summary>
        public void SetInsertLoops()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetInsertLoops;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                // Controls.Clear detaches the previous panel from baseForm without disposing it.
                baseForm.Controls.Clear();
                insertLoopsGroup = new UIInsertLoops();
                baseForm.Controls.Add(insertLoopsGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_InsertLoops;
            }
        }

        /// <summary>
        /// Follows the same pattern as SetInsertLoops, but it disposes the previous panels instead
        /// of only detaching them.
        /// </summary>
        public void SetExtrude()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetExtrude;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                // Each hosted control is disposed before the collection is cleared.
                foreach (System.Windows.Forms.UserControl control in baseForm.Controls)
                {
                    control.Dispose();
                }
                baseForm.Controls.Clear();
                extrudeGroup = new UIExtrudeGroup();
                baseForm.Controls.Add(extrudeGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Extrude;
            }
        }

        //Normal Push Mode
        public void SetNormalPush()
        {
            // Deferred during imports like the other setters; otherwise it puts a new normal-push
            // panel into baseForm and sets the title.
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetNormalPush;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                normalPushGroup = new UINormalPushGroup();
                baseForm.Controls.Add(normalPushGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_NormalPush;
            }
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern with the chamfer panel and title.
        /// </summary>
        public void SetChamfer()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetChamfer;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                chamferGroup = new UIChamferGroup();
                baseForm.Controls.Add(chamferGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Chamfer;
            }
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern with the edge-extrude panel.
        /// </summary>
        public void SetEdgeExtrude()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetEdgeExtrude;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                edgeExtrudeGroup = new UIEdgeExtrudeGroup();
                baseForm.Controls.Add(edgeExtrudeGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_OffsetLoops; // Offset Loops
            }
        }

        /// <summary>
        /// Uses the same Offset Loops title as SetEdgeExtrude and SetInset, so the title alone does
        /// not tell these three commands apart.
        /// </summary>
        public void SetBevel()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetBevel;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                bevelGroup = new UIBevelGroup();
                baseForm.Controls.Add(bevelGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_OffsetLoops; // Offset Loops
            }
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern with the inset panel and the shared Offset Loops
        /// title.
        /// </summary>
        public void SetInset()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetInset;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                insetGroup = new UIInsetGroup();
                baseForm.Controls.Add(insetGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_OffsetLoops; // Offset Loops
            }
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern with the bridge panel.
        /// </summary>
        public void SetBridge()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetBridge;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                bridgeGroup = new UIBridgeGroup();
                baseForm.Controls.Add(bridgeGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Bridge;
            }
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern; the title is a literal, so it is not localized.
        /// </summary>
        public void SetCurveFaces()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetCurveFaces;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                curveFacesGroup = new UICurveFacesGroup();
                baseForm.Controls.Add(curveFacesGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = "Curve Selected Faces";
            }
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern with the extend panel.
        /// </summary>
        public void SetExtend()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetExtend;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                extendGroup = new UIExtendGroup();
                baseForm.Controls.Add(extendGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Extend;
            }
        }

        /// <summary>
        /// After the panel is placed, SetPageMessage shows the mirror instructions with the viewing
        /// and command groups visible and OK disabled. The title is set again at the end so it is
        /// also set when baseForm is null.
        /// </summary>
        public void SetSymmetry()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetSymmetry;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                symGroup = new UISymmetryGroup();
                baseForm.Controls.Add(symGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Mirror;
            }
            StringBuilder message = new StringBuilder();
            message.Append(CommandStrings.PMP_MirrorInstrText1);
            SetPageMessage(message.ToString(), CommandStrings.PMP_ActionRequired, true, true);
            editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Mirror;
        }

        /// <summary>
        /// Like SetSymmetry, but SetEditSymmetryPlaneMessage keeps OK enabled so the edited plane
        /// can be accepted.
        /// </summary>
        public void SetEditSymmetryPlane()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetEditSymmetryPlane;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                editSymPlaneGroup = new UIEditSymmetryPlaneGroup();
                baseForm.Controls.Add(editSymPlaneGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_EditMirrorPlane;
            }
            StringBuilder message = new StringBuilder();
            message.Append(CommandStrings.PMP_MirrorPlaneInstrText1);
            SetEditSymmetryPlaneMessage(message.ToString(), CommandStrings.PMP_ActionRequired);
            editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_EditMirrorPlane;
        }

        /// <summary>
        /// Does not call SetSelectionOff, so the page is neither rebuilt nor re-shown here.
        /// SetDrawEdgesMessage supplies the command layout and IsSelectionMode is cleared last; if
        /// baseForm is null the title keeps its previous text.
        /// </summary>
        public void SetInsertEdges()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetInsertEdges;
                return;
            }
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                insertEdgesGroup = new UIInsertEdgesGroup();
                baseForm.Controls.Add(insertEdgesGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UIPolyMod_Lbl_InsertEdges;
            }

            StringBuilder message = new StringBuilder();
            message.Append(CommandStrings.PMP_InsEdgesInstrText1);

            SetDrawEdgesMessage(message.ToString(), CommandStrings.PMP_ActionRequired, true);
            IsSelectionMode = false;
        }

        /// <summary>
        /// Uses the same panel and title as SetInsertEdges; only the instruction text differs,
        /// taken from the draw-edges string.
        /// </summary>
        public void SetCreateEdges()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetCreateEdges;
                return;
            }
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                insertEdgesGroup = new UIInsertEdgesGroup();
                baseForm.Controls.Add(insertEdgesGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UIPolyMod_Lbl_InsertEdges; // Select Face Edges to Insert
            }

            StringBuilder message = new StringBuilder();
            message.Append(CommandStrings.PMP_DrawEdgesInstrText);
            
            SetDrawEdgesMessage(message.ToString(), CommandStrings.PMP_ActionRequired, true);
            IsSelectionMode = false;
        }

        /// <summary>
        /// Empties baseForm without adding a panel and hides the command group, so only the message
        /// and the viewing group remain to guide the user.
        /// </summary>
        public void SetDrawEdges()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetDrawEdges;
                return;
            }
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_DrawEdges;
            }

            StringBuilder message = new StringBuilder();
            message.Append(CommandStrings.PMP_DrawEdgesInstrText);

            SetDrawEdgesMessage(message.ToString(), CommandStrings.PMP_ActionRequired, false);
            IsSelectionMode = false;
        }
        /// <summary>
        /// Touches neither baseForm nor SetSelectionOff. The message setter hides the command
        /// group, and the title is set last.
        /// </summary>
        public void SetPaintFaces()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetPaintFaces;
                return;
            }

            StringBuilder message = new StringBuilder();
            message.Append(CommandStrings.PMP_PaintFacesInstrText);

            SetPaintFacesMessage(message.ToString(), CommandStrings.PMP_ActionRequired, false);
            IsSelectionMode = false;
            editSubdPropertyPage.Title = CommandStrings.UIPolyMod_Lbl_PaintFaces;
        }

        /// <summary>
        /// Places the auto-fill panel under the wrap-around title; SetWrapAroundMessage then hides
        /// the viewing group along with the conversion and selection groups.
        /// </summary>
        public void SetAutoFillGrid()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetAutoFillGrid;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                autoFillGridGroup = new UIAutoFillGrid();
                baseForm.Controls.Add(autoFillGridGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_WrapAround;
            }

            SetWrapAroundMessage(CommandStrings.UISubDMod_Tip_WrapAround, CommandStrings.PMP_ActionRequired);
        }

        /// <summary>
        /// Leaves baseForm empty and the command group hidden. SetPageMessage disables OK, so
        /// SetGreenCheckEnabled(true) follows to let the grid be accepted.
        /// </summary>
        public void SetFaceGrid()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetFaceGrid;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
            }
            StringBuilder message = new StringBuilder();
            message.Append(CommandStrings.PMP_FaceGridInstrText);

            SetPageMessage(message.ToString(), CommandStrings.PMP_ActionRequired, true, false);
            SetGreenCheckEnabled(true);
            IsSelectionMode = false;
            editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_FaceGrid;
        }

        /// <summary>
        /// Skips both SetSelectionOff and baseForm; SetPageMessage shows the viewing group, hides
        /// the command group and leaves OK disabled.
        /// </summary>
        public void SetSlice()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetSlice;
                return;
            }

            StringBuilder message = new StringBuilder();
            message.Append(CommandStrings.PMP_SliceInstrText1);

            SetPageMessage(message.ToString(), CommandStrings.PMP_ActionRequired, true, false);
            IsSelectionMode = false;
            editSubdPropertyPage.Title = CommandStrings.UIPolyMod_Lbl_Slice;
        }
        /// <summary>
        /// Follows the SetInsertLoops pattern with the hinge panel.
        /// </summary>
        public void SetHinge()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetHinge;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                hingeGroup = new UIFaceHingeGroup();
                baseForm.Controls.Add(hingeGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Hinge;
            }
        }

        /// <summary>
        /// Unlike most setters it uses baseForm without a null check, relying on the Show reached
        /// through SetSelectionOff to have created it; that holds only when the page exists and
        /// SuppressShow is false.
        /// </summary>
        public void SetRelaxSelected()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetRelaxSelected;
                return;
            }
            SetSelectionOff(false, false);
            baseForm.Controls.Clear();
            relaxSelectedGroup = new UIRelaxSelectedGroup();
            baseForm.Controls.Add(relaxSelectedGroup);
            baseForm.Show();
            editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_RelaxSelected;
        }

        /// <summary>
        /// Same unguarded use of baseForm as SetRelaxSelected, with the smooth panel.
        /// </summary>
        public void SetSubDSmooth()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetSubDSmooth;
                return;
            }
            SetSelectionOff(false, false);
            baseForm.Controls.Clear();
            smoothGroup = new UISmoothGroup();
            baseForm.Controls.Add(smoothGroup);
            baseForm.Show();
            editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_SubDSmooth;
        }

        /// <summary>
        /// Same unguarded use of baseForm as SetRelaxSelected, with the angle-based face-group
        /// panel.
        /// </summary>
        public void SetFaceGroupWithAngle()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetFaceGroupWithAngle;
                return;
            }
            SetSelectionOff(false, false);
            baseForm.Controls.Clear();
            faceGroupWithAngleGroup = new UIFaceGroupWithAngle();
            baseForm.Controls.Add(faceGroupWithAngleGroup);
            baseForm.Show();
            editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_FaceGroupWithAngle;
        }

        /// <summary>
        /// Same unguarded use of baseForm as SetRelaxSelected, with the sew panel.
        /// </summary>
        public void SetSew()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetSew;
                return;
            }
            SetSelectionOff(false, false);
            baseForm.Controls.Clear();
            sewGroup = new UISewSelectedGroup();
            baseForm.Controls.Add(sewGroup);
            baseForm.Show();
            editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Sew;
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern; the panel is stored in addShrinkWrapGroup.
        /// </summary>
        public void SetAddQuadWrapMesh()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetAddQuadWrapMesh;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                addShrinkWrapGroup = new UIQuadWrapMeshGroup();
                baseForm.Controls.Add(addShrinkWrapGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDApp_Lbl_QuadWrapMesh;
            }
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern with the mesh-offset panel.
        /// </summary>
        public void SetMeshOffset()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetMeshOffset;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                meshOffsetGroup = new UIMeshOffsetGroup();
                baseForm.Controls.Add(meshOffsetGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDApp_Lbl_MeshOffset;
            }
        }

        /// <summary>
        /// The new panel is kept only in a local variable, so no field refers to it after this
        /// call.
        /// </summary>
        public void SetMeshSmooth()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetMeshSmooth;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                UIMeshSmoothGroup meshSmoothGroup = new UIMeshSmoothGroup();
                baseForm.Controls.Add(meshSmoothGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_MeshSmooth;
            }
        }

        /// <summary>
        /// After SetPageMessage disables OK, SetGreenCheckEnabled turns it back on. The title is
        /// set last, outside the baseForm check, so it is set even when baseForm is null.
        /// </summary>
        public void SetAddInterpolationMesh()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetAddInterpolationMesh;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                interpolateGroup = new UIInterpolateGroup();
                baseForm.Controls.Add(interpolateGroup);
                baseForm.Show();
            }

            StringBuilder message = new StringBuilder();
            message.Append(CommandStrings.PMP_AddInterpolationMesh_Instr);

            SetPageMessage(message.ToString(), CommandStrings.PMP_ActionRequired, true, true);
            SetGreenCheckEnabled(true);
            IsSelectionMode = false;
            editSubdPropertyPage.Title = CommandStrings.UISubDApp_Lbl_AddInterpolationMesh;
        }

        /// <summary>
        /// The six bend instruction strings are joined with newlines into a single message, giving
        /// six lines; SetBendMessage then hides the viewing group as well.
        /// </summary>
        public void SetBend()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetBend;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                bendGroup = new UIBendGroup();
                baseForm.Controls.Add(bendGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Bend;
            }

            string message1 = CommandStrings.PMP_BendInstrText1;
            string message2 = CommandStrings.PMP_BendInstrText2;
            string message3 = CommandStrings.PMP_BendInstrText3;
            string message4 = CommandStrings.PMP_BendInstrText4;
            string message5 = CommandStrings.PMP_BendInstrText5;
            string message6 = CommandStrings.PMP_BendInstrText6;
            string message = message1 + "\n" + message2 + "\n" + message3
                + "\n" + message4 + "\n" + message5 + "\n" + message6;
            SetBendMessage(message, CommandStrings.PMP_ActionRequired);
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern with the twist panel.
        /// </summary>
        public void SetTwist()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetTwist;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                twistGroup = new UITwistGroup();
                baseForm.Controls.Add(twistGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Twist;
            }
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern with the taper panel.
        /// </summary>
        public void SetTaper()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetTaper;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                taperGroup = new UITaperGroup();
                baseForm.Controls.Add(taperGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Taper;
            }
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern with the thicken panel.
        /// </summary>
        public void SetThicken()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetThicken;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                thickenGroup = new UIThickenGroup();
                baseForm.Controls.Add(thickenGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_Thicken;
            }
        }

        /// <summary>
        /// Follows the SetInsertLoops pattern with the tangency-override panel.
        /// </summary>
        public void SetTangencyOverride()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetTangencyOverride;
                return;
            }
            SetSelectionOff(false, false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                tangencyOverrideGroup = new UITangencyOverrideGroup();
                baseForm.Controls.Add(tangencyOverrideGroup);
                baseForm.Show();
                editSubdPropertyPage.Title = CommandStrings.UISubDMod_Lbl_OverrideTangency;
            }
        }

        /// <summary>
        /// Creates the surface-constraint panel first, then UpdateUI(true) records the
        /// surface-selector request so that page creation adds the surface-selection group if it is
        /// missing. SetSelectionOff(false, true) switches to the command layout and calls
        /// UpdateUI(true) again. The retopo group is hidden, the panel goes into baseForm and the
        /// message shows the command group.
        /// </summary>
        public void SetSurfaceOrPlaneOrSketchConstraintPicking()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetSurfaceOrPlaneOrSketchConstraintPicking;
                return;
            }
            surfaceConstraintGroup = new UISurfaceConstraint();

            this.UpdateUI(true);

            SetSelectionOff(false, true);
            SetRetopoGroupPanelVisibility(false);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                editSubdPropertyPage.Title = "Import Reference";
                baseForm.Controls.Add(surfaceConstraintGroup);
                baseForm.Show();
            }
            SetSurfaceConstraintMessage();            
        }

        public void SetConstraintStartingBrep(Teltazo.SolidsSharp.Brep.IwBrep pOptBrep)
        {
        }

        /// <summary>
        /// Ends reference picking: a cancel discards the constraints picked in the panel, and any
        /// other close accepts them. Both branches do nothing when surfaceConstraintGroup is null,
        /// so this must run before that field is cleared. The constraint fields are then dropped,
        /// and SetSelection returns the page to the selection layout.
        /// </summary>
        public void TurnOffSurfaceOrPlaneOrSketchContraintPicking(bool fromCancel = false)
        {
            if (fromCancel)
            {
                ClearSurfaceConstraints();
            }
            else
            {
                AcceptSurfaceConstraints();
            }
            constraintSelectionGroup = null;
            surfaceConstraintGroup = null;
            constraintSelectionList = null;
            SetSelection();
        }

        /// <summary>
        /// Does nothing when no surface-constraint panel exists.
        /// </summary>
        public void ClearSurfaceConstraints()
        {
            if (surfaceConstraintGroup != null)
            {
                surfaceConstraintGroup.ClearCurrentConstraints();
            }
        }

        /// <summary>
        /// Does nothing when no surface-constraint panel exists.
        /// </summary>
        public void AcceptSurfaceConstraints()
        {
            if (surfaceConstraintGroup != null)
            {
                surfaceConstraintGroup.AcceptBrepChanges();
            }
        }

        /// <summary>
        /// Passes enableSurfaceSelect true, which makes UpdateUI record the surface-selector
        /// request. baseForm is emptied and no panel is added, and the message call that follows
        /// hides the command group.
        /// </summary>
        public void SetPlaneConstraintPicking()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetPlaneConstraintPicking;
                return;
            }
            SetSelectionOff(false, true);
            if (baseForm != null)
            {
                baseForm.Controls.Clear();
                editSubdPropertyPage.Title = "Select Constraint Planes";
            }
            SetPlaneConstraintMessage();
        }

        /// <summary>
        /// Not deferred during imports. It sets the message and title, leaves selection mode, turns
        /// OK and Close on and Undo and Redo off, then refreshes the viewing, selection and retopo
        /// panels. The button calls come before the null check on the page, so the page must
        /// already exist.
        /// </summary>
        public void SetLevelOfDetail()
        {
            SetLevelOfDetailMessage();
            IsSelectionMode = false;
            editSubdPropertyPage.EnableButton(
                (int)swPropertyManagerPageControls_e.swControlId_Ok, true);
            editSubdPropertyPage.EnableButton(
                (int)swPropertyManagerPageControls_e.swControlId_Close, true);
            editSubdPropertyPage.EnableButton(
                (int)swPropertyManagerPageControls_e.swControlId_Undo, false);
            editSubdPropertyPage.EnableButton(
                (int)swPropertyManagerPageControls_e.swControlId_Redo, false);
            if (editSubdPropertyPage != null)
            {
                if (viewing != null)
                {
                    viewing.UpdateUI();
                }
                if (selGroup != null)
                {
                    selGroup.UpdateUI();
                }
                if (retopo != null)
                {
                    retopo.UpdateSelectionUI();
                }
            }
        }

        /// <summary>
        /// Records showSurfaceSelector, then creates and shows the page held in
        /// Global.OpenContext.UserPage, which need not be this instance. CreatePropertyManagerPage
        /// adds only what is missing, and Show also replays any deferred request. While
        /// SuppressShow is true the method does nothing, including leaving m_showSurfaceSelector
        /// unchanged.
        /// </summary>
        public void UpdateUI(bool showSurfaceSelector = false)
        {
            if (!SuppressShow)
            {
                m_showSurfaceSelector = showSurfaceSelector;
                (Global.OpenContext.UserPage as EditSubdPMPage).CreatePropertyManagerPage();
                (Global.OpenContext.UserPage as EditSubdPMPage).Show();
            }
        }

        /// <summary>
        /// Refreshes only the selection panel, and only while a page exists.
        /// </summary>
        public void UpdateSelection()
        {
            if (editSubdPropertyPage != null)
            {
                if (selGroup != null)
                {
                    selGroup.UpdateUI();
                }
            }
        }

        /// <summary>
        /// Returns the page to selection mode. When it is already in selection mode and a page
        /// exists, only the viewing, selection and retopo panels are refreshed. The first block
        /// never changes IsSelectionMode or the page, so exactly one of the two blocks runs.
        /// </summary>
        public void SetSelection()
        {
            if (SubdivisionEditor.Addin.ImportingFromFile)
            {
                m_lastSetPage = SetSelection;
                return;
            }
            if( IsSelectionMode && ( editSubdPropertyPage != null ) )
            {
                if (viewing != null)
                {
                    viewing.UpdateUI();
                }
                if (selGroup != null)
                {
                    selGroup.UpdateUI();
                }
                if (retopo != null)
                {
                    retopo.UpdateSelectionUI();
                }
            }
            if( !IsSelectionMode || ( editSubdPropertyPage == null ) )
            {
                // SetSelectionOff(true, false) hides the command and mesh-selection groups and
                // runs UpdateUI(false), which clears the surface-selector flag and creates the
                // page if it is missing; IsSelectionMode is then set back to true because
                // SetSelectionOff cleared it.
                SetSelectionOff(true, false);
                IsSelectionMode = true;
                if (cmdPropertyGroup != null)
                {
                    cmdPropertyGroup.Expanded = false;
                    cmdPropertyGroup.Visible = false;
                    convertGroup.Visible = true;
                    topoCountsGroup.Visible = true;
                    viewingGroup.Visible = true;
                }
                // Shows the page again with the restored selection layout before the panels are
                // refreshed.
                this.UpdateUI();
                if (viewing != null)
                {
                    viewing.UpdateUI();
                }
                if (selGroup != null)
                {
                    selGroup.UpdateUI();
                }
                if (retopo != null)
                {
                    retopo.UpdateSelectionUI();
                }
                if (editSubdPropertyPage != null)
                {
                    editSubdPropertyPage.EnableButton(
                        (int)swPropertyManagerPageControls_e.swControlId_Ok, true);
                    editSubdPropertyPage.EnableButton(
                        (int)swPropertyManagerPageControls_e.swControlId_Close, true);
                    editSubdPropertyPage.Title = CommandStrings.PMP_EditPowerBody;
                    // Reference-mesh edits get their own title in place of the default.
                    VPGASubDObject subD = (Global.CurrentEditingObject as VPGASubDObject);
                    if (subD != null && subD.IsEditOfReferenceMesh)
                    {
                        editSubdPropertyPage.Title = CommandStrings.PMP_EditMeshFaces;
                    }
                    this.SetSelectionMessage();
                }
            }
        }

        public void SetRefMeshPlaneMessage()
        {
            string caption = CommandStrings.PMP_ActionRequired;
            string message = "Pick a plane for the reference mesh orientation operation.";
            editSubdPropertyPage.SetMessage3(message,
                (int)swPropertyManagerPageMessageVisibility_e.swMessageBox_InformationMessage,
                (int)swPropertyManagerPageMessageExpanded_e.swMessageBox_Expand,
                    caption);
        }

        /// <summary>
        /// Leaves selection mode and shows only the mesh-selection group. The reference-mesh panel
        /// is created once and reused until ClearSavedReferenceMesh drops it.
        /// ClearPageMessage(false) hides the message without restoring the selection layout, and
        /// UpdateUI then shows the page, where Show embeds refMeshBaseForm in refSelectionForm. The
        /// groups are dereferenced without checks, so AddControls must have run.
        /// </summary>
        public void SetReferenceMeshSelection()
        {
            IsSelectionMode = false;
            convertGroup.Visible = false;
            topoCountsGroup.Visible = false;
            retopoGroup.Visible = false;
            viewingGroup.Visible = false;
            meshSelGroup.Visible = true;
            cmdPropertyGroup.Expanded = false;
            cmdPropertyGroup.Visible = false;
            editSubdPropertyPage.Title = "Edit Reference Mesh";
            if (refMeshBaseForm != null && refMeshSelGroup == null)
            {
                refMeshBaseForm.Controls.Clear();
                refMeshSelGroup = new UIReferenceMeshSelectionGroup();
                refMeshBaseForm.Controls.Add(refMeshSelGroup);
            }
            if (refMeshBaseForm != null)
            {
                refMeshBaseForm.Show();
            }
            ClearPageMessage(false);
            this.UpdateUI();
        }

        public void SetClusterFaces()
        {
        }

        /// <summary>
        /// Asks the reference-mesh panel to restore the mesh state it saved; refMeshSelGroup must
        /// exist.
        /// </summary>
        public void ResetSavedReferenceMesh()
        {
            refMeshSelGroup.RestoreMeshStateOnCancel();
        }

        /// <summary>
        /// Discards the saved mesh state and drops both panel and container, so the next
        /// SetReferenceMeshSelection creates a new panel and the next Show a new container. Does
        /// nothing when no panel exists.
        /// </summary>
        public void ClearSavedReferenceMesh()
        {
            if (refMeshSelGroup != null)
            {
                refMeshSelGroup.ClearSavedMeshState();
                refMeshBaseForm = null;
                refMeshSelGroup = null;
            }
        }

        /// <summary>
        /// Enables or disables only the OK button; the page must exist.
        /// </summary>
        public void SetGreenCheckEnabled(bool isEnabled)
        {
            editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Ok, 
                isEnabled);
        }

        /// <summary>
        /// Leaves selection mode. With forceHide true the command and mesh-selection groups are
        /// hidden, and enableSurfaceSelect additionally shows the viewing group and hides the
        /// conversion and selection groups. With forceHide false the command layout is shown, the
        /// message is hidden, OK and Close are enabled and Undo and Redo disabled. Layout changes
        /// are skipped when cmdPropertyGroup is null, but UpdateUI(enableSurfaceSelect) always runs
        /// and may create and show the page.
        /// </summary>
        public void SetSelectionOff(bool forceHide = false, bool enableSurfaceSelect = false)
        {
            IsSelectionMode = false;
            if (cmdPropertyGroup != null)
            {
                if (forceHide)
                {
                    cmdPropertyGroup.Expanded = false;
                    cmdPropertyGroup.Visible = false;
                    meshSelGroup.Visible = false;
                    if (enableSurfaceSelect)
                    {
                        viewingGroup.Visible = true;
                        convertGroup.Visible = false;
                        topoCountsGroup.Visible = false;
                    }
                }
                else
                {
                    cmdPropertyGroup.Expanded = true;
                    cmdPropertyGroup.Visible = true;
                    viewingGroup.Visible = true;
                    convertGroup.Visible = false;
                    topoCountsGroup.Visible = false;
                    meshSelGroup.Visible = false;
                    ClearPageMessage(false);
                    editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Ok, true);
                    editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Close, true);
                    editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Undo, false);
                    editSubdPropertyPage.EnableButton((int)swPropertyManagerPageControls_e.swControlId_Redo, false);
                }
            }
            UpdateUI(enableSurfaceSelect);
        }

        /// <summary>
        /// Restores the selection layout's group visibility without touching IsSelectionMode, the
        /// message or the buttons.
        /// </summary>
        public void SetSelectionTabVisibility()
        {
            if (editSubdPropertyPage != null)
            {
                cmdPropertyGroup.Expanded = false;
                cmdPropertyGroup.Visible = false;
                convertGroup.Visible = true;
                topoCountsGroup.Visible = true;
                viewingGroup.Visible = true;
                meshSelGroup.Visible = false;
            }
        }

        /// <summary>
        /// Replays at most one page request that was deferred during a file import. Only the most
        /// recent request survives, because each deferred setter overwrites m_lastSetPage. The
        /// field is cleared before the replay, so the request runs once: a replayed command setter
        /// calls SetSelectionOff, whose UpdateUI comes back into Show.
        /// </summary>
        public override void Show()
        {
            if( m_lastSetPage != null )
            {
                // The local copy is what runs and what is compared below, since the field is
                // already null by then.
                LastSetPage lastSetPage = m_lastSetPage;
                m_lastSetPage = null;
                try
                {
                    // == on delegates compares target and method, so this matches a stored
                    // SetSelection of this instance. During that replay SuppressShow turns its
                    // UpdateUI calls into no-ops, so it changes the existing page without nested
                    // create-and-show; the finally lowers the flag even if the call throws.
                    if (lastSetPage == SetSelection)
                    {
                        SuppressShow = true;
                    }
                    lastSetPage();
                }
                finally
                {
                    if (lastSetPage == SetSelection)
                    {
                        SuppressShow = false;
                    }
                }
            }            
            // The replay above runs even without a page, but everything below needs the host
            // windows from AddControls; only commandForm is null-checked.
            if (editSubdPropertyPage != null)
            {
                if (baseForm == null)
                {
                    baseForm = new UIEmptyParent();
                }
                // Lays out the container before its handle is given to the page.
                baseForm.PerformLayout();

                if (commandForm != null)
                {
                    // Reading Handle creates the native window when needed; SetWindowHandlex64
                    // takes it as a 64-bit value and embeds that window in the host.
                    commandForm.SetWindowHandlex64(baseForm.Handle.ToInt64());
                }

                // The panel is tied to the object being edited at its first Show and is rebuilt
                // only after OnClose sets it to null; later Shows just reload its values.
                if (conversionOptions == null)
                {
                    VPGASubDObject subD = (Global.CurrentEditingObject as VPGASubDObject);
                    conversionOptions = new UIConversionOptions(subD);
                }
                conversionOptions.SetValues();

                conversionForm.SetWindowHandlex64(conversionOptions.Handle.ToInt64());

                if (viewing == null)
                {
                    viewing = new UIViewingGroup();
                }
                viewingForm.SetWindowHandlex64(viewing.Handle.ToInt64());

                if (retopo == null)
                {
                    retopo = new UIRetopoGroup();
                }
                retopoForm.SetWindowHandlex64(retopo.Handle.ToInt64());

                if (selGroup == null)
                {
                    selGroup = new UISelectionGroup();
                }
                selectionForm.SetWindowHandlex64(selGroup.Handle.ToInt64());

                if (refMeshBaseForm == null)
                {
                    refMeshBaseForm = new UIEmptyParent();
                }
                refSelectionForm.SetWindowHandlex64(refMeshBaseForm.Handle.ToInt64());

                // Displays the page with no extra options, then redraws the part's graphics when
                // GetPartModDoc returns a document.
                editSubdPropertyPage.Show2(0);
                SolidWorks.Interop.sldworks.ModelDoc2 mod = SwUtilities.GetPartModDoc();
                if (mod != null)
                {
                    mod.GraphicsRedraw2();
                }
            }
        }

        /// <summary>
        /// Closes the page as a cancel, since the argument is false. This does nothing when no page
        /// exists, and it leaves the fields set; OnClose clears them.
        /// </summary>
        public override void Close()
        {
            if (editSubdPropertyPage != null)
            {
                editSubdPropertyPage.Close(false);
            }
        }
        #endregion
    }
}
