namespace SolidWorksImporter
{
    partial class UIThickenGroup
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIThickenGroup));
            this.thickenNumberBox = new ParsedNumberBox();
            this.distanceLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.thickenNumberBox)).BeginInit();
            this.SuspendLayout();
            // standard settings
            this.Font = SwUtilities.GetDialogFont();
            // 
            // thickenNumberBox
            // 
            this.thickenNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
            this.thickenNumberBox.HasSlider = true;
            this.thickenNumberBox.Location = new System.Drawing.Point(36, 4);
            this.thickenNumberBox.Name = "thickenNumberBox";
            this.thickenNumberBox.Size = new System.Drawing.Size(130, 20);
            this.thickenNumberBox.TabIndex = 0;
            this.thickenNumberBox.ValueChanged += new System.EventHandler(this.thickenNumberBox_ValueChanged);
            // 
            // distanceLabel
            // 
            this.distanceLabel.Font = this.Font;
            this.distanceLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
            this.distanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.distanceLabel.BackColor = System.Drawing.Color.Transparent;
            this.distanceLabel.Location = new System.Drawing.Point(0, -1);
            this.distanceLabel.Name = "distanceLabel";
            this.distanceLabel.Size = new System.Drawing.Size(24, 24);
            this.distanceLabel.TabIndex = 6;
            // 
            // UIThickenGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.distanceLabel);
            this.Controls.Add(this.thickenNumberBox);
            this.Name = "UIThickenGroup";
            this.Size = new System.Drawing.Size(200, 300);
            ((System.ComponentModel.ISupportInitialize)(this.thickenNumberBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private ParsedNumberBox thickenNumberBox;
        private System.Windows.Forms.Label distanceLabel;
    }
}
