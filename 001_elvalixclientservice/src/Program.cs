using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace daldenia
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			// Without --debug it runs as a Windows service. With it, it runs in the console until
			// Ctrl+C.
			if (Array.IndexOf(args, "--debug") == -1)
			{
				ServiceBase.Run(new ElvalixService(appDir, false));
				return;
			}

			ElvalixService service = new ElvalixService(appDir, true);
			ManualResetEvent stopEvent = new ManualResetEvent(false);
			Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
			{
				// Cancelling keeps the process alive so service.Stop() runs before exit.
				e.Cancel = true;
				stopEvent.Set();
			};

			service.Start();
			stopEvent.WaitOne();
			service.Stop();
			Environment.Exit(0);
		}
	}
}
