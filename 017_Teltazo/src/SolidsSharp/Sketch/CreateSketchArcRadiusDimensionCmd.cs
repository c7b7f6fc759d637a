/*
 * Attaches a radial dimension to one selected arc or circle edge. The edge id sits in EdgeIDs and
 * the radius in the ArcRadius parameter. ExecuteInternal saves the sketch for undo, builds a
 * RadialDimension on that edge and passes its id to the base FinishExecuteInternalCreateDimension,
 * which solves the sketch with the value read through GetDimensionValue.
 */
using System;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Sketch
{
	[Serializable]
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.createsketcharcradiusdimensioncmd", 1)]
	public class CreateSketchArcRadiusDimensionCmd : AbstractCreateSketchDimensionCmd
	{
		static public string GetToolTip()
		{
			return "Constrain the radius of arcs and circles";
		}
		static public string GetCommandName()
		{
			return "Arc Radius";
		}
		static public string GetURI24Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Sketch/diameter_dimension_32.png";
		}
		static public string GetURI32Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Sketch/diameter_dimension_32.png";
		}
		public override Uri GetURI()
		{
			return new Uri(GetURI24Resource());
		}
		public override string GetTypeName()
		{
			return GetCommandName();
		}
		[DistanceParam(DistanceUnits.Relative, Title = "Arc Radius", Default = 100, Inc = 1)]
		[DialogDefaultable]
		public Distance ArcRadius
		{
			get { return GetValue<Distance>("ArcRadius"); }
			// The value is run through IwMath.SnapAndTruncate before it is stored, so a later read
			// can differ slightly from what was assigned.
			set
			{
				Distance newDistance = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
				SetValue("ArcRadius", newDistance, true);
			}
		}
		public override void SetDimensionValue(double newValue)
		{
			ArcRadius = new Distance(newValue);
		}
		public override double GetDimensionValue()
		{
			return ArcRadius.InUniversal();
		}
		public CreateSketchArcRadiusDimensionCmd(SketchExecutive executive)
			:
				base(executive)
		{
		}
		public CreateSketchArcRadiusDimensionCmd(SketchExecutive executive, Guid id, double value)
			:
				base(executive)
		{
			// EdgeIDs is cleared first so the given edge is the only entry, since ExecuteInternal
			// reads just EdgeIDs[0].
			EdgeIDs.ReSet();
			EdgeIDs.Add(id);
			ArcRadius = new Distance(value);
		}
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			var sketch = SketchExec.Sketch;
			WriteSketchToUndoStream(sketch);

			// With no edge selected, no dimension is built and an error result comes back, though
			// the sketch was already written to the undo stream.
			if (EdgeIDs.Size < 1)
				return new GeomCommandExecutionResult(GeomOperationTypes.Error);
			var lengthDim = new IwSketchDimension(IwConstraintType.RadialDimension, sketch, sketch.GetEdgeFromGuid(EdgeIDs[0]), ArcRadius.DistanceInUnits, Position);
			return FinishExecuteInternalCreateDimension(lengthDim.UniqueGUID);
		}

		#region Update function for caching

		protected override bool CanUpdateInPlace()
		{
			// Returning true lets a radius edit go through the base UpdateInPlace, which sets the
			// existing dimension's value and offset.
			return true;
		}
		#endregion


	}
}
