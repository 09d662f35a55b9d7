using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Database.QueryProvider;
using daldenia.Equipment;
using daldenia.Performance;
using daldenia.Statement;

namespace daldenia.Database
{
    public class Database
    {
        // Noms des paramètres d'équipement (AbstractSetting.PropertyName) lus par FindDeviceSettings
        public const string ADDITIONNAL_IP_ADDRESS_PROPERTY_NAME = "AdditionnalIpAddress";
        public const string ROBOT_VERSION_PROPERTY_NAME = "RobotVersion";

        public event ReadyChangeEventHandler OnReadyChange;
        public event VersionChangeEventHandler OnVersionChange;

        public bool Ready { get; private set; }
        public string Version { get; private set; }
        public QueryProvider.QueryProvider Provider { get; private set; }

        public string MajorVersion
        {
            get
            {
                var version = this.Version;
                if (String.IsNullOrEmpty(version))
                {
                    return null;
                }

                return version.Split('.')[0];
            }
        }

        private Watchdog Watchdog;
        private PerformanceManager PerformanceManager;
        private string ConnectionString;

        private TimeSpan MainLoopDelay = TimeSpan.FromSeconds(5);
        private LoopProcess MainProcess;

        private string LastErrorMessage = null;

        public Database(Watchdog watchdog, PerformanceManager performanceManager, string connectionString)
        {
            this.Watchdog = watchdog;
            this.PerformanceManager = performanceManager;
            this.ConnectionString = connectionString;

            this.Provider = new Schema2013QueryProvider(performanceManager);

            this.MainProcess = new LoopProcess(watchdog, this.Check, "database.main", this.MainLoopDelay);
        }

        public void Start()
        {
            this.MainProcess.Start();
            this.Watchdog.LogDebug("Démarrage du gestionnaire de base de données effectué");
        }

        public void Stop()
        {
            this.MainProcess.Stop(false);
            this.Watchdog.LogDebug("Arrêt du gestionnaire de base de données effectué");
        }

        private void Check()
        {
            bool success = false;
            string version = null;
            DatabaseQueryException error = null;

            this.Execute(this.Provider.GetVersionQuery(
                (string foundVersion) =>
                {
                    success = true;
                    version = String.IsNullOrEmpty(foundVersion) ? null : foundVersion;
                },
                (DatabaseQueryException exception) =>
                {
                    error = exception;
                }
            ));

            if (!success)
            {
                var message = error == null ? "" : error.Message;
                if (message != this.LastErrorMessage)
                {
                    this.LastErrorMessage = message;
                    this.Watchdog.LogError("Connexion à la base de données impossible");
                    if (error != null)
                    {
                        this.Watchdog.LogError(error);
                    }
                }

                this.SetReady(false);
                return;
            }

            this.LastErrorMessage = null;

            this.SetVersion(version);
            this.SetReady(true);
        }

        private void SetReady(bool ready)
        {
            if (this.Ready == ready)
            {
                return;
            }

            this.Ready = ready;

            if (ready)
            {
                this.Watchdog.LogInfo("Connexion à la base de données établie");
            }
            else
            {
                this.Watchdog.LogInfo("La base de données n'est plus disponible");
            }

            this.Watchdog.WrapEvent(this.OnReadyChange, this, new ReadyChangeEventArgs(ready));
        }

        private void SetVersion(string version)
        {
            if (this.Version == version)
            {
                return;
            }

            this.Version = version;
            this.Provider = this.BuildProvider(this.MajorVersion);
            this.Watchdog.LogInfo(String.Format("Version de la base de données : {0} (schéma {1})", version, this.Provider.Version));

            this.Watchdog.WrapEvent(this.OnVersionChange, this, new VersionChangeEventArgs(version));
        }

        private QueryProvider.QueryProvider BuildProvider(string majorVersion)
        {
            int year;
            if (majorVersion == null || !int.TryParse(majorVersion, out year))
            {
                return new Schema2013QueryProvider(this.PerformanceManager);
            }

            if (year == 2010)
            {
                return new Schema2010QueryProvider(this.PerformanceManager);
            }

            if (year >= 2022)
            {
                return new Schema2022QueryProvider(this.PerformanceManager);
            }

            return new Schema2013QueryProvider(this.PerformanceManager);
        }

        public void Execute(Query query)
        {
            try
            {
                using (var connection = new SqlConnection(this.ConnectionString))
                {
                    connection.Open();

                    using (var command = new SqlCommand(query.Sql, connection))
                    {
                        query.Prepare(command);

                        using (var reader = command.ExecuteReader())
                        {
                            query.Success(reader);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                query.Error(new DatabaseQueryException("Erreur lors de l'exécution de la requête en base de données : " + e.Message, e));
            }
        }

        public void FindDevices(Action<Device[]> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Execute(this.Provider.GetDevicesQuery(successCallback, errorCallback));
        }

        public void FindAlarms(DateTime fromAt, DateTime toAt, long? lastOID, Action<Alarm.Alarm[]> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Execute(this.Provider.GetAlarmsQuery(fromAt, toAt, lastOID, successCallback, errorCallback));
        }

        public void FindDeviceParameters(string uuid, string[] skipParameters, Action<Dictionary<string, string>> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Execute(this.Provider.GetDeviceParametersQuery(uuid, skipParameters, successCallback, errorCallback));
        }

        public void FindMilkingDatas(Performance.Performance performance, Action successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Execute(this.Provider.GetMilkingDatasQuery(performance, successCallback, errorCallback));
        }

        public void FindPassageCount(Performance.Performance performance, Action successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Execute(this.Provider.GetPassageCountQuery(performance, successCallback, errorCallback));
        }

        public void FindReferenceYield(Performance.Performance performance, Action successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Execute(this.Provider.GetReferenceYieldQuery(performance, performance.FromAt, performance.ToAt, successCallback, errorCallback));
        }

        public void FindFeedConsumption(Performance.Performance performance, Action successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Execute(this.Provider.GetFeedConsumptionQuery(performance, successCallback, errorCallback));
        }

        public void FindCounters(Action<Counter[]> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Execute(this.Provider.GetServiceTimersQuery(successCallback, errorCallback));
        }

        public void FindDatabaseBackupPath(Action<string> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Execute(this.Provider.GetDatabaseBackupPathQuery(successCallback, errorCallback));
        }

        public void FindDeviceSettings(Device[] devices, string propertyName, Action<DatabaseDeviceParameter[]> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            // Sans équipement, la requête contiendrait "IN ()" : réponse vide sans requête
            if (devices == null || devices.Length == 0)
            {
                successCallback(new DatabaseDeviceParameter[] { });
                return;
            }

            this.Execute(this.Provider.GetDeviceParameters(devices, propertyName, successCallback, errorCallback));
        }

        public void FindAdditionnalDeviceIpAddresses(Device[] devices, Action<DatabaseDeviceParameter[]> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.FindDeviceSettings(devices, ADDITIONNAL_IP_ADDRESS_PROPERTY_NAME, successCallback, errorCallback);
        }

        public void FindRobotVersions(Device[] devices, Action<DatabaseDeviceParameter[]> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.FindDeviceSettings(devices, ROBOT_VERSION_PROPERTY_NAME, successCallback, errorCallback);
        }
    }
}
