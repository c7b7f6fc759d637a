/*
 * Runs interactive creation or editing of a B-rep sphere through a wrapped sphere command, with
 * letter keys changing its anchor position and its orientation, flip and end-cap flags.
 */
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
	public class VPGASphereCmdMode : AbstractPrimitiveCommandMode
	{
		/// <summary>
		/// When no command is passed, a new sphere command is created under the part picked for
		/// geometry creation and the object viewer is refreshed; a passed command is reused as is.
		/// </summary>
		public VPGASphereCmdMode(CreateBrepSphereCmd optExistingExtrudeSketchCommand) : base(optExistingExtrudeSketchCommand)
		{
			if (optExistingExtrudeSketchCommand != null)
			{
				CurrentCommand = optExistingExtrudeSketchCommand;
			}
			else
			{
				GraphNode vPGAOwner = Global.OpenContext.GetPartForGeometryCreation();
				CurrentCommand = new CreateBrepSphereCmd(vPGAOwner);
				GlobalCore.UICallback.RefreshObjectViewer();
			}
		}

		/// <summary>
		/// B, T and O set the anchor and return with the event handled, so the base never sees
		/// them; R, F and E toggle reverse orientation, flip and end caps, then forward the key to
		/// the base still unhandled.
		/// </summary>
		public override void KeyDownTopLevel(object sender, KeyEventArgs e)
		{
			CreateBrepSphereCmd cmd = CurrentCommand as CreateBrepSphereCmd;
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
