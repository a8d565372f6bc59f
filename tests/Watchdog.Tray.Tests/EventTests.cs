/*
 * Checks that each new Event takes one alarm file from the Watchdog folder, turns its name into a
 * number, keeps the name and deletes the file. It also checks that Logger appends whole lines to a
 * file named for the current day. Before every test, the constructor moves the working folder into
 * a temp folder and clears leftover event files, since files are the state the tests share.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using WatchDog;
using Xunit;

namespace Watchdog.Tray.Tests
{
	// Under Mono, Event's and Logger's "C:\Watchdog\..." paths are files of that literal name
	// in the working folder, so the tests run in a temp folder of their own.
	public class EventTests
	{
		const string Folder = "C:\\Watchdog\\";

		public EventTests()
		{
			string dir = Path.Combine(Path.GetTempPath(), "Watchdog.Tray.Tests");
			Directory.CreateDirectory(dir);
			Directory.SetCurrentDirectory(dir);
			// The pattern matches only the event files, so log files stay behind; that is why the
			// logger tests tag their lines with a fresh Guid.
			foreach (string f in Directory.GetFiles(dir, "C:\\Watchdog\\Event*"))
				File.Delete(f);
		}

		[Theory]
		[InlineData("EventOccurUtilityFailure.txt", 1)]
		[InlineData("EventOccurRuntimeInsufficient.txt", 2)]
		[InlineData("EventOccurBatteryCriticalLow.txt", 3)]
		[InlineData("EventOccurBatteryExhausted.txt", 4)]
		[InlineData("EventOccurCapacityInsufficient.txt", 5)]
		[InlineData("EventOccurRuntimeWillExhaust.txt", 6)]
		[InlineData("EventOccurShutdownTimeInsufficient.txt", 7)]
		[InlineData("EventFinishUtilityFailure.txt", 10)]
		public void AlarmFile_GivesItsNumber_AndIsDeleted(string file, int number)
		{
			File.WriteAllText(Folder + file, "");

			Event eve = new Event();

			Assert.Equal(number, eve.eventnr);
			Assert.Equal(file, eve.eventfile);
			Assert.False(File.Exists(Folder + file));
		}

		[Fact]
		public void NoAlarmFile_GivesZero()
		{
			Event eve = new Event();

			Assert.Equal(0, eve.eventnr);
			Assert.Equal("", eve.eventfile);
		}

		[Fact]
		public void TwoAlarmFiles_AreTakenOnePerEvent_InNumberOrder()
		{
			File.WriteAllText(Folder + "EventFinishUtilityFailure.txt", "");
			File.WriteAllText(Folder + "EventOccurBatteryExhausted.txt", "");

			// The lower number is taken first, 4 before 10, and the other file waits for the next
			// Event.
			Assert.Equal(4, new Event().eventnr);
			Assert.True(File.Exists(Folder + "EventFinishUtilityFailure.txt"));
			Assert.Equal(10, new Event().eventnr);
			// Both files are used up, so a third Event finds none.
			Assert.Equal(0, new Event().eventnr);
		}

		[Fact]
		public void Logger_WritesToTheDayFile()
		{
			string message = "logger test " + Guid.NewGuid();

			Logger.GetLogger().WriteLine(message);

			string dayFile = "C:\\Watchdog\\Logs\\Watchdog_" + DateTime.Now.ToString("yyMMdd") + ".log";
			// FileShare.ReadWrite lets the file open while Logger may still hold it for writing.
			using (StreamReader r = new StreamReader(new FileStream(dayFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				Assert.Contains(message, r.ReadToEnd());
		}

		[Fact]
		public void Logger_KeepsEveryLineWholeWhenThreadsWriteAtOnce()
		{
			string tag = Guid.NewGuid().ToString("N");
			Thread[] threads = new Thread[4];
			for (int t = 0; t < threads.Length; t++)
			{
				int n = t;
				threads[t] = new Thread(() => { for (int i = 0; i < 1000; i++) Logger.GetLogger().WriteLine(tag + " " + n + " " + i); });
				threads[t].Start();
			}
			foreach (Thread thread in threads) thread.Join();

			string dayFile = "C:\\Watchdog\\Logs\\Watchdog_" + DateTime.Now.ToString("yyMMdd") + ".log";
			using (StreamReader r = new StreamReader(new FileStream(dayFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				Assert.Equal(4000, r.ReadToEnd().Split('\n').Count(l => Regex.IsMatch(l, "^\\S+-.+  " + tag + " \\d \\d+$")));
		}
	}
}
