/*
 * Updates the watchdog to the server's stable version. It compares the current version with the
 * stable one, downloads the stable build, and rewrites the start script by replacing the old
 * version text with the new one, also writing a copy to the watchdog root folder. After a switch
 * it records LastUpdated and runs the optional callback. It then restarts the OS through kiosk
 * IPC, falling back to a forced restart, or restarts only the watchdog. LastUpdated is cached in
 * memory and persisted in config storage.
 */
using Galdelin.Kiosk.Common.Event.EventGroups;
using Galdelin.Kiosk.Modules.Downloaders.Interfaces;
using Utilities;
using Galdelin.KioskConsts.PathData;
using Galdelin.Kiosk.CommonExtentions.ExtensionHelpers;
using Galdelin.Kiosk.Utilities.Common;
using Watchdog.App.Services;
using Watchdog.Interfaces;

namespace Watchdog.App.Managers;

public class WatchdogUpdateManager
{
    private readonly ILogger<WatchdogUpdateManager> _logger;
    private readonly IWatchdogAppUpdatesDownloader _updatesDownloader;
    private readonly KioskIpcService _kioskIpcService;
    private readonly ConfigStorageService _configStorage;

    private DateTime? _lastUpdatedCache = null;
    /// <summary>
    /// Loaded lazily from the "WatchDogInfo.LastUpdated" key, with 1900-01-01 used when nothing is
    /// stored. Once cached, later reads skip storage.
    /// </summary>
    public DateTime LastUpdated
    {
        get
        {
            if (_lastUpdatedCache.HasValue)
                return _lastUpdatedCache.Value;

            var data = _configStorage.GetDateTime("WatchDogInfo.LastUpdated");
            var value = data ?? new DateTime(1900, 01, 01);
            _lastUpdatedCache = value;
            return value;
        }
        private set
        {
            _lastUpdatedCache = value;
            _configStorage.SetDateTime("WatchDogInfo.LastUpdated", value);
        }
    }
    /// <summary>
    /// In memory only. It is stamped at the start of every attempt, including ones that need no
    /// update or fail.
    /// </summary>
    public DateTime StampUpdateTry { get; private set; }

    public WatchdogUpdateManager(
        ILogger<WatchdogUpdateManager> logger,
        IWatchdogAppUpdatesDownloader updatesDownloader, 
        KioskIpcService kioskIpcService,
        ConfigStorageService configStorage)
    {
        _logger = logger;
        _updatesDownloader = updatesDownloader;
        _kioskIpcService = kioskIpcService;
        _configStorage = configStorage;
    }

    public async Task<(UpdateResult Result, string Message)> TryUpdateAsync(string startScriptPath, Func<UpdateResult, string, Task>? beforeRestart = null, CancellationToken token = default, bool restartOs = true)
    {
        StampUpdateTry = DateTime.Now;

        var currentVersion = _updatesDownloader.GetCurrentVersion();
        var stableVersion = await _updatesDownloader.GetStableVersion(token);

        var message = string.Empty;
        // Version equality compares components, so equal versions end here with no download.
        if (currentVersion == stableVersion)
        {
            message = $"Встановлено останню версію {currentVersion}. Оновлення не потрібне.";
            _logger.LogInformation(message);
            return new (UpdateResult.NoUpdateNeeded, message);
        }

        // The && short-circuits, so the script is rewritten only after a successful download.
        // SwitchAppVersionAsync throws rather than returning false, so a missing script or old
        // version escapes as an exception instead of Failed.
        var isSwitchedVersion =
            await _updatesDownloader.TryDownloadUpdatesAsync(stableVersion, token) &&
            await SwitchAppVersionAsync(startScriptPath, currentVersion, stableVersion, token);

        if (isSwitchedVersion)
        {
            message = $"Версія Watchdog успішно оновлена з {currentVersion} до {stableVersion}.";
            _logger.LogInformation(message + ". Перезапуск...");
            // Persisted before any restart so the time survives it.
            LastUpdated = DateTime.Now;
            
            // The caller gets the Updated result and message before any restart begins.
            await beforeRestart.InvokeNullable(UpdateResult.Updated, message);

            if (restartOs)
            {
                var restarted = await _kioskIpcService.ShutdownKioskAsync(ExitReason.Update.ToString());
                // A false result from the IPC shutdown request falls back to a forced system
                // restart.
                if (!restarted)
                {
                    _logger.LogWarning("Не вдалося перезапустити ОС через IPC. Спроба примусового перезапуску...");
                    SystemController.ExitSystem(RestartOptions.Restart, true);
                }
            }
            else
            {
                // With restartOs false, only the watchdog process restarts and the machine stays
                // up.
                Program.RestartWatchdog();
            }

            return new(UpdateResult.Updated, message);
        }
        else
        {
            message = $"Оновлення з {currentVersion} до {stableVersion} завершилось помилкою.";
            _logger.LogWarning(message);

            return new (UpdateResult.Failed, message);
        }
    }

    /// <summary>
    /// Returns true only after both script copies are written. Every other path throws.
    /// </summary>
    private async Task<bool> SwitchAppVersionAsync(string startScriptPath, Version oldVersion, Version newVersion, CancellationToken token)
    {
        if (!File.Exists(startScriptPath))
        {
            var message = $"Файл скрипта для запуску не знайдено ({startScriptPath})";
            _logger.LogWarning(message);

            throw new FileNotFoundException(message, startScriptPath);
        }

        var content = await File.ReadAllTextAsync(startScriptPath, token);
        // This is a plain substring match and replace, so every occurrence changes. For example,
        // "1.2.3" becomes "1.2.4" throughout the script.
        if (content.Contains(oldVersion.ToString()))
        {
            _logger.LogInformation($"Переключення версії ПО з версії {oldVersion} на версію {newVersion}");

            var newScriptValue = content.Replace(oldVersion.ToString(), newVersion.ToString());
            await File.WriteAllTextAsync(startScriptPath, newScriptValue, token);

            // The same new text is also written to the watchdog root under the script's file name.
            var dest = Path.Combine(WatchdogPathHelper.WatchdogRootFolder, Path.GetFileName(startScriptPath));
            await File.WriteAllTextAsync(dest, newScriptValue, token);
        }
        else
        {
            var message = $"У файлі скрипта для запуску ({startScriptPath}) не знайдено стара версія ({oldVersion})";
            _logger.LogWarning(message);
            _logger.LogWarning(content);

            throw new Exception(message);
        }

        return true;
    }
}
