/*
 * A panel with a single distance box bound to the face thicken command. On construction,
 * InitControls sets the allowed range and fills in the command's InitialThickenDistance if it has
 * none yet. It then shows that distance and resets the command's magnitude type and current
 * distance to it. User edits are converted to universal units and written to ThickenDistance,
 * followed by a repaint. Changes made on the command come back through PropertyChanged.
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
    public partial class UIThickenGroup : SwUserControl
    {
        private VPGASubDObject Subd { get { return Global.CurrentEditingObject as VPGASubDObject; } }

        public UIThickenGroup()
        {
            this.InitializeComponent();
            this.BackColor = Addin.backColor;
            // This call does nothing, since LoadComboBoxes has an empty body.
            this.LoadComboBoxes();
            this.InitControls();

            ThickenMode.PropertyChanged += ThickenMode_PropertyChanged;
        }

        /// <summary>
        /// The distance is converted from universal units to dialog units before it is shown, with no
        /// guard flag, so setting the box calls thickenNumberBox_ValueChanged, which converts it and
        /// writes it back to the command.
        /// </summary>
        void ThickenMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var thc = sender as FaceThickenCmd;
            if (null != thc)
            {
                if (e.PropertyName == "ThickenDistance")
                {
                    thickenNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(thc.ThickenDistance.InUniversal());
                }
            }
        }

        private void InitControls()
        {
            FaceThickenCmd tck = ThickenMode;
            if (null != tck)
            {
                // The limits are in dialog units and allow negative as well as positive thickness.
                thickenNumberBox.Minimum = -100000;
                thickenNumberBox.Maximum = 100000;
                // Any value at or below 1e-12, including zero and negatives, counts as unset. For
                // example, an initial value of 0 with a current distance of 2.5 universal units
                // becomes 2.5.
                if (tck.InitialThickenDistance <= 1.0E-12)
                {
                    tck.InitialThickenDistance = tck.ThickenDistance.InUniversal();
                }

                thickenNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(tck.InitialThickenDistance);
                thickenNumberBox.Increment = 1;

                // MagnitudeType is set to FromRef, and the distance is reset to the initial value,
                // between SkipUpdates and ResumeUpdates. This pair of calls must stay matched.
                tck.SkipUpdates();
                tck.MagnitudeType = IwMagnitudeType.FromRef;
                tck.ThickenDistance = new Distance(tck.InitialThickenDistance);
                tck.ResumeUpdates();

                // Set tooltips
                IwToolTip tip = new IwToolTip();
                tip.SetToolTip(distanceLabel, CommandStrings.UIThicken_Distance);
                tip.SetToolTip(thickenNumberBox, CommandStrings.UIThicken_Distance);
            }
        }

        private void LoadComboBoxes()
        {
        }


        private void thickenNumberBox_ValueChanged(object sender, EventArgs e)
        {
            var numBox = sender as ParsedNumberBox;
            if (numBox == thickenNumberBox)
            {
                // The value is converted from dialog units to universal units before it becomes
                // the new ThickenDistance.
                ThickenMode.ThickenDistance = new Distance(SwUtilities.SwToIwUnitValConvert((double)numBox.Value));
                // call the Update method to refresh the graphics.
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }
    }
}
