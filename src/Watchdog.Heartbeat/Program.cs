/*
 * Runs frmMain as the main window of a Windows Forms application.
 */
using System;
using System.Windows.Forms;

namespace Watchdog
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new frmMain());
        }
    }
}
