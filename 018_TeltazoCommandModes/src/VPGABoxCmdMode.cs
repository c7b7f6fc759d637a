/*
 * Drives interactive creation or editing of a B-rep box by wrapping a box command, mapping letter
 * keys to its anchor position and flip flag, and keeping the command and the transform gizmo in
 * step. Gizmo moves flow into the command's origin and axis values and re-execute it, while
 * SnapGizmoPlacements rebuilds the gizmo's placement from the values the command holds.
 */
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
	public class VPGABoxCmdMode : AbstractPrimitiveCommandMode
	{
		/// <summary>
		/// An existing command is reused for editing; with null, a new box command is made under
		/// the part that the open context returns for geometry creation.
		/// </summary>
		public VPGABoxCmdMode(CreateBrepBoxCmd optExistingExtrudeSketchCommand) : base(optExistingExtrudeSketchCommand)
		{
			if (optExistingExtrudeSketchCommand != null)
			{
				CurrentCommand = optExistingExtrudeSketchCommand;
			}
			else
			{
				GraphNode vPGAOwner = Global.OpenContext.GetPartForGeometryCreation();
				CurrentCommand = new CreateBrepBoxCmd(vPGAOwner);
			}
		}

		public override void Render(Viewport viewport)
		{
			base.Render(viewport);
		}

		public override void BeginMode()
		{
			base.BeginMode();
		}

		/// <summary>
		/// The position keys B, N, T, O and X set the anchor, mark the event handled and return, so
		/// the base mode never sees them; F toggles the flip and still falls through to the base
		/// with Handled false, as does any other key.
		/// </summary>
		public override void KeyDownTopLevel(object sender, KeyEventArgs e)
		{
			CreateBrepBoxCmd cmd = CurrentCommand as CreateBrepBoxCmd;
			e.Handled = false;
			if (e.Key == Key.B)
			{
				cmd.RelativeBoxPosition = IwRelativeBoxPosition.CenterOfBottomFace;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.T)
			{
				cmd.RelativeBoxPosition = IwRelativeBoxPosition.MinimumCorner;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.O)
			{
				cmd.RelativeBoxPosition = IwRelativeBoxPosition.CenterOfTopFace;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.N)
			{
				cmd.RelativeBoxPosition = IwRelativeBoxPosition.CenterOfBottomFace;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.X)
			{
				cmd.RelativeBoxPosition = IwRelativeBoxPosition.CenterOfBox;
				e.Handled = true;
				return;
			}
			if (e.Key == Key.F)
			{
				cmd.FlipDirection = !cmd.FlipDirection;
			}
			base.KeyDownTopLevel(sender, e);
		}

		public override void UpdateTransformGizmo(object node, TransformGizmo gizmo, bool executeTrans)
		{
			// The flag is set before the command's values are rewritten and cleared only after
			// PublicExecuteInternal returns, so the whole rewrite and re-execution run while it is
			// set.
			DisableCommandUpdateMethod = true;
			_ = gizmo.DeltaLocalPlacement;
			IwAxis2Placement localPlacement = gizmo.LocalPlacement;
			IwVector3d origin = localPlacement.Origin;
			_ = localPlacement.XAxis;
			_ = localPlacement.YAxis;
			IwVector3d zAxis = localPlacement.ZAxis;
			_ = (CurrentCommand as CreateBrepBoxCmd).XLength.DistanceInUnits;
			_ = (CurrentCommand as CreateBrepBoxCmd).YWidth.DistanceInUnits;
			_ = (CurrentCommand as CreateBrepBoxCmd).ZHeight.DistanceInUnits;
			// The gizmo's origin becomes the command origin, its Z axis the primitive axis and its
			// X axis the start direction; for example a gizmo at (10, 0, 5) with Z along (0, 0, 1)
			// gives OriginZ 5 and AxisZ 1.
			CreatePrimitiveCommand.OriginX = new Distance(origin.x);
			CreatePrimitiveCommand.OriginY = new Distance(origin.y);
			CreatePrimitiveCommand.OriginZ = new Distance(origin.z);
			CreatePrimitiveCommand.AxisX = new Distance(localPlacement.ZAxis.x);
			CreatePrimitiveCommand.AxisY = new Distance(localPlacement.ZAxis.y);
			CreatePrimitiveCommand.AxisZ = new Distance(localPlacement.ZAxis.z);
			CreatePrimitiveCommand.StartX = new Distance(localPlacement.XAxis.x);
			CreatePrimitiveCommand.StartY = new Distance(localPlacement.XAxis.y);
			CreatePrimitiveCommand.StartZ = new Distance(localPlacement.XAxis.z);
			if (localPlacement.ZAxis.x == -1.0)
			{
				IwAssert.Message("Test");
			}
			// Re-executes the command with the placement values written just above.
			CreatePrimitiveCommand.PublicExecuteInternal();
			DisableCommandUpdateMethod = false;
		}

		public override void SnapGizmoPlacements()
		{
			// After showing the gizmos, the placement is built from the command's origin, its X
			// axis and the unitized product of its unitized axis with that X axis.
			ShowGizmos();
			IwVector3d origin = CreatePrimitiveCommand.GetOrigin();
			IwVector3d axis = CreatePrimitiveCommand.GetAxis();
			axis.Unitize();
			IwVector3d xAxis = CreatePrimitiveCommand.GetXAxis();
			IwVector3d iwVector3d = axis * xAxis;
			iwVector3d.Unitize();
			IwVector3d vector = default(IwVector3d);
			IwGeometryUtilities.VectorProjectToPlane(xAxis, axis, out vector);
			vector.Unitize();
			XFormGizmo.LocalPlacement = new IwAxis2Placement(origin, xAxis, iwVector3d);
		}
	}
}
