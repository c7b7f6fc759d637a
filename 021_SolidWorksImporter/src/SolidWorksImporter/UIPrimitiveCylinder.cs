/*
 * Hosts the input panel for a cylinder primitive and forwards its values to a cylinder creation
 * command. The constructor picks a placement plane: the one currently selected through
 * SwUtilities, or a default one. It then builds the controls and calls InitControls, which creates
 * the command, seeds default sizes from the unit settings and sends the first set of parameters.
 * After that, each control's change handler writes one parameter into the command and calls
 * UpdatePrimitive. UpdateInternal then applies the mid-plane and rotation settings to the
 * placement before calling Update on the command.
 */
using System;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using SubdivisionEditor;

namespace SolidWorksImporter
{
    /// <summary>
    /// Summary description for UIPrimitiveCylinder.
    /// </summary>
    public class UIPrimitiveCylinder : UIPrimitiveBase
    {
        /// <summary>
        /// Created only in InitControls, and only when a subdivision object was supplied; the
        /// handlers and UpdateInternal use it without a null check.
        /// </summary>
        CreateCylinderCmd m_cylinder;
        private ParsedNumberBox sidesNB;
        private ParsedNumberBox radNB;
        private ParsedNumberBox heightNB;
        private ParsedNumberBox sideSegNB;
        private ParsedNumberBox capSegNB;
        private Label sidesLabel;
        private Label radiusLabel;
        private Label heightLabel;
        private Label capSegLabel;
        private Label sideSegLabel;
        private CheckBox midPlaneCheck;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private CheckBox rotationToggleCheck;
        /// <summary>
        /// Holds the rotation offset in degrees, limited to 0–360; it stays hidden and disabled
        /// until rotationToggleCheck is checked.
        /// </summary>
        private ParsedNumberBox rotationOffsetNumberBox;

        public UIPrimitiveCylinder(VPGASubDObject subD)
        {
            m_subD = subD;
            m_midPlane = false;
            m_isRotated = false;
            m_rotationAngle = 0.0;
            // Placeholder plane, replaced just below by either the selected plane or the default
            // sketch plane.
            m_lastSelectedPlane = new IwAxis2Placement(false);

            bool selected;
            IwAxis2Placement plane;
            // selected reports whether a usable plane was picked; plane is only used when it is
            // true.
            SwUtilities.GetSelectedSWPlaneForPrimitives(out selected, out plane);
            if (selected)
            {
                m_lastSelectedPlane = plane;
            }
            else
            {
                // Fallback placement at the origin with X along (1,0,0) and Y along (0,0,-1).
                IwVector3d center = new IwVector3d(0, 0, 0);
                IwVector3d xaxis = new IwVector3d(1, 0, 0);
                IwVector3d yaxis = new IwVector3d(0, 0, -1);
                IwAxis2Placement sketchPlane = new IwAxis2Placement(center, xaxis, yaxis);
                m_lastSelectedPlane = sketchPlane;
            }
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            BackColor = Addin.backColor;
            InitControls();

            // The initial plane is shown only when the default plane was used.
            if (!selected)
            {
                ShowInitialSWPlane();
            }
        }

        /// <summary>
        /// Mid-plane centres the cylinder on the plane; otherwise the plane is its floor. When
        /// rotation is on, the placement is turned by m_rotationAngle degrees about its own Z axis
        /// before it is handed to the command.
        /// </summary>
        protected override void UpdateInternal()
        {
            IwAxis2Placement plane = m_lastSelectedPlane;
            if (m_midPlane)
            {
                m_cylinder.RelativePosition = IwRelativePrimitivePosition.iwRelativePrimitivePosition_Center;
            }
            else
            {
                m_cylinder.RelativePosition = IwRelativePrimitivePosition.iwRelativePrimitivePosition_CenterFloor;
            }

            if (m_isRotated)
            {
                plane.RotateAboutAxisDegrees(m_rotationAngle, plane.ZAxis);
            }

            m_cylinder.Placement = plane;

            m_cylinder.Update();
        }

