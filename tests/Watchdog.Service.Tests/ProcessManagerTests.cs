/*
 * Tests ProcessManager against the watched-process config available to the test run and against
 * real processes. The second test copies /bin/sleep under a random name, writes a shell script
 * that starts it, and points Mono's EventLog at a local folder. It then hands ManageProcesses
 * three entries: one named after the test process itself, one whose program does not exist, and
 * one that is not running. It checks the log entries in order and kills the copy afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Watchdog.Tests
{
    public class ProcessManagerTests
    {
        [Fact]
        public void GetManagedProceses_ReadsEveryWatchEntryOfTheConfig()
        {
            List<ManagedProcess> list = ProcessManager.GetManagedProceses();

            // The order of the list follows the config; beta's path must keep its trailing "=2" as
            // part of the path.
            Assert.Equal(new[] { "alpha", "beta" }, list.Select(p => p.Name));
            Assert.Equal(new[] { "/opt/watched/alpha", "/opt/watched/beta=2" }, list.Select(p => p.PathToExecutable));
            Assert.Equal(new[] { true, false }, list.Select(p => p.RunAs));
        }

        [Fact]
        public void ManageProcesses_StartsWhatIsMissingAndLeavesWhatRuns()
        {
            // A random 8-hex-digit suffix makes the process name unique, so GetProcessesByName and
            // the running check see only this test's copy.
            string name = "wd" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string dir = Path.Combine(Path.GetTempPath(), name);
            Directory.CreateDirectory(dir);
            string program = Path.Combine(dir, name), script = Path.Combine(dir, "start.sh");
            // The copy runs under its own file name, so its process name is name and not sleep.
            File.Copy("/bin/sleep", program);
            // 60 s is long enough for the checks; the copy is killed in the finally block anyway.
            File.WriteAllText(script, "#!/bin/sh\n" + program + " 60\n");
            Process.Start("chmod", "+x " + program + " " + script).WaitForExit();
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            EventLog.CreateEventSource("WatchdogTest", "WatchdogTest");
            EventLog log = new EventLog("WatchdogTest", ".", "WatchdogTest");

            // Named after the test process, so it already counts as running and its script is
            // never started.
            var running = new ManagedProcess(Process.GetCurrentProcess().ProcessName, script, false);
            var missing = new ManagedProcess(name + "x", Path.Combine(dir, "none"), false);
            var stopped = new ManagedProcess(name, script, false);
            ProcessManager.ManageProcesses(new List<ManagedProcess> { running, missing, stopped }, log);
            try
            {
                // Starting goes through the script, so the test polls up to 50 × 100 ms = 5 s for
                // the process to show up.
                for (int i = 0; i < 50 && !stopped.IsRunning(); i++) Thread.Sleep(100);
                Assert.True(stopped.IsRunning());
                string[] entries = log.Entries.Cast<EventLogEntry>().Select(e => e.Message.Trim()).ToArray();
                // Expects one entry for each of the three processes plus the exception entry for
                // the missing program, which comes before that program's failure entry.
                Assert.Equal(4, entries.Length);
                Assert.Equal("Process '" + running.Name + "' is running", entries[0]);
                Assert.StartsWith("Exception attempting to start " + missing.Name, entries[1]);
                Assert.Equal("Process '" + missing.Name + "' was started with failure", entries[2]);
                Assert.Equal("Process '" + name + "' was started with success", entries[3]);
            }
            finally
            {
                // The copies run from dir, so they are killed before the folder is deleted.
                foreach (Process p in Process.GetProcessesByName(name)) p.Kill();
                Directory.Delete(dir, true);
            }
        }
    }
}
