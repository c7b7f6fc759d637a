using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Controls;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.App;

/// <summary>
/// Sub-D editing in the main window: a 10 x 10 x 10 Sub-D box in edit as the ribbon's Sub-D Box
/// makes it, its sub-objects picked as the selection mode sends them (a selection command), and
/// the ribbon's handlers run on it.
/// </summary>
[Collection("Main window")]
public sealed class SubDEditingTests(MainWindowSession app)
{
    /// <summary>
    /// The Sub-D Box handler's steps: a new Sub-D under its container in the active part, the
    /// distributor mode pushed with the Sub-D in edit, and the box command sent (centred on the
    /// origin).
    /// </summary>
    internal static VPGASubDObject EditBox(int segments = 1)
    {
        Global.OpenContext.CleanupBeforeNewCommand();
        var sub = new VPGASubDObject(null, new IwPolyBrep(1e-6), null, true, true) { DisplayMode = SubDDisplayMode.SubDMesh };
        new SubDContainerCmd(Global.OpenContext.ActivePart, sub);
        var distributor = new VPGACommandModeDistributor(sub);
        Global.CommandModeController.ClearCommandStack();
        Global.CurrentEditingObject = sub;
        Global.CommandModeController.PushCommandMode(distributor);
        new CreateBoxCmd(sub.SubDExec)
        {
            InteractiveCreation = false, Placement = new IwAxis2Placement(false), RelativeBoxPosition = IwRelativeBoxPosition.CenterOfBox,
            XLength = new Distance(10), YWidth = new Distance(10), ZHeight = new Distance(10),
            XPosition = new Distance(0), YPosition = new Distance(0), ZPosition = new Distance(0),
            XSegments = segments, YSegments = segments, ZSegments = segments
        }.Send();
        return sub;
    }

    /// <summary>
    /// The Creation tab's Sub-D Box as a user makes it: the sizes typed into the box's panel (each
    /// field and Enter), a click in the viewport's middle to place it (on the construction plane,
    /// its bottom face centred there) and the right button to accept it.
    /// </summary>
    static VPGASubDObject PanelBox(double x, double y, double z) =>
        PanelBox(System.FormattableString.Invariant($"{x}"), System.FormattableString.Invariant($"{y}"), System.FormattableString.Invariant($"{z}"));

    /// <summary>The same with each size typed as the given text.</summary>
    static VPGASubDObject PanelBox(string x, string y, string z)
    {
        UISubDPrimitiveCommands.SubDBoxCommand.Execute(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var sub = (VPGASubDObject)Global.CurrentEditingObject;
        var panel = (Control)((VPGASubDBoxPrimitiveCmdMode)sub.CommandModeManager.CurrentCommandMode).CreateBoxCommand.AttachedUIComponent;
        foreach (var (name, size) in new[] { ("XLength", x), ("YWidth", y), ("ZHeight", z) })
        {
            var field = Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(panel).OfType<WpfParsedUnitNumberBox>().Single(f => f.Name == name);
            field.MyTextBox.Focus();
            field.MyTextBox.Text = "";
            field.MyTextBox.RaiseEvent(new Avalonia.Input.TextInputEventArgs { RoutedEvent = Avalonia.Input.InputElement.TextInputEvent, Text = size });
            field.MyTextBox.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Enter });
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        var mode = (AbstractTopLevelCommandMode)Global.CommandModeController.CurrentCommandMode;
        int cx = (int)(Global.ActiveViewport.Width / 2), cy = (int)(Global.ActiveViewport.Height / 2);
        mode.MouseMoveTopLevel(null, new IwMouseData(cx, cy));
        mode.MouseDownTopLevel(null, new IwMouseData(cx, cy) { LeftButton = true });
        mode.MouseUpTopLevel(null, new IwMouseData(cx, cy) { LeftButton = true });
        mode.MouseUpTopLevel(null, new IwMouseData(cx, cy) { RightButton = true });
        return sub;
    }

    /// <summary>The four cage edges along x, picked: an edge loop through them rings the box at x = 0.</summary>
    static void PickEdgesAlongX(VPGASubDObject sub)
    {
        var edges = new PolyEdgeSelection(sub.SubDExec);
        foreach (IwPolyEdge edge in sub.SubDExec.ControlMesh.GetPolyEdges().Where(e => System.Math.Abs(e.EndPoint.x - e.StartPoint.x) > 1))
            edges.Add(edge.UniqueId);
        sub.SendSelection(edges);
    }

    static int Faces(VPGASubDObject sub) => sub.SubDExec.ControlMesh.GetPolyFaces().Size;

    /// <summary>Picks the cage's faces that pass the test, as clicks on them send them.</summary>
    internal static void PickFaces(VPGASubDObject sub, System.Func<IwPolyFace, bool> which)
    {
        var faces = new PolyFaceSelection(sub.SubDExec);
        foreach (IwPolyFace face in sub.SubDExec.ControlMesh.GetPolyFaces().Where(which))
            faces.Add(face.UniqueId);
        sub.SendSelection(faces);
    }

    /// <summary>Picks the cage's edges that pass the test (one side of each), as clicks on them send them.</summary>
    internal static void PickEdges(VPGASubDObject sub, System.Func<IwPolyEdge, bool> which)
    {
        var edges = new PolyEdgeSelection(sub.SubDExec);
        foreach (IwPolyEdge edge in sub.SubDExec.ControlMesh.GetPolyEdges().Where(e => !e.IsWire() && which(e)))
            edges.Add(edge.UniqueId);
        sub.SendSelection(edges);
    }

    static int OpenEdges(VPGASubDObject sub)
    {
        var open = new IwTArray<IwPolyEdge>();
        sub.SubDExec.ControlMesh.GetLaminaEdges(open);
        return open.Size;
    }

    /// <summary>
    /// A capped cylinder mesh (r 10, h 30, n sides, its side split into rows of quads) imported
    /// from OBJ, Creation's New Sub-D Using Reference on it and the Rev Eng tab's Bounding
    /// Box: a 20 x 20 x 30 cage of six faces in edit.
    /// </summary>
    static VPGASubDObject RevEngBox(int n = 24, int rows = 1)
    {
        var obj = new System.Text.StringBuilder();
        for (int k = 0; k <= rows; k++)
            for (int i = 0; i < n; i++)
                obj.AppendLine(System.FormattableString.Invariant($"v {10 * System.Math.Cos(i * 2 * System.Math.PI / n)} {10 * System.Math.Sin(i * 2 * System.Math.PI / n)} {30.0 * k / rows}"));
        obj.AppendLine("v 0 0 0").AppendLine("v 0 0 30");
        int c = n * (rows + 1);
        for (int i = 1; i <= n; i++)
        {
            for (int k = 0; k < rows; k++)
                obj.AppendLine($"f {k * n + i} {k * n + i % n + 1} {(k + 1) * n + i % n + 1} {(k + 1) * n + i}");
            obj.AppendLine($"f {i % n + 1} {i} {c + 1}").AppendLine($"f {rows * n + i} {rows * n + i % n + 1} {c + 2}");
        }
        return RevEngBox(obj.ToString());
    }

    /// <summary>The OBJ mesh imported, New Sub-D Using Reference on it and Bounding Box: the cage in edit.</summary>
    static VPGASubDObject RevEngBox(string obj)
    {
        Global.OpenContext.ObjectExec.Select(MeshEditingTests.ImportObj(obj), SelectAction.ClearSelectionListFirst);
        UIREPrimitiveCommands.NewSubDUsingReferenceCommand.Execute(null);
        UIRevEngCommands.CreateBoundingBoxCommand.Execute(null);
        return (VPGASubDObject)Global.CurrentEditingObject;
    }

    /// <summary>
    /// Runs a job on the window with its message boxes answered, and then ends the Sub-D edit (its
    /// conversion says that the licence look-up refused) and puts the ribbon back on the tab it
    /// showed, as the window's other tests expect it.
    /// </summary>
    T InEdit<T>(List<string> boxes, System.Func<T> job) => app.Run(() =>
    {
        using var answering = MainWindowSession.AnswerMessageBoxes(boxes);
        Ribbon ribbon = app.Window.FindControl<Ribbon>("ribbon");
        object tab = ribbon.SelectedItem;
        try
        {
            return job();
        }
        finally
        {
            GlobalCore.UICallback.EndEditing(false);
            ribbon.SelectedItem = tab;
        }
    });