        /// <summary>
        /// Leaves every parameter unset when m_subD is null.
        /// </summary>
        private void InitControls()
        {
            if (m_subD != null)
            {
                m_cylinder = new CreateCylinderCmd(m_subD.SubDExec);
                m_resizer = new ViewportResizer();

                // easy to use tooltip info for controls
                IwToolTip tt = new IwToolTip();
                tt.SetToolTip(sidesLabel, CommandStrings.UIPrimCyl_NumSides);
                tt.SetToolTip(sidesNB, CommandStrings.UIPrimCyl_NumSides);
                tt.SetToolTip(radiusLabel, CommandStrings.UIPrimCyl_Radius);
                tt.SetToolTip(radNB, CommandStrings.UIPrimCyl_Radius);
                tt.SetToolTip(heightLabel, CommandStrings.UIPrimCyl_Height);
                tt.SetToolTip(heightNB, CommandStrings.UIPrimCyl_Height);
                tt.SetToolTip(capSegLabel,CommandStrings.UIPrimCyl_Cap);
                tt.SetToolTip(capSegNB,CommandStrings.UIPrimCyl_Cap);
                tt.SetToolTip(sideSegLabel,CommandStrings.UIPrimCyl_SideSeg);
                tt.SetToolTip(sideSegNB,CommandStrings.UIPrimCyl_SideSeg);
                tt.SetToolTip(midPlaneCheck,CommandStrings.UIPrim_Tip_Midplane);
                tt.SetToolTip(rotationToggleCheck, CommandStrings.UIPrim_Tip_RotationOffset);
                tt.SetToolTip(rotationOffsetNumberBox.TextBox, CommandStrings.UIPrim_Tip_RotationValue);

                // set units (and sig figs) for number boxes (Get length units)
                int type;
                // type is used below as the default height, and half of it as the default radius;
                // for example, 10 gives radius 5 and height 10.
                SwUtilities.CheckUnits(out m_units, out m_sigFigs, out type);

                // m_inInit is true only while these two defaults are assigned; each assignment
                // raises its ValueChanged handler.
                m_inInit = true;
                // default radius
                radNB.Value = (decimal)(type / 2.0);

                // default cylinder height
                heightNB.Value = (decimal)type;
                m_inInit = false;

                // set/send parameters here
                m_cylinder.NumSides = GetIntegerFromNumberBox(sidesNB);
                m_cylinder.Radius = GetDoubleFromNumberBox(radNB);
                m_cylinder.ZHeight = GetDoubleFromNumberBox(heightNB);
                m_cylinder.ConcentricSegments = GetIntegerFromNumberBox(capSegNB);
                m_cylinder.ZSegments = GetIntegerFromNumberBox(sideSegNB);
                m_cylinder.Placement = m_lastSelectedPlane;

                // The command is sent once here, with every parameter already assigned, before any
                // UpdatePrimitive call.
                m_cylinder.Send();

                // reset sig figs for len boxes stemming from actual units (mm, cm, etc)
                radNB.DecimalPlaces = m_sigFigs;
                // Decimal places for lengths come from the unit settings; the designer's 3 applies
                // until this point.
                heightNB.DecimalPlaces = m_sigFigs;

               // Sets the offset box to half the angle between sides. This raises
               // rotationOffsetNumberBox_ValueChanged, which copies the value back and updates the
               // preview.
               SetRotationAngle(false);
               rotationOffsetNumberBox.Minimum = (decimal)0.0;
               rotationOffsetNumberBox.Maximum = (decimal) 360.0;
               rotationOffsetNumberBox.Increment = (decimal) 1.00;
               rotationOffsetNumberBox.DecimalPlaces = 2;
               UpdatePrimitive(true);
            }  
        }

        /// <summary>
        /// Changing the side count recomputes the default rotation offset, so any offset the user
        /// typed is replaced.
        /// </summary>
        private void sidesNB_ValueChanged(object sender, EventArgs e)
        {
            m_cylinder.NumSides = GetIntegerFromNumberBox(sidesNB);
            SetRotationAngle(false);
            UpdatePrimitive(true);
        }

