namespace SolidWorksImporter
{

    partial class UIPrimitiveCone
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
            tRadNB = new ParsedNumberBox();
            bRadNB = new ParsedNumberBox();
            heightNB = new ParsedNumberBox();
            sidesNB = new ParsedNumberBox();
            capNB = new ParsedNumberBox();
            sideSegNB = new ParsedNumberBox();
            tRadLabel = new System.Windows.Forms.Label();
            bRadLabel = new System.Windows.Forms.Label();
            heightLabel = new System.Windows.Forms.Label();
            sideLabel = new System.Windows.Forms.Label();
            capLabel = new System.Windows.Forms.Label();
            sideSegLabel = new System.Windows.Forms.Label();
            midPlaneCheck = new System.Windows.Forms.CheckBox();
            rotationToggleCheck = new System.Windows.Forms.CheckBox();
            rotationOffsetNumberBox = new ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)tRadNB).BeginInit();
            ((System.ComponentModel.ISupportInitialize)bRadNB).BeginInit();
            ((System.ComponentModel.ISupportInitialize)heightNB).BeginInit();
            ((System.ComponentModel.ISupportInitialize)sidesNB).BeginInit();
            ((System.ComponentModel.ISupportInitialize)capNB).BeginInit();
            ((System.ComponentModel.ISupportInitialize)sideSegNB).BeginInit();
            ((System.ComponentModel.ISupportInitialize)rotationOffsetNumberBox).BeginInit();
            SuspendLayout();
            // 
            // Inherit SW's dialog font
            // 
            Font = SwUtilities.GetDialogFont();
            // 
            // sidesNB
            // 
            sidesNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            // 
            // capNB
            // 
            capNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            // 
            // sideSegNB
            // 
            sideSegNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            // 
            // rotationOffsetNumberBox
            // 
            rotationOffsetNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            // 
            // tRadNB
            // 
            tRadNB.DecimalPlaces = 3;
            tRadNB.Location = new System.Drawing.Point(55, 3);
            tRadNB.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            tRadNB.Minimum = new decimal(new int[] { 1, 0, 0, 196608 });
            tRadNB.Name = "tRadNB";
            tRadNB.Size = new System.Drawing.Size(110, 20);
            tRadNB.TabIndex = 0;
            tRadNB.Value = new decimal(new int[] { 1, 0, 0, 65536 });
            tRadNB.ValueChanged += tRadNB_ValueChanged;
            // 
            // bRadNB
            // 
            bRadNB.DecimalPlaces = 3;
            bRadNB.Location = new System.Drawing.Point(55, 30);
            bRadNB.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            bRadNB.Minimum = new decimal(new int[] { 1, 0, 0, 196608 });
            bRadNB.Name = "bRadNB";
            bRadNB.Size = new System.Drawing.Size(110, 20);
            bRadNB.TabIndex = 1;
            bRadNB.Value = new decimal(new int[] { 5, 0, 0, 65536 });
            bRadNB.ValueChanged += bRadNB_ValueChanged;
            // 
            // heightNB
            // 
            heightNB.DecimalPlaces = 3;
            heightNB.Location = new System.Drawing.Point(55, 57);
            heightNB.Maximum = new decimal(new int[] { 1000000, 0, 0, 0 });
            heightNB.Minimum = new decimal(new int[] { 1, 0, 0, 196608 });
            heightNB.Name = "heightNB";
            heightNB.Size = new System.Drawing.Size(110, 20);
            heightNB.TabIndex = 2;
            heightNB.Value = new decimal(new int[] { 1, 0, 0, 0 });
            heightNB.ValueChanged += heightNB_ValueChanged;
            // 
            // sidesNB
            // 
            sidesNB.Location = new System.Drawing.Point(81, 84);
            sidesNB.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            sidesNB.Minimum = new decimal(new int[] { 3, 0, 0, 0 });
            sidesNB.Name = "sidesNB";
            sidesNB.Size = new System.Drawing.Size(83, 20);
            sidesNB.TabIndex = 3;
            sidesNB.Value = new decimal(new int[] { 4, 0, 0, 0 });
            sidesNB.ValueChanged += sidesNB_ValueChanged;
            // 
            // capNB
            // 
            capNB.Location = new System.Drawing.Point(81, 111);
            capNB.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            capNB.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            capNB.Name = "capNB";
            capNB.Size = new System.Drawing.Size(83, 20);
            capNB.TabIndex = 4;
            capNB.Value = new decimal(new int[] { 1, 0, 0, 0 });
            capNB.ValueChanged += capNB_ValueChanged;
            // 
            // sideSegNB
            // 
            sideSegNB.Location = new System.Drawing.Point(81, 138);
            sideSegNB.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            sideSegNB.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            sideSegNB.Name = "sideSegNB";
            sideSegNB.Size = new System.Drawing.Size(83, 20);
            sideSegNB.TabIndex = 5;
            sideSegNB.Value = new decimal(new int[] { 1, 0, 0, 0 });
            sideSegNB.ValueChanged += sideSegNB_ValueChanged;
            // 
            // tRadLabel
            // 
            tRadLabel.AutoSize = true;
            tRadLabel.Location = new System.Drawing.Point(4, 5);
            tRadLabel.Name = "tRadLabel";
            tRadLabel.Size = new System.Drawing.Size(50, 13);
            tRadLabel.TabIndex = 9;
            tRadLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_TopRadiusText;
            // 
            // bRadLabel
            // 
            bRadLabel.AutoSize = true;
            bRadLabel.Location = new System.Drawing.Point(4, 32);
            bRadLabel.Name = "bRadLabel";
            bRadLabel.Size = new System.Drawing.Size(50, 13);
            bRadLabel.TabIndex = 10;
            bRadLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_BottomRadiusText;
            // 
            // heightLabel
            // 
            heightLabel.AutoSize = true;
            heightLabel.Location = new System.Drawing.Point(4, 59);
            heightLabel.Name = "heightLabel";
            heightLabel.Size = new System.Drawing.Size(38, 13);
            heightLabel.TabIndex = 11;
            heightLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_HeightText;
            // 
            // sideLabel
            // 
            sideLabel.AutoSize = true;
            sideLabel.Location = new System.Drawing.Point(4, 86);
            sideLabel.Name = "sideLabel";
            sideLabel.Size = new System.Drawing.Size(33, 13);
            sideLabel.TabIndex = 12;
            sideLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_SidesText;
            // 
            // capLabel
            // 
            capLabel.AutoSize = true;
            capLabel.Location = new System.Drawing.Point(4, 113);
            capLabel.Name = "capLabel";
            capLabel.Size = new System.Drawing.Size(76, 13);
            capLabel.TabIndex = 13;
            capLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_CapSegmentsText;
            // 
            // sideSegLabel
            // 
            sideSegLabel.AutoSize = true;
            sideSegLabel.Location = new System.Drawing.Point(4, 140);
            sideSegLabel.Name = "sideSegLabel";
            sideSegLabel.Size = new System.Drawing.Size(78, 13);
            sideSegLabel.TabIndex = 14;
            sideSegLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_SideSegmentsText;
            // 
            // midPlaneCheck
            // 
            midPlaneCheck.AutoSize = true;
            midPlaneCheck.Location = new System.Drawing.Point(7, 168);
            midPlaneCheck.Name = "midPlaneCheck";
            midPlaneCheck.Size = new System.Drawing.Size(72, 17);
            midPlaneCheck.TabIndex = 6;
            midPlaneCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_MidPlaneText;
            midPlaneCheck.UseVisualStyleBackColor = true;
            midPlaneCheck.CheckedChanged += midPlaneCheck_CheckedChanged;
            // 
            // rotationToggleCheck
            // 
            rotationToggleCheck.AutoSize = true;
            rotationToggleCheck.Location = new System.Drawing.Point(7, 191);
            rotationToggleCheck.Name = "rotationToggleCheck";
            rotationToggleCheck.Size = new System.Drawing.Size(97, 17);
            rotationToggleCheck.TabIndex = 7;
            rotationToggleCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_RotOffsetText;
            rotationToggleCheck.UseVisualStyleBackColor = true;
            rotationToggleCheck.CheckedChanged += rotationToggleCheck_CheckedChanged;
            // 
            // rotationOffsetNumberBox
            // 
            rotationOffsetNumberBox.Enabled = false;
            rotationOffsetNumberBox.Location = new System.Drawing.Point(55, 213);
            rotationOffsetNumberBox.Name = "numericUpDown1";
            rotationOffsetNumberBox.Size = new System.Drawing.Size(110, 20);
            rotationOffsetNumberBox.TabIndex = 8;
            rotationOffsetNumberBox.Visible = false;
            rotationOffsetNumberBox.ValueChanged += rotationOffsetNumberBox_ValueChanged;
            // 
            // UIPrimitiveCone
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Controls.Add(rotationOffsetNumberBox);
            Controls.Add(rotationToggleCheck);
            Controls.Add(midPlaneCheck);
            Controls.Add(tRadNB);
            Controls.Add(bRadNB);
            Controls.Add(heightNB);
            Controls.Add(sidesNB);
            Controls.Add(capNB);
            Controls.Add(sideSegNB);
            Controls.Add(sideSegLabel);
            Controls.Add(capLabel);
            Controls.Add(sideLabel);
            Controls.Add(heightLabel);
            Controls.Add(bRadLabel);
            Controls.Add(tRadLabel);
            Name = "UIPrimitiveCone";
            Size = new System.Drawing.Size(200, 300);
            ((System.ComponentModel.ISupportInitialize)tRadNB).EndInit();
            ((System.ComponentModel.ISupportInitialize)bRadNB).EndInit();
            ((System.ComponentModel.ISupportInitialize)heightNB).EndInit();
            ((System.ComponentModel.ISupportInitialize)sidesNB).EndInit();
            ((System.ComponentModel.ISupportInitialize)capNB).EndInit();
            ((System.ComponentModel.ISupportInitialize)sideSegNB).EndInit();
            ((System.ComponentModel.ISupportInitialize)rotationOffsetNumberBox).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private ParsedNumberBox tRadNB;
        private ParsedNumberBox bRadNB;
        private ParsedNumberBox heightNB;
        private ParsedNumberBox sidesNB;
        private ParsedNumberBox capNB;
        private ParsedNumberBox sideSegNB;
        private System.Windows.Forms.Label tRadLabel;
        private System.Windows.Forms.Label bRadLabel;
        private System.Windows.Forms.Label heightLabel;
        private System.Windows.Forms.Label sideLabel;
        private System.Windows.Forms.Label capLabel;
        private System.Windows.Forms.Label sideSegLabel;
        private System.Windows.Forms.CheckBox midPlaneCheck;
        private System.Windows.Forms.CheckBox rotationToggleCheck;
        private ParsedNumberBox rotationOffsetNumberBox;
    }
}