    /// <summary>
    /// Create Vertices, a click in the viewport's middle and the right button: the cage gets a
    /// ninth vertex, and the vertex operation reports no failed check.
    /// </summary>
    [Fact]
    public void CreateVerticesByAClickAddsAVertexWithNoFailedCheck()
    {
        var (vertices, failedIn) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            UIRevEngCommands.CreateVerticesCommand.Execute(null);
            var mode = (VPGACreatePolyVerticesCmdMode)sub.CommandModeManager.CurrentCommandMode;
            int x = (int)(Global.ActiveViewport.Width / 2), y = (int)(Global.ActiveViewport.Height / 2);
            var checks = new Sketch.SketchToolTests.KernelCheckListener();
            System.Diagnostics.Trace.Listeners.Add(checks);
            try
            {
                mode.MouseMove(null, new IwMouseData(x, y));
                mode.MouseDown(null, new IwMouseData(x, y) { LeftButton = true });
                mode.MouseDown(null, new IwMouseData(x, y) { RightButton = true });
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(checks);
            }
            return (sub.SubDExec.ControlMesh.GetPolyVertices().Size, checks.FailedIn.ToArray());
        });

        Assert.Equal(9, vertices);
        Assert.DoesNotContain("IwCreatePolyVertexPMO..ctor", failedIn);
    }

    /// <summary>
    /// The ribbon's Insert on the box in edit, a second Sub-D box picked (handed to the pick mode's
    /// callback as its click hands the hit: the GPU pick is not here) and the right button: the
    /// cage has 6 + 6 faces; Undo gives back the box's 6 faces and 8 vertices.
    /// </summary>
    [Fact]
    public void InsertOfASecondSubDBoxFromTheRibbonAddsItsSixFacesAndUndoRemovesThem()
    {
        var (inserted, undone) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject other = EditBox();
            GlobalCore.UICallback.EndEditing(false);
            VPGASubDObject sub = EditBox();
            UISubDModelingCommands.GeomInsertCommand.Execute(null);
            var mode = (TransientObjectSelectionCommandMode)Global.CommandModeController.CurrentCommandMode;
            TransientObjectSelectionCommandMode.UpdateInsertedObjectsEvent(other, out bool _);
            mode.MouseUpTopLevel(null, new IwMouseData(0, 0) { RightButton = true });
            int faces = Faces(sub);
            UISubDModelingCommands.GeomObjectUndo(null, null);
            return (faces, (Faces(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size));
        });

        Assert.Equal(12, inserted);
        Assert.Equal((6, 8), undone);
    }

    /// <summary>
    /// The ribbon's Insert with the box in edit itself picked (it is the Sub-D that the viewport
    /// shows) and the right button: nothing is inserted, and the box is back in edit with its 6 faces.
    /// </summary>
    [Fact]
    public void InsertWithTheBoxInEditPickedLeavesTheBoxInEdit()
    {
        var (inEdit, faces) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            UISubDModelingCommands.GeomInsertCommand.Execute(null);
            var mode = (TransientObjectSelectionCommandMode)Global.CommandModeController.CurrentCommandMode;
            TransientObjectSelectionCommandMode.UpdateInsertedObjectsEvent(sub, out bool _);
            mode.MouseUpTopLevel(null, new IwMouseData(0, 0) { RightButton = true });
            return (Global.CurrentEditingObject == sub, Faces(sub));
        });

        Assert.Equal((true, 6), (inEdit, faces));
    }

    /// <summary>
    /// Ending the edit converts the box with the container's NURBS conversion (the conversion's
    /// own licence look-up refuses and says so, and the conversion goes on): one closed solid of
    /// six faces inside the cage, its smooth limit surface well under the cage's 1000.
    /// </summary>
    [Fact]
    public void EndingTheEditConvertsTheSubDBoxToAClosedNurbsSolid()
    {
        var boxes = new List<string>();
        var (faces, solid, volume) = InEdit(boxes, () =>
        {
            VPGASubDObject sub = EditBox();
            var container = (SubDContainerCmd)sub.Parent;
            container.ConversionType = SubDConversionType.StandardNurbs;
            GlobalCore.UICallback.EndEditing(false);
            IwBrep brep = container.ResultingPartBrep.Brep;
            brep.ComputePreciseProperties(0.01, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
                out double _, out double dVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
            return (brep.GetFaces().Size, brep.IsManifoldSolid(), dVolume);
        });

        Assert.Equal(6, faces);
        Assert.True(solid);
        Assert.InRange(volume, 300.0, 1000.0);
        Assert.Contains(boxes, box => box.StartsWith("No valid Cyborg3D license."));
    }

    /// <summary>
    /// The ribbon's SubD To Brep on the Sub-D picked after its edit, with the given type and
    /// accepted as End Editing accepts it: its result's faces, whether it is closed, and its volume.
    /// </summary>
    static (int, bool, double) ConvertFromRibbon(VPGASubDObject sub, SubDConversionType type)
    {
        GlobalCore.UICallback.EndEditing(false);
        Global.OpenContext.ObjectExec.Select(sub, SelectAction.ClearSelectionListFirst);
        UIBrepModelingCommands.SubDToBrepCommand.Execute(null);
        var mode = (SubDToBrepCmdMode)Global.CommandModeController.CurrentCommandMode;
        SubDToBrepCmd command = mode.SubDToBrep;
        command.ConversionType = type;
        mode.AcceptAndPopCommandMode();
        IwBrep brep = command.ResultingPartBrep.Brep;
        brep.ComputePreciseProperties(0.01, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
            out double _, out double dVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
        return (brep.GetFaces().Size, brep.IsManifoldSolid(), dVolume);
    }

    /// <summary>
    /// The ribbon's SubD To Brep on the Sub-D box picked after its edit, with the NURBS type: its
    /// result is one closed solid of six faces inside the cage.
    /// </summary>
    [Fact]
    public void SubDToBrepFromTheRibbonConvertsThePickedSubDBoxToAClosedNurbsSolid()
    {
        var (faces, solid, volume) = InEdit(new List<string>(), () => ConvertFromRibbon(EditBox(), SubDConversionType.StandardNurbs));

        Assert.Equal(6, faces);
        Assert.True(solid);
        Assert.InRange(volume, 300.0, 1000.0);
    }

    /// <summary>
    /// The panel's other types on the box: one planar face for each Sub-D face gives the cage
    /// itself (volume 1000); one-to-one NURBS and proxy each give a closed solid of six faces.
    /// </summary>
    [Fact]
    public void SubDToBrepOfEachOtherTypeConvertsTheSubDBox()
    {
        var results = InEdit(new List<string>(), () =>
            new[] { SubDConversionType.OneToOnePlanar, SubDConversionType.OneToOneNurbs, SubDConversionType.Proxy }
                .Select(type => ConvertFromRibbon(EditBox(), type)).ToArray());

        Assert.Equal((6, true, 1000.0), (results[0].Item1, results[0].Item2, System.Math.Round(results[0].Item3, 3)));
        Assert.All(results.Skip(1), result => Assert.Equal((6, true), (result.Item1, result.Item2)));
        Assert.All(results.Skip(1), result => Assert.InRange(result.Item3, 300.0, 1000.0));
    }

    /// <summary>
    /// A 20-unit cube read from an OBJ file as a quad Sub-D, converted by the ribbon's SubD To
    /// Brep with the NURBS type: a closed solid of six faces inside the cube.
    /// </summary>
    [Fact]
    public void SubDToBrepConvertsACubeCageReadFromObj()
    {
        var (faces, solid, volume) = app.RunInNewDocument(() =>
        {
            using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
            var sub = Assert.IsType<VPGASubDObject>(MeshEditingTests.ImportObj(string.Join("\n",
                "v 0 0 0", "v 20 0 0", "v 20 20 0", "v 0 20 0", "v 0 0 20", "v 20 0 20", "v 20 20 20", "v 0 20 20",
                "f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8", ""), false));
            return ConvertFromRibbon(sub, SubDConversionType.StandardNurbs);
        });

        Assert.Equal((6, true), (faces, solid));
        Assert.InRange(volume, 2400.0, 8000.0);
    }

    /// <summary>
    /// A 20-unit cube mesh of 12 triangles imported from OBJ, the ribbon's Mesh To SubD on it
    /// and SubD To Brep of its Sub-D with the NURBS type: a closed solid inside the cube.
    /// </summary>
    [Fact]
    public void SubDToBrepConvertsTheMeshToSubDCube()
    {
        var (faces, solid, volume) = app.RunInNewDocument(() =>
        {
            using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
            Global.OpenContext.ObjectExec.Select(MeshEditingTests.ImportObj(string.Join("\n",
                "v 0 0 0", "v 20 0 0", "v 20 20 0", "v 0 20 0", "v 0 0 20", "v 20 0 20", "v 20 20 20", "v 0 20 20",
                "f 1 4 3", "f 1 3 2", "f 5 6 7", "f 5 7 8", "f 1 2 6", "f 1 6 5", "f 2 3 7", "f 2 7 6",
                "f 3 4 8", "f 3 8 7", "f 4 1 5", "f 4 5 8", "")), SelectAction.ClearSelectionListFirst);
            UIObjectLevelCommands.MeshToSubDCommand.Execute(null);
            var mode = (MeshToSubDCmdMode)Global.CommandModeController.CurrentCommandMode;
            MeshToSubDCmd command = mode.MeshToSubD;
            mode.AcceptAndPopCommandMode();
            return ConvertFromRibbon(Assert.IsType<VPGASubDObject>(Assert.Single(command.GetOutputs())), SubDConversionType.StandardNurbs);
        });

        Assert.Equal((24, true), (faces, solid));
        Assert.InRange(volume, 2400.0, 8000.0);
    }

    /// <summary>
    /// Undo and Redo of an extruded face bring the extrusion back, and a segment change of an
    /// edge loop re-runs it with its own edges on the cage its undo restored: the loop stays the
    /// current command and the cage has the 14 faces of a fresh two-segment loop.
    /// </summary>
    [Fact]
    public void RedoOfAnExtrudedFaceAndASegmentChangeOfAnEdgeLoopRunAgain()
    {
        var (extruded, undone, redone, current, looped, twoSegments, loopCurrent) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            SubDExecutive exec = sub.SubDExec;
            var top = new PolyFaceSelection(exec);
            top.Add(exec.ControlMesh.GetPolyFaces().First(face => face.GetPoint().z > 4).UniqueId);
            sub.SendSelection(top);
            new FaceExtrudeCmd(exec) { ExtrudeDistance = new Distance(5) }.Send();
            int extrudedFaces = Faces(sub);
            UISubDModelingCommands.GeomObjectUndo(null, null);
            int undoneFaces = Faces(sub);
            UISubDModelingCommands.GeomObjectRedo(null, null);
            int redoneFaces = Faces(sub);
            bool extrudeCurrent = exec.CommandStack.CurrentCommand is FaceExtrudeCmd;

            sub = EditBox();
            PickEdgesAlongX(sub);
            var loop = new InsertLoopsCmd(sub.SubDExec);
            loop.Send();
            int loopedFaces = Faces(sub);
            loop.NumberSegments = 2;
            loop.UpdateCommandIfInvalid();
            return (extrudedFaces, undoneFaces, redoneFaces, extrudeCurrent, loopedFaces, Faces(sub), sub.SubDExec.CommandStack.CurrentCommand == loop);
        });

        Assert.Equal((10, 6, 10), (extruded, undone, redone));
        Assert.True(current);
        Assert.Equal(10, looped);
        Assert.Equal(14, twoSegments);
        Assert.True(loopCurrent);
    }

    /// <summary>
    /// Extrude of the box's top face by -4 (inward, no offset) moves the new top face down from
    /// 5 to 1, inside the box, and leaves the box's top rim at 5.
    /// </summary>
    [Fact]
    public void ExtrudeOfTheTopFaceByMinus4MovesItInwardTo1()
    {
        double[] heights = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            SubDExecutive exec = sub.SubDExec;
            var top = new PolyFaceSelection(exec);
            top.Add(exec.ControlMesh.GetPolyFaces().First(face => face.GetPoint().z > 4).UniqueId);
            sub.SendSelection(top);
            new FaceExtrudeCmd(exec) { ExtrudeDistance = new Distance(-4), OffsetDistance = new Distance(0) }.Send();
            return exec.ControlMesh.GetPolyVertices().Select(v => System.Math.Round(v.Point.z, 6)).Distinct().OrderBy(z => z).ToArray();
        });

        // The bottom, the new top face's ring and the box's top rim.
        Assert.Equal(new[] { -5.0, 1.0, 5.0 }, heights);
    }

    /// <summary>
    /// Taper of the box's top face from its button, its panel's Taper Amount set to 0.5, and
    /// Accept: the axis runs along the box's x side, so the top face's far edge is widened in y
    /// by half (10 to 15) against its near edge, and the bottom face stays.
    /// </summary>
    [Fact]
    public void TaperOfTheTopFaceByItsPanelTapersIt()
    {
        var (top, bottom) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            SubDExecutive exec = sub.SubDExec;
            var top = new PolyFaceSelection(exec);
            top.Add(exec.ControlMesh.GetPolyFaces().First(face => face.GetPoint().z > 4).UniqueId);
            sub.SendSelection(top);
            UISubDModelingCommands.GeomTaper(null, null);
            var mode = (VPGATaperCmdMode)sub.CommandModeManager.CurrentCommandMode;
            mode.TaperCmd.TaperAmount = 0.5;
            mode.Accept();
            double Width(System.Func<IwVector3d, bool> which)
            {
                IwVector3d[] points = exec.ControlMesh.GetPolyVertices().Select(v => v.Point).Where(which).ToArray();
                return System.Math.Round(points.Max(p => p.y) - points.Min(p => p.y), 6);
            }
            return ((Width(p => p.z > 4 && p.x < 0), Width(p => p.z > 4 && p.x > 0)), (Width(p => p.z < -4 && p.x < 0), Width(p => p.z < -4 && p.x > 0)));
        });

        Assert.Equal((10.0, 15.0), top);
        Assert.Equal((10.0, 10.0), bottom);
    }

    /// <summary>
    /// The same taper with its pivot first dragged to the box's far end (x = 5) and turned to point
    /// back along -x, as a drag of the pivot handle sends it: the taper now widens the top face's
    /// near edge by half (10 to 15) and leaves its far edge as it was.
    /// </summary>
    [Fact]
    public void TaperWithItsPivotDraggedToTheFarEndTapersTowardTheNearEnd()
    {
        var top = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            SubDExecutive exec = sub.SubDExec;
            var top = new PolyFaceSelection(exec);
            top.Add(exec.ControlMesh.GetPolyFaces().First(face => face.GetPoint().z > 4).UniqueId);
            sub.SendSelection(top);
            UISubDModelingCommands.GeomTaper(null, null);
            var mode = (VPGATaperCmdMode)sub.CommandModeManager.CurrentCommandMode;
            // The mode's pivot handle (the latest it made), as the gizmo container holds it.
            TransformGizmo pivot = Global.OpenContext.GizmoObjContainer.GetChildrenRecursive<TransformGizmo>().Last(g => g.GizmoName == "PivotPointGizmo" && g.OwningCommandMode == mode);
            pivot.LocalPlacement = new IwAxis2Placement(new IwVector3d(5, 0, 0), -IwVector3d.UnitX, IwVector3d.UnitY);
            mode.UpdateAxisGizmo(null, pivot, true);
            mode.TaperCmd.TaperAmount = 0.5;
            mode.Accept();
            double Width(System.Func<IwVector3d, bool> which)
            {
                IwVector3d[] points = exec.ControlMesh.GetPolyVertices().Select(v => v.Point).Where(which).ToArray();
                return System.Math.Round(points.Max(p => p.y) - points.Min(p => p.y), 6);
            }
            return (Width(p => p.z > 4 && p.x < 0), Width(p => p.z > 4 && p.x > 0));
        });

        Assert.Equal((15.0, 10.0), top);
    }

    /// <summary>
    /// Copy of the box's top and bottom faces (two separate patches) moved 20 along x, as the
    /// selection mode sends it: both copies, four corners each, land at x 15 to 25 and the box's
    /// eight corners stay at x -5 and 5.
    /// </summary>
    [Fact]
    public void CopyOfTwoSeparateFacesMovesBothCopies()
    {
        var (faces, moved, staying) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickFaces(sub, face => System.Math.Abs(face.GetPoint().z) > 4);
            new CloneSelectedCmd(sub.SubDExec) { Transform = new IwAxis2Placement(new IwVector3d(20, 0, 0)) }.Send();
            IwPolyVertex[] vertices = sub.SubDExec.ControlMesh.GetPolyVertices().ToArray();
            return (Faces(sub), vertices.Count(v => v.Point.x > 14), vertices.Count(v => v.Point.x < 6));
        });

        Assert.Equal((8, 8, 8), (faces, moved, staying));
    }

    /// <summary>
    /// The loop of the box's four top edges picked and Curve Deform: one closed control net of the
    /// panel's 4 control points; every control point picked as the mode's click sends it, dragged 3
    /// up as its drag sends it, and the next redraw: the curve and so the four top corners move 3
    /// up, from z = 5 to 8.
    /// </summary>
    [Fact]
    public void CurveDeformOfTheTopLoopDraggedUpMovesItsCornersUp()
    {
        var (points, heights) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickEdges(sub, edge => edge.StartPoint.z > 4 && edge.EndPoint.z > 4);
            UISubDModelingCommands.CurveDeform(null, null);
            var mode = (VPGACurveDeformCmdMode)sub.CommandModeManager.CurrentCommandMode;
            IwTArray<IwPolyVertex> net = mode.NurbControlSubD.SubDExec.ControlMesh.GetPolyVertices();
            foreach (IwPolyVertex vertex in net)
                mode.NurbControlSubD.SubDExec.SendSelectSubObject(vertex, SelectAction.AddToSelectionList);
            mode.BeginTransform();
            var up = new IwAxis2Placement(new IwVector3d(0, 0, 3));
            mode.UpdateTransform(up, up, new IwAxis2Placement(false));
            mode.EndTransform();
            mode.Render(Global.ActiveViewport);
            var result = (net.Size, sub.SubDExec.ControlMesh.GetPolyVertices().Where(v => v.Point.z > 0).Select(v => System.Math.Round(v.Point.z, 6)).ToArray());
            mode.Accept();
            return result;
        });

        Assert.Equal(4, points);
        Assert.Equal(new[] { 8.0, 8.0, 8.0, 8.0 }, heights);
    }

    /// <summary>
    /// The box's top face deleted (Delete with it picked), one edge of the hole picked and Quad
    /// Fill: the hole is closed with quads and no message; Undo gives back the open box, its bottom
    /// face in place.
    /// </summary>
    [Fact]
    public void QuadFillClosesTheHoleOfADeletedFaceAndUndoRestoresTheBox()
    {
        var boxes = new List<string>();
        var (filled, undone) = InEdit(boxes, () =>
        {
            VPGASubDObject sub = EditBox();
            SubDExecutive exec = sub.SubDExec;
            var top = new PolyFaceSelection(exec);
            top.Add(exec.ControlMesh.GetPolyFaces().First(face => face.GetPoint().z > 4).UniqueId);
            sub.SendSelection(top);
            UISubDModelingCommands.GeomDelete(null, null);
            var hole = new PolyEdgeSelection(exec);
            hole.Add(exec.ControlMesh.GetPolyEdges().First(edge => edge.IsLamina()).UniqueId);
            sub.SendSelection(hole);
            UISubDModelingCommands.SubDQuadFillLaminaLoops(null, null);
            (int, bool, int, bool) Cage()
            {
                IwTArray<IwPolyFace> faces = exec.ControlMesh.GetPolyFaces();
                return (faces.Size, faces.All(face => face.GetNumberOfPolyEdges() == 4),
                    exec.ControlMesh.GetPolyEdges().Count(edge => edge.IsLamina()), faces.Any(face => face.GetPoint().z < -4));
            }
            var filledCage = Cage();
            UISubDModelingCommands.GeomObjectUndo(null, null);
            return (filledCage, Cage());
        });

        Assert.True(filled.Item1 > 5 && filled.Item2 && filled.Item3 == 0, filled.ToString());
        Assert.DoesNotContain(boxes, box => box.StartsWith("Invalid UniqueID"));
        Assert.Equal((5, true, 4, true), undone);
    }

    /// <summary>
    /// A second box sent into the box's cage 20 along x, the two facing faces picked, the Bridge
    /// button and Accept: one closed cage of 12 - 2 + 4 faces with no open edge.
    /// </summary>
    [Fact]
    public void BridgeOfTwoFacingFacesOfTwoBoxesJoinsThemIntoOneClosedCage()
    {
        var (faces, open) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            SubDExecutive exec = sub.SubDExec;
            new CreateBoxCmd(exec)
            {
                InteractiveCreation = false, Placement = new IwAxis2Placement(false), RelativeBoxPosition = IwRelativeBoxPosition.CenterOfBox,
                XLength = new Distance(10), YWidth = new Distance(10), ZHeight = new Distance(10),
                XPosition = new Distance(20), YPosition = new Distance(0), ZPosition = new Distance(0)
            }.Send();
            var facing = new PolyFaceSelection(exec);
            foreach (IwPolyFace face in exec.ControlMesh.GetPolyFaces().Where(face => System.Math.Abs(face.GetPoint().x - 10) < 5.5 && System.Math.Abs(face.GetPoint().x - 10) > 4.5))
                facing.Add(face.UniqueId);
            sub.SendSelection(facing);
            UISubDModelingCommands.SubDBridge(null, null);
            ((AbstractSubObjectCommandMode)sub.CommandModeManager.CurrentCommandMode).Accept();
            return (Faces(sub), exec.ControlMesh.GetPolyEdges().Count(edge => edge.IsLamina()));
        });

        Assert.Equal((14, 0), (faces, open));
    }

    /// <summary>
    /// Mirror across the Front (YZ) construction plane, with nothing picked, of the box ringed at
    /// x = 0: the plane's normal is x and the cage keeps the half on one side of x = 0; Undo gives
    /// the whole cage back and Redo mirrors it again; Subdivide All then subdivides the mirrored
    /// cage.
    /// </summary>
    [Fact]
    public void MirrorAcrossXKeepsHalfTheCageAndRedoesAndSubdivides()
    {
        var (normal, mirrored, undone, redone, subdivided) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            SubDExecutive exec = sub.SubDExec;
            PickEdgesAlongX(sub);
            new InsertLoopsCmd(exec).Send();
            Global.OpenContext.ActiveConstructionPlane = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGAConstructionPlane>()
                .First(plane => System.Math.Abs(plane.NodePlacement.ZAxis.x) > 0.9);
            sub.ClearSelection();
            UISubDModelingCommands.SubDCreateSymmetry(null, null);
            Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
            IwVector3d planeNormal = exec.SymmetryPlane.ZAxis;
            (int, double, double) Cage()
            {
                IwExtent3d extent = exec.ControlMesh.CalculateBoundingBox();
                return (Faces(sub), extent.Min.x, extent.Max.x);
            }
            var mirroredCage = Cage();
            UISubDModelingCommands.GeomObjectUndo(null, null);
            var undoneCage = Cage();
            UISubDModelingCommands.GeomObjectRedo(null, null);
            var redoneCage = Cage();
            int before = Faces(sub);
            UISubDModelingCommands.SubDSubdivideAll(null, null);
            return (planeNormal, mirroredCage, undoneCage, redoneCage, (before, Faces(sub)));
        });

        Assert.Equal(1.0, System.Math.Abs(normal.x), 9);
        Assert.Equal(5, mirrored.Item1);
        Assert.True(mirrored.Item2 > -1e-4 || mirrored.Item3 < 1e-4);
        Assert.Equal((10, -5.0, 5.0), (undone.Item1, System.Math.Round(undone.Item2, 6), System.Math.Round(undone.Item3, 6)));
        Assert.Equal(mirrored, redone);
        Assert.True(subdivided.Item2 > subdivided.Item1, subdivided.ToString());
    }

    /// <summary>
    /// Remove Mirror on the box mirrored across the Front (YZ) construction plane, then Undo: the
    /// mirror it removed is on again.
    /// </summary>
    [Fact]
    public void UndoOfRemoveMirrorTurnsTheMirrorBackOn()
    {
        var (mirrored, removed, undone) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            SubDExecutive exec = sub.SubDExec;
            PickEdgesAlongX(sub);
            new InsertLoopsCmd(exec).Send();
            Global.OpenContext.ActiveConstructionPlane = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGAConstructionPlane>()
                .First(plane => System.Math.Abs(plane.NodePlacement.ZAxis.x) > 0.9);
            sub.ClearSelection();
            UISubDModelingCommands.SubDCreateSymmetry(null, null);
            Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
            IwSymmetryType before = exec.SymmetryType;
            UISubDModelingCommands.RemoveSymmetry(null, null);
            IwSymmetryType after = exec.SymmetryType;
            UISubDModelingCommands.GeomObjectUndo(null, null);
            return (before, after, exec.SymmetryType);
        });

        Assert.NotEqual(IwSymmetryType.NoSymmetry, mirrored);
        Assert.Equal(IwSymmetryType.NoSymmetry, removed);
        Assert.Equal(mirrored, undone);
    }

    /// <summary>
    /// The same Remove Mirror, then End Editing, Save As, Close and Open, and Undo in the opened
    /// Sub-D's edit: the mirror it removed is on again.
    /// </summary>
    [Fact]
    public void UndoOfRemoveMirrorAfterSaveAndOpenTurnsTheMirrorBackOn()
    {
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "p27-" + System.IO.Path.GetRandomFileName() + ".PwrSrf");
        try
        {
            var (mirrored, undone) = app.RunInNewDocument(() =>
            {
                using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
                VPGASubDObject sub = EditBox();
                PickEdgesAlongX(sub);
                new InsertLoopsCmd(sub.SubDExec).Send();
                Global.OpenContext.ActiveConstructionPlane = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGAConstructionPlane>()
                    .First(plane => System.Math.Abs(plane.NodePlacement.ZAxis.x) > 0.9);
                sub.ClearSelection();
                UISubDModelingCommands.SubDCreateSymmetry(null, null);
                Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
                IwSymmetryType before = sub.SubDExec.SymmetryType;
                UISubDModelingCommands.RemoveSymmetry(null, null);
                GlobalCore.UICallback.EndEditing(false);
                UISubdApplicationCommands.SaveCyborgPart(path);
                UISubdApplicationCommands.CloseCurrentDocument();
                UISubdApplicationCommands.OpenFileRibbonCmd.Execute(path);
                VPGASubDObject opened = Global.OpenContext.GetChildrenRecursive<VPGASubDObject>().Single();
                Global.OpenContext.ObjectExec.Select(opened, SelectAction.ClearSelectionListFirst);
                UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
                UISubDModelingCommands.GeomObjectUndo(null, null);
                return (before, opened.SubDExec.SymmetryType);
            });

            Assert.NotEqual(IwSymmetryType.NoSymmetry, mirrored);
            Assert.Equal(mirrored, undone);
        }
        finally { System.IO.File.Delete(path); }
    }

    /// <summary>
    /// The Rev Eng tab's face-group buttons on the cage: Define gives the picked top face a group
    /// of its own, Clear takes it off again, and Clear All clears the two groups defined after it.
    /// </summary>
    [Fact]
    public void RevEngTabFaceGroupButtonsDefineAndClearFaceGroups()
    {
        var (defined, cleared, two, none) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = RevEngBox();
            WPFTabReverseEngineering tab = UIComponentRevEng.RETab;
            int Groups() => sub.SubDExec.ControlMesh.GetPolyFaces().Where(face => face.MaterialID != 0).Select(face => face.MaterialID).Distinct().Count();
            PickFaces(sub, face => face.GetPoint().z > 29);
            tab.DefineFaceGroupButton.Command.Execute(null);
            int definedGroups = Groups();
            tab.ClearFaceGroupsButton.Command.Execute(null);
            int clearedGroups = Groups();
            PickFaces(sub, face => face.GetPoint().z < 1);
            tab.DefineFaceGroupButton.Command.Execute(null);
            PickFaces(sub, face => face.GetPoint().x > 9);
            tab.DefineFaceGroupButton.Command.Execute(null);
            int twoGroups = Groups();
            tab.ClearAllFaceGroupsButton.Command.Execute(null);
            return (definedGroups, clearedGroups, twoGroups, Groups());
        });

        Assert.Equal((1, 0, 2, 0), (defined, cleared, two, none));
    }

    /// <summary>
    /// On the box ringed at z = 0 with its top and bottom deleted, the eight open edges (two open
    /// loops) enable Bridge; with its two front faces deleted too, Glue joins the two runs of open
    /// edges facing each other across the gap: their six vertices become three and only the top
    /// and bottom rims stay open.
    /// </summary>
    [Fact]
    public void BridgeEnablesForTwoOpenLoopsAndGlueJoinsTwoRunsOfOpenEdges()
    {
        var (bridge, open, glue, glued) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickEdges(sub, edge => System.Math.Abs(edge.EndPoint.z - edge.StartPoint.z) > 1);
            new InsertLoopsCmd(sub.SubDExec).Send();
            PickFaces(sub, face => System.Math.Abs(face.GetPoint().z) > 4);
            UISubDModelingCommands.GeomDeleteCommand.Execute(null);
            PickEdges(sub, edge => edge.IsLamina());
            bool bridgeEnabled = UISubDModelingCommands.SubDBridgeCommand.CanExecute(null);
            PickFaces(sub, face => face.GetPoint().y < -4);
            UISubDModelingCommands.GeomDeleteCommand.Execute(null);
            var before = (OpenEdges(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size);
            PickEdges(sub, edge => edge.IsLamina() && System.Math.Abs(edge.EndPoint.z - edge.StartPoint.z) > 1);
            bool glueEnabled = UISubDModelingCommands.SubdGlueEdgeGroupsCommand.CanExecute(null);
            UISubDModelingCommands.SubdGlueEdgeGroupsCommand.Execute(null);
            return (bridgeEnabled, before, glueEnabled, (OpenEdges(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size));
        });

        Assert.True(bridge);
        Assert.Equal((10, 12), open);
        Assert.True(glue);
        Assert.Equal((6, 9), glued);
    }

    /// <summary>
    /// Smart Fill of the 4-edge hole left by the cage's deleted top face, its four open edges
    /// picked: the hole is closed with a quad and the cage is whole again.
    /// </summary>
    [Fact]
    public void SmartFillClosesAFourEdgeHoleWithAQuad()
    {
        var (faces, open, sides) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = RevEngBox();
            PickFaces(sub, face => face.GetPoint().z > 29);
            UISubDModelingCommands.GeomDeleteCommand.Execute(null);
            PickEdges(sub, edge => edge.IsLamina());
            UIComponentRevEng.RETab.SmartFillButton.Command.Execute(null);
            return (Faces(sub), OpenEdges(sub), sub.SubDExec.ControlMesh.GetPolyFaces().Select(face => face.GetNumberOfPolyEdges()).Distinct().Single());
        });

        Assert.Equal((6, 0, 4), (faces, open, sides));
    }

    /// <summary>
    /// Smart Fill of the 8-edge hole left by the four top faces of the cage ringed by two loops
    /// (through the edges along x, then along y), its eight open edges picked: the hole is closed
    /// with quads and the cage is whole again.
    /// </summary>
    [Fact]
    public void SmartFillClosesAnEightEdgeHoleWithQuads()
    {
        var (hole, open, sides) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = RevEngBox();
            PickEdgesAlongX(sub);
            new InsertLoopsCmd(sub.SubDExec).Send();
            PickEdges(sub, edge => System.Math.Abs(edge.EndPoint.y - edge.StartPoint.y) > 1);
            new InsertLoopsCmd(sub.SubDExec).Send();
            PickFaces(sub, face => face.GetPoint().z > 29);
            UISubDModelingCommands.GeomDeleteCommand.Execute(null);
            int holeEdges = OpenEdges(sub);
            PickEdges(sub, edge => edge.IsLamina());
            UIComponentRevEng.RETab.SmartFillButton.Command.Execute(null);
            return (holeEdges, OpenEdges(sub), sub.SubDExec.ControlMesh.GetPolyFaces().Select(face => face.GetNumberOfPolyEdges()).Distinct().Single());
        });

        Assert.Equal((8, 0, 4), (hole, open, sides));
    }

    /// <summary>
    /// The Bounding Box cage's top, +x and -x faces deleted, its eight open edges picked and the
    /// Rev Eng tab's Smart Fill pressed: the cage's faces, vertices, open edges and the one side
    /// count of all its faces.
    /// </summary>
    (int, int, int, int) SmartFillOfTheCurvedEightEdgeHole(System.Func<VPGASubDObject> cage) => InEdit(new List<string>(), () =>
    {
        VPGASubDObject sub = cage();
        PickFaces(sub, face => face.GetPoint().z > 29 || System.Math.Abs(face.GetPoint().x) > 9);
        UISubDModelingCommands.GeomDeleteCommand.Execute(null);
        PickEdges(sub, edge => edge.IsLamina());
        UIComponentRevEng.RETab.SmartFillButton.Command.Execute(null);
        return (Faces(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size, OpenEdges(sub), sub.SubDExec.ControlMesh.GetPolyFaces().Select(face => face.GetNumberOfPolyEdges()).Distinct().Single());
    });

    /// <summary>
    /// Smart Fill of the curved 8-edge hole left by the top, +x and -x faces of the Bounding Box
    /// cage over a 448-triangle cylinder (32 sides in 6 rows), its eight open edges picked: the
    /// hole is closed with three quads and the cage keeps its eight vertices.
    /// </summary>
    [Fact]
    public void SmartFillClosesACurvedEightEdgeHoleWithQuads()
    {
        Assert.Equal((6, 8, 0, 4), SmartFillOfTheCurvedEightEdgeHole(() => RevEngBox(32, 6)));
    }

    /// <summary>
    /// The same hole over the coarse 96-triangle cylinder (24 sides in one row): the mesh point
    /// nearest each corner of the cage is a rim vertex that the cap and the side share, yet the
    /// hole is closed with three quads and the cage keeps its eight vertices.
    /// </summary>
    [Fact]
    public void SmartFillClosesACurvedEightEdgeHoleOverACoarseMeshWithQuads()
    {
        Assert.Equal((6, 8, 0, 4), SmartFillOfTheCurvedEightEdgeHole(() => RevEngBox()));
    }

    /// <summary>
    /// The Bounding Box cage over the 448-triangle cylinder subdivided by the Rev Eng tab's
    /// Subdivide All (24 faces, 26 vertices), its four top faces deleted (20 faces, 25 vertices,
    /// one loop of 8 open edges round the top) and those edges picked, Smart Fill: the hole is
    /// closed with four quads round a new vertex, as before the top faces were deleted.
    /// </summary>
    [Fact]
    public void SmartFillClosesTheTopHoleOfASubdividedBoundingBoxCageWithQuads()
    {
        var filled = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = RevEngBox(32, 6);
            UIComponentRevEng.RETab.SubdivideAllButton.Command.Execute(null);
            PickFaces(sub, face => face.GetPoint().z > 25);
            UISubDModelingCommands.GeomDeleteCommand.Execute(null);
            PickEdges(sub, edge => edge.IsLamina());
            UIComponentRevEng.RETab.SmartFillButton.Command.Execute(null);
            return (Faces(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size, OpenEdges(sub), sub.SubDExec.ControlMesh.GetPolyFaces().Select(face => face.GetNumberOfPolyEdges()).Distinct().Single());
        });

        Assert.Equal((24, 26, 0, 4), filled);
    }

    /// <summary>
    /// Topo Cleanup from its button on the four top faces of the box's 24-face cage (Subdivide
    /// All): the faces are re-covered with quads and no message says that ids were broken. The
    /// new centre vertex lies on the box's axis, the region being symmetric about it (the smoothing
    /// once dropped it 0.058 off).
    /// </summary>
    [Fact]
    public void TopoCleanupOfTheTopFacesOfASubdividedBoxKeepsTheIdsValid()
    {
        var boxes = new List<string>();
        var (faces, offAxis) = InEdit(boxes, () =>
        {
            VPGASubDObject sub = EditBox();
            UISubDModelingCommands.SubDSubdivideAll(null, null);
            double top = sub.SubDExec.ControlMesh.GetPolyFaces().Max(face => face.GetPoint().z);
            PickFaces(sub, face => face.GetPoint().z > top - 1e-6);
            int picked = ((PolyFaceSelection)sub.SubDExec.CurrentSelection).GetSelectedFaces().Size;
            UISubDModelingCommands.SubDTopoCleanupCommand.Execute(null);
            return (picked, sub.SubDExec.ControlMesh.GetPolyVertices().Where(vertex => vertex.Point.z > 0).Min(vertex => System.Math.Sqrt(vertex.Point.x * vertex.Point.x + vertex.Point.y * vertex.Point.y)));
        });

        Assert.Equal(4, faces);
        Assert.True(offAxis < 0.01, $"The centre vertex is {offAxis} off the axis.");
        Assert.DoesNotContain(boxes, box => box != null && box.StartsWith("Invalid UniqueID"));
    }

    /// <summary>
    /// The Sub-D Box panel's sizes typed as an expression: the fields work it out as arithmetic
    /// does (angles in degrees), and the box is a cube of side 12.
    /// </summary>
    [Theory]
    [InlineData("48/2/2")]
    [InlineData("4*-2+20")]
    [InlineData("20-cos(60)*16")]
    [InlineData("arcsin(0.5)*0.4")]
    public void BoxSizeTypedAsAnExpressionIsWorkedOutAsArithmetic(string typed)
    {
        double length = InEdit(new List<string>(), () =>
        {
            IwExtent3d extent = PanelBox(typed, typed, typed).SubDExec.ControlMesh.CalculateBoundingBox();
            return extent.Max.x - extent.Min.x;
        });

        Assert.Equal(12.0, length, 6);
    }

    /// <summary>
    /// Topo Cleanup from its button on six faces of the box's 24-face cage (Subdivide All) at
    /// once, the four top faces and the two upper faces of +x, on the Sub-D Box made from its
    /// panel: it returns within seconds and the cage stays one closed surface (no open edges,
    /// V - E + F = 2, no face of more than 6 sides). The cube's six faces come back as six quads,
    /// F24 V26 E96 (face sides counted); the flat boxes' as ten or eleven faces
    /// (the paver once paved with quad size 0 and the button threw). With
    /// allOfPlusX the four top faces and all four faces of +x. Before, the paving
    /// crossed itself from its second level, and 8 x 30 x 6 never returned, 40 x 20 x 4 threw
    /// KeyNotFoundException and 50 x 12 x 6 left a 21-sided face.
    /// </summary>
    [Theory]
    [InlineData(10, 10, 10, 24, 26, 96)]
    [InlineData(20, 12, 6, 29, 30, 114)]
    [InlineData(24, 14, 6, 29, 30, 114)]
    [InlineData(20, 12, 8, 28, 30, 112)]
    [InlineData(8, 30, 6, 26, 27, 102)]
    [InlineData(40, 20, 4, 29, 29, 112, true)]
    [InlineData(50, 12, 6, 29, 30, 114, true)]
    public void TopoCleanupOfSixFacesOfASubdividedBoxReturnsAClosedCage(double x, double y, double z, int f, int v, int sidesCounted, bool allOfPlusX = false)
    {
        // The program's UI thread is the test's: a clean-up that never returns shows as the wait running out.
        var run = System.Threading.Tasks.Task.Run(() => InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = PanelBox(x, y, z);
            UISubDModelingCommands.SubDSubdivideAll(null, null);
            double top = sub.SubDExec.ControlMesh.GetPolyFaces().Max(face => face.GetPoint().z);
            double right = sub.SubDExec.ControlMesh.GetPolyFaces().Max(face => face.GetPoint().x);
            PickFaces(sub, face => face.GetPoint().z > top - 1e-6 || (face.GetPoint().x > right - 1e-6 && (allOfPlusX || face.GetPoint().z > z / 2)));
            UISubDModelingCommands.SubDTopoCleanupCommand.Execute(null);
            IwPolyBrep cage = sub.SubDExec.ControlMesh;
            int sides = cage.GetPolyFaces().Sum(face => face.GetNumberOfPolyEdges());
            return (Faces(sub), cage.GetPolyVertices().Size, sides, OpenEdges(sub), cage.GetPolyVertices().Size - sides / 2 + Faces(sub), cage.GetPolyFaces().Max(face => face.GetNumberOfPolyEdges()) <= 6);
        }));

        Assert.True(run.Wait(System.TimeSpan.FromMinutes(1)), "Topo Cleanup did not return within a minute.");
        Assert.Equal((f, v, sidesCounted, 0, 2, true), run.Result);
    }

    /// <summary>
    /// On the Bounding Box cage with its top, +x and -x faces deleted, Glue of the -y face's two
    /// open sides (two open edges that share no vertex): the sides are glued at their midline,
    /// which squeezes that face away, leaving the bottom and +y faces with 5 open edges on
    /// 8 - 2 - 1 = 5 vertices (the glued top corner goes with the face) and one wire partner for
    /// each open edge, none left without its radial. Smart Fill of the 5 open edges then says that
    /// it failed and keeps the two faces: the fill's pentagon closes over the +y face's three open
    /// sides, and the paver's cleanup collapses that closed body to nothing.
    /// </summary>
    [Fact]
    public void GlueOfTwoSeparateOpenEdgesJoinsThem()
    {
        var boxes = new List<string>();
        var (enabled, glued, filled) = InEdit(boxes, () =>
        {
            VPGASubDObject sub = RevEngBox();
            PickFaces(sub, face => face.GetPoint().z > 29 || System.Math.Abs(face.GetPoint().x) > 9);
            UISubDModelingCommands.GeomDeleteCommand.Execute(null);
            PickEdges(sub, edge => edge.IsLamina() && edge.StartPoint.y < -9 && System.Math.Abs(edge.EndPoint.z - edge.StartPoint.z) > 1);
            bool glueEnabled = UISubDModelingCommands.SubdGlueEdgeGroupsCommand.CanExecute(null);
            UISubDModelingCommands.SubdGlueEdgeGroupsCommand.Execute(null);
            var wires = new IwTArray<IwPolyEdge>();
            sub.SubDExec.ControlMesh.GetWirePolyEdges(wires);
            var afterGlue = (Faces(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size, OpenEdges(sub), wires.Size, wires.Count(wire => wire.Radial == null));
            PickEdges(sub, edge => edge.IsLamina());
            UIComponentRevEng.RETab.SmartFillButton.Command.Execute(null);
            return (glueEnabled, afterGlue, (Faces(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size, OpenEdges(sub)));
        });

        Assert.True(enabled);
        Assert.Equal((2, 5, 5, 5, 0), glued);
        Assert.Equal((2, 5, 5), filled);
        Assert.Contains(boxes, box => box != null && box.StartsWith("Unknown failure in Smart Fill"));
    }

    /// <summary>
    /// The same Glue on the cage mirrored: bottom, +y and -y faces deleted, the +x face's two
    /// open sides glued (2 faces, 8 - 2 - 1 = 5 vertices, 5 open edges), and Smart Fill of the 5
    /// open edges: the paving comes back as one face with no edges, so the fill says that it
    /// failed and rolls back to the two faces.
    /// </summary>
    [Fact]
    public void SmartFillOfTheHoleLeftByGlueOnTheMirroredCageSaysItFailedAndKeepsTheFaces()
    {
        var boxes = new List<string>();
        var filled = InEdit(boxes, () =>
        {
            VPGASubDObject sub = RevEngBox();
            PickFaces(sub, face => face.GetPoint().z < 1 || System.Math.Abs(face.GetPoint().y) > 9);
            UISubDModelingCommands.GeomDeleteCommand.Execute(null);
            PickEdges(sub, edge => edge.IsLamina() && edge.StartPoint.x > 9 && System.Math.Abs(edge.EndPoint.z - edge.StartPoint.z) > 1);
            UISubDModelingCommands.SubdGlueEdgeGroupsCommand.Execute(null);
            PickEdges(sub, edge => edge.IsLamina());
            UIComponentRevEng.RETab.SmartFillButton.Command.Execute(null);
            return (Faces(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size, OpenEdges(sub));
        });

        Assert.Equal((2, 5, 5), filled);
        Assert.Contains(boxes, box => box != null && box.StartsWith("Unknown failure in Smart Fill"));
    }

    /// <summary>
    /// Erase from the Rev Eng tab's button on the Bounding Box cage's top and +x faces, picked in
    /// that order: the edge between them is dissolved, its two corners with it, and the 20 x 20 x 30
    /// box becomes a closed five-sided prism (two triangles, three quads) on its other six corners.
    /// </summary>
    [Fact]
    public void EraseOfTheTopAndThePlusXFacesOfTheBoundingBoxCageLeavesAClosedPrism()
    {
        var (faces, vertices, open) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = RevEngBox();
            var picks = new PolyFaceSelection(sub.SubDExec);
            picks.Add(sub.SubDExec.ControlMesh.GetPolyFaces().Single(face => face.GetPoint().z > 29).UniqueId);
            picks.Add(sub.SubDExec.ControlMesh.GetPolyFaces().Single(face => face.GetPoint().x > 9).UniqueId);
            sub.SendSelection(picks);
            UIComponentRevEng.RETab.RemoveButton.Command.Execute(null);
            return (Faces(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size, OpenEdges(sub));
        });

        Assert.Equal((5, 6, 0), (faces, vertices, open));
    }

    /// <summary>
    /// On the box with its top and front (-y) faces deleted (6 open edges, 8 vertices), Glue of the
    /// -x face's open top edge and the bottom face's open front edge: each end is paired with the
    /// nearest end of the other edge, so the -x face's open front side, between two paired ends,
    /// closes up and that face is left a triangle: 4 faces, 8 - 2 = 6 vertices, 6 - 2 - 1 = 3 open
    /// edges. Undo gives the open box back, and the same Glue again gives the same cage.
    /// </summary>
    [Fact]
    public void GlueUndoneAndRunAgainJoinsTheEdgesAgain()
    {
        var (glued, undone, again) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickFaces(sub, face => face.GetPoint().z > 4 || face.GetPoint().y < -4);
            UISubDModelingCommands.GeomDeleteCommand.Execute(null);
            (int, int, int) Glue()
            {
                PickEdges(sub, edge => edge.IsLamina() && (edge.StartPoint.z + edge.EndPoint.z > 9 && edge.StartPoint.x + edge.EndPoint.x < -9
                    || edge.StartPoint.z + edge.EndPoint.z < -9 && edge.StartPoint.y + edge.EndPoint.y < -9));
                UISubDModelingCommands.SubdGlueEdgeGroupsCommand.Execute(null);
                return (Faces(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size, OpenEdges(sub));
            }
            var first = Glue();
            UISubDModelingCommands.GeomObjectUndo(null, null);
            var open = (Faces(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size, OpenEdges(sub));
            return (first, open, Glue());
        });

        Assert.Equal((4, 6, 3), glued);
        Assert.Equal((4, 8, 6), undone);
        Assert.Equal((4, 6, 3), again);
    }

    /// <summary>
    /// Relax Selected from its button on the box's picked corner (5, 5, 5), with its panel's
    /// defaults, and Accept: the corner moves to the centroid of its own ring, the three cage
    /// vertices one edge off, (5/3, 5/3, 5/3).
    /// </summary>
    [Fact]
    public void RelaxSelectedMovesAPickedCornerToTheCentroidOfItsOwnRing()
    {
        IwVector3d corner = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            var vertices = new PolyVertexSelection(sub.SubDExec);
            IwPolyVertex vertex = sub.SubDExec.ControlMesh.GetPolyVertices().First(v => v.Point.x > 4 && v.Point.y > 4 && v.Point.z > 4);
            vertices.Add(vertex.UniqueId);
            sub.SendSelection(vertices);
            UISubDModelingCommands.RelaxSelectedCommand.Execute(null);
            ((AbstractSubObjectCommandMode)sub.CommandModeManager.CurrentCommandMode).Accept();
            return vertex.Point;
        });

        Assert.True(corner.DistanceBetween(new IwVector3d(5.0 / 3, 5.0 / 3, 5.0 / 3)) < 1e-6, $"{corner.x}, {corner.y}, {corner.z}");
    }

    /// <summary>
    /// The box's four side faces picked, Make Conical, then Undo: the cage's corners, which the cone
    /// pulled in, are back at (+-5, +-5, +-5).
    /// </summary>
    [Fact]
    public void UndoOfMakeConicalOnTheSideFacesPutsTheCornersBack()
    {
        var (moved, corners) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickFaces(sub, face => System.Math.Abs(face.GetPoint().z) < 1);
            bool OnTheBox(IwVector3d p) => new[] { p.x, p.y, p.z }.All(c => System.Math.Abs(System.Math.Abs(c) - 5) < 1e-6);
            UISubDModelingCommands.SubDMakeConical(null, null);
            bool pulled = !sub.SubDExec.ControlMesh.GetPolyVertices().All(v => OnTheBox(v.Point));
            UISubDModelingCommands.GeomObjectUndo(null, null);
            return (pulled, sub.SubDExec.ControlMesh.GetPolyVertices().Where(v => !OnTheBox(v.Point)).Select(v => v.Point).ToArray());
        });

        Assert.True(moved);
        Assert.Empty(corners);
    }

    /// <summary>
    /// The box's top face picked and the face-style Planar command: the top face, and only it, is
    /// kept planar when smoothed.
    /// </summary>
    [Fact]
    public void FacePlanarMakesThePickedTopFacePlanar()
    {
        var planar = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickFaces(sub, face => face.GetPoint().z > 4);
            UISubDModelingCommands.SubDMakeFacePlanarCommand.Execute(null);
            return sub.SubDExec.ControlMesh.GetPolyFaces().Where(face => face.IsSubDPlanar()).Select(face => face.GetPoint().z).ToArray();
        });

        Assert.Equal(5.0, Assert.Single(planar), 6);
    }

    /// <summary>
    /// Isolate Self Intersections on the 3 x 3 x 3 box whose +x middle face is extruded by -14,
    /// through the -x side to x = -9: the isolated faces are the -x side's middle face that the
    /// spike pierces and the spike's four walls, all inside the spike's column (|y|, |z| under
    /// 5/3). Its button waits for a shrink-wrap tweak table, so the handler is run as the button
    /// runs it.
    /// </summary>
    [Fact]
    public void IsolateSelfIntersectionsIsolatesTheFacesWhereAFaceIsPushedThroughTheBox()
    {
        IwVector3d[] isolated = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox(3);
            PickFaces(sub, face => face.GetPoint().x > 4 && System.Math.Abs(face.GetPoint().y) < 1 && System.Math.Abs(face.GetPoint().z) < 1);
            new FaceExtrudeCmd(sub.SubDExec) { ExtrudeDistance = new Distance(-14), OffsetDistance = new Distance(0) }.Send();
            UISubDModelingCommands.SubDIsolateSelfIntersections(null, null);
            return ((PolyFaceSelection)sub.SubDExec.CurrentSelection).GetSelectedFaces().Select(face => face.GetPoint()).ToArray();
        });

        Assert.Contains(isolated, p => p.DistanceBetween(new IwVector3d(-5, 0, 0)) < 1e-6);
        Assert.Equal(4, isolated.Count(p => System.Math.Abs(p.x + 2) < 1e-6));
        Assert.All(isolated, p => Assert.True(System.Math.Max(System.Math.Abs(p.y), System.Math.Abs(p.z)) < 5.0 / 3 + 1e-6));
    }

    /// <summary>
    /// Subdivide Selected on the box's picked top face: the face becomes four quads and its four
    /// neighbours take the new edge points, and the cage stays closed.
    /// </summary>
    [Fact]
    public void SubdivideSelectedKeepsAClosedCageClosed()
    {
        var (faces, vertices, open) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickFaces(sub, face => face.GetPoint().z > 4);
            UISubDModelingCommands.SubDSubdivideSelectedCommand.Execute(null);
            return (Faces(sub), sub.SubDExec.ControlMesh.GetPolyVertices().Size, OpenEdges(sub));
        });

        Assert.Equal((9, 13, 0), (faces, vertices, open));
    }

    /// <summary>
    /// Subdivide Selected with only a vertex picked subdivides nothing, and its Undo gives back
    /// the box as it was: six faces.
    /// </summary>
    [Fact]
    public void SubdivideSelectedOnAPickedVertexIsUndoneWithoutChange()
    {
        int faces = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            var vertices = new PolyVertexSelection(sub.SubDExec);
            vertices.Add(sub.SubDExec.ControlMesh.GetPolyVertices().First().UniqueId);
            sub.SendSelection(vertices);
            UISubDModelingCommands.SubDSubdivideSelectedCommand.Execute(null);
            UISubDModelingCommands.GeomObjectUndo(null, null);
            return Faces(sub);
        });

        Assert.Equal(6, faces);
    }

    /// <summary>
    /// Align Equal Length on a 10 x 10 x 20 box's top x edge picked first and the 20-long z edge
    /// from its corner: the z edge is cut to 10 from the corner, and the corner and the top edge
    /// it shares stay where they are.
    /// </summary>
    [Fact]
    public void AlignEqualLengthKeepsTheFirstPickedEdgeAndItsCorner()
    {
        var (moved, reference, aligned) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = PanelBox(10, 10, 20);
            var mesh = sub.SubDExec.ControlMesh;
            var points = mesh.GetPolyVertices().Select(v => v.Point).ToList();
            double maxX = points.Max(p => p.x), maxY = points.Max(p => p.y), maxZ = points.Max(p => p.z);
            IwPolyVertex corner = mesh.GetPolyVertices().First(v => v.Point.DistanceBetween(new IwVector3d(maxX, maxY, maxZ)) < 1e-6);
            IwVector3d start = corner.Point;
            IwPolyEdge top = mesh.GetPolyEdges().First(e => e.StartVertex == corner && System.Math.Abs(e.EndPoint.x - maxX) > 1);
            IwPolyEdge side = mesh.GetPolyEdges().First(e => e.StartVertex == corner && System.Math.Abs(e.EndPoint.z - maxZ) > 1);
            var edges = new PolyEdgeSelection(sub.SubDExec);
            edges.Add(top.UniqueId);
            edges.Add(side.UniqueId);
            sub.SendSelection(edges);
            UISubDModelingCommands.SubDMakeEqualLengthAlign(null, null);
            return (corner.Point.DistanceBetween(start), top.Length(), side.Length());
        });

        Assert.True(moved < 1e-6, $"{moved}");
        Assert.Equal(10, reference, 6);
        Assert.Equal(10, aligned, 6);
    }

    /// <summary>
    /// The Sub-D tab's Advanced Triad window opened during an edit and left open when the edit
    /// ends: its Move Static Triad to Selection, with no selection mode left, does nothing.
    /// </summary>
    [Fact]
    public void MoveStaticTriadToSelectionAfterTheEditEndedDoesNothing()
    {
        var error = app.RunInNewDocument(() =>
        {
            using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
            EditBox();
            WpfAdvancedTriadWindow window = null;
            using (Window.WindowOpenedEvent.AddClassHandler(typeof(WpfAdvancedTriadWindow), (w, _) => window = (WpfAdvancedTriadWindow)w))
                UIComponentSubD.SDMTab.AdvancedTriadButton.Command.Execute(null);
            GlobalCore.UICallback.EndEditing(false);
            try
            {
                return Record.Exception(() => Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(window).OfType<Button>()
                    .Single(button => (string)button.Content == "Move Static Triad to Selection")
                    .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)));
            }
            finally
            {
                UIComponentSubD.SDMTab.AdvancedTriadButton.Command.Execute(null);
            }
        });

        Assert.Null(error);
    }

    /// <summary>
    /// The Sub-D Modeling tab's Make Edge Corner on one middle vertical edge of a 3 x 3 x 3
    /// segment box, End Editing, then the Object tab's Clear History with its boxes ticked: both
    /// sides of the edge keep their Crease of strength 100, and the edit opened and ended again
    /// converts it to the creased body End Editing gave before the history went.
    /// </summary>
    [Fact]
    public void ClearHistoryKeepsTheCreaseOfMakeEdgeCorner()
    {
        var (before, creases, after) = app.RunInNewDocument(() =>
        {
            using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
            VPGASubDObject sub = EditBox(3);
            var container = (SubDContainerCmd)sub.Parent;
            (int, bool, double) Converted()
            {
                GlobalCore.UICallback.EndEditing(false);
                IwBrep brep = container.ResultingPartBrep.Brep;
                brep.ComputePreciseProperties(0.01, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
                    out double _, out double dVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
                return (brep.GetFaces().Size, brep.IsManifoldSolid(), dVolume);
            }
            PickEdges(sub, e => e.StartPoint.x > 4 && e.EndPoint.x > 4 && e.StartPoint.y > 4 && e.EndPoint.y > 4
                && System.Math.Abs(e.StartPoint.z + e.EndPoint.z) < 1e-6);
            UISubDModelingCommands.SubDMakeEdgeCornerCommand.Execute(null);
            var made = Converted();
            WpfClearHistoryWindow window = null;
            using (Window.WindowOpenedEvent.AddClassHandler(typeof(WpfClearHistoryWindow), (w, _) => window = (WpfClearHistoryWindow)w))
                UIComponentTopLevel.OLATPTab.ClearHistoryButton.Command.Execute(null);
            window.FindControl<Button>("OkButton").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            int creased = sub.SubDExec.ControlMesh.GetPolyEdges().Count(e => e.FindAttribute((int)IwPolyAttributeIDs.EdgeSubD) is EdgeSubDAttr a
                && a.Style == EdgeSubDStyle.Crease && a.CreaseStrength == 100);
            Global.OpenContext.ObjectExec.Select(sub, SelectAction.ClearSelectionListFirst);
            UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
            return (made, creased, Converted());
        });

        // The creased edge splits the smooth box's faces beside it: 12 faces in place of 6.
        Assert.Equal((12, true), (before.Item1, before.Item2));
        Assert.Equal(2, creases);
        Assert.Equal((before.Item1, before.Item2), (after.Item1, after.Item2));
        Assert.Equal(before.Item3, after.Item3, 6);
    }

    /// <summary>
    /// The Bounding Box cage over a box mesh 24 x 16 x 12 (x -12..12, y -8..8, z 0..12, each side
    /// 4 x 4 quads cut into triangles: MeshEditingTests.GridBox), its top, +x and -x faces deleted
    /// and the 8 open edges picked, Smart Fill: it returns within a minute and the hole is closed
    /// with quads, the cage one closed surface with no holes (V - E + F = 2) of four-sided faces,
    /// and the fill's smoothing puts the cage's vertices back on the mesh: each on the box's surface,
    /// the cage spanning the box (its kept corners not drawn in).
    /// </summary>
    [Fact]
    public void SmartFillOverABoxMeshReturnsClosesTheHoleAndKeepsTheCageOnTheBox()
    {
        // The program's UI thread is the test's: a fill that never returns shows as the wait running out.
        var run = System.Threading.Tasks.Task.Run(() => InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = RevEngBox(MeshEditingTests.GridBox(new double[] { -12, -8, 0 }, new double[] { 24, 16, 12 }));
            PickFaces(sub, face => face.GetPoint().z > 11 || System.Math.Abs(face.GetPoint().x) > 11);
            UISubDModelingCommands.GeomDeleteCommand.Execute(null);
            PickEdges(sub, edge => edge.IsLamina());
            UIComponentRevEng.RETab.SmartFillButton.Command.Execute(null);
            IwPolyBrep cage = sub.SubDExec.ControlMesh;
            int edges = cage.GetPolyFaces().Sum(face => face.GetNumberOfPolyEdges()) / 2;
            // A point's distance from the box's surface: from its nearest side when inside, from the box when outside.
            double offBox = cage.GetPolyVertices().Max(v =>
            {
                IwVector3d p = v.Point;
                double dx = System.Math.Abs(p.x) - 12, dy = System.Math.Abs(p.y) - 8, dz = System.Math.Abs(p.z - 6) - 6;
                return System.Math.Max(dx, System.Math.Max(dy, dz)) <= 0 ? -System.Math.Max(dx, System.Math.Max(dy, dz))
                    : System.Math.Sqrt(System.Math.Pow(System.Math.Max(dx, 0), 2) + System.Math.Pow(System.Math.Max(dy, 0), 2) + System.Math.Pow(System.Math.Max(dz, 0), 2));
            });
            var points = cage.GetPolyVertices().Select(v => v.Point).ToList();
            double[] spans = { points.Max(p => p.x) - points.Min(p => p.x), points.Max(p => p.y) - points.Min(p => p.y), points.Max(p => p.z) - points.Min(p => p.z) };
            return (OpenEdges(sub), cage.GetPolyVertices().Size - edges + cage.GetPolyFaces().Size, offBox,
                string.Join(",", cage.GetPolyFaces().Select(face => face.GetNumberOfPolyEdges())), spans);
        }));

        Assert.True(run.Wait(System.TimeSpan.FromMinutes(1)), "Smart Fill did not return within a minute.");
        Assert.Equal((0, 2), (run.Result.Item1, run.Result.Item2));
        Assert.True(run.Result.Item3 < 1e-6, $"A cage vertex is {run.Result.Item3} off the box.");
        Assert.All(run.Result.Item4.Split(','), sides => Assert.Equal("4", sides));
        // The cage keeps the box's corners: it spans the box's 24 x 16 x 12 within 10 %.
        Assert.All(run.Result.Item5.Zip(new double[] { 24, 16, 12 }), span => Assert.InRange(span.First, 0.9 * span.Second, span.Second + 1e-6));
    }

    /// <summary>
    /// The top edges of the box picked, then the Sub-D tab's Selection Filters window and its
    /// Select Within Group, which gathers the material groups of picked faces: with edges picked
    /// it leaves the selection as it was.
    /// </summary>
    [Fact]
    public void SelectWithinGroupOfTheSelectionFiltersWithEdgesPickedLeavesThem()
    {
        var (before, after) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickEdges(sub, e => e.StartPoint.z > 4 && e.EndPoint.z > 4);
            int picked = ((PolyEdgeSelection)sub.SubDExec.CurrentSelection).GetSelectedEdges().Size;
            WpfSelectionFiltersWindow window = null;
            using (Window.WindowOpenedEvent.AddClassHandler(typeof(WpfSelectionFiltersWindow), (w, _) => window = (WpfSelectionFiltersWindow)w))
                UIComponentSubD.SDMTab.SelectionFiltersButton.Command.Execute(null);
            try
            {
                Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(window).OfType<Button>()
                    .Single(button => (string)button.Content == "Select Within Group")
                    .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            }
            finally
            {
                UIComponentSubD.SDMTab.SelectionFiltersButton.Command.Execute(null);
            }
            return (picked, ((PolyEdgeSelection)sub.SubDExec.CurrentSelection).GetSelectedEdges().Size);
        });

        Assert.True(before > 0);
        Assert.Equal(before, after);
    }

    /// <summary>
    /// The box's top face picked and Detach from its button: the face is copied into a new Sub-D
    /// and taken out of the box, whose cage keeps its other 5 faces.
    /// </summary>
    [Fact]
    public void DetachOfTheTopFaceTakesItOutOfTheBox()
    {
        int faces = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickFaces(sub, face => face.GetPoint().z > 4);
            UISubDModelingCommands.GeomDetachCommand.Execute(null);
            return Faces(sub);
        });

        Assert.Equal(5, faces);
    }

    /// <summary>
    /// The box's top face's four edges given a circle constraint, then its bottom face picked and
    /// Edit Reference from its command: that face carries no constraint, so no constraint mode
    /// opens and the selection mode stays.
    /// </summary>
    [Fact]
    public void EditReferenceOnAFaceWithoutAConstraintOpensNoMode()
    {
        var (constraints, mode) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickEdges(sub, edge => edge.StartPoint.z > 4 && edge.EndPoint.z > 4);
            UISubDModelingCommands.SubDMakeCircularCommand.Execute(null);
            PickFaces(sub, face => face.GetPoint().z < -4);
            UISubDModelingCommands.SubDEditReferenceCommand.Execute(null);
            return (sub.SubDExec.GetAllBrepConstraints()?.Size ?? 0, sub.CommandModeManager.CurrentCommandMode);
        });

        Assert.True(constraints > 0);
        Assert.IsType<VPGASubDSubObjectSelectionCmdMode>(mode);
    }

    /// <summary>
    /// A 0.5 box's top face's two x edges picked (its -y edge first) and Align Linear: the +y
    /// edge's two ends move onto the line of the -y edge, so all four ends are at its y.
    /// </summary>
    [Fact]
    public void AlignLinearOfTwoOppositeShortEdgesPutsThemOnTheFirstEdgesLine()
    {
        double[] ys = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = PanelBox(0.5, 0.5, 0.5);
            var mesh = sub.SubDExec.ControlMesh;
            double top = mesh.GetPolyVertices().Max(v => v.Point.z), minY = mesh.GetPolyVertices().Min(v => v.Point.y);
            IwPolyFace face = mesh.GetPolyFaces().First(f => f.GetPoint().z > top - 1e-6);
            IwPolyEdge[] xEdges = face.GetPolyEdges().Where(e => System.Math.Abs(e.EndPoint.x - e.StartPoint.x) > 0.1).OrderBy(e => e.StartPoint.y).ToArray();
            var edges = new PolyEdgeSelection(sub.SubDExec);
            foreach (IwPolyEdge edge in xEdges)
                edges.Add(edge.UniqueId);
            sub.SendSelection(edges);
            UISubDModelingCommands.SubDMakeLinearAlign(null, null);
            return xEdges.SelectMany(e => new[] { e.StartPoint.y - minY, e.EndPoint.y - minY }).ToArray();
        });

        Assert.All(ys, y => Assert.True(System.Math.Abs(y) < 1e-9, string.Join(", ", ys)));
    }

    /// <summary>
    /// The box's edges all selected (Select All, which leaves no first pick) and Set Length from
    /// its button: its panel opens on the cage, and Accept leaves the box's eight corners as they
    /// were.
    /// </summary>
    [Fact]
    public void SetLengthWithAllEdgesSelectedOpensAndLeavesTheBox()
    {
        var (mode, corners) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            var edges = new PolyEdgeSelection(sub.SubDExec);
            edges.SelectAll();
            sub.SendSelection(edges);
            UISubDModelingCommands.SubDSetLengthDist(null, null);
            object current = sub.CommandModeManager.CurrentCommandMode;
            (current as AbstractSubObjectCommandMode)?.Accept();
            return (current, sub.SubDExec.ControlMesh.GetPolyVertices().Count(v => System.Math.Abs(System.Math.Abs(v.Point.x) - 5) < 1e-9 && System.Math.Abs(System.Math.Abs(v.Point.y) - 5) < 1e-9 && System.Math.Abs(System.Math.Abs(v.Point.z) - 5) < 1e-9));
        });

        Assert.IsType<SubDCommandModes.VPGASetLengthDistCmdMode>(mode);
        Assert.Equal(8, corners);
    }

    /// <summary>
    /// The box's +x +y +z corner picked, the Vertex Editor open and Extrude from its button: the
    /// corner moves out along its normal and the editor's z range shows where it now is; Undo puts
    /// it back at 5 and the editor shows 5 again.
    /// </summary>
    [Fact]
    public void VertexEditorFollowsTheCornerThroughVertexExtrudeAndItsUndo()
    {
        var (extruded, extrudedLabel, undoneLabel) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            var corner = new PolyVertexSelection(sub.SubDExec);
            corner.Add(sub.SubDExec.ControlMesh.GetPolyVertices().Single(v => v.Point.x > 4 && v.Point.y > 4 && v.Point.z > 4).UniqueId);
            sub.SendSelection(corner);
            GlobalCore.UICallback.ToggleVertexEditorWindow();
            WpfVertexEditorWindow editor = Teltazo.Cyborg3D.GlobalUI.VertexEditorWindow;
            try
            {
                UISubDModelingCommands.SubDExtrudeCommand.Execute(null);
                double z = sub.SubDExec.CurrentSelection.GetPolyVertices().Single().Point.z;
                object afterExtrude = editor.ZRangeLabel.Content;
                ((AbstractSubObjectCommandMode)sub.CommandModeManager.CurrentCommandMode).Accept();
                UISubDModelingCommands.GeomObjectUndo(null, null);
                return (z, afterExtrude, editor.ZRangeLabel.Content);
            }
            finally
            {
                GlobalCore.UICallback.ToggleVertexEditorWindow();
            }
        });

        Assert.True(extruded > 5.1, extruded.ToString());
        Assert.Equal("[ " + System.Math.Round(extruded, 2) + " ]", extrudedLabel);
        Assert.Equal("[ 5 ]", undoneLabel);
    }

    /// <summary>
    /// Set Properties' command with its settings as they come (a default fillet distance of 1),
    /// sent on the box's cage as its button sends it: the twelve edges, at 90 degrees, become
    /// creases on both sides, and the command reports no failed check.
    /// </summary>
    [Fact]
    public void SetPropertiesWithItsDefaultsCreasesTheBoxWithNoFailedCheck()
    {
        var (creases, failedIn) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            var checks = new Sketch.SketchToolTests.KernelCheckListener();
            System.Diagnostics.Trace.Listeners.Add(checks);
            try
            {
                new SetAttributesAutoCmd(sub.SubDExec).Send();
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(checks);
            }
            return (sub.SubDExec.ControlMesh.GetPolyEdges().Count(e => e.FindAttribute((int)IwPolyAttributeIDs.EdgeSubD) is EdgeSubDAttr a
                && a.Style == EdgeSubDStyle.Crease), checks.FailedIn.ToArray());
        });

        Assert.Equal(24, creases);
        Assert.DoesNotContain("SetAttributesAutoCmd.ExecuteInternal", failedIn);
    }

    /// <summary>
    /// Mirror, as its mode sends it, on the box ringed at x = 0 with the ring's edges picked, then
    /// Undo: with Keep Larger Portion on the cage keeps the 5 faces on one side of x = 0, and with
    /// it off the 5 faces on the other side.
    /// </summary>
    [Fact]
    public void MirrorWithKeepLargerPortionOffKeepsTheOtherHalf()
    {
        var (larger, other) = InEdit(new List<string>(), () =>
        {
            VPGASubDObject sub = EditBox();
            PickEdgesAlongX(sub);
            new InsertLoopsCmd(sub.SubDExec).Send();
            (int, double, double) Mirror(bool keepLarger)
            {
                PickEdges(sub, e => System.Math.Abs(e.StartPoint.x) < 1e-6 && System.Math.Abs(e.EndPoint.x) < 1e-6);
                new TopoSymmetryCmd(sub.SubDExec) { KeepLargerPortion = keepLarger, ForceAxisAlignment = true, ConstrainVertices = true, MirrorAllBodies = true }.Send();
                IwExtent3d extent = sub.SubDExec.ControlMesh.CalculateBoundingBox();
                var cage = (Faces(sub), System.Math.Round(extent.Min.x, 3), System.Math.Round(extent.Max.x, 3));
                UISubDModelingCommands.GeomObjectUndo(null, null);
                return cage;
            }
            return (Mirror(true), Mirror(false));
        });

        Assert.Equal(5, larger.Item1);
        Assert.True(larger.Item2 == 0 || larger.Item3 == 0, larger.ToString());
        Assert.Equal((5, -larger.Item3, -larger.Item2), other);
    }
}
