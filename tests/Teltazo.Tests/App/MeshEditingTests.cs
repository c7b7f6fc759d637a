using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.App;

/// <summary>
/// A mesh in the main window's document (MainWindowSession), brought in by the program's import of
/// a Wavefront OBJ file as a reference mesh (the reader McpImportService's batch import runs), and
/// worked on with the ribbon's commands: edited, and sectioned into a sketch whose section edges
/// the sketch's fitting commands turn into curves.
/// </summary>
[Collection("Main window")]
public sealed class MeshEditingTests(MainWindowSession app)
{
    /// <summary>Imports the OBJ text into the open document and returns the mesh object it made.</summary>
    internal static VPGAMeshObject ImportObj(string text) => Assert.IsType<VPGAMeshObject>(ImportObj(text, true));

    /// <summary>
    /// Imports the OBJ text into the open document, as a reference mesh or as a Sub-D, and returns
    /// the object it made.
    /// </summary>
    internal static object ImportObj(string text, bool asReferenceMesh)
    {
        string path = Path.Combine(Path.GetTempPath(), "mesh-" + Path.GetRandomFileName() + ".obj");
        File.WriteAllText(path, text);
        try
        {
            var command = new ImportObjectsCmd(null, path, asReferenceMesh, false, false, false, false);
            using var worker = new BackgroundWorker { WorkerReportsProgress = true };
            UISubdApplicationCommands.ReadImportForAutomation(new FileTransInfo(command.FileNames, false) { m_importCmd = command }, worker);
            return Assert.Single(command.GetOutputs());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void EndEditingAMeshReturnsToTheBaseMode()
    {
        // The program's UI thread is the test's: a hang in End Editing shows as the wait running out.
        var run = Task.Run(() => app.RunInNewDocument(() =>
        {
            VPGAMeshObject mesh = ImportObj(string.Join("\n",
                "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1",
                "f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8", ""));
            Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
            UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
            var editing = (Global.CurrentEditingObject, Global.CommandModeController.CommandStackCount);
            // What the End Editing button does with no sub-mode open.
            GlobalCore.UICallback.EndEditing(false);
            return (editing, Global.CurrentEditingObject, Global.CommandModeController.CommandStackCount);
        }));

        Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "End Editing did not return.");
        var ((edited, stackWhileEditing), editingAfter, stackAfter) = run.Result;
        Assert.IsType<VPGAMeshObject>(edited);
        Assert.Equal(2, stackWhileEditing);
        Assert.Null(editingAfter);
        Assert.Equal(1, stackAfter);
    }

    /// <summary>The side walls of a prism of height 40 over the closed outline, as an OBJ file's text.</summary>
    static string Walls((double X, double Y)[] outline)
    {
        var obj = new StringBuilder();
        int n = outline.Length;
        foreach (double z in new[] { 0.0, 40.0 })
            foreach (var (x, y) in outline)
                obj.AppendLine(FormattableString.Invariant($"v {x} {y} {z}"));
        for (int i = 0; i < n; i++)
            obj.AppendLine($"f {i + 1} {(i + 1) % n + 1} {n + (i + 1) % n + 1} {n + i + 1}");
        return obj.ToString();
    }

    /// <summary>
    /// The document holding the walls, locked for reverse engineering (Lock and Rev Eng while the
    /// mesh is edited), and a sketch on the top plane holding the Section of the walls at z = 15: the
    /// Section button, its cutting plane dragged up to z = 15, then accepted. The section edges are
    /// left selected, as the Section leaves them.
    /// </summary>
    static VPGASketchObject SectionAtZ15((double X, double Y)[] outline)
    {
        VPGAMeshObject mesh = ImportObj(Walls(outline));
        Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
        UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
        UIMeshCommands.ReverseEngineerMeshRibbonCmd.Execute(null);
        GlobalCore.UICallback.EndEditing(false);
        Global.OpenContext.ObjectExec.Select(Global.OpenContext.ActiveConstructionPlane, SelectAction.ClearSelectionListFirst);
        UISketchingCommands.NewSketchCommand.Execute(null);
        UISketchingCommands.ImportSectionGeometryCommand.Execute(null);
        var section = (ImportSectionGeometryToSketchCmdMode)Global.CommandModeController.CurrentCommandMode;
        VPGAConstructionPlane cut = ((ImportSectionGeometryToSketchCmd)section.CurrentCommand).GetSingleChild<VPGAConstructionPlane>();
        IwAxis2Placement placement = cut.NodePlacement;
        placement.Origin = new IwVector3d(0, 0, 15);
        cut.NodePlacement = placement;
        section.EndTransformEvent(null);
        section.AcceptAndPopCommandMode();
        return (VPGASketchObject)Global.CurrentEditingObject;
    }

    /// <summary>Selects the section edges in their order, as picking them does.</summary>
    static void Select(VPGASketchObject sketch, IEnumerable<IwPolyEdge> picked)
    {
        IwPolyEdge[] edges = picked.ToArray();
        AbstractSketchSelection selection = AbstractSketchSelection.CreateSelection(sketch.SketchExec, edges[0]);
        foreach (IwPolyEdge edge in edges.Skip(1))
            selection.Add(edge.UniqueId, null);
        sketch.SketchExec.CurrentSelection = selection;
    }

    /// <summary>A cylinder wall of radius 10 in 48 sides around the z axis.</summary>
    static (double, double)[] Circle()
        => Enumerable.Range(0, 48).Select(i => (10 * Math.Cos(i * Math.PI / 24), 10 * Math.Sin(i * Math.PI / 24))).ToArray();

    [Fact]
    public void SectionOfACylinderTakenInCreationModeIsACircleOfItsRadius()
    {
        var (count, isCircle, radius, centre) = app.RunInNewDocument(() =>
        {
            VPGASketchObject sketch = SectionAtZ15(Circle());
            // Creation Mode, and a pick that releases on the ring: the edges connected to the one
            // picked, in their order round it.
            UISketchingCommands.InteractiveCreateFromSectionCommand.Execute(null);
            IwTArray<IwPolyEdge> ring = sketch.Sketch.FindSectionConnectedEdges(sketch.Sketch.SectionPoly.GetPolyEdges()[0]);
            Select(sketch, ring);
            ((CreateGeometryFromSectionCmdMode)sketch.CommandModeManager.CurrentCommandMode).MouseUp(null, new IwMouseData(0, 0));
            IwSketchEdge circle = sketch.Sketch.GetEdges().FirstElement;
            return (sketch.Sketch.GetEdges().Size, circle.IsCircle, circle.RadiusOfCirOrArc, circle.CenterVertexOfCircleOrArc.Point.Length());
        });

        Assert.Equal(1, count);
        Assert.True(isCircle);
        Assert.Equal(10, radius, 1);
        Assert.Equal(0, centre, 3);
    }

