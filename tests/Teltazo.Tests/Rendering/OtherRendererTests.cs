using SkiaSharp;
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Rendering;

/// <summary>
/// The other renderer hosts, each through the program's own renderer class: a direct Cycles
/// render through CyclesHeadlessRenderer (scene written, host on its event pipe, the frame
/// composited by the standalone post-processor) against stubs/CyclesHost, a LuxCore render through
/// LuxCoreHeadlessRenderer (controller on a loopback port) against stubs/LuxCoreController, and a
/// KeyShot render
/// through KeyShotRenderer (scene saved, render script run) against stubs/KeyShotHost.
/// </summary>
[Collection(RenderHostCollection.Name)]
public sealed class OtherRendererTests
{
    public OtherRendererTests(RenderHostFixture host) => host.MakeCurrent();

    static BlenderRenderSettings Settings(string engine, RenderCapturePreset preset) => new()
    {
        RenderEngineId = engine,
        CapturePreset = preset,
        Quality = BlenderRenderQuality.Draft,
        ResolutionMode = BlenderResolutionMode.Custom,
        Width = 144,
        Height = 80,
        BackgroundMode = BlenderBackgroundMode.SolidColor,
        GroundPlaneEnabled = false
    };

    [Fact]
    public async Task CyclesRenderThroughItsHostGivesTheComposedImage()
    {
        // The scene's environment is exported as an asset for the host; its pixels are not read
        // here (the stand-in does not light with it).
        string environment = Path.Combine(Path.GetTempPath(), "VpgaRenderTests_environment.hdr");
        File.WriteAllText(environment, "#?RADIANCE\n");
        Global.OpenContext!.m_HDRIImage ??= new Teltazo.Imaging.IwHDRIImage(environment);
        var progress = new List<int>();
        var result = await CyclesHeadlessRenderer.RenderAsync(
            Settings("CYCLES_DIRECT", RenderCapturePreset.Basic),
            (percent, _) => progress.Add(percent), (_, _) => { }, CancellationToken.None);

        using SKBitmap image = SKBitmap.Decode(result.ImageFilePath);
        Assert.Equal((144, 80), (image.Width, image.Height));
        // The host's progress events arrived over the pipe before the post-processing step.
        Assert.Contains(5, progress);
        Assert.Contains(99, progress);
    }

    [Fact]
    public async Task LuxCoreRenderThroughItsControllerWritesTheImage()
    {
        string environment = Path.Combine(Path.GetTempPath(), "VpgaRenderTests_environment.hdr");
        File.WriteAllText(environment, "#?RADIANCE\n");
        Global.OpenContext!.m_HDRIImage ??= new Teltazo.Imaging.IwHDRIImage(environment);

        LuxCoreRenderResult result = await LuxCoreHeadlessRenderer.RenderAsync(
            Settings("LUXCORE", RenderCapturePreset.Basic), null, null, CancellationToken.None);

        using SKBitmap image = SKBitmap.Decode(result.ImageFilePath);
        Assert.Equal((144, 80), (image.Width, image.Height));
    }

    [Fact]
    public async Task KeyShotRenderWritesTheImageAndEveryRequestedPass()
    {
        bool sceneUpdated = false;
        KeyShotRenderResult result = await KeyShotRenderer.RenderActiveSceneAsync(
            Settings(BlenderRenderSettings.KeyShotRenderEngineId, RenderCapturePreset.Basic),
            () => sceneUpdated = true, null, CancellationToken.None);

        Assert.True(sceneUpdated);
        using SKBitmap image = SKBitmap.Decode(result.ImageFilePath);
        Assert.Equal((144, 80), (image.Width, image.Height));
        // Basic asks for Alpha, Depth and Object ID; all three come back and are packed into one EXR.
        Assert.Equal(3, result.AvailablePassCount);
        Assert.True(File.Exists(result.MultilayerExrPath));
        Assert.True(File.Exists(result.ManifestPath));
    }
}
