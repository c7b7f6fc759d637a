using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.Cyborg3D;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Xunit;

namespace Teltazo.Tests.Documents
{
	/// <summary>
	/// The program's own document file (.PwrSrf): DocumentFileService writes the open document
	/// through the kernel's explicit-schema persistence and opens it again into a fresh context,
	/// and the diagnostic session recorder snapshots the open document when it starts.
	/// </summary>
	public class DocumentFileTests
	{
		/// <summary>
		/// A new open document as the program makes one (a named context under the open-context
		/// container, with its viewports, graphic object container and default materials), with
		/// the program's UI callback and repaints off as in the headless workers.
		/// </summary>
		private static PlatformContext OpenDocument()
		{
			Teltazo.Tests.App.HeadlessApp.ForgetWindows();
			GlobalCore.UICallback = new WPFUICallbackClass();
			GlobalCore.RepaintAllViewsDisabled = true;
			Global.OpenContextContainer = new PlatformContextContainer("Open Context");
			Global.OpenContext = new PlatformContext("Open Context", Global.OpenContextContainer);
			return Global.OpenContext;
		}

		internal static double Volume(IwBrep brep)
		{
			brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
				new IwTArray<IwVector3d>());
			return dVolume;
		}

		private static string TempPath(string extension) => Path.Combine(Path.GetTempPath(), "p27-" + Path.GetRandomFileName() + extension);

		[Fact]
		public void BoxDocumentSavedAndOpenedAgainHoldsTheBox()
		{
			PlatformContext context = OpenDocument();
			// A 10 x 20 x 30 box made by its command in the document's part, placed in the
			// command's result object as the command tests do.
			var box = new CreateBrepBoxCmd(context.GetPartForGeometryCreation())
			{
				XLength = new Distance(10), YWidth = new Distance(20), ZHeight = new Distance(30)
			};
			var boxObject = new VPGARealBrepObject(box);
			boxObject.SetWorldTransformMatrix(AssemblyTransforms.Identity);
			boxObject.SetBrepPreservingMaterials(box.GetPrimitiveBrep());
			string path = TempPath(".PwrSrf");
			try
			{
				var service = new DocumentFileService();
				service.Save(path, context, new DocumentSaveOptions { ProductName = "Tests" });

				using PlatformContext loaded = service.Load(path).Context;

				Assert.NotSame(context, loaded);
				VPGARealBrepObject opened = Assert.Single(loaded.GetChildrenRecursive<VPGARealBrepObject>());
				Assert.Equal(6, opened.Brep.GetFaces().Size);
				Assert.Equal(6000.0, Volume(opened.Brep), 6);
			}
			finally { File.Delete(path); }
		}

		/// <summary>
		/// A SubD cube brought in by the program's import of an OBJ file (not as a reference
		/// mesh) is saved with its converted brep and face tags and opens with its six control
		/// faces.
		/// </summary>
		[Fact]
		public void SubDDocumentSavedAndOpenedAgainHoldsItsControlMesh()
		{
			PlatformContext context = OpenDocument();
			string obj = TempPath(".obj"), path = Path.ChangeExtension(obj, ".PwrSrf");
			File.WriteAllText(obj, string.Join("\n", "o cube",
				"v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1",
				"f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8", ""));
			try
			{
				var command = new ImportObjectsCmd(null, obj, false, false, false, false, false);
				using (var worker = new BackgroundWorker { WorkerReportsProgress = true })
					UISubdApplicationCommands.ReadImportForAutomation(new FileTransInfo(command.FileNames, false) { m_importCmd = command }, worker);
				var service = new DocumentFileService();
				service.Save(path, context, new DocumentSaveOptions { ProductName = "Tests" });

				using PlatformContext loaded = service.Load(path).Context;

				VPGASubDObject opened = Assert.Single(loaded.GetChildrenRecursive<VPGASubDObject>());
				Assert.Equal(6, Assert.IsType<SubDExecutive>(opened.AbsExecutive).ControlMesh.GetPolyFaces().Size);
			}
			finally { File.Delete(obj); File.Delete(path); }
		}

		/// <summary>
		/// The imported SubD cube with one corner moved by the vertex move command, sent as the
		/// vertex editor sends it, and then twisted about the cube's axis by the twist command, its
		/// deformer set as the twist mode sets it, opens with both on its history: the twist with
		/// its deformer, the corner where the two put it, and the move still undoable.
		/// </summary>
		[Fact]
		public void SubDDocumentWithVertexEditsOpensWithThemInItsHistory()
		{
			PlatformContext context = OpenDocument();
			string obj = TempPath(".obj"), path = Path.ChangeExtension(obj, ".PwrSrf");
			File.WriteAllText(obj, string.Join("\n", "o cube",
				"v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1",
				"f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8", ""));
			try
			{
				var command = new ImportObjectsCmd(null, obj, false, false, false, false, false);
				using (var worker = new BackgroundWorker { WorkerReportsProgress = true })
					UISubdApplicationCommands.ReadImportForAutomation(new FileTransInfo(command.FileNames, false) { m_importCmd = command }, worker);
				GlobalLibrary.GlobalCallback = new GlobalCallbackClassImplementation();
				SubDExecutive exec = Assert.Single(context.GetChildrenRecursive<VPGASubDObject>()).SubDExec;
				IwPolyVertex corner = exec.ControlMesh.GetPolyVertices().First(v => v.Point.DistanceBetween(new IwVector3d(1, 1, 1)) < 1e-9);
				new TopoMoveVerticesCmd(exec, new Dictionary<int, IwVector3d> { [corner.UniqueId] = new IwVector3d(0, 0, 0.5) }).Send();
				// The corner is selected as a vertex, with the selection's UI updates off as the
				// program turns them off when no window is there to take them.
				context.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled = true;
				var selection = new PolyVertexSelection(exec);
				selection.Add(corner.UniqueId);
				exec.CurrentSelection = selection;
				var twist = new TwistSelectedCmd(exec) { TwistAngle = new Angle(AngleUnits.Degrees, 90) };
				twist.m_twistDeform.m_vOrigin = new IwVector3d(0.5, 0.5, 0);
				twist.m_twistDeform.m_vTwistZAxis = new IwVector3d(0, 0, 1);
				twist.m_twistDeform.m_vTwistZLimits = new IwExtent1d(0, 1.5);
				twist.m_twistDeform.m_vTwistBoundary = new IwExtent1d(0, 1);
				twist.Send();
				var service = new DocumentFileService();
				service.Save(path, context, new DocumentSaveOptions { ProductName = "Tests" });

				using PlatformContext loaded = service.Load(path).Context;

				SubDExecutive opened = Assert.Single(loaded.GetChildrenRecursive<VPGASubDObject>()).SubDExec;
				IwTwistDeformer twisted = Assert.IsType<TwistSelectedCmd>(opened.CommandStack.Commands.Last()).m_twistDeform;
				Assert.Equal(90.0, twisted.m_dTwistAngleDeg);
				IwVector3d twistedCorner = twisted.DeformPoint(new IwVector3d(1, 1, 1.5));
				Assert.True(twistedCorner.DistanceBetween(new IwVector3d(1, 1, 1.5)) > 0.5);
				Assert.Contains(opened.ControlMesh.GetPolyVertices(), v => v.Point.DistanceBetween(twistedCorner) < 1e-9);
				opened.Undo();
				Assert.IsType<TopoMoveVerticesCmd>(opened.CommandStack.CurrentCommand);
				Assert.Contains(opened.ControlMesh.GetPolyVertices(), v => v.Point.DistanceBetween(new IwVector3d(1, 1, 1.5)) < 1e-9);
				opened.Undo();
				Assert.Contains(opened.ControlMesh.GetPolyVertices(), v => v.Point.DistanceBetween(new IwVector3d(1, 1, 1)) < 1e-9);
			}
			finally { File.Delete(obj); File.Delete(path); }
		}

