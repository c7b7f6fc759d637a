/*
 * Runs the generic dimension command on a line and a loose vertex, and checks that it makes a
 * point-to-line distance dimension. The solver then drives that dimension to its value. The global
 * callback is set before the command runs and is used again to solve. The test checks the
 * dimension's type, the moved vertex, and the value read back from the geometry.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Sketch
{
	/// <summary>
	/// The Power Dimension command (CreateSketchGenericDimensionCmd) as the sketch runs it, solved
	/// through the application's GlobalCallback implementation.
	/// </summary>
	public class SketchGenericDimensionTests
	{
		[Fact]
		public void AVertexAndALine_GiveAPointToLineDimension_ThatSolvesToItsDistance()
		{
			// A static global; setting it here makes this test independent of whatever another
			// test left in it.
			GlobalLibrary.GlobalCallback = new GlobalCallbackClassImplementation();
			var sketch = new IwSketch();
			var start = new IwSketchVertex(sketch, new IwVector3d(0, 0, 0));
			var end = new IwSketchVertex(sketch, new IwVector3d(10, 0, 0));
			var line = new IwSketchLineEdge(sketch, start, end);
			// Both ends of the line are held, so only the loose vertex can move to meet the
			// distance.
			new IwSketchConstraint(sketch, start, start.Point);
			new IwSketchConstraint(sketch, end, end.Point);
			// It starts 3 from the line along y. The dimension's 5 must move it to y = 5.
			var point = new IwSketchVertex(sketch, new IwVector3d(4, 3, 0));

			var edges = new IwTArray<System.Guid>();
			edges.Add(line.UniqueGUID);
			var verts = new IwTArray<System.Guid>();
			verts.Add(point.UniqueGUID);
			// The dimension's type is chosen from the selection: one edge and one vertex give
			// PointLineDistanceDimension.
			var cmd = new CreateSketchGenericDimensionCmd(new SketchExecutive { Sketch = sketch }, edges, verts, new IwVector3d(6, 2, 0))
			{
				Distance = new Distance(5.0),
				FinishedDynamicSketch = true
			};
			cmd.PublicExecuteInternal();
			Assert.Equal(SolverResultFlag.Ok, GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(sketch));

			IwSketchDimension dim = sketch.GetDimensionFromGuid(cmd.DimensionID);
			Assert.Equal(IwConstraintType.PointLineDistanceDimension, dim.ConstraintType);
			Assert.Equal(IwConstraintClass.StandardConstraint, dim.ConstraintClass);
			// The vertex lies 5 from the (held) line, and the dimension reads that back.
			Assert.Equal(5.0, point.Point.y, 9);
			Assert.Equal(0.0, end.Point.y, 9);
			// The value is recomputed from the solved positions, so 5 here confirms the geometry
			// and not merely the stored input.
			dim.UpdateValueFromGeometry();
			Assert.Equal(5.0, dim.Value, 9);
		}
	}
}
