using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Watchdog.Heartbeat.Tests
{
    // Runs frmMain as Main does, with a 1 s reboot timeout, and sends messages on its queue every 400 ms.
    public class FrmMainTests
    {
        private static readonly string Queue = Path.Combine(Path.GetTempPath(), "QueueInterAppWatchdogBeat");
        private readonly StringWriter _console = new StringWriter();

        private long Run(params string[] messages)
        {
            Directory.CreateDirectory(Queue);
            // Files left by an earlier test would otherwise be received as messages of this run.
            foreach (string file in Directory.GetFiles(Queue)) File.Delete(file);
            // A missing value is not an error here (throwOnMissingValue is false), so each run
            // starts without the flag whatever the last one left.
            using (var key = Registry.LocalMachine.CreateSubKey(@"HARDWARE\TicketerInfo"))
                key.DeleteValue("watchDogShutdown", false);
            // Captures console output for the board write checks; the writer is per test instance,
            // so each test sees only its own run.
            Console.SetOut(_console);
            var watch = Stopwatch.StartNew();
            var sender = Task.Run(() =>
            {
                for (int i = 0; i < messages.Length; i++)
                {
                    // Each send time is measured from the stopwatch rather than from the last
                    // sleep, so delays don't add up: message i goes out at 400·(i+1) ms, e.g. the
                    // third at 1200 ms; when already late, Math.Max makes the sleep 0.
                    Thread.Sleep((int)Math.Max(0, 400 * (i + 1) - watch.ElapsedMilliseconds));
                    // The queue reader skips names starting with '.', and the rename to m0, m1, …
                    // makes each message appear only once it is fully written.
                    File.WriteAllText(Path.Combine(Queue, ".sending"), messages[i]);
                    File.Move(Path.Combine(Queue, ".sending"), Path.Combine(Queue, "m" + i));
                }
            });
            // Blocks until the form ends its message loop, so the elapsed time is how long frmMain
            // ran before rebooting or shutting down.
            Application.Run(new frmMain { RebootTimeoutMs = 1000 });
            long elapsed = watch.ElapsedMilliseconds;
            // Lets the sender finish so it cannot write into the folder the next test is clearing.
            sender.Wait();
            return elapsed;
        }

        private static object Flag() =>
            Registry.LocalMachine.OpenSubKey(@"HARDWARE\TicketerInfo").GetValue("watchDogShutdown");

        [Theory]
        [InlineData]
        [InlineData("Hello", "Status,WB")]
        public void NoBeatRebootsAfterTimeout(params string[] messages)
        {
            long elapsed = Run(messages);

            // Neither "Hello" nor "Status,WB" restarts the 1 s timer, so the form must end between
            // 1 and 2 s with or without them.
            Assert.InRange(elapsed, 1000, 2000);
            Assert.Equal("true", Flag());
            // frmMain picks the board by the OS's major version (5: TM1), under Mono the kernel's.
            string write = Environment.OSVersion.Version.Major == 5 ? "I2C write port 1: 176, 0, 2" : "I2C write port 3: 16, 10, 170";
            Assert.Contains(write, _console.ToString());
        }

        [Fact]
        public void BeatsRestartTheTimer()
        {
            // Beats arrive at 400, 800, 1200 and 1600 ms, and "WB,1" must count as one too; the
            // last restart at 1600 ms plus the 1 s timeout means no end before 2600 ms.
            long elapsed = Run("WB", "WB", "WB,1", "WB");

            Assert.True(elapsed > 2600, "ended after " + elapsed + " ms");
            Assert.Equal("true", Flag());
        }

        [Fact]
        public void AppEndingShutsDownWithoutReboot()
        {
            long elapsed = Run("AppEnding");

            // The message arrives at 400 ms, well before the timeout, and must end the form
            // without setting the flag or writing to the board.
            Assert.True(elapsed < 1000, "ended after " + elapsed + " ms");
            Assert.Null(Flag());
            Assert.DoesNotContain("I2C", _console.ToString());
        }
    }
}