    [Fact]
    public void FitArcOnHalfTheRingIsAHalfCircle()
    {
        var (count, radius, centre, chord) = app.RunInNewDocument(() =>
        {
            VPGASketchObject sketch = SectionAtZ15(Circle());
            Select(sketch, sketch.Sketch.SectionPoly.GetPolyEdges().Where(e => e.StartPoint.y > -1e-9 && e.EndPoint.y > -1e-9));
            UISketchingCommands.SketchFitArcCommand.Execute(null);
            sketch.CommandModeManager.CurrentCommandMode.Accept();
            IwSketchEdge arc = sketch.Sketch.GetEdges().FirstElement;
            return (sketch.Sketch.GetEdges().Size, arc.RadiusOfCirOrArc, arc.CenterVertexOfCircleOrArc.Point.Length(),
                arc.StartVertex.Point.DistanceBetween(arc.EndVertex.Point));
        });

        Assert.Equal(1, count);
        Assert.Equal(10, radius, 1);
        Assert.Equal(0, centre, 2);
        Assert.Equal(20, chord, 1);
    }

    /// <summary>
    /// Fit Nurb on half the ring, cancelled; the same half selected again, Fit Nurb again and
    /// accepted: the second fit makes its curve.
    /// </summary>
    [Fact]
    public void FitNurbCancelledAndRunAgainOnHalfTheRingIsOneCurve()
    {
        var (cancelled, fitted) = app.RunInNewDocument(() =>
        {
            VPGASketchObject sketch = SectionAtZ15(Circle());
            IwPolyEdge[] half = sketch.Sketch.SectionPoly.GetPolyEdges().Where(e => e.StartPoint.y > -1e-9 && e.EndPoint.y > -1e-9).ToArray();
            Select(sketch, half);
            UISketchingCommands.SketchFitNurbCommand.Execute(null);
            sketch.CommandModeManager.PopCommandMode(true);
            int afterCancel = sketch.Sketch.GetEdges().Size;
            Select(sketch, half);
            UISketchingCommands.SketchFitNurbCommand.Execute(null);
            sketch.CommandModeManager.CurrentCommandMode.Accept();
            return (afterCancel, sketch.Sketch.GetEdges().OfType<IwSketchControlNurbsEdge>().Count());
        });

        Assert.Equal(0, cancelled);
        Assert.Equal(1, fitted);
    }

    /// <summary>
    /// A 20 x 40 rectangle in ten pieces a side, its points off the sides by up to noise as a
    /// scan's are.
    /// </summary>
    static (double, double)[] Rectangle(double noise, int seed)
    {
        var random = new Random(seed);
        (double, double)[] corners = { (0, 0), (20, 0), (20, 40), (0, 40) };
        return Enumerable.Range(0, 40).Select(i =>
        {
            var ((x0, y0), (x1, y1), k) = (corners[i / 10], corners[(i / 10 + 1) % 4], i % 10 / 10.0);
            double off = k == 0 ? 0 : (random.NextDouble() - 0.5) * 2 * noise;
            return (x0 + (x1 - x0) * k + off, y0 + (y1 - y0) * k - off);
        }).ToArray();
    }

    /// <summary>
    /// Auto Fit with nothing selected (it works on every section loop) on the section of the
    /// outline's walls, accepted: the fitted lines' lengths, and how far their ends lie from the
    /// corners of the section's box (the sketch's plane has its own axes, and the box is the
    /// rectangle's there).
    /// </summary>
    (double[], double) AutoFit((double, double)[] outline) => app.RunInNewDocument(() =>
    {
        VPGASketchObject sketch = SectionAtZ15(outline);
        IwExtent3d box = sketch.Sketch.SectionPoly.CalculateBoundingBox();
        sketch.SketchExec.ClearSelection();
        UISketchingCommands.SketchAutoFitCurvesCommand.Execute(null);
        sketch.CommandModeManager.CurrentCommandMode.Accept();
        IwSketchEdge[] lines = sketch.Sketch.GetEdges().ToArray();
        double off = lines.SelectMany(l => new[] { l.StartVertex.Point, l.EndVertex.Point }).Max(end =>
            Math.Max(Math.Min(Math.Abs(end.x - box.Min.x), Math.Abs(end.x - box.Max.x)),
                Math.Min(Math.Abs(end.y - box.Min.y), Math.Abs(end.y - box.Max.y))));
        return (lines.Select(l => Math.Round(l.StartVertex.Point.DistanceBetween(l.EndVertex.Point), 1)).Order().ToArray(), off);
    });

    [Fact]
    public void AutoFitOnAScannedRectangleFitsItsFourSides()
    {
        var (exact, exactOff) = AutoFit(Rectangle(0, 0));
        var (scanned, scannedOff) = AutoFit(Rectangle(0.01, 3));
        // A noise seed whose fit ended the program: lines along its whole outline.
        var (split, _) = AutoFit(Rectangle(0.01, 0));

        // Each line runs along one side, end to end.
        Assert.Equal(new[] { 20.0, 20.0, 40.0, 40.0 }, exact);
        Assert.True(exactOff < 1e-3);
        Assert.Equal(new[] { 20.0, 20.0, 40.0, 40.0 }, scanned);
        Assert.True(scannedOff < 0.02);
        Assert.Equal(120, split.Sum(), 1);
    }

    [Fact]
    public void AutoFitOnTheSectionOfACylinderFitsItsCircle()
    {
        var edges = app.RunInNewDocument(() =>
        {
            VPGASketchObject sketch = SectionAtZ15(Circle());
            sketch.SketchExec.ClearSelection();
            UISketchingCommands.SketchAutoFitCurvesCommand.Execute(null);
            sketch.CommandModeManager.CurrentCommandMode.Accept();
            return sketch.Sketch.GetEdges().Select(edge => (edge.IsCircle, edge.RadiusOfCirOrArc)).ToArray();
        });

        var (isCircle, radius) = Assert.Single(edges);
        Assert.True(isCircle);
        Assert.Equal(10, radius, 1);
    }

