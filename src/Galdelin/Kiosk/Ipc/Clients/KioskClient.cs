/*
 * Talks to the kiosk's pipe: RestartKiosk and ShutdownKiosk with a reason, the kiosk's answer
 * passed back as is. No kiosk listening gives a TimeoutException after the timeout.
 */
using Galdelin.Kiosk.Ipc.Interfaces.Clients;

namespace Galdelin.Kiosk.Ipc.Clients;

public class KioskClient(TimeSpan? timeout = null) : IKioskClient
{
    public Task<string?> RestartKioskAsync(string reason, CancellationToken token) =>
        IpcPipeClient.SendAsync(IpcProtocol.KioskPipe, IpcProtocol.RestartKiosk, reason, timeout, token);

    public Task<string?> ShutdownKioskAsync(string reason, CancellationToken token) =>
        IpcPipeClient.SendAsync(IpcProtocol.KioskPipe, IpcProtocol.ShutdownKiosk, reason, timeout, token);
}
