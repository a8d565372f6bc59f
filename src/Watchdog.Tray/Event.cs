/*
 * Watches a fixed folder for marker files, turns the first one found into an event number and
 * deletes it so that each marker is handled once. Creating an Event runs the check at once and
 * fills eventnr and eventfile. The caller then picks one of the Execute methods by that number,
 * usually running it on its own thread. Each Execute method starts a separate executable through
 * the shell, waits for it to exit and writes start and finish lines to the shared logger.
 */
using System;
using System.Diagnostics;
using System.IO;


namespace WatchDog
{
	class Event
	{
		private readonly Logger _logger;
		/// <summary>
		/// 0 means no marker was found or the check failed; 1 to 7 and 10 tell which marker was
		/// consumed.
		/// </summary>
		public int eventnr = 0;
		/// <summary>
		/// Name of the consumed marker, or empty when no marker matched.
		/// </summary>
		public string eventfile = "";
		
		public Event ()
		{	
			this._logger = Logger.GetLogger();
			eventnr = 0;
			eventfile = "";
			// Because the check runs here, creating an Event is itself one poll and may delete a
			// marker file.
			eventnr = CheckEvent ();
		}

		//1 - ParkMountTalon6Gracefuly
		//2 - ParkMountTalon6Immediately
		public int CheckEvent()
		{
			string eventpath = "C:\\Watchdog\\";

			// The order of the checks sets the priority. If both the UtilityFailure and
			// BatteryExhausted markers exist, this call returns 1 and deletes only the first. The
			// second stays on disk and a later call returns 4 for it.
			try
			{
				   if (File.Exists(eventpath + "EventOccurUtilityFailure.txt")){ 
					eventfile = "EventOccurUtilityFailure.txt";
					_logger.WriteLine("EventOccurUtilityFailure.txt");				
					// Deleting right after detection keeps the next poll from reporting the same
					// marker again.
					File.Delete(eventpath + "EventOccurUtilityFailure.txt");
					return 1; 
				}
				if (File.Exists(eventpath + "EventOccurRuntimeInsufficient.txt")){ 
					eventfile = "EventOccurRuntimeInsufficient.txt";
					_logger.WriteLine("EventOccurRuntimeInsufficient.txt");				
					File.Delete(eventpath + "EventOccurRuntimeInsufficient.txt");
					return 2; 
				}	
				if (File.Exists(eventpath + "EventOccurBatteryCriticalLow.txt")){ 
					eventfile = "EventOccurBatteryCriticalLow.txt";
					_logger.WriteLine("EventOccurBatteryCriticalLow.txt");				
					File.Delete(eventpath + "EventOccurBatteryCriticalLow.txt");
					return 3; 
				}	
				if (File.Exists(eventpath + "EventOccurBatteryExhausted.txt")){ 
					eventfile = "EventOccurBatteryExhausted.txt";
					_logger.WriteLine("EventOccurBatteryExhausted.txt");				
					File.Delete(eventpath + "EventOccurBatteryExhausted.txt");
					return 4; 
				}	
				if (File.Exists(eventpath + "EventOccurCapacityInsufficient.txt")){ 
					eventfile = "EventOccurCapacityInsufficient.txt";
					_logger.WriteLine("EventOccurCapacityInsufficient.txt");				
					File.Delete(eventpath + "EventOccurCapacityInsufficient.txt");
					return 5; 
				}
				if (File.Exists(eventpath + "EventOccurRuntimeWillExhaust.txt")){ 
					eventfile = "EventOccurRuntimeWillExhaust.txt";
					_logger.WriteLine("EventOccurRuntimeWillExhaust.txt");				
					File.Delete(eventpath + "EventOccurRuntimeWillExhaust.txt");
					return 6; 
				}	
				if (File.Exists(eventpath + "EventOccurShutdownTimeInsufficient.txt")){ 
					eventfile = "EventOccurShutdownTimeInsufficient.txt";
					_logger.WriteLine("EventOccurShutdownTimeInsufficient.txt");				
					File.Delete(eventpath + "EventOccurShutdownTimeInsufficient.txt");
					return 7; 
				}	
				// The finish marker maps to 10, so 8 and 9 are never returned here.
				if (File.Exists(eventpath + "EventFinishUtilityFailure.txt")){ 
					eventfile = "EventFinishUtilityFailure.txt";
					_logger.WriteLine("EventFinishUtilityFailure.txt");		
					File.Delete(eventpath + "EventFinishUtilityFailure.txt");
					return 10; 
				}
				// Reached only when none of the eight markers exist.
				eventfile = "";
				return 0;
			}
            catch (Exception e)
            {
                Console.WriteLine("TryCatch error.");
                Console.WriteLine(e.ToString());
				// A failing exists, log or delete call ends up here and returns 0. If the delete
				// was what failed, eventfile already holds the marker name even though the result
				// is 0.
				_logger.WriteLine("ParkMountTalon6Gracefuly.exe TryCatch: " + e.ToString());
				return 0;
            }
		}