    /// <summary>
    /// A flat 20 x 20 grid in z = 5 with its Planar group fitted, the Mesh tab's Orient Mesh on it,
    /// the group's plane picked for the primary axis (its normal n, along z) and the panel's Primary
    /// Axis set to X or to -X, then Accept: the grid stands in the plane x = 5 n.z or x = -5 n.z, 20
    /// across in y and z.
    /// </summary>
    [Fact]
    public void OrientMeshOntoXOrMinusXTurnsThePickedNormalOntoThatAxis()
    {
        string grid = string.Concat(Enumerable.Range(0, 36).Select(i => $"v {i % 6 * 4} {i / 6 * 4} 5\n"))
            + string.Concat(Enumerable.Range(0, 25).Select(i => i / 5 * 6 + i % 5 + 1).Select(v => $"f {v} {v + 1} {v + 7} {v + 6}\n"));
        double[] Oriented(IwOrientationAxisDirectionType axis) => app.RunInNewDocument(() =>
        {
            FitAllFaces<ImplicitPlane>(grid, UIMeshCommands.CreatePlanarFaceGroupRibbonCmd);
            VPGAMeshObject mesh = Global.OpenContext.GetChildrenRecursive<VPGAMeshObject>().Single();
            VPGAMeshFaceGroupObject group = Global.OpenContext.GetChildrenRecursive<VPGAMeshFaceGroupObject>().Single();
            double normal = ((Teltazo.SolidsSharp.Surface.IwBSPlane)group.Brep.GetFaces()[0].Surface).Position.ZAxis.z;
            // Lock and Rev Eng unticked in the mesh's properties, and the mesh selected.
            mesh.LockedDownForReverseEngineering = false;
            Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
            UIMeshCommands.OrientMeshRibbonCmd.Execute(null);
            var mode = (OrientMeshCmdMode)Global.CommandModeController.CurrentCommandMode;
            var command = (OrientMeshCmd)mode.CurrentTopLevelCommand;
            // The panel's Primary Axis Selection list made active, and a click on the group's plane.
            command.SetActiveExternalSelection(1);
            Global.HitUnderMouse = new SelectionHit { hitNode = group, hitSubObject = group.Brep.GetFaces()[0] };
            mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
            Global.HitUnderMouse = null;
            command.PrimaryOrientationDirection = axis;
            mode.AcceptCmd.Execute(null);
            IwVector3d[] points = mesh.Mesh.VertexPoints.ToArray();
            return new Func<IwVector3d, double>[] { p => p.x, p => p.y, p => p.z }.Select(c => Math.Round(points.Max(c) - points.Min(c), 6))
                .Prepend(Math.Round(points.Average(p => p.x) * normal, 6)).ToArray();
        });

        Assert.Equal(new[] { 5.0, 0.0, 20.0, 20.0 }, Oriented(IwOrientationAxisDirectionType.XAxis));
        Assert.Equal(new[] { -5.0, 0.0, 20.0, 20.0 }, Oriented(IwOrientationAxisDirectionType.NegativeXAxis));
    }

    [Fact]
    public void AutoFitOnAClockwiseSectionOfACylinderFitsItsCircle()
    {
        // Walls of 27 sides, r 12.5: their section at z = 15 runs clockwise about the sketch's normal.
        const int n = 27;
        var edges = app.RunInNewDocument(() =>
        {
            VPGASketchObject sketch = SectionAtZ15(Enumerable.Range(0, n).Select(i => (12.5 * Math.Cos(2 * i * Math.PI / n), 12.5 * Math.Sin(2 * i * Math.PI / n))).ToArray());
            sketch.SketchExec.ClearSelection();
            UISketchingCommands.SketchAutoFitCurvesCommand.Execute(null);
            sketch.CommandModeManager.CurrentCommandMode.Accept();
            return sketch.Sketch.GetEdges().Select(edge => (edge.IsCircle, edge.RadiusOfCirOrArc)).ToArray();
        });

        // Each side, a quad split into two triangles, is cut at its corners (r 12.5) and where the
        // split crosses z = 15, 15/40 of the way along it: r^2 = 12.5^2 (cos^2(pi/n) + sin^2(pi/n) (2 * 15/40 - 1)^2).
        // The least-squares circle has the points' mean r^2: r 12.4605. The ring's first point,
        // counted twice as its last, moves that by under 0.002; the sides' midpoints lie at 12.416.
        double a = Math.PI / n;
        double fit = 12.5 * Math.Sqrt((1 + Math.Cos(a) * Math.Cos(a) + Math.Sin(a) * Math.Sin(a) * 0.0625) / 2);
        var (isCircle, radius) = Assert.Single(edges);
        Assert.True(isCircle);
        Assert.Equal(fit, radius, 0.005);
    }

    /// <summary>
    /// A 20 x 10 slot: two sides of 10 in ten pieces each, joined by half circles of radius 5 in 24
    /// pieces each.
    /// </summary>
    static (double, double)[] Slot() => new[] { 1, -1 }.SelectMany(side =>
        Enumerable.Range(0, 10).Select(i => (side * (i - 5.0), -side * 5.0)).Concat(Enumerable.Range(0, 24).Select(i =>
            (side * (5 + 5 * Math.Sin(i * Math.PI / 24)), -side * 5 * Math.Cos(i * Math.PI / 24))))).ToArray();

    [Fact]
    public void AutoFitOnASlotFitsItsTwoArcsAndTwoLinesEndToEnd()
    {
        var edges = app.RunInNewDocument(() =>
        {
            VPGASketchObject sketch = SectionAtZ15(Slot());
            sketch.SketchExec.ClearSelection();
            UISketchingCommands.SketchAutoFitCurvesCommand.Execute(null);
            var mode = (CreateAutoFitCurvesCmdMode)sketch.CommandModeManager.CurrentCommandMode;
            // Skip Arcs unticked in the panel.
            ((CreateAutoFitCurvesCmd)mode.CurrentCommand).SkipArcs = false;
            mode.Accept();
            return sketch.Sketch.GetEdges().Select(edge => (IsArc: edge is IwSketchArcEdge,
                Radius: edge is IwSketchArcEdge ? edge.RadiusOfCirOrArc : 0, Ends: new[] { edge.StartVertex.Point, edge.EndVertex.Point })).ToArray();
        });

        Assert.Equal(2, edges.Count(edge => !edge.IsArc));
        Assert.All(edges.Where(edge => edge.IsArc), arc => Assert.Equal(5, arc.Radius, 0.05));
        Assert.Equal(2, edges.Count(edge => edge.IsArc));
        // Each curve's ends meet the next curve's: the arcs run from side to side.
        double gap = edges.SelectMany((edge, i) => edge.Ends.Select(end =>
            edges.Where((_, j) => j != i).SelectMany(other => other.Ends).Min(other => other.DistanceBetween(end)))).Max();
        Assert.True(gap < 0.1, $"gap {gap}");
    }

