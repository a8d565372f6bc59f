/*
 * Registers both directions of the IPC: the watchdog's commands served on its pipe (hosted) and
 * the client of the kiosk's pipe.
 */
using Galdelin.Kiosk.Ipc.Clients;
using Galdelin.Kiosk.Ipc.Interfaces;
using Galdelin.Kiosk.Ipc.Interfaces.Clients;
using Galdelin.Kiosk.Ipc.Servers;
using Microsoft.Extensions.DependencyInjection;

namespace Watchdog.Ipc.DependencyInjection;

public static class IpcServiceRegistrator
{
    public static IServiceCollection AddIpcService(this IServiceCollection services)
    {
        return services
            .AddSingleton<IWatchdogCommands, WatchdogCommands>()
            .AddSingleton<IKioskClient>(_ => new KioskClient())
            .AddHostedService<WatchdogCommandsServer>();
    }
}
