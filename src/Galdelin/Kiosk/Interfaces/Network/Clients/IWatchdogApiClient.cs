/*
 * The watchdog's calls to the kiosk server that the remote controller makes (WatchdogApiClient).
 */
using Garvifen.BusinessObjects.Watchdog;

namespace Galdelin.Kiosk.Interfaces.Network.Clients;

public interface IWatchdogApiClient
{
    Task SendInfoAsync(WatchDogInfo info, CancellationToken cancellationToken = default);

    Task<List<WatchDogCommand>?> GetWatchDogCommandsToExecute(CancellationToken cancellationToken = default);

    Task SetWatchDogCommandStatusAsync(WatchDogCommand command, CancellationToken cancellationToken = default);

    Task SendLogsAsync(long watchDogCommandId, string fileName, byte[] data, CancellationToken cancellationToken = default);
}
