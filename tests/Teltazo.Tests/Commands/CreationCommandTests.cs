using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Commands
{
	/// <summary>
	/// The Creation tab's commands, started as their ribbon buttons start them (their routed
	/// commands) in the main window built as App builds it.
	/// </summary>
	[Collection("Main window")]
	public sealed class CreationCommandTests(MainWindowSession app)
	{
		// Volume from the tessellation, as the kernel's tests take it.
		private static double Volume(IwBrep brep)
		{
			brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
				new IwTArray<IwVector3d>());
			return dVolume;
		}

		// A width x height rectangle drawn by the sketch's Corner Rectangle tool (its command, from
		// two corners, then the sketch's solve) in a sketch on the document's first construction
		// plane, or on its own plane raised by z, and selected.
		internal static VPGASketchObject SelectedRectangleSketch(double width = 10, double height = 20, double z = 0,
			SelectAction selection = SelectAction.ClearSelectionListFirst, bool onConstructionPlane = true)
		{
			var plane = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGAConstructionPlane>().First();
			var sketch = new IwSketch { SketchPlane = new IwAxis2Placement(new IwVector3d(0, 0, z)) };
			var corners = new IwTArray<IwSketchVertexCreationInfo>();
			corners.Add(new IwSketchVertexCreationInfo(new IwVector3d(0, 0, 0), Guid.Empty));
			corners.Add(new IwSketchVertexCreationInfo(new IwVector3d(width, height, 0), Guid.Empty));
			new CreateSketchCornerRectangleCmd(new SketchExecutive { Sketch = sketch }, corners).PublicExecuteInternal();
			Assert.Equal(SolverResultFlag.Ok, GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(sketch));
			sketch.UpdateCurves();
			var container = new SketchContainerCmd(null);
			var sketchObject = new VPGASketchObject(container, sketch, onConstructionPlane ? plane : null);
			Global.OpenContext.ActivePart.AddCommandBeforeRollback(container);
			Global.OpenContext.ObjectExec.Select(sketchObject, selection);
			return sketchObject;
		}

		// A circle of the given radius about (x, y) (its command, from its centre and a point on it)
		// in a sketch on the XY plane raised by z, and selected.
		internal static VPGASketchObject SelectedCircleSketch(double radius, double x, double y, double z, SelectAction selection)
		{
			var sketch = new IwSketch { SketchPlane = new IwAxis2Placement(new IwVector3d(0, 0, z)) };
			var points = new IwTArray<IwSketchVertexCreationInfo>();
			points.Add(new IwSketchVertexCreationInfo(new IwVector3d(x, y, 0), Guid.Empty));
			points.Add(new IwSketchVertexCreationInfo(new IwVector3d(x + radius, y, 0), Guid.Empty));
			new CreateSketchCircleCmd(new SketchExecutive { Sketch = sketch }, points).PublicExecuteInternal();
			sketch.UpdateCurves();
			var container = new SketchContainerCmd(null);
			var sketchObject = new VPGASketchObject(container, sketch, null);
			Global.OpenContext.ActivePart.AddCommandBeforeRollback(container);
			Global.OpenContext.ObjectExec.Select(sketchObject, selection);
			return sketchObject;
		}

		[Fact]
		public void ExtrudeOfAClosedRectangle_IsOneClosedSolid()
		{
			IwBrep brep = app.Run(() =>
			{
				SelectedRectangleSketch();
				UIBrepModelingCommands.ExtrudeSketchCommand.Execute(null);
				Dispatcher.UIThread.RunJobs();
				var extrude = (ExtrudeSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				// Extruded by itself (N), not combined with what the document already holds.
				extrude.PostCreationOperation = IwPostCreationOperation.NoOperations;
				extrude.DistanceUp = new Distance(5);
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				return extrude.GetSingleChild<VPGABrepObject>()?.Brep;
			});

			Assert.True(brep.IsManifoldSolid());
			Assert.Equal(10 * 20 * 5, Volume(brep), 6);
		}

		/// <summary>
		/// Mirrored (O), a rectangle extruded 5 up runs 5 to each side of its sketch plane: one
		/// closed block 10 deep, whose middle is the rectangle's own on the plane.
		/// </summary>
		[Fact]
		public void MirroredExtrudeOfAClosedRectangle_StraddlesItsSketchPlane()
		{
			var (closed, volume, offCentre) = app.RunInNewDocument(() =>
			{
				VPGASketchObject sketch = SelectedRectangleSketch();
				UIBrepModelingCommands.ExtrudeSketchCommand.Execute(null);
				var extrude = (ExtrudeSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				extrude.PostCreationOperation = IwPostCreationOperation.NoOperations;
				extrude.DistanceUp = new Distance(5);
				extrude.Mirror = true;
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				IwBrep brep = extrude.GetSingleChild<VPGABrepObject>().Brep;
				var extent = new IwExtent3d();
				brep.CalculateBoundingBox(ref extent);
				IwAxis2Placement plane = AssemblyTransforms.EditingPlacement(sketch.AuthoredGeometryTransformMatrix);
				IwVector3d middle = (extent.Min + extent.Max) * 0.5;
				return (brep.IsManifoldSolid(), Volume(brep), (middle - plane.TransformPoint(new IwVector3d(5, 10, 0))).Length());
			});

			Assert.True(closed);
			Assert.Equal(10 * 20 * 10, volume, 6);
			Assert.Equal(0, offCentre, 6);
		}

		[Fact]
		public void RevolveOfAClosedRectangleAFullTurnAboutItsSide_IsOneClosedCylinder()
		{
			IwBrep brep = app.Run(() =>
			{
				SelectedRectangleSketch();
				UIBrepModelingCommands.RevolveSketchCommand.Execute(null);
				Dispatcher.UIThread.RunJobs();
				var revolve = (RevolveSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				return revolve.GetSingleChild<VPGABrepObject>()?.Brep;
			});

			// The command turns the profile about the sketch's Y axis, here the rectangle's side of
			// length 20: a cylinder of radius 10.
			Assert.True(brep.IsManifoldSolid());
			Assert.Equal(Math.PI * 10 * 10 * 20, Volume(brep), 0.002 * Math.PI * 10 * 10 * 20);
		}

		[Fact]
		public void ARectangleDrawnByPointerAndDimensionedTo10By20_ExtrudesBy5To1000()
		{
			var (closed, volume) = app.RunInNewDocument(() =>
			{
				// Corner Rectangle: a click at two points of the viewport (30.9 x 25.7).
				VPGASketchObject sketch = Teltazo.Tests.Sketch.SketchToolTests.RectangleSketch();
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				// Line Length on two sides that meet: a click on the line, its value typed (Enter), a click to place it.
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
				// End Sketch, then Extrude of the sketch selected.
				GlobalCore.UICallback.EndEditing(false);
				Global.OpenContext.ObjectExec.Select(sketch, SelectAction.ClearSelectionListFirst);
				UIBrepModelingCommands.ExtrudeSketchCommand.Execute(null);
				var extrude = (ExtrudeSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				extrude.DistanceUp = new Distance(5);
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				IwBrep brep = extrude.GetSingleChild<VPGABrepObject>().Brep;
				return (brep.IsManifoldSolid(), Volume(brep));
			});

			Assert.True(closed);
			Assert.Equal(10 * 20 * 5, volume, 6);
		}

		[Fact]
		public void RevolveOfA10By20RectangleHalfATurnAboutItsSide_IsOneClosedHalfCylinder()
		{
			var (closed, volume) = app.RunInNewDocument(() =>
			{
				SelectedRectangleSketch();
				UIBrepModelingCommands.RevolveSketchCommand.Execute(null);
				var revolve = (RevolveSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				revolve.EndAngleDegrees = new Angle(AngleUnits.Degrees, 180);
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				IwBrep brep = revolve.GetSingleChild<VPGABrepObject>().Brep;
				return (brep.IsManifoldSolid(), Volume(brep));
			});

			Assert.True(closed);
			Assert.Equal(Math.PI * 10 * 10 * 20 / 2, volume, 0.002 * Math.PI * 10 * 10 * 20 / 2);
		}

		[Fact]
		public void RevolveOfA10By20RectangleFrom90BackTo0_IsTheQuarterFrom0To90()
		{
			var (volume, box) = app.RunInNewDocument(() =>
			{
				SelectedRectangleSketch();
				UIBrepModelingCommands.RevolveSketchCommand.Execute(null);
				var revolve = (RevolveSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				revolve.StartAngleDegrees = new Angle(AngleUnits.Degrees, 90);
				revolve.EndAngleDegrees = new Angle(AngleUnits.Degrees, 0);
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
				IwBrep brep = revolve.GetSingleChild<VPGABrepObject>().Brep;
				var extent = new IwExtent3d();
				brep.CalculateBoundingBox(ref extent);
				return (Volume(brep), extent);
			});

			// A quarter cylinder of radius 10 about the rectangle's side of 20 (x -20 to 0 on the
			// document's first construction plane), between the rectangle itself (y 0 to 10) and a
			// quarter turn from it (z -10 to 0), as a turn from 0 to 90 gives.
			Assert.Equal(Math.PI * 10 * 10 * 20 / 4, volume, 0.002 * Math.PI * 10 * 10 * 20 / 4);
			Assert.Equal((-20.0, 0.0, -10.0), (Math.Round(box.Min.x, 6), Math.Round(box.Min.y, 6) + 0.0, Math.Round(box.Min.z, 6)));
			Assert.Equal((0.0, 10.0, 0.0), (Math.Round(box.Max.x, 6) + 0.0, Math.Round(box.Max.y, 6), Math.Round(box.Max.z, 6) + 0.0));
		}

		[Fact]
		public void LoftBetweenTwoParallelSquares_IsOneClosedSolid()
		{
			var (closed, volume) = app.RunInNewDocument(() =>
			{
				VPGASketchObject[] squares =
				{
					SelectedRectangleSketch(10, 10, 0, onConstructionPlane: false),
					SelectedRectangleSketch(10, 10, 10, SelectAction.AddToSelectionList, false),
				};
				UIBrepModelingCommands.LoftCurvesCommand.Execute(null);
				var mode = (VPGALoftCurvesCmdMode)Global.CommandModeController.CurrentCommandMode;
				// Each square is one profile: three of its edges are selected in its sketch and,
				// with Ctrl held, its fourth edge is clicked in the viewport.
				AvaloniaInputState.Update(new KeyEventArgs { Key = Key.LeftCtrl, KeyModifiers = KeyModifiers.Control }, true);
				foreach (VPGASketchObject square in squares)
				{
					IwTArray<IwSketchEdge> edges = square.Sketch.GetEdges();
					for (int i = 0; i < 3; i++)
						square.SketchExec.SelectSubObject(edges[i], SelectAction.ToggleSelection);
					Global.HitUnderMouse = new SelectionHit { hitNode = square, hitSubObject = edges[3] };
					mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				}
				Global.HitUnderMouse = null;
				AvaloniaInputState.Reset();
				// Accepted with the right button.
				mode.MouseUp(null, new IwMouseData(0, 0) { RightButton = true });
				IwBrep brep = mode.LoftCommand.ResultingPartBrep.Brep;
				return (brep.IsManifoldSolid(), Volume(brep));
			});

			Assert.True(closed);
			Assert.Equal(10 * 10 * 10, volume, 6);
		}

		[Theory]
		[InlineData(5, 3)]
		[InlineData(3, 5)]
		public void LoftBetweenTwoCirclesTenApart_IsTheClosedFrustum(double lower, double upper)
		{
			var (closed, volume) = app.RunInNewDocument(() =>
			{
				// A circle about the origin in a sketch on the XY plane and one in a sketch raised
				// by 10, both selected.
				VPGASketchObject[] circles =
				{
					SelectedCircleSketch(lower, 0, 0, 0, SelectAction.ClearSelectionListFirst),
					SelectedCircleSketch(upper, 0, 0, 10, SelectAction.AddToSelectionList),
				};
				UIBrepModelingCommands.LoftCurvesCommand.Execute(null);
				var mode = (VPGALoftCurvesCmdMode)Global.CommandModeController.CurrentCommandMode;
				// Each circle is one profile, its edge clicked in the viewport.
				foreach (VPGASketchObject circle in circles)
				{
					Global.HitUnderMouse = new SelectionHit { hitNode = circle, hitSubObject = circle.Sketch.GetEdges()[0] };
					mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				}
				Global.HitUnderMouse = null;
				// Accepted with the right button.
				mode.MouseUp(null, new IwMouseData(0, 0) { RightButton = true });
				IwBrep brep = mode.LoftCommand.ResultingPartBrep.Brep;
				return (brep.IsManifoldSolid(), Volume(brep));
			});

			// The frustum: pi h (R^2 + R r + r^2) / 3.
			Assert.True(closed);
			Assert.Equal(Math.PI * 10 * (lower * lower + lower * upper + upper * upper) / 3, volume, 0.5);
		}

		[Fact]
		public void LoftFromASquareUpToACircleOverIt_IsOneClosedSolid()
		{
			var (closed, volume) = app.RunInNewDocument(() =>
			{
				VPGASketchObject square = SelectedRectangleSketch(10, 10, 0, onConstructionPlane: false);
				VPGASketchObject circle = SelectedCircleSketch(5, 5, 5, 10, SelectAction.AddToSelectionList);
				UIBrepModelingCommands.LoftCurvesCommand.Execute(null);
				var mode = (VPGALoftCurvesCmdMode)Global.CommandModeController.CurrentCommandMode;
				// The square's edges picked as in the loft of two squares, then the circle's edge.
				AvaloniaInputState.Update(new KeyEventArgs { Key = Key.LeftCtrl, KeyModifiers = KeyModifiers.Control }, true);
				IwTArray<IwSketchEdge> edges = square.Sketch.GetEdges();
				for (int i = 0; i < 3; i++)
					square.SketchExec.SelectSubObject(edges[i], SelectAction.ToggleSelection);
				Global.HitUnderMouse = new SelectionHit { hitNode = square, hitSubObject = edges[3] };
				mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				Global.HitUnderMouse = new SelectionHit { hitNode = circle, hitSubObject = circle.Sketch.GetEdges()[0] };
				mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				Global.HitUnderMouse = null;
				AvaloniaInputState.Reset();
				mode.MouseUp(null, new IwMouseData(0, 0) { RightButton = true });
				IwBrep brep = mode.LoftCommand.ResultingPartBrep.Brep;
				return (brep.IsManifoldSolid(), Volume(brep));
			});

			// The side is ruled, from each point of the square to the circle's point at the same
			// parameter: each side of the square to a quarter of the circle (a rational quadratic,
			// middle weight w = 1/sqrt 2) that starts 45 degrees on from the side's first corner.
			// Its volume is h (A + a + B / 2) / 3, A and a the square's and the circle's areas and
			// B the integral of x0 dy1 - y0 dx1 round them, 20 r (1 + 2 w J) with J the integral
			// over 0..1 of s (1 - s) / (1 - (2 - 2 w) s (1 - s)): 806.35, between the
			// bounds, the circle's cylinder 785.4 and the square's box 1000.
			double w = Math.Sqrt(0.5);
			double j = Enumerable.Range(0, 1000).Select(k => (k + 0.5) / 1000).Sum(s => s * (1 - s) / (1 - (2 - 2 * w) * s * (1 - s))) / 1000;
			Assert.True(closed);
			Assert.Equal(10 * (10 * 10 + Math.PI * 5 * 5 + 20 * 5 * (1 + 2 * w * j) / 2) / 3, volume, 0.5);
		}

		[Fact]
		public void LoftFromACircleToTheFaceOfABoxMovedUp_SpansFromTheCircleUpToThatFace()
		{
			var (extent, expected) = app.RunInNewDocument(() =>
			{
				// A 10 x 10 x 10 box by the Box command (its sizes typed, a click to place it), then moved 10 up.
				UIBrepModelingCommands.CreateBoxCommand.Execute(null);
				var box = (CreateBrepBoxCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				box.XLength = new Distance(10);
				box.YWidth = new Distance(10);
				box.ZHeight = new Distance(10);
				var mode = Global.CommandModeController.CurrentCommandMode;
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				mode.MouseDown(null, new IwMouseData(x, y) { LeftButton = true });
				mode.MouseUp(null, new IwMouseData(x, y) { LeftButton = true });
				mode.MouseUp(null, new IwMouseData(x, y) { RightButton = true });
				VPGARealBrepObject cube = Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Single();
				IwAxis2Placement placement = cube.NodePlacement;
				placement.Origin = placement.Origin + new IwVector3d(0, 0, 10);
				cube.NodePlacement = placement;
				placement = cube.NodePlacement;
				// Its face lowest in the world, and a circle of radius 5 under it on the XY plane.
				IwFace face = cube.Brep.GetFaces().ToArray().MinBy(f => f.GetVertices().ToArray().Max(v => placement.TransformPoint(v.Point).z));
				IwVector3d[] corners = face.GetVertices().ToArray().Select(v => placement.TransformPoint(v.Point)).ToArray();
				IwVector3d middle = corners.Aggregate((a, b) => a + b) * 0.25;
				VPGASketchObject circle = SelectedCircleSketch(5, middle.x, middle.y, 0, SelectAction.ClearSelectionListFirst);
				// Loft: the circle's edge clicked in the viewport, then the face.
				UIBrepModelingCommands.LoftCurvesCommand.Execute(null);
				var loft = (VPGALoftCurvesCmdMode)Global.CommandModeController.CurrentCommandMode;
				Global.HitUnderMouse = new SelectionHit { hitNode = circle, hitSubObject = circle.Sketch.GetEdges()[0] };
				loft.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				Global.HitUnderMouse = new SelectionHit { hitNode = cube, hitSubObject = face, placement = new IwAxis2Placement(middle) };
				loft.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
				Global.HitUnderMouse = null;
				loft.MouseUp(null, new IwMouseData(0, 0) { RightButton = true });
				var extent = new IwExtent3d();
				loft.LoftCommand.ResultingPartBrep.Brep.CalculateBoundingBox(ref extent);
				// From the circle on the XY plane up to the face.
				var expected = new IwExtent3d();
				expected.Init();
				foreach (IwVector3d p in corners.Append(new IwVector3d(middle.x - 5, middle.y - 5, 0)).Append(new IwVector3d(middle.x + 5, middle.y + 5, 0)))
					expected.AddPoint3d(p);
				return (extent, expected);
			});

			Assert.Equal(0.0, extent.Min.DistanceBetween(expected.Min), 3);
			Assert.Equal(0.0, extent.Max.DistanceBetween(expected.Max), 3);
		}

		[Fact]
		public void CreateAxis_AClickInTheViewportAddsAnAxis()
		{
			int axes = app.Run(() =>
			{
				int before = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGAConstructionLine>().Count();
				UIBrepModelingCommands.CreateConstructionLineCommand.Execute(null);
				Dispatcher.UIThread.RunJobs();
				// The user moves into the viewport's middle, where nothing is to be picked, and
				// clicks: the axis takes the panel's origin and direction.
				var mode = (ConstructionLineCmdMode)Global.CommandModeController.CurrentCommandMode;
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				mode.MouseMoveXY(x, y, false);
				mode.MouseDown(null, new IwMouseData(x, y) { LeftButton = true });
				mode.MouseUp(null, new IwMouseData(x, y) { LeftButton = true });
				mode.AcceptAndPopCommandMode();
				return Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGAConstructionLine>().Count() - before;
			});

			Assert.Equal(1, axes);
		}

		[Fact]
		public void BoxPanel_ShowsItsSizeFields_AndTypedSizesMakeThatBox()
		{
			var (volume, placing) = app.Run(() =>
			{
				UIBrepModelingCommands.CreateBoxCommand.Execute(null);
				Dispatcher.UIThread.RunJobs();
				var box = (CreateBrepBoxCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
				var panel = (Control)box.AttachedUIComponent;
				// The user types each size into its field and presses Enter.
				foreach (var (name, text) in new[] { ("XLength", "10"), ("YWidth", "20"), ("ZHeight", "30") })
				{
					var field = panel.GetLogicalDescendants().OfType<WpfParsedUnitNumberBox>().Single(f => f.Name == name);
					field.MyTextBox.Focus();
					field.MyTextBox.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = text });
					field.MyTextBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
					Dispatcher.UIThread.RunJobs();
				}
				// Then clicks in the viewport to place it and accepts it with the right button.
				var mode = Global.CommandModeController.CurrentCommandMode;
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				mode.MouseDown(null, new IwMouseData(x, y) { LeftButton = true });
				mode.MouseUp(null, new IwMouseData(x, y) { LeftButton = true });
				mode.MouseUp(null, new IwMouseData(x, y) { RightButton = true });
				return (Volume(box.GetPrimitiveBrep()), Global.DynamicModeActive);
			});

			Assert.Equal(10 * 20 * 30, volume, 6);
			Assert.False(placing);
		}
	}
}