		/// <summary>
		/// A cube brought in by the program's import of an OBJ file as a reference mesh is saved
		/// with its mesh and a stroke on it, and opens with its corners, triangles and stroke.
		/// </summary>
		[Fact]
		public void MeshDocumentSavedAndOpenedAgainHoldsItsMesh()
		{
			PlatformContext context = OpenDocument();
			string obj = TempPath(".obj"), path = Path.ChangeExtension(obj, ".PwrSrf");
			File.WriteAllText(obj, string.Join("\n", "o cube",
				"v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1",
				"f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8", ""));
			try
			{
				var command = new ImportObjectsCmd(null, obj, true, false, false, false, false);
				using (var worker = new BackgroundWorker { WorkerReportsProgress = true })
					UISubdApplicationCommands.ReadImportForAutomation(new FileTransInfo(command.FileNames, false) { m_importCmd = command }, worker);
				// A stroke painted across the top, a B-spline as the paint mode adds it: on the
				// object's strokes and in its paint command on the mesh's history.
				var points = new IwTArray<IwVector3d>();
				points.Add(new IwVector3d(0, 0.5, 1)); points.Add(new IwVector3d(0.5, 0.6, 1)); points.Add(new IwVector3d(1, 0.5, 1));
				IwBSplineCurve.CreateControlPointCurve(3, 2, points, null, false, out IwBSplineCurve stroke);
				var meshObject = Assert.IsType<VPGAMeshObject>(Assert.Single(command.GetOutputs()));
				meshObject.Strokes = new IwTArray<IwCurve> { stroke };
				var paint = new PaintOnMeshCmd(meshObject.MeshExec);
				paint.NewCurves.Add(stroke);
				meshObject.MeshExec.CommandStack.Commands.AddLast(paint);
				var service = new DocumentFileService();
				service.Save(path, context, new DocumentSaveOptions { ProductName = "Tests" });

				using PlatformContext loaded = service.Load(path).Context;

				VPGAMeshObject opened = Assert.Single(loaded.GetChildrenRecursive<VPGAMeshObject>());
				Assert.Equal(8, opened.Mesh.VertexPoints.Size);
				Assert.Equal(12, opened.Mesh.FaceVertexCounts.Size);
				Assert.Single(Assert.IsType<PaintOnMeshCmd>(opened.MeshExec.CommandStack.Commands.Last()).NewCurves);
				IwCurve openedStroke = Assert.Single(opened.Strokes);
				openedStroke.EvaluatePoint(openedStroke.NaturalInterval.Max, out IwVector3d end);
				Assert.True(end.DistanceBetween(new IwVector3d(1, 0.5, 1)) < 1e-9);
			}
			finally { File.Delete(obj); File.Delete(path); }
		}

