/*
 * Server side of the IPC: serves a named pipe one connection at a time until the token is
 * cancelled. Each connection brings one request line and gets the handler's answer as one line.
 * The answer is written even when the handler itself cancels the token (a kiosk that exits after
 * answering), and the loop ends after it.
 */
using System.IO.Pipes;

namespace Galdelin.Kiosk.Ipc;

public static class IpcPipeServer
{
    /// <summary>
    /// A failed request (no line in time, a line that is not a request, a handler that throws)
    /// goes to onError and the next connection is served. Throws only when the pipe cannot be
    /// created.
    /// </summary>
    public static async Task RunAsync(string pipeName, Func<IpcRequest, Task<string?>> handle, Action<Exception> onError, CancellationToken token)
    {
        var pipe = Create(pipeName);
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // The next instance is made before this one is closed, so the pipe stays open for
                // a client that connects meanwhile.
                var connected = pipe;
                pipe = Create(pipeName);
                await using (connected)
                {
                    try
                    {
                        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                        readCts.CancelAfter(IpcProtocol.DefaultTimeout);
                        var request = await IpcProtocol.ReadLineAsync<IpcRequest>(connected, readCts.Token)
                            ?? throw new InvalidDataException("Empty IPC request.");
                        var answer = await handle(request);
                        await IpcProtocol.WriteLineAsync(connected, answer, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        onError(ex);
                    }
                }
            }
        }
        finally
        {
            await pipe.DisposeAsync();
        }
    }

    private static NamedPipeServerStream Create(string pipeName) =>
        new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
}
