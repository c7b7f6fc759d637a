/*
 * A panel that edits the override tangency command: its strength, rotation angle, constraint
 * offset and tangency type. It works in both directions. User edits in the number boxes and the
 * combo are written to OverrideTangencyMode, and the main window is then repainted.
 * PropertyChanged events from the command are pushed back into the boxes. While they are pushed,
 * m_updateUI is set so that the strength and angle handlers do not write the values back. The
 * constructor runs in a set order: it creates the controls, fills the combo, sets ranges and
 * starting values, and only then subscribes to the command.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using SubdivisionEditor;

namespace SolidWorksImporter
{
    public partial class UITangencyOverrideGroup : SwUserControl
    {
        /// <summary>
        /// This is true while code, not the user, is setting a control, so the change handlers skip
        /// writing to the command.
        /// </summary>
        private bool m_updateUI = false;

        private VPGASubDObject Subd { get { return Global.CurrentEditingObject as VPGASubDObject; } }

        public UITangencyOverrideGroup()
        {
            this.InitializeComponent();
            // The combo's item list must exist before an item can be selected from the command's
            // current tangency type.
            this.LoadComboBoxes();
            this.BackColor = Addin.backColor;
            this.InitControls();

            OverrideTangencyMode.PropertyChanged += TangencyOverrideMode_PropertyChanged;
        }

        void TangencyOverrideMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only OverrideConstraintCmd senders are handled, and any other sender is ignored.
            var tan = sender as OverrideConstraintCmd;
            if (null != tan)
            {
                // Property names are matched as string literals, so they must equal the names the
                // command raises.
                if (e.PropertyName == "TangencyStrength")
                {
                    m_updateUI = true;
                    strengthNumberBox.Value = (decimal)tan.TangencyStrength;
                    m_updateUI = false;
                }
                else if (e.PropertyName == "RotationAngle")
                {
                    m_updateUI = true;
                    // The angle is held as an Angle and shown in degrees; for example, a quarter
                    // turn shows as 90.
                    angleNumberBox.Value = (decimal)tan.RotationAngle.InDegrees();
                    m_updateUI = false;
                }
                else if (e.PropertyName == "ConstraintOffset")
                {
                    // constraintOffsetNumberBox_ValueChanged does not check this flag. So this
                    // assignment does pass through that handler, which converts the value back and
                    // sets ConstraintOffset again.
                    m_updateUI = true;
                    // DistanceInUnits is converted into the unit the dialog displays before it is
                    // shown.
                    constraintOffsetNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(tan.ConstraintOffset.DistanceInUnits);
                    m_updateUI = false;
                }
            }
        }

        private void LoadComboBoxes()
        {
            // Clearing the combo and selecting an item both raise SelectedIndexChanged. The flag
            // stops those events from writing to the command.
            m_updateUI = true;
            tangencyCombo.Items.Clear();
            // The order of these items must match the numeric values of OneOffConstraintType,
            // because the index is cast both ways. For example, a type value of 2 selects
            // "Perpendicular To Surface".
            string[] items = { "No Tangency", "Tangent To Surface", "Perpendicular To Surface", "Use Control Edges", "Curvature Continuity" };
            tangencyCombo.Items.AddRange(items);
            // A tangency type outside 0 to 4 would index past the array and throw
            // IndexOutOfRangeException.
            tangencyCombo.SelectedItem = items[(int)OverrideTangencyMode.TangencyType];
            m_updateUI = false;
        }

        private void InitControls()
        {
            OverrideConstraintCmd tan = OverrideTangencyMode;
            // If there is no command, the boxes keep their designer defaults and get no tooltips.
            if (null != tan)
            {
                // set the min, max, and starting value for the tangent strength
                strengthNumberBox.Increment = (decimal)0.1;
                strengthNumberBox.Minimum = 0;
                strengthNumberBox.Maximum = 10;
                strengthNumberBox.Value = (decimal)tan.TangencyStrength;

                angleNumberBox.Increment = (decimal)5;
                // The range allows a full turn in either direction, and the spinner steps by 5
                // degrees.
                angleNumberBox.Minimum = -360;
                angleNumberBox.Maximum = 360;
                angleNumberBox.Value = (decimal)tan.RotationAngle.InDegrees();            

                // Unlike the other two boxes, the offset box gets no minimum or maximum here.
                constraintOffsetNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(tan.ConstraintOffset.DistanceInUnits);
                constraintOffsetNumberBox.Increment = (decimal)1;

                // Set tooltips
                IwToolTip tip = new IwToolTip();
                tip.SetToolTip(strengthLabel, CommandStrings.UIOverrideTangency_Strength);
                tip.SetToolTip(strengthNumberBox, CommandStrings.UIOverrideTangency_Strength);
                tip.SetToolTip(angleLabel, CommandStrings.UIOverrideTangency_Angle);
                tip.SetToolTip(angleNumberBox, CommandStrings.UIOverrideTangency_Angle);
                tip.SetToolTip(tangencyLabel, CommandStrings.UIOverrideTangency_TangencyType);
                tip.SetToolTip(tangencyCombo, CommandStrings.UIOverrideTangency_TangencyType);
                tip.SetToolTip(constraintOffsetLabel, CommandStrings.UIOverrideTangency_ConstraitOffset);
                tip.SetToolTip(constraintOffsetNumberBox, CommandStrings.UIOverrideTangency_ConstraitOffset);
            }
        }

        private void strengthNumberBox_ValueChanged(object sender, EventArgs e)
        {
            var numBox = sender as ParsedNumberBox;
            // The check on the sender and the flag together limit writes to user edits of this
            // box.
            if (numBox == strengthNumberBox && !m_updateUI)
            {
                OverrideTangencyMode.TangencyStrength = (double)numBox.Value;
                // call the Update method to refresh the graphics.
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void constraintOffsetNumberBox_ValueChanged(object sender, EventArgs e)
        {
            var numBox = sender as ParsedNumberBox;
            if (numBox == constraintOffsetNumberBox)
            {
                // The value is converted from dialog units to the command's unit before it is
                // wrapped in a Distance, which is the reverse of the conversion in the
                // PropertyChanged handler.
                OverrideTangencyMode.ConstraintOffset = new Distance(SwUtilities.SwToIwUnitValConvert((double)numBox.Value));
                // call the Update method to refresh the graphics.
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void angleNumberBox_ValueChanged(object sender, EventArgs e)
        {
            var numBox = sender as ParsedNumberBox;
            if (numBox == angleNumberBox && !m_updateUI)
            {
                // The box value is read as degrees to build the Angle.
                OverrideTangencyMode.RotationAngle = new Angle(AngleUnits.Degrees, (double)numBox.Value);
                // call the Update method to refresh the graphics.
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void tangencyCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            var combo = sender as ComboBox;
            if (null != combo && !m_updateUI)
            {
                // The selected index is cast straight to the enum, which relies on the item order
                // set in LoadComboBoxes.
                OverrideTangencyMode.TangencyType = (OneOffConstraintType)tangencyCombo.SelectedIndex;
                // don't forget to call Update to get everything to refresh
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }
    }
}
