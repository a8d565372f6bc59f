/*
 * Windows service that checks the configured program list once a minute and starts any that are
 * missing, writing its progress to its own event log. OnStart reports start-pending and then
 * running to the service control manager through SetServiceStatus, and starts a timer whose first
 * tick comes after one second. OnTimer then lengthens the interval and, on each tick, rebuilds the
 * list and hands it to ProcessManager. OnStop stops the timer between its stop-pending and stopped
 * reports.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Timers;
using System.Collections.Generic;

namespace Watchdog
{
    public class Watchdog : ServiceBase
    {
        /// <summary>
        /// Sequential layout keeps these fields in the order of the native SERVICE_STATUS structure
        /// that SetServiceStatus reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };

        /// <summary>
        /// These values match the native service state constants passed in dwCurrentState.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        private EventLog eventLog = null;
        private Timer timer = null;
        /// <summary>
        /// Tick counter: the value 1 marks the first tick, and each tick logs the counter and then
        /// increments it.
        /// </summary>
        private int eventId = 1;
        private System.ComponentModel.IContainer components = null;

        public Watchdog()
        {
            InitializeComponent();
            eventLog = new EventLog();
            // The source is registered to WatchdogLog once and reused on later starts.
            if (!EventLog.SourceExists("WatchdogSource"))
            {
                EventLog.CreateEventSource("WatchdogSource", "WatchdogLog");
            }
            eventLog.Source = "WatchdogSource";
            eventLog.Log = "WatchdogLog";
        }

        protected override void OnStart(string[] args)
        {
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            // Tells the service control manager to allow up to 100000 ms (100 s) before the next
            // status report.
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
            eventLog.WriteEntry("Watchdog OnStart");
            timer = new Timer();
            // The first check runs one second after start; OnTimer raises the interval to 60000 ms
            // on that tick.
            timer.Interval = 1000;
            timer.Elapsed += new ElapsedEventHandler(OnTimer);
            timer.Start();

            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        protected override void OnStop()
        {
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
            // OnStart makes a new timer, so a stopped service checks nothing until it starts again.
            timer.Stop();
            eventLog.WriteEntry("Watchdog OnStop");
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        protected override void OnContinue()
        {
            eventLog.WriteEntry("Watchdog OnContinue");
        }

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so eventLog and timer are used here from
        /// outside the service's control thread.
        /// </summary>
        private void OnTimer(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            if (1 == eventId) timer.Interval = 60000;
            eventLog.WriteEntry(string.Format("Watchdog monitoring: {0}", eventId++));
            List<ManagedProcess> processList = null;            
            // Configuration is reread on every tick; an exception from a bad entry ends that tick
            // with an error entry, and the next tick tries again.
            try
            {
                processList = ProcessManager.GetManagedProceses();
                ProcessManager.ManageProcesses(processList, eventLog);
            }
            catch (Exception ex)
            {
                eventLog.WriteEntry(string.Format("Exception managing processes: {0}", ex), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Reports state changes to the service control manager, using the ServiceHandle that
        /// ServiceBase supplies.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(System.IntPtr handle, ref ServiceStatus serviceStatus);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }

}