    /// <summary>
    /// The mesh imported, locked for reverse engineering (Edit, Lock and Rev Eng), all its faces
    /// selected (Select All), and the face-group button pressed and its mode accepted: the fitted
    /// surface of the one group it makes, and how many face-group objects show it.
    /// </summary>
    internal static (T Surface, int Shown) FitAllFaces<T>(string obj, System.Windows.Input.ICommand button)
    {
        // A failed fit says so in a message box, which is answered.
        using var boxes = MainWindowSession.AnswerMessageBoxes(new List<string>());
        VPGAMeshObject mesh = ImportObj(obj);
        Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
        UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
        UIMeshCommands.ReverseEngineerMeshRibbonCmd.Execute(null);
        UISubDModelingCommands.GeomObjSelectAllCommand.Execute(null);
        button.Execute(null);
        Global.CurrentEditingObject.CommandModeManager.CurrentCommandMode?.Accept();
        var fit = (Assert.IsType<T>(Assert.Single(mesh.Mesh.FaceGroupContainer.GetFaceGroups()).ImplicitSurface),
            ((MeshContainerCmd)mesh.ContainerCmd).GetAllMeshFaceGroupObjects().Size);
        GlobalCore.UICallback.EndEditing(false);
        return fit;
    }

    [Fact]
    public void PlanarFitOfATiltedPlaneMeshHasItsNormal()
    {
        // A 20 x 20 grid of 5 x 5 quads on the plane z = x / 2.
        string plane = string.Concat(Enumerable.Range(0, 36).Select(i => FormattableString.Invariant($"v {i % 6 * 4} {i / 6 * 4} {i % 6 * 2}\n")))
            + string.Concat(Enumerable.Range(0, 25).Select(i => i / 5 * 6 + i % 5 + 1).Select(v => $"f {v} {v + 1} {v + 7} {v + 6}\n"));

        var (fit, shown) = app.RunInNewDocument(() => FitAllFaces<ImplicitPlane>(plane, UIMeshCommands.CreatePlanarFaceGroupRibbonCmd));

        Assert.Equal(1, shown);
        Assert.Equal(1, Math.Abs(fit.Axis.Dot(new IwVector3d(-1, 0, 2) / Math.Sqrt(5))), 6);
    }

    [Fact]
    public void FitSurfaceOfAPlaneMeshFacingXLiesOnThePlane()
    {
        // A 20 x 20 grid of 5 x 5 quads on the plane x = 3, so its mean normal is along x.
        string plane = string.Concat(Enumerable.Range(0, 36).Select(i => FormattableString.Invariant($"v 3 {i % 6 * 4} {i / 6 * 4}\n")))
            + string.Concat(Enumerable.Range(0, 25).Select(i => i / 5 * 6 + i % 5 + 1).Select(v => $"f {v} {v + 1} {v + 7} {v + 6}\n"));

        var (fit, shown) = app.RunInNewDocument(() => FitAllFaces<ImplicitFitSurface>(plane, UIMeshCommands.CreateFitSurfaceFaceGroupRibbonCmd));

        Assert.Equal(1, shown);
        Assert.NotNull(fit.ExplicitSurface);
        Assert.Equal(0, fit.MaximumDistanceToSurface, 6);
        Assert.Equal(1, Math.Abs(fit.UnboundedNormalAt(new IwVector3d(3, 10, 10)).x), 6);
    }

    /// <summary>
    /// A flat grid's Planar group fitted (its mesh's edit then ended), and its face-group object
    /// alone selected, as picking it in the Scene tree does: with no mesh in edit, Align To X is
    /// off and pressing it does nothing.
    /// </summary>
    [Fact]
    public void AlignToXIsOffForAFaceGroupSelectedWithNoMeshInEdit()
    {
        string grid = string.Concat(Enumerable.Range(0, 36).Select(i => $"v {i % 6 * 4} {i / 6 * 4} 0\n"))
            + string.Concat(Enumerable.Range(0, 25).Select(i => i / 5 * 6 + i % 5 + 1).Select(v => $"f {v} {v + 1} {v + 7} {v + 6}\n"));

        bool enabled = app.RunInNewDocument(() =>
        {
            FitAllFaces<ImplicitPlane>(grid, UIMeshCommands.CreatePlanarFaceGroupRibbonCmd);
            Global.OpenContext.ObjectExec.Select(Global.OpenContext.GetChildrenRecursive<VPGAMeshFaceGroupObject>().Single(),
                SelectAction.ClearSelectionListFirst);
            bool canExecute = UIMeshCommands.AlignToXAxisRibbonCmd.CanExecute(null);
            UIMeshCommands.AlignToXAxisRibbonCmd.Execute(null);
            return canExecute;
        });

        Assert.False(enabled);
    }

    /// <summary>
    /// The tilted grid's faces made one Planar group (Select All, the face-group button and Accept)
    /// and the group picked in the mesh's edit, as a click on it picks it: the selection's centre,
    /// where the move handle goes, is the middle of the grid's vertices.
    /// </summary>
    [Fact]
    public void AFaceGroupPickedInTheEditIsCentredOnItsFaces()
    {
        // A 20 x 20 grid of 5 x 5 quads on the plane z = x / 2.
        string plane = string.Concat(Enumerable.Range(0, 36).Select(i => FormattableString.Invariant($"v {i % 6 * 4} {i / 6 * 4} {i % 6 * 2}\n")))
            + string.Concat(Enumerable.Range(0, 25).Select(i => i / 5 * 6 + i % 5 + 1).Select(v => $"f {v} {v + 1} {v + 7} {v + 6}\n"));

        IwVector3d centre = app.RunInNewDocument(() =>
        {
            using var boxes = MainWindowSession.AnswerMessageBoxes(new List<string>());
            VPGAMeshObject mesh = ImportObj(plane);
            Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
            UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
            UIMeshCommands.ReverseEngineerMeshRibbonCmd.Execute(null);
            UISubDModelingCommands.GeomObjSelectAllCommand.Execute(null);
            UIMeshCommands.CreatePlanarFaceGroupRibbonCmd.Execute(null);
            Global.CurrentEditingObject.CommandModeManager.CurrentCommandMode?.Accept();
            var group = (MeshFaceGroupSelection)AbstractTopologySelection.CreateSelection(mesh.MeshExec, TopologyType.MeshFaceGroup);
            group.Add(Assert.Single(mesh.Mesh.FaceGroupContainer.GetFaceGroups()).UniqueId);
            mesh.MeshExec.CurrentSelection = group;
            IwVector3d middle = group.GetSelectionCenter(new IwAxis2Placement(false), out _, out _);
            GlobalCore.UICallback.EndEditing(false);
            return middle;
        });

        Assert.True(centre.DistanceBetween(new IwVector3d(10, 10, 5)) < 1e-9, FormattableString.Invariant($"{centre.x}, {centre.y}, {centre.z}"));
    }

