/*
 * The watchdog's side of the IPC: serves IWatchdogCommands on the watchdog's pipe while the host
 * runs. A pipe that cannot be created is logged and leaves the rest of the host running.
 */
using Galdelin.Kiosk.Ipc.Interfaces;

namespace Galdelin.Kiosk.Ipc.Servers;

public class WatchdogCommandsServer(IWatchdogCommands commands, ILogger<WatchdogCommandsServer> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("IPC: serving pipe {Pipe}", IpcProtocol.WatchdogPipe);
        try
        {
            await IpcPipeServer.RunAsync(IpcProtocol.WatchdogPipe, HandleAsync,
                ex => logger.LogError(ex, "IPC: request failed"), stoppingToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "IPC: pipe {Pipe} stopped", IpcProtocol.WatchdogPipe);
        }
    }

    private async Task<string?> HandleAsync(IpcRequest request)
    {
        logger.LogInformation("IPC: {Command} requested", request.Command);
        return request.Command switch
        {
            IpcProtocol.GetStatus => await commands.GetStatusAsync(),
            IpcProtocol.GetVersion => await commands.GetVersionAsync(),
            IpcProtocol.PauseWatchdog => await commands.PauseWatchdogAsync(),
            _ => IpcProtocol.Unknown
        };
    }
}
