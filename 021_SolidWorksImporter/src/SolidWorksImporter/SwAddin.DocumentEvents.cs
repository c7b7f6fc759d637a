/*
 * Connects the add-in to document events in the host CAD application and to a small gizmo settings
 * panel. A static table maps each open model document to its part or assembly event handler, and
 * the open, load and new callbacks re-run attachment across all documents so that each document
 * gets one handler. After a file opens, each top-level macro feature that has subdivision data and
 * no live child feature is re-driven through ModifyDefinition so its geometry is rebuilt, with
 * update messages suppressed and the saved active document restored afterwards. Closing a part
 * clears the references that point at it, and a display-mode change maps the body display state to
 * a mesh, cage or control-mesh display command. TriadGroup reads and writes the gizmo orientation,
 * lock mode and rotation snap on the current selection command mode, and repaints the main window
 * after each change.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using SolidWorks.Interop;
using SolidWorks.Interop.sldworks;
using System.Windows.Forms;
using WPFCommon.Translation;
using VPGAGraphManager;
using Cyborg3D;
using ActiproSoftware.Docking;
using SubObjectEnums;
using GraphManager = VPGAGraphManager.GraphManager;
using SubObjectCommands = Teltazo.VPGASubObjectCommands;
using SolidWorksMacroFeature;
using SolidWorksTools;
using Microsoft.Win32;
using System.Xml.Serialization;
using Teltazo.SolidsSharp;
using Teltazo.SolidWorksTools;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using static SolidsApplications.FormFeatures;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using System.Security.Principal;



using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;


namespace SolidWorksImporter
{
    public partial class SwAddin : SolidWorks.Interop.swpublished.ISwAddin, SolidWorks.Interop.swpublished.ISwComFeature
    {
        #region " Enums"

        public enum ProductVersion
        {
            Invalid = 0x0000,               // Version code is invalid.  If this get returned, something went wrong.
            PowerSurfacing = 0x0004,
            PowerSurfacingRE = 0x0008,
            PowerShelling = 0x0010,
            PowerSurfacingNFRReseller = 0x0080,            // Power Surfacing Reseller Demo.
            PowerSurfacingEdu = 0x0100,             //  Power Surfacing Education License
        }
        
        /// <summary>
        /// Covers the four combinations of select/deselect with enable/disable, plus NotSupported
        /// as a fallback.
        /// </summary>
        private enum SWEnableMethod
        {
            DeselectAndDisable,
            DeselectAndEnable,
            SelectAndDisable,
            SelectAndEnable,
            NotSupported
        }
        #endregion

        #region " Properties "
        private static ICommandManager iCmdMgr = null;
        static public ModelDoc2 m_savedModelDoc = null;
        /// <summary>
        /// Keys are model documents and values are their DocumentEventHandler objects. Because this
        /// is a non-generic Hashtable, every read needs a cast. Whether a document is present here
        /// decides whether AttachModelDocEventHandler builds a new handler for it.
        /// </summary>
        private static Hashtable openDocs = new Hashtable();   // list of opened documents as class events handlers.
        private static SldWorks SwEventPtr = null;     // SolidWorks application object container

        /// <summary>
        /// A single shared instance, created when the type is first loaded.
        /// </summary>
        public static SubDObjectToSW SubDToSW = new SubDObjectToSW();

        // manager for contextual tool bars
        private static ContextDocumentManager m_contextDocMgr = null;

        private static int ResellerDialogCount = 1;

        private static SubdCreationPMPage m_sketchPage = null;
        private static PowerShellPMPage m_powerShellPage = null;


        private static bool s_FirstCheckLicense = true;

        /// <summary>
        /// Public static flags that default to false and are shared by every SwAddin instance.
        /// </summary>
        public static bool UploadControlMeshOnFail = false;

        public static bool ImportToCurrentDocument = false;



        //We need to know from whence we came.  If not from PowerShelling then we have to skip
        //the add-to model feature when we find that this imported part is loaded into
        //a feature.
        public static bool m_ImportingFromFile = false;
        #endregion

        #region " Event Method Wiring "

        // attach event hooks to opened models documents everytime a document is opened.
        public bool AttachModelDocEventHandler(ModelDoc2 modDoc)
        {
            // A null document returns false, while a document that is already tracked returns
            // true.
            if (modDoc == null)
                return false;

            DocumentEventHandler docHandler = null;

            // An already-tracked document skips straight to returning true, so the repeated calls
            // made from the open, load and new events do not create a second handler.
            if (openDocs.Contains(modDoc) == false)
            {
                // ModelDoc2.GetType() is the document-type method of the CAD API and returns an
                // int, not object.GetType(). That is why it can be compared against
                // swDocumentTypes_e values.
                switch (modDoc.GetType())
                {
                    case (int)swDocumentTypes_e.swDocPART:
                        {
                            docHandler = new PartEventHandler(modDoc, this);
                            break;
                        }

                    case (int)swDocumentTypes_e.swDocASSEMBLY:
                        {
                            docHandler = new AssemblyEventHandler(modDoc, this);
                            break;
                        }
                    // Drawings and every other document type return false without being recorded,
                    // so they are checked again on each later call.
                    default:
                        return false; //Unsupported document type
                }

                // Both switch cases assign a handler and the default case returns, so this test is
                // always true when reached.
                if (docHandler != null)
                {
                    // Hooks are attached before the table entry is added. If AttachEventHandlers
                    // throws, the document stays unrecorded and a later call tries again.
                    docHandler.AttachEventHandlers();
                    openDocs.Add(modDoc, docHandler);
                }

            }

            return true;
        }

        // detach event hooks to models documents
        public bool DetachModelEventHandler(ModelDoc2 modDoc)
        {
            DocumentEventHandler docHandler;
            // The Hashtable indexer returns null for a missing key and Remove ignores a missing
            // key, so an untracked document still gets true.
            docHandler = (DocumentEventHandler)openDocs[modDoc];
            openDocs.Remove(modDoc);
            modDoc = null;
            return true;
        }

        public bool DetachEventHandlers()
        {
            // Application-level events are released first, then each document's handlers.
            DetachSwEvents();

            //Close all add-in document event hooks
            DocumentEventHandler docHandler;
            // The keys are copied into an array so the loop does not enumerate the Hashtable
            // itself. A Hashtable enumerator throws if the table changes during the loop.
            object[] allDocs = new object[openDocs.Count];
            openDocs.Keys.CopyTo(allDocs, 0);

            foreach (ModelDoc2 doc in allDocs)
            {
                docHandler = (DocumentEventHandler)openDocs[doc];
                docHandler.DetachEventHandlers();
            }
            return true;
        }

        // fires off when a document changes in SolidWorks.
        public int OnDocChange()
        {
            // Create the SubD editor if it has not been created yet.
            if (SubDEditor == null)
            {
                // The editor is created lazily on the first document change and is reused
                // afterwards.
                SubDEditor = new SubdivisionEditor(SwApp, this);
            }

            // This runs after the editor exists, because the active document is read through the
            // editor's Addin reference.
            ContextDocMgr.SetActiveDocument(SubdivisionEditor.Addin.iSwApp.ActiveDoc);

            return 0;
        }
        

        public int OnDocLoad(string docTitle, string docPath)
        {
            // EndsWith here is case-sensitive, so "part.sldlfp" returns early while "PART.SLDLFP"
            // goes on to attach events.
            if(docPath.EndsWith("sldlfp")) //Skip library features.
                return 0;

            // Add an event handler when any document is loaded.
            AttachEventsToAllDocuments();

            return 0;
        }

        /// <summary>
        /// Runs after a file opens. It rebuilds each top-level macro feature that has subdivision
        /// data but whose children are all suppressed or rolled back.
        /// </summary>
        private int FileOpenPostNotify(string FileName)
        {
            AttachEventsToAllDocuments();

            // Saved here and written back in the finally block, so the caller sees the value
            // SavedActiveDoc had on entry whatever the regeneration does.
            ModelDoc2 prevModDoc = SavedActiveDoc;

            // The previous suppression value is restored rather than reset to false, so an outer
            // caller that had already turned suppression on keeps it.
            bool savedSuppression = SwUtilities.SuppressUpdateMessage;
            SwUtilities.SuppressUpdateMessage = true;

            IwTArray<Feature> potentialPowerShellingFeatures = new IwTArray<Feature>();
            try
            {
                ModelDoc2 partDoc = SwUtilities.GetPartModDoc();
                // Returning inside the try still runs the finally block, so suppression and the
                // saved document are restored on this path too.
                if (partDoc == null)
                    return 0;  //Can get here from part templates when creating a new part.

                
                FeatureManager fm = partDoc.FeatureManager;
                // The true argument asks for top-level features only, so nested features are not
                // collected.
                object[] features = (object[])fm.GetFeatures(true);
                if (features != null)
                {
                    foreach (object featObj in features)
                    {
                        Feature feat = featObj as Feature;
                        // The type name must equal "MacroFeature" exactly. Every other feature
                        // type is ignored.
                        if (feat != null && feat.GetTypeName2() == "MacroFeature")
                            potentialPowerShellingFeatures.Add(feat);
                    }
                }

                if (potentialPowerShellingFeatures.Size > 0)
                {
                    // Next check for macro features without a live child feature.
                    foreach (Feature feat in potentialPowerShellingFeatures)
                    {
                        // A macro feature whose GetChildren returns null is skipped entirely, so a
                        // feature with no children is not regenerated here.
                        object[] children = (object[])feat.GetChildren();
                        if (children != null)
                        {
                            // A child counts as live when it is neither suppressed nor rolled
                            // back, and one live child is enough to skip the feature. For example,
                            // children [suppressed, rolled back] leave this true, while
                            // [suppressed, active] set it false.
                            bool noLiveChild = true;
                            foreach (object childObj in children)
                            {
                                Feature child = childObj as Feature;
                                if (child != null && child.IsSuppressed() == false && child.IsRolledBack() == false)
                                    noLiveChild = false;
                            }

                            // have a macro feature find the subd data for it
                            if (noLiveChild && SwUtilities.GetSubDOfFeature(feat) != null)
                            {
                                // The target document is the active model document, not partDoc.
                                // For an assembly, the edit target component is passed so that the
                                // definition is applied in that component's context.
                                ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
                                bool isAssemblyDoc = SwUtilities.IsAssemblyDoc(modDoc);

                                object definition = feat.GetDefinition();
                                // The cast assumes every macro feature's definition is
                                // MacroFeatureData.
                                int parmCount = ((MacroFeatureData)definition).GetParameterCount();

                                bool skipSavedVal = SkipRenenerateShelling;

                                // Only a single-parameter definition forces the skip flag on while
                                // ModifyDefinition runs. Any other count leaves whatever value the
                                // flag already had.
                                if(parmCount == 1)
                                    SkipRenenerateShelling = true;

                                try
                                {   // recompute and redisplay.
                                    if (isAssemblyDoc)
                                    {
                                        Component2 component2 = ((AssemblyDoc)SwUtilities.GetAssemModDoc()).GetEditTargetComponent();
                                        feat.ModifyDefinition(definition, modDoc, component2);
                                    }
                                    else
                                        feat.ModifyDefinition(definition, modDoc, null);
                                }
                                finally
                                {
                                    // Restored in finally, so a throwing ModifyDefinition cannot
                                    // leave the skip flag changed.
                                    SkipRenenerateShelling = skipSavedVal;
                                }

                                
                                // Runs after each regenerated feature, so any edit object or
                                // context left over from ModifyDefinition is dropped before the
                                // next feature is handled.
                                Global.ClearEditObject();
                                Global.OpenContext = null;   // so if edit something will redo a manager.
                            }
                        }
                    }
                }
            }
            finally
            {
                SwUtilities.SuppressUpdateMessage = savedSuppression;
                SavedActiveDoc = prevModDoc;
            }

                
            return 0;
        }

        // fires off when a new document is created in SolidWorks from a template etc.
        public int OnFileNew(object newDoc, int docType, string templateName)
        {
            // Events are attached before the document is registered. If newDoc is not a ModelDoc2,
            // the "as" cast passes null to RegisterSwDocument.
            AttachEventsToAllDocuments();

            // Add new docs to the common modeling interface.
            ContextDocMgr.RegisterSwDocument(newDoc as ModelDoc2);

            return 0; 
        }

        // fires off when model data changes in SolidWorks.
        public int OnModelChange()
        {
            // Only an open context in editing mode whose page is an EditSubdPMPage gets refreshed.
            // Any other page type is left alone.
            if (Global.OpenContext != null && Global.OpenContext.IsEditingMode)
            {
                // make sure subd PM properties tool is updated.
                EditSubdPMPage pmPage = Global.OpenContext.UserPage as EditSubdPMPage;
                if (pmPage != null)
                    pmPage.UpdateUI(false);
            }
            return 0; 
        }

        // fires off when a document is closed in SolidWorks.
        public int OnClose(int destroyType, PartDoc modelDoc)
        {
            #region " Shutdown "
            // Cleared on every close, whichever document is closing.
            SubdivisionEditor.IsInPreEditing = false;

            // was saved, remove the saved doc.
            if (modelDoc.Equals(SavedActiveDoc))
                SavedActiveDoc = null;

            // modelDoc.Equals is called on the argument, so the comparisons need a non-null
            // document.
            if (modelDoc.Equals(EditingPart))
                EditingPart = null;
            #endregion

            // close any contextual editing tool bars.
            if (ContextDocMgr != null)
            {
                // Nothing further happens when the manager has no context document for this part.
                PartContextDocument partContextDoc = ContextDocMgr.GetPartContextDocFromPart(modelDoc);

                if (partContextDoc != null)
                {
                    // Clean up any contexts referenced in the part context doc.
                    if (destroyType == (int)swDestroyType_e.swDestroyNotification)
                        partContextDoc.ClearAllContextsInDocument();

                    // if the open document is the active part context then
                    // clear the context doc manager's pointer.
                    if (object.ReferenceEquals(ContextDocMgr.ActivePartContext, partContextDoc))
                        ContextDocMgr.SetActivePartDocument(null);

                    if (destroyType == (int)swDestroyType_e.swDestroyNotification)
                        ContextDocMgr.RemoveDocument(modelDoc);
                }
            }

            return 0;
        }

        // fires after the DisplayModeChange command has been performed in SolidWorks to set the current mode for the view of a model.
        // return 1 if failed and 0 if it passes.
        public int DisplayModeChangePostNotify() 
        {
            // update all data on draw.
            ModelDoc2 activeModDoc = ActiveModDoc;
            // With no active document, the method does nothing and returns 0.
            if (activeModDoc == null)
                return 0;

            ModelDocExtension activeModDocExt = activeModDoc.Extension;
            // Asks for body display data for the current display state.
            DisplayStateSetting dispStateSet = activeModDocExt.GetDisplayStateSetting((int)swDisplayStateOpts_e.swThisDisplayState);
            dispStateSet.Option = (int)swDisplayStateSettingsOpts_e.swDisplayStateOptsBodyDisplayData;
            Array dispState = (Array)activeModDocExt[dispStateSet];   // lightweight/full/resolved and visibility state.
            // Only a result with exactly one entry is acted on. Zero or several entries fall
            // through to return 0.
            if (dispState.Length == 1)
            {
                int newDispState = (int)dispState.GetValue(0);
                SubDSurface limitSurf = (Global.CurrentEditingObject as SubDSurface);
                // Lightweight, full, resolved and mesh states all run DisplaySubDMesh, SubD runs
                // DisplaySubDCage and Visible runs DisplayControlMesh. Any other value runs no
                // command.
                switch (newDispState)
                {
                    case (int)swBodyDisplayData.swBodyDisplayLightweight:  //lightweight
                        {
                            // Redisplay the surface as lightweight polygons - no recalc.
                            ExecuteCommand(CommandLabels.DisplaySubDMesh);
                            break;
                        }
                    case (int)swBodyDisplayData.swBodyDisplayFull:   // resolved lightweight
                        {
                            // Redisplay mesh.
                            ExecuteCommand(CommandLabels.DisplaySubDMesh);
                            break;
                        }
                    case (int)swBodyDisplayData.swBodyDisplayResolved:   // resolved lightweight
                        {
                            // Redisplay mesh.
                            ExecuteCommand(CommandLabels.DisplaySubDMesh);
                            break;
                        }

                    case (int)swBodyDisplayData.swBodyDisplayMesh:  //wireframe/mesh only  (and lightweight?!?)
                        {
                            // surface is shaded with mesh  
                            //  or just mesh is left to be shown, or if was shaded with control mesh and
                            //  the control mesh is shown as well.

                            // Regenerate the surface as a full resolution, recompute.
                            // It removes the pages as well off the user interface.
                            ExecuteCommand(CommandLabels.DisplaySubDMesh);
                            break;
                        }
                    case (int)swBodyDisplayData.swBodyDisplaySubD:
                        {
                            // surface is shaded along with control mesh,
                            //    show just the control cage like the shaded without mesh.
                            ExecuteCommand(CommandLabels.DisplaySubDCage);
                            break;
                        }

                    case (int)swBodyDisplayData.swBodyDisplayVisible: //shaded (solids), (and lightweight?!?)
                        {
                            // surface is shaded with nothing.
                            //  or just mesh is left to be shown, or if was shaded with control mesh and
                            //  the control mesh is shown as well.

                            
                            ExecuteCommand(CommandLabels.DisplayControlMesh);
                            break;
                        }
                }
            }

            return 0;
        }
        #endregion
    }

    #region " TriadGroup Custom User Control "
    /// <summary>
    /// A WinForms panel whose controls read and write the gizmo settings of the current selection
    /// command mode.
    /// </summary>
    public class TriadGroup : SwUserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.RadioButton worldRadio;
        private System.Windows.Forms.RadioButton screenRadio;
        private System.Windows.Forms.RadioButton geomRadio;
        private System.Windows.Forms.Label rotSnapLabel;
        private System.Windows.Forms.ComboBox rotationSnapCombo;
        private System.Windows.Forms.Button updateButton;
        private System.Windows.Forms.RadioButton tempRadio;
        private System.Windows.Forms.RadioButton dynamicRadio;
        private System.Windows.Forms.RadioButton staticRadio;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;

        /// <summary>
        /// Fetched from Global on every access rather than cached, so each handler acts on
        /// whichever mode is current when its event fires.
        /// </summary>
        private VPGASubObjectSelectionCmdMode SelectionMode { get { return Global.GetSelectionCmdMode(); } }

        /// <summary>
        /// InitializeComponent must run first because it creates the controls that
        /// LoadRotationCombo fills and checks.
        /// </summary>
        public TriadGroup()
        {
            InitializeComponent();
            this.BackColor = SubdivisionEditor.Addin.backColor;
            LoadRotationCombo();
        }

        private void LoadRotationCombo()
        {
            rotationSnapCombo.Items.Clear();
            // Enum.GetNames orders names by underlying value, so position i holds the name whose
            // value is i only while AngleLock values run 0, 1, 2 without gaps. Both the lookup
            // below and the SelectedIndex cast in rotationSnapCombo_SelectedValueChanged depend on
            // that.
            string[] angleNames = Enum.GetNames(typeof(Teltazo.VPGATopLevelObjects.AngleLock));
            rotationSnapCombo.Items.AddRange(angleNames);
            // With no selection mode, the combo lists the names but has no selection, and the
            // radios keep their designer defaults, Geom and Dynamic.
            if (SelectionMode != null)
            {
                string st = angleNames[(int)SelectionMode.XFormGizmo.AngleLockType];
                rotationSnapCombo.SelectedItem = st;
                // tempRadio shows the temporary LockToggle, alongside dynamicRadio and staticRadio.
                GizmoLockToggle lockToggle = SelectionMode.LockToggle;
                // tempRadio's handler is unhooked while its Checked state is set. Otherwise,
                // checking it here would overwrite LocalPlacement and snap the gizmo. The other
                // radios stay wired, so any assignment here that changes a Checked value runs that
                // radio's handler, which writes the same setting back and repaints.
                tempRadio.CheckedChanged -= tempRadio_CheckedChanged;
                tempRadio.Checked = lockToggle == GizmoLockToggle.Temporary;
                tempRadio.CheckedChanged += tempRadio_CheckedChanged;
                geomRadio.Checked = SelectionMode.Orientation == GizmoOrientation.Geometry;
                screenRadio.Checked = SelectionMode.Orientation == GizmoOrientation.Screen;
                worldRadio.Checked = SelectionMode.Orientation == GizmoOrientation.World;
                dynamicRadio.Checked = lockToggle == GizmoLockToggle.Dynamic;
                staticRadio.Checked = lockToggle == GizmoLockToggle.Static;
            }
        }

        /// <summary>
        /// Also raised when LoadRotationCombo sets SelectedItem, which writes the same lock value
        /// back and repaints.
        /// </summary>
        private void rotationSnapCombo_SelectedValueChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox)
            {
                SelectionMode.XFormGizmo.AngleLockType = (AngleLock)rotationSnapCombo.SelectedIndex;
                SubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void unlockCheck_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox check = sender as CheckBox;
            if (check != null)
            {
                SelectionMode.UnlockGizmo = check.Checked;
                SubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        /// <summary>
        /// The geometry radio acts only when becoming checked; the screen and world radios do not
        /// check Checked, so their handlers also fire when unchecked. The final orientation depends
        /// on WinForms raising the newly checked radio's event last.
        /// </summary>
        private void geomRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (sender is RadioButton && ((RadioButton)sender).Checked)
            {
                SelectionMode.Orientation = GizmoOrientation.Geometry;
                SubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void screenRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (sender is RadioButton)
            {
                SelectionMode.Orientation = GizmoOrientation.Screen;
                SubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void worldRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (sender is RadioButton)
            {
                SelectionMode.Orientation = GizmoOrientation.World;
                SubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        /// <summary>
        /// ButtonFlag is true only while the two snap calls run, and it is reset before the
        /// repaint.
        /// </summary>
        private void updateButton_Click(object sender, EventArgs e)
        {
            SelectionMode.ButtonFlag = true;
            SelectionMode.SnapStaticGizmoToSelection();
            SelectionMode.SnapGizmoPlacementToSelection(false, false);
            SelectionMode.ButtonFlag = false;
            SubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Acts only when the radio becomes checked, so one click runs one lock change rather than
        /// a second one for the radio being unchecked.
        /// </summary>
        private void dynamicRadio_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton button = sender as RadioButton;
            if (button != null && button.Checked == true)
            {
                SelectionMode.LockToggle = GizmoLockToggle.Dynamic;
                SelectionMode.SnapGizmoPlacementToSelection(false, false);
                SubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void staticRadio_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton button = sender as RadioButton;
            if (button != null && button.Checked == true)
            {
                SelectionMode.LockToggle = GizmoLockToggle.Static;
                SelectionMode.SnapGizmoPlacementToSelection(false, false);
                SubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        /// <summary>
        /// LocalPlacement is set from GizmoLockPosition before the snap, so the snap starts from
        /// the locked position.
        /// </summary>
        private void tempRadio_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton button = sender as RadioButton;
            if (button != null && button.Checked == true)
            {
                SelectionMode.LockToggle = GizmoLockToggle.Temporary;
                SelectionMode.XFormGizmo.LocalPlacement = SelectionMode.GizmoLockPosition;
                SelectionMode.SnapGizmoPlacementToSelection(false, false);
                SubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void rotationSnapCombo_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void rotSnapLabel_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The designer container is disposed only on an explicit dispose, and the base class
        /// always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the dialog font is applied to the panel and to the three orientation
        /// radios, Geom and Dynamic start checked, and all event handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.worldRadio = new System.Windows.Forms.RadioButton();
            this.screenRadio = new System.Windows.Forms.RadioButton();
            this.geomRadio = new System.Windows.Forms.RadioButton();
            this.rotSnapLabel = new System.Windows.Forms.Label();
            this.rotationSnapCombo = new System.Windows.Forms.ComboBox();
            this.updateButton = new System.Windows.Forms.Button();
            this.tempRadio = new System.Windows.Forms.RadioButton();
            this.dynamicRadio = new System.Windows.Forms.RadioButton();
            this.staticRadio = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            // 
            // worldRadio
            // 
            this.worldRadio.AutoSize = true;
            this.worldRadio.Font = SwUtilities.GetDialogFont();
            this.worldRadio.Location = new System.Drawing.Point(113, 16);
            this.worldRadio.Name = "worldRadio";
            this.worldRadio.Size = new System.Drawing.Size(53, 17);
            this.worldRadio.TabIndex = 2;
            this.worldRadio.Text = "World";
            this.worldRadio.UseVisualStyleBackColor = true;
            this.worldRadio.CheckedChanged += new System.EventHandler(this.worldRadio_CheckedChanged);
            // 
            // screenRadio
            // 
            this.screenRadio.AutoSize = true;
            this.screenRadio.Font = SwUtilities.GetDialogFont();
            this.screenRadio.Location = new System.Drawing.Point(56, 16);
            this.screenRadio.Name = "screenRadio";
            this.screenRadio.Size = new System.Drawing.Size(59, 17);
            this.screenRadio.TabIndex = 1;
            this.screenRadio.TabStop = true;
            this.screenRadio.Text = "Screen";
            this.screenRadio.UseVisualStyleBackColor = true;
            this.screenRadio.CheckedChanged += new System.EventHandler(this.screenRadio_CheckedChanged);
            // 
            // geomRadio
            // 
            this.geomRadio.AutoSize = true;
            this.geomRadio.Checked = true;
            this.geomRadio.Font = SwUtilities.GetDialogFont();
            this.geomRadio.Location = new System.Drawing.Point(6, 16);
            this.geomRadio.Name = "geomRadio";
            this.geomRadio.Size = new System.Drawing.Size(53, 17);
            this.geomRadio.TabIndex = 0;
            this.geomRadio.TabStop = true;
            this.geomRadio.Text = "Geom";
            this.geomRadio.UseVisualStyleBackColor = true;
            this.geomRadio.CheckedChanged += new System.EventHandler(this.geomRadio_CheckedChanged);
            // 
            // rotSnapLabel
            // 
            this.rotSnapLabel.AutoSize = true;
            this.rotSnapLabel.Location = new System.Drawing.Point(5, 143);
            this.rotSnapLabel.Name = "rotSnapLabel";
            this.rotSnapLabel.Size = new System.Drawing.Size(75, 13);
            this.rotSnapLabel.TabIndex = 1;
            this.rotSnapLabel.Text = "Rotation Snap";
            this.rotSnapLabel.Click += new System.EventHandler(this.rotSnapLabel_Click);
            // 
            // rotationSnapCombo
            // 
            this.rotationSnapCombo.FormattingEnabled = true;
            this.rotationSnapCombo.Location = new System.Drawing.Point(82, 140);
            this.rotationSnapCombo.Name = "rotationSnapCombo";
            this.rotationSnapCombo.Size = new System.Drawing.Size(84, 21);
            this.rotationSnapCombo.TabIndex = 2;
            this.rotationSnapCombo.SelectedIndexChanged += new System.EventHandler(this.rotationSnapCombo_SelectedIndexChanged);
            this.rotationSnapCombo.SelectedValueChanged += new System.EventHandler(this.rotationSnapCombo_SelectedValueChanged);
            // 
            // updateButton
            // 
            this.updateButton.Location = new System.Drawing.Point(5, 110);
            this.updateButton.Name = "updateButton";
            this.updateButton.Size = new System.Drawing.Size(161, 24);
            this.updateButton.TabIndex = 3;
            this.updateButton.Text = "Move Static to Selection";
            this.updateButton.UseVisualStyleBackColor = true;
            this.updateButton.Click += new System.EventHandler(this.updateButton_Click);
            // 
            // tempRadio
            // 
            this.tempRadio.AutoSize = true;
            this.tempRadio.Location = new System.Drawing.Point(12, 88);
            this.tempRadio.Name = "tempRadio";
            this.tempRadio.Size = new System.Drawing.Size(138, 17);
            this.tempRadio.TabIndex = 2;
            this.tempRadio.Text = "Static - Change Position";
            this.tempRadio.UseVisualStyleBackColor = true;
            this.tempRadio.CheckedChanged += new System.EventHandler(this.tempRadio_CheckedChanged);
            // 
            // dynamicRadio
            // 
            this.dynamicRadio.AutoSize = true;
            this.dynamicRadio.Checked = true;
            this.dynamicRadio.Location = new System.Drawing.Point(12, 52);
            this.dynamicRadio.Name = "dynamicRadio";
            this.dynamicRadio.Size = new System.Drawing.Size(66, 17);
            this.dynamicRadio.TabIndex = 1;
            this.dynamicRadio.TabStop = true;
            this.dynamicRadio.Text = "Dynamic";
            this.dynamicRadio.UseVisualStyleBackColor = true;
            this.dynamicRadio.CheckedChanged += new System.EventHandler(this.dynamicRadio_CheckedChanged);
            // 
            // staticRadio
            // 
            this.staticRadio.AutoSize = true;
            this.staticRadio.Location = new System.Drawing.Point(12, 70);
            this.staticRadio.Name = "staticRadio";
            this.staticRadio.Size = new System.Drawing.Size(127, 17);
            this.staticRadio.TabIndex = 0;
            this.staticRadio.Text = "Static - Move Objects";
            this.staticRadio.UseVisualStyleBackColor = true;
            this.staticRadio.CheckedChanged += new System.EventHandler(this.staticRadio_CheckedChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 36);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(153, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Triad Selection and Positioning";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(58, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Orientation";
            // 
            // TriadGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.worldRadio);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.screenRadio);
            this.Controls.Add(this.geomRadio);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.updateButton);
            this.Controls.Add(this.tempRadio);
            this.Controls.Add(this.rotationSnapCombo);
            this.Controls.Add(this.dynamicRadio);
            this.Controls.Add(this.staticRadio);
            this.Controls.Add(this.rotSnapLabel);
            this.Name = "TriadGroup";
            this.Size = new System.Drawing.Size(170, 167);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
    #endregion
}