    /// <summary>The OBJ text with each vertex moved by the map.</summary>
    static string Moved(string obj, Func<double, double, double, (double, double, double)> map)
        => string.Concat(obj.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line =>
        {
            if (!line.StartsWith("v "))
                return line + "\n";
            double[] c = line[2..].Split(' ').Select(t => double.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var (x, y, z) = map(c[0], c[1], c[2]);
            return FormattableString.Invariant($"v {x} {y} {z}\n");
        }));

    [Fact]
    public void CylindricalFitOfACylinderMeshHasItsRadius()
    {
        var (fit, shown) = app.RunInNewDocument(() => FitAllFaces<ImplicitCylinder>(Walls(Circle()), UIMeshCommands.CreateCylindricalFaceGroupRibbonCmd));
        // Radius 7 along x, and radius 10 turned 30 degrees from z toward x.
        var (alongX, _) = app.RunInNewDocument(() => FitAllFaces<ImplicitCylinder>(Moved(Walls(Circle()), (x, y, z) => (z, 0.7 * x, 0.7 * y)),
            UIMeshCommands.CreateCylindricalFaceGroupRibbonCmd));
        var (tilted, _) = app.RunInNewDocument(() => FitAllFaces<ImplicitCylinder>(Moved(Walls(Circle()), (x, y, z) => (x * Math.Sqrt(0.75) + z / 2, y, z * Math.Sqrt(0.75) - x / 2)),
            UIMeshCommands.CreateCylindricalFaceGroupRibbonCmd));

        Assert.Equal(1, shown);
        Assert.Equal(10, fit.Radius, 1);
        Assert.Equal(1, Math.Abs(fit.Axis.z), 6);
        Assert.Equal(7, alongX.Radius, 1);
        Assert.Equal(1, Math.Abs(alongX.Axis.x), 6);
        Assert.Equal(10, tilted.Radius, 1);
        Assert.Equal(1, Math.Abs(tilted.Axis.Dot(new IwVector3d(0.5, 0, Math.Sqrt(0.75)))), 6);
    }

    /// <summary>A sphere of radius 10 in 48 sides and 24 bands, its poles single vertices, as an OBJ file's text.</summary>
    internal static string Sphere()
    {
        var obj = new StringBuilder("v 0 0 -10\nv 0 0 10\n");
        for (int j = 1; j < 24; j++)
            for (int i = 0; i < 48; i++)
            {
                (double z, double r) = (-10 * Math.Cos(j * Math.PI / 24), 10 * Math.Sin(j * Math.PI / 24));
                obj.AppendLine(FormattableString.Invariant($"v {r * Math.Cos(i * Math.PI / 24)} {r * Math.Sin(i * Math.PI / 24)} {z}"));
            }
        int V(int j, int i) => 3 + (j - 1) * 48 + i % 48;
        for (int i = 0; i < 48; i++)
            obj.AppendLine($"f 1 {V(1, i + 1)} {V(1, i)}\nf {V(23, i)} {V(23, i + 1)} 2");
        for (int j = 1; j < 23; j++)
            for (int i = 0; i < 48; i++)
                obj.AppendLine($"f {V(j, i)} {V(j, i + 1)} {V(j + 1, i + 1)} {V(j + 1, i)}");
        return obj.ToString();
    }

    /// <summary>A tube of radius 10 about the z axis in 24 sides, 8 rings of 2.5 high, as an OBJ file's text.</summary>
    internal static string Tube()
    {
        var obj = new StringBuilder();
        for (int k = 0; k <= 8; k++)
            for (int i = 0; i < 24; i++)
                obj.AppendLine(FormattableString.Invariant($"v {10 * Math.Cos(i * Math.PI / 12)} {10 * Math.Sin(i * Math.PI / 12)} {2.5 * k}"));
        for (int v = 0; v < 8 * 24; v++)
            obj.AppendLine($"f {v + 1} {v - v % 24 + (v + 1) % 24 + 1} {v - v % 24 + (v + 1) % 24 + 25} {v + 25}");
        return obj.ToString();
    }

    /// <summary>
    /// The mesh imported, edited and locked for reverse engineering (Lock and Rev Eng): the minimum
    /// and maximum curvatures it leaves on the mesh's vertices.
    /// </summary>
    static (double[] Min, double[] Max) Curvatures(string obj)
    {
        VPGAMeshObject mesh = ImportObj(obj);
        Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
        UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
        UIMeshCommands.ReverseEngineerMeshRibbonCmd.Execute(null);
        GlobalCore.UICallback.EndEditing(false);
        return (mesh.Mesh.VertexCurvaturesMinK.ToArray(), mesh.Mesh.VertexCurvaturesMaxK.ToArray());
    }

