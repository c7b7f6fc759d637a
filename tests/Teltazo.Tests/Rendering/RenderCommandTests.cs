using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using Teltazo.AIBridge;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Rendering;

/// <summary>
/// A render started as the user starts it, in the main window (MainWindowSession): Viewing ▸
/// Render with the document's render settings (what Render Settings ▸ Render Now saves and runs),
/// against the Blender stand-in (stubs/BlenderHost); then the result window's post-processing
/// through the LuxCore runtime stand-in. A sphere made by its command goes into the Cycles scene.
/// </summary>
[Collection("Main window")]
public sealed class RenderCommandTests(MainWindowSession app)
{
    [Fact]
    public void RenderWithCyclesBlenderOpensTheResultWhoseExposureBrightensIt()
    {
        var (errors, image, size, status, neutral, brighter) = app.Run(async () =>
        {
            RenderHostFixture.PointAtStandIns();
            // A result window closed before is put back where it was, checked against the screens,
            // which headless windows don't have: the window opens at its default place (the session
            // puts the user's folder back afterwards).
            File.Delete(Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "RenderResultWindowLocation.txt"));
            PlatformContext document = Global.OpenContext;
            bool modified = document.IsContextModified;
            VPGAMeshObject box = RenderHostFixture.AddBox(document);
            BlenderRenderSettingsStore.Save(new BlenderRenderSettings
            {
                RenderEngineId = BlenderRenderSettings.BlenderCyclesRenderEngineId,
                Quality = BlenderRenderQuality.Draft,
                ResolutionMode = BlenderResolutionMode.Custom,
                Width = 160,
                Height = 96,
                BackgroundMode = BlenderBackgroundMode.SolidColor,
                GroundPlaneEnabled = false
            });
            var opened = new List<Window>();
            var errors = new List<string>();
            // Message boxes are plain windows: each is read and closed, as the user would.
            using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) =>
            {
                var window = (Window)s;
                opened.Add(window);
                if (window.GetType() == typeof(Window))
                    Dispatcher.UIThread.Post(() =>
                    {
                        errors.Add(window.GetVisualDescendants().OfType<SelectableTextBlock>().FirstOrDefault()?.Text ?? window.Title);
                        window.Close();
                    }, DispatcherPriority.Background);
            });
            try
            {
                var button = app.Window.VTab.BlenderRenderButton;
                button.Command.Execute(button.CommandParameter);
                WpfRenderResultWindow result = null;
                for (int wait = 0; wait < 600 && (result = opened.OfType<WpfRenderResultWindow>().FirstOrDefault()) == null && errors.Count == 0; wait++)
                    await Task.Delay(100);
                Assert.True(result != null, string.Join("\n", errors));
                string path = (string)typeof(WpfRenderResultWindow).GetField("sourceImageFilePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(result);
                double before = Mean(path);
                (int, int) imageSize;
                using (SKBitmap bitmap = SKBitmap.Decode(path))
                    imageSize = (bitmap.Width, bitmap.Height);

                // Exposure +1 stop, through the result window's exposure slider once its layers are loaded.
                for (int wait = 0; wait < 300 && !result.PostProcessControls.IsEnabled; wait++)
                    await Task.Delay(100);
                Expander tone = result.PostProcessControls.Children.OfType<Expander>().First(section => (string)section.Header == "Exposure and tone mapping");
                tone.IsExpanded = true;
                var rows = ((StackPanel)tone.Content).Children;
                Slider exposure = (Slider)rows[rows.IndexOf(rows.OfType<DockPanel>().First(row => row.Children.OfType<TextBlock>().Any(text => text.Text == "Exposure (stops)"))) + 1];
                exposure.Value = 1;
                for (int wait = 0; wait < 300 && !result.PostProcessStatus.Text.StartsWith("Average log"); wait++)
                    await Task.Delay(100);
                return (errors, path, imageSize, result.PostProcessStatus.Text, before, Mean(path));
            }
            finally
            {
                foreach (Window window in opened.Where(window => window.IsVisible))
                    window.Close();
                // The document is left as it was for the window's other tests.
                document.GraphicObjContainer.RemoveChild(box);
                document.IsContextModified = modified;
            }
        });
        Assert.Empty(errors);
        Assert.True(File.Exists(image));
        Assert.Equal((160, 96), size);
        // The result window reports the post-processor's log-average and shows the brighter image.
        Assert.StartsWith("Average log", status);
        Assert.True(brighter > neutral * 1.25, $"{brighter} <= {neutral} × 1.25");
    }

    [Fact]
    public void SphereMadeByItsCommandIsCapturedIntoTheCyclesScene()
    {
        // The sphere's poles, where its surface's tangents vanish, get normals too; without them
        // the scene export refuses the geometry.
        int meshes = app.RunInNewDocument(() =>
        {
            AiCommandTools.Default.RunText("make a sphere of radius 5");
            string environment = Path.Combine(Path.GetTempPath(), "VpgaRenderTests_environment.hdr");
            File.WriteAllText(environment, "#?RADIANCE\n");
            Global.OpenContext.m_HDRIImage ??= new Teltazo.Imaging.IwHDRIImage(environment);
            return CyclesSceneExporter.Capture(new BlenderRenderSettings { BackgroundMode = BlenderBackgroundMode.SolidColor, GroundPlaneEnabled = false }).MeshCount;
        });
        Assert.Equal(1, meshes);
    }

    static double Mean(string path)
    {
        using SKBitmap image = SKBitmap.Decode(path);
        double sum = 0;
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
            {
                SKColor pixel = image.GetPixel(x, y);
                sum += (pixel.Red + pixel.Green + pixel.Blue) / 3.0;
            }
        return sum / (image.Width * image.Height);
    }
}
