namespace SolidWorksImporter
{
    partial class UITangencyOverrideGroup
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UITangencyOverrideGroup));
            this.strengthNumberBox = new ParsedNumberBox();
            this.strengthLabel = new System.Windows.Forms.Label();
            this.angleNumberBox = new ParsedNumberBox();
            this.angleLabel = new System.Windows.Forms.Label();
            this.tangencyLabel = new System.Windows.Forms.Label();
            this.tangencyCombo = new System.Windows.Forms.ComboBox();
            this.constraintOffsetNumberBox = new ParsedNumberBox();
            this.constraintOffsetLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.constraintOffsetNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.strengthNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.angleNumberBox)).BeginInit();
            this.SuspendLayout();
            // 
            // standard settings
            // 
            this.Font = SwUtilities.GetDialogFont();
            // 
            // ParsedNumberBoxes
            // 
            this.strengthNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            this.angleNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            this.constraintOffsetNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
            this.constraintOffsetNumberBox.HasSlider = true;
            // 
            // constraintOffsetLabel
            // 
            this.constraintOffsetLabel.Font = this.Font;
            this.constraintOffsetLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("strengthLabel.Image")));
            this.constraintOffsetLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.constraintOffsetLabel.BackColor = System.Drawing.Color.Transparent;
            this.constraintOffsetLabel.Location = new System.Drawing.Point(0, 115);
            this.constraintOffsetLabel.Name = "distanceLabel";
            this.constraintOffsetLabel.Size = new System.Drawing.Size(24, 24);
            this.constraintOffsetLabel.TabIndex = 6;
            // 
            // constraintOffsetNumberBox
            // 
            this.constraintOffsetNumberBox.Location = new System.Drawing.Point(36, 120);
            this.constraintOffsetNumberBox.Name = "thickenNumberBox";
            this.constraintOffsetNumberBox.Size = new System.Drawing.Size(130, 20);
            this.constraintOffsetNumberBox.TabIndex = 0;
            this.constraintOffsetNumberBox.ValueChanged += new System.EventHandler(this.constraintOffsetNumberBox_ValueChanged);
            // 
            // strengthNumberBox
            // 
            this.strengthNumberBox.BackColor = System.Drawing.Color.White;
            this.strengthNumberBox.Location = new System.Drawing.Point(36, 3);
            this.strengthNumberBox.Name = "strengthNumberBox";
            this.strengthNumberBox.Size = new System.Drawing.Size(130, 20);
            this.strengthNumberBox.TabIndex = 0;
            this.strengthNumberBox.ValueChanged += new System.EventHandler(this.strengthNumberBox_ValueChanged);
            // 
            // strengthLabel
            // 
            this.strengthLabel.Font = this.Font;
            this.strengthLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("strengthLabel.Image")));
            this.strengthLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.strengthLabel.BackColor = System.Drawing.Color.Transparent;
            this.strengthLabel.Location = new System.Drawing.Point(0, -2);
            this.strengthLabel.Name = "strengthLabel";
            this.strengthLabel.Size = new System.Drawing.Size(24, 24);
            this.strengthLabel.TabIndex = 10;
            // 
            // angleNumberBox
            // 
            this.angleNumberBox.BackColor = System.Drawing.Color.White;
            this.angleNumberBox.Location = new System.Drawing.Point(36, 32);
            this.angleNumberBox.Name = "taperAmountNumberBox";
            this.angleNumberBox.Size = new System.Drawing.Size(130, 20);
            this.angleNumberBox.TabIndex = 2;
            this.angleNumberBox.ValueChanged += new System.EventHandler(this.angleNumberBox_ValueChanged);
            // 
            // angleLabel
            // 
            this.angleLabel.Font = this.Font;
            this.angleLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("taperAmountLabel.Image")));
            this.angleLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.angleLabel.BackColor = System.Drawing.Color.Transparent;
            this.angleLabel.Location = new System.Drawing.Point(0, 27);
            this.angleLabel.Name = "taperAmountLabel";
            this.angleLabel.Size = new System.Drawing.Size(24, 24);
            this.angleLabel.TabIndex = 7;
            // 
            // tangencyLabel
            // 
            this.tangencyLabel.AutoSize = true;
            this.tangencyLabel.Location = new System.Drawing.Point(4, 64);
            this.tangencyLabel.Name = "tangencyLabel";
            this.tangencyLabel.Size = new System.Drawing.Size(35, 13);
            this.tangencyLabel.TabIndex = 11;
            this.tangencyLabel.Text = "Tangency Type";
            // 
            // tangencyCombo
            // 
            this.tangencyCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.tangencyCombo.FormattingEnabled = true;
            this.tangencyCombo.Location = new System.Drawing.Point(36, 84);
            this.tangencyCombo.Name = "tangencyCombo";
            this.tangencyCombo.Size = new System.Drawing.Size(130, 21);
            this.tangencyCombo.TabIndex = 12;
            this.tangencyCombo.SelectedIndexChanged += new System.EventHandler(this.tangencyCombo_SelectedIndexChanged);
            // 
            // UITangencyOverrideGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tangencyCombo);
            this.Controls.Add(this.tangencyLabel);
            this.Controls.Add(this.strengthNumberBox);
            this.Controls.Add(this.angleNumberBox);
            this.Controls.Add(this.angleLabel);
            this.Controls.Add(this.strengthLabel);
            this.Controls.Add(this.constraintOffsetNumberBox);
            this.Controls.Add(this.constraintOffsetLabel);
            this.Name = "UITangencyOverrideGroup";
            this.Size = new System.Drawing.Size(215, 199);
            ((System.ComponentModel.ISupportInitialize)(this.constraintOffsetNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.strengthNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.angleNumberBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label constraintOffsetLabel;
        private ParsedNumberBox constraintOffsetNumberBox;
        private ParsedNumberBox strengthNumberBox;
        private System.Windows.Forms.Label strengthLabel;
        private ParsedNumberBox angleNumberBox;
        private System.Windows.Forms.Label angleLabel;
        private System.Windows.Forms.Label tangencyLabel;
        private System.Windows.Forms.ComboBox tangencyCombo;
    }
}
