using System;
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
	[CollectionDefinition(nameof(ExtrudeCutCommandTests), DisableParallelization = true)]
	public sealed class ExtrudeCutCommandCollection;

	/// <summary>
	/// Extrude cut in an open document: a rectangle sketched on a box's face is swept through the
	/// box (the through-all cut's sweep through the target's box, IwFeatureExecutive) and cut from it by
	/// the command's post-creation boolean (IwMerge), leaving the box with a through hole.
	/// </summary>
	[Collection(nameof(ExtrudeCutCommandTests))]
	public class ExtrudeCutCommandTests
	{
		[Fact]
		public void RectangleCutThroughABox_LeavesOneClosedSolidWithAThroughHole()
		{
			// An open document as the program makes one (PlatformContext under the open-context
			// container), with repaints off as in the headless workers.
			GlobalCore.RepaintAllViewsDisabled = true;
			Global.OpenContextContainer = new PlatformContextContainer("Commands");
			var context = new PlatformContext();
			Global.OpenContextContainer.AddChild(context);
			Global.OpenContext = context;
			// The document's part history, as a new document holds it.
			var part = new PartHistoryContainer(new GraphicObjContainer(context));

			// A 10 x 10 x 10 box standing on the origin (the default relative position centres it
			// there in x and y), placed in its command's result object as the command's execution
			// does for a result that keeps the target's materials.
			var box = new CreateBrepBoxCmd(part) { XLength = new Distance(10), YWidth = new Distance(10), ZHeight = new Distance(10) };
			var boxObject = new VPGARealBrepObject(box);
			boxObject.SetWorldTransformMatrix(AssemblyTransforms.Identity);
			boxObject.SetBrepPreservingMaterials(box.GetPrimitiveBrep());

			// A 3 x 3 rectangle sketched on the box's bottom face (the world's XY plane).
			var sketch = new IwSketch { SketchPlane = new IwAxis2Placement(new IwVector3d(0, 0, 0)) };
			IwVector3d[] corners = { new(-2, -1, 0), new(1, -1, 0), new(1, 2, 0), new(-2, 2, 0) };
			var vertices = new IwSketchVertex[4];
			for (int i = 0; i < 4; i++)
				vertices[i] = new IwSketchVertex(sketch, corners[i]);
			for (int i = 0; i < 4; i++)
				new IwSketchLineEdge(sketch, vertices[i], vertices[(i + 1) % 4]);
			sketch.UpdateCurves();
			// The sketch object as a saved document brings it back (its executive holding the
			// sketch), in a sketch container in the part.
			var container = new SketchContainerCmd(null);
			var sketchObject = new VPGASketchObject(container);
			sketchObject.AddChild(new SketchExecutive { Sketch = sketch });
			part.AddCommandBeforeRollback(container);

			// Cut into the box and through it; as in the cut mode with nothing picked in the
			// sketch, the selection list is empty and the whole sketch is the profile.
			var cut = new ExtrudeCutCmd(part, sketchObject)
			{
				ExtrudeDirection = new IwVector3d(0, 0, 1), CuttingOption = IwExtrudeCutOption.CutThroughAll,
				ExternalSelection = new ExternalSelectionsList()
			};

			// The cutting tool as the command builds it, cut from a copy of the target by the
			// command's post-creation boolean: the steps of GetBrepAfterOperationsInWorldSpace, in
			// the sketch's frame (here the world's), without its refresh of the object viewer
			// (no UI callbacks are built for a run without a window yet).
			IwBrep tool = cut.GetBrepAfterMirrorAndFIlletInLocalSpace();
			IwBrep brep = cut.PostCreationBoolean(IwPostCreationOperation.Cutting, new IwBrep(boxObject.Brep), tool);

			Assert.NotNull(brep);
			Assert.True(brep.IsManifoldSolid());
			Assert.Equal(6 + 4, brep.GetFaces().Size);
			brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
				new IwTArray<IwVector3d>());
			Assert.Equal(1000.0 - 3 * 3 * 10, dVolume, 6);
		}
	}

	/// <summary>
	/// Extrude Cut started by its button in the main window built as App builds it.
	/// </summary>
	[Collection("Main window")]
	public class ExtrudeCutWindowTests(MainWindowSession app)
	{
		[Fact]
		public void BlindCutOf8OfACircleOnABoxsTop_LeavesAPocketThatTessellates()
		{
			var (area, volume) = BlindCutOf8OfACircle(20, pressF: false);

			// The box's faces with the pocket's wall (2 pi r 8) added; the box less the pocket (pi r^2 8).
			Assert.Equal(2 * (40 * 30 + 40 * 20 + 30 * 20) + 2 * Math.PI * 5 * 8, area, 0.5);
			Assert.Equal(40 * 30 * 20 - Math.PI * 5 * 5 * 8, volume, 0.5);
		}

		/// <summary>
		/// A circle sketched on the box's bottom cuts away from the box until F, the key the panel
		/// gives Flip Side, turns the cut up into it.
		/// </summary>
		[Fact]
		public void BlindCutFromABoxsBottomWithFPressed_LeavesAPocket()
		{
			var (_, volume) = BlindCutOf8OfACircle(0, pressF: true);

			// The box less a pocket of radius 5 and depth 8 (pi r^2 8).
			Assert.Equal(40 * 30 * 20 - Math.PI * 5 * 5 * 8, volume, 0.5);
		}

		/// <summary>
		/// A 40 x 30 x 20 box standing on the construction plane and a circle of radius 5 in a sketch
		/// at the height given, both selected, Extrude Cut from its button, Blind with depth 8 in the
		/// panel, F pressed if asked, accepted: the area and volume of the result's tessellation.
		/// </summary>
		private (double Area, double Volume) BlindCutOf8OfACircle(double sketchZ, bool pressF)
		{
			return app.RunInNewDocument(() =>
			{
				// The box made by its command.
				var box = new CreateBrepBoxCmd(Global.OpenContext.ActivePart)
				{
					XLength = new Distance(40), YWidth = new Distance(30), ZHeight = new Distance(20),
					DynamicPlacementMode = false, PostCreationOperation = IwPostCreationOperation.NoOperations
				};
				box.PublicExecuteInternal();
				// The circle by its command (centre, a point on it).
				var sketch = new IwSketch { SketchPlane = new IwAxis2Placement(new IwVector3d(0, 0, sketchZ)) };
				var points = new IwTArray<IwSketchVertexCreationInfo>();
				points.Add(new IwSketchVertexCreationInfo(new IwVector3d(0, 0, 0), Guid.Empty));
				points.Add(new IwSketchVertexCreationInfo(new IwVector3d(5, 0, 0), Guid.Empty));
				new CreateSketchCircleCmd(new SketchExecutive { Sketch = sketch }, points).PublicExecuteInternal();
				sketch.UpdateCurves();
				var container = new SketchContainerCmd(null);
				var sketchObject = new VPGASketchObject(container, sketch, null);
				Global.OpenContext.ActivePart.AddCommandBeforeRollback(container);
				Global.OpenContext.ObjectExec.Select(sketchObject, SelectAction.ClearSelectionListFirst);
				Global.OpenContext.ObjectExec.Select(box.GeometryObject, SelectAction.AddToSelectionList);
				UIBrepModelingCommands.ExtrudeCutCommand.Execute(null);
				var mode = (VPGAExtrudeCutCmdMode)Global.CommandModeController.CurrentCommandMode;
				ExtrudeCutCmd command = mode.ExtrudeCutCommand;
				command.CuttingOption = IwExtrudeCutOption.BlindCut;
				command.CutDepth = new Distance(8);
				if (pressF)
					Global.CommandModeController.KeyDownCMC(null, new Avalonia.Input.KeyEventArgs { Key = Avalonia.Input.Key.F });
				mode.AcceptAndPopCommandMode();
				command.GetSingleChild<VPGABrepObject>().Brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25,
					out double dArea, out double dVolume, out IwVector3d _, new IwTArray<IwVector3d>());
				return (dArea, dVolume);
			});
		}
	}
}
