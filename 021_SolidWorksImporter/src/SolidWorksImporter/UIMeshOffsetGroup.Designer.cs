using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Teltazo.Elements;
using Teltazo.VPGASubObjectCommands;

namespace SolidWorksImporter
{
    partial class UIMeshOffsetGroup
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Base Class Overrides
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
        #endregion

        #region Windows Designer
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIMeshOffsetGroup));
            this.edgeSizePercentLabel = new System.Windows.Forms.Label();
            this.offsetDistanceLabel = new System.Windows.Forms.Label();
            this.edgeSizePercentNumberBox = new ParsedNumberBox();
            this.offsetDistanceNumberBox = new ParsedNumberBox();
            this.offsetToInsideCheck = new System.Windows.Forms.CheckBox();
            this.showPreviewCheck = new System.Windows.Forms.CheckBox();
            this.clearenceNumberBox = new ParsedNumberBox();
            this.clearenceLabel = new System.Windows.Forms.Label();
            this.subdivideSmoothLevelsNumberBox = new ParsedNumberBox();
            this.subdivideSmoothLevelsLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.edgeSizePercentNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.offsetDistanceNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.clearenceNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.subdivideSmoothLevelsNumberBox)).BeginInit();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();

            this.offsetDistanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
            this.clearenceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Percent;
            this.clearenceNumberBox.HasSlider = true;
            this.edgeSizePercentNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Percent;
            this.subdivideSmoothLevelsNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            // 
            // offsetDistanceNumberBox
            // 
            this.offsetDistanceNumberBox.BackColor = System.Drawing.Color.White;
            this.offsetDistanceNumberBox.Location = new System.Drawing.Point(36, 6);
            this.offsetDistanceNumberBox.Name = "edgeSizePercentNumberBox";
            this.offsetDistanceNumberBox.Size = new System.Drawing.Size(130, 20);
            this.offsetDistanceNumberBox.TabIndex = 1;
            this.offsetDistanceNumberBox.ValueChanged += new System.EventHandler(this.offsetDistanceNumberBox_ValueChanged);
            this.offsetDistanceNumberBox.Minimum = .05m;
            // 
            // offsetDistanceLabel
            // 
            this.offsetDistanceLabel.Font = this.Font;
            this.offsetDistanceLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
            this.offsetDistanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.offsetDistanceLabel.BackColor = System.Drawing.Color.Transparent;
            this.offsetDistanceLabel.Location = new System.Drawing.Point(4, 3);
            this.offsetDistanceLabel.Name = "edgeSizePercentLabel";
            this.offsetDistanceLabel.Size = new System.Drawing.Size(24, 24);
            this.offsetDistanceLabel.TabIndex = 11;
            // 
            // clearenceNumberBox
            // 
            this.clearenceNumberBox.Location = new System.Drawing.Point(36, 36);
            this.clearenceNumberBox.Name = "clearenceNumberBox";
            this.clearenceNumberBox.Size = new System.Drawing.Size(130, 20);
            this.clearenceNumberBox.TabIndex = 0;
            this.clearenceNumberBox.ValueChanged += new System.EventHandler(this.clearenceNumberBox_ValueChanged);
            // 
            // clearenceLabel
            // 
            this.clearenceLabel.Font = this.Font;
            this.clearenceLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
            this.clearenceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.clearenceLabel.BackColor = System.Drawing.Color.Transparent;
            this.clearenceLabel.Location = new System.Drawing.Point(4, 33);
            this.clearenceLabel.Name = "clearenceLabel";
            this.clearenceLabel.Size = new System.Drawing.Size(24, 24);
            this.clearenceLabel.TabIndex = 6;
            // 
            // edgeSizePercentNumberBox
            // 
            this.edgeSizePercentNumberBox.BackColor = System.Drawing.Color.White;
            this.edgeSizePercentNumberBox.Location = new System.Drawing.Point(36, 66);
            this.edgeSizePercentNumberBox.Name = "edgeSizePercentNumberBox";
            this.edgeSizePercentNumberBox.Size = new System.Drawing.Size(130, 20);
            this.edgeSizePercentNumberBox.TabIndex = 1;
            this.edgeSizePercentNumberBox.ValueChanged += new System.EventHandler(this.edgeSizePercentNumberBox_ValueChanged);
            this.edgeSizePercentNumberBox.Minimum = .05m;
            // 
            // edgeSizePercentLabel
            // 
            this.edgeSizePercentLabel.Font = this.Font;
            this.edgeSizePercentLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("edgeSizePercentLabel.Image")));
            this.edgeSizePercentLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.edgeSizePercentLabel.BackColor = System.Drawing.Color.Transparent;
            this.edgeSizePercentLabel.Location = new System.Drawing.Point(4, 63);
            this.edgeSizePercentLabel.Name = "edgeSizePercentLabel";
            this.edgeSizePercentLabel.Size = new System.Drawing.Size(24, 24);
            this.edgeSizePercentLabel.TabIndex = 11;
            // 
            // subdivideSmoothLevelsNumberBox
            // 
            this.subdivideSmoothLevelsNumberBox.BackColor = System.Drawing.Color.White;
            this.subdivideSmoothLevelsNumberBox.Location = new System.Drawing.Point(36, 96);
            this.subdivideSmoothLevelsNumberBox.Name = "subdivideSmoothLevelsNumberBox";
            this.subdivideSmoothLevelsNumberBox.Size = new System.Drawing.Size(130, 20);
            this.subdivideSmoothLevelsNumberBox.TabIndex = 1;
            this.subdivideSmoothLevelsNumberBox.ValueChanged += new System.EventHandler(this.subdivisionsNumberBox_ValueChanged);
            // 
            // subdivideSmoothLevelsLabel
            // 
            this.subdivideSmoothLevelsLabel.Font = this.Font;
            this.subdivideSmoothLevelsLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("levelsLabel.Image")));
            this.subdivideSmoothLevelsLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.subdivideSmoothLevelsLabel.BackColor = System.Drawing.Color.Transparent;
            this.subdivideSmoothLevelsLabel.Location = new System.Drawing.Point(4, 93);
            this.subdivideSmoothLevelsLabel.Name = "subdivideSmoothLevelsLabel";
            this.subdivideSmoothLevelsLabel.Size = new System.Drawing.Size(24, 24);
            this.subdivideSmoothLevelsLabel.TabIndex = 11;
            // 
            // offsetToInsideCheck
            // 
            this.offsetToInsideCheck.Checked = true;
            this.offsetToInsideCheck.AutoSize = true;
            this.offsetToInsideCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.offsetToInsideCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.offsetToInsideCheck.Location = new System.Drawing.Point(7, 126);
            this.offsetToInsideCheck.Size = new System.Drawing.Size(91, 17);
            this.offsetToInsideCheck.TabIndex = 11;
            this.offsetToInsideCheck.Text = "Offset to Inside";
            this.offsetToInsideCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.offsetToInsideCheck.UseVisualStyleBackColor = true;
            this.offsetToInsideCheck.CheckedChanged += new System.EventHandler(this.offsetToInside_CheckedChanged);
            // 
            // showPreviewCheck
            // 
            this.showPreviewCheck.Checked = false;
            this.showPreviewCheck.AutoSize = true;
            this.showPreviewCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.showPreviewCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.showPreviewCheck.Location = new System.Drawing.Point(7, 146);
            this.showPreviewCheck.Size = new System.Drawing.Size(91, 17);
            this.showPreviewCheck.TabIndex = 11;
            this.showPreviewCheck.Text = "Show Preview";
            this.showPreviewCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.showPreviewCheck.UseVisualStyleBackColor = true;
            this.showPreviewCheck.CheckedChanged += new System.EventHandler(this.showPreview_CheckedChanged);
            // 
            // UIMeshOffsetGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.edgeSizePercentLabel);
            this.Controls.Add(this.subdivideSmoothLevelsNumberBox);
            this.Controls.Add(this.edgeSizePercentNumberBox);
            this.Controls.Add(this.offsetDistanceLabel);
            this.Controls.Add(this.offsetToInsideCheck);
            this.Controls.Add(this.offsetDistanceNumberBox);
            this.Controls.Add(this.showPreviewCheck);
            this.Controls.Add(this.clearenceLabel);
            this.Controls.Add(this.subdivideSmoothLevelsLabel);
            this.Controls.Add(this.clearenceNumberBox);
            this.Name = "UIMeshOffsetGroup";
            this.Size = new System.Drawing.Size(215, 180);
            ((System.ComponentModel.ISupportInitialize)(this.offsetDistanceNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.subdivideSmoothLevelsNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edgeSizePercentNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.clearenceNumberBox)).EndInit();
            this.ResumeLayout(false);

        }


		#endregion

		private System.Windows.Forms.CheckBox showPreviewCheck;
		private System.Windows.Forms.CheckBox offsetToInsideCheck;
		private ParsedNumberBox offsetDistanceNumberBox;
		private System.Windows.Forms.Label offsetDistanceLabel;
		private ParsedNumberBox edgeSizePercentNumberBox;
		private System.Windows.Forms.Label edgeSizePercentLabel;
		private System.Windows.Forms.Label clearenceLabel;
		private ParsedNumberBox clearenceNumberBox;
		private ParsedNumberBox subdivideSmoothLevelsNumberBox;
		private System.Windows.Forms.Label subdivideSmoothLevelsLabel;
	}
}