		/// <summary>
		/// A sketch made as the sketch command makes one (its frozen origin on a construction plane
		/// of the document, under a sketch container in the part), with two lines held horizontal,
		/// perpendicular and 10 long, opens with its vertices, edges, constraints and solved shape.
		/// </summary>
		[Fact]
		public void SketchDocumentSavedAndOpenedAgainHoldsItsSolvedSketch()
		{
			PlatformContext context = OpenDocument();
			GlobalLibrary.GlobalCallback = new GlobalCallbackClassImplementation();
			VPGAConstructionPlane plane = context.GetChildrenRecursive<VPGAConstructionPlane>().First();
			var sketch = new IwSketch { SketchPlane = plane.NodePlacement };
			IwSketchVertex origin = sketch.AddOrSnapPoint(new IwVector3d(0, 0, 0));
			origin.IsFrozen = true;
			origin.VertexType = IwSketchVertexType.ConstructionPoint;
			new IwSketchConstraint(sketch, origin, origin.Point);
			var corner = new IwSketchVertex(sketch, new IwVector3d(9, 1.2, 0));
			var a = new IwSketchLineEdge(sketch, origin, corner);
			var b = new IwSketchLineEdge(sketch, corner, new IwSketchVertex(sketch, new IwVector3d(11, 6, 0)));
			new IwSketchConstraint(IwConstraintType.HorizontalConstraint, sketch, a);
			new IwSketchConstraint(IwConstraintType.Perpendicular, sketch, a, b);
			new IwSketchDimension(IwConstraintType.EdgeLengthDimension, sketch, a, 10.0, new IwVector3d(5, -2, 0));
			Assert.Equal(SolverResultFlag.Ok, GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(sketch));
			IwVector3d[] solved = sketch.GetVertices().Select(v => v.Point).ToArray();
			var container = new SketchContainerCmd(null);
			new VPGASketchObject(container, sketch, plane);
			context.GetPartForGeometryCreation().AddChild(container);
			string path = TempPath(".PwrSrf");
			try
			{
				var service = new DocumentFileService();
				service.Save(path, context, new DocumentSaveOptions { ProductName = "Tests" });

				using PlatformContext loaded = service.Load(path).Context;

				IwSketch opened = Assert.Single(loaded.GetChildrenRecursive<VPGASketchObject>()).Sketch;
				Assert.Equal(3, opened.GetVertices().Size);
				Assert.Equal(2, opened.GetEdges().Size);
				Assert.Equal(3, opened.GetConstraints().Size);
				Assert.Single(opened.GetDimensions());
				Assert.Equal(solved, opened.GetVertices().Select(v => v.Point).ToArray());
				// The opened constraints still bind the lines: a length of 12 keeps a horizontal
				// from the origin and b at right angles to it.
				IwSketchEdge openedA = opened.GetEdges().First(e => e.StartVertex.IsFrozen);
				IwSketchEdge openedB = opened.GetEdges().First(e => e != openedA);
				opened.GetDimensions()[0].Value = 12.0;
				Assert.Equal(SolverResultFlag.Ok, GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(opened));
				Assert.True(openedA.EndPoint.DistanceBetween(new IwVector3d(12, 0, 0)) < 1e-9);
				Assert.Equal(0.0, openedA.EndPoint.x - openedB.EndPoint.x, 9);
			}
			finally { File.Delete(path); }
		}

		[Fact]
		public void RecorderStartsOnAnEmptyDocumentWithItsStartSnapshot()
		{
			PlatformContext context = OpenDocument();
			string directory = TempPath("");

			using DiagnosticSessionRecorder recorder = DiagnosticSessionRecorder.Start(context, directory, DiagnosticRecordingMode.Disk);

			Assert.Same(recorder, DiagnosticSessionRecorder.Current);
			Assert.Null(recorder.Error);
		}

		[Fact]
		public void AFileThatIsNotADocumentIsRefused()
		{
			string path = TempPath(".PwrSrf");
			File.WriteAllText(path, "solid box\nendsolid box\n");
			try
			{
				var error = Assert.Throws<InvalidDataException>(() => new DocumentFileService().Load(path));
				Assert.StartsWith("Unsupported Power Surfacing document format.", error.Message);
			}
			finally { File.Delete(path); }
		}
	}
}

namespace Teltazo.Tests.Documents
{
	using Avalonia;
	using Avalonia.Headless;
	using Avalonia.Input;

	/// <summary>
	/// The document file from the main window built as App builds it: objects made by the Creation
	/// tab's commands, File ▸ Save As once its file is chosen, Close, and Open of that file.
	/// </summary>
	[Collection("Main window")]
	public sealed class DocumentFileWindowTests(Teltazo.Tests.App.MainWindowSession app)
	{
		/// <summary>
		/// The command of a Creation tab button, its object placed by a press, drag and release on
		/// the viewport, its sizes as its panel writes them, and accepted with a right click.
		/// </summary>
		internal static void Place<T>(System.Windows.Input.ICommand command, System.Action<T> sizes) where T : class
		{
			Avalonia.Controls.Window window = (Avalonia.Controls.Window)GlobalCore.UICallback.GetMainWindow();
			NativeGraphicsHost viewport = ((GraphicsDockingWindow)GlobalCore.UICallback.GetGraphicsWindow()).ViewportHost;
			Point At(double x, double y) => viewport.TranslatePoint(new Point(x, y), window).Value;
			command.Execute(null);
			T created = Global.CommandModeController.CurrentCommandMode.CurrentCommand as T;
			window.MouseMove(At(400, 300));
			window.MouseDown(At(400, 300), MouseButton.Left);
			window.MouseMove(At(450, 340), RawInputModifiers.LeftMouseButton);
			window.MouseUp(At(450, 340), MouseButton.Left);
			sizes(created);
			window.MouseDown(At(450, 340), MouseButton.Right);
			window.MouseUp(At(450, 340), MouseButton.Right);
		}

		[Fact]
		public void BoxSphereAndCylinderSavedAndOpenedAgainKeepTheirVolumes()
		{
			string path = Path.Combine(Path.GetTempPath(), "p27-" + Path.GetRandomFileName() + ".PwrSrf");
			try
			{
				var boxes = new List<string>();
				double[] volumes = app.RunInNewDocument(() =>
				{
					using var answering = Teltazo.Tests.App.MainWindowSession.AnswerMessageBoxes(boxes);
					Place<CreateBrepBoxCmd>(UIBrepModelingCommands.CreateBoxCommand, box =>
					{
						box.XLength = new Distance(10); box.YWidth = new Distance(20); box.ZHeight = new Distance(30);
					});
					Place<CreateBrepSphereCmd>(UIBrepModelingCommands.CreateSphereCommand, sphere => sphere.SphereRadius = new Distance(5));
					Place<CreateBrepCylinderCmd>(UIBrepModelingCommands.CreateCylinderCommand, cylinder =>
					{
						cylinder.Radius = new Distance(5); cylinder.Height = new Distance(10);
					});
					UISubdApplicationCommands.SaveCyborgPart(path);
					UISubdApplicationCommands.CloseCurrentDocument();
					// Opened as a recent document's entry opens it.
					UISubdApplicationCommands.OpenFileRibbonCmd.Execute(path);
					return Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Select(o => System.Math.Round(DocumentFileTests.Volume(o.Brep))).Order().ToArray();
				});

				Assert.Empty(boxes);
				// The sphere's and the cylinder's volumes from their tessellation (523.6 and 785.4 exactly).
				Assert.Equal(new[] { 523.0, 785.0, 6000.0 }, volumes);
			}
			finally { File.Delete(path); }
		}

