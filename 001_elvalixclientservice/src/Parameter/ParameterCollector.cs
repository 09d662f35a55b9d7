using System;
using System.Collections.Generic;

using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Database;
using daldenia.Database.QueryProvider;
using daldenia.Dock;
using daldenia.Dock.Request;
using daldenia.Equipment;

namespace daldenia.Parameter
{
    /// <summary>
    /// Every ten seconds, reads the parameter values of every robot and compares them with the
    /// values known to the server. Only the differences are sent.
    /// </summary>
    public class ParameterCollector
    {
        public Task CollectTask { get; private set; }
        public Task SyncTask { get; private set; }

        private Watchdog Watchdog;
        private Dock.Client DockClient;
        private Database.Database Database;
        private ParameterManager Manager;
        private Config.Config Config;
        private EquipmentStorage EquipmentStorage;
        private ParameterStorage ParameterStorage;
        private ParameterValueStorage ParameterValueStorage;
        private LoopProcess MainProcess;

        private TimeSpan MainLoopDelay = TimeSpan.FromSeconds(10);
        /// <summary>
        /// These parameter names are excluded from the database query.
        /// </summary>
        private string[] SkipParameters = new string[] { "MsInternal", "EnableOverrideTankAlarm" };

        public ParameterCollector(Watchdog watchdog, Dock.Client dockClient,
            Database.Database database, ParameterManager manager, Config.Config config,
            EquipmentStorage equipmentStorage, ParameterStorage parameterStorage,
            ParameterValueStorage parameterValueStorage)
        {
            this.Watchdog = watchdog;
            this.DockClient = dockClient;
            this.Database = database;
            this.Manager = manager;
            this.Config = config;
            this.EquipmentStorage = equipmentStorage;
            this.ParameterStorage = parameterStorage;
            this.ParameterValueStorage = parameterValueStorage;

            this.CollectTask = new Task(watchdog);
            this.SyncTask = new Task(watchdog);
            this.MainProcess = new LoopProcess(watchdog, TryCollect, "statement.parameter.main", this.MainLoopDelay);
        }

        public void Start()
        {
            this.MainProcess.Start();
            this.Watchdog.LogDebug("Démarrage du collecteur de paramètres effectué");
        }

        public void Stop()
        {
            this.MainProcess.Stop();
            this.Watchdog.LogDebug("Arrêt du collecteur de paramètres effectué");
        }

        /// <summary>
        /// Order matters. The comparator updates changed values in place, and the loops below add
        /// and remove entries, so storage already reflects the new state before the server answers.
        /// </summary>
        private void Sync(ParameterValue[] collectValues)
        {
            this.SyncTask.Start();

            // Les valeurs connues du serveur, rétablies si l'envoi échoue (la comparaison et la suite les modifient)
            var sentValues = this.ParameterValueStorage.Collection.ConvertAll(value => new ParameterValue(value.Parameter, value.Value, value.Device));

            var comparator = new ParameterValueComparator(
                this.ParameterValueStorage.Collection.ToArray(),
                collectValues, this.EquipmentStorage.Devices
            );

            // There is nothing to send. If a previous sync already succeeded, the task is just
            // ended; otherwise this empty comparison counts as success.
            if (!comparator.HasChange())
            {
                if (this.SyncTask.Successful)
                {
                    this.SyncTask.End();
                    return;
                }

                this.SyncTask.Success();
                return;
            }

            var serializer = new ParameterSerializer();

            // Added values are not yet in storage; AssociateParameterValue inserts them.
            foreach (ParameterValue value in comparator.Added)
            {
                this.Manager.AssociateParameterValue(value);
                serializer.AddUpdated(value);
            }

            // Updated values were already changed in place by the comparator.
            foreach (ParameterValue value in comparator.Updated)
            {
                serializer.AddUpdated(value);
            }

            foreach (ParameterValue value in comparator.Removed)
            {
                this.ParameterValueStorage.Remove(value);
                serializer.AddRemoved(value);
            }

            var query = new ClientQuery(
                "statement.parameter.collect",
                (Dock.Request.ServerResponse response) =>
                {
                    // The config is written only after the server accepts the data, so it mirrors
                    // what the server holds.
                    this.Manager.DumpToConfig();
                    this.SyncTask.Success();
                },
                (Dock.Request.ErrorResponse error) =>
                {
                    // Restores the pre-sync snapshot so the next cycle detects the same
                    // differences and sends them again.
                    this.ParameterValueStorage.Collection.Clear();
                    this.ParameterValueStorage.Collection.AddRange(sentValues);
                    this.SyncTask.Abort();
                }
            );

            var serializedData = serializer.Dump();
            query.AddData("devices", serializedData["devices"]);
            query.AddData("values", serializedData["values"]);

            this.DockClient.SendQuery(query);
        }

