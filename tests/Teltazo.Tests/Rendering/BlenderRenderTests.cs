using SkiaSharp;
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Rendering;

/// <summary>
/// Renders an open document through 004's BlenderHeadlessRenderer against the Blender stand-in
/// (stubs/BlenderHost) and post-processes the result through RenderPostProcessor, whose
/// standalone compositor is the LuxCore runtime stand-in (stubs/LuxCoreController).
/// </summary>
[Collection(RenderHostCollection.Name)]
public sealed class BlenderRenderTests
{
    public BlenderRenderTests(RenderHostFixture host) => host.MakeCurrent();

    static BlenderRenderSettings Settings(RenderCapturePreset preset) => new()
    {
        RenderEngineId = BlenderRenderSettings.BlenderCyclesRenderEngineId,
        CapturePreset = preset,
        Quality = BlenderRenderQuality.Draft,
        ResolutionMode = BlenderResolutionMode.Custom,
        Width = 160,
        Height = 96,
        BackgroundMode = BlenderBackgroundMode.SolidColor,
        GroundPlaneEnabled = false
    };

    [Fact]
    public async Task RenderWritesTheImageOfTheRequestedSizeWithItsLayerManifest()
    {
        var result = await BlenderHeadlessRenderer.RenderAsync(
            Settings(RenderCapturePreset.Product), null, null, CancellationToken.None);

        using SKBitmap image = SKBitmap.Decode(result.ImageFilePath);
        Assert.Equal((160, 96), (image.Width, image.Height));
        Assert.True(File.Exists(Path.ChangeExtension(result.ImageFilePath, ".postprocess.json")));
    }

    [Fact]
    public async Task PostProcessingAppliesExposureAndOnePassStrength()
    {
        var settings = Settings(RenderCapturePreset.Production);
        var result = await BlenderHeadlessRenderer.RenderAsync(settings, null, null, CancellationToken.None);
        string manifest = Path.ChangeExtension(result.ImageFilePath, ".postprocess.json");

        var neutral = BlenderPostProcessSettings.FromRenderSettings(settings.ResolvedCopy());
        var brighter = BlenderPostProcessSettings.FromRenderSettings(settings.ResolvedCopy());
        brighter.Exposure = 1.0;
        var withoutDiffuse = BlenderPostProcessSettings.FromRenderSettings(settings.ResolvedCopy());
        withoutDiffuse.SetRenderPassStrengthPercent("DiffuseDirect", 0.0);

        var (neutralRed, neutralMean) = Measure(await RenderPostProcessor.PostProcessAsync(manifest, neutral, null, false, CancellationToken.None));
        var (_, brighterMean) = Measure(await RenderPostProcessor.PostProcessAsync(manifest, brighter, null, false, CancellationToken.None));
        var (diffuseRed, _) = Measure(await RenderPostProcessor.PostProcessAsync(manifest, withoutDiffuse, null, false, CancellationToken.None));

        // One stop more light brightens the whole frame; dropping the diffuse pass takes the
        // model's red body colour out and leaves its grey highlight.
        Assert.True(brighterMean > neutralMean * 1.25, $"{brighterMean} <= {neutralMean} × 1.25");
        Assert.True(diffuseRed < neutralRed - 40, $"{diffuseRed} >= {neutralRed} - 40");
    }

    /// <summary>Red at the centre of the frame (on the model) and the mean of all channels.</summary>
    static (double CentreRed, double Mean) Measure(string path)
    {
        using SKBitmap image = SKBitmap.Decode(path);
        SKColor centre = image.GetPixel(image.Width / 2 - image.Width / 8, image.Height / 2 - image.Height / 8);
        double sum = 0;
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
            {
                SKColor pixel = image.GetPixel(x, y);
                sum += (pixel.Red + pixel.Green + pixel.Blue) / 3.0;
            }
        return (centre.Red, sum / (image.Width * image.Height));
    }
}
