/*
 * Extends the host builder with base registrations: a JustLogLogger singleton and three options
 * types whose null properties get defaults, kiosk and watchdog paths from the path helpers and
 * update URLs from DefaultUpdateUrls. It then chains the CLI app and IPC service registrations.
 */
using Galdelin.Kiosk.Common;
using Galdelin.Kiosk.Common.Consts;
using Galdelin.Kiosk.Common.Options;
using Galdelin.KioskConsts.PathData;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Watchdog.Cli;
using Watchdog.DependencyInjection.Registrators;
using Watchdog.Ipc.DependencyInjection;

namespace Watchdog.DependencyInjection;

public static class DependencyConfigurator
{
    /// <summary>
    /// The call Program makes: Program's configuration (bundled, OS-specific and machine-wide files)
    /// becomes the IConfiguration that the services read, then the watchdog's services, the base
    /// registrations, the API clients and the updates are added.
    /// </summary>
    public static void RegisterDependencies(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration);
        services.AddOptions<AppUpdateOptions>().Bind(configuration.GetSection("AppUpdate"));
        services
            .AddWatchdog(configuration)
            .AddBaseDependency()
            .AddApiClients(configuration)
            .AddAppUpdates();
    }

    public static IHostBuilder AddBaseDependency(this IHostBuilder builder, ILogger logger)
    {
        builder.ConfigureServices(services => services.AddBaseDependency());

        return builder;
    }

    public static IServiceCollection AddBaseDependency(this IServiceCollection services)
    {
        services.AddSingleton<JustLogLogger>();
        // The ??= operator fills a property only while it is still null, so a value set
        // earlier is kept.
        services.AddOptions<KioskAppOptions>()
            .Configure(options =>
            {
                options.AppPath ??= PathHelper.AppPath;
                options.StartScriptPath ??= PathHelper.StartScriptPath;
                options.ContentPath ??= PathHelper.ContentPath;
                // This is the same null-only default as ??=, written as an if.
                if (options.LogPath is null)
                {
                    options.LogPath = PathHelper.LogPath;
                }
            });
        // The watchdog gets its own paths, separate from the kiosk app's, and has no
        // ContentPath.
        services.AddOptions<WatchdogOptions>()
            .Configure(options =>
            {
                options.AppPath ??= WatchdogPathHelper.AppPath;
                options.StartScriptPath ??= WatchdogPathHelper.StartScriptPath;
                if (options.LogPath is null)
                {
                    options.LogPath = WatchdogPathHelper.LogPath;
                }
            });
        services.AddOptions<AppUpdateOptions>()
            .Configure(options => 
            {
                options.KioskAppUpdateUrl ??= DefaultUpdateUrls.KioskAppUpdateUrl;
                options.WatchdogAppUpdateUrl ??= DefaultUpdateUrls.WatchdogAppUpdateUrl;
            });

        // Both extensions return the service collection, which lets them chain.
        return services
            .AddCliApp()
            .AddIpcService();
    }
}
