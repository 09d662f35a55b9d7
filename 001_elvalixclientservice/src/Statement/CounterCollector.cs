/*
 * Keeps an in-memory copy of the service counters read from the database and sends them to the
 * dock server. Two looping processes run with a 5-second delay. One starts a collection once the
 * dock client is authenticated and equipment storage is initialized. The other starts a sync once
 * a collection has succeeded and no sync has succeeded yet. CollectTask and SyncTask carry this
 * state between them. A collection that adds or changes any counter resets SyncTask and tries to
 * sync at once, so the full counter list is sent again. Each counter is serialized with its linked
 * device, if it has one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Dock;
using daldenia.Dock.Request;
using daldenia.Database;
using daldenia.Equipment;

namespace daldenia.Statement
{
    /**
     * Collecte des compteurs de services
     */
    public class CounterCollector
    {
        private Watchdog Watchdog;
        private Client DockClient;
        private Database.Database Database;
        private EquipmentStorage EquipmentStorage;
        private LoopProcess CollectProcess;
        private LoopProcess SyncProcess;
        private TimeSpan ProcessesDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Holds one counter per id. Its array is replaced, never edited in place.
        /// </summary>
        private CounterStorage Storage = new CounterStorage();

        public Task CollectTask { get; private set; }
        public Task SyncTask { get; private set; }

        public CounterCollector(Watchdog watchdog, Client dockClient, Database.Database database, EquipmentStorage equipmentStorage)
        {
            this.Watchdog = watchdog;
            this.DockClient = dockClient;
            this.Database = database;
            this.EquipmentStorage = equipmentStorage;

            this.CollectTask = new Task(watchdog);
            this.SyncTask = new Task(watchdog);

            this.CollectProcess = new LoopProcess(watchdog, this.TryCollect, "statement.counter.collect", ProcessesDelay);
            this.SyncProcess = new LoopProcess(watchdog, this.TrySynchronize, "statement.counter.sync", ProcessesDelay);
        }
        public void Start()
        {
            this.CollectProcess.Start();
            this.SyncProcess.Start();
            this.Watchdog.LogDebug("Démarrage du collecteur de compteur de service");
        }
        public void Stop()
        {
            this.CollectProcess.Stop(false);
            this.SyncProcess.Stop(false);
            this.Watchdog.LogDebug("Arrêt du collecteur de compteur de service");
        }

        private TimeSpan MainLoopDelay = TimeSpan.FromSeconds(10);

        /**
         * Recherche les compteurs de services
         */
        private void FindCounters(Action<Counter[]> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            Database.FindCounters(successCallback, errorCallback);
        }
        /**
         * Ajoute/Met à jour un compteur de service dans le stockage
         */
        private bool updateCounter(Counter counter)
        {
            // Change detection compares only Label, Limit and Value. A counter that differs only
            // in other fields, such as DeviceId, counts as unchanged, and the stored copy is kept.
            Counter existing = Storage.Get(counter.Id);

            if (existing == null)
            {
                Storage.Add(counter);
                return true;
            }
            else if (existing.Label != counter.Label || existing.Limit != counter.Limit || existing.Value != counter.Value)
            {
                Storage.Replace(existing, counter);
                return true;
            }
            return false;
        }

        /**
         * Essaie de synchroniser les compteurs de services
         */
        private void TrySynchronize()
        {
            // A successful sync blocks further sends until Collect resets SyncTask after a change.
            // Syncing also waits for at least one successful collection, so the first sync cannot
            // send an empty, uncollected list.
            if (SyncTask.InProgress || SyncTask.Successful || !DockClient.Authenticated || !CollectTask.Successful)
                return;

            SyncTask.Start();
            Watchdog.LogInfo("Synchronisation des compteurs de services vers le serveur en cours ... ");

            // Sérialisation des données
            List<Dictionary<string, object>> counters = new List<Dictionary<string, object>>();

            foreach (Counter counter in Storage.Counters)
            {
                // Counters without a DeviceId are serialized with a null device.
                Equipment.Device device = counter.DeviceId.HasValue ? EquipmentStorage.Get(counter.DeviceId.Value) : null;

                counters.Add(counter.Serialize(device));
            }

            // Envoi...
            ClientQuery query = new ClientQuery("statement.counter.sync", (ServerResponse response) =>
            {
                SyncTask.Success();
                Watchdog.LogInfo("Synchronisation des compteurs de services vers le serveur effectuée avec succès");
            },
            (ErrorResponse error) =>
            {
                SyncTask.Abort();
                Watchdog.LogError(string.Format("Synchronisation des compteurs de services vers le serveur échouée (raison: {0})", error.Reason));
            });
            query.AddData("counters", counters);

            DockClient.SendQuery(query);
        }
        /**
         * Lance une collecte des compteurs
         */
        private void Collect()
        {
            // Started before the asynchronous query, so TryCollect sees it in progress and does
            // not launch an overlapping collection while the callback is pending.
            CollectTask.Start();

            // Appelé en cas d'erreur de la base de données
            Action<DatabaseQueryException> errorCallback = delegate (DatabaseQueryException e)
            {
                Watchdog.LogError(e);
                CollectTask.Abort();
            };

            // Recherche des compteurs
            FindCounters((Counter[] counters) => {
                bool replaced = false;

                foreach (Counter counter in counters)
                {
                    if (updateCounter(counter))
                        replaced = true;
                }

                // Marked successful even when nothing changed, which is what lets the sync loop
                // make the first sync when the database returns no counters.
                CollectTask.Success();

                if (!replaced)
                    return;

                // Clears an earlier sync success so the immediate TrySynchronize below is not
                // rejected by its Successful check.
                SyncTask.Reset();
                TrySynchronize();
            }, errorCallback);
        }
        /**
         * Essaie de lancer une collecte des compteurs
         */
        private void TryCollect()
        {
            // Both dependencies must be ready. Without equipment storage, TrySynchronize could not
            // attach devices to counters.
            if (!DockClient.Authenticated || !EquipmentStorage.Initialized)
                return;

            if (CollectTask.InProgress)
            {
                Watchdog.LogInfo("Collecte des compteurs de services déjà en cours");
                return;
            }
            Collect();
        }
    }

    /// <summary>
    /// Add and Replace build a new array and swap it in. An enumeration that already holds the
    /// previous array, as in TrySynchronize, therefore keeps seeing a consistent snapshot.
    /// </summary>
    public class CounterStorage
    {
        public Counter[] Counters { get; private set; } = new Counter[] { };

        /**
         * Permet de trouver un compteur de service à partir de son Id
         */
        public Counter Get(int id)
        {
            // Linear scan that returns the first counter with a matching id, or null.
            foreach (Counter counter in Counters)
            {
                if (counter.Id == id)
                    return counter;
            }
            return null;
        }

        public void Add(Counter counter)
        {
            List<Counter> counters = Counters.ToList();
            counters.Add(counter);

            Counters = counters.ToArray();
        }
        public void Replace(Counter oldCounter, Counter counter)
        {
            List<Counter> counters = Counters.ToList();
            // The new counter is appended rather than put in the old one's place, so order shifts.
            // For example, replacing A in [A, B, C] gives [B, C, A'].
            counters.Remove(oldCounter);
            counters.Add(counter);

            Counters = counters.ToArray();
        }
    }
}
