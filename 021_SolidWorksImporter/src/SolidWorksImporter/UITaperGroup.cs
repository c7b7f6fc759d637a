/*
 * Presents a panel of controls for the active taper command and keeps it and the command in step.
 * Edits to the amount and curve-strength number boxes, the curve-type and direction combo boxes
 * and the switch-direction check box are written to the command obtained from TaperMode, followed
 * by a repaint of the main window. The command's PropertyChanged notifications are copied back
 * into those controls. The shared m_init flag breaks the loop: it is raised around programmatic
 * control updates so the change handlers ignore them. The constructor keeps a fixed order:
 * controls are built, combo boxes filled, current values loaded, and only then is the change
 * subscription made.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Construction;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.UI.Ribbon;

namespace SolidWorksImporter
{
    public partial class UITaperGroup : SwUserControl
    {
        /// <summary>
        /// Raised while this code sets control values itself; each change handler checks it and,
        /// when true, neither writes to the command nor repaints, so a value coming from the
        /// command is not pushed back into it.
        /// </summary>
        private bool m_init;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label taperAmountLabel;
        private ParsedNumberBox taperAmountNumberBox;
        private System.Windows.Forms.Label curveStrengthLabel;
        private ParsedNumberBox curveStrengthNumberBox;
        private System.Windows.Forms.ComboBox curveTypeCombo;
        private System.Windows.Forms.Label curveTypeLabel;
        private System.Windows.Forms.ComboBox directionCombo;
        private System.Windows.Forms.Label directionLabel;
        private System.Windows.Forms.CheckBox switchDirectionCheck;

        /// <summary>
        /// Resolves the object now being edited as a VPGASubDObject; the as cast yields null when
        /// it is some other kind of object or none at all.
        /// </summary>
        private VPGASubDObject Subd
        {
            get
            {
                return Global.CurrentEditingObject as VPGASubDObject;
            }
        }

        public UITaperGroup()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Init values
            LoadComboBoxes();
            // Runs after LoadComboBoxes because it selects combo entries by index, which needs the
            // enum names already in the lists.
            InitControls();

            // The subscription is made only when TaperMode yields a BaseObject; with no taper
            // command active the panel still builds but receives no updates from a command.
            BaseObject taperObject = TaperMode as BaseObject;
            if (taperObject != null)
                taperObject.PropertyChanged +=
                    new System.ComponentModel.PropertyChangedEventHandler(TaperMode_PropertyChanged);
        }

        /// <summary>
        /// Matches the changed property's name and copies that one value into its control, wrapping
        /// the assignment in m_init so the control's own change event does not echo the value back
        /// to the command; notifications from senders that are not a TaperSelectedCmd, or for other
        /// property names, are ignored.
        /// </summary>
        private void TaperMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            TaperSelectedCmd taperMode = sender as TaperSelectedCmd;
            if (taperMode != null)
            {
                if (e.PropertyName == "TaperAmount")
                {
                    m_init = true;
                    taperAmountNumberBox.Value = (decimal)taperMode.TaperAmount;
                    m_init = false;
                }
                else if (e.PropertyName == "TaperCurveType")
                {
                    m_init = true;
                    // The enum value is used directly as the item index, which matches the list
                    // built in LoadComboBoxes when the enum's values run 0, 1, 2 in order.
                    curveTypeCombo.SelectedIndex = (int)taperMode.TaperCurveType;
                    m_init = false;
                }
                else if (e.PropertyName == "TaperDirection")
                {
                    m_init = true;
                    directionCombo.SelectedIndex = (int)taperMode.TaperDirection;
                    m_init = false;
                }
                else if (e.PropertyName == "TaperCurveStrength")
                {
                    m_init = true;
                    curveStrengthNumberBox.Value = (decimal)taperMode.TaperCurveStrength;
                    m_init = false;
                }
                else if (e.PropertyName == "SwitchTaperDirection")
                {
                    m_init = true;
                    switchDirectionCheck.Checked = taperMode.SwitchTaperDirection;
                    m_init = false;
                }
            }
        }


        /// <summary>
        /// Fills both combo boxes with enum member names; Enum.GetNames returns them in order of
        /// underlying value, so a handler can cast SelectedIndex straight back to the enum, e.g.
        /// index 1 becomes the member whose value is 1 when values start at 0 with no gaps.
        /// </summary>
        private void LoadComboBoxes()
        {
            m_init = true;

            // Curve type
            curveTypeCombo.Items.Clear();
            string[] curveTypeNames = Enum.GetNames(typeof(IwTaperCurveType));
            curveTypeCombo.Items.AddRange(curveTypeNames);
            // Picking the first item fires SelectedIndexChanged; m_init is set here, so the
            // handler leaves the command untouched.
            curveTypeCombo.SelectedItem = curveTypeNames[0];

            // Taper axis
            directionCombo.Items.Clear();
            string[] axisNames = Enum.GetNames(typeof(IwTaperAxisToggle));
            directionCombo.Items.AddRange(axisNames);
            // As with the curve type, this default selection happens while m_init is raised and so
            // does not reach the command.
            directionCombo.SelectedItem = axisNames[0];

            m_init = false;
        }

        /// <summary>
        /// Copies the command's current values into the number boxes and combo boxes and sets the
        /// number box limits. Nothing
        /// is set up and no tool tips are attached when no taper command is active.
        /// </summary>
        private void InitControls()
        {
            TaperSelectedCmd taperMode = TaperMode;
            if (taperMode != null)
            {
                m_init = true;

                // Both number boxes get two decimals, a step of 0.1 and a range of -360 to 360;
                // one step up from 1.00 shows 1.10.
                taperAmountNumberBox.DecimalPlaces = 2;
                taperAmountNumberBox.Increment = 0.1M;
                taperAmountNumberBox.Minimum = -360;
                taperAmountNumberBox.Maximum = 360;
                // The double amount is cast to decimal for the box; the change handler casts it
                // back to double when writing to the command.
                taperAmountNumberBox.Value = (decimal)taperMode.TaperAmount;

                curveStrengthNumberBox.DecimalPlaces = 2;
                curveStrengthNumberBox.Increment = 0.1M;
                curveStrengthNumberBox.Minimum = -360;
                curveStrengthNumberBox.Maximum = 360;
                curveStrengthNumberBox.Value = (decimal)taperMode.TaperCurveStrength;

                curveTypeCombo.SelectedIndex = (int)taperMode.TaperCurveType;
                directionCombo.SelectedIndex = (int)taperMode.TaperDirection;

                // Lowered once all values are loaded, so later control changes count as user edits
                // that go to the command.
                m_init = false;

                // tool tips
                IwToolTip toolTip = new IwToolTip();
                // Each tip goes on both the input control and its icon label, so hovering either
                // shows the same text.
                toolTip.SetToolTip(taperAmountNumberBox, CommandStrings.UITaper_Tip_Amount);
                toolTip.SetToolTip(taperAmountLabel, CommandStrings.UITaper_Tip_Amount);
                toolTip.SetToolTip(curveStrengthNumberBox, CommandStrings.UITaper_Tip_CurveStrength);
                toolTip.SetToolTip(curveStrengthLabel, CommandStrings.UITaper_Tip_CurveStrength);
                toolTip.SetToolTip(curveTypeCombo, CommandStrings.UITaper_Tip_CurveType);
                toolTip.SetToolTip(curveTypeLabel, CommandStrings.UITaper_Tip_CurveType);
                toolTip.SetToolTip(directionCombo, CommandStrings.UITaper_Tip_Axis);
                toolTip.SetToolTip(directionLabel, CommandStrings.UITaper_Tip_Axis);
                toolTip.SetToolTip(switchDirectionCheck, CommandStrings.UITaper_Tip_Switch);
            }
        }

        /// <summary>
        /// Sends the box value, cast from decimal to double, to the command's TaperAmount and
        /// repaints so the view shows the new taper; nothing happens while m_init is raised.
        /// </summary>
        private void taperAmountNumberBox_ValueChanged(object sender, EventArgs e)
        {
            TaperSelectedCmd taperMode = TaperMode;
            if (m_init == false)
            {
                ParsedNumberBox tmp = sender as ParsedNumberBox;
                if (tmp != null)
                {
                    taperMode.TaperAmount = (double)tmp.Value;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Same pattern for TaperCurveStrength: a box value of 0.25 is written as the double 0.25,
        /// then the main window is repainted.
        /// </summary>
        private void curveStrengthNumberBox_ValueChanged(object sender, EventArgs e)
        {
            TaperSelectedCmd taperMode = TaperMode;
            if (m_init == false)
            {
                ParsedNumberBox tmp = sender as ParsedNumberBox;
                if (tmp != null)
                {
                    taperMode.TaperCurveStrength = (double)tmp.Value;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Casts the selected index to IwTaperCurveType, relying on the index-to-value match set up
        /// by LoadComboBoxes.
        /// </summary>
        private void curveTypeCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            TaperSelectedCmd taperMode = TaperMode;
            if (m_init == false)
            {
                ComboBox tmp = sender as ComboBox;
                if (tmp != null)
                {
                    taperMode.TaperCurveType = (IwTaperCurveType)tmp.SelectedIndex;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Same index-to-enum cast, here to IwTaperAxisToggle for the taper direction.
        /// </summary>
        private void directionCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            TaperSelectedCmd taperMode = TaperMode;
            if (m_init == false)
            {
                ComboBox tmp = sender as ComboBox;
                if (tmp != null)
                {
                    taperMode.TaperDirection = (IwTaperAxisToggle)tmp.SelectedIndex;

                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }
        }

        /// <summary>
        /// Writes the check state to SwitchTaperDirection and repaints, unless m_init is raised.
        /// </summary>
        private void switchDirectionCheck_CheckedChanged(object sender, EventArgs e)
        {
            TaperSelectedCmd taperMode = TaperMode;
            if (m_init == false)
            {
                CheckBox tmp = sender as CheckBox;
                if (tmp != null)
                {
                    taperMode.SwitchTaperDirection = tmp.Checked;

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
            // Only the designer container is disposed here; base.Dispose runs afterwards in either
            // case.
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UITaperGroup));
            this.switchDirectionCheck = new System.Windows.Forms.CheckBox();
            this.curveTypeCombo = new System.Windows.Forms.ComboBox();
            this.curveTypeLabel = new System.Windows.Forms.Label();
            this.directionCombo = new System.Windows.Forms.ComboBox();
            this.directionLabel = new System.Windows.Forms.Label();
            this.curveStrengthLabel = new System.Windows.Forms.Label();
            this.curveStrengthNumberBox = new ParsedNumberBox();
            this.taperAmountLabel = new System.Windows.Forms.Label();
            this.taperAmountNumberBox = new ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.taperAmountNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.curveStrengthNumberBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Font
            // 
            this.Font = SwUtilities.GetDialogFont();
            // 
            // taperAmountNumberBox
            // 
            this.taperAmountNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            this.taperAmountNumberBox.HasSlider = true;
            // 
            // curveStrengthNumberBox
            // 
            this.curveStrengthNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            this.curveStrengthNumberBox.HasSlider = true;
            // 
            // switchDirectionCheck
            // 
            this.switchDirectionCheck.AutoSize = true;
            this.switchDirectionCheck.Location = new System.Drawing.Point(7, 121);
            this.switchDirectionCheck.Name = "switchDirectionCheck";
            this.switchDirectionCheck.Size = new System.Drawing.Size(85, 17);
            this.switchDirectionCheck.TabIndex = 15;
            this.switchDirectionCheck.Text = "Switch Direction";
            this.switchDirectionCheck.UseVisualStyleBackColor = true;
            this.switchDirectionCheck.CheckedChanged += new System.EventHandler(this.switchDirectionCheck_CheckedChanged);
            // 
            // curveTypeCombo
            // 
            this.curveTypeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.curveTypeCombo.FormattingEnabled = true;
            this.curveTypeCombo.Location = new System.Drawing.Point(36, 61);
            this.curveTypeCombo.Name = "curveTypeCombo";
            this.curveTypeCombo.Size = new System.Drawing.Size(130, 21);
            this.curveTypeCombo.TabIndex = 14;
            this.curveTypeCombo.SelectedIndexChanged += new System.EventHandler(this.curveTypeCombo_SelectedIndexChanged);
            // 
            // curveTypeLabel
            // 
            this.curveTypeLabel.Font = this.Font;
            this.curveTypeLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("curve.Image")));
            this.curveTypeLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.curveTypeLabel.BackColor = System.Drawing.Color.Transparent;
            this.curveTypeLabel.Location = new System.Drawing.Point(0, 56);
            this.curveTypeLabel.Name = "curveTypeLabel";
            this.curveTypeLabel.Size = new System.Drawing.Size(24, 24);
            this.curveTypeLabel.TabIndex = 13;
            // 
            // directionCombo
            // 
            this.directionCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.directionCombo.FormattingEnabled = true;
            this.directionCombo.Location = new System.Drawing.Point(36, 90);
            this.directionCombo.Name = "directionCombo";
            this.directionCombo.Size = new System.Drawing.Size(130, 21);
            this.directionCombo.TabIndex = 14;
            this.directionCombo.SelectedIndexChanged += new System.EventHandler(this.directionCombo_SelectedIndexChanged);
            // 
            // directionLabel
            // 
            this.directionLabel.Font = this.Font;
            this.directionLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("curve.Image")));
            this.directionLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.directionLabel.BackColor = System.Drawing.Color.Transparent;
            this.directionLabel.Location = new System.Drawing.Point(0, 85);
            this.directionLabel.Name = "directionLabel";
            this.directionLabel.Size = new System.Drawing.Size(24, 24);
            this.directionLabel.TabIndex = 13;
            // 
            // curveStrengthLabel
            // 
            this.curveStrengthLabel.Font = this.Font;
            this.curveStrengthLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("strength.Image")));
            this.curveStrengthLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.curveStrengthLabel.BackColor = System.Drawing.Color.Transparent;
            this.curveStrengthLabel.Location = new System.Drawing.Point(0, 27);
            this.curveStrengthLabel.Name = "curveStrengthLabel";
            this.curveStrengthLabel.Size = new System.Drawing.Size(24, 24);
            this.curveStrengthLabel.TabIndex = 1;
            // 
            // curveStrengthNumberBox
            // 
            this.curveStrengthNumberBox.Location = new System.Drawing.Point(36, 32);
            this.curveStrengthNumberBox.Name = "curveStrengthNumberBox";
            this.curveStrengthNumberBox.Size = new System.Drawing.Size(130, 20);
            this.curveStrengthNumberBox.TabIndex = 10;
            this.curveStrengthNumberBox.ValueChanged += new System.EventHandler(this.curveStrengthNumberBox_ValueChanged);
            // 
            // taperAmountLabel
            // 
            this.taperAmountLabel.Font = this.Font;
            this.taperAmountLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("amount.Image")));
            this.taperAmountLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.taperAmountLabel.BackColor = System.Drawing.Color.Transparent;
            this.taperAmountLabel.Location = new System.Drawing.Point(0, -2);
            this.taperAmountLabel.Name = "taperAmountLabel";
            this.taperAmountLabel.Size = new System.Drawing.Size(24, 24);
            this.taperAmountLabel.TabIndex = 1;
            // 
            // taperAmountNumberBox
            // 
            this.taperAmountNumberBox.Location = new System.Drawing.Point(36, 3);
            this.taperAmountNumberBox.Name = "taperAmountNumberBox";
            this.taperAmountNumberBox.Size = new System.Drawing.Size(130, 20);
            this.taperAmountNumberBox.TabIndex = 10;
            this.taperAmountNumberBox.ValueChanged += new System.EventHandler(this.taperAmountNumberBox_ValueChanged);
            // 
            // UITaperGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.switchDirectionCheck);
            this.Controls.Add(this.curveTypeCombo);
            this.Controls.Add(this.directionCombo);
            this.Controls.Add(this.taperAmountNumberBox);
            this.Controls.Add(this.curveStrengthNumberBox);
            this.Controls.Add(this.curveTypeLabel);
            this.Controls.Add(this.directionLabel);
            this.Controls.Add(this.taperAmountLabel);
            this.Controls.Add(this.curveStrengthLabel);
            this.Name = "UITaperGroup";
            this.Size = new System.Drawing.Size(215, 150);
            ((System.ComponentModel.ISupportInitialize)(this.taperAmountNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.curveStrengthNumberBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
