/*
 * Runs interactive creation or editing of a B-rep cone by wrapping a cone command and mapping
 * letter keys to its anchor position and its orientation, flip and end-cap flags.
 */
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
	public class VPGAConeCmdMode : AbstractPrimitiveCommandMode
	{
		/// <summary>
		/// Without an existing command, a new cone command is made under the part chosen for
		/// geometry creation and the object viewer is refreshed to show it.
		/// </summary>
		public VPGAConeCmdMode(CreateBrepConeCmd optExistingExtrudeSketchCommand) : base(optExistingExtrudeSketchCommand)
		{
			if (optExistingExtrudeSketchCommand != null)
			{
				CurrentCommand = optExistingExtrudeSketchCommand;
			}
			else
			{
				GraphNode vPGAOwner = Global.OpenContext.GetPartForGeometryCreation();
				CurrentCommand = new CreateBrepConeCmd(vPGAOwner);
				GlobalCore.UICallback.RefreshObjectViewer();
			}
		}

		/// <summary>
		/// B, T and O set the anchor, mark the event handled and return before the base mode runs;
		/// R, F and E toggle reverse orientation, flip and end caps, then pass the key to the base
		/// with Handled still false.
		/// </summary>
		public override void KeyDownTopLevel(object sender, KeyEventArgs e)
		{
			CreateBrepConeCmd cmd = CurrentCommand as CreateBrepConeCmd;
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
