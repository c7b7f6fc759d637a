using System;
using System.Windows.Forms;

namespace SolidWorksImporter
{
    partial class UIPrimitiveCube
    {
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.xLengthNB = new ParsedNumberBox();
            this.yLengthNB = new ParsedNumberBox();
            this.zLengthNB = new ParsedNumberBox();
            this.xSegmentsNB = new ParsedNumberBox();
            this.ySegmentsNB = new ParsedNumberBox();
            this.zSegmentsNB = new ParsedNumberBox();
            this.xLengthLabel = new System.Windows.Forms.Label();
            this.yLengthLabel = new System.Windows.Forms.Label();
            this.zLengthLabel = new System.Windows.Forms.Label();
            this.xSegmentsLabel = new System.Windows.Forms.Label();
            this.zSegmentsLabel = new System.Windows.Forms.Label();
            this.ySegmentsLabel = new System.Windows.Forms.Label();
            this.midPlaneCheck = new System.Windows.Forms.CheckBox();
            this.rotationToggleCheck = new System.Windows.Forms.CheckBox();
            this.rotationOffsetNumberBox = new ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.xLengthNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.yLengthNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.zLengthNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xSegmentsNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ySegmentsNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.zSegmentsNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotationOffsetNumberBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Dialog Hack
            // 
            this.Font = SolidWorksImporter.SwUtilities.GetDialogFont();
            // 
            // xLengthNB
            // 
            this.xLengthNB.DecimalPlaces = 3;
            this.xLengthNB.Location = new System.Drawing.Point(45, 2);
            this.xLengthNB.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.xLengthNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            this.xLengthNB.Name = "xLengthNB";
            this.xLengthNB.Size = new System.Drawing.Size(120, 20);
            this.xLengthNB.TabIndex = 0;
            this.xLengthNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.xLengthNB.ValueChanged += new System.EventHandler(this.xLengthNB_ValueChanged);
            // 
            // yLengthNB
            // 
            this.yLengthNB.DecimalPlaces = 3;
            this.yLengthNB.Location = new System.Drawing.Point(45, 28);
            this.yLengthNB.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.yLengthNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            this.yLengthNB.Name = "yLengthNB";
            this.yLengthNB.Size = new System.Drawing.Size(120, 20);
            this.yLengthNB.TabIndex = 1;
            this.yLengthNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.yLengthNB.ValueChanged += new System.EventHandler(this.yLengthNB_ValueChanged);
            // 
            // zLengthNB
            // 
            this.zLengthNB.DecimalPlaces = 3;
            this.zLengthNB.Location = new System.Drawing.Point(45, 54);
            this.zLengthNB.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.zLengthNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            this.zLengthNB.Name = "zLengthNB";
            this.zLengthNB.Size = new System.Drawing.Size(120, 20);
            this.zLengthNB.TabIndex = 2;
            this.zLengthNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.zLengthNB.ValueChanged += new System.EventHandler(this.zLengthNB_ValueChanged);
            // 
            // xSegmentsNB
            // 
            this.xSegmentsNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            this.ySegmentsNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            this.zSegmentsNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;

