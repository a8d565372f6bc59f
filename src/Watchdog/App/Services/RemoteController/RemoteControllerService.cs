/*
 * Remote control through the kiosk server. Every poll (Server:PollIntervalSeconds, 60 by default)
 * sends the watchdog's info, fetches the commands waiting for it and runs each one on what the
 * watchdog already has: restart the kiosk app, toggle the watcher's pause, upload the watchdog's
 * newest log file, restart the watchdog. Each command is then posted back as Executed or Failed.
 * A poll that reaches the server stamps the address as online; one that gets no answer makes the
 * address service move to the next address. Any other failure (a refusal, no certificate) is
 * logged and the next poll runs as usual.
 */
using System.Reflection;
using Galdelin.Kiosk.Interfaces.Network.Clients;
using Galdelin.KioskConsts.PathData;
using Garvifen.BusinessObjects.Watchdog;
using Microsoft.Extensions.Configuration;
using Watchdog.App.Services.Api.Integration.Services;
using Watchdog.Configuration;

namespace Watchdog.App.Services.RemoteController;

public class RemoteControllerService : BackgroundService
{
    private readonly ILogger<RemoteControllerService> _logger;
    private readonly IWatchdogApiClient _apiClient;
    private readonly IApiClientUrlService _apiClientUrlService;
    private readonly KioskAppWatcherService _appWatcherService;
    private readonly GlobalHotkeyService _globalHotkeyService;
    private readonly SettingsConfigData _settingsConfig;
    private readonly IConfiguration _configuration;

    private TimeSpan PollInterval => TimeSpan.FromSeconds(_configuration.GetValue<double>("Server:PollIntervalSeconds", 60));

    public RemoteControllerService(
        ILogger<RemoteControllerService> logger,
        IWatchdogApiClient apiClient,
        IApiClientUrlService apiClientUrlService,
        KioskAppWatcherService appWatcherService,
        GlobalHotkeyService globalHotkeyService,
        SettingsConfigData settingsConfig,
        IConfiguration configuration)
    {
        _logger = logger;
        _apiClient = apiClient;
        _apiClientUrlService = apiClientUrlService;
        _appWatcherService = appWatcherService;
        _globalHotkeyService = globalHotkeyService;
        _settingsConfig = settingsConfig;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("RemoteControllerService started. Server {Address}, poll every {Seconds}s.",
            _apiClientUrlService.CurrentAddress, PollInterval.TotalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            await PollAsync(stoppingToken);

            await Task.Delay(PollInterval, stoppingToken);
        }
    }

    private async Task PollAsync(CancellationToken token)
    {
        try
        {
            await _apiClient.SendInfoAsync(CreateInfo(), token);
            var commands = await _apiClient.GetWatchDogCommandsToExecute(token) ?? [];
            _apiClientUrlService.ChangeCurrentAddressStatus(true);

            foreach (var command in commands)
            {
                // A restart of the watchdog stops the host: the commands after it stay queued at
                // the server for the next instance.
                if (token.IsCancellationRequested)
                    break;

                await ExecuteCommandAsync(command, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            _logger.LogWarning("Server {Address} is unreachable: {Message}", _apiClientUrlService.CurrentAddress, ex.Message);
            _apiClientUrlService.ChangeCurrentAddressStatus(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Remote control request to {_apiClientUrlService.CurrentAddress} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// No answer at all: the connection failed (no status code) or the request timed out.
    /// </summary>
    private static bool IsUnreachable(Exception ex) =>
        ex is HttpRequestException { StatusCode: null } or TaskCanceledException;

    private WatchDogInfo CreateInfo() => new()
    {
        Version = Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString(),
        IsPaused = _appWatcherService.IsPaused,
        TimeToPauseEnd = _appWatcherService.TimeToPauseEnd,
        TimeToNextStart = _appWatcherService.TimeToNextStart,
        NoMutexTimeout = _settingsConfig.NoMutexTimeout,
        PausedTimeout = _settingsConfig.PausedTimeout,
    };

    private async Task ExecuteCommandAsync(WatchDogCommand command, CancellationToken token)
    {
        _logger.LogInformation("Remote command {Id}: {Type}.", command.Id, command.Type);

        try
        {
            switch (command.Type)
            {
                case WatchDogCommandType.RestartKiosk:
                    _appWatcherService.RestartKioskApp();
                    break;
                case WatchDogCommandType.Pause:
                    // Pause answers its own error text instead of throwing.
                    var message = _globalHotkeyService.Pause();
                    if (message.StartsWith("Помилка: "))
                        throw new InvalidOperationException(message);
                    break;
                case WatchDogCommandType.SendLogs:
                    await SendLogsAsync(command.Id, token);
                    break;
                case WatchDogCommandType.RestartWatchdog:
                    Program.RestartWatchdog();
                    break;
                default:
                    throw new NotSupportedException($"Unknown command type {command.Type}.");
            }

            command.Status = WatchDogCommandStatus.Executed;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Remote command {command.Id} ({command.Type}) failed: {ex.Message}");
            command.Status = WatchDogCommandStatus.Failed;
        }

        // Not cancelled by the stop that RestartWatchdog begins, so that command is reported too.
        await _apiClient.SetWatchDogCommandStatusAsync(command, CancellationToken.None);
        _logger.LogInformation("Remote command {Id} reported as {Status}.", command.Id, command.Status);
    }

    /// <summary>
    /// The newest of the watchdog's log files, read while the logger may still be writing it.
    /// </summary>
    private async Task SendLogsAsync(long commandId, CancellationToken token)
    {
        var logFile = new DirectoryInfo(WatchdogPathHelper.LogPath)
            .GetFiles("app-watchdog*.log")
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault()
            ?? throw new FileNotFoundException($"No watchdog log file in {WatchdogPathHelper.LogPath}.");

        using var data = new MemoryStream();
        await using (var stream = new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            await stream.CopyToAsync(data, token);
        }

        await _apiClient.SendLogsAsync(commandId, logFile.Name, data.ToArray(), token);
    }
}
