/*
 * Binds one number box, the ring count, to the curve-faces command. The constructor builds the
 * controls, sets the box's range and its current value from the command, and then listens for the
 * command's property changes. User edits go the other way: the box writes NumberOfRings back to
 * the command and repaints the main window. UpdateUI enables the box only when the current
 * subdivision object uses symmetry or has more than one item selected.
 */
using System;
using System.Windows.Forms;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGAMeshCmdModes;

namespace SolidWorksImporter
{
    /// <summary>
    /// Summary description for UICurveFacesGroup.
    /// </summary>
    public partial class UICurveFacesGroup : Teltazo.VPGASubObjectCommands.UI.SwUserControl
    {
        /// <summary>
        /// Null when the object being edited is not a VPGASubDObject.
        /// </summary>
        private VPGASubDObject Subd
        {
            get
            {
                return Global.CurrentEditingObject as VPGASubDObject;
            }
        }
        #region Constructors
        public UICurveFacesGroup()
        {
            InitializeComponent();
            BackColor = SubdivisionEditor.Addin.backColor;

            InitControls();

            // Subscribed only after InitControls has filled the box, so only later changes to the
            // command reach CurveFacesMode_PropertyChanged.
            this.CurveFacesMode.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(CurveFacesMode_PropertyChanged);
        }

        void InitParsedNumberBoxes()
        {
        }
        void InitControls()
        {
            Teltazo.VPGASubObjectCommands.CurveFacesCmd mode = this.CurveFacesMode;
            // With no command, the box keeps its designer settings and gets no tooltips.
            if (mode != null)
            {
                ringsNumberBox.Increment = new decimal(1.0);
                ringsNumberBox.Minimum = new Decimal(1);
                ringsNumberBox.Maximum = new Decimal(1000);
                ringsNumberBox.Value = ((Decimal)mode.NumberOfRings);

                Teltazo.VPGAGraphics.IwToolTip tips = new Teltazo.VPGAGraphics.IwToolTip();
                tips.SetToolTip(ringsLabel,
                    CommandStrings.UICurveSelected_NumberOfRings_Tip);
                tips.SetToolTip(ringsNumberBox,
                    CommandStrings.UICurveSelected_NumberOfRings_Tip);
                // Applies the enable rule once at construction; later selection changes need
                // another UpdateUI call.
                UpdateUI();
            }
        }

        public void UpdateUI()
        {
            VPGASubDObject Subd = Global.CurrentEditingObject as VPGASubDObject;
            // With no subdivision object or no executive, the box's Enabled state is left
            // unchanged.
            if (Subd != null)
            {
                Teltazo.VPGASubObjectCommands.SubDExecutive exec = Subd.SubDExec;
                if (exec != null)
                {
                    // For example, one selected item without symmetry disables the box, while two
                    // selected items enable it.
                    bool enable = exec.UsingSymmetry || exec.CurrentSelection.GetSelectionCount() > 1;
                    ringsNumberBox.Enabled = enable;
                }
            }
        }

        private void CurveFacesMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Teltazo.VPGASubObjectCommands.CurveFacesCmd mode = sender as Teltazo.VPGASubObjectCommands.CurveFacesCmd;
            // e2 is null when the event carries plain PropertyChangedEventArgs; in that case the
            // minimum is left alone.
            Teltazo.VPGAGraphManager.IwPropertyChangedEventArgs e2 = e as Teltazo.VPGAGraphManager.IwPropertyChangedEventArgs;
            if (mode != null)
            {
                if (e.PropertyName == "NumberOfRings")
                {
                    // A NumberOfRings change flagged with UpdateCommand false raises the box's
                    // minimum from 1 to 2 before the new value is shown.
                    if (e2 != null && !e2.UpdateCommand)
                    {
                        ringsNumberBox.Minimum = new Decimal(2);
                    }
                    ringsNumberBox.Value = ((Decimal)mode.NumberOfRings);
                }
            }
        }

        #endregion Constructors

        #region Callbacks

        private void ringsNumberBox_ValueChanged(object sender, System.EventArgs e)
        {
            ParsedNumberBox box = sender as ParsedNumberBox;
            // Ignores ValueChanged events coming from any other box.
            if (box == ringsNumberBox)
            {
                // The decimal-to-int cast truncates toward zero, so 3.7 in the box stores 3 rings.
                CurveFacesMode.NumberOfRings = (int)box.Value;
                Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        #endregion Callbacks


    }
}
