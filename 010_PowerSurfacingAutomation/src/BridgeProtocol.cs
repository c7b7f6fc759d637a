/*
 * Defines the bridge request and response records, a named pipe server that runs a handler for
 * each request, and the framing both ends use. A client writes one length-prefixed JSON request.
 * RunAsync accepts one connection at a time, reads that request within a time limit, and passes it
 * to DispatchAsync. DispatchAsync validates it, replays or rejects a reused request id, runs the
 * handler, and sends the result back on the same pipe. The receipt dictionary is touched only by
 * this single loop, one request after another. Dispose cancels the loop and frees the token source
 * once the loop has finished.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace PowerSurfacing.Automation;

/// <summary>
/// The server rejects any Version other than 1 before it checks the other fields.
/// </summary>
public sealed record BridgeRequest(
    string Operation,
    JsonElement Arguments,
    string RequestId,
    int Version = 1);

public sealed record BridgeResponse(
    bool Success,
    JsonElement Data,
    string? ErrorCode = null,
    string? Message = null)
{
    public static BridgeResponse Ok(object value) => new(true, JsonSerializer.SerializeToElement(value, BridgeWire.Json));
    /// <summary>
    /// Failed responses carry a JSON null element as Data.
    /// </summary>
    public static BridgeResponse Error(string code, string message) => new(false, JsonSerializer.SerializeToElement<object?>(null), code, message);
}

public sealed class BridgeServer : IDisposable
{
    private readonly string pipeName;
    private readonly Func<BridgeRequest, CancellationToken, Task<BridgeResponse>> handler;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Maps a request id to the serialized operation and arguments plus the response. Only
    /// mutations are added. Entries are never removed, and DispatchAsync stops adding at 512.
    /// </summary>
    private readonly Dictionary<string, (string Content, BridgeResponse Response)> completed = [];
    private readonly Action<string> status;
    /// <summary>
    /// Set from 0 to 1 by Interlocked so that Dispose runs its body only once.
    /// </summary>
    private int disposed;

    public Task Completion { get; }

    public BridgeServer(int processId, Func<BridgeRequest, CancellationToken, Task<BridgeResponse>> handler, Action<string>? status = null)
    {
        pipeName = BridgeWire.PipeName(processId);
        this.handler = handler;
        this.status = status ?? (_ => { });
        // The accept loop starts in the constructor, so the pipe is listening as soon as the
        // object exists.
        Completion = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        NamedPipeServerStream? next = null;
        try
        {
            next = CreatePipe();
            while (!stop.IsCancellationRequested)
            {
                // One connection is served at a time: a second client waits on the next pipe,
                // made before this one closes (on Unix closing the last pipe would reset a waiting
                // client), until this connection is served.
                using var pipe = next;
                status($"Ready - instance {Environment.ProcessId}");
                await pipe.WaitForConnectionAsync(stop.Token);
                next = CreatePipe();
                try
                {
                    using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    // Ten seconds covers reading the whole request. The handler inside
                    // DispatchAsync runs under stop.Token only, with no time limit.
                    readTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                    var request = await BridgeWire.ReadAsync<BridgeRequest>(pipe, BridgeWire.MaximumRequestBytes, readTimeout.Token);
                    var response = await DispatchAsync(request);
                    using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    writeTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await BridgeWire.WriteAsync(pipe, response, BridgeWire.MaximumResponseBytes, writeTimeout.Token);
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or OperationCanceledException)
                {
                    status("Connection ended: " + exception.Message);
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any other failure ends the server for good. It is reported only through the status
            // callback.
            status("MCP unavailable: " + exception.Message);
        }
        finally
        {
            // Frees the pipe made for the next client; the pipe in use is freed by its using
            // declaration.
            next?.Dispose();
        }
    }

    /// <summary>
    /// Allowing two server instances lets the pipe in use and the pipe made for the next client
    /// exist together.
    /// </summary>
    private NamedPipeServerStream CreatePipe() => new(
        pipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte,
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    private async Task<BridgeResponse> DispatchAsync(BridgeRequest request)
    {
        if (request.Version != 1) return BridgeResponse.Error("unsupported_version", "Bridge protocol version is unsupported.");
        // The id must be 32 hex digits in 8-4-4-4-12 groups with hyphens, and the operation must
        // be non-blank and at most 80 characters.
        if (!Guid.TryParseExact(request.RequestId, "D", out _)
            || string.IsNullOrWhiteSpace(request.Operation)
            || request.Operation.Length > 80
            || request.Arguments.ValueKind != JsonValueKind.Object)
            return BridgeResponse.Error("invalid_request", "Supply a UUID requestId, operation, and object arguments.");
        // This fingerprint comes from the arguments element as received. The same properties in a
        // different order produce a different string, so the reused id is then rejected.
        var content = JsonSerializer.Serialize(new { request.Operation, request.Arguments }, BridgeWire.Json);
        // Ids of non-mutating requests are never stored, so such requests always run again.
        if (completed.TryGetValue(request.RequestId, out var previous))
            return previous.Content == content
                ? previous.Response
                : BridgeResponse.Error("request_id_reused", "Use a new requestId for different arguments.");
        var mutation = BridgeOperations.IsMutation(request.Operation);
        // After 512 receipts every new mutation is refused until a new server is made. Replays of
        // stored ids were already answered above, and reads still run.
        if (mutation && completed.Count >= 512) return BridgeResponse.Error("receipt_limit", "Reconnect by disabling and enabling MCP in Platform Settings; then refresh the document context.");
        BridgeResponse response;
        // Handler exceptions turn into operation_failed responses and are stored like successes,
        // so a replay returns the same failure. Cancellation caused by stop is rethrown to end the
        // loop.
        try { response = await handler(request, stop.Token); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { throw; }
        catch (Exception exception) { response = BridgeResponse.Error("operation_failed", exception.Message); }
        if (mutation) completed.Add(request.RequestId, (content, response));
        return response;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel();
        // stop is disposed only after the loop finishes, so the loop never uses a disposed token
        // source.
        _ = Completion.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
    }
}

public static class BridgeWire
{
    /// <summary>
    /// Requests may be up to 256 KiB and responses up to 16 MiB.
    /// </summary>
    public const int MaximumRequestBytes = 256 * 1024;
    public const int MaximumResponseBytes = 16 * 1024 * 1024;
    /// <summary>
    /// The process id makes the pipe name unique per process. Zero or a negative id throws.
    /// </summary>
    public static string PipeName(int processId) => processId > 0 ? "powersurfacing-mcp-v1-" + processId
        : throw new ArgumentOutOfRangeException(nameof(processId));
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read. Nesting
    /// deeper than 32 levels fails.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 32 };

    public static async Task<T> ReadAsync<T>(Stream stream, int maximumBytes, CancellationToken cancellation)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellation);
        // A frame is a 4-byte little-endian signed length followed by that many UTF-8 JSON bytes.
        // For example, header bytes 00 00 04 00 give 262144, exactly the request limit, and are
        // accepted. A zero, negative or larger size throws before any buffer is allocated.
        var size = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (size <= 0 || size > maximumBytes) throw new InvalidDataException("Bridge message exceeds the allowed size.");
        var buffer = new byte[size];
        await stream.ReadExactlyAsync(buffer, cancellation);
        // A body that is the JSON literal null throws instead of returning null.
        return JsonSerializer.Deserialize<T>(buffer, Json) ?? throw new InvalidDataException("Missing bridge message.");
    }

    public static async Task WriteAsync<T>(Stream stream, T message, int maximumBytes, CancellationToken cancellation)
    {
        var buffer = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // The size is checked before anything is written, so an oversized message leaves the
        // stream untouched. On the server this ends the connection without a reply.
        if (buffer.Length > maximumBytes) throw new InvalidDataException("Bridge response exceeds the allowed size.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, buffer.Length);
        await stream.WriteAsync(header, cancellation);
        await stream.WriteAsync(buffer, cancellation);
        await stream.FlushAsync(cancellation);
    }
}
