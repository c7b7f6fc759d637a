using System;
using System.Linq;
using Avalonia.Input;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.Cyborg3D;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Fillet;

/// <summary>
/// The Fillet command in the main window (MainWindowSession): its ribbon command on the selected
/// solid opens the fillet mode and its panel, the panel's radius box and Active check box fill
/// the group, a click on an edge picks it and the panel's Accept rounds it.
/// </summary>
[Collection("Main window")]
public sealed class FilletCommandTests(MainWindowSession app)
{
    // The vertical edge of the box at its corner with the least (sign -1) or most (sign 1) x + y.
    static IwEdge VerticalEdge(IwBrep brep, int sign) => brep.GetEdges()
        .Where(edge => edge.Vertex.Point.z != edge.GetOtherVertex(edge.Vertex).Point.z)
        .OrderBy(edge => sign * (edge.Vertex.Point.x + edge.Vertex.Point.y)).First();

    [Fact]
    public void TwoFilletsInOneSession_EachOpensItsPanelAndRoundsItsEdge()
    {
        var rounds = app.Run(() =>
        {
            var box = new CreateBrepBoxCmd(Global.OpenContext.ActivePart)
            {
                XLength = new Distance(10), YWidth = new Distance(20), ZHeight = new Distance(30),
                DynamicPlacementMode = false, PostCreationOperation = IwPostCreationOperation.NoOperations
            };
            box.PublicExecuteInternal();
            AbsGeometricObject target = box.GeometryObject;
            var results = new System.Collections.Generic.List<(string panel, bool bound, int faces, bool solid)>();
            foreach (int sign in new[] { -1, 1 })
            {
                Global.OpenContext.ObjectExec.Select(target, SelectAction.ClearSelectionListFirst);
                UIBrepModelingCommands.BrepFilletCommand.Execute(null);
                Dispatcher.UIThread.RunJobs();
                var mode = (FilletCmdMode)Global.CommandModeController.CurrentCommandMode;
                var panel = GlobalUI.EditPanel.CommandParamExpander.Content as WpfFilletGroup;
                mode.Radius = new Distance(DistanceUnits.Inches, 1);
                mode.ActiveFillet = true;
                Global.HitUnderMouse = new SelectionHit
                {
                    hitNode = mode.BrepFilletCommand.OriginalBrepOperand,
                    hitSubObject = VerticalEdge(mode.BrepFilletCommand.OriginalBrepGeometry, sign)
                };
                mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
                Global.HitUnderMouse = null;
                mode.AcceptCmd.Execute(null);
                target = mode.BrepFilletCommand.ResultingPartBrep;
                IwBrep brep = ((VPGABrepObject)target).Brep;
                results.Add((panel?.GetType().Name, ReferenceEquals(panel?.DataContext, mode), brep.GetFaces().Size, brep.IsManifoldSolid()));
            }
            Global.OpenContext.ObjectExec.ClearSelection();
            return results;
        });

        Assert.Equal(new[] { ("WpfFilletGroup", true, 7, true), ("WpfFilletGroup", true, 8, true) }, rounds);
    }

    /// <summary>
    /// One notch of the mouse wheel up steps the fillet radius by one increment: from 150, where
    /// the increment is 10, to 160.
    /// </summary>
    [Fact]
    public void MouseWheelNotchUpFromRadius150_StepsOneIncrementTo160()
    {
        double radius = app.RunInNewDocument(() =>
        {
            var box = new CreateBrepBoxCmd(Global.OpenContext.ActivePart)
            {
                XLength = new Distance(10), YWidth = new Distance(20), ZHeight = new Distance(30),
                DynamicPlacementMode = false, PostCreationOperation = IwPostCreationOperation.NoOperations
            };
            box.PublicExecuteInternal();
            Global.OpenContext.ObjectExec.Select(box.GeometryObject, SelectAction.ClearSelectionListFirst);
            UIBrepModelingCommands.BrepFilletCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            var mode = (FilletCmdMode)Global.CommandModeController.CurrentCommandMode;
            mode.Radius = new Distance(150);
            mode.MouseWheel(null, new IwMouseData(0, 0) { Delta = 120 });
            double stepped = mode.Radius.InUniversal();
            mode.CancelCmd.Execute(null);
            return stepped;
        });

        Assert.Equal(160, radius, 9);
    }

