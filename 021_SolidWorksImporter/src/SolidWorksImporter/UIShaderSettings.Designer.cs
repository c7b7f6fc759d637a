namespace SolidWorksImporter
{
    partial class UIShaderSettings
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIShaderSettings));
            this.transCheck = new System.Windows.Forms.CheckBox();
            this.transVal = new System.Windows.Forms.NumericUpDown();
            this.Zebra = new System.Windows.Forms.GroupBox();
            this.zebraEnable = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.numericUpDown1 = new System.Windows.Forms.NumericUpDown();
            this.vertRdo = new System.Windows.Forms.RadioButton();
            this.horizRdo = new System.Windows.Forms.RadioButton();
            this.Genearl = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.trackBar1 = new System.Windows.Forms.TrackBar();
            ((System.ComponentModel.ISupportInitialize)(this.transVal)).BeginInit();
            this.Zebra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).BeginInit();
            this.Genearl.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).BeginInit();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            // 
            // transCheck
            // 
            resources.ApplyResources(this.transCheck, "transCheck");
            this.transCheck.Name = "transCheck";
            this.transCheck.UseVisualStyleBackColor = true;
            this.transCheck.CheckedChanged += new System.EventHandler(this.transCheck_CheckedChanged);
            // 
            // transVal
            // 
            this.transVal.DecimalPlaces = 2;
            resources.ApplyResources(this.transVal, "transVal");
            this.transVal.Increment = new decimal(new int[] {
            5,
            0,
            0,
            131072});
            this.transVal.Maximum = new decimal(new int[] {
            95,
            0,
            0,
            131072});
            this.transVal.Name = "transVal";
            this.transVal.Value = new decimal(new int[] {
            20,
            0,
            0,
            131072});
            this.transVal.ValueChanged += new System.EventHandler(this.transVal_ValueChanged);
            // 
            // Zebra
            // 
            this.Zebra.Controls.Add(this.zebraEnable);
            this.Zebra.Controls.Add(this.label1);
            this.Zebra.Controls.Add(this.numericUpDown1);
            this.Zebra.Controls.Add(this.vertRdo);
            this.Zebra.Controls.Add(this.horizRdo);
            resources.ApplyResources(this.Zebra, "Zebra");
            this.Zebra.Name = "Zebra";
            this.Zebra.TabStop = false;
            // 
            // zebraEnable
            // 
            resources.ApplyResources(this.zebraEnable, "zebraEnable");
            this.zebraEnable.Name = "zebraEnable";
            this.zebraEnable.UseVisualStyleBackColor = true;
            this.zebraEnable.CheckedChanged += new System.EventHandler(this.zebraEnable_CheckedChanged);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // numericUpDown1
            // 
            resources.ApplyResources(this.numericUpDown1, "numericUpDown1");
            this.numericUpDown1.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDown1.Name = "numericUpDown1";
            this.numericUpDown1.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numericUpDown1.ValueChanged += new System.EventHandler(this.numericUpDown1_ValueChanged);
            // 
            // vertRdo
            // 
            resources.ApplyResources(this.vertRdo, "vertRdo");
            this.vertRdo.Checked = true;
            this.vertRdo.Name = "vertRdo";
            this.vertRdo.TabStop = true;
            this.vertRdo.UseVisualStyleBackColor = true;
            this.vertRdo.CheckedChanged += new System.EventHandler(this.vertRdo_CheckedChanged);
            // 
            // horizRdo
            // 
            resources.ApplyResources(this.horizRdo, "horizRdo");
            this.horizRdo.Name = "horizRdo";
            this.horizRdo.TabStop = true;
            this.horizRdo.UseVisualStyleBackColor = true;
            this.horizRdo.CheckedChanged += new System.EventHandler(this.horizRdo_CheckedChanged);
            // 
            // Genearl
            // 
            this.Genearl.Controls.Add(this.label3);
            this.Genearl.Controls.Add(this.transCheck);
            this.Genearl.Controls.Add(this.transVal);
            this.Genearl.Controls.Add(this.label2);
            this.Genearl.Controls.Add(this.comboBox1);
            this.Genearl.Controls.Add(this.trackBar1);
            resources.ApplyResources(this.Genearl, "Genearl");
            this.Genearl.Name = "Genearl";
            this.Genearl.TabStop = false;
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            resources.GetString("comboBox1.Items"),
            resources.GetString("comboBox1.Items1")});
            resources.ApplyResources(this.comboBox1, "comboBox1");
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // trackBar1
            // 
            resources.ApplyResources(this.trackBar1, "trackBar1");
            this.trackBar1.LargeChange = 1;
            this.trackBar1.Maximum = 20;
            this.trackBar1.Name = "trackBar1";
            this.trackBar1.Scroll += new System.EventHandler(this.trackBar1_Scroll);
            // 
            // UIShaderSettings
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.Genearl);
            this.Controls.Add(this.Zebra);
            this.Name = "UIShaderSettings";
            resources.ApplyResources(this, "$this");
            ((System.ComponentModel.ISupportInitialize)(this.transVal)).EndInit();
            this.Zebra.ResumeLayout(false);
            this.Zebra.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).EndInit();
            this.Genearl.ResumeLayout(false);
            this.Genearl.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.CheckBox transCheck;
        private System.Windows.Forms.NumericUpDown transVal;
        private System.Windows.Forms.GroupBox Zebra;
        private System.Windows.Forms.RadioButton horizRdo;
        private System.Windows.Forms.RadioButton vertRdo;
        private System.Windows.Forms.CheckBox zebraEnable;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numericUpDown1;
        private System.Windows.Forms.GroupBox Genearl;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TrackBar trackBar1;
    }
}
