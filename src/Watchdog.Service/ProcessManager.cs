/*
 * Static helpers that build the watch list from application settings and start any listed program
 * that has no running process. The service calls GetManagedProceses and then the logging overload
 * of ManageProcesses on each check, so settings are reread every time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using MarketData.Utils;

namespace Watchdog
{
    public class ProcessManager
    {
        /// <summary>
        /// Private constructor: the class is used only through its static methods.
        /// </summary>
        private ProcessManager()
        {            
        }

        /// <summary>
        /// Starts missing processes without logging; the result of Run is ignored and exceptions
        /// propagate to the caller.
        /// </summary>
        public static void ManageProcesses(List<ManagedProcess> processList)
        {
            foreach (ManagedProcess mp in processList)
            {
                bool running = mp.IsRunning();
                if (!running)
                {
                    mp.Run();
                }
            }
        }

        public static void ManageProcesses(List<ManagedProcess> processList, EventLog eventLog)
        {
            foreach (ManagedProcess mp in processList)
            {
                bool running = mp.IsRunning();
                if (!running)
                {
                    bool started = false;
                    try
                    {
                        started = mp.Run();
                    }
                    catch (Exception ex)
                    {
                        // A start that throws is logged here and then also reported as a failure
                        // below, giving two entries.
                        eventLog.WriteEntry(string.Format("Exception attempting to start {0}.  Exception was {1}", mp.Name, ex.ToString()));
                    }
                    eventLog.WriteEntry(string.Format("Process '{0}' was started with {1}", mp.Name, (started ? "success" : "failure")));
                }
                else
                {
                    eventLog.WriteEntry(string.Format("Process '{0}' is running", mp.Name));
                }
            }
        }

        public static List<ManagedProcess> GetManagedProceses()
        {
            List<ManagedProcess> list = new List<ManagedProcess>();
            // watchcount must be present and numeric, otherwise int.Parse throws and no list is
            // returned.
            int watchCount = int.Parse(ConfigurationManager.AppSettings["watchcount"]);
            for (int i = 0; i < watchCount; i++)
            {
                NVPCollection nvplist = new NVPCollection();
                // Keys are one-based: watchcount=2 reads watch_1 and watch_2.
                string watchString = "watch_" + (i + 1);
                string value = ConfigurationManager.AppSettings[watchString];
                // Each '|'-separated piece becomes one NVP, and the resulting dictionary must hold
                // Name, Executable and RunAs for the lookup below.
                var nvplisttmp = value.Split('|');
                foreach (string nvp in nvplisttmp)
                {
                    nvplist.Add(new NVP(nvp));
                }
                var dict = nvplist.ToDictionary();

                ManagedProcess proc = new ManagedProcess(dict["Name"].Get<string>(), dict["Executable"].Get<string>(), dict["RunAs"].Get<bool>());
                list.Add(proc);
            }
            return list;
        }
    }
}
