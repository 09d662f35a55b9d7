/*
 * Drives the periodic upload of milking performance figures to the server over the dock client. A
 * five-second loop calls TryCollect, which first fetches the stamps and recent-window settings
 * from the server, then runs three collections in a fixed chain: recent windows, daily history,
 * then hourly chunks, each started only once the one before is marked successful. Each collection
 * gets its time windows from PerformanceManager, queries the database per controller and robot,
 * and sends the results in sequential batches, moving its stamp forward only after every batch is
 * acknowledged. A dock disconnect resets all four task states, so initialisation runs again.
 */
using Newtonsoft.Json.Linq;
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

namespace daldenia.Performance
{
    public class PerformanceCollector
    {

        private Watchdog Watchdog;

        private Database.Database Database;

        private EquipmentStorage EquipmentStorage;

        private Client DockClient;

        private Time Time;

        private PerformanceManager Manager;

        private LoopProcess MainProcess;

        /// <summary>
        /// Server-time end of the chunk windows already synced, first read from the server's
        /// "chunkStamp" and moved forward after each complete chunk collection; the next chunk
        /// windows are cut starting from here.
        /// </summary>
        private DateTime ServerChunkStamp;

        private DateTime ServerFullHistoryStamp;

        private DateTime NextCollectChunkAt;

        private DateTime NextCollectFullHistoryAt;

        /// <summary>
        /// Left at its default DateTime.MinValue until the first successful recent-window sync, so
        /// that collection is due on the first pass after initialisation.
        /// </summary>
        private DateTime NextCollectFullLastAt;

        public Task InitialisationTask { get; private set; }

        public Task CollectChunkTask { get; private set; }

        public Task CollectFullHistoryTask { get; private set; }

        public Task CollectFullLastTask { get; private set; }

        /// <summary>
        /// Pause between passes of the main loop, so a collection that falls due can start up to
        /// this long late.
        /// </summary>
        private TimeSpan MAIN_LOOP_DELAY = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Chunks are one-hour windows, and the next chunk collection falls due one interval after
        /// the chunk stamp in client time.
        /// </summary>
        private TimeSpan ChunkInterval = TimeSpan.FromHours(1);

        private TimeSpan HistoryInterval = TimeSpan.FromDays(1);

        /// <summary>
        /// Recent windows are sent again 30 minutes after the reference time of the last successful
        /// sync, counted from that reference and not from when the sync finished.
        /// </summary>
        private TimeSpan LastDelay = TimeSpan.FromMinutes(30);

        public PerformanceCollector(Watchdog watchdog, Database.Database database, Client dockClient, EquipmentStorage equipmentStorage, Time time, PerformanceManager manager)
        {
            Watchdog = watchdog;
            this.Database = database;
            EquipmentStorage = equipmentStorage;
            DockClient = dockClient;
            this.Time = time;
            Manager = manager;
            // TryCollect and the TryCollect* methods read the InProgress and Successful states of
            // these four tasks to decide what runs next.
            CollectChunkTask = new Task(watchdog);
            CollectFullHistoryTask = new Task(watchdog);
            CollectFullLastTask = new Task(watchdog);
            InitialisationTask = new Task(watchdog);
            // TryCollect is the loop body handed to the loop process, with MAIN_LOOP_DELAY as its
            // delay.
            MainProcess = new LoopProcess(watchdog, TryCollect, "statement.performance.main", MAIN_LOOP_DELAY);
        }

        public void Start()
        {
            MainProcess.Start();
            Watchdog.LogDebug("Démarrage du collecteur de performances effectué");
        }

        public void Stop()
        {
            MainProcess.Stop(false);
            Watchdog.LogDebug("Arrêt du collecteur de performances effectué");
        }

        #region Stamps

