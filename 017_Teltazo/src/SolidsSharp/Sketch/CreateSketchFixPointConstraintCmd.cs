/*
 * Fixes one sketch vertex at its current location. ExecuteInternal takes the first id in VertIDs,
 * copies that vertex's x, y and z into the position parameters, creates an IwSketchConstraint at
 * the vertex's point, keeps the constraint id in FixedPointID and passes it to
 * FinishExecuteInternal as a vertex result. UpdateCommandIfInvalid later writes the position
 * parameters back into that stored constraint as its fixed point, directly or through
 * SketchCommandDiagnostics.Update, and invalidates the sketch. FixedPointID is set only in
 * ExecuteInternal, so an update relies on execution having run first.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Sketch
{
	/// <summary>
	/// Add a constraint to fix a point to the sketch
	/// </summary>
	[Serializable]
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.createsketchfixpointconstraintcmd", 1)]
	public class CreateSketchFixPointConstraintCmd : AbstractPointCollectionCreateConstraintCmd
	{
		/// <summary>
		/// Id of the constraint that ExecuteInternal creates; it is persisted so
		/// UpdateRecordedSketchCommand can look the same constraint up again.
		/// </summary>
		[Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
		private int FixedPointID;
		static public string GetToolTip()
		{
			return "Fix a point in space";
		}
		static public string GetCommandName()
		{
			return "Fix Point";
		}
		static public string GetURI24Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Sketch/fixed_point_constraint_32.png";
		}
		static public string GetURI32Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Sketch/fixed_point_constraint_32.png";
		}
		[Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Relative, Title = "X Position", Default = 100, Inc = 1)]
		[Teltazo.SolidsSharp.Core.DialogDefaultable]
		public Teltazo.SolidsSharp.Core.Distance XPosition
		{
			get { return GetValue<Teltazo.SolidsSharp.Core.Distance>("XPosition"); }
			// Assigned values are snapped and truncated here, as in Y and Z below, so the point
			// written back can differ slightly from the vertex's exact coordinates.
			set
			{
				Teltazo.SolidsSharp.Core.Distance newDistance = new Teltazo.SolidsSharp.Core.Distance(Teltazo.SolidsSharp.Core.IwMath.SnapAndTruncate(value.DistanceInUnits));
				SetValue("XPosition", newDistance, true);
			}
		}
		[Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Relative, Title = "Y Position", Default = 100, Inc = 1)]
		[Teltazo.SolidsSharp.Core.DialogDefaultable]
		public Teltazo.SolidsSharp.Core.Distance YPosition
		{
			get { return GetValue<Teltazo.SolidsSharp.Core.Distance>("YPosition"); }
			set
			{
				Teltazo.SolidsSharp.Core.Distance newDistance = new Teltazo.SolidsSharp.Core.Distance(Teltazo.SolidsSharp.Core.IwMath.SnapAndTruncate(value.DistanceInUnits));
				SetValue("YPosition", newDistance, true);
			}
		}
		[Teltazo.SolidsSharp.Core.DistanceParam(DistanceUnits.Relative, Title = "Z Position", Default = 100, Inc = 1)]
		[Teltazo.SolidsSharp.Core.DialogDefaultable]
		public Teltazo.SolidsSharp.Core.Distance ZPosition
		{
			get { return GetValue<Teltazo.SolidsSharp.Core.Distance>("ZPosition"); }
			set
			{
				Teltazo.SolidsSharp.Core.Distance newDistance = new Teltazo.SolidsSharp.Core.Distance(Teltazo.SolidsSharp.Core.IwMath.SnapAndTruncate(value.DistanceInUnits));
				SetValue("ZPosition", newDistance, true);
			}
		}
		/// <summary>
		/// Set to true once UpdateRecordedSketchCommand has written the positions back to the
		/// constraint.
		/// </summary>
		[Teltazo.SolidsSharp.Core.Param(Title = "Updates Finished", Default = false)]
		[Teltazo.SolidsSharp.Core.DialogDefaultable]
		public bool UpdatesFinished
		{
			get { return GetValue<bool>("UpdatesFinished"); }
			set { SetValue("UpdatesFinished", value, true); }
		}
		public CreateSketchFixPointConstraintCmd()
			:
			base(null)
		{
		}
		public CreateSketchFixPointConstraintCmd(Teltazo.SubCommands.SketchExecutive executive)
			:
			base(executive)
		{
		}
		public CreateSketchFixPointConstraintCmd(Teltazo.SubCommands.SketchExecutive executive, Guid vert)
			:
			base(executive)
		{
			// Only the first entry of VertIDs is used by ExecuteInternal.
			VertIDs.Add(vert);
		}
		public override string GetTypeName()
		{
			return GetCommandName();
		}
		public override Uri GetURI()
		{
			return new Uri(GetURI24Resource());
		}
		protected override Teltazo.SolidsSharp.Core.GeomCommandExecutionResult
		ExecuteInternal()
		{
			IwSketch sketch = SketchExec.Sketch;
			// Saved before the constraint is added so undo can bring back the sketch without it.
			WriteSketchToUndoStream(sketch);

			IwSketchVertex thisVertex = sketch.GetVertexFromGuid(VertIDs.FirstElement);

			// The vertex coordinates seed the position parameters, while the constraint itself is
			// built from the unsnapped thisVertex.Point.
			XPosition = new Teltazo.SolidsSharp.Core.Distance(thisVertex.Point.x);
			YPosition = new Teltazo.SolidsSharp.Core.Distance(thisVertex.Point.y);
			ZPosition = new Teltazo.SolidsSharp.Core.Distance(thisVertex.Point.z);

			var resultConstraint = new IwSketchConstraint(sketch, thisVertex, thisVertex.Point);

			FixedPointID = resultConstraint.UniqueId;

			return FinishExecuteInternal(resultConstraint.UniqueId, TopologyType.Vertex);
		}
		public override void UpdateCommandIfInvalid()
		{
			// With no diagnostics operation set, the update runs at once; otherwise it is handed
			// to SketchCommandDiagnostics.Update along with this command.
			if (Teltazo.SubCommands.SketchCommandDiagnostics.BeginOperation == null)
			{
				UpdateRecordedSketchCommand();
				return;
			}
			Teltazo.SubCommands.SketchCommandDiagnostics.Update(this, UpdateRecordedSketchCommand);
		}
		private void UpdateRecordedSketchCommand()
		{
			// The three position parameters, read in their units, form the point that replaces the
			// constraint's current fixed point.
			var relativePoint = new Teltazo.SolidsSharp.Core.IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits, ZPosition.DistanceInUnits);
			IwConstraintOrDimensionAbstract constraint = SketchExec.Sketch.GetConstraintFromID(FixedPointID);
			constraint.FixedPoint = relativePoint;
			UpdatesFinished = true;
			// Every validation type is marked invalid because moving a fixed point can change the
			// whole solved sketch.
			SketchExec.Invalidate(ValidationTypes.All);
		}
	}
}
