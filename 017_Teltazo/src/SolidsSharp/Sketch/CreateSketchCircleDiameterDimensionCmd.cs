/*
 * Attaches a diameter dimension to one selected circle edge, keeping the edge id in EdgeIDs and
 * the size in the CircleDiameter parameter. ExecuteInternal saves the sketch to the undo stream,
 * creates a DiameterDimension on the first edge and hands its id to the base
 * FinishExecuteInternalCreateDimension. That method solves first with the value from
 * GetDimensionValue raised by one percent, then with the real value, and selects the new
 * dimension.
 */
using System;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Sketch
{
	[Serializable]
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.createsketchcirclediameterdimensioncmd", 1)]
	public class CreateSketchCircleDiameterDimensionCmd : AbstractCreateSketchDimensionCmd
	{
		static public string GetToolTip()
		{
			return "Constrain the diameter of circles";
		}
		static public string GetCommandName()
		{
			return "Circle Diameter";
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
		[DistanceParam(DistanceUnits.Relative, Title = "Circle Diameter", Default = 100, Inc = 1)]
		[DialogDefaultable]
		public Distance CircleDiameter
		{
			get { return GetValue<Distance>("CircleDiameter"); }
			// The assigned value is snapped and truncated through IwMath.SnapAndTruncate, so the
			// stored diameter may not equal the exact input.
			set
			{
				Distance newDistance = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
				SetValue("CircleDiameter", newDistance, true);
			}
		}
		public override void SetDimensionValue(double newValue)
		{
			CircleDiameter = new Distance(newValue);
		}
		public override double GetDimensionValue()
		{
			// The base class reads this both when it solves a new dimension and when UpdateInPlace
			// rewrites an existing one.
			return CircleDiameter.InUniversal();
		}
		public CreateSketchCircleDiameterDimensionCmd(SketchExecutive executive)
			:
				base(executive)
		{
		}
		public CreateSketchCircleDiameterDimensionCmd(SketchExecutive executive, Guid id, double value)
			:
				base(executive)
		{
			// Clearing EdgeIDs before adding the id leaves a single edge, the one ExecuteInternal
			// dimensions.
			EdgeIDs.ReSet();
			EdgeIDs.Add(id);
			CircleDiameter = new Distance(value);
		}
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			var sketch = SketchExec.Sketch;
			// The sketch is saved before the edge check so the base UndoInternal can restore it.
			WriteSketchToUndoStream(sketch);

			if (EdgeIDs.Size < 1)
				return new GeomCommandExecutionResult(GeomOperationTypes.Error);
			var lengthDim = new IwSketchDimension(IwConstraintType.DiameterDimension, sketch, sketch.GetEdgeFromGuid(EdgeIDs[0]), CircleDiameter.DistanceInUnits, Position);
			return FinishExecuteInternalCreateDimension(lengthDim.UniqueGUID);
		}

		#region Update function for caching

		protected override bool CanUpdateInPlace()
		{
			// True lets later diameter edits update the created dimension in place.
			return true;
		}
		#endregion


	}
}
