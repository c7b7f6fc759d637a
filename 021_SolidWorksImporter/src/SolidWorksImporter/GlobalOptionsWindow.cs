/*
 * A settings dialog that keeps every option in one static GlobalOptions object, loaded from a
 * binary file in the SolidWorks app folder and written back when the window closes. Construction
 * builds the controls, loads and range-repairs the saved options, copies them into the controls
 * and into shared platform settings, then opens the last panel the user viewed. Control handlers
 * write each change into s_options and, for display options, into the live graphics state with a
 * redraw. The static m_InitUI flag lets handlers tell their own programmatic updates from user
 * edits. Static helpers convert push-back slider positions 1..100 to scale factors and back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Teltazo.VPGATopLevelObjects;
using Teltazo.CPP;
using OpenGL;
using System.Linq;
using Teltazo.OpenGL;
using SubdivisionEditor;
using System.Text;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubDCmdModes;
using Teltazo.VPGAGraphManager;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using SubdivisionEditor.Utils;
using System.Globalization;
using System.Runtime.Serialization.Formatters.Binary;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace SolidWorksImporter
{
    public class GlobalOptionsWindow : Form
    {
        IContainer components;
        Button button1;
        TreeView treeView1;
        Panel generalPnl;
        Panel displayPnl;
        CheckBox blockingCheck;
        CheckBox disablePwrFeatureUpdatingCheck;
        CheckBox clearUndoAndCompress;
        CheckBox backEdgeCheck;
        CheckBox swBodiesVisible;
        Panel zebraPnl;
        Label zebraDirectionLbl;
        RadioButton zebraHor;
        TrackBar zebraDensity;
        Label zebraDensityLbl;
        RadioButton zebraVert;
        CheckBox shadersCheck;
        Label languageLbl;
        ComboBox languageCmbo;
        TrackBar triadThickness;
        Label lblTriadThickness;
        TrackBar triadSize;
        Label lblTriadSize;
        CheckBox showNumWindow;
        Label stlUnitsLbl;
        ComboBox stlUnitsCombo;
        /// <summary>
        /// Shared by all instances and by the static accessors below. LoadSettings replaces this
        /// reference with the deserialized object, so code holding the earlier instance keeps the
        /// pre-load values.
        /// </summary>
        public static GlobalOptions s_options = new GlobalOptions();

        /// <summary>
        /// Each static property reads and writes the matching field of s_options. StlUnits has a
        /// private setter, so outside code can read it but not set it through this property.
        /// </summary>
        public static bool SwBodyVisibleByDefault { get => s_options.SwBodyVisibleByDefault; set => s_options.SwBodyVisibleByDefault = value; }
        public static swLengthUnit_e ObjUnits { get => s_options.ObjUnits; set => s_options.ObjUnits = value; }
        public static swLengthUnit_e FbxUnits { get => s_options.FbxUnits; set => s_options.FbxUnits = value; }
        public static swLengthUnit_e StlUnits { get => s_options.StlUnits; private set => s_options.StlUnits = value; }
        public static bool ShowBackEdgesInTransparency { get => s_options.ShowBackEdgesInTransparency; set => s_options.ShowBackEdgesInTransparency = value; }
        /// <summary>
        /// Maps to ShowRetopoConversionWarning; the constructor forces it back to true after
        /// settings load, so a saved false does not survive opening this window.
        /// </summary>
        public static bool ShowRetopoWarning { get => s_options.ShowRetopoConversionWarning; set => s_options.ShowRetopoConversionWarning = value; }
        public static bool DisableSolidworksBlocking { get => s_options.DisableBlocking; set => s_options.DisableBlocking = value; }
        public static bool DisablePwrFeatureUpdating { get => s_options.DisablePwrFeatureUpdating; set => s_options.DisablePwrFeatureUpdating = value; }
        public static bool DisableShaders { get => s_options.DisableShaders; set => s_options.DisableShaders = value; }
        public static bool ShowRETabAndMenu { get => s_options.ShowRETab; set => s_options.ShowRETab = value; }
        public static CultureInfo CurrentUICulture { get => s_options.CurrentUICulture; set => s_options.CurrentUICulture = value; }
        public static bool ShowFloatingNumberWindow { get => s_options.ShowFloatingNumberWindow; set => s_options.ShowFloatingNumberWindow = value; }

        /// <summary>
        /// Keys must equal the TreeNode.Name values ("General", "Display", "Zebra"), because
        /// treeView1_AfterSelect and InitControls index this map by node name.
        /// </summary>
        private Dictionary<string, Panel> m_treeNav = new Dictionary<string, Panel>();
        /// <summary>
        /// Static, so it is shared across instances. It is true only while InitControlState pushes
        /// saved values into controls, and guarded handlers skip writing those values back while it
        /// is set.
        /// </summary>
        private static bool m_InitUI = false;
        public bool UpdateUnitsOnPartnerForm = true;
        public bool initializing = true;

        TrackBar refMeshZBufferSlider;
        Label refMeshZBufferLabel;

        CheckBox showRETabCheck;

        TrackBar objectZBufferSlider;
        Label objectZBufferLabel;
        /// <summary>
        /// True from the Shown event until FormClosed. Handlers use it to show "restart" messages
        /// only for edits made while the window is visible, and not while the constructor sets
        /// control values.
        /// </summary>
        private bool m_shown;

        /// <summary>
        /// InitializeComponent must run first because InitControls reads and positions the controls
        /// it creates.
        /// </summary>
        public GlobalOptionsWindow()
        {
            InitializeComponent();
            this.InitControls();

            this.FormClosed += GlobalOptionsWindow_FormClosed;
            this.Shown += new System.EventHandler(GlobalOptionsWindow_Shown);

            this.BackColor = Addin.backColor;
            // Runs after InitControls has loaded the file, so it overrides the saved value of this
            // flag on every construction.
            ShowRetopoWarning = true;

            initializing = false;
            m_shown = false;
        }

        private void GlobalOptionsWindow_Shown(object sender, EventArgs e)
        {
            m_shown = true;
        }

        private void GlobalOptionsWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Persists whatever handlers wrote into s_options during the session. Values changed
            // by a window that is never closed are not written here.
            SaveConfig();
            m_shown = false;
        }

        public bool IsShown() { return m_shown; }

        public void SaveConfig()
        {
            // The folder string is concatenated with the file name directly. No separator is added
            // here, so the result depends on the folder string's ending.
            string path = SwUtilities.GetSWAppFolder() + "PowerSurfacingConfig60";

            try
            {
                // FileMode.Create truncates an existing file. Any exception from opening or
                // serializing is caught and discarded, so the caller gets no indication of
                // failure.
                using (FileStream fs = System.IO.File.Open(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Write))
                {
                    var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    bf.Serialize(fs, s_options);
                }
            }
            catch (Exception e)
            {

            }
        }

        private void InitControls()
        {
            // LoadSettings must precede InitControlState so the controls show the loaded and
            // repaired values. The panel map is filled afterwards but before the LastShownPanel
            // lookup that needs it.
            LoadSettings();
            InitControlState();

            m_treeNav.Add("General", generalPnl);
            m_treeNav.Add("Display", displayPnl);
            m_treeNav.Add("Zebra", zebraPnl);

            // Right-aligns the Close button with the panel's right edge. All panels share one
            // location and size, so this matches whichever panel is shown. Example: panel left 129
            // plus width 350 gives right 479, minus button width 88 gives x = 391.
            button1.Location = new Point(generalPnl.Right - button1.Width, button1.Location.Y);
            try
            {
                // A saved name that is not a key throws KeyNotFoundException. The catch then falls
                // back to General, so exactly one panel becomes visible.
                m_treeNav[s_options.LastShownPanel].Visible = true;
            }
            catch (Exception e)
            {
                s_options.LastShownPanel = "General";
                m_treeNav[s_options.LastShownPanel].Visible = true;
            }
            // Expands the Display node so its Zebra child node is visible in the tree.
            treeView1.Nodes["Display"].ExpandAll();

            // Runs after LoadSettings has set the thread's UI culture, and it replaces the
            // designer's fixed control texts.
            this.SetTextStrings();
        }

        /// <summary>
        /// If the file is missing or reading it throws, s_options keeps its current instance; at
        /// first load that is a fresh GlobalOptions. The checks after the try/catch then repair
        /// fields either way.
        /// </summary>
        private void LoadSettings()
        {
            string path = SwUtilities.GetSWAppFolder() + "PowerSurfacingConfig60";
            try
            {
                if (System.IO.File.Exists(path))
                {
                    using (FileStream fs = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                        GlobalOptionsWindow.s_options = bf.Deserialize(fs) as GlobalOptions;
                    }
                }
            }
            catch (Exception e)
            {

            }

            // The repair ranges match the track bars: density at least 1 (slider minimum 1,
            // default 10), thickness 4..40 and size 20..200. This lets InitControlState assign the
            // values to TrackBar.Value without an out-of-range exception. For example, a stored
            // thickness of 0 falls back to the current platform setting.
            if (GlobalOptionsWindow.s_options.LastShownPanel == null)
                GlobalOptionsWindow.s_options.LastShownPanel = "General";
            if (GlobalOptionsWindow.s_options.ZebraLineDensity < 1)
                GlobalOptionsWindow.s_options.ZebraLineDensity = 10;
            if (GlobalOptionsWindow.s_options.CurrentUICulture == null)
                GlobalOptionsWindow.s_options.CurrentUICulture = CultureInfo.CreateSpecificCulture("en-US");
            if (GlobalOptionsWindow.s_options.GizmoThickness < 4 || GlobalOptionsWindow.s_options.GizmoThickness > 40)
                GlobalOptionsWindow.s_options.GizmoThickness = Teltazo.VPGATopLevelObjects.Global.PlatformSettings.GizmoThickness;

            if (GlobalOptionsWindow.s_options.GizmoSize < 20 || GlobalOptionsWindow.s_options.GizmoSize > 200)
                GlobalOptionsWindow.s_options.GizmoSize = Teltazo.VPGATopLevelObjects.Global.PlatformSettings.GizmoSize;

            try
            {
                // Applies the saved culture to the current thread; a failure here is ignored and
                // leaves the thread culture unchanged.
                Thread.CurrentThread.CurrentUICulture = GlobalOptionsWindow.s_options.CurrentUICulture;
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Suppresses global repaints and sets m_InitUI while it copies options into controls. The
        /// finally block restores both flags even if an assignment throws, so a failure cannot
        /// leave handlers permanently muted.
        /// </summary>
        public void InitControlState()
        {
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViewsDisabled = true;
            m_InitUI = true;

            try
            {
                this.swBodiesVisible.Checked = SwBodyVisibleByDefault;
                this.backEdgeCheck.Checked = ShowBackEdgesInTransparency;
                this.blockingCheck.Checked = DisableSolidworksBlocking;
                this.disablePwrFeatureUpdatingCheck.Checked = DisablePwrFeatureUpdating;
                this.zebraDensity.Value = GlobalOptionsWindow.s_options.ZebraLineDensity;
                this.zebraHor.Checked = !GlobalOptionsWindow.s_options.VerticalZebraStripes;
                this.zebraVert.Checked = GlobalOptionsWindow.s_options.VerticalZebraStripes;
                this.shadersCheck.Checked = GlobalOptionsWindow.DisableShaders;
                this.showNumWindow.Checked = GlobalOptionsWindow.s_options.ShowFloatingNumberWindow;
                // Combo indices 0/1/2 match the item order English, Spanish, Chinese, and any
                // other culture leaves the selection unchanged. Setting SelectedIndex fires
                // languageCmbo_SelectedIndexChanged, which has no m_InitUI guard and rewrites the
                // culture. For example, a saved "en-GB" becomes "en-US" and "zh-CN" becomes
                // "zh-CHT". No restart message appears because m_shown is still false.
                if (GlobalOptionsWindow.s_options.CurrentUICulture.Name.StartsWith("en"))
                    this.languageCmbo.SelectedIndex = 0;
                else if (GlobalOptionsWindow.s_options.CurrentUICulture.Name.StartsWith("es"))
                    this.languageCmbo.SelectedIndex = 1;
                else if (GlobalOptionsWindow.s_options.CurrentUICulture.Name.StartsWith("zh"))
                    this.languageCmbo.SelectedIndex = 2;

                // The saved gizmo values are copied into platform settings first, then read back
                // into the sliders. The int cast truncates, so a stored 8.7 shows as 8.
                Teltazo.VPGATopLevelObjects.Global.PlatformSettings.GizmoSize = GlobalOptionsWindow.s_options.GizmoSize;
                Teltazo.VPGATopLevelObjects.Global.PlatformSettings.GizmoThickness = GlobalOptionsWindow.s_options.GizmoThickness;
                triadThickness.Value = (int)Teltazo.VPGATopLevelObjects.Global.PlatformSettings.GizmoThickness;
                triadSize.Value = (int)Teltazo.VPGATopLevelObjects.Global.PlatformSettings.GizmoSize;

                if (Teltazo.VPGATopLevelObjects.Global.OpenContext != null)
                {
                    // Converts the stored scale to a slider position. Example: 26 gives sqrt(2500)
                    // = 50, then 50 + 49/99 * 50 = 74.75, truncated to 74, plus 1 = 75. A scale of
                    // 101 yields 101, so Math.Min caps it at Maximum 100. Scales below 1 are
                    // clamped inside to give 50, so this path never yields less than 50.
                    refMeshZBufferSlider.Value = Math.Min(refMeshZBufferSlider.Maximum, GetInverseMappedValue( Teltazo.VPGATopLevelObjects.Global.OpenContext.ReferenceMeshZPushBackScale));
                    objectZBufferSlider.Value = Math.Min(objectZBufferSlider.Maximum, GetInverseMappedValue( Teltazo.VPGATopLevelObjects.Global.OpenContext.ObjectZPushBackScale));
                }
                else
                {
                    // Without an open context the sliders sit at 50, which GetSliderFactor maps to
                    // a factor of about 1.0 (0.02 * 50).
                    this.refMeshZBufferSlider.Value = 50;
                    this.objectZBufferSlider.Value = 50;
                }

                showRETabCheck.Checked = GlobalOptionsWindow.s_options.ShowRETab;
            }
            finally
            {
                Teltazo.VPGATopLevelObjects.Global.RepaintAllViewsDisabled = false;
                m_InitUI = false;
            }


        }

        /// <summary>
        /// clearUndoAndCompress.Checked is set here, outside InitControlState's m_InitUI window.
        /// Its handler therefore runs with m_InitUI false and writes the same value back to
        /// ClearUndoStackOnOpen.
        /// </summary>
        private void SetTextStrings()
        {
            button1.Text = CommandStrings.Close;
            swBodiesVisible.Text = CommandStrings.UI_GlobalOpt_Lbl_ShowBodies;
            this.blockingCheck.Text = CommandStrings.UI_Lbl_ToggleBlocking;
            this.disablePwrFeatureUpdatingCheck.Text = CommandStrings.UI_Lbl_DisablePwrFeatureUpdating;
            this.languageLbl.Text = CommandStrings.UI_GlobalOpt_Lbl_Language;
            this.clearUndoAndCompress.Text = CommandStrings.UI_Lbl_ClearUndoAndCompress;
            this.clearUndoAndCompress.Checked = Global.PlatformSettings.ClearUndoStackOnOpen;
            backEdgeCheck.Text = CommandStrings.UI_GlobalOpt_Lbl_BackEdges;
            shadersCheck.Text = CommandStrings.UI_GlobalOpt_Lbl_Shaders;
            this.lblTriadThickness.Text = CommandStrings.UI_GlobalOpt_Lbl_TriadThickness;
            this.showNumWindow.Text = CommandStrings.UI_GlobalOpt_Lbl_FloatingNumWin;
            zebraDensityLbl.Text = CommandStrings.UI_GlobalOpt_Lbl_ZebraDensity;
            zebraDirectionLbl.Text = CommandStrings.UI_GlobalOpt_Lbl_ZebraDirection;
            zebraHor.Text = CommandStrings.UI_GlobalOpt_Lbl_ZebraHoriz;
            zebraVert.Text = CommandStrings.UI_GlobalOpt_Lbl_ZebraVert;

            // A new tooltip object is created on each call and attached to the listed controls.
            IwToolTip tip = new IwToolTip();
            tip.SetToolTip(this.swBodiesVisible, CommandStrings.UI_GlobalOpt_Tip_ShowBodies);
            tip.SetToolTip(this.backEdgeCheck, CommandStrings.UI_GlobalOpt_Tip_BackEdges);
            tip.SetToolTip(this.shadersCheck, CommandStrings.UI_GlobalOpt_Tip_Shaders);
            tip.SetToolTip(this.blockingCheck, CommandStrings.UI_Tip_ToggleBlocking);
            tip.SetToolTip(this.disablePwrFeatureUpdatingCheck, CommandStrings.UI_Tip_DisablePwrFeatureUpdate);
            tip.SetToolTip(this.zebraDensity, CommandStrings.UI_GlobalOpt_Tip_ZebraDensity);
            tip.SetToolTip(this.zebraDensityLbl, CommandStrings.UI_GlobalOpt_Tip_ZebraDensity);
            tip.SetToolTip(this.zebraVert, CommandStrings.UI_GlobalOpt_Tip_ZebraVert);
            tip.SetToolTip(this.zebraHor, CommandStrings.UI_GlobalOpt_Tip_ZebraHoriz);
            tip.SetToolTip(this.languageLbl, CommandStrings.UI_GlobalOpt_Tip_Language);
            tip.SetToolTip(this.languageCmbo, CommandStrings.UI_GlobalOpt_Tip_Language);
            tip.SetToolTip(this.lblTriadThickness, CommandStrings.UI_GlobalOpt_Tip_TriadThickness);
            tip.SetToolTip(this.showRETabCheck, CommandStrings.UI_GlobalOpt_Tip_ShowRETab);
            tip.SetToolTip(this.clearUndoAndCompress, CommandStrings.UI_GlobalOpt_Tip_ClearUndoAndCompress);
        }

        private void showRetopoWarning_CheckChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returns true without prompting when the warning flag is off. Otherwise it shows a Yes/No
        /// box and returns true only for Yes. AppendLine("\n") inserts blank lines between the
        /// message parts.
        /// </summary>
        public static bool ShowRetopoWarningMessage()
        {
            if (GlobalOptionsWindow.ShowRetopoWarning)
            {
                StringBuilder message = new StringBuilder();
                message.AppendLine(CommandStrings.Retopo_Warning_CommandHistory);
                message.AppendLine("\n");
                message.AppendLine(CommandStrings.SubDNurbs_Err_Continue);
                message.AppendLine(CommandStrings.GlobalOpt_ChangeFromOptionsText);
                return System.Windows.MessageBox.Show(message.ToString(),
                        CommandStrings.Retopo_Warning_Title, System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes;
            }
            else
            {
                return true;
            }
        }

        private void swBodiesVisible_CheckedChanged(object sender, EventArgs e)
        {
            SwBodyVisibleByDefault = swBodiesVisible.Checked;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void clearUndoAndCompress_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_InitUI)
                Global.PlatformSettings.ClearUndoStackOnOpen = clearUndoAndCompress.Checked;
        }
        /// <summary>
        /// While editing mode is active, clearing the box is refused: a warning is shown and the
        /// box is checked again. That re-check re-enters this handler with Checked true, which
        /// stores true and calls SafeSetBlockingState(false). Checking the box directly while
        /// editing takes the same path. Outside editing mode the value is only stored.
        /// </summary>
        private void blockingCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_InitUI)
            {
                DisableSolidworksBlocking = blockingCheck.Checked;

                if (Global.OpenContext != null && Global.OpenContext.IsEditingMode)
                {
                    if (!DisableSolidworksBlocking)
                    {
                        System.Windows.Forms.MessageBox.Show(CommandStrings.UI_GlobalOpt_BlockingWarning, "quadaTro");
                        blockingCheck.Checked = true;
                        return;
                    }
                    else
                    {
                        SwUtilities.SafeSetBlockingState(false);
                    }
                }
            }
        }

        private void disablePwrFeatureUpdateCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_InitUI)
                DisablePwrFeatureUpdating = disablePwrFeatureUpdatingCheck.Checked;
        }

        /// <summary>
        /// Stores the flag, switches back-edge display in the graphics layer, and redraws the
        /// editor when one exists.
        /// </summary>
        private void backEdgeCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_InitUI)
            {
                ShowBackEdgesInTransparency = backEdgeCheck.Checked;
                if (ShowBackEdgesInTransparency)
                    IwgfxInterface.EnableBackEdges();
                else
                    IwgfxInterface.DisableBackEdges();

                if (Addin.SubDEditor != null)
                    Addin.SubDEditor.Redraw();
            }
        }

        /// <summary>
        /// Hides all panels, then shows the one keyed by the selected node's name. The name is kept
        /// in LastShownPanel, which SaveConfig writes on close and InitControls reopens next time.
        /// </summary>
        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            foreach(Panel p in m_treeNav.Values)
            {
                p.Visible = false;
            }

            m_treeNav[e.Node.Name].Visible = true;

            s_options.LastShownPanel = e.Node.Name;
        }

        /// <summary>
        /// The combo index is cast straight to swLengthUnit_e, so the item order must follow the
        /// enum's numeric order.
        /// </summary>
        private void stlUnitsCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            s_options.StlUnits = (swLengthUnit_e)stlUnitsCombo.SelectedIndex;
        }

        /// <summary>
        /// When no editor exists or controls are being initialized, the slider moves but the value
        /// is neither stored nor applied.
        /// </summary>
        private void zebraDensity_Scroll(object sender, EventArgs e)
        {
            if (Addin.SubDEditor != null && !m_InitUI)
            {
                int n = zebraDensity.Value;
                Global.PlatformSettings.ZebraStripeCount = n;
                s_options.ZebraLineDensity = n;
                IwgfxInterface.UpdateZebraLineCount(n);
                Addin.SubDEditor.Redraw();
            }
        }

        /// <summary>
        /// Acts only for the button that becomes checked; the other button's handler returns early
        /// because its Checked is false. Vertical passes 0 to UpdateZebraOrientation and horizontal
        /// passes 1.
        /// </summary>
        private void zebraVert_CheckedChanged(object sender, EventArgs e)
        {
            if (zebraVert.Checked && Addin.SubDEditor != null && !m_InitUI)
            {
                Global.PlatformSettings.ZebraVerticalStripes = true;
                s_options.VerticalZebraStripes = true;
                zebraHor.Checked = false;
                IwgfxInterface.UpdateZebraOrientation(0);
                Addin.SubDEditor.Redraw();
            }
        }

        private void zebraHor_CheckedChanged(object sender, EventArgs e)
        {
            if (zebraHor.Checked && Addin.SubDEditor != null && !m_InitUI)
            {
                Global.PlatformSettings.ZebraVerticalStripes = false;
                s_options.VerticalZebraStripes = false;
                zebraVert.Checked = false;
                IwgfxInterface.UpdateZebraOrientation(1);
                Addin.SubDEditor.Redraw();
            }
        }

        /// <summary>
        /// Stored without an m_InitUI guard. The restart message appears only once the window has
        /// been shown.
        /// </summary>
        private void shadersCheck_CheckedChanged(object sender, EventArgs e)
        {
            DisableShaders = shadersCheck.Checked;
            if (m_shown)
                System.Windows.Forms.MessageBox.Show(CommandStrings.UI_GlobalOpt_RestartSW, "quadaTro");
        }

        private void generalPnl_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// Only the stored culture changes here. The thread culture is set from it in LoadSettings
        /// on the next construction.
        /// </summary>
        private void languageCmbo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (languageCmbo.SelectedIndex == 0)
                s_options.CurrentUICulture = CultureInfo.CreateSpecificCulture("en-US");
            else if (languageCmbo.SelectedIndex == 1)
                s_options.CurrentUICulture = CultureInfo.CreateSpecificCulture("es");
            else if (languageCmbo.SelectedIndex == 2)
                s_options.CurrentUICulture = CultureInfo.CreateSpecificCulture("zh-CHT");
            if (m_shown)
                System.Windows.Forms.MessageBox.Show(CommandStrings.UI_GlobalOpt_RestartSW);
        }

        /// <summary>
        /// The slider range 4..40 equals the LoadSettings repair range, so any value stored here is
        /// accepted on the next load.
        /// </summary>
        private void triadThickness_Scroll(object sender, EventArgs e)
        {
            if (!m_InitUI)
            {
                Global.PlatformSettings.GizmoThickness = (float)triadThickness.Value;
                s_options.GizmoThickness = Global.PlatformSettings.GizmoThickness;
            }
        }

        private void triadSize_Scroll(object sender, EventArgs e)
        {
            if (!m_InitUI)
            {
                Global.PlatformSettings.GizmoSize = (float)triadSize.Value;
                s_options.GizmoSize = Global.PlatformSettings.GizmoSize;
            }
        }

        private void showNumWindow_CheckedChanged(object sender, EventArgs e)
        {
            s_options.ShowFloatingNumberWindow = showNumWindow.Checked;
        }

        /// <summary>
        /// Acts only with an open context and when the current editing object is a VPGASubDObject.
        /// The slider position becomes a scale on the context, and graphics output is invalidated
        /// so the next redraw uses it.
        /// </summary>
        private void zBufferSlider_Scroll(object sender, EventArgs e)
        {
            if (Global.OpenContext != null && !m_InitUI)
            {
                VPGASubDObject subDObj = Global.CurrentEditingObject as VPGASubDObject;
                if (subDObj != null)
                {
                    double value = GetSliderFactor(refMeshZBufferSlider.Value);
                    Global.OpenContext.ReferenceMeshZPushBackScale = value;
                    subDObj.Invalidate(ValidationTypes.GraphicsOutput);
                    if (Addin.SubDEditor != null)
                        Addin.SubDEditor.Redraw();
                }
            }
        }

        private void objectZBufferSlider_Scroll(object sender, EventArgs e)
        {
            if (Global.OpenContext != null && !m_InitUI)
            {
                VPGASubDObject subDObj = Global.CurrentEditingObject as VPGASubDObject;
                if (subDObj != null)
                {
                    double value = GetSliderFactor(objectZBufferSlider.Value);
                    Global.OpenContext.ObjectZPushBackScale = value;
                    subDObj.Invalidate(ValidationTypes.GraphicsOutput);
                    if (Addin.SubDEditor != null)
                        Addin.SubDEditor.Redraw();
                }
            }
        }

        /// <summary>
        /// Piecewise map of slider positions. Positions 0..50 are linear at 0.02 per step, so 25
        /// gives about 0.5 and 50 about 1.0. Positions 51..100 go through GetMappedValue's
        /// quadratic, so 51 gives 1.0004 and 100 gives 101. Anything outside 0..100 returns 0.
        /// </summary>
        public static double GetSliderFactor(int value)
        {
            double factor = 0;
            int val = value;
            if (val >= 0 && val <= 50)
            {
                factor = 0.02f * val;
            }
            else if (val > 50 && val <= 100)
            {
                factor = GetMappedValue(val);
            }

            return factor;
        }

        /// <summary>
        /// Inverse of GetSliderFactor. Values 0..1 give truncated 50 * val, so 0.5 gives 25. Values
        /// above 1 up to 90 go through GetInverseMappedValue, so 26 gives 75. Anything else returns
        /// 0. The result is integer-valued but typed double.
        /// </summary>
        public static double GetInverseSliderFactor(double val)
        {
            int slider = 0;
            if (val >= 0 && val <= 1)
            {
                slider = (int)(50 * val);
            }
            else if (val > 1 && val <= 90)
            {
                slider = GetInverseMappedValue(val);
            }
            return slider;
        }

        /// <summary>
        /// Normalizes 50..100 to 0..1, scales to 0..100, squares and divides by 100, then adds 1.
        /// Example: 75 gives 0.5, then 50, then 2500 / 100 = 25, returned as 26. Input 50 gives 1
        /// and 100 gives 101.
        /// </summary>
        public static double GetMappedValue(int input)
        {
            int smallRangeMin = 50;
            int smallRangeMax = 100;
            int largeRangeMin = 0;
            int largeRangeMax = 100;

            double smallRange = smallRangeMax - smallRangeMin;
            double normalValue = (input - smallRangeMin) / smallRange;

            double largeRange = largeRangeMax - largeRangeMin;
            double largeScaleValue = largeRangeMin + normalValue * largeRange;
            double valueScaled = largeScaleValue * largeScaleValue / 100.0f;

            return 1 + valueScaled;
        }

        /// <summary>
        /// Inputs below 1 are treated as 1. The square root undoes the squaring, then 1..100 is
        /// mapped onto 50..100, truncated, plus 1. Example: 1 gives sqrt(0) = 0, then 50 - 0.505 =
        /// 49.49, truncated to 49, plus 1 = 50.
        /// </summary>
        public static int GetInverseMappedValue(double input)
        {
            if (input < 1)
                input = 1;

            double valueWScale = Math.Sqrt((input - 1) * 100);

            int smallRangeMin = 1;
            int smallRangeMax = 100;
            int largeRangeMin = 50;
            int largeRangeMax = 100;

            double smallRange = smallRangeMax - smallRangeMin;
            double normalValue = (valueWScale - smallRangeMin) / smallRange;

            double largeRange = largeRangeMax - largeRangeMin;
            double inverse = (largeRangeMin + normalValue * largeRange);
            

            return (int)inverse + 1;
        }

        /// <summary>
        /// Rounds half up via Floor(d + 0.5): 2.5 gives 3 and -2.5 gives -2.
        /// </summary>
        private double round(double d)
        {
            return Math.Floor(d + 0.5);
        }

        /// <summary>
        /// Stored without an m_InitUI guard, and the restart message appears only while the window
        /// is shown.
        /// </summary>
        private void showRETabCheck_CheckedChanged(object sender, EventArgs e)
        {
            ShowRETabAndMenu = showRETabCheck.Checked;
            if (m_shown)
                System.Windows.Forms.MessageBox.Show(CommandStrings.UI_GlobalOpt_RestartSW, "quadaTro");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls; the Zebra tree node is a child of Display. The block near the end
        /// places all three panels at (129,13), sizes them 350x250 and hides them, so InitControls
        /// decides which one shows. That block also sets the form width to 350 + 109 + 50 = 509 and
        /// the height to 320.
        /// </summary>
        private void InitializeComponent()
        {
            TreeNode treeNode1 = new TreeNode("General");
            TreeNode treeNode2 = new TreeNode("Zebra");
            TreeNode treeNode3 = new TreeNode("Display", new TreeNode[] {
            treeNode2});
            this.button1 = new Button();
            this.treeView1 = new TreeView();
            this.generalPnl = new Panel();
            this.languageLbl = new Label();
            this.swBodiesVisible = new CheckBox();
            this.languageCmbo = new ComboBox();
            this.disablePwrFeatureUpdatingCheck = new CheckBox();
            this.blockingCheck = new CheckBox();
            this.displayPnl = new Panel();
            this.showRETabCheck = new CheckBox();
            this.clearUndoAndCompress = new CheckBox();
            this.refMeshZBufferSlider = new TrackBar();
            this.refMeshZBufferLabel = new Label();
            this.showNumWindow = new CheckBox();
            this.triadThickness = new TrackBar();
            this.lblTriadThickness = new Label();
            this.triadSize = new TrackBar();
            this.lblTriadSize = new Label();
            this.shadersCheck = new CheckBox();
            this.backEdgeCheck = new CheckBox();
            this.stlUnitsCombo = new ComboBox();
            this.stlUnitsLbl = new Label();
            this.zebraPnl = new Panel();
            this.zebraDirectionLbl = new Label();
            this.zebraHor = new RadioButton();
            this.zebraDensity = new TrackBar();
            this.zebraDensityLbl = new Label();
            this.zebraVert = new RadioButton();
            this.objectZBufferSlider = new TrackBar();
            this.objectZBufferLabel = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.refMeshZBufferSlider)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.triadThickness)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.triadSize)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.objectZBufferSlider)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.zebraDensity)).BeginInit();
            this.generalPnl.SuspendLayout();
            this.displayPnl.SuspendLayout();
            this.zebraPnl.SuspendLayout();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.Font = SwUtilities.GetDialogFont();
            this.button1.Location = new System.Drawing.Point(169, 219);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(88, 23);
            this.button1.TabIndex = 3;
            this.button1.Text = "Close";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // treeView1
            // 
            this.treeView1.Location = new System.Drawing.Point(13, 13);
            this.treeView1.Name = "treeView1";
            treeNode1.Name = "General";
            treeNode1.Text = "General";
            treeNode2.Name = "Zebra";
            treeNode2.Text = "Zebra";
            treeNode3.Name = "Display";
            treeNode3.Text = "Display";
            this.treeView1.Nodes.AddRange(new TreeNode[] {
            treeNode1,
            treeNode3});
            this.treeView1.Size = new System.Drawing.Size(109, 250);
            this.treeView1.TabIndex = 5;
            this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
            // 
            // generalPnl
            // 
            this.generalPnl.BackColor = System.Drawing.SystemColors.Window;
            this.generalPnl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.generalPnl.Controls.Add(this.showRETabCheck);
            this.generalPnl.Controls.Add(this.languageLbl);
            this.generalPnl.Controls.Add(this.swBodiesVisible);
            this.generalPnl.Controls.Add(this.languageCmbo);
            this.generalPnl.Controls.Add(this.showNumWindow);
            this.generalPnl.Controls.Add(this.clearUndoAndCompress);
            this.generalPnl.Controls.Add(this.blockingCheck);
            this.generalPnl.Controls.Add(this.disablePwrFeatureUpdatingCheck);
            this.generalPnl.Location = new System.Drawing.Point(129, 13);
            this.generalPnl.Name = "generalPnl";
            this.generalPnl.Size = new System.Drawing.Size(244, 297);
            this.generalPnl.TabIndex = 6;
            this.generalPnl.Paint += new System.Windows.Forms.PaintEventHandler(this.generalPnl_Paint);
            // 
            // languageLbl
            // 
            this.languageLbl.AutoSize = true;
            this.languageLbl.Location = new System.Drawing.Point(7, 9);
            this.languageLbl.Name = "languageLbl";
            this.languageLbl.Size = new System.Drawing.Size(55, 13);
            this.languageLbl.TabIndex = 7;
            this.languageLbl.Text = "Language";
            // 
            // swBodiesVisible
            // 
            this.swBodiesVisible.AutoSize = true;
            this.swBodiesVisible.Location = new System.Drawing.Point(7, 58);
            this.swBodiesVisible.Name = "swBodiesVisible";
            this.swBodiesVisible.Size = new System.Drawing.Size(90, 17);
            this.swBodiesVisible.TabIndex = 5;
            this.swBodiesVisible.Text = "Visible bodies";
            this.swBodiesVisible.UseVisualStyleBackColor = true;
            this.swBodiesVisible.CheckedChanged += new System.EventHandler(this.swBodiesVisible_CheckedChanged);
            // 
            // languageCmbo
            // 
            this.languageCmbo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.languageCmbo.FormattingEnabled = true;
            this.languageCmbo.Items.AddRange(new object[] {
            "English",
            "Spanish",
            "Chinese"});
            this.languageCmbo.Location = new System.Drawing.Point(164, 6);
            this.languageCmbo.Name = "languageCmbo";
            this.languageCmbo.Size = new System.Drawing.Size(151, 21);
            this.languageCmbo.TabIndex = 6;
            this.languageCmbo.SelectedIndexChanged += new System.EventHandler(this.languageCmbo_SelectedIndexChanged);
            // 
            // blockingCheck
            // 
            this.blockingCheck.AutoSize = true;
            this.blockingCheck.Location = new System.Drawing.Point(7, 35);
            this.blockingCheck.Name = "blockingCheck";
            this.blockingCheck.Size = new System.Drawing.Size(67, 17);
            this.blockingCheck.TabIndex = 4;
            this.blockingCheck.Text = "Blocking";
            this.blockingCheck.UseVisualStyleBackColor = true;
            this.blockingCheck.CheckedChanged += new System.EventHandler(this.blockingCheck_CheckedChanged);
            // 
            // disablePwrFeatureUpdatingCheck
            // 
            this.disablePwrFeatureUpdatingCheck.AutoSize = true;
            this.disablePwrFeatureUpdatingCheck.Location = new System.Drawing.Point(7, 155);
            this.disablePwrFeatureUpdatingCheck.Name = "disablePwrFeatureUpdatingCheck";
            this.disablePwrFeatureUpdatingCheck.Size = new System.Drawing.Size(67, 17);
            this.disablePwrFeatureUpdatingCheck.TabIndex = 4;
            this.disablePwrFeatureUpdatingCheck.Text = "Blocking";
            this.disablePwrFeatureUpdatingCheck.UseVisualStyleBackColor = true;
            this.disablePwrFeatureUpdatingCheck.CheckedChanged += new System.EventHandler(this.disablePwrFeatureUpdateCheck_CheckedChanged);
            // 
            // clearUndoAndCompress
            // 
            this.clearUndoAndCompress.AutoSize = true;
            this.clearUndoAndCompress.Location = new System.Drawing.Point(7, 107);
            this.clearUndoAndCompress.Name = "clearUndoAndCompress";
            this.clearUndoAndCompress.Size = new System.Drawing.Size(67, 17);
            this.clearUndoAndCompress.TabIndex = 13;
            this.clearUndoAndCompress.Text = "Clear Undo on Load";
            this.clearUndoAndCompress.UseVisualStyleBackColor = true;
            this.clearUndoAndCompress.CheckedChanged += new System.EventHandler(this.clearUndoAndCompress_CheckedChanged);
            // 
            // displayPnl
            // 
            this.displayPnl.BackColor = System.Drawing.SystemColors.Window;
            this.displayPnl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.displayPnl.Controls.Add(this.objectZBufferSlider);
            this.displayPnl.Controls.Add(this.objectZBufferLabel);
            this.displayPnl.Controls.Add(this.refMeshZBufferSlider);
            this.displayPnl.Controls.Add(this.refMeshZBufferLabel);
            this.displayPnl.Controls.Add(this.triadThickness);
            this.displayPnl.Controls.Add(this.lblTriadThickness);
            this.displayPnl.Controls.Add(this.triadSize);
            this.displayPnl.Controls.Add(this.lblTriadSize);
            this.displayPnl.Controls.Add(this.shadersCheck);
            this.displayPnl.Controls.Add(this.backEdgeCheck);
            this.displayPnl.Location = new System.Drawing.Point(379, 13);
            this.displayPnl.Name = "displayPnl";
            this.displayPnl.Size = new System.Drawing.Size(323, 297);
            this.displayPnl.TabIndex = 7;
            // 
            // showRETabCheck
            // 
            this.showRETabCheck.AutoSize = true;
            this.showRETabCheck.Location = new System.Drawing.Point(7, 84);
            this.showRETabCheck.Name = "showRETabCheck";
            this.showRETabCheck.Size = new System.Drawing.Size(161, 17);
            this.showRETabCheck.TabIndex = 12;
            this.showRETabCheck.Text = "Display RE Tabs and Menus";
            this.showRETabCheck.UseVisualStyleBackColor = true;
            this.showRETabCheck.CheckedChanged += new System.EventHandler(this.showRETabCheck_CheckedChanged);
            // 
            // showNumWindow
            // 
            this.showNumWindow.AutoSize = true;
            this.showNumWindow.Location = new System.Drawing.Point(7, 130);
            this.showNumWindow.Name = "showNumWindow";
            this.showNumWindow.Size = new System.Drawing.Size(182, 17);
            this.showNumWindow.TabIndex = 9;
            this.showNumWindow.Text = "Show Floating Number with Triad and Gizmos";
            this.showNumWindow.UseVisualStyleBackColor = true;
            this.showNumWindow.CheckedChanged += new System.EventHandler(this.showNumWindow_CheckedChanged);
            // 
            // triadThickness
            // 
            this.triadThickness.LargeChange = 1;
            this.triadThickness.Location = new System.Drawing.Point(171, 60);
            this.triadThickness.Maximum = 40;
            this.triadThickness.Minimum = 4;
            this.triadThickness.Name = "triadThickness";
            this.triadThickness.Size = new System.Drawing.Size(147, 25);
            this.triadThickness.TabIndex = 8;
            this.triadThickness.TickStyle = System.Windows.Forms.TickStyle.None;
            this.triadThickness.Value = 8;
            this.triadThickness.Scroll += new System.EventHandler(this.triadThickness_Scroll);
            // 
            // lblTriadThickness
            // 
            this.lblTriadThickness.AutoSize = true;
            this.lblTriadThickness.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblTriadThickness.Location = new System.Drawing.Point(7, 60);
            this.lblTriadThickness.Name = "lblTriadThickness";
            this.lblTriadThickness.Size = new System.Drawing.Size(83, 13);
            this.lblTriadThickness.TabIndex = 7;
            this.lblTriadThickness.Text = "Triad Thickness";
            // 
            // triadSize
            // 
            this.triadSize.LargeChange = 1;
            this.triadSize.Location = new System.Drawing.Point(171, 105);
            this.triadSize.Maximum = 200;
            this.triadSize.Minimum = 20;
            this.triadSize.Name = "triadSize";
            this.triadSize.Size = new System.Drawing.Size(147, 25);
            this.triadSize.TabIndex = 9;
            this.triadSize.TickStyle = System.Windows.Forms.TickStyle.None;
            this.triadSize.Value = 45;
            this.triadSize.Scroll += new System.EventHandler(this.triadSize_Scroll);
            // 
            // lblTriadSize
            // 
            this.lblTriadSize.AutoSize = true;
            this.lblTriadSize.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblTriadSize.Location = new System.Drawing.Point(7, 105);
            this.lblTriadSize.Name = "lblTriadThickness";
            this.lblTriadSize.Size = new System.Drawing.Size(83, 13);
            this.lblTriadSize.TabIndex = 7;
            this.lblTriadSize.Text = "Triad Size";
            // 
            // shadersCheck
            // 
            this.shadersCheck.AutoSize = true;
            this.shadersCheck.Location = new System.Drawing.Point(7, 31);
            this.shadersCheck.Name = "shadersCheck";
            this.shadersCheck.Size = new System.Drawing.Size(103, 17);
            this.shadersCheck.TabIndex = 6;
            this.shadersCheck.Text = "Disable Shaders";
            this.shadersCheck.UseVisualStyleBackColor = true;
            this.shadersCheck.CheckedChanged += new System.EventHandler(this.shadersCheck_CheckedChanged);
            // 
            // backEdgeCheck
            // 
            this.backEdgeCheck.AutoSize = true;
            this.backEdgeCheck.Location = new System.Drawing.Point(7, 8);
            this.backEdgeCheck.Name = "backEdgeCheck";
            this.backEdgeCheck.Size = new System.Drawing.Size(84, 17);
            this.backEdgeCheck.TabIndex = 5;
            this.backEdgeCheck.Text = "Back Edges";
            this.backEdgeCheck.UseVisualStyleBackColor = true;
            this.backEdgeCheck.CheckedChanged += new System.EventHandler(this.backEdgeCheck_CheckedChanged);
            // 
            // stlUnitsCombo
            // 
            this.stlUnitsCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.stlUnitsCombo.DropDownWidth = 152;
            this.stlUnitsCombo.FormattingEnabled = true;
            this.stlUnitsCombo.Items.AddRange(new object[] {
            "Millimeters",
            "Centimeters",
            "Meters",
            "Inches",
            "Feet",
            "Feet Inches",
            "Angstroms",
            "Nanometers",
            "Microns",
            "Mils",
            "UIN"});
            this.stlUnitsCombo.Location = new System.Drawing.Point(164, 66);
            this.stlUnitsCombo.Name = "stlUnitsCombo";
            this.stlUnitsCombo.Size = new System.Drawing.Size(152, 21);
            this.stlUnitsCombo.TabIndex = 6;
            this.stlUnitsCombo.SelectedIndexChanged += new System.EventHandler(this.stlUnitsCombo_SelectedIndexChanged);
            // 
            // stlUnitsLbl
            // 
            this.stlUnitsLbl.AutoSize = true;
            this.stlUnitsLbl.Location = new System.Drawing.Point(7, 69);
            this.stlUnitsLbl.Name = "stlUnitsLbl";
            this.stlUnitsLbl.Size = new System.Drawing.Size(31, 13);
            this.stlUnitsLbl.TabIndex = 7;
            this.stlUnitsLbl.Text = "Units";
            // 
            // zebraPnl
            // 
            this.zebraPnl.BackColor = System.Drawing.SystemColors.Window;
            this.zebraPnl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.zebraPnl.Controls.Add(this.zebraDirectionLbl);
            this.zebraPnl.Controls.Add(this.zebraHor);
            this.zebraPnl.Controls.Add(this.zebraDensity);
            this.zebraPnl.Controls.Add(this.zebraDensityLbl);
            this.zebraPnl.Controls.Add(this.zebraVert);
            this.zebraPnl.Location = new System.Drawing.Point(708, 13);
            this.zebraPnl.Name = "zebraPnl";
            this.zebraPnl.Size = new System.Drawing.Size(323, 297);
            this.zebraPnl.TabIndex = 9;
            // 
            // zebraDirectionLbl
            // 
            this.zebraDirectionLbl.AutoSize = true;
            this.zebraDirectionLbl.Location = new System.Drawing.Point(7, 43);
            this.zebraDirectionLbl.Name = "zebraDirectionLbl";
            this.zebraDirectionLbl.Size = new System.Drawing.Size(79, 13);
            this.zebraDirectionLbl.TabIndex = 6;
            this.zebraDirectionLbl.Text = "Stripe Direction";
            // 
            // zebraHor
            // 
            this.zebraHor.AutoSize = true;
            this.zebraHor.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.zebraHor.Location = new System.Drawing.Point(192, 59);
            this.zebraHor.Name = "zebraHor";
            this.zebraHor.Size = new System.Drawing.Size(72, 17);
            this.zebraHor.TabIndex = 1;
            this.zebraHor.TabStop = true;
            this.zebraHor.Text = "Horizontal";
            this.zebraHor.UseVisualStyleBackColor = true;
            this.zebraHor.CheckedChanged += new System.EventHandler(this.zebraHor_CheckedChanged);
            // 
            // zebraDensity
            // 
            this.zebraDensity.Location = new System.Drawing.Point(171, 12);
            this.zebraDensity.Maximum = 50;
            this.zebraDensity.Minimum = 1;
            this.zebraDensity.Name = "zebraDensity";
            this.zebraDensity.Size = new System.Drawing.Size(147, 25);
            this.zebraDensity.TabIndex = 5;
            this.zebraDensity.TickStyle = System.Windows.Forms.TickStyle.None;
            this.zebraDensity.Value = 10;
            this.zebraDensity.Scroll += new System.EventHandler(this.zebraDensity_Scroll);
            // 
            // zebraDensityLbl
            // 
            this.zebraDensityLbl.AutoSize = true;
            this.zebraDensityLbl.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.zebraDensityLbl.Location = new System.Drawing.Point(7, 12);
            this.zebraDensityLbl.Name = "zebraDensityLbl";
            this.zebraDensityLbl.Size = new System.Drawing.Size(65, 13);
            this.zebraDensityLbl.TabIndex = 3;
            this.zebraDensityLbl.Text = "Line Density";
            // 
            // zebraVert
            // 
            this.zebraVert.AutoSize = true;
            this.zebraVert.Checked = true;
            this.zebraVert.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.zebraVert.Location = new System.Drawing.Point(56, 59);
            this.zebraVert.Name = "zebraVert";
            this.zebraVert.Size = new System.Drawing.Size(60, 17);
            this.zebraVert.TabIndex = 0;
            this.zebraVert.TabStop = true;
            this.zebraVert.Text = "Vertical";
            this.zebraVert.UseVisualStyleBackColor = true;
            this.zebraVert.CheckedChanged += new System.EventHandler(this.zebraVert_CheckedChanged);
            // 
            // objectZBufferSlider
            // 
            this.objectZBufferSlider.LargeChange = 1;
            this.objectZBufferSlider.Location = new System.Drawing.Point(171, 150);
            this.objectZBufferSlider.Maximum = 100;
            this.objectZBufferSlider.Minimum = 1;
            this.objectZBufferSlider.Name = "objectZBufferSlider";
            this.objectZBufferSlider.Size = new System.Drawing.Size(147, 25);
            this.objectZBufferSlider.TabIndex = 13;
            this.objectZBufferSlider.TickStyle = System.Windows.Forms.TickStyle.None;
            this.objectZBufferSlider.Value = 50;
            this.objectZBufferSlider.Scroll += new System.EventHandler(this.objectZBufferSlider_Scroll);
            // 
            // objectZBufferLabel
            // 
            this.objectZBufferLabel.AutoSize = true;
            this.objectZBufferLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.objectZBufferLabel.Location = new System.Drawing.Point(7, 150);
            this.objectZBufferLabel.Name = "objectZBufferLabel";
            this.objectZBufferLabel.Size = new System.Drawing.Size(89, 13);
            this.objectZBufferLabel.TabIndex = 12;
            this.objectZBufferLabel.Text = "SubD Push Back";
            // 
            // refMeshZBufferSlider
            // 
            this.refMeshZBufferSlider.LargeChange = 1;
            this.refMeshZBufferSlider.Location = new System.Drawing.Point(172, 195);
            this.refMeshZBufferSlider.Maximum = 100;
            this.refMeshZBufferSlider.Minimum = 1;
            this.refMeshZBufferSlider.Name = "zBufferSlider";
            this.refMeshZBufferSlider.Size = new System.Drawing.Size(147, 25);
            this.refMeshZBufferSlider.TabIndex = 11;
            this.refMeshZBufferSlider.TickStyle = System.Windows.Forms.TickStyle.None;
            this.refMeshZBufferSlider.Value = 50;
            this.refMeshZBufferSlider.Scroll += new System.EventHandler(this.zBufferSlider_Scroll);
            // 
            // refMeshZBufferLabel
            // 
            this.refMeshZBufferLabel.AutoSize = true;
            this.refMeshZBufferLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.refMeshZBufferLabel.Location = new System.Drawing.Point(8, 195);
            this.refMeshZBufferLabel.Name = "refMeshZBufferLabel";
            this.refMeshZBufferLabel.Size = new System.Drawing.Size(141, 13);
            this.refMeshZBufferLabel.TabIndex = 10;
            this.refMeshZBufferLabel.Text = "Reference Mesh Push Back";
            // 
            // GlobalOptionsWindow
            // 
            {
                Point panelDup = new Point(129, 13);
                System.Drawing.Size panelSize = new System.Drawing.Size(350, 250);
                zebraPnl.AutoSize = false;
                zebraPnl.Location = panelDup;
                zebraPnl.Size = panelSize;
                zebraPnl.Visible = false;
                displayPnl.AutoSize = false;
                displayPnl.Location = panelDup;
                displayPnl.Size = panelSize;
                displayPnl.Visible = false;
                generalPnl.AutoSize = false;
                generalPnl.Location = panelDup;
                generalPnl.Size = panelSize;
                generalPnl.Visible = false;
                this.Width = panelSize.Width + treeView1.Width + 50;
                this.Height = 320;
            }
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.zebraPnl);
            this.Controls.Add(this.displayPnl);
            this.Controls.Add(this.generalPnl);
            this.Controls.Add(this.treeView1);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GlobalOptionsWindow";
            this.ShowIcon = false;
            this.Text = "Power Surfacing Settings";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.refMeshZBufferSlider)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.triadThickness)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.triadSize)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.objectZBufferSlider)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.zebraDensity)).EndInit();
            this.zebraPnl.ResumeLayout(false);
            this.zebraPnl.PerformLayout();
            this.generalPnl.ResumeLayout(false);
            this.generalPnl.PerformLayout();
            this.displayPnl.ResumeLayout(false);
            this.displayPnl.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
