/*
 * Fetches the watchdog's updates over HTTP from AppUpdateOptions.WatchdogAppUpdateUrl:
 * "{url}stable" answers the stable version as plain text and "{url}{version}.zip" the build of
 * that version, which unpacks into the watchdog's app folder under the version's name
 * (e.g. app/1.0.1.0/). The current version is the entry assembly's.
 */
using System.IO.Compression;
using System.Reflection;
using Galdelin.Kiosk.Common.Options;
using Galdelin.Kiosk.Modules.Downloaders.Interfaces;
using Galdelin.KioskConsts.PathData;
using Microsoft.Extensions.Options;

namespace Galdelin.Kiosk.Modules.Downloaders;

public class WatchdogAppUpdatesDownloader : IWatchdogAppUpdatesDownloader
{
    private readonly HttpClient _httpClient;
    private readonly AppUpdateOptions _options;
    private readonly ILogger<WatchdogAppUpdatesDownloader> _logger;

    public WatchdogAppUpdatesDownloader(
        HttpClient httpClient,
        IOptions<AppUpdateOptions> options,
        ILogger<WatchdogAppUpdatesDownloader> logger)
    {
        _httpClient = httpClient;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Without an entry assembly or its version, this gives 0.0, which compares below a server
    /// version such as 1.0.1.0.
    /// </summary>
    public Version GetCurrentVersion()
        => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version();

    public async Task<Version> GetStableVersion(CancellationToken token)
    {
        var text = await _httpClient.GetStringAsync(GetUrl("stable"), token);
        return Version.Parse(text.Trim());
    }

    public async Task<bool> TryDownloadUpdatesAsync(Version version, CancellationToken token)
    {
        var url = GetUrl($"{version}.zip");
        var folder = Path.Combine(WatchdogPathHelper.AppPath, version.ToString());
        try
        {
            using var response = await _httpClient.GetAsync(url, token);
            // A refused download is logged and returns false before anything is written to the
            // folder.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Не вдалося завантажити оновлення {Url}: {StatusCode}", url, (int)response.StatusCode);
                return false;
            }

            await using var zip = await response.Content.ReadAsStreamAsync(token);
            // Files already in the version's folder are replaced, so a second download of the same
            // version writes over the first.
            await ZipFile.ExtractToDirectoryAsync(zip, folder, overwriteFiles: true, token);
            _logger.LogInformation("Оновлення {Version} завантажено до {Folder}", version, folder);
            return true;
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            _logger.LogError(ex, "Не вдалося завантажити або розпакувати оновлення {Url}", url);
            return false;
        }
    }

    /// <summary>
    /// A trailing slash is trimmed, so a base URL with or without a final slash gives the same
    /// address, e.g. ".../watchdog/stable".
    /// </summary>
    private string GetUrl(string name) => $"{_options.WatchdogAppUpdateUrl?.TrimEnd('/')}/{name}";
}
