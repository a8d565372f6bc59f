/*
 * Tests KioskAppWatcherService's start loop using /bin/sh as the kiosk executable. Each launch
 * appends a line to a temp file, so Starts counts launches. Watcher layers each test's settings
 * after the common GUID, path, arguments and start wait. Later keys overwrite earlier ones in
 * Config, so a test can replace ExecutablePath or StartWaitSeconds. The tests steer the watcher
 * through a global mutex named after the GUID, failing launches, the kiosk PID file and
 * Pause/Resume.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Galdelin.KioskConsts.PathData;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Watchdog.App.Services;
using Watchdog.Configuration;

namespace Watchdog.Tests;

public class KeepAliveTests
{
    /// <summary>
    /// Each setting is split at the first '=' only, so values may contain '='. A setting with no
    /// '=' makes pair[1] throw. A duplicate key keeps its last value: StartWaitSeconds=1 followed
    /// by StartWaitSeconds=5 yields 5.
    /// </summary>
    public static IConfiguration Config(params string[] settings)
    {
        var data = new Dictionary<string, string?>();
        foreach (var pair in settings.Select(s => s.Split('=', 2)))
            data[pair[0]] = pair[1];
        return new ConfigurationBuilder().AddInMemoryCollection(data).Build();
    }

    private static Task Until(Func<bool> condition, double seconds = 5) => Wait.Until(condition, seconds);

    /// <summary>
    /// A new GUID per test instance, so the mutex name the watcher checks cannot match another
    /// test's mutex.
    /// </summary>
    private readonly string _guid = Guid.NewGuid().ToString();
    /// <summary>
    /// GetTempFileName creates the file empty, so Starts is 0 before any launch.
    /// </summary>
    private readonly string _started = Path.GetTempFileName();
    private readonly TestLogger<KioskAppWatcherService> _log = new();

    // The kiosk is a real child process that records each start in _started.
    private KioskAppWatcherService Watcher(params string[] settings) => new(_log, new SettingsConfigData(
        NullLogger<SettingsConfigData>.Instance,
        Config([$"Kiosk:AppGuid={_guid}", "Kiosk:ExecutablePath=/bin/sh", $"Kiosk:Arguments=-c \"echo x >> {_started}\"",
            "Kiosk:StartWaitSeconds=1", .. settings])));

    private int Starts => File.ReadAllLines(_started).Length;

    [Fact]
    public async Task StartsKioskAfterFirstTimeoutAgainAfterNoMutexTimeoutAndNeverWhileItRuns()
    {
        // StartWaitSeconds=5 replaces the 1 set in Watcher, because later keys win. The first
        // start is due after one second without the mutex and later ones after two.
        var watcher = Watcher("Kiosk:FirstStarNoMutexTimeoutSeconds=1", "Kiosk:NoMutexTimeoutSeconds=2", "Kiosk:StartWaitSeconds=5");
        await watcher.StartAsync(default);
        await Task.Delay(500);
        Assert.Equal(0, Starts);
        Assert.NotNull(watcher.TimeToNextStart);
        await Until(() => Starts == 1);

        // Holding a mutex with the kiosk's name makes the kiosk look running. The watcher must log
        // that it detected it, start nothing for three seconds and report no pending start.
        using (new Mutex(false, $"Global\\App-{_guid}"))
        {
            await Until(() => _log.Has("Kiosk app started and mutex detected"));
            await Task.Delay(3000);
            Assert.Equal(1, Starts);
            Assert.Null(watcher.TimeToNextStart);
        }

        // Once the mutex is released, nothing may start within one second, but a second start must
        // follow within the wait.
        await Task.Delay(1000);
        Assert.Equal(1, Starts);
        await Until(() => Starts == 2);
        await watcher.StopAsync(default);
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task FailedStartsAreCountedAndRebootFromMaxFailedStartsOnlyWhenEnabled(bool enabled)
    {
        var record = _started + ".shutdown";
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("SHUTDOWN_STUB_LOG", record);
        // Puts the test project's stubs/bin first on PATH, resolved from this source file's path.
        // The shutdown command found there writes its calls to the file named by
        // SHUTDOWN_STUB_LOG.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Here(), "../../../stubs/bin")) + ":" + path);
        try
        {
            var watcher = Watcher("Kiosk:ExecutablePath=/nonexistent/start.sh", "Kiosk:FirstStarNoMutexTimeoutSeconds=0",
                "Kiosk:NoMutexTimeoutSeconds=0", "Kiosk:MaxFailedStarts=2", $"Kiosk:EnableFailedStartReboot={enabled}");
            await watcher.StartAsync(default);
            // The executable does not exist, so every launch fails. Waiting for the third failure
            // goes past MaxFailedStarts=2.
            await Until(() => _log.Has("Failed count=3"));
            await watcher.StopAsync(default);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        string[] calls = File.Exists(record) ? File.ReadAllLines(record) : [];
        // Enabled: two reboot calls by the time count 3 is logged. Disabled: none, and the record
        // file may never be created, hence the Exists check.
        Assert.Equal(enabled ? 2 : 0, calls.Length);
        Assert.All(calls, call => Assert.EndsWith("shutdown -r -f now", call));
    }

    [Fact]
    public async Task RestartKioskAppClosesKioskThroughPidFileAndStartsItAtOnce()
    {
        var watcher = Watcher("Kiosk:FirstStarNoMutexTimeoutSeconds=60", "Kiosk:NoMutexTimeoutSeconds=60");
        // A sleep process acts as the running kiosk. Its id goes into the kiosk PID file that
        // RestartKioskApp uses to close it.
        using var kiosk = Process.Start("sleep", "60");
        Directory.CreateDirectory(PathHelper.KioskRootFolder);
        File.WriteAllText(PathHelper.KioskPidPath, kiosk.Id.ToString());
        await watcher.StartAsync(default);
        await Task.Delay(1500);
        Assert.Equal(0, Starts);

        // The process must have ended by the time RestartKioskApp returns, because HasExited is
        // checked straight after. The new start must come within three seconds, despite the
        // 60-second timeouts.
        watcher.RestartKioskApp();
        Assert.True(kiosk.HasExited);
        await Until(() => Starts == 1, 3);
        await watcher.StopAsync(default);
    }

    [Theory, InlineData(1), InlineData(0)]
    public async Task PausedWatcherStartsNothingUntilResumeOrPauseEnd(int pausedMinutes)
    {
        // Pause happens before StartAsync. With PausedTimeoutMinutes=0 the pause ends at once and
        // one start happens within 1.5 seconds. With 1, nothing starts until Resume.
        var watcher = Watcher("Kiosk:FirstStarNoMutexTimeoutSeconds=0", $"Kiosk:PausedTimeoutMinutes={pausedMinutes}");
        watcher.Pause();
        await watcher.StartAsync(default);
        await Task.Delay(1500);
        Assert.Equal(pausedMinutes == 0 ? 1 : 0, Starts);

        watcher.Resume();
        await Until(() => Starts == 1);
        await watcher.StopAsync(default);
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so stub paths are found
    /// relative to the test sources.
    /// </summary>
    private static string Here([CallerFilePath] string path = "") => path;
}
