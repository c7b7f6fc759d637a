using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using static Teltazo.SubCommands.CommandStack;

namespace Teltazo.SolidsSharp.Sketch
{
	// Abstract base command for any of the dimensions you create using three-element handle points.
	// Currently, those include arc radius, circle diameter, line length and angles.
	// Each dimension is created by first selecting the appropriate geometry and hitting the appropriate
	// command, then picking the three handle points with the mouse. This command is used for those three
	// clicks.
	[Serializable]
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.abstractcreatesketchdimensioncmd", 1)]
	public class AbstractCreateSketchDimensionCmd : AbstractPointCollectionSketchingCmd
	{
		[Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
		public Guid DimensionID = Guid.Empty;		// the id of the dimension that was created
		[Teltazo.SolidsSharp.Core.Persistence.PersistedField(2)]
		private IwVector3d m_position;			// position of the dimension (ie. text)
		public IwVector3d Position { get { return m_position; } set { m_position = value; } }
		[field: NonSerialized]
		public IwSketchSubObject LastSubObjectHit { get; set; }	// The object if the sketch that the mouse was hovering over last
		public AbstractCreateSketchDimensionCmd(SketchExecutive executive)
			:
				base(executive)
		{
		}

		public override bool HasBackPointerConstructor()
		{
			return true;
		}

		/// <summary>
		/// Each subclass must override both SetDimensionValue and GetDimensionValue. The base
		/// versions assert.
		/// </summary>
		public virtual void SetDimensionValue(double newValue)
		{
			IwAssert.Fails();
		}
		public virtual double GetDimensionValue()
		{
			IwAssert.Fails();
			return 0;
		}

		/// <summary>
		/// Offers to scale the whole sketch only when exactly one value-type dimension exists. The
		/// factor is applied as given.
		/// </summary>
		protected void PromptScaleSketch(double factor)
		{
			var dims = SketchExec.Sketch.GetDimensions();
			int count = 0;
			// Stop after second, since the answer is negative after the first one.
			foreach (IwSketchDimension d in dims)
			{
				if (d.ConstraintType == IwConstraintType.EdgeLengthDimension ||
					 d.ConstraintType == IwConstraintType.RadialDimension ||
					 d.ConstraintType == IwConstraintType.DiameterDimension ||
					 d.ConstraintType == IwConstraintType.HorizontalDimension ||
					 d.ConstraintType == IwConstraintType.VerticalDimension ||
					 d.ConstraintType == IwConstraintType.PointsDistanceDimension ||
					 d.ConstraintType == IwConstraintType.HorizontalDimension ||
					 d.ConstraintType == IwConstraintType.VerticalDimension ||
					 d.ConstraintType == IwConstraintType.AngleDimension ||
					 d.ConstraintType == IwConstraintType.AngleDimension)
				{
					++count;
					// Counting stops at two, because any count above one already means no prompt.
					if (count > 1)
						break;
				}
			}
			if (count == 1)
			{
				// If this is the only value constraint, we'll ask the user if they want to go ahead and scale the sketch
				// This currently only covers these cases:
				// * New Sketch - only dimension in the sketch
				// * begin Push-Pull on a sketch - this potentially is used before AddPlaneToSketch
				if (SketchCommandDiagnostics.Ask("ScaleWholeSketch", () => GlobalCore.UICallback.DisplayQuestionMessage("Do you want to scale the whole sketch?", "Yes")))
				{
					SketchExec.Sketch.ScaleByFactor(factor);
				}
			}
		}
		public GeomCommandExecutionResult FinishExecuteInternalCreateDimension(Guid dimensionID)
		{
			DimensionID = dimensionID;
			// Now return what we created....
			GeomCommandExecutionResult ret = new GeomCommandExecutionResult(GeomOperationTypes.Geometry);

			var newSelection = AbstractSketchSelection.CreateSelection(SketchExec, TopologyType.Dimension);
			newSelection.Add(SketchExec.Sketch.GetDimensionFromGuid(dimensionID).UniqueId);
			ret.NewSelection = newSelection;

			// Create the constraint and make sure that it's satisfied.
			// Sometimes, the value can be so low that the solver fails on this next addconstraint.
			// This is a known oversight in the solver, which doesn't do well with low values.
			// So we cache a higher value, solve twice, and verify that we don't have a Redundant
			// or Conflicting constraint.
			double value = GetDimensionValue();
			// The dimension is first solved at 1% above its target. For example, a target of 2.0
			// is solved at 2.02 and then set back to 2.0.
			double valueTest = value * 1.01;

			// Change notifications are suppressed while the value is moved to the test value and
			// back, so listeners never see the temporary value.
			DisablePropertyChangeNotification = true;

			try
			{
				var dim = SketchExec.Sketch.GetDimensionFromGuid(dimensionID);
				dim.Value = valueTest;
				// If solving fails at the test value, the dimension is marked Redundant instead of
				// being removed.
				if (GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(SketchExec.Sketch) != SolverResultFlag.Ok)
				{
					dim.ConstraintClass = IwConstraintClass.ReferenceConstraint;
				}
				// The real value is restored whatever the outcome of the solve, and solved again.
				dim.Value = value;
				GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(SketchExec.Sketch);

				SketchExec.Validate(ValidationTypes.SketchConstraints);
				if (!SketchExec.IsValid(ValidationTypes.SketchConstraints))
				{
					// We verified that SolveAndLoadConstraints() says the sketch is valid.
					// However, we know that a bug exists causing the solver to return a constraint
					// as Redundant when it is actually conflicting.
					IwAssert.Fails();
				}
			}
			finally
			{
				// This runs in finally so that notifications are re-enabled even if the solve
				// throws.
				DisablePropertyChangeNotification = false;
			}
			return ret;
		}
		protected override GeomOperationTypes UpdateInPlace()
		{
			IwSketch sketch = SketchExec.Sketch;
			int numEdges = this.EdgeIDs.Size;
			int numVertices = this.VertIDs.Size;

			// At least one edge or two vertices must be selected before any dimension can be
			// touched.
			if (numEdges < 1 && numVertices < 2)
			{
				return GeomOperationTypes.None; // No need to refresh, we didn't do anything.
			}
			var dim = sketch.GetDimensionFromGuid(this.DimensionID);
			// If the dimension no longer exists, Send() re-runs the command and the lookup is
			// repeated. It can still come back null.
			if (dim == null)
			{
				Send();
				dim = sketch.GetDimensionFromGuid(this.DimensionID);
			}
			if (dim != null)
			{
				dim.Value = GetDimensionValue();
				// The offset is refreshed together with the value, so a moved label follows
				// Position.
				dim.UpdateOffsetVector(Position);
			}
			return GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly |
				GeomOperationTypes.Topology;
		}

		protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
		{
			// Restores the snapshot written during ExecuteInternal, which removes the dimension
			// along with any other sketch changes.
			UpdateSketchFromUndoStream(SketchExec.Sketch);
			return GeomOperationTypes.Geometry;
		}
	}

