/*
 * Describes one watched program by process name and executable path, checks whether a process with
 * that name exists, and starts the executable through the shell, elevated when RunAs is set.
 */
using System.Diagnostics;
using MarketData.Utils;

namespace Watchdog
{
    public class ManagedProcess
    {
        public ManagedProcess(string name, string pathToExecutable, bool runAs)
        {
            Name = name;
            PathToExecutable = pathToExecutable;
            RunAs = runAs;
        }

        public string Name { get; set; }

        public string PathToExecutable { get; set; }

        public bool RunAs { get; set; }

        public bool IsRunning()
        {
            // Name must be the process name without the .exe extension, as GetProcessesByName
            // expects; the array length is still valid after its entries are disposed.
            Process[] processes = Process.GetProcessesByName(Name);
            foreach (Process process in processes) process.Dispose();
            if (processes.Length == 0) return false;
            return true;
        }

        public bool Run()
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = PathToExecutable;
            info.WorkingDirectory = Utility.GetPath(info.FileName);
            // The runas verb only takes effect when UseShellExecute is set.
            info.UseShellExecute = true;
            if (RunAs) info.Verb = "runas";
            info.Domain = "";

            using (Process proc = Process.Start(info))
            {
                if (null == proc) return false;
                if (proc.HasExited) return false;
                return true;
            }
        }
    }
}
