using System;
using System.Configuration;
using daldenia.Alarm;
using daldenia.Backup;
using daldenia.Config;
using daldenia.Core;
using daldenia.Core.Cygwin;
using daldenia.Core.Process;
using daldenia.Core.Time;
using daldenia.Dock;
using daldenia.Dock.Controller;
using daldenia.Equipment;
using daldenia.Parameter;
using daldenia.Performance;
using daldenia.Pipe;
using daldenia.Statement;
using daldenia.Update;

namespace daldenia
{
	/// <summary>
	/// Creates every component in constructor-dependency order, stores each on the service, wires
	/// the events, then starts the long-running parts.
	/// </summary>
	public class ElvalixServiceBuilder
	{
		private string AppDir;
		private bool IsDebug;

		public ElvalixServiceBuilder(string appDir, bool isDebug)
		{
			this.AppDir = appDir;
			this.IsDebug = isDebug;
		}

		public void Build(ElvalixService service)
		{
			// These properties are set before Configure so the log4net XML configuration can refer
			// to them.
			log4net.GlobalContext.Properties["AppDir"] = this.AppDir;
			log4net.GlobalContext.Properties["IsDebug"] = this.IsDebug;
			log4net.Config.XmlConfigurator.Configure();

			string host = ConfigurationManager.AppSettings["ServerHost"];
			// A missing or non-numeric ServerPort throws here, before the Watchdog exists, so
			// every service field is still null.
			int port = int.Parse(ConfigurationManager.AppSettings["ServerPort"]);
			string connectionString = ConfigurationManager.AppSettings["DatabaseConnectionString"];

			// Created first because every component takes it. The unhandled-exception hook also
			// covers threads started later.
			Watchdog watchdog = service.Watchdog = new Watchdog();
			AppDomain.CurrentDomain.UnhandledException += watchdog.UnhandledExceptionWrapper;
			watchdog.LogInfo("Démarrage du service ELVALIX Client " + ElvalixService.VERSION);

			Config.Config config = service.Config = new Config.Config(watchdog, new ConfigIO(watchdog, this.AppDir));
			// Loaded before ProcessManager and ClientControl receive it, and before Uuid and the
			// tokens are read below.
			config.Load();

			ProcessManager processManager = service.ProcessManager = new ProcessManager(watchdog, config);
			Time time = service.TimeManager = new Time(watchdog);
			PerformanceManager performanceManager = service.PerformanceManager = new PerformanceManager(time);
			Database.Database database = service.Database = new Database.Database(watchdog, performanceManager, connectionString);
			Dock.Client dockClient = service.DockClient = new Dock.Client(watchdog, database, host, port, this.IsDebug);
			EquipmentStorage equipmentStorage = service.EquipmentStorage = new EquipmentStorage(watchdog);
			ClientControl dockClientControl = service.DockClientControl = new ClientControl(watchdog, equipmentStorage, dockClient, database, config);

			// Order follows the constructors: Cygwin needs ProcessManager, Ssh needs Cygwin, Rsync
			// needs both, and the backuper needs Rsync.
			Cygwin cygwin = service.Cygwin = new Cygwin(watchdog, processManager, Ssh.USER, this.AppDir);
			Ssh ssh = service.Ssh = new Ssh(watchdog, cygwin, dockClient, host);
			Rsync rsync = service.Rsync = new Rsync(watchdog, cygwin, ssh);
			Zip zip = service.Zip = new Zip(watchdog);
			DatabaseBackuper databaseBackuper = service.DatabaseBackuper = new DatabaseBackuper(watchdog, rsync, config, dockClient, database, zip, this.AppDir);

			EquipmentCollector equipmentCollector = service.EquipmentCollector = new EquipmentCollector(watchdog, database, dockClient, equipmentStorage, this.IsDebug);
			AlarmManager alarmManager = service.AlarmManager = new AlarmManager(watchdog, equipmentStorage, time);
			AlarmCollector alarmCollector = service.AlarmCollector = new AlarmCollector(watchdog, database, dockClient, equipmentStorage, alarmManager, config, time);
			// The parameter storages are not kept on the service. They are shared only between
			// ParameterManager and ParameterCollector.
			ParameterStorage parameterStorage = new ParameterStorage();
			ParameterValueStorage parameterValueStorage = new ParameterValueStorage();
			ParameterManager parameterManager = service.ParameterManager = new ParameterManager(watchdog, config, equipmentStorage, parameterStorage, parameterValueStorage);
			ParameterCollector parameterCollector = service.ParameterCollector = new ParameterCollector(watchdog, dockClient, database, parameterManager, config, equipmentStorage, parameterStorage, parameterValueStorage);
			PerformanceCollector performanceCollector = service.PerformanceCollector = new PerformanceCollector(watchdog, database, dockClient, equipmentStorage, time, performanceManager);
			CounterCollector counterCollector = service.CounterCollector = new CounterCollector(watchdog, dockClient, database, equipmentStorage);

			TimeSynchronizator timeSynchronizator = service.TimeSynchronizator = new TimeSynchronizator(watchdog, time);
			Updater updater = service.Updater = new Updater(watchdog, cygwin, ssh, rsync, this.AppDir);
			VNC.VNC vnc = service.VNC = new VNC.VNC(watchdog, database, equipmentStorage, ssh);
			Server pipeServer = service.PipeServer = new Server(watchdog);
			Controller pipeController = service.PipeController = new Controller(pipeServer, dockClientControl, databaseBackuper);

			// Controllers are added before dockClient.Start so their query actions exist when
			// queries arrive.
			dockClient.AddController(new UpdateController(watchdog, updater));
			dockClient.AddController(new VNCController(watchdog, vnc));

			// All subscriptions come before the Association call and the Start calls, so events
			// raised by those calls reach their handlers.
			pipeServer.OnRequest += pipeController.OnRequest;

			// Handlers run in subscription order: config first, then the dock client, then the
			// pipe controller.
			dockClientControl.OnAssociation += config.OnAssociationWrapper;
			dockClientControl.OnAssociation += dockClient.OnAssociationWrapper;
			dockClientControl.OnAssociation += pipeController.OnAssociation;

			database.OnVersionChange += config.SetDatabaseVersionWrapper;
			database.OnReadyChange += databaseBackuper.OnDatabaseReadyChangeWrapper;

			dockClient.OnDisconnect += equipmentCollector.OnDockClientDisconnectWrapper;
			dockClient.OnDisconnect += alarmCollector.OnDockClientDisconnectWrapper;
			dockClient.OnDisconnect += parameterCollector.OnDockClientDisconnectWrapper;
			dockClient.OnDisconnect += performanceCollector.OnDockClientDisconnectWrapper;
			dockClient.OnDisconnect += ssh.OnDockClientDisconnectWrapper;
			dockClient.OnDisconnect += databaseBackuper.OnDockClientDisconnectWrapper;

			dockClient.OnAuthentication += equipmentCollector.OnDockClientAuthenticationWrapper;
			dockClient.OnAuthentication += timeSynchronizator.OnDockClientAuthenticationWrapper;

			// An equipment sync triggers alarm, performance and parameter-manager work. The
			// parameter collector waits for the manager's initialisation.
			equipmentCollector.SyncTask.On += alarmCollector.OnEquipmentSynchronizationWrapper;
			equipmentCollector.SyncTask.On += performanceCollector.OnEquipmentSynchronizationWrapper;
			equipmentCollector.SyncTask.On += parameterManager.OnEquipmentSyncWrapper;
			parameterManager.InitialisationTask.On += parameterCollector.OnManagerInitialized;

			pipeController.ListenTask("equipment", equipmentCollector.SyncTask);
			pipeController.ListenTask("alarm", alarmCollector.CollectTask);
			pipeController.ListenTask("performance", performanceCollector.CollectChunkTask);
			pipeController.ListenTask("parameter", parameterCollector.SyncTask);
			pipeController.ListenDatabase(database);
			pipeController.ListenDockClient(dockClient);

			// Association runs only when all three stored credentials are present; otherwise none
			// is attempted here.
			if (config.Uuid != null && config.TokenId != null && config.TokenSecret != null)
			{
				dockClientControl.Association(config.Uuid, config.TokenId, config.TokenSecret);
			}

			// The database starts first and the pipe server last. Updater, VNC and
			// TimeSynchronizator have no Start call here.
			database.Start();
			dockClient.Start();
			equipmentCollector.Start();
			alarmCollector.Start();
			parameterCollector.Start();
			performanceCollector.Start();
			counterCollector.Start();
			ssh.Start();
			databaseBackuper.Start();
			pipeServer.Start();
		}
	}
}