        /// <summary>
        /// Skips while a send awaits its answer. The collected values are then dropped and
        /// collected again on a later tick.
        /// </summary>
        private void TrySync(ParameterValue[] collectValues)
        {
            if (this.SyncTask.InProgress)
            {
                return;
            }

            this.Sync(collectValues);
        }

        /// <summary>
        /// Issues one database query per robot and counts the callbacks. The sync only starts once
        /// every robot has answered.
        /// </summary>
        private void Collect()
        {
            this.CollectTask.Start();

            int numberOfCalls = 0;
            int numberOfCallsExpected = EquipmentStorage.Robots.Length;
            bool inError = false;
            var collectValues = new List<ParameterValue>();

            // Starts the sync when the counter reaches the robot count; with 3 robots, that is
            // only on the third callback.
            CallbackDone Done = () =>
            {
                numberOfCalls++;
                if (numberOfCalls < numberOfCallsExpected)
                {
                    return;
                }

                this.TrySync(collectValues.ToArray());
                this.CollectTask.Success();
            };

            // Only the first error aborts the task. A failed robot keeps the count below the
            // expected total, so no partial data is synced.
            CallbackError Error = () =>
            {
                if (inError)
                {
                    return;
                }
                inError = true;
                this.CollectTask.Abort();
            };

            // With no robots, no callback would ever fire, so Done is called directly and the sync
            // compares an empty collection.
            if (numberOfCallsExpected == 0)
            {
                Done();
                return;
            }

            foreach (Device device in EquipmentStorage.Robots)
            {
                // Only takes effect if an error callback already ran before the loop finished.
                if (inError)
                {
                    break;
                }
                this.Database.FindDeviceParameters(
                    device.Uuid,
                    this.SkipParameters,
                    (Dictionary<string, string> parameterDatas) =>
                    {
                        foreach (var data in parameterDatas)
                        {
                            var parameter = this.ParameterStorage.Get(data.Key);
                            // Names not seen before are registered with a type guessed from this
                            // first value.
                            if (parameter == null)
                            {
                                parameter = this.Manager.CreateParameterByValue(data.Key, data.Value);
                            }
                            else if (parameter.Type == ParameterType.Unknown)
                            {
                                // A parameter loaded with Unknown type gets a real type once a
                                // non-empty value arrives.
                                parameter.SetType(this.Manager.GuessParameterType(data.Value));
                            }
                            collectValues.Add(this.Manager.CreateParameterValue(parameter, data.Value, device));
                        }
                        Done();
                    },
                    (DatabaseQueryException error) => { Error(); }
                );
            }
        }

        private void TryCollect()
        {
            // Without the initial values from the config, storage would be empty and every
            // collected value would count as added.
            if (!this.Manager.InitialisationTask.Successful || !this.DockClient.Authenticated)
            {
                return;
            }

            if (this.CollectTask.InProgress)
            {
                this.Watchdog.LogInfo("Collecte des paramètres déjà en cours");
                return;
            }

            this.Collect();
        }

        public void OnDockClientDisconnectWrapper(object sender, Dock.DisconnectEventArgs args)
        {
            this.Watchdog.Wrap(() =>
            {
                this.SyncTask.Abort();
            });
        }

        public void OnManagerInitialized(object sender, SuccessEventArgs args)
        {
            this.Watchdog.Wrap(() => { this.TryCollect(); });
        }
    }
}
