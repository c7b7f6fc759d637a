using System;
using System.Linq;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Sketch
{
	/// <summary>
	/// The sketch tools of a New Sketch on the XY plane, each started from its button in the main
	/// window built as App builds it.
	/// </summary>
	[Collection("Main window")]
	public sealed class SketchToolTests(MainWindowSession app)
	{
		// A New Sketch on the document's construction plane, being edited.
		internal static VPGASketchObject NewSketch()
		{
			Global.OpenContext.ObjectExec.Select(Global.OpenContext.ActiveConstructionPlane, SelectAction.ClearSelectionListFirst);
			UISketchingCommands.NewSketchCommand.Execute(null);
			return (VPGASketchObject)Global.CurrentEditingObject;
		}

		// A New Sketch holding a rectangle from (0, 0) to (30.9, 25.7), drawn by the Corner Rectangle
		// tool with a click at two points of the viewport.
		internal static VPGASketchObject RectangleSketch()
		{
			VPGASketchObject sketch = NewSketch();
			UISketchingCommands.SketchCornerRectangleCommand.Execute(null);
			var corners = sketch.CommandModeManager.CurrentCommandMode;
			int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
			foreach (var (px, py) in new[] { (x, y), (x + 60, y - 50) })
			{
				corners.MouseMove(null, new IwMouseData(px, py));
				corners.MouseDown(null, new IwMouseData(px, py) { LeftButton = true });
				corners.MouseUp(null, new IwMouseData(px, py) { LeftButton = true });
			}
			sketch.CommandModeManager.PopCommandMode(false);
			return sketch;
		}

		// Lines between points of the sketch's plane (its own coordinates).
		private static IwSketchLineEdge Line(VPGASketchObject sketch, (double X, double Y) a, (double X, double Y) b)
			=> new IwSketchLineEdge(sketch.Sketch, new IwSketchVertex(sketch.Sketch, new IwVector3d(a.X, a.Y, 0)),
				new IwSketchVertex(sketch.Sketch, new IwVector3d(b.X, b.Y, 0)));

		// The distance of a point from a line's segment.
		private static double Distance(IwVector3d point, IwSketchEdge line)
		{
			IwVector3d along = line.EndPoint - line.StartPoint;
			double t = Math.Clamp((point - line.StartPoint).Dot(along) / along.Dot(along), 0, 1);
			return point.DistanceBetween(line.StartPoint + along * t);
		}

		[Theory]
		[InlineData(50, 0, 14)]
		[InlineData(-30, 40, 9)]
		public void StraightSlotByThreeClicks_ExtrudesBy5ToItsLinesAndOutwardEndArcs(int dx, int dy, int height)
		{
			var (centres, radius, closed, volume) = app.RunInNewDocument(() =>
			{
				// Straight Slot: a click at each end centre, then one that far off the axis.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchStraightSlotCommand.Execute(null);
				var slot = sketch.CommandModeManager.CurrentCommandMode;
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				double length = Math.Sqrt(dx * dx + dy * dy);
				foreach (var (px, py) in new[] { (x, y), (x + dx, y + dy), (x + dx - (int)Math.Round(dy * height / length), y + dy + (int)Math.Round(dx * height / length)) })
				{
					slot.MouseMove(null, new IwMouseData(px, py));
					slot.MouseDown(null, new IwMouseData(px, py) { LeftButton = true });
					slot.MouseUp(null, new IwMouseData(px, py) { LeftButton = true });
				}
				sketch.CommandModeManager.PopCommandMode(false);
				IwSketchArcEdge[] arcs = sketch.Sketch.GetEdges().OfType<IwSketchArcEdge>().ToArray();
				// End Sketch, Extrude of the sketch selected by 5.
				GlobalCore.UICallback.EndEditing(false);
				Global.OpenContext.ObjectExec.Select(sketch, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.ExtrudeSketchCommand.Execute(null);
				var extrude = (ExtrudeSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				extrude.DistanceUp = new Distance(5);
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				IwBrep brep = extrude.GetSingleChild<VPGABrepObject>().Brep;
				brep.ComputePreciseProperties(0.001, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
					out double _, out double dVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
				return (arcs.Select(arc => arc.Vertices[1].Point).ToArray(), arcs[0].Radius, brep.IsManifoldSolid(), dVolume);
			});

			// The rectangle between the end centres, 2r by their distance L, and a half disc at each end (the
			// arcs bulging inward leave 2rL - pi r^2).
			double l = centres[0].DistanceBetween(centres[1]);
			double exact = (2 * radius * l + Math.PI * radius * radius) * 5;
			Assert.True(closed);
			Assert.Equal(exact, volume, 0.1);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void AStraightSlotOrACircleBesideTheAxisRevolvedAFullTurn_IsAClosedSolidOfItsAreaTimesItsCentroidsPath(bool slot)
		{
			var (centres, radius, closed, volume) = app.RunInNewDocument(() =>
			{
				// Straight Slot: a click at each end centre, then one 14 pixels off the axis; or
				// Center Circle: a click at its centre and one 14 pixels right of it.
				VPGASketchObject sketch = NewSketch();
				(slot ? UISketchingCommands.SketchStraightSlotCommand : UISketchingCommands.SketchCenterPointCircleCommand).Execute(null);
				Clicks(sketch, slot ? new[] { (40, 0), (100, 0), (100, 14) } : new[] { (40, 0), (54, 0) });
				sketch.CommandModeManager.PopCommandMode(false);
				IwSketchEdge[] round = sketch.Sketch.GetEdges().Where(edge => edge is IwSketchArcEdge or IwSketchCircleEdge).ToArray();
				// End Sketch, then the Revolve button (a full turn about the sketch's Y axis), Accept.
				sketch.SketchExec.ClearSelection();
				GlobalCore.UICallback.EndEditing(false);
				Global.OpenContext.ObjectExec.Select(sketch, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.RevolveSketchCommand.Execute(null);
				var revolve = (RevolveSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				IwBrep brep = revolve.GetSingleChild<VPGABrepObject>().Brep;
				brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
					new IwTArray<IwVector3d>());
				return (round.Select(edge => edge.CenterOfCircleOrArc).ToArray(), round[0].Radius, brep.IsManifoldSolid(), dVolume);
			});

			// Pappus: the profile's area, 2 r L + pi r^2 (L between the slot's end centres, 0 for the
			// circle), times the path of its centroid, midway between the centres, about the Y axis.
			double l = centres[0].DistanceBetween(centres[^1]);
			double exact = (2 * radius * l + Math.PI * radius * radius) * 2 * Math.PI * (centres[0].x + centres[^1].x) / 2;
			Assert.True(closed);
			Assert.Equal(exact, volume, 0.002 * exact);
		}

		// The kernel's checks as the kernel reports them (IwAssert on the debug output), each kept
		// with the method that made it.
		internal sealed class KernelCheckListener : System.Diagnostics.TraceListener
		{
			public readonly System.Collections.Generic.List<string> FailedIn = new();
			public override void Write(string message) { }
			public override void WriteLine(string message)
			{
				var frames = new System.Diagnostics.StackTrace().GetFrames();
				int check = Array.FindIndex(frames, frame => frame.GetMethod()?.DeclaringType == typeof(IwAssert) && frame.GetMethod().Name == nameof(IwAssert.Fails));
				if (check >= 0 && check + 1 < frames.Length)
					FailedIn.Add(frames[check + 1].GetMethod().DeclaringType.Name + "." + frames[check + 1].GetMethod().Name);
			}
		}

		[Theory]
		[InlineData(0, 0, 14, 360)]
		[InlineData(0, 0, 14, 180)]
		[InlineData(-58, -23, 9, 360)]
		[InlineData(-58, -23, 9, 180)]
		public void ACircleAcrossOrTouchingTheAxisRevolved_IsReportedByTheAxisCheckAndMakesNoSolid(int x, int y, int radius, int angle)
		{
			var (centre, drawn, failedIn, faces, closed) = app.RunInNewDocument(() =>
			{
				// Center Circle: a click at its centre (on the sketch's Y axis, or off it to -x, where
				// the default axis through the curves' lower corner, the circle's seam, touches it) and
				// one that far right of it.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchCenterPointCircleCommand.Execute(null);
				Clicks(sketch, (x, y), (x + radius, y));
				sketch.CommandModeManager.PopCommandMode(false);
				IwSketchEdge circle = sketch.Sketch.GetEdges().OfType<IwSketchCircleEdge>().Single();
				// End Sketch, the Revolve button (about the sketch's Y direction), End Angle, Accept.
				sketch.SketchExec.ClearSelection();
				GlobalCore.UICallback.EndEditing(false);
				Global.OpenContext.ObjectExec.Select(sketch, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.RevolveSketchCommand.Execute(null);
				var revolve = (RevolveSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				revolve.EndAngleDegrees = new Angle(AngleUnits.Degrees, angle);
				var checks = new KernelCheckListener();
				System.Diagnostics.Trace.Listeners.Add(checks);
				try
				{
                    Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				}
				finally
				{
					System.Diagnostics.Trace.Listeners.Remove(checks);
				}
				IwBrep brep = revolve.GetSingleChild<VPGABrepObject>().Brep;
				return (circle.CenterOfCircleOrArc, circle.Radius, checks.FailedIn.ToArray(), brep.GetFaces().Size, brep.IsManifoldSolid());
			});

			// The circle is centred on the Y axis, or lies wholly on its -x side.
			Assert.True(Math.Abs(centre.x) < 1e-9 || centre.x + drawn < 0);
			// The kernel's check of the axis against the profile's planar face reported the
			// failure (after deleting the face and the profile's edges), and nothing was swept.
			Assert.Contains("IwPrimitiveCreation.CreateRotationalSweep", failedIn);
			Assert.False(closed);
			Assert.Equal(0, faces);
		}

		[Fact]
		public void OffsetOfARectanglesLinesBy2_MakesCurves2AwayFromThem()
		{
			double[] distances = app.RunInNewDocument(() =>
			{
				VPGASketchObject sketch = RectangleSketch();
				// Its four lines selected, Offset, 2 in the panel's distance, and done.
				IwSketchEdge[] lines = sketch.Sketch.GetEdges().ToArray();
				foreach (IwSketchEdge line in lines)
					sketch.SketchExec.SelectSubObject(line, SelectAction.AddToSelectionList);
				UISketchingCommands.SketchOffsetCurveCommand.Execute(null);
				((VPGACreateOffsetCurveCmdMode)sketch.CommandModeManager.CurrentCommandMode).CurrentCommand.OffsetDistance = new Distance(2);
				sketch.CommandModeManager.PopCommandMode(false);
				// How far each offset curve's ends and middle lie from the rectangle's outline.
				return sketch.Sketch.GetPrimitives().OfType<IwOffsetCurvePrimitive>().Single().GraphicCurves.SelectMany(curve =>
				{
					IwExtent1d interval = curve.NaturalInterval;
					return new[] { 0.0, 0.5, 1.0 }.Select(t =>
					{
						curve.EvaluatePoint(interval.Evaluate(t), out IwVector3d point);
						return lines.Min(line => Distance(point, line));
					});
				}).ToArray();
			});

			Assert.Equal(12 * 3, distances.Length);
			Assert.All(distances, d => Assert.Equal(2.0, d, 6));
		}
	
		[Fact]
		public void ARectangleOffsetBy2_ExtrudesBetweenItsOffsetLoops_AndTheNextNewSketchOpens()
		{
			var (sides, closed, solids, volume, lumps, next) = app.RunInNewDocument(() =>
			{
				VPGASketchObject sketch = RectangleSketch();
				// Its four lines selected, Offset, 2 in the panel's distance, and done; then nothing
				// selected (the tool leaves its offset curves selected), so Extrude takes every curve.
				IwSketchEdge[] lines = sketch.Sketch.GetEdges().ToArray();
				foreach (IwSketchEdge line in lines)
					sketch.SketchExec.SelectSubObject(line, SelectAction.AddToSelectionList);
				UISketchingCommands.SketchOffsetCurveCommand.Execute(null);
				((VPGACreateOffsetCurveCmdMode)sketch.CommandModeManager.CurrentCommandMode).CurrentCommand.OffsetDistance = new Distance(2);
				sketch.CommandModeManager.PopCommandMode(false);
				sketch.SketchExec.ClearSelection();
				// End Sketch, Extrude of the sketch selected by 5, then New Sketch.
				GlobalCore.UICallback.EndEditing(false);
				Global.OpenContext.ObjectExec.Select(sketch, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.ExtrudeSketchCommand.Execute(null);
				var extrude = (ExtrudeSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				extrude.DistanceUp = new Distance(5);
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				IwBrep brep = extrude.GetSingleChild<VPGABrepObject>().Brep;
				static double Volume(IwBrep body)
				{
					body.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
						new IwTArray<IwVector3d>());
					return dVolume;
				}
				// Each solid's volume, from a copy of the faces round its region.
				double[] lumps = brep.GetRegions().Where(region => region != brep.InfiniteRegion).Select(region =>
				{
					var lump = new IwBrep();
					lump.SetTolerance(brep.Tolerance, false);
					brep.CopyFaces(region.GetFaces(), lump);
					return Volume(lump);
				}).OrderBy(v => v).ToArray();
				return (lines.Select(line => line.StartPoint.DistanceBetween(line.EndPoint)).ToArray(), brep.IsManifoldSolid(),
					brep.InfiniteRegion.GetShells().Size, Volume(brep), lumps, NewSketch());
			});

			// The sketch's faces: the ring between the outer offset (rounded at the corners) and the
			// rectangle, 2 x perimeter + 4 pi, and the island inside the inner offset, (w - 4)(h - 4),
			// each extruded by 5 into a solid of its own beside the other.
			double ring = 2 * sides.Sum() + 4 * Math.PI, island = (sides.Max() - 4) * (sides.Min() - 4);
			Assert.True(closed);
			Assert.Equal(2, solids);
			Assert.Equal(new[] { 5 * ring, 5 * island }, lumps, (a, b) => Math.Abs(a - b) < 1.0);
			Assert.Equal(5 * (ring + island), volume, 1.0);
			Assert.NotNull(next);
		}

		[Fact]
		public void ALargerCenterRectangleOffsetBy2_KeepsItsTwoFaces_AndTheNextNewSketchOpens()
		{
			var (width, height, areas, next) = app.RunInNewDocument(() =>
			{
				// A Center Rectangle by a click at its centre and one at a corner: (19.565, -21.625) to
				// (163.73, -116.362).
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchCenterRectangleCommand.Execute(null);
				var corners = sketch.CommandModeManager.CurrentCommandMode;
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				foreach (var (px, py) in new[] { (x + 178, y + 134), (x + 318, y + 226) })
				{
					corners.MouseMove(null, new IwMouseData(px, py));
					corners.MouseDown(null, new IwMouseData(px, py) { LeftButton = true });
					corners.MouseUp(null, new IwMouseData(px, py) { LeftButton = true });
				}
				sketch.CommandModeManager.PopCommandMode(false);
				// Its four lines selected, Offset, 2 in the panel's distance, and done; End Sketch, New Sketch.
				IwSketchEdge[] lines = sketch.Sketch.GetEdges().ToArray();
				foreach (IwSketchEdge line in lines)
					sketch.SketchExec.SelectSubObject(line, SelectAction.AddToSelectionList);
				UISketchingCommands.SketchOffsetCurveCommand.Execute(null);
				((VPGACreateOffsetCurveCmdMode)sketch.CommandModeManager.CurrentCommandMode).CurrentCommand.OffsetDistance = new Distance(2);
				sketch.CommandModeManager.PopCommandMode(false);
				GlobalCore.UICallback.EndEditing(false);
				VPGASketchObject nextSketch = NewSketch();
				IwVector3d[] ends = lines.SelectMany(line => new[] { line.StartPoint, line.EndPoint }).ToArray();
				return (ends.Max(p => p.x) - ends.Min(p => p.x), ends.Max(p => p.y) - ends.Min(p => p.y),
					sketch.Sketch.GetFaces().Select(face => face.FaceArea).OrderBy(area => area).ToArray(), nextSketch);
			});

			// The ring between the outer offset (rounded at the corners, radius 2) and the rectangle:
			// 2 x perimeter + 4 pi; the island inside the inner offset (mitred): 4 less each way.
			Assert.Equal(144.165, width, 3);
			Assert.Equal(94.737, height, 3);
			Assert.Equal(2, areas.Length);
			Assert.Equal(4 * (width + height) + 4 * Math.PI, areas[0], 0.5);
			Assert.Equal((width - 4) * (height - 4), areas[1], 1.0);
			Assert.NotNull(next);
		}

		[Fact]
		public void ADimensionRetypedInTheSelectionModeFrom20To15_ExtrudesBy5To750()
		{
			double volume = app.RunInNewDocument(() =>
			{
				VPGASketchObject sketch = RectangleSketch();
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				// Line Length 10 and 20 on two sides that meet (a click on the line, its value typed, a click to place it).
				IwTArray<IwSketchEdge> edges = sketch.Sketch.GetEdges();
				foreach (var (edge, value) in new[] { (edges[0], "10"), (edges[2], "20") })
				{
					UISketchingCommands.SketchLengthConstraintCommand.Execute(null);
					var length = (AbstractSubObjectPointCollectionCmdMode)sketch.CommandModeManager.CurrentCommandMode;
					length.SelectedPoints.Add(new IwSelectedPoint(x, y, default, default, edge.StartPoint, default) { ObjectHit = sketch, SubObjectHit = edge });
					length.MouseUp(null, new IwMouseData(x, y) { LeftButton = true });
					length.SendKeyboardString(value);
					length.MouseUp(null, new IwMouseData(x, y) { LeftButton = true });
					sketch.CommandModeManager.PopCommandMode(false);
				}
				// The 20 dimension selected in the sketch's selection mode and 15 typed.
				sketch.SketchExec.SelectSubObject(sketch.Sketch.GetDimensions().ToArray().Single(d => Math.Abs(d.Value - 20) < 1e-9), SelectAction.ClearSelectionListFirst);
				sketch.CommandModeManager.CurrentCommandMode.SendKeyboardString("15");
				// End Sketch, then Extrude of the sketch selected, by 5.
				GlobalCore.UICallback.EndEditing(false);
				Global.OpenContext.ObjectExec.Select(sketch, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.ExtrudeSketchCommand.Execute(null);
				var extrude = (ExtrudeSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				extrude.DistanceUp = new Distance(5);
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				extrude.GetSingleChild<VPGABrepObject>().Brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume,
					out IwVector3d _, new IwTArray<IwVector3d>());
				return dVolume;
			});

			Assert.Equal(10 * 15 * 5, volume, 6);
		}

		[Fact]
		public void ExtendOfAShortLineToALineFartherAwayThanItsLength_JoinsThem()
		{
			var (start, end, onOther) = app.RunInNewDocument(() =>
			{
				VPGASketchObject sketch = NewSketch();
				// A line 36.6 long whose end lies 44.1 from the other line (48.4 from that line's ends).
				IwSketchLineEdge shortLine = Line(sketch, (0, 0), (36.6, 0));
				IwSketchLineEdge other = Line(sketch, (80.7, -20), (80.7, 20));
				sketch.SketchExec.SelectSubObject(shortLine, SelectAction.ClearSelectionListFirst);
				sketch.SketchExec.SelectSubObject(other, SelectAction.AddToSelectionList);
				UISketchingCommands.SketchExtendEdgesCommand.Execute(null);
				IwSketchEdge extended = sketch.Sketch.GetEdges().Single(edge => edge.StartPoint.DistanceBetween(new IwVector3d(0, 0, 0)) < 1e-9);
				return (extended.StartPoint, extended.EndPoint, extended.EndVertex.Edges.Size);
			});

			Assert.Equal(0.0, start.DistanceBetween(new IwVector3d(0, 0, 0)), 9);
			Assert.Equal(0.0, end.DistanceBetween(new IwVector3d(80.7, 0, 0)), 6);
			Assert.True(onOther > 1);
		}

		[Fact]
		public void TrimByAClickOnOnePartOfACrossedLine_TrimsThatPartOnly()
		{
			IwVector3d[][] lines = app.RunInNewDocument(() =>
			{
				VPGASketchObject sketch = NewSketch();
				IwSketchLineEdge crossed = Line(sketch, (0, 0), (20, 0));
				Line(sketch, (10, -10), (10, 10));
				// Trim, and a click on the crossed line at (15, 0) of the sketch's plane, as the pick gives
				// it (in the world), then the mode ended.
				UISketchingCommands.SketchTrimEdgesCommand.Execute(null);
				var trim = (VPGATrimEdgesCmdMode)sketch.CommandModeManager.CurrentCommandMode;
				IwVector3d click = sketch.Sketch.SketchPlane.EvaluatePoint2d(new IwVector2d(15, 0));
				trim.SelectedPoints.Add(new IwSelectedPoint(0, 0, default, default, click, default) { ObjectHit = sketch, SubObjectHit = crossed });
				trim.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				sketch.CommandModeManager.PopCommandMode(false);
				sketch.Sketch.UpdateCurves();
				return sketch.Sketch.GetVisibleCurves().Select(curve =>
				{
					curve.GetEnds(out IwVector3d start, out IwVector3d end);
					return new[] { start, end };
				}).ToArray();
			});

			// The vertical line and what is left of the crossed one, from (0, 0) to the crossing.
			Assert.Equal(2, lines.Length);
			Assert.Contains(lines, ends => ends.Sum(end => end.y) == 0 && ends.Min(end => end.x) < 1e-9 && Math.Abs(ends.Max(end => end.x) - 10) < 1e-9);
		}

		[Fact]
		public void InsertOfAVertexNearTheLastVertexOfASpline_PutsItInTheLastSpan()
		{
			var sketch = new IwSketch();
			var spline = new IwSketchControlNurbsEdge(sketch);
			foreach (double x in new[] { 0.0, 10.0, 20.0 })
				spline.AddSketchVertex(new IwSketchVertex(sketch, new IwVector3d(x, 0, 0)));

			// A click at (17, 1), nearest the last vertex, belongs to the span from (10, 0) to (20, 0).
			new InsertSketchVertexIntoEdgeCmd(new SketchExecutive { Sketch = sketch })
			{
				EdgeUniqueId = spline.UniqueGUID,
				VertexInfo = new IwSketchVertexCreationInfo(new IwVector3d(17, 1, 0), Guid.Empty),
			}.PublicExecuteInternal();

			Assert.Equal(new[] { 0.0, 10.0, 17.0, 20.0 }, spline.Vertices.Select(vertex => vertex.Point.x).ToArray());
		}

		[Theory]
		[InlineData(20)] // an ellipse
		[InlineData(30)] // a parabola
		[InlineData(40)] // a hyperbola
		public void ConicFromItsFourClicks_PassesThroughItsStartAndEndClicks(int shoulder)
		{
			var (clicks, curve) = app.RunInNewDocument(() =>
			{
				VPGASketchObject sketch = NewSketch();
				// Conic, and a click at its start, end, top and shoulder (that far up of the top's 60).
				UISketchingCommands.SketchConicCommand.Execute(null);
				var conic = sketch.CommandModeManager.CurrentCommandMode;
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				foreach (var (px, py) in new[] { (x - 60, y), (x + 60, y), (x, y - 60), (x, y - shoulder) })
				{
					conic.MouseMove(null, new IwMouseData(px, py));
					conic.MouseDown(null, new IwMouseData(px, py) { LeftButton = true });
					conic.MouseUp(null, new IwMouseData(px, py) { LeftButton = true });
				}
				sketch.CommandModeManager.PopCommandMode(false);
				IwSketchEdge edge = sketch.Sketch.GetEdges().Single();
				// Its clicks as the edge's vertices hold them, and the curve's start, middle and end.
				return (new[] { edge.Vertices[0].Point, edge.Vertices[3].Point, edge.Vertices[1].Point }, new[] { 0.0, 0.5, 1.0 }.Select(t =>
				{
					edge.Curve.EvaluatePoint(edge.Curve.NaturalInterval.Evaluate(t), out IwVector3d point);
					return point;
				}).ToArray());
			});

			// Through the end and the start clicks, and through the shoulder on its way.
			Assert.All(clicks, click => Assert.Equal(0.0, curve.Min(point => point.DistanceBetween(click)), 6));
		}

		[Fact]
		public void SketchFilletOfARectanglesCornerWithRadius3_LeavesAnArcOfRadius3TangentToBothLines()
		{
			IwVector3d[][] curves = app.RunInNewDocument(() =>
			{
				VPGASketchObject sketch = RectangleSketch();
				// The corner at (0, 0) selected, Fillet, a circular arc picked in the panel's Fillet Type (its
				// default is a sharp corner), 3 in its radius, and done.
				sketch.SketchExec.SelectSubObject(sketch.Sketch.GetVertices().Single(v => v.Point.Length() < 1e-9), SelectAction.ClearSelectionListFirst);
				UISketchingCommands.SketchFilletCommand.Execute(null);
				SketchFilletCmd fillet = ((VPGASketchFilletCmdMode)sketch.CommandModeManager.CurrentCommandMode).CurrentFilletCommand;
				fillet.FilletType = IwVertexFilletType.CircularArc;
				fillet.FilletRadius = new Distance(3);
				sketch.CommandModeManager.PopCommandMode(false);
				sketch.Sketch.UpdateCurves();
				// Each visible curve's points at its start, quarters and end.
				return sketch.Sketch.GetVisibleCurves().Select(curve => new[] { 0.0, 0.25, 0.5, 0.75, 1.0 }.Select(t =>
				{
					curve.EvaluatePoint(curve.NaturalInterval.Evaluate(t), out IwVector3d point);
					return point;
				}).ToArray()).ToArray();
			});

			// An arc from (3, 0) on the one line to (0, 3) on the other, all of it 3 from (3, 3): tangent to
			// both, whose ends now start at the arc.
			IwVector3d centre = new IwVector3d(3, 3, 0);
			IwVector3d[] arc = Assert.Single(curves, points => points.All(p => Math.Abs(p.DistanceBetween(centre) - 3) < 1e-6));
			foreach (IwVector3d end in new[] { new IwVector3d(3, 0, 0), new IwVector3d(0, 3, 0) })
				Assert.Equal(2, curves.Count(points => points[0].DistanceBetween(end) < 1e-6 || points[4].DistanceBetween(end) < 1e-6));
		}
	
		[Fact]
		public void SketchFilletOfARectanglesCornerWithARadiusLongerThanItsSides_LeavesTheOutlineClosed()
		{
			IwVector3d[] ends = app.RunInNewDocument(() =>
			{
				VPGASketchObject sketch = RectangleSketch();
				// The corner at (0, 0) selected, Fillet, a circular arc picked in the panel's Fillet Type and
				// 100 in its radius (the sides are 30.9 and 25.7), and done.
				sketch.SketchExec.SelectSubObject(sketch.Sketch.GetVertices().Single(v => v.Point.Length() < 1e-9), SelectAction.ClearSelectionListFirst);
				UISketchingCommands.SketchFilletCommand.Execute(null);
				SketchFilletCmd fillet = ((VPGASketchFilletCmdMode)sketch.CommandModeManager.CurrentCommandMode).CurrentFilletCommand;
				fillet.FilletType = IwVertexFilletType.CircularArc;
				fillet.FilletRadius = new Distance(100);
				sketch.CommandModeManager.PopCommandMode(false);
				sketch.Sketch.UpdateCurves();
				return sketch.Sketch.GetVisibleCurves().SelectMany(curve =>
				{
					curve.GetEnds(out IwVector3d start, out IwVector3d end);
					return new[] { start, end };
				}).ToArray();
			});

			// Each curve's end meets another curve's end.
			Assert.All(ends, end => Assert.Equal(2, ends.Count(other => other.DistanceBetween(end) < 1e-6)));
		}

		// A click of the current sketch mode at each point of the viewport (pixels from its middle).
		private static void Clicks(VPGASketchObject sketch, params (int X, int Y)[] points)
		{
			var mode = sketch.CommandModeManager.CurrentCommandMode;
			int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
			foreach (var (px, py) in points)
			{
				mode.MouseMove(null, new IwMouseData(x + px, y + py));
				mode.MouseDown(null, new IwMouseData(x + px, y + py) { LeftButton = true });
				mode.MouseUp(null, new IwMouseData(x + px, y + py) { LeftButton = true });
			}
		}

		// Nothing selected (a tool leaves what it made selected), so Extrude takes every curve; End
		// Sketch, then Extrude of the sketch selected, by 5; the body made.
		private static IwBrep EndAndExtrudeBy5(VPGASketchObject sketch)
		{
			sketch.SketchExec.ClearSelection();
			GlobalCore.UICallback.EndEditing(false);
			Global.OpenContext.ObjectExec.Select(sketch, SelectAction.ClearSelectionListFirst);
			UIBrepModelingCommands.ExtrudeSketchCommand.Execute(null);
			var extrude = (ExtrudeSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
			extrude.DistanceUp = new Distance(5);
            Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
			return extrude.GetSingleChild<VPGABrepObject>().Brep;
		}

		[Theory]
		[InlineData(15)]
		[InlineData(-15)]
		public void ThreePointArcByThreeClicks_RunsThroughItsMiddleClickOnEitherSideOfTheChord(int side)
		{
			var (radius, chord, sagitta) = app.RunInNewDocument(() =>
			{
				// 3 Point Arc: a click at each end, then one 15 pixels off the chord's middle.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchThreePointArcCommand.Execute(null);
				Clicks(sketch, (-30, 0), (30, 0), (0, side));
				sketch.CommandModeManager.PopCommandMode(false);
				sketch.Sketch.UpdateCurves();
				IwSketchArcEdge arc = sketch.Sketch.GetEdges().OfType<IwSketchArcEdge>().Single();
				arc.Curve.GetEnds(out IwVector3d start, out IwVector3d end);
				arc.Curve.EvaluatePoint(arc.Curve.NaturalInterval.Evaluate(0.5), out IwVector3d middle);
				return (arc.Radius, start.DistanceBetween(end), middle.DistanceBetween((start + end) * 0.5));
			});

			// The middle click is nearer the chord than half its length, so the arc through it is the
			// minor one: its middle lies r - sqrt(r^2 - (c / 2)^2) off the chord (the other arc's r + ...).
			Assert.Equal(radius - Math.Sqrt(radius * radius - chord * chord / 4), sagitta, 1e-6 * radius);
		}

		[Fact]
		public void ACenterPointArcWhoseEndIsMovedFromBelowToAboveItsStart_ShowsTheShortArcUpToTheCursor()
		{
			var (radius, chord, sagitta) = app.RunInNewDocument(() =>
			{
				// Center Point Arc: a click at the centre and one at the start, then the pointer moved
				// 25 pixels below the start (the preview takes the short way round) and on to 25 above it.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchCenterPointArcCommand.Execute(null);
				Clicks(sketch, (0, 0), (80, 0));
				var arcMode = (VPGACreateSketchCenterpointArcCmdMode)sketch.CommandModeManager.CurrentCommandMode;
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				arcMode.MouseMove(null, new IwMouseData(x + 76, y + 25));
				arcMode.MouseMove(null, new IwMouseData(x + 76, y - 25));
				IwSketch preview = arcMode.CurrentCommand.SketchExec.Sketch;
				preview.UpdateCurves();
				IwSketchArcEdge arc = preview.GetEdges().OfType<IwSketchArcEdge>().Single();
				arc.Curve.GetEnds(out IwVector3d start, out IwVector3d end);
				arc.Curve.EvaluatePoint(arc.Curve.NaturalInterval.Evaluate(0.5), out IwVector3d middle);
				return (arc.Radius, start.DistanceBetween(end), middle.DistanceBetween((start + end) * 0.5));
			});

			// Start and end are about 18 degrees apart, so the arc between them is the minor one: its
			// middle lies r - sqrt(r^2 - (c / 2)^2) off the chord (the major one's r + ...).
			Assert.Equal(radius - Math.Sqrt(radius * radius - chord * chord / 4), sagitta, 1e-6 * radius);
		}

		[Fact]
		public void ThreeSeparateCirclesExtrudedBy5_MakeThreeClosedSolidsOfTheirWholeVolume()
		{
			var (radii, closed, solids, volume) = app.RunInNewDocument(() =>
			{
				// Three circles apart by Center Circle, each a click at its centre and one 10 pixels right of it.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchCenterPointCircleCommand.Execute(null);
				Clicks(sketch, (-60, 40), (-50, 40), (30, 40), (40, 40), (90, 40), (100, 40));
				sketch.CommandModeManager.PopCommandMode(false);
				// Each circle's radius: half the distance between its points half a turn apart.
				sketch.Sketch.UpdateCurves();
				double[] radii = sketch.Sketch.GetVisibleCurves().Select(circle =>
				{
					IwExtent1d interval = circle.NaturalInterval;
					circle.EvaluatePoint(interval.Evaluate(0.1), out IwVector3d a);
					circle.EvaluatePoint(interval.Evaluate(0.6), out IwVector3d b);
					return a.DistanceBetween(b) / 2;
				}).ToArray();
				IwBrep brep = EndAndExtrudeBy5(sketch);
				brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
					new IwTArray<IwVector3d>());
				return (radii, brep.IsManifoldSolid(), brep.InfiniteRegion.GetShells().Size, dVolume);
			});

			// Three cylinders, pi r^2 x 5 each.
			Assert.Equal(3, radii.Length);
			Assert.True(closed);
			Assert.Equal(3, solids);
			Assert.Equal(radii.Sum(r => Math.PI * r * r * 5), volume, 0.5);
		}

		[Fact]
		public void APolyLineTriangleMirroredAboutALine_HasItsMirroredLines_AndExtrudesBy5ToBothTriangles()
		{
			var (corners, xa, mirrored, volume) = app.RunInNewDocument(() =>
			{
				// A PolyLine triangle by four clicks (the last on the first), and a Line by two clicks beside it.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchPolyLineCommand.Execute(null);
				Clicks(sketch, (20, 20), (80, 20), (50, -30), (20, 20));
				sketch.CommandModeManager.PopCommandMode(false);
				IwSketchEdge[] triangle = sketch.Sketch.GetEdges().ToArray();
				UISketchingCommands.SketchLineCommand.Execute(null);
				Clicks(sketch, (-30, 60), (-30, -60));
				sketch.CommandModeManager.PopCommandMode(false);
				IwSketchEdge axis = sketch.Sketch.GetEdges().ToArray().Except(triangle).Single();
				// The triangle's lines selected, Mirror, and a click on the line.
				sketch.SketchExec.ClearSelection();
				foreach (IwSketchEdge line in triangle)
					sketch.SketchExec.SelectSubObject(line, SelectAction.AddToSelectionList);
				UISketchingCommands.SketchMirrorEdgesCommand.Execute(null);
				var mirror = (AbstractSubObjectPointCollectionCmdMode)sketch.CommandModeManager.CurrentCommandMode;
				mirror.SelectedPoints.Add(new IwSelectedPoint(0, 0, default, default, axis.StartPoint, default) { ObjectHit = sketch, SubObjectHit = axis });
				mirror.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				sketch.Sketch.UpdateCurves();
				// The ends of the curves made by the mirror, then the whole extruded by 5.
				IwVector3d[] mirrored = sketch.Sketch.GetEdges().OfType<IwSketchMirrorEdge>().SelectMany(edge =>
				{
					if (edge.Curve == null)
						return Array.Empty<IwVector3d>();
					edge.Curve.GetEnds(out IwVector3d start, out IwVector3d end);
					return new[] { start, end };
				}).ToArray();
				IwBrep brep = EndAndExtrudeBy5(sketch);
				brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
					new IwTArray<IwVector3d>());
				return (triangle.Select(line => line.StartPoint).ToArray(), axis.StartPoint.x, mirrored, dVolume);
			});

			// Each corner reflected across the vertical line x = xa (its x to 2 xa - x) is an end of
			// two mirrored lines; the triangle and its mirror image, half the cross product of two
			// sides each, by 5.
			Assert.Equal(3, corners.Length);
			Assert.Equal(6, mirrored.Length);
			foreach (IwVector3d corner in corners)
				Assert.Equal(2, mirrored.Count(p => p.DistanceBetween(new IwVector3d(2 * xa - corner.x, corner.y, corner.z)) < 1e-6));
			IwVector3d ab = corners[1] - corners[0], ac = corners[2] - corners[0];
			Assert.Equal(2 * 5 * Math.Abs(ab.x * ac.y - ab.y * ac.x) / 2, volume, 0.5);
		}

		[Fact]
		public void TextWithExplodeToCurves_LeavesCurvesAndNoTextPrimitive()
		{
			var (texts, edges) = app.RunInNewDocument(() =>
			{
				// The Text tool with its Explode To Curves ticked and the text "T", as its panel sets
				// them, two clicks and done.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchTextCommand.Execute(null);
				var text = (VPGACreateTextCmdMode)sketch.CommandModeManager.CurrentCommandMode;
				text.TextString = "T";
				text.ExplodeToCurves = true;
				Clicks(sketch, (0, 0), (80, 0));
				sketch.CommandModeManager.PopCommandMode(false);
				return (sketch.Sketch.GetPrimitives().OfType<IwTextStringPrimitive>().Count(), sketch.Sketch.GetEdges().Size);
			});

			Assert.Equal(0, texts);
			Assert.True(edges > 0);
		}

		[Fact]
		public void TextEditedWithExplodeToCurves_LeavesCurvesSelectedAndNoTextPrimitive()
		{
			var (texts, edges, selected) = app.RunInNewDocument(() =>
			{
				// The Text tool with the text "T" (Explode To Curves not ticked), two clicks and done;
				// then its edit command with Explode To Curves ticked, sent.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchTextCommand.Execute(null);
				var text = (VPGACreateTextCmdMode)sketch.CommandModeManager.CurrentCommandMode;
				text.TextString = "T";
				text.ExplodeToCurves = false;
				Clicks(sketch, (0, 0), (80, 0));
				sketch.CommandModeManager.PopCommandMode(false);
				IwTextStringPrimitive prim = sketch.Sketch.GetPrimitives().OfType<IwTextStringPrimitive>().Single();
				new EditSketchTextCmd(sketch.SketchExec, prim) { ExplodeToCurves = true }.Send();
				return (sketch.Sketch.GetPrimitives().OfType<IwTextStringPrimitive>().Count(), sketch.Sketch.GetEdges().Size,
					(sketch.SketchExec.CurrentSelection as SketchEdgeSelection)?.GetSelectedObjects().Size ?? 0);
			});

			Assert.Equal(0, texts);
			Assert.True(edges > 0);
			Assert.True(selected > 0);
		}

		[Fact]
		public void MidPointOfARectanglesSide_LeavesTheNewVertexAtItsMiddleSelected()
		{
			var (middle, selected) = app.RunInNewDocument(() =>
			{
				// One side selected and the sketch tab's Mid Point.
				VPGASketchObject sketch = RectangleSketch();
				IwSketchEdge side = sketch.Sketch.GetEdges()[0];
				IwVector3d middle = (side.StartPoint + side.EndPoint) / 2;
				sketch.SketchExec.SelectSubObject(side, SelectAction.ClearSelectionListFirst);
				UISketchingCommands.SketchMidPointsOnEdgesCommand.Execute(null);
				IwTArray<IwSketchVertex> vertices = (sketch.SketchExec.CurrentSelection as SketchVertexSelection)?.GetSelectedVertices();
				return (middle, vertices?.Select(v => v.Point).ToArray() ?? Array.Empty<IwVector3d>());
			});

			// The one vertex made, half way between the side's ends, is what is selected.
			Assert.Single(selected);
			Assert.Equal(0, selected[0].DistanceBetween(middle), 6);
		}

		[Fact]
		public void DeleteOfARectanglesSideUndoneAndRedone_DeletesThatSideAgain()
		{
			var (deleted, afterUndo, afterRedo) = app.RunInNewDocument(() =>
			{
				// One side selected, Delete, then the sketch tab's Undo and Redo.
				VPGASketchObject sketch = RectangleSketch();
				IwVector3d[][] Ends() => sketch.Sketch.GetEdges().Select(edge => new[] { edge.StartPoint, edge.EndPoint }).ToArray();
				sketch.SketchExec.SelectSubObject(sketch.Sketch.GetEdges()[0], SelectAction.ClearSelectionListFirst);
				UISubDModelingCommands.GeomDeleteCommand.Execute(null);
				IwVector3d[][] deleted = Ends();
				UISubDModelingCommands.GeomObjectUndo(null, null);
				IwVector3d[][] afterUndo = Ends();
				UISubDModelingCommands.GeomObjectRedo(null, null);
				return (deleted, afterUndo, Ends());
			});

			// Four sides after Undo; after Redo the same three sides as after the Delete.
			Assert.Equal(3, deleted.Length);
			Assert.Equal(4, afterUndo.Length);
			Assert.Equal(3, afterRedo.Length);
			Assert.All(afterRedo, ends => Assert.Contains(deleted, other => other[0].DistanceBetween(ends[0]) < 1e-9 && other[1].DistanceBetween(ends[1]) < 1e-9));
		}

		[Fact]
		public void DeleteOfOneSideOfARectangle_LeavesTheOpenOutlineWithNoFace()
		{
			var (before, after) = app.RunInNewDocument(() =>
			{
				// One side selected and the sketch tab's Delete.
				VPGASketchObject sketch = RectangleSketch();
				int faces = sketch.Sketch.GetFaces().Size;
				sketch.SketchExec.SelectSubObject(sketch.Sketch.GetEdges()[0], SelectAction.ClearSelectionListFirst);
				UISubDModelingCommands.GeomDeleteCommand.Execute(null);
				return (faces, sketch.Sketch.GetFaces().Size);
			});

			// The closed outline bounds one face; the three sides left bound none.
			Assert.Equal(1, before);
			Assert.Equal(0, after);
		}

		[Fact]
		public void ACornerRectangleUndoneAndRedone_LeavesNoSideAfterUndo_AndItsFourSidesAfterRedo()
		{
			var (drawn, afterUndo, afterRedo) = app.RunInNewDocument(() =>
			{
				// A Corner Rectangle by two clicks, then the sketch tab's Undo and Redo.
				VPGASketchObject sketch = RectangleSketch();
				IwVector3d[][] Ends() => sketch.Sketch.GetEdges().Select(edge => new[] { edge.StartPoint, edge.EndPoint }).ToArray();
				IwVector3d[][] drawn = Ends();
				UISubDModelingCommands.GeomUndoCommand.Execute(null);
				IwVector3d[][] afterUndo = Ends();
				UISubDModelingCommands.GeomRedoCommand.Execute(null);
				return (drawn, afterUndo, Ends());
			});

			// No side after Undo; after Redo the same four sides as drawn.
			Assert.Equal(4, drawn.Length);
			Assert.Empty(afterUndo);
			Assert.Equal(4, afterRedo.Length);
			Assert.All(afterRedo, ends => Assert.Contains(drawn, other => other[0].DistanceBetween(ends[0]) < 1e-9 && other[1].DistanceBetween(ends[1]) < 1e-9));
		}

		[Theory]
		[InlineData(1)]
		[InlineData(4)]
		public void ARectangleWithCornersFilletedWithRadius4_ExtrudesBy5ToAClosedSolidOfItsVolume(int corners)
		{
			var (sides, closed, volume) = app.RunInNewDocument(() =>
			{
				VPGASketchObject sketch = RectangleSketch();
				double[] lengths = sketch.Sketch.GetEdges().Select(line => line.StartPoint.DistanceBetween(line.EndPoint)).ToArray();
				// The corner at (0, 0) (or all four corners) selected, Fillet, a circular arc picked in the
				// panel's Fillet Type, 4 in its radius, and done; End Sketch, then Extrude of the sketch selected, by 5.
				sketch.SketchExec.SelectSubObject(sketch.Sketch.GetVertices().Single(v => v.Point.Length() < 1e-9), SelectAction.ClearSelectionListFirst);
				foreach (IwSketchVertex corner in sketch.Sketch.GetVertices().Where(v => v.Point.Length() >= 1e-9).Take(corners - 1))
					sketch.SketchExec.SelectSubObject(corner, SelectAction.AddToSelectionList);
				UISketchingCommands.SketchFilletCommand.Execute(null);
				SketchFilletCmd fillet = ((VPGASketchFilletCmdMode)sketch.CommandModeManager.CurrentCommandMode).CurrentFilletCommand;
				fillet.FilletType = IwVertexFilletType.CircularArc;
				fillet.FilletRadius = new Distance(4);
				sketch.CommandModeManager.PopCommandMode(false);
				// The sketch's curves brought up to date, as the viewport's redraw does.
				sketch.Sketch.UpdateCurves();
				GlobalCore.UICallback.EndEditing(false);
				Global.OpenContext.ObjectExec.Select(sketch, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.ExtrudeSketchCommand.Execute(null);
				var extrude = (ExtrudeSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				extrude.DistanceUp = new Distance(5);
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				IwBrep brep = extrude.GetSingleChild<VPGABrepObject>().Brep;
				brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
					new IwTArray<IwVector3d>());
				return (lengths, brep.IsManifoldSolid(), dVolume);
			});

			// The rectangle less the corners the quarter circles cut off, (1 - pi / 4) r^2 each, by 5.
			Assert.True(closed);
			Assert.Equal(5 * (sides.Max() * sides.Min() - corners * (1 - Math.PI / 4) * 16), volume, 0.5);
		}

		[Fact]
		public void ACenterRectangleWhoseWidthIsTyped_HasThatWidthAndItsDrawnHeight()
		{
			var (sides, width, height, drawnHeight) = app.RunInNewDocument(() =>
			{
				// A Center Rectangle by a click at its centre and one at a corner, then 40 typed in the
				// panel's width.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchCenterRectangleCommand.Execute(null);
				Clicks(sketch, (0, 0), (60, -50));
				var rectangle = (VPGACreateSketchCenterPointRectangleCmdMode)sketch.CommandModeManager.CurrentCommandMode;
				double drawnHeight = rectangle.BoxHeight.DistanceInUnits;
				rectangle.BoxWidth = new Distance(40);
				sketch.CommandModeManager.PopCommandMode(false);
				IwVector3d[] ends = sketch.Sketch.GetEdges().SelectMany(line => new[] { line.StartPoint, line.EndPoint }).ToArray();
				return (sketch.Sketch.GetEdges().Size, ends.Max(p => p.x) - ends.Min(p => p.x), ends.Max(p => p.y) - ends.Min(p => p.y), drawnHeight);
			});

			Assert.Equal(4, sides);
			Assert.Equal(40, width, 6);
			Assert.Equal(drawnHeight, height, 6);
		}

		[Fact]
		public void AStraightSlotWhoseWidthIsTyped_HasItsEndCentresThatFarApart()
		{
			var (slots, apart) = app.RunInNewDocument(() =>
			{
				// Straight Slot by three clicks, then 80 typed in the panel's width.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchStraightSlotCommand.Execute(null);
				Clicks(sketch, (0, 0), (50, 0), (50, 14));
				((VPGACreateSketchStraightSlotCmdMode)sketch.CommandModeManager.CurrentCommandMode).SlotWidth = new Distance(80);
				sketch.CommandModeManager.PopCommandMode(false);
				IwSketchArcEdge[] arcs = sketch.Sketch.GetEdges().OfType<IwSketchArcEdge>().ToArray();
				return (arcs.Length / 2, arcs[0].CenterOfCircleOrArc.DistanceBetween(arcs[^1].CenterOfCircleOrArc));
			});

			Assert.Equal(1, slots);
			Assert.Equal(80, apart, 6);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void AnEllipseRadiusTypedAfterItsThreeClicks_GivesItThatRadiusAndKeepsTheOther(bool primary)
		{
			var (drawn, typed, curves) = app.RunInNewDocument(() =>
			{
				// Ellipse by a click at its centre, one at its primary radius and one at its secondary,
				// then 20 typed in the panel's primary (or secondary) radius.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchEllipseCommand.Execute(null);
				Clicks(sketch, (0, 0), (60, 0), (0, 30));
				// The farthest and nearest distances of the sketch's curve from the centre click.
				double[] Radii()
				{
					sketch.Sketch.UpdateCurves();
					var curve = sketch.Sketch.GetVisibleCurves().FirstOrDefault();
					if (curve == null)
						return Array.Empty<double>();
					IwVector3d centre = sketch.Sketch.GetEdges()[0].Vertices[0].Point;
					double[] d = Enumerable.Range(0, 3600).Select(i =>
					{
						curve.EvaluatePoint(curve.NaturalInterval.Evaluate(i / 3600.0), out IwVector3d point);
						return point.DistanceBetween(centre);
					}).ToArray();
					return new[] { d.Max(), d.Min() };
				}
				double[] drawn = Radii();
				var ellipse = (VPGACreateSketchEllipseCmdMode)sketch.CommandModeManager.CurrentCommandMode;
				if (primary)
					ellipse.PrimaryRadius = new Distance(20);
				else
					ellipse.SecondaryRadius = new Distance(20);
				sketch.CommandModeManager.PopCommandMode(false);
				return (drawn, Radii(), sketch.Sketch.GetVisibleCurves().Size);
			});

			// One ellipse, of the typed radius and the other one as drawn (the primary is the longer).
			Assert.Equal(1, curves);
			Assert.Equal(primary ? new[] { 20, drawn[1] } : new[] { drawn[0], 20 }, typed, (a, b) => Math.Abs(a - b) < 1e-4);
		}

		[Fact]
		public void AnEllipseRadiusTypedBeforeAnyClick_LeavesTheRectangleDrawnBefore()
		{
			int sides = app.RunInNewDocument(() =>
			{
				// A Corner Rectangle, then Ellipse and 10 typed in the panel's primary radius.
				VPGASketchObject sketch = RectangleSketch();
				UISketchingCommands.SketchEllipseCommand.Execute(null);
				((VPGACreateSketchEllipseCmdMode)sketch.CommandModeManager.CurrentCommandMode).PrimaryRadius = new Distance(10);
				sketch.CommandModeManager.PopCommandMode(false);
				return sketch.Sketch.GetEdges().OfType<IwSketchLineEdge>().Count();
			});

			Assert.Equal(4, sides);
		}

		[Fact]
		public void AStraightSlotWidthTypedBeforeAnyClick_LeavesTheRectangleDrawnBefore()
		{
			int sides = app.RunInNewDocument(() =>
			{
				// A Corner Rectangle, then Straight Slot and 80 typed in the panel's width.
				VPGASketchObject sketch = RectangleSketch();
				UISketchingCommands.SketchStraightSlotCommand.Execute(null);
				((VPGACreateSketchStraightSlotCmdMode)sketch.CommandModeManager.CurrentCommandMode).SlotWidth = new Distance(80);
				sketch.CommandModeManager.PopCommandMode(false);
				return sketch.Sketch.GetEdges().OfType<IwSketchLineEdge>().Count();
			});

			Assert.Equal(4, sides);
		}

		[Fact]
		public void ACornerRectangleWidthTypedBeforeAnyClick_LeavesTheRectangleDrawnBefore()
		{
			int sides = app.RunInNewDocument(() =>
			{
				// A Corner Rectangle, then Corner Rectangle again and 40 typed in the panel's width.
				VPGASketchObject sketch = RectangleSketch();
				UISketchingCommands.SketchCornerRectangleCommand.Execute(null);
				((VPGACreateSketchCornerRectangleCmdMode)sketch.CommandModeManager.CurrentCommandMode).BoxWidth = new Distance(40);
				sketch.CommandModeManager.PopCommandMode(false);
				return sketch.Sketch.GetEdges().OfType<IwSketchLineEdge>().Count();
			});

			Assert.Equal(4, sides);
		}

		[Fact]
		public void ACornerRectangleWhoseWidthIsTyped_HasThatWidthAndItsDrawnHeight()
		{
			var (sides, width, height, drawnHeight) = app.RunInNewDocument(() =>
			{
				// A Corner Rectangle by a click at one corner and one at the other, the pointer moved
				// on towards the panel, then 40 typed in the panel's width.
				VPGASketchObject sketch = NewSketch();
				UISketchingCommands.SketchCornerRectangleCommand.Execute(null);
				Clicks(sketch, (0, 0), (60, -50));
				var rectangle = (VPGACreateSketchCornerRectangleCmdMode)sketch.CommandModeManager.CurrentCommandMode;
				double drawnHeight = rectangle.BoxHeight.DistanceInUnits;
				rectangle.MouseMove(null, new IwMouseData((int)(Global.ActiveViewport.Width / 2) + 150, (int)(Global.ActiveViewport.Height / 2) + 90));
				rectangle.BoxWidth = new Distance(40);
				sketch.CommandModeManager.PopCommandMode(false);
				IwVector3d[] ends = sketch.Sketch.GetEdges().SelectMany(line => new[] { line.StartPoint, line.EndPoint }).ToArray();
				return (sketch.Sketch.GetEdges().Size, ends.Max(p => p.x) - ends.Min(p => p.x), ends.Max(p => p.y) - ends.Min(p => p.y), drawnHeight);
			});

			Assert.Equal(4, sides);
			Assert.Equal(40, width, 6);
			Assert.Equal(drawnHeight, height, 6);
		}
	}
}
