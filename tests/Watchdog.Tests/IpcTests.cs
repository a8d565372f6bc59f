/*
 * Tests the watchdog's named-pipe IPC in both directions. The first test builds a container with
 * the CLI app and IPC service registered and picks WatchdogCommandsServer out of the hosted
 * services. It sends status, version and two pause commands through IpcPipeClient and checks that
 * the second pause command flips the shared KioskAppWatcherService back. The second test runs a
 * kiosk pipe server with an inline handler. It drives KioskIpcService against that server, then
 * drives it again after the server is cancelled, when both calls must return false and log.
 */
using System.Reflection;
using Galdelin.Kiosk.Common.Event.EventGroups;
using Galdelin.Kiosk.Ipc;
using Galdelin.Kiosk.Ipc.Clients;
using Galdelin.Kiosk.Ipc.Servers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Watchdog.App.Services;
using Watchdog.Cli;
using Watchdog.Configuration;
using Watchdog.Ipc.DependencyInjection;

namespace Watchdog.Tests;

public class IpcTests
{
    /// <summary>
    /// The watcher and settings are singletons, so the test and the IPC server see the same
    /// KioskAppWatcherService. The one-minute paused timeout comes from the in-memory configuration
    /// that KeepAliveTests.Config builds.
    /// </summary>
    public static ServiceProvider Services() => new ServiceCollection()
        .AddLogging()
        .AddSingleton(KeepAliveTests.Config("Kiosk:PausedTimeoutMinutes=1"))
        .AddSingleton<SettingsConfigData>()
        .AddSingleton<KioskAppWatcherService>()
        .AddSingleton<GlobalHotkeyService>()
        .AddSingleton<IHostApplicationLifetime, ApplicationLifetime>()
        .AddCliApp()
        .AddIpcService()
        .BuildServiceProvider();

    /// <summary>
    /// The GetVersion reply is expected to equal this string. It is null when there is no entry
    /// assembly or it has no version.
    /// </summary>
    public static string? Version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

    [Fact]
    public async Task KioskGetsStatusVersionAndPauseToggleOverWatchdogPipe()
    {
        using var services = Services();
        var watcher = services.GetRequiredService<KioskAppWatcherService>();
        // The server is taken from the IHostedService registrations, not resolved by its own type.
        // Single throws if AddIpcService registered none or several.
        var server = services.GetServices<IHostedService>().OfType<WatchdogCommandsServer>().Single();
        await server.StartAsync(default);

        Assert.Equal("ok", await IpcPipeClient.SendAsync(IpcProtocol.WatchdogPipe, IpcProtocol.GetStatus));
        Assert.Equal(Version, await IpcPipeClient.SendAsync(IpcProtocol.WatchdogPipe, IpcProtocol.GetVersion));
        Assert.StartsWith("Watchdog поставлено на паузу.\r\n", await IpcPipeClient.SendAsync(IpcProtocol.WatchdogPipe, IpcProtocol.PauseWatchdog));
        Assert.True(watcher.IsPaused);
        // Sending PauseWatchdog a second time resumes the watcher, so the same command toggles the
        // pause.
        Assert.StartsWith("Watchdog знято з паузи.", await IpcPipeClient.SendAsync(IpcProtocol.WatchdogPipe, IpcProtocol.PauseWatchdog));
        Assert.False(watcher.IsPaused);
        await server.StopAsync(default);
    }

    [Fact]
    public async Task KioskIpcServiceReachesKioskPipeAndGivesFalseWithoutKiosk()
    {
        var log = new TestLogger<KioskIpcService>();
        var service = new KioskIpcService(log, new KioskClient(TimeSpan.FromSeconds(1)));
        var received = new List<string>();
        using var stop = new CancellationTokenSource();
        // Runs until stop is cancelled. The handler records "command argument" and answers
        // restart_ok for RestartKiosk and shutdown_ok for any other command.
        var kiosk = IpcPipeServer.RunAsync(IpcProtocol.KioskPipe, request =>
        {
            received.Add($"{request.Command} {request.Argument}");
            return Task.FromResult<string?>(request.Command == IpcProtocol.RestartKiosk ? "restart_ok" : "shutdown_ok");
        }, _ => { }, stop.Token);

        Assert.True(await service.RestartKioskAsync("Manual"));
        // ToString on the enum gives the member name, so the kiosk receives the argument Update.
        Assert.True(await service.ShutdownKioskAsync(ExitReason.Update.ToString()));
        Assert.Equal(["RestartKiosk Manual", "ShutdownKiosk Update"], received);

        stop.Cancel();
        // Awaiting the server task makes sure the pipe is gone. The next two calls then fail
        // within the client's one-second timeout and return false.
        await kiosk;
        Assert.False(await service.RestartKioskAsync("Manual"));
        Assert.False(await service.ShutdownKioskAsync("Manual"));
        // One matching log line is expected for each of the two failed calls.
        Assert.Equal(2, log.Lines.Count(line => line.Contains("galdelin.kiosk")));
    }
}
