using System;
using System.IO;

namespace WatchDog
{
    /// <summary>
    /// Process-wide logger writing to one file per day, named from the start date, for example
    /// Watchdog_240315.log; the name is fixed at first use, so a process that runs past midnight
    /// keeps writing to the first day's file.
    /// </summary>
    public sealed class Logger
    {
		private static readonly object _synlock = new Object();
        private static Logger _logger;
        private StreamWriter w;
		private string logpath = "C:\\Watchdog\\Logs";
		private string logfilename = "Watchdog.txt";

        private Logger()
        {
			logfilename = "Watchdog_" + (DateTime.Now).ToString("yy") + (DateTime.Now).ToString("MM") + (DateTime.Now).ToString("dd") + ".log";
            // AppendText keeps earlier runs of the same day; the Logs folder has to exist already
            // or construction throws.
            w = File.AppendText(logpath + "\\" + logfilename);
            // Flushing every line keeps the log complete if the process is killed.
            w.AutoFlush = true;
			Console.WriteLine("Path of logfile: " + logpath + "\\" + logfilename);
        }

        public static Logger GetLogger()
        {
            // Double-checked lock so that threads calling this at the same time still create a
            // single writer.
            if (_logger == null)
            {
                lock (_synlock)
				{
					if (_logger == null)
					{
						_logger = new Logger();
					}
				}
            }
            return _logger;
        }

		/// <summary>
		/// Called from the UI, the polling thread and the tool threads, so writes to the shared
		/// writer take the lock one at a time.
		/// </summary>
		public void WriteLine(string message){			
			Console.WriteLine(message);
			lock (_synlock)
				w.WriteLine("{0}-{1}  {2}", DateTime.Now.ToShortDateString(),DateTime.Now.ToLongTimeString(), message);			
		}
    }
}
