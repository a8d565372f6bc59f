/*
 * The constructor starts a loopback HttpListener that serves a stable-version text and one zip. It
 * points the updates downloader at that server and writes a start script that runs the current
 * version. Each test sets _stable and _zipServed, then calls TryUpdateAsync on a manager whose
 * kiosk client is a FakeKiosk. It then checks the result, the requests served, the script, the
 * stored LastUpdated value and how the kiosk or OS was told to restart. Dispose restores
 * LastUpdated as it was at construction and removes the unpacked folder, the temp folder and the
 * copied script.
 */
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using Galdelin.Kiosk.Common.Options;
using Galdelin.Kiosk.Ipc.Interfaces.Clients;
using Galdelin.Kiosk.Modules.Downloaders.Interfaces;
using Galdelin.Kiosk.Utilities.Common.DI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Watchdog.App.Managers;
using Watchdog.App.Services;
using Watchdog.Configuration;
using Watchdog.DependencyInjection.Registrators;

namespace Watchdog.Tests;

// Self-update through WatchdogUpdateManager and the real downloader against a loopback update server.
public class UpdateTests : IDisposable
{
    /// <summary>
    /// Root is the install folder that a successful update unpacks into and copies the script to,
    /// so tests need write access there.
    /// </summary>
    private const string Key = "WatchDogInfo.LastUpdated", Root = "/opt/galdelin.watchdog/";
    /// <summary>
    /// The version the server offers as stable in most tests. Only this version's zip is ever
    /// served.
    /// </summary>
    private const string Next = "99.0.7.1";
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName, _script, _current;
    private readonly string? _storedLastUpdated;
    private readonly HttpListener _server = new();
    private readonly List<string> _requests = new();
    private readonly IServiceProvider _services;
    private string _stable = "";
    private bool _zipServed = true;

    public UpdateTests()
    {
        Directory.CreateDirectory(Root + "settings");
        // Read before any test writes it, so Dispose can put it back.
        _storedLastUpdated = new ConfigStorageService().Get(Key);
        var port = Wait.FreePort();
        _server.Prefixes.Add($"http://localhost:{port}/");
        _server.Start();
        _ = Task.Run(Serve);
        _services = new ServiceCollection().AddLogging()
            .Configure<AppUpdateOptions>(o => o.WatchdogAppUpdateUrl = $"http://localhost:{port}/updates/watchdog/")
            .AddAppUpdates().BuildServiceProvider();
        _current = _services.GetRequiredService<IWatchdogAppUpdatesDownloader>().GetCurrentVersion().ToString();
        _script = Path.Combine(_dir, "update-test.sh");
        // Names the running version's folder. A successful update rewrites it to point at
        // app/{Next}.
        File.WriteAllText(_script, $"exec dotnet app/{_current}/Watchdog.dll\n");
    }

    private async Task Serve()
    {
        while (_server.IsListening)
        {
            var context = await _server.GetContextAsync();
            var path = context.Request.Url!.AbsolutePath;
            _requests.Add(path);
            // Serves only the stable text and, while _zipServed is set, the Next zip. Every other
            // path gets 404 with an empty body.
            var body = path == "/updates/watchdog/stable" ? Encoding.UTF8.GetBytes(_stable)
                : path == $"/updates/watchdog/{Next}.zip" && _zipServed ? Zip() : null;
            context.Response.StatusCode = body is null ? 404 : 200;
            context.Response.Close(body ?? [], false);
        }
    }

