using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
	/// <summary>
	/// Shared snapping and implicit quad settings for commands that collect rubber-band points. It
	/// cannot be executed or undone on its own; both methods assert.
	/// </summary>
	[Serializable()]
	[PersistedContract("psiw.subcommands.abstractpointcollectioncmd", 1)]
	/// <summary>
	/// This is the base class for point creation commands like the PolyLineCmd
	/// </summary>
	/// <remarks>
	/// These commands create a collection of points that make up a line or rubber band.
	/// Holds the base properties and operations for point collections used in SubDCommands. 
	/// This class is used individually to draw rubber band lines, but is the base class for
	/// SubD reverse engineering commands.  
	/// </remarks>
	public class AbstractPointCollectionCmd : AbstractSnappingCmd
	{
		[PersistedField(1)]
		private IwTArray<int> m_edgeIDs = new IwTArray<int>();
		public IwTArray<int> EdgeIDs { get { return m_edgeIDs; } }

		[PersistedField(2)]
		private IwTArray<int> m_vertIDs = new IwTArray<int>();
		public IwTArray<int> VertIDs { get { return m_vertIDs; } }

		[PersistedField(3)]
		private IwVector3d m_position;
		public IwVector3d Position { get { return m_position; } set { m_position = value; } }

		[field: PersistedField(4)]
		public bool MakeFaces { get; set; }

		[field: PersistedField(5)]
		public bool ImplicitQuadCreation { get; set; }

		[field: PersistedField(6)]
		public bool PropigateImplicitQuadCreation { get; set; }

		[field: PersistedField(7)]
		public double ImplicitQuadCreationAngleTolDeg { get; set; }

		[field: PersistedField(8)]
		public bool AxisSnapping { get; set; }

		[field: PersistedField(9)]
		public double SnappingAngleDeg { get; set; }

		[field: PersistedField(10)]
		public bool AngleSnapping { get; set; }

		[field: PersistedField(11)]
		public double AngleSnappingIncrementDeg { get; set; }

		[field: PersistedField(12)]
		public bool ParallelSnapping { get; set; }

		[field: PersistedField(13)]
		public bool ViewportAngleSnapping { get; set; }

		[field: PersistedField(14)]
		public bool ViewportPurpendicularSnapping { get; set; }

		[field: PersistedField(15)]
		public bool ViewportParallelSnapping { get; set; }

		[field: PersistedField(16)]
		public bool ViewportVertexAlignmentSnapping { get; set; }

		[field: PersistedField(17)]
		public double InferenceTolerance { get; set; }

		[field: PersistedField(18)]
		public double SnappingTolerance { get; set; }


		/// <summary>
		/// Initializes a new instance with default snapping and quad creation settings
		/// </summary>
		/// <param name="executive"></param>
		public AbstractPointCollectionCmd(AbstractExecutive executive)
			: base(executive)
		{

			// These are the default values. CopyTo carries the settings across, the tolerances and
			// the viewport snapping flags included.
			MakeFaces = true;
			this.ImplicitQuadCreation = true;
			PropigateImplicitQuadCreation = true;
			ImplicitQuadCreationAngleTolDeg = 30;
			this.AxisSnapping = false;
			this.SnappingAngleDeg = 30;
			this.AngleSnapping = false;
			this.AngleSnappingIncrementDeg = 5.0;
			this.ParallelSnapping = false;
			InferenceTolerance = 15;
			SnappingTolerance = 15;
		}

		public void CopyTo(AbstractPointCollectionCmd destination)
		{
			destination.MakeFaces = MakeFaces;
			destination.ImplicitQuadCreation = ImplicitQuadCreation;
			destination.PropigateImplicitQuadCreation = PropigateImplicitQuadCreation;
			destination.ImplicitQuadCreationAngleTolDeg = ImplicitQuadCreationAngleTolDeg;
			destination.AxisSnapping = AxisSnapping;
			destination.SnappingAngleDeg = SnappingAngleDeg;
			destination.AngleSnapping = AngleSnapping;
			destination.AngleSnappingIncrementDeg = AngleSnappingIncrementDeg;
			destination.ParallelSnapping = ParallelSnapping;
			destination.ViewportAngleSnapping = ViewportAngleSnapping;
			destination.ViewportPurpendicularSnapping = ViewportPurpendicularSnapping;
			destination.ViewportParallelSnapping = ViewportParallelSnapping;
			destination.ViewportVertexAlignmentSnapping = ViewportVertexAlignmentSnapping;
			destination.InferenceTolerance = InferenceTolerance;
			destination.SnappingTolerance = SnappingTolerance;
			// The settings are copied before the base class copies its own state.
			destination.Placement = Placement;
			base.CopyTo(destination);
		}


		/// <summary>
		/// Since this base class is used alone, it does not draw nor does it update the sub-d
		/// control mesh.
		/// </summary>
		/// <returns></returns>
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Reaching this asserts, so subclasses must override both Execute and Undo.
			IwAssert.Fails();
			return GeomCommandExecutionResult.NoChange;
		}

		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			IwAssert.Fails();
			return GeomOperationTypes.Topology;
		}

	}
}
