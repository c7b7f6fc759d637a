using System.Drawing;

namespace SolidWorksImporter 
{
    partial class UISelectionGroup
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UISelectionGroup));
            this.worldRadio = new System.Windows.Forms.RadioButton();
            this.screenRadio = new System.Windows.Forms.RadioButton();
            this.geomRadio = new System.Windows.Forms.RadioButton();
            this.unhideButton = new System.Windows.Forms.Button();
            this.hideButton = new System.Windows.Forms.Button();
            this.invertButton = new System.Windows.Forms.Button();
            this.expandSelectionButton = new System.Windows.Forms.Button();
            this.shrinkSelectionButton = new System.Windows.Forms.Button();
            this.selectAllButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.vertRadio = new System.Windows.Forms.RadioButton();
            this.edgeRadio = new System.Windows.Forms.RadioButton();
            this.edgeLoopRadio = new System.Windows.Forms.RadioButton();
            this.faceRadio = new System.Windows.Forms.RadioButton();
            this.edgeRingRadio = new System.Windows.Forms.RadioButton();
            this.anyRadio = new System.Windows.Forms.RadioButton();
            this.faceRingRadio = new System.Windows.Forms.RadioButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.elementRadio = new System.Windows.Forms.RadioButton();
            this.backCullRadio = new System.Windows.Forms.CheckBox();
            this.softSelCheck = new System.Windows.Forms.CheckBox();
            this.quickMoveCheck = new System.Windows.Forms.CheckBox();
            this.constrainedCheck = new System.Windows.Forms.CheckBox();
            this.weight = new System.Windows.Forms.Label();
            this.lockButton = new System.Windows.Forms.RadioButton();
            this.cornersRadio = new System.Windows.Forms.CheckBox();
            this.continuousSelectionRadio = new System.Windows.Forms.CheckBox();
            this.partialLoopButton = new System.Windows.Forms.Button();
            this.paintSelCheck = new System.Windows.Forms.CheckBox();
            this.sensitiveTransformCheck = new System.Windows.Forms.CheckBox();
            this.copyMoveRadio = new System.Windows.Forms.CheckBox();
            this.scaleGroupsCheck = new System.Windows.Forms.CheckBox();
            this.advancedExpandCheck = new System.Windows.Forms.CheckBox();
            this.softSelBox = new ParsedNumberBox();
            this.creaseBox = new ParsedNumberBox();
            this.paintSelBox = new ParsedNumberBox();
            this.advRingBox = new ParsedNumberBox();
            this.advAngleBox = new ParsedNumberBox();
            this.ringLabel = new System.Windows.Forms.Label();
            this.angleLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.softSelBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.creaseBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.paintSelBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.advRingBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.advAngleBox)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();

            this.Font = SwUtilities.GetDialogFont();

            this.softSelBox.HasSlider = true;
            this.creaseBox.HasSlider = true;
            this.paintSelBox.HasSlider = true;
            this.advRingBox.HasSlider = true;
            this.advAngleBox.HasSlider = true;

            this.creaseBox.AllowFunctions = false;
            this.softSelBox.AllowFunctions = false;
            this.paintSelBox.AllowFunctions = false;
            this.advRingBox.AllowFunctions = false;
            this.advAngleBox.AllowFunctions = false;

            this.creaseBox.AllowAutoFocus = false;
            this.softSelBox.AllowAutoFocus = false;
            this.paintSelBox.AllowAutoFocus = false;
            this.advRingBox.AllowAutoFocus = false;
            this.advAngleBox.AllowAutoFocus = false;

            this.softSelBox.Minimum = 0;
            this.softSelBox.Maximum = 100;
            this.softSelBox.Increment = 1.0M;

            this.softSelBox.DecimalPlaces = 1;
            this.softSelBox.Enabled = false;

            this.softSelBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;  // enum label : unitless, distance, angle...

            this.creaseBox.Minimum = 0;
            this.creaseBox.Maximum = 100;
            this.creaseBox.DecimalPlaces = 0;
            this.creaseBox.Increment = 5.0M;
            this.creaseBox.Enabled = true;
            this.creaseBox.ForceUpdateOnLostFocus = false;

            this.creaseBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;  // enum label : unitless, distance, angle...

            this.paintSelBox.Minimum = 0;
            this.paintSelBox.Maximum = 100;
            this.paintSelBox.Increment = 1.0M;
            this.paintSelBox.DecimalPlaces = 1;
            this.paintSelBox.Enabled = false;

            this.paintSelBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;  // enum label : unitless, distance, angle...

            this.advRingBox.Minimum = 1;
            this.advRingBox.Maximum = 100;
            this.advRingBox.Increment = 1.0M;
            this.advRingBox.DecimalPlaces = 0;
            this.advRingBox.Enabled = false;

            this.advRingBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;  // enum label : unitless, distance, angle...

            this.advAngleBox.Minimum = 0;
            this.advAngleBox.Maximum = 360;
            this.advAngleBox.Increment = 1.0M;
            this.advAngleBox.DecimalPlaces = 0;
            this.advAngleBox.Enabled = false;

            this.advAngleBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;  // enum label : unitless, distance, angle...

            // 
            // worldRadio
            // 
            this.worldRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.worldRadio.BackColor = System.Drawing.Color.Transparent;
            this.worldRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("worldRadio.BackgroundImage")));
            this.worldRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.worldRadio.Font = this.Font;
            this.worldRadio.Location = new System.Drawing.Point(7 + 80, 333);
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
            this.screenRadio.Location = new System.Drawing.Point(7 + 40, 333);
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
            this.geomRadio.Location = new System.Drawing.Point(7 + 0, 333);
            this.geomRadio.Name = "geomRadio";
            this.geomRadio.Size = new System.Drawing.Size(35, 35);
            this.geomRadio.TabIndex = 0;
            this.geomRadio.TabStop = true;
            this.geomRadio.UseVisualStyleBackColor = true;
            this.geomRadio.CheckedChanged += new System.EventHandler(this.geomRadio_CheckedChanged);
            // 
            // unhideButton
            // 
            this.unhideButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("unhideButton.BackgroundImage")));
            this.unhideButton.Font = this.Font;
            this.unhideButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.unhideButton.Location = new System.Drawing.Point(7 + 120, 40 * 4 + 1);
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
            this.hideButton.Location = new System.Drawing.Point(7 + 80, 40 * 4 + 1);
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
            this.invertButton.Location = new System.Drawing.Point(7 + 40, 40 * 4 + 1);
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
            this.selectAllButton.Location = new System.Drawing.Point(7 + 0, 161);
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
            this.label2.Location = new System.Drawing.Point(0, 144);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(0, 13);
            this.label2.TabIndex = 32;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(0, 315);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(0, 13);
            this.label3.TabIndex = 33;
            // 
            // vertRadio
            // 
            this.vertRadio.Font = this.Font;
            this.vertRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.vertRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("vertRadio.BackgroundImage")));
            this.vertRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.vertRadio.Location = new System.Drawing.Point(7 + 120, 40 * 0 + 3);
            this.vertRadio.Name = "vertRadio";
            this.vertRadio.Size = new System.Drawing.Size(35, 35);
            this.vertRadio.TabIndex = 3;
            this.vertRadio.TabStop = true;
            this.vertRadio.UseVisualStyleBackColor = true;
            this.vertRadio.CheckedChanged += new System.EventHandler(this.vertRadio_CheckedChanged);
            // 
            // edgeRadio
            // 
            this.edgeRadio.Font = this.Font;
            this.edgeRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.edgeRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("edgeRadio.BackgroundImage")));
            this.edgeRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.edgeRadio.FlatAppearance.BorderSize = 0;
            this.edgeRadio.Location = new System.Drawing.Point(7 + 80, 40 * 0 + 3);
            this.edgeRadio.Name = "edgeRadio";
            this.edgeRadio.Size = new System.Drawing.Size(35, 35);
            this.edgeRadio.TabIndex = 2;
            this.edgeRadio.TabStop = true;
            this.edgeRadio.UseVisualStyleBackColor = true;
            this.edgeRadio.CheckedChanged += new System.EventHandler(this.edgeRadio_CheckedChanged);
            // 
            // edgeLoopRadio
            // 
            this.edgeLoopRadio.Font = this.Font;
            this.edgeLoopRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.edgeLoopRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("edgeLoopRadio.BackgroundImage")));
            this.edgeLoopRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.edgeLoopRadio.Location = new System.Drawing.Point(7 + 0, 40 * 1 + 4);
            this.edgeLoopRadio.Name = "edgeLoopRadio";
            this.edgeLoopRadio.Size = new System.Drawing.Size(35, 35);
            this.edgeLoopRadio.TabIndex = 4;
            this.edgeLoopRadio.TabStop = true;
            this.edgeLoopRadio.UseVisualStyleBackColor = true;
            this.edgeLoopRadio.CheckedChanged += new System.EventHandler(this.edgeLoopRadio_CheckedChanged);
            // 
            // faceRadio
            // 
            this.faceRadio.Font = this.Font;
            this.faceRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.faceRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("faceRadio.BackgroundImage")));
            this.faceRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.faceRadio.Location = new System.Drawing.Point(7 + 40, 40 * 0 + 3);
            this.faceRadio.Name = "faceRadio";
            this.faceRadio.Size = new System.Drawing.Size(35, 35);
            this.faceRadio.TabIndex = 1;
            this.faceRadio.TabStop = true;
            this.faceRadio.UseVisualStyleBackColor = true;
            this.faceRadio.CheckedChanged += new System.EventHandler(this.faceRadio_CheckedChanged);
            // 
            // edgeRingRadio
            // 
            this.edgeRingRadio.Font = this.Font;
            this.edgeRingRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.edgeRingRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("edgeRingRadio.BackgroundImage")));
            this.edgeRingRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.edgeRingRadio.Location = new System.Drawing.Point(7 + 40, 40 * 1 + 4);
            this.edgeRingRadio.Name = "edgeRingRadio";
            this.edgeRingRadio.Size = new System.Drawing.Size(35, 35);
            this.edgeRingRadio.TabIndex = 5;
            this.edgeRingRadio.TabStop = true;
            this.edgeRingRadio.UseVisualStyleBackColor = true;
            this.edgeRingRadio.CheckedChanged += new System.EventHandler(this.edgeRingRadio_CheckedChanged);
            // 
            // anyRadio
            // 
            this.anyRadio.Font = this.Font;
            this.anyRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.anyRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("anyRadio.BackgroundImage")));
            this.anyRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.anyRadio.Location = new System.Drawing.Point(80 * 0 + 7, 40 * 0 + 3);
            this.anyRadio.Name = "anyRadio";
            this.anyRadio.Size = new System.Drawing.Size(35, 35);
            this.anyRadio.TabIndex = 0;
            this.anyRadio.TabStop = true;
            this.anyRadio.UseVisualStyleBackColor = true;
            this.anyRadio.CheckedChanged += new System.EventHandler(this.anyRadio_CheckedChanged);
            // 
            // faceRingRadio
            // 
            this.faceRingRadio.Font = this.Font;
            this.faceRingRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.faceRingRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("faceRingRadio.BackgroundImage")));
            this.faceRingRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.faceRingRadio.Location = new System.Drawing.Point(7 + 80, 40 * 1 + 4);
            this.faceRingRadio.Name = "faceRingRadio";
            this.faceRingRadio.Size = new System.Drawing.Size(35, 35);
            this.faceRingRadio.TabIndex = 6;
            this.faceRingRadio.TabStop = true;
            this.faceRingRadio.UseVisualStyleBackColor = true;
            this.faceRingRadio.CheckedChanged += new System.EventHandler(this.faceRingRadio_CheckedChanged);
            // 
            // expandSelectionButton
            // 
            this.expandSelectionButton.Font = this.Font;
            this.expandSelectionButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("expandSelectionButton.BackgroundImage")));
            this.expandSelectionButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.expandSelectionButton.Location = new System.Drawing.Point(7 + 0, 40 * 5 + 2);
            this.expandSelectionButton.Name = "expandSelectionButton";
            this.expandSelectionButton.Size = new System.Drawing.Size(35, 35);
            this.expandSelectionButton.TabIndex = 80;
            this.expandSelectionButton.UseVisualStyleBackColor = true;
            this.expandSelectionButton.Click += new System.EventHandler(this.expandSelectionButton_Click);
            // 
            // shrinkSelectionButton
            // 
            this.shrinkSelectionButton.Font = this.Font;
            this.shrinkSelectionButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("shrinkSelectionButton.BackgroundImage")));
            this.shrinkSelectionButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.shrinkSelectionButton.Location = new System.Drawing.Point(7 + 40, 40 * 5 + 2);
            this.shrinkSelectionButton.Name = "shrinkSelectionButton";
            this.shrinkSelectionButton.Size = new System.Drawing.Size(35, 35);
            this.shrinkSelectionButton.TabIndex = 81;
            this.shrinkSelectionButton.UseVisualStyleBackColor = true;
            this.shrinkSelectionButton.Click += new System.EventHandler(this.shrinkSelectionButton_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.elementRadio);
            this.panel1.Controls.Add(this.faceRingRadio);
            this.panel1.Controls.Add(this.anyRadio);
            this.panel1.Controls.Add(this.edgeRingRadio);
            this.panel1.Controls.Add(this.faceRadio);
            this.panel1.Controls.Add(this.edgeLoopRadio);
            this.panel1.Controls.Add(this.edgeRadio);
            this.panel1.Controls.Add(this.vertRadio);
            this.panel1.Location = new System.Drawing.Point(0, 16);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(80 * 2 + 13, 135 - 54);
            this.panel1.TabIndex = 34;
            // 
            // elementRadio
            // 
            this.elementRadio.Font = this.Font;
            this.elementRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.elementRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("elementRadio.BackgroundImage")));
            this.elementRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.elementRadio.Location = new System.Drawing.Point(7 + 120, 40 * 1 + 4);
            this.elementRadio.Name = "elementRadio";
            this.elementRadio.Size = new System.Drawing.Size(35, 35);
            this.elementRadio.TabIndex = 7;
            this.elementRadio.TabStop = true;
            this.elementRadio.UseVisualStyleBackColor = true;
            this.elementRadio.CheckedChanged += new System.EventHandler(this.elementRadio_CheckedChanged);
            // 
            // backCullRadio
            // 
            this.backCullRadio.Font = this.Font;
            this.backCullRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.backCullRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("backCullRadio.BackgroundImage")));
            this.backCullRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.backCullRadio.Location = new System.Drawing.Point(7 + 0, 103);
            this.backCullRadio.Name = "backCullRadio";
            this.backCullRadio.Size = new System.Drawing.Size(35, 35);
            this.backCullRadio.TabIndex = 7;
            this.backCullRadio.UseVisualStyleBackColor = true;
            this.backCullRadio.CheckedChanged += new System.EventHandler(this.backCullRadio_CheckedChanged);
            // 
            // softSelCheck
            // 
            this.softSelCheck.Font = this.Font;
            this.softSelCheck.Location = new System.Drawing.Point(7, 457);
            this.softSelCheck.Margin = new System.Windows.Forms.Padding(4);
            this.softSelCheck.Name = "softSelCheck";
            this.softSelCheck.Size = new System.Drawing.Size(80 * 2 + 0, 17);
            this.softSelCheck.TabIndex = 83;
            this.softSelCheck.Text = "Soft Selection";
            this.softSelCheck.UseVisualStyleBackColor = true;
            this.softSelCheck.CheckedChanged += new System.EventHandler(this.softSelCheck_CheckedChanged);
            // 
            // quickMoveCheck
            // 
            this.quickMoveCheck.Font = this.Font;
            this.quickMoveCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.quickMoveCheck.Location = new System.Drawing.Point(7, 419);
            this.quickMoveCheck.Margin = new System.Windows.Forms.Padding(4);
            this.quickMoveCheck.Name = "quickMoveCheck";
            this.quickMoveCheck.Size = new System.Drawing.Size(80 * 2 + 0, 17);
            this.quickMoveCheck.TabIndex = 84;
            this.quickMoveCheck.TabStop = false;
            this.quickMoveCheck.Text = "Quick Move";
            this.quickMoveCheck.UseVisualStyleBackColor = true;
            this.quickMoveCheck.CheckedChanged += new System.EventHandler(this.quickMoveCheck_CheckedChanged);
            // 
            // constrainedCheck
            // 
            this.constrainedCheck.Font = this.Font;
            this.constrainedCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.constrainedCheck.Location = new System.Drawing.Point(7, 419 + 19);
            this.constrainedCheck.Name = "constrainedCheck";
            this.constrainedCheck.Size = new System.Drawing.Size(80 * 2 + 0, 17);
            this.constrainedCheck.TabIndex = 85;
            this.constrainedCheck.TabStop = false;
            this.constrainedCheck.Text = "Constrained Move";
            this.constrainedCheck.UseVisualStyleBackColor = true;
            this.constrainedCheck.CheckedChanged += new System.EventHandler(this.constrainedCheck_CheckedChanged);
            // 
            // weight
            // 
            this.weight.AutoSize = true;
            this.weight.Location = new System.Drawing.Point(8, 375);
            this.weight.Name = "weight";
            this.weight.Size = new System.Drawing.Size(104, 13);
            this.weight.TabIndex = 86;
            this.weight.Text = "Edge/Vertex Weight";
            // 
            // lockButton
            // 
            this.lockButton.Font = this.Font;
            this.lockButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.lockButton.BackColor = System.Drawing.Color.Transparent;
            this.lockButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("lockButton.BackgroundImage")));
            this.lockButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.lockButton.Location = new System.Drawing.Point(7 + 120, 333);
            this.lockButton.Name = "lockButton";
            this.lockButton.Size = new System.Drawing.Size(35, 35);
            this.lockButton.TabIndex = 87;
            this.lockButton.TabStop = true;
            this.lockButton.UseVisualStyleBackColor = true;
            this.lockButton.CheckedChanged += new System.EventHandler(this.lockButton_CheckedChanged);
            // 
            // cornersRadio
            // 
            this.cornersRadio.Font = this.Font;
            this.cornersRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.cornersRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("cornersRadio.BackgroundImage")));
            this.cornersRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.cornersRadio.Location = new System.Drawing.Point(7 + 40, 103);
            this.cornersRadio.Name = "cornersRadio";
            this.cornersRadio.Size = new System.Drawing.Size(35, 35);
            this.cornersRadio.TabIndex = 88;
            this.cornersRadio.UseVisualStyleBackColor = true;
            this.cornersRadio.CheckedChanged += new System.EventHandler(this.cornersRadio_CheckedChanged);
            // 
            // continuousSelectionRadio
            // 
            this.continuousSelectionRadio.Font = this.Font;
            this.continuousSelectionRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.continuousSelectionRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("continuousSelectionRadio.BackgroundImage")));
            this.continuousSelectionRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.continuousSelectionRadio.Location = new System.Drawing.Point(7 + 80, 103);
            this.continuousSelectionRadio.Name = "continuousSelectionRadio";
            this.continuousSelectionRadio.Size = new System.Drawing.Size(35, 35);
            this.continuousSelectionRadio.TabIndex = 89;
            this.continuousSelectionRadio.UseVisualStyleBackColor = true;
            this.continuousSelectionRadio.CheckedChanged += new System.EventHandler(this.continuousSelectionRadio_CheckedChanged);
            // 
            // partialLoopButton
            // 
            this.partialLoopButton.Font = this.Font;
            this.partialLoopButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("partialLoopButton.BackgroundImage")));
            this.partialLoopButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.partialLoopButton.Location = new System.Drawing.Point(88, 40 * 5 + 2);
            this.partialLoopButton.Name = "partialLoopButton";
            this.partialLoopButton.Size = new System.Drawing.Size(35, 35);
            this.partialLoopButton.TabIndex = 90;
            this.partialLoopButton.UseVisualStyleBackColor = true;
            this.partialLoopButton.Click += new System.EventHandler(this.partialLoopButton_Click);
            // 
            // paintSelCheck
            // 
            this.paintSelCheck.Font = this.Font;
            this.paintSelCheck.Location = new System.Drawing.Point(7, 500);
            this.paintSelCheck.Margin = new System.Windows.Forms.Padding(4);
            this.paintSelCheck.Name = "paintSelCheck";
            this.paintSelCheck.Size = new System.Drawing.Size(80 * 2 + 0, 17);
            this.paintSelCheck.TabIndex = 91;
            this.paintSelCheck.Text = "Paint Selection";
            this.paintSelCheck.UseVisualStyleBackColor = true;
            this.paintSelCheck.CheckedChanged += new System.EventHandler(this.paintSelCheck_CheckedChanged);
            // 
            // sensitiveTransformCheck
            // 
            this.sensitiveTransformCheck.Font = this.Font;
            this.sensitiveTransformCheck.Location = new System.Drawing.Point(7, 545);
            this.sensitiveTransformCheck.Margin = new System.Windows.Forms.Padding(4);
            this.sensitiveTransformCheck.Name = "sensitiveTransformCheck";
            this.sensitiveTransformCheck.Size = new System.Drawing.Size(80 * 2 + 0, 17);
            this.sensitiveTransformCheck.TabIndex = 91;
            this.sensitiveTransformCheck.Text = "Sensitive Transform";
            this.sensitiveTransformCheck.UseVisualStyleBackColor = true;
            this.sensitiveTransformCheck.CheckedChanged += new System.EventHandler(this.sensitiveCheck_CheckedChanged);
            // 
            // copyMoveRadio
            // 
            this.copyMoveRadio.Font = this.Font;
            this.copyMoveRadio.Appearance = System.Windows.Forms.Appearance.Button;
            this.copyMoveRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("copyMoveRadio.BackgroundImage")));
            this.copyMoveRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.copyMoveRadio.Location = new System.Drawing.Point(7 + 120, 103);
            this.copyMoveRadio.Name = "copyMoveRadio";
            this.copyMoveRadio.Size = new System.Drawing.Size(35, 35);
            this.copyMoveRadio.TabIndex = 92;
            this.copyMoveRadio.UseVisualStyleBackColor = true;
            this.copyMoveRadio.CheckedChanged += new System.EventHandler(this.copyMoveRadio_CheckedChanged);
            // 
            // scaleGroupsCheck
            // 
            this.scaleGroupsCheck.Font = this.Font;
            this.scaleGroupsCheck.Appearance = System.Windows.Forms.Appearance.Button;
            this.scaleGroupsCheck.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("scaleGroupsCheck.BackgroundImage")));
            this.scaleGroupsCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.scaleGroupsCheck.Location = new System.Drawing.Point(7 + 120, 40 * 5 + 2);
            this.scaleGroupsCheck.Name = "scaleGroupsCheck";
            this.scaleGroupsCheck.Size = new System.Drawing.Size(35, 35);
            this.scaleGroupsCheck.TabIndex = 93;
            this.scaleGroupsCheck.UseVisualStyleBackColor = true;
            this.scaleGroupsCheck.CheckedChanged += new System.EventHandler(this.scaleGroupsCheck_CheckedChanged);
            // 
            // advancedExpandCheck
            // 
            this.advancedExpandCheck.Font = this.Font;
            this.advancedExpandCheck.Location = new System.Drawing.Point(7, 243);
            this.advancedExpandCheck.Margin = new System.Windows.Forms.Padding(4);
            this.advancedExpandCheck.Name = "advancedExpandCheck";
            this.advancedExpandCheck.Size = new System.Drawing.Size(80 * 2 + 0, 17);
            this.advancedExpandCheck.TabIndex = 94;
            this.advancedExpandCheck.Text = "Advanced Expand";
            this.advancedExpandCheck.UseVisualStyleBackColor = true;
            this.advancedExpandCheck.CheckedChanged += new System.EventHandler(this.advancedExpandCheck_CheckedChanged);
            // 
            // softSelBox
            // 
            this.softSelBox.Location = new System.Drawing.Point(37, softSelCheck.Location.Y + softSelCheck.Height + 5);
            this.softSelBox.Margin = new System.Windows.Forms.Padding(4);
            this.softSelBox.Name = "softSelBox";
            this.softSelBox.Size = new System.Drawing.Size(125, 20);
            this.softSelBox.TabIndex = 33;
            this.softSelBox.TabStop = false;
            this.softSelBox.ValueChanged += new System.EventHandler(this.softSelBox_ValueChanged);
            // 
            // creaseBox
            // 
            this.creaseBox.Location = new System.Drawing.Point(37, weight.Location.Y + weight.Height + 4);
            this.creaseBox.Margin = new System.Windows.Forms.Padding(4);
            this.creaseBox.Name = "creaseBox";
            this.creaseBox.Size = new System.Drawing.Size(125, 20);
            this.creaseBox.TabIndex = 33;
            this.creaseBox.TabStop = false;
            this.creaseBox.ValueChanged += new System.EventHandler(this.creaseBox_ValueChanged);
            // 
            // paintSelBox
            // 
            this.paintSelBox.Location = new System.Drawing.Point(37, paintSelCheck.Location.Y + paintSelCheck.Height + 5);
            this.paintSelBox.Margin = new System.Windows.Forms.Padding(4);
            this.paintSelBox.Name = "paintSelBox";
            this.paintSelBox.Size = new System.Drawing.Size(125, 20);
            this.paintSelBox.TabIndex = 33;
            this.paintSelBox.TabStop = false;
            this.paintSelBox.ValueChanged += new System.EventHandler(this.paintSelBox_ValueChanged);
            // 
            // advRingBox
            // 
            this.advRingBox.Location = new System.Drawing.Point(37, advancedExpandCheck.Location.Y + advancedExpandCheck.Height + 5);
            this.advRingBox.Margin = new System.Windows.Forms.Padding(4);
            this.advRingBox.Name = "advRingBox";
            this.advRingBox.Size = new System.Drawing.Size(125, 20);
            this.advRingBox.TabIndex = 33;
            this.advRingBox.TabStop = false;
            this.advRingBox.ValueChanged += new System.EventHandler(this.advRingBox_ValueChanged);
            // 
            // advAngleBox
            // 
            this.advAngleBox.Location = new System.Drawing.Point(37, advRingBox.Location.Y + advRingBox.Height + 5);
            this.advAngleBox.Margin = new System.Windows.Forms.Padding(4);
            this.advAngleBox.Name = "advAngleBox";
            this.advAngleBox.Size = new System.Drawing.Size(125, 20);
            this.advAngleBox.TabIndex = 33;
            this.advAngleBox.TabStop = false;
            this.advAngleBox.ValueChanged += new System.EventHandler(this.advAngleBox_ValueChanged);
            // 
            // ringLabel
            // 
            this.ringLabel.Font = this.Font;
            this.ringLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("ringLabel.Image")));
            this.ringLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.ringLabel.BackColor = System.Drawing.Color.Transparent;
            this.ringLabel.Location = new System.Drawing.Point(8, 265);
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
            this.angleLabel.Location = new System.Drawing.Point(2, 284);
            this.angleLabel.Name = "angleLabel";
            this.angleLabel.Size = new System.Drawing.Size(30, 26);
            this.angleLabel.TabIndex = 96;
            // 
            // UISelectionGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.advancedExpandCheck);
            this.Controls.Add(this.scaleGroupsCheck);
            this.Controls.Add(this.copyMoveRadio);
            this.Controls.Add(this.paintSelCheck);
            this.Controls.Add(this.sensitiveTransformCheck);
            this.Controls.Add(this.partialLoopButton);
            this.Controls.Add(this.continuousSelectionRadio);
            this.Controls.Add(this.cornersRadio);
            this.Controls.Add(this.lockButton);
            this.Controls.Add(this.weight);
            this.Controls.Add(this.constrainedCheck);
            this.Controls.Add(this.quickMoveCheck);
            this.Controls.Add(this.softSelCheck);
            this.Controls.Add(this.backCullRadio);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.worldRadio);
            this.Controls.Add(this.unhideButton);
            this.Controls.Add(this.screenRadio);
            this.Controls.Add(this.geomRadio);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.hideButton);
            this.Controls.Add(this.invertButton);
            this.Controls.Add(this.expandSelectionButton);
            this.Controls.Add(this.shrinkSelectionButton);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.selectAllButton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.angleLabel);
            this.Controls.Add(this.ringLabel);
            this.Controls.Add(this.softSelBox);
            this.Controls.Add(this.creaseBox);
            this.Controls.Add(this.paintSelBox);
            this.Controls.Add(this.advRingBox);
            this.Controls.Add(this.advAngleBox);
            this.Name = "UISelectionGroup";
            this.Size = new System.Drawing.Size(80 * 2 + 13, 651);
            ((System.ComponentModel.ISupportInitialize)(this.softSelBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.creaseBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.paintSelBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.advRingBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.advAngleBox)).EndInit();
            this.Load += new System.EventHandler(this.UISelectionGroup_Load);
            this.Resize += new System.EventHandler(this.UISelectionGroup_Resize);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private ParsedNumberBox softSelBox;
        private ParsedNumberBox creaseBox;
        private ParsedNumberBox paintSelBox;
        private ParsedNumberBox advRingBox;
        private ParsedNumberBox advAngleBox;
        public System.Windows.Forms.RadioButton worldRadio;
        public System.Windows.Forms.RadioButton screenRadio;
        public System.Windows.Forms.RadioButton geomRadio;
        public System.Windows.Forms.Button unhideButton;
        public System.Windows.Forms.Button hideButton;
        public System.Windows.Forms.Button invertButton;
        public System.Windows.Forms.Button expandSelectionButton;
        public System.Windows.Forms.Button shrinkSelectionButton;
        public System.Windows.Forms.Button selectAllButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        public System.Windows.Forms.RadioButton vertRadio;
        public System.Windows.Forms.RadioButton edgeRadio;
        public System.Windows.Forms.RadioButton edgeLoopRadio;
        public System.Windows.Forms.RadioButton faceRadio;
        public System.Windows.Forms.RadioButton edgeRingRadio;
        public System.Windows.Forms.RadioButton anyRadio;
        public System.Windows.Forms.RadioButton faceRingRadio;
        private System.Windows.Forms.Panel panel1;
        public System.Windows.Forms.CheckBox backCullRadio;
        private System.Windows.Forms.CheckBox softSelCheck;
        private System.Windows.Forms.CheckBox quickMoveCheck;
        private System.Windows.Forms.CheckBox constrainedCheck;
        private System.Windows.Forms.Label weight;
        public System.Windows.Forms.RadioButton elementRadio;
        public System.Windows.Forms.RadioButton lockButton;
        public System.Windows.Forms.CheckBox cornersRadio;
        public System.Windows.Forms.CheckBox continuousSelectionRadio;
        public System.Windows.Forms.Button partialLoopButton;
        private System.Windows.Forms.CheckBox paintSelCheck;
        private System.Windows.Forms.CheckBox sensitiveTransformCheck;
        public System.Windows.Forms.CheckBox copyMoveRadio;
        public System.Windows.Forms.CheckBox scaleGroupsCheck;
        public System.Windows.Forms.CheckBox advancedExpandCheck;
        private System.Windows.Forms.Label ringLabel;
        private System.Windows.Forms.Label angleLabel;
    }
}
