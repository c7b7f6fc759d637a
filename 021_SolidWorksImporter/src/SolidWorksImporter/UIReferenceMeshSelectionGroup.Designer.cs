namespace SolidWorksImporter
{
    partial class UIReferenceMeshSelectionGroup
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIReferenceMeshSelectionGroup));
            this.worldRadio = new System.Windows.Forms.RadioButton();
            this.screenRadio = new System.Windows.Forms.RadioButton();
            this.geomRadio = new System.Windows.Forms.RadioButton();
            this.unhideButton = new System.Windows.Forms.Button();
            this.hideButton = new System.Windows.Forms.Button();
            this.invertButton = new System.Windows.Forms.Button();
            this.selectAllButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.clusterRadio = new System.Windows.Forms.RadioButton();
            this.faceRadio = new System.Windows.Forms.RadioButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.elementRadio = new System.Windows.Forms.RadioButton();
            this.paintSelectionCheck = new System.Windows.Forms.CheckBox();
            this.expandSelectionButton = new System.Windows.Forms.Button();
            this.shrinkSelectionButton = new System.Windows.Forms.Button();
            this.enableGizmoEditing = new System.Windows.Forms.CheckBox();
            this.backCullRadio = new System.Windows.Forms.CheckBox();
            this.advancedExpandCheck = new System.Windows.Forms.CheckBox();
            this.lockButton = new System.Windows.Forms.RadioButton();
            this.paintSelBox = new ParsedNumberBox();
            this.advRingBox = new ParsedNumberBox();
            this.advAngleBox = new ParsedNumberBox();
            this.ringLabel = new System.Windows.Forms.Label();
            this.angleLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.paintSelBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.advRingBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.advAngleBox)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            int triadOffset = 75;
            // 
            // worldRadio
            // 
            this.worldRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.worldRadio.BackColor = System.Drawing.Color.Transparent;
            this.worldRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("worldRadio.BackgroundImage")));
            this.worldRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.worldRadio.Font = this.Font;
            this.worldRadio.Location = new System.Drawing.Point(87, 180 + triadOffset);
            this.worldRadio.Name = "worldRadio";
            this.worldRadio.Size = new System.Drawing.Size(35, 35);
            this.worldRadio.TabIndex = 2;
            this.worldRadio.UseVisualStyleBackColor = false;
            this.worldRadio.CheckedChanged += new System.EventHandler(this.worldRadio_CheckedChanged);
            // 
            // screenRadio
            // 
            this.screenRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.screenRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("screenRadio.BackgroundImage")));
            this.screenRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.screenRadio.Font = this.Font;
            this.screenRadio.Location = new System.Drawing.Point(47, 180 + triadOffset);
            this.screenRadio.Name = "screenRadio";
            this.screenRadio.Size = new System.Drawing.Size(35, 35);
            this.screenRadio.TabIndex = 1;
            this.screenRadio.TabStop = true;
            this.screenRadio.UseVisualStyleBackColor = true;
            this.screenRadio.CheckedChanged += new System.EventHandler(this.screenRadio_CheckedChanged);
            // 
            // geomRadio
            // 
            this.geomRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.geomRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("geomRadio.BackgroundImage")));
            this.geomRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.geomRadio.Checked = true;
            this.geomRadio.Font = this.Font;
            this.geomRadio.Location = new System.Drawing.Point(7, 180 + triadOffset);
            this.geomRadio.Name = "geomRadio";
            this.geomRadio.Size = new System.Drawing.Size(35, 35);
            this.geomRadio.TabIndex = 0;
            this.geomRadio.TabStop = true;
            this.geomRadio.UseVisualStyleBackColor = true;
            this.geomRadio.CheckedChanged += new System.EventHandler(this.geomRadio_CheckedChanged);
            // 
            // lockButton
            // 
            this.lockButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.lockButton.BackColor = System.Drawing.Color.Transparent;
            this.lockButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("lockButton.BackgroundImage")));
            this.lockButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.lockButton.Font = this.Font;
            this.lockButton.Location = new System.Drawing.Point(127, 180 + triadOffset);
            this.lockButton.Name = "lockButton";
            this.lockButton.Size = new System.Drawing.Size(35, 35);
            this.lockButton.TabIndex = 87;
            this.lockButton.TabStop = true;
            this.lockButton.UseVisualStyleBackColor = true;
            this.lockButton.CheckedChanged += new System.EventHandler(this.lockButton_CheckedChanged);
            // 
            // unhideButton
            // 
            this.unhideButton.Font = this.Font;
            this.unhideButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("unhideButton.BackgroundImage")));
            this.unhideButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.unhideButton.Location = new System.Drawing.Point(127, 79);
            this.unhideButton.Name = "unhideButton";
            this.unhideButton.Size = new System.Drawing.Size(35, 35);
            this.unhideButton.TabIndex = 33;
            this.unhideButton.UseVisualStyleBackColor = true;
            this.unhideButton.Click += new System.EventHandler(this.unhideButton_Click);
            // 
            // hideButton
            // 
            this.hideButton.Font = this.Font;
            this.hideButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("hideButton.BackgroundImage")));
            this.hideButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.hideButton.Location = new System.Drawing.Point(87, 79);
            this.hideButton.Name = "hideButton";
            this.hideButton.Size = new System.Drawing.Size(35, 35);
            this.hideButton.TabIndex = 32;
            this.hideButton.UseVisualStyleBackColor = true;
            this.hideButton.Click += new System.EventHandler(this.hideButton_Click);
            // 
            // invertButton
            // 
            this.invertButton.Font = this.Font;
            this.invertButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("invertButton.BackgroundImage")));
            this.invertButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.invertButton.Location = new System.Drawing.Point(47, 78);
            this.invertButton.Name = "invertButton";
            this.invertButton.Size = new System.Drawing.Size(35, 35);
            this.invertButton.TabIndex = 31;
            this.invertButton.UseVisualStyleBackColor = false;
            this.invertButton.Click += new System.EventHandler(this.invertButton_Click);
            // 
            // selectAllButton
            // 
            this.selectAllButton.Font = this.Font;
            this.selectAllButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("selectAllButton.BackgroundImage")));
            this.selectAllButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.selectAllButton.Location = new System.Drawing.Point(7, 79);
            this.selectAllButton.Name = "selectAllButton";
            this.selectAllButton.Size = new System.Drawing.Size(35, 35);
            this.selectAllButton.TabIndex = 30;
            this.selectAllButton.UseVisualStyleBackColor = true;
            this.selectAllButton.Click += new System.EventHandler(this.selectAllButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0, 13);
            this.label1.TabIndex = 31;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(0, 62);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(0, 13);
            this.label2.TabIndex = 32;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(0, 163 + triadOffset);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(0, 13);
            this.label3.TabIndex = 33;
            // 
            // clusterRadio
            // 
            this.clusterRadio.Font = this.Font;
            this.clusterRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.clusterRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("clusterRadio.BackgroundImage")));
            this.clusterRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.clusterRadio.Enabled = false;
            this.clusterRadio.Location = new System.Drawing.Point(87, 3);
            this.clusterRadio.Name = "clusterRadio";
            this.clusterRadio.Size = new System.Drawing.Size(35, 35);
            this.clusterRadio.TabIndex = 3;
            this.clusterRadio.TabStop = true;
            this.clusterRadio.UseVisualStyleBackColor = true;
            this.clusterRadio.Visible = false;
            this.clusterRadio.CheckedChanged += new System.EventHandler(this.clusterRadio_CheckedChanged);
            // 
            // faceRadio
            // 
            this.faceRadio.Font = this.Font;
            this.faceRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.faceRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("faceRadio.BackgroundImage")));
            this.faceRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.faceRadio.Location = new System.Drawing.Point(7, 3);
            this.faceRadio.Name = "faceRadio";
            this.faceRadio.Size = new System.Drawing.Size(35, 35);
            this.faceRadio.TabIndex = 1;
            this.faceRadio.TabStop = true;
            this.faceRadio.UseVisualStyleBackColor = true;
            this.faceRadio.CheckedChanged += new System.EventHandler(this.faceRadio_CheckedChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.elementRadio);
            this.panel1.Controls.Add(this.faceRadio);
            this.panel1.Controls.Add(this.clusterRadio);
            this.panel1.Location = new System.Drawing.Point(0, 16);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(173, 42);
            this.panel1.TabIndex = 34;
            // 
            // elementRadio
            // 
            this.elementRadio.Font = this.Font;
            this.elementRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.elementRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("elementRadio.BackgroundImage")));
            this.elementRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.elementRadio.Location = new System.Drawing.Point(47, 3);
            this.elementRadio.Name = "elementRadio";
            this.elementRadio.Size = new System.Drawing.Size(35, 35);
            this.elementRadio.TabIndex = 8;
            this.elementRadio.TabStop = true;
            this.elementRadio.UseVisualStyleBackColor = true;
            this.elementRadio.CheckedChanged += new System.EventHandler(this.elementRadio_CheckedChanged);
            // 
            // expandSelectionButton
            // 
            this.expandSelectionButton.Font = this.Font;
            this.expandSelectionButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("expandSelectionButton.BackgroundImage")));
            this.expandSelectionButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.expandSelectionButton.Location = new System.Drawing.Point(7, 120);
            this.expandSelectionButton.Name = "expandSelectionButton";
            this.expandSelectionButton.Size = new System.Drawing.Size(35, 35);
            this.expandSelectionButton.TabIndex = 86;
            this.expandSelectionButton.UseVisualStyleBackColor = true;
            this.expandSelectionButton.Click += new System.EventHandler(this.expandSelectionButton_Click);
            // 
            // shrinkSelectionButton
            // 
            this.shrinkSelectionButton.Font = this.Font;
            this.shrinkSelectionButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("shrinkSelectionButton.BackgroundImage")));
            this.shrinkSelectionButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.shrinkSelectionButton.Location = new System.Drawing.Point(47, 120);
            this.shrinkSelectionButton.Name = "shrinkSelectionButton";
            this.shrinkSelectionButton.Size = new System.Drawing.Size(35, 35);
            this.shrinkSelectionButton.TabIndex = 87;
            this.shrinkSelectionButton.UseVisualStyleBackColor = true;
            this.shrinkSelectionButton.Click += new System.EventHandler(this.shrinkSelectionButton_Click);
            // 
            // enableGizmoEditing
            // 
            this.enableGizmoEditing.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.enableGizmoEditing.Location = new System.Drawing.Point(7, 227 + triadOffset);
            this.enableGizmoEditing.Margin = new System.Windows.Forms.Padding(4);
            this.enableGizmoEditing.Name = "enableGizmoEditing";
            this.enableGizmoEditing.Size = new System.Drawing.Size(160, 17);
            this.enableGizmoEditing.TabIndex = 88;
            this.enableGizmoEditing.TabStop = false;
            this.enableGizmoEditing.Text = "Enable Gizmo Editing";
            this.enableGizmoEditing.UseVisualStyleBackColor = true;
            this.enableGizmoEditing.CheckedChanged += new System.EventHandler(this.enableGizmoEditing_CheckedChanged);
            // 
            // paintSelectionCheck
            // 
            this.paintSelectionCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.paintSelectionCheck.Location = new System.Drawing.Point(7, this.enableGizmoEditing.Location.Y + this.enableGizmoEditing.Height + 5);
            this.paintSelectionCheck.Name = "paintSelectionCheck";
            this.paintSelectionCheck.Size = new System.Drawing.Size(160, 17);
            this.paintSelectionCheck.TabIndex = 85;
            this.paintSelectionCheck.TabStop = false;
            this.paintSelectionCheck.Text = "Paint Selection";
            this.paintSelectionCheck.UseVisualStyleBackColor = true;
            this.paintSelectionCheck.CheckedChanged += new System.EventHandler(this.paintSelectionCheck_CheckedChanged);
            // 
            // paintSelBox
            // 
            this.paintSelBox.Location = new System.Drawing.Point(37, this.paintSelectionCheck.Location.Y + this.paintSelectionCheck.Height + 2);
            this.paintSelBox.Margin = new System.Windows.Forms.Padding(4, 0, 4, 4);
            this.paintSelBox.Name = "paintSelBox";
            this.paintSelBox.Size = new System.Drawing.Size(130, 20);
            this.paintSelBox.TabIndex = 1;
            this.paintSelBox.ValueChanged += new System.EventHandler(this.paintSelBox_ValueChanged);
            // 
            // backCullRadio
            // 
            this.backCullRadio.Font = this.Font;
            this.backCullRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.backCullRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("backCullRadio.BackgroundImage")));
            this.backCullRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.backCullRadio.Location = new System.Drawing.Point(88, 120);
            this.backCullRadio.Name = "backCullRadio";
            this.backCullRadio.Size = new System.Drawing.Size(35, 35);
            this.backCullRadio.TabIndex = 89;
            this.backCullRadio.UseVisualStyleBackColor = true;
            this.backCullRadio.CheckedChanged += new System.EventHandler(this.backCullRadio_CheckedChanged);
            // 
            // advancedExpandCheck
            // 
            this.advancedExpandCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.advancedExpandCheck.Location = new System.Drawing.Point(7, 164);
            this.advancedExpandCheck.Margin = new System.Windows.Forms.Padding(4);
            this.advancedExpandCheck.Name = "advancedExpandCheck";
            this.advancedExpandCheck.Size = new System.Drawing.Size(160, 17);
            this.advancedExpandCheck.TabIndex = 94;
            this.advancedExpandCheck.Text = "Advanced Expand";
            this.advancedExpandCheck.UseVisualStyleBackColor = true;
            this.advancedExpandCheck.CheckedChanged += new System.EventHandler(this.advancedExpandCheck_CheckedChanged);
            // 
            // advRingBox
            // 
            this.advRingBox.Location = new System.Drawing.Point(37, this.advancedExpandCheck.Location.Y + this.advancedExpandCheck.Height + 2);
            this.advRingBox.Margin = new System.Windows.Forms.Padding(4);
            this.advRingBox.Name = "advRingBox";
            this.advRingBox.Size = new System.Drawing.Size(125, 20);
            this.advRingBox.TabIndex = 1;
            this.advRingBox.ValueChanged += new System.EventHandler(this.advRingBox_ValueChanged);
            // 
            // advAngleBox
            // 
            this.advAngleBox.Location = new System.Drawing.Point(37, this.advRingBox.Location.Y + this.advRingBox.Height + 2);
            this.advAngleBox.Margin = new System.Windows.Forms.Padding(4);
            this.advAngleBox.Name = "advAngleBox";
            this.advAngleBox.Size = new System.Drawing.Size(125, 20);
            this.advAngleBox.TabIndex = 1;
            this.advAngleBox.ValueChanged += new System.EventHandler(this.advAngleBox_ValueChanged);
            // 
            // ringLabel
            // 
            this.ringLabel.Font = this.Font;
            this.ringLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("ringLabel.Image")));
            this.ringLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.ringLabel.BackColor = System.Drawing.Color.Transparent;
            this.ringLabel.Location = new System.Drawing.Point(8, this.advancedExpandCheck.Location.Y + this.advancedExpandCheck.Height);
            this.ringLabel.Name = "ringLabel";
            this.ringLabel.Size = new System.Drawing.Size(22, 18);
            this.ringLabel.TabIndex = 95;
            // 
            // angleLabel
            // 
            this.angleLabel.Font = this.Font;
            this.angleLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("angleLabel.Image")));
            this.angleLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.angleLabel.BackColor = System.Drawing.Color.Transparent;
            this.angleLabel.Location = new System.Drawing.Point(2, this.advRingBox.Location.Y + this.advRingBox.Height + 2);
            this.angleLabel.Name = "angleLabel";
            this.angleLabel.Size = new System.Drawing.Size(22, 18);
            this.angleLabel.TabIndex = 96;
            // 
            // UIReferenceMeshSelectionGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.backCullRadio);
            this.Controls.Add(this.expandSelectionButton);
            this.Controls.Add(this.shrinkSelectionButton);
            this.Controls.Add(this.enableGizmoEditing);
            this.Controls.Add(this.paintSelectionCheck);
            this.Controls.Add(this.advancedExpandCheck);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.worldRadio);
            this.Controls.Add(this.unhideButton);
            this.Controls.Add(this.screenRadio);
            this.Controls.Add(this.lockButton);
            this.Controls.Add(this.geomRadio);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.hideButton);
            this.Controls.Add(this.invertButton);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.selectAllButton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.paintSelBox);
            this.Controls.Add(this.advRingBox);
            this.Controls.Add(this.advAngleBox);
            this.Controls.Add(this.angleLabel);
            this.Controls.Add(this.ringLabel);
            ((System.ComponentModel.ISupportInitialize)(this.paintSelBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.advRingBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.advAngleBox)).EndInit();
            this.Name = "UIReferenceMeshSelectionGroup";
            this.Size = new System.Drawing.Size(207, 423);
            this.Resize += new System.EventHandler(this.UISelectionGroup_Resize);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private ParsedNumberBox paintSelBox;
        public System.Windows.Forms.RadioButton worldRadio;
        public System.Windows.Forms.RadioButton screenRadio;
        public System.Windows.Forms.RadioButton geomRadio;
        public System.Windows.Forms.RadioButton lockButton;
        public System.Windows.Forms.Button unhideButton;
        public System.Windows.Forms.Button hideButton;
        public System.Windows.Forms.Button invertButton;
        public System.Windows.Forms.Button selectAllButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        public System.Windows.Forms.RadioButton clusterRadio;
        public System.Windows.Forms.RadioButton faceRadio;
        private System.Windows.Forms.Panel panel1;
        public System.Windows.Forms.CheckBox paintSelectionCheck;
        public System.Windows.Forms.Button expandSelectionButton;
        public System.Windows.Forms.Button shrinkSelectionButton;
        public System.Windows.Forms.RadioButton elementRadio;
        private System.Windows.Forms.CheckBox enableGizmoEditing;
        public System.Windows.Forms.CheckBox backCullRadio;
        public System.Windows.Forms.CheckBox advancedExpandCheck;
        private System.Windows.Forms.Label ringLabel;
        private System.Windows.Forms.Label angleLabel;
        private ParsedNumberBox advRingBox;
        private ParsedNumberBox advAngleBox;
    }
}
