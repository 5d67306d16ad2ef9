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
			Application.Run(mainForm);
			return mainForm.ProcResult ? 0 : 1;
		}
	}
}
