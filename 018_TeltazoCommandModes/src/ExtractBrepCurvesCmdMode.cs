/*
 * Runs the extract-brep-curves command as an external selection mode. The command executes when
 * the mode begins, after each left-button mouse release and after every property change, and each
 * run is followed by a repaint. Before a click reaches the base mode, the active external
 * selection group is switched to match the current topology selection filter.
 */
using System;


using System.ComponentModel;

using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.CommandModes
{
	public class ExtractBrepCurvesCmdMode : ExternalSelectionCmdMode
	{

		#region Public Properties

		public ExtractBrepCurvesCmd ExtractCommand => CurrentCommand as ExtractBrepCurvesCmd;

		#endregion

		#region Constructors

		public ExtractBrepCurvesCmdMode(ExtractBrepCurvesCmd command)
			: base(command)
		{
		}

		#endregion

		#region Public Methods

		public override void BeginMode()
		{
			base.BeginMode();

			this.ExtractCommand.SetActiveExternalSelection(0, false);

			// Attached before the first execution, unlike the pattern modes, which attach after
			// it.
			this.ExtractCommand.PropertyChanged += this.OnPropertyChanged;

			this.ExtractCommand.PublicExecuteInternal();

			Global.RepaintAllViews();
		}

		public override void EndMode(bool cancelCommand = false)
		{
			this.ExtractCommand.PropertyChanged -= this.OnPropertyChanged;

			base.EndMode(cancelCommand);
		}

		public override void MouseUp(object sender, IwMouseData mouseData)
		{
			// Right-button releases go straight to the base mode, without switching groups or
			// re-executing the command.
			if (mouseData.RightButton)
			{
				base.MouseUp(sender, mouseData);

				return;
			}

			this.SelectMatchingExternalSelectionGroup();

			base.MouseUp(sender, mouseData);

			this.ExtractCommand.PublicExecuteInternal();

			Global.RepaintAllViews();
		}

		#endregion

		#region Private Methods

		private void SelectMatchingExternalSelectionGroup()
		{
			// Nothing changes unless a real brep is under the mouse and an open context with an
			// object executor exists.
			if (!(Global.ObjectUnderMouse is VPGARealBrepObject brepObject) ||
				Global.OpenContext?.ObjectExec is null)
			{
				return;
			}

			TopologyType filter = Global.OpenContext.ObjectExec.ActiveSelectionFilter;

			// Faces map to group 0, edges to group 1 and whole objects to group 2. Unknown also
			// maps to the edge group, and any other filter leaves the selection unchanged.
			int groupIndex = filter switch
			{
				TopologyType.Face => 0,
				TopologyType.Edge => 1,
				TopologyType.Object => 2,
				TopologyType.Unknown => 1,
				_ => -1
			};

			if (groupIndex < 0)
			{
				return;
			}

			this.ExtractCommand.SetActiveExternalSelection(groupIndex, false);

			// With an Unknown filter, the brep's own selection is cleared after the switch to the
			// edge group.
			if (filter == TopologyType.Unknown)
			{
				brepObject.BrepExec.ClearSelection();
			}
		}

		private void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			this.ExtractCommand.PublicExecuteInternal();

			Global.RepaintAllViews();
		}

		#endregion

		#region Object Member Overrides

		public override string ToString() => ExtractBrepCurvesCmd.GetCommandName();

		#endregion

	}



}
