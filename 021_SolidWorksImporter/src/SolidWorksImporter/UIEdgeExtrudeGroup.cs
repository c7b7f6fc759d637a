/*
 * Edits the current edge extrude command through a distance box, a width percentage box and a
 * normal weighting list. Control changes are written to EdgeExtrudeMode and followed by a main
 * window repaint. PropertyChanged events from the command write its values back into the boxes.
 * Distances are converted between SolidWorks and internal units in both directions.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Api;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SwExtension;

namespace SolidWorksImporter
{
    public partial class UIEdgeExtrudeGroup : SwUserControl
    {
        private VPGASubDObject Subd { get { return Global.CurrentEditingObject as VPGASubDObject; } }

        public UIEdgeExtrudeGroup()
        {
            InitializeComponent();
            LoadComboBoxes();

            this.BackColor = SubdivisionEditor.Addin.backColor;

            InitControls();

            EdgeExtrudeMode.PropertyChanged +=new PropertyChangedEventHandler(EdgeExtrudeMode_PropertyChanged);
        }

        /// <summary>
        /// Keeps the boxes in step with the command; senders that are not an EdgeExtrudeCmd are
        /// ignored.
        /// </summary>
        void EdgeExtrudeMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            EdgeExtrudeCmd pCmd = sender as EdgeExtrudeCmd;

            if (pCmd != null)
            {                
                if (e.PropertyName == "ExtrudeHeightDistance")
                {                    
                    // The stored distance is in internal units and is converted to SolidWorks
                    // units for display.
                    this.extrudeDistNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(pCmd.ExtrudeHeightDistance.DistanceInUnits);
                }
                else if (e.PropertyName == "ExtrudeParameter")
                {                   
                    this.extrudeWidthNumBox.Value = (decimal)pCmd.ExtrudeWidthParameter;
                }
            }
        }

        private void InitControls()
        {
            EdgeExtrudeCmd pCmd = this.EdgeExtrudeMode;

            // Without a current command, the boxes keep their designer defaults.
            if (pCmd != null)
            {                
                this.extrudeDistNumberBox.DecimalPlaces = 2;
                this.extrudeDistNumberBox.Increment = (decimal)1.0;
                this.extrudeDistNumberBox.Minimum = -1000000;
                this.extrudeDistNumberBox.Maximum = 1000000;
                this.extrudeDistNumberBox.Value = (decimal)SwUtilities.IwToSwUnitValConvert(pCmd.ExtrudeHeightDistance.DistanceInUnits);

                // The edge type is switched to box-relative while updates are suspended between
                // SkipUpdates and ResumeUpdates.
                pCmd.SkipUpdates();
                pCmd.ExtrudeEdgeType = IwMagnitudeType.RelativeToBox;
                pCmd.ResumeUpdates();

                this.extrudeWidthNumBox.Value = (decimal)pCmd.ExtrudeWidthParameter;
                this.extrudeWidthNumBox.DecimalPlaces = 2;
                this.extrudeWidthNumBox.Increment = (decimal)1;
                // Width is a percentage limited to 0.01 through 95.
                this.extrudeWidthNumBox.Minimum = (decimal)0.01;
                this.extrudeWidthNumBox.Maximum = (decimal)95;
            }
        }

        /// <summary>
        /// Only the first two of the four names are added. Setting SelectedItem raises
        /// SelectedIndexChanged, so the combo handler already runs here, before the weighting is
        /// set explicitly below.
        /// </summary>
        private void LoadComboBoxes()
        {
            normalTypeCombo.Items.Clear();
            string[] normalTypeStrings = new string[4] { "Area Weighted", "Not Weighted", "Each Vertex Selected Faces", "Each Vertex All Faces" };
            normalTypeCombo.Items.Add(normalTypeStrings[0]);
            normalTypeCombo.Items.Add(normalTypeStrings[1]);
            normalTypeCombo.SelectedItem = normalTypeStrings[0];

            EdgeExtrudeMode.NormalComputationType = IwNormalComputationType.EachFaceAreaWeighted;
        }

        private void extrudeDistNumberBox_ValueChanged(object sender, EventArgs e)
        {
            ParsedNumberBox pBox = sender as ParsedNumberBox;
            if( pBox == this.extrudeDistNumberBox )
            {                
                // The box value is in SolidWorks units and is converted to internal units before
                // being stored as a Distance.
                EdgeExtrudeMode.ExtrudeHeightDistance = new Distance(SwUtilities.SwToIwUnitValConvert((double)pBox.Value));
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void extrudeWidthNumBox_ValueChanged(object sender, EventArgs e)
        {
            ParsedNumberBox pBox = sender as ParsedNumberBox;
            if (pBox == this.extrudeWidthNumBox)
            {                
                EdgeExtrudeMode.ExtrudeWidthParameter = (double)pBox.Value;
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void edgeTypeCombo_SelectedIndexChanged(object sender, EventArgs e)
        {                        
        }

        private void normalTypeCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox)
            {                
                // The selected index is cast straight to IwNormalComputationType, so the item
                // order in LoadComboBoxes must match the enum's numeric values.
                EdgeExtrudeMode.NormalComputationType = (IwNormalComputationType)normalTypeCombo.SelectedIndex;
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }       
    }
}