            this.xSegmentsNB.Location = new System.Drawing.Point(75, 83);
            this.xSegmentsNB.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.xSegmentsNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.xSegmentsNB.Name = "xSegmentsNB";
            this.xSegmentsNB.Size = new System.Drawing.Size(90, 20);
            this.xSegmentsNB.TabIndex = 3;
            this.xSegmentsNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.xSegmentsNB.ValueChanged += new System.EventHandler(this.xSegmentsNB_ValueChanged);
            // 
            // ySegmentsNB
            // 
            this.ySegmentsNB.Location = new System.Drawing.Point(75, 109);
            this.ySegmentsNB.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.ySegmentsNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ySegmentsNB.Name = "ySegmentsNB";
            this.ySegmentsNB.Size = new System.Drawing.Size(90, 20);
            this.ySegmentsNB.TabIndex = 4;
            this.ySegmentsNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ySegmentsNB.ValueChanged += new System.EventHandler(this.ySegmentsNB_ValueChanged);
            // 
            // zSegmentsNB
            // 
            this.zSegmentsNB.Location = new System.Drawing.Point(75, 135);
            this.zSegmentsNB.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.zSegmentsNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.zSegmentsNB.Name = "zSegmentsNB";
            this.zSegmentsNB.Size = new System.Drawing.Size(90, 20);
            this.zSegmentsNB.TabIndex = 5;
            this.zSegmentsNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.zSegmentsNB.ValueChanged += new System.EventHandler(this.zSegmentsNB_ValueChanged);
            // 
            // xLengthLabel
            // 
            this.xLengthLabel.AutoSize = true;
            this.xLengthLabel.Location = new System.Drawing.Point(4, 4);
            this.xLengthLabel.Name = "xLengthLabel";
            this.xLengthLabel.Size = new System.Drawing.Size(50, 13);
            this.xLengthLabel.TabIndex = 9;
            this.xLengthLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCube_XLengthText;
            // 
            // yLengthLabel
            // 
            this.yLengthLabel.AutoSize = true;
            this.yLengthLabel.Location = new System.Drawing.Point(4, 30);
            this.yLengthLabel.Name = "yLengthLabel";
            this.yLengthLabel.Size = new System.Drawing.Size(50, 13);
            this.yLengthLabel.TabIndex = 10;
            this.yLengthLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCube_YLengthText;
            // 
            // zLengthLabel
            // 
            this.zLengthLabel.AutoSize = true;
            this.zLengthLabel.Location = new System.Drawing.Point(4, 56);
            this.zLengthLabel.Name = "zLengthLabel";
            this.zLengthLabel.Size = new System.Drawing.Size(50, 13);
            this.zLengthLabel.TabIndex = 11;
            this.zLengthLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCube_ZLengthText;
            // 
            // xSegmentsLabel
            // 
            this.xSegmentsLabel.AutoSize = true;
            this.xSegmentsLabel.Location = new System.Drawing.Point(4, 85);
            this.xSegmentsLabel.Name = "xSegmentsLabel";
            this.xSegmentsLabel.Size = new System.Drawing.Size(64, 13);
            this.xSegmentsLabel.TabIndex = 12;
            this.xSegmentsLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCube_XSegmentsText;
            // 
            // zSegmentsLabel
            // 
            this.zSegmentsLabel.AutoSize = true;
            this.zSegmentsLabel.Location = new System.Drawing.Point(4, 137);
            this.zSegmentsLabel.Name = "zSegmentsLabel";
            this.zSegmentsLabel.Size = new System.Drawing.Size(64, 13);
            this.zSegmentsLabel.TabIndex = 14;
            this.zSegmentsLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCube_ZSegmentsText;
            // 
            // ySegmentsLabel
            // 
            this.ySegmentsLabel.AutoSize = true;
            this.ySegmentsLabel.Location = new System.Drawing.Point(4, 111);
            this.ySegmentsLabel.Name = "ySegmentsLabel";
            this.ySegmentsLabel.Size = new System.Drawing.Size(64, 13);
            this.ySegmentsLabel.TabIndex = 13;
            this.ySegmentsLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCube_YSegmentsText;
            // 
            // midPlaneCheck
            // 
            this.midPlaneCheck.AutoSize = true;
            this.midPlaneCheck.Location = new System.Drawing.Point(7, 165);
            this.midPlaneCheck.Name = "midPlaneCheck";
            this.midPlaneCheck.Size = new System.Drawing.Size(72, 17);
            this.midPlaneCheck.TabIndex = 6;
            this.midPlaneCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCube_MidPlaneText;
            this.midPlaneCheck.UseVisualStyleBackColor = true;
            this.midPlaneCheck.CheckedChanged += new System.EventHandler(this.midPlaneCheck_CheckedChanged);
            // 
            // rotationToggleCheck
            // 
            this.rotationToggleCheck.AutoSize = true;
            this.rotationToggleCheck.Location = new System.Drawing.Point(7, 187);
            this.rotationToggleCheck.Name = "rotationToggleCheck";
            this.rotationToggleCheck.Size = new System.Drawing.Size(97, 17);
            this.rotationToggleCheck.TabIndex = 7;
            this.rotationToggleCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCube_RotOffsetText;
            this.rotationToggleCheck.UseVisualStyleBackColor = true;
            this.rotationToggleCheck.CheckedChanged += new System.EventHandler(this.rotationToggleCheck_CheckedChanged);
            // 
            // rotationOffsetNumberBox
            // 
            this.rotationOffsetNumberBox.Enabled = false;
            this.rotationOffsetNumberBox.Location = new System.Drawing.Point(45, 209);
            this.rotationOffsetNumberBox.Name = "rotationOffsetNumberBox";
            this.rotationOffsetNumberBox.Size = new System.Drawing.Size(120, 20);
            this.rotationOffsetNumberBox.TabIndex = 8;
            this.rotationOffsetNumberBox.Visible = false;
            this.rotationOffsetNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            this.rotationOffsetNumberBox.ValueChanged += new System.EventHandler(this.rotationOffsetNumberBox_ValueChanged);
            // 
            // UIPrimitiveCube
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.rotationOffsetNumberBox);
            this.Controls.Add(this.rotationToggleCheck);
            this.Controls.Add(this.midPlaneCheck);
            this.Controls.Add(this.xLengthNB);
            this.Controls.Add(this.yLengthNB);
            this.Controls.Add(this.zLengthNB);
            this.Controls.Add(this.xSegmentsNB);
            this.Controls.Add(this.ySegmentsNB);
            this.Controls.Add(this.zSegmentsNB);
            this.Controls.Add(this.xLengthLabel);
            this.Controls.Add(this.yLengthLabel);
            this.Controls.Add(this.zLengthLabel);
            this.Controls.Add(this.xSegmentsLabel);
            this.Controls.Add(this.ySegmentsLabel);
            this.Controls.Add(this.zSegmentsLabel);
            this.Name = "UIPrimitiveCube";
            this.Size = new System.Drawing.Size(200, 300);
            ((System.ComponentModel.ISupportInitialize)(this.xLengthNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.yLengthNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.zLengthNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xSegmentsNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ySegmentsNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.zSegmentsNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotationOffsetNumberBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private ParsedNumberBox xLengthNB;
        private ParsedNumberBox yLengthNB;
        private ParsedNumberBox zLengthNB;
        private ParsedNumberBox xSegmentsNB;
        private ParsedNumberBox ySegmentsNB;
        private ParsedNumberBox zSegmentsNB;
        private Label xLengthLabel;
        private Label yLengthLabel;
        private Label zLengthLabel;
        private Label xSegmentsLabel;
        private Label zSegmentsLabel;
        private Label ySegmentsLabel;
        private System.Windows.Forms.CheckBox midPlaneCheck;
        private System.Windows.Forms.CheckBox rotationToggleCheck;
        private ParsedNumberBox rotationOffsetNumberBox;
    }
}