		/// <summary>
		/// The Sub-D box in edit with its top face deleted, its top back edge removed, or its top
		/// face hidden and then all shown again (the picks sent as clicks send them, then the
		/// ribbon's Delete, Remove, Hide and Un-hide), End Editing, Save As, Close and Open: each
		/// saves and opens with the cage it was saved with. On a Sub-D these commands leave their
		/// NURB operations (which have no database codec) empty beside their poly operations.
		/// </summary>
		[Fact]
		public void SubDBoxesWithADeleteARemoveOrAHideInTheirHistorySaveAndOpenAgain()
		{
			var edits = new (string, System.Action<VPGASubDObject>)[]
			{
				("Delete", sub => { Teltazo.Tests.App.SubDEditingTests.PickFaces(sub, face => face.GetPoint().z > 4); UISubDModelingCommands.GeomDeleteCommand.Execute(null); }),
				("Remove", sub => { Teltazo.Tests.App.SubDEditingTests.PickEdges(sub, edge => edge.StartPoint.z > 4 && edge.EndPoint.z > 4 && edge.StartPoint.y > 4 && edge.EndPoint.y > 4); UISubDModelingCommands.GeomRemoveCommand.Execute(null); }),
				("Hide", sub => { Teltazo.Tests.App.SubDEditingTests.PickFaces(sub, face => face.GetPoint().z > 4); UISubDModelingCommands.GeomObjHideFacesCommand.Execute(null); }),
				("Un-hide", sub => { Teltazo.Tests.App.SubDEditingTests.PickFaces(sub, face => face.GetPoint().z > 4); UISubDModelingCommands.GeomObjHideFacesCommand.Execute(null); UISubDModelingCommands.GeomObjUnHideAllFacesCommand.Execute(null); }),
			};
			static (int, int, int, int) Cage(IwPolyBrep mesh) => (mesh.GetPolyFaces().Size, mesh.GetPolyEdges().Size, mesh.GetPolyVertices().Size, mesh.GetPolyFaces().Count(face => !face.IsVisible));
			var results = edits.Select(step =>
			{
				var (saved, opened, _) = SavedAndOpenedAgain(() =>
				{
					VPGASubDObject sub = Teltazo.Tests.App.SubDEditingTests.EditBox();
					step.Item2(sub);
					GlobalCore.UICallback.EndEditing(false);
					return Cage(sub.SubDExec.ControlMesh);
				}, () => Global.OpenContext.GetChildrenRecursive<VPGASubDObject>().Select(o => Cage(o.SubDExec.ControlMesh)).SingleOrDefault());
				return (step.Item1, saved, opened);
			}).ToArray();

			// Faces, edges (the kernel's poly edges: each side of an edge, an open edge's outer side
			// a wire), vertices and hidden faces. The box less its top: 5 quads, 20 + 4 sides, 8 corners. Less
			// its top back edge: the top and back faces one quad, the two corners on that edge
			// gone and the side faces triangles, 4 + 4 + 4 + 3 + 3 sides.
			Assert.Equal(new[]
			{
				("Delete", (5, 24, 8, 0), (5, 24, 8, 0)), ("Remove", (5, 18, 6, 0), (5, 18, 6, 0)),
				("Hide", (6, 24, 8, 1), (6, 24, 8, 1)), ("Un-hide", (6, 24, 8, 0), (6, 24, 8, 0))
			}, results);
		}

		/// <summary>
		/// A front image plane made as the Creation tab's Image Planes dialog makes it once its
		/// image is chosen, at the dialog's sizes (100 each), opens again with its corners and its
		/// image: a 4 x 2 image fits it 100 wide and 50 high, centred on the origin in y = 0, and
		/// the texture holds the image file's bytes.
		/// </summary>
		[Fact]
		public void AFrontImagePlaneSavedAndOpenedAgainKeepsItsCornersAndImage()
		{
			string png = Path.Combine(Path.GetTempPath(), "p27-" + Path.GetRandomFileName() + ".png");
			using (var bitmap = new SkiaSharp.SKBitmap(4, 2))
			using (FileStream file = File.Create(png))
			{
				bitmap.Erase(SkiaSharp.SKColors.Red);
				bitmap.Encode(file, SkiaSharp.SKEncodedImageFormat.Png, 100);
			}
			try
			{
				static ((double, double, double)[], (int, int, bool))[] Planes(string png) => Global.OpenContext.GetChildrenRecursive<VPGAImagePlaneObject>().Select(opened =>
				{
					IwTextureMap texture = opened.MaterialInstances.GetChildren<IwMaterialInstance>()[0].BaseMaterial.MaterialDef.DiffuseTexture;
					return (opened.Brep.GetVertices().Select(v => v.Point).Select(p => (p.x, p.y, p.z)).Order().ToArray(),
						(texture.width, texture.height, texture.MemStreamOfFile.ToArray().SequenceEqual(File.ReadAllBytes(png))));
				}).ToArray();
				var (_, planes, boxes) = SavedAndOpenedAgain(() =>
				{
					UIPrimitiveCommands.MakeSingleImagePlane(png, IwVector3d.Zero, new IwVector3d(100, 100, 100), ImagePlaneType.FrontPlane);
					return Planes(png);
				}, () => Planes(png));

				Assert.Empty(boxes);
				var (corners, image) = Assert.Single(planes);
				Assert.Equal(new[] { (-50.0, 0.0, -25.0), (-50.0, 0.0, 25.0), (50.0, 0.0, -25.0), (50.0, 0.0, 25.0) }, corners);
				Assert.Equal((4, 2, true), image);
			}
			finally { File.Delete(png); }
		}

		/// <summary>
		/// Save As, Close and Open of the open document from the window, its message boxes
		/// answered: what the job reads before and after, and the boxes shown.
		/// </summary>
		private (T Before, T After, List<string> Boxes) SavedAndOpenedAgain<T>(System.Func<T> make, System.Func<T> read)
		{
			string path = Path.Combine(Path.GetTempPath(), "p27-" + Path.GetRandomFileName() + ".PwrSrf");
			try
			{
				var boxes = new List<string>();
				var (before, after) = app.RunInNewDocument(() =>
				{
					using var answering = Teltazo.Tests.App.MainWindowSession.AnswerMessageBoxes(boxes);
					T made = make();
					UISubdApplicationCommands.SaveCyborgPart(path);
					UISubdApplicationCommands.CloseCurrentDocument();
					UISubdApplicationCommands.OpenFileRibbonCmd.Execute(path);
					return (made, read());
				});
				return (before, after, boxes);
			}
			finally { File.Delete(path); }
		}

