/*
 * Floating panel that edits the current editing object's draft-angle settings: display style,
 * minimum angle and flip direction. Each control handler writes its value onto GraphObj. The style
 * and flip handlers also invalidate the object. Every handler then calls UpdateDisplay, which
 * passes the plane, the flip flag, the angle threshold and a style flag to IwgfxInterface and
 * repaints. Sensitive transforms stay on from setup until the panel is hidden or closed.
 */
using System;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.OpenGL;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;

namespace SolidWorksImporter
{
    public class DraftAnalysis : FloatingWindow
    {
        bool m_updateUI = false;

        public DraftAnalysis(CheckBox linkedUIToggle)
            : base(linkedUIToggle)
        {
            InitializeComponent();

            LoadParsedNumberBoxes();

            // The controls are filled and the display is pushed only when an object is being
            // edited.
            if (GraphObj != null)
            {
                InitUI();

                UpdateDisplay();
            }
        }

        public void UpdateDisplay()
        {
            IwVector3d point = GraphObj.DraftAnglePlanePoint;
            IwVector3d normal = GraphObj.DraftAnglePlaneNormal;
            double refAngle = GraphObj.DraftAngleMinimum;
            bool flipped = GraphObj.DraftAngleFlipDirection;
            bool direction = true;
            // Ensure that the default angle is 3 if the current angle is 0
            if (GraphObj.DraftAngleMinimum <= 0.0)
                GraphObj.DraftAngleMinimum = 3;

            // Single color coding is "false"
            if (GraphObj.DraftAngleDisplayType == DraftAngleDisplayType.SingleColorCoding)
                direction = false;
            
            // The threshold goes in as a sine, not as an angle: 3 degrees gives sin(0.0524 rad) ≈
            // 0.0523.
            IwgfxInterface.UpdateDraftAngleInfo(
                point, normal, flipped, System.Math.Sin(IwMath.DegreesToRadians(refAngle)), direction);

            UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Read afresh on every access, so it can be null at any call, and each handler checks it
        /// first.
        /// </summary>
        public GraphicObject GraphObj
        {
            get { return Global.CurrentEditingObject; }
        }

        private void InitUI()
        {
            IwToolTip iwToolTip = new IwToolTip();
            iwToolTip.SetToolTip(draftAngleTextBox.TextBox, CommandStrings.UICurvature_Tip_MaxVal);
            iwToolTip.SetToolTip(displayTypeCombo, CommandStrings.UICurvature_Tip_CurvatureSetting);

            // The handlers return early while this flag is set, so filling the controls does not
            // write back to GraphObj.
            m_updateUI = true;

            // Combo index and DraftAngleDisplayType are cast to each other here and in the
            // handler, so the order of the combo items must match the enum values.
            displayTypeCombo.SelectedIndex = (int)GraphObj.DraftAngleDisplayType;

            draftAngleTextBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;

            // Ensure that the default angle is 3 if the current angle is 0
            if (GraphObj.DraftAngleMinimum <= 0.0)
                GraphObj.DraftAngleMinimum = 3;

            draftAngleTextBox.Value = (decimal)(GraphObj.DraftAngleMinimum);
            flipOrientationCheck.Checked = GraphObj.DraftAngleFlipDirection;

            // Switched off again in HideForm and OnFormClosing.
            Global.OpenContext.UseSensitiveTransforms = true;

            m_updateUI = false;
        }

        private void LoadParsedNumberBoxes()
        {
        }

        private void curvatureCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (GraphObj == null || m_updateUI)
                return;

            GraphObj.DraftAngleDisplayType = (DraftAngleDisplayType)(displayTypeCombo.SelectedIndex);

            GraphObj.Invalidate(ValidationTypes.Redisplay | ValidationTypes.UpdateObjectHighlight | ValidationTypes.UpdateSelectBuffer);

            UpdateDisplay();
        }

        private void flipOrientation_CheckedChanged(object sender, EventArgs e)
        {
            if (GraphObj == null || m_updateUI)
                return;

            GraphObj.DraftAngleFlipDirection = flipOrientationCheck.Checked;

            GraphObj.Invalidate(ValidationTypes.Redisplay | ValidationTypes.UpdateObjectHighlight | ValidationTypes.UpdateSelectBuffer);

            UpdateDisplay();
        }

        public override void HideForm(bool setLocationDefault = true)
        {
            Global.OpenContext.UseSensitiveTransforms = false;
            base.HideForm(setLocationDefault);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing also switches the shader back to the default display.
            SubdivisionEditor.Addin.ExecuteShader(CommandLabels.ShaderDisplayDefault);
            Global.OpenContext.UseSensitiveTransforms = false;
            base.OnFormClosing(e);
        }

