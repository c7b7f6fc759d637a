using Teltazo.SolidsSharp.Api;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Defines a command that creats a vertical offset on a sketch.
	/// </summary>
	[Serializable]
	public class IwCreateSketchVerticalOffsetConstraintSKO : IwSketchingOperation
	{
		int m_constraintID;
		int m_vertID0;
		int m_vertID1;
		IwVector3d m_placement;
		Double m_value;

		/// <summary>
		/// Gets the id of the constraint that was created.
		/// </summary>
		public int ConstraintID
		{
			get
			{
				return m_constraintID;
			}
		}

		/// <summary>
		/// Gets/Sets the length of the constraint.
		/// </summary>
		public Double Value
		{
			get { return m_value; } 
			set { m_value = value; }
		}

		/// <summary>
		/// Constructor for the constraint command.
		/// </summary>
		/// <param name="vertid0">Sketch vertex index.</param>
		/// <param name="vertid1">Sketch vertex index.</param>
		/// <param name="value">Offset value of the constraint.</param>
		/// <param name="place">IwVector3d. </param>
		public IwCreateSketchVerticalOffsetConstraintSKO(int vertid0, int vertid1, double value, IwVector3d place)
		{
			m_vertID0 = vertid0;
			m_vertID1 = vertid1;
			m_value = value;
			m_placement = place;
		}

		/// <summary>
		/// Execute command function implementation.
		/// </summary>
		protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
		{
			// The sketch is snapshotted only on the first run, so a redo keeps the state from
			// before the original execute and Undo still returns to it.
			if (MemStream == null)
			{
				WriteSketchToUndoStream(sketch);
			}

			IwSketchConstraint constraint;
			IwConstraintType opType = IwConstraintType.VerticalOffsetConstraint;

			IwSketchVertex v0 = sketch.GetVertexFromID(m_vertID0);
			IwSketchVertex v1 = sketch.GetVertexFromID(m_vertID1);

			// Building the constraint is enough to attach it to the sketch; the command keeps no
			// reference to the object itself.
			constraint = new IwHVOffsetConstraint(sketch, v0, v1, m_placement, opType, m_value);
			// The id is kept because Update looks the constraint up by id rather than by object.
			m_constraintID = constraint.UniqueId;

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Function to restore from changes made by ExecuteCommand.
		/// </summary>
		public override IwModelerErrorCodes Undo(IwSketch sketch)
		{
			UpdateSketchFromUndoStream(sketch);

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Function to reinsert those changes that an UndoCommand had removed from the associated object.
		/// </summary>
		public override IwModelerErrorCodes Update(IwSketch sketch)
		{
			// Update reapplies only the value, so the constraint with m_constraintID must still
			// exist in the sketch.
			sketch.GetConstraintFromID(m_constraintID).Value = Value;

			return IwModelerErrorCodes.Success;
		}
	}
}
