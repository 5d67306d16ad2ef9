using System;
using System.Windows.Forms;

namespace PcFanIapUsb
{
	public class Program
	{
		/// <summary>
		/// Runs the window. The exit code is 0 when an update succeeded (ProcResult), else 1.
		/// </summary>
		[STAThread]
		public static int Main(string[] args)
		{
			MainForm mainForm = new MainForm(args);
			// Load closes the form itself when an unattended start can't load its file. Under Mono,
			// Application.Run never returns for a form closed while it loads, so it is shown first.
			mainForm.Show();
			if(mainForm.IsDisposed == false)
			{
				Application.Run(mainForm);
			}
			return mainForm.ProcResult ? 0 : 1;
		}
	}
}
