/*
 * Ends the process named by a PID file and removes the file.
 */
using System.Diagnostics;

namespace Galdelin.Kiosk.CommonExtentions.Pid;

public static class PidKiller
{
    /// <summary>
    /// Kills the process and its children and waits up to timeoutMs for it to exit. Returns false
    /// when the file names no running process.
    /// </summary>
    public static bool ForceCloseFromPidFile(string pidPath, int timeoutMs)
    {
        var pid = PidFileHelper.ReadPid(pidPath);
        if (pid == null)
            return false;

        try
        {
            using var process = Process.GetProcessById(pid.Value);
            process.Kill(entireProcessTree: true);
            process.WaitForExit(timeoutMs);
            return true;
        }
        catch (ArgumentException)
        {
            // No process with that id: the file is stale.
            return false;
        }
        finally
        {
            PidFileHelper.DeletePid(pidPath);
        }
    }
}
