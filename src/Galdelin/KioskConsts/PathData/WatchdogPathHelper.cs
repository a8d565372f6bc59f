/*
 * Fixed folders and files of the watchdog, under C:/galdelin.watchdog/ on Windows and
 * /opt/galdelin.watchdog/ elsewhere, the same root as Program's machine-wide settings file.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;

namespace Galdelin.KioskConsts.PathData;

public static class WatchdogPathHelper
{
    public static string WatchdogRootFolder =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "C:/galdelin.watchdog/" : "/opt/galdelin.watchdog/";

    public static string AppPath => WatchdogRootFolder + "app/";

    public static string StartScriptPath =>
        AppPath + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "start.cmd" : "start.sh");

    public static string LogPath => WatchdogRootFolder + "logs/";

    public static string SettingsPath => WatchdogRootFolder + "settings/";

    public static string WatchdogPidPath => WatchdogRootFolder + "watchdog.pid";

    /// <summary>
    /// Creates the watchdog's folders and the configured Logger:LogPath.
    /// </summary>
    public static void CreateRequiredDirectories(IConfiguration configuration)
    {
        foreach (var path in new[] { AppPath, LogPath, SettingsPath, configuration["Logger:LogPath"] })
        {
            if (!string.IsNullOrEmpty(path))
                Directory.CreateDirectory(path);
        }
    }
}
