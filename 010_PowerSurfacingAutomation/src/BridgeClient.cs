/*
 * Sends a single request to the bridge server of the given process id and returns that server's
 * reply. Each call opens a new per-user named pipe connection, writes one length-prefixed JSON
 * request and reads one length-prefixed response before the pipe is disposed.
 */
using System.ComponentModel.DataAnnotations;

namespace PowerSurfacing.Automation;

public sealed class BridgeClient(int processId)
{
    public async Task<BridgeResponse> CallAsync(string operation, object arguments, string? requestId = null, CancellationToken cancellation = default)
    {
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(
            ".", BridgeWire.PipeName(processId), System.IO.Pipes.PipeDirection.InOut,
            System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous);
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The five-second limit covers only connecting; the write and read that follow stop only
        // when the caller's token is cancelled.
        connect.CancelAfter(TimeSpan.FromSeconds(5));
        await pipe.ConnectAsync(connect.Token);
        var request = new BridgeRequest(operation, System.Text.Json.JsonSerializer.SerializeToElement(arguments, BridgeWire.Json),
            requestId ?? Guid.NewGuid().ToString("D"));
        await BridgeWire.WriteAsync(pipe, request, BridgeWire.MaximumRequestBytes, cancellation);
        return await BridgeWire.ReadAsync<BridgeResponse>(pipe, BridgeWire.MaximumResponseBytes, cancellation);
    }
}
