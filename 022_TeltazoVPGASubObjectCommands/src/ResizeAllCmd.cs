using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using System;
using System.Collections.Generic;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Defines a resize command for a subdivision model
	/// </summary>
	[Serializable]
	public class ResizeAllCmd : InteractiveCommand
	{
		#region Members...
		/// <summary>
		/// True if soft selection is enabled
		/// </summary>
		public bool SoftSelectionEnabled { get; set; }

		/// <summary>
		/// Number of rings of affected vertices to extend from the selection
		/// </summary>
		public int SoftSelectionRings { get; set; }

		/// <summary>Transform operation to apply to the selected vertices</summary>
		public IwAxis2Placement Transform { get; set; }

		/// <summary>Scale operation to apply to the selected vertices</summary>
		public IwVector3d Scale { get; set; }

		/// <summary>If true, don't move vertices to off plane</summary>
		public bool ConstrainedMove { get; set; }

		protected IwMoveVerticesPMO MoveOperation { get; set; }
		protected IwMoveVerticesSKO SketchMoveOperation { get; set; }

		#endregion

		#region Constructors...
		public ResizeAllCmd(AbstractExecutive executive) : base(executive)
		{
		}
		#endregion

		#region Methods
		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					if (MoveOperation != null)
						MoveOperation.Dispose();
					if (SketchMoveOperation != null)
						SketchMoveOperation.Dispose();
				}
				base.Dispose(disposing);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			if (SubDExec != null)
			{
				// clear the current soft selection state information
				SubDExec.ClearSoftSelection();

				var verts = new IwTArray<IwPolyVertex>();
				// Every control mesh vertex is moved, not only the selection.
				SubDExec.ControlMesh.GetPolyVertices(verts);

				Dictionary<IwPolyEdge, IwVector3d> moves = null;

				moves = IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(verts, Transform);

				MoveOperation = new IwMoveVerticesPMO(moves, ConstrainedMove);
				MoveOperation.ExecuteCommand(SubDExec.ControlMesh);

				// Snapping after the move keeps vertices on a reference or symmetry plane there.
				SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moves);
			}

			return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry);
		}

		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// Each recorded operation undoes its own target: the control mesh or the sketch.
			if (MoveOperation != null)
				MoveOperation.Undo(SubDExec.ControlMesh);
			if (SketchMoveOperation != null)
				SketchMoveOperation.Undo(SketchExec.Sketch);
			return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
		}

		protected override GeomOperationTypes UpdateInPlace()
		{
			// Before the first execute there is no operation to update, so nothing moves.
			if (MoveOperation != null)
			{
				// undo the previous movement
				MoveOperation.UndoVertexMovement(SubDExec.ControlMesh);

				// Like ExecuteInternal, this path uses every control mesh vertex.
				var verts = new IwTArray<IwPolyVertex>();
				SubDExec.ControlMesh.GetPolyVertices(verts);

				Dictionary<IwPolyEdge, IwVector3d> moves = null;

				moves = IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(verts, Transform);

				// and then update it
				MoveOperation.m_vertexMovements = moves;

				MoveOperation.Update(SubDExec.ControlMesh);

				SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moves);
			}

			return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
		}

		/// <summary>
		/// IsGeometricOnly
		/// </summary>
		public override bool IsGeometricOnly => true;

		protected override bool CanUpdateInPlace()
		{
			return true;
		}

		public override AbstractSubObjectCommand Copy()
		{
			if (SubDExec != null)
				return new ResizeAllCmd(SubDExec) { SoftSelectionEnabled = SoftSelectionEnabled, SoftSelectionRings = SoftSelectionRings, Transform = Transform, Scale = Scale };
			if (SketchExec != null)
				return new ResizeAllCmd(SketchExec) { SoftSelectionEnabled = SoftSelectionEnabled, SoftSelectionRings = SoftSelectionRings, Transform = Transform, Scale = Scale };
			return null;
		}

		/// <summary>
		/// CanMergeWithPreviousCommand()
		/// </summary>
		/// <param name="previousCmd"></param>
		/// <returns></returns>
		public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
		{
			// this command cannot be merged with another if that command is not of the same type
			if (previousCmd.GetType() != GetType())
				return false;

			// Subclasses that pass the type check are still never merged.
			if (GetType().Name != "ResizeAllCmd")
				return false;

			// get the input as a Resize command
			var cmd = previousCmd as ResizeAllCmd;

			// cannot merge if both commands used a non-zero scale

			if (cmd.Scale.Length() > 0 && Scale.Length() > 0)
			{
				if (cmd.Transform.Origin.DistanceBetween(Transform.Origin) < 1e-12 &&
					cmd.Transform.ZAxis.DistanceBetween(Transform.ZAxis) < 1e-12 &&
					cmd.Transform.XAxis.DistanceBetween(Transform.XAxis) < 1e-12)
					return false;
				return false;
			}

			// if neither command used a non-zero scale then they can be merged

			if (!(cmd.Scale.Length() > 0) && !(Scale.Length() > 0))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// MergePreviousCommandIntoThisCommand()
		/// </summary>
		/// <param name="previousCmd"></param>
		public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
		{
			var cmd = previousCmd as ResizeAllCmd;
			if (cmd == null)
				IwAssert.Fails();

			// if both the previous command and this one had non-zero scaling
			if (Scale.Length() > 0 && cmd.Scale.Length() > 0)
			{
				// Scales combine by multiplication, for example 2 and 3 give 6.
				Scale = Scale.Multiply(cmd.Scale);
			}
			else
			{
				// otherwise the transformations can be compounded
				var transform = cmd.Transform.TransformAxis2Placement(Transform);
				Transform = transform;
			}
		}

		/// <summary>
		/// WriteScript()
		/// </summary>
		/// <param name="sb"></param>
		public override void WriteScript(ScriptBuilder sb)
		{
			WriteScriptStart(sb);

			// Lower case makes the boolean a valid script literal, for example true rather than
			// True.
			sb.AppendFormat("newCommand.SoftSelectionEnabled = {0};", SoftSelectionEnabled.ToString().ToLowerInvariant());
			sb.AppendFormat("newCommand.SoftSelectionRings = {0};", SoftSelectionRings);
			sb.AppendLine("newCommand.Transform = ");
			sb.AppendAxis2Placement(Transform);
			sb.AppendVector3d("newCommand.Scale", Scale);

			WriteScriptEnd(sb);
		}

		/// <summary>
		/// GetName()
		/// </summary>
		/// <returns></returns>
		public override string GetName()
		{
			return Resources.Strings.CommandLabels.ResizeObject;
		}
		#endregion
	}
}
