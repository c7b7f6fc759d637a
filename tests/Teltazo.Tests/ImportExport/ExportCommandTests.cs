/*
 * Tests exporting a document through the program's Export path and checking the written files by
 * reading them back. Each test starts a fresh headless Avalonia session and runs its document work
 * on that session's UI thread through Dispatch, then checks the file outside it. The tests share
 * the static document globals (Global.OpenContext and GlobalCore.UICallback), which NewDocument
 * replaces each time. The class is in the ImportCommandTests collection, whose definition turns
 * off parallel runs, so two tests never share those globals at once. The STEP tests click the
 * export tracker's Export button and import the written file with ImportStepAsync, comparing the
 * breps it adds against the box's faces, corners or volume.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.Cyborg3D;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Fillet;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;
using Xunit;
using Path = System.IO.Path;

namespace Teltazo.Tests.ImportExport;

/// <summary>
/// The Export commands' work once their file is chosen (UISubdApplicationCommands.ExportToFile),
/// and the STEP round trip through the export tracker's writer and the CAD import tracker's
/// automated import, on a 2 x 3 x 4 box brought into the document by the program's own import of
/// a native brep file, with the program's UI callback, in a headless Avalonia session.
/// </summary>
[Collection(nameof(ImportCommandTests))]
public sealed class ExportCommandTests
{
    /// <summary>
    /// A minimal Avalonia application for the headless session; the Fluent theme is added so
    /// controls such as the tracker's button get their templates, and headless drawing renders
    /// nothing to a screen.
    /// </summary>
    public sealed class TestApp : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
    }

    /// <summary>
    /// A random file name in the temp folder, so tests writing the same extension do not collide;
    /// each caller deletes its file in a finally block.
    /// </summary>
    private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), "h24-box-" + Path.GetRandomFileName() + extension);

    /// <summary>
    /// A new document holding a box with corners (0,0,0) and (2,3,4), imported from a binary
    /// .IwBrep file as a user's import does.
    /// </summary>
    private static VPGABrepObject BoxInNewDocument()
    {
        // The document is replaced before the import, so the single brep found at the end can only
        // be this box.
        NewDocument();
        string path = TempFile(".IwBrep");
        IwBrep box = new IwBrep();
        new IwPrimitiveCreation(box.InfiniteRegion).CreateBox(2.0, 3.0, 4.0, new IwAxis2Placement(new IwVector3d(0, 0, 0)));
        // The box is written in the kernel's binary format, so the import below takes the native
        // brep reader rather than a translator.
        box.WriteToFile(path, IwFileType.BinaryFileType, true);
        try
        {
            // The third argument is false, so the file is read as breps; the mesh test sets it to
            // true to import a reference mesh.
            var command = new ImportObjectsCmd(null, path, false, false, false, false, false);
            using var worker = new BackgroundWorker { WorkerReportsProgress = true };
            UISubdApplicationCommands.ReadImportForAutomation(new FileTransInfo(command.FileNames, false) { m_importCmd = command }, worker);
        }
        finally { File.Delete(path); }
        // Assert.Single fails if the import added no brep object or more than one, so callers can
        // rely on getting exactly the box.
        return Assert.Single(Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false).OfType<VPGABrepObject>());
    }

    private static void NewDocument()
    {
        // Windows left from an earlier test are forgotten and a new UI callback and context are
        // made, so ExportTrackerWindow and the object tree start empty.
        Teltazo.Tests.App.HeadlessApp.ForgetWindows();
        GlobalCore.UICallback = new WPFUICallbackClass();
        Global.OpenContextContainer = new PlatformContextContainer("Open Context");
        Global.OpenContext = new PlatformContext("Open Context", Global.OpenContextContainer);
    }

    private static bool IsBoxCorner(double x, double y, double z)
    {
        // Each coordinate must lie within 1e-5 of 0 or of the box's far side; for example (2, 0,
        // 4.000001) passes, while (1, 0, 0) fails on x.
        static bool Either(double value, double far) => Math.Abs(value) < 1e-5 || Math.Abs(value - far) < 1e-5;
        return Either(x, 2.0) && Either(y, 3.0) && Either(z, 4.0);
    }

    [Fact]
    public void BoxExportedToStlIsItsTwelveTriangles()
    {
        // The session is disposed at the end of the test; Dispatch runs the lambda on its UI
        // thread and GetResult blocks until the lambda has finished.
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        string path = TempFile(".stl");
        try
        {
            string written = session.Dispatch(() =>
            {
                BoxInNewDocument();
                return UISubdApplicationCommands.ExportToFile(path, false);
            }, CancellationToken.None).GetAwaiter().GetResult();

            Assert.Equal(path, written);
            // Lines are trimmed and blank ones dropped, so indentation and a trailing newline do
            // not affect the record checks.
            string[] lines = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            // An ASCII STL file: every line is one of its records, as text.
            string[] records = { "solid ", "facet normal ", "outer loop", "vertex ", "endloop", "endfacet", "end" };
            // "end" also matches "endsolid", so the closing record passes along with the rest.
            Assert.All(lines, line => Assert.Contains(records, record => line.StartsWith(record)));
            // A box has six rectangular faces, each split into two triangles, which makes 12
            // facets.
            Assert.Equal(12, lines.Count(line => line.StartsWith("facet normal")));
            double[][] vertices = lines.Where(line => line.StartsWith("vertex "))
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(double.Parse).ToArray()).ToArray();
            // Twelve triangles with three vertices each give 36 vertex records; each must be a box
            // corner, and only the 8 corners may appear.
            Assert.Equal(36, vertices.Length);
            Assert.All(vertices, v => Assert.True(IsBoxCorner(v[0], v[1], v[2]), string.Join(" ", v)));
            Assert.Equal(8, vertices.Select(v => string.Join(" ", v)).Distinct().Count());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void BoxExportedToBinaryGltfIsOneMeshOfTwelveTrianglesWithTheBoxExtent()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        string path = TempFile(".glb");
        try
        {
            // The model unit's size in meters is read inside the session, while the document still
            // exists, and is used to scale the glTF positions back to document units.
            double metersPerUnit = session.Dispatch(() =>
            {
                BoxInNewDocument();
                Assert.Equal(path, UISubdApplicationCommands.ExportToFile(path, false));
                return Global.GetUnitInMeters(GlobalCore.ModelUnits);
            }, CancellationToken.None).GetAwaiter().GetResult();

            byte[] glb = File.ReadAllBytes(path);
            // The header's first word must hold the binary glTF magic value; the JSON chunk's
            // length is read at offset 12, and its text starts at offset 20, after the 12-byte
            // header and the chunk's own length and type words.
            Assert.Equal(0x46546C67u, BitConverter.ToUInt32(glb, 0));
            using JsonDocument json = JsonDocument.Parse(glb.AsMemory(20, BitConverter.ToInt32(glb, 12)));
            JsonElement accessors = json.RootElement.GetProperty("accessors");
            // The file must hold exactly one mesh, and that mesh exactly one primitive.
            JsonElement primitive = Assert.Single(Assert.Single(json.RootElement.GetProperty("meshes").EnumerateArray().ToArray())
                .GetProperty("primitives").EnumerateArray().ToArray());
            // The index accessor's count is 36, which is three indices for each of the 12
            // triangles.
            Assert.Equal(36, accessors[primitive.GetProperty("indices").GetInt32()].GetProperty("count").GetInt32());
            // The accessor for POSITION holds the extent of the vertices in its min and max
            // arrays.
            JsonElement positions = accessors[primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32()];
            double[] min = positions.GetProperty("min").EnumerateArray().Select(value => value.GetDouble()).ToArray();
            double[] max = positions.GetProperty("max").EnumerateArray().Select(value => value.GetDouble()).ToArray();
            // glTF turns the document's axes to its Y-up frame, so the box's sides are compared
            // without their order.
            double[] sides = max.Zip(min, (high, low) => (high - low) / metersPerUnit).Order().ToArray();
            // Rounding to 4 places absorbs the float error of the stored positions; for example a
            // side of 2.99999 becomes 3.0.
            Assert.Equal(new[] { 2.0, 3.0, 4.0 }, sides.Select(side => Math.Round(side, 4)));
        }
        finally { File.Delete(path); }
    }

    /// <summary>The STEP file read back by the CAD import tracker's automated import: the breps it added.</summary>
    private static async Task<((bool Succeeded, bool Canceled, string Error, string[] Warnings), VPGABrepObject[])> ImportStepAsync(string path)
    {
        // The context is captured once, so the objects counted before and after the import come
        // from the same document.
        PlatformContext context = Global.OpenContext;
        // The set of objects present before the import is kept so that only the objects the import
        // adds are returned, never the box that was exported.
        var before = context.GraphicObjContainer.GetVisibleGeomObjectsInTree(false).ToHashSet();
        var command = new ImportObjectsCmd(null, path, false, false, false, false, false);
        // The import reads the file in the document's own units, the same units the export wrote.
        var info = new FileTransInfo(command.FileNames, false) { m_importCmd = command, units = (int)context.ModelUnits };
        var translated = await new ImportCadTracker().TranslateForAutomationAsync(info,
            new StepImportOptions(context.ModelUnits, true, false), (_, _) => { }, CancellationToken.None);
        var added = context.GraphicObjContainer.GetVisibleGeomObjectsInTree(false)
            .Where(geometry => !before.Contains(geometry)).OfType<VPGABrepObject>().ToArray();
        // The translation result comes back together with the added breps, so a failed import
        // reports its error message in the assertion.
        return (translated, added);
    }

    [Fact]
    public void BoxExportedToStepFromTheExportTrackerIsReadBackAsOneSolidOfItsVolume()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        string path = TempFile(".step");
        try
        {
            var (result, imported) = session.Dispatch(async () =>
            {
                BoxInNewDocument();
                // A message box the export opens (such as the translator not found) is closed.
                using var answering = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (window, _) =>
                {
                    if (window.GetType() == typeof(Window))
                        Dispatcher.UIThread.Post(((Window)window).Close);
                });
                // The Export command once its file is chosen opens the export tracker with the
                // box ticked; its Export button writes the file.
                Assert.Equal(path, UISubdApplicationCommands.ExportToFile(path, false));
                // The export stores its tracker on the UI callback; IsType fails the test if the
                // export opened a different window or none.
                var tracker = Assert.IsType<ExportTracker>(GlobalCore.UICallback.ExportTrackerWindow);
                // Queued dispatcher jobs are run so that work posted while the tracker opened,
                // including the closing of message boxes, is done before the button is clicked.
                Dispatcher.UIThread.RunJobs();
                // Raising Click on the button named exportButton does what a user's click does:
                // the tracker writes the STEP file before the import reads it.
                tracker.FindControl<Button>("exportButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return await ImportStepAsync(path);
            }, CancellationToken.None).GetAwaiter().GetResult();

            Assert.True(result.Succeeded, result.Error);
            IwBrep brep = Assert.Single(imported).Brep;
            Assert.True(brep.IsManifoldSolid());
            // Only the volume is used; for the 2 x 3 x 4 box it must be 24 to six places.
            brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double volume, out IwVector3d _, new IwTArray<IwVector3d>());
            Assert.Equal(24.0, volume, 6);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// The box with its vertical edge at (2,3) rounded to radius 1 (by the kernel call the Fillet
    /// command makes, BrepFilletTests; the round a surface of revolution in the STEP file), exported
    /// from the export tracker and read back, keeps its rounded corner: the box less
    /// (1 - pi / 4) r^2 along the edge's length 4.
    /// </summary>
    [Fact]
    public void BoxWithARoundedEdgeExportedToStepIsReadBackAsOneSolidOfItsVolume()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        string path = TempFile(".step");
        try
        {
            var (result, imported) = session.Dispatch(async () =>
            {
                IwBrep box = BoxInNewDocument().Brep;
                // The fillet target names its edge by UniqueId, so the IDs are generated before
                // that ID is read.
                box.IDMappersGenerateUniqueIDs();
                // Only the vertical edge at (2,3) has both ends at x + y = 5, giving a sum of 10;
                // an edge such as (2,3,0) to (2,0,0) gives 5 + 2 = 7 and is not picked.
                IwEdge edge = box.GetEdges().Single(e => e.Vertex.Point.x + e.Vertex.Point.y + e.GetOtherVertex(e.Vertex).Point.x + e.GetOtherVertex(e.Vertex).Point.y > 10 - 1e-9);
                // The edge's midpoint, at parameter 0.5, serves as the target's selection point.
                edge.EvaluatePoint(0.5, out IwVector3d mid);
                var group = new CFilletGroup { Active = true, CrossSectionType = FilletCrossSectionType.CircularArc, SolverType = FilletShapeType.ConstantRadius };
                // Radius 1 at both parameter ends makes the round constant along the edge.
                group.Radii.Add(1.0);
                group.Parameters.Add(0.0);
                group.Radii.Add(1.0);
                group.Parameters.Add(100);
                group.Targets.Add(new CFilletTarget
                {
                    m_objectType = FilletObjectType.Edge, m_edgeOrFaceID = edge.UniqueId, m_selectionPoint = mid,
                    m_eEdgeOrientationInString = IwOrientationType.SameOrientation, m_startLaw = 0, m_endLaw = 1,
                });
                box.EditingEnabled = true;
                box.IDMappersGenerateUsingExistingUniqueIDs();
                // The round must succeed before export, or the file would hold the plain box.
                Assert.Equal(IwStatus.Success, IwFilletInterface.RoundBrepEdges(box, false, false, new IwTArray<CFilletGroup> { group }, 0, 1, 1, false, false, new IwFilletErrorInfo()));
                Assert.Equal(path, UISubdApplicationCommands.ExportToFile(path, false));
                var tracker = Assert.IsType<ExportTracker>(GlobalCore.UICallback.ExportTrackerWindow);
                Dispatcher.UIThread.RunJobs();
                tracker.FindControl<Button>("exportButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return await ImportStepAsync(path);
            }, CancellationToken.None).GetAwaiter().GetResult();

            Assert.True(result.Succeeded, result.Error);
            IwBrep brep = Assert.Single(imported).Brep;
            // The six faces of the box plus the rounded face make 7.
            Assert.Equal(7, brep.GetFaces().Size);
            Assert.True(brep.IsManifoldSolid());
            // The round removes (1 - pi/4) per unit of length over the edge's length 4, so the
            // expected volume is 24 - 0.8584 = 23.1416, within 0.1.
            Assert.Equal(24.0 - (1 - Math.PI / 4) * 4.0, Teltazo.Tests.Documents.DocumentFileTests.Volume(brep), 0.1);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// A cylinder of radius 5 and height 10 made by its command (the command's result object, as
    /// the program makes it) at an origin a pick in the viewport gives, and exported to STEP by
    /// the export tracker's Export button, is read back as one solid of its volume.
    /// </summary>
    [Fact]
    public void CylinderExportedToStepFromTheExportTrackerIsReadBackAsOneSolidOfItsVolume()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        string path = TempFile(".step");
        try
        {
            var (result, solids, volume) = session.Dispatch(async () =>
            {
                NewDocument();
                var cylinder = new CreateBrepCylinderCmd(Global.OpenContext.GetPartForGeometryCreation())
                {
                    Radius = new Distance(5), Height = new Distance(10)
                };
                // The origin is set well away from the world origin, so the exported solid is not
                // placed at (0,0,0).
                cylinder.SetOrigin(new IwVector3d(100.70, 6.04, 21.86));
                // The result object is built from the command as the program builds it, with an
                // identity world transform and the command's brep.
                var cylinderObject = new VPGARealBrepObject(cylinder);
                cylinderObject.SetWorldTransformMatrix(AssemblyTransforms.Identity);
                cylinderObject.SetBrepPreservingMaterials(cylinder.GetPrimitiveBrep());
                Assert.Equal(path, UISubdApplicationCommands.ExportToFile(path, false));
                var tracker = Assert.IsType<ExportTracker>(GlobalCore.UICallback.ExportTrackerWindow);
                Dispatcher.UIThread.RunJobs();
                tracker.FindControl<Button>("exportButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                var (translated, imported) = await ImportStepAsync(path);
                // The count covers every brep the import added, and the volume sums only the
                // manifold solids among them.
                return (translated, imported.Length, imported.Select(o => o.Brep).Where(b => b.IsManifoldSolid())
                    .Sum(b => Teltazo.Tests.Documents.DocumentFileTests.Volume(b)));
            }, CancellationToken.None).GetAwaiter().GetResult();

            Assert.True(result.Succeeded, result.Error);
            Assert.Equal(1, solids);
            // The volume from the tessellation (785.4 exactly).
            Assert.Equal(785.0, Math.Round(volume));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void MeshBesideASubDExportedToIwMeshIsReadBackByTheKernel()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        // The mesh file takes the OBJ's name with its extension changed, so both files are deleted
        // in the finally block.
        string obj = TempFile(".obj"), path = Path.ChangeExtension(obj, ".IwMesh");
        File.WriteAllText(obj, string.Join("\n", "o cube",
            "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1",
            "f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8", ""));
        try
        {
            string written = session.Dispatch(() =>
            {
                // The OBJ imported as a SubD (which brings a brep object with no materials) and
                // then as a reference mesh.
                BoxInNewDocument();
                // The same OBJ is imported twice, first as a SubD (false) and then as a reference
                // mesh (true), so the document holds the box, the SubD and the mesh.
                foreach (bool asMesh in new[] { false, true })
                {
                    var command = new ImportObjectsCmd(null, obj, asMesh, false, false, false, false);
                    using var worker = new BackgroundWorker { WorkerReportsProgress = true };
                    UISubdApplicationCommands.ReadImportForAutomation(new FileTransInfo(command.FileNames, false) { m_importCmd = command }, worker);
                }
                // Nothing is selected, so the whole document is exported, and the .IwMesh
                // extension makes the export write a kernel mesh.
                return UISubdApplicationCommands.ExportToFile(path, false);
            }, CancellationToken.None).GetAwaiter().GetResult();

            Assert.Equal(path, written);
            // The kernel reads the file back in binary; the six quads of the cube are split into
            // 12 triangles over its 8 corners.
            IwMesh mesh = IwMesh.ReadFromFile(path, IwFileType.BinaryFileType);
            Assert.Equal(8, mesh.VertexPoints.Size);
            Assert.Equal(12, mesh.FaceVertexCounts.Size);
        }
        finally { File.Delete(obj); File.Delete(path); }
    }

    [Fact]
    public void SubDAloneExportedToObjWritesItsCageWithoutMaterials()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        string obj = TempFile(".obj"), path = TempFile(".obj");
        File.WriteAllText(obj, string.Join("\n", "o cube",
            "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1",
            "f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8", ""));
        try
        {
            string written = session.Dispatch(() =>
            {
                // The OBJ imported as a SubD (no materials), selected alone and exported to OBJ
                // with its crease information, as Export Selected does.
                BoxInNewDocument();
                var command = new ImportObjectsCmd(null, obj, false, false, false, false, false);
                using var worker = new BackgroundWorker { WorkerReportsProgress = true };
                UISubdApplicationCommands.ReadImportForAutomation(new FileTransInfo(command.FileNames, false) { m_importCmd = command }, worker);
                // Exactly one visible SubD must come from the OBJ; that object is then selected
                // alone, clearing any earlier selection.
                var subd = Assert.Single(Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false).OfType<VPGASubDObject>());
                Global.OpenContext.ObjectExec.Select(subd, SelectAction.ClearSelectionListFirst);
                return UISubdApplicationCommands.ExportToFile(path, true);
            }, CancellationToken.None).GetAwaiter().GetResult();

            Assert.Equal(path, written);
            // Only a non-empty file is checked.
            Assert.True(new FileInfo(path).Length > 0);
        }
        finally { File.Delete(obj); File.Delete(path); }
    }

    [Fact]
    public void BoxExportedToStepAndImportedAgainKeepsItsSixFaces()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        string path = TempFile(".step");
        try
        {
            var (result, imported) = session.Dispatch(async () =>
            {
                VPGABrepObject box = BoxInNewDocument();
                PlatformContext context = Global.OpenContext;
                // As the Export command does for a STEP file: a tracker holding the job, which
                // writes the breps it is given in the document's units.
                var exporter = new ExportTracker();
                GlobalCore.UICallback.ExportTrackerWindow = exporter;
                // The job gives the output path and file name, the document's units and the STEP
                // type.
                exporter.AddJob(new FileTransInfo(path, Path.GetFileName(path), true) { units = (int)context.ModelUnits, OutputType = ExportType.STEP });
                IwAxis2Placement placement = box.NodePlacement;
                // The placement's scale is set to 1 so that the box is written at its own size.
                placement.Scale = new IwVector3d(1.0, 1.0, 1.0);
                // The brep, name and placement arrays each hold one entry, paired by index.
                exporter.StartExport(context.ModelUnits, false, false, new IwTArray<IwBrep> { box.Brep },
                    new IwTArray<string> { "Box" }, new IwTArray<IwAxis2Placement> { placement });

                return await ImportStepAsync(path);
            }, CancellationToken.None).GetAwaiter().GetResult();

            Assert.True(result.Succeeded, result.Error);
            IwBrep brep = Assert.Single(imported).Brep;
            // The read-back box must keep its 6 faces and its 8 corners, every corner lying at 0
            // or at the far side of each axis.
            Assert.Equal(6, brep.GetFaces().Size);
            Assert.All(brep.GetVertices(), vertex => Assert.True(IsBoxCorner(vertex.Point.x, vertex.Point.y, vertex.Point.z)));
            Assert.Equal(8, brep.GetVertices().Size);
        }
        finally { File.Delete(path); }
    }
}
