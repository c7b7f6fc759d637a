using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Rendering;

/// <summary>
/// Points the render code at the built render host stand-ins and opens a document holding one
/// box, as the application has one open when it renders.
/// </summary>
public sealed class RenderHostFixture : IDisposable
{
    readonly PlatformContextContainer documents;
    readonly PlatformContext document;

    public RenderHostFixture()
    {
        PointAtStandIns();
        Global.PlatformSettings ??= new PlatformSettings();
        documents = new PlatformContextContainer("Rendering tests");
        document = new PlatformContext("Render test", documents);
        MakeCurrent();
        AddBox(document);
    }

    /// <summary>Points the render code at the built render host stand-ins.</summary>
    public static void PointAtStandIns()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Teltazo.slnx")))
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("The repository root was not found.");
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        Environment.SetEnvironmentVariable("BLENDER_EXECUTABLE",
            Path.Combine(root, "stubs", "BlenderHost", "bin", configuration, "net10.0", OperatingSystem.IsWindows() ? "blender.exe" : "blender"));
        Environment.SetEnvironmentVariable("VPGA_CYCLES_HOST",
            Path.Combine(root, "stubs", "CyclesHost", "bin", configuration, "net10.0", OperatingSystem.IsWindows() ? "CyclesHeadlessHost.exe" : "CyclesHeadlessHost"));
        Environment.SetEnvironmentVariable("KEYSHOT_EXECUTABLE",
            Path.Combine(root, "stubs", "KeyShotHost", "bin", configuration, "net10.0", OperatingSystem.IsWindows() ? "keyshot.exe" : "keyshot"));
        Environment.SetEnvironmentVariable("VPGA_LUXCORE_CONTROLLER",
            Path.Combine(root, "stubs", "LuxCoreController", "bin", configuration, "runtime", "LuxCoreController"));
        Environment.SetEnvironmentVariable("VPGA_RENDER_RUNTIME",
            Path.Combine(root, "stubs", "LuxCoreController", "bin", configuration, "runtime", "LuxCoreController"));
    }

    /// <summary>Adds a 2 x 3 x 4 box mesh to the document, with the display cache a render reads.</summary>
    public static VPGAMeshObject AddBox(PlatformContext document)
    {
        var box = new IwPolyBrep(0.001);
        new IwPolyModelerPrimitives(box).CreateBox(2, 3, 4, 1, 1, 1, new IwAxis2Placement(false));
        // The viewport builds display caches as it draws; without one, they are built here.
        var mesh = new VPGAMeshObject(document.GraphicObjContainer, box.CreateMeshStructureFromPolyBrep(false, false));
        mesh.UpdateGraphicCache();
        return mesh;
    }

    /// <summary>
    /// Makes the box's document the open one again (other tests open documents of their own
    /// through the same global), with its render camera.
    /// </summary>
    public PlatformContext MakeCurrent()
    {
        Global.OpenContext = document;
        document.RenderCamera ??= new Camera(true, null);
        return document;
    }

    public void Dispose() => documents.Dispose();
}

/// <summary>
/// The rendering tests share the open document (a global), so they do not run beside tests that
/// open documents of their own.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class RenderHostCollection : ICollectionFixture<RenderHostFixture>
{
    public const string Name = "Render hosts";
}
