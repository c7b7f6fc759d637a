/*
 * Checks that constraints and dimensions attached to a hand-built IwSketch are met once the
 * application's callback loads and solves them. Each test builds a fresh sketch from vertices and
 * edges, constructs constraints and dimensions with that sketch, then calls
 * SketchLoadConstraintsAndSolve through one shared callback. It then checks the returned
 * SolverResultFlag, the sketch's ConstraintsConverge and ConstraintsRedundant flags, and the
 * positions the solver left. The constraint objects are never kept in variables, so the tests rely
 * on construction with the sketch to attach them. Every constraint is added before the solve call
 * that is meant to see it.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Sketch
{
	/// <summary>
	/// The sketch's constraint solver as the sketch commands reach it: through the application's
	/// GlobalCallback implementation.
	/// </summary>
	public class SketchConstraintSolverTests
	{
		/// <summary>
		/// Created once for the class. Every test passes it a sketch built fresh by TwoLines or
		/// inline, so no sketch carries over between tests.
		/// </summary>
		private static readonly GlobalCallbackClass Callback = new GlobalCallbackClassImplementation();

		/// <summary>
		/// Two lines that share a vertex, drawn roughly: a from (0,0) to about (9,1), b from there
		/// on up and to the right.
		/// </summary>
		private static (IwSketch Sketch, IwSketchLineEdge A, IwSketchLineEdge B) TwoLines()
		{
			var sketch = new IwSketch();
			var start = new IwSketchVertex(sketch, new IwVector3d(0, 0, 0));
			// The corner is placed so that no constraint already holds. Line a rises 1.2 and is
			// about 9.08 long, from sqrt(81 + 1.44). Line b's direction (2, 4.8) dots with a's (9,
			// 1.2) to 23.76, not 0. A horizontal, a perpendicular or a length of 10 therefore each
			// force the solver to move points.
			var corner = new IwSketchVertex(sketch, new IwVector3d(9, 1.2, 0));
			var end = new IwSketchVertex(sketch, new IwVector3d(11, 6, 0));
			var a = new IwSketchLineEdge(sketch, start, corner);
			var b = new IwSketchLineEdge(sketch, corner, end);
			return (sketch, a, b);
		}

		private static IwVector3d Direction(IwSketchEdge line)
		{
			// The unit direction from start to end. Dot products of two such vectors are cosines,
			// 0 when the lines are square.
			IwVector3d d = line.EndPoint - line.StartPoint;
			d.Unitize();
			return d;
		}

		/// <summary>
		/// Vertex positions in GetVertices order, so the states before and after a solve can be
		/// compared element by element.
		/// </summary>
		private static IwVector3d[] Points(IwSketch sketch) => sketch.GetVertices().Select(v => v.Point).ToArray();

		[Fact]
		public void HorizontalPerpendicularAndLength_AreSolved_AndAConflictingLengthLeavesTheSketchAlone()
		{
			var (sketch, a, b) = TwoLines();
			new IwSketchConstraint(IwConstraintType.HorizontalConstraint, sketch, a);
			new IwSketchConstraint(IwConstraintType.Perpendicular, sketch, a, b);
			new IwSketchDimension(IwConstraintType.EdgeLengthDimension, sketch, a, 10.0, new IwVector3d(5, -2, 0));

			Assert.Equal(SolverResultFlag.Ok, Callback.SketchLoadConstraintsAndSolve(sketch));
			Assert.True(sketch.ConstraintsConverge);

			Assert.Equal(0.0, a.EndPoint.y - a.StartPoint.y, 9);
			Assert.Equal(0.0, Direction(a).Dot(Direction(b)), 9);
			Assert.Equal(10.0, a.StartPoint.DistanceBetween(a.EndPoint), 9);
			// The lines still share their corner.
			Assert.Same(a.EndVertex, b.StartVertex);

			// The solved state with length 10, kept to show that the next, failed solve leaves
			// every point where it was.
			IwVector3d[] before = Points(sketch);
			// A second length of 12 on the same line contradicts the 10, so no position can
			// satisfy both.
			new IwSketchDimension(IwConstraintType.EdgeLengthDimension, sketch, a, 12.0, new IwVector3d(5, -4, 0));

			Assert.Equal(SolverResultFlag.DidNotConverge, Callback.SketchLoadConstraintsAndSolve(sketch));
			Assert.False(sketch.ConstraintsConverge);
			// A contradiction is reported as non-convergence and is not flagged as redundant.
			Assert.False(sketch.ConstraintsRedundant);
			Assert.Equal(before, Points(sketch));
		}

		[Fact]
		public void ConstraintsThatRepeatEachOther_SolveAsRedundant()
		{
			var (sketch, a, b) = TwoLines();
			new IwSketchConstraint(IwConstraintType.HorizontalConstraint, sketch, a);
			// The same horizontal, said again through the line's two vertices.
			new IwSketchConstraint(IwConstraintType.HorizontalConstraint, sketch, a.StartVertex, a.EndVertex);
			new IwSketchConstraint(IwConstraintType.VerticalConstraint, sketch, b);

			// Redundancy is reported as a result flag, yet the geometry is still solved: a stays
			// horizontal and b vertical, as the asserts below show.
			Assert.Equal(SolverResultFlag.Redundant, Callback.SketchLoadConstraintsAndSolve(sketch));
			Assert.True(sketch.ConstraintsRedundant);
			Assert.Equal(0.0, a.EndPoint.y - a.StartPoint.y, 9);
			Assert.Equal(0.0, b.EndPoint.x - b.StartPoint.x, 9);
		}

		[Fact]
		public void AFixedPoint_HoldsWhileTheRestMoves_AndMarksWhatIsFullyConstrained()
		{
			var (sketch, a, b) = TwoLines();
			IwSketchVertex start = a.StartVertex;
			// This constructor takes a vertex and a point, and holds the start vertex at (0, 0, 0)
			// through the solve.
			new IwSketchConstraint(sketch, start, start.Point);
			new IwSketchConstraint(IwConstraintType.HorizontalConstraint, sketch, a);
			new IwSketchDimension(IwConstraintType.EdgeLengthDimension, sketch, a, 4.0, new IwVector3d(2, -2, 0));

			Assert.Equal(SolverResultFlag.Ok, Callback.SketchLoadConstraintsAndSolve(sketch));
			Assert.Equal(new IwVector3d(0, 0, 0), start.Point);
			// With the start held at the origin, a horizontal and of length 4, its end must land
			// at (4, 0). The end was drawn at x = 9, so the solver keeps it on the +x side.
			Assert.Equal(4.0, a.EndPoint.x, 9);
			Assert.Equal(0.0, a.EndPoint.y, 9);

			// a is fixed at one end, horizontal and of fixed length: nothing of it can move; b's
			// far end is free.
			new Teltazo.SketchingKernel.IwSketchInterface(sketch).FindAndMarkConstrainedEntities(10.0);
			Assert.True(a.IsFullyConstrained);
			Assert.True(a.EndVertex.IsFullyConstrained);
			Assert.False(b.IsFullyConstrained);
			Assert.False(b.EndVertex.IsFullyConstrained);
		}

		[Fact]
		public void ALineAndAnArcMeetingAtAnEnd_TurnTangent_AndTheArcTakesItsRadius()
		{
			var sketch = new IwSketch();
			var start = new IwSketchVertex(sketch, new IwVector3d(0, 0.3, 0));
			var joint = new IwSketchVertex(sketch, new IwVector3d(10, 0, 0));
			var center = new IwSketchVertex(sketch, new IwVector3d(10.2, 3, 0));
			var end = new IwSketchVertex(sketch, new IwVector3d(13, 3.4, 0));
			var line = new IwSketchLineEdge(sketch, start, joint);
			var arc = new IwSketchArcEdge(sketch);
			arc.AddSketchVertex(joint);
			arc.AddSketchVertex(center);
			arc.AddSketchVertex(end);
			// The drawn radius, 3, is close to the joint-to-centre distance of about 3.007. The
			// radial dimension of 4 below must override it.
			arc.Radius = 3.0;
			// The line runs from (0, 0.3) to (10, 0), and the radius at the joint points almost
			// straight up. The two are nearly square but not exactly, so tangency still moves
			// points.
			new IwSketchConstraint(IwConstraintType.Tangent, sketch, line, arc);
			new IwSketchDimension(IwConstraintType.RadialDimension, sketch, arc, 4.0, new IwVector3d(12, 5, 0));

			Assert.Equal(SolverResultFlag.Ok, Callback.SketchLoadConstraintsAndSolve(sketch));
			Assert.Equal(4.0, arc.Radius, 9);
			Assert.Equal(4.0, joint.Point.DistanceBetween(center.Point), 9);
			// The arc's far end stays on its circle, and the radius at the joint is square to the line.
			Assert.Equal(4.0, end.Point.DistanceBetween(center.Point), 9);
			// Tangency at the joint, checked as the line's direction being square to the radius
			// from joint to centre.
			Assert.Equal(0.0, Direction(line).Dot(center.Point - joint.Point), 9);
		}
	}
}
