/*
 * Periodically reads new alarms from the local database and pushes them to the server over the
 * dock client. A loop process calls TryCollect, which first runs a one-time initialisation query
 * to learn the server's last alarm time and only then collects. Collection finds alarms from
 * LastAlarmAt (and LastAlarmOID) up to now, splits them through a StreamQueue and sends one batch
 * per query, waiting for each reply before sending the next. After each confirmed batch the
 * position advances to that batch's last alarm. Disconnects and sync errors reset the tasks so the
 * next tick starts over with initialisation.
 */
using daldenia.Config;
using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Core.Time;
using daldenia.Database;
using daldenia.Dock;
using daldenia.Dock.Request;
using daldenia.Equipment;
using System;
using System.Collections.Generic;
using System.Linq;

namespace daldenia.Alarm
{
    public class AlarmCollector
    {
        private Watchdog Watchdog;
        private Database.Database Database;
        private EquipmentStorage EquipmentStorage;
        private Dock.Client DockClient;
        private daldenia.Config.Config Config;
        private Time Time;

        private AlarmManager Manager;
        /// <summary>
        /// Stays null until Initialization stores the server's last alarm time, so FindAlarms must
        /// not run before initialisation succeeds.
        /// </summary>
        private DateTime? LastAlarmAt = null;
        /// <summary>
        /// Seeded from the config at construction and written back on each advance, so the OID
        /// survives restarts; initialisation only refreshes the time.
        /// </summary>
        private long? LastAlarmOID = null;

        public Task CollectTask { get; private set; }
        public Task InitialisationTask { get; private set; }

        private LoopProcess MainProcess;
        private TimeSpan MainLoopDelay = TimeSpan.FromSeconds(5);

        public AlarmCollector(Watchdog watchdog, Database.Database database, Dock.Client client, EquipmentStorage equipmentStorage, AlarmManager manager, daldenia.Config.Config config, Time time)
        {
            this.Watchdog = watchdog;
            this.Database = database;
            this.EquipmentStorage = equipmentStorage;
            this.DockClient = client;
            this.Manager = manager;
            this.Time = time;
            this.Config = config;

            this.LastAlarmOID = this.Config.AlarmLastOID;

            this.CollectTask = new Task(watchdog);
            this.InitialisationTask = new Task(watchdog);

            // The loop only ever calls TryCollect, which also triggers initialisation when needed,
            // so this single loop drives both phases.
            this.MainProcess = new LoopProcess(this.Watchdog, this.TryCollect, "statement.alarm.main", this.MainLoopDelay);
        }

        public void Start()
        {
            this.MainProcess.Start();
            this.Watchdog.LogDebug("Démarrage du collecteur d'alarmes effectué");
        }

        public void Stop()
        {
            this.MainProcess.Stop(false);
            this.Watchdog.LogDebug("Arrêt du collecteur d'alarmes effectué");
        }

        /// <summary>
        /// The time is always replaced, but the OID is only replaced and saved to the config when
        /// one is given; initialisation passes none and keeps the stored OID.
        /// </summary>
        private void SetLastInfo(DateTime clientLastAt, long? lastOID = null)
        {
            this.LastAlarmAt = clientLastAt;

            if (lastOID != null) {
                this.LastAlarmOID = lastOID;
                this.Config.SetAlarmLastOID((long)lastOID);
            }
        }

        /// <summary>
        /// On a reply without "lastAlarmAt" or on a query error the task is aborted, so a later
        /// TryInitialisation call can retry.
        /// </summary>
        private void Initialization()
        {
            this.InitialisationTask.Start();

            ClientQuery query = new ClientQuery(
                "statement.alarm.info",
                (response) => {
                    if (!response.Has("lastAlarmAt"))
                    {
                        this.Watchdog.LogError(new Exception("Erreur lors de l'initialisation avec le serveur (clé \"lastAlarmAt\" manquante)"));
                        this.InitialisationTask.Abort();
                        return;
                    }

                    // The server reports its own clock, which is converted to client time because
                    // FindAlarms compares it against local alarm times.
                    DateTime lastAt = (DateTime)response.Get("lastAlarmAt");

                    this.SetLastInfo(
                        clientLastAt: this.Time.ServerToClientAt(lastAt)
                    );

                    this.InitialisationTask.Success();
                    // Collects at once instead of waiting for the next loop tick.
                    this.TryCollect();
                },
                (error) => {
                    this.Watchdog.LogError(new Exception("Erreur de base de données lors de l'initialisation (erreur: " + error.Reason + ")"));
                    this.InitialisationTask.Abort();
                }
            );

            this.DockClient.SendQuery(query);
        }

        private void TryInitialisation()
        {
            // Skips when not authenticated, or when initialisation already succeeded or is still
            // awaiting its reply, so only one initialisation query is in flight.
            if (
                !this.DockClient.Authenticated ||
                this.InitialisationTask.Successful ||
                this.InitialisationTask.InProgress
            )
            {
                return;
            }

            this.Initialization();
        }

        /// <summary>
        /// Reads from the current position up to the local DateTime.Now, so LastAlarmAt must be set
        /// by Initialization first.
        /// </summary>
        private void FindAlarms(Action<Alarm[]> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Database.FindAlarms(
                (DateTime)this.LastAlarmAt,
                DateTime.Now,
                this.LastAlarmOID,
                successCallback,
                errorCallback
            );
        }

