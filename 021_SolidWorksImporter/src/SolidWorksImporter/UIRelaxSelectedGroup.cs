/*
 * Shows a relax panel whose controls write straight into the relax command of the active
 * relax-selected command mode. The number box sets the smoothing-pass count and the check box sets
 * the vertex-edge-perimeter flag, and each change repaints the main window. The command is looked
 * up again through the command-mode controller on every access rather than kept in a field.
 * InitializeComponent seeds the box from that command, so the mode must already be current when
 * the panel is built.
 */
using Teltazo.SolidWorks.Utilities;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using CoreSubD = Teltazo.CoreSubD;
using VPGASubD = Teltazo.VPGATopLevelObjects.VPGASubDObject;

namespace SolidWorksImporter {
	public partial class UIRelaxSelectedGroup : SwUserControl {
		private VPGASubD Subd => Global.CurrentEditingObject as VPGASubD;

		/// <summary>
		/// Returns null if the top-level mode is not a distributor. Throws if the distributor's
		/// inner mode is anything but exactly VPGARelaxSelectedCmdMode, because the type check
		/// rejects subclasses too.
		/// </summary>
		private CoreSubD.SubDCommandModes.VPGARelaxSelectedCmdMode smoothCmdMode {
			get {
				VPGACommandModeDistributor cmdModeDist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;

				//   If the command mode exists and is the correct command mode, get the command.
				if (cmdModeDist != null) {
					AbstractCommandMode curr = cmdModeDist.CommandModeMgr.CurrentCommandMode;
					if (curr.GetType() == typeof(CoreSubD.SubDCommandModes.VPGARelaxSelectedCmdMode)) {
						return curr as CoreSubD.SubDCommandModes.VPGARelaxSelectedCmdMode;
					} else {
						throw new System.Exception();
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Uses the same lookup and rule as smoothCmdMode, but yields the mode's current command as
		/// TopoRelaxCmd, or null if that command is another type.
		/// </summary>
		private TopoRelaxCmd relaxSelectedCmd {
			get {
				VPGACommandModeDistributor cmdModeDist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;

				//   If the command mode exists and is the correct command mode, get the command.
				if (cmdModeDist != null) {
					AbstractCommandMode curr = cmdModeDist.CommandModeMgr.CurrentCommandMode;
					if (curr.GetType() == typeof(CoreSubD.SubDCommandModes.VPGARelaxSelectedCmdMode)) {
						return (((curr as CoreSubD.SubDCommandModes.VPGARelaxSelectedCmdMode).CurrentCommand as TopoRelaxCmd));
					} else {
						throw new System.Exception();
					}
				}
				return null;
			}
		}

		public UIRelaxSelectedGroup() {
			// Calculate the bounding box size.
			IwExtent3d bbox = new IwExtent3d();
			// Requires the current editing object to be a VPGASubDObject.
			Subd.SubDExec.ControlMesh.CalculateBoundingBox(ref bbox);

			InitControls();

			// Reads relaxSelectedCmd.SmoothingPasses, so construction depends on the
			// relax-selected mode being active.
			InitializeComponent();

			this.BackColor = SubdivisionEditor.Addin.backColor;
			this.AddToolTips();

			GlobalFramework.UICallback.RepaintMainWindow();
		}

		private void InitControls() {

		}

		private void AddToolTips() {
			IwToolTip helpToolTip = new IwToolTip();
			helpToolTip.SetToolTip(this.strengthBox, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIRelaxSelected_Tip_SmoothingPasses);
			helpToolTip.SetToolTip(this.strengthLabel, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIRelaxSelected_Tip_SmoothingPasses);
		}

		private void PerimeterRelax_CheckedChanged(object sender, EventArgs e) {
			var checkBox = sender as System.Windows.Forms.CheckBox;
			if (checkBox == perimeterRelaxCheckBox) {
				relaxSelectedCmd.RelaxByVertexEdgePerimeter = checkBox.Checked;
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void SmoothingPasses_ValueChanged(object sender, EventArgs e) {
			var numberBox = sender as ParsedNumberBox;

			if (numberBox == strengthBox) {
				// The designer limits the box to 0–300 in steps of 2; the cast truncates, so 7.9
				// would become 7.
				relaxSelectedCmd.SmoothingPasses = (int)numberBox.Value;
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}
	}//   End of class.
}