        /// <summary>
        /// Records the server-time chunk stamp and works out when the next chunk collection is due.
        /// For example, a stamp that converts to 10:00 client time makes the next collection due at
        /// 11:00.
        /// </summary>
        private void SetChunkStamp(DateTime serverChunkStamp)
        {
            ServerChunkStamp = serverChunkStamp;
            NextCollectChunkAt = Time.ServerToClientAt(ServerChunkStamp).Add(ChunkInterval);
            Watchdog.LogInfo(string.Format("Définition du marqueur des chunks à {0}", Time.EasyFormat(serverChunkStamp)));
        }

        private void SetFullHistoryStamp(DateTime serverFullHistoryStamp)
        {
            ServerFullHistoryStamp = serverFullHistoryStamp;
            NextCollectFullHistoryAt = Time.ServerToClientAt(ServerFullHistoryStamp).Add(HistoryInterval);
            Watchdog.LogInfo(string.Format("Définition du marqueur de l'historique de performances à {0}", Time.EasyFormat(serverFullHistoryStamp)));
        }

        /// <summary>
        /// Unlike the other two stamps, refAt is already a client time, so LastDelay is added to it
        /// without conversion.
        /// </summary>
        private void SetLastRefAt(DateTime refAt)
        {
            NextCollectFullLastAt = refAt.Add(LastDelay);
            Watchdog.LogInfo(string.Format("Définition de la référence des dernières performances à {0}", Time.EasyFormat(refAt)));
        }

        #endregion

        #region Initialisation

        /// <summary>
        /// Asks the server for both stamps and the recent-window settings. The task is started
        /// before the query is sent, so TryInitialisation won't send a second query while this one
        /// is pending. On a missing key or an error response the task is aborted instead of marked
        /// successful, so TryCollect keeps retrying through TryInitialisation on later passes.
        /// </summary>
        private void Initialization()
        {
            InitialisationTask.Start();
            ClientQuery query = new ClientQuery("statement.performance.info", (ServerResponse response) =>
            {
                // All three keys are required, and a partial answer counts as a failure rather
                // than leaving the stamps at their defaults.
                if (!response.Has("chunkStamp") || !response.Has("fullHistoryStamp") || !response.Has("lastIntervals"))
                {
                    Watchdog.LogError(new Exception("Erreur lors de l'initialisation avec le serveur (clé \"lastChunkAt\", \"lastHistoryAt\" et/ou \"lastIntervals\" manquante)"));
                    InitialisationTask.Abort();
                    return;
                }
                DateTime chunkStamp = (DateTime)response.Get("chunkStamp");
                DateTime fullHistoryStamp = (DateTime)response.Get("fullHistoryStamp");
                JArray lastIntervals = (JArray)response.Get("lastIntervals");
                // The stamps and intervals are stored before Success, so once TryCollect sees
                // initialisation as successful, the due times are already based on server values.
                SetChunkStamp(chunkStamp);
                SetFullHistoryStamp(fullHistoryStamp);
                Manager.SetLastIntervals(lastIntervals);
                InitialisationTask.Success();
                // Starts the first collection right away instead of waiting for the next loop
                // pass.
                TryCollect();
            }, (ErrorResponse error) =>
            {
                Watchdog.LogError(new Exception("Erreur de base de données lors de l'initialisation (erreur: " + error.Reason + ")"));
                InitialisationTask.Abort();
            });
            DockClient.SendQuery(query);
        }

        private void TryInitialisation()
        {
            // Returns early while unauthenticated, already initialised, or still waiting for an
            // answer, so at most one info query is outstanding.
            if (!DockClient.Authenticated || InitialisationTask.Successful || InitialisationTask.InProgress)
            {
                return;
            }
            Initialization();
        }

        #endregion

        #region Build

