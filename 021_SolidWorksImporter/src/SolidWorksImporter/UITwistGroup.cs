/*
 * Presents a panel for the active twist command. The angle and snap-angle number boxes, the axis
 * combo box and the pivot check box write their values into the TwistSelectedCmd found through
 * TwistMode and repaint the main window. The command's PropertyChanged notifications flow back
 * into the same controls. The m_init flag is raised around programmatic control updates so the
 * change handlers skip them and no value loops back. TwistMode is resolved afresh on each use
 * rather than cached, so each edit goes to whatever twist command is current at that moment.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Teltazo.CoreSubD;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.UI.Ribbon;

namespace SolidWorksImporter
{
    public class UITwistGroup : SwUserControl
    {
        /// <summary>
        /// True while values are being pushed into the controls by this code; the change handlers
        /// do nothing while it is set.
        /// </summary>
        private bool m_init;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label angleLabel;
        private ParsedNumberBox angleNumberBox;
        private System.Windows.Forms.Label snapAngleLabel;
        private ParsedNumberBox snapAngleNumberBox;
        private System.Windows.Forms.ComboBox axisCombo;
        private System.Windows.Forms.Label axisLabel;
        private System.Windows.Forms.CheckBox pivotCheck;

        /// <summary>
        /// Resolves the object now being edited as a VPGASubDObject; the as cast yields null for
        /// any other kind of object.
        /// </summary>
        private VPGASubDObject Subd
        {
            get
            {
                return Global.CurrentEditingObject as VPGASubDObject;
            }
        }

        /// <summary>
        /// Finds the twist command through the command-mode distributor: null when the current mode
        /// is not a VPGACommandModeDistributor, the command of the distributor's current mode when
        /// that mode is exactly VPGATwistTranformCmdMode, and an exception for any other mode.
        /// </summary>
        private TwistSelectedCmd TwistMode
        {
            get
            {
                VPGACommandModeDistributor distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (distributor != null)
                {
                    var curMode = distributor.CommandModeMgr.CurrentCommandMode;
                    // An exact type comparison, so a mode class derived from
                    // VPGATwistTranformCmdMode falls through to the throw.
                    if (curMode.GetType() == typeof(VPGATwistTranformCmdMode))
                    {
                        VPGATwistTranformCmdMode mode = curMode as VPGATwistTranformCmdMode;
                        return mode.TwistCommand;
                    }
                    throw new System.Exception();
                }
                return null;
            }
        }

        /// <summary>
        /// Builds the controls, fills the axis list and loads current values before subscribing to
        /// the command's PropertyChanged.
        /// </summary>
        public UITwistGroup()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Init values
            LoadComboBoxes();
            InitControls();

            (TwistMode as BaseObject).PropertyChanged +=
                new System.ComponentModel.PropertyChangedEventHandler(TwistMode_PropertyChanged);
        }

        /// <summary>
        /// Routes each changed property to its control by name, wrapping the set in m_init so the
        /// control's change handler does not write the value back; other names and senders that are
        /// not a TwistSelectedCmd are ignored.
        /// </summary>
        private void TwistMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            TwistSelectedCmd taperMode = sender as TwistSelectedCmd;
            if (taperMode != null)
            {
                if (e.PropertyName == "TwistAngle")
                {
                    m_init = true;
                    // The box shows the angle's AngleInUnits value, while the angle handler builds
                    // a new Angle in degrees from the box value.
                    angleNumberBox.Value = (decimal)taperMode.TwistAngle.AngleInUnits;
                    m_init = false;
                }
                else if (e.PropertyName == "TwistAxis")
                {
                    m_init = true;
                    // Uses the enum value as the item index, matching the order in which
                    // LoadComboBoxes added the IwAxisType names.
                    axisCombo.SelectedIndex = (int)taperMode.TwistAxis;
                    m_init = false;
                }
                else if (e.PropertyName == "SnapAngleDeg")
                {
                    m_init = true;
                    snapAngleNumberBox.Value = (decimal)taperMode.SnapAngleDeg;
                    m_init = false;
                }
                else if (e.PropertyName == "SwitchTwistPivot")
                {
                    m_init = true;
                    pivotCheck.Checked = taperMode.SwitchTwistPivot;
                    m_init = false;
                }
            }
        }


        /// <summary>
        /// Lists IwAxisType names in underlying-value order so SelectedIndex casts back to the
        /// enum; index 0 is the member whose value is 0 when values start at 0 without gaps.
        /// </summary>
        private void LoadComboBoxes()
        {
            // Twist axis
            axisCombo.Items.Clear();
            string[] axisNames = Enum.GetNames(typeof(IwAxisType));
            axisCombo.Items.AddRange(axisNames);
            axisCombo.SelectedItem = axisNames[0];
        }

        private void InitControls()
        {
            TwistSelectedCmd taperMode = TwistMode;
            if (taperMode != null)
            {
                m_init = true;

                // Both angle boxes show two decimals, step by 1 and span -360 to 360; one step up
                // from 10.00 gives 11.00.
                angleNumberBox.DecimalPlaces = 2;
                angleNumberBox.Increment = 1;
                angleNumberBox.Minimum = -360;
                angleNumberBox.Maximum = 360;
                angleNumberBox.Value = (decimal)taperMode.TwistAngle.AngleInUnits;

                snapAngleNumberBox.DecimalPlaces = 2;
                snapAngleNumberBox.Increment = 1;
                snapAngleNumberBox.Minimum = -360;
                snapAngleNumberBox.Maximum = 360;
                snapAngleNumberBox.Value = (decimal)taperMode.SnapAngleDeg;

                // Lowered once values are loaded, so later changes are taken as user edits.
                m_init = false;

                // tool tips
                IwToolTip toolTip = new IwToolTip();
                // Each tip is set on both the input control and its icon label.
                toolTip.SetToolTip(angleNumberBox, CommandStrings.UITwist_Tip_Angle);
                toolTip.SetToolTip(angleLabel, CommandStrings.UITwist_Tip_Angle);
                toolTip.SetToolTip(snapAngleNumberBox, CommandStrings.UITwist_Tip_SnapAngle);
                toolTip.SetToolTip(snapAngleLabel, CommandStrings.UITwist_Tip_SnapAngle);
                toolTip.SetToolTip(axisCombo, CommandStrings.UITwist_Tip_Axis);
                toolTip.SetToolTip(axisLabel, CommandStrings.UITwist_Tip_Axis);
                toolTip.SetToolTip(pivotCheck, CommandStrings.UITwist_Tip_SwitchPivot);
            }
        }

        /// <summary>
        /// Turns the box value into an Angle in degrees, e.g. 45.00 becomes a 45-degree Angle,
        /// stores it as TwistAngle and repaints.
        /// </summary>
        private void angleNumberBox_ValueChanged(object sender, EventArgs e)
        {
            TwistSelectedCmd taperMode = TwistMode;
            if (m_init == false)
            {
                ParsedNumberBox tmp = sender as ParsedNumberBox;
                if (tmp != null)
                {
                    taperMode.TwistAngle = new Angle(AngleUnits.DEGREE, (double)tmp.Value);

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Writes the box value as a double to SnapAngleDeg and repaints, unless m_init is raised.
        /// </summary>
        private void snapAngleNumberBox_ValueChanged(object sender, EventArgs e)
        {
            TwistSelectedCmd taperMode = TwistMode;
            if (m_init == false)
            {
                ParsedNumberBox tmp = sender as ParsedNumberBox;
                if (tmp != null)
                {
                    taperMode.SnapAngleDeg = (double)tmp.Value;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Casts the selected index to IwAxisType for TwistAxis, then repaints.
        /// </summary>
        private void axisCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            TwistSelectedCmd taperMode = TwistMode;
            if (m_init == false)
            {
                ComboBox tmp = sender as ComboBox;
                if (tmp != null)
                {
                    taperMode.TwistAxis = (IwAxisType)tmp.SelectedIndex;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Copies the check state to SwitchTwistPivot and repaints.
        /// </summary>
        private void pivotCheck_CheckedChanged(object sender, EventArgs e)
        {
            TwistSelectedCmd taperMode = TwistMode;
            if (m_init == false)
            {
                CheckBox tmp = sender as CheckBox;
                if (tmp != null)
                {
                    taperMode.SwitchTwistPivot = tmp.Checked;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; base.Dispose runs in either case.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UITwistGroup));
            this.pivotCheck = new System.Windows.Forms.CheckBox();
            this.axisCombo = new System.Windows.Forms.ComboBox();
            this.axisLabel = new System.Windows.Forms.Label();
            this.snapAngleLabel = new System.Windows.Forms.Label();
            this.snapAngleNumberBox = new ParsedNumberBox();
            this.angleLabel = new System.Windows.Forms.Label();
            this.angleNumberBox = new ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.angleNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.snapAngleNumberBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Font
            // 
            this.Font = SwUtilities.GetDialogFont();
            // 
            // angleNumberBox
            // 
            this.angleNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            // 
            // snapAngleNumberBox
            // 
            this.snapAngleNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            this.snapAngleNumberBox.HasSlider = false;
            this.snapAngleNumberBox.HasSpinner = true;
            // 
            // pivotCheck
            // 
            this.pivotCheck.AutoSize = true;
            this.pivotCheck.Location = new System.Drawing.Point(7, 92);
            this.pivotCheck.Name = "pivotCheck";
            this.pivotCheck.Size = new System.Drawing.Size(85, 17);
            this.pivotCheck.TabIndex = 15;
            this.pivotCheck.Text = "Switch Pivot";
            this.pivotCheck.UseVisualStyleBackColor = true;
            this.pivotCheck.CheckedChanged += new System.EventHandler(this.pivotCheck_CheckedChanged);
            // 
            // axisCombo
            // 
            this.axisCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.axisCombo.FormattingEnabled = true;
            this.axisCombo.Location = new System.Drawing.Point(36, 61);
            this.axisCombo.Name = "curveTypeCombo";
            this.axisCombo.Size = new System.Drawing.Size(130, 21);
            this.axisCombo.TabIndex = 14;
            this.axisCombo.SelectedIndexChanged += new System.EventHandler(this.axisCombo_SelectedIndexChanged);
            // 
            // axisLabel
            // 
            this.axisLabel.Font = this.Font;
            this.axisLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("curveTypeLabel.Image")));
            this.axisLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.axisLabel.BackColor = System.Drawing.Color.Transparent;
            this.axisLabel.Location = new System.Drawing.Point(0, 56);
            this.axisLabel.Name = "curveTypeLabel";
            this.axisLabel.Size = new System.Drawing.Size(24, 24);
            this.axisLabel.TabIndex = 13;
            // 
            // snapAngleLabel
            // 
            this.snapAngleLabel.Font = this.Font;
            this.snapAngleLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("taperAmountLabel.Image")));
            this.snapAngleLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.snapAngleLabel.BackColor = System.Drawing.Color.Transparent;
            this.snapAngleLabel.Location = new System.Drawing.Point(0, 27);
            this.snapAngleLabel.Name = "curveStrengthLabel";
            this.snapAngleLabel.Size = new System.Drawing.Size(24, 24);
            this.snapAngleLabel.TabIndex = 1;
            // 
            // snapAngleNumberBox
            // 
            this.snapAngleNumberBox.Location = new System.Drawing.Point(36, 32);
            this.snapAngleNumberBox.Name = "curveStrengthNumberBox";
            this.snapAngleNumberBox.Size = new System.Drawing.Size(130, 20);
            this.snapAngleNumberBox.TabIndex = 10;
            this.snapAngleNumberBox.ValueChanged += new System.EventHandler(this.snapAngleNumberBox_ValueChanged);
            // 
            // angleLabel
            // 
            this.angleLabel.Font = this.Font;
            this.angleLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("taperAmountLabel.Image")));
            this.angleLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.angleLabel.BackColor = System.Drawing.Color.Transparent;
            this.angleLabel.Location = new System.Drawing.Point(0, -2);
            this.angleLabel.Name = "taperAmountLabel";
            this.angleLabel.Size = new System.Drawing.Size(24, 24);
            this.angleLabel.TabIndex = 1;
            // 
            // angleNumberBox
            // 
            this.angleNumberBox.Location = new System.Drawing.Point(36, 3);
            this.angleNumberBox.Name = "taperAmountNumberBox";
            this.angleNumberBox.Size = new System.Drawing.Size(130, 20);
            this.angleNumberBox.TabIndex = 10;
            this.angleNumberBox.ValueChanged += new System.EventHandler(this.angleNumberBox_ValueChanged);
            // 
            // UITwistGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pivotCheck);
            this.Controls.Add(this.axisCombo);
            this.Controls.Add(this.angleNumberBox);
            this.Controls.Add(this.snapAngleNumberBox);
            this.Controls.Add(this.axisLabel);
            this.Controls.Add(this.angleLabel);
            this.Controls.Add(this.snapAngleLabel);
            this.Name = "UITwistGroup";
            this.Size = new System.Drawing.Size(215, 150);
            ((System.ComponentModel.ISupportInitialize)(this.angleNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.snapAngleNumberBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