    [Fact]
    public void ThreeCornerEdgesPickedInTurn_RoundToOneClosedSolidOfTenFaces()
    {
        var (faces, closed) = app.RunInNewDocument(() =>
        {
            var box = new CreateBrepBoxCmd(Global.OpenContext.ActivePart)
            {
                XLength = new Distance(10), YWidth = new Distance(10), ZHeight = new Distance(10),
                DynamicPlacementMode = false, PostCreationOperation = IwPostCreationOperation.NoOperations
            };
            box.PublicExecuteInternal();
            Global.OpenContext.ObjectExec.Select(box.GeometryObject, SelectAction.ClearSelectionListFirst);
            UIBrepModelingCommands.BrepFilletCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            var mode = (FilletCmdMode)Global.CommandModeController.CurrentCommandMode;
            mode.Radius = new Distance(DistanceUnits.Inches, 1);
            mode.ActiveFillet = true;
            // The three edges at the corner with the least x + y + z, clicked in turn, with Ctrl
            // held from the second on.
            IwBrep original = mode.BrepFilletCommand.OriginalBrepGeometry;
            IwVertex corner = original.GetVertices().OrderBy(v => v.Point.x + v.Point.y + v.Point.z).First();
            var picks = original.GetEdges().Where(edge => edge.StartVertex == corner || edge.EndVertex == corner).ToList();
            for (int i = 0; i < picks.Count; i++)
            {
                if (i == 1)
                    AvaloniaInputState.Update(new KeyEventArgs { Key = Key.LeftCtrl, KeyModifiers = KeyModifiers.Control }, true);
                Global.HitUnderMouse = new SelectionHit { hitNode = mode.BrepFilletCommand.OriginalBrepOperand, hitSubObject = picks[i] };
                mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
            }
            Global.HitUnderMouse = null;
            AvaloniaInputState.Reset();
            mode.AcceptCmd.Execute(null);
            IwBrep brep = mode.BrepFilletCommand.ResultingPartBrep.Brep;
            return (brep.GetFaces().Size, brep.IsManifoldSolid());
        });

        // The six faces, the three rounds and the corner's blend.
        Assert.Equal(10, faces);
        Assert.True(closed);
    }

    [Fact]
    public void RadiusTooLarge_LeavesTheBoxAsItWas()
    {
        var state = app.RunInNewDocument(() =>
        {
            var box = new CreateBrepBoxCmd(Global.OpenContext.ActivePart)
            {
                XLength = new Distance(10), YWidth = new Distance(10), ZHeight = new Distance(10),
                DynamicPlacementMode = false, PostCreationOperation = IwPostCreationOperation.NoOperations
            };
            box.PublicExecuteInternal();
            var target = (VPGABrepObject)box.GeometryObject;
            Global.OpenContext.ObjectExec.Select(target, SelectAction.ClearSelectionListFirst);
            UIBrepModelingCommands.BrepFilletCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            var mode = (FilletCmdMode)Global.CommandModeController.CurrentCommandMode;
            mode.Radius = new Distance(DistanceUnits.Inches, 20);
            mode.ActiveFillet = true;
            Global.HitUnderMouse = new SelectionHit
            {
                hitNode = mode.BrepFilletCommand.OriginalBrepOperand,
                hitSubObject = VerticalEdge(mode.BrepFilletCommand.OriginalBrepGeometry, -1)
            };
            mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
            Global.HitUnderMouse = null;
            mode.AcceptCmd.Execute(null);
            var visible = Global.OpenContext.ActivePart.GetChildren().OfType<AbstractTopLevelCommand>()
                .SelectMany(command => command.GetChildren().OfType<VPGABrepObject>()).Where(o => o.IsNodeVisible).ToList();
            return (target.IsNodeVisible, target.Brep.GetFaces().Size, visible.Count, mode.BrepFilletCommand.IsDisposed);
        });

        Assert.Equal((true, 6, 1, true), state);
    }

