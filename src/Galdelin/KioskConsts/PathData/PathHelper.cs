/*
 * Fixed folders and files of the kiosk application that the watchdog keeps alive, under
 * C:/galdelin.kiosk/ on Windows and /opt/galdelin.kiosk/ elsewhere, like Consts' start script.
 */
using System.Runtime.InteropServices;

namespace Galdelin.KioskConsts.PathData;

public static class PathHelper
{
    public static string KioskRootFolder =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "C:/galdelin.kiosk/" : "/opt/galdelin.kiosk/";

    public static string AppPath => KioskRootFolder + "app/";

    public static string StartScriptPath =>
        AppPath + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "start.cmd" : "start.sh");

    public static string ContentPath => KioskRootFolder + "content/";

    public static string LogPath => KioskRootFolder + "logs/";

    public static string KioskPidPath => KioskRootFolder + "kiosk.pid";

    public static string CertificatePath => KioskRootFolder + "certificates/terminal.pfx";
}
