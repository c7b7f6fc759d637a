using System.IO;
using System.Linq;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Teltazo.Cyborg3D;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.App;

/// <summary>
/// The application's own App (its styles and resources) under Avalonia.Headless, with the main
/// window made as App makes it once the licence check has passed. The check itself is not passed
/// here: the window is built directly.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Teltazo.Cyborg3D.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    /// <summary>
    /// The main window writes its settings, window position and docking layout into the user's
    /// application-data folder, the only place the program keeps them; what was there is put back.
    /// Its automatic script recording writes under the user's documents folder, which is a new one.
    /// </summary>
    public static T KeepingUserFiles<T>(System.Func<T> run)
    {
        string folder = GlobalCore.GetLocalUserAppDataPath();
        string saved = Path.Combine(Path.GetTempPath(), "teltazo-appdata-" + System.Guid.NewGuid().ToString("N"));
        string documents = Path.Combine(Path.GetTempPath(), "teltazo-documents-" + System.Guid.NewGuid().ToString("N"));
        Copy(folder, saved);
        Directory.CreateDirectory(documents);
        System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
        try
        {
            return run();
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", null);
            Directory.Delete(folder, true);
            Copy(saved, folder);
            Directory.Delete(saved, true);
            Directory.Delete(documents, true);
        }
    }

    /// <summary>
    /// Plays the user at the message boxes the program opens while it runs (the main window's own
    /// licence look-up refuses and says so): each is read and closed with its default button.
    /// </summary>
    public static System.IDisposable AnswerMessageBoxes(System.Collections.Generic.List<string> seen)
    {
        var open = new System.Collections.Generic.List<Window>();
        var opened = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => open.Add((Window)s));
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(20) };
        timer.Tick += (_, _) =>
        {
            foreach (Window box in open.Where(w => w.IsVisible && w.GetType() == typeof(Window)).ToList())
            {
                seen.Add(box.GetVisualDescendants().OfType<SelectableTextBlock>().FirstOrDefault()?.Text);
                open.Remove(box);
                box.Close();
            }
        };
        timer.Start();
        return new Stop(() => { timer.Stop(); opened.Dispose(); });
    }

    sealed class Stop(System.Action stop) : System.IDisposable
    {
        public void Dispose() => stop();
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }
}

public sealed class MainWindowTests
{
    [Fact]
    public void MainWindowShowsItsRibbonTabsOverAnEmptyDocument()
    {
        var boxes = new System.Collections.Generic.List<string>();
        var (title, tabs, selected, document, objects) = HeadlessApp.KeepingUserFiles(() =>
        {
            using var session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
            return session.Dispatch(() =>
            {
                using var answering = HeadlessApp.AnswerMessageBoxes(boxes);
                var window = new WpfUIRibbonWindowArtToPart();
                window.Show();
                Dispatcher.UIThread.RunJobs();
                Ribbon ribbon = window.FindControl<Ribbon>("ribbon");
                string[] labels = ribbon.Items.OfType<RibbonTabItem>().Where(tab => tab.IsVisible).Select(tab => tab.Label).ToArray();
                var graphics = GlobalCore.UICallback.GetGraphicsWindow() as GraphicsDockingWindow;
                string[] scene = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<AbsGeometricObject>().Select(item => item.GetType().Name).ToArray();
                // Closing the main window ends the process (the program exits from its Closing
                // handler), so the window is left to the session.
                return (window.Title, labels, (ribbon.SelectedItem as RibbonTabItem)?.Label, graphics?.IsOpen, scene);
            }, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
        });

        // The window's own licence look-up refuses too: it says so and goes on in demo mode.
        Assert.StartsWith("No valid Power Surfacing license.", Assert.Single(boxes));
        Assert.StartsWith("Power Surfacing Studio (Demo)", title);
        Assert.Subset(tabs.ToHashSet(), new[] { "Viewing", "Creation", "Object", "Animate" }.ToHashSet());
        Assert.Equal("Creation", selected);
        // The document: its graphics window is open in the dock site and its scene holds only the
        // three construction planes a new document starts with.
        Assert.True(document);
        Assert.Equal(new[] { "VPGAConstructionPlane", "VPGAConstructionPlane", "VPGAConstructionPlane" }, objects);
    }
}