    // A cylinder r 5 h 10 placed from the Creation tab's cylinder button, its bottom (top false)
    // or top circular edge picked in the Fillet and rounded by the radius: the result's volume
    // (ComputePreciseProperties at 0.0002; at 0.001 its figure strays by up to 0.05 with the
    // knots of the round) and whether it is closed.
    static (double volume, bool closed) FilletCylinderEdge(bool top, double radius)
    {
        Teltazo.Tests.Documents.DocumentFileWindowTests.Place<CreateBrepCylinderCmd>(UIBrepModelingCommands.CreateCylinderCommand, cylinder =>
        {
            cylinder.Radius = new Distance(5); cylinder.Height = new Distance(10);
        });
        Global.OpenContext.ObjectExec.Select(Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Last(), SelectAction.ClearSelectionListFirst);
        UIBrepModelingCommands.BrepFilletCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var mode = (FilletCmdMode)Global.CommandModeController.CurrentCommandMode;
        mode.Radius = new Distance(DistanceUnits.Inches, radius);
        mode.ActiveFillet = true;
        var circles = mode.BrepFilletCommand.OriginalBrepGeometry.GetEdges()
            .Where(edge => edge.Vertex == edge.GetOtherVertex(edge.Vertex)).OrderBy(edge => edge.Vertex.Point.z);
        Global.HitUnderMouse = new SelectionHit
        {
            hitNode = mode.BrepFilletCommand.OriginalBrepOperand,
            hitSubObject = top ? circles.Last() : circles.First()
        };
        mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
        Global.HitUnderMouse = null;
        mode.AcceptCmd.Execute(null);
        IwBrep brep = mode.BrepFilletCommand.ResultingPartBrep.Brep;
        brep.ComputePreciseProperties(0.0002, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
            out double _, out double volume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
        return (volume, brep.IsManifoldSolid());
    }

    // The cylinder's volume less the ring the round takes off its edge (Pappus: the section
    // r^2 (1 - pi/4) about the axis at 5 - r + r / (6 (1 - pi/4))).
    static double RoundedCylinderVolume(double r) =>
        Math.PI * 25 * 10 - 2 * Math.PI * ((5 - r) * r * r * (1 - Math.PI / 4) + r * r * r / 6);

    [Theory]
    [InlineData(false, 2)]
    [InlineData(true, 1)]
    public void CircularEdgeOfACylinderRounded_IsClosedAndHasTheRoundedVolume(bool top, double radius)
    {
        var (volume, closed) = app.RunInNewDocument(() => FilletCylinderEdge(top, radius));

        Assert.True(closed);
        Assert.Equal(RoundedCylinderVolume(radius), volume, 0.05);
    }

    // Box 10 from the Creation tab's box button; its vertical edge at the least x + y rounded by
    // 2, then in a second Fillet the bottom edge running from that corner along y. The two
    // rounds meet along a quarter ellipse: the box less the two quarter-round prisms
    // (r^2 (1 - pi/4) by 10 each), their overlap at the corner (16 - 8/3 - 4 pi) counted once.
    [Fact]
    public void BottomEdgeRoundedAfterTheVerticalEdgeItRunsInto_IsClosedAndHasTheMitredVolume()
    {
        var (volume, closed) = app.RunInNewDocument(() =>
        {
            Teltazo.Tests.Documents.DocumentFileWindowTests.Place<CreateBrepBoxCmd>(UIBrepModelingCommands.CreateBoxCommand, box =>
            {
                box.XLength = new Distance(10); box.YWidth = new Distance(10); box.ZHeight = new Distance(10);
            });
            IwBrep brep = null;
            for (int i = 0; i < 2; i++)
            {
                Global.OpenContext.ObjectExec.Select(Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Last(), SelectAction.ClearSelectionListFirst);
                UIBrepModelingCommands.BrepFilletCommand.Execute(null);
                Dispatcher.UIThread.RunJobs();
                var mode = (FilletCmdMode)Global.CommandModeController.CurrentCommandMode;
                mode.Radius = new Distance(DistanceUnits.Inches, 2);
                mode.ActiveFillet = true;
                IwBrep original = mode.BrepFilletCommand.OriginalBrepGeometry;
                double xMin = original.GetVertices().Min(v => v.Point.x), zMin = original.GetVertices().Min(v => v.Point.z);
                Global.HitUnderMouse = new SelectionHit
                {
                    hitNode = mode.BrepFilletCommand.OriginalBrepOperand,
                    hitSubObject = i == 0 ? VerticalEdge(original, 1) : original.GetEdges().First(edge =>
                        new[] { edge.Vertex, edge.GetOtherVertex(edge.Vertex) }.All(v => Math.Abs(v.Point.x - xMin) < 1e-6 && Math.Abs(v.Point.z - zMin) < 1e-6))
                };
                mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
                Global.HitUnderMouse = null;
                mode.AcceptCmd.Execute(null);
                brep = mode.BrepFilletCommand.ResultingPartBrep.Brep;
            }
            brep.ComputePreciseProperties(0.001, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
                out double _, out double volume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
            return (volume, brep.IsManifoldSolid());
        });

        Assert.True(closed);
        Assert.Equal(1000 - 2 * 10 * 4 * (1 - Math.PI / 4) + (16 - 8.0 / 3 - 4 * Math.PI), volume, 0.05);
    }

    // A circle r 5 about the origin (its command) extruded by 10, less a box 10 from x = 2 (the
    // Boolean command, Subtract, the box added as a click on it adds it), or with side -1 from
    // x = -2 to -12, which leaves the circle's seam (5, 0, z) on the cut's wall.
    static void CylinderCutByABox(int side = 1)
    {
        Teltazo.Tests.Commands.CreationCommandTests.SelectedCircleSketch(5, 0, 0, 0, SelectAction.ClearSelectionListFirst);
        UIBrepModelingCommands.ExtrudeSketchCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var extrude = (ExtrudeSketchCmd)Global.CommandModeController.CurrentCommandMode.CurrentCommand;
        extrude.PostCreationOperation = IwPostCreationOperation.NoOperations;
        extrude.DistanceUp = new Distance(10);
        Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
        var box = new CreateBrepBoxCmd(Global.OpenContext.ActivePart)
        {
            XLength = new Distance(10), YWidth = new Distance(10), ZHeight = new Distance(10), OriginX = new Distance(7 * side),
            DynamicPlacementMode = false, PostCreationOperation = IwPostCreationOperation.NoOperations
        };
        box.PublicExecuteInternal();
        Global.OpenContext.ObjectExec.Select(extrude.GetSingleChild<VPGABrepObject>(), SelectAction.ClearSelectionListFirst);
        UIBrepModelingCommands.BrepBooleanCommand.Execute(null);
        var boolean = (BooleanCmdMode)Global.CommandModeController.CurrentCommandMode;
        boolean.BooleanOperation = IwBooleanOperationType.Difference;
        box.GeometryObject.IsNodeVisible = false;
        boolean.GetCurrentBooleanGroup().m_operatorsUniqueIDs.Add(box.GeometryObject.UniqueGUID);
        boolean.BrepBoolean.AddInput(box.GeometryObject);
        boolean.PreviewCommandOff();
        boolean.PreviewCommandOn();
        boolean.AcceptAndPopCommandMode();
    }

    // The cylinder cut by the box (CylinderCutByABox(side)), the Fillet on it with radius 1, the
    // edge whose middle passes the test picked as the mode's MouseUp takes a hit, Accept: the
    // result's precise volume and whether it is closed.
    static (double, bool) CylinderCutByABoxRoundedByOne(int side, Func<IwVector3d, bool> isPickedEdgesMiddle)
    {
        CylinderCutByABox(side);
        Global.OpenContext.ObjectExec.Select(Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Last(), SelectAction.ClearSelectionListFirst);
        UIBrepModelingCommands.BrepFilletCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var mode = (FilletCmdMode)Global.CommandModeController.CurrentCommandMode;
        mode.Radius = new Distance(DistanceUnits.Inches, 1);
        mode.ActiveFillet = true;
        Global.HitUnderMouse = new SelectionHit
        {
            hitNode = mode.BrepFilletCommand.OriginalBrepOperand,
            hitSubObject = mode.BrepFilletCommand.OriginalBrepGeometry.GetEdges().First(edge =>
            {
                edge.Curve.EvaluatePoint(edge.Interval.Evaluate(0.5), out IwVector3d middle);
                return isPickedEdgesMiddle(middle);
            })
        };
        mode.MouseUp(null, new IwMouseData(0, 0) { LeftButton = true });
        Global.HitUnderMouse = null;
        mode.AcceptCmd.Execute(null);
        IwBrep brep = mode.BrepFilletCommand.ResultingPartBrep.Brep;
        brep.ComputePreciseProperties(0.001, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
            out double _, out double volume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
        return (volume, brep.IsManifoldSolid());
    }

    // The cylinder cut by the box (CylinderCutByABox) on either side; the cut's top straight edge
    // rounded by 1. With the seam on the wall (side -1) the wall is two faces on one surface,
    // parted by the seam edge. The round runs into the cylinder at both ends: the cut cylinder
    // less the section (1 - sqrt(1 - (x - 1)^2)) for x in 1..2 taken along the chord 2 sqrt(25 - x^2).
    [Theory]
    [InlineData(1)]
    [InlineData(-1)]
    public void TopStraightEdgeOfACylinderCutByABoxRoundedByOne_IsClosedAndHasTheRoundedVolume(int side)
    {
        var (volume, closed) = app.RunInNewDocument(() => CylinderCutByABoxRoundedByOne(side,
            middle => Math.Abs(middle.x - 2 * side) < 1e-6 && Math.Abs(middle.z - 10) < 1e-6));

        double round = Enumerable.Range(0, 10000).Select(i => 1 + (i + 0.5) / 10000)
            .Sum(x => (1 - Math.Sqrt(1 - (x - 1) * (x - 1))) * 2 * Math.Sqrt(25 - x * x) / 10000);
        Assert.True(closed);
        Assert.Equal(10 * (25 * Math.PI - 25 * Math.Acos(0.4) + 2 * Math.Sqrt(21)) - round, volume, 0.05);
    }

    // The cylinder cut by the box (CylinderCutByABox), its top arc (top face and wall, from
    // (2, -sqrt 21, 10) round by -x to (2, sqrt 21, 10)) rounded by 1 in the Fillet, Accept, off the
    // test's thread: it returns within a minute with a closed solid, the cut less the ring section
    // (rho 4..5, z 9..10 outside the circle r 1 about (4, 9)) over the arc's angle 2 pi - 2 acos(2 / rho).
    [Fact]
    public void TopArcOfACylinderCutByABoxRoundedByOne_IsClosedAndHasTheRoundedVolume()
    {
        var run = System.Threading.Tasks.Task.Run(() => app.RunInNewDocument(() => CylinderCutByABoxRoundedByOne(1,
            middle => middle.x < 0 && Math.Abs(middle.z - 10) < 1e-6)));

        Assert.True(run.Wait(TimeSpan.FromMinutes(1)), "The arc's fillet did not return within a minute.");
        double round = Enumerable.Range(0, 10000).Select(i => 4 + (i + 0.5) / 10000)
            .Sum(rho => (1 - Math.Sqrt(1 - (rho - 4) * (rho - 4))) * rho * (2 * Math.PI - 2 * Math.Acos(2 / rho)) / 10000);
        Assert.True(run.Result.Item2);
        Assert.Equal(10 * (25 * Math.PI - 25 * Math.Acos(0.4) + 2 * Math.Sqrt(21)) - round, run.Result.Item1, 0.5);
    }

    // The cylinder cut by the box (CylinderCutByABox), the Fillet command on the cut and its
    // panel's Cancel: only the cut is left shown, the cylinder and the box it was made of hidden
    // (the cylinder less the segment beyond x = 2, 10 (25 pi - 25 acos 0.4 + 2 sqrt 21)).
    [Fact]
    public void FilletCancelledOnACylinderCutByABox_LeavesOnlyTheCutShown()
    {
        double[] shown = app.RunInNewDocument(() =>
        {
            CylinderCutByABox();
            Global.OpenContext.ObjectExec.Select(Global.OpenContext.GetChildrenRecursive<VPGARealBrepObject>().Last(), SelectAction.ClearSelectionListFirst);
            UIBrepModelingCommands.BrepFilletCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            ((FilletCmdMode)Global.CommandModeController.CurrentCommandMode).CancelCmd.Execute(null);
            return Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false)
                .Select(item => AssemblyTransforms.BrepDefinition(item)?.Brep).Where(brep => brep != null).Select(brep =>
                {
                    brep.ComputePreciseProperties(0.001, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
                        out double _, out double volume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
                    return volume;
                }).ToArray();
        });

        Assert.Equal(10 * (25 * Math.PI - 25 * Math.Acos(0.4) + 2 * Math.Sqrt(21)), Assert.Single(shown), 0.05);
    }
}
