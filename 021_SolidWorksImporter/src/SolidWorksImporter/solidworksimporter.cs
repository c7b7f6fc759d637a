/*
 * Holds add-in-wide settings in a serializable object whose constructor fills in every default
 * except GizmoSize. IwToolTip is a Windows Forms tooltip with fading, animation and balloon style
 * turned off.
 */
using System;
using SolidWorks.Interop.swconst;
using Teltazo.VPGATopLevelObjects.Global;

namespace SolidWorksImporter
{
    /// <summary>
    /// With this attribute, runtime serializers that honour it write every instance field, private
    /// backing fields included, along with the public ShowRetopoConversionWarning field.
    /// </summary>
    [Serializable()]
    public class GlobalOptions
    {
        /// <summary>
        /// The constructor assigns whatever SwAddin.GetTitleWithVersion returns, so each new
        /// instance records the title-and-version string current when it was built.
        /// </summary>
        protected string m_CurrentVersion;

        public string CurrentVersion
        {
            get { return m_CurrentVersion; }
            set { m_CurrentVersion = value; }
        }
        public string LastShownPanel { get; set; }
        public bool SwBodyVisibleByDefault { get; set; }
        public swLengthUnit_e ObjUnits { get; set; }
        public swLengthUnit_e FbxUnits { get; set; }
        public swLengthUnit_e StlUnits { get; set; }
        public bool ShowBackEdgesInTransparency { get; set; }
        public bool DisableBlocking { get; set; }
        public bool VerticalZebraStripes { get; set; }
        public int ZebraLineDensity { get; set; }
        public bool DisableShaders { get; set; }
        public System.Globalization.CultureInfo CurrentUICulture { get; set; }

        private float m_gizmoThickness;

        public float GizmoThickness
        {
            get { return m_gizmoThickness; }
            set { m_gizmoThickness = value; }
        }

        /// <summary>
        /// The constructor never assigns this, so a new instance starts with a gizmo size of 0f.
        /// </summary>
        private float m_gizmoSize;

        public float GizmoSize
        {
            get { return m_gizmoSize; }
            set { m_gizmoSize = value; }
        }

        private bool m_showFloatingNumWindow;

        public bool ShowFloatingNumberWindow
        {
            get { return m_showFloatingNumWindow; }
            set { m_showFloatingNumWindow = value; }
        }

        private int m_zBufferFactor;

        public int ZBufferFactor
        {
            get { return m_zBufferFactor; }
            set { m_zBufferFactor = value; }
        }

        private bool m_showRETab;

        public bool ShowRETab
        {
            get { return m_showRETab; }
            set { m_showRETab = value; }
        }

        private bool m_disablePwrFeatureUpdate;

        public bool DisablePwrFeatureUpdating
        {
            get { return m_disablePwrFeatureUpdate; }
            set { m_disablePwrFeatureUpdate = value; }
        }

        public GlobalOptions()
        {
            // first thing is to save the version..
            CurrentVersion = SwAddin.GetTitleWithVersion();
            // A new instance starts on the panel named "General".
            LastShownPanel = "General";
            SwBodyVisibleByDefault = true;
            ObjUnits = swLengthUnit_e.swMETER;
            FbxUnits = swLengthUnit_e.swMETER;
            StlUnits = swLengthUnit_e.swMETER;
            ShowBackEdgesInTransparency = true;
            DisableBlocking = false;
            DisableShaders = false;

            ShowFloatingNumberWindow = true;
            VerticalZebraStripes = true;
            ZebraLineDensity = 10;
            // These two defaults are copied from PlatformSettings at construction, so later
            // changes to PlatformSettings do not affect an existing instance.
            GizmoThickness = PlatformSettings.GizmoThickness;
            ZBufferFactor = PlatformSettings.ZBufferFactor;
            ShowRETab = true;
            ShowRetopoConversionWarning = true;
            DisablePwrFeatureUpdating = false; //This should always be off as a default..
            // CreateSpecificCulture("en-US") gives a fixed culture, so the default does not depend
            // on the machine's regional settings.
            CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
        }

        /// <summary>
        /// This is a public field rather than a property; the constructor above still sets it to
        /// true.
        /// </summary>
        public bool ShowRetopoConversionWarning;
    }

    /// <summary>
    /// A tool tip without fading, animation or balloon style.
    /// </summary>
    public class IwToolTip : System.Windows.Forms.ToolTip
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IwToolTip" /> class.
        /// </summary>
        public IwToolTip()
        {
            // With fading and animation off the tip shows and hides at once, and with IsBalloon
            // false it draws as a plain rectangle.
            this.UseFading = false;
            this.UseAnimation = false;
            this.IsBalloon = false;
        }
    }
}
