namespace Galdelin.Kiosk.Modules.Downloaders.Interfaces;

/// <summary>
/// Source of the watchdog's own updates: the running version, the server's stable version and its
/// build.
/// </summary>
public interface IWatchdogAppUpdatesDownloader
{
    Version GetCurrentVersion();

    Task<Version> GetStableVersion(CancellationToken token);

    /// <summary>
    /// Downloads the build of the version and unpacks it into the watchdog's app folder under the
    /// version's name; false when the download or unpacking fails.
    /// </summary>
    Task<bool> TryDownloadUpdatesAsync(Version version, CancellationToken token);
}
