/*
 * Binds F1, F2, F4 and F5 to watchdog commands through a HotkeyManager that this service creates
 * and owns. Each handler logs the command, reads or changes state on KioskAppWatcherService and
 * shows a dialog through NotificationManager. F4 stops the whole host through
 * IHostApplicationLifetime, but only after confirmation. StartAsync registers the keys before
 * starting the manager, and both StopAsync and Dispose dispose it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Watchdog.Configuration;
using Watchdog.Keyboard;
using Watchdog.MessageBoxes;

namespace Watchdog.App.Services
{
    public class GlobalHotkeyService : IHostedService, IDisposable
    {
        private readonly HotkeyManager _hotkeyManager;
        private readonly ILogger<GlobalHotkeyService> _logger;
        private readonly SettingsConfigData _settingsConfig;
        private readonly KioskAppWatcherService _appWatcherService;
        private readonly IHostApplicationLifetime _applicationLifetime;

        /// <summary>
        /// Ініціалізує службу та створює екземпляр менеджера хоткеїв.
        /// </summary>

        public GlobalHotkeyService(
            ILogger<GlobalHotkeyService> logger,
            SettingsConfigData settingsConfig,
            KioskAppWatcherService appWatcherService,
            IHostApplicationLifetime applicationLifetime)
        {
            _logger = logger;
            // Created here rather than injected, so this service alone is responsible for
            // disposing it.
            _hotkeyManager = new HotkeyManager();
            _settingsConfig = settingsConfig;
            _appWatcherService = appWatcherService;
            _applicationLifetime = applicationLifetime;
        }

        #region IHostedService Implementation

        /// <summary>
        /// Реєструє комбінації клавіш та запускає прослуховування системних подій.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Запуск GlobalHotkeyService...");

            // Registration comes before Start, so listening begins with all four keys already
            // bound.
            RegisterHotkeys();
            _hotkeyManager.Start();

            _logger.LogInformation("Служба перехоплення клавіш працює. Очікування команд (F1, F2, F4, F5)...");

            return Task.CompletedTask;
        }

        #endregion IHostedService Implementation

        /// <summary>
        /// Налаштовує прив'язку функцій до функціональних клавіш.
        /// </summary>
        private void RegisterHotkeys()
        {
            _hotkeyManager.RegisterHotkey("F1", () => OnInfo());
            _hotkeyManager.RegisterHotkey("F2", () => OnPause());
            _hotkeyManager.RegisterHotkey("F4", () => OnStop());
            _hotkeyManager.RegisterHotkey("F5", () => OnUpdate());
        }

        #region OnPressKeys

        private void OnInfo()
        {
            try
            {
                _logger.LogInformation($"[COMMAND] F1: Запит інформації.");

                // The hh:mm:ss custom format shows only the hours component, so whole days are not
                // shown. For example, the 30-minute PausedTimeout default appears as 00:30:00.
                var message =
                    $"Watchdog - утиліта автоматичного перезапуску Kiosk.App\r\n" +
                    $"Версія: {Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString() ?? "N/A"}\r\n" +
                    $"Період перезапуску Kiosk.App: {_settingsConfig.NoMutexTimeout:hh\\:mm\\:ss}\r\n" +
                    $"Період перезапуску Kiosk.App (в режимі паузи): {_settingsConfig.PausedTimeout:hh\\:mm\\:ss}\r\n" +
                    $"Поточний режим: {(_appWatcherService.IsPaused ? "Пауза" : "Працює")}\r\n" +
                    $"Час до завершення паузи {_appWatcherService.TimeToPauseEnd?.ToString(@"hh\:mm\:ss") ?? "N/A"} \r\n" +
                    $"Наступна спроба запуску Kiosk.App: {_appWatcherService.TimeToNextStart?.ToString(@"hh\:mm\:ss") ?? "N/A"} \r\n";

                _logger.LogInformation(message);

                NotificationManager.ShowInfo(
                    "Watchdog",
                    message,
                    icon: NotificationIcon.Information);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failing handler does not propagate
                // back into the hotkey callback.
                _logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Public toggle behind F2. It returns the same text it shows, or text starting with
        /// "Помилка: " when something throws.
        /// </summary>
        public string Pause()
        {
            try
            {
                _logger.LogWarning($"[COMMAND] F2: Пауза/продовжити.");

                // The state is read and switched in one step: a paused watcher is resumed, and a
                // running one is paused.
                if (_appWatcherService.IsPaused)
                {
                    _appWatcherService.Resume();
                }
                else
                {
                    _appWatcherService.Pause();
                }

                // Read after the toggle. The pause end time is used if present, then the next
                // start time, then "N/A".
                var remainingTime = _appWatcherService.TimeToPauseEnd?.ToString(@"hh\:mm\:ss") ??
                    _appWatcherService.TimeToNextStart?.ToString(@"hh\:mm\:ss") ??
                    "N/A";

                var message =
                    $"Watchdog {(_appWatcherService.IsPaused ? "поставлено на паузу" : "знято з паузи")}.\r\n" +
                    $"У вас є {remainingTime} часу, до запуску Kiosk.App.\r\n";

                _logger.LogInformation(message);

                NotificationManager.ShowInfo(
                    "Watchdog",
                    message,
                    icon: NotificationIcon.Information);

                return message;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return "Помилка: " + ex.Message;
            }
        }

        private void OnPause()
        {
            Pause();
        }

        /// <summary>
        /// Після підтвердження негайно зупиняє Watchdog і його дочірні процеси,
        /// передаючи управління на через <see cref="IHostApplicationLifetime.StopApplication"/>.
        /// </summary>
        private void OnStop()
        {
            // Logged before the dialog, so the attempt is recorded even if the user declines.
            _logger.LogCritical($"[COMMAND] F4: Зупинка.");

            var message = $"Ви пробуєте вимкнути Watchdog, " +
                $"утиліту автоматичного перезапуску Kiosk.App. " +
                $"Продовжити?";

            // Only onOk stops the host. Choosing No just logs and leaves everything
            // running.
            NotificationManager.ShowConfirm(
                title: $"Watchdog УВАГА!",
                message: message,
                buttons: NotificationButtons.YesNo,
                icon: NotificationIcon.Question,
                onOk: () =>
                {
                    _logger.LogWarning($"Користувач підтвердив вимкнення Kiosk.App. Завершуємо роботу...");

                    // Запускаємо зупинку хоста (він викличе StopAsync всіх сервісів)
                    _applicationLifetime.StopApplication();

                    // StopApplication only requests shutdown and returns, so this line still runs
                    // before the services' StopAsync calls.
                    _logger.LogInformation($"Виконується термінація всіх підконтрольних ресурсів...");
                },
                onCancel: () =>
                {
                    _logger.LogWarning($"Користувач НЕ підтвердив вимкнення Kiosk.App.");
                }
            );
        }

        /// <summary>
        /// Імітація оновлення
        /// </summary>
        private void OnUpdate()
        {
            _logger.LogInformation("[COMMAND] F5: Оновлення.");

            _logger.LogInformation("Перечитування конфігурації та перевірка цілісності даних...");
        }

        #endregion OnPressKeys

        #region IHostedService Implementation

        /// <summary>
        /// Коректно зупиняє службу і звільняє ресурси хуків.
        /// </summary>
        /// <param name="cancellationToken">Токен зупинки.</param>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Зупинка GlobalHotkeyService...");

            // Dispose below calls this again when the container releases the service, so in a
            // normal shutdown the manager is disposed twice.
            _hotkeyManager.Dispose();

            return Task.CompletedTask;
        }

        #endregion IHostedService Implementation

        #region IDisposable Implementation

        public void Dispose()
        {
            _hotkeyManager.Dispose();
        }

        #endregion IDisposable Implementation
    }
}
