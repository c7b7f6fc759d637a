namespace SolidWorksImporter
{
    partial class SketchOptions
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.RadioButton capRadio;
        private System.Windows.Forms.RadioButton baseRadio;
        private System.Windows.Forms.CheckBox midPlaneCheck;
        private System.Windows.Forms.CheckBox overrideSamples;
        private System.Windows.Forms.TrackBar segmentsSlider;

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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.okButton = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.segmentsSlider = new System.Windows.Forms.TrackBar();
            this.overrideSamples = new System.Windows.Forms.CheckBox();
            this.baseRadio = new System.Windows.Forms.RadioButton();
            this.capRadio = new System.Windows.Forms.RadioButton();
            this.midPlaneCheck = new System.Windows.Forms.CheckBox();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.segmentsSlider)).BeginInit();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.Font = SwUtilities.GetDialogFont();
            this.okButton.Location = new System.Drawing.Point(187, 111);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "Okay";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.segmentsSlider);
            this.groupBox2.Controls.Add(this.overrideSamples);
            this.groupBox2.Controls.Add(this.baseRadio);
            this.groupBox2.Location = new System.Drawing.Point(2, 36);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(260, 69);
            this.groupBox2.TabIndex = 3;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Advanced Options";
            // 
            // segmentsSlider
            // 
            this.segmentsSlider.AutoSize = false;
            this.segmentsSlider.Enabled = false;
            this.segmentsSlider.Location = new System.Drawing.Point(154, 40);
            this.segmentsSlider.Maximum = 80;
            this.segmentsSlider.Name = "segmentsSlider";
            this.segmentsSlider.Size = new System.Drawing.Size(100, 23);
            this.segmentsSlider.TabIndex = 7;
            this.segmentsSlider.TickStyle = System.Windows.Forms.TickStyle.None;
            this.segmentsSlider.Value = 6;
            this.segmentsSlider.Scroll += new System.EventHandler(this.segmentsSlider_Scroll);
            // 
            // overrideSamples
            // 
            this.overrideSamples.AutoSize = true;
            this.overrideSamples.Location = new System.Drawing.Point(6, 40);
            this.overrideSamples.Name = "overrideSamples";
            this.overrideSamples.Size = new System.Drawing.Size(142, 17);
            this.overrideSamples.TabIndex = 5;
            this.overrideSamples.Text = "Override Sample Density";
            this.overrideSamples.UseVisualStyleBackColor = true;
            this.overrideSamples.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // baseRadio
            // 
            this.baseRadio.AutoSize = true;
            this.baseRadio.Location = new System.Drawing.Point(6, 19);
            this.baseRadio.Name = "baseRadio";
            this.baseRadio.Size = new System.Drawing.Size(52, 17);
            this.baseRadio.TabIndex = 6;
            this.baseRadio.TabStop = true;
            this.baseRadio.Text = "Plane";
            this.baseRadio.UseVisualStyleBackColor = true;
            this.baseRadio.CheckedChanged += new System.EventHandler(this.baseRadio_CheckedChanged);
            // 
            // capRadio
            // 
            this.capRadio.AutoSize = true;
            this.capRadio.Checked = true;
            this.capRadio.Location = new System.Drawing.Point(8, 12);
            this.capRadio.Name = "capRadio";
            this.capRadio.Size = new System.Drawing.Size(48, 17);
            this.capRadio.TabIndex = 4;
            this.capRadio.TabStop = true;
            this.capRadio.Text = "Solid";
            this.capRadio.UseVisualStyleBackColor = true;
            this.capRadio.CheckedChanged += new System.EventHandler(this.capRadio_CheckedChanged);
            // 
            // midPlaneCheck
            // 
            this.midPlaneCheck.AutoSize = true;
            this.midPlaneCheck.Location = new System.Drawing.Point(127, 13);
            this.midPlaneCheck.Name = "midPlaneCheck";
            this.midPlaneCheck.Size = new System.Drawing.Size(135, 17);
            this.midPlaneCheck.TabIndex = 4;
            this.midPlaneCheck.Text = "Extrude from Mid Plane";
            this.midPlaneCheck.UseVisualStyleBackColor = true;
            this.midPlaneCheck.CheckedChanged += new System.EventHandler(this.midPlaneCheck_CheckedChanged);
            // 
            // SketchOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(268, 139);
            this.Controls.Add(this.capRadio);
            this.Controls.Add(this.midPlaneCheck);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.okButton);
            this.MaximizeBox = false;
            this.Name = "SketchOptions";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Power Sketch";
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.segmentsSlider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