        /// <summary>
        /// Fills one Performance for one window. A robot needs only milking data. An installation
        /// (a controller's robots) also needs passage counts, and for non-chunk windows reference
        /// yield and feed consumption. queryCount must equal the number of lookups started below: a
        /// history window for a controller runs four lookups, a chunk window two, and a robot
        /// window one.
        /// </summary>
        private void BuildPerformance(DateSuite dateSuite, Device[] devices, bool isInstallation, bool isChunk, Action<Performance> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            Performance performance = new Performance(dateSuite.FromAt, dateSuite.ToAt, dateSuite.ServerFromAt, dateSuite.ServerToAt, devices, dateSuite.Name);
            int queryCount;
            if (isInstallation)
            {
                queryCount = isChunk ? 2 : 4;
            }
            else
            {
                queryCount = 1;
            }
            Callback callback = new Callback(queryCount, () =>
            {
                successCallback(performance);
            }, (Exception e) =>
            {
                errorCallback((DatabaseQueryException)e);
            });
            Database.FindMilkingDatas(performance, () => callback.Done(), (DatabaseQueryException e) => callback.Error(e));
            if (isInstallation)
            {
                Database.FindPassageCount(performance, () => callback.Done(), (DatabaseQueryException e) => callback.Error(e));
                if (!isChunk)
                {
                    Database.FindReferenceYield(performance, () => callback.Done(), (DatabaseQueryException e) => callback.Error(e));
                    Database.FindFeedConsumption(performance, () => callback.Done(), (DatabaseQueryException e) => callback.Error(e));
                }
            }
        }

        /// <summary>
        /// Builds one bag per controller (installation bags) and one per robot (device bags), each
        /// with one performance per window. total is the number of performances expected: for
        /// example, 20 windows with 2 controllers and 3 robots give 20 × 5 = 100 completions before
        /// success fires.
        /// </summary>
        private void BuildPerformances(DateSuite[] dateSuites, bool isChunk, Action<PerformanceBag[], PerformanceBag[]> successCallback, Action<Exception> errorCallback)
        {
            Device[] robots = EquipmentStorage.Robots;
            Device[] controllers = EquipmentStorage.Controllers;
            int total = dateSuites.Length * (robots.Length + controllers.Length);
            List<PerformanceBag> deviceBags = new List<PerformanceBag>();
            List<PerformanceBag> installationBags = new List<PerformanceBag>();
            // With no windows or no equipment, no build would ever report done, so success is
            // reported at once with empty bags.
            if (total == 0)
            {
                successCallback(deviceBags.ToArray(), installationBags.ToArray());
                return;
            }
            Callback callback = new Callback(total, () =>
            {
                successCallback(installationBags.ToArray(), deviceBags.ToArray());
            }, errorCallback);
            foreach (Device controller in controllers)
            {
                PerformanceBag bag = new PerformanceBag(controller.Uuid);
                installationBags.Add(bag);
                foreach (DateSuite dateSuite in dateSuites)
                {
                    // After a failure no further builds start for this device. break only leaves
                    // the inner loop, so each later device stops at this same check while HasError
                    // holds.
                    if (callback.HasError)
                    {
                        break;
                    }
                    // An installation performance covers all robots attached to the controller and
                    // runs the installation lookups.
                    BuildPerformance(dateSuite, controller.Robots, true, isChunk, (Performance performance) =>
                    {
                        bag.AddPerformance(performance);
                        callback.Done();
                    }, (DatabaseQueryException error) =>
                    {
                        callback.Error(error);
                    });
                }
            }
            foreach (Device robot in robots)
            {
                PerformanceBag bag = new PerformanceBag(robot.Uuid);
                deviceBags.Add(bag);
                foreach (DateSuite dateSuite in dateSuites)
                {
                    if (callback.HasError)
                    {
                        break;
                    }
                    // Each robot performance covers only that robot and is not an installation, so
                    // only milking data is looked up.
                    BuildPerformance(dateSuite, new Device[] { robot }, false, isChunk, (Performance performance) =>
                    {
                        bag.AddPerformance(performance);
                        callback.Done();
                    }, (DatabaseQueryException error) =>
                    {
                        callback.Error(error);
                    });
                }
            }
        }

