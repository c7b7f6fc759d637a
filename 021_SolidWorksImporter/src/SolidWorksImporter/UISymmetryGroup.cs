/*
 * A panel of four check boxes that shows and edits the options of the symmetry command mode. Each
 * time the control is built, Init reads the current values from the active symmetry mode into the
 * boxes. It sets m_inInit while doing this, so the CheckedChanged handlers do not send those same
 * values straight back. Each handler looks up the active symmetry mode again on every click,
 * through the command mode distributor and its manager, and passes that one setting to it. If the
 * active mode is not a distributor, or the distributor's current mode is not a symmetry mode,
 * nothing happens.
 */
using System;
using System.Windows.Forms;
using Teltazo.CoreSubD;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using SubdivisionEditor;

namespace SolidWorksImporter
{
    public partial class UISymmetryGroup : SwUserControl
    {
        public UISymmetryGroup()
        {
            // InitializeComponent must run before Init, because Init writes to the check boxes
            // that it creates.
            this.InitializeComponent();
            BackColor = Addin.backColor;
            this.Init();
        }

        private void Init()
        {
            // Setting Checked below raises CheckedChanged, and this flag makes every handler
            // ignore those events.
            m_inInit = true;
            // get the current settings directly anytime the class is constructed
            var dist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
            // With no distributor or no manager, the boxes keep the designer default, which is
            // checked.
            if (null != dist && null != dist.CommandModeMgr)
            {
                var symMode = dist.CommandModeMgr.CurrentCommandMode as VPGASymmetryCmdMode;
                if (null != symMode)
                {
                    // These four getters match the four setter calls in the handlers.
                    largerCheck.Checked = symMode.GetShouldKeepLarger();
                    axisAlignCheck.Checked = symMode.GetForceAxisAligned();
                    constrainVerticesCheck.Checked = symMode.GetConstrainVertices();
                    allBodiesCheck.Checked = symMode.GetAllBodies();
                }
            }
            // Set tooltips
            IwToolTip tip = new IwToolTip();
            tip.SetToolTip(largerCheck, CommandStrings.UISymmetry_Tip_SingleElement);
            tip.SetToolTip(axisAlignCheck, CommandStrings.UISymmetry_Tip_ForceAxisAlignment);
            tip.SetToolTip(constrainVerticesCheck, CommandStrings.UISymmetry_Tip_ConstrainVertices);
            // The flag is cleared only after all values and tooltips are set, so only clicks from
            // here on reach the command.
            m_inInit = false;
        }

        private void largerCheck_CheckedChanged(object sender, EventArgs e)
        {
            // Programmatic changes during Init are skipped. Any later change, whether from the
            // user or from code, is forwarded.
            if (!m_inInit)
            {
                var dist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (null != dist && null != dist.CommandModeMgr)
                {
                    var symMode = dist.CommandModeMgr.CurrentCommandMode as VPGASymmetryCmdMode;
                    if (null != symMode)
                    {
                        // The box's new state is passed as is: true keeps the larger section and
                        // false turns the option off.
                        symMode.KeepLargerSection(largerCheck.Checked);
                    }
                }
            }
        }

        private void axisAlignCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inInit)
            {
                var dist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (null != dist && null != dist.CommandModeMgr)
                {
                    var symMode = dist.CommandModeMgr.CurrentCommandMode as VPGASymmetryCmdMode;
                    if (null != symMode)
                    {
                        // The lookup is repeated here rather than cached, so the setting always
                        // goes to whichever symmetry mode is active at the time of the click.
                        symMode.ForceAxisAlignment(axisAlignCheck.Checked);
                    }
                }
            }
        }

        private void mirrorAllBodiesCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inInit)
            {
                var dist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (null != dist && null != dist.CommandModeMgr)
                {
                    var symMode = dist.CommandModeMgr.CurrentCommandMode as VPGASymmetryCmdMode;
                    if (null != symMode)
                    {
                        // This goes to MirrorAllBodies for the box labelled "Mirror All Bodies".
                        symMode.MirrorAllBodies(allBodiesCheck.Checked);
                    }
                }
            }
        }

        private void constrainVerticesCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_inInit)
            {
                var dist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                if (null != dist && null != dist.CommandModeMgr)
                {
                    var symMode = dist.CommandModeMgr.CurrentCommandMode as VPGASymmetryCmdMode;
                    if (null != symMode)
                    {
                        // This works the same as the handlers above, but for the vertex constraint
                        // option.
                        symMode.ConstrainVertices(constrainVerticesCheck.Checked);
                    }
                }
            }
        }
    }
}
