/*
 * Runs interactive creation or editing of a B-rep cylinder by wrapping a cylinder command and
 * turning letter keys into changes of its anchor position and its orientation, flip and end-cap
 * flags.
 */
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
	public class VPGACylinderCmdMode : AbstractPrimitiveCommandMode
	{
		/// <summary>
		/// A null argument creates a fresh cylinder command under the part returned for geometry
		/// creation and refreshes the object viewer; otherwise the given command is edited.
		/// </summary>
		public VPGACylinderCmdMode(CreateBrepCylinderCmd optExistingExtrudeSketchCommand) : base(optExistingExtrudeSketchCommand)
		{
			if (optExistingExtrudeSketchCommand != null)
			{
				CurrentCommand = optExistingExtrudeSketchCommand;
			}
			else
			{
				GraphNode vPGAOwner = Global.OpenContext.GetPartForGeometryCreation();
				CurrentCommand = new CreateBrepCylinderCmd(vPGAOwner);
				GlobalCore.UICallback.RefreshObjectViewer();
			}
		}

		/// <summary>
		/// B, T and O choose the anchor, mark the event handled and skip the base mode; R, F and E
		/// toggle reverse orientation, flip and end caps and then hand the key to the base
		/// unhandled.
		/// </summary>
		public override void KeyDownTopLevel(object sender, KeyEventArgs e)
		{
			CreateBrepCylinderCmd cmd = CurrentCommand as CreateBrepCylinderCmd;
			e.Handled = false;
			if (e.Key == Key.B)
			{
				cmd.RelativePosition = IwRelativeConicPosition.CenterOfBottom;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.T)
			{
				cmd.RelativePosition = IwRelativeConicPosition.CenterOfBottom;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.O)
			{
				cmd.RelativePosition = IwRelativeConicPosition.CenterOfTop;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.R)
			{
				cmd.ReverseOrientation = !cmd.ReverseOrientation;
			}
			else if (e.Key == Key.F)
			{
				cmd.FlipDirection = !cmd.FlipDirection;
			}
			else if (e.Key == Key.E)
			{
				cmd.CapEnds = !cmd.CapEnds;
			}
			base.KeyDownTopLevel(sender, e);
		}
	}
}
