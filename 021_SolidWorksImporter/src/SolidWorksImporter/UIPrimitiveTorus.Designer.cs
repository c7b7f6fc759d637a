namespace SolidWorksImporter {
    partial class UIPrimitiveTorus {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if( disposing && components != null ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.minSegLabel = new System.Windows.Forms.Label();
            this.majSegLabel = new System.Windows.Forms.Label();
            this.minRadLabel = new System.Windows.Forms.Label();
            this.majRadLabel = new System.Windows.Forms.Label();
            this.minRadSegNB = new SolidWorksImporter.ParsedNumberBox();
            this.majRadSegNB = new SolidWorksImporter.ParsedNumberBox();
            this.minRadNB = new SolidWorksImporter.ParsedNumberBox();
            this.majRadNB = new SolidWorksImporter.ParsedNumberBox();
            this.midPlaneCheck = new System.Windows.Forms.CheckBox();
            this.rotationToggleCheck = new System.Windows.Forms.CheckBox();
            this.rotationOffsetNumberBox = new SolidWorksImporter.ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.minRadSegNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.majRadSegNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.minRadNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.majRadNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotationOffsetNumberBox)).BeginInit();
            this.SuspendLayout();
            // 
            // setFont
            // 
            this.Font                 = SwUtilities.GetDialogFont();

            // 
            // majRadSegNB
            // 
            this.majRadSegNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            // 
            // minRadSegNB
            // 
            this.minRadSegNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            // 
            // rotationOffsetNumberBox
            // 
            this.rotationOffsetNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            // 
            // minSegLabel
            // 
            this.minSegLabel.AutoSize = true;
            this.minSegLabel.Location = new System.Drawing.Point(4, 92);
            this.minSegLabel.Name = "minSegLabel";
            this.minSegLabel.Size = new System.Drawing.Size(119, 13);
            this.minSegLabel.TabIndex = 10;
            this.minSegLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimTorus_MinRadSegText;
            // 
            // majSegLabel
            // 
            this.majSegLabel.AutoSize = true;
            this.majSegLabel.Location = new System.Drawing.Point(4, 65);
            this.majSegLabel.Name = "majSegLabel";
            this.majSegLabel.Size = new System.Drawing.Size(119, 13);
            this.majSegLabel.TabIndex = 9;
            this.majSegLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimTorus_MajRadSegText;
            // 
            // minRadLabel
            // 
            this.minRadLabel.AutoSize = true;
            this.minRadLabel.Location = new System.Drawing.Point(4, 31);
            this.minRadLabel.Name = "minRadLabel";
            this.minRadLabel.Size = new System.Drawing.Size(69, 13);
            this.minRadLabel.TabIndex = 8;
            this.minRadLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimTorus_MinorRadText;
            // 
            // majRadLabel
            // 
            this.majRadLabel.AutoSize = true;
            this.majRadLabel.Location = new System.Drawing.Point(4, 5);
            this.majRadLabel.Name = "majRadLabel";
            this.majRadLabel.Size = new System.Drawing.Size(69, 13);
            this.majRadLabel.TabIndex = 7;
            this.majRadLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimTorus_MajorRadText;

            // 
            // minRadSegNB
            // 
            this.minRadSegNB.Location = new System.Drawing.Point(90, 90);
            this.minRadSegNB.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.minRadSegNB.Minimum = new decimal(new int[] {
            3,
            0,
            0,
            0});
            this.minRadSegNB.Name = "minRadSegNB";
            this.minRadSegNB.Size = new System.Drawing.Size(72, 20);
            this.minRadSegNB.TabIndex = 3;
            this.minRadSegNB.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.minRadSegNB.ValueChanged += new System.EventHandler(this.minRadSegNB_ValueChanged);
            // 
            // majRadSegNB
            // 
            this.majRadSegNB.Location = new System.Drawing.Point(90, 63);
            this.majRadSegNB.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.majRadSegNB.Minimum = new decimal(new int[] {
            3,
            0,
            0,
            0});
            this.majRadSegNB.Name = "majRadSegNB";
            this.majRadSegNB.Size = new System.Drawing.Size(72, 20);
            this.majRadSegNB.TabIndex = 2;
            this.majRadSegNB.Value = new decimal(new int[] {
            8,
            0,
            0,
            0});
            this.majRadSegNB.ValueChanged += new System.EventHandler(this.majRadSegNB_ValueChanged);
            // 
            // minRadNB
            // 
            this.minRadNB.DecimalPlaces = 3;
            this.minRadNB.Location = new System.Drawing.Point(55, 29);
            this.minRadNB.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.minRadNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            this.minRadNB.Name = "minRadNB";
            this.minRadNB.Size = new System.Drawing.Size(110, 20);
            this.minRadNB.TabIndex = 1;
            this.minRadNB.Value = new decimal(new int[] {
            25,
            0,
            0,
            131072});
            this.minRadNB.ValueChanged += new System.EventHandler(this.minRadNB_ValueChanged);
            // 
            // majRadNB
            // 
            this.majRadNB.DecimalPlaces = 3;
            this.majRadNB.Location = new System.Drawing.Point(55, 3);
            this.majRadNB.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.majRadNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            this.majRadNB.Name = "majRadNB";
            this.majRadNB.Size = new System.Drawing.Size(110, 20);
            this.majRadNB.TabIndex = 0;
            this.majRadNB.Value = new decimal(new int[] {
            5,
            0,
            0,
            65536});
            this.majRadNB.ValueChanged += new System.EventHandler(this.majRadNB_ValueChanged);
            // 
            // midPlaneCheck
            // 
            this.midPlaneCheck.Checked = true;
            this.midPlaneCheck.AutoSize = true;
            this.midPlaneCheck.Location = new System.Drawing.Point(7, 116);
            this.midPlaneCheck.Name = "midPlaneCheck";
            this.midPlaneCheck.Size = new System.Drawing.Size(72, 17);
            this.midPlaneCheck.TabIndex = 4;
            this.midPlaneCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimTorus_MidPlaneText;
            this.midPlaneCheck.UseVisualStyleBackColor = true;
            this.midPlaneCheck.CheckedChanged += new System.EventHandler(this.midPlaneCheck_CheckedChanged);
            // 
            // rotationToggleCheck
            // 
            this.rotationToggleCheck.AutoSize = true;
            this.rotationToggleCheck.Location = new System.Drawing.Point(7, 140);
            this.rotationToggleCheck.Name = "rotationToggleCheck";
            this.rotationToggleCheck.Size = new System.Drawing.Size(97, 17);
            this.rotationToggleCheck.TabIndex = 5;
            this.rotationToggleCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimTorus_RotOffsetText;
            this.rotationToggleCheck.UseVisualStyleBackColor = true;
            this.rotationToggleCheck.CheckedChanged += new System.EventHandler(this.rotationToggleCheck_CheckedChanged);
            // 
            // rotationOffsetNumberBox
            // 
            this.rotationOffsetNumberBox.Enabled = false;
            this.rotationOffsetNumberBox.Location = new System.Drawing.Point(55, 160);
            this.rotationOffsetNumberBox.Name = "rotationOffsetNumberBox";
            this.rotationOffsetNumberBox.Size = new System.Drawing.Size(110, 20);
            this.rotationOffsetNumberBox.TabIndex = 6;
            this.rotationOffsetNumberBox.Visible = false;
            this.rotationOffsetNumberBox.ValueChanged += new System.EventHandler(this.rotationOffsetNumberBox_ValueChanged);
            // 
            // UIPrimitiveTorus
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.rotationOffsetNumberBox);
            this.Controls.Add(this.rotationToggleCheck);
            this.Controls.Add(this.midPlaneCheck);
            this.Controls.Add(this.majRadNB);
            this.Controls.Add(this.minRadNB);
            this.Controls.Add(this.majRadSegNB);
            this.Controls.Add(this.minRadSegNB);
            this.Controls.Add(this.minSegLabel);
            this.Controls.Add(this.majSegLabel);
            this.Controls.Add(this.minRadLabel);
            this.Controls.Add(this.majRadLabel);
            this.Name = "UIPrimitiveTorus";
            this.Size = new System.Drawing.Size(200, 300);
            ((System.ComponentModel.ISupportInitialize)(this.minRadSegNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.majRadSegNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.minRadNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.majRadNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotationOffsetNumberBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label minSegLabel;
        private System.Windows.Forms.Label majSegLabel;
        private System.Windows.Forms.Label minRadLabel;
        private System.Windows.Forms.Label majRadLabel;
        private ParsedNumberBox minRadSegNB;
        private ParsedNumberBox majRadSegNB;
        private ParsedNumberBox minRadNB;
        private ParsedNumberBox majRadNB;
        private System.Windows.Forms.CheckBox midPlaneCheck;
        private System.Windows.Forms.CheckBox rotationToggleCheck;
        private ParsedNumberBox rotationOffsetNumberBox;
    }
}
