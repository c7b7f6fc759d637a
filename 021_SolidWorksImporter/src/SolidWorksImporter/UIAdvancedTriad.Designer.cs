using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SolidWorksImporter
{
    public partial class UIAdvancedTriad
    {
        #region Windows Form Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private ParsedNumberBox rotationLockNB;
        private ParsedNumberBox xTrans;
        private ParsedNumberBox yTrans;
        private ParsedNumberBox zTrans;
        private ParsedNumberBox rotation;
        private ParsedNumberBox scale;
        private ParsedNumberBox stepControl;
        private System.Windows.Forms.GroupBox pivotGroup;
        private System.Windows.Forms.Button updateButton;
        private System.Windows.Forms.RadioButton tempRadio;
        private System.Windows.Forms.RadioButton dynamicRadio;
        private System.Windows.Forms.RadioButton staticRadio;
        private System.Windows.Forms.CheckBox natGizmoCheck;
        private Label label1;
        private CheckBox absRelCheck;
        private Label xLbl;
        private Label yLbl;
        private Label zLbl;
        private Label rotLbl;
        private CheckBox zRot;
        private CheckBox yRot;
        private CheckBox xRot;
        private CheckBox rotationLockCheck;
        private Label scaleLbl;
        private CheckBox zScale;
        private CheckBox yScale;
        private CheckBox xScale;
        private Label stepLabel;


        private void InitializeComponent()
        {
            this.pivotGroup = new System.Windows.Forms.GroupBox();
            this.updateButton = new System.Windows.Forms.Button();
            this.tempRadio = new System.Windows.Forms.RadioButton();
            this.dynamicRadio = new System.Windows.Forms.RadioButton();
            this.staticRadio = new System.Windows.Forms.RadioButton();
            this.natGizmoCheck = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.absRelCheck = new System.Windows.Forms.CheckBox();
            this.xLbl = new System.Windows.Forms.Label();
            this.yLbl = new System.Windows.Forms.Label();
            this.zLbl = new System.Windows.Forms.Label();
            this.rotLbl = new System.Windows.Forms.Label();
            this.zRot = new System.Windows.Forms.CheckBox();
            this.yRot = new System.Windows.Forms.CheckBox();
            this.xRot = new System.Windows.Forms.CheckBox();
            this.rotationLockCheck = new System.Windows.Forms.CheckBox();
            this.scaleLbl = new System.Windows.Forms.Label();
            this.zScale = new System.Windows.Forms.CheckBox();
            this.yScale = new System.Windows.Forms.CheckBox();
            this.xScale = new System.Windows.Forms.CheckBox();
            this.stepLabel = new System.Windows.Forms.Label();
            this.xTrans = new SolidWorksImporter.ParsedNumberBox();
            this.yTrans = new SolidWorksImporter.ParsedNumberBox();
            this.zTrans = new SolidWorksImporter.ParsedNumberBox();
            this.rotation = new SolidWorksImporter.ParsedNumberBox();
            this.rotationLockNB = new SolidWorksImporter.ParsedNumberBox();
            this.scale = new SolidWorksImporter.ParsedNumberBox();
            this.stepControl = new SolidWorksImporter.ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.xTrans)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.yTrans)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.zTrans)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotation)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.scale)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotationLockNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.stepControl)).BeginInit();
            // Set correct units
            this.rotation.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            this.scale.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            this.stepControl.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            this.stepControl.HasSlider = false;
            this.stepControl.HasSpinner = false;

            this.rotationLockNB.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            this.rotationLockNB.HasSlider = true;
            this.rotationLockNB.AllowAutoFocus = false;
            this.pivotGroup.SuspendLayout();
            this.SuspendLayout();
            
            this.Font = SwUtilities.GetDialogFont();
            this.pivotGroup.Font = this.Font;


            // 
            // xTrans
            // 
            this.xTrans.DecimalPlaces = 3;

            this.xTrans.Location = new System.Drawing.Point(31, 46);
            this.xTrans.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.xTrans.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.xTrans.Name = "xTrans";
            this.xTrans.Size = new System.Drawing.Size(120, 20);
            this.xTrans.TabIndex = 0;
            this.xTrans.ValueChanged += new System.EventHandler(this.xTrans_ValueChanged);
            // 
            // yTrans
            // 
            this.yTrans.DecimalPlaces = 3;
            this.yTrans.Location = new System.Drawing.Point(31, 72);
            this.yTrans.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.yTrans.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.yTrans.Name = "yTrans";
            this.yTrans.Size = new System.Drawing.Size(120, 20);
            this.yTrans.TabIndex = 1;
            this.yTrans.ValueChanged += new System.EventHandler(this.yTrans_ValueChanged);
            // 
            // zTrans
            // 
            this.zTrans.DecimalPlaces = 3;
            this.zTrans.Location = new System.Drawing.Point(31, 98);
            this.zTrans.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.zTrans.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.zTrans.Name = "zTrans";
            this.zTrans.Size = new System.Drawing.Size(120, 20);
            this.zTrans.TabIndex = 2;
            this.zTrans.ValueChanged += new System.EventHandler(this.zTrans_ValueChanged);
            // 
            // rotation
            // 
            this.rotation.DecimalPlaces = 3;
            this.rotation.Location = new System.Drawing.Point(7, 140);
            this.rotation.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.rotation.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.rotation.Name = "rotation";
            this.rotation.Size = new System.Drawing.Size(80, 20);
            this.rotation.TabIndex = 3;
            this.rotation.ValueChanged += new System.EventHandler(this.rotation_ValueChanged);
            // 
            // scale
            // 
            this.scale.DecimalPlaces = 3;
            this.scale.Increment = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.scale.Location = new System.Drawing.Point(7, 229);
            this.scale.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.scale.Name = "scale";
            this.scale.Size = new System.Drawing.Size(80, 20);
            this.scale.TabIndex = 4;
            this.scale.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.scale.ValueChanged += new System.EventHandler(this.scale_ValueChanged);
            // 
            // rotationLockNB
            // 
            this.rotationLockNB.DecimalPlaces = 2;
            this.rotationLockNB.Location = new System.Drawing.Point(36, 185);
            this.rotationLockNB.Margin = new System.Windows.Forms.Padding(4);
            this.rotationLockNB.Maximum = new decimal(new int[] {
            360,
            0,
            0,
            0});
            this.rotationLockNB.Name = "rotationLockNB";
            this.rotationLockNB.Size = new System.Drawing.Size(120, 20);
            this.rotationLockNB.TabIndex = 18;
            this.rotationLockNB.ValueChanged += new System.EventHandler(this.rotationLockNB_ValueChanged);
            // 
            // stepControl
            // 
            this.stepControl.DecimalPlaces = 4;
            this.stepControl.Location = new System.Drawing.Point(157, 46);
            this.stepControl.Margin = new System.Windows.Forms.Padding(4);
            this.stepControl.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.stepControl.Minimum = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.stepControl.Name = "stepControl";
            this.stepControl.Size = new System.Drawing.Size(45, 20);
            this.stepControl.TabIndex = 18;

            this.stepControl.ValueChanged += new System.EventHandler(this.stepControl_ValueChanged);
            // 
            // pivotGroup
            // 
            this.pivotGroup.Controls.Add(this.updateButton);
            this.pivotGroup.Controls.Add(this.tempRadio);
            this.pivotGroup.Controls.Add(this.dynamicRadio);
            this.pivotGroup.Controls.Add(this.staticRadio);
            this.pivotGroup.Location = new System.Drawing.Point(7, 254);
            this.pivotGroup.Margin = new System.Windows.Forms.Padding(4);
            this.pivotGroup.Name = "pivotGroup";
            this.pivotGroup.Padding = new System.Windows.Forms.Padding(4);
            this.pivotGroup.Size = new System.Drawing.Size(193, 107);
            this.pivotGroup.TabIndex = 6;
            this.pivotGroup.TabStop = false;
            this.pivotGroup.Text = "Pivot";
            // 
            // updateButton
            // 
            this.updateButton.Location = new System.Drawing.Point(8, 71);
            this.updateButton.Margin = new System.Windows.Forms.Padding(4);
            this.updateButton.Name = "updateButton";
            this.updateButton.Size = new System.Drawing.Size(176, 24);
            this.updateButton.TabIndex = 5;
            this.updateButton.Text = "update";
            this.updateButton.UseVisualStyleBackColor = true;
            this.updateButton.Click += new System.EventHandler(this.updateButton_Click);
            this.updateButton.BackColor = System.Drawing.Color.Transparent;
            // 
            // tempRadio
            // 
            this.tempRadio.AutoSize = true;
            this.tempRadio.Location = new System.Drawing.Point(15, 52);
            this.tempRadio.Margin = new System.Windows.Forms.Padding(4);
            this.tempRadio.Name = "tempRadio";
            this.tempRadio.Size = new System.Drawing.Size(76, 17);
            this.tempRadio.TabIndex = 42;
            this.tempRadio.Text = "tempRadio";
            this.tempRadio.UseVisualStyleBackColor = true;
            this.tempRadio.CheckedChanged += new System.EventHandler(this.tempRadio_CheckedChanged);
            this.tempRadio.BackColor = System.Drawing.Color.Transparent;
            // 
            // dynamicRadio
            // 
            this.dynamicRadio.AutoSize = true;
            this.dynamicRadio.Checked = true;
            this.dynamicRadio.Location = new System.Drawing.Point(15, 15);
            this.dynamicRadio.Margin = new System.Windows.Forms.Padding(4);
            this.dynamicRadio.Name = "dynamicRadio";
            this.dynamicRadio.Size = new System.Drawing.Size(92, 17);
            this.dynamicRadio.TabIndex = 2;
            this.dynamicRadio.TabStop = true;
            this.dynamicRadio.Text = "dynamicRadio";
            this.dynamicRadio.UseVisualStyleBackColor = true;
            this.dynamicRadio.CheckedChanged += new System.EventHandler(this.dynamicRadio_CheckedChanged);
            this.dynamicRadio.BackColor = System.Drawing.Color.Transparent;
            // 
            // staticRadio
            // 
            this.staticRadio.AutoSize = true;
            this.staticRadio.Location = new System.Drawing.Point(15, 32);
            this.staticRadio.Margin = new System.Windows.Forms.Padding(4);
            this.staticRadio.Name = "staticRadio";
            this.staticRadio.Size = new System.Drawing.Size(78, 17);
            this.staticRadio.TabIndex = 3;
            this.staticRadio.Text = "staticRadio";
            this.staticRadio.UseVisualStyleBackColor = true;
            this.staticRadio.CheckedChanged += new System.EventHandler(this.staticRadio_CheckedChanged);
            this.staticRadio.BackColor = System.Drawing.Color.Transparent;
            // 
            // natGizmoCheck
            // 
            this.natGizmoCheck.Location = new System.Drawing.Point(7, 4);
            this.natGizmoCheck.Name = "natGizmoCheck";
            this.natGizmoCheck.Size = new System.Drawing.Size(131, 17);
            this.natGizmoCheck.TabIndex = 21;
            this.natGizmoCheck.Text = "Natural Orientation";
            this.natGizmoCheck.UseVisualStyleBackColor = true;
            this.natGizmoCheck.CheckedChanged += new System.EventHandler(this.natGizmoCheck_CheckedChanged);
            this.natGizmoCheck.BackColor = System.Drawing.Color.Transparent;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(4, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(111, 11);
            this.label1.TabIndex = 22;
            this.label1.Text = "Translation";
            this.label1.BackColor = System.Drawing.Color.Transparent;
            // 
            // absRelCheck
            // 
            this.absRelCheck.AutoSize = true;
            this.absRelCheck.Location = new System.Drawing.Point(95, 23);
            this.absRelCheck.Name = "absRelCheck";
            this.absRelCheck.Size = new System.Drawing.Size(67, 17);
            this.absRelCheck.TabIndex = 23;
            this.absRelCheck.Text = "Absolute";
            this.absRelCheck.UseVisualStyleBackColor = true;
            this.absRelCheck.CheckedChanged += new System.EventHandler(this.absRelCheck_CheckedChanged);
            this.absRelCheck.BackColor = System.Drawing.Color.Transparent;
            // 
            // xLbl
            // 
            this.xLbl.AutoSize = true;
            this.xLbl.Location = new System.Drawing.Point(7, 48);
            this.xLbl.Name = "xLbl";
            this.xLbl.Size = new System.Drawing.Size(14, 13);
            this.xLbl.TabIndex = 24;
            this.xLbl.Text = "X";
            this.xLbl.BackColor = System.Drawing.Color.Transparent;
            // 
            // yLbl
            // 
            this.yLbl.AutoSize = true;
            this.yLbl.Location = new System.Drawing.Point(7, 74);
            this.yLbl.Name = "yLbl";
            this.yLbl.Size = new System.Drawing.Size(14, 13);
            this.yLbl.TabIndex = 25;
            this.yLbl.Text = "Y";
            this.updateButton.BackColor = System.Drawing.Color.Transparent;
            // 
            // zLbl
            // 
            this.zLbl.AutoSize = true;
            this.zLbl.Location = new System.Drawing.Point(7, 100);
            this.zLbl.Name = "zLbl";
            this.zLbl.Size = new System.Drawing.Size(14, 13);
            this.zLbl.TabIndex = 26;
            this.zLbl.Text = "Z";
            this.zLbl.BackColor = System.Drawing.Color.Transparent;
            // 
            // rotLbl
            // 
            this.rotLbl.Location = new System.Drawing.Point(4, 123);
            this.rotLbl.Name = "rotLbl";
            this.rotLbl.Size = new System.Drawing.Size(47, 11);
            this.rotLbl.TabIndex = 27;
            this.rotLbl.Text = "Rotation";
            this.rotLbl.BackColor = System.Drawing.Color.Transparent;
            // 
            // zRot
            // 
            this.zRot.Appearance = System.Windows.Forms.Appearance.Button;
            this.zRot.AutoSize = true;
            this.zRot.Location = new System.Drawing.Point(142, 137);
            this.zRot.Name = "zRot";
            this.zRot.Size = new System.Drawing.Size(24, 23);
            this.zRot.TabIndex = 30;
            this.zRot.Text = "Z";
            this.zRot.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.zRot.UseVisualStyleBackColor = true;
            this.zRot.CheckedChanged += new System.EventHandler(this.zRot_CheckedChanged);
            this.zRot.BackColor = System.Drawing.Color.Transparent;
            // 
            // yRot
            // 
            this.yRot.Appearance = System.Windows.Forms.Appearance.Button;
            this.yRot.AutoSize = true;
            this.yRot.Location = new System.Drawing.Point(118, 137);
            this.yRot.Name = "yRot";
            this.yRot.Size = new System.Drawing.Size(24, 23);
            this.yRot.TabIndex = 29;
            this.yRot.Text = "Y";
            this.yRot.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.yRot.UseVisualStyleBackColor = true;
            this.yRot.CheckedChanged += new System.EventHandler(this.yRot_CheckedChanged);
            this.yRot.BackColor = System.Drawing.Color.Transparent;
            // 
            // xRot
            // 
            this.xRot.Appearance = System.Windows.Forms.Appearance.Button;
            this.xRot.AutoSize = true;
            this.xRot.Location = new System.Drawing.Point(94, 137);
            this.xRot.Name = "xRot";
            this.xRot.Size = new System.Drawing.Size(24, 23);
            this.xRot.TabIndex = 28;
            this.xRot.Text = "X";
            this.xRot.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.xRot.UseVisualStyleBackColor = true;
            this.xRot.CheckedChanged += new System.EventHandler(this.xRot_CheckedChanged);
            this.xRot.BackColor = System.Drawing.Color.Transparent;
            // 
            // rotationLockCheck
            // 
            this.rotationLockCheck.Location = new System.Drawing.Point(7, 167);
            this.rotationLockCheck.Margin = new System.Windows.Forms.Padding(4);
            this.rotationLockCheck.Name = "rotationLockCheck";
            this.rotationLockCheck.Size = new System.Drawing.Size(160, 17);
            this.rotationLockCheck.TabIndex = 31;
            this.rotationLockCheck.Text = "rotSnap";
            this.rotationLockCheck.UseVisualStyleBackColor = true;
            this.rotationLockCheck.CheckedChanged += new System.EventHandler(this.rotationLockCheck_CheckedChanged);
            this.rotationLockCheck.BackColor = System.Drawing.Color.Transparent;
            // 
            // scaleLbl
            // 
            this.scaleLbl.Location = new System.Drawing.Point(3, 211);
            this.scaleLbl.Name = "scaleLbl";
            this.scaleLbl.Size = new System.Drawing.Size(34, 11);
            this.scaleLbl.TabIndex = 32;
            this.scaleLbl.Text = "Scale";
            this.scaleLbl.BackColor = System.Drawing.Color.Transparent;
            // 
            // zScale
            // 
            this.zScale.Appearance = System.Windows.Forms.Appearance.Button;
            this.zScale.AutoSize = true;
            this.zScale.Location = new System.Drawing.Point(142, 226);
            this.zScale.Name = "zScale";
            this.zScale.Size = new System.Drawing.Size(24, 23);
            this.zScale.TabIndex = 35;
            this.zScale.Text = "Z";
            this.zScale.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.zScale.UseVisualStyleBackColor = true;
            this.zScale.CheckedChanged += new System.EventHandler(this.zScale_CheckedChanged);
            this.zScale.BackColor = System.Drawing.Color.Transparent;
            // 
            // yScale
            // 
            this.yScale.Appearance = System.Windows.Forms.Appearance.Button;
            this.yScale.AutoSize = true;
            this.yScale.Location = new System.Drawing.Point(118, 226);
            this.yScale.Name = "yScale";
            this.yScale.Size = new System.Drawing.Size(24, 23);
            this.yScale.TabIndex = 34;
            this.yScale.Text = "Y";
            this.yScale.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.yScale.UseVisualStyleBackColor = true;
            this.yScale.CheckedChanged += new System.EventHandler(this.yScale_CheckedChanged_1);
            this.yScale.BackColor = System.Drawing.Color.Transparent;
            // 
            // xScale
            // 
            this.xScale.Appearance = System.Windows.Forms.Appearance.Button;
            this.xScale.AutoSize = true;
            this.xScale.Location = new System.Drawing.Point(94, 226);
            this.xScale.Name = "xScale";
            this.xScale.Size = new System.Drawing.Size(24, 23);
            this.xScale.TabIndex = 33;
            this.xScale.Text = "X";
            this.xScale.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.xScale.UseVisualStyleBackColor = true;
            this.xScale.CheckedChanged += new System.EventHandler(this.xScale_CheckedChanged);
            this.xScale.BackColor = System.Drawing.Color.Transparent;
            // 
            // stepLabel
            // 
            this.stepLabel.AutoSize = true;
            this.stepLabel.Location = new System.Drawing.Point(170, 24);
            this.stepLabel.Name = "stepLabel";
            this.stepLabel.Size = new System.Drawing.Size(32, 13);
            this.stepLabel.TabIndex = 36;
            this.stepLabel.Text = "Step:";
            this.stepLabel.BackColor = System.Drawing.Color.Transparent;

            // 
            // UIAdvancedTriad
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(207, 361);
            this.Controls.Add(this.stepLabel);
            this.Controls.Add(this.zScale);
            this.Controls.Add(this.yScale);
            this.Controls.Add(this.xScale);
            this.Controls.Add(this.scaleLbl);
            this.Controls.Add(this.rotationLockCheck);
            this.Controls.Add(this.zRot);
            this.Controls.Add(this.yRot);
            this.Controls.Add(this.xRot);
            this.Controls.Add(this.rotLbl);
            this.Controls.Add(this.zLbl);
            this.Controls.Add(this.yLbl);
            this.Controls.Add(this.xLbl);
            this.Controls.Add(this.absRelCheck);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.natGizmoCheck);
            this.Controls.Add(this.pivotGroup);
            this.Controls.Add(this.rotationLockNB);
            this.Controls.Add(this.scale);
            this.Controls.Add(this.rotation);
            this.Controls.Add(this.xTrans);
            this.Controls.Add(this.zTrans);
            this.Controls.Add(this.yTrans);
            this.Controls.Add(this.stepControl);
            ((System.ComponentModel.ISupportInitialize)(this.xTrans)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.yTrans)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.zTrans)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotation)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.scale)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.stepControl)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotationLockNB)).EndInit();
            this.rotationLockNB.BringToFront();
            this.scale.BringToFront();
            this.rotation.BringToFront();
            this.xTrans.BringToFront();
            this.yTrans.BringToFront();
            this.zTrans.BringToFront();
            this.stepControl.BringToFront();
            this.Name = "UIAdvancedTriad";
            this.Text = "Text";
            this.pivotGroup.ResumeLayout(false);
            this.pivotGroup.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
