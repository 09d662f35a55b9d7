using System;
using System.IO;
using daldenia.Core;
using daldenia.Core.Cygwin;
using daldenia.Core.Process;

namespace daldenia.Update
{
    /// <summary>
    /// Downloads an update with rsync over ssh through Cygwin, then runs its setup.exe.
    /// </summary>
    public class Updater
    {
        private const string UpdateDirName = "Update";
        private const string SetupFileName = "setup.exe";

        private Watchdog Watchdog;
        private Cygwin Cygwin;
        private Ssh Ssh;
        private Rsync Rsync;
        private string UpdateDirPath;
        private CmdProcess Process;

        public Updater(Watchdog watchdog, Cygwin cygwin, Ssh ssh, Rsync rsync, string appDir)
        {
            this.Watchdog = watchdog;
            this.Cygwin = cygwin;
            this.Ssh = ssh;
            this.Rsync = rsync;
            this.UpdateDirPath = Path.Combine(appDir, UpdateDirName);
        }

        public void LaunchUpdate(Version version)
        {
            // Only a strictly newer version is accepted; an equal or older one throws.
            if (version.CompareTo(new Version(ElvalixService.VERSION)) <= 0)
            {
                throw new Exception(String.Format("La version {0} n'est pas plus récente que la version installée ({1})", version, ElvalixService.VERSION));
            }

            // One download at a time. Process is cleared in OnDispose.
            if (this.Process != null)
            {
                throw new Exception("Une mise à jour est déjà en cours");
            }

            // One folder per version under Update. CreateDirectory does nothing if it exists, so
            // --partial can resume an earlier download.
            string dirPath = Path.Combine(this.UpdateDirPath, version.ToString());
            Directory.CreateDirectory(dirPath);

            // The trailing slash makes rsync copy the folder's contents rather than the folder
            // itself.
            string srcPath = String.Format("{0}@{1}:{2}.update/{3}/", Ssh.USER, this.Ssh.HOST, this.Rsync.SERVER_DIR_PATH, version);
            string destPath = this.Cygwin.WindowsToUnixPath(dirPath) + "/";
            string cmd = $"/bin/rsync -rltD --partial --compress -e \"/bin/ssh {this.Ssh.GetSshArgs(true)}\" {srcPath} \"{destPath}\"";

            this.Watchdog.LogInfo(String.Format("Téléchargement de la mise à jour {0} ...", version));
            CmdProcess process = this.Cygwin.PrepareFromBash(cmd, true).Process;
            // Attached before Start, so completion cannot be missed.
            process.OnDispose += (sender, args) =>
            {
                // Cleared before the success check, so a new LaunchUpdate is allowed even after a
                // failed download.
                this.Process = null;
                if (!process.Success)
                {
                    foreach (string error in process.Errors)
                    {
                        this.Watchdog.LogError(error);
                    }
                    this.Watchdog.LogError(String.Format("Le téléchargement de la mise à jour {0} a échoué", version));
                    return;
                }

                // setup.exe is expected at the root of the downloaded folder.
                this.Setup(Path.Combine(dirPath, SetupFileName));
            };
            this.Process = process;
            process.Start();
        }

        private void Setup(string setupPath)
        {
            this.Watchdog.LogInfo("Lancement de l'installation " + setupPath);
            // Started on its own: the installer stops this service to replace it, and must outlive it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setupPath)
            {
                WorkingDirectory = Path.GetDirectoryName(setupPath),
                UseShellExecute = false
            });
        }

        public void Stop()
        {
            if (this.Process != null)
            {
                this.Process.Abort();
            }
            this.Watchdog.LogDebug("Arrêt du gestionnaire de mise à jour");
        }
    }
}
