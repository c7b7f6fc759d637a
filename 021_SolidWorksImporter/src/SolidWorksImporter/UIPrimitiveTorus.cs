/*
 * Builds a panel for creating a torus primitive on a subdivision object. The constructor picks a
 * placement plane, either from the current SolidWorks selection or from a fixed fallback, then
 * builds the designer controls. InitControls then creates a CreateTorusCmd, fills it with defaults
 * based on the document units, and sends it. The change handlers write control values into the
 * command or into the shared fields m_midPlane, m_isRotated, m_rotationAngle and
 * m_lastSelectedPlane, then call UpdatePrimitive. UpdateInternal turns those fields into the
 * command's relative position and placement before calling Update.
 */
using System;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using SubdivisionEditor;

namespace SolidWorksImporter {
    /// <summary>
    /// UI for creating a torus
    /// </summary>
    public partial class UIPrimitiveTorus : UIPrimitiveBase {
        #region Private Variables
        /// <summary>
        /// Torus command created in InitControls; it stays null when the panel is built without a
        /// subdivision object.
        /// </summary>
        private CreateTorusCmd m_torus;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="subD"></param>
        public UIPrimitiveTorus( VPGASubDObject subD ) {
            m_subD            = subD;
            m_midPlane        = true;
            m_isRotated       = false;
            m_rotationAngle   = 0.0;
            m_lastSelectedPlane = new IwAxis2Placement( false );
            bool isSelectionValid;
            IwAxis2Placement selectedPlane;
            // The plane must be resolved before InitControls runs, because InitControls copies
            // m_lastSelectedPlane into the command's placement.
            SwUtilities.GetSelectedSWPlaneForPrimitives( out isSelectionValid, out selectedPlane );
            if ( isSelectionValid ) {
                m_lastSelectedPlane=selectedPlane;
            }
            else {
                // Fallback plane placed at the origin, built from the vectors (1,0,0) and
                // (0,0,-1).
                IwAxis2Placement plane = new IwAxis2Placement( new IwVector3d( 0, 0, 0 ), new IwVector3d( 1, 0, 0 ), new IwVector3d( 0, 0, -1 ) );
                m_lastSelectedPlane = plane;
            }
            InitializeComponent();
            BackColor = SubdivisionEditor.Addin.backColor;
            InitControls();
            // ShowInitialSWPlane is called only when the fallback plane was used.
            if ( !isSelectionValid ) {
                ShowInitialSWPlane();
            }
        }

        /// <summary>
        /// Gets default values from number boxes and instantiates cmd
        /// </summary>
        private void InitControls() {
            // Without a subdivision object, no command is created and the controls keep their
            // designer defaults.
            if ( m_subD!=null ) {
                m_torus = new CreateTorusCmd( m_subD.SubDExec );
                m_torus.RelativePosition = IwRelativePrimitivePosition.BasedInCenter;
                m_resizer = new ViewportResizer();

                // Set the tooltips
                IwToolTip tip = new IwToolTip();
                tip.SetToolTip( majRadLabel,  CommandStrings.UIPrimTorus_MajRad );
                tip.SetToolTip( majRadNB,     CommandStrings.UIPrimTorus_MajRad );
                tip.SetToolTip( minRadLabel,  CommandStrings.UIPrimTorus_MinRad );
                tip.SetToolTip( minRadNB,     CommandStrings.UIPrimTorus_MinRad );
                tip.SetToolTip( majSegLabel,  CommandStrings.UIPrimTorus_MajSeg );
                tip.SetToolTip( majRadSegNB,  CommandStrings.UIPrimTorus_MajSeg );
                tip.SetToolTip( minSegLabel,  CommandStrings.UIPrimTorus_MinSeg );
                tip.SetToolTip( minRadSegNB,  CommandStrings.UIPrimTorus_MinSeg );
                tip.SetToolTip( midPlaneCheck, CommandStrings.UIPrim_Tip_Midplane );
                tip.SetToolTip( rotationToggleCheck, CommandStrings.UIPrim_Tip_RotationOffset );
                tip.SetToolTip( rotationOffsetNumberBox.TextBox, CommandStrings.UIPrim_Tip_RotationValue );

                // Set initial values for the number boxes
                int length;
                // CheckUnits supplies the units, the number of decimal places and a base length
                // that scales the default radii.
                SwUtilities.CheckUnits( out m_units, out m_sigFigs, out length ); 
                // Setting Value raises the ValueChanged handlers, which already write to m_torus;
                // m_inInit marks these changes as coming from initialization.
                m_inInit = true;
                // For example, a base length of 10 gives a major radius of 5 and a minor radius of
                // 2.5.
                majRadNB.Value = (decimal)length / 2;
                minRadNB.Value = (decimal)length / 4;
                m_inInit = false;

                m_torus.MajorRadius = GetDoubleFromNumberBox( majRadNB );
                m_torus.MinorRadius = GetDoubleFromNumberBox( minRadNB );
                m_torus.LargeRadiusSegments = GetIntegerFromNumberBox( majRadSegNB );
                m_torus.SmallRadiusSegments = GetIntegerFromNumberBox( minRadSegNB );
                m_torus.Placement = m_lastSelectedPlane;
                // The command gets every parameter and the placement before its first Send; later
                // changes go through Update.
                m_torus.Send();

                majRadNB.DecimalPlaces = m_sigFigs;
                minRadNB.DecimalPlaces = m_sigFigs;

                // Sets the offset box value before the box's range is set below.
                SetRotationAngle();
                rotationOffsetNumberBox.Minimum = 0;
                rotationOffsetNumberBox.Maximum = 360;
                rotationOffsetNumberBox.Increment = 1;
                rotationOffsetNumberBox.DecimalPlaces = 2;

                UpdatePrimitive( true );
            }
        }

