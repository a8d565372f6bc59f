/*
 * Checks once a minute whether an update is due and, if so, asks the update manager to install
 * updates using the start script path, restarting the OS afterwards when RestartOsAfterUpdate is
 * set. An update is due when the update period has passed since the last update and the retry
 * timeout has passed since the last attempt. Each outcome is only logged, and an error in one pass
 * is logged without stopping the loop.
 */
using Watchdog.App.Managers;
using Watchdog.Configuration;
using Galdelin.KioskConsts.PathData;

namespace Watchdog.App.Services;

public class SoftwareUpdateService : BackgroundService
{
  private readonly ILogger<SoftwareUpdateService> _logger;
  private readonly WatchdogUpdateManager _updateManager;
  private readonly SettingsConfigData _settingsConfig;

  public SoftwareUpdateService(
      ILogger<SoftwareUpdateService> logger,
      WatchdogUpdateManager updateManager,
      SettingsConfigData settingsConfig)
  {
    _logger = logger;
    _updateManager = updateManager;
    _settingsConfig = settingsConfig;

  }

  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    _logger.LogInformation("SoftwareUpdateService started.");

    while (!stoppingToken.IsCancellationRequested)
    {
      try
      {
        if (ShouldUpdate())
        {
          var result = await _updateManager.TryUpdateAsync(WatchdogPathHelper.StartScriptPath, token: stoppingToken, restartOs: _settingsConfig.RestartOsAfterUpdate);

          if (result.Result == UpdateResult.Updated)
          {
            _logger.LogInformation("Оновлення виконано успішно ({0}).", result.Message);
          }
          else if (result.Result == UpdateResult.NoUpdateNeeded)
          {
            _logger.LogInformation("Оновлення не потрібне ({0}).", result.Message);
          }
          else if (result.Result == UpdateResult.Failed)
          {
            _logger.LogWarning("Оновлення завершилось помилкою ({0}).", result.Message);
          }
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Error in update loop");
      }

      // The delay sits outside the try, so a stop request ends ExecuteAsync by throwing here
      // rather than through the while check.
      await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
    }
  }

  private bool ShouldUpdate()
  {
    // Both tests use local time. Example: UpdatePeriod is 24 h with the last update 25 h ago, so
    // the first test passes. RetryTimeout is 30 min with the last try 10 min ago, so the second
    // fails, and no attempt is made for another 20 minutes.
    return DateTime.Now - _settingsConfig.UpdatePeriod >= _updateManager.LastUpdated &&
           DateTime.Now - _updateManager.StampUpdateTry >= _settingsConfig.UpdateRetryTimeout;
  }
}
