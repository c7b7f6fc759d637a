/*
 * Checks that the line length command drives a line to the typed length within the command itself.
 * The test asserts right after execution, without a separate solve call. The global callback is
 * set first, for the command to solve through.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Sketch
{
	/// <summary>
	/// The Line Length command (CreateSketchLengthDimensionCmd) as the sketch runs it, solved
	/// through the application's GlobalCallback implementation.
	/// </summary>
	public class SketchLengthDimensionTests
	{
		[Fact]
		public void ALengthDimensionOf100_MakesTheLine100AtOnce()
		{
			GlobalLibrary.GlobalCallback = new GlobalCallbackClassImplementation();
			var sketch = new IwSketch();
			var start = new IwSketchVertex(sketch, new IwVector3d(0, 0, 0));
			var end = new IwSketchVertex(sketch, new IwVector3d(80, 0, 0));
			var line = new IwSketchLineEdge(sketch, start, end);
			// The start is held and the line kept horizontal, so only the end's x can change, from
			// 80 to 100.
			new IwSketchConstraint(sketch, start, start.Point);
			new IwSketchConstraint(IwConstraintType.HorizontalConstraint, sketch, line);

			var cmd = new CreateSketchLengthDimensionCmd(new SketchExecutive { Sketch = sketch }, line.UniqueGUID, 100.0);
			cmd.PublicExecuteInternal();

			Assert.Equal(100.0, end.Point.DistanceBetween(start.Point), 9);
		}
	}
}
