/*
 * Hosts the settings panel for a cone primitive. The constructor picks a starting plane and builds
 * the designer controls, then InitControls creates the CreateConeCmd, seeds the boxes from the
 * document's unit defaults, sends the command once and draws it. Each change handler copies one
 * box into m_cone and calls the base UpdatePrimitive, which calls back into UpdateInternal to
 * apply the midplane offset and rotation before m_cone.Update. m_lastSelectedPlane is the base
 * placement every update starts from, and m_inInit blocks UpdatePrimitive while boxes are being
 * seeded.
 */
using System;

using Teltazo.VPGATopLevelObjects.VPGAWindows;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Solids = Teltazo.SolidsSharp;
using System.Windows.Forms;

// Solidworks Garbage
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksImporter
{
    public partial class UIPrimitiveCone : UIPrimitiveBase
    {
        /// <summary>
        /// Stays null unless InitControls ran with a non-null m_subD; it is then built on
        /// m_subD.SubDExec.
        /// </summary>
        CreateConeCmd m_cone;

        /// <summary>
        /// The plane is chosen before InitializeComponent because InitControls copies
        /// m_lastSelectedPlane into the cone's placement.
        /// </summary>
        public UIPrimitiveCone(Teltazo.VPGATopLevelObjects.VPGASubDObject subD)
        {
            m_subD = subD;
            m_midPlane = false;
            m_isRotated = false;
            m_rotationAngle = 0.0;
            m_lastSelectedPlane = new IwAxis2Placement(false);
            bool hasPlane = false;
            IwAxis2Placement plane;
            // When nothing usable is selected, the fallback placement below is used, with its
            // origin at zero and the two direction vectors given.
            SwUtilities.GetSelectedSWPlaneForPrimitives(out hasPlane, out plane);
            if (hasPlane)
                m_lastSelectedPlane = plane;
            else
                m_lastSelectedPlane = new IwAxis2Placement(new IwVector3d(0.0, 0.0, 0.0), new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 0.0, -1));

            InitializeComponent();

            // Set Colors
            BackColor = SubdivisionEditor.Addin.backColor;

            InitControls();
            
            // ShowInitialSWPlane only changes the SolidWorks selection; m_lastSelectedPlane keeps
            // the fallback until SetPlane reads a selected plane.
            if (!hasPlane)
                ShowInitialSWPlane();

        }

        /// <summary>
        /// Necessary to fix midpoint when we have a rotation.
        /// </summary>
        protected override void UpdateInternal()
        {
            // Every update starts again from the last selected plane, so the midplane and rotation
            // settings are recomputed from the current flags each time.
            IwAxis2Placement newPlan = m_lastSelectedPlane;
            // With midplane on, the origin moves back along Z by half of ZHeight: a height of 10
            // moves it by 5, so the cone is centred on the plane.
            if (m_midPlane)
                newPlan.Translate(newPlan.ZAxis * -0.5 * m_cone.ZHeight.DistanceInUnits); // Move down by half in the Z axis.

            // The rotation is applied after any shift, about the placement's own Z axis, in
            // degrees.
            if (m_isRotated)
                newPlan.RotateAboutAxisDegrees(m_rotationAngle, newPlan.ZAxis);
            m_cone.Placement = newPlan;

            // Runs after Placement is assigned so the rebuilt mesh uses the adjusted placement.
            m_cone.Update();
        }

        #region Initialization & Number Changes

        /// <summary>
        /// Init control values
        /// </summary>
        private void InitControls()
        {
            // With no m_subD the whole setup is skipped and no command or resizer is created.
            if (m_subD != null)
            {
                // Init Values
                m_cone = new CreateConeCmd(m_subD.SubDExec);

                // Spawn a viewport resizer
                m_resizer = new ViewportResizer();

                // Tool Tips
                IwToolTip toolTip = new IwToolTip();
                toolTip.SetToolTip(this.tRadLabel, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_TRad);
                toolTip.SetToolTip(this.tRadNB, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_TRad);

                toolTip.SetToolTip(this.bRadLabel, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_BRad);
                toolTip.SetToolTip(this.bRadNB, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_BRad);
                
                toolTip.SetToolTip(this.heightLabel, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_Height);
                toolTip.SetToolTip(this.heightNB, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_Height);

                toolTip.SetToolTip(this.sideLabel, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_Sides);
                toolTip.SetToolTip(this.sidesNB, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_Sides);
                
                toolTip.SetToolTip(this.capLabel, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_CapSeg);
                toolTip.SetToolTip(this.capNB, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_CapSeg);
                
                toolTip.SetToolTip(this.sideSegLabel, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_SideSeg);
                toolTip.SetToolTip(this.sideSegNB, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrimCone_SideSeg);

                // Ze Generics.
                toolTip.SetToolTip(this.midPlaneCheck, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_Midplane);
                toolTip.SetToolTip(this.rotationToggleCheck, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_RotationOffset);
                toolTip.SetToolTip(this.rotationOffsetNumberBox.TextBox, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Tip_RotationValue);

                // Find Units & Sigfigs
                int defaultOffset = 0;
                // Must run before any box is read, because GetDoubleFromNumberBox converts through
                // m_units.
                SwUtilities.CheckUnits(out m_units, out m_sigFigs, out defaultOffset);

                // The assignments below fire the ValueChanged handlers; with m_inInit set they
                // still store values in m_cone but UpdatePrimitive returns at once. A default of
                // 10 gives height 10, bottom radius 5 and top radius 1.
                m_inInit = true;
                heightNB.Value = defaultOffset;
                bRadNB.Value = ((decimal)defaultOffset) / 2;
                tRadNB.Value = ((decimal)defaultOffset) / 10;

                m_inInit = false;

                // Convert Units Appropriately
                m_cone.TopRadius = GetDoubleFromNumberBox(tRadNB);
                // All six fields are read back from the boxes here, so the command matches the
                // seeded and designer values before it is sent.
                m_cone.BottomRadius = GetDoubleFromNumberBox(bRadNB);
                m_cone.ZHeight = GetDoubleFromNumberBox(heightNB);
                m_cone.NumSides = GetIntegerFromNumberBox(sidesNB);
                m_cone.ConcentricSegments = GetIntegerFromNumberBox(capNB);
                m_cone.ZSegments = GetIntegerFromNumberBox(sideSegNB);
                m_cone.Placement = m_lastSelectedPlane;
                // Send is called once here; later changes reach the mesh through UpdateInternal,
                // which calls Update.
                m_cone.Send();


                // Offset to match.
                tRadNB.DecimalPlaces = m_sigFigs;

                // Update other values.
                this.bRadNB.DecimalPlaces = m_sigFigs;

                // Reset Various Generic Controls.
                SetRotationAngle();
                // The rotation box holds 0 to 360 degrees in steps of 1 with two decimals.
                rotationOffsetNumberBox.Minimum = (decimal)0;
                rotationOffsetNumberBox.Maximum = (decimal)360.0;
                rotationOffsetNumberBox.Increment = (decimal)1.0;
                rotationOffsetNumberBox.DecimalPlaces = 2;

                // Update Values
                UpdatePrimitive();
            }
        }

        /// <summary>
        /// Response when user changes the value of it.
        /// </summary>
        private void tRadNB_ValueChanged(object sender, EventArgs e)
        {
            // Each handler stores one box value in m_cone and then rebuilds and redraws through
            // UpdatePrimitive.
            m_cone.TopRadius = GetDoubleFromNumberBox(tRadNB);
            UpdatePrimitive();
        }

        /// <summary>
        /// Response when user changes the value of it.
        /// </summary>
        private void bRadNB_ValueChanged(object sender, EventArgs e)
        {
            m_cone.BottomRadius = GetDoubleFromNumberBox(bRadNB);
            UpdatePrimitive();
        }


        /// <summary>
        /// Response when user changes the value of it.
        /// </summary>
        private void heightNB_ValueChanged(object sender, EventArgs e)
        {
            m_cone.ZHeight = GetDoubleFromNumberBox(heightNB);
            UpdatePrimitive();
        }

        /// <summary>
        /// Response when user changes the value of it.
        /// </summary>
        private void sidesNB_ValueChanged(object sender, EventArgs e)
        {
            m_cone.NumSides = GetIntegerFromNumberBox(sidesNB);
            // A new side count resets the rotation to the half-side default, replacing any angle
            // typed into the rotation box.
            SetRotationAngle();
            UpdatePrimitive();
        }

        /// <summary>
        /// Response when user changes the value of it.
        /// </summary>
        private void capNB_ValueChanged(object sender, EventArgs e)
        {
            m_cone.ConcentricSegments = GetIntegerFromNumberBox(capNB);
            UpdatePrimitive();
        }

        /// <summary>
        /// Response when user changes the value of it.
        /// </summary>
        private void sideSegNB_ValueChanged(object sender, EventArgs e)
        {
            m_cone.ZSegments = GetIntegerFromNumberBox(sideSegNB);
            UpdatePrimitive();
        }
        #endregion

        /// <summary>
        /// Either Respond to a new plane selection, or trigger one by keeping the same one.
        /// </summary>
        public override void SetPlane()
        {
            // The current selection is read each time; with no plane selected the previous plane
            // and the shape stay as they are.
            bool hasPlane = false;
            IwAxis2Placement plane;
            SwUtilities.GetSelectedSWPlaneForPrimitives(out hasPlane, out plane);
            if (hasPlane)
            {
                m_lastSelectedPlane = plane;
                UpdatePrimitive();
            }
        }

        /// <summary>
        /// Sets the rotation angle based on the number of sides.
        /// </summary>
        private void SetRotationAngle(bool reset=false)
        {
                // The default rotation is half the angle spanned by one side: 4 sides give 360 / 4
                // = 90, halved to 45 degrees. Writing the box below can raise its ValueChanged
                // handler, which stores the same angle and updates again.
                int count = m_cone.NumSides;
                double angle = 360.0 / ((double)count);
                angle /= 2.0;
                m_rotationAngle = angle;
                rotationOffsetNumberBox.Value = (decimal)(m_rotationAngle);
        }

        #region Generic Controls
        /// <summary>
        /// Toggle Midplane Setting
        /// </summary>
        private void midPlaneCheck_CheckedChanged(object sender, EventArgs e)
        {
            // The handler acts only when the sender is the midplane box.
            CheckBox box = sender as CheckBox;
            if (box == midPlaneCheck)
            {
                m_midPlane = box.Checked;
                UpdatePrimitive();
            }
        }

        /// <summary>
        /// Toggle Rotation Controller
        /// </summary>
        private void rotationToggleCheck_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox box = sender as CheckBox;
            if (box == rotationToggleCheck)
            {
                // The rotation box is shown and enabled only while checked; the stored angle is
                // kept while unchecked because UpdateInternal looks at m_isRotated before
                // rotating.
                rotationOffsetNumberBox.Enabled = box.Checked;
                rotationOffsetNumberBox.Visible = box.Checked;
                m_isRotated = box.Checked;
                UpdatePrimitive();
            }
        }

        private void rotationOffsetNumberBox_ValueChanged(object sender, EventArgs e)
        {
            // The box value is taken as degrees, the unit RotateAboutAxisDegrees expects.
            m_rotationAngle = (double)rotationOffsetNumberBox.Value;
            UpdatePrimitive();
        }
        #endregion
    }
}
