/*
 * Restarts the machine through the OS's shutdown command, found on PATH.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Utilities;

public enum RestartOptions
{
    Reboot,
    Restart
}

public static class SystemController
{
    /// <summary>
    /// Both options restart the machine; forceIt adds the force flag (Windows /f, Linux -f).
    /// </summary>
    public static void ExitSystem(RestartOptions option, bool forceIt)
    {
        var windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        var arguments = windows
            ? "/r /t 0" + (forceIt ? " /f" : string.Empty)
            : "-r " + (forceIt ? "-f " : string.Empty) + "now";

        using var process = Process.Start(new ProcessStartInfo("shutdown", arguments) { UseShellExecute = false });
        process?.WaitForExit();
    }
}
