/*
 * Watches a folder for the newest database backup file, extracts it into the application's
 * Backup\Database folder, and pushes that folder with rsync between a backup.demand and a
 * backup.end query sent through the dock client. Three loop processes drive the work: one finds
 * the watch folder, one watches it, and one syncs. Each loop has its own Task and returns early
 * while that task is in progress. A sync runs only after a watch pass has succeeded, and a watch
 * pass that extracts a newer backup resets the sync and triggers it. Backup and sync times are
 * persisted through Config.
 */
using System;
using System.IO;
using System.Threading;
using daldenia.Config;
using daldenia.Core;
using daldenia.Core.Cygwin;
using daldenia.Core.Process;
using daldenia.Core.Time;
using daldenia.Database;
using daldenia.Dock;
using daldenia.Dock.Request;

namespace daldenia.Backup
{
    public class DatabaseBackuper
    {
        private const string DefaultWatchDirPath = @"C:\DelPro\Backup\";
        private const string BackupDirName = "Backup";
        private static readonly string LogDirName = Path.Combine("Delpro", "Log");
        private const string DatabaseDirName = "Database";
        private const string DatabaseBakName = "Delpro.bak";
        public string WatchDirPath { get; private set; }
        /// <summary>
        /// True only when the folder came from the database query in TryFindDir. It is false when
        /// the database major version is "2010".
        /// </summary>
        public bool WatchDirPathAuto { get; private set; }
        private Watchdog Watchdog;
        private Rsync Rsync;
        private Config.Config Config;
        private Dock.Client DockClient;
        private Database.Database Database;
        private Zip Zip;

        #region Timeouts

        private TimeSpan WatchDirDelay = TimeSpan.FromSeconds(5);
        private TimeSpan FindDirDelay = TimeSpan.FromMinutes(5);
        private TimeSpan SyncDelay = TimeSpan.FromSeconds(5);
        private TimeSpan FileAccessTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// How long TrySync refuses to send a new demand after the server answers retry-later.
        /// </summary>
        private TimeSpan RetryLaterTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Slept on the thread running the demand callback after a failed rsync, which holds that
        /// thread for 30 seconds.
        /// </summary>
        private TimeSpan WaitAfterSyncErrorTimeout = TimeSpan.FromSeconds(30);

        #endregion

        #region Loops

        private LoopProcess WatchProcess;
        private LoopProcess FindDirProcess;
        private LoopProcess SyncProcess;

        #endregion

        #region Paths & Files

        private String BackupDirPath;
        private String DatabaseDirPath;
        private String DatabaseBakPath;

        #endregion

        private DateTime? LastBackupAt = null;
        private DateTime? LastSyncBackupAt = null;
        /// <summary>
        /// Earliest time a new sync may start after a retry-later answer. Null means there is no
        /// wait.
        /// </summary>
        private DateTime? RetryLaterSyncAt = null;
        private DatabaseBackup LastBackup;
        /// <summary>
        /// Path of the last file extracted, so the same file is not extracted again even when the
        /// time comparison alone would not catch it.
        /// </summary>
        private String LastMovedDatabaseBackupPath = null;
        /// <summary>
        /// Set only while rsync runs, so Stop and the disconnect handler can abort it.
        /// </summary>
        private CmdProcess RsyncProcess = null;

        #region Tasks

        private Task FindDirTask;
        private Task WatchTask;
        private Task SyncTask;

        #endregion
        /// <summary>
        /// Stays false until a watch pass has either found an already handled backup or extracted a
        /// new one. TrySync does nothing before then.
        /// </summary>
        private bool AtLeastWatchSuccessful = false;

