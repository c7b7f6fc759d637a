/*
 * Shows and edits a box primitive placed on a working plane. The constructor picks the plane: the
 * selected working plane if there is one, otherwise a default plane at the origin. InitControls
 * then creates a CreateBoxCmd from the control values and sends it once. Each control handler
 * writes its value into that command or into the shared flags (m_midPlane, m_isRotated,
 * m_rotationAngle), then calls UpdatePrimitive(true). UpdateInternal turns the stored plane and
 * flags into the box's final placement and repaints the views. Handlers and UpdateInternal use
 * m_box without a null check, so they rely on InitControls having created it.
 */
using System;
using System.Windows.Forms;

using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;

namespace SolidWorksImporter
{
    public class UIPrimitiveCube : UIPrimitiveBase
    {
        #region Fields

        /// <summary>
        /// Created only in InitControls, and only when m_subD is not null.
        /// </summary>
        CreateBoxCmd m_box;

        #endregion Fields

        #region Constructors

        public UIPrimitiveCube(VPGASubDObject subD)
        {
            m_subD = subD;
            // Both the mid-plane offset and the rotation start off, matching the unchecked boxes
            // built by InitializeComponent.
            m_midPlane = false;
            m_isRotated = false;
            m_rotationAngle = 0;
            m_lastSelectedPlane = new IwAxis2Placement(false);

            // autodetect the current plane
            bool bPlaneSelected = false;
            IwAxis2Placement currentPlane;

            // Get the current plane
            SwUtilities.GetSelectedSWPlaneForPrimitives(out bPlaneSelected, out currentPlane);
            if (bPlaneSelected) // Working Plane found, update 
            {
                
                m_lastSelectedPlane = currentPlane;
            }
            else // default to the top plane
            {
                // Fallback plane used when nothing is selected: origin at zero, x axis along +X.
                IwAxis2Placement defaultPlane = new IwAxis2Placement(new IwVector3d(0, 0, 0), //origin
                    new IwVector3d(1, 0, 0), //xaxis
                    new IwVector3d(0, 0, -1));
                m_lastSelectedPlane = defaultPlane;
            }
            // InitializeComponent must run before InitControls, because InitControls reads and
            // writes the controls it builds.
            InitializeComponent();
            BackColor = SubdivisionEditor.Addin.backColor;
            InitControls();
            // The default plane is shown only when no plane was selected, since otherwise the user
            // already picked one.
            if (!bPlaneSelected) // no pane selected show the plane
                ShowInitialSWPlane();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Shifts the plane origin by half the X length and half the Y width in the negative axis
        /// directions, so the box is centered on it. With mid plane on, it also shifts by half the
        /// height along -Z. Example: X=2, Y=4, Z=6 with mid plane gives shifts of -3 along Z, -1
        /// along X and -2 along Y. Rotation, when enabled, is applied last, about the placement's Z
        /// axis.
        /// </summary>
        protected override void UpdateInternal()
        {
            IwAxis2Placement placement = m_lastSelectedPlane;
            if (m_midPlane)
            {
                double zLength = m_box.ZHeight.DistanceInUnits;
                placement.Translate(placement.ZAxis * zLength * 0.5 * -1);
            }
            placement.Translate(placement.XAxis * m_box.XLength.DistanceInUnits * -0.50);
            placement.Translate(placement.YAxis * m_box.YWidth.DistanceInUnits * -0.50);

            // m_rotationAngle is in degrees, as fed to RotateAboutAxisDegrees.
            if (m_isRotated) placement.RotateAboutAxisDegrees(m_rotationAngle, placement.ZAxis);

            m_box.SetPlacement(placement);
            m_box.Update();
            Global.RepaintAllViews();
        }

        private void InitControls()
        {
            if (m_subD != null)
            {
                // init the box commnad
                m_box = new CreateBoxCmd(m_subD.SubDExec);
                m_box.RelativeBoxPosition = IwRelativeBoxPosition.eCenter;

                //viewport resizing
                m_resizer = new ViewportResizer();

                //Tooltips for dimension labels
                IwToolTip iwT = new IwToolTip();
                iwT.SetToolTip(xLengthLabel, CommandStrings.UIPrimBox_XLength);
                iwT.SetToolTip(xLengthNB, CommandStrings.UIPrimBox_XLength);
                iwT.SetToolTip(yLengthLabel, CommandStrings.UIPrimBox_YLength);
                iwT.SetToolTip(yLengthNB, CommandStrings.UIPrimBox_YLength);
                iwT.SetToolTip(zLengthLabel, CommandStrings.UIPrimBox_ZLength);
                iwT.SetToolTip(zLengthNB, CommandStrings.UIPrimBox_ZLength);
                iwT.SetToolTip(xSegmentsLabel, CommandStrings.UIPrimBox_XSeg);
                iwT.SetToolTip(xSegmentsNB, CommandStrings.UIPrimBox_XSeg);
                iwT.SetToolTip(ySegmentsLabel, CommandStrings.UIPrimBox_YSeg);
                iwT.SetToolTip(ySegmentsNB, CommandStrings.UIPrimBox_YSeg);
                iwT.SetToolTip(zSegmentsLabel, CommandStrings.UIPrimBox_ZSeg);
                iwT.SetToolTip(zSegmentsNB, CommandStrings.UIPrimBox_ZSeg);
                iwT.SetToolTip(midPlaneCheck, CommandStrings.UIPrim_Tip_Midplane);
                iwT.SetToolTip(rotationToggleCheck, CommandStrings.UIPrim_Tip_RotationOffset);
                iwT.SetToolTip(rotationOffsetNumberBox.TextBox, CommandStrings.UIPrim_Tip_RotationValue);

                // size NumberBoxes
                bool bInInch;
                int iSigFigs;
                int valueSize = 0;
                // CheckUnits returns the unit flag, the number of significant figures and a
                // starting size that all three lengths take.
                SwUtilities.CheckUnits(out bInInch, out iSigFigs, out valueSize);
                m_units = bInInch;
                m_sigFigs = iSigFigs;
                // m_inInit stays true only while the three lengths are assigned, since each
                // assignment can raise ValueChanged.
                m_inInit = true;
                xLengthNB.Value = valueSize;
                yLengthNB.Value = valueSize;
                zLengthNB.Value = valueSize;
                m_inInit = false;
                // The command is seeded from the current control values and the chosen plane, then
                // sent once before any update runs.
                Distance lenX = GetLength(xLengthNB);
                m_box.XLength = lenX;
                m_box.YWidth = GetLength(yLengthNB);
                m_box.ZHeight = GetLength(zLengthNB);
                m_box.XSegments = GetIntegerFromNumberBox(xSegmentsNB);
                m_box.YSegments = GetIntegerFromNumberBox(ySegmentsNB);
                m_box.ZSegments = GetIntegerFromNumberBox(zSegmentsNB);
                m_box.SetPlacement(m_lastSelectedPlane);
                m_box.Send();

                //initialize rotation
                SetRotationAngle();

                // create a range for the rotation control
                rotationOffsetNumberBox.Minimum = 0;
                rotationOffsetNumberBox.Maximum = 360;
                rotationOffsetNumberBox.Increment = 1;
                rotationOffsetNumberBox.DecimalPlaces = 2;

                // Length precision follows the significant figures from CheckUnits, replacing the
                // 3 set in the designer.
                xLengthNB.DecimalPlaces = m_sigFigs;
                yLengthNB.DecimalPlaces = m_sigFigs;
                zLengthNB.DecimalPlaces = m_sigFigs;

                // First placement pass, applying the centering offsets that SetPlacement above did
                // not.
                UpdatePrimitive(true);
                
            }
        }
        
        /// <summary>
        /// Each dimension or segment handler copies one control into the matching command property,
        /// then requests a full update.
        /// </summary>
        private void xLengthNB_ValueChanged(object sender, EventArgs e)
        {
            m_box.XLength = GetLength(xLengthNB);
            UpdatePrimitive(true);
        }

        private void yLengthNB_ValueChanged(object sender, EventArgs e)
        {
            m_box.YWidth = GetLength(yLengthNB);
            UpdatePrimitive(true);
        }

        private void zLengthNB_ValueChanged(object sender, EventArgs e)
        {
            m_box.ZHeight = GetLength(zLengthNB);
            UpdatePrimitive(true);
        }

        private void xSegmentsNB_ValueChanged(object sender, EventArgs e)
        {
            m_box.XSegments = GetIntegerFromNumberBox(xSegmentsNB);
            UpdatePrimitive(true);
        }

        private void ySegmentsNB_ValueChanged(object sender, EventArgs e)
        {
            m_box.YSegments = GetIntegerFromNumberBox(ySegmentsNB);
            UpdatePrimitive(true);
        }

        private void zSegmentsNB_ValueChanged(object sender, EventArgs e)
        {
            m_box.ZSegments = GetIntegerFromNumberBox(zSegmentsNB);
            UpdatePrimitive(true);
        }

        /// <summary>
        /// Starting angle is half the angle between four segments: 360 / 4 = 90, halved to 45
        /// degrees. It only affects the box while the rotation toggle is checked.
        /// </summary>
        private void SetRotationAngle()
        {
            int segmentCount = 4;
            double rot = ((double)360 / (double)segmentCount);
            rot /= 2;
            m_rotationAngle = rot;
            rotationOffsetNumberBox.Value = (decimal)m_rotationAngle;

        }

        /// <summary>
        /// Re-reads the current selection. If no plane is selected, the previous plane and the box
        /// stay unchanged.
        /// </summary>
        public override void SetPlane()
        {
            bool bPlaneSelected = false;
            IwAxis2Placement currentPlane;
            //Get the current plane
            SwUtilities.GetSelectedSWPlaneForPrimitives(out bPlaneSelected, out currentPlane);
            if (bPlaneSelected) // Working Plane found, update 
            {
                // set the plane
                m_lastSelectedPlane = currentPlane;
                // update
                UpdatePrimitive(true);
            }
        }

        /// <summary>
        /// Reposition the primitive so that it is not centered at it's origin rather the midpoint of the z-plane
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void midPlaneCheck_CheckedChanged(object sender, EventArgs e)
        {
            // Only reacts when the event comes from the mid-plane box itself.
            if (sender as CheckBox == midPlaneCheck) // Middle Plane
            {
                m_midPlane = midPlaneCheck.Checked;
                UpdatePrimitive(true);
            }
        }

        /// <summary>
        /// Enables and shows the angle box together with m_isRotated, so the angle can be edited
        /// only while it is applied.
        /// </summary>
        private void rotationToggleCheck_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == rotationToggleCheck)
            {
                rotationOffsetNumberBox.Enabled = checkBox.Checked;
                rotationOffsetNumberBox.Visible = checkBox.Checked;
                m_isRotated = checkBox.Checked;
                UpdatePrimitive(true);
            }
        }

        private void rotationOffsetNumberBox_ValueChanged(object sender, EventArgs e)
        {
            // Reads the new angle, kept by InitControls within 0 to 360 with two decimals, and
            // reapplies the placement.
            m_rotationAngle = (double)rotationOffsetNumberBox.Value;
            UpdatePrimitive(true);
        }

        #endregion Methods

    }
}
