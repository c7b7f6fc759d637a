/*
 * A Windows Forms panel that edits the settings of a face extrude command held in ExtrudeMode:
 * distance, section count, rotation angle, scale, face grouping and normal computation. Data flows
 * both ways. Edits in the number boxes and combo boxes are written to the command, followed by a
 * main-window repaint. Property changes raised by the command are copied back into the matching
 * box. The constructor order matters: controls are created first, then the combos are filled, then
 * ranges and values are set, and only last is the command's PropertyChanged event subscribed.
 */
using System;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGABrepCmdModes;
using Teltazo.VPGASubDCmdModes;

namespace SolidWorksImporter
{
	public partial class UIExtrudeGroup : SwUserControl
	{
		/// <summary>
		/// The as cast yields null whenever the current editing object is not a VPGASubDObject.
		/// </summary>
		Teltazo.VPGATopLevelObjects.VPGASubDObject Subd => Teltazo.VPGATopLevelObjects.Global.CurrentEditingObject as Teltazo.VPGATopLevelObjects.VPGASubDObject;

		public UIExtrudeGroup()
		{
			this.InitializeComponent();
			this.LoadComboBoxes();
			this.BackColor = SubdivisionEditor.Addin.backColor;
			this.InitControls();
			// This subscription is attached after InitControls, so that method's own writes to the
			// command are not echoed back into the boxes.
			this.ExtrudeMode.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ExtrudeMode_PropertyChanged);
		}

