/*
 * Acts as a watchdog that reboots the device unless another app keeps sending heartbeats over a
 * named point-to-point message queue. On load it opens the queue for reading and starts a Windows
 * Forms timer. Each "WB" message restarts the timer. If the timer expires, Reboot sets a registry
 * flag, logs, and tries an I2C write before exiting. An "AppEnding" message exits instead, with no
 * reboot. Setting _rebootTimer to null marks the shutdown, and IsShutdown checks it so that late
 * ticks or beats do nothing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using OpenNETCF.WindowsCE.Messaging;
using System.Text;

namespace Watchdog
{
    public partial class frmMain : Form
    {
        private const string LOGFILE_LOCATION = @"\storage card\logs\tm1\watchdog.txt";

        /// <summary>
        /// Read only once, in frmMain_Load, so a change made after the form loads has no effect on
        /// the countdown.
        /// </summary>
        public int RebootTimeoutMs = 180000; //3 minutos

        private P2PMessageQueue _receiveQueueWatchDogBeat;
        private Timer _rebootTimer;

        public bool ExtendedLog;
        /// <summary>
        /// Set by every Log call and never cleared. Reboot checks it to decide whether to pause so
        /// log writes can finish.
        /// </summary>
        private bool _logsOcurred;
        private int _beatsReceivedSinceLastAliveLog;

        public frmMain()
        {
            InitializeComponent();
        }
        private void frmMain_Load(object sender, EventArgs e)
        {
            _receiveQueueWatchDogBeat = new P2PMessageQueue(true, "QueueInterAppWatchdogBeat", 256, 2, Log);
            // Queue callbacks are marshalled through BeginInvoke in ReceiveMessage, so timer and
            // shutdown work runs on the form's thread.
            _receiveQueueWatchDogBeat.DataOnQueueChanged += QueueWatchDogBeatReceived;

            _rebootTimer = new Timer();
            _rebootTimer.Tick += Reboot;
            _rebootTimer.Interval = this.RebootTimeoutMs;
            // The countdown starts here. Without a beat it ticks after RebootTimeoutMs, which is
            // 180000 ms by default.
            _rebootTimer.Enabled = true;
        }

        private void Reboot(object sender, EventArgs e)
        {
            // A tick that arrives after Shutdown has nulled the timer is ignored.
            if (this.IsShutdown()) return;
            
            // Unhooked first, so beats that arrive during the reboot sequence cannot queue
            // ResetTimer calls.
            _receiveQueueWatchDogBeat.DataOnQueueChanged -= QueueWatchDogBeatReceived;

            RecordEmergencyShutdown();

            //si hubo logs les doy tiempo a que se escriban para no dejar archivos de logs cortados
            if (_logsOcurred) System.Threading.Thread.Sleep(500);
            this.DoReboot();
            System.Threading.Thread.Sleep(10);

            // This runs only if DoReboot returned without the device going down, so the process
            // still exits.
            Shutdown();
        }

        private void DoScreenshot()
        {
            try
            {
                Bitmap memoryImage = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
                Graphics memoryGraphics = Graphics.FromImage(memoryImage);
                OpenNETCF.Drawing.GraphicsEx graphicsEx = OpenNETCF.Drawing.GraphicsEx.FromGraphics(memoryGraphics);
                graphicsEx.CopyFromScreen(0, 0, 0, 0, Screen.PrimaryScreen.Bounds.Size,
                      OpenNETCF.Drawing.CopyPixelOperation.SourceCopy);
                memoryImage.Save(@"\Storage Card\watchdog_screen_" + DateTime.Now.ToString(@"yyyyMMdd_HHmmss"), System.Drawing.Imaging.ImageFormat.Png);
                graphicsEx.Dispose();
                memoryGraphics.Dispose();
                memoryImage.Dispose();
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }
        /// <summary>
        /// Tries up to five times. A thrown exception moves on to the next attempt, and the first
        /// attempt that completes without throwing ends the loop. If all five throw, the method
        /// returns without reporting anything.
        /// </summary>
        private void DoReboot()
        {
            //vamos a tratar de reiniciar hasta que lo logremos - 5 intentos como mucho
            for (int i = 0; i < 5; ++i)
            {
                try
                {
                    // OS major version 5 selects the first board kind, port 1 and its register
                    // values. Any other version selects the second board kind and port 3.
                    if (Environment.OSVersion.Version.Major == 5)
                    {
                        //TM1 Hardware
                        Hardware.I2C.Init(Hardware.CpuBoardKind.CpuBordV1);
                        Hardware.I2C.I2CWriteToRegAsMasterPI(Hardware.I2C.I2CPort.I2CPORT_1, 0xB0, 0x00, 0x02);
                    }
                    else
                    {
                        //TM2 Hardware
                        Hardware.I2C.Init(Hardware.CpuBoardKind.CpuBordV2);
                        Hardware.I2C.I2CWriteToRegAsMasterPI(Hardware.I2C.I2CPort.I2CPORT_3, 16, 10, 170);
                    }
                }
                catch (Exception)
                {
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Writes watchDogShutdown="true" under HKLM. "Watchdog reboot" is logged even when the
        /// registry write fails.
        /// </summary>
        private void RecordEmergencyShutdown()
        {
            //grabo un mensaje en el registry para indicarle al programa principal que vuelva a inicializar el hardware
            try
            {
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"HARDWARE\TicketerInfo");
                key.SetValue("watchDogShutdown", "true", RegistryValueKind.String);
                key.Flush();
                key.Close();
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }

            Log("Watchdog reboot");
        }

        /// <summary>
        /// Disabling and then re-enabling restarts the full interval. For example, a beat 170 s
        /// into a 180 s countdown moves expiry to 180 s after that beat.
        /// </summary>
        private void ResetTimer()
        {
            if (this.IsShutdown()) return;
            
            if(this.ExtendedLog) this.Log("Reset timer");

            try
            {
                _rebootTimer.Enabled = false;
                _rebootTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                this.Log(ex.ToString());
            }
        }

        private void Shutdown()
        {
            try
            {
                
                // Nulling the timer is the marker that IsShutdown tests. A second call, such as
                // AppEnding after a reboot attempt, skips the timer, and any error from closing
                // the queue again is swallowed.
                if(_rebootTimer != null) _rebootTimer.Enabled = false;
                _rebootTimer = null;
                _receiveQueueWatchDogBeat.Close();

            }
            catch(Exception) { }
            finally
            {
                // Runs in finally, so the app exits even if closing the queue throws.
                Application.Exit();
            }
        }

        private bool IsShutdown()
        {
            return _rebootTimer == null;
        }

        private void QueueWatchDogBeatReceived(object sender, EventArgs e)
        {
            this.ReceiveMessage(_receiveQueueWatchDogBeat);
        }

        private void ReceiveMessage(P2PMessageQueue queue)
        {
            try
            {
                var msg = new OpenNETCF.WindowsCE.Messaging.Message();
                var result = queue.Receive(msg);
                if (result == ReadWriteResult.Success)
                {
                    // The whole payload is decoded as ASCII and split on commas. Only the first
                    // field selects the action, and unknown tags are ignored.
                    string s = ASCIIEncoding.ASCII.GetString(msg.MessageBytes, 0, msg.MessageBytes.Length);
                    var messages = s.Split(',');
                    if (this.ExtendedLog) Log("Rcvd " + s);
                    switch (messages[0])
                    {
                        case "WB":
                            this.BeginInvoke(new System.Action(this.ResetTimer));
                            break;
                        case "AppEnding":
                            this.BeginInvoke(new System.Action(Shutdown));
                            break;
                    }
                }
                else
                {
                    Log("Queue read error: " + result);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                Log(ex.Message);
            }
        }

        private void Log(Exception ex){
            // Unlike Log(string), this overload stays silent once shut down.
            if (this.IsShutdown()) return;
            Log(ex.ToString());
        }

        private void Log(string s)
        {
            try
            {
                // Set before the write is attempted, so it becomes true even when writing fails.
                _logsOcurred = true;

                // The file is opened in append mode and closed on each call. Each entry is a
                // "yyyyMMdd HHmmss" timestamp, a space, then the text, and I/O errors are
                // swallowed.
                using (StreamWriter writer = new StreamWriter(LOGFILE_LOCATION, true))
                {
                    writer.Write(DateTime.Now.ToString("yyyyMMdd HHmmss"));
                    writer.Write(" ");
                    writer.WriteLine(s);
                }
            }
            catch (Exception)
            {
            }

        }
    }
}
