/*
 * The IPC between the kiosk and the watchdog: named pipes, one connection per request, one text
 * line per request and one per answer. A request line is the JSON of IpcRequest, an answer line
 * the JSON of a string or null, so line breaks inside an answer stay inside its one line.
 */
using System.Text;
using System.Text.Json;

namespace Galdelin.Kiosk.Ipc;

public record IpcRequest(string Command, string? Argument = null);

public static class IpcProtocol
{
    /// <summary>
    /// The pipe the watchdog serves (IWatchdogCommands).
    /// </summary>
    public const string WatchdogPipe = "galdelin.watchdog";

    /// <summary>
    /// The pipe the kiosk serves (IKioskClient's commands).
    /// </summary>
    public const string KioskPipe = "galdelin.kiosk";

    public const string GetStatus = "GetStatus";
    public const string GetVersion = "GetVersion";
    public const string PauseWatchdog = "PauseWatchdog";
    public const string RestartKiosk = "RestartKiosk";
    public const string ShutdownKiosk = "ShutdownKiosk";

    /// <summary>
    /// The answer to a command the server does not know.
    /// </summary>
    public const string Unknown = "unknown";

    /// <summary>
    /// How long a client waits for a server and its answer, and a server for a request.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    public static async Task WriteLineAsync<T>(Stream stream, T value, CancellationToken token)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value) + "\n");
        await stream.WriteAsync(bytes, token);
        await stream.FlushAsync(token);
    }

    /// <summary>
    /// Throws EndOfStreamException when the other side closes the pipe before a whole line.
    /// </summary>
    public static async Task<T?> ReadLineAsync<T>(Stream stream, CancellationToken token)
    {
        using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 1024, leaveOpen: true);
        var line = await reader.ReadLineAsync(token)
            ?? throw new EndOfStreamException("The pipe was closed before a line was read.");
        return JsonSerializer.Deserialize<T>(line);
    }
}
