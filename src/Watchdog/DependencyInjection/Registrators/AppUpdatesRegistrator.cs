/*
 * Registers the watchdog's self-update downloader with its own HttpClient; its address comes from
 * the AppUpdateOptions that RegisterDependencies binds.
 */
using Galdelin.Kiosk.Modules.Downloaders;
using Galdelin.Kiosk.Modules.Downloaders.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Watchdog.DependencyInjection.Registrators;

public static class AppUpdatesRegistrator
{
    public static IServiceCollection AddAppUpdates(this IServiceCollection services)
    {
        services.AddHttpClient<IWatchdogAppUpdatesDownloader, WatchdogAppUpdatesDownloader>();
        return services;
    }
}