		//1
		public void ExecuteParkMountTalon6Gracefuly()
        {
            try
            {
                 //* Create your Process
                Process process = new Process();
                // The executable is started by the system shell from a fixed absolute path, and
                // its output is not captured.
                process.StartInfo.FileName = "C:\\Users\\BelriTec\\Documents\\Visual Studio 2017\\Projects\\ParkMountTalon6Gracefuly\\ParkMountTalon6Gracefuly\\bin\\Debug\\ParkMountTalon6Gracefuly.exe";

                process.StartInfo.UseShellExecute = true;
                process.StartInfo.RedirectStandardOutput = false;
                process.Start();
				Console.WriteLine("Starting command ParkMountTalon6Gracefuly.exe...");
				_logger.WriteLine("Starting command ParkMountTalon6Gracefuly.exe...");
                // WaitForExit blocks the calling thread until the tool exits, so the completed
                // line marks real completion. Callers run this on a separate thread so that
                // polling goes on meanwhile.
                process.WaitForExit();
                process.Close();
				Console.WriteLine("Command ParkMountTalon6Gracefuly.exe completed...");
				_logger.WriteLine("Command ParkMountTalon6Gracefuly.exe completed...");
            }
            catch (Exception e)
            {
                Console.WriteLine("TryCatch error.");
                Console.WriteLine(e.ToString());
				_logger.WriteLine("ParkMountTalon6Gracefuly.exe TryCatch: " + e.ToString());
            }
        }

		//10
		public void ExecuteKillParkMountTalon6Gracefuly()
        {
            try
            {
                 //* Create your Process
                Process process = new Process();
                // Same launch-and-wait pattern, used for event 10.
                process.StartInfo.FileName = "C:\\Users\\BelriTec\\Documents\\Visual Studio 2017\\Projects\\KillParkMountTalon6Gracefuly\\KillParkMountTalon6Gracefuly\\bin\\Debug\\KillParkMountTalon6Gracefuly.exe";
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.RedirectStandardOutput = false;
                process.Start();
				Console.WriteLine("Starting command KillParkMountTalon6Gracefuly.exe...");
				_logger.WriteLine("Starting command KillParkMountTalon6Gracefuly.exe...");
                process.WaitForExit();
                process.Close();
				Console.WriteLine("Command KillParkMountTalon6Gracefuly.exe completed...");
				_logger.WriteLine("Command KillParkMountTalon6Gracefuly.exe completed...");
            }
            catch (Exception e)
            {
                Console.WriteLine("TryCatch error.");
                Console.WriteLine(e.ToString());
				_logger.WriteLine("KillParkMountTalon6Gracefuly.exe TryCatch: " + e.ToString());
            }
        }
		
		//2,3,4,5,6,7
		public void ExecuteParkMountTalon6Immediately()
        {
            try
            {
                 //* Create your Process
                Process process = new Process();
                // One tool serves events 2 through 7.
                process.StartInfo.FileName = "C:\\Users\\BelriTec\\Documents\\Visual Studio 2017\\Projects\\ParkMountTalon6Immediately\\ParkMountTalon6Immediately\\bin\\Debug\\ParkMountTalon6Immediately.exe";
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.RedirectStandardOutput = false;
                process.Start();
				Console.WriteLine("Starting command ParkMountTalon6Immediately.exe...");
				_logger.WriteLine("Starting command ParkMountTalon6Immediately.exe...");
                process.WaitForExit();
                process.Close();
				Console.WriteLine("Command ParkMountTalon6Immediately.exe completed...");
				_logger.WriteLine("Command ParkMountTalon6Immediately.exe completed...");
            }
            catch (Exception e)
            {
                Console.WriteLine("TryCatch error.");
                Console.WriteLine(e.ToString());
				_logger.WriteLine("ParkMountTalon6Immediately.exe TryCatch: " + e.ToString());
            }
        }
	}
}
