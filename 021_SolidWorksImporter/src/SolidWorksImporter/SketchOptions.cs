/*
 * Collects sketch conversion choices: each control's event handler writes its choice into a
 * private field, and the Get methods return those fields, so callers read them after OK closes the
 * form. The segment count starts from the constructor argument and changes only when the slider
 * scrolls. The closed-loop setting starts as CappedSolid and switches with the two radio buttons.
 */
using System;
using System.Windows.Forms;

namespace SolidWorksImporter
{
    public partial class SketchOptions : System.Windows.Forms.Form
    {
        private int numSegments;
        private bool midPlane;
        private ClosedLoopSetting conversionType;

        public SketchOptions(int Segments)
        {
            //
            // Required for Windows Form Designer support
            //   
            this.InitializeComponent();
            // Stored unclamped, since the minimum of 3 is applied only on scroll. Segments must
            // lie within the slider's 0 to 80 range, or assigning Value throws.
            this.numSegments = Segments;
            this.midPlane = false;
            this.conversionType = ClosedLoopSetting.CappedSolid;
            this.segmentsSlider.Value = Segments;
        }

        public int GetNumSegments()
        {
            return this.numSegments;
        }

        public bool GetMidPlane()
        {
            return this.midPlane;
        }

        public ClosedLoopSetting GetConversionSetting()
        {
            return this.conversionType;
        }

        /// <summary>
        /// The segment count is returned whether or not this box is checked.
        /// </summary>
        public bool UsingSampleOverride()
        {
            return this.overrideSamples.Checked;
        }

        //
        // Events
        //
        private void okButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// capRadio sits on the form and baseRadio inside groupBox2, so WinForms does not group
        /// them, and each handler unchecks the other itself.
        /// </summary>
        private void capRadio_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton r = sender as RadioButton;
            if ((r != null) && (r == this.capRadio) && (r.Checked))
            {
                this.conversionType = ClosedLoopSetting.CappedSolid;
                baseRadio.Checked = false;
                midPlaneCheck.Enabled = true;
            }
        }

        private void baseRadio_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton r = sender as RadioButton;
            if ((r != null) && (r == this.baseRadio) && (r.Checked))
            {
                this.conversionType = ClosedLoopSetting.Base;
                capRadio.Checked = false;
                // Mid-plane extrusion is offered only with the solid setting.
                midPlaneCheck.Enabled = false;
            }
        }

        private void midPlaneCheck_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox b = sender as CheckBox;

            if (b == this.midPlaneCheck)
            {
                this.midPlane = b.Checked;
            }
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            this.segmentsSlider.Enabled = overrideSamples.Checked;
        }

        private void segmentsSlider_Scroll(object sender, EventArgs e)
        {
            TrackBar bar = sender as TrackBar;
            // Example: dragging to 1 stores 3, and dragging to 40 stores 40.
            this.numSegments = Math.Max(3, bar.Value);
        }
    }
}