    [Fact]
    public void LockAndRevEngGivesTheCurvaturesOfASphereAndATube()
    {
        var (sphere, tube) = app.RunInNewDocument(() => (Curvatures(Sphere()), Curvatures(Tube())));

        Assert.All(sphere.Min.Concat(sphere.Max), k => Assert.InRange(k, 0.08, 0.12));
        // Half way up the tube: round it, and along it.
        Assert.All(tube.Min.Skip(4 * 24).Take(24), k => Assert.InRange(k, 0.09, 0.11));
        Assert.All(tube.Max.Skip(4 * 24).Take(24), k => Assert.InRange(k, -0.02, 0.02));
    }
    /// <summary>
    /// A flat grid's faces made a Planar group, and a grid above it an Offset Plane from that
    /// group, picked by a click on one of its faces: the deviations the panel shows are those of
    /// the new plane, level at the mean height 10 1/3 of the upper grid's rows, which lie 1/3 or
    /// 2/3 from it.
    /// </summary>
    [Fact]
    public void OffsetPlaneShowsTheDeviationsOfItsOwnPlane()
    {
        // Over a flat 16 x 20 grid of 4 x 5 quads at z = 0, a wall along its side y = 20 up to
        // z = 10 and a grid whose rows y = 0, 4, ..., 20 stand at z = 10, 11, 10, 10, 11, 10.
        string obj = string.Concat(Enumerable.Range(0, 60).Select(i => $"v {i % 5 * 4} {i / 5 % 6 * 4} {(i < 30 ? 0 : i / 5 % 3 == 1 ? 11 : 10)}\n"))
            + string.Concat(Enumerable.Range(0, 20).Select(i => i / 4 * 5 + i % 4 + 1).Select(v => $"f {v} {v + 1} {v + 6} {v + 5}\n"))
            + string.Concat(Enumerable.Range(0, 20).Select(i => i / 4 * 5 + i % 4 + 31).Select(v => $"f {v} {v + 5} {v + 6} {v + 1}\n"))
            + string.Concat(Enumerable.Range(26, 4).Select(v => $"f {v} {v + 1} {v + 31} {v + 30}\n"));

        var (max, average) = app.RunInNewDocument(() =>
        {
            using var boxes = MainWindowSession.AnswerMessageBoxes(new List<string>());
            VPGAMeshObject mesh = ImportObj(obj);
            Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
            UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
            UIMeshCommands.ReverseEngineerMeshRibbonCmd.Execute(null);
            // Selects the faces whose corners all stand at heights the test takes.
            void SelectFaces(Func<double, bool> height)
            {
                var faces = AbstractTopologySelection.CreateSelection(mesh.MeshExec, TopologyType.Face);
                var corners = new IwTArray<IwMeshVertex>();
                for (int id = 1; id <= mesh.Mesh.NumberOfFaces; id++)
                {
                    mesh.Mesh.GetFaceFromID(id).GetVertices(corners);
                    if (corners.All(corner => height(corner.Point.z)))
                        faces.Add(id);
                }
                mesh.MeshExec.CurrentSelection = faces;
            }
            SelectFaces(z => z == 0);
            UIMeshCommands.CreatePlanarFaceGroupRibbonCmd.Execute(null);
            mesh.CommandModeManager.CurrentCommandMode.Accept();
            SelectFaces(z => z >= 10);
            UIMeshCommands.CreateOffsetPlanarFaceGroupRibbonCmd.Execute(null);
            var mode = (CreateOffsetPlanarFaceGroupCmdMode)mesh.CommandModeManager.CurrentCommandMode;
            var command = (CreateOffsetPlanarFaceGroupCmd)mode.CurrentCommand;
            // A click on the flat group's last face, id 40 (the import halves each quad): the pixel
            // that the GPU's pick, not here, reads back under the cursor, and the mode's click.
            mesh.UpdateGraphicCache();
            var faces = mesh.GraphicCache.MeshCaches.Single(cache => cache.CacheType == GraphicsCacheObjType.ReferenceFaces);
            PickingExecutive.Instance.PerformPickingAt(0, 0);
            var pixels = (Dictionary<ShaderIBSubset, IwTArray<PickingPixelData>>)typeof(PickingExecutive)
                .GetField("SubsetPixels", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PickingExecutive.Instance);
            pixels[new ShaderIBSubset(faces.Mesh)] = [new PickingPixelData(0, 0, (uint)faces.Mapper.GetCorrespondingMeshIDs(40)[0], 1)];
            mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
            mode.Accept();
            GlobalCore.UICallback.EndEditing(false);
            return (command.MaxDeviation.DistanceInUnits, command.AverageDeviation.DistanceInUnits);
        });

        Assert.Equal(2.0 / 3, max, 6);
        Assert.Equal(4.0 / 9, average, 6);
    }

    /// <summary>
    /// Automatic Grouping (Rev Eng tab, Preview, Accept) run twice on the tube, which is locked for
    /// reverse engineering: the second run's groups replace the first's on the mesh.
    /// </summary>
    [Fact]
    public void AutomaticGroupingRunAgainReplacesTheGroups()
    {
        var (first, second, shown) = app.RunInNewDocument(() =>
        {
            VPGAMeshObject mesh = ImportObj(Tube());
            int Grouped()
            {
                Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
                UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
                if (!mesh.LockedDownForReverseEngineering)
                    UIMeshCommands.ReverseEngineerMeshRibbonCmd.Execute(null);
                UIMeshCommands.AutoFaceGroupingRibbonCmd.Execute(null);
                var mode = (AutoFaceGroupingCmdMode)mesh.CommandModeManager.CurrentCommandMode;
                mode.CurrentCommand.PreviewCommand = true;
                mode.Accept();
                GlobalCore.UICallback.EndEditing(false);
                return mesh.Mesh.FaceGroupContainer.GetFaceGroups().Size;
            }
            return (Grouped(), Grouped(), ((MeshContainerCmd)mesh.ContainerCmd).GetAllMeshFaceGroupObjects().Size);
        });

        Assert.True(first > 0);
        Assert.Equal(first, second);
        Assert.Equal(second, shown);
    }

    /// <summary>
    /// Object ▸ SubD To Mesh on the picked Sub-D box, accepted: each corner of the mesh's faces
    /// names one of its texture coordinates, and its graphics are built.
    /// </summary>
    [Fact]
    public void SubDToMeshOfASubDBoxGivesAMeshWhoseGraphicsBuild()
    {
        var (graphics, textureIndices, textures) = app.RunInNewDocument(() =>
        {
            using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
            VPGASubDObject sub = SubDEditingTests.EditBox();
            GlobalCore.UICallback.EndEditing(false);
            Global.OpenContext.ObjectExec.Select(sub, SelectAction.ClearSelectionListFirst);
            UIComponentTopLevel.OLATPTab.SubDToMeshButton.Command.Execute(null);
            Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
            VPGAMeshObject mesh = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGAMeshObject>().Single();
            return (mesh.IsValid(ValidationTypes.WireGraphics), mesh.Mesh.FaceTextureIndicies.ToArray(), mesh.Mesh.TextureCoordinates.Size);
        });

        Assert.NotEmpty(textureIndices);
        Assert.All(textureIndices, index => Assert.InRange(index, 0, textures - 1));
        Assert.True(graphics);
    }

