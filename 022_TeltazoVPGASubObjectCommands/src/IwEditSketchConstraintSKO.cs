using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands
{
	/// <summary>
	/// Sketch operation for editing constraints in a sketch.
	/// </summary>
	[Serializable]
	public class IwEditSketchConstraintSKO : IwSketchingOperation
	{
		int m_constraintID;
		/// <summary>
		/// A new value for the constraint.
		/// </summary>
		double m_value;

		/// <summary>
		/// Gets or sets the value of the constraint.
		/// </summary>
		public double Value
		{
			get { return m_value; }
			set { m_value = value; }
		}

		/// <summary>
		/// Constructor for the edit constraint command.
		/// </summary>
		/// <param name="constraintID">Sketch constraint id.</param>
		/// <param name="value">New value for the constraint.</param>
		public IwEditSketchConstraintSKO(int constraintID, double value)
		{
			m_constraintID = constraintID;
			m_value = value;
		}

		/// <summary>
		/// Execute command function implementation.
		/// </summary>
		protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
		{
			// Only the first execute writes the undo snapshot, so repeated runs all undo back to
			// the sketch as it was before the first edit.
			if (MemStream == null)
			{
				WriteSketchToUndoStream(sketch);
			}

			// This throws if no constraint with m_constraintID exists, and the snapshot has
			// already been written by then.
			sketch.GetConstraintFromID(m_constraintID).Value = Value;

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
			sketch.GetConstraintFromID(m_constraintID).Value = Value;

			return IwModelerErrorCodes.Success;
		}
	}
}