		/// <summary>
		/// Matches on the property name string and refreshes only the matching control. Distance is
		/// converted from universal units into the display units. The angle is shown in degrees, so
		/// a rotation of a quarter turn appears as 90.
		/// </summary>
		void ExtrudeMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			Teltazo.VPGASubObjectCommands.FaceExtrudeCmd faceExtrudeCmd = sender as Teltazo.VPGASubObjectCommands.FaceExtrudeCmd;
			if (faceExtrudeCmd != null)
			{
				if (e.PropertyName == "ExtrudeDistance")
				{
					this.extrudeNumberBox.Value = new decimal(SwUtilities.IwToSwUnitValConvert(faceExtrudeCmd.ExtrudeDistance.InUniversal()));
				}
				else if (e.PropertyName == "NumberSections")
				{
					this.sectionsNumberBox.Value = new decimal(faceExtrudeCmd.NumberSections);
				}
				else if (e.PropertyName == "RotationAngle")
				{
					this.angleNumberBox.Value = new decimal(faceExtrudeCmd.RotationAngle.InDegrees());
				}
				else if (e.PropertyName == "ScaleFactor")
				{
					this.scaleNumberBox.Value = new decimal(faceExtrudeCmd.ScaleFactor);
				}
			}
		}

		/// <summary>
		/// Sets each box's range, step and starting value from the command, and attaches tooltips.
		/// Nothing is done if ExtrudeMode is not a FaceExtrudeCmd.
		/// </summary>
		void InitControls()
		{
			Teltazo.VPGASubObjectCommands.FaceExtrudeCmd faceExtrudeCmd = this.ExtrudeMode;

			if (faceExtrudeCmd != null)
			{
				this.extrudeNumberBox.DecimalPlaces = 2;
				this.extrudeNumberBox.Increment = new decimal(1.0);
				this.extrudeNumberBox.Minimum = new decimal(-1000000);
				this.extrudeNumberBox.Maximum = new decimal(1000000);
				// A stored initial distance that is zero, negative or within 1e-12 of zero is
				// replaced by the command's current distance before it is displayed.
				if (faceExtrudeCmd.InitialExtrudeDistance <= 1e-12)
				{
					faceExtrudeCmd.InitialExtrudeDistance = faceExtrudeCmd.ExtrudeDistance.InUniversal();
				}
				this.extrudeNumberBox.Value = new decimal(SwUtilities.IwToSwUnitValConvert(faceExtrudeCmd.InitialExtrudeDistance));
				// The magnitude type and distance are written between SkipUpdates and
				// ResumeUpdates, so both are set inside one bracket.
				faceExtrudeCmd.SkipUpdates();
				faceExtrudeCmd.MagnitudeType = IwMagnitudeType.kOffset;
				faceExtrudeCmd.ExtrudeDistance = new Teltazo.SolidsSharp.Core.Distance(faceExtrudeCmd.InitialExtrudeDistance);
				faceExtrudeCmd.ResumeUpdates();

				this.sectionsNumberBox.Increment = decimal.One;
				// The section count is kept between 1 and 100000 with a step of 1.
				this.sectionsNumberBox.Minimum = decimal.One;
				this.sectionsNumberBox.Maximum = new decimal(100000);
				this.sectionsNumberBox.Value = new decimal(faceExtrudeCmd.NumberSections);

				this.angleNumberBox.DecimalPlaces = 2;
				this.angleNumberBox.Increment = new decimal(5);
				// The angle range of ±360000 degrees allows many full turns. The spinner steps by
				// 5 degrees.
				this.angleNumberBox.Minimum = new decimal(-360000);
				this.angleNumberBox.Maximum = new decimal(360000);
				this.angleNumberBox.Value = new decimal(faceExtrudeCmd.RotationAngle.InDegrees());

				this.scaleNumberBox.DecimalPlaces = 2;
				this.scaleNumberBox.Increment = new decimal(0.1);
				// The scale is limited to 0 through 1000 and steps by 0.1.
				this.scaleNumberBox.Minimum = decimal.Zero;
				this.scaleNumberBox.Maximum = new decimal(1000);
				this.scaleNumberBox.Value = new decimal(faceExtrudeCmd.ScaleFactor);

				IwToolTip toolTip = new IwToolTip();
				toolTip.SetToolTip(this.distanceLabel, CommandStrings.UIExtrude_Distance);
				toolTip.SetToolTip(this.extrudeNumberBox, CommandStrings.UIExtrude_Distance);
				toolTip.SetToolTip(this.sectionsLabel, CommandStrings.UIExtrude_Sections);
				toolTip.SetToolTip(this.sectionsNumberBox, CommandStrings.UIExtrude_Sections);
				toolTip.SetToolTip(this.angleLabel, CommandStrings.UIExtrude_Angle);
				toolTip.SetToolTip(this.angleNumberBox, CommandStrings.UIExtrude_Angle);
				toolTip.SetToolTip(this.scaleLabel, CommandStrings.UIExtrude_Scale);
				toolTip.SetToolTip(this.scaleNumberBox, CommandStrings.UIExtrude_Scale);
				toolTip.SetToolTip(this.groupingLabel, CommandStrings.UIExtrude_Grouping);
				toolTip.SetToolTip(this.groupingCombo, CommandStrings.UIExtrude_Grouping);
				toolTip.SetToolTip(this.computationLabel, CommandStrings.UIExtrude_Normal);
				toolTip.SetToolTip(this.normalCombo, CommandStrings.UIExtrude_Normal);
		 	}
		}

		/// <summary>
		/// Each combo is selected by using the command's enum value as an index into its string
		/// array. The array order must therefore match the enum numbering: a GroupingType of 1
		/// selects "Edge Grouping". Setting SelectedItem raises SelectedIndexChanged, which writes
		/// the same value back to the command.
		/// </summary>
		void LoadComboBoxes()
		{
			this.groupingCombo.Items.Clear();
			String[] groupingStrings = new String[]{ "No Grouping",
													 "Edge Grouping",
													 "No Crease Grouping",
													 "Mirror Crossing"};
			this.groupingCombo.Items.AddRange(groupingStrings);
			this.groupingCombo.SelectedItem = groupingStrings[(int)this.ExtrudeMode.GroupingType];

			this.normalCombo.Items.Clear();
			String[] normalStrings = new String[]{ "Area Weighted",
												   "Not Weighted",
                                                   "Each Vertex Selected Faces",
                                                   "Each Vertex All Faces"};
			this.normalCombo.Items.AddRange(normalStrings);
			this.normalCombo.SelectedItem = normalStrings[(int)this.ExtrudeMode.NormalComputationType];
		}

		/// <summary>
		/// Converts the box value from display units back to internal units, the reverse of the
		/// conversion used when displaying the distance.
		/// </summary>
		void extrudeNumberBox_ValueChanged(object sender, EventArgs e)
		{
			ParsedNumberBox box = sender as ParsedNumberBox;
			if (box == this.extrudeNumberBox)
			{
				this.ExtrudeMode.ExtrudeDistance = new Teltazo.SolidsSharp.Core.Distance(SwUtilities.SwToIwUnitValConvert((double)box.Value));
				GlobalFramework.UICallback.RepaintMainWindow();

			}
		}

		void sectionsNumberBox_ValueChanged(object sender, EventArgs e)
		{
			ParsedNumberBox box = sender as ParsedNumberBox;
			if (box == this.sectionsNumberBox)
			{
				// The decimal-to-int cast truncates, so 2.7 would become 2.
				this.ExtrudeMode.NumberSections = (int)(box.Value);
				GlobalFramework.UICallback.RepaintMainWindow();

			}
		}

		void angleNumberBox_ValueChanged(object sender, EventArgs e)
		{
			ParsedNumberBox box = sender as ParsedNumberBox;
			if (box == this.angleNumberBox)
			{
				this.ExtrudeMode.RotationAngle = new Teltazo.SolidsSharp.Core.Angle(Teltazo.SolidsSharp.Core.AngleUnits.kDegrees, (double)(box.Value));
				GlobalFramework.UICallback.RepaintMainWindow();

			}
		}

		void scaleNumberBox_ValueChanged(object sender, EventArgs e)
		{
			ParsedNumberBox box = sender as ParsedNumberBox;
			if (box == this.scaleNumberBox)
			{
				this.ExtrudeMode.ScaleFactor = (double)(box.Value);
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		void groupingCombo_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (sender as ComboBox != null)
			{
				// SelectedIndex is cast directly to the enum, relying on the same order that
				// LoadComboBoxes used to fill the list.
				this.ExtrudeMode.GroupingType = (Teltazo.VPGASubObjectCommands.IwPolyFaceGroupingType)this.groupingCombo.SelectedIndex;
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		void normalCombo_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (sender as ComboBox != null)
			{
				this.ExtrudeMode.NormalComputationType = (Teltazo.VPGASubObjectCommands.IwNormalComputationType)this.normalCombo.SelectedIndex;
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		/// <summary>
		/// Disposes the designer's component container when disposing is true, then lets the base
		/// class release the control itself.
		/// </summary>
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
		/// Creates the child controls, sets their unit types, layout and tooltip-free labels, and
		/// wires their change handlers. It must run before LoadComboBoxes and InitControls, which
		/// use these controls.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIExtrudeGroup));
			this.extrudeNumberBox = new ParsedNumberBox();
			this.distanceLabel = new System.Windows.Forms.Label();
			this.sectionsNumberBox = new ParsedNumberBox();
			this.sectionsLabel = new System.Windows.Forms.Label();
			this.angleNumberBox = new ParsedNumberBox();
			this.angleLabel = new System.Windows.Forms.Label();
			this.scaleLabel = new System.Windows.Forms.Label();
			this.scaleNumberBox = new ParsedNumberBox();
			this.groupingLabel = new System.Windows.Forms.Label();
			this.groupingCombo = new System.Windows.Forms.ComboBox();
			this.computationLabel = new System.Windows.Forms.Label();
			this.normalCombo = new System.Windows.Forms.ComboBox();
			((System.ComponentModel.ISupportInitialize)(this.extrudeNumberBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sectionsNumberBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.angleNumberBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.scaleNumberBox)).BeginInit();
			this.SuspendLayout();

			this.Font = SwUtilities.GetDialogFont();

			// 
			// extrudeNumberBox
			// 
			this.extrudeNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
			this.extrudeNumberBox.HasSpinner = true;
			// 
			// sectionsNumberBox
			// 
			this.sectionsNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Integer;
			this.sectionsNumberBox.HasSpinner = true;
			this.sectionsNumberBox.AllowFunctions = false;
			// 
			// angleNumberBox
			// 
			this.angleNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
			this.angleNumberBox.HasSpinner = true;
			// 
			// scaleNumberBox
			// 
			this.scaleNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
			this.scaleNumberBox.HasSpinner = true;
			// 
			// extrudeNumberBox
			// 
			this.extrudeNumberBox.BackColor = System.Drawing.Color.White;
			this.extrudeNumberBox.Location = new System.Drawing.Point(36, 3);
			this.extrudeNumberBox.Name = "extrudeNumberBox";
			this.extrudeNumberBox.Size = new System.Drawing.Size(130, 20);
			this.extrudeNumberBox.TabIndex = 0;
			this.extrudeNumberBox.ValueChanged += new System.EventHandler(this.extrudeNumberBox_ValueChanged);
			// 
			// distanceLabel
			// 
			this.distanceLabel.Font = this.Font;
			this.distanceLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("distanceLabel.Image")));
			this.distanceLabel.BackgroundImageLayout = ImageLayout.Zoom;
			this.distanceLabel.BackColor = System.Drawing.Color.Transparent;
			this.distanceLabel.Location = new System.Drawing.Point(0, -2);
			this.distanceLabel.Name = "distanceLabel";
			this.distanceLabel.Size = new System.Drawing.Size(24, 24);
			this.distanceLabel.TabIndex = 10;
			// 
			// sectionsNumberBox
			// 
			this.sectionsNumberBox.BackColor = System.Drawing.Color.White;
			this.sectionsNumberBox.Location = new System.Drawing.Point(36, 32);
			this.sectionsNumberBox.Name = "sectionsNumberBox";
			this.sectionsNumberBox.Size = new System.Drawing.Size(130, 20);
			this.sectionsNumberBox.TabIndex = 1;
			this.sectionsNumberBox.ValueChanged += new System.EventHandler(this.sectionsNumberBox_ValueChanged);
			// 
			// sectionsLabel
			// 
			this.sectionsLabel.Font = this.Font;
			this.sectionsLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("sectionsLabel.Image")));
			this.sectionsLabel.BackgroundImageLayout = ImageLayout.Zoom;
			this.sectionsLabel.BackColor = System.Drawing.Color.Transparent;
			this.sectionsLabel.Location = new System.Drawing.Point(0, 27);
			this.sectionsLabel.Name = "sectionsLabel";
			this.sectionsLabel.Size = new System.Drawing.Size(24, 24);
			this.sectionsLabel.TabIndex = 11;
			// 
			// angleNumberBox
			// 
			this.angleNumberBox.BackColor = System.Drawing.Color.White;
			this.angleNumberBox.Location = new System.Drawing.Point(36, 61);
			this.angleNumberBox.Name = "taperAmountNumberBox";
			this.angleNumberBox.Size = new System.Drawing.Size(130, 20);
			this.angleNumberBox.TabIndex = 2;
			this.angleNumberBox.ValueChanged += new System.EventHandler(this.angleNumberBox_ValueChanged);
			// 
			// angleLabel
			// 
			this.angleLabel.Font = this.Font;
			this.angleLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("angleLabel.Image")));
			this.angleLabel.BackgroundImageLayout = ImageLayout.Zoom;
			this.angleLabel.BackColor = System.Drawing.Color.Transparent;
			this.angleLabel.Location = new System.Drawing.Point(0, 56);
			this.angleLabel.Name = "taperAmountLabel";
			this.angleLabel.Size = new System.Drawing.Size(24, 24);
			this.angleLabel.TabIndex = 7;
			// 
			// scaleLabel
			// 
			this.scaleLabel.Font = this.Font;
			this.scaleLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("scaleLabel.Image")));
			this.scaleLabel.BackgroundImageLayout = ImageLayout.Zoom;
			this.scaleLabel.BackColor = System.Drawing.Color.Transparent;
			this.scaleLabel.Location = new System.Drawing.Point(0, 85);
			this.scaleLabel.Name = "scaleLabel";
			this.scaleLabel.Size = new System.Drawing.Size(24, 24);
			this.scaleLabel.TabIndex = 8;
			// 
			// scaleNumberBox
			// 
			this.scaleNumberBox.BackColor = System.Drawing.Color.White;
			this.scaleNumberBox.Location = new System.Drawing.Point(36, 90);
			this.scaleNumberBox.Name = "scaleNumberBox";
			this.scaleNumberBox.Size = new System.Drawing.Size(130, 20);
			this.scaleNumberBox.TabIndex = 3;
			this.scaleNumberBox.ValueChanged += new System.EventHandler(this.scaleNumberBox_ValueChanged);
			// 
			// groupingLabel
			// 
			this.groupingLabel.Font = this.Font;
			this.groupingLabel.AutoSize = true;
			this.groupingLabel.Location = new System.Drawing.Point(4, 122);
			this.groupingLabel.Name = "groupingLabel";
			this.groupingLabel.Size = new System.Drawing.Size(53, 13);
			this.groupingLabel.TabIndex = 11;
			this.groupingLabel.Text = CommandStrings.UIExtrude_Grouping;
			// 
			// groupingCombo
			// 
			this.groupingCombo.Font = this.Font;
			this.groupingCombo.DropDownStyle = ComboBoxStyle.DropDownList;
			this.groupingCombo.FormattingEnabled = true;
			this.groupingCombo.Location = new System.Drawing.Point(36, 142);
			this.groupingCombo.Name = "groupingCombo";
			this.groupingCombo.Size = new System.Drawing.Size(130, 21);
			this.groupingCombo.TabIndex = 4;
			this.groupingCombo.SelectedIndexChanged += new System.EventHandler(this.groupingCombo_SelectedIndexChanged);
			// 
			// computationLabel
			// 
			this.computationLabel.Font = this.Font;
			this.computationLabel.AutoSize = true;
			this.computationLabel.Location = new System.Drawing.Point(4, 167);
			this.computationLabel.Name = "computationLabel";
			this.computationLabel.Size = new System.Drawing.Size(43, 13);
			this.computationLabel.TabIndex = 13;
			this.computationLabel.Text = CommandStrings.UIExtrude_Normal;
			// 
			// normalCombo
			// 
			this.normalCombo.Font = this.Font;
			this.normalCombo.DropDownStyle = ComboBoxStyle.DropDownList;
			this.normalCombo.FormattingEnabled = true;
			this.normalCombo.Location = new System.Drawing.Point(36, 185);
			this.normalCombo.Name = "normalCombo";
			this.normalCombo.Size = new System.Drawing.Size(130, 21);
			this.normalCombo.TabIndex = 5;
			this.normalCombo.SelectedIndexChanged += new System.EventHandler(this.normalCombo_SelectedIndexChanged);
			// 
			// UIExtrudeGroup
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.extrudeNumberBox);
			this.Controls.Add(this.sectionsNumberBox);
			this.Controls.Add(this.angleNumberBox);
			this.Controls.Add(this.scaleNumberBox);
			this.Controls.Add(this.scaleLabel);
			this.Controls.Add(this.normalCombo);
			this.Controls.Add(this.angleLabel);
			this.Controls.Add(this.computationLabel);
			this.Controls.Add(this.groupingCombo);
			this.Controls.Add(this.sectionsLabel);
			this.Controls.Add(this.groupingLabel);
			this.Controls.Add(this.distanceLabel);
			this.Name = "UIExtrudeGroup";
			this.Size = new System.Drawing.Size(215, 260);
			((System.ComponentModel.ISupportInitialize)(this.extrudeNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sectionsNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.angleNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.scaleNumberBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		System.ComponentModel.IContainer components;
		/// <summary>
		/// The four number boxes and two combos are the editable fields. The labels only show icons
		/// or text next to them.
		/// </summary>
		ParsedNumberBox extrudeNumberBox;
		System.Windows.Forms.Label distanceLabel;
		ParsedNumberBox sectionsNumberBox;
		System.Windows.Forms.Label sectionsLabel;
		ParsedNumberBox angleNumberBox;
		System.Windows.Forms.Label angleLabel;
		System.Windows.Forms.Label scaleLabel;
		ParsedNumberBox scaleNumberBox;
		System.Windows.Forms.Label groupingLabel;
		System.Windows.Forms.ComboBox groupingCombo;
		System.Windows.Forms.Label computationLabel;
		System.Windows.Forms.ComboBox normalCombo;
		#endregion
	}
}