		/// <summary>
		/// A PolyLine triangle drawn by four clicks (the last on the first) and a rectangle whose
		/// four lines were offset by 2, each in a sketch of its own: the commands in their
		/// histories keep the points they were drawn from (IwSketchVertexCreationInfo lists), which
		/// are written with the element's own WriteToDB.
		/// </summary>
		[Fact]
		public void PolyLineTriangleAndRectangleOffsetBy2SavedAndOpenedAgainKeepTheirFaces()
		{
			static double[][] Areas() => Global.OpenContext.GetChildrenRecursive<VPGASketchObject>()
				.Select(sketch => sketch.Sketch.GetFaces().Select(face => face.FaceArea).Order().ToArray()).OrderBy(areas => areas.Length).ToArray();
			double[] sides = null;
			IwVector3d[] corners = null;
			var (before, after, boxes) = SavedAndOpenedAgain(() =>
			{
				VPGASketchObject triangle = Teltazo.Tests.Sketch.SketchToolTests.NewSketch();
				UISketchingCommands.SketchPolyLineCommand.Execute(null);
				var polyLine = triangle.CommandModeManager.CurrentCommandMode;
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				foreach (var (px, py) in new[] { (x, y), (x + 60, y), (x + 30, y - 50), (x, y) })
				{
					polyLine.MouseMove(null, new IwMouseData(px, py));
					polyLine.MouseDown(null, new IwMouseData(px, py) { LeftButton = true });
					polyLine.MouseUp(null, new IwMouseData(px, py) { LeftButton = true });
				}
				triangle.CommandModeManager.PopCommandMode(false);
				corners = triangle.Sketch.GetEdges().Select(edge => edge.StartPoint).ToArray();
				GlobalCore.UICallback.EndEditing(false);
				VPGASketchObject rectangle = Teltazo.Tests.Sketch.SketchToolTests.RectangleSketch();
				IwSketchEdge[] lines = rectangle.Sketch.GetEdges().ToArray();
				sides = lines.Select(line => line.StartPoint.DistanceBetween(line.EndPoint)).ToArray();
				foreach (IwSketchEdge line in lines)
					rectangle.SketchExec.SelectSubObject(line, SelectAction.AddToSelectionList);
				UISketchingCommands.SketchOffsetCurveCommand.Execute(null);
				((VPGACreateOffsetCurveCmdMode)rectangle.CommandModeManager.CurrentCommandMode).CurrentCommand.OffsetDistance = new Distance(2);
				rectangle.CommandModeManager.PopCommandMode(false);
				GlobalCore.UICallback.EndEditing(false);
				return Areas();
			}, Areas);

			Assert.Empty(boxes);
			// The triangle's face, half the cross product of two of its sides; the ring between
			// the rectangle and its outer offset (rounded corners), 2 x perimeter + 4 pi, and the
			// island inside its inner offset, (w - 4)(h - 4).
			Assert.Equal(3, corners.Length);
			double triangle = ((corners[1] - corners[0]) * (corners[2] - corners[0])).Length() / 2;
			double ring = 2 * sides.Sum() + 4 * System.Math.PI, island = (sides.Max() - 4) * (sides.Min() - 4);
			Assert.Equal(2, after.Length);
			Assert.Equal(triangle, Assert.Single(after[0]), 3);
			Assert.Equal(new[] { island, ring }.Order(), after[1], (a, b) => System.Math.Abs(a - b) < 1.0);
			Assert.Equal(before, after);
		}

		/// <summary>
		/// The Rev Eng tab's Paint Faces on the Sub-D that New Sub-D Using Reference makes over a
		/// flat disc mesh, two strokes across it: the painting commands keep their face build
		/// descriptors, which are written as schema values.
		/// </summary>
		[Fact]
		public void SubDPaintedWithTwoStrokesSavedAndOpenedAgainKeepsItsFaces()
		{
			static (int, int, int) Counts() => Global.OpenContext.GetChildrenRecursive<VPGASubDObject>().Select(sub =>
				(sub.SubDExec.ControlMesh.GetPolyFaces().Size, sub.SubDExec.ControlMesh.GetPolyEdges().Size, sub.SubDExec.ControlMesh.GetPolyVertices().Size)).SingleOrDefault();
			var (before, after, boxes) = SavedAndOpenedAgain(() =>
			{
				// A disc of radius 20 on the XY plane, 24 triangles round its centre.
				var obj = new System.Text.StringBuilder();
				for (int i = 0; i < 24; i++)
					obj.AppendLine(System.FormattableString.Invariant($"v {20 * System.Math.Cos(i * System.Math.PI / 12)} {20 * System.Math.Sin(i * System.Math.PI / 12)} 0"));
				obj.AppendLine("v 0 0 0");
				for (int i = 1; i <= 24; i++)
					obj.AppendLine($"f {i} {i % 24 + 1} 25");
				Global.OpenContext.ObjectExec.Select(Teltazo.Tests.App.MeshEditingTests.ImportObj(obj.ToString()), SelectAction.ClearSelectionListFirst);
				UIREPrimitiveCommands.NewSubDUsingReferenceCommand.Execute(null);
				var sub = (VPGASubDObject)Global.CurrentEditingObject;
				UIRevEngCommands.PaintFacesCommand.Execute(null);
				var paint = sub.CommandModeManager.CurrentCommandMode;
				// Two strokes, each a press, a drag of 300 pixels and a release.
				int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
				foreach (int row in new[] { y, y + 80 })
				{
					paint.MouseMove(null, new IwMouseData(x - 150, row));
					paint.MouseDown(null, new IwMouseData(x - 150, row) { LeftButton = true });
					for (int step = 1; step <= 6; step++)
						paint.MouseMove(null, new IwMouseData(x - 150 + 50 * step, row) { LeftButton = true });
					paint.MouseUp(null, new IwMouseData(x + 150, row) { LeftButton = true });
				}
				(int, int, int) painted = Counts();
				GlobalCore.UICallback.EndEditing(false);
				return painted;
			}, Counts);

			// Ending the edit converts the Sub-D, whose licence look-up refuses and says so.
			Assert.All(boxes, box => Assert.StartsWith("No valid Cyborg3D license.", box));
			Assert.Equal(2, before.Item1);
			Assert.Equal(before, after);
		}

