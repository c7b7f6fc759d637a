using System.Windows.Forms;
using Teltazo.VPGASubObjectCommands;
namespace SolidWorksImporter
{
    partial class UIEdgeExtrudeGroup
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIEdgeExtrudeGroup));
            this.extrudeDistanceLabel = new System.Windows.Forms.Label();
            this.extrudeWidhtScaleLabel = new System.Windows.Forms.Label();
            this.extrudeDistNumberBox = new SolidWorksImporter.ParsedNumberBox();
            this.extrudeWidthNumBox = new SolidWorksImporter.ParsedNumberBox();
            this.normalTypeCombo = new System.Windows.Forms.ComboBox();
            this.normalTypeLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.extrudeDistNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.extrudeWidthNumBox)).BeginInit();
            this.SuspendLayout();
            // 
            // SWControl
            // 
            this.Font = SwUtilities.GetDialogFont();
            // 
            // extrudeWidthNumBox
            // 
            this.extrudeWidthNumBox.TypeOfUnits = Teltazo.VPGATopLevelObjects.UnitsTextBox.UnitType.Percent;
            // 
            // extrudeDistanceLabel
            // 
            this.extrudeDistanceLabel.Font = this.Font;
            this.extrudeDistanceLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("extrudeDistanceLabel.Image")));
            this.extrudeDistanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.extrudeDistanceLabel.BackColor = System.Drawing.Color.Transparent;
            this.extrudeDistanceLabel.Location = new System.Drawing.Point(0, -1);
            this.extrudeDistanceLabel.Name = "extrudeDistanceLabel";
            this.extrudeDistanceLabel.Size = new System.Drawing.Size(24, 24);
            this.extrudeDistanceLabel.TabIndex = 4;
            // 
            // extrudeWidhtScaleLabel
            // 
            this.extrudeWidhtScaleLabel.Font = this.Font;
            this.extrudeWidhtScaleLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("extrudeWidhtScaleLabel.Image")));
            this.extrudeWidhtScaleLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.extrudeWidhtScaleLabel.BackColor = System.Drawing.Color.Transparent;
            this.extrudeWidhtScaleLabel.Location = new System.Drawing.Point(0, 28);
            this.extrudeWidhtScaleLabel.Name = "extrudeWidhtScaleLabel";
            this.extrudeWidhtScaleLabel.Size = new System.Drawing.Size(24, 24);
            this.extrudeWidhtScaleLabel.TabIndex = 16;
            // 
            // extrudeDistNumberBox
            // 
            this.extrudeDistNumberBox.Location = new System.Drawing.Point(38, 4);
            this.extrudeDistNumberBox.Name = "extrudeDistNumberBox";
            this.extrudeDistNumberBox.Size = new System.Drawing.Size(130, 20);
            this.extrudeDistNumberBox.TabIndex = 0;
            this.extrudeDistNumberBox.ValueChanged += new System.EventHandler(this.extrudeDistNumberBox_ValueChanged);
            // 
            // extrudeWidthNumBox
            // 
            this.extrudeWidthNumBox.Location = new System.Drawing.Point(38, 33);
            this.extrudeWidthNumBox.Name = "extrudeWidthNumBox";
            this.extrudeWidthNumBox.Size = new System.Drawing.Size(130, 20);
            this.extrudeWidthNumBox.TabIndex = 1;
            this.extrudeWidthNumBox.ValueChanged += new System.EventHandler(this.extrudeWidthNumBox_ValueChanged);
            // 
            // normalTypeCombo
            // 
            this.normalTypeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.normalTypeCombo.FormattingEnabled = true;
            this.normalTypeCombo.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.normalTypeCombo.Location = new System.Drawing.Point(38, 81);
            this.normalTypeCombo.Name = "normalTypeCombo";
            this.normalTypeCombo.Size = new System.Drawing.Size(129, 21);
            this.normalTypeCombo.TabIndex = 3;
            this.normalTypeCombo.SelectedIndexChanged += new System.EventHandler(this.normalTypeCombo_SelectedIndexChanged);
            // 
            // normalTypeLabel
            // 
            this.normalTypeLabel.AutoSize = true;
            this.normalTypeLabel.Location = new System.Drawing.Point(3, 61);
            this.normalTypeLabel.Name = "normalTypeLabel";
            this.normalTypeLabel.Size = new System.Drawing.Size(67, 13);
            this.normalTypeLabel.TabIndex = 23;
            this.normalTypeLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIEdgeExtrude_NormalType;
            // 
            // UIEdgeExtrudeGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.normalTypeLabel);
            this.Controls.Add(this.normalTypeCombo);
            this.Controls.Add(this.extrudeWidthNumBox);
            this.Controls.Add(this.extrudeDistNumberBox);
            this.Controls.Add(this.extrudeWidhtScaleLabel);
            this.Controls.Add(this.extrudeDistanceLabel);
            this.Name = "UIEdgeExtrudeGroup";
            this.Size = new System.Drawing.Size(200, 300);
            ((System.ComponentModel.ISupportInitialize)(this.extrudeDistNumberBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.extrudeWidthNumBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private Label extrudeDistanceLabel;
        private Label extrudeWidhtScaleLabel;
        private ParsedNumberBox extrudeDistNumberBox;
        private ParsedNumberBox extrudeWidthNumBox;
        private ComboBox normalTypeCombo;
        private Label normalTypeLabel;
    }
}
