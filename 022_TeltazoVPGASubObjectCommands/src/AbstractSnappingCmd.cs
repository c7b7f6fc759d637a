using Teltazo.SolidsSharp.Api;
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Base class for interactive snapping commands.
	/// </summary>
	[Serializable]
	public class AbstractSnappingCmd : InteractiveCommand
	{
		/// <summary>
		/// Gets/Sets the construction plane for the sketch.
		/// </summary>
		public IwAxis2Placement Placement
		{
			get;
			set;
		}
		/// <summary>
		/// True to allow sketching in the construction plane.
		/// </summary>
		public bool SketchInConstructionPlane
		{
			get;
			set;
		}
		/// <summary>
		/// True to allow sketching in the view plane.
		/// </summary>
		public bool SketchInViewPlane
		{
			get;
			set;
		}
		/// <summary>
		/// True to allow snapping to sketch vertices.
		/// </summary>
		public bool VertexSnapping
		{
			get;
			set;
		}
		/// <summary>
		/// True to allow snapping to surface edges.
		/// </summary>
		public bool EdgeSnapping
		{
			get;
			set;
		}
		/// <summary>
		/// True to allow snapping to surface faces.
		/// </summary>
		public bool FaceSnapping
		{
			get;
			set;
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		public AbstractSnappingCmd(AbstractExecutive executive) : base(executive)
		{
			// Sketching in both the construction and view planes, plus vertex and edge snapping,
			// are on by default. Face snapping is off.
			SketchInConstructionPlane = true;
			SketchInViewPlane = true;
			VertexSnapping = true;
			EdgeSnapping = true;
			FaceSnapping = false;
		}

		/// <summary>
		/// Copy all attributes of this command to a new command.
		/// </summary>
		/// <param name="destination">Copied to this command.</param>
		public void CopyTo(AbstractSnappingCmd destination)
		{
			// The placement is shared by assignment, not copied.
			destination.Placement = Placement;
			destination.SketchInConstructionPlane = SketchInConstructionPlane;
			destination.SketchInViewPlane = SketchInViewPlane;
			destination.VertexSnapping = VertexSnapping;
			destination.EdgeSnapping = EdgeSnapping;
			destination.FaceSnapping = FaceSnapping;
		}

		/// <summary>
		/// Copy the command.
		/// </summary>
		public override AbstractSubObjectCommand Copy()
		{
			// Subclasses must override this method. The base version asserts and returns null.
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
			// This returning All only matters if the assert does not throw.
			IwAssert.Fails(); //UndoInternal must be overridden by subclass!
			return GeomOperationTypes.All;
		}
	}
}