        #endregion

        #region Sync

        /// <summary>
        /// Builds the query shared by all three sync kinds. A response counts as success only when
        /// it carries a "success" header that is true. Both bag arrays are serialized, and isChunk
        /// picks the "chunks" or "performances" key inside each bag.
        /// </summary>
        private ClientQuery GetQuery(string action, PerformanceBag[] installationBags, PerformanceBag[] deviceBags, bool isChunk, Action successCallback, Action<Exception> errorCallback)
        {
            ClientQuery query = new ClientQuery(action, (ServerResponse response) =>
            {
                if (!response.HasHeader("success") || !(bool)response.GetHeader("success"))
                {
                    errorCallback(new Exception("Erreur lors de la requête"));
                    return;
                }
                successCallback();
            }, (ErrorResponse error) =>
            {
                errorCallback(new Exception(error.Reason));
            });
            Dictionary<string, object>[] serializedInstallations = Manager.SerializeBags(installationBags, isChunk);
            Dictionary<string, object>[] serializedDevices = Manager.SerializeBags(deviceBags, isChunk);
            query.AddData("installations", serializedInstallations);
            query.AddData("devices", serializedDevices);
            return query;
        }

        /// <summary>
        /// Sends one batch to "statement.performance.chunk.collect" or
        /// "statement.performance.full-history.collect". lastAt is the server end of the batch's
        /// last window, and end flags the final batch.
        /// </summary>
        private void SyncChunkOrHistoryPerformances(PerformanceBag[] installationBags, PerformanceBag[] deviceBags, DateTime lastAt, bool isChunk, bool end, Action successCallback, Action<Exception> errorCallback)
        {
            string action = "statement.performance." + (isChunk ? "chunk" : "full-history") + ".collect";
            ClientQuery query = GetQuery(action, installationBags, deviceBags, isChunk, successCallback, errorCallback);
            query.AddData("lastAt", lastAt);
            query.AddData("end", end);
            DockClient.SendQuery(query);
        }

        /// <summary>
        /// Sends the queued windows batch by batch. The next batch is dequeued only inside the
        /// previous batch's acknowledgement, so batches go out one at a time and in order. Any
        /// build or sync error goes straight to errorCallback, and the remaining batches are not
        /// sent.
        /// </summary>
        private void ProcessChunkOrHistoryQueue(StreamQueue<DateSuite> queue, bool isChunk, Action successCallback, Action<Exception> errorCallback)
        {
            if (queue.IsEmpty)
            {
                successCallback();
                return;
            }
            DateSuite[] dateSuites = queue.Dequeue();
            // Read after dequeuing, so end is true only for the batch that empties the queue.
            bool end = queue.IsEmpty;
            DateTime serverLastAt = dateSuites.Last().ServerToAt;
            BuildPerformances(dateSuites, isChunk, (PerformanceBag[] installationBags, PerformanceBag[] deviceBags) =>
            {
                SyncChunkOrHistoryPerformances(installationBags, deviceBags, serverLastAt, isChunk, end, () =>
                {
                    ProcessChunkOrHistoryQueue(queue, isChunk, successCallback, errorCallback);
                }, errorCallback);
            }, errorCallback);
        }

        /// <summary>
        /// Every recent-window batch carries the same server reference time as refAt.
        /// </summary>
        private void SyncLastPerformances(PerformanceBag[] installationBags, PerformanceBag[] deviceBags, DateTime serverRefAt, Action successCallback, Action<Exception> errorCallback)
        {
            string action = "statement.performance.full-last.sync";
            ClientQuery query = GetQuery(action, installationBags, deviceBags, false, successCallback, errorCallback);
            query.AddData("refAt", serverRefAt);
            DockClient.SendQuery(query);
        }

