using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Teltazo.AIBridge;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.AI;

/// <summary>
/// The AI assistant (007) in the main window's open document (MainWindowSession): typed commands
/// through the offline parser (AiCommandTools.RunText), and the AI Assistant window talking to the
/// OpenAI service's stand-in (stubs/OpenAiService) that openai.env points it at.
/// </summary>
[Collection("Main window")]
public sealed class AiAssistantTests(MainWindowSession app)
{
    [Fact]
    public void TypedBoxAndSphereAreMadeWithTheSizesTyped()
    {
        var (box, boxSize, sphereSize) = app.RunInNewDocument(() =>
        {
            TextCommandResult made = AiCommandTools.Default.RunText("create a box 10 by 20 by 30");
            IwVector3d boxExtent = Extent(Made(made));
            return (made, boxExtent, Extent(Made(AiCommandTools.Default.RunText("make a sphere of radius 5"))));
        });

        Assert.True(box.Execution.Success, box.Message);
        // The executor's notes are part of the reply.
        Assert.EndsWith("— Resolved 'height' → ZHeight", box.Message);
        Assert.Equal(6000, boxSize.x * boxSize.y * boxSize.z, 6);
        // The sphere's vertices are its poles.
        Assert.Equal(10, sphereSize.z, 6);
    }

    [Fact]
    public void ChatWindowSendsATypedCommandAndShowsTheServiceReply()
    {
        // The settings file lies in the user's local application data; one already there is put back.
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Teltazo", "AIBridge", "openai.env");
        byte[] previous = File.Exists(settings) ? File.ReadAllBytes(settings) : null;
        int port = FreePort();
        using Process service = StartService(port);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, $"OPENAI_API_KEY=test-key\nOPENAI_BASE_URL=http://127.0.0.1:{port}/v1\n");
            string transcript = app.Run(async () =>
            {
                // Object ▸ AI Assistant, then a typed command and Send.
                var button = UIComponentTopLevel.OLATPTab.AICommandButton;
                button.Command.Execute(button.CommandParameter);
                WpfAiChatWindow chat = ((DockSite)GlobalCore.UICallback.GetDockSite()).ToolWindows.OfType<WpfAiChatWindow>().Single();
                chat.InputBox.Text = "make a gear with 12 teeth";
                chat.SendButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                string text = "";
                for (int wait = 0; wait < 200 && !(text = Transcript(chat)).Contains("error") && !text.Contains("stand-in"); wait++)
                    await Task.Delay(50);
                return text;
            });

            Assert.Contains("> make a gear with 12 teeth", transcript);
            Assert.Contains("interpreted: unsupported request", transcript);
            Assert.Contains("This is the OpenAI stand-in on this machine", transcript);
            Assert.Contains("it read \"make a gear with 12 teeth\"", transcript);
        }
        finally
        {
            service.Kill();
            if (previous != null)
                File.WriteAllBytes(settings, previous);
            else
                File.Delete(settings);
        }
    }

    static string Transcript(WpfAiChatWindow chat) =>
        string.Join("\n", chat.TranscriptText.Inlines.OfType<Run>().Select(run => run.Text));

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The built stand-in, started on the port and waited for until it listens.</summary>
    static Process StartService(int port)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Teltazo.slnx")))
            root = Path.GetDirectoryName(root);
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var start = new ProcessStartInfo(Path.Combine(root, "stubs", "OpenAiService", "bin", configuration, "net10.0", OperatingSystem.IsWindows() ? "OpenAiService.exe" : "OpenAiService"), port.ToString())
        {
            RedirectStandardOutput = true
        };
        Process service = Process.Start(start);
        service.StandardOutput.ReadLine();
        return service;
    }

    /// <summary>The brep a typed command made.</summary>
    static IwBrep Made(TextCommandResult result) =>
        Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGARealBrepObject>().Single(item => item.UniqueGUID == result.Execution.ResultObjectId).Brep;

    /// <summary>The size of the box around a brep's vertices.</summary>
    static IwVector3d Extent(IwBrep brep)
    {
        var vertices = new IwTArray<IwVertex>();
        brep.GetVertices(vertices);
        var points = Enumerable.Range(0, vertices.Size).Select(index => vertices[index].Point).ToList();
        return new IwVector3d(points.Max(p => p.x) - points.Min(p => p.x), points.Max(p => p.y) - points.Min(p => p.y), points.Max(p => p.z) - points.Min(p => p.z));
    }
}
