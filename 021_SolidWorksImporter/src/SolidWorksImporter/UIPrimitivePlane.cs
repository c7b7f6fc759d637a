/*
 * Builds and edits a flat rectangular subdivision mesh from a WinForms panel, using a
 * CreateRectangleCmd held in m_plane. The constructor picks the starting placement, which is the
 * selected SW plane if there is one and a fixed default otherwise, then builds the controls and
 * sends the command once. Each control handler stores its new value in m_plane or in a field
 * shared with the base class, then calls UpdatePrimitive(true). UpdateInternal turns that state
 * into a placement, updates the command and, if asked, reverses the faces of the control mesh.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;

namespace SolidWorksImporter
{
    public class UIPrimitivePlane : UIPrimitiveBase
    {
        /// <summary>
        /// Owns the rectangle's length, width, segment counts and placement. It is created in
        /// InitControls only when m_subD is non-null.
        /// </summary>
        private CreateRectangleCmd m_plane;
        /// <summary>
        /// Set from flipNormalsCheck and read by UpdateInternal after each rebuild.
        /// </summary>
        private bool m_flipNormals;

        public UIPrimitivePlane(VPGASubDObject subD)
        {
            m_subD = subD;
            m_isRotated = false;
            m_rotationAngle = 0.0;
            m_lastSelectedPlane = new IwAxis2Placement(false);
            bool swPlaneSelected = false;
            IwAxis2Placement selectedSWPlane;
            SwUtilities.GetSelectedSWPlaneForPrimitives(out swPlaneSelected, out selectedSWPlane);
            if (swPlaneSelected)
            {
                m_lastSelectedPlane = selectedSWPlane;
            }
            else
            {
                // Fallback placement at the origin, built from the +X and -Z vectors. It is used
                // when no plane is selected.
                IwAxis2Placement defaultPlaneToUse = new IwAxis2Placement(new IwVector3d(0.0, 0.0, 0.0), new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 0.0, -1.0));
                m_lastSelectedPlane = defaultPlaneToUse;
            }
            
            // InitializeComponent must run before InitControls, because InitControls sets tooltips
            // and values on the controls created here.
            InitializeComponent();
            this.BackColor = SubdivisionEditor.Addin.backColor;
            InitControls();

            // Called only when the default placement was chosen above.
            if (!swPlaneSelected)
                ShowInitialSWPlane();
        }

        protected override void UpdateInternal()
        {
            IwAxis2Placement tempPlacementFlipY = m_lastSelectedPlane;
            // Moves the origin by half the length along the placement's X axis and half the width
            // along its Y axis, both negative. For example, a 4 by 2 rectangle shifts the origin
            // by (-2, -1).
            tempPlacementFlipY.Translate((tempPlacementFlipY.XAxis * (-0.5 * m_plane.XLength.DistanceInUnits)));
            tempPlacementFlipY.Translate((tempPlacementFlipY.YAxis * (-0.5 * m_plane.YWidth.DistanceInUnits)));
            if (m_isRotated)
            {
                // Rotation comes after the offset and turns about the placement's own Z axis. The
                // angle is in degrees and defaults to 45 from SetRotationAngle.
                tempPlacementFlipY.RotateAboutAxisDegrees(m_rotationAngle, tempPlacementFlipY.ZAxis);
            }

            // The placement is set before Update, so the rebuilt mesh uses it.
            m_plane.SetPlacement(tempPlacementFlipY);
            m_plane.Update();

            // Face reversal runs after Update, so it acts on the control mesh that Update just
            // produced.
            if (m_flipNormals) 
            {
                var polyFaces = new IwTArray<IwPolyFace>();
                m_plane.SubDExec.ControlMesh.GetPolyFaces(polyFaces);
                foreach (var polyface in polyFaces)
                {
                    polyface.ReverseOrientation();
                }
            }
        }

        private void InitControls()
        {
            if (m_subD != null)
            {
                // m_plane has to exist before the boxes are assigned below, because their
                // ValueChanged handlers write into it.
                m_plane = new CreateRectangleCmd(m_subD.SubDExec);
                m_resizer = new ViewportResizer();
    
                IwToolTip toolTipRef = new IwToolTip();
                toolTipRef.SetToolTip(lengthLabel, CommandStrings.UIPrimPlane_XLength);
                toolTipRef.SetToolTip(lengthNB, CommandStrings.UIPrimPlane_XLength);
                toolTipRef.SetToolTip(widthLabel, CommandStrings.UIPrimPlane_YLength);
                toolTipRef.SetToolTip(widthNB, CommandStrings.UIPrimPlane_YLength);
                toolTipRef.SetToolTip(xSegLabel, CommandStrings.UIPrimPlane_XSeg);
                toolTipRef.SetToolTip(lengthSegNB, CommandStrings.UIPrimPlane_XSeg);
                toolTipRef.SetToolTip(ySegLabel, CommandStrings.UIPrimPlane_YSeg);
                toolTipRef.SetToolTip(widthSegNB, CommandStrings.UIPrimPlane_YSeg);
                toolTipRef.SetToolTip(flipNormalsCheck, CommandStrings.UIPrimPlane_FlipNormals);
                toolTipRef.SetToolTip(rotationToggleCheck, CommandStrings.UIPrim_Tip_RotationOffset);
                toolTipRef.SetToolTip(rotationOffsetNumberBox.TextBox, CommandStrings.UIPrim_Tip_RotationValue);

                int unitTypeInt;
                // Reads the current unit setup into m_units and m_sigFigs, plus an integer unit
                // code.
                SwUtilities.CheckUnits(out m_units, out m_sigFigs, out unitTypeInt);
                
                // m_inInit is raised while the dimension boxes are given the unit code as their
                // value.
                m_inInit = true;
                lengthNB.Value = unitTypeInt;
                widthNB.Value = unitTypeInt;    
                m_inInit = false;
                
                // The command takes its starting size and segment counts from the boxes.
                m_plane.XLength = GetDoubleFromNumberBox(lengthNB);
                m_plane.YWidth = GetDoubleFromNumberBox(widthNB);
                m_plane.XSegments = GetIntegerFromNumberBox(lengthSegNB);
                m_plane.YSegments = GetIntegerFromNumberBox(widthSegNB);

                m_plane.SetPlacement(m_lastSelectedPlane);
                // Send is called once, after the first values and placement are set. Later edits
                // go through UpdatePrimitive.
                m_plane.Send();

                // Limits the angle box to 0–360 in steps of 1, with two decimals. The range is set
                // before SetRotationAngle writes its default.
                rotationOffsetNumberBox.Minimum = 0;
                rotationOffsetNumberBox.Maximum = 360;
                rotationOffsetNumberBox.Increment = 1;
                rotationOffsetNumberBox.DecimalPlaces = 2;
               
                SetRotationAngle();

                // Decimal places follow the precision reported by CheckUnits.
                lengthNB.DecimalPlaces = m_sigFigs;
                widthNB.DecimalPlaces = m_sigFigs;

                UpdatePrimitive(true);
            }
        }

        /// <summary>
        /// Each box handler copies one value into m_plane and rebuilds: box 1 sets length, 2 width,
        /// 3 X segments and 4 Y segments.
        /// </summary>
        private void numericUpDown2_ValueChanged(object sender, EventArgs e)
        {
            m_plane.YWidth = GetDoubleFromNumberBox(widthNB);
            UpdatePrimitive(true);
        }

        private void numericUpDown1_ValueChanged(object sender, EventArgs e)
        {
            m_plane.XLength = GetDoubleFromNumberBox(lengthNB);
            UpdatePrimitive(true);
        }

        private void numericUpDown3_ValueChanged(object sender, EventArgs e)
        {
            m_plane.XSegments = GetIntegerFromNumberBox(lengthSegNB);
            UpdatePrimitive(true);
        }

        private void numericUpDown4_ValueChanged(object sender, EventArgs e)
        {
            m_plane.YSegments = GetIntegerFromNumberBox(widthSegNB);
            UpdatePrimitive(true);
        }

       
        /// <summary>
        /// 360 divided by 4 sides gives 90, and half of that is 45, so the default offset is 45
        /// degrees. Writing the box value can raise rotationOffsetNumberBox_ValueChanged, which
        /// stores the same angle and updates.
        /// </summary>
        private void SetRotationAngle()
        {
            int numberOfSides = 4;
            double tempAngle = 360.0/numberOfSides;
            tempAngle = tempAngle/2;
            
            m_rotationAngle = tempAngle;
            rotationOffsetNumberBox.Value = (decimal)m_rotationAngle;
        }

        /// <summary>
        /// Re-reads the SW selection. If nothing is selected, the previous placement stays and no
        /// update happens.
        /// </summary>
        public override void SetPlane()
        {
            bool swPlaneSelected = false;
            IwAxis2Placement selectedSWPlane;
            SwUtilities.GetSelectedSWPlaneForPrimitives(out swPlaneSelected, out selectedSWPlane);

            if (swPlaneSelected)
            {
                m_lastSelectedPlane = selectedSWPlane;
                UpdatePrimitive(true);
            }
        }

        private void rotationToggleCheck_CheckedChanged(object sender, EventArgs e)
        {
            var checkBoxRef = sender as CheckBox;
            // Acts only when the event comes from rotationToggleCheck. It shows and enables the
            // angle box together with the check state.
            if (checkBoxRef == rotationToggleCheck)
            {
                rotationOffsetNumberBox.Enabled = checkBoxRef.Checked;
                rotationOffsetNumberBox.Visible = checkBoxRef.Checked;

                m_isRotated = checkBoxRef.Checked;
                UpdatePrimitive(true);
            }
        }

        private void rotationOffsetNumberBox_ValueChanged(object sender, EventArgs e)
        {
            // The angle is used only while m_isRotated is true.
            m_rotationAngle = (double)(rotationOffsetNumberBox.Value);
            UpdatePrimitive(true);
        }

        private void flipNormalsCheck_CheckedChanged(object sender, EventArgs e)
        {
            var checkBoxRef = sender as CheckBox;
            // Acts only when the event comes from flipNormalsCheck.
            if (checkBoxRef == flipNormalsCheck)
            {
                m_flipNormals = checkBoxRef.Checked;
                UpdatePrimitive(true);
            }
        }

        #region Designer
        /// <summary>
        /// Disposes the designer components container before the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components = null;

        private ParsedNumberBox lengthNB;
        private ParsedNumberBox widthNB;
        private ParsedNumberBox lengthSegNB;
        private ParsedNumberBox widthSegNB;
        private Label lengthLabel;
        private Label widthLabel;
        private Label xSegLabel;
        private Label ySegLabel;
        private CheckBox rotationToggleCheck;
        private ParsedNumberBox rotationOffsetNumberBox;
        private CheckBox flipNormalsCheck;

        /// <summary>
        /// Designer layout. The segment boxes use integer units and the rotation box uses angle
        /// units, and each input control subscribes its handler here.
        /// </summary>
        private void InitializeComponent()
        {
            lengthNB = new ParsedNumberBox();
            widthNB = new ParsedNumberBox();
            lengthSegNB = new ParsedNumberBox();
            widthSegNB = new ParsedNumberBox();
            lengthLabel = new Label();
            widthLabel = new Label();
            xSegLabel = new Label();
            ySegLabel = new Label();
            rotationToggleCheck = new CheckBox();
            rotationOffsetNumberBox = new ParsedNumberBox();
            flipNormalsCheck = new System.Windows.Forms.CheckBox();
            ((ISupportInitialize)(lengthNB)).BeginInit();
            ((ISupportInitialize)(widthNB)).BeginInit();
            ((ISupportInitialize)(lengthSegNB)).BeginInit();
            ((ISupportInitialize)(widthSegNB)).BeginInit();
            ((ISupportInitialize)(rotationOffsetNumberBox)).BeginInit();
            lengthSegNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            widthSegNB.TypeOfUnits = UnitsTextBox.UnitType.Integer;
            rotationOffsetNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            SuspendLayout();
            Font = SwUtilities.GetDialogFont();
            // 
            // lengthNB
            // 
            lengthNB.DecimalPlaces = 3;
            lengthNB.Location = new System.Drawing.Point(55, 3);
            lengthNB.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            lengthNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            lengthNB.Name = "lengthNB";
            lengthNB.Size = new System.Drawing.Size(110, 20);
            lengthNB.TabIndex = 0;
            lengthNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            lengthNB.ValueChanged += new System.EventHandler(numericUpDown1_ValueChanged);
            // 
            // widthNB
            // 
            widthNB.DecimalPlaces = 3;
            widthNB.Location = new System.Drawing.Point(55, 28);
            widthNB.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            widthNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            widthNB.Name = "widthNB";
            widthNB.Size = new System.Drawing.Size(110, 20);
            widthNB.TabIndex = 1;
            widthNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            widthNB.ValueChanged += new System.EventHandler(numericUpDown2_ValueChanged);
            // 
            // lengthSegNB
            // 
            lengthSegNB.Location = new System.Drawing.Point(81, 54);
            lengthSegNB.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            lengthSegNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            lengthSegNB.Name = "lengthSegNB";
            lengthSegNB.Size = new System.Drawing.Size(83, 20);
            lengthSegNB.TabIndex = 2;
            lengthSegNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            lengthSegNB.ValueChanged += new System.EventHandler(numericUpDown3_ValueChanged);
            // 
            // widthSegNB
            // 
            widthSegNB.Location = new System.Drawing.Point(81, 79);
            widthSegNB.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            widthSegNB.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            widthSegNB.Name = "widthSegNB";
            widthSegNB.Size = new System.Drawing.Size(83, 20);
            widthSegNB.TabIndex = 3;
            widthSegNB.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            widthSegNB.ValueChanged += new System.EventHandler(numericUpDown4_ValueChanged);
            // 
            // lengthLabel
            // 
            lengthLabel.AutoSize = true;
            lengthLabel.Location = new System.Drawing.Point(4, 5);
            lengthLabel.Name = "lengthLabel";
            lengthLabel.Size = new System.Drawing.Size(0, 13);
            lengthLabel.TabIndex = 6;
            lengthLabel.Text = CommandStrings.UIPrimCube_XLengthText;
            // 
            // widthLabel
            // 
            widthLabel.AutoSize = true;
            widthLabel.Location = new System.Drawing.Point(4, 30);
            widthLabel.Name = "widthLabel";
            widthLabel.Size = new System.Drawing.Size(0, 13);
            widthLabel.TabIndex = 7;
            widthLabel.Text = CommandStrings.UIPrimCube_YLengthText;
            // 
            // xSegLabel
            // 
            xSegLabel.AutoSize = true;
            xSegLabel.Location = new System.Drawing.Point(4, 56);
            xSegLabel.Name = "xSegLabel";
            xSegLabel.Size = new System.Drawing.Size(0, 13);
            xSegLabel.TabIndex = 8;
            xSegLabel.Text = CommandStrings.UIPrimCube_XSegmentsText;
            // 
            // ySegLabel
            // 
            ySegLabel.AutoSize = true;
            ySegLabel.Location = new System.Drawing.Point(4, 81);
            ySegLabel.Name = "ySegLabel";
            ySegLabel.Size = new System.Drawing.Size(0, 13);
            ySegLabel.TabIndex = 9;
            ySegLabel.Text = CommandStrings.UIPrimCube_YSegmentsText;
            // 
            // rotationToggleCheck
            // 
            rotationToggleCheck.AutoSize = true;
            rotationToggleCheck.Location = new System.Drawing.Point(7, 133);
            rotationToggleCheck.Name = "rotationToggleCheck";
            rotationToggleCheck.Size = new System.Drawing.Size(15, 14);
            rotationToggleCheck.TabIndex = 4;
            rotationToggleCheck.Text = CommandStrings.UIPrimPlane_RotOffsetText;
            rotationToggleCheck.UseVisualStyleBackColor = true;
            rotationToggleCheck.CheckedChanged += new System.EventHandler(rotationToggleCheck_CheckedChanged);
            // 
            // rotationOffsetNumberBox
            // 
            rotationOffsetNumberBox.Enabled = false;
            rotationOffsetNumberBox.Location = new System.Drawing.Point(55, 154);
            rotationOffsetNumberBox.Name = "rotationOffsetNumberBox";
            rotationOffsetNumberBox.Size = new System.Drawing.Size(110, 20);
            rotationOffsetNumberBox.TabIndex = 5;
            rotationOffsetNumberBox.Visible = false;
            rotationOffsetNumberBox.ValueChanged += new System.EventHandler(rotationOffsetNumberBox_ValueChanged);
            // 
            // flipNormalsCheck
            // 
            flipNormalsCheck.AutoSize = true;
            flipNormalsCheck.Location = new System.Drawing.Point(7, 110);
            flipNormalsCheck.Name = "flipNormalsCheck";
            flipNormalsCheck.Size = new System.Drawing.Size(83, 17);
            flipNormalsCheck.TabIndex = 10;
            flipNormalsCheck.Text = "Flip SubD Normals";
            flipNormalsCheck.UseVisualStyleBackColor = true;
            flipNormalsCheck.CheckedChanged += new System.EventHandler(flipNormalsCheck_CheckedChanged);
            // 
            // UIPrimitivePlane
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(flipNormalsCheck);
            Controls.Add(rotationOffsetNumberBox);
            Controls.Add(rotationToggleCheck);
            Controls.Add(lengthNB);
            Controls.Add(widthNB);
            Controls.Add(lengthSegNB);
            Controls.Add(widthSegNB);
            Controls.Add(ySegLabel);
            Controls.Add(xSegLabel);
            Controls.Add(widthLabel);
            Controls.Add(lengthLabel);
            Name = "UIPrimitivePlane";
            Size = new System.Drawing.Size(200, 300);
            ((ISupportInitialize)(lengthNB)).EndInit();
            ((ISupportInitialize)(widthNB)).EndInit();
            ((ISupportInitialize)(lengthSegNB)).EndInit();
            ((ISupportInitialize)(widthSegNB)).EndInit();
            ((ISupportInitialize)(rotationOffsetNumberBox)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