        public DatabaseBackuper(Watchdog watchdog, Rsync rsync, Config.Config config, Client dockClient, Database.Database database, Zip zip, String appDir)
        {
            Watchdog = watchdog;
            Rsync = rsync;
            Config = config;
            DockClient = dockClient;
            Database = database;
            Zip = zip;

            // Each loop gets its callback, a name and its delay between runs: five minutes for
            // folder discovery, and five seconds for watch and sync.
            FindDirProcess = new LoopProcess(watchdog, TryFindDir, "backup.find-dir", FindDirDelay);
            WatchProcess = new LoopProcess(watchdog, TryWatch, "backup.watch-dir", WatchDirDelay);
            SyncProcess = new LoopProcess(watchdog, TrySync, "backup.sync", SyncDelay);

            FindDirTask = new Task(watchdog);
            WatchTask = new Task(watchdog);
            SyncTask = new Task(watchdog);

            this.BackupDirPath = Path.Combine(appDir, BackupDirName);
            this.DatabaseDirPath = Path.Combine(this.BackupDirPath, DatabaseDirName);
            this.DatabaseBakPath = Path.Combine(this.DatabaseDirPath, DatabaseBakName);

            LastBackupAt = config.LastDatabaseBackupAt;
            LastSyncBackupAt = config.LastSyncDatabaseBackupAt;

            if (!LastBackupAt.HasValue)
                watchdog.LogInfo("La date de la dernière sauvegarde de la base de données n'est pas définie");
            else
                watchdog.LogInfo(String.Format("La date de la dernière sauvegarde de la base de données est {0}", LastBackupAt));

            if (!LastSyncBackupAt.HasValue)
                watchdog.LogInfo("La date de la dernière synchronisation de la base de données n'est pas définie");
            else
                watchdog.LogInfo(String.Format("La date de la dernière synchronisation de la base de données est {0}", LastSyncBackupAt));

            // An empty or missing configured path falls back to the default and is saved through
            // SetSettings. Any other path is used without being saved again.
            String watchDirPath = config.BackupWatchDirPath;
            if (string.IsNullOrEmpty(watchDirPath)) {
                SetSettings(DefaultWatchDirPath);
                return;
            }

            WatchDirPath = watchDirPath;
        }

        public void Start()
        {
            FindDirProcess.Start();
            WatchProcess.Start();
            SyncProcess.Start();
        }

        public void Stop()
        {
            FindDirProcess.Stop(false);
            WatchProcess.Stop(false);
            SyncProcess.Stop(false);
            AbortSyncProcess();
            Watchdog.LogDebug("Arrêt du gestionnaire de backup");
        }

        private void AbortSyncProcess()
        {
            if (RsyncProcess == null)
                return;
            RsyncProcess.Abort();
        }

        public void SetSettings(String watchDirPath) {
            this.WatchDirPath = watchDirPath;
            Config.SetBackupSettings(WatchDirPath);
        }

        private void SetLastBackup(DatabaseBackup backup)
        {
            LastBackup = backup;
            LastBackupAt = backup.CreateAt;
            Config.SetLastDatabaseBackupAt(LastBackupAt);
        }

        private void SetLastSyncBackupAt(DateTime at)
        {
            LastSyncBackupAt = at;
            Config.SetLastSyncDatabaseBackupAt(at);
        }

        private void PrepareBackupDirPath()
        {
            if (Directory.Exists(BackupDirPath))
                return;
            Directory.CreateDirectory(BackupDirPath);
        }

        /// <summary>
        /// Picks the file in the watch folder with the latest creation time. A missing or null
        /// folder returns null. An empty folder returns a DatabaseBackup with a null Path and a
        /// null CreateAt, which TryWatch treats the same as null.
        /// </summary>
        private DatabaseBackup GetLastBackup()
        {
            if (!System.IO.Directory.Exists(WatchDirPath))
                return null;
            var files = System.IO.Directory.GetFiles(WatchDirPath);

            string lastBackupPath = null;
            DateTime? lastCreateAt = null;
            foreach (var file in files) {
                var date = System.IO.File.GetCreationTime(file);
                // A file replaces the current pick only when its creation time is strictly later,
                // so on a tie the first file listed stays.
                if (lastCreateAt != null && lastCreateAt >= date)
                    continue;
                lastCreateAt = Time.MsRound(date);
                lastBackupPath = file;
            }

            return new DatabaseBackup(lastBackupPath, lastCreateAt);
        }