		/// <summary>
		/// A capped cylinder mesh (r 12, h 25, 20 sides: 80 triangles) grouped by the Rev Eng tab's
		/// Automatic Grouping, and a flat grid of 5 x 5 quads given one group by the Planar button: the
		/// groups are held by the mesh's face group container, which is written with the mesh.
		/// After Open they are on the same faces, the viewport draws, a group's object can be
		/// selected, and Automatic Grouping run again replaces the cylinder's groups.
		/// </summary>
		[Fact]
		public void MeshFaceGroupsSavedAndOpenedAgainKeepTheirFaces()
		{
			static VPGAMeshObject[] Meshes() => Global.OpenContext.GetChildrenRecursive<VPGAMeshObject>().OrderBy(mesh => mesh.Mesh.NumberOfFaces).ToArray();
			static int[][] Groups() => Meshes().Select(mesh => mesh.Mesh.FaceGroupContainer.GetFaceGroups().Select(group => group.FacesInGroup.Count).Order().ToArray()).ToArray();
			static void AutomaticGrouping(VPGAMeshObject mesh)
			{
				Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
				UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
				UIMeshCommands.AutoFaceGroupingRibbonCmd.Execute(null);
				var mode = (AutoFaceGroupingCmdMode)mesh.CommandModeManager.CurrentCommandMode;
				mode.CurrentCommand.PreviewCommand = true;
				mode.Accept();
				GlobalCore.UICallback.EndEditing(false);
			}
			var obj = new System.Text.StringBuilder();
			for (int k = 0; k <= 1; k++)
				for (int i = 0; i < 20; i++)
					obj.AppendLine(System.FormattableString.Invariant($"v {12 * System.Math.Cos(i * System.Math.PI / 10)} {12 * System.Math.Sin(i * System.Math.PI / 10)} {25 * k}"));
			obj.AppendLine("v 0 0 0").AppendLine("v 0 0 25");
			for (int i = 1; i <= 20; i++)
				obj.AppendLine($"f {i} {i % 20 + 1} {i % 20 + 21}").AppendLine($"f {i} {i % 20 + 21} {i + 20}").AppendLine($"f {i % 20 + 1} {i} 41").AppendLine($"f {i + 20} {i % 20 + 21} 42");
			string grid = string.Concat(Enumerable.Range(0, 36).Select(i => $"v {i % 6 * 4} {i / 6 * 4} 0\n"))
				+ string.Concat(Enumerable.Range(0, 25).Select(i => i / 5 * 6 + i % 5 + 1).Select(v => $"f {v} {v + 1} {v + 7} {v + 6}\n"));
			System.Guid[] old = null;
			int[] again = null;
			bool selected = false;
			var (before, after, _) = SavedAndOpenedAgain(() =>
			{
				VPGAMeshObject cylinder = Teltazo.Tests.App.MeshEditingTests.ImportObj(obj.ToString());
				Global.OpenContext.ObjectExec.Select(cylinder, SelectAction.ClearSelectionListFirst);
				UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
				UIMeshCommands.ReverseEngineerMeshRibbonCmd.Execute(null);
				GlobalCore.UICallback.EndEditing(false);
				AutomaticGrouping(cylinder);
				Teltazo.Tests.App.MeshEditingTests.FitAllFaces<ImplicitPlane>(grid, UIMeshCommands.CreatePlanarFaceGroupRibbonCmd);
				return Groups();
			}, () =>
			{
				int[][] opened = Groups();
				ImplicitPlane plane = Assert.IsType<ImplicitPlane>(Meshes()[0].Mesh.FaceGroupContainer.GetFaceGroups()[0].ImplicitSurface);
				Assert.Equal(1, System.Math.Abs(plane.Axis.z), 6);
				Global.ActiveViewport.Render();
				VPGAMeshObject cylinder = Meshes()[1];
				var groupObjects = ((MeshContainerCmd)cylinder.ContainerCmd).GetAllMeshFaceGroupObjects();
				Global.OpenContext.ObjectExec.Select(groupObjects[0], SelectAction.ClearSelectionListFirst);
				selected = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects().ToArray().SequenceEqual(new AbsGeometricObject[] { groupObjects[0] });
				old = groupObjects.ToArray().Select(group => group.GuidOfFaceGroup).ToArray();
				AutomaticGrouping(cylinder);
				var regrouped = ((MeshContainerCmd)cylinder.ContainerCmd).GetAllMeshFaceGroupObjects().ToArray();
				Assert.Empty(regrouped.Select(group => group.GuidOfFaceGroup).Intersect(old));
				again = regrouped.Select(group => group.GetMeshFaceGroup().FacesInGroup.Count).Order().ToArray();
				return opened;
			});

			// The grid's 25 quads (two triangles each as imported) in its one planar group; the
			// cylinder's groups, each cap's 20 triangles among them, as before the save and again
			// after grouping anew.
			Assert.Equal(new[] { 2 * 25 }, before[0]);
			Assert.Equal(3, before[1].Length);
			Assert.Equal(2, before[1].Count(count => count == 20));
			Assert.Equal(before, after);
			Assert.True(selected);
			Assert.Equal(before[1], again);
		}

