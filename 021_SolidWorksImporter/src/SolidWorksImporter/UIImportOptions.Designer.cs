namespace SolidWorksImporter
{
    partial class UIImportOptions
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.screenSizeLabel = new System.Windows.Forms.Label();
            this.xLengthScreenSizeLabel = new System.Windows.Forms.Label();
            this.xLengthLabel = new System.Windows.Forms.Label();
            this.importSizeLabel = new System.Windows.Forms.Label();
            this.xLengthModelSizeLabel = new System.Windows.Forms.Label();
            this.yLengthLabel = new System.Windows.Forms.Label();
            this.zLengthLabel = new System.Windows.Forms.Label();
            this.zLengthModelSizeLabel = new System.Windows.Forms.Label();
            this.zLengthScreenSizeLabel = new System.Windows.Forms.Label();
            this.yLengthModelSizeLabel = new System.Windows.Forms.Label();
            this.yLengthScreenSizeLabel = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.importOpbionGroupBox = new System.Windows.Forms.GroupBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.documentUnitsLabel = new System.Windows.Forms.Label();
            this.swUnitsLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.importOpbionGroupBox.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            // 
            // screenSizeLabel
            // 
            this.screenSizeLabel.AutoSize = true;
            this.screenSizeLabel.Location = new System.Drawing.Point(46, 20);
            this.screenSizeLabel.Name = "screenSizeLabel";
            this.screenSizeLabel.Size = new System.Drawing.Size(81, 13);
            this.screenSizeLabel.TabIndex = 0;
            this.screenSizeLabel.Text = "SOLIDWORKS Size";
            // 
            // xLengthScreenSizeLabel
            // 
            this.xLengthScreenSizeLabel.AutoSize = true;
            this.xLengthScreenSizeLabel.Location = new System.Drawing.Point(70, 43);
            this.xLengthScreenSizeLabel.Name = "xLengthScreenSizeLabel";
            this.xLengthScreenSizeLabel.Size = new System.Drawing.Size(14, 13);
            this.xLengthScreenSizeLabel.TabIndex = 1;
            this.xLengthScreenSizeLabel.Text = "X";
            // 
            // xLengthLabel
            // 
            this.xLengthLabel.AutoSize = true;
            this.xLengthLabel.Location = new System.Drawing.Point(6, 43);
            this.xLengthLabel.Name = "xLengthLabel";
            this.xLengthLabel.Size = new System.Drawing.Size(50, 13);
            this.xLengthLabel.TabIndex = 2;
            this.xLengthLabel.Text = "X Length";
            // 
            // importSizeLabel
            // 
            this.importSizeLabel.AutoSize = true;
            this.importSizeLabel.Location = new System.Drawing.Point(51, 20);
            this.importSizeLabel.Name = "importSizeLabel";
            this.importSizeLabel.Size = new System.Drawing.Size(59, 13);
            this.importSizeLabel.TabIndex = 3;
            this.importSizeLabel.Text = "Import Size";
            // 
            // xLengthModelSizeLabel
            // 
            this.xLengthModelSizeLabel.AutoSize = true;
            this.xLengthModelSizeLabel.Location = new System.Drawing.Point(62, 43);
            this.xLengthModelSizeLabel.Name = "xLengthModelSizeLabel";
            this.xLengthModelSizeLabel.Size = new System.Drawing.Size(14, 13);
            this.xLengthModelSizeLabel.TabIndex = 4;
            this.xLengthModelSizeLabel.Text = "X";
            // 
            // yLengthLabel
            // 
            this.yLengthLabel.AutoSize = true;
            this.yLengthLabel.Location = new System.Drawing.Point(6, 66);
            this.yLengthLabel.Name = "yLengthLabel";
            this.yLengthLabel.Size = new System.Drawing.Size(50, 13);
            this.yLengthLabel.TabIndex = 5;
            this.yLengthLabel.Text = "Y Length";
            // 
            // zLengthLabel
            // 
            this.zLengthLabel.AutoSize = true;
            this.zLengthLabel.Location = new System.Drawing.Point(6, 89);
            this.zLengthLabel.Name = "zLengthLabel";
            this.zLengthLabel.Size = new System.Drawing.Size(50, 13);
            this.zLengthLabel.TabIndex = 6;
            this.zLengthLabel.Text = "Z Length";
            // 
            // zLengthModelSizeLabel
            // 
            this.zLengthModelSizeLabel.AutoSize = true;
            this.zLengthModelSizeLabel.Location = new System.Drawing.Point(62, 89);
            this.zLengthModelSizeLabel.Name = "zLengthModelSizeLabel";
            this.zLengthModelSizeLabel.Size = new System.Drawing.Size(14, 13);
            this.zLengthModelSizeLabel.TabIndex = 7;
            this.zLengthModelSizeLabel.Text = "Z";
            // 
            // zLengthScreenSizeLabel
            // 
            this.zLengthScreenSizeLabel.AutoSize = true;
            this.zLengthScreenSizeLabel.Location = new System.Drawing.Point(70, 89);
            this.zLengthScreenSizeLabel.Name = "zLengthScreenSizeLabel";
            this.zLengthScreenSizeLabel.Size = new System.Drawing.Size(14, 13);
            this.zLengthScreenSizeLabel.TabIndex = 8;
            this.zLengthScreenSizeLabel.Text = "Z";
            // 
            // yLengthModelSizeLabel
            // 
            this.yLengthModelSizeLabel.AutoSize = true;
            this.yLengthModelSizeLabel.Location = new System.Drawing.Point(62, 66);
            this.yLengthModelSizeLabel.Name = "yLengthModelSizeLabel";
            this.yLengthModelSizeLabel.Size = new System.Drawing.Size(14, 13);
            this.yLengthModelSizeLabel.TabIndex = 9;
            this.yLengthModelSizeLabel.Text = "Y";
            // 
            // yLengthScreenSizeLabel
            // 
            this.yLengthScreenSizeLabel.AutoSize = true;
            this.yLengthScreenSizeLabel.Location = new System.Drawing.Point(70, 66);
            this.yLengthScreenSizeLabel.Name = "yLengthScreenSizeLabel";
            this.yLengthScreenSizeLabel.Size = new System.Drawing.Size(14, 13);
            this.yLengthScreenSizeLabel.TabIndex = 10;
            this.yLengthScreenSizeLabel.Text = "Y";
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "Millimeters",
            "Centimeters",
            "Meters",
            "Inches",
            "Feet",
            "Feet Inches",
            "Angstroms",
            "Nanometers",
            "Microns",
            "Mils",
            "UIN"});
            this.comboBox1.Location = new System.Drawing.Point(9, 114);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(107, 21);
            this.comboBox1.TabIndex = 11;
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(38, 156);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 12;
            this.okButton.Text = "Ok";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(176, 156);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 13;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // importOpbionGroupBox
            // 
            this.importOpbionGroupBox.Controls.Add(this.xLengthLabel);
            this.importOpbionGroupBox.Controls.Add(this.comboBox1);
            this.importOpbionGroupBox.Controls.Add(this.yLengthLabel);
            this.importOpbionGroupBox.Controls.Add(this.zLengthLabel);
            this.importOpbionGroupBox.Controls.Add(this.importSizeLabel);
            this.importOpbionGroupBox.Controls.Add(this.xLengthModelSizeLabel);
            this.importOpbionGroupBox.Controls.Add(this.zLengthModelSizeLabel);
            this.importOpbionGroupBox.Controls.Add(this.yLengthModelSizeLabel);
            this.importOpbionGroupBox.Location = new System.Drawing.Point(3, 3);
            this.importOpbionGroupBox.Name = "importOpbionGroupBox";
            this.importOpbionGroupBox.Size = new System.Drawing.Size(134, 144);
            this.importOpbionGroupBox.TabIndex = 0;
            this.importOpbionGroupBox.TabStop = false;
            this.importOpbionGroupBox.Text = "Import Options";
            this.importOpbionGroupBox.SizeChanged += new System.EventHandler(this.importOpbionGroupBox_SizeChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.documentUnitsLabel);
            this.groupBox1.Controls.Add(this.swUnitsLabel);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.yLengthScreenSizeLabel);
            this.groupBox1.Controls.Add(this.screenSizeLabel);
            this.groupBox1.Controls.Add(this.zLengthScreenSizeLabel);
            this.groupBox1.Controls.Add(this.xLengthScreenSizeLabel);
            this.groupBox1.Location = new System.Drawing.Point(143, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(134, 144);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            // 
            // documentUnitsLabel
            // 
            this.documentUnitsLabel.AutoSize = true;
            this.documentUnitsLabel.Location = new System.Drawing.Point(3, 117);
            this.documentUnitsLabel.Name = "documentUnitsLabel";
            this.documentUnitsLabel.Size = new System.Drawing.Size(86, 13);
            this.documentUnitsLabel.TabIndex = 16;
            this.documentUnitsLabel.Text = "Document Units:";
            // 
            // swUnitsLabel
            // 
            this.swUnitsLabel.AutoSize = true;
            this.swUnitsLabel.Location = new System.Drawing.Point(93, 117);
            this.swUnitsLabel.Name = "swUnitsLabel";
            this.swUnitsLabel.Size = new System.Drawing.Size(44, 13);
            this.swUnitsLabel.TabIndex = 15;
            this.swUnitsLabel.Text = "swUnits";
            this.swUnitsLabel.Click += new System.EventHandler(this.swUnitsLabel_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 43);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(50, 13);
            this.label1.TabIndex = 12;
            this.label1.Text = "X Length";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 66);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(50, 13);
            this.label2.TabIndex = 13;
            this.label2.Text = "Y Length";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 89);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(50, 13);
            this.label3.TabIndex = 14;
            this.label3.Text = "Z Length";
            // 
            // UIImportOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(281, 188);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.importOpbionGroupBox);
            this.Name = "UIImportOptions";
            this.Text = "quadaTro Units";
            this.Load += new System.EventHandler(this.UIImportOptions_Load);
            this.importOpbionGroupBox.ResumeLayout(false);
            this.importOpbionGroupBox.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label screenSizeLabel;
        private System.Windows.Forms.Label xLengthScreenSizeLabel;
        private System.Windows.Forms.Label xLengthLabel;
        private System.Windows.Forms.Label importSizeLabel;
        private System.Windows.Forms.Label xLengthModelSizeLabel;
        private System.Windows.Forms.Label yLengthLabel;
        private System.Windows.Forms.Label zLengthLabel;
        private System.Windows.Forms.Label zLengthModelSizeLabel;
        private System.Windows.Forms.Label zLengthScreenSizeLabel;
        private System.Windows.Forms.Label yLengthModelSizeLabel;
        private System.Windows.Forms.Label yLengthScreenSizeLabel;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.GroupBox importOpbionGroupBox;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label swUnitsLabel;
        private System.Windows.Forms.Label documentUnitsLabel;
    }
}
