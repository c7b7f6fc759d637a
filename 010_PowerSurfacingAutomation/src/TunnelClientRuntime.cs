using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PowerSurfacing.Automation;

/// <summary>One launched tunnel client as McpTunnelController supervises it.</summary>
public interface ITunnelRuntime : IDisposable
{
    /// <summary>True once the tunnel client process has ended.</summary>
    bool HasExited { get; }

    /// <summary>Reads the client's health endpoints and metrics once.</summary>
    Task<McpTunnelHealth> ProbeAsync(CancellationToken cancellation);
}

/// <summary>
/// Runs the bundled tunnel-client next to the application. It polls the OpenAI tunnel for this
/// tunnel ID and serves each command through the MCP helper attached to this instance; its health
/// endpoints and metrics listen on a free loopback port.
/// </summary>
public sealed class TunnelClientRuntime : ITunnelRuntime
{
    private readonly Process process;
    private readonly HttpClient http;

    public TunnelClientRuntime(string appDirectory, int instance, McpTunnelConfigurationStore store, McpTunnelSettings settings)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("The bundled tunnel launcher requires Windows.");
        }

        string client = Path.Combine(appDirectory, "tunnel-client.exe");
        string helper = Path.Combine(appDirectory, "PowerSurfacing.Mcp.exe");
        foreach (string file in new[] { client, helper })
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("Tunnel launcher file is missing.", file);
            }
        }

        int port;
        using (TcpListener probe = new(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        ProcessStartInfo startInfo = new(client) { WorkingDirectory = appDirectory, UseShellExecute = false };
        startInfo.ArgumentList.Add("run");
        startInfo.ArgumentList.Add("--control-plane.tunnel-id=" + settings.TunnelId);
        startInfo.ArgumentList.Add("--control-plane.api-key=env:CONTROL_PLANE_API_KEY");
        startInfo.ArgumentList.Add("--mcp.command=\"" + helper + "\" --instance " + instance);
        startInfo.ArgumentList.Add("--health.listen-addr=127.0.0.1:" + port);
        // The key reaches only the child's environment, never its command line or a file.
        startInfo.Environment["CONTROL_PLANE_API_KEY"] = store.ReadKey(settings);
        process = Process.Start(startInfo) ?? throw new IOException("Unable to start the tunnel client.");
        http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/"), Timeout = TimeSpan.FromSeconds(4) };
    }

    public bool HasExited => process.HasExited;

    public async Task<McpTunnelHealth> ProbeAsync(CancellationToken cancellation)
    {
        bool live = await OkAsync("healthz", cancellation).ConfigureAwait(false);
        bool ready = live && await OkAsync("readyz", cancellation).ConfigureAwait(false);
        string metrics = ready ? await http.GetStringAsync("metrics", cancellation).ConfigureAwait(false) : "";
        return McpTunnelHealth.Evaluate(live, ready, metrics, DateTimeOffset.UtcNow);
    }

    /// <summary>A client still starting has no listener yet; that counts as not live, not as a failure.</summary>
    private async Task<bool> OkAsync(string path, CancellationToken cancellation)
    {
        try
        {
            using HttpResponseMessage response = await http.GetAsync(path, cancellation).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        finally
        {
            process.Dispose();
            http.Dispose();
        }
    }
}
