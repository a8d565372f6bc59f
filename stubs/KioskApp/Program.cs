/*
 * Stand-in for the kiosk application that the watchdog keeps alive.
 * Without arguments it is the kiosk: it holds the named mutex Global\App-<guid> (KIOSK_APP_GUID,
 * else the watchdog's default Kiosk:AppGuid), writes its PID to the kiosk PID file and serves the
 * kiosk pipe; RestartKiosk and ShutdownKiosk are answered restart_ok / shutdown_ok, after which it
 * exits. SIGTERM or Ctrl+C end it the same way. On exit it removes its PID file.
 * With status, version or pause it asks the watchdog over the watchdog's pipe and prints the answer.
 */
using System.Runtime.InteropServices;
using Galdelin.Kiosk.CommonExtentions.Pid;
using Galdelin.Kiosk.Ipc;
using Galdelin.KioskConsts.PathData;
using Watchdog.Helpers;

if (args.Length > 0)
{
    var command = args[0] switch
    {
        "status" => IpcProtocol.GetStatus,
        "version" => IpcProtocol.GetVersion,
        "pause" => IpcProtocol.PauseWatchdog,
        _ => null
    };
    if (command == null)
    {
        Console.Error.WriteLine("usage: KioskApp [status|version|pause]");
        return 2;
    }

    try
    {
        var answer = await IpcPipeClient.SendAsync(IpcProtocol.WatchdogPipe, command);
        Console.WriteLine(answer ?? "(no value)");
        return 0;
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"{command} failed: {ex.Message}");
        return 1;
    }
}

var mutexName = $"Global\\App-{Environment.GetEnvironmentVariable("KIOSK_APP_GUID") ?? Consts.DefaultKioskAppGuid}";
using var mutex = new Mutex(false, mutexName, out var createdNew);
if (!createdNew)
{
    Console.WriteLine($"Kiosk already running (mutex {mutexName} exists).");
    return 1;
}

Directory.CreateDirectory(PathHelper.KioskRootFolder);
PidFileHelper.WritePid(PathHelper.KioskPidPath);
Log($"Kiosk stand-in started, PID {Environment.ProcessId}, mutex {mutexName}, pipe {IpcProtocol.KioskPipe}.");

using var stop = new CancellationTokenSource();
void OnSignal(PosixSignalContext context)
{
    context.Cancel = true;
    Log($"{context.Signal} received, exiting.");
    stop.Cancel();
}
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);

await IpcPipeServer.RunAsync(IpcProtocol.KioskPipe, request =>
{
    Log($"{request.Command} received, reason: {request.Argument}");
    var answer = request.Command switch
    {
        IpcProtocol.RestartKiosk => "restart_ok",
        IpcProtocol.ShutdownKiosk => "shutdown_ok",
        _ => IpcProtocol.Unknown
    };
    // The server writes the answer before it sees the cancellation and ends.
    if (answer != IpcProtocol.Unknown)
        stop.Cancel();
    return Task.FromResult<string?>(answer);
}, ex => Log($"IPC request failed: {ex.Message}"), stop.Token);

PidFileHelper.DeletePid(PathHelper.KioskPidPath);
Log("Kiosk stand-in exited.");
return 0;

static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");
