/*
 * A panel of Windows Forms controls that edits a shrink-wrap command, reached through ShrinkWrap:
 * its number of levels, output type, curvature grouping, preview and level colouring. Settings
 * flow both ways. When the command raises PropertyChanged, the matching controls are updated. When
 * the user edits a control, its handler writes to the command and repaints the main window. The
 * shared m_inInit flag marks changes made by code, so the level and output-type handlers don't
 * write those values back to the command.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Teltazo.VPGATopLevelObjects;
using VPGASubObjectCommands = Teltazo.VPGASubObjectCommands;

namespace SolidWorksImporter {
	public partial class UIInterpolateGroup : SwUserControl {
		/// <summary>
		/// True only while code is pushing command values into controls. Only the level box and
		/// radio handlers check it; the check box handlers ignore it.
		/// </summary>
		private bool m_inInit = false;
		/// <summary>
		/// The as-cast gives null when the object being edited is not a VPGASubDObject.
		/// </summary>
		private VPGASubDObject Subd { get { return Global.CurrentEditingObject as VPGASubDObject; } }

		/// <summary>
		/// The PropertyChanged subscription happens only if a command exists; with none, the
		/// controls keep their designer defaults.
		/// </summary>
		public UIInterpolateGroup() {
			InitializeComponent();
			this.BackColor = SubdivisionEditor.Addin.backColor;

			InitControls();

			VPGASubObjectCommands.ShrinkWrapCmd shrinkWrap = ShrinkWrap;
			if (shrinkWrap != null) {
				shrinkWrap.PropertyChanged += new PropertyChangedEventHandler(InterpolateMode_PropertyChanged);
			}
		}

		/// <summary>
		/// For NumberLevels, the subdivision level is also raised to at least the new count. For
		/// example, level 2 with NumberLevels 3 becomes 3, while level 4 stays 4.
		/// </summary>
		private void InterpolateMode_PropertyChanged(object sender, PropertyChangedEventArgs e) {
			VPGASubObjectCommands.ShrinkWrapCmd shrink = sender as VPGASubObjectCommands.ShrinkWrapCmd;
			if (shrink != null) {
				if (e.PropertyName == "NumberLevels") {
					m_inInit = true;
					interpLevelsNumberBox.Value = shrink.NumberLevels;

					Subd.SubdivisionLevel = Math.Max(Subd.SubdivisionLevel, shrink.NumberLevels);
					m_inInit = false;

					return;
				}


				// Checking one radio unchecks its siblings, which raises their CheckedChanged too;
				// m_inInit mutes every one of them. Any type other than Default or Bake_Into_LOD
				// selects the offset radio.
				if (e.PropertyName == "ShrinkWrapType") {
					m_inInit = true;
					if(shrink.ShrinkWrapType == Teltazo.SolidsSharp.Polygon.IwShrinkWrapType.Default) defaultInterpRadio.Checked = true;
					else if(shrink.ShrinkWrapType == Teltazo.SolidsSharp.Polygon.IwShrinkWrapType.Bake_Into_LOD) lodInterpRadio.Checked = true;
					else offsetInterpRadio.Checked = true;
					m_inInit = false;
				}
			}
		}

		/// <summary>
		/// Limits the level box to whole steps from 0 to 4. m_inInit is cleared before the two
		/// check boxes are set, so a value that differs from the designer default (optimization on,
		/// colouring off) fires that box's handler and is written back.
		/// </summary>
		private void InitControls() {
			VPGASubObjectCommands.ShrinkWrapCmd shrink = ShrinkWrap;

			if (shrink != null) {
				m_inInit = true;
				interpLevelsNumberBox.Increment      = 1;
				interpLevelsNumberBox.Minimum        = 0;
				interpLevelsNumberBox.Maximum        = 4;
				interpLevelsNumberBox.Value          = shrink.NumberLevels;
				interpLevelsNumberBox.HasSpinner     = true;

				IwToolTip tips = new IwToolTip();
				tips.SetToolTip(interpLevelsLabel,        VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInterpoaltionNumberBox_Sections);
				tips.SetToolTip(interpLevelsNumberBox,    VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInterpoaltionNumberBox_Sections);
				tips.SetToolTip(defaultInterpRadio,       VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInterpolation_Default);
				tips.SetToolTip(offsetInterpRadio,        VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInterpolation_Offset);
				tips.SetToolTip(lodInterpRadio,           VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInterpolation_LOD);
				tips.SetToolTip(optimizationCheck,        VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInterpolation_Optimization);
				tips.SetToolTip(levelColoringCheck,       VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInterpolation_LevelColoring);
				m_inInit = false;

				optimizationCheck.Checked            = shrink.CurvatureGrouping;
				levelColoringCheck.Checked           = shrink.SubDExec.ShrinkWrapShowColors;
			}
		}

		/// <summary>
		/// The cast to int matches the box's integer unit type and step of 1.
		/// </summary>
		private void interpLevelsNumberBox_ValueChanged(object sender, System.EventArgs e) {
			ParsedNumberBox control = sender as ParsedNumberBox;
			VPGASubObjectCommands.ShrinkWrapCmd shrink = ShrinkWrap;

			if (!m_inInit && control == interpLevelsNumberBox) {
				shrink.NumberLevels         = (int)control.Value;
				if (shrink.ShowPreview) {
					VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
				}
			}
		}

		/// <summary>
		/// The test on control.Checked means only the radio being turned on writes a type, not the
		/// one being turned off.
		/// </summary>
		private void defaultInterpRadio_CheckedChanged(object sender, System.EventArgs e) {
			RadioButton control = sender as RadioButton;
			VPGASubObjectCommands.ShrinkWrapCmd shrink = ShrinkWrap;

			if (!m_inInit && control == defaultInterpRadio && control.Checked) {
				shrink.ShrinkWrapType = Teltazo.SolidsSharp.Polygon.IwShrinkWrapType.Default;
				if (shrink.ShowPreview) {
					VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
				}
			}
		}

		private void offsetInterpRadio_CheckedChanged(object sender, System.EventArgs e) {
			RadioButton control = sender as RadioButton;
			VPGASubObjectCommands.ShrinkWrapCmd shrink = ShrinkWrap;

			if (!m_inInit && control == offsetInterpRadio && control.Checked) {
				shrink.ShrinkWrapType = Teltazo.SolidsSharp.Polygon.IwShrinkWrapType.Bake_To_Offset;
				if (shrink.ShowPreview) {
					VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
				}
			}
		}

		private void lodInterpRadio_CheckedChanged(object sender, System.EventArgs e) {
			RadioButton control = sender as RadioButton;
			VPGASubObjectCommands.ShrinkWrapCmd shrink = ShrinkWrap;

			if (!m_inInit && control == lodInterpRadio && control.Checked) {
				shrink.ShrinkWrapType = Teltazo.SolidsSharp.Polygon.IwShrinkWrapType.Bake_Into_LOD;
				if (shrink.ShowPreview) {
					VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
				}
			}
		}

		/// <summary>
		/// Turning preview on raises the subdivision level to at least NumberLevels and switches to
		/// Combined display. The repaint runs in both states, so turning preview off also updates
		/// the view.
		/// </summary>
		private void showPreview_CheckedChanged(object sender, EventArgs e) {
			bool showPreview = showPreviewCheck.Checked;
			var shrink = ShrinkWrap;
			shrink.ShowPreview = showPreview;

			if (shrink.ShowPreview) {
				this.Subd.SubdivisionLevel = Math.Max(this.Subd.SubdivisionLevel, shrink.NumberLevels);
				Subd.DisplayMode = Teltazo.VPGATopLevelObjects.DisplayMode.Combined;
			}
			VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
		}

		/// <summary>
		/// While preview is on, this makes the same subdivision-level and display-mode adjustments
		/// as turning preview on.
		/// </summary>
		private void optimization_CheckedChanged(object sender, System.EventArgs e) {
			bool optimiz = optimizationCheck.Checked;
			VPGASubObjectCommands.ShrinkWrapCmd shrink = ShrinkWrap;
			shrink.CurvatureGrouping = optimiz;

			if (shrink.ShowPreview) {
				this.Subd.SubdivisionLevel = Math.Max(this.Subd.SubdivisionLevel, shrink.NumberLevels);
        Subd.DisplayMode = Teltazo.VPGATopLevelObjects.DisplayMode.Combined;
      }
			VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
		}

		/// <summary>
		/// The global ShowShrinkWrapAreas flag and the cache invalidation change only when the new
		/// value differs, so an unchanged value doesn't rebuild the cached info.
		/// </summary>
		private void levelColoring_CheckedChanged(object sender, EventArgs e) {
			bool show = levelColoringCheck.Checked;
			this.Subd.SubDExec.ShrinkWrapShowColors = show;

			if (show != Teltazo.VPGATopLevelObjects.OglCommon.ShowShrinkWrapAreas) {
				Teltazo.VPGATopLevelObjects.OglCommon.ShowShrinkWrapAreas = show;
				this.Subd.Invalidate(Teltazo.VPGAGraphManager.ValidationTypes.CacheAllInfo);
			}

			VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
		}

		#region Component Designer generated code

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Each check box's and radio's Checked default is set before its handler is attached, so
		/// these defaults trigger no handler. The level box's handler is attached here too, so
		/// InitControls relies on m_inInit when it sets Value.
		/// </summary>
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SolidWorksImporter.UIInterpolateGroup));
			this.interpLevelsLabel = new System.Windows.Forms.Label();
			this.outputTypeLabel = new System.Windows.Forms.Label();
			this.defaultInterpLabel = new System.Windows.Forms.Label();
			this.offsetInterpLabel = new System.Windows.Forms.Label();
			this.lodInterpLabel = new System.Windows.Forms.Label();
			this.interpLevelsNumberBox = new ParsedNumberBox();
			this.lodInterpRadio = new System.Windows.Forms.RadioButton();
			this.offsetInterpRadio = new System.Windows.Forms.RadioButton();
			this.defaultInterpRadio = new System.Windows.Forms.RadioButton();
			this.showPreviewCheck = new System.Windows.Forms.CheckBox();
			this.optimizationCheck = new System.Windows.Forms.CheckBox();
			this.levelColoringCheck = new System.Windows.Forms.CheckBox();
			((ISupportInitialize)(this.interpLevelsNumberBox)).BeginInit();
			this.SuspendLayout();
			this.Font = SwUtilities.GetDialogFont();
			// 
			// interpLevelsNumberBox
			// 
			this.interpLevelsNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Integer;
			this.interpLevelsNumberBox.AllowFunctions = false;
			this.interpLevelsNumberBox.HasSpinner = true;
			this.interpLevelsNumberBox.HasSlider = false;
			// 
			// outputTypeLabel
			// 
			this.outputTypeLabel.AutoSize = true;
			this.outputTypeLabel.Location = new System.Drawing.Point(4, 40);
			this.outputTypeLabel.Size = new System.Drawing.Size(35, 13);
			this.outputTypeLabel.TabIndex = 11;
			this.outputTypeLabel.Text = "Shrink Wrap Output Type:";
			// 
			// defaultInterpLabel
			// 
			this.defaultInterpLabel.AutoSize = true;
			this.defaultInterpLabel.Location = new System.Drawing.Point(55, 80);
			this.defaultInterpLabel.Size = new System.Drawing.Size(35, 13);
			this.defaultInterpLabel.TabIndex = 11;
			this.defaultInterpLabel.Text = "Default Shrink Wrap";
			// 
			// offsetInterpLabel
			// 
			this.offsetInterpLabel.AutoSize = true;
			this.offsetInterpLabel.Location = new System.Drawing.Point(55, 120);
			this.offsetInterpLabel.Size = new System.Drawing.Size(35, 13);
			this.offsetInterpLabel.TabIndex = 11;
			this.offsetInterpLabel.Text = "Bake into Offset";
			// 
			// lodInterpLabel
			// 
			this.lodInterpLabel.AutoSize = true;
			this.lodInterpLabel.Location = new System.Drawing.Point(55, 160);
			this.lodInterpLabel.Size = new System.Drawing.Size(35, 13);
			this.lodInterpLabel.TabIndex = 11;
			this.lodInterpLabel.Text = "Bake into Level of Detail";
			// 
			// interpLevelsLabel
			// 
			this.interpLevelsLabel.BackColor = System.Drawing.Color.Transparent;
			this.interpLevelsLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("interpLevelsLabel.BackgroundImage")));
			this.interpLevelsLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.interpLevelsLabel.BackColor = System.Drawing.Color.Transparent;
			this.interpLevelsLabel.Font = SwUtilities.GetDialogFont();
			this.interpLevelsLabel.Location = new System.Drawing.Point(0, -2);
			this.interpLevelsLabel.Name = "interpLevelsLabel";
			this.interpLevelsLabel.Size = new System.Drawing.Size(24, 24);
			this.interpLevelsLabel.TabIndex = 11;
			// 
			// interpLevelNumberBox
			// 
			this.interpLevelsNumberBox.BackColor = System.Drawing.Color.White;
			this.interpLevelsNumberBox.Location = new System.Drawing.Point(36, 3);
			this.interpLevelsNumberBox.Name = "interpLevelsNumberBox";
			this.interpLevelsNumberBox.Size = new System.Drawing.Size(130, 20);
			this.interpLevelsNumberBox.TabIndex = 1;
			this.interpLevelsNumberBox.ValueChanged += new System.EventHandler(this.interpLevelsNumberBox_ValueChanged);
			// 
			// lodInterpRadio
			// 
			this.lodInterpRadio.Appearance = System.Windows.Forms.Appearance.Button;
			this.lodInterpRadio.BackColor = System.Drawing.Color.Transparent;
			this.lodInterpRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("lodInterpRadio.BackgroundImage")));
			this.lodInterpRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.lodInterpRadio.BackColor = System.Drawing.Color.Transparent;
			this.lodInterpRadio.Font = this.Font;
			this.lodInterpRadio.Location = new System.Drawing.Point(17, 140);
			this.lodInterpRadio.Name = "lodInterpRadio";
			this.lodInterpRadio.Size = new System.Drawing.Size(35, 35);
			this.lodInterpRadio.TabIndex = 18;
			this.lodInterpRadio.UseVisualStyleBackColor = false;
			this.lodInterpRadio.CheckedChanged += new System.EventHandler(this.lodInterpRadio_CheckedChanged);
			// 
			// offsetInterpRadio
			// 
			this.offsetInterpRadio.Appearance = System.Windows.Forms.Appearance.Button;
			this.offsetInterpRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("offsetInterpRadio.BackgroundImage")));
			this.offsetInterpRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.offsetInterpRadio.BackColor = System.Drawing.Color.Transparent;
			this.offsetInterpRadio.Font = this.Font;
			this.offsetInterpRadio.Location = new System.Drawing.Point(17, 100);
			this.offsetInterpRadio.Name = "offsetInterpRadio";
			this.offsetInterpRadio.Size = new System.Drawing.Size(35, 35);
			this.offsetInterpRadio.TabIndex = 17;
			this.offsetInterpRadio.TabStop = true;
			this.offsetInterpRadio.UseVisualStyleBackColor = true;
			this.offsetInterpRadio.CheckedChanged += new System.EventHandler(this.offsetInterpRadio_CheckedChanged);
			// 
			// defaultInterpRadio
			// 
			this.defaultInterpRadio.Appearance = System.Windows.Forms.Appearance.Button;
			this.defaultInterpRadio.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("defaultInterpRadio.BackgroundImage")));
			this.defaultInterpRadio.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.defaultInterpRadio.BackColor = System.Drawing.Color.Transparent;
			this.defaultInterpRadio.Checked = true;
			this.defaultInterpRadio.Font = this.Font;
			this.defaultInterpRadio.Location = new System.Drawing.Point(17, 60);
			this.defaultInterpRadio.Name = "defaultInterpRadio";
			this.defaultInterpRadio.Size = new System.Drawing.Size(35, 35);
			this.defaultInterpRadio.TabIndex = 16;
			this.defaultInterpRadio.TabStop = true;
			this.defaultInterpRadio.UseVisualStyleBackColor = true;
			this.defaultInterpRadio.CheckedChanged += new System.EventHandler(this.defaultInterpRadio_CheckedChanged);
			// 
			// showPreviewCheck
			// 
			this.showPreviewCheck.Checked = false;
			this.showPreviewCheck.AutoSize = true;
			this.showPreviewCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.showPreviewCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.showPreviewCheck.Location = new System.Drawing.Point(7, 215);
			this.showPreviewCheck.Size = new System.Drawing.Size(91, 17);
			this.showPreviewCheck.TabIndex = 11;
			this.showPreviewCheck.Text = "Show Preview";
			this.showPreviewCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.showPreviewCheck.UseVisualStyleBackColor = true;
			this.showPreviewCheck.CheckedChanged += new System.EventHandler(this.showPreview_CheckedChanged);
			// 
			// levelColoring_CheckBox
			// 
			this.levelColoringCheck.Checked = false;
			this.levelColoringCheck.AutoSize = true;
			this.levelColoringCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.levelColoringCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.levelColoringCheck.Location = new System.Drawing.Point(100, 190);
			this.levelColoringCheck.Size = new System.Drawing.Size(91, 17);
			this.levelColoringCheck.TabIndex = 11;
			this.levelColoringCheck.Text = "Coloring";
			this.levelColoringCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.levelColoringCheck.UseVisualStyleBackColor = true;
			this.levelColoringCheck.CheckedChanged += new System.EventHandler(this.levelColoring_CheckedChanged);
			// 
			// optimization_CheckBox
			// 
			this.optimizationCheck.Checked = true;
			this.optimizationCheck.AutoSize = true;
			this.optimizationCheck.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.optimizationCheck.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.optimizationCheck.Location = new System.Drawing.Point(7, 190);
			this.optimizationCheck.Size = new System.Drawing.Size(91, 17);
			this.optimizationCheck.TabIndex = 11;
			this.optimizationCheck.Text = "Optimization";
			this.optimizationCheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.optimizationCheck.UseVisualStyleBackColor = true;
			this.optimizationCheck.CheckedChanged += new System.EventHandler(this.optimization_CheckedChanged);
			// 
			// UIinterpolateGroup
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.levelColoringCheck);
			this.Controls.Add(this.optimizationCheck);
			this.Controls.Add(this.showPreviewCheck);
			this.Controls.Add(this.lodInterpRadio);
			this.Controls.Add(this.offsetInterpRadio);
			this.Controls.Add(this.defaultInterpRadio);
			this.Controls.Add(this.interpLevelsLabel);
			this.Controls.Add(this.outputTypeLabel);
			this.Controls.Add(this.defaultInterpLabel);
			this.Controls.Add(this.offsetInterpLabel);
			this.Controls.Add(this.lodInterpLabel);
			this.Controls.Add(this.interpLevelsNumberBox);
			this.Name = "UIInterpolateGroup";
			this.Size = new System.Drawing.Size(215, 260);
			((ISupportInitialize)(this.interpLevelsNumberBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.CheckBox levelColoringCheck;
		private System.Windows.Forms.CheckBox optimizationCheck;
		private System.Windows.Forms.CheckBox showPreviewCheck;
		private ParsedNumberBox interpLevelsNumberBox;
		private System.Windows.Forms.Label interpLevelsLabel;
		private System.Windows.Forms.Label outputTypeLabel;
		private System.Windows.Forms.Label defaultInterpLabel;
		private System.Windows.Forms.Label offsetInterpLabel;
		private System.Windows.Forms.Label lodInterpLabel;
		/// <summary>
		/// These radios are public. A Checked change made from outside runs with m_inInit false, so
		/// it updates the command's output type.
		/// </summary>
		public System.Windows.Forms.RadioButton lodInterpRadio;
		public System.Windows.Forms.RadioButton offsetInterpRadio;
		public System.Windows.Forms.RadioButton defaultInterpRadio;
	}
}