        /// <summary>
        /// Tries once per second to open the file for reading until that succeeds or the timeout
        /// ends. The default timeout is five minutes, which gives about 300 tries. Returns whether
        /// the file could be opened.
        /// </summary>
        private bool WaitForAccessFile(String path, TimeSpan? timeout = null)
        {
            if (timeout == null)
                timeout = FileAccessTimeout;

            DateTime limitAt = DateTime.Now.Add((TimeSpan) timeout);
            bool isAccessible = false;

            while (DateTime.Now < limitAt) {
                try {
                    using (new FileStream(path, FileMode.Open, FileAccess.Read)) {
                        isAccessible = true;
                    }
                } catch {
                }

                if (isAccessible)
                    break;

                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            return isAccessible;
        }

        /// <summary>
        /// The path is remembered only when Zip.Extract returns true. A file that never becomes
        /// readable, or an exception during extraction (which is logged), gives false.
        /// </summary>
        private bool MoveDatabaseBackupFileInDatabaseBackupDir(String backupPath)
        {
            if (!WaitForAccessFile(backupPath))
                return false;

            try {
                if (Zip.Extract(backupPath, DatabaseDirPath)) {
                    LastMovedDatabaseBackupPath = backupPath;
                    return true;
                }
            } catch (Exception exception) {
                Watchdog.LogError(exception);
            }

            return false;
        }

        /// <summary>
        /// Deletes Backup\Database\Delpro\Log and its contents if the folder exists. TryWatch calls
        /// it after each extraction, and failures are logged rather than thrown.
        /// </summary>
        public void TryRemoveBackupLogDir()
        {
            String path = Path.Combine(DatabaseDirPath, LogDirName);
            Console.Write(path);
            if (!Directory.Exists(path))
                return;
            try {
                Directory.Delete(path, true);
            } catch (Exception exception) {
                Watchdog.LogError(exception);
            }
        }

        /// <summary>
        /// Returns at once while a watch or a sync runs, and aborts when there is no backup file.
        /// If the newest file is already handled, it only decides whether a sync is owed. Otherwise
        /// it extracts the file, clears the log folder, records the backup and starts a fresh sync.
        /// </summary>
        private void TryWatch()
        {
            if (WatchTask.InProgress || SyncTask.InProgress)
                return;
            WatchTask.Start();

            PrepareBackupDirPath();
            DatabaseBackup lastBackup = GetLastBackup();

            if (lastBackup == null || lastBackup.CreateAt == null) {
                WatchTask.Abort();
                return;
            }

            if ((LastBackupAt != null && LastBackupAt >= lastBackup.CreateAt) || LastMovedDatabaseBackupPath == lastBackup.Path)
            {
                AtLeastWatchSuccessful = true;
                // A sync is owed when either time is unknown or the backup is not older than the
                // last sync. For a backup at 10:00, a sync at 09:00 means it syncs again, while a
                // sync at 11:00 marks the sync task successful so TrySync skips it.
                if (LastBackupAt == null || LastSyncBackupAt == null || LastBackupAt >= LastSyncBackupAt)
                {
                    SyncTask.Reset();
                    TrySync();
                }
                else
                {
                    SyncTask.Success();
                }
                WatchTask.Success();
                return;
            }

            Watchdog.LogInfo(String.Format("Le fichier de backup de base de données {0} va être déplacé ...", Path.GetFileName(lastBackup.Path)));
            // On failure nothing is recorded, so the next watch pass tries the same file again.
            if (!MoveDatabaseBackupFileInDatabaseBackupDir(lastBackup.Path)) {
                Watchdog.LogError("Extraction et déplacement du fichier impossible");
                WatchTask.Abort();
                return;
            }

            TryRemoveBackupLogDir();
            SetLastBackup(lastBackup);
            // Reset clears an earlier success, because TrySync returns without doing anything on a
            // successful task.
            SyncTask.Reset();
            AtLeastWatchSuccessful = true;
            TrySync();
            WatchTask.Success();
        }

        /// <summary>
        /// Sends backup.demand and passes the string under demandResult to successCallback. A
        /// missing key or a failed query goes to errorCallback with a reason.
        /// </summary>
        private void BackupDemand(Action<String> successCallback, Action<String> errorCallback)
        {
            var query = new ClientQuery("backup.demand", (response) => {
                if (!response.Has("demandResult")) {
                    errorCallback("Clé \"demandResult\" manquante dans la réponse");
                    return;
                }
                successCallback((String) response.Get("demandResult"));
            }, (response) => {
                errorCallback(response.Reason);
            });

            DockClient.SendQuery(query);
        }

        private void BackupEnd(Action successCallback, Action<String> errorCallback)
        {
            var query = new ClientQuery("backup.end", (response) => {
                successCallback();
            }, (response) => {
                errorCallback(response.Reason);
            });

            DockClient.SendQuery(query);
        }

        /// <summary>
        /// Runs rsync on the Backup folder with the sub-path .backup/&lt;config uuid&gt;/. Returns
        /// false without running when Rsync is not ready, and logs each error line when the process
        /// fails.
        /// </summary>
        private bool SyncBackupDirWithServer()
        {
            if (!Rsync.Ready)
                return false;

            String subPath = String.Format(".backup/{0}/", Config.Uuid);
            // push is true only when no backup time has been recorded yet.
            bool push = LastBackupAt == null;

            var process = Rsync.SyncPrepare(BackupDirPath, subPath, push).Process;
            RsyncProcess = process;

            process.Start();

            if (process.Success) {
                RsyncProcess = null;
                return true;
            }

            foreach (String error in process.Errors)
                Watchdog.LogError(error);

            RsyncProcess = null;
            return false;
        }

        /// <summary>
        /// A null major version aborts the task. Version "2010" keeps the configured folder. Any
        /// other version asks the database for its backup path and adopts the answer.
        /// </summary>
        private void TryFindDir()
        {
            if (FindDirTask.InProgress || !Database.Ready)
                return;
            FindDirTask.Start();

            if (Database.MajorVersion == null) {
                FindDirTask.Abort();
                return;
            }

            if (Database.MajorVersion == "2010") {
                WatchDirPathAuto = false;
                FindDirTask.Success();
                return;
            }

            Database.FindDatabaseBackupPath((String watchDirPath) => {
                WatchDirPath = watchDirPath;
                WatchDirPathAuto = true;
                FindDirTask.Success();
            }, (DatabaseQueryException exception) => {
                Watchdog.LogError(exception);
                FindDirTask.Abort();
            });
        }

        /// <summary>
        /// Runs only when no sync is running or has succeeded, rsync is ready, the client is
        /// authenticated, no retry-later wait is pending, and a watch has succeeded. The answers
        /// already-in-progress and retry-later abort the task. Any other answer runs rsync and then
        /// backup.end, and only a successful backup.end saves the sync time.
        /// </summary>
        private void TrySync()
        {
            DateTime now = DateTime.Now;
            if (SyncTask.InProgress || SyncTask.Successful || !Rsync.Ready || !DockClient.Authenticated)
                return;
            if ((RetryLaterSyncAt != null && RetryLaterSyncAt > now) || (!AtLeastWatchSuccessful))
                return;
            RetryLaterSyncAt = null;
            SyncTask.Start();

            BackupDemand((result) => {
                if (result == "already-in-progress") {
                    Watchdog.LogInfo("Synchronisation de la base de données déjà en cours");
                    SyncTask.Abort();
                    return;
                }

                if (result == "retry-later") {
                    Watchdog.LogInfo("Synchronisation de la base de données repoussée");
                    // With the 20-second timeout, an answer at 12:00:00 blocks new demands until
                    // 12:00:20.
                    RetryLaterSyncAt = DateTime.Now.Add(RetryLaterTimeout);
                    SyncTask.Abort();
                    return;
                }

                if (!SyncBackupDirWithServer()) {
                    Watchdog.LogError("Synchronisation du répertoire de backup terminée avec des erreurs");
                    SyncTask.Abort();
                    Thread.Sleep(WaitAfterSyncErrorTimeout);
                    return;
                }
                BackupEnd(() => {
                    SetLastSyncBackupAt(DateTime.Now);
                    Watchdog.LogInfo("Synchronisation de la base de données avec succès");
                    SyncTask.Success();
                }, (e) => {
                    Watchdog.LogError(String.Format("Erreur durant la synchronisation (raison: {0})", e));
                    SyncTask.Abort();
                });
            }, (e) => {
                Watchdog.LogError(String.Format("Erreur durant la synchronisation (raison: {0})", e));
                SyncTask.Abort();
            });
        }

        #region Event Handlers

        public void OnDockClientDisconnectWrapper(Object sender, DisconnectEventArgs args)
        {
            Watchdog.Wrap(() => {
                AbortSyncProcess();
            });
        }

        /// <summary>
        /// Runs folder discovery as soon as the database becomes ready, instead of waiting up to
        /// five minutes for the next loop run.
        /// </summary>
        public void OnDatabaseReadyChangeWrapper(Object sender, ReadyChangeEventArgs args)
        {
            Watchdog.Wrap(() => {
                if (!args.Ready)
                    return;
                TryFindDir();
            });
        }

        #endregion
    }

    /// <summary>
    /// Newest backup file found in the watch folder. Both values are null when the folder holds no
    /// files.
    /// </summary>
    public class DatabaseBackup
    {
        public string Path { get; private set; }
        public DateTime? CreateAt { get; private set; }

        public DatabaseBackup(string path, DateTime? createAt)
        {
            Path = path;
            CreateAt = createAt;
        }
    }
}