        /// <summary>
        /// Chains batches the same way as ProcessChunkOrHistoryQueue, but without an end flag.
        /// </summary>
        private void ProcessLastQueue(StreamQueue<DateSuite> queue, DateTime serverRefAt, Action successCallback, Action<Exception> errorCallback)
        {
            if (queue.IsEmpty)
            {
                successCallback();
                return;
            }
            DateSuite[] dateSuites = queue.Dequeue();
            BuildPerformances(dateSuites, false, (PerformanceBag[] installationBags, PerformanceBag[] deviceBags) =>
            {
                SyncLastPerformances(installationBags, deviceBags, serverRefAt, () =>
                {
                    ProcessLastQueue(queue, serverRefAt, successCallback, errorCallback);
                }, errorCallback);
            }, errorCallback);
        }

        private void ProcessChunkOrHistoryDateSuites(DateSuite[] dateSuites, bool isChunk, Action successCallback, Action<Exception> errorCallback)
        {
            // The queue is built with 20, and its Dequeue returns an array, so each server query
            // carries a batch of windows instead of one.
            StreamQueue<DateSuite> queue = new StreamQueue<DateSuite>(dateSuites, 20);
            ProcessChunkOrHistoryQueue(queue, isChunk, successCallback, errorCallback);
        }

        private void ProcessLastDateSuites(DateSuite[] dateSuites, DateTime serverRefAt, Action successCallback, Action<Exception> errorCallback)
        {
            StreamQueue<DateSuite> queue = new StreamQueue<DateSuite>(dateSuites, 20);
            ProcessLastQueue(queue, serverRefAt, successCallback, errorCallback);
        }

        #endregion

        #region Collect

        /// <summary>
        /// Collects every complete hourly window since the chunk stamp. The stamp moves to the last
        /// window's server end only after all batches are acknowledged. On failure it stays where
        /// it was, so the next attempt rebuilds and resends the same windows. For example, with the
        /// stamp at 08:00 and now at 11:30, the windows are 08–09, 09–10 and 10–11, and the stamp
        /// becomes 11:00.
        /// </summary>
        private void CollectChunk()
        {
            CollectChunkTask.Start();
            DateSuite[] dateSuites = Manager.BuildDateSuites(ServerChunkStamp, ChunkInterval);
            // No complete window yet: the task is marked successful and the stamp is left
            // unchanged.
            if (dateSuites.Length == 0)
            {
                CollectChunkTask.Success();
                return;
            }
            ProcessChunkOrHistoryDateSuites(dateSuites, true, () =>
            {
                DateSuite lastDateSuite = dateSuites.Last();
                SetChunkStamp(lastDateSuite.ServerToAt);
                CollectChunkTask.Success();
            }, (Exception e) =>
            {
                Watchdog.LogError("Une erreur pour retrouver les chunks de performance est survenue (error => " + e?.ToString() + ")");
                CollectChunkTask.Abort();
            });
        }

        /// <summary>
        /// Works like CollectChunk with one-day windows. Because isChunk is false, installation
        /// windows also get reference yield and feed consumption.
        /// </summary>
        private void CollectFullHistory()
        {
            CollectFullHistoryTask.Start();
            DateSuite[] dateSuites = Manager.BuildDateSuites(ServerFullHistoryStamp, HistoryInterval);
            if (dateSuites.Length == 0)
            {
                CollectFullHistoryTask.Success();
                return;
            }
            ProcessChunkOrHistoryDateSuites(dateSuites, false, () =>
            {
                DateSuite lastDateSuite = dateSuites.Last();
                SetFullHistoryStamp(lastDateSuite.ServerToAt);
                CollectFullHistoryTask.Success();
            }, (Exception e) =>
            {
                Watchdog.LogError("Une erreur pour retrouver les performanecs historiques est survenue (error => " + e?.ToString() + ")");
                CollectFullHistoryTask.Abort();
            });
        }

