/*
 * Bridges the service's internal state to an interface connected through the pipe server. It
 * caches the synchronization flags, database readiness and version, and the dock client status,
 * and it pushes each change to the other end as a "sync_*" message. Incoming requests arrive
 * through OnRequest, which answers "initialization" with a full snapshot and forwards association
 * and backup-directory requests to the dock client control and the backuper. The Listen methods
 * seed the cached values from each source and subscribe to its change events. Until they run, the
 * snapshot reports the defaults: false flags and a null version and status.
 */
using daldenia.Backup;
using daldenia.Core;
using daldenia.Dock;
using daldenia.Database;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace daldenia.Pipe
{
    public class Controller
    {
        private Server Server;
        private DatabaseBackuper DatabaseBackuper;

        private ClientControl DockClientControl;

        private string DatabaseVersion = null;
        private bool DatabaseReady = false;
        private string DockClientStatus = null;
        
        /// <summary>
        /// The keys are the only task names ListenTask can handle. For any other name the handler
        /// throws KeyNotFoundException, because it reads the indexer before it assigns.
        /// </summary>
        private Dictionary<string, bool> Synchronizations = new Dictionary<string, bool>
        {
            { "equipment", false         },
            { "alarm", false             },
            { "performance", false       },
            { "parameter",false          }
        };
        /// <summary>
        /// Holds the time of the last success-state change per task, null until a change is seen.
        /// It is always sent together with Synchronizations.
        /// </summary>
        private Dictionary<string, DateTime?> SynchronizationAts = new Dictionary<string, DateTime?>
        {
            { "equipment", null         },
            { "alarm", null             },
            { "performance", null       },
            { "parameter",null          }
        };

        public Controller(Server server, ClientControl dockClientControl, DatabaseBackuper backuper)
        {
            this.Server = server;
            this.DockClientControl = dockClientControl;
            this.DatabaseBackuper = backuper;
        }

        /// <summary>
        /// Actions other than these three are ignored, and none of the branches replies directly.
        /// </summary>
        public void OnRequest(object sender, PipeRequestEventArgs args)
        {
            switch (args.Action)
            {
                case "initialization":
                    this.SendInitialization();
                    break;

                case "association":
                    string key = (string)args.Get("key");
                    string keyClient = (string)args.Get("keyClient");

                    DockClientControl.Associate(key, keyClient);

                    break;
                case "set_backup_settings":
                    string dirPath = (string)args.Get("backup_dir_path");
                    
                    DatabaseBackuper.SetSettings(dirPath);
                    break;
            }
        }

        /// <summary>
        /// Full snapshot that combines everything the narrower sync messages carry, plus the
        /// association flag and both backup settings. The auto flag is sent as the string "true" or
        /// "false", while the other flags go out as booleans.
        /// </summary>
        private void SendInitialization()
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "associated", DockClientControl.Associated },

                { "synchronizations", this.Synchronizations },
                { "synchronization_ats", this.SynchronizationAts },

                { "database_ready", this.DatabaseReady },
                { "database_version", this.DatabaseVersion },
                { "dock_client_status", this.DockClientStatus },

                { "backup_dir_path", this.DatabaseBackuper.WatchDirPath },
                { "backup_dir_path_auto", this.DatabaseBackuper.WatchDirPathAuto ? "true" : "false" }
            };
            this.Server.Send("initialization", data);
        }

        private void SendSynchronizations()
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "synchronizations", this.Synchronizations },
                { "synchronization_ats", this.SynchronizationAts }
            };

            this.Server.Send("sync_synchronizations", data);
        }

        private void SendDatabase()
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "database_ready", this.DatabaseReady },
                { "database_version", this.DatabaseVersion }
            };
            this.Server.Send("sync_database", data);
        }
        private void SendDockClient()
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "dock_client_status", this.DockClientStatus }
            };
            this.Server.Send("sync_dock_client", data);
        }

        private void SendBackupSettings()
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "backup_dir_path", this.DatabaseBackuper.WatchDirPath }
            };
            this.Server.Send("sync_backup_settings", data);
        }

        /// <summary>
        /// Only transitions are forwarded. For example, a first success on "alarm" flips false to
        /// true, records args.At and sends sync_synchronizations. A repeated success changes
        /// neither the flag nor its timestamp and sends nothing, until a failure flips it back.
        /// </summary>
        public void ListenTask(string name, Core.Task task)
        {
            task.On += delegate (object sender, SuccessEventArgs args)
            {
                if (this.Synchronizations[name] != args.Success)
                {
                    this.Synchronizations[name] = args.Success;
                    this.SynchronizationAts[name] = args.At;
                    this.SendSynchronizations();
                }
            };
        }
        /// <summary>
        /// Copies the current state first, so an initialization request made before any change
        /// event still reports real values. Either event resends readiness and version together.
        /// </summary>
        public void ListenDatabase(Database.Database db)
        {
            this.DatabaseReady = db.Ready;
            this.DatabaseVersion = db.Version;

            db.OnReadyChange += delegate (object sender, ReadyChangeEventArgs args)
            {
                this.DatabaseReady = args.Ready;
                this.SendDatabase();
            };
            db.OnVersionChange += delegate (object sender, VersionChangeEventArgs args)
            {
                this.DatabaseVersion = args.Version;
                this.SendDatabase();
            };
        }

        /// <summary>
        /// Same seeding and subscribing as ListenDatabase, for the dock client status alone.
        /// </summary>
        public void ListenDockClient(Dock.Client dockClient)
        {
            this.DockClientStatus = dockClient.Status;
            dockClient.OnStatusChange += delegate (object sender, StatusChangeEventArgs args)
            {
                this.DockClientStatus = args.Status;
                this.SendDockClient();
            };
        }
        /// <summary>
        /// The "error" key is present only when association failed.
        /// </summary>
        public void OnAssociation(object sender, AssociationEventArgs args)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "associated", args.Success }
            };

            if (!args.Success)
                data["error"] = args.Error;

            this.Server.Send("association", data);
        }
    }
}