        /// <summary>
        /// Update the command and the 'Viewport (AKA center) Mark'
        /// </summary>
        protected override void UpdateInternal() {
            IwAxis2Placement placement = m_lastSelectedPlane;
            // Unchecked mid-plane puts the torus base on the plane; checked centres the torus on
            // the plane.
            if ( !m_midPlane ) {
                m_torus.RelativePosition = IwRelativePrimitivePosition.BaseOnPlane;	
            }
            else {
                m_torus.RelativePosition = IwRelativePrimitivePosition.BasedInCenter;
            }
            if ( m_isRotated ) {
                // Turns the placement about its own Z axis by m_rotationAngle degrees.
                placement.RotateAboutAxisDegrees( m_rotationAngle, placement.ZAxis );
            }
            m_torus.Placement = placement;
            m_torus.Update();
        }

        /// <summary>
        /// The default offset is half the angle of one major segment. For example, 8 segments gives
        /// 360/8 = 45, halved to 22.5 degrees. With the designer minimum of 3 segments, the largest
        /// default is 60 degrees.
        /// </summary>
        private void SetRotationAngle( bool reset = false ) {
            int numLargeSegs = m_torus.LargeRadiusSegments;
            double maxRotation = 360.0 / numLargeSegs;
            maxRotation /= 2;
            m_rotationAngle = maxRotation;
            // Writing the box value raises rotationOffsetNumberBox_ValueChanged, which copies the
            // value back into m_rotationAngle.
            rotationOffsetNumberBox.Value = (decimal)m_rotationAngle;
        }

        #region UI Events
        private void majRadNB_ValueChanged(object sender, EventArgs e) {
            m_torus.MajorRadius = GetDoubleFromNumberBox( majRadNB );
            UpdatePrimitive( true );
        }

        private void minRadNB_ValueChanged( object sender, EventArgs e ) {
            m_torus.MinorRadius = GetDoubleFromNumberBox( minRadNB );
            UpdatePrimitive( true );
        }

        private void majRadSegNB_ValueChanged( object sender, EventArgs e ) {
            m_torus.LargeRadiusSegments = GetIntegerFromNumberBox( majRadSegNB );
            // The offset depends on the segment count, so a change of segments resets any offset
            // the user typed.
            SetRotationAngle();
            UpdatePrimitive( true );
        }

        private void minRadSegNB_ValueChanged( object sender, EventArgs e ) {
            m_torus.SmallRadiusSegments = GetIntegerFromNumberBox( minRadSegNB );
            UpdatePrimitive( true );
        }

        private void rotationOffsetNumberBox_ValueChanged( object sender, EventArgs e ) {
            m_rotationAngle = (double)rotationOffsetNumberBox.Value;
            UpdatePrimitive( true );
        }

        public override void SetPlane() {
            bool isSelectionValid;
            IwAxis2Placement selectedPlane;
            // An invalid selection is ignored, so the previous plane stays in use.
            SwUtilities.GetSelectedSWPlaneForPrimitives( out isSelectionValid, out selectedPlane );
            if ( isSelectionValid ) {
                m_torus.Placement = selectedPlane;
                m_lastSelectedPlane=selectedPlane;
                UpdatePrimitive( true );
            }
        }

        private void midPlaneCheck_CheckedChanged( object sender, EventArgs e ) {
            CheckBox check = sender as CheckBox;
            // The sender is checked so that only this checkbox's event changes the mid-plane flag.
            if ( check == midPlaneCheck ) {
                m_midPlane = check.Checked;
                UpdatePrimitive( true );
            }
        }

        private void rotationToggleCheck_CheckedChanged( object sender, EventArgs e ) {
            CheckBox check = sender as CheckBox;
            if ( check == rotationToggleCheck ) {
                // The offset box is shown and enabled only while rotation is on; in the designer
                // it starts hidden and disabled.
                rotationOffsetNumberBox.Enabled = check.Checked;
                rotationOffsetNumberBox.Visible = check.Checked;
                m_isRotated = check.Checked;
                UpdatePrimitive( true );
            }
        }
        #endregion
    }
}
