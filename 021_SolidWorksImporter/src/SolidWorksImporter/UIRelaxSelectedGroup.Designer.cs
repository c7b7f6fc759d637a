using Teltazo.SolidWorks.Utilities;

namespace SolidWorksImporter {
	partial class UIRelaxSelectedGroup {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public ParsedNumberBox strengthBox;
		public System.Windows.Forms.CheckBox perimeterRelaxCheckBox;
		private System.Windows.Forms.Label strengthLabel;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIRelaxSelectedGroup));
			this.strengthLabel = new System.Windows.Forms.Label();
			this.strengthBox = new ParsedNumberBox();
			this.perimeterRelaxCheckBox = new System.Windows.Forms.CheckBox();

			// Show the slider
			this.strengthBox.HasSlider = true;

			((System.ComponentModel.ISupportInitialize)(this.strengthBox)).BeginInit();
			this.SuspendLayout();
			// 
			// Font
			// 
			this.Font = SwUtilities.GetDialogFont();
			// 
			// strengthBox
			// 
			this.strengthBox.TypeOfUnits = Teltazo.SolidWorks.Utilities.UnitsTextBox.UnitType.Integer;
			this.strengthBox.DecimalPlaces = 4;
			this.strengthBox.Location = new System.Drawing.Point(36, 10);
			this.strengthBox.Name = "strengthBox";
			this.strengthBox.Size = new System.Drawing.Size(130, 20);
			this.strengthBox.TabIndex = 0;
			this.strengthBox.Value = relaxSelectedCmd.SmoothingPasses;
			this.strengthBox.ValueChanged += new System.EventHandler(this.SmoothingPasses_ValueChanged);
			this.strengthBox.Minimum = 0;
			this.strengthBox.Maximum = 300;
			this.strengthBox.Increment = 2;
			// 
			// perimeterRelaxCheckBox
			// 
			this.perimeterRelaxCheckBox.Text = "Relax By Vertex Edge Perimeter";
			this.perimeterRelaxCheckBox.Location = new System.Drawing.Point(36, 40);
			this.perimeterRelaxCheckBox.Name = "perimeterRelaxCheckBox";
			this.perimeterRelaxCheckBox.AutoSize = true;
			this.perimeterRelaxCheckBox.TabIndex = 0;
			this.perimeterRelaxCheckBox.Checked = false;
			this.perimeterRelaxCheckBox.CheckedChanged += new System.EventHandler(this.PerimeterRelax_CheckedChanged);
			// 
			// strengthLabel
			// 
			this.strengthLabel.Font = this.Font;
			this.strengthLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("strengthLabel.Image")));
			this.strengthLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.strengthLabel.BackColor = System.Drawing.Color.Transparent;
			this.strengthLabel.Location = new System.Drawing.Point(0, 2);
			this.strengthLabel.Name = "strengthLabel";
			this.strengthLabel.Size = new System.Drawing.Size(24, 24);
			this.strengthLabel.TabIndex = 5;
			// 
			// UIRelaxGroup
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.strengthLabel);
			this.Controls.Add(this.perimeterRelaxCheckBox);
			this.Controls.Add(this.strengthBox);
			((System.ComponentModel.ISupportInitialize)(this.strengthBox)).EndInit();
			this.Name = "UIRelaxGroup";
			this.Size = new System.Drawing.Size(272, 273);
			this.ResumeLayout(false);
		}

		#endregion
	}
}
