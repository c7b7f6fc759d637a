/*
 * Drives CurveFacesCmd's ring count from a mouse-wheel gizmo and refuses to enter the mode when
 * nothing is selected.
 */
using System;

namespace Teltazo.CoreSubD
{
	public partial class SubDCommandModes
	{
		public partial class VPGCurveSelectedCmdMode : Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor.VPGAEditableCommandCmdMode<Teltazo.VPGASubObjectCommands.CurveFacesCmd>
		{

			#region Custom methods

			/// <summary>
			/// The first callback of a drag only sets MouseButtonHeld and returns. Later ones clamp
			/// EditValue to at least 1 and truncate it into NumberOfRings (0.3 gives 1, 4.8 gives
			/// 4), then invalidate gizmo and geometry and call Update.
			/// </summary>
			public void UpdateWheelGizmo(Teltazo.VPGAGraphManager.IwObjectInWorld node, Teltazo.VPGATopLevelObjects.MouseWheelGizmo gizmo)
			{
				if (SubDExec.CurrentSelection == null)
				{
					return;
				}
				if (MouseButtonHeld == false)
				{
					MouseButtonHeld = true;
					return;
				}
				
				if(gizmo.EditValue < 1)
				{
					gizmo.EditValue = 1;
				}
				int val = Math.Max(1, (int)gizmo.EditValue);
				WorkingCommand.NumberOfRings = val;
				
				GeomObject.Invalidate(Teltazo.VPGAGraphManager.ValidationTypes.Gizmo | Teltazo.VPGAGraphManager.ValidationTypes.Geometry);
				Update();
			}
			#endregion

			#region Base class overrides
			/// <summary>
			/// Without a selection ErrorStartingMode is set and base.BeginMode is skipped; a flag
			/// that was already set also skips it.
			/// </summary>
			public override void BeginMode(Teltazo.VPGASubObjectCommands.AbstractSubObjectCommand workingCommand)
			{
				if (SubDExec.CurrentSelection == null)
				{
					ErrorStartingMode = true;
				}
				if (ErrorStartingMode == true)
				{
					return;
				}
				base.BeginMode(workingCommand);
			}
			public override void PauseMode()
			{
				base.PauseMode();
			}
			#endregion
		} // class VPGCurveSelectedCmdMode
	} // class SubDCommandModes
} // end namespace
