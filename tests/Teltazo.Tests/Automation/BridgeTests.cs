/*
 * Writes and reads frames through BridgeWire on a MemoryStream to check the length prefix, the
 * JSON body and the size limits. It then starts a BridgeServer with a test handler and calls it
 * through a BridgeClient with the same instance number. Those calls check that concurrent replies
 * reach their callers, that a repeated mutating call with the same request id returns its stored
 * receipt, and that a request id that is not a UUID is refused. Each server lives in a using
 * declaration, so it is disposed when its test ends.
 */
using System.Buffers.Binary;
using System.Text.Json;
using PowerSurfacing.Automation;
using Xunit;

namespace Teltazo.Tests.Automation;

/// <summary>
/// 010's bridge protocol between the MCP helper and a running instance: the frame format and its
/// limits, and BridgeServer's rules through a real BridgeClient over the pipe. Each server takes
/// its own made-up instance number, so no two tests share a pipe name.
/// </summary>
public sealed class BridgeTests
{
    /// <summary>
    /// Random.Shared.Next excludes its upper bound, so numbers run from 4194304 (1 &lt;&lt; 22) to
    /// int.MaxValue - 1.
    /// </summary>
    static int Instance() => Random.Shared.Next(1 << 22, int.MaxValue);

    [Fact]
    public async Task FrameIsLittleEndianLengthThenCamelCaseJson()
    {
        using var stream = new MemoryStream();
        var request = new BridgeRequest("get_document", JsonSerializer.SerializeToElement(new { limit = 3 }), Guid.NewGuid().ToString("D"));
        await BridgeWire.WriteAsync(stream, request, BridgeWire.MaximumRequestBytes, default);

        var bytes = stream.ToArray();
        // The first four bytes hold the body's length as a little-endian Int32, so they equal the
        // stream's length less the prefix.
        Assert.Equal(bytes.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(bytes));
        // Only the start of the body is compared, because the request id follows; the property
        // names come out camelCase and in this order.
        Assert.StartsWith("{\"operation\":\"get_document\",\"arguments\":{\"limit\":3}", System.Text.Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4));
        stream.Position = 0;
        var read = await BridgeWire.ReadAsync<BridgeRequest>(stream, BridgeWire.MaximumRequestBytes, default);
        Assert.Equal(request.RequestId, read.RequestId);
        Assert.Equal(3, read.Arguments.GetProperty("limit").GetInt32());
    }

    [Fact]
    public async Task SizeLimitsRefuseFramesBeforeAllocatingOrWriting()
    {
        // Both a zero length and one past the maximum are refused from the header alone; the
        // stream holds no body to read.
        foreach (var length in new[] { 0, BridgeWire.MaximumRequestBytes + 1 })
        {
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, length);
            await Assert.ThrowsAsync<InvalidDataException>(() => BridgeWire.ReadAsync<BridgeRequest>(new MemoryStream(header), BridgeWire.MaximumRequestBytes, default));
        }

        using var output = new MemoryStream();
        // A 100-character payload cannot fit a 64-byte limit, and the empty output shows that no
        // partial frame was written.
        await Assert.ThrowsAsync<InvalidDataException>(() => BridgeWire.WriteAsync(output, BridgeResponse.Ok(new string('x', 100)), 64, default));
        Assert.Equal(0, output.Length);
    }

    [Fact]
    public async Task ClientCallReachesServerAndConcurrentCallsAllComeBack()
    {
        var instance = Instance();
        using var server = new BridgeServer(instance, async (request, cancellation) =>
        {
            // The 50 ms delay keeps all four calls in flight at once, so each reply must be
            // matched to its own caller.
            await Task.Delay(50, cancellation);
            return BridgeResponse.Ok(new { echo = request.Operation, request.Arguments });
        });
        var client = new BridgeClient(instance);

        var responses = await Task.WhenAll(Enumerable.Range(0, 4).Select(i => client.CallAsync("get_object_bounds", new { objectId = "o" + i })));

        for (var i = 0; i < responses.Length; i++)
        {
            Assert.True(responses[i].Success, responses[i].Message);
            Assert.Equal("get_object_bounds", responses[i].Data.GetProperty("echo").GetString());
            Assert.Equal("o" + i, responses[i].Data.GetProperty("arguments").GetProperty("objectId").GetString());
        }
    }

    [Fact]
    public async Task RepeatedMutationReturnsItsReceiptAndChangedContentIsRefused()
    {
        var instance = Instance();
        var runs = 0;
        // Interlocked keeps the count exact if the server runs handlers concurrently.
        using var server = new BridgeServer(instance, (request, _) => Task.FromResult(BridgeResponse.Ok(new { run = Interlocked.Increment(ref runs) })));
        var client = new BridgeClient(instance);
        var id = Guid.NewGuid().ToString("D");

        var first = await client.CallAsync("create_primitive", new { commandId = "brep.create_box", size = 2 }, id);
        var retry = await client.CallAsync("create_primitive", new { commandId = "brep.create_box", size = 2 }, id);
        var changed = await client.CallAsync("create_primitive", new { commandId = "brep.create_box", size = 3 }, id);

        Assert.Equal(1, first.Data.GetProperty("run").GetInt32());
        // The retry carries the same id and the same content, so it gets the first call's receipt
        // (run 1) without running the handler.
        Assert.Equal(1, retry.Data.GetProperty("run").GetInt32());
        Assert.False(changed.Success);
        Assert.Equal("request_id_reused", changed.ErrorCode);
        Assert.Equal(1, runs);

        // A read keeps no receipt: the same id runs again.
        await client.CallAsync("get_document", new { }, id = Guid.NewGuid().ToString("D"));
        // The first read raised runs to 2; repeating its id runs the handler again, giving 3.
        var read = await client.CallAsync("get_document", new { }, id);
        Assert.Equal(3, read.Data.GetProperty("run").GetInt32());
    }

    [Fact]
    public async Task RequestWithoutUuidIsRefusedWithoutRunningTheHandler()
    {
        var instance = Instance();
        var runs = 0;
        using var server = new BridgeServer(instance, (_, _) => Task.FromResult(BridgeResponse.Ok(Interlocked.Increment(ref runs))));

        // "request-1" is not in UUID form.
        var response = await new BridgeClient(instance).CallAsync("get_document", new { }, "request-1");

        Assert.False(response.Success);
        Assert.Equal("invalid_request", response.ErrorCode);
        Assert.Equal(JsonValueKind.Null, response.Data.ValueKind);
        Assert.Equal(0, runs);
    }
}
