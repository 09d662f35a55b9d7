/*
 * Builds rsync commands that push a local Windows directory to a directory under the remote user's
 * home over ssh. The commands run through Cygwin's bash script path. Ssh supplies the user, host
 * and key path, and Ready only reports whether the public key has been shared.
 */
using System;

namespace daldenia.Core.Cygwin
{
    public class Rsync
    {
        private Watchdog Watchdog;
        private Cygwin Cygwin;
        private Ssh Ssh;

        // DIRECTORY
        private const string SERVER_DIR_PATTERN = "/home/{0}/";
        public string SERVER_DIR_PATH { get; private set; }


        public Rsync( Watchdog watchdog, Cygwin cygwin, Ssh ssh )
        {
            this.Watchdog = watchdog;
            this.Cygwin = cygwin;
            this.Ssh = ssh;

            this.SERVER_DIR_PATH = String.Format( Rsync.SERVER_DIR_PATTERN, Ssh.USER );
        }

        public bool Ready => this.Ssh.KeyShared;

        /// <summary>
        /// The trailing slash on srcPath makes rsync copy the directory's contents, not the
        /// directory itself. The remote rsync path is a mkdir -p chained to rsync, so the
        /// destination is created first. Example: D:\Backup and db give /cygdrive/d/Backup/ and
        /// SERVER_DIR_PATH + db. firstSync adds --append --inplace and a 3600-second timeout.
        /// </summary>
        public CygwinProcess SyncPrepare( string srcDirPath, string relativeDestDirPath, bool firstSync = false )
        {
            string srcPath = this.Cygwin.WindowsToUnixPath( srcDirPath ) + "/";
            string destPath = this.SERVER_DIR_PATH + relativeDestDirPath;
            string keyPath = this.Ssh.ELVALIX_PRIVATE_KEY_PATH;

            var dir = $"mkdir -p {destPath} && rsync"; // create the remote destPath if it doesn't exist
            // Escaped quotes are needed because these ssh arguments sit inside the double-quoted
            // -e value.
            var sshRegularArgs = $"/bin/ssh {this.Ssh.GetSshArgs( true )}";

            string serverPaths = $"{Ssh.USER}@{this.Ssh.HOST}:{destPath}";

            var option = firstSync ? "--append --inplace --timeout=3600" : "";

            var cmd = $"/bin/rsync -rltD --delete-after --progress --partial --compress {option} \"{srcPath}\" --rsync-path=\"{dir}\" -e \"{sshRegularArgs}\" {serverPaths}"; // --delete-after : synchronise les nouveaux fichiers avant la suppression des vieux fichiers
            
            this.Watchdog.LogDebug( cmd );

            return this.Cygwin.PrepareFromBash( cmd );
        }

        public CygwinProcess Sync( string srcDirPath, string relativeDestDirPath, bool firstSync = false )
        {
            var process = this.SyncPrepare( srcDirPath, relativeDestDirPath, firstSync );

            process.Start();

            return process;
        }
    }
}
