/*
 * Covers the log cleaner, live reload of the settings file, the runtime value storage and reading
 * the terminal id from a certificate. Each test works on real files or a freshly generated
 * certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Galdelin.Kiosk.Processing.Certificates.Common.Implementations;
using Galdelin.KioskConsts.PathData;
using Microsoft.Extensions.Configuration;
using Watchdog.App.Services;
using Watchdog.Configuration;

namespace Watchdog.Tests;

public class CoreTests
{
    private static SettingsConfigData Settings(IConfiguration configuration) =>
        new(new TestLogger<SettingsConfigData>(), configuration);

    [Fact]
    public void CleanerDeletesOnlyMatchingLogsOlderThanThePeriod()
    {
        // Three files: old and recent share the app- prefix, other lacks it. old and other are
        // three months old, recent is 20 days old.
        Directory.CreateDirectory(WatchdogPathHelper.LogPath);
        var old = WatchdogPathHelper.LogPath + "app-test-old.log";
        var recent = WatchdogPathHelper.LogPath + "app-test-recent.log";
        var other = WatchdogPathHelper.LogPath + "test-other.log";
        foreach (var file in new[] { old, recent, other })
        {
            File.WriteAllText(file, "x");
            // With a period of 1 month, the 20-day-old file is kept and the 3-month-old one goes;
            // other is just as old, so only its name can keep it.
            File.SetLastWriteTimeUtc(file, file == recent ? DateTime.UtcNow.AddDays(-20) : DateTime.UtcNow.AddMonths(-3));
        }
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Logger:CleanLogsEveryMonthPeriod"] = "1" })
            .Build();

        new AppFilesCleanerService(new TestLogger<AppFilesCleanerService>(), Settings(configuration)).CleanLogFiles();

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.True(File.Exists(other));
        // The log folder is shared with the app, so the survivors are removed by hand.
        File.Delete(recent);
        File.Delete(other);
    }

    [Fact]
    public async Task EditedSettingsFileIsLoggedAndReadByTheWatcher()
    {
        // A private folder, so reloadOnChange watches a file no other test touches.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(folder, "appsettings.json");
        File.WriteAllText(file, """{ "Kiosk": { "FirstStarNoMutexTimeoutSeconds": 10 } }""");
        var configuration = new ConfigurationBuilder().AddJsonFile(file, optional: false, reloadOnChange: true).Build();
        var logger = new TestLogger<SettingsConfigData>();
        var settings = new SettingsConfigData(logger, configuration);
        // Both are built before the edit, so the assertions below only pass if they follow the
        // reloaded configuration rather than values read once.
        var watcher = new KioskAppWatcherService(new TestLogger<KioskAppWatcherService>(), settings);

        // Rewriting the file triggers a reload, after which SettingsConfigData logs the current
        // values.
        File.WriteAllText(file, """{ "Kiosk": { "FirstStarNoMutexTimeoutSeconds": 42, "NoRespondingTimeoutSeconds": 7 } }""");
        // The reload comes from a file watcher and is not synchronous, so the test polls until the
        // new value appears in the log.
        await Wait.Until(() => logger.Has("Kiosk:FirstStarNoMutexTimeoutSeconds = 42"), 10);

        Assert.True(logger.Has("Configuration changed. Current values:"));
        Assert.Equal(TimeSpan.FromSeconds(42), watcher.FirstStarNoMutexTimeout);
        Assert.Equal(TimeSpan.FromSeconds(7), settings.NoRespondingTimeout);
    }

    [Fact]
    public void RuntimeValuesSurviveANewStorage()
    {
        Directory.CreateDirectory(WatchdogPathHelper.SettingsPath);
        // A fixed UTC moment lets both the value and its Kind be compared after the round trip.
        var stamp = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        new ConfigStorageService().SetDateTime("Tests.Stamp", stamp);

        // A new instance must read the value from storage, not from the first instance's memory.
        var reopened = new ConfigStorageService();

        Assert.Equal(stamp, reopened.GetDateTime("Tests.Stamp"));
        Assert.Equal(DateTimeKind.Utc, reopened.GetDateTime("Tests.Stamp")!.Value.Kind);
        reopened.Remove("Tests.Stamp");
        // Checked through yet another instance, so Remove must reach storage too.
        Assert.Null(new ConfigStorageService().Get("Tests.Stamp"));
    }

    [Theory]
    [InlineData("CN=42", 42)]
    [InlineData("CN=terminal", -1)]
    public void TerminalIdIsTheNumberInTheSubjectCn(string subject, int expected)
    {
        // A throwaway self-signed certificate whose subject is only the CN under test.
        using var rsa = RSA.Create(2048);
        using var certificate = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));

        // A CN that is not a number and a null certificate both give -1.
        Assert.Equal(expected, Certificates.GetTerminalID(certificate));
        Assert.Equal(-1, Certificates.GetTerminalID(null));
    }
}
