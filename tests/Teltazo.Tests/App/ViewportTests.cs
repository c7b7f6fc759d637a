using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.Cyborg3D;
using Teltazo.SolidsSharp.Core;
using Teltazo.Tests.Rendering;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.App;

/// <summary>
/// The viewport behind the renderer's stand-in (NativeGraphicsHost's Linux branch), in the main
/// window: pointer input on it reaches the active command, and its frames build the display caches
/// that exports and renders read.
/// </summary>
[Collection("Main window")]
public sealed class ViewportTests(MainWindowSession app)
{
    /// <summary>
    /// The perspective the viewport hands the renderer (Viewport.SetupMatrices): a point seen at
    /// half the view angle above the view axis lies on the top edge of the frame, and one at the
    /// same depth, aspect ratio times as far to the side, on its right edge.
    /// </summary>
    [Fact]
    public void PerspectiveProjectionPutsThePointsAtHalfTheViewAngleOnTheFramesEdges()
    {
        var (x, y) = app.Run(() =>
        {
            Camera camera = Global.ActiveViewport.Camera;
            bool wasPerspective = camera.IsPerspectiveProjection;
            camera.IsPerspectiveProjection = true;
            Teltazo.SolidsSharp.Core.Matrix projection = camera.GetProjectionTransform();
            camera.IsPerspectiveProjection = wasPerspective;
            double depth = 0.5 * (camera.CameraDefinition.ClipPlanes.Min + camera.CameraDefinition.ClipPlanes.Max);
            double up = depth * System.Math.Tan(IwMath.DegreesToRadians(camera.ViewAngle) / 2.0);
            IwVector4d top = projection.TransformCoordinateHomogeneous(new IwVector3d(0.0, up, -depth));
            IwVector4d right = projection.TransformCoordinateHomogeneous(new IwVector3d(up * camera.CameraDefinition.AspectRatio, 0.0, -depth));
            // TransformCoordinateHomogeneous gives the reciprocal of w.
            return (right.x * right.w, top.y * top.w);
        });

        Assert.Equal(1.0, x, 6);
        Assert.Equal(1.0, y, 6);
    }