    /// <summary>
    /// Object ▸ SubD To Mesh with the panel's Use Subdivision ticked, accepted, on the Sub-D that Mesh
    /// To SubD made of a torus mesh (R 8, r 2.5, 20 x 10 quads split in two: 400 triangles) and on a
    /// Sub-D box: each mesh has one normal per vertex, pointing out of the torus's tube (from the
    /// nearest point of its centre circle) and out of the box (from its centre), every index names
    /// one of its vertices, normals and texture coordinates, and its graphics are built.
    /// </summary>
    [Fact]
    public void SubDToMeshWithUseSubdivisionGivesANormalPerVertexAndItsGraphics()
    {
        var meshes = app.RunInNewDocument(() =>
        {
            using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
            var obj = new StringBuilder();
            for (int i = 0; i < 20; i++)
                for (int j = 0; j < 10; j++)
                {
                    (double a, double b) = (i * Math.PI / 10, j * Math.PI / 5);
                    obj.AppendLine(FormattableString.Invariant($"v {(8 + 2.5 * Math.Cos(b)) * Math.Cos(a)} {(8 + 2.5 * Math.Cos(b)) * Math.Sin(a)} {2.5 * Math.Sin(b)}"));
                }
            int V(int i, int j) => i % 20 * 10 + j % 10 + 1;
            for (int i = 0; i < 20; i++)
                for (int j = 0; j < 10; j++)
                    obj.AppendLine($"f {V(i, j)} {V(i + 1, j)} {V(i + 1, j + 1)}\nf {V(i, j)} {V(i + 1, j + 1)} {V(i, j + 1)}");
            Global.OpenContext.ObjectExec.Select(ImportObj(obj.ToString()), SelectAction.ClearSelectionListFirst);
            UIObjectLevelCommands.MeshToSubDCommand.Execute(null);
            var toSubD = (MeshToSubDCmdMode)Global.CommandModeController.CurrentCommandMode;
            MeshToSubDCmd meshToSubD = toSubD.MeshToSubD;
            toSubD.AcceptAndPopCommandMode();
            VPGASubDObject box = SubDEditingTests.EditBox();
            GlobalCore.UICallback.EndEditing(false);
            return new[] { meshToSubD.GetOutputs()[0], box }.Select(sub =>
            {
                Global.OpenContext.ObjectExec.Select(sub, SelectAction.ClearSelectionListFirst);
                UIComponentTopLevel.OLATPTab.SubDToMeshButton.Command.Execute(null);
                var toMesh = (SubDToMeshCmdMode)Global.CommandModeController.CurrentCommandMode;
                toMesh.UseSubdivision = true;
                SubDToMeshCmd subDToMesh = toMesh.SubDToMesh;
                toMesh.AcceptAndPopCommandMode();
                VPGAMeshObject mesh = Assert.IsType<VPGAMeshObject>(Assert.Single(subDToMesh.GetOutputs()));
                return (mesh.Mesh, mesh.IsValid(ValidationTypes.WireGraphics));
            }).ToArray();
        });

        // The outward normal of the torus at p, from the nearest point of its centre circle (R 8),
        // and of the box from its centre.
        Func<IwVector3d, IwVector3d>[] outward = { p => p - new IwVector3d(p.x, p.y, 0) * (8 / Math.Sqrt(p.x * p.x + p.y * p.y)), p => p };
        for (int m = 0; m < 2; m++)
        {
            var (mesh, graphics) = meshes[m];
            Assert.Equal(mesh.VertexPoints.Size, mesh.NormalVectors.Size);
            Assert.All(Enumerable.Range(0, mesh.VertexPoints.Size), i =>
            {
                IwVector3d direction = outward[m](mesh.VertexPoints[i]);
                Assert.True(mesh.NormalVectors[i].Dot(direction) > 0.99 * direction.Length());
            });
            Assert.All(mesh.FaceVertexIndicies.ToArray(), index => Assert.InRange(index, 0, mesh.VertexPoints.Size - 1));
            Assert.All(mesh.FaceNormalIndicies.ToArray(), index => Assert.InRange(index, 0, mesh.NormalVectors.Size - 1));
            Assert.All(mesh.FaceTextureIndicies.ToArray(), index => Assert.InRange(index, 0, mesh.TextureCoordinates.Size - 1));
            Assert.True(graphics);
        }
    }

    /// <summary>
    /// Mesh To SubD on the picked cube mesh, accepted with the panel as it opens (Preview off),
    /// then SubD To Mesh on the Sub-D it made: each result is shown in place of its input (a Sub-D
    /// out of edit shows as its container's B-rep).
    /// </summary>
    [Fact]
    public void MeshToSubDAndSubDToMeshShowTheirResultsInPlaceOfTheirInputs()
    {
        var shown = app.RunInNewDocument(() =>
        {
            using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
            VPGAMeshObject cube = ImportObj(string.Join("\n",
                "v 0 0 0", "v 20 0 0", "v 20 20 0", "v 0 20 0", "v 0 0 20", "v 20 0 20", "v 20 20 20", "v 0 20 20",
                "f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8", ""));
            Global.OpenContext.ObjectExec.Select(cube, SelectAction.ClearSelectionListFirst);
            UIObjectLevelCommands.MeshToSubDCommand.Execute(null);
            var toSubD = (MeshToSubDCmdMode)Global.CommandModeController.CurrentCommandMode;
            MeshToSubDCmd meshToSubD = toSubD.MeshToSubD;
            toSubD.AcceptAndPopCommandMode();
            VPGASubDObject sub = Assert.IsType<VPGASubDObject>(Assert.Single(meshToSubD.GetOutputs()));
            var afterMeshToSubD = (cube.IsNodeVisible, ((AbstractTopLevelCommand)sub.Parent).ResultingGraphicObject.IsNodeVisible);
            Global.OpenContext.ObjectExec.Select(sub, SelectAction.ClearSelectionListFirst);
            UIComponentTopLevel.OLATPTab.SubDToMeshButton.Command.Execute(null);
            var toMesh = (SubDToMeshCmdMode)Global.CommandModeController.CurrentCommandMode;
            SubDToMeshCmd subDToMesh = toMesh.SubDToMesh;
            toMesh.AcceptAndPopCommandMode();
            return (afterMeshToSubD, Assert.IsType<VPGAMeshObject>(Assert.Single(subDToMesh.GetOutputs())).IsNodeVisible);
        });

        // The cube hidden and the Sub-D shown; then the mesh shown.
        Assert.Equal(((false, true), true), shown);
    }

