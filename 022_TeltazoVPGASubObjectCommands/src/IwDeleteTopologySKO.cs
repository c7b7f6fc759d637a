using Teltazo.SolidsSharp.Api;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Defines a command that deletes a sketch vertex or edge.
	/// </summary>
	[Serializable]
	public class IwDeleteTopologySKO : IwSketchingOperation
	{
		/// <summary>
		/// None of these lists is serialized, so after deserialization all three are null and
		/// execute would fail.
		/// </summary>
		[NonSerialized]
		protected IwTArray<IwSketchEdge> m_edgesToDelete;
		[NonSerialized]
		protected IwTArray<IwSketchVertex> m_verticesToDelete;
		[NonSerialized]
		protected IwTArray<IwSketchConstraint> m_constraintsToDelete;

		/// <summary>
		/// Constructor for delete topology command.
		/// </summary>
		/// <param name="edgesToDelete">Sketch edges to delete.</param>
		public IwDeleteTopologySKO(IwTArray<IwSketchEdge> edgesToDelete)
		{
			// Edges are copied into a new array, but the vertex and constraint lists are kept by
			// reference and see later changes made by the caller.
			m_edgesToDelete = new IwTArray<IwSketchEdge>(edgesToDelete);
			m_verticesToDelete = new IwTArray<IwSketchVertex>();
			m_constraintsToDelete = new IwTArray<IwSketchConstraint>();
		}

		/// <summary>
		/// Constructor for delete topology command.
		/// </summary>
		/// <param name="verticesToDelete">Sketch verts to delete.</param>
		public IwDeleteTopologySKO(IwTArray<IwSketchVertex> verticesToDelete)
		{
			m_edgesToDelete = new IwTArray<IwSketchEdge>();
			m_verticesToDelete = verticesToDelete;
			m_constraintsToDelete = new IwTArray<IwSketchConstraint>();
		}

		/// <summary>
		/// Constructor for delete topology command.
		/// </summary>
		/// <param name="constraintsToDelete">Constraints to delete.</param>
		public IwDeleteTopologySKO(IwTArray<IwSketchConstraint> constraintsToDelete)
		{
			m_edgesToDelete = new IwTArray<IwSketchEdge>();
			m_verticesToDelete = new IwTArray<IwSketchVertex>();
			m_constraintsToDelete = constraintsToDelete;
		}
		/// <summary>
		/// Execute command function implementation.
		/// </summary>
		protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
		{
			// The whole sketch is saved before anything is removed, so undo can rebuild it.
			WriteSketchToUndoStream(sketch);
			// Vertices are disposed first, then edges, then constraints. Each list is empty except
			// the one passed to the constructor.
			foreach (IwSketchVertex svert in m_verticesToDelete)
			{
				svert.Dispose();
			}
			foreach (IwSketchEdge sedg in m_edgesToDelete)
			{
				sedg.Dispose();
			}
			foreach (IwSketchConstraint sconstrain in m_constraintsToDelete)
			{
				sconstrain.Dispose();
			}
			return IwModelerErrorCodes.Success;

		}

		/// <summary>
		/// Function to restore from changes made by ExecuteCommand.
		/// </summary>
		public override IwModelerErrorCodes Undo(IwSketch sketch)
		{
			return UpdateSketchFromUndoStream(sketch);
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
