/*
 * Runs interactive creation or editing of a B-rep torus through a wrapped torus command, with
 * letter keys choosing one of four anchor positions and toggling its orientation, flip and end-cap
 * flags.
 */
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
	public class VPGATorusCmdMode : AbstractPrimitiveCommandMode
	{
		/// <summary>
		/// With a null argument a new torus command is built under the part returned for geometry
		/// creation and the object viewer is refreshed; otherwise the existing command is edited.
		/// </summary>
		public VPGATorusCmdMode(CreateBrepTorusCmd optExistingExtrudeSketchCommand) : base(optExistingExtrudeSketchCommand)
		{
			if (optExistingExtrudeSketchCommand != null)
			{
				CurrentCommand = optExistingExtrudeSketchCommand;
			}
			else
			{
				GraphNode vPGAOwner = Global.OpenContext.GetPartForGeometryCreation();
				CurrentCommand = new CreateBrepTorusCmd(vPGAOwner);
				GlobalCore.UICallback.RefreshObjectViewer();
			}
		}

		/// <summary>
		/// B, T, O and S anchor the torus at its bottom, top, middle or start face, mark the event
		/// handled and return before the base mode; R, F and E toggle reverse orientation, flip and
		/// end caps, then pass the key to the base with Handled false.
		/// </summary>
		public override void KeyDownTopLevel(object sender, KeyEventArgs e)
		{
			CreateBrepTorusCmd cmd = CurrentCommand as CreateBrepTorusCmd;
			e.Handled = false;
			if (e.Key == Key.B)
			{
				cmd.RelativePosition = IwRelativeTorusPosition.CenterOfBottom;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.T)
			{
				cmd.RelativePosition = IwRelativeTorusPosition.CenterOfTop;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.O)
			{
				cmd.RelativePosition = IwRelativeTorusPosition.CenterOfMiddle;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.S)
			{
				cmd.RelativePosition = IwRelativeTorusPosition.CenterOfStartFace;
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