    [Fact]
    public void BoxPlacedByPressDragAndReleaseInTheViewportExportsAndRenders()
    {
        RenderHostFixture.PointAtStandIns();
        string stl = Path.Combine(Path.GetTempPath(), "viewport-box-" + Path.GetRandomFileName() + ".stl");
        string glb = Path.ChangeExtension(stl, ".glb");
        try
        {
            var (before, placed, facets, corners, rendered) = app.Run(async () =>
            {
                Point At(Control control, double x, double y) => control.TranslatePoint(new Point(x, y), app.Window).Value;
                void Click(Point at, MouseButton button)
                {
                    app.Window.MouseDown(at, button);
                    app.Window.MouseUp(at, button);
                }
                // The ribbon's Box button, pressed through its command: once another test has switched
                // ribbon tabs, the headless ribbon's hit test no longer reaches its buttons.
                BarButton boxButton = UIComponentCreation.CreationTab.FindControl<BarButton>("BrepBoxButton");
                boxButton.Command.Execute(boxButton.CommandParameter);
                var mode = Assert.IsType<VPGABoxCmdMode>(Global.CommandModeController.CurrentCommandMode);
                var box = (CreateBrepBoxCmd)mode.CurrentCommand;
                IwVector3d start = box.GetOrigin();

                // The box follows the pointer onto the view plane; the press fixes it there, and
                // the drag and release that follow end the placement.
                NativeGraphicsHost viewport = ((GraphicsDockingWindow)GlobalCore.UICallback.GetGraphicsWindow()).ViewportHost;
                app.Window.MouseMove(At(viewport, 400, 300));
                app.Window.MouseDown(At(viewport, 400, 300), MouseButton.Left);
                app.Window.MouseMove(At(viewport, 450, 340), RawInputModifiers.LeftMouseButton);
                app.Window.MouseUp(At(viewport, 450, 340), MouseButton.Left);
                IwVector3d origin = box.GetOrigin();
                // The sizes as the Box panel's fields write them (through the command's parameters),
                // then a right click accepts the box.
                box.XLength = new Distance(2.0);
                box.YWidth = new Distance(3.0);
                box.ZHeight = new Distance(4.0);
                Click(At(viewport, 450, 340), MouseButton.Right);

                UISubdApplicationCommands.ExportToFile(stl, false);
                UISubdApplicationCommands.ExportToFile(glb, false);
                double[][] vertices = File.ReadLines(stl).Select(line => line.Trim()).Where(line => line.StartsWith("vertex "))
                    .Select(line => line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(double.Parse).ToArray()).ToArray();
                // The box's extent along each axis, as its corners lie.
                double[] sides = Enumerable.Range(0, 3).Select(axis => vertices.Max(v => v[axis]) - vertices.Min(v => v[axis])).ToArray();
                // The scene's environment, as the render tests give it (the stand-in does not light with it).
                string environment = Path.Combine(Path.GetTempPath(), "VpgaRenderTests_environment.hdr");
                File.WriteAllText(environment, "#?RADIANCE\n");
                Teltazo.Imaging.IwHDRIImage environmentBefore = Global.OpenContext.m_HDRIImage;
                Global.OpenContext.m_HDRIImage ??= new Teltazo.Imaging.IwHDRIImage(environment);
                var settings = new BlenderRenderSettings
                {
                    RenderEngineId = "CYCLES_DIRECT", CapturePreset = RenderCapturePreset.Basic, Quality = BlenderRenderQuality.Draft,
                    ResolutionMode = BlenderResolutionMode.Custom, Width = 64, Height = 48,
                    BackgroundMode = BlenderBackgroundMode.SolidColor, GroundPlaneEnabled = false
                };
                var render = await CyclesHeadlessRenderer.RenderAsync(settings, (_, _) => { }, (_, _) => { }, CancellationToken.None);
                // The document is left as it was for the window's other tests: the stand-in never
                // reached the HDRI pipeline (the program hands each environment it loads to it), so
                // every later frame would throw in StartRender and evaluate nothing.
                Global.OpenContext.m_HDRIImage = environmentBefore;
                return (start, origin, vertices.Length / 3, sides, File.Exists(render.ImageFilePath));
            });

            Assert.NotEqual(before.x, placed.x);
            Assert.Equal(12, facets);
            Assert.Equal(new[] { 2.0, 3.0, 4.0 }, corners.Select(side => System.Math.Round(side, 4)));
            byte[] file = File.ReadAllBytes(glb);
            using JsonDocument json = JsonDocument.Parse(file.AsMemory(20, System.BitConverter.ToInt32(file, 12)));
            JsonElement primitive = json.RootElement.GetProperty("meshes")[0].GetProperty("primitives")[0];
            Assert.Equal(36, json.RootElement.GetProperty("accessors")[primitive.GetProperty("indices").GetInt32()].GetProperty("count").GetInt32());
            // The Cycles host's stand-in is handed the box: with no mesh the scene export refuses.
            Assert.True(rendered);
        }
        finally
        {
            File.Delete(stl);
            File.Delete(glb);
        }
    }

    /// <summary>
    /// A line list in the viewport's primitive list, drawn by the viewport's overlay pass: its
    /// segments join vertices (start, start+1) and (start+2, start+3), also when it starts at the
    /// list's first vertex.
    /// </summary>
    [Fact]
    public void OverlayLineListStartingAtTheFirstVertexDrawsItsOwnVertexPairs()
    {
        IwVector3d[] corners = [new(0.0, 0.0, 0.0), new(1.0, 0.0, 0.0), new(0.0, 2.0, 0.0), new(0.0, 2.0, 3.0)];
        IwVector3f[] drawn = app.Run(() =>
        {
            GraphicsCachePrimitiveList list = Viewport.PrimitiveLists[0];
            list.Clear();
            try
            {
                list.AddPrimitive(new GraphicPrimitive { primitiveType = PrimitiveType.LineList, startVertex = 0, primitiveCount = 2, color = IwColor.FromArgb(255, 255, 0, 0) });
                foreach (IwVector3d corner in corners)
                    list.AddVertex(corner);
                Global.ActiveViewport.DrawOverlay();
                return list.Meshes.SelectMany(mesh => mesh.Mesh.VBMesh.Vertices).ToArray();
            }
            finally
            {
                list.Clear();
            }
        });

        Assert.Equal(corners.Select(c => (c.x, c.y, c.z)), drawn.Select(v => ((double)v.x, (double)v.y, (double)v.z)));
    }
}
