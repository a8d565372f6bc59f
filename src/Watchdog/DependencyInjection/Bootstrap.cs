/*
 * Registers the watchdog's services with the host container; the registration order is the order
 * in which the generic host starts the hosted services.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Watchdog.Keyboard;

namespace Watchdog.DependencyInjection;

public static class Bootstrap
{
    public static IServiceCollection AddWatchdog(this IServiceCollection services, IConfiguration configuration)
    {
        // GlobalHotkeyService and KioskAppWatcherService are registered as singletons first and
        // then hosted through a factory, so the instance that runs as a background service is the
        // same one injected elsewhere, such as into WatchdogCommands; AddHostedService<T> alone
        // would create a separate instance.
        services
            .AddSingleton<Configuration.SettingsConfigData>()
            .AddSingleton<App.Services.GlobalHotkeyService>()
            .AddHostedService(provider => provider.GetRequiredService<App.Services.GlobalHotkeyService>())
            .AddSingleton<App.Services.KioskAppWatcherService>()
            .AddHostedService(sp => sp.GetRequiredService<App.Services.KioskAppWatcherService>())
            .AddSingleton<App.Services.ConfigStorageService>()
            .AddHostedService<App.Services.AppFilesCleanerService>()
            .AddHostedService<App.Services.RemoteController.RemoteControllerService>()
            .AddSingleton<App.Services.KioskIpcService>()
            .AddSingleton<App.Managers.WatchdogUpdateManager>()
            .AddHostedService<App.Services.SoftwareUpdateService>()
            .AddHostedService<App.WatchdogService>();
        return services;
    }
}
