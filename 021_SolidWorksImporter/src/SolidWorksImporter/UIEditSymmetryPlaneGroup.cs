/*
 * Edits a symmetry plane's origin (three distances), rotation (three angles in degrees) and plane
 * pick type, keeping six number boxes and a combo box in step with the edit-symmetry-plane
 * command. InitControls and EditSymmetryPlaneMode_PropertyChanged copy values from the command
 * into the controls. The per-box ValueChanged handlers copy them from the controls back into the
 * command, and each one then repaints the main window. The shared flag m_InInit is raised whenever
 * the code itself fills the controls, so the handlers do not write those values straight back.
 * Origins are converted between the command's universal units and the SolidWorks display units
 * every time they move between the two.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphics;

namespace SolidWorksImporter
{
	public partial class UIEditSymmetryPlaneGroup : SwUserControl
	{
		public UIEditSymmetryPlaneGroup()
		{
			InitializeComponent();

			// The combo is filled before InitControls, so m_InInit is still false here and
			// selecting the initial item reaches operationCombo_SelectedIndexChanged, which
			// assigns that same pick type to the command and repaints.
			LoadComboBoxes();

			this.BackColor = SubdivisionEditor.Addin.backColor;

			this.InitControls();

			// From here on, any origin or rotation change made on the command is mirrored into the
			// matching box.
			EditSymmetryPlaneMode.PropertyChanged += new PropertyChangedEventHandler(EditSymmetryPlaneMode_PropertyChanged);
		}

		#region Private fields and properties
		/// <summary>
		/// True while code rather than the user is setting control values; every change handler
		/// returns early while it is set.
		/// </summary>
		private bool m_InInit = false;
		private System.ComponentModel.IContainer components;
		private VPGASubDObject Subd
		{
			get { return Global.CurrentEditingObject as VPGASubDObject; }
		}

		#endregion

		#region Callbacks

		private void EditSymmetryPlaneMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			EditSymmetryPlaneCmd cmd = sender as EditSymmetryPlaneCmd;
			if (cmd != null)
			{
				// Raised before writing, so the box's ValueChanged handler does not send the
				// displayed value back into the command.
				this.m_InInit = true;

				// Property names are matched exactly; an unrelated name leaves every control
				// unchanged.
				if (e.PropertyName.Equals("XOrigin"))
				{
					// Path into the box: the command's Distance → InUniversal →
					// IwToSwUnitValConvert → decimal shown to the user.
					this.originXNumberBox.Value = (decimal) SwUtilities.IwToSwUnitValConvert(cmd.XOrigin.InUniversal());
				}
				else if (e.PropertyName.Equals("YOrigin"))
				{
					this.originYNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(cmd.YOrigin.InUniversal());
				}
				else if (e.PropertyName.Equals("ZOrigin"))
				{
					this.originZNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(cmd.ZOrigin.InUniversal());
				}
				else if (e.PropertyName.Equals("XRotate"))
				{
					// Angles are displayed through InDegrees, with no further unit conversion.
					this.rotationXNumberBox.Value = (decimal) cmd.XRotate.InDegrees();
				}
				else if (e.PropertyName.Equals("YRotate"))
				{
					this.rotationYNumberBox.Value = (decimal)cmd.YRotate.InDegrees();
				}
				else if (e.PropertyName.Equals("ZRotate"))
				{
					this.rotationZNumberBox.Value = (decimal)cmd.ZRotate.InDegrees();
				}

				// Cleared afterwards, so later user edits reach the command again.
				this.m_InInit = false;
			}
		}

		#endregion

		#region internal methods

		void InitControls()
		{
			// Without a command, the boxes keep their designer defaults and no tooltips are set.
			if (EditSymmetryPlaneMode != null)
			{
				// Covers all six Value assignments below; each box gets its precision and range
				// before its Value.
				this.m_InInit = true;
				
				this.originXNumberBox.DecimalPlaces = 3;
				this.originXNumberBox.Increment = 1;
				// Origin boxes accept -1,000,000 to 1,000,000 display units with three decimals
				// and a step of 1.
				this.originXNumberBox.Minimum = -1000000;
				this.originXNumberBox.Maximum = 1000000;
				this.originXNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(EditSymmetryPlaneMode.XOrigin.InUniversal());

				this.originYNumberBox.DecimalPlaces = 3;
				this.originYNumberBox.Increment = 1;
				this.originYNumberBox.Minimum = -1000000;
				this.originYNumberBox.Maximum = 1000000;
				this.originYNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(EditSymmetryPlaneMode.YOrigin.InUniversal());

				this.originZNumberBox.DecimalPlaces = 3;
				this.originZNumberBox.Increment = 1;
				this.originZNumberBox.Minimum = -1000000;
				this.originZNumberBox.Maximum = 1000000;
				this.originZNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(EditSymmetryPlaneMode.ZOrigin.InUniversal());

				this.rotationXNumberBox.DecimalPlaces = 2;
				this.rotationXNumberBox.Increment = 5;
				// Rotation boxes accept ±360,000 degrees (1000 full turns) with two decimals and a
				// step of 5.
				this.rotationXNumberBox.Minimum = -360000;
				this.rotationXNumberBox.Maximum = 360000;
				this.rotationXNumberBox.Value = (decimal) EditSymmetryPlaneMode.XRotate.InDegrees();

				this.rotationYNumberBox.DecimalPlaces = 2;
				this.rotationYNumberBox.Increment = 5;
				this.rotationYNumberBox.Minimum = -360000;
				this.rotationYNumberBox.Maximum = 360000;
				this.rotationYNumberBox.Value = (decimal)EditSymmetryPlaneMode.YRotate.InDegrees();

				this.rotationZNumberBox.DecimalPlaces = 2;
				this.rotationZNumberBox.Increment = 5;
				this.rotationZNumberBox.Minimum = -360000;
				this.rotationZNumberBox.Maximum = 360000;
				this.rotationZNumberBox.Value = (decimal)EditSymmetryPlaneMode.ZRotate.InDegrees();


                // Each icon label shares its number box's tooltip text, so hovering over either
                // one shows the same hint; the combo gets an empty tooltip.
                IwToolTip toolTip = new IwToolTip();
				toolTip.SetToolTip(this.distanceXLabel, CommandStrings.UIEditSymmetry_OriginX);
				toolTip.SetToolTip(this.distanceYLabel, CommandStrings.UIEditSymmetry_OriginY);
				toolTip.SetToolTip(this.distanceZLabel, CommandStrings.UIEditSymmetry_OriginZ);
				toolTip.SetToolTip(this.originXNumberBox, CommandStrings.UIEditSymmetry_OriginX);
				toolTip.SetToolTip(this.originYNumberBox, CommandStrings.UIEditSymmetry_OriginY);
				toolTip.SetToolTip(this.originZNumberBox, CommandStrings.UIEditSymmetry_OriginZ);
				toolTip.SetToolTip(this.angleXLabel, CommandStrings.UIEditSymmetry_AngleX);
				toolTip.SetToolTip(this.angleYLabel, CommandStrings.UIEditSymmetry_AngleY);
				toolTip.SetToolTip(this.angleZLabel, CommandStrings.UIEditSymmetry_AngleZ);
				toolTip.SetToolTip(this.rotationXNumberBox, CommandStrings.UIEditSymmetry_AngleX);
				toolTip.SetToolTip(this.rotationYNumberBox, CommandStrings.UIEditSymmetry_AngleY);
				toolTip.SetToolTip(this.rotationZNumberBox, CommandStrings.UIEditSymmetry_AngleZ);
				toolTip.SetToolTip(this.operationCombo, "");

				this.m_InInit = false;
			}
		}

		/// <summary>
		/// Fills the combo with the SymmetryPlanePickType names and selects the command's current
		/// type.
		/// </summary>
		void LoadComboBoxes()
		{
			this.operationCombo.Items.Clear();
			var values =  Enum.GetNames(typeof (SymmetryPlanePickType));
			this.operationCombo.Items.AddRange(values);
			// Enum.GetNames returns names ordered by value, so indexing by (int)PickType picks the
			// current type only while members are numbered 0,1,2…; for example, value 1 selects
			// values[1], the second name.
			this.operationCombo.SelectedItem = values[(int) this.EditSymmetryPlaneMode.PickType];
		}

		#endregion

		#region Callbacks

		private void operationCombo_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.m_InInit)
				return;

			if (sender is ComboBox)
			{
				// Reverse mapping: the selected index is cast back to SymmetryPlanePickType,
				// relying on the same 0-based numbering.
				EditSymmetryPlaneMode.PickType = (SymmetryPlanePickType) this.operationCombo.SelectedIndex;
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		/// <summary>
		/// Pattern shared by all six ValueChanged handlers: skip while m_InInit is set, act only
		/// for their own box, convert the value, assign it to the command, and repaint.
		/// </summary>
		private void originXNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if (this.m_InInit)
				return;

			ParsedNumberBox n = sender as ParsedNumberBox;

			if (n == this.originXNumberBox)
			{
				// Display value → double → SwToIwUnitValConvert → new Distance, the inverse of the
				// conversion used when filling the box.
				this.EditSymmetryPlaneMode.XOrigin = new Distance(SwUtilities.SwToIwUnitValConvert((double)n.Value));
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void originYNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if (this.m_InInit)
				return;

			ParsedNumberBox n = sender as ParsedNumberBox;

			if (n == this.originYNumberBox)
			{
				this.EditSymmetryPlaneMode.YOrigin = new Distance(SwUtilities.SwToIwUnitValConvert((double)n.Value));
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void originZNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if (this.m_InInit)
				return;

			ParsedNumberBox n = sender as ParsedNumberBox;

			if (n == this.originZNumberBox)
			{
				this.EditSymmetryPlaneMode.ZOrigin = new Distance(SwUtilities.SwToIwUnitValConvert((double)n.Value));
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void rotationXNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if (this.m_InInit)
				return;

			ParsedNumberBox n = sender as ParsedNumberBox;

			if (n == this.rotationXNumberBox)
			{
				// Angles go back as degrees, matching the InDegrees used on the way in.
				this.EditSymmetryPlaneMode.XRotate = new Angle(AngleUnits.Degrees, (double)n.Value);
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void rotationYNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if (this.m_InInit)
				return;

			ParsedNumberBox n = sender as ParsedNumberBox;

			if (n == this.rotationYNumberBox)
			{
				this.EditSymmetryPlaneMode.YRotate = new Angle(AngleUnits.Degrees, (double)n.Value);
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void rotationZNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if (this.m_InInit)
				return;

			ParsedNumberBox n = sender as ParsedNumberBox;

			if (n == this.rotationZNumberBox)
			{
				this.EditSymmetryPlaneMode.ZRotate = new Angle(AngleUnits.Degrees, (double)n.Value);
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}
		#endregion

		/// <summary>
		/// Releases any designer components, then lets the base control dispose itself.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout: three slider-equipped distance rows at y=3, 32 and 61, three angle rows
		/// at y=90, 119 and 148, then the pick-type label and combo; every number box is wired to
		/// its ValueChanged handler here.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIEditSymmetryPlaneGroup));
			this.originXNumberBox = new ParsedNumberBox();
			this.distanceXLabel = new System.Windows.Forms.Label();
			this.rotationXNumberBox = new ParsedNumberBox();
			this.angleXLabel = new System.Windows.Forms.Label();
			this.angleYLabel = new System.Windows.Forms.Label();
			this.angleZLabel = new System.Windows.Forms.Label();
			this.operationCombo = new System.Windows.Forms.ComboBox();
			this.operationLabel = new System.Windows.Forms.Label();
			this.distanceYLabel = new System.Windows.Forms.Label();
			this.originYNumberBox = new ParsedNumberBox();
			this.distanceZLabel = new System.Windows.Forms.Label();
			this.originZNumberBox = new ParsedNumberBox();
			this.rotationYNumberBox = new ParsedNumberBox();
			this.rotationZNumberBox = new ParsedNumberBox();
			((System.ComponentModel.ISupportInitialize)(this.originXNumberBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.rotationXNumberBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.originYNumberBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.originZNumberBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.rotationYNumberBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.rotationZNumberBox)).BeginInit();
			this.SuspendLayout();
			this.Font = SwUtilities.GetDialogFont();
			// 
			// originXNumberBox
			// 
			this.originXNumberBox.HasSlider = true;
			this.originXNumberBox.BackColor = System.Drawing.Color.White;
			this.originXNumberBox.Location = new System.Drawing.Point(36, 3);
			this.originXNumberBox.Name = "originXNumberBox";
			this.originXNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
			this.originXNumberBox.Size = new System.Drawing.Size(130, 20);
			this.originXNumberBox.TabIndex = 0;
			this.originXNumberBox.ValueChanged += new System.EventHandler(this.originXNumberBox_ValueChanged);
			// 
			// distanceXLabel
			// 
			this.distanceXLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("offsetX_24")));
			this.distanceXLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.distanceXLabel.BackColor = System.Drawing.Color.Transparent;
			this.distanceXLabel.Font = this.Font;
			this.distanceXLabel.Location = new System.Drawing.Point(0, 0);
			this.distanceXLabel.Name = "distanceXLabel";
			this.distanceXLabel.Size = new System.Drawing.Size(24, 24);
			this.distanceXLabel.TabIndex = 10;
			// 
			// rotationXNumberBox
			// 
			this.rotationXNumberBox.BackColor = System.Drawing.Color.White;
			this.rotationXNumberBox.Location = new System.Drawing.Point(36, 90);
			this.rotationXNumberBox.Name = "rotationXNumberBox";
			this.rotationXNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
			this.rotationXNumberBox.Size = new System.Drawing.Size(130, 20);
			this.rotationXNumberBox.TabIndex = 2;
			this.rotationXNumberBox.ValueChanged += new System.EventHandler(this.rotationXNumberBox_ValueChanged);
			// 
			// angleXLabel
			// 
			this.angleXLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("rotateX_24")));
			this.angleXLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.angleXLabel.BackColor = System.Drawing.Color.Transparent;
			this.angleXLabel.Font = this.Font;
			this.angleXLabel.Location = new System.Drawing.Point(0, 85);
			this.angleXLabel.Name = "angleXLabel";
			this.angleXLabel.Size = new System.Drawing.Size(24, 24);
			this.angleXLabel.TabIndex = 7;
			// 
			// angleYLabel
			// 
			this.angleYLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("rotateY_24")));
			this.angleYLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.angleYLabel.BackColor = System.Drawing.Color.Transparent;
			this.angleYLabel.Font = this.Font;
			this.angleYLabel.Location = new System.Drawing.Point(0, 114);
			this.angleYLabel.Name = "angleYLabel";
			this.angleYLabel.Size = new System.Drawing.Size(24, 24);
			this.angleYLabel.TabIndex = 7;
			// 
			// angleZLabel
			// 
			this.angleZLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("rotateZ_24")));
			this.angleZLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.angleZLabel.BackColor = System.Drawing.Color.Transparent;
			this.angleZLabel.Font = this.Font;
			this.angleZLabel.Location = new System.Drawing.Point(0, 143);
			this.angleZLabel.Name = "angleZLabel";
			this.angleZLabel.Size = new System.Drawing.Size(24, 24);
			this.angleZLabel.TabIndex = 7;
			// 
			// operationCombo
			// 
			this.operationCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.operationCombo.FormattingEnabled = true;
			this.operationCombo.Location = new System.Drawing.Point(36, 200);
			this.operationCombo.Name = "operationCombo";
			this.operationCombo.Size = new System.Drawing.Size(130, 21);
			this.operationCombo.TabIndex = 4;
			this.operationCombo.SelectedIndexChanged += new System.EventHandler(this.operationCombo_SelectedIndexChanged);
			// 
			// operationLabel
			// 
			this.operationLabel.AutoSize = true;
			this.operationLabel.Location = new System.Drawing.Point(4, 180);
			this.operationLabel.Name = "operationLabel";
			this.operationLabel.Size = new System.Drawing.Size(0, 13);
			this.operationLabel.TabIndex = 11;
			this.operationLabel.Text = "Plane pick type";
			// 
			// distanceYLabel
			// 
			this.distanceYLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("offsetY_24")));
			this.distanceYLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.distanceYLabel.BackColor = System.Drawing.Color.Transparent;
			this.distanceYLabel.Font = this.Font;
			this.distanceYLabel.Location = new System.Drawing.Point(0, 27);
			this.distanceYLabel.Name = "distanceYLabel";
			this.distanceYLabel.Size = new System.Drawing.Size(24, 24);
			this.distanceYLabel.TabIndex = 10;
			// 
			// originYNumberBox
			// 
			this.originYNumberBox.HasSlider = true;
			this.originYNumberBox.BackColor = System.Drawing.Color.White;
			this.originYNumberBox.Location = new System.Drawing.Point(36, 32);
			this.originYNumberBox.Name = "originYNumberBox";
			this.originYNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
			this.originYNumberBox.Size = new System.Drawing.Size(130, 20);
			this.originYNumberBox.TabIndex = 14;
			this.originYNumberBox.ValueChanged += new System.EventHandler(this.originYNumberBox_ValueChanged);
			// 
			// distanceZLabel
			// 
			this.distanceZLabel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("offsetZ_24")));
			this.distanceZLabel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.distanceZLabel.BackColor = System.Drawing.Color.Transparent;
			this.distanceZLabel.Font = this.Font;
			this.distanceZLabel.Location = new System.Drawing.Point(0, 56);
			this.distanceZLabel.Name = "distanceZLabel";
			this.distanceZLabel.Size = new System.Drawing.Size(24, 24);
			this.distanceZLabel.TabIndex = 10;
			// 
			// originZNumberBox
			// 
			this.originZNumberBox.HasSlider = true;
			this.originZNumberBox.BackColor = System.Drawing.Color.White;
			this.originZNumberBox.Location = new System.Drawing.Point(36, 61);
			this.originZNumberBox.Name = "originZNumberBox";
			this.originZNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
			this.originZNumberBox.Size = new System.Drawing.Size(130, 20);
			this.originZNumberBox.TabIndex = 15;
			this.originZNumberBox.ValueChanged += new System.EventHandler(this.originZNumberBox_ValueChanged);
			// 
			// rotationYNumberBox
			// 
			this.rotationYNumberBox.BackColor = System.Drawing.Color.White;
			this.rotationYNumberBox.Location = new System.Drawing.Point(36, 119);
			this.rotationYNumberBox.Name = "rotationYNumberBox";
			this.rotationYNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
			this.rotationYNumberBox.Size = new System.Drawing.Size(130, 20);
			this.rotationYNumberBox.TabIndex = 16;
			this.rotationYNumberBox.ValueChanged += new System.EventHandler(this.rotationYNumberBox_ValueChanged);
			// 
			// rotationZNumberBox
			// 
			this.rotationZNumberBox.BackColor = System.Drawing.Color.White;
			this.rotationZNumberBox.Location = new System.Drawing.Point(36, 148);
			this.rotationZNumberBox.Name = "rotationZNumberBox";
			this.rotationZNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
			this.rotationZNumberBox.Size = new System.Drawing.Size(130, 20);
			this.rotationZNumberBox.TabIndex = 17;
			this.rotationZNumberBox.ValueChanged += new System.EventHandler(this.rotationZNumberBox_ValueChanged);
			// 
			// UIEditSymmetryPlaneGroup
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.rotationZNumberBox);
			this.Controls.Add(this.rotationYNumberBox);
			this.Controls.Add(this.originZNumberBox);
			this.Controls.Add(this.originYNumberBox);
			this.Controls.Add(this.originXNumberBox);
			this.Controls.Add(this.rotationXNumberBox);
			this.Controls.Add(this.angleXLabel);
			this.Controls.Add(this.angleYLabel);
			this.Controls.Add(this.angleZLabel);
			this.Controls.Add(this.operationCombo);
			this.Controls.Add(this.operationLabel);
			this.Controls.Add(this.distanceXLabel);
			this.Controls.Add(this.distanceYLabel);
			this.Controls.Add(this.distanceZLabel);
			this.Name = "UIEditSymmetryPlaneGroup";
			this.Size = new System.Drawing.Size(215, 260);
			((System.ComponentModel.ISupportInitialize)(this.originXNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.rotationXNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.originYNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.originZNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.rotationYNumberBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.rotationZNumberBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		ParsedNumberBox originXNumberBox;
		private System.Windows.Forms.Label distanceXLabel;
		ParsedNumberBox rotationXNumberBox;
		private System.Windows.Forms.Label angleXLabel;
		private System.Windows.Forms.Label angleYLabel;
		private System.Windows.Forms.Label angleZLabel;
		private System.Windows.Forms.Label operationLabel;
		private System.Windows.Forms.Label distanceYLabel;
		ParsedNumberBox originYNumberBox;
		private System.Windows.Forms.Label distanceZLabel;
		ParsedNumberBox originZNumberBox;
		ParsedNumberBox rotationYNumberBox;
		ParsedNumberBox rotationZNumberBox;
		private System.Windows.Forms.ComboBox operationCombo;
	}
}