		/// <summary>
		/// A grid's Planar group, a tube's Cylindrical group and a sphere's Spherical group (the Mesh
		/// Rev Eng tab's buttons on the meshes locked for reverse engineering, accepted), then Save As,
		/// Close and Open three times: each group's B-rep opens every time with its marker, a wire
		/// edge along the plane's normal and the tube's axis, and a lone shell vertex at the sphere's
		/// centre, each read shell holding its list as the written one did.
		/// </summary>
		[Fact]
		public void FittedFaceGroupsSavedAndOpenedThreeTimesKeepTheirBreps()
		{
			static (double, double, double)[][] Markers() => Global.OpenContext.GetChildrenRecursive<VPGAMeshFaceGroupObject>()
				.OrderBy(group => group.GetMeshFaceGroup().FacesInGroup.Count).Select(group => group.Brep.GetShells().ToArray()
					.SelectMany(shell => shell.GetWireEdge() is IwEdge edge ? new[] { edge.StartVertex.Point, edge.EndVertex.Point }
						: shell.GetVertex() is IwVertex vertex ? new[] { vertex.Point } : new IwVector3d[0])
					.Select(p => (System.Math.Round(p.x, 3), System.Math.Round(p.y, 3), System.Math.Round(p.z, 3))).ToArray()).ToArray();
			string path = Path.Combine(Path.GetTempPath(), "p27-" + Path.GetRandomFileName() + ".PwrSrf");
			try
			{
				var boxes = new List<string>();
				var markers = app.RunInNewDocument(() =>
				{
					using var answering = Teltazo.Tests.App.MainWindowSession.AnswerMessageBoxes(boxes);
					string grid = string.Concat(Enumerable.Range(0, 36).Select(i => $"v {i % 6 * 4} {i / 6 * 4} 0\n"))
						+ string.Concat(Enumerable.Range(0, 25).Select(i => i / 5 * 6 + i % 5 + 1).Select(v => $"f {v} {v + 1} {v + 7} {v + 6}\n"));
					Teltazo.Tests.App.MeshEditingTests.FitAllFaces<ImplicitPlane>(grid, UIMeshCommands.CreatePlanarFaceGroupRibbonCmd);
					Teltazo.Tests.App.MeshEditingTests.FitAllFaces<ImplicitCylinder>(Teltazo.Tests.App.MeshEditingTests.Tube(), UIMeshCommands.CreateCylindricalFaceGroupRibbonCmd);
					Teltazo.Tests.App.MeshEditingTests.FitAllFaces<ImplicitSphere>(Teltazo.Tests.App.MeshEditingTests.Sphere(), UIMeshCommands.CreateSphericalFaceGroupRibbonCmd);
					var rounds = new List<(double, double, double)[][]> { Markers() };
					for (int round = 0; round < 3; round++)
					{
						UISubdApplicationCommands.SaveCyborgPart(path);
						UISubdApplicationCommands.CloseCurrentDocument();
						UISubdApplicationCommands.OpenFileRibbonCmd.Execute(path);
						rounds.Add(Markers());
					}
					return rounds;
				});

				Assert.All(boxes, box => Assert.StartsWith("No valid Cyborg3D license.", box));
				// As fitted and after each Open: the normal of the 20 x 20 grid from its centre, a tenth
				// of the way to its corner (10 √2 / 10) long; the tube's axis, 8 rings of 2.5 high; the
				// sphere's centre.
				var fitted = new[] { new[] { (10.0, 10.0, System.Math.Round(System.Math.Sqrt(2), 3)), (10.0, 10.0, 0.0) }, new[] { (0.0, 0.0, 20.0), (0.0, 0.0, 0.0) }, new[] { (0.0, 0.0, 0.0) } };
				Assert.Equal(new[] { fitted, fitted, fitted, fitted }, markers);
			}
			finally { File.Delete(path); }
		}

		/// <summary>
		/// Two Sub-D boxes with their four top edges picked, one given the Sub-D Modeling tab's
		/// Crease and one its Make Edge Corner, a box after Fit Objects To and one in Move/Scale/Rotate
		/// with X 20 typed, its panel still open: the commands' Distance fields (the edge
		/// attributes' fillet offsets, the moves) are written with Distance's own DirectWrite. All
		/// open again with each top edge creased on both its sides, the corners and boxes where
		/// they were saved.
		/// </summary>
		[Fact]
		public void SubDsWithCreaseOrMakeEdgeCornerAndBoxesFittedOrBeingMovedSavedAndOpenedAgain()
		{
			static ((int, (double, double, double)[])[], (double, double, double, double, double, double)[]) Read() => (
				Global.OpenContext.GetChildrenRecursive<VPGASubDObject>().Select(sub =>
					(sub.SubDExec.ControlMesh.GetPolyEdges().Count(edge => edge.IsSubDCrease(out double strength) && strength == 100),
					sub.SubDExec.ControlMesh.GetPolyVertices().Select(v => (v.Point.x, v.Point.y, v.Point.z)).Order().ToArray())).ToArray(),
				Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Where(o => o.Parent is not SubDContainerCmd).Select(o =>
				{
					IwVector3d[] p = o.Brep.GetVertices().Select(v => o.NodePlacement.TransformPoint(v.Point)).ToArray();
					return (p.Min(q => q.x), p.Min(q => q.y), p.Min(q => q.z), p.Max(q => q.x), p.Max(q => q.y), p.Max(q => q.z));
				}).Order().ToArray());
			var (before, after, boxes) = SavedAndOpenedAgain(() =>
			{
				foreach (System.Windows.Input.ICommand command in new[] { UISubDModelingCommands.SubDMakeCreaseEdgeCommand, UISubDModelingCommands.SubDMakeEdgeCornerCommand })
				{
					VPGASubDObject sub = Teltazo.Tests.App.SubDEditingTests.EditBox();
					Teltazo.Tests.App.SubDEditingTests.PickEdges(sub, edge => edge.StartPoint.z > 4 && edge.EndPoint.z > 4);
					command.Execute(null);
					GlobalCore.UICallback.EndEditing(false);
				}
				foreach (System.Windows.Input.ICommand command in new[] { UIObjectLevelCommands.FitObjectsToRibbonCmd, UIObjectLevelCommands.TransformObjectsRibbonCmd })
				{
					Place<CreateBrepBoxCmd>(UIBrepModelingCommands.CreateBoxCommand, box =>
					{
						box.XLength = new Distance(10); box.YWidth = new Distance(20); box.ZHeight = new Distance(30);
					});
					Global.OpenContext.ObjectExec.Select(Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Last(o => o.Parent is not SubDContainerCmd), SelectAction.ClearSelectionListFirst);
					command.Execute(null);
					if (Global.CommandModeController.CurrentCommandMode is FitObjectsCmdMode fit)
						fit.AcceptAndPopCommandMode();
				}
				((TransformObjectsCmdMode)Global.CommandModeController.CurrentCommandMode).XMove = new Distance(20);
				return Read();
			}, Read);

			Assert.All(boxes, box => Assert.StartsWith("No valid Cyborg3D license.", box));
			// The four top edges, each creased on both its sides.
			Assert.Equal(new[] { 8, 8 }, before.Item1.Select(cage => cage.Item1));
			Assert.Equal(before.Item1.Select(cage => cage.Item1), after.Item1.Select(cage => cage.Item1));
			Assert.Equal(before.Item1.Select(cage => cage.Item2), after.Item1.Select(cage => cage.Item2));
			// Both boxes placed by the same drag, 10 x 20 x 30, the one being moved 20 further in x.
			var (fitted, moved) = (before.Item2[0], before.Item2[1]);
			Assert.Equal((10.0, 20.0, 30.0), (System.Math.Round(fitted.Item4 - fitted.Item1, 6), System.Math.Round(fitted.Item5 - fitted.Item2, 6), System.Math.Round(fitted.Item6 - fitted.Item3, 6)));
			Assert.Equal(fitted.Item1 + 20, moved.Item1, 6);
			Assert.Equal(before.Item2, after.Item2);
		}