    /// <summary>
    /// A box from min with the given sizes (4 x 4 x 4 from the origin when not given) in 4 x 4 quads
    /// a side, each split in two triangles, as an OBJ file's text.
    /// </summary>
    internal static string GridBox(double[] min = null, double[] size = null)
    {
        (min, size) = (min ?? new double[3], size ?? new double[] { 4, 4, 4 });
        var (points, faces, index) = (new StringBuilder(), new StringBuilder(), new Dictionary<(int, int, int), int>());
        int V(int[] p)
        {
            if (!index.TryGetValue((p[0], p[1], p[2]), out int i))
            {
                index[(p[0], p[1], p[2])] = i = index.Count + 1;
                points.AppendLine(FormattableString.Invariant($"v {min[0] + size[0] * p[0] / 4} {min[1] + size[1] * p[1] / 4} {min[2] + size[2] * p[2] / 4}"));
            }
            return i;
        }
        for (int a = 0; a < 3; a++)
            foreach (int side in new[] { 0, 4 })
                for (int u = 0; u < 4; u++)
                    for (int w = 0; w < 4; w++)
                    {
                        // The corners round the quad, counterclockwise seen from outside.
                        int[] q = new[] { (u, w), (u + 1, w), (u + 1, w + 1), (u, w + 1) }.Select(c =>
                        {
                            int[] p = new int[3];
                            (p[a], p[(a + 1) % 3], p[(a + 2) % 3]) = (side, c.Item1, c.Item2);
                            return V(p);
                        }).ToArray();
                        if (side == 0)
                            Array.Reverse(q);
                        faces.AppendLine($"f {q[0]} {q[1]} {q[2]}\nf {q[0]} {q[2]} {q[3]}");
                    }
        return points.ToString() + faces;
    }

    /// <summary>
    /// The box mesh in edit (the Mesh tab's Edit), the 8 triangles of a row of quads on its top
    /// picked, the tab's Delete, then its Undo: the face counts after each.
    /// </summary>
    [Fact]
    public void UndoOfAMeshDeleteGivesTheDeletedFacesBack()
    {
        var counts = app.RunInNewDocument(() =>
        {
            VPGAMeshObject mesh = ImportObj(GridBox());
            Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
            UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
            int before = mesh.Mesh.NumberOfFaces;
            // The top's row of quads along x = 0..1, picked as clicks on them send them.
            IwMeshFace[] row = Enumerable.Range(0, before).Where(f =>
            {
                var points = new IwTArray<IwVector3d>();
                mesh.Mesh.GetFacePoints(f, points);
                return points.All(p => p.z > 3.999 && p.x < 1.001);
            }).Select(f => new IwMeshFace(mesh.Mesh, f)).ToArray();
            mesh.AddToSelection(row);
            UISubDModelingCommands.GeomDeleteCommand.Execute(null);
            int deleted = mesh.Mesh.NumberOfFaces;
            UISubDModelingCommands.GeomUndoCommand.Execute(null);
            int undone = mesh.Mesh.NumberOfFaces;
            GlobalCore.UICallback.EndEditing(false);
            return (before, row.Length, deleted, undone);
        });

        Assert.Equal((6 * 16 * 2, 8, 192 - 8, 192), counts);
    }

    /// <summary>
    /// A cone of radius 10 and height 20 on the z axis in 32 sides and 4 bands, closed at its apex
    /// and open at its base; or, as a frustum, its lower two bands alone (radius 10 to 5 over 10);
    /// as an OBJ file's text. Either has the half-angle atan(10 / 20).
    /// </summary>
    static string Cone(bool frustum)
    {
        var obj = new StringBuilder();
        int rings = frustum ? 3 : 4;
        for (int k = 0; k < rings; k++)
            for (int i = 0; i < 32; i++)
                obj.AppendLine(FormattableString.Invariant($"v {(10 - 2.5 * k) * Math.Cos(i * Math.PI / 16)} {(10 - 2.5 * k) * Math.Sin(i * Math.PI / 16)} {5 * k}"));
        int V(int k, int i) => k * 32 + i % 32 + 1;
        for (int k = 0; k + 1 < rings; k++)
            for (int i = 0; i < 32; i++)
                obj.AppendLine($"f {V(k, i)} {V(k, i + 1)} {V(k + 1, i + 1)}\nf {V(k, i)} {V(k + 1, i + 1)} {V(k + 1, i)}");
        if (!frustum)
        {
            // The apex, vertex 129.
            obj.AppendLine("v 0 0 20");
            for (int i = 0; i < 32; i++)
                obj.AppendLine($"f {V(3, i)} {V(3, i + 1)} 129");
        }
        return obj.ToString();
    }

    /// <summary>
    /// The conical face group of all the faces (as FitAllFaces gives it) of the cone along z, of the
    /// cone turned apex down onto the axis (1, 2, 2) / 3, and of the frustum turned onto x: each has
    /// the half-angle atan(1 / 2) and its axis.
    /// </summary>
    [Fact]
    public void ConicalFitOfConesOnAndOffTheAxesHasTheirHalfAngleAndAxis()
    {
        // The frame turning z onto -(1, 2, 2) / 3.
        IwVector3d u = new IwVector3d(2, -2, 1) / 3, v = new IwVector3d(2, 1, -2) / 3, a = new IwVector3d(1, 2, 2) / 3;
        var (alongZ, _) = app.RunInNewDocument(() => FitAllFaces<ImplicitCone>(Cone(false), UIMeshCommands.CreateConicalFaceGroupRibbonCmd));
        var (tilted, _) = app.RunInNewDocument(() => FitAllFaces<ImplicitCone>(Moved(Cone(false), (x, y, z) =>
        {
            IwVector3d p = u * x - v * y - a * z;
            return (p.x, p.y, p.z);
        }), UIMeshCommands.CreateConicalFaceGroupRibbonCmd));
        var (alongX, _) = app.RunInNewDocument(() => FitAllFaces<ImplicitCone>(Moved(Cone(true), (x, y, z) => (z, x, y)),
            UIMeshCommands.CreateConicalFaceGroupRibbonCmd));

        double halfAngle = Math.Atan(0.5) * 180 / Math.PI;
        Assert.Equal(halfAngle, alongZ.ConicAngle, 5);
        Assert.Equal(1, Math.Abs(alongZ.Axis.z), 6);
        Assert.Equal(halfAngle, tilted.ConicAngle, 0.1);
        Assert.Equal(1, Math.Abs(tilted.Axis.Dot(a)), 4);
        Assert.Equal(halfAngle, alongX.ConicAngle, 0.1);
        Assert.Equal(1, Math.Abs(alongX.Axis.x), 4);
    }
}
