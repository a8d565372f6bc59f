/*
 * Deletes old log files once, when the host starts this service. It lists files matching a name
 * pattern in the log folder and removes each one whose last UTC write time is older than the
 * configured number of months. Any exception ends the pass and is logged rather than thrown, so
 * host startup continues.
 */
using Galdelin.KioskConsts.PathData;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Watchdog.Configuration;

namespace Watchdog.App.Services
{
    /// <summary>
    /// Вирішує очищення застарілих лог-файлів Watchdog.
    /// </summary>
    internal class AppFilesCleanerService : IHostedService
    {
        private readonly ILogger<AppFilesCleanerService> _logger;
        private readonly SettingsConfigData _settingsConfig;

        public AppFilesCleanerService(
            ILogger<AppFilesCleanerService> logger,
            SettingsConfigData settingsConfig)
        {
            _logger = logger;
            _settingsConfig = settingsConfig;
        }

        #region IHostedService Implementation

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Runs synchronously inside StartAsync, so the host waits for the scan to finish
            // before starting later services.
            CleanLogFiles();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        #endregion IHostedService Implementation

        public void CleanLogFiles()
        {
            try
            {
                var appLogPath = WatchdogPathHelper.LogPath;

                // Only names that start with "app-", contain a further dash and end in ".log"
                // match. Other files in the folder are left alone.
                string searchPattern = "app-*-*.log";

                var files = Directory.GetFiles(appLogPath, searchPattern);
                foreach (var file in files)
                {
                    var fileLastWriteTime = File.GetLastWriteTimeUtc(file);

                    // Both sides are UTC. With a period of 1, a file last written on the 10th of
                    // one month is deleted once the current time passes the 10th of the next. With
                    // 0, every matching file written before now is deleted.
                    if (fileLastWriteTime.AddMonths(_settingsConfig.CleanLogsEveryMonthPeriod) < DateTime.UtcNow)
                    {
                        _logger.LogInformation($"Видалення лог-файлу: {Path.GetFileName(file)}, LastWriteTimeUtc:{fileLastWriteTime}.");
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                // One file that cannot be read or deleted stops the loop, so the remaining files
                // wait for the next start.
                _logger.LogError(ex, ex.Message);
            }
        }
    }
}
