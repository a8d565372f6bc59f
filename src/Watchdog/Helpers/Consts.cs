/*
 * Default kiosk package GUID, start-script path and arguments; the path switches between a .cmd
 * script on Windows and a .sh script elsewhere.
 */
using System.Runtime.InteropServices;
namespace Watchdog.Helpers
{
    public static class Consts
    {
        /// <summary>
        /// Дефолтный GUID пакета киоска.
        /// </summary>
        public static string DefaultKioskAppGuid => "07804d71-29eb-459d-8bde-4da4359e6133";

        public static string DefaultKioskExecutablePath =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ?
            "C:/galdelin.kiosk/app/start.cmd" :
            "/opt/galdelin.kiosk/app/start.sh";
        public static string DefaultKioskArguments => string.Empty;
    }
}
