/*
 * Client side of the IPC: connects to a named pipe, sends one request line and returns the one
 * answer line, within one timeout for the connection and the answer together.
 */
using System.IO.Pipes;

namespace Galdelin.Kiosk.Ipc;

public static class IpcPipeClient
{
    /// <summary>
    /// Throws TimeoutException when no server takes the connection or no answer comes in time
    /// (default IpcProtocol.DefaultTimeout), EndOfStreamException when the server closes without
    /// answering.
    /// </summary>
    public static async Task<string?> SendAsync(string pipeName, string command, string? argument = null, TimeSpan? timeout = null, CancellationToken token = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(timeout ?? IpcProtocol.DefaultTimeout);

        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(cts.Token);
            await IpcProtocol.WriteLineAsync(pipe, new IpcRequest(command, argument), cts.Token);
            return await IpcProtocol.ReadLineAsync<string?>(pipe, cts.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException($"No answer to {command} on pipe '{pipeName}' within {(timeout ?? IpcProtocol.DefaultTimeout).TotalSeconds}s.");
        }
    }
}