        #region MinDraftAngle
        private double GetAngle(ParsedNumberBox numberBox)
        {
            return (double)(decimal)numberBox.Value;
        }
        private void OnMinDraftAngleTextBoxChanged(object sender, EventArgs e)
        {
            if (GraphObj == null || m_updateUI)
                return;

            double minDraftAngle = GetAngle(draftAngleTextBox);
            // The value is taken as degrees, to match the DegreesToRadians conversion in
            // UpdateDisplay.
            GraphObj.DraftAngleMinimum = minDraftAngle;

            UpdateDisplay();
        }
        #endregion

        #region Designer
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        ParsedNumberBox draftAngleTextBox;
        private System.Windows.Forms.Label styleLabel;
        private System.Windows.Forms.Label draftAngleLabel;
        private System.Windows.Forms.ComboBox displayTypeCombo;
        private System.Windows.Forms.CheckBox flipOrientationCheck;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CurvatureAnalysis));
            this.styleLabel = new System.Windows.Forms.Label();
            displayTypeCombo = new System.Windows.Forms.ComboBox();
            draftAngleLabel = new System.Windows.Forms.Label();
            flipOrientationCheck = new System.Windows.Forms.CheckBox();
            draftAngleTextBox = new SolidWorksImporter.ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.draftAngleTextBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Set the new default font for PropertyManagerPage Controls.
            // 
            this.Font = SolidWorksImporter.SwUtilities.GetDialogFont();
            // 
            // maxCurvatureTextBox
            // 
            this.draftAngleTextBox.Location = new System.Drawing.Point(80, 60);
            this.draftAngleTextBox.Name = "maxCurvatureTextBox";
            this.draftAngleTextBox.Size = new System.Drawing.Size(70, 16);
            this.draftAngleTextBox.TabIndex = 5;
            this.draftAngleTextBox.ValueChanged += new System.EventHandler(this.OnMinDraftAngleTextBoxChanged);
            this.draftAngleTextBox.HasSpinner = false;
            this.draftAngleTextBox.HasSlider = false;
            // 
            // styleLabel
            // 
            this.styleLabel.AutoSize = true;
            this.styleLabel.Location = new System.Drawing.Point(7, 9);
            this.styleLabel.Name = "styleLabel";
            this.styleLabel.Size = new System.Drawing.Size(60, 13);
            this.styleLabel.TabIndex = 1;
            this.styleLabel.Text = "Draft Display Style";
            // 
            // draftAngleLabel
            // 
            draftAngleLabel.AutoSize = true;
            draftAngleLabel.Location = new System.Drawing.Point(7, 60);
            draftAngleLabel.Name = "styleLabel";
            draftAngleLabel.Size = new System.Drawing.Size(60, 13);
            draftAngleLabel.TabIndex = 1;
            draftAngleLabel.Text = "Draft Angle:";
            // 
            // curvatureCombo
            // 
            displayTypeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            displayTypeCombo.FormattingEnabled = true;
            displayTypeCombo.Items.AddRange(new object[] {
            "Single Yellow Stripe",
            "Multiple Colors"});
            displayTypeCombo.Location = new System.Drawing.Point(10, 30);
            displayTypeCombo.Name = "curvatureCombo";
            displayTypeCombo.Size = new System.Drawing.Size(146, 21);
            displayTypeCombo.TabIndex = 2;
            displayTypeCombo.SelectedIndexChanged += new System.EventHandler(this.curvatureCombo_SelectedIndexChanged);
            // 
            // flipOrientationCheck
            // 
            flipOrientationCheck.AutoSize = true;
            flipOrientationCheck.Location = new System.Drawing.Point(10, 85);
            flipOrientationCheck.Name = "flipOrientationCheck";
            flipOrientationCheck.Size = new System.Drawing.Size(67, 17);
            flipOrientationCheck.TabIndex = 4;
            flipOrientationCheck.Text = "Flip Orientation";
            flipOrientationCheck.UseVisualStyleBackColor = true;
            flipOrientationCheck.CheckedChanged += new System.EventHandler(this.flipOrientation_CheckedChanged);
            // 
            // CurvatureAnalysis
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(170, 120);
            this.Controls.Add(displayTypeCombo);
            this.Controls.Add(this.styleLabel);
            this.Controls.Add(draftAngleLabel);
            this.Controls.Add(draftAngleTextBox);
            this.Controls.Add(flipOrientationCheck);
            ((System.ComponentModel.ISupportInitialize)(this.draftAngleTextBox)).EndInit();
            this.Enabled = false;
            this.Name = "DraftAngleAnalysis";
            this.Text = "Draft Angle Analysis";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