        /// <summary>
        /// Sends one batch and reports success only if the reply carries a true "success" header; a
        /// missing or false header gives LAST_AT_CONFIRMATION_MISSING, a failed query
        /// QUERY_SERVER_FAIL.
        /// </summary>
        private void SyncAlarms(Alarm[] alarms, bool end, Action successCallback, Action<AlarmSyncError> errorCallback)
        {
            ClientQuery query = new ClientQuery(
                "statement.alarm.collect",
                (ServerResponse response) => {
                    if(!response.HasHeader("success") || !(bool)response.GetHeader("success"))
                    {
                        this.Watchdog.LogDebug("Réponse avec erreur");

                        errorCallback(new AlarmSyncError(AlarmSyncError.LAST_AT_CONFIRMATION_MISSING));
                        return;
                    }

                    successCallback();
                },
                (error) => {
                    errorCallback(new AlarmSyncError(AlarmSyncError.QUERY_SERVER_FAIL));
                });
            
            List<Dictionary<string, object>> alarmDatas = new List<Dictionary<string, object>>();
            
            // Les alarmes qui ne peuvent pas être sérialisées (par exemple parce que
            // leur équipement n'est pas trouvé dans l'EquipmentStorage) sont ignorées.
            QueryDeviceBag queryDeviceBag = new QueryDeviceBag();
            foreach (var alarm in alarms)
            {
                try
                {
                    alarmDatas.Add(
                        this.Manager.SerializeAlarm(alarm, queryDeviceBag)
                    );
                }
                catch (Exception)
                {
                }
            }

            // The device UUIDs are read after the loop, so the bag holds only the devices used by
            // serialised alarms, matching the deviceId each alarm carries.
            query.AddData("alarms", alarmDatas);
            query.AddData("deviceUuids", queryDeviceBag.Uuids);
            query.AddData("end", end);

            this.DockClient.SendQuery(query);
        }

        /// <summary>
        /// Sends batches one after another by calling itself from each success callback, so the
        /// next batch leaves only once the previous one is confirmed; the first error stops the
        /// chain.
        /// </summary>
        private void ProcessSyncQueue(StreamQueue<Alarm> queue, Action successCallback, Action<AlarmSyncError> errorCallback)
        {
            if (queue.IsEmpty)
            {
                successCallback();
                return;
            }

            Alarm[] alarms = queue.Dequeue();

            // Tells the server whether this batch is the last one of the current collection.
            bool end = queue.IsEmpty;

            this.SyncAlarms(alarms, end, () => {
                int count = alarms.Length;
                Alarm lastAlarm = null;

                if (count > 0)
                {
                    // The position moves to the last alarm of the batch even if that alarm was
                    // skipped during serialisation, so it is not sent again.
                    lastAlarm = alarms.Last();
                    if(lastAlarm != null)
                    {
                        this.SetLastInfo(
                            clientLastAt: lastAlarm.ThrowAt,
                            lastOID: lastAlarm.OID
                        );
                    }
                }

                this.ProcessSyncQueue(queue, successCallback, errorCallback);
            }, errorCallback);
        }

        private void Collect()
        {
            this.CollectTask.Start();

            this.FindAlarms(
                (alarms) => {
                    int count = alarms.Length;
                    
                    if (count == 0)
                    {
                        this.CollectTask.Success();
                        return;
                    }

                    this.Watchdog.LogDebug("Synchronisation - nombre d'alarmes trouvées: " + count);

                    // Alarms are taken from this queue as arrays, one array per query.
                    StreamQueue<Alarm> queue = new StreamQueue<Alarm>(alarms, 200);

                    this.ProcessSyncQueue(queue, () =>
                    {
                        this.CollectTask.Success();
                        this.Watchdog.LogDebug("Synchronisation des alarmes - Fini");
                    }, (error) => {
                        // Resetting initialisation makes the next tick ask the server again for
                        // its last alarm time before collecting.
                        this.InitialisationTask.Reset();
                        this.Watchdog.LogError("Une erreur lors de la synchronisation des alarmes est survenue (error => " + error.Reason.ToString() + ")");
                        this.CollectTask.Abort();
                    });
                },
                (error) => {
                    this.Watchdog.LogError("Une erreur pour retrouver les alarmes est survenue (error => " + error?.ToString() + ")");
                    this.CollectTask.Abort();
                }
            );
        }

        /// <summary>
        /// Checks run in order: initialisation first, then connection and equipment readiness, then
        /// the in-progress guard, so a collection never starts without a known position.
        /// </summary>
        private void TryCollect()
        {
            if (!this.InitialisationTask.Successful)
            {
                this.TryInitialisation();
                return;
            }

            if(!this.DockClient.Authenticated || !this.EquipmentStorage.Initialized)
            {
                return;
            }

            // Stops a tick from starting a second collection while a batch chain is still waiting
            // for replies.
            if (this.CollectTask.InProgress)
            {
                this.Watchdog.LogInfo("Collecte des alarmes déjà en cours");
                return;
            }

            this.Collect();
        }

        /// <summary>
        /// Resetting both tasks after a disconnect forces a fresh initialisation once the client is
        /// authenticated again.
        /// </summary>
        public void OnDockClientDisconnectWrapper(object sender, DisconnectEventArgs args)
        {
            this.Watchdog.Wrap(() =>
            {
                this.InitialisationTask.Reset();
                this.CollectTask.Reset();
            }, null);
        }

        /// <summary>
        /// A successful equipment synchronisation triggers a collection at once, since TryCollect
        /// returns early while the equipment storage is not initialised.
        /// </summary>
        public void OnEquipmentSynchronizationWrapper(object sender, SuccessEventArgs args)
        {
            this.Watchdog.Wrap(() =>
            {
                if(!args.Success)
                {
                    return;
                }

                this.TryCollect();
            }, null);
        }
    }
}
