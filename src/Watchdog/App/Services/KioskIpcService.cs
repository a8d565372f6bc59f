/*
 * Wraps the kiosk IPC client so that restart and shutdown requests report a plain flag. The result
 * is true only when the client's reply equals the expected acknowledgement string; any exception
 * is logged and turned into false.
 */
using Newtonsoft.Json;
using Watchdog.Configuration;
using Galdelin.Kiosk.Ipc.Interfaces.Clients;

namespace Watchdog.App.Services;

public class KioskIpcService
{
  private readonly ILogger<KioskIpcService> _logger;
  private readonly IKioskClient _kioskClient;

  public KioskIpcService(ILogger<KioskIpcService> logger, IKioskClient kioskClient)
  {
    _logger = logger;
    _kioskClient = kioskClient;
  }

  /// <summary>
  /// A null reason is the default and is passed to the client unchanged.
  /// </summary>
  public async Task<bool> RestartKioskAsync(string restartReason = null!, CancellationToken token = default)
  {
    try
    {
      var result = await _kioskClient.RestartKioskAsync(restartReason, token);
      return result == "restart_ok";
    }
    catch (Exception ex)
    {
      _logger.Error(ex);
      return false;
    }
  }

  public async Task<bool> ShutdownKioskAsync(string shutdownReason = null!, CancellationToken token = default)
  {
    try
    {
      var result = await _kioskClient.ShutdownKioskAsync(shutdownReason, token);
      return result == "shutdown_ok";
    }
    catch (Exception ex)
    {
      _logger.Error(ex);
      return false;
    }
  }
}
