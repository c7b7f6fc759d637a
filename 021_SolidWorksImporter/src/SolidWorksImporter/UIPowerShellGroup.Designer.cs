using Teltazo.Cyborg3D.Gui;

namespace SolidWorksImporter
{
	partial class UIPowerShellGroup
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		#region Component Designer generated code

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

		private ParsedNumberBox shellDistanceNumberBox;
        private System.Windows.Forms.Label distanceLabel;
        private ParsedNumberBox quadSizeNumberBox;
        private System.Windows.Forms.Label clearenceLabel;
        private ParsedNumberBox clearenceNumberBox;
        private System.Windows.Forms.Label quadSizeLabel;
        private System.Windows.Forms.Button showQuickPreviewCheck;
        private System.Windows.Forms.Button showFullPreviewCheck;
        private System.Windows.Forms.CheckBox ignoreFacesCheck;
        private System.Windows.Forms.CheckBox addBooleanCmdCheck;
        private System.Windows.Forms.CheckBox offsetToOutsideCheck;
        private System.Windows.Forms.Label statsLabel;
        private System.Windows.Forms.Label minDistanceLabel;
        private ParsedNumberBox minDistanceNumberBox;
        private System.Windows.Forms.Label averageDistanceLabel;
        private ParsedNumberBox averageDistanceNumberBox;
        private System.Windows.Forms.Label maxDistanceLabel;
        private ParsedNumberBox maxDistanceNumberBox;


		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIThickenGroup));
			this.shellDistanceNumberBox = new ParsedNumberBox();
            this.distanceLabel = new System.Windows.Forms.Label();
            this.minDistanceLabel = new System.Windows.Forms.Label();
            this.averageDistanceLabel = new System.Windows.Forms.Label();
            this.maxDistanceLabel = new System.Windows.Forms.Label();
            this.statsLabel = new System.Windows.Forms.Label();
            this.quadSizeNumberBox = new ParsedNumberBox();
            this.clearenceNumberBox = new ParsedNumberBox();
            this.minDistanceNumberBox = new ParsedNumberBox();
            this.maxDistanceNumberBox = new ParsedNumberBox();
            this.averageDistanceNumberBox = new ParsedNumberBox();
            this.quadSizeLabel = new System.Windows.Forms.Label();
            this.clearenceLabel = new System.Windows.Forms.Label();
            this.showQuickPreviewCheck = new System.Windows.Forms.Button();
            this.showFullPreviewCheck = new System.Windows.Forms.Button();
            this.ignoreFacesCheck = new System.Windows.Forms.CheckBox();
            this.offsetToOutsideCheck = new System.Windows.Forms.CheckBox();
            this.addBooleanCmdCheck = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.shellDistanceNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.quadSizeNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.clearenceNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.minDistanceNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxDistanceNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.averageDistanceNumberBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Font
            // 
            this.Font = SolidWorksImporter.SwUtilities.GetDialogFont();
            // 
            // shellDistanceNumberBox
            // 
            this.shellDistanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
            this.shellDistanceNumberBox.HasSlider = true;
            // 
            // quadSizeNumberBox
            // 
            this.quadSizeNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Percent;
            this.quadSizeNumberBox.HasSlider = true;
            // 
            // clearenceNumberBox
            // 
            this.clearenceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Percent;
            this.clearenceNumberBox.HasSlider = true;

			// 
			// minDistanceNumberBox
			// 
			this.minDistanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
			this.minDistanceNumberBox.HasSlider = false;
			this.minDistanceNumberBox.HasSpinner = false;
			this.minDistanceNumberBox.Enabled = false;
			// 
			// maxDistanceNumberBox
			// 
			this.maxDistanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
			this.maxDistanceNumberBox.HasSlider = false;
			this.maxDistanceNumberBox.HasSpinner = false;
			this.maxDistanceNumberBox.Enabled = false;
			// 
			// averageDistanceNumberBox
			// 
			this.averageDistanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
			this.averageDistanceNumberBox.HasSlider = false;
			this.averageDistanceNumberBox.HasSpinner = false;
			this.averageDistanceNumberBox.Enabled = false;

			// 
			// shellDistanceNumberBox
			// 
			this.shellDistanceNumberBox.Location = new System.Drawing.Point(36, 4);
            this.shellDistanceNumberBox.Name = "shellDistanceNumberBox";
            this.shellDistanceNumberBox.Size = new System.Drawing.Size(130, 20);
            this.shellDistanceNumberBox.TabIndex = 0;
            this.shellDistanceNumberBox.ValueChanged += new System.EventHandler(this.shellDistanceNumberBox_ValueChanged);
            // 
            // Group label
            // 
            this.distanceLabel.Font = this.Font;
            this.distanceLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
            this.distanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.distanceLabel.BackColor = System.Drawing.Color.Transparent;
            this.distanceLabel.Location = new System.Drawing.Point(0, 0);
            this.distanceLabel.Name = "distanceLabel";
            this.distanceLabel.Size = new System.Drawing.Size(24, 24);
            this.distanceLabel.TabIndex = 6;
            // 
            // quadSizeNumberBox
            // 
            this.quadSizeNumberBox.Location = new System.Drawing.Point(36, 34);
            this.quadSizeNumberBox.Name = "shellDistanceNumberBox";
            this.quadSizeNumberBox.Size = new System.Drawing.Size(130, 20);
            this.quadSizeNumberBox.TabIndex = 0;
            this.quadSizeNumberBox.ValueChanged += new System.EventHandler(this.quadSizeNumberBox_ValueChanged);
            // 
            // Group label
            // 
            this.quadSizeLabel.Font = this.Font;
            this.quadSizeLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
            this.quadSizeLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.quadSizeLabel.BackColor = System.Drawing.Color.Transparent;
            this.quadSizeLabel.Location = new System.Drawing.Point(0, 30);
            this.quadSizeLabel.Name = "distanceLabel";
            this.quadSizeLabel.Size = new System.Drawing.Size(24, 24);
            this.quadSizeLabel.TabIndex = 6;
            // 
            // clearenceNumberBox
            // 
            this.clearenceNumberBox.Location = new System.Drawing.Point(36, 64);
            this.clearenceNumberBox.Name = "clearenceNumberBox";
            this.clearenceNumberBox.Size = new System.Drawing.Size(130, 20);
            this.clearenceNumberBox.TabIndex = 0;
            this.clearenceNumberBox.ValueChanged += new System.EventHandler(this.clearenceNumberBox_ValueChanged);
            // 
            // Group label
            // 
            this.clearenceLabel.Font = this.Font;
            this.clearenceLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
            this.clearenceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.clearenceLabel.BackColor = System.Drawing.Color.Transparent;
            this.clearenceLabel.Location = new System.Drawing.Point(0, 60);
            this.clearenceLabel.Name = "clearenceLabel";
            this.clearenceLabel.Size = new System.Drawing.Size(24, 24);
            this.clearenceLabel.TabIndex = 6;
            // 
            // offsetToOutside
            //
            this.offsetToOutsideCheck.Font = this.Font;
            this.offsetToOutsideCheck.Checked = false;
            this.offsetToOutsideCheck.AutoSize = true;
            this.offsetToOutsideCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.offsetToOutsideCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.offsetToOutsideCheck.Location = new System.Drawing.Point(7, 100);
            this.offsetToOutsideCheck.Size = new System.Drawing.Size(91, 17);
            this.offsetToOutsideCheck.TabIndex = 11;
            this.offsetToOutsideCheck.Text = "Offset To Outside";
            this.offsetToOutsideCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.offsetToOutsideCheck.UseVisualStyleBackColor = true;
            this.offsetToOutsideCheck.CheckedChanged += new System.EventHandler(this.offsetToOutside_CheckedChanged);
            //
            // ignoreFaces
            //
            this.ignoreFacesCheck.Font = this.Font;
            this.ignoreFacesCheck.Checked = false;
            this.ignoreFacesCheck.AutoSize = true;
            this.ignoreFacesCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.ignoreFacesCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.ignoreFacesCheck.Location = new System.Drawing.Point(7, 125);
            this.ignoreFacesCheck.Size = new System.Drawing.Size(90, 17);
            this.ignoreFacesCheck.TabIndex = 11;
            this.ignoreFacesCheck.Text = "Ignore Shell Faces";
            this.ignoreFacesCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.ignoreFacesCheck.UseVisualStyleBackColor = true;
            this.ignoreFacesCheck.CheckedChanged += new System.EventHandler(this.ignoreFaces_CheckedChanged);
            //
            // addBooleanCmdCheck
            //
            this.addBooleanCmdCheck.Font = this.Font;
            this.addBooleanCmdCheck.Checked = false;
            this.addBooleanCmdCheck.AutoSize = true;
            this.addBooleanCmdCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.addBooleanCmdCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.addBooleanCmdCheck.Location = new System.Drawing.Point(7, 150);
            this.addBooleanCmdCheck.Size = new System.Drawing.Size(90, 17);
            this.addBooleanCmdCheck.TabIndex = 11;
            this.addBooleanCmdCheck.Text = "Combine Subtract Result";
            this.addBooleanCmdCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.addBooleanCmdCheck.UseVisualStyleBackColor = true;
            this.addBooleanCmdCheck.CheckedChanged += new System.EventHandler(this.addBooleanCommand_CheckedChanged);
            // 
            // showPreview Button
            // 
            this.showQuickPreviewCheck.Font = this.Font;
            this.showQuickPreviewCheck.AutoSize = true;
            this.showQuickPreviewCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.showQuickPreviewCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.showQuickPreviewCheck.Location = new System.Drawing.Point(7, 185);
            this.showQuickPreviewCheck.Size = new System.Drawing.Size(90, 17);
            this.showQuickPreviewCheck.TabIndex = 11;
            this.showQuickPreviewCheck.Text = "Quick Preview";
            this.showQuickPreviewCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.showQuickPreviewCheck.UseVisualStyleBackColor = true;
            this.showQuickPreviewCheck.Click += new System.EventHandler(this.quickPreview_Click);
			// 
			// showPreview Button
			// 
			this.showFullPreviewCheck.Font = this.Font;
			this.showFullPreviewCheck.AutoSize = true;
			this.showFullPreviewCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.showFullPreviewCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.showFullPreviewCheck.Location = new System.Drawing.Point(105, 185);
			this.showFullPreviewCheck.Size = new System.Drawing.Size(90, 17);
			this.showFullPreviewCheck.TabIndex = 11;
			this.showFullPreviewCheck.Text = "Full Preview";
			this.showFullPreviewCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.showFullPreviewCheck.UseVisualStyleBackColor = true;
			this.showFullPreviewCheck.Click += new System.EventHandler(this.fullPreview_Click);

			// 
			// Group label stats
			// 
			this.statsLabel.Font = this.Font;
			this.statsLabel.Text = "Shelling Result Measurements";
			this.statsLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.statsLabel.BackColor = System.Drawing.Color.Transparent;
			this.statsLabel.Location = new System.Drawing.Point(20, 220);
			this.statsLabel.Name = "distanceLabel";
			this.statsLabel.Size = new System.Drawing.Size(200, 24);
			this.statsLabel.TabIndex = 6;

			// 
			// Group label 
			// 
			this.minDistanceLabel.Font = this.Font;
			this.minDistanceLabel.Text = "Minimum:";
			this.minDistanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.minDistanceLabel.BackColor = System.Drawing.Color.Transparent;
			this.minDistanceLabel.Location = new System.Drawing.Point(10, 245);
			this.minDistanceLabel.Name = "distanceLabel";
			this.minDistanceLabel.Size = new System.Drawing.Size(60, 24);
			this.minDistanceLabel.TabIndex = 6;

			// 
			// minDistanceNumberBox
			//
			this.minDistanceNumberBox.Location = new System.Drawing.Point(76, 245);
			this.minDistanceNumberBox.Name = "shellDistanceNumberBox";
			this.minDistanceNumberBox.Size = new System.Drawing.Size(90, 20);
			this.minDistanceNumberBox.TabIndex = 0;

			// 
			// Group label 
			// 
			this.maxDistanceLabel.Font = this.Font;
			this.maxDistanceLabel.Text = "Maximum:";
			this.maxDistanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.maxDistanceLabel.BackColor = System.Drawing.Color.Transparent;
			this.maxDistanceLabel.Location = new System.Drawing.Point(10, 275);
			this.maxDistanceLabel.Name = "distanceLabel";
			this.maxDistanceLabel.Size = new System.Drawing.Size(60, 24);
			this.maxDistanceLabel.TabIndex = 6;

			// 
			// maxDistanceNumberBox
			//
			this.maxDistanceNumberBox.Location = new System.Drawing.Point(76, 275);
			this.maxDistanceNumberBox.Name = "shellDistanceNumberBox";
			this.maxDistanceNumberBox.Size = new System.Drawing.Size(90, 20);
			this.maxDistanceNumberBox.TabIndex = 0;
			// 
			// Group label 
			// 
			this.averageDistanceLabel.Font = this.Font;
			this.averageDistanceLabel.Text = "Average:";
			this.averageDistanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.averageDistanceLabel.BackColor = System.Drawing.Color.Transparent;
			this.averageDistanceLabel.Location = new System.Drawing.Point(10, 305);
			this.averageDistanceLabel.Name = "distanceLabel";
			this.averageDistanceLabel.Size = new System.Drawing.Size(60, 24);
			this.averageDistanceLabel.TabIndex = 6;

			// 
			// averageDistanceNumberBox
			//
			this.averageDistanceNumberBox.Location = new System.Drawing.Point(76, 305);
			this.averageDistanceNumberBox.Name = "shellDistanceNumberBox";
			this.averageDistanceNumberBox.Size = new System.Drawing.Size(90, 20);
			this.averageDistanceNumberBox.TabIndex = 0;

			// 
			// UIPowerShellGroup
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.distanceLabel);
            this.Controls.Add(this.shellDistanceNumberBox);
            this.Controls.Add(this.quadSizeLabel);
            this.Controls.Add(this.quadSizeNumberBox);
            this.Controls.Add(this.clearenceLabel);
            this.Controls.Add(this.clearenceNumberBox);
            this.Controls.Add(this.offsetToOutsideCheck);
            this.Controls.Add(this.showQuickPreviewCheck);
            this.Controls.Add(this.showFullPreviewCheck);
            this.Controls.Add(this.ignoreFacesCheck);
            this.Controls.Add(this.addBooleanCmdCheck);
			this.Controls.Add(this.minDistanceLabel);
			this.Controls.Add(this.minDistanceNumberBox);
			this.Controls.Add(this.maxDistanceLabel);
			this.Controls.Add(this.maxDistanceNumberBox);
			this.Controls.Add(this.averageDistanceLabel);
			this.Controls.Add(this.averageDistanceNumberBox);
			this.Controls.Add(this.statsLabel);
			this.Name = "UIThickenGroup";
            this.Size = new System.Drawing.Size(200, 340);
            ((System.ComponentModel.ISupportInitialize)(this.shellDistanceNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.quadSizeNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.clearenceNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.minDistanceNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.maxDistanceNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.averageDistanceNumberBox)).EndInit();
			this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion
	}
}