		/// <summary>
		/// File ▸ Save of a box's document while KeyShot runs beside the program (the stand-in,
		/// waiting for a job), then Save And Increment: each writes the document and has KeyShot
		/// write its scene as a .bip beside it, and the document opens again with the box and the
		/// path of the last scene. The KeyShot process lives only through the two saves.
		/// </summary>
		[Fact]
		public void SavedWhileKeyShotRunsTheDocumentAndItsSceneAreWrittenAndOpenAgain()
		{
			string folder = Path.Combine(Path.GetTempPath(), "p27-" + Path.GetRandomFileName());
			static (double, string) Read() => (Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Select(o => System.Math.Round(DocumentFileTests.Volume(o.Brep))).SingleOrDefault(),
				DocumentKeyShotSceneStore.GetSceneFilePath(Global.OpenContext));
			try
			{
				var (before, after, boxes) = SavedAndOpenedAgain(() =>
				{
					Place<CreateBrepBoxCmd>(UIBrepModelingCommands.CreateBoxCommand, box =>
					{
						box.XLength = new Distance(10); box.YWidth = new Distance(20); box.ZHeight = new Distance(30);
					});
					Teltazo.Tests.Rendering.RenderHostFixture.PointAtStandIns();
					Directory.CreateDirectory(folder);
					Global.SaveFileName = Path.Combine(folder, "Part.PwrSrf");
					var beside = new System.Diagnostics.ProcessStartInfo(System.Environment.GetEnvironmentVariable("KEYSHOT_EXECUTABLE"), new[] { "-script", "none", "/dev/stdin" })
					{ RedirectStandardInput = true, UseShellExecute = false };
					using System.Diagnostics.Process keyShot = System.Diagnostics.Process.Start(beside);
					using var watchdog = new System.Threading.Timer(_ => keyShot.Kill(), null, 30000, System.Threading.Timeout.Infinite);
					try
					{
						UISubdApplicationCommands.SaveFileRibbonCmd.Execute(null);
						UISubdApplicationCommands.SaveAndIncrementFileRibbonCmd.Execute(null);
					}
					finally { keyShot.Kill(); keyShot.WaitForExit(); }
					return Read();
				}, Read);

				Assert.Empty(boxes);
				Assert.Equal(new[] { "Part.PwrSrf", "Part.bip", "Part__1.PwrSrf", "Part__1.bip" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order(System.StringComparer.Ordinal));
				Assert.Equal((6000.0, Path.Combine(folder, "Part__1.bip")), before);
				Assert.Equal(before, after);
			}
			finally { Directory.Delete(folder, true); }
		}

		/// <summary>
		/// Face Group With Angle (the quick access toolbar's button for it) on a Sub-D box of 3
		/// segments each way with its top faces picked, accepted: its selection groups (a
		/// [PersistedValueContract] value) are written by their own fields, subtract and normal.
		/// The Sub-D opens with its cage and the command's group as saved.
		/// </summary>
		[Fact]
		public void SubDWithFaceGroupWithAngleInItsHistorySavedAndOpenedAgain()
		{
			static ((int, int, int), (bool, double, double, double)[]) Read() => Global.OpenContext.GetChildrenRecursive<VPGASubDObject>().Select(sub =>
				((sub.SubDExec.ControlMesh.GetPolyFaces().Size, sub.SubDExec.ControlMesh.GetPolyEdges().Size, sub.SubDExec.ControlMesh.GetPolyVertices().Size),
				sub.SubDExec.CommandStack.Commands.OfType<FaceGroupWithAngleCmd>().SelectMany(command => command.selGroups)
					.Select(group => (group.subtract, group.normal.x, group.normal.y, group.normal.z)).ToArray())).SingleOrDefault();
			var (before, after, boxes) = SavedAndOpenedAgain(() =>
			{
				VPGASubDObject sub = Teltazo.Tests.App.SubDEditingTests.EditBox(3);
				Teltazo.Tests.App.SubDEditingTests.PickFaces(sub, face => face.GetPoint().z > 4);
				UISubDModelingCommands.FaceGroupWithAngleCommand.Execute(null);
				((AbstractSubObjectCommandMode)sub.CommandModeManager.CurrentCommandMode).Accept();
				GlobalCore.UICallback.EndEditing(false);
				return Read();
			}, Read);

			Assert.All(boxes, box => Assert.StartsWith("No valid Cyborg3D license.", box));
			// 54 quads, each side of their 108 edges, 56 corners; one group of the top's normal.
			Assert.Equal((54, 216, 56), before.Item1);
			Assert.Equal(new[] { (false, 0.0, 0.0, 1.0) }, before.Item2);
			Assert.Equal(before.Item1, after.Item1);
			Assert.Equal(before.Item2, after.Item2);
		}
	}
}