    /// <summary>
    /// A single Watchdog.dll entry holding short text is enough to check unpacking. The inner
    /// usings close the writer and archive before ToArray, so the archive is complete.
    /// </summary>
    private static byte[] Zip()
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("Watchdog.dll").Open()))
            writer.Write("new build");
        return stream.ToArray();
    }

    /// <summary>
    /// Every call builds a new manager with new config storage, so LastUpdated read through a
    /// second manager comes from storage.
    /// </summary>
    private WatchdogUpdateManager Manager(IKioskClient kiosk) => new(
        NullLogger<WatchdogUpdateManager>.Instance, _services.GetRequiredService<IWatchdogAppUpdatesDownloader>(),
        new KioskIpcService(NullLogger<KioskIpcService>.Instance, kiosk), new ConfigStorageService());

    [Fact]
    public async Task StableEqualToRunningNoUpdateNeededNothingDownloaded()
    {
        _stable = _current;

        var result = await Manager(new FakeKiosk("shutdown_ok")).TryUpdateAsync(_script);

        Assert.Equal(UpdateResult.NoUpdateNeeded, result.Result);
        // When the stable version matches, only the stable file is fetched and LastUpdated is left
        // as it was.
        Assert.Equal(new[] { "/updates/watchdog/stable" }, _requests);
        Assert.Equal(_storedLastUpdated, new ConfigStorageService().Get(Key));
    }

    [Fact]
    public async Task NewerStableUnpacksSwitchesScriptSavesLastUpdatedShutsKioskDown()
    {
        _stable = Next;
        var kiosk = new FakeKiosk("shutdown_ok");

        var result = await Manager(kiosk).TryUpdateAsync(_script);

        Assert.Equal(UpdateResult.Updated, result.Result);
        Assert.Equal("new build", File.ReadAllText($"{Root}app/{Next}/Watchdog.dll"));
        var script = File.ReadAllText(_script);
        Assert.Equal($"exec dotnet app/{Next}/Watchdog.dll\n", script);
        // The rewritten script is also copied under Root with the same file name.
        Assert.Equal(script, File.ReadAllText(Root + "update-test.sh"));
        Assert.InRange(Manager(kiosk).LastUpdated, DateTime.Now.AddMinutes(-1), DateTime.Now);
        // A successful update shuts the kiosk down with reason Update.
        Assert.Equal(new[] { "Update" }, kiosk.Reasons);
    }

    [Fact]
    public async Task KioskNotAnsweringRunsForcedOsRestart()
    {
        _stable = Next;
        // A shutdown script first on PATH writes its arguments to a file, so the forced restart
        // can be checked without rebooting.
        File.WriteAllText($"{_dir}/shutdown", $"#!/bin/sh\necho \"$@\" > {_dir}/shutdown.args\n");
        // Owner read and execute bits let the shell run the script.
        File.SetUnixFileMode($"{_dir}/shutdown", UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", $"{_dir}:{path}");
        try
        {
            // With a null answer FakeKiosk throws TimeoutException on shutdown, so the update must
            // fall back to the OS restart.
            var result = await Manager(new FakeKiosk(null)).TryUpdateAsync(_script);

            Assert.Equal(UpdateResult.Updated, result.Result);
            Assert.Equal("-r -f now\n", File.ReadAllText($"{_dir}/shutdown.args"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task RestartOsAfterUpdateFalseStopsHostToRestartWatchdog()
    {
        _stable = Next;
        var kiosk = new FakeKiosk("shutdown_ok");
        // A bare host supplies IHostApplicationLifetime through the static container. With
        // restartOs false, the update must stop this host and send nothing to the kiosk.
        using var host = new HostBuilder().Build();
        DependencyManager.Container = host.Services;
        try
        {
            var result = await Manager(kiosk).TryUpdateAsync(_script, restartOs: false);

            Assert.Equal(UpdateResult.Updated, result.Result);
            Assert.True(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
            Assert.Empty(kiosk.Reasons);
        }
        finally
        {
            DependencyManager.Container = null;
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FailedTryLeavesScriptAndNextTryWaitsRetryTimeout(bool downloadFails)
    {
        _stable = Next;
        // When downloadFails is true, the zip returns 404 and the result is Failed. When false,
        // the zip is served but the script has no app/version folder, and the call is expected to
        // throw.
        _zipServed = !downloadFails;
        if (!downloadFails)
            File.WriteAllText(_script, "exec dotnet Watchdog.dll\n");
        var before = File.ReadAllText(_script);
        var manager = Manager(new FakeKiosk("shutdown_ok"));

        if (downloadFails)
            Assert.Equal(UpdateResult.Failed, (await manager.TryUpdateAsync(_script)).Result);
        else
            await Assert.ThrowsAnyAsync<Exception>(() => manager.TryUpdateAsync(_script));

        // Neither failure may change the script.
        Assert.Equal(before, File.ReadAllText(_script));
        // With a zero update period, a 30-minute retry timeout blocks a try right after the
        // failure, while 0 minutes allows it.
        Assert.False(ShouldUpdate(manager, retryMinutes: 30));
        Assert.True(ShouldUpdate(manager, retryMinutes: 0));
    }

    private static bool ShouldUpdate(WatchdogUpdateManager manager, int retryMinutes)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["Kiosk:UpdatePeriodHours"] = "0", ["Kiosk:UpdateRetryTimeoutMinutes"] = $"{retryMinutes}" }).Build();
        var service = new SoftwareUpdateService(NullLogger<SoftwareUpdateService>.Instance, manager,
            new SettingsConfigData(NullLogger<SettingsConfigData>.Instance, configuration));
        // ShouldUpdate is private, so it is reached by reflection. If it is renamed, GetMethod
        // returns null and this line throws.
        return (bool)typeof(SoftwareUpdateService).GetMethod("ShouldUpdate", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, null)!;
    }

    public void Dispose()
    {
        _server.Stop();
        var storage = new ConfigStorageService();
        // Removes the key if it was missing at start; otherwise writes the saved value back.
        if (_storedLastUpdated is null) storage.Remove(Key); else storage.Set(Key, _storedLastUpdated);
        foreach (var dir in new[] { $"{Root}app/{Next}", _dir }.Where(Directory.Exists)) Directory.Delete(dir, true);
        File.Delete(Root + "update-test.sh");
    }

    /// <summary>
    /// Records each shutdown reason and replies with answer, or throws TimeoutException when answer
    /// is null. Restart calls always throw IOException.
    /// </summary>
    private class FakeKiosk(string? answer) : IKioskClient
    {
        public List<string> Reasons { get; } = new();

        public Task<string?> RestartKioskAsync(string reason, CancellationToken token) => throw new IOException();

        public Task<string?> ShutdownKioskAsync(string reason, CancellationToken token)
        {
            Reasons.Add(reason);
            return Task.FromResult<string?>(answer ?? throw new TimeoutException());
        }
    }
}
