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

    /// <summary>
    /// A frame job queued in a remote render queue, a worker's part played here (the job's image
    /// written and its status set Done): the batch receiver the remote animation and turntable
    /// renderers wait on hands back the downloaded image.
    /// </summary>
    [Fact]
    public async Task RemoteBatchReceiverHandsBackTheImageOfAFinishedJob()
    {
        string root = Path.Combine(Path.GetTempPath(), "VpgaRemoteQueue_" + Guid.NewGuid().ToString("N"));
        try
        {
            var queue = new RenderQueue(root);
            queue.Initialize();
            var job = new CyclesJob { Name = "Frame 1", Engine = "CYCLES_DIRECT", Width = 144, Height = 80, Samples = 1 };
            await queue.SubmitAsync(job, null);
            string directory = queue.JobDirectory(job.Id);
            Directory.CreateDirectory(Path.Combine(directory, "output"));
            File.WriteAllBytes(Path.Combine(directory, "output", "Frame.png"), [1, 2, 3]);
            RenderQueue.WriteJson(Path.Combine(directory, "status.json"),
                new RenderStatus { State = RenderJobState.Done, Percent = 100, Result = "output/Frame.png" });

            await using var receiver = new RemoteBatchReceiver(queue, [job], Path.Combine(root, "results"), _ => { }, CancellationToken.None);
            string image = await receiver.ReceiveAsync(0, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Equal([1, 2, 3], File.ReadAllBytes(image));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
