using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGAMeshCmdModes;

namespace SolidWorksImporter
{
	partial class UINormalPushGroup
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UINormalPushGroup));
			this.distanceLabel = new System.Windows.Forms.Label();
			
			this.distanceNumberBox = new ParsedNumberBox();
			((System.ComponentModel.ISupportInitialize)(this.distanceNumberBox)).BeginInit();
			
			this.SuspendLayout();

			this.Font = SwUtilities.GetDialogFont();

			// 
			// distanceNumberBox
			// 
			this.distanceNumberBox.HasSlider = true;
			this.distanceNumberBox.HasSpinner = true;
			this.distanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
            this.distanceNumberBox.BackColor = System.Drawing.Color.White;
			this.distanceNumberBox.Location = new System.Drawing.Point(36,3);
			this.distanceNumberBox.Name = "distanceNumberBox";
			this.distanceNumberBox.Size = new System.Drawing.Size(130, 20);
			this.distanceNumberBox.TabIndex = 0;
			this.distanceNumberBox.ValueChanged += new System.EventHandler(this.distanceNumberBox_ValueChanged);
			// 
			// distanceLabel
			// 
			this.distanceLabel.Font = this.Font;
			this.distanceLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
			this.distanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.distanceLabel.BackColor = System.Drawing.Color.Transparent;
			this.distanceLabel.Location = new System.Drawing.Point(0,-2);
			this.distanceLabel.Name = "distanceLabel";
			this.distanceLabel.Size = new System.Drawing.Size(24, 24);
			this.distanceLabel.TabIndex = 10;
			// 
			// UINormalPushGroup
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.distanceNumberBox);
			this.Controls.Add(this.distanceLabel);

			this.Name = "UINormalPushGroup";
			this.Size = new System.Drawing.Size(215, 260);
			((System.ComponentModel.ISupportInitialize)(this.distanceNumberBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion Component Designer generated code
		private System.Windows.Forms.Label distanceLabel;
		private ParsedNumberBox distanceNumberBox;
	}
}
