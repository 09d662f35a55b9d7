/*
 * Runs the client as a Windows service whose subsystems are held in public fields. Startup hands
 * the service to a builder that fills those fields in. Stop and system shutdown both run the same
 * teardown through the watchdog. Start() reaches the same startup path without the service control
 * manager.
 */
using System.ComponentModel;
using System.ServiceProcess;
using daldenia.Alarm;
using daldenia.Backup;
using daldenia.Core;
using daldenia.Core.Cygwin;
using daldenia.Core.Process;
using daldenia.Dock;
using daldenia.Equipment;
using daldenia.Parameter;
using daldenia.Performance;
using daldenia.Pipe;
using daldenia.Statement;
using daldenia.Update;

namespace daldenia
{
	public class ElvalixService : System.ServiceProcess.ServiceBase
	{
		public ElvalixService(string appDir, bool isDebug)
		{
			this.AppDir = appDir;
			this.IsDebug = isDebug;
			// With CanShutdown set, the service control manager calls OnShutdown at system
			// shutdown, not only OnStop on an explicit stop.
			this.CanShutdown = true;
			this.InitializeComponent();
		}

		public string AppDir { get; private set; }

		public bool IsDebug { get; private set; }

		public bool Associated { get; private set; }

		public void Start()
		{
			// Passes an empty argument array, which OnStart never reads.
			this.OnStart(new string[0]);
		}

		protected override void OnStart(string[] args)
		{
			// The builder assigns the subsystem fields on this instance, and OnStart returns only
			// after Build returns.
			new ElvalixServiceBuilder(this.AppDir, this.IsDebug).Build(this);
		}

		protected override void OnStop()
		{
			// Watchdog is dereferenced without a null check, so the builder must have assigned it
			// before any stop or shutdown arrives.
			this.Watchdog.Wrap(delegate
			{
				this.StopServices();
			}, null);
		}

		protected override void OnShutdown()
		{
			this.Watchdog.Wrap(delegate
			{
				this.StopServices();
			}, null);
		}

		/// <summary>
		/// Stops the dock client and database first and the configuration last. A null check on
		/// each field lets a service whose build stopped part way still stop whatever was created.
		/// </summary>
		protected void StopServices()
		{
			if (this.DockClient != null)
			{
				this.DockClient.Stop();
			}
			if (this.Database != null)
			{
				this.Database.Stop();
			}
			if (this.EquipmentCollector != null)
			{
				this.EquipmentCollector.Stop();
			}
			if (this.AlarmCollector != null)
			{
				this.AlarmCollector.Stop();
			}
			if (this.PerformanceCollector != null)
			{
				this.PerformanceCollector.Stop();
			}
			if (this.ParameterCollector != null)
			{
				this.ParameterCollector.Stop();
			}
			if (this.Updater != null)
			{
				this.Updater.Stop();
			}
			if (this.Ssh != null)
			{
				this.Ssh.Stop();
			}
			if (this.VNC != null)
			{
				this.VNC.Stop();
			}
			if (this.ProcessManager != null)
			{
				this.ProcessManager.Stop();
			}
			if (this.DatabaseBackuper != null)
			{
				this.DatabaseBackuper.Stop();
			}
			if (this.PipeServer != null)
			{
				this.PipeServer.Stop();
			}
			if (this.CounterCollector != null)
			{
				this.CounterCollector.Stop();
			}
			if (this.Config != null)
			{
				this.Config.Stop();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// ServiceName is the name ServiceBase reports to the service control manager, so it has to
		/// match the installed service.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "ELVALIXService";
		}

		public const string VERSION = "3.7.2";

		public daldenia.Core.Watchdog Watchdog;

		public daldenia.Dock.Client DockClient;

		public daldenia.Database.Database Database;

		public EquipmentCollector EquipmentCollector;

		public EquipmentStorage EquipmentStorage;

		public daldenia.Config.Config Config;

		public AlarmManager AlarmManager;

		public AlarmCollector AlarmCollector;

		public ParameterManager ParameterManager;

		public ParameterCollector ParameterCollector;

		public PerformanceManager PerformanceManager;

		public PerformanceCollector PerformanceCollector;

		public CounterCollector CounterCollector;

		public daldenia.Core.Time.Time TimeManager;

		public daldenia.Core.Time.TimeSynchronizator TimeSynchronizator;

		public Updater Updater;

		public daldenia.Core.Cygwin.Cygwin Cygwin;

		public Ssh Ssh;

		public Rsync Rsync;

		public DatabaseBackuper DatabaseBackuper;

		public daldenia.Core.Zip Zip;

		public daldenia.VNC.VNC VNC;

		public ProcessManager ProcessManager;

		public Server PipeServer;

		public Controller PipeController;

		public ClientControl DockClientControl;

		private IContainer components = null;
	}
}
