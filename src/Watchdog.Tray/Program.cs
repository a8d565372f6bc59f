/*
 * Runs WatchDogForm as the main window of a Windows Forms application.
 */
using System;
using System.Windows.Forms;

namespace WatchDog
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			// Returns once the form closes, and Main then ends.
			Application.Run(new WatchDogForm());
		}
	}
}
