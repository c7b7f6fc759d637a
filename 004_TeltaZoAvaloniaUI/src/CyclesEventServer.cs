using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.Rendering;

/// <summary>
/// The application's end of the Cycles host's event pipe. The host connects as a client and
/// writes length-prefixed JSON messages (a 4-byte little-endian length, then UTF-8 JSON); the
/// renderer reads them from the returned stream.
/// </summary>
internal sealed class CyclesEventServer : IDisposable
{
    /// <summary>Names the pipe the host connects to.</summary>
    internal const string PipeNameEnvironmentVariable = "VPGA_CYCLES_EVENT_PIPE";

    /// <summary>Names the folder the scene was written to, where the host writes its frame.</summary>
    internal const string SceneDirectoryEnvironmentVariable = "VPGA_CYCLES_SCENE_DIRECTORY";

    /// <summary>"1" tells the host to send its events over the pipe instead of its console.</summary>
    internal const string PipeTransportEnvironmentVariable = "VPGA_CYCLES_PIPE_TRANSPORT";

    private readonly NamedPipeServerStream pipe;
    private int disposed;

    internal CyclesEventServer(string pipeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        PipeName = pipeName;
        pipe = new NamedPipeServerStream(
            pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    internal string PipeName { get; }

    /// <summary>
    /// Waits for the host to connect; a host that does not connect within timeoutMilliseconds
    /// fails the render with a TimeoutException.
    /// </summary>
    internal async Task<Stream> WaitForClientAsync(int timeoutMilliseconds, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(timeoutMilliseconds);
        try
        {
            await pipe.WaitForConnectionAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("The Cycles host did not connect to its event pipe.");
        }
        return pipe;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        pipe.Dispose();
    }
}
