/*
 * Builds Windows and Unix paths for a Cygwin tree under the application directory and launches its
 * executables through ProcessManager, with that tree's root as the working directory. A bash
 * command is written to a randomly named script in the tmp directory and run by bash.exe. The
 * returned CygwinProcess calls OnProcessExit when its process is disposed, which deletes that
 * script. The constructor also creates the user's home directory if it is missing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using daldenia.Core.Process;

namespace daldenia.Core.Cygwin
{
    public class Cygwin
    {
        private Watchdog Watchdog;
        private ProcessManager ProcessManager;

        // DIRECTORY
        private const string CYGWIN_DIR_NAME = "cygwin";
        private const string BIN_DIR_NAME = "bin";
        private const string HOME_DIR_NAME = "home";
        public const string TMP_DIR_NAME = "tmp";

        // PATH
        public string USER { get; private set; }
        /// <summary>
        /// Resolves to appDir\cygwin; UnixToWindowsPath also prefixes this root onto Unix paths.
        /// </summary>
        public string WINDOWS_ROOT_DIR_PATH;
        public string WINDOWS_HOME_DIR_PATH { get; private set; }
        private string WINDOWS_BIN_DIR_PATH;
        public string WINDOWS_TMP_DIR_PATH { get; private set; }
        /// <summary>
        /// Unix form with a trailing slash, e.g. user bob gives /home/bob/, so callers append names
        /// directly.
        /// </summary>
        public string HOME_DIR_PATH { get; private set; }


        public Cygwin( Watchdog watchdog, ProcessManager processManager, string user, string appDir )
        {
            this.Watchdog = watchdog;
            this.ProcessManager = processManager;

            this.USER = user;

            this.WINDOWS_ROOT_DIR_PATH = Path.Combine( appDir, CYGWIN_DIR_NAME );
            this.WINDOWS_BIN_DIR_PATH = Path.Combine( this.WINDOWS_ROOT_DIR_PATH, BIN_DIR_NAME );
            this.WINDOWS_HOME_DIR_PATH = Path.Combine( this.WINDOWS_ROOT_DIR_PATH, HOME_DIR_NAME );
            this.WINDOWS_HOME_DIR_PATH = Path.Combine( this.WINDOWS_HOME_DIR_PATH, user );
            this.WINDOWS_TMP_DIR_PATH = Path.Combine( this.WINDOWS_ROOT_DIR_PATH, TMP_DIR_NAME );

            this.HOME_DIR_PATH = "/home/" + this.USER + "/";

            CreateUserHomeDir();
        }

        /// <summary>
        /// Writes cmd verbatim and returns the Windows path of the script. The tmp directory must
        /// already exist, since nothing here creates it.
        /// </summary>
        public string GenerateScript( string cmd )
        {
            var fileName = Path.GetRandomFileName();
            var filePath = Path.Combine( this.WINDOWS_TMP_DIR_PATH, fileName );

            File.WriteAllText( filePath, cmd );

            return filePath;
        }

        public CygwinProcess PrepareFromBash( string cmd, bool async = false )
        {
            var cmdPath = Path.Combine( this.WINDOWS_BIN_DIR_PATH, "bash.exe" );
            var scriptPath = GenerateScript( cmd );

            // Quoting keeps a script path that contains spaces as a single bash argument.
            var process = this.ProcessManager.BuildCmd( cmdPath, "\"" + scriptPath + "\"", this.WINDOWS_ROOT_DIR_PATH, async );

            return new CygwinProcess( this, process, scriptPath );
        }

        public CmdProcess Prepare( string cmd, string args, bool async = false )
        {
            string cmdPath = Path.Combine( this.WINDOWS_BIN_DIR_PATH, cmd + ".exe" );

            return this.ProcessManager.BuildCmd( cmdPath, args, this.WINDOWS_ROOT_DIR_PATH, async );
        }

        /// <summary>
        /// The existence check makes a repeated call do nothing.
        /// </summary>
        public void OnProcessExit( CygwinProcess process )
        {
            if ( File.Exists( process.ScriptPath ) )
            {
                File.Delete( process.ScriptPath );
            }
        }

        public CygwinProcess Execute( string cmd )
        {
            CygwinProcess process = this.PrepareFromBash( cmd );

            process.Start();

            return process;
        }

        public void CreateUserHomeDir()
        {
            if ( !Directory.Exists( this.WINDOWS_HOME_DIR_PATH ) )
            {
                Directory.CreateDirectory( this.WINDOWS_HOME_DIR_PATH );
            }
        }

        /// <summary>
        /// Swaps slashes and concatenates without Path.Combine, so the input must start with a
        /// slash. Example: root C:\app\cygwin and /home/bob/.ssh/k give
        /// C:\app\cygwin\home\bob\.ssh\k.
        /// </summary>
        public string UnixToWindowsPath( string unixPath )
        {
            string windowsRelativePath = unixPath.Replace( '/', Path.DirectorySeparatorChar );

            return this.WINDOWS_ROOT_DIR_PATH + windowsRelativePath;
        }

        /// <summary>
        /// Only a leading drive letter is rewritten and lowercased; all backslashes become slashes,
        /// e.g. D:\Data\Out becomes /cygdrive/d/Data/Out.
        /// </summary>
        public string WindowsToUnixPath( string windowsPath )
        {
            // X:\... -> /cygdrive/x/...
            return Regex.Replace( windowsPath, "^([A-Za-z]):", match => "/cygdrive/" + match.Groups[1].Value.ToLower() ).Replace( "\\", "/" );
        }
    }
}