        private void radNB_ValueChanged(object sender, EventArgs e)
        {
            m_cylinder.Radius = GetDoubleFromNumberBox(radNB);
            UpdatePrimitive(true);
        }

        private void heightNB_ValueChanged(object sender, EventArgs e)
        {
            m_cylinder.ZHeight = GetDoubleFromNumberBox(heightNB);
            UpdatePrimitive(true);
        }

        private void sideSegNB_ValueChanged(object sender, EventArgs e)
        {
            m_cylinder.ZSegments = GetIntegerFromNumberBox(sideSegNB);
            UpdatePrimitive(true);
        }

        private void capSegNB_ValueChanged(object sender, EventArgs e)
        {
            m_cylinder.ConcentricSegments = GetIntegerFromNumberBox(capSegNB);
            UpdatePrimitive(true);
        }

        /// <summary>
        /// Does nothing when no plane is selected, so the previous placement is kept.
        /// </summary>
        public override void SetPlane()
        {
            bool selected;
            IwAxis2Placement plane;
            SwUtilities.GetSelectedSWPlaneForPrimitives(out selected, out plane);
            if (selected)
            {
                m_lastSelectedPlane = plane;
                UpdatePrimitive(true);
            }
        }

        /// <summary>
        /// Sets the offset to half of 360 divided by the side count. For example, 8 sides gives 45
        /// degrees between sides and a 22.5 offset. Because sidesNB has a minimum of 3, the offset
        /// is at most 60. The reset argument is not read.
        /// </summary>
        private void SetRotationAngle(bool reset = false)
        {
            int nSides = m_cylinder.NumSides;
            double angBetweenSides = 360.0 / nSides;
            //offset the surface by half that angle
            angBetweenSides = angBetweenSides / 2.0;

            //save it and set the update
            m_rotationAngle = angBetweenSides;
            // Writing the box raises its ValueChanged handler, which updates the primitive as
            // well.
            rotationOffsetNumberBox.Value = (decimal)m_rotationAngle;

        }

        #region Handlers

        private void midPlaneCheck_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cbSender = sender as CheckBox;
            // The handler acts only when the event came from midPlaneCheck.
            if (cbSender == midPlaneCheck)
            {
                m_midPlane = cbSender.Checked;
                UpdatePrimitive(true);
            }
        }

