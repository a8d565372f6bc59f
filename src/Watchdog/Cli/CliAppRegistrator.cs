using Microsoft.Extensions.DependencyInjection;

namespace Watchdog.Cli;

public static class CliAppRegistrator
{
    /// <summary>
    /// Typed console commands; needs IWatchdogCommands, which AddIpcService registers.
    /// </summary>
    public static IServiceCollection AddCliApp(this IServiceCollection services)
    {
        return services.AddHostedService<CliAppService>();
    }
}
