using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands
{
	/// <summary>
	/// Maintains surface sketching state and exposes properties for modifying
	/// sketching state.
	/// </summary>
	[Serializable]
	public class AbstractSketchingCmd : AbstractSnappingCmd
	{
		/// <summary>
		/// True to add faces to the surface sketching sketch.
		/// </summary>
		public bool MakeFaces
		{
			get;
			set;
		}
		/// <summary>
		/// True to implicity create quad geometry when adding connected edges to a sketch.
		/// See IwSketch.ImplicitQuadCreation
		/// </summary>
		public bool ImplicitQuadCreation
		{
			get;
			set;
		}
		/// <summary>
		/// See IwSketch.ImplicitQuadCreation.
		/// </summary>
		public bool PropigateImplicitQuadCreation
		{
			get;
			set;
		}
		/// <summary>
		/// See IwSketch.ImplicitQuadCreation.
		/// </summary>
		public double ImplicitQuadCreationAngleTolDeg
		{
			get;
			set;
		}
		/// <summary>
		/// True to snap sketch edges to the world axis.
		/// </summary>
		public bool AxisSnapping
		{
			get;
			set;
		}
		/// <summary>
		/// See IwSketch.AxisSnapping.
		/// </summary>
		public double SnappingAngleDeg
		{
			get;
			set;
		}
		/// <summary>
		/// True to constrain angle between sketch edges. See IwSketch.EdgeAngleConstraint.
		/// </summary>
		public bool AngleSnapping
		{
			get;
			set;
		}
		/// <summary>
		/// See IwSketch.EdgeAngleConstraint.
		/// </summary>
		public double AngleSnappingIncrementDeg
		{
			get;
			set;
		}
		/// <summary>
		/// True to snap to parallel edges.
		/// </summary>
		public bool ParallelSnapping
		{
			get;
			set;
		}
		/// <summary>
		/// True to snap drawn edges to create perpendicularities in the viewport plane.
		/// </summary>
		public bool ViewportAngleSnapping
		{
			get;
			set;
		}
		/// <summary>
		/// True to snap to perpendicularities in the viewport plane.
		/// </summary>
		public bool ViewportPurpendicularSnapping
		{
			get;
			set;
		}
		/// <summary>
		/// True to snap to edges parallel in the veiwport plane.
		/// </summary>
		public bool ViewportParallelSnapping
		{
			get;
			set;
		}
		/// <summary>
		/// True to snap to vertexes positioned along lines in the viewport plane.
		/// </summary>
		public bool ViewportVertexAlignmentSnapping
		{
			get;
			set;
		}
		/// <summary>
		/// The tolerance for angle-based edge snaps. Is the angle in degrees off of an inference that will allow the snap.
		/// </summary>
		public double InferenceTolerance
		{
			get;
			set;
		}
		/// <summary>
		/// The tolerance for geometric edge snaps. Is the distance off of an inference that will allow the snap.
		/// </summary>
		public double SnappingTolerance
		{
			get;
			set;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public AbstractSketchingCmd(AbstractExecutive executive) : base(executive)
		{
			//Default to adding faces
			MakeFaces = true;
			// Quad creation and its propagation are on by default, with a 30 degree tolerance.
			ImplicitQuadCreation = true;
			PropigateImplicitQuadCreation = true;
			ImplicitQuadCreationAngleTolDeg = 30.0;
			AxisSnapping = false;
			SnappingAngleDeg = 30.0;
			AngleSnapping = false;
			AngleSnappingIncrementDeg = 5.0;
			ParallelSnapping = false;
			// InferenceTolerance is in degrees and SnappingTolerance is a distance, so the two
			// equal values of 15 are in different units.
			InferenceTolerance = 15;
			SnappingTolerance = 15;
		}

		/// <summary>
		/// Copy all attributes of this command to a new command.
		/// </summary>
		/// <param name="destination">Copied to this command.</param>
		public void CopyTo(AbstractSketchingCmd destination)
		{
			// CopyTo copies the viewport snapping flags and tolerances along with the other settings.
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
			// This repeats the placement copy that base.CopyTo also makes, and the result is the
			// same.
			destination.Placement = Placement;

			// Copy the snapping members
			base.CopyTo(destination);
		}

		/// <summary>
		/// Copy the command.
		/// </summary>
		public override AbstractSubObjectCommand Copy()
		{
			// Concrete sketching commands must override Copy. This version only asserts.
			IwAssert.Fails(); //Must override Copy
			return null;
		}
		/// <summary>
		/// Internal execute command function. Throws an exception if not overriden by a subclass.
		/// </summary>
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			IwAssert.Fails(); //ExecuteInternal must be overridden by sub-class!
			return GeomCommandExecutionResult.NoChange;
		}
		/// <summary>
		/// Internal Undo function. Throws an exception if not overridden by a subclass.
		/// </summary>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			IwAssert.Fails(); //UndoInternal must be overridden by subclass!
			return GeomOperationTypes.All;
		}
	}
}
