/*
 * Exposes typed settings that are read from IConfiguration on every property access, so values
 * changed by a configuration reload take effect without recreating the object. Each property looks
 * up one key and uses a default when that key yields null. Durations are stored as whole numbers
 * and turned into TimeSpan values here. The constructor also subscribes to reload notifications
 * and logs every key and value after each change.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System;
using System.Runtime.InteropServices;
using Watchdog.Helpers;

namespace Watchdog.Configuration
{
    /// <summary>
    /// Реалізує читання та запис конфігураційних налаштувань
    /// зі збереженням як локальної так і глобальної конфігурації у форматі json.
    /// </summary>
    public class SettingsConfigData
    {
        private readonly ILogger<SettingsConfigData> _logger;
        private readonly IConfiguration _configuration;

        public SettingsConfigData(ILogger<SettingsConfigData> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;

            // ChangeToken.OnChange takes a fresh reload token after each callback, so the dump
            // repeats on every reload, not just the first. The returned subscription is not kept,
            // so it lasts as long as the configuration.
            ChangeToken.OnChange(
                () => _configuration.GetReloadToken(),
                () =>
                {
                    _logger.LogInformation("Configuration changed. Current values:");
                    // AsEnumerable flattens nested sections into colon-separated keys such as
                    // "Kiosk:AppGuid". Section entries themselves appear with null values.
                    foreach (var kvp in _configuration.AsEnumerable())
                    {
                        _logger.LogInformation("{Key} = {Value}", kvp.Key, kvp.Value);
                    }
                });
        }

        #region Kiosk

        /// <summary>
        /// The ?? fallback replaces only a null result, such as a missing key.
        /// </summary>
        public string AppGuid => _configuration.GetValue<string>("Kiosk:AppGuid") ?? Consts.DefaultKioskAppGuid;

        /// <summary>
        /// The "Global\" prefix puts the named mutex in the machine-wide namespace on Windows. For
        /// example, AppGuid "abc" gives "Global\App-abc".
        /// </summary>
        public string MutexName => $"Global\\App-{AppGuid}";

        public string ExecutablePath => _configuration.GetValue<string>("Kiosk:ExecutablePath") ?? Consts.DefaultKioskExecutablePath;

        public string Arguments => _configuration.GetValue<string>("Kiosk:Arguments") ?? Consts.DefaultKioskArguments;

        /// <summary>
        /// Час недоступності Kiosk.App
        /// необхідний для вирішення рішення про запуск додатку.
        /// </summary>
        public TimeSpan NoMutexTimeout => TimeSpan.FromSeconds(_configuration.GetValue<int>("Kiosk:NoMutexTimeoutSeconds", 300));
        /// <summary>
        /// Час недоступності Kiosk.App при першому запуску,
        /// необхідний для вирішення рішення про запуск додатку.
        /// </summary>
        public TimeSpan FirstStarNoMutexTimeout => TimeSpan.FromSeconds(_configuration.GetValue<int>("Kiosk:FirstStarNoMutexTimeoutSeconds", 10));
        /// <summary>
        /// Час очікування ініціалізації Kiosk.App після запуску додатку.
        /// </summary>
        public TimeSpan StartWait => TimeSpan.FromSeconds(_configuration.GetValue<int>("Kiosk:StartWaitSeconds", 15));
        /// <summary>
        /// Час таймауту, після якого оновлення вважається неуспішним.
        /// </summary>
        public TimeSpan PausedTimeout => TimeSpan.FromMinutes(_configuration.GetValue<int>("Kiosk:PausedTimeoutMinutes", 30));
        /// <summary>
        /// Час таймауту, очікування завершення Kiosk.App після не виконання IPC запиту.
        /// </summary>
        public TimeSpan NoRespondingTimeout => TimeSpan.FromSeconds(_configuration.GetValue<int>("Kiosk:NoRespondingTimeoutSeconds", 5));

        #endregion Kiosk

        #region Logger

        /// <summary>
        /// Період часу, після якого логи будуть очищені.
        /// </summary>
        public int CleanLogsEveryMonthPeriod => _configuration.GetValue<int>("Logger:CleanLogsEveryMonthPeriod", defaultValue: 1);

        #endregion Logger

        #region Update

        /// <summary>
        /// The number is read as hours, so the default of 24 gives one day.
        /// </summary>
        public TimeSpan UpdatePeriod => TimeSpan.FromHours(_configuration.GetValue<int>("Kiosk:UpdatePeriodHours", 24));

        public TimeSpan UpdateRetryTimeout => TimeSpan.FromMinutes(_configuration.GetValue<int>("Kiosk:UpdateRetryTimeoutMinutes", 30));

        /// <summary>
        /// Вирішує, чи система потребує рестарту після оновлення Kiosk.App.
        /// </summary>
        public bool RestartOsAfterUpdate => _configuration.GetValue<bool>("Watchdog:RestartOsAfterUpdate", defaultValue: !RuntimeInformation.IsOSPlatform(OSPlatform.Windows));

        /// <summary>
        /// Defaults to true when the key is absent.
        /// </summary>
        public bool EnableFailedStartReboot => _configuration.GetValue<bool>("Kiosk:EnableFailedStartReboot", defaultValue: true);

        /// <summary>
        /// GetValue&lt;int&gt; throws if the stored text is not a valid integer. A missing key
        /// gives 3.
        /// </summary>
        public int MaxFailedStarts => _configuration.GetValue<int>("Kiosk:MaxFailedStarts", 3);

        #endregion Update
    }
}
