/*
 * Starts the application by running the Demo form on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace AttachmentSaveExample
{
	static class Program
	{
		[STAThread]
		private static void Main()
		{
		    Application.EnableVisualStyles();
		    Application.SetCompatibleTextRenderingDefault(false);
		    Application.Run(new Demo());
		}
	}
}
