/*
 * A tray window runs the event poll once a second on a BackgroundWorker and shows its progress.
 * Each pass reports the loop count, with a timestamp every 60th pass. When an Event consumes a
 * marker, the pass reports the marker name and starts the matching tool on a new thread, so
 * polling never waits for a tool. ReportProgress carries this data to the UI thread, which updates
 * the label and the list box. Minimizing hides the window, clicking the tray icon restores it, and
 * closing asks for confirmation.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace WatchDog
{
    public class WatchDogForm : Form
    {
		private BackgroundWorker bg;
        private NotifyIcon notifyIcon1;
		private Logger _logger = Logger.GetLogger();
		private ListBox listBox;
		private Label label_counter;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // Mono's NotifyIcon(IContainer) does not join the container; left to its finalizer, the process never ends.
                notifyIcon1.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WatchDogForm));
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.listBox = new System.Windows.Forms.ListBox();
			this.label_counter = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "WatchDog";
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
			// 
			// listBox
			// 
			this.listBox.FormattingEnabled = true;
			this.listBox.Location = new System.Drawing.Point(12, 50);
			this.listBox.Name = "listBox";
			this.listBox.Size = new System.Drawing.Size(260, 199);
			this.listBox.TabIndex = 0;
			// 
			// label_counter
			// 
			this.label_counter.AutoSize = true;
			this.label_counter.Location = new System.Drawing.Point(13, 13);
			this.label_counter.Name = "label_counter";
			this.label_counter.Size = new System.Drawing.Size(35, 13);
			this.label_counter.TabIndex = 1;
			this.label_counter.Text = "label1";
			// 
			// WatchDogForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 261);
			this.Controls.Add(this.label_counter);
			this.Controls.Add(this.listBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "WatchDogForm";
			this.Text = "WatchDog";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WatchDogForm_FormClosing);
			this.Load += new System.EventHandler(this.WatchDogForm_Load);
			this.Resize += new System.EventHandler(this.WatchDogForm_Resize);
			this.ResumeLayout(false);
			this.PerformLayout();

        }

        #endregion

        public WatchDogForm()
        {
            InitializeComponent();
			WriteStartLog();

			// The worker is built here but started only when the form loads.
			bg = new BackgroundWorker();
            bg.DoWork += Bg_DoWork;
            bg.ProgressChanged += Bg_ProgressChanged;
            bg.RunWorkerCompleted += Bg_RunWorkerCompleted;
            bg.WorkerReportsProgress = true;

        }

        private void WatchDogForm_Load(object sender, EventArgs e)
        {
            bg.RunWorkerAsync();

        }

        private void Bg_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        private void Bg_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            label_counter.Text = "Loopnr: " + e.ProgressPercentage;
			// An empty UserState means there is nothing to list, but the counter label is still
			// updated.
			if (!e.UserState.ToString().Equals(string.Empty))
            {
				listBox.Items.Add(e.UserState.ToString());
                // Selecting the last item scrolls the list to the newest entry.
                listBox.SelectedIndex = listBox.Items.Count - 1;
            }
        }

        private void Bg_DoWork(object sender, DoWorkEventArgs e)
        {
            int loopnr = 0;

            // The loop has no exit, so the worker runs for the life of the process.
            while (true)
            {
				// Passes 0, 60, 120 and so on add a timestamp to the list. With the one-second
				// sleep, that is about once a minute.
				if((loopnr % 60) == 0)
				{
					bg.ReportProgress(loopnr, DateTime.Now.ToString());
				}
				else
				{
					bg.ReportProgress(loopnr, "");
				}
                
				// Each new Event consumes at most one marker. Several pending markers are
				// therefore handled one per pass on consecutive seconds.
				Event eve = new Event();

				if(eve.eventnr != 0){
					bg.ReportProgress(loopnr, eve.eventfile);

					//1
					if (eve.eventnr == 1)
					{
						// The thread holds its own reference to eve, so clearing eve below does
						// not affect the running tool.
						Thread t = new Thread(new ThreadStart(eve.ExecuteParkMountTalon6Gracefuly));
						t.Start();
					}
					//2
					if (eve.eventnr == 2)
					{
						Thread t = new Thread(new ThreadStart(eve.ExecuteParkMountTalon6Immediately));
						t.Start();
					}
					//3
					if (eve.eventnr == 3)
					{
						Thread t = new Thread(new ThreadStart(eve.ExecuteParkMountTalon6Immediately));
						t.Start();
					}
					//4
					if (eve.eventnr == 4)
					{
						Thread t = new Thread(new ThreadStart(eve.ExecuteParkMountTalon6Immediately));
						t.Start();
					}
					//5
					if (eve.eventnr == 5)
					{
						Thread t = new Thread(new ThreadStart(eve.ExecuteParkMountTalon6Immediately));
						t.Start();
					}
					//6
					if (eve.eventnr == 6)
					{
						Thread t = new Thread(new ThreadStart(eve.ExecuteParkMountTalon6Immediately));
						t.Start();
					}
					//7
					if (eve.eventnr == 7)
					{
						Thread t = new Thread(new ThreadStart(eve.ExecuteParkMountTalon6Immediately));
						t.Start();
					}
					//10
					if (eve.eventnr == 10)
					{
						Thread t = new Thread(new ThreadStart(eve.ExecuteKillParkMountTalon6Gracefuly));
						t.Start();
					}
				}
                eve = null;
				loopnr++;

                Thread.Sleep(1000);

            } //while
        }

		private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
		{
			Show();
			WindowState = FormWindowState.Normal;
		}

		private void WatchDogForm_Resize(object sender, EventArgs e)
		{
			if (WindowState == FormWindowState.Minimized)
			{
				// Hiding takes the window off the screen while the tray icon stays as the way
				// back.
				Hide();
			}
		}

		private void WatchDogForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// The close is cancelled only when the user answers No.
			e.Cancel = MessageBox.Show("Are you sure you want to close?", "Confirm Close", MessageBoxButtons.YesNo) == DialogResult.No;
		}

		private void WriteStartLog(){
			_logger.WriteLine(" ");
			_logger.WriteLine("================");
			_logger.WriteLine("Execute Watchdog");
			_logger.WriteLine("================");
		}	

	}
}
