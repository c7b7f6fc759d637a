/*
 * Floating window for viewing and overriding the distance range used to color the subdivision
 * object being edited, built like the curvature window. The range sits in static HSLColor fields.
 * SetMinMaxDistanceTextBox shows that range, and the box handlers write typed values back and set
 * the manual flag. Recalculate clears that flag and resets the range before invalidating color
 * data. The handlers check subd for null before using it, and m_updateUI stops them from treating
 * the window's own text writes as user input.
 */
using System;
using System.Windows.Forms;
using SubdivisionEditor;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksTools;

namespace SolidWorksImporter
{
    public partial class DistanceAnalysis : FloatingWindow
    {
        /// <summary>
        /// Set while the code fills the boxes, so the ValueChanged handlers skip those writes.
        /// </summary>
        private bool m_updateUI;

        public DistanceAnalysis(CheckBox linkedUIToggle) : base(linkedUIToggle)
        {
            InitializeComponent();

            LoadParsedNumberBoxes();

            // Color data is invalidated and all views repainted only when an object is being
            // edited. InitUI runs either way, since it only sets tooltips.
            if (subd != null)
            {
                subd.Invalidate(ValidationTypes.ColorData);

                Global.RepaintAllViews();

                SetMinMaxDistanceTextBox(); // Only set when the object is valid. This prevents the textbox from being set to 0
            }

            InitUI();
        }

        /// <summary>
        /// Rounds each converted bound to four places and appends the unit suffix; for example,
        /// 12.345678 shows as "12.3457" followed by modelUnits.
        /// </summary>
        public void SetMinMaxDistanceTextBox()
        {
            m_updateUI = true;

            double max = Math.Round(SwUtilities.IwToSwUnitValConvert(HSLColor.globalDistanceMax), 4);
            double min = Math.Round(SwUtilities.IwToSwUnitValConvert(HSLColor.globalDistanceMin), 4);

            maxDistanceTextBox.Text = max.ToString() + modelUnits;
            minDistanceTextBox.Text = min.ToString() + modelUnits;

            m_updateUI = false;
        }

        /// <summary>
        /// Empty with no active document; otherwise a space plus the name of the length unit from
        /// the first entry of GetUnits.
        /// </summary>
        private string modelUnits
        {
            get
            {
                if (Addin.ActiveModDoc == null)
                    return "";


                swLengthUnit_e units = (swLengthUnit_e)((short[])Addin.ActiveModDoc.GetUnits())[0];

                return " " + SwUtilities.GetUnitName(units);
            }
        }

        /// <summary>
        /// Falls back to inches when no document is open; typed values are read in this unit.
        /// </summary>
        private swLengthUnit_e documentUnits
        {
            get
            {
                if (Addin.ActiveModDoc == null)
                    return swLengthUnit_e.swINCHES;

                return (swLengthUnit_e)((short[])Addin.ActiveModDoc.GetUnits())[0];
            }
        }

        public VPGASubDObject subd
        {
            get { return Global.CurrentEditingObject as VPGASubDObject; }
        }

        //UI Tooltips
        void InitUI()
        {
            IwToolTip tooltips = new IwToolTip();

            tooltips.SetToolTip(this.maxDistanceTextBox.TextBox, Strings.CommandStrings.UIDistance_Tip_Max);
            tooltips.SetToolTip(this.minDistanceTextBox.TextBox, Strings.CommandStrings.UIDistance_Tip_Min);
            tooltips.SetToolTip(this.recalculateButton, Strings.CommandStrings.UIDistance_Tip_Recalculate);
        }

        /// <summary>
        /// On show, refreshes the boxes from the shared range, then sets the manual flag.
        /// </summary>
        public override void InitializeOnShow()
        {
            if (subd != null)
            {
                SetMinMaxDistanceTextBox();
                HSLColor.useManualUserDistanceMinMax = true;
            }
        }

        void LoadParsedNumberBoxes()
        {
        }

        /// <summary>
        /// Recalculates the Max and Min distance
        /// </summary>
        private void recalculateButton_Click(object sender, EventArgs e)
        {
            if (subd == null)
                return;

            HSLColor.useManualUserDistanceMinMax = false;

            // Max starts far below and min far above any real value before Invalidate rebuilds
            // colors. A max still under minimumDistanceTolerance afterwards, including the
            // untouched start value, becomes 0, and so does a min under it.
            HSLColor.globalDistanceMax = -1.7976931348623158e+307;
            HSLColor.globalDistanceMin = 1.7976931348623158e+307;

            subd.Invalidate(ValidationTypes.ColorData);

            if (HSLColor.globalDistanceMax < minimumDistanceTolerance)
            {
                HSLColor.globalDistanceMax = 0;
            }
            if (HSLColor.globalDistanceMin < minimumDistanceTolerance)
            {
                HSLColor.globalDistanceMin = 0;
            }

            SetMinMaxDistanceTextBox();


            // The busy cursor covers only the repaint.
            GlobalFramework.UICallback.SetBusyCursor();
            GlobalFramework.UICallback.RepaintMainWindow();
            GlobalFramework.UICallback.SetDefaultCursor();
        }

        /// <summary>
        /// Clears the manual flag and rebuilds colors without changing any setting, then refreshes
        /// the boxes and repaints.
        /// </summary>
        private void distanceCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (subd == null)
                return;

            HSLColor.useManualUserDistanceMinMax = false;

            subd.Invalidate(ValidationTypes.ColorData);

            SetMinMaxDistanceTextBox();

            GlobalFramework.UICallback.RepaintMainWindow();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Restores the default shader display before closing.
            Addin.ExecuteShader(Strings.CommandLabels.ShaderDisplayDefault);
            base.OnFormClosing(e);
        }

        //Retrieve max distance from box and convert units
        double GetLength(ParsedNumberBox numberBox)
        {
            return Converttosw((double)numberBox.Value);
        }

        /// <summary>
        /// Converts a value in the document's length unit to internal units, the reverse of the
        /// display conversion.
        /// </summary>
        double Converttosw(double val)
        {
            return SwUtilities.SwToIwUnitValConvert(val, documentUnits, 15);
        }

        private void OnMaximumValueTextBoxChanged(object sender, EventArgs e)
        {
            // Stores the typed max in internal units and marks the range manual. Negative results
            // are clamped to 0, so -3 becomes 0, while small positive values are kept. The boxes
            // are then rewritten and the main window repainted.
            if (m_updateUI == false)
            {
                HSLColor.globalDistanceMax = GetLength(maxDistanceTextBox);
                HSLColor.useManualUserDistanceMinMax = true;
                if (subd != null)
                    subd.Invalidate(ValidationTypes.ColorData);

                if (HSLColor.globalDistanceMax < 0)
                {
                    HSLColor.globalDistanceMax = 0;
                }

                SetMinMaxDistanceTextBox();
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        //Retrieve min distance from box and convert units
        private void OnMinimumValueTextBoxChanged(object sender, EventArgs e)
        {
            // Stores the typed min in internal units, marks the range manual, rebuilds colors when
            // an object is present, then rewrites the boxes and repaints.
            if (m_updateUI == false)
            {
                HSLColor.globalDistanceMin = GetLength(minDistanceTextBox);
                HSLColor.useManualUserDistanceMinMax = true;
                if (subd != null)
                    subd.Invalidate(ValidationTypes.ColorData);

                if (HSLColor.globalDistanceMin > 0)
                {
                    HSLColor.globalDistanceMin = 0;
                }

                SetMinMaxDistanceTextBox();
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }
    }
}
