namespace SolidWorksImporter
{
    partial class UIRetopoGroup
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.CheckBox showMeshInOnConversionCheckBox;
        private System.Windows.Forms.CheckBox hideMeshCheckBox;
        private System.Windows.Forms.CheckBox enableZBuffCheckBox;
        private System.Windows.Forms.CheckBox constrainToMeshCheckBox;
        public System.Windows.Forms.RadioButton closestSnapRadio;
        public System.Windows.Forms.RadioButton normalSnapRadio;
        private System.Windows.Forms.CheckBox selectConstrainedCheck;
        private System.Windows.Forms.Label meshPushBackLabel;
        private ParsedNumberBox meshPushBackNumberBox;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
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
            this.showMeshInOnConversionCheckBox = new System.Windows.Forms.CheckBox();
            this.hideMeshCheckBox = new System.Windows.Forms.CheckBox();
            this.enableZBuffCheckBox = new System.Windows.Forms.CheckBox();
            this.constrainToMeshCheckBox = new System.Windows.Forms.CheckBox();
            this.closestSnapRadio = new System.Windows.Forms.RadioButton();
            this.normalSnapRadio = new System.Windows.Forms.RadioButton();
            this.selectConstrainedCheck = new System.Windows.Forms.CheckBox();
            this.meshPushBackLabel = new System.Windows.Forms.Label();
            this.meshPushBackNumberBox = new SolidWorksImporter.ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.meshPushBackNumberBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Set the default font for this control.
            // 
            this.Font = SolidWorksImporter.SwUtilities.GetDialogFont();
            // 
            // scaleNumberBox
            // 
            this.meshPushBackNumberBox.TypeOfUnits = SolidWorksImporter.UnitsTextBox.UnitType.Unitless;
            // 
            // hideMeshCheckBox
            // 
            this.hideMeshCheckBox.AutoSize = true;
            this.hideMeshCheckBox.Location = new System.Drawing.Point(3, 3);
            this.hideMeshCheckBox.Name = "hideMeshCheckBox";
            this.hideMeshCheckBox.Size = new System.Drawing.Size(124, 17);
            this.hideMeshCheckBox.TabIndex = 19;
            this.hideMeshCheckBox.Text = "Hide Reference Mesh";
            this.hideMeshCheckBox.UseVisualStyleBackColor = true;
            this.hideMeshCheckBox.CheckedChanged += new System.EventHandler(this.hideMeshCheckBox_CheckedChanged);
            // 
            // enableZBuffCheckBox
            // 
            this.enableZBuffCheckBox.AutoSize = true;
            this.enableZBuffCheckBox.Checked = true;
            this.enableZBuffCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.enableZBuffCheckBox.Location = new System.Drawing.Point(3, 22);
            this.enableZBuffCheckBox.Name = "enableZBuffCheckBox";
            this.enableZBuffCheckBox.Size = new System.Drawing.Size(111, 17);
            this.enableZBuffCheckBox.TabIndex = 20;
            this.enableZBuffCheckBox.Text = "Enable Z Buffering";
            this.enableZBuffCheckBox.UseVisualStyleBackColor = true;
            this.enableZBuffCheckBox.CheckedChanged += new System.EventHandler(this.enableZBuffCheckBox_CheckedChanged);
            // 
            // constrainToMeshCheckBox
            // 
            this.constrainToMeshCheckBox.AutoSize = true;
            this.constrainToMeshCheckBox.Checked = true;
            this.constrainToMeshCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.constrainToMeshCheckBox.Location = new System.Drawing.Point(3, 41);
            this.constrainToMeshCheckBox.Name = "constrainToMeshCheckBox";
            this.constrainToMeshCheckBox.Size = new System.Drawing.Size(122, 17);
            this.constrainToMeshCheckBox.TabIndex = 21;
            this.constrainToMeshCheckBox.Text = "Constrained to Mesh";
            this.constrainToMeshCheckBox.UseVisualStyleBackColor = true;
            this.constrainToMeshCheckBox.CheckedChanged += new System.EventHandler(this.constrainToMeshCheckBox_CheckedChanged);
            // 
            // closestSnapRadio
            // 
            this.closestSnapRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.closestSnapRadio.BackgroundImage = global::SolidWorksImporter.Properties.Resources.snap_closest_pt_32;
            this.closestSnapRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.closestSnapRadio.Location = new System.Drawing.Point(3, 86);
            this.closestSnapRadio.Name = "closestSnapRadio";
            this.closestSnapRadio.Size = new System.Drawing.Size(35, 35);
            this.closestSnapRadio.TabIndex = 22;
            this.closestSnapRadio.TabStop = true;
            this.closestSnapRadio.UseVisualStyleBackColor = true;
            this.closestSnapRadio.CheckedChanged += new System.EventHandler(this.closestSnapRadio_CheckedChanged_1);
            // 
            // normalSnapRadio
            // 
            this.normalSnapRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.normalSnapRadio.BackgroundImage = global::SolidWorksImporter.Properties.Resources.snap_normal_32;
            this.normalSnapRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.normalSnapRadio.Location = new System.Drawing.Point(44, 86);
            this.normalSnapRadio.Name = "normalSnapRadio";
            this.normalSnapRadio.Size = new System.Drawing.Size(35, 35);
            this.normalSnapRadio.TabIndex = 23;
            this.normalSnapRadio.TabStop = true;
            this.normalSnapRadio.UseVisualStyleBackColor = true;
            this.normalSnapRadio.CheckedChanged += new System.EventHandler(this.normalSnapRadio_CheckedChanged_1);
            // 
            // selectConstrainedCheck
            // 
            this.selectConstrainedCheck.AutoSize = true;
            this.selectConstrainedCheck.Location = new System.Drawing.Point(3, 60);
            this.selectConstrainedCheck.Name = "selectConstrainedCheck";
            this.selectConstrainedCheck.Size = new System.Drawing.Size(115, 17);
            this.selectConstrainedCheck.TabIndex = 24;
            this.selectConstrainedCheck.Text = "Select Constrained";
            this.selectConstrainedCheck.UseVisualStyleBackColor = true;
            this.selectConstrainedCheck.CheckedChanged += new System.EventHandler(this.selectConstrainedCheck_CheckedChanged);
            // 
            // hideMeshCheckBox
            // 
            this.showMeshInOnConversionCheckBox.AutoSize = true;
            this.showMeshInOnConversionCheckBox.Location = new System.Drawing.Point(3, 126);
            this.showMeshInOnConversionCheckBox.Name = "hideMeshCheckBox";
            this.showMeshInOnConversionCheckBox.Size = new System.Drawing.Size(124, 17);
            this.showMeshInOnConversionCheckBox.TabIndex = 19;
            this.showMeshInOnConversionCheckBox.Text = "Show Ref. Mesh On Conversion";
            this.showMeshInOnConversionCheckBox.UseVisualStyleBackColor = true;
            this.showMeshInOnConversionCheckBox.CheckedChanged += new System.EventHandler(this.showMeshOnConversionCheckBox_CheckedChanged);
            // 
            // scaleLabel
            // 
            this.meshPushBackLabel.Text = "Mesh Push Back:";
            this.meshPushBackLabel.Location = new System.Drawing.Point(2, 150);
            this.meshPushBackLabel.Name = "scaleLabel";
            this.meshPushBackLabel.Size = new System.Drawing.Size(90, 24);
            this.meshPushBackLabel.TabIndex = 8;
            // 
            // scaleNumberBox
            // 
            this.meshPushBackNumberBox.BackColor = System.Drawing.Color.White;
            this.meshPushBackNumberBox.Location = new System.Drawing.Point(90, 150);
            this.meshPushBackNumberBox.Name = "scaleNumberBox";
            this.meshPushBackNumberBox.Size = new System.Drawing.Size(75, 20);
            this.meshPushBackNumberBox.TabIndex = 3;
            this.meshPushBackNumberBox.ValueChanged += new System.EventHandler(this.scaleNumberBox_ValueChanged);
            // 
            // UIRetopoGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.selectConstrainedCheck);
            this.Controls.Add(this.normalSnapRadio);
            this.Controls.Add(this.closestSnapRadio);
            this.Controls.Add(this.constrainToMeshCheckBox);
            this.Controls.Add(this.enableZBuffCheckBox);
            this.Controls.Add(this.hideMeshCheckBox);
            this.Controls.Add(this.showMeshInOnConversionCheckBox);
            this.Controls.Add(this.meshPushBackNumberBox);
            this.Controls.Add(this.meshPushBackLabel);
            ((System.ComponentModel.ISupportInitialize)(this.meshPushBackNumberBox)).EndInit();
            this.Name = "UIRetopoGroup";
            this.Size = new System.Drawing.Size(150, 198);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