	// A command to create a length dimension
	[Serializable]
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.createsketchlengthdimensioncmd", 1)]
	public class CreateSketchLengthDimensionCmd : AbstractCreateSketchDimensionCmd
	{
		static public string GetToolTip()
		{
			return "Constrain by length";
		}
		static public string GetCommandName()
		{
			return "Line Length";
		}
		static public string GetURI24Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Sketch/length_constraint_32.png";
		}
		static public string GetURI32Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Sketch/length_constraint_32.png";
		}
		public override Uri GetURI()
		{
			return new Uri(GetURI24Resource());
		}
		public override string GetTypeName()
		{
			return GetCommandName();
		}
		[DistanceParam(DistanceUnits.Relative, Title = "Line Length", Default = 100, Inc = 1)]
		[DialogDefaultable]
		public Distance Distance
		{
			get { return GetValue<Distance>("Distance"); }
			set
			{
				// Snapped and truncated before storing, so the dimension is created from the
				// snapped length.
				Distance newDistance = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
				SetValue("Distance", newDistance, true);
			}
		}
		public override void SetDimensionValue(double newValue)
		{
			Distance = new Distance(newValue);
		}
		public override double GetDimensionValue()
		{
			return Distance.InUniversal();
		}
		public CreateSketchLengthDimensionCmd(SketchExecutive executive)
			:
				base(executive)
		{
		}
		/// <summary>
		/// Resets the edge list so that only the given line is measured.
		/// </summary>
		public CreateSketchLengthDimensionCmd(SketchExecutive executive, Guid id, double value)
			:
				base(executive)
		{
			EdgeIDs.ReSet();
			EdgeIDs.Add(id);
			Distance = new Distance(value);
		}
		// Invoked by the AbstractSketchingCmd
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			var sketch = SketchExec.Sketch;
			WriteSketchToUndoStream(sketch);

