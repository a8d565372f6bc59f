/*
 * Start launches Watchdog.dll with dotnet and collects redirected stdout line by line into a
 * StringWriter that tests poll. Terminate waits for the started message, sends SIGTERM and waits
 * up to 30 seconds for exit, so the host's shutdown path runs. The tests check the PID file and
 * the dated log file written at start, and that the PID file is removed on a clean stop. They also
 * check that a second copy exits and leaves the first's PID in place. A further test checks that
 * SingleInstanceManager takes over a named mutex whose owning thread has ended.
 */
using System.Diagnostics;
using Galdelin.Kiosk.CommonExtentions.Pid;
using Galdelin.Kiosk.Processing.Certificates.Common.Implementations;
using Galdelin.KioskConsts.PathData;

namespace Watchdog.Tests;

/// <summary>
/// Runs the built watchdog as its own process, as the README's start command does.
/// </summary>
public class StartTests
{
    private static Process Start(StringWriter output)
    {
        // Watchdog.dll is expected in the test output folder, AppContext.BaseDirectory.
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Watchdog.dll"))
        {
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        };
        var process = Process.Start(info)!;
        // Output events arrive on other threads, so writes lock the writer. At end of stream
        // e.Data is null, which writes an empty line.
        process.OutputDataReceived += (_, e) => { lock (output) output.WriteLine(e.Data); };
        process.BeginOutputReadLine();
        return process;
    }

    /// <summary>
    /// These tests are synchronous, so the async poll is blocked on, with a 30-second limit.
    /// </summary>
    private static void WaitFor(Func<bool> condition) => Wait.Until(condition, 30).GetAwaiter().GetResult();

    private static void Terminate(Process process, StringWriter output)
    {
        // A SIGTERM before the host runs ends the process without its cleanup.
        WaitFor(() => output.ToString().Contains("Watchdog запущено."));
        // WaitForExit here waits only for the kill command. The watchdog itself then gets 30
        // seconds.
        Process.Start("kill", $"-TERM {process.Id}")!.WaitForExit();
        Assert.True(process.WaitForExit(30000));
    }

    [Fact]
    public void StartLogsTerminalIdWritesPidAndLogAndStopsCleanlyOnSigterm()
    {
        var output = new StringWriter();
        using var watchdog = Start(output);
        WaitFor(() => PidFileHelper.ReadPid(WatchdogPathHelper.WatchdogPidPath) == watchdog.Id);
        var terminalId = Certificates.GetTerminalID(Certificates.GetTerminalCertificate());
        WaitFor(() => output.ToString().Contains($"Watchdog для KioskId: {terminalId}."));
        // The log name gets "-id" only for a positive terminal id. Id 42 gives
        // app-watchdog-42-yyyyMMdd.log, and 0 gives app-watchdog-yyyyMMdd.log.
        var suffix = terminalId > 0 ? $"-{terminalId}" : string.Empty;
        Assert.True(File.Exists($"{WatchdogPathHelper.LogPath}app-watchdog{suffix}-{DateTime.Now:yyyyMMdd}.log"));

        Terminate(watchdog, output);

        Assert.False(File.Exists(WatchdogPathHelper.WatchdogPidPath));
    }

    [Fact]
    public void SecondCopyExitsWithoutTouchingThePidFile()
    {
        var output = new StringWriter();
        using var first = Start(output);
        WaitFor(() => PidFileHelper.ReadPid(WatchdogPathHelper.WatchdogPidPath) == first.Id);

        var secondOutput = new StringWriter();
        using var second = Start(secondOutput);
        Assert.True(second.WaitForExit(30000));
        // The parameterless WaitForExit also waits for redirected output to drain, so secondOutput
        // is complete before it is read.
        second.WaitForExit();

        Assert.Contains("Watchdog instance already running.", secondOutput.ToString());
        Assert.Equal(first.Id, PidFileHelper.ReadPid(WatchdogPathHelper.WatchdogPidPath));
        Terminate(first, output);
    }

    [Fact]
    public void InstanceMutexLeftByAHolderThatEndedIsTakenOver()
    {
        var guid = Guid.NewGuid();
        Mutex? left = null;
        // The thread creates the mutex already owned and ends without releasing it. The manager
        // must still report a single instance.
        var holder = new Thread(() => left = new Mutex(true, $"Global\\App-{guid}"));
        holder.Start();
        holder.Join();

        using var manager = new Helpers.SingleInstanceManager(guid);

        Assert.True(manager.IsSingleInstance);
        // Keeps the Mutex object reachable until here, so the named mutex still exists while the
        // manager is checked.
        GC.KeepAlive(left);
    }
}
