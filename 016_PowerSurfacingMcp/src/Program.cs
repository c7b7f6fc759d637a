/*
 * Runs a stdio MCP server that forwards tool calls to a desktop application process, identified
 * either by a PID given with --instance or by a child process it launches itself with --headless.
 * Main parses the arguments and confirms the process is alive with FindInstance. It then registers
 * one BridgeClient for that PID along with the tool classes, and runs the host until a shared
 * CancellationTokenSource is cancelled. MonitorInstanceAsync cancels that source when the process
 * exits or cannot be watched, and Main's finally blocks cancel it again, await the monitor and
 * dispose any owned headless child. AnimationTools maps each tool onto one bridge operation, while
 * HeadlessApplication starts the child, waits for its readiness line and copies its output to this
 * process's stderr.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using PowerSurfacing.Automation;
using PowerSurfacing.Mcp;

internal class Program
{
    /// <summary>
    /// Exit codes: 0 after the server stops, 2 for a usage error, 3 when headless startup fails or
    /// the instance is not running. For example "--instance 1234" yields instance 1234, while
    /// "--instance 0" or "--instance abc" prints usage and returns 2.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Stays null unless --headless was given, so the outer finally disposes only a child this
        // process started.
        HeadlessApplication? headlessLifetime = null;
        int instance;
        if (args.Length > 0 && args[0] == "--headless")
        {
            try
            {
                // StartAsync returns only after the child reports ready, and its PID becomes the
                // instance, so the rest of Main follows the same path as --instance.
                headlessLifetime = await HeadlessApplication.StartAsync(args);
                instance = headlessLifetime.Process.Id;
            }
            catch (Exception failure)
            {
                // Argument errors and startup failures are both reported as a message only, and
                // both exit with 3.
                Console.Error.WriteLine(failure.Message);
                return 3;
            }
        }
        else if (args.Length != 2 || args[0] != "--instance" || !int.TryParse(args[1], out instance) || instance <= 0)
        {
            // Written to stderr because stdout carries the MCP stdio transport.
            Console.Error.WriteLine("Usage: PowerSurfacing.Mcp --instance <PID> OR --headless <PowerSurfacingStudio.exe-or-PowerSurfacing.Headless.exe> [--allow-editing] [--model <file.PwrSrf>] [--width <pixels>] [--height <pixels>]");
            return 2;
        }

        // The outer try makes sure an owned headless child is disposed on every exit from here,
        // including the early return 3 and any exception.
        try
        {
            using Process? application = FindInstance(instance);
            // FindInstance has already written the reason to stderr.
            if (application is null)
            {
                return 3;
            }

            HostApplicationBuilder builder = Host.CreateApplicationBuilder();
            // Clearing the default providers and sending every level from Trace up to stderr keeps
            // stdout free for protocol messages.
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
            // One BridgeClient bound to the instance PID is shared by all tool classes through
            // constructor injection.
            builder.Services.AddSingleton(new BridgeClient(instance));
            builder.Services.AddMcpServer()
                .WithStdioServerTransport()
                .WithTools<ModelTools>()
                .WithTools<PresentationTools>()
                .WithTools<AnimationTools>()
                .WithTools<SubDTools>()
                .WithTools<SketchTools>();

            using CancellationTokenSource stopping = new();
            // The monitor starts before the host and shares its token source, so the target
            // process exiting cancels RunAsync.
            Task monitor = MonitorInstanceAsync(application, stopping);

            try
            {
                // When the monitor cancels, the resulting OperationCanceledException is swallowed
                // by the filtered catch below and Main still returns 0.
                await builder.Build().RunAsync(stopping.Token);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
            }
            finally
            {
                // Cancelling here also covers the host stopping on its own, which ends the
                // monitor's wait so awaiting it cannot hang.
                await stopping.CancelAsync();
                await monitor;
            }

            return 0;
        }
        finally
        {
            if (headlessLifetime is not null)
            {
                await headlessLifetime.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Returns a running Process that the caller owns and must dispose, or null after printing
    /// reconnect guidance. A PID with no process makes GetProcessById throw ArgumentException,
    /// which is caught below.
    /// </summary>
    internal static Process? FindInstance(int instance)
    {
        Process? application = null;
        try
        {
            application = Process.GetProcessById(instance);
            // Reading SafeHandle opens a handle to the process now, so access failures surface
            // here as one of the caught exceptions rather than later in the monitor.
            _ = application.SafeHandle;
            if (!application.HasExited)
            {
                return application;
            }
        }
        catch (Exception failure) when (failure is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Fall through to the remediation below.
        }

        // Disposes the Process object when the process was found but had already exited.
        application?.Dispose();
        Console.Error.WriteLine($"Power Surfacing instance {instance} is no longer available. Start Power Surfacing and reconnect using its current instance number.");
        return null;
    }

    /// <summary>
    /// Three outcomes: the process exits, so it logs and cancels; Main cancels the token, so it
    /// returns quietly; anything else fails the wait, so it logs and cancels. Any outcome other
    /// than Main's own cancellation stops the server.
    /// </summary>
    internal static async Task MonitorInstanceAsync(Process application, CancellationTokenSource stopping)
    {
        try
        {
            await application.WaitForExitAsync(stopping.Token);
            Console.Error.WriteLine($"Power Surfacing instance {application.Id} exited; stopping its MCP helper.");
            await stopping.CancelAsync();
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            Console.Error.WriteLine("Unable to monitor Power Surfacing; stopping its MCP helper: " + failure.Message);
            await stopping.CancelAsync();
        }
    }
}

namespace PowerSurfacing.Mcp
{
/// <summary>
/// Each public method is one MCP tool whose name is passed unchanged as the bridge operation. Its
/// arguments go in an anonymous object whose property names become the wire fields. Read-only tools
/// pass a null requestId, while changing tools pass the caller's requestId separately from the
/// other arguments.
/// </summary>
[McpServerToolType]
public sealed class AnimationTools
{
    private readonly BridgeClient bridge;
    public AnimationTools(BridgeClient bridge) { this.bridge = bridge; }

    [McpServerTool(Name = "list_animation_commands", ReadOnly = true),
     Description("List animation creation, editing, camera, F-curve, transport, import/export and UI commands. Use describe_animation_command for validated parameters, then execute_animation_command. No Python or arbitrary scripts are executed.")]
    public Task<CallToolResult> ListCommands(CancellationToken cancellationToken) => Call("list_animation_commands", new { }, null, cancellationToken);

    [McpServerTool(Name = "describe_animation_command", ReadOnly = true),
     Description("Read the parameter schema, units and behavior for one command returned by list_animation_commands. All IDs are GUIDs returned by list_animations/get_animation/list_objects, never names.")]
    public Task<CallToolResult> DescribeCommand(string commandId, CancellationToken cancellationToken) => Call("describe_animation_command", new { commandId }, null, cancellationToken);

    [McpServerTool(Name = "list_animations", ReadOnly = true),
     Description("List document animations and scene cameras with their stable IDs and active animation. Does not create or open an animation.")]
    public Task<CallToolResult> ListAnimations(CancellationToken cancellationToken) => Call("list_animations", new { }, null, cancellationToken);

    [McpServerTool(Name = "get_animation", ReadOnly = true),
     Description("Read animation settings and a page of tracks, channels, keys and segments. animationId is from list_animations. offset >= 0; limit 1..100. Includes saved camera views and current editor state without selecting or seeking.")]
    public Task<CallToolResult> GetAnimation(string animationId, int offset = 0, int limit = 20, CancellationToken cancellationToken = default) =>
        Call("get_animation", new { animationId, offset, limit }, null, cancellationToken);

    /// <summary>
    /// requestId is left out of the anonymous object and goes to CallAsync as its own argument, as
    /// in every tool that changes state.
    /// </summary>
    [McpServerTool(Name = "execute_animation_command", Destructive = true),
     Description("Execute one allowlisted animation command using the schema from describe_animation_command. parameters is a JSON object. Require editing enabled, fresh sessionId/documentId/partId/stateToken from get_document and a new request UUID. An idle animation mode is allowed; active interactive edits/dialogs are not. Destructive commands require confirm=true. Retry identical arguments with the same requestId after a lost response. Returns refreshed state and IDs. Some explicitly described UI commands only open a dialog; they do not complete rendering or file selection.")]
    public Task<CallToolResult> ExecuteCommand(string commandId, JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken) =>
        Call("execute_animation_command", new { commandId, parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);

    [McpServerTool(Name = "get_animation_preview_settings", ReadOnly = true),
     Description("Read viewport animation preview defaults and validated parameters for this animation. Preview uses Vulkan in a private background process, not the final renderer.")]
    public Task<CallToolResult> GetPreviewSettings(string animationId, CancellationToken cancellationToken) =>
        Call("get_animation_preview_settings", new { animationId }, null, cancellationToken);

    [McpServerTool(Name = "set_animation_preview_settings", Destructive = false),
     Description("Set preview resolution, FPS, camera motion, time range, output folder and automatic playback. Read get_animation_preview_settings first. These defaults apply to this animation in this bridge session. Requires fresh context and a new request UUID; identical retries reuse it.")]
    public Task<CallToolResult> SetPreviewSettings(string animationId, JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken) =>
        Call("set_animation_preview_settings", new { animationId, parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);

    [McpServerTool(Name = "start_animation_preview", Destructive = false),
     Description("Start an unattended viewport MP4 preview without opening a settings dialog. parameters overrides preview defaults for this job; {} uses defaults. Returns a job ID. Poll get_job_status for progress, failure and videoFilePath; cancel_job cancels it. Requires fresh context and a new request UUID. Idle animation mode is allowed. Preview currently requires Windows.")]
    public Task<CallToolResult> StartPreview(string animationId, JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken) =>
        Call("start_animation_preview", new { animationId, parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);

    [McpServerTool(Name = "get_animation_render_settings", ReadOnly = true),
     Description("Read animation render defaults and schemas: engine, device, quality, resolution, FPS, frame/time range, camera source, effects, motion blur, local/remote execution and MP4 output. No dialog or job is opened.")]
    public Task<CallToolResult> GetAnimationRenderSettings(string animationId, CancellationToken cancellationToken) =>
        Call("get_animation_render_settings", new { animationId }, null, cancellationToken);

    [McpServerTool(Name = "set_animation_render_settings", Destructive = false),
     Description("Configure animation rendering with the schema from get_animation_render_settings. Render parameters update document render defaults; animation-specific defaults apply to this bridge session. Validate the entire patch before applying. Requires fresh context and a new request UUID; identical retries reuse it.")]
    public Task<CallToolResult> SetAnimationRenderSettings(string animationId, JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken) =>
        Call("set_animation_render_settings", new { animationId, parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);

    [McpServerTool(Name = "start_animation_render", Destructive = false),
     Description("Render an animation without dialogs using local or explicitly configured remote workers. parameters overrides saved defaults for this job only. Returns job ID; poll get_job_status for progress, outputDirectory, videoFilePath and failures; cancel_job cancels this job. Includes animated objects and cameras. Fresh context and new request UUID required; idle animation mode is allowed. Do not automatically retry a failed remote batch as a new submission.")]
    public Task<CallToolResult> StartAnimationRender(string animationId, JsonElement parameters, string sessionId, string documentId, string partId, string stateToken, string requestId, CancellationToken cancellationToken) =>
        Call("start_animation_render", new { animationId, parameters, sessionId, documentId, partId, stateToken }, requestId, cancellationToken);

    /// <summary>
    /// Example: ListAnimations calls CallAsync("list_animations", {}, null, token) and returns the
    /// serialized BridgeResponse as a single text block.
    /// </summary>
    private async Task<CallToolResult> Call(string operation, object args, string? requestId, CancellationToken cancellation)
    {
        BridgeResponse response;
        try { response = await bridge.CallAsync(operation, args, requestId, cancellation); }
        catch (Exception failure) when (failure is IOException or TimeoutException or OperationCanceledException)
        {
            // Only IO, timeout and cancellation failures become an error payload; any other
            // exception propagates to the MCP library.
            response = BridgeResponse.Error("connection_unavailable", "The outcome of a submitted change may be unknown. Retry identical arguments with the same requestId. " + failure.Message);
        }
        // IsError mirrors !Success, and both outcomes are serialized with BridgeWire.Json into one
        // text block, so callers always parse the same shape.
        return new CallToolResult { IsError = !response.Success, Content = [new TextContentBlock { Text = JsonSerializer.Serialize(response, BridgeWire.Json) }] };
    }
}

// Owns a GUI/headless Power Surfacing child from startup until shutdown.
// Redirected stdout must not become MCP protocol output.
internal sealed class HeadlessApplication : IAsyncDisposable
{
    internal Process Process { get; }
    /// <summary>
    /// Both drain tasks start out completed, so DisposeAsync can await them even when startup
    /// failed before draining began.
    /// </summary>
    private Task output = Task.CompletedTask;
    private Task errors = Task.CompletedTask;

    private HeadlessApplication(Process process) => Process = process;

    /// <summary>
    /// Validates args[1], builds the child command line from the allowed options, starts the child
    /// and waits up to 120 seconds for its readiness line.
    /// </summary>
    internal static async Task<HeadlessApplication> StartAsync(string[] args)
    {
        // For example a relative path, or a fully qualified path that does not exist, is rejected
        // before anything is started.
        if (args.Length < 2 || !Path.IsPathFullyQualified(args[1]) || !File.Exists(args[1]))
        {
            throw new ArgumentException("--headless requires the absolute path to PowerSurfacingStudio.exe or PowerSurfacing.Headless.exe.");
        }
        string executable = Path.GetFileNameWithoutExtension(args[1]);
        // Compared without the extension and with exact case, so only these two file names are
        // accepted.
        if (executable is not "PowerSurfacingStudio" and not "PowerSurfacing.Headless")
        {
            throw new ArgumentException("Choose PowerSurfacingStudio or PowerSurfacing.Headless, not the MCP helper itself.");
        }

        // All three streams are redirected. Closing stdin is how DisposeAsync asks the child to
        // exit, and capturing stdout and stderr keeps the child's output off this process's
        // protocol stdout.
        ProcessStartInfo startInfo = new(args[1])
        {
            WorkingDirectory = Path.GetDirectoryName(args[1])!,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Which mode argument comes first depends on which of the two executables was chosen.
        startInfo.ArgumentList.Add(executable == "PowerSurfacingStudio" ? "--mcp-headless" : "mcp");
        startInfo.ArgumentList.Add("--exit-on-stdin-close");
        // Example: [--headless, path, --model, a.PwrSrf, --allow-editing] appends --model,
        // a.PwrSrf and --allow-editing. Options that take a value consume the next argument, so a
        // trailing --width throws "Missing value".
        for (int offset = 2; offset < args.Length; offset++)
        {
            string option = args[offset];
            if (option is not ("--allow-editing" or "--model" or "--width" or "--height"))
            {
                throw new ArgumentException("Unknown headless option: " + option);
            }
            startInfo.ArgumentList.Add(option);
            if (option != "--allow-editing")
            {
                if (++offset == args.Length) { throw new ArgumentException("Missing value for " + option); }
                startInfo.ArgumentList.Add(args[offset]);
            }
        }
        // The wrapper exists before any waiting, so the catch below can dispose the child on any
        // failure.
        HeadlessApplication child = new(Process.Start(startInfo) ?? throw new IOException("Unable to start headless Power Surfacing."));
        try
        {
            // Stderr is drained from the start so that a full stderr pipe cannot block the child
            // before it reports ready.
            child.errors = Drain(child.Process.StandardError);
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(120));
            // After 120 seconds the token makes ReadLineAsync throw OperationCanceledException;
            // the catch disposes the child, and Main prints the message and exits with 3.
            while (await child.Process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
            {
                // The child must print its own PID, for example "MCP_READY 4321"; earlier lines
                // are copied to stderr as diagnostics.
                if (line == "MCP_READY " + child.Process.Id)
                {
                    // Once the child is ready, the rest of its stdout is copied to stderr in the
                    // background until the stream ends.
                    child.output = Drain(child.Process.StandardOutput);
                    return child;
                }
                await Console.Error.WriteLineAsync(line);
            }
            // Reached when ReadLineAsync returns null, meaning the child closed stdout without
            // ever reporting ready.
            throw new IOException("Headless Power Surfacing exited before its MCP endpoint was ready. Check the diagnostics above (including licensing).");
        }
        catch
        {
            // The bare catch disposes the child on every startup failure, including the timeout,
            // before rethrowing.
            await child.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Copies lines to this process's stderr until the stream ends, which normally happens when the
    /// child exits.
    /// </summary>
    private static async Task Drain(StreamReader reader)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            await Console.Error.WriteLineAsync(line);
        }
    }

    /// <summary>
    /// Closes stdin, waits 40 seconds for a clean exit, kills the whole process tree if that times
    /// out, then awaits both drains and disposes the Process.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // An IOException when closing stdin is ignored, so shutdown still goes on to the wait
            // and the kill.
            try { Process.StandardInput.Close(); } catch (IOException) { }
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(40));
            try
            {
                await Process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                Console.Error.WriteLine("Headless shutdown timed out; stopping this helper's owned child process.");
                if (!Process.HasExited) { Process.Kill(entireProcessTree: true); }
                await Process.WaitForExitAsync();
            }
            // Awaited after the exit so that trailing output is copied before the Process is
            // disposed.
            await Task.WhenAll([output, errors]);
        }
        finally
        {
            Process.Dispose();
        }
    }
}
}
