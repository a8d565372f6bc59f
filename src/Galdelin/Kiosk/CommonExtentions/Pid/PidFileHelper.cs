/*
 * A PID file holds the process id as plain text.
 */
namespace Galdelin.Kiosk.CommonExtentions.Pid;

public static class PidFileHelper
{
    public static void WritePid(string path)
    {
        File.WriteAllText(path, Environment.ProcessId.ToString());
    }

    /// <summary>
    /// Null when the file is missing or does not hold a number.
    /// </summary>
    public static int? ReadPid(string path)
    {
        return File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out var pid) ? pid : null;
    }

    public static void DeletePid(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}
