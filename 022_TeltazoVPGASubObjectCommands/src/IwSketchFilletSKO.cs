using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands
{
	/// <summary>
	/// Defines a command that sets the corner radius for a vertex.
	/// </summary>
	[Serializable]
	public class IwSketchFilletSKO : IwSketchingOperation
	{
		/// <summary>
		/// The vertex is not serialized, so a deserialized copy of this command has a null m_vertex
		/// and cannot execute.
		/// </summary>
		[NonSerialized]
		IwSketchVertex m_vertex;
		double m_radius;

		/// <summary>
		/// Contructor for the sketch fillet command.
		/// </summary>
		/// <param name="vertex">Sketch vertex.</param>
		/// <param name="radius">New radius for the sketch vertex.</param>
		public IwSketchFilletSKO(IwSketchVertex vertex, double radius)
		{
			m_vertex = vertex;
			m_radius = radius;
		}

		/// <summary>
		/// Execute command function implementation.
		/// </summary>
		protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
		{
			// No undo snapshot is written here, and Undo and Update do nothing, so undoing this
			// command does not restore the previous radius.
			m_vertex.CornerRadius = m_radius;

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Function to restore from changes made by ExecuteCommand.
		/// </summary>
		public override IwModelerErrorCodes Undo(IwSketch sketch)
		{
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Function to reinsert those changes that an UndoCommand had removed from the associated object.
		/// </summary>
		public override IwModelerErrorCodes Update(IwSketch sketch)
		{
			return IwModelerErrorCodes.Success;
		}
	}
}
