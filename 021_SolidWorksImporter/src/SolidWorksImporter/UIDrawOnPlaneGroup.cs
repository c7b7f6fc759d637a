/*
 * Provides a panel for drawing polygon edges on a plane chosen from a selected SolidWorks plane.
 * The constructor records the selected plane, or a fixed fallback plane when nothing valid is
 * selected. SetPlane replaces the document's active construction plane with a new one built from
 * the current selection. DrawMode creates the edge-drawing command on first use, and
 * DrawModeCmdMode looks up the running edge-drawing mode, if there is one.
 */
using Teltazo.CoreSubD;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;
using System.Drawing;

namespace SolidWorksImporter
{
    public class UIDrawOnPlaneGroup : UIPrimitiveBase
    {

        /// <summary>
        /// Reads Global.CurrentEditingObject on every access. It is null when the edited object is
        /// not a VPGASubDObject.
        /// </summary>
        private VPGASubDObject Subd
        {
            get { return Global.CurrentEditingObject as VPGASubDObject; }
        }

        private CreatePolyEdgeCmd m_drawMode;

        /// <summary>
        /// Created on first access and bound to the SubD being edited at that moment. Later
        /// accesses return the same command even if the edited object has changed.
        /// </summary>
        private CreatePolyEdgeCmd DrawMode
        {
            get
            {
                if (m_drawMode == null)
                {
                    m_drawMode = new CreatePolyEdgeCmd(Subd.SubDExec);
                }
                return m_drawMode;
            }
        }

        /// <summary>
        /// Disposes and clears the current active plane before reading the selection. If the
        /// selection is invalid, the method returns with no active plane. Example: with two
        /// existing planes, the new one is named "SWPlane_2".
        /// </summary>
        public override void SetPlane()
        {
            ConstructionPlane cPlane = Global.OpenContext.ConstructionPlaneContainer.ActiveChild as ConstructionPlane;
            if (cPlane != null)
            {
                cPlane.Dispose();
                Global.OpenContext.ConstructionPlaneContainer.ActiveChild = null;
            }

            bool valid;
            IwAxis2Placement plane;
            SwUtilities.GetSelectedSWPlaneForPrimitives(out valid, out plane);
            if (!valid)
            {
                return;
            }
            Global.OpenContext.ConstructionPlaneContainer.ActiveChild = new ConstructionPlane(
                "SWPlane_" + Global.OpenContext.ConstructionPlaneContainer.Children.Count,
                plane,
                Global.OpenContext.ConstructionPlaneContainer);
        }

        /// <summary>
        /// Stores the plane before InitializeComponent and InitControls run. When no valid plane is
        /// selected, it falls back to an origin-based placement built from the fixed vectors below.
        /// </summary>
        public UIDrawOnPlaneGroup(VPGASubDObject subd)
        {
            m_subD = subd;

            bool valid = false;
            ShowInitialSWPlane();
            IwAxis2Placement plane;
            SwUtilities.GetSelectedSWPlaneForPrimitives(out valid, out plane);
            if (valid)
            {
                m_lastSelectedPlane = plane;
            }
            else
            {
                IwAxis2Placement plane2 = new IwAxis2Placement(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 0, -1));
                m_lastSelectedPlane = plane2;
            }

            InitializeComponent();
            this.BackColor = SubdivisionEditor.Addin.backColor;

            InitControls();
        }

        private void InitControls()
        {
            if (DrawMode == null)
            {
                Visible = false;
            }
        }

        /// <summary>
        /// Uses an exact type comparison, so a subclass of VPGACreatePolyEdgesCmdMode yields null.
        /// It also yields null when the current command mode is not a VPGACommandModeDistributor.
        /// </summary>
        private VPGACreatePolyEdgesCmdMode DrawModeCmdMode
        {
            get
            {
                VPGACommandModeDistributor cmdModeDist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (cmdModeDist != null)
                {
                    AbstractCommandMode currCommandMode = cmdModeDist.CommandModeMgr.CurrentCommandMode;
                    if (currCommandMode.GetType() == typeof(VPGACreatePolyEdgesCmdMode))
                    {
                        return currCommandMode as VPGACreatePolyEdgesCmdMode;
                    }
                }
                return null;
            }
        }

        #region Windows Form Designer generated code

        private IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // UIInsertEdgesGroup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "UIInsertEdgesGroup";
            this.Size = new System.Drawing.Size(173, 86);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }

}
