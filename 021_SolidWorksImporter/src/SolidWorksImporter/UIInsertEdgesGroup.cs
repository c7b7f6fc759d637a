/*
 * A panel of four check boxes that mirror and edit the viewport snapping flags (angle,
 * perpendicular, parallel, vertex alignment) of the active poly-edge creation command. The
 * DrawMode property finds that command through the global command-mode controller each time it is
 * read, so every read reflects whatever mode is current. At construction the boxes are loaded from
 * the command and given tooltips, or the panel hides itself when no such mode is active. Each
 * box's handler writes its state back to the command and repaints the main window.
 */
using System;
using System.Windows.Forms;

using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;

namespace SolidWorksImporter
{
    public partial class UIInsertEdgesGroup : SwUserControl
    {
        VPGASubDObject Subd
        {
            get { return Global.CurrentEditingObject as VPGASubDObject; }
        }

        CreatePolyEdgeCmd DrawMode
        {
            get
            {
                VPGACommandModeDistributor distrib = (Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor);

                if (distrib != null)
                {
                    AbstractCommandMode mode = distrib.CommandModeMgr.CurrentCommandMode;
                    // An exact type comparison, so a subclass of the poly-edge mode is not matched
                    // and yields null.
                    if (((object)mode).GetType() == typeof(Teltazo.CoreSubD.VPGACreatePolyEdgesCmdMode))
                    {
                        return ((Teltazo.CoreSubD.VPGACreatePolyEdgesCmdMode)mode).createPolyEdgeCommand;
                    }
                }
                return null;
            }
        }

        public UIInsertEdgesGroup()
        {
            InitializeComponent();
            this.BackColor = SubdivisionEditor.Addin.backColor;
            // Runs after InitializeComponent, so the handlers are already wired; a Checked value
            // that differs from the default fires its handler, which writes the same value back to
            // the command and repaints.
            InitControls();
        }

        void InitControls()
        {
            // If DrawMode is null, then drawing is no longer active, so don't 
            // bother setting the controlls
            if (DrawMode == null)
            {
                this.Visible = false;
                return;
            }

            // Each box starts from the command's current flag, so the panel shows the state the
            // command already has.
            angleCheck.Checked = DrawMode.ViewportAngleSnapping;
            perpendicularCheck.Checked = DrawMode.ViewportPurpendicularSnapping;
            parallelCheck.Checked = DrawMode.ViewportParallelSnapping;
            vertexCheck.Checked = DrawMode.ViewportVertexAlignmentSnapping;

            IwToolTip tt = new IwToolTip();

            tt.SetToolTip(angleCheck, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInsertEdge_AngleSnap);
            tt.SetToolTip(perpendicularCheck, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInsertEdge_Perp);
            tt.SetToolTip(parallelCheck, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInsertEdge_Parallel);
            tt.SetToolTip(vertexCheck, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIInsertEdge_VertAlign);
        }

        private void angleCheck_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            // Only the checkbox that raised the event sets the snapping state
            CheckBox cb = sender as CheckBox;

            if (cb == angleCheck)
            {
                // DrawMode is looked up again here, so the poly-edge mode must still be current
                // when the box is toggled.
                DrawMode.ViewportAngleSnapping = cb.Checked;
                // Repainting right away makes the changed snapping visible in the viewport without
                // waiting for other input.
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void perpendicularCheck_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            // Only the checkbox that raised the event sets the snapping state
            CheckBox cb = sender as CheckBox;

            if (cb == perpendicularCheck)
            {
                DrawMode.ViewportPurpendicularSnapping = cb.Checked;
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void parallelCheck_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            // Only the checkbox that raised the event sets the snapping state
            CheckBox cb = sender as CheckBox;

            if (cb == parallelCheck)
            {
                DrawMode.ViewportParallelSnapping = cb.Checked;
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void vertexCheck_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            // Only the checkbox that raised the event sets the snapping state
            CheckBox cb = sender as CheckBox;

            if (cb == vertexCheck)
            {
                DrawMode.ViewportVertexAlignmentSnapping = cb.Checked;
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }
    }
}
