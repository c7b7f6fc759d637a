using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using PowerSurfacing.Automation;
using Teltazo.AIBridge;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Sets IsShuttingDown once the main window closes or the desktop lifetime exits, whichever comes
/// first. While the application runs it serves the MCP bridge for its own process id and holds
/// the tunnel controller the settings window shows; both stop at shutdown.
/// </summary>
public static class ApplicationLifecycle
{
    private static bool registered;
    private static BridgeServer bridge;
    private static McpPresentationService presentation;

    public static bool IsShuttingDown { get; private set; }

    /// <summary>
    /// The animation tools' host, which the animation editor's assembly installs as it loads; the
    /// bridge serves the animation tools through it.
    /// </summary>
    public static IMcpAnimationHost AnimationHost { get; set; }

    public static void Initialize(Window mainWindow)
    {
        // Only the first window passed in is hooked; later calls are ignored.
        if (registered)
        {
            return;
        }
        registered = true;
        mainWindow.Closed += (_, _) => ShutDown();
        if (Avalonia.Application.Current.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Exit += (_, _) => ShutDown();
        }
        StartBridge();
    }

    /// <summary>
    /// The MCP helper (016) reaches this instance through a BridgeServer named by the process id.
    /// Requests are served on the UI thread, where the document lives; edits need the AI Connection
    /// setting, reads don't.
    /// </summary>
    private static void StartBridge()
    {
        McpModelService model = null;
        presentation = new McpPresentationService(() => model?.UserInteracted());
        var sketch = new McpSketchService();
        IMcpAnimationHost animation = AnimationHost;
        if (animation != null)
            presentation.AnimationRendering = (operation, args, stillCurrent) => animation.Render(presentation, operation, args, stillCurrent);
        model = new McpModelService(
            canEdit: () => Global.PlatformSettings.McpEnabled,
            isIdle: () => Global.OpenContext is { } context && DiagnosticCurrentModelScript.IsIdle(context),
            presentation: presentation.Execute,
            presentationBusy: () => presentation.IsBusy,
            documentBusy: () => presentation.IsDocumentBusy,
            animation: animation == null ? null : animation.Execute,
            animationState: animation == null ? null : animation.State,
            sketch: sketch.Execute,
            sketchState: sketch.State);
        bridge = new BridgeServer(
            Environment.ProcessId,
            (request, _) => Dispatcher.UIThread.InvokeAsync(() => model.Execute(request)).GetTask(),
            status => Global.PlatformSettings.McpStatus = status);
        McpTunnelController.Current = new McpTunnelController(AppContext.BaseDirectory, Environment.ProcessId);
        _ = McpTunnelController.Current.SetBridgeEnabledAsync(Global.PlatformSettings.McpEnabled);
    }

    private static void ShutDown()
    {
        IsShuttingDown = true;
        bridge?.Dispose();
        bridge = null;
        presentation?.Dispose();
        presentation = null;
        McpTunnelController.Current?.Dispose();
    }
}

/// <summary>
/// What the bridge calls on the animation tools' host: McpModelService's animation operations and
/// state, and McpPresentationService's animation presentation operations.
/// </summary>
public interface IMcpAnimationHost
{
    object Execute(string operation, System.Text.Json.JsonElement args);
    object State();
    object Render(McpPresentationService presentation, string operation, System.Text.Json.JsonElement args, Func<bool> stillCurrent);
}
