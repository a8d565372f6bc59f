namespace Galdelin.Kiosk.Ipc.Interfaces.Clients;

/// <summary>
/// What the watchdog may ask the kiosk over the kiosk's pipe; the kiosk's answer comes back as is.
/// </summary>
public interface IKioskClient
{
    Task<string?> RestartKioskAsync(string reason, CancellationToken token);

    Task<string?> ShutdownKioskAsync(string reason, CancellationToken token);
}