        private void rotationToggleCheck_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cbSender = sender as CheckBox;
            if (cbSender == rotationToggleCheck)
            {
                // The offset box is usable and visible only while rotation is on. Its value is
                // kept when rotation is turned off, so turning it back on reuses the last offset.
                rotationOffsetNumberBox.Enabled = cbSender.Checked;
                rotationOffsetNumberBox.Visible = cbSender.Checked;
                m_isRotated = cbSender.Checked;
                UpdatePrimitive(true);

            }
        }

        private void rotationOffsetNumberBox_ValueChanged(object sender, EventArgs e)
        {
            // A value typed by the user replaces the computed half-side offset until the side
            // count changes again.
            m_rotationAngle = (double)rotationOffsetNumberBox.Value;
            UpdatePrimitive(true);
        }

        #endregion //Handlers
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit dispose, then always defers to
            // the base class.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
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
            this.sidesLabel = new System.Windows.Forms.Label();
            this.radiusLabel = new System.Windows.Forms.Label();
            this.heightLabel = new System.Windows.Forms.Label();
            this.capSegLabel = new System.Windows.Forms.Label();
            this.sideSegLabel = new System.Windows.Forms.Label();
            this.sidesNB = new ParsedNumberBox();
            this.radNB = new ParsedNumberBox();
            this.heightNB = new ParsedNumberBox();
            this.sideSegNB = new ParsedNumberBox();
            this.capSegNB = new ParsedNumberBox();
            this.midPlaneCheck = new System.Windows.Forms.CheckBox();
            this.rotationToggleCheck = new System.Windows.Forms.CheckBox();
            this.rotationOffsetNumberBox = new ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.sidesNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.radNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.heightNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.sideSegNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.capSegNB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotationOffsetNumberBox)).BeginInit();
            this.SuspendLayout();
            this.Font = SwUtilities.GetDialogFont();
            this.sidesNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            this.sideSegNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            this.capSegNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            this.rotationOffsetNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            // 
            // radiusLabel
            // 
            this.radiusLabel.AutoSize = true;
            this.radiusLabel.Location = new System.Drawing.Point(4, 6);
            this.radiusLabel.Name = "radiusLabel";
            this.radiusLabel.Size = new System.Drawing.Size(40, 13);
            this.radiusLabel.TabIndex = 9;
            this.radiusLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCyl_RadiusText;
            // 
            // heightLabel
            // 
            this.heightLabel.AutoSize = true;
            this.heightLabel.Location = new System.Drawing.Point(4, 34);
            this.heightLabel.Name = "heightLabel";
            this.heightLabel.Size = new System.Drawing.Size(38, 13);
            this.heightLabel.TabIndex = 10;
            this.heightLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCyl_HeightText;
            // 
            // sidesLabel
            // 
            this.sidesLabel.AutoSize = true;
            this.sidesLabel.Location = new System.Drawing.Point(4, 61);
            this.sidesLabel.Name = "sidesLabel";
            this.sidesLabel.Size = new System.Drawing.Size(33, 13);
            this.sidesLabel.TabIndex = 8;
            this.sidesLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCyl_SidesText;
            // 
            // capSegLabel
            // 
            this.capSegLabel.AutoSize = true;
            this.capSegLabel.Location = new System.Drawing.Point(4, 114);
            this.capSegLabel.Name = "capSegLabel";
            this.capSegLabel.Size = new System.Drawing.Size(76, 13);
            this.capSegLabel.TabIndex = 11;
            this.capSegLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCyl_CapSegmentsText;
            // 
            // sideSegLabel
            // 
            this.sideSegLabel.AutoSize = true;
            this.sideSegLabel.Location = new System.Drawing.Point(4, 87);
            this.sideSegLabel.Name = "sideSegLabel";
            this.sideSegLabel.Size = new System.Drawing.Size(78, 13);
            this.sideSegLabel.TabIndex = 12;
            this.sideSegLabel.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCyl_SideSegmentsText;
            // 
            // radNB
            // 
            this.radNB.DecimalPlaces = 3;
            this.radNB.Location = new System.Drawing.Point(55, 4);
            this.radNB.Name = "radNB";
            this.radNB.Size = new System.Drawing.Size(110, 20);
            this.radNB.TabIndex = 1;
            this.radNB.Value = new decimal(new int[] {
            5,
            0,
            0,
            65536});
            this.radNB.ValueChanged += new System.EventHandler(this.radNB_ValueChanged);
            // 
            // heightNB
            // 
            this.heightNB.DecimalPlaces = 3;
            this.heightNB.Location = new System.Drawing.Point(55, 31);
            this.heightNB.Maximum = new decimal(new int[] {
            1000000000,
            0,
            0,
            0});
            this.heightNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            this.heightNB.Name = "heightNB";
            this.heightNB.Size = new System.Drawing.Size(110, 20);
            this.heightNB.TabIndex = 2;
            this.heightNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.heightNB.ValueChanged += new System.EventHandler(this.heightNB_ValueChanged);
            // 
            // sidesNB
            // 
            this.sidesNB.Location = new System.Drawing.Point(81, 57);
            this.sidesNB.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.sidesNB.Minimum = new decimal(new int[] {
            3,
            0,
            0,
            0});
            this.sidesNB.Name = "sidesNB";
            this.sidesNB.Size = new System.Drawing.Size(83, 20);
            this.sidesNB.TabIndex = 0;
            this.sidesNB.Value = new decimal(new int[] {
            8,
            0,
            0,
            0});
            this.sidesNB.ValueChanged += new System.EventHandler(this.sidesNB_ValueChanged);
            // 
            // sideSegNB
            // 
            this.sideSegNB.Location = new System.Drawing.Point(81, 84);
            this.sideSegNB.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.sideSegNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.sideSegNB.Name = "sideSegNB";
            this.sideSegNB.Size = new System.Drawing.Size(83, 20);
            this.sideSegNB.TabIndex = 3;
            this.sideSegNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.sideSegNB.ValueChanged += new System.EventHandler(this.sideSegNB_ValueChanged);
            // 
            // capSegNB
            // 
            this.capSegNB.Location = new System.Drawing.Point(81, 111);
            this.capSegNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.capSegNB.Name = "capSegNB";
            this.capSegNB.Size = new System.Drawing.Size(83, 20);
            this.capSegNB.TabIndex = 4;
            this.capSegNB.Value = new decimal(new int[] {
            3,
            0,
            0,
            0});
            this.capSegNB.ValueChanged += new System.EventHandler(this.capSegNB_ValueChanged);
            // 
            // midPlaneCheck
            // 
            this.midPlaneCheck.AutoSize = true;
            this.midPlaneCheck.Location = new System.Drawing.Point(7, 141);
            this.midPlaneCheck.Name = "midPlaneCheck";
            this.midPlaneCheck.Size = new System.Drawing.Size(72, 17);
            this.midPlaneCheck.TabIndex = 5;
            this.midPlaneCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCyl_MidPlaneText;
            this.midPlaneCheck.UseVisualStyleBackColor = true;
            this.midPlaneCheck.CheckedChanged += new System.EventHandler(this.midPlaneCheck_CheckedChanged);
            // 
            // rotationToggleCheck
            // 
            this.rotationToggleCheck.AutoSize = true;
            this.rotationToggleCheck.Location = new System.Drawing.Point(7, 163);
            this.rotationToggleCheck.Name = "rotationToggleCheck";
            this.rotationToggleCheck.Size = new System.Drawing.Size(97, 17);
            this.rotationToggleCheck.TabIndex = 6;
            this.rotationToggleCheck.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCyl_RotOffsetText;
            this.rotationToggleCheck.UseVisualStyleBackColor = true;
            this.rotationToggleCheck.CheckedChanged += new System.EventHandler(this.rotationToggleCheck_CheckedChanged);
            // 
            // rotationOffsetNumberBox
            // 
            this.rotationOffsetNumberBox.Enabled = false;
            this.rotationOffsetNumberBox.Location = new System.Drawing.Point(55, 184);
            this.rotationOffsetNumberBox.Name = "rotationOffsetNumberBox";
            this.rotationOffsetNumberBox.Size = new System.Drawing.Size(110, 20);
            this.rotationOffsetNumberBox.TabIndex = 7;
            this.rotationOffsetNumberBox.Visible = false;
            this.rotationOffsetNumberBox.ValueChanged += new System.EventHandler(this.rotationOffsetNumberBox_ValueChanged);
            // 
            // UIPrimitiveCylinder
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.rotationOffsetNumberBox);
            this.Controls.Add(this.rotationToggleCheck);
            this.Controls.Add(this.midPlaneCheck);
            this.Controls.Add(this.sidesNB);
            this.Controls.Add(this.radNB);
            this.Controls.Add(this.heightNB);
            this.Controls.Add(this.sideSegNB);
            this.Controls.Add(this.capSegNB);
            this.Controls.Add(this.sideSegLabel);
            this.Controls.Add(this.capSegLabel);
            this.Controls.Add(this.heightLabel);
            this.Controls.Add(this.radiusLabel);
            this.Controls.Add(this.sidesLabel);
            this.Name = "UIPrimitiveCylinder";
            this.Size = new System.Drawing.Size(200, 300);
            ((System.ComponentModel.ISupportInitialize)(this.sidesNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.radNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.heightNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.sideSegNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.capSegNB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotationOffsetNumberBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
