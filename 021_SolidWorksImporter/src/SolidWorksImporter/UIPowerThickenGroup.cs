/*
 * Builds and runs a settings panel for a thicken operation on a SolidWorks feature. The
 * constructor lays out the controls, and then InitControls sets thicken flags on the shared
 * BrepShellCmd and loads its values into the number boxes. Every edit handler clears any preview,
 * writes one value back to that command, and repaints the views. The quick and full preview
 * buttons ask CommonShellThicken to rebuild its preview. Only the full preview copies the minimum,
 * maximum and average measurements back into the read-only boxes. The IgnoreNotifications flag is
 * shared so that filling the boxes from code does not trigger the handlers.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;

using System.Runtime.CompilerServices;

using Teltazo.SolidsSharp.Core;

using Teltazo.SolidsSharp.Brep;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics.Core;

using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands.Brep;
using SolidWorksImporter;
using SubdivisionEditor;

using Teltazo.CoreBrep;
using SolidWorksTools;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksImporter
{
	/// <summary>
	/// Panel whose controls all read and write the single BrepShellCmd held by CommonObject.
	/// </summary>
	public class UIPowerThickenGroup:UIPrimitiveBase
	{
		public CommonShellThicken CommonObject
		{
			get	
			{
				// Created on first access and reused afterwards, so ShellMode and every handler
				// work on the same command and its previews.
				if(m_commonObject == null)
				{
					m_commonObject = new CommonShellThicken("PowerThicken");
				}
				
				return m_commonObject;
			}
		}

		/// <summary>
		/// While this is true, the value and check handlers return at once, so loading values from
		/// code neither clears previews nor writes back to the command.
		/// </summary>
		public bool IgnoreNotifications { get; set; }

		public BrepShellCmd ShellMode {get{return CommonObject.ShellMode;}}
		
		public Feature m_feature;
        CommonShellThicken m_commonObject;

		private System.ComponentModel.IContainer components;
        private ParsedNumberBox shellDistanceNumberBox;
        private System.Windows.Forms.Label distanceLabel;
        private ParsedNumberBox quadSizeNumberBox;
        private ParsedNumberBox clearenceNumberBox;
        private System.Windows.Forms.Label quadSizeLabel;
        private System.Windows.Forms.Label clearenceLabel;
        private Button showQuickPreviewCheck;
        private Button showFullPreviewCheck;
        private CheckBox offsetToOutsideCheck;
        private System.Windows.Forms.Label statsLabel;
        private System.Windows.Forms.Label minDistanceLabel;
        private ParsedNumberBox minDistanceNumberBox;
        private System.Windows.Forms.Label averageDistanceLabel;
        private ParsedNumberBox averageDistanceNumberBox;
        private System.Windows.Forms.Label maxDistanceLabel;
        private ParsedNumberBox maxDistanceNumberBox;

		public UIPowerThickenGroup(Feature feat)
		{
			m_feature = feat;

			InitializeComponent();

			// Applied after InitializeComponent so that it replaces any colour set during layout.
			BackColor = Addin.backColor;

			InitControls();
		}


		private void InitControls()
		{
			BrepShellCmd mode = ShellMode;

			// These flags are set each time the panel is initialised, before any value is read
			// from the command.
			mode.IgnoreShellFaces = true;
			mode.Thicken = true;

            // Turns on editing mode for the global open context while the panel is in use.
            OpenContext cont = Global.OpenContext;
            cont.IsEditingMode = true;
			
			if(mode != null)
			{
				IgnoreNotifications = true;

				try
				{
					// The range is opened before Value is assigned, and the 0.0000001 lower bound
					// is set only afterwards. This order lets a stored distance of 0 load before
					// the tighter floor applies.
					shellDistanceNumberBox.Minimum = 0;

					shellDistanceNumberBox.Maximum = 100000;

					shellDistanceNumberBox.Value = (decimal) mode.ShellDistance.DistanceInUnits ;

					shellDistanceNumberBox.Minimum = 0.0000001M;

					shellDistanceNumberBox.Increment = 0.1M;

					quadSizeNumberBox.Minimum = 0.01M;

					quadSizeNumberBox.Maximum = 10;

					quadSizeNumberBox.Increment = 0.1M;

					quadSizeNumberBox.Value = (decimal) mode.QuadSizePercentage;

					clearenceNumberBox.Minimum = 1;

					clearenceNumberBox.Maximum = 200;

					clearenceNumberBox.Increment = 10;

					clearenceNumberBox.Value = (decimal) mode.ClearencePercentage;

					offsetToOutsideCheck.Checked = mode.ShellOutward;

					// These boxes are disabled display fields that show the measurements held by
					// the command.
					minDistanceNumberBox.Value = (decimal) mode.MinimumDistance.DistanceInUnits;

					maxDistanceNumberBox.Value = (decimal) mode.MaximumDistance.DistanceInUnits;

					averageDistanceNumberBox.Value = (decimal) mode.AverageDistance.DistanceInUnits;


	                IwToolTip toolTip = new IwToolTip();
			
					toolTip.SetToolTip(distanceLabel,CommandStrings.UIShell_Distance);
					toolTip.SetToolTip(shellDistanceNumberBox,CommandStrings.UIShell_Distance);

					toolTip.SetToolTip(quadSizeLabel,CommandStrings.UIShell_QuadSize);
					toolTip.SetToolTip(quadSizeNumberBox,CommandStrings.UIShell_QuadSize);
					toolTip.SetToolTip(offsetToOutsideCheck,CommandStrings.UIShell_Outside);

					toolTip.SetToolTip(clearenceLabel,CommandStrings.UIShell_Clearence);
					toolTip.SetToolTip(clearenceNumberBox,CommandStrings.UIShell_Clearence);
				}
				finally
				{
					// Resetting the flag in finally keeps the handlers working even if loading a
					// value throws.
					IgnoreNotifications = false;
				}
			}
		}


		private void offsetToOutside_CheckedChanged(object sender, EventArgs e)
		{
			if(IgnoreNotifications)
				return;

			// The preview is cleared before the direction changes, so a preview built for the old
			// direction is not left on screen.
			CommonObject.ClearPreviews(false);

			bool val = offsetToOutsideCheck.Checked;
			ShellMode.ShellOutward = val;

			Global.RepaintAllViews();
			GlobalFramework.UICallback.RepaintMainWindow();
		}


        private void quickPreview_Click(object sender, EventArgs e)
        {
            // Hides the computed result brep and turns display back on for the SolidWorks bodies
            // tagged by PersistentIDS, and only then builds the quick preview.
            BrepNode brep = CommonShellThicken.GetResultBrep();
            brep.IsVisible = false;
            foreach (SolidWorks.Interop.sldworks.Body2 body in SwUtilities.GetTagStringBodies(ShellMode.PersistentIDS))
            {
                body.DisableDisplay = false;
            }
            
            Addin.SubDEditor.DrawEveryBrep = false;

            BrepShellCmd mode = ShellMode;

            CommonObject.UpdateQuickPreview();

            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }


		private void fullPreview_Click(object sender, EventArgs e)
		{
			// Unlike the quick preview, this handler respects the notification guard.
			if(IgnoreNotifications)
				return;

			CommonObject.UpdateFullPreview();

			// The measurements are read only after UpdateFullPreview, so the boxes show results
			// for the preview just built.
			minDistanceNumberBox.Value = (decimal) ShellMode.MinimumDistance.DistanceInUnits;
			maxDistanceNumberBox.Value = (decimal) ShellMode.MaximumDistance.DistanceInUnits;
			averageDistanceNumberBox.Value = (decimal) ShellMode.AverageDistance.DistanceInUnits;

			// Re-enables repainting before the repaint calls below, so those calls take effect.
			Global.RepaintAllViewsDisabled = false ;
			Global.RepaintAllViews();
			GlobalFramework.UICallback.RepaintMainWindow();
		}


        private void shellDistanceNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if(IgnoreNotifications)
				return;

			CommonObject.ClearPreviews(false);

            Addin.SubDEditor.DrawEveryBrep = false;
			
			// The command is updated only when this box raised the event. Previews are cleared for
			// any sender.
			if(sender as ParsedNumberBox == shellDistanceNumberBox)
			{
                // Reads the part document's length-unit preference and maps it to IwUnits. The
                // entered value is then converted and divided by the millimetre-to-document-units
                // scale before it is stored as a Distance.
                IwUnits docUnits = SwUtilities.SwToIwUnits((swLengthUnit_e)SwUtilities.GetPartModDoc().Extension.GetUserPreferenceInteger(47, 0));
                

                double scaleVal = PlatformContext.ConversionScale(IwUnits.eMillimeters, docUnits);

				ShellMode.ShellDistance = 
					new Distance(SwUtilities.SwToIwUnitValConvert((double)shellDistanceNumberBox.Value) / scaleVal);

				Global.RepaintAllViews();
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}


		private void clearenceNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if(IgnoreNotifications)
				return;

			CommonObject.ClearPreviews(false);

			if(sender as ParsedNumberBox == clearenceNumberBox)
			{
				// The percentage is stored as entered, with no unit conversion, unlike the shell
				// distance.
				ShellMode.ClearencePercentage = (double)clearenceNumberBox.Value;

				Global.RepaintAllViews();
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void quadSizeNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if(IgnoreNotifications)
				return;

			CommonObject.ClearPreviews(false);

			if(sender as ParsedNumberBox == quadSizeNumberBox)
			{
				// The quad size percentage is also copied straight across, within the 0.01 to 10
				// range set in InitControls.
				ShellMode.QuadSizePercentage = (double)quadSizeNumberBox.Value;

				Global.RepaintAllViews();
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}


		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Child components are released only on an explicit dispose, not when the finalizer
			// runs.
			if( disposing )
			{
			    if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Component Designer generated code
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
            this.offsetToOutsideCheck = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.shellDistanceNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.quadSizeNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.clearenceNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.minDistanceNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxDistanceNumberBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.averageDistanceNumberBox)).BeginInit();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            this.shellDistanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
            this.shellDistanceNumberBox.HasSlider = true;

            this.quadSizeNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Percent;
            this.quadSizeNumberBox.HasSlider = true;

            this.clearenceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Percent;
            this.clearenceNumberBox.HasSlider = true;

            this.minDistanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
            this.minDistanceNumberBox.HasSlider = false;
            this.minDistanceNumberBox.HasSpinner = false;
            this.minDistanceNumberBox.Enabled = false;

            this.maxDistanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
            this.maxDistanceNumberBox.HasSlider = false;
            this.maxDistanceNumberBox.HasSpinner = false;
            this.maxDistanceNumberBox.Enabled = false;

            this.averageDistanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
            this.averageDistanceNumberBox.HasSlider = false;
            this.averageDistanceNumberBox.HasSpinner = false;
            this.averageDistanceNumberBox.Enabled = false;

            this.shellDistanceNumberBox.Location = new System.Drawing.Point(36, 4);
            this.shellDistanceNumberBox.Name = "shellDistanceNumberBox";
            this.shellDistanceNumberBox.Size = new System.Drawing.Size(130, 20);
            this.shellDistanceNumberBox.TabIndex = 0;
            this.shellDistanceNumberBox.ValueChanged += new System.EventHandler(this.shellDistanceNumberBox_ValueChanged);

            this.distanceLabel.Font = this.Font;
            this.distanceLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
            this.distanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.distanceLabel.BackColor = System.Drawing.Color.Transparent;
            

            this.distanceLabel.Location = new System.Drawing.Point(0, 0);
            this.distanceLabel.Name = "distanceLabel";
            this.distanceLabel.Size = new System.Drawing.Size(24, 24);
            this.distanceLabel.TabIndex = 6;


            this.quadSizeNumberBox.Location = new System.Drawing.Point(36, 34);
            this.quadSizeNumberBox.Name = "shellDistanceNumberBox";
            this.quadSizeNumberBox.Size = new System.Drawing.Size(130, 20);
            this.quadSizeNumberBox.TabIndex = 0;
            this.quadSizeNumberBox.ValueChanged += new System.EventHandler(this.quadSizeNumberBox_ValueChanged);

            this.quadSizeLabel.Font = this.Font;
            this.quadSizeLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
            this.quadSizeLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.quadSizeLabel.BackColor = System.Drawing.Color.Transparent;
            

            this.quadSizeLabel.Location = new System.Drawing.Point(0, 30);
            this.quadSizeLabel.Name = "distanceLabel";
            this.quadSizeLabel.Size = new System.Drawing.Size(24, 24);
            this.quadSizeLabel.TabIndex = 6;


            this.clearenceNumberBox.Location = new System.Drawing.Point(36, 64);
            this.clearenceNumberBox.Name = "clearenceNumberBox";
            this.clearenceNumberBox.Size = new System.Drawing.Size(130, 20);
            this.clearenceNumberBox.TabIndex = 0;
            this.clearenceNumberBox.ValueChanged += new System.EventHandler(this.clearenceNumberBox_ValueChanged);

            this.clearenceLabel.Font = this.Font;
            this.clearenceLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
            this.clearenceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.clearenceLabel.BackColor = System.Drawing.Color.Transparent;
            

            this.clearenceLabel.Location = new System.Drawing.Point(0, 60);
            this.clearenceLabel.Name = "clearenceLabel";
            this.clearenceLabel.Size = new System.Drawing.Size(24, 24);
            this.clearenceLabel.TabIndex = 6;

            this.offsetToOutsideCheck.Font = this.Font;
            this.offsetToOutsideCheck.Checked = false;
            this.offsetToOutsideCheck.AutoSize = true;
            this.offsetToOutsideCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.offsetToOutsideCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.offsetToOutsideCheck.Location = new System.Drawing.Point(7, 95);
            this.offsetToOutsideCheck.Size = new System.Drawing.Size(91, 17);
            this.offsetToOutsideCheck.TabIndex = 11;
            this.offsetToOutsideCheck.Text = "Thicken To Outside";
            this.offsetToOutsideCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.offsetToOutsideCheck.UseVisualStyleBackColor = true;
            this.offsetToOutsideCheck.CheckedChanged += new System.EventHandler(this.offsetToOutside_CheckedChanged);

            this.showQuickPreviewCheck.Font = this.Font;
            this.showQuickPreviewCheck.AutoSize = true;
            this.showQuickPreviewCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.showQuickPreviewCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.showQuickPreviewCheck.Location = new System.Drawing.Point(7, 125);
            this.showQuickPreviewCheck.Size = new System.Drawing.Size(90, 17);
            this.showQuickPreviewCheck.TabIndex = 11;
            this.showQuickPreviewCheck.Text = "Quick Preview";
            this.showQuickPreviewCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.showQuickPreviewCheck.UseVisualStyleBackColor = true;
            this.showQuickPreviewCheck.Click += new System.EventHandler(this.quickPreview_Click);

            this.showFullPreviewCheck.Font = this.Font;
            this.showFullPreviewCheck.AutoSize = true;
            this.showFullPreviewCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.showFullPreviewCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.showFullPreviewCheck.Location = new System.Drawing.Point(105, 125);
            this.showFullPreviewCheck.Size = new System.Drawing.Size(90, 17);
            this.showFullPreviewCheck.TabIndex = 11;
            this.showFullPreviewCheck.Text = "Full Preview";
            this.showFullPreviewCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.showFullPreviewCheck.UseVisualStyleBackColor = true;
            this.showFullPreviewCheck.Click += new System.EventHandler(this.fullPreview_Click);

            this.statsLabel.Font = this.Font;

            statsLabel.Text = "Thicken Result Measurements:";
            this.statsLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.statsLabel.BackColor = System.Drawing.Color.Transparent;

            this.statsLabel.Location = new System.Drawing.Point(15, 160);
            this.statsLabel.Name = "distanceLabel";
            this.statsLabel.Size = new System.Drawing.Size(200, 24);
            this.statsLabel.TabIndex = 6;

            this.minDistanceLabel.Font = this.Font;

            minDistanceLabel.Text = "Minimum:";
            this.minDistanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.minDistanceLabel.BackColor = System.Drawing.Color.Transparent;

            this.minDistanceLabel.Location = new System.Drawing.Point(10, 185);
            this.minDistanceLabel.Name = "distanceLabel";
            this.minDistanceLabel.Size = new System.Drawing.Size(60, 24);
            this.minDistanceLabel.TabIndex = 6;

            this.minDistanceNumberBox.Location = new System.Drawing.Point(76, 185);
            this.minDistanceNumberBox.Name = "shellDistanceNumberBox";
            this.minDistanceNumberBox.Size = new System.Drawing.Size(90, 20);
            this.minDistanceNumberBox.TabIndex = 0;


            this.maxDistanceLabel.Font = this.Font;

            maxDistanceLabel.Text = "Maximum:";
            this.maxDistanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.maxDistanceLabel.BackColor = System.Drawing.Color.Transparent;

            this.maxDistanceLabel.Location = new System.Drawing.Point(10, 215);
            this.maxDistanceLabel.Name = "distanceLabel";
            this.maxDistanceLabel.Size = new System.Drawing.Size(60, 24);
            this.maxDistanceLabel.TabIndex = 6;

            this.maxDistanceNumberBox.Location = new System.Drawing.Point(76, 215);
            this.maxDistanceNumberBox.Name = "shellDistanceNumberBox";
            this.maxDistanceNumberBox.Size = new System.Drawing.Size(90, 20);
            this.maxDistanceNumberBox.TabIndex = 0;

            this.averageDistanceLabel.Font = this.Font;

            averageDistanceLabel.Text = "Average:";
            this.averageDistanceLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.averageDistanceLabel.BackColor = System.Drawing.Color.Transparent;

            this.averageDistanceLabel.Location = new System.Drawing.Point(10, 245);
            this.averageDistanceLabel.Name = "distanceLabel";
            this.averageDistanceLabel.Size = new System.Drawing.Size(60, 24);
            this.averageDistanceLabel.TabIndex = 6;

            this.averageDistanceNumberBox.Location = new System.Drawing.Point(76, 245);
            this.averageDistanceNumberBox.Name = "shellDistanceNumberBox";
            this.averageDistanceNumberBox.Size = new System.Drawing.Size(90, 20);
            this.averageDistanceNumberBox.TabIndex = 0;


            // 
            // UIThickenGroup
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

            this.Controls.Add(this.minDistanceLabel);
            this.Controls.Add(this.minDistanceNumberBox);

            this.Controls.Add(this.maxDistanceLabel);
            this.Controls.Add(this.maxDistanceNumberBox);

            this.Controls.Add(this.averageDistanceLabel);
            this.Controls.Add(this.averageDistanceNumberBox);

            this.Controls.Add(this.statsLabel);

            this.Name = "UIThickenGroup";
            this.Size = new System.Drawing.Size(200, 300);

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