        /// <summary>
        /// Builds one window per configured recent interval ending at the current time, syncs them,
        /// then schedules the next run LastDelay after this reference. refAt is taken before the
        /// sync starts, so a slow sync shortens the wait until the next run.
        /// </summary>
        private void CollectFullLast()
        {
            CollectFullLastTask.Start();
            DateTime refAt = DateTime.Now;
            DateTime serverRefAt = Time.ClientToServerAt(refAt);
            DateSuite[] dateSuites = Manager.BuildLastDateSuites(refAt, serverRefAt);
            ProcessLastDateSuites(dateSuites, serverRefAt, () =>
            {
                SetLastRefAt(refAt);
                CollectFullLastTask.Success();
            }, (Exception e) =>
            {
                Watchdog.LogError("Une erreur pour retrouver les dernières performances est survenue (error => " + e?.ToString() + ")");
                CollectFullLastTask.Abort();
            });
        }

        /// <summary>
        /// A collection that isn't due yet is marked successful so TryCollect's chain goes on to
        /// the next stage. A collection already running is left alone and, not being successful,
        /// holds back the later stages.
        /// </summary>
        private void TryCollectChunk()
        {
            if (CollectChunkTask.InProgress)
            {
                Watchdog.LogInfo("Collecte des chunks de performance déjà en cours");
                return;
            }
            // For example, with NextCollectChunkAt at 12:00, every pass before 12:00 only marks
            // the task successful again.
            if (DateTime.Now < NextCollectChunkAt)
            {
                CollectChunkTask.Success();
                return;
            }
            CollectChunk();
        }

        private void TryCollectFullHistory()
        {
            if (CollectFullHistoryTask.InProgress)
            {
                Watchdog.LogInfo("Collecte des historiques de performance déjà en cours");
                return;
            }
            if (DateTime.Now < NextCollectFullHistoryAt)
            {
                CollectFullHistoryTask.Success();
                return;
            }
            CollectFullHistory();
        }

        private void TryCollectFullLast()
        {
            if (CollectFullLastTask.InProgress)
            {
                Watchdog.LogInfo("Collecte des dernières performances déjà en cours");
                return;
            }
            if (DateTime.Now < NextCollectFullLastAt)
            {
                CollectFullLastTask.Success();
                return;
            }
            CollectFullLast();
        }

        /// <summary>
        /// One loop pass: initialise first, then wait for authentication and equipment data, then
        /// walk the chain of recent, history and chunk collections. Collections finish through
        /// callbacks, so a stage started in this pass counts as successful here only if its
        /// callbacks have already run. Otherwise the later stages wait for a following pass or an
        /// equipment sync.
        /// </summary>
        private void TryCollect()
        {
            if (!InitialisationTask.Successful)
            {
                TryInitialisation();
                return;
            }
            if (!DockClient.Authenticated || !EquipmentStorage.Initialized)
            {
                return;
            }
            TryCollectFullLast();
            if (!CollectFullLastTask.Successful)
            {
                return;
            }
            TryCollectFullHistory();
            if (!CollectFullHistoryTask.Successful)
            {
                return;
            }
            TryCollectChunk();
        }

        #endregion

        #region Events

        /// <summary>
        /// Resetting all four tasks forces a new initialisation after reconnecting, so the stamps
        /// are read again from the server before any further collection.
        /// </summary>
        public void OnDockClientDisconnectWrapper(object sender, DisconnectEventArgs args)
        {
            Watchdog.Wrap(() =>
            {
                InitialisationTask.Reset();
                CollectChunkTask.Reset();
                CollectFullHistoryTask.Reset();
                CollectFullLastTask.Reset();
            }, null);
        }

        /// <summary>
        /// A successful equipment synchronization triggers a pass right away, since TryCollect
        /// waits on EquipmentStorage.Initialized.
        /// </summary>
        public void OnEquipmentSynchronizationWrapper(object sender, SuccessEventArgs args)
        {
            Watchdog.Wrap(() =>
            {
                if (!args.Success)
                {
                    return;
                }
                TryCollect();
            }, null);
        }

        #endregion

    }
}
