/*
 * Copies the retopology settings of the SubD object being edited into check boxes, two snap radio
 * buttons and a push-back number box, and writes user edits back. Init and UpdateSelectionUI set
 * m_InInit while they assign control states, so the CheckedChanged handlers return early instead
 * of writing the same values back or running commands. Each handler then writes to the SubD's exec
 * object, the selection command mode, the SubD itself or the global context, and most of them
 * repaint the main window.
 */
using System;
using System.Windows.Forms;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace SolidWorksImporter
{
    public partial class UIRetopoGroup : SwUserControl
    {
        #region Members
        /// <summary>
        /// True only while Init or UpdateSelectionUI copy model state into controls. Every
        /// CheckedChanged handler returns early while it is set, so those assignments don't write
        /// back or execute commands.
        /// </summary>
        bool m_InInit;
        /// <summary>
        /// Null whenever the object being edited is not a VPGASubDObject. Init and the Z-buffer
        /// handler return early in that case.
        /// </summary>
        private VPGASubDObject Subd
        {
            get
            {
                return Global.CurrentEditingObject as VPGASubDObject;
            }
        }
        private VPGASubObjectSelectionCmdMode SelectionMode 
        {
            get
            {
                return Global.GetSelectionCmdMode();
            }
        }
        #endregion

        #region Init
        /// <summary>
        /// AddToolTips runs before Init, so the push-back box is filled from the open context even
        /// when no SubD is being edited.
        /// </summary>
        public UIRetopoGroup()
        {
            InitializeComponent();
            m_InInit = false;
            this.BackColor = SubdivisionEditor.Addin.backColor;
            AddToolTips();
            Init();
            
        }
        public void Init()
        {
            // With no SubD being edited, the controls keep their designer defaults, with Z
            // buffering and Constrained to Mesh checked.
            if (Subd == null)
                return;
            m_InInit = true;
            hideMeshCheckBox.Checked = Subd.HideReferenceGeometry;
            constrainToMeshCheckBox.Checked =Subd.SubDExec.IsConstrainedToReferenceGeometry;
            // The check box shows the inverse of the stored flag. Checked means the SubD is not
            // drawn over the reference mesh.
            enableZBuffCheckBox.Checked = !Subd.DrawOverReferenceMesh;
            if(SelectionMode != null)
                selectConstrainedCheck.Checked = SelectionMode.ConnectedConstrainedSelection;

            // If the snap type is neither Normal nor Closest, this code checks neither radio
            // button.
            if (Subd.SubDExec.ReferenceGeometrySnapType == SnappingTypes.Normal)
                normalSnapRadio.Checked = true;
            else if (Subd.SubDExec.ReferenceGeometrySnapType == SnappingTypes.Closest)
                closestSnapRadio.Checked = true;
            m_InInit = false;
        }
        public void UpdateSelectionUI()
        {
            if (SelectionMode == null)
                return;
            m_InInit = true;
            selectConstrainedCheck.Checked = SelectionMode.ConnectedConstrainedSelection;
            m_InInit = false;
        }
        void AddToolTips()
        {
            meshPushBackNumberBox.DecimalPlaces = 2;
            meshPushBackNumberBox.Increment = 1;
            meshPushBackNumberBox.Minimum = 0;
            meshPushBackNumberBox.Maximum = 100;
            // The stored push-back scale is turned back into a slider position and truncated to an
            // int. scaleNumberBox_ValueChanged applies the forward conversion, so the box holds
            // the slider position rather than the raw factor.
            int value = (int)GlobalOptionsWindow.GetInverseSliderFactor(Global.OpenContext.ReferenceMeshZPushBackScale);
            meshPushBackNumberBox.Value = value;

            var toolTip = new IwToolTip();
            toolTip.SetToolTip(hideMeshCheckBox, CommandStrings.UIRetopoGrp_HideRefMesh);
            toolTip.SetToolTip(constrainToMeshCheckBox, CommandStrings.UIRetopoGrp_Constrain);
            toolTip.SetToolTip(enableZBuffCheckBox, CommandStrings.UIRetopoGrp_ZBuffer);
            toolTip.SetToolTip(selectConstrainedCheck, CommandStrings.UIRetopoGrp_Tip_SelectConstrained);
            toolTip.SetToolTip(normalSnapRadio, CommandStrings.UIRetopoGrp_NormalSnap);
            toolTip.SetToolTip(closestSnapRadio, CommandStrings.UIRetopoGrp_ClosestPointSnap);
            toolTip.SetToolTip(meshPushBackNumberBox, CommandStrings.UIRefMesh_Tip_RefMeshPushBackScale);
            toolTip.SetToolTip(meshPushBackLabel, CommandStrings.UIRefMesh_Tip_RefMeshPushBackScale);
        }
        #endregion

        #region Change Handling
        private void normalSnapRadio_CheckedChanged_1(object sender, EventArgs e)
        {
            if (m_InInit)
                return;
            var radio = sender as RadioButton;
            // Only the radio that became checked acts. The event from the radio being unchecked in
            // the same group falls through.
            if (radio == normalSnapRadio && radio.Checked)
            {
                Subd.SubDExec.ReferenceGeometrySnapType = SnappingTypes.Normal;
                // The model's snap type is set before the snap command runs.
                SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.NormalSnap);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void closestSnapRadio_CheckedChanged_1(object sender, EventArgs e)
        {
            if (m_InInit)
                return;
            var radio = sender as RadioButton;
            if (radio == closestSnapRadio && radio.Checked)
            {
                Subd.SubDExec.ReferenceGeometrySnapType = SnappingTypes.Closest;
                SubdivisionEditor.Addin.ExecuteCommand(CommandLabels.ClosestSnap);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }
        private void scaleNumberBox_ValueChanged(object sender, EventArgs e)
        {
            var box = sender as ParsedNumberBox;
            if (box == meshPushBackNumberBox)
            {
                // The box value is truncated before conversion, so 2.75 gives the same factor as
                // 2. This handler does not test m_InInit.
                Global.OpenContext.ReferenceMeshZPushBackScale = GlobalOptionsWindow.GetSliderFactor((int)meshPushBackNumberBox.Value);
                GlobalFramework.UICallback.RepaintMainWindow();
            }

        }
        private void constrainToMeshCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (m_InInit)
                return;
            var checkBox = sender as CheckBox;
            if (checkBox == constrainToMeshCheckBox)
            {
                // Nothing is set when the current object is not a SubD.
                VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
                if (subd == null)
                    return;
                if (checkBox.Checked)
                {
                    subd.SubDExec.IsConstrainedToReferenceGeometry = true;
                }
                else
                {
                    subd.SubDExec.IsConstrainedToReferenceGeometry = false;
                }
            }
        }
        private void enableZBuffCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (m_InInit)
                return;
            var checkBox = sender as CheckBox;
            if (Subd == null)
                return;
            // The inverted check state goes to every cached mesh and to the object, so an
            // unchecked box means both draw over the reference geometry.
            foreach (AbsGraphicsCacheMesh mesh in Subd.GraphicCache.MeshCaches)
            {
                mesh.DrawOverReferenceGeom = !checkBox.Checked;
            }
            
            Subd.DrawOverReferenceMesh = !checkBox.Checked;
            GlobalFramework.UICallback.RepaintMainWindow();
        }
        private void hideMeshCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (m_InInit)
                return;
            // The top-level SubD is taken from the editor rather than from Subd. The repaint runs
            // even when no SubD is found.
            VPGASubDObject obj = (SubdivisionEditor.Addin.SubDEditor.GetTopLevelSubD() as VPGASubDObject);
            if (obj != null)
                obj.HideReferenceGeometry = hideMeshCheckBox.Checked;
            GlobalFramework.UICallback.RepaintMainWindow();
        }
        #endregion

        private void showMeshOnConversionCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (m_InInit)
                return;
            // The value is stored globally, not on the object, and Init never reads it back, so
            // the box opens unchecked whatever this holds.
            Global.ShowReferenceGeometryInSolidworks = showMeshInOnConversionCheckBox.Checked;
        }
        private void selectConstrainedCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (m_InInit)
                return;
            var checkBox = sender as CheckBox;
            if (checkBox == selectConstrainedCheck)
            {
                // With no selection command mode the setting is dropped, but the window still
                // repaints.
                if(SelectionMode != null)
                    SelectionMode.ConnectedConstrainedSelection = checkBox.Checked;
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }
    }
}
