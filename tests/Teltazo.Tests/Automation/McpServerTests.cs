/*
 * Starts the helper dll under the dotnet host with --instance set to this process's id, so its
 * bridge reaches the echoing BridgeServer made here. The test then speaks JSON-RPC over the
 * helper's stdin and stdout, one line per message: initialize, the initialized notification,
 * tools/list and tools/call. The text of the call's result is a serialized BridgeResponse. At the
 * end, closing stdin must stop the helper with exit code 0. The finally block kills the helper if
 * it is still running.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using PowerSurfacing.Automation;
using Xunit;

namespace Teltazo.Tests.Automation;

/// <summary>
/// Runs 016's real MCP helper process attached to this test process, whose bridge answers with a
/// BridgeServer that echoes. JSON-RPC lines go in on stdin and come back on stdout.
/// </summary>
public sealed class McpServerTests
{
    [Fact]
    public async Task HelperListsItsToolsAndForwardsACallToTheInstance()
    {
        using var server = new BridgeServer(Environment.ProcessId, (request, _) =>
            Task.FromResult(BridgeResponse.Ok(new { echo = request.Operation, request.Arguments })));
        // The host is taken from DOTNET_HOST_PATH if it is set, otherwise dotnet is looked up on
        // the path.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "PowerSurfacing.Mcp.dll"), "--instance", Environment.ProcessId.ToString() })
            start.ArgumentList.Add(argument);
        using var helper = Process.Start(start)!;
        // Stderr is read in the background so that a full pipe cannot stall the helper.
        _ = helper.StandardError.ReadToEndAsync();
        // This one token bounds every reply read and the final wait for exit to 60 seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            // Writes one request line and reads back exactly one reply line, so it only suits
            // messages with an id; the notification below is written without reading.
            async Task<JsonNode> Send(string line)
            {
                await helper.StandardInput.WriteLineAsync(line);
                await helper.StandardInput.FlushAsync();
                var reply = await helper.StandardOutput.ReadLineAsync(timeout.Token);
                Assert.NotNull(reply);
                return JsonNode.Parse(reply)!["result"]!;
            }

            var initialize = await Send("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""");
            Assert.Equal("PowerSurfacing.Mcp", (string)initialize["serverInfo"]!["name"]);
            await helper.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");

            var tools = (await Send("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}"""))["tools"]!.AsArray();
            // The helper's tool count: adding or removing a tool changes it.
            Assert.Equal(57, tools.Count);

            var call = await Send("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"get_object_bounds","arguments":{"objectIds":["o1"]}}}""");
            Assert.False((bool)call["isError"]!);
            // The tool result's first content item holds the bridge reply as text, parsed with the
            // wire's own JSON options.
            var response = JsonSerializer.Deserialize<BridgeResponse>((string)call["content"]![0]!["text"]!, BridgeWire.Json);
            Assert.Equal("get_object_bounds", response.Data.GetProperty("echo").GetString());
            Assert.Equal("o1", response.Data.GetProperty("arguments").GetProperty("objectIds")[0].GetString());

            // Closing stdin ends the stdio transport and the helper with it.
            helper.StandardInput.Close();
            await helper.WaitForExitAsync(timeout.Token);
            Assert.Equal(0, helper.ExitCode);
        }
        finally
        {
            // This runs when an earlier assertion or timeout left the helper running; the whole
            // process tree is killed.
            if (!helper.HasExited) helper.Kill(entireProcessTree: true);
        }
    }
}