			if (EdgeIDs.Size < 1)
				return new GeomCommandExecutionResult(GeomOperationTypes.Error);
			// Only the first edge is measured. Any further edge IDs are ignored.
			var lengthDim = new IwSketchDimension(IwConstraintType.EdgeLengthDimension, sketch, sketch.GetEdgeFromGuid(EdgeIDs[0]), Distance.DistanceInUnits, Position);
			return FinishExecuteInternalCreateDimension(lengthDim.UniqueGUID);
		}

		#region Update function for caching

		protected override bool CanUpdateInPlace()
		{
			return true;
		}
		#endregion


	}

	// a command to create an angle dimension in the sketch
	// This just calls the base class creating an angle One of two ways: either edge and angle,
	// or two edges.
	[Serializable]
	[Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.createsketchangledimensioncmd", 1)]
	public class CreateSketchAngleDimensionCmd : AbstractCreateSketchDimensionCmd
	{
		[AngleParam(AngleUnits.Degrees, Title = "Angle", Default = 0, Min = 0, Max = 360, Inc = 1)]
		[DialogDefaultable]
		public Angle AngleDegree
		{
			get { return GetValue<Angle>("AngleDegree"); }
			set
			{
				SetValue("AngleDegree", value, true);
			}
		}
		public override string GetTypeName()
		{
			return "Angle";
		}

		public override void SetDimensionValue(double newValue)
		{
			AngleDegree = new Angle(AngleUnits.Degrees, newValue);
		}
		public override double GetDimensionValue()
		{
			return AngleDegree.InDegrees();
		}

		public CreateSketchAngleDimensionCmd()
			:
				base(null)
		{
		}
		public CreateSketchAngleDimensionCmd(SketchExecutive executive)
			: base(executive)
		{
		}
		/// <summary>
		/// Unlike the other constructors, this one appends without calling ReSet, so any IDs
		/// already in EdgeIDs stay ahead of these two.
		/// </summary>
		public CreateSketchAngleDimensionCmd(SketchExecutive executive, Guid id0, Guid id1, double value)
			: base(executive)
		{
			EdgeIDs.Add(id0);
			EdgeIDs.Add(id1);
			AngleDegree = new Angle(AngleUnits.Degrees, value);
		}
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			var sketch = SketchExec.Sketch;
			WriteSketchToUndoStream(sketch);

			IwSketchDimension angleDim;
			// An edge that is missing stays Guid.Empty, and the branches below tell the one-edge
			// case from the two-edge case by that.
			Guid edgeId1 = Guid.Empty;
			if (EdgeIDs.Size > 0)
			{
				edgeId1 = EdgeIDs[0];
			}
			Guid edgeId2 = Guid.Empty;
			if (EdgeIDs.Size > 1)
			{
				edgeId2 = EdgeIDs[1];
			}

			// Handle erroneous numbers of arguments
			if (edgeId1 == Guid.Empty && edgeId2 == Guid.Empty)
			{
				return new GeomCommandExecutionResult(GeomOperationTypes.Error);
			}

			// Now the valid cases. If we have one edge, call the other constructor. This will resolve during
			// solve, and we use the 'Position' to determine which supplement and offset to use.
			if (edgeId1 != Guid.Empty && edgeId2 == Guid.Empty)
			{
				// The one-edge form is created with a zero offset, and the offset is then set from
				// Position.
				angleDim = new IwSketchDimension(IwConstraintType.AngleDimension, sketch, sketch.GetEdgeFromGuid(edgeId1),
							AngleDegree.InDegrees(), IwVector3d.Zero);
				angleDim.UpdateOffsetVector(Position);
			}
			else
			{
				// We have to recompute the correct supplement from an obtuse angle, and figure
				// out which direction we want the angle to return from.

				var edge1 = sketch.GetEdgeFromGuid(edgeId1) as IwSketchLineEdge;
				var edge2 = sketch.GetEdgeFromGuid(edgeId2) as IwSketchLineEdge;

				// Make sure the two selected edges are lines
				if (edge1 == null || edge2 == null)
				{
					return new GeomCommandExecutionResult(GeomOperationTypes.Error);
				}

				// The four-element buffers are filled by SegmentSegmentClosestPoint. Only the
				// first entry of each return array is read below.
				double[] intersRet1 = new double[4];
				double[] intersRet2 = new double[4];
				double[] intersCP = new double[4];
				int numResult;
				IwGeometryUtilities.SegmentSegmentClosestPoint(edge1.StartPoint, edge1.EndPoint, edge2.StartPoint, edge2.EndPoint,
							1.0e-6, out numResult, intersRet1, intersRet2, intersCP);
				IwVector3d rayStart1 = edge1.StartPoint;
				IwVector3d rayEnd1 = edge1.EndPoint;
				IwVector3d rayStart2 = edge2.StartPoint;
				IwVector3d rayEnd2 = edge2.EndPoint;
				// Flip the order of the start/end points of an edge depending on which
				// end is closest to the other edge.
				if (numResult == 0)
				{
					return new GeomCommandExecutionResult(GeomOperationTypes.Error);
				}
				else
				{
					// The rays are oriented using the closest-point parameter on each segment. A
					// value below 0.5 on edge 1, or above 0.5 on edge 2, reverses that edge.
					if (intersRet1[0] < 0.5)
					{
						rayStart1 = edge1.EndPoint;
						rayEnd1 = edge1.StartPoint;
					}
					if (intersRet2[0] > 0.5)
					{
						rayStart2 = edge2.EndPoint;
						rayEnd2 = edge2.StartPoint;
					}
				}

				// These are the dot product and the 2D cross product of the oriented rays. Only x
				// and y are used, so any z component is ignored.
				double cos = (rayStart1.x - rayEnd1.x) * (rayEnd2.x - rayStart2.x) +
						(rayStart1.y - rayEnd1.y) * (rayEnd2.y - rayStart2.y);
				double sin = (rayStart2.x - rayEnd2.x) * (rayStart1.y - rayEnd1.y) -
						(rayStart2.y - rayEnd2.y) * (rayStart1.x - rayEnd1.x);

				double angel = Math.Atan2(sin, cos);
				var thisAngle = new Angle(AngleUnits.Degrees, IwMath.RadiansToDegrees(angel));
				// A negative signed angle swaps the edge order, so the dimension is always built
				// with a positive, counter-clockwise angle between the two edges.
				if(thisAngle.InDegrees()<0)
				{
					var edgeThis = edgeId1;
					edgeId1 = edgeId2;
					edgeId2 = edgeThis;
				}
				angleDim = new IwSketchDimension(IwConstraintType.AngleDimension, sketch, sketch.GetEdgeFromGuid(edgeId1), sketch.GetEdgeFromGuid(edgeId2), AngleDegree.InDegrees());
				angleDim.UpdateOffsetVector(Position);
			}

			return FinishExecuteInternalCreateDimension(angleDim.UniqueGUID);


		}

		#region Update function for caching

		protected override bool CanUpdateInPlace()
		{
			return true;
		}
		#endregion


	}

}
